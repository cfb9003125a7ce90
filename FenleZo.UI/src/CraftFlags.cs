using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>새 항목 표식용 공유 집합.</summary>
    public static class CraftFlags
    {
        /// <summary>새로 얻은 아이템 키.</summary>
        public static readonly HashSet<string> NewItemKeys = new HashSet<string>();
        /// <summary>새로 해금된 설계도 id.</summary>
        public static readonly HashSet<string> NewBlueprintIds = new HashSet<string>();
    }
}
