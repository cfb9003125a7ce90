/*
 * Keeps a shared, mutable catalogue of weapon records keyed by item key. The catalogue starts with
 * a fixed set of listed weapons, and weapon blueprints are added to it at runtime.
 * RegisterWeaponBlueprint reads a blueprint's stats once and writes two records under one key: a
 * WeaponItem with optional fields into WEAPON_ITEMS, and a flat CustomWeapon into CUSTOM_WEAPONS.
 * IsVoxelWeapon and IsTwoHandedKey only read those dictionaries, so their answers depend on which
 * blueprints were registered before the call. LineStat maps a weapon line to the stat that line
 * uses.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;

namespace FenleZo.Data
{
    /// <summary>무기 카탈로그 항목(roguelike.html WEAPON_ITEMS 이식).</summary>
    public sealed class WeaponItem
    {
        /// <summary>
        /// Name, Line, Atk and Range are set on every listed entry. Optional stats stay null on
        /// listed entries that omit them, while blueprint registration assigns all of them from the
        /// computed stats.
        /// </summary>
        public string Name; public WeaponLine Line; public float Atk; public float Range;
        public string Icon;
        /// <summary>
        /// For listed entries, a null Weight counts as 0 kg in IsTwoHanded, so an entry without a
        /// weight is never two-handed.
        /// </summary>
        public float? Hp, Def, Crit, AtkSpd, CritDmg, Lifesteal, MoveSpd, Multishot, Pierce, Bounce, ExecHp;
        public bool? Undying, Nemesis;
        public int? DurMax;
        public AttrKind? Attr; public float? AttrPow;
        public bool? Voxel;
        public float? Weight;

        // ---- 빌더 무기 필드 (나열 무기에는 없음) ----
        /// <summary>채집 역할. 빌더 무기는 블루프린트의 무기 역할에서 정해진다(기본 combat).</summary>
        public ToolRole? Role;
        /// <summary>자동 공격.</summary>
        public bool? Auto;
        /// <summary>기본 스킬 id.</summary>
        public string SkillId;
        /// <summary>블루프린트의 스킬 오브 목록.</summary>
        public List<string> SkillIds;
    }

    /// <summary>프로시저럴 복셀 무기 = 빌더 블루프린트에서 합성한 무기 레코드.</summary>
    public sealed class CustomWeapon
    {
        /// <summary>
        /// Unlike WeaponItem, this record keeps the builder's WeaponLineKind and the unclamped
        /// attack value. For example, a computed Atk of 0.4 is stored here as 0.4, but as 1 in the
        /// matching WeaponItem.
        /// </summary>
        public WeaponLineKind Line; public float Atk;
        /// <summary>최대 내구도.</summary>
        public int DurMax; public float Range;
        public int Hp, Def; public float Crit, AtkSpd, Weight, CritDmg, Lifesteal, MoveSpd;
        public int Multishot, Pierce, Bounce; public float ExecHp; public bool Undying, Nemesis;
        public AttrKind? Attr; public float AttrPow;
        /// <summary>
        /// Voxels exists only on this record; the WeaponItem written for the same key gets Voxel =
        /// true instead.
        /// </summary>
        public int Voxels; public bool Auto;
        public string Id, Name;
        /// <summary>BlueprintItemKey(Id) — WEAPON_ITEMS와 같은 키.</summary>
        public string Key;
    }

    /// <summary>무기 카탈로그(+프로시저럴 복셀 무기) = roguelike.html WEAPON_ITEMS/CUSTOM_WEAPONS 이식.
    /// 양손 판정과 무기 줄별 주 스탯도 여기서 정한다.</summary>
    public static class WeaponItems
    {
        /// <summary>
        /// The comparison in IsTwoHanded is inclusive, so a melee weapon of exactly 3.0 kg is
        /// two-handed. The listed melee swords weigh 1.5 and 1.9 kg, so only registered blueprints
        /// can reach this threshold.
        /// </summary>
        public const float TWO_HAND_WEIGHT_KG = 3.0f;

        /// <summary>
        /// Registration writes with the indexer, so a blueprint whose key matches an existing entry
        /// replaces that entry instead of failing.
        /// </summary>
        public static readonly Dictionary<string, WeaponItem> WEAPON_ITEMS = new Dictionary<string, WeaponItem>
        {
            ["rusty_sword"]      = new WeaponItem { Name = "녹슨 검",   Line = WeaponLine.Melee,  Atk = 8,  Range = 1.5f, Weight = 1.5f },
            ["old_bow"]          = new WeaponItem { Name = "오래된 활", Line = WeaponLine.Ranged, Atk = 7,  Range = 5f,   Weight = 1.0f },
            ["rusty_dagger"]     = new WeaponItem { Name = "녹슨 단검", Line = WeaponLine.Assassin, Atk = 6, Range = 1.3f, Weight = 0.7f },
            ["bent_wand"]        = new WeaponItem { Name = "꺾인 마법봉", Line = WeaponLine.Magic, Atk = 7, Range = 4f, Weight = 1.1f },
            ["copper_sword"]     = new WeaponItem { Name = "구리 검",   Line = WeaponLine.Melee,  Atk = 15, Range = 1.5f, Weight = 1.9f },
            ["copper_bow"]       = new WeaponItem { Name = "구리 활",   Line = WeaponLine.Ranged, Atk = 13, Range = 5f,   Weight = 1.2f },
            ["copper_dagger"]    = new WeaponItem { Name = "구리 단검", Line = WeaponLine.Assassin, Atk = 12, Range = 1.3f, Weight = 0.9f },
            ["copper_wand"]      = new WeaponItem { Name = "구리 마법봉", Line = WeaponLine.Magic, Atk = 13, Range = 4f, Weight = 1.3f },
            // 낚싯대: DurMax=0 · Fish 역할 + 아이콘
            ["equipment_meleeweapon1h_basic_wand_fishingrod"] = new WeaponItem { Name = "낚싯대", Line = WeaponLine.Magic, Atk = 4, Range = 2, Weight = 1.0f, DurMax = 0, Role = ToolRole.Fish, Icon = "/px/equipment/meleeweapon1h/basic/wand/fishingrod.png" },
        };

        /// <summary>프로시저럴 복셀 무기, 키: BlueprintItemKey(Id).</summary>
        public static readonly Dictionary<string, CustomWeapon> CUSTOM_WEAPONS =
            new Dictionary<string, CustomWeapon>();

        /// <summary>
        /// Any builder line without a case here becomes Melee, which then yields STR from LineStat
        /// and can count as two-handed if heavy enough.
        /// </summary>
        static WeaponLine LineOf(WeaponLineKind lk)
        {
            switch (lk)
            {
                case WeaponLineKind.Melee: return WeaponLine.Melee;
                case WeaponLineKind.Ranged: return WeaponLine.Ranged;
                case WeaponLineKind.Assassin: return WeaponLine.Assassin;
                case WeaponLineKind.Magic: return WeaponLine.Magic;
                default: return WeaponLine.Melee;
            }
        }

        /// <summary>빌더 무기 역할 → ToolRole (기본 combat).</summary>
        static ToolRole FromBuildRole(WeaponRole? r)
        {
            // A null role, or any role other than these three, becomes Combat. No builder role
            // maps to Fish, so registered blueprints can never be fishing tools.
            if (r == WeaponRole.Wood) return ToolRole.Chop;
            if (r == WeaponRole.Mine) return ToolRole.Mine;
            if (r == WeaponRole.Dig) return ToolRole.Dig;
            return ToolRole.Combat;
        }

        /// <summary>빌더 무기 블루프린트를 WEAPON_ITEMS와 CUSTOM_WEAPONS에 BlueprintItemKey(Id) 키로 등록한다.
        /// 등록한 키를 반환하고, 무기가 아닌 블루프린트에는 null을 반환한다.</summary>
        public static string RegisterWeaponBlueprint(Blueprint bp)
        {
            // This returns early for other blueprint kinds before anything is written, so neither
            // dictionary changes.
            if (bp.Kind != BlueprintKind.Weapon) return null;
            WeaponStats a = BlueprintStats.WeaponStatsOf(bp);
            // Both records use this same key, so registering the same Id again overwrites the pair
            // instead of adding duplicates.
            string key = SkinRegistry.BlueprintItemKey(bp.Id);
            // Atk is floored at 1 here, so a registered weapon never has zero or negative attack
            // in this catalogue.
            WEAPON_ITEMS[key] = new WeaponItem
            {
                Name = bp.Name,
                Line = LineOf(a.Line),
                Atk = System.Math.Max(1f, a.Atk),
                Range = a.Range,
                Hp = a.Hp, Def = a.Def, Crit = a.Crit, AtkSpd = a.AtkSpd,
                DurMax = a.DurMax,
                Attr = a.Attr, AttrPow = a.AttrPow,
                Voxel = true,
                CritDmg = a.CritDmg, Lifesteal = a.Lifesteal, MoveSpd = a.MoveSpd,
                Multishot = a.Multishot, Pierce = a.Pierce, Bounce = a.Bounce,
                ExecHp = a.ExecHp, Undying = a.Undying, Nemesis = a.Nemesis,
                Weight = a.Weight,
                Role = FromBuildRole(bp.WeaponRole),
                Auto = a.Auto,
                SkillId = bp.SkillId,
                SkillIds = bp.SkillOrbs(),
            };
            CUSTOM_WEAPONS[key] = new CustomWeapon
            {
                Id = bp.Id, Name = bp.Name, Key = key, Line = a.Line, Atk = a.Atk,
                DurMax = a.DurMax, Range = a.Range, Hp = a.Hp, Def = a.Def,
                Crit = a.Crit, AtkSpd = a.AtkSpd, Weight = a.Weight, CritDmg = a.CritDmg,
                Lifesteal = a.Lifesteal, MoveSpd = a.MoveSpd, Multishot = a.Multishot,
                Pierce = a.Pierce, Bounce = a.Bounce, ExecHp = a.ExecHp, Undying = a.Undying,
                Nemesis = a.Nemesis, Attr = a.Attr, AttrPow = a.AttrPow,
                Voxels = a.Voxels, Auto = a.Auto,
            };
            return key;
        }

        /// <summary>CUSTOM_WEAPONS에 등록된 복셀 무기의 키인가?</summary>
        public static bool IsVoxelWeapon(string key)
        {
            // The empty check comes first because Dictionary.ContainsKey throws on a null key.
            return !string.IsNullOrEmpty(key) && CUSTOM_WEAPONS.ContainsKey(key);
        }

        public static bool IsTwoHanded(WeaponItem w)
        {
            // Only the Melee line qualifies. For example, a melee item weighing 3.2 kg gives true,
            // while a ranged item weighing 5 kg gives false.
            return w != null && w.Line == WeaponLine.Melee
                             && (w.Weight ?? 0f) >= TWO_HAND_WEIGHT_KG;
        }

        public static bool IsTwoHandedKey(string key)
        {
            // Null and empty keys, and keys not in WEAPON_ITEMS, give false without reaching
            // IsTwoHanded.
            return !string.IsNullOrEmpty(key)
                   && WEAPON_ITEMS.TryGetValue(key, out WeaponItem w)
                   && IsTwoHanded(w);
        }

        public static StatType LineStat(WeaponLine line)
        {
            if (line == WeaponLine.Magic) return StatType.INT;
            if (line == WeaponLine.Melee) return StatType.STR;
            // Any line other than Magic or Melee falls through to DEX.
            return StatType.DEX;   // ranged/assassin
        }
    }
}
