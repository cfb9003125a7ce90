/*
 * Creature option bag whose nullable HeadCol, EyeCol and Hat let null stand apart from zero.
 */
using UnityEngine;
using FenleZo.Core;

namespace FenleZo.Data {
    // ============================ 생물 ============================
    /// <summary>절차적 생물(몸통·머리·눈·모자·탈것·무기)의 옵션.</summary>
    public sealed class CreatureOpts {
        public int Bw, Bd, Bh, Hs, BodyCol;
        public int? HeadCol, EyeCol, Hat;
        public bool Mount, Round;
        public CreatureWeapon Weapon;
    }
}
