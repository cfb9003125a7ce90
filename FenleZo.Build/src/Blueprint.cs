/*
 * Holds the data model for blueprints (voxels, parts, voxel groups and the blueprint record
 * itself) together with static tables that pair enums or role keys with display names, icons and
 * serialized string keys. Each ToKey/Parse pair maps an enum to a lowercase key and back, and
 * Parse sends any unknown key to a default member. Building roles add extra material costs to a
 * bill of materials through AddRoleCost, and SkillOrbs turns a blueprint's skill fields into a
 * fixed set of slots.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace FenleZo.Build
{
    [Serializable]
    public struct Voxel
    {
        public int X, Y, Z;
        public string Mat;
        public int? Col;
        /// <summary>
        /// Col is optional, and a null Col lets VoxelColor fall back to the material's colour.
        /// </summary>
        public Voxel(int x, int y, int z, string mat, int? col = null)
        {
            X = x; Y = y; Z = z; Mat = mat; Col = col;
        }
    }

    public static class VoxelExt
    {
        /// <summary>
        /// Takes the explicit Col when set, or else the Top colour of the material named by Mat, or
        /// else a fixed fallback colour when the material is not in the table.
        /// </summary>
        public static int VoxelColor(this Voxel v)
        {
            if (v.Col.HasValue) return v.Col.Value;
            // A null Mat is looked up as an empty string, because Dictionary lookups throw on a
            // null key.
            return Materials.MatByKey.TryGetValue(v.Mat ?? string.Empty, out var m) ? m.Top : 0xb98a52;
        }
    }

    /// <summary>v1.81: 블루프린트 보편화 종류 — 건물/배/탈것/무기/방어구.</summary>
    public static class BlueprintKindUtil
    {
        /// <summary>
        /// Any kind without its own arm, including Building, maps to "building", so ToKey and Parse
        /// round-trip all five kinds.
        /// </summary>
        public static string ToKey(BlueprintKind k) => k switch
        {
            BlueprintKind.Ship => "ship",
            BlueprintKind.Vehicle => "vehicle",
            BlueprintKind.Weapon => "weapon",
            BlueprintKind.Armor => "armor",
            _ => "building",
        };
        /// <summary>
        /// Unknown, empty or null strings all parse to Building, because constant string patterns
        /// never match null. IsValidKey is how a caller can tell a real "building" from this
        /// fallback.
        /// </summary>
        public static BlueprintKind Parse(string s) => s switch
        {
            "ship" => BlueprintKind.Ship,
            "vehicle" => BlueprintKind.Vehicle,
            "weapon" => BlueprintKind.Weapon,
            "armor" => BlueprintKind.Armor,
            _ => BlueprintKind.Building,
        };
        /// <summary>역직렬화된 종류 키가 알려진 키인가 (1.81).</summary>
        public static bool IsValidKey(string s)
            => s == "building" || s == "ship" || s == "vehicle" || s == "weapon" || s == "armor";
    }

    /// <summary>v1.15: 무기 계열 enum ↔ 직렬화 키 (검/활/단검/지팡이=4종).</summary>
    public static class WeaponLineKindUtil
    {
        /// <summary>
        /// Sword is the default arm, so any value not listed maps to "sword".
        /// </summary>
        public static string ToKey(WeaponLineKind k) => k switch
        {
            WeaponLineKind.Bow => "bow",
            WeaponLineKind.Dagger => "dagger",
            WeaponLineKind.Staff => "staff",
            _ => "sword",
        };

        /// <summary>
        /// Unrecognized or null keys become Sword, which matches the ToKey default.
        /// </summary>
        public static WeaponLineKind Parse(string s) => s switch
        {
            "bow" => WeaponLineKind.Bow,
            "dagger" => WeaponLineKind.Dagger,
            "staff" => WeaponLineKind.Staff,
            _ => WeaponLineKind.Sword,
        };
    }

    /// <summary>v1.15: UI용 검/활/단/지 정의.</summary>
    public static class WeaponLineDefs
    {
        /// <summary>
        /// Range is stored per line, so the bow and staff share 5 while the sword and dagger are
        /// short.
        /// </summary>
        public static readonly WeaponLineDef[] List =
        {
            new WeaponLineDef { Key = WeaponLineKind.Sword,  Name = "검",   Icon = "⚔", Range = 1.5f },
            new WeaponLineDef { Key = WeaponLineKind.Bow,    Name = "활",   Icon = "🏹", Range = 5f },
            new WeaponLineDef { Key = WeaponLineKind.Dagger, Name = "단검", Icon = "🗡", Range = 1.2f },
            new WeaponLineDef { Key = WeaponLineKind.Staff,  Name = "지팡이", Icon = "🪄", Range = 5f },
        };

        /// <summary>
        /// Scans List in order and returns the first entry whose Key matches. On a miss, def is
        /// default and the result is false.
        /// </summary>
        public static bool TryFind(WeaponLineKind key, out WeaponLineDef def)
        {
            foreach (var d in List) if (d.Key == key) { def = d; return true; }
            def = default;
            return false;
        }
    }

    /// <summary>v1.17: 장비 용도 enum ↔ 직렬화 키.</summary>
    public static class WeaponRoleUtil
    {
        /// <summary>
        /// Combat is the default arm, and Parse below uses the same default, so unknown roles end
        /// up as Combat in both directions.
        /// </summary>
        public static string ToKey(WeaponRole r) => r switch
        {
            WeaponRole.Chop => "chop",
            WeaponRole.Mine => "mine",
            WeaponRole.Dig => "dig",
            _ => "combat",
        };

        public static WeaponRole Parse(string s) => s switch
        {
            "chop" => WeaponRole.Chop,
            "mine" => WeaponRole.Mine,
            "dig" => WeaponRole.Dig,
            _ => WeaponRole.Combat,
        };
    }

    /// <summary>v1.17: UI용 전투/벌목/채광/굴착 정의.</summary>
    public static class WeaponRoleDefs
    {
        public static readonly WeaponRoleDef[] List =
        {
            new WeaponRoleDef { Key = WeaponRole.Combat, Name = "전투", Icon = "⚔️" },
            new WeaponRoleDef { Key = WeaponRole.Chop,   Name = "벌목", Icon = "🪓" },
            new WeaponRoleDef { Key = WeaponRole.Mine,   Name = "채광", Icon = "⛏️" },
            new WeaponRoleDef { Key = WeaponRole.Dig,    Name = "굴착", Icon = "⛏" },
        };
    }

    /// <summary>
    /// v1.82: 건물 role(제재소·대장간·저장고 …)의 추가 비용을 BOM 에 더한다.
    /// role 이 없거나 비용이 정의되지 않은 role 은 건너뛴다.
    /// </summary>
    public static class BuildingRoleDefs
    {
        /// <summary>건물 역할 목록.</summary>
        public static readonly BuildingRoleDef[] List =
        {
            new BuildingRoleDef { Key = "voxel_building", Name = "장식",     Icon = "⬛" },
            new BuildingRoleDef { Key = "campfire",       Name = "모닥불",   Icon = "🔥" },
            new BuildingRoleDef { Key = "house",          Name = "주거시설", Icon = "🏠" },
            new BuildingRoleDef { Key = "anvil",          Name = "대장간",   Icon = "🔨" },
            new BuildingRoleDef { Key = "storage",        Name = "저장고",   Icon = "📦" },
            new BuildingRoleDef { Key = "sawmill",        Name = "제재소",   Icon = "🪚" },
            new BuildingRoleDef { Key = "smelter",        Name = "제련소",   Icon = "⚙️" },
            new BuildingRoleDef { Key = "drill",          Name = "시추기",   Icon = "⛽" },
            new BuildingRoleDef { Key = "generator",      Name = "발전기",   Icon = "🔌" },
            new BuildingRoleDef { Key = "factory",        Name = "가공소",   Icon = "🏭" },
            new BuildingRoleDef { Key = "paper_mill",     Name = "종이공방", Icon = "📜" },
        };

        /// <summary>
        /// Gives the extra materials for each role. Roles in List without an entry here, such as
        /// campfire or house, add nothing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> ROLE_COST = new Dictionary<string, Dictionary<string, int>>
        {
            ["anvil"] = new Dictionary<string, int> { ["ingot_T2"] = 3 },
            ["storage"] = new Dictionary<string, int> { ["rope"] = 2, ["plank"] = 2 },
            ["sawmill"] = new Dictionary<string, int> { ["iron_plate"] = 3 },
            ["smelter"] = new Dictionary<string, int> { ["brick"] = 6, ["flint"] = 2 },
            ["paper_mill"] = new Dictionary<string, int> { ["cloth"] = 3, ["rope"] = 2 },
            ["factory"] = new Dictionary<string, int> { ["iron_plate"] = 4, ["copper_wire"] = 2 },
            ["generator"] = new Dictionary<string, int> { ["motor"] = 1, ["copper_wire"] = 3 },
            ["drill"] = new Dictionary<string, int> { ["iron_plate"] = 4, ["motor"] = 1 },
        };

        /// <summary>
        /// Changes bom in place and adds to any count it already holds. Example: bom {plank: 5}
        /// with role "storage" becomes {plank: 7, rope: 2}. A null bom, an empty role or a role
        /// with no cost entry leaves bom unchanged.
        /// </summary>
        public static void AddRoleCost(Dictionary<string, int> bom, string role)
        {
            if (bom == null || string.IsNullOrEmpty(role)) return;
            if (!ROLE_COST.TryGetValue(role, out var c)) return;
            foreach (var kv in c)
            {
                // A missing key counts as 0, so a new material is inserted rather than throwing.
                bom[kv.Key] = (bom.TryGetValue(kv.Key, out var cur) ? cur : 0) + kv.Value;
            }
        }
    }

    /// <summary>
    /// v1.82: 건물/무기/방어구/배/탈것 종류.
    ///
    /// v1.83: 모든 종류를 작업대 하나에서 만든다.
    /// </summary>
    public static class BlueprintKinds
    {
        /// <summary>
        /// Every kind in Map uses this host value.
        /// </summary>
        public const string CRAFT_HOST = "workbench";
        public static readonly Dictionary<BlueprintKind, BlueprintKindDef> Map = new Dictionary<BlueprintKind, BlueprintKindDef>
        {
            [BlueprintKind.Building] = new BlueprintKindDef { Key = BlueprintKind.Building, Name = "건물",  Icon = "🏗️", CraftHost = CRAFT_HOST, Placeable = true,  Rideable = false },
            [BlueprintKind.Ship] = new BlueprintKindDef { Key = BlueprintKind.Ship, Name = "배",    Icon = "⛵",  CraftHost = CRAFT_HOST, Placeable = false, Rideable = true, WaterOnly = true },
            [BlueprintKind.Vehicle] = new BlueprintKindDef { Key = BlueprintKind.Vehicle, Name = "탈것",  Icon = "🚗", CraftHost = CRAFT_HOST, Placeable = false, Rideable = true, LandOnly = true },
            [BlueprintKind.Weapon] = new BlueprintKindDef { Key = BlueprintKind.Weapon, Name = "무기",  Icon = "🗡️", CraftHost = CRAFT_HOST, Placeable = false, Rideable = false },
            [BlueprintKind.Armor] = new BlueprintKindDef { Key = BlueprintKind.Armor, Name = "방어구", Icon = "🛡️", CraftHost = CRAFT_HOST, Placeable = false, Rideable = false },
        };

        /// <summary>
        /// Built from Map, so Map must be declared first. Static field initializers run in text
        /// order, and if this field came first, Map would still be null when List was built.
        /// </summary>
        public static readonly BlueprintKindDef[] List =
        {
            Map[BlueprintKind.Building], Map[BlueprintKind.Ship], Map[BlueprintKind.Vehicle],
            Map[BlueprintKind.Weapon], Map[BlueprintKind.Armor],
        };
    }

    public sealed class Part
    {
        /// <summary>
        /// Rot gives a zero rotation when R is unset, so callers never have to handle the null.
        /// </summary>
        public string Kind; public double3 P, S; public double3? R;
        public double3 Rot => R ?? double3.zero;
        public string Mat; public int? Col;
        public List<double3> Path;
        public int? Id, Parent;
        public bool? Hidden;
        public int? MirrorId;
        public PartMotor Motor;
        public double? RoofBulge;

        /// <summary>
        /// MemberwiseClone copies every field. Path then gets a new list, so adding or removing
        /// points on the clone's path does not change the original's list.
        /// </summary>
        public Part Clone()
        {
            var c = (Part)MemberwiseClone();
            c.P = P; c.S = S; c.R = R;
            c.Path = Path == null ? null : new List<double3>(Path);
            c.Motor = Motor;
            c.RoofBulge = RoofBulge;
            return c;
        }
    }

    public sealed class Blueprint
    {
        public string Id, Name;
        public BlueprintKind Kind;
        public int? Grid;
        public List<Motor> Motors;
        public List<EngineLink> Links;
        public List<EngineLink> Strings;
        /// <summary>1.36: 배·탈것 체적/추력 배율.</summary>
        public float? Vscale;
        /// <summary>v1.15: 검/활/단검/지팡이 — 레거시 무기.</summary>
        public WeaponLineKind? WeaponLine;
        /// <summary>v1.17: 전투·벌목·채광·굴착.</summary>
        public WeaponRole? WeaponRole;
        /// <summary>
        /// v1.82: 건물 역할 — 장식·모닥불·주거시설·대장간·저장고·제재소·제련소·시추기·발전기·가공소·종이공방.
        /// </summary>
        public string BuildingRole;
        /// <summary>v1.87: 건물 1개 = 스킬 1개.</summary>
        public string SkillId;
        /// <summary>v1.106: 스킬 구슬 — 슬롯 0..5.</summary>
        public List<string> SkillIds;
        /// <summary>v1.106: 스킬 구슬 슬롯 수.</summary>
        public const int MAX_SKILL_ORBS = 6;

        /// <summary>
        /// Always returns exactly MAX_SKILL_ORBS slots, with unused slots set to null.
        /// </summary>
        public List<string> SkillOrbs()
        {
            const int Max = MAX_SKILL_ORBS;
            var o = new List<string>(Max);
            // The list is filled with nulls first so each slot index can be set directly.
            for (int i = 0; i < Max; i++) o.Add(null);
            if (SkillIds != null)
                for (int i = 0; i < SkillIds.Count && i < Max; i++)
                    if (!string.IsNullOrEmpty(SkillIds[i])) o[i] = SkillIds[i];
            bool has0 = false; for (int i = 0; i < o.Count; i++) if (o[i] != null) { has0 = true; break; }
            // The single SkillId is used only when SkillIds filled no slot. Example: SkillIds
            // empty and SkillId "x" gives [x, null, null, null, null, null].
            if (!has0 && !string.IsNullOrEmpty(SkillId)) o[0] = SkillId;
            return o;
        }

        /// <summary>
        /// Starts as an empty dictionary, so AddRoleCost can be called on a new blueprint without a
        /// null check.
        /// </summary>
        public Dictionary<string, int> Bom = new Dictionary<string, int>();
        public List<BlueprintGroup> Groups;
        public bool? Fine;
        /// <summary>
        /// Voxels also starts empty, while Parts, Groups and the other list fields stay null until
        /// they are assigned.
        /// </summary>
        public List<Voxel> Voxels = new List<Voxel>();
        public List<Part> Parts;
        public double CreatedAt;
    }

    public sealed class BlueprintGroup
    {
        public int Id;
        public float3? Pivot;
        public float3? Rot;
        /// <summary>
        /// Each group holds its own voxel list, and Pivot and Rot may be unset.
        /// </summary>
        public List<Voxel> Voxels = new List<Voxel>();
    }
}
