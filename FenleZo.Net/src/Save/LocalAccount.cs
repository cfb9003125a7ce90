/*
 * Serializable per-account cache of local saves: a nickname, slots each pairing a nickname with a
 * SaveDto, and the active save. Slots starts as an empty list.
 */
using System;
using System.Collections.Generic;
using FenleZo.Net;
using UnityEngine;

namespace FenleZo.Net.Save
{
    /// <summary>계정당 로컬 슬롯 캐시.</summary>
    [Serializable]
    public sealed class LocalAccount
    {
        public string Nickname;
        public List<LocalSlot> Slots = new List<LocalSlot>();
        public SaveDto Active;
    }

    [Serializable]
    public sealed class LocalSlot
    {
        public string Nickname;
        public SaveDto Save;
    }
}
