/*
 * Static lookup tables describe each building material: its display entry with three face colours,
 * its stats, its flammability and its weight. The helpers read those tables and fall back to fixed
 * defaults when a key is null or missing. StructTier sorts a material into a structural tier by
 * its durability, and WeaponSpecialCapacity uses that tier and the special-block test to count a
 * voxel list. MotorAxes turns an axis index into a direction vector. MotorAction, Motor and
 * MotorFollow are plain data holders for motor groups, their pivots and their scripted actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

namespace FenleZo.Build;

public static class Materials
{
    /// <summary>
    /// Display definitions, one per material key. Colours are packed 0xRRGGBB integers, and the
    /// entries shade from Top as the lightest down to Right as the darkest, e.g. wood 0xC9A97A,
    /// 0xB08F60, 0x8F7148. The last entry refers to MOUNT_MAT before its declaration, which
    /// compiles because a const is not a runtime-initialized field.
    /// </summary>
    public static readonly MatDef[] List =
    {
        // ── 기본 재료 ──
        new() { Key = "wood",    Name = "통나무",   Icon = "", Top = 0xC9A97A, Left = 0xB08F60, Right = 0x8F7148 },
        new() { Key = "plank",   Name = "판자",     Icon = "", Top = 0xE4D5AC, Left = 0xD2C294, Right = 0xBFAE7E },
        new() { Key = "stone_plate", Name = "돌판", Icon = "", Top = 0xE6D99C, Left = 0xD0C37E, Right = 0xB3A765 },
        new() { Key = "nail",    Name = "못",       Icon = "", Top = 0xD8DDE4, Left = 0xB4BCC6, Right = 0x8F97A1 },
        // ── 정련 부품 ──
        new() { Key = "iron_plate", Name = "철판",   Icon = "", Top = 0xA6AEBA, Left = 0x868F9C, Right = 0x646C78 },
        new() { Key = "wire",       Name = "철사",   Icon = "", Top = 0xD89A5A, Left = 0xB87333, Right = 0x8F5826 },
        new() { Key = "feeder",     Name = "급탄기", Icon = "", Top = 0x4AA0E0, Left = 0x3A80C0, Right = 0x2A60A0 },
        new() { Key = "motor",      Name = "모터",   Icon = "", Top = 0x6B7178, Left = 0x4E545B, Right = 0x383D43 },
        new() { Key = "propeller",  Name = "프로펠러", Icon = "", Top = 0xDFE6EE,  Left = 0xB9C2CC,  Right = 0x939CA6 },
        new() { Key = "wheel",      Name = "바퀴",   Icon = "", Top = 0x3A3F47, Left = 0x2A2E34, Right = 0x1C1F24 },
        new() { Key = "engine",     Name = "엔진",   Icon = "", Top = 0x8A5A30, Left = 0x6A4424, Right = 0x4A2F18 },
        new() { Key = "generator",  Name = "발전기", Icon = "", Top = 0x4A6A8A, Left = 0x36506A, Right = 0x263A4E },
        new() { Key = "lamp_block", Name = "조명 블럭", Icon = "", Top = 0xFFF4C2, Left = 0xFFE690, Right = 0xFFD45A },
        new() { Key = "cement", Name = "시멘트", Icon = "", Top = 0xB8B2A6, Left = 0x968F82, Right = 0x726C61 },
        new() { Key = "dirt",   Name = "흙",     Icon = "", Top = 0x8A6A45, Left = 0x6E5436, Right = 0x523F28 },
        new() { Key = "glass",      Name = "유리",      Icon = "", Top = 0xBFE6F2,  Left = 0xA4D6EA,  Right = 0x88C2DC },
        new() { Key = "plaster", Name = "회벽",  Icon = "", Top = 0xE8D7BA, Left = 0xD8C4A2, Right = 0xC2AB86 },
        new() { Key = "brick", Name = "벽돌",    Icon = "", Top = 0xC08468, Left = 0xA96F55, Right = 0x8F5A44 },
        new() { Key = "timber", Name = "목재 빔", Icon = "", Top = 0xDCCDA4, Left = 0xC9B98C, Right = 0xB5A578 },
        // ── 성분 블럭·정수 ──
        new() { Key = "poison",     Name = "독 블럭", Icon = "", Top = 0x6FCF5A, Left = 0x4FA83E, Right = 0x387D2B },
        new() { Key = "bomb",       Name = "폭탄 블럭", Icon = "", Top = 0xE0593A,  Left = 0xB8402A,  Right = 0x8A2C1C },
        new() { Key = "fire_orb",   Name = "화염 구슬", Icon = "", Top = 0xFF7A3A,  Left = 0xE0552A,  Right = 0xB03A1C },
        new() { Key = "lightning_orb", Name = "번개 구슬", Icon = "", Top = 0xFFE24A, Left = 0xE0C024, Right = 0xB09614 },
        new() { Key = "frost_orb",  Name = "빙결 구슬", Icon = "", Top = 0x8FE0F0, Left = 0x5FB4D0, Right = 0x3D8AA6 },
        new() { Key = "arcane_orb", Name = "비전 구슬", Icon = "", Top = 0xB86FF0, Left = 0x9048D0, Right = 0x6A2EA6 },
        new() { Key = "strength_stone", Name = "힘의 돌", Icon = "", Top = 0xD06A4A,  Left = 0xA84E34,  Right = 0x7E3824 },
        new() { Key = "bear_heart", Name = "곰의 심장", Icon = "", Top = 0xD0454A, Left = 0xA83036, Right = 0x7E2026 },
        new() { Key = "hawk_eye", Name = "매의 눈", Icon = "", Top = 0xD8C054, Left = 0xB89C34, Right = 0x8E7726 },
        new() { Key = "swift_feather", Name = "바람 깃", Icon = "", Top = 0x9FD8E0, Left = 0x6FB4C0, Right = 0x4D8A96 },
        new() { Key = "iron_brace", Name = "강철 보강재", Icon = "", Top = 0x8A939E, Left = 0x6C747E, Right = 0x50565E },
        new() { Key = "crit_wedge", Name = "파괴 쐐기", Icon = "", Top = 0xE05A4A, Left = 0xB84234, Right = 0x8A2C1C },
        new() { Key = "vampiric_oath", Name = "흡혈의 서약", Icon = "", Top = 0xA03050, Left = 0x7E2440, Right = 0x5C1830 },
        new() { Key = "swift_buckle", Name = "질풍 버클", Icon = "", Top = 0x6FD0A0, Left = 0x4FA87E, Right = 0x387D5C },
        new() { Key = "bleed_ampoule", Name = "출혈 앰플", Icon = "", Top = 0xD02838,  Left = 0xA81E2C,  Right = 0x80141E }, // 핏빛 적색
        new() { Key = "corrode_ampoule", Name = "부식 앰플", Icon = "", Top = 0x9AD84A, Left = 0x76A838, Right = 0x547A26 },
        new() { Key = "shock_ampoule", Name = "감전 앰플", Icon = "", Top = 0xFFD024, Left = 0xD0A818, Right = 0xA07E10 }, // 황금 섬광
        new() { Key = "split_nozzle", Name = "분기 노즐", Icon = "", Top = 0x6FB4E0, Left = 0x4F90C0, Right = 0x386CA0 },
        new() { Key = "pierce_tip", Name = "관통 촉", Icon = "", Top = 0xD0D0D8, Left = 0xA8A8B2, Right = 0x80808A },
        new() { Key = "ricochet", Name = "도탄 장치", Icon = "", Top = 0xE0A850, Left = 0xB88438, Right = 0x8A6226 },
        new() { Key = "shadow_execution", Name = "그림자 처형기", Icon = "", Top = 0x6A3A8A, Left = 0x502A6A, Right = 0x381C4A }, // 보라빛 암흑
        new() { Key = "undying_heart", Name = "불사의 심장석", Icon = "", Top = 0xF06A8A, Left = 0xC8506A, Right = 0x9A3A4E },
        new() { Key = "nemesis_core", Name = "복수의 핵", Icon = "", Top = 0xE05030, Left = 0xB83C22, Right = 0x8A2C16 }, // 진홍 코어
        new() { Key = Materials.MOUNT_MAT, Name = "그립(잡는 위치)", Icon = "", Top = 0xFF3DF0, Left = 0xD02EC6, Right = 0xA0229B },
    };
    /// <summary>
    /// The grip material key. Its Stats entry has zero Atk and Dur, StructTier returns -1 for it,
    /// and it is absent from MatWeightTable, so MatWeight gives it the 0.18 fallback.
    /// </summary>
    public const string MOUNT_MAT = "mount";

    
    /// <summary>
    /// Display data for each attribute kind. Each Color equals the Top colour of the List entry
    /// whose Stats carry that Attr, e.g. Fire 0xFF7A3A matches fire_orb and Ice 0x8FE0F0 matches
    /// frost_orb.
    /// </summary>
    public static readonly Dictionary<AttrKind, AttrDef> AttrDefs = new()
    {
        [AttrKind.Poison] = new() { Name = "독", Icon = "", Color = 0x6FCF5A },
        [AttrKind.Bomb] = new() { Name = "폭발", Icon = "", Color = 0xE0593A },
        [AttrKind.Fire] = new() { Name = "화염", Icon = "", Color = 0xFF7A3A },
        [AttrKind.Lightning] = new() { Name = "번개", Icon = "", Color = 0xFFE24A },
        [AttrKind.Ice] = new() { Name = "빙결", Icon = "", Color = 0x8FE0F0 },
        [AttrKind.Arcane] = new() { Name = "비전", Icon = "", Color = 0xB86FF0 },
        [AttrKind.Bleed] = new() { Name = "출혈", Icon = "", Color = 0xD02838 },        // 핏빛 적색
        [AttrKind.Corrode] = new() { Name = "부식", Icon = "", Color = 0x9AD84A },
        [AttrKind.Shock] = new() { Name = "감전", Icon = "", Color = 0xFFD024 },         // 황금 섬광
    };

    
    /// <summary>
    /// Per-material stats keyed by the same strings as List. Dur drives StructTier, and the Essence
    /// and Impurity flags drive IsSpecialBlock. Fields an entry does not set keep the MatStat
    /// defaults.
    /// </summary>
    public static readonly Dictionary<string, MatStat> Stats = new()
    {
        ["wood"]   = new() { Atk = 0.2f, Dur = 5f, Flammability = 1f   },
        ["plank"]  = new() { Atk = 0.25f, Dur = 6f, Flammability = 1f },
        ["stone_plate"] = new() { Atk = 0.40f, Dur = 12f, },
        ["cement"] = new() { Atk = 0.35f, Dur = 16f },
        ["dirt"]   = new() { Atk = 0.15f, Dur = 8f },
        ["nail"]   = new() { Atk = 0.15f, Dur = 8f },
        ["timber"] = new() { Atk = 0.25f, Dur = 7f, Flammability = 1f },
        ["brick"]  = new() { Atk = 0.45f, Dur = 18f },
        ["plaster"] = new() { Atk = 0.30f, Dur = 10f, Flammability = .15f },
        ["glass"]  = new() { Atk = 0.20f, Dur = 3f },
        ["wire"]   = new() { Atk = 0.70f, Dur = 20f },
        ["feeder"] = new() { Atk = 0.20f, Dur = 14f, },
        ["iron_plate"] = new() { Atk = 1.10f, Dur = 40f },
        ["motor"]  = new() { Atk = 0.30f, Dur = 10f },
        ["engine"]    = new() { Atk = 0.30f, Dur = 10f },
        ["propeller"] = new() { Atk = 0.20f, Dur = 6f },
        ["wheel"]     = new() { Atk = 0.20f, Dur = 8f },
        ["generator"] = new() { Atk = 0.20f, Dur = 10f },
        ["lamp_block"] = new() { Atk = 0.20f, Dur = 8f, Light = 1.0f },
        ["poison"] = new() { Atk = 0.1f, Dur = 2f, Attr = AttrKind.Poison, AttrPow = 3f, Impurity = true },
        ["bomb"]   = new() { Atk = 0.1f, Dur = 2f, Attr = AttrKind.Bomb, AttrPow = 5f, Impurity = true },
        ["fire_orb"] = new() { Atk = 2.0f, Dur = 4f, Attr = AttrKind.Fire, AttrPow = 6f, Impurity = true },
        ["lightning_orb"] = new() { Atk = 2.5f, Dur = 3f, Attr = AttrKind.Lightning, AttrPow = 7f, Impurity = true },
        ["frost_orb"] = new() { Atk = 1.5f, Dur = 5f, Attr = AttrKind.Ice, AttrPow = 5f, Impurity = true },
        ["arcane_orb"] = new() { Atk = 3.0f, Dur = 3f, Attr = AttrKind.Arcane, AttrPow = 8f, Impurity = true },
        ["strength_stone"] = new() { Atk = 6.0f, Dur = 4f, Essence = true },
        ["bear_heart"] = new() { Atk = 0.2f, Dur = 5f, Hp = 25f, Essence = true },
        ["hawk_eye"] = new() { Atk = 0.2f, Dur = 3f, Crit = 0.05f, Essence = true },
        ["swift_feather"] = new() { Atk = 0.2f, Dur = 2f, AtkSpd = 0.04f, Essence = true },
        ["iron_brace"] = new() { Atk = 0.2f, Dur = 14f, Def = 10f, Essence = true },
        ["crit_wedge"] = new() { Atk = 0.2f, Dur = 3f, CritDmg = 0.5f, Essence = true },
        ["vampiric_oath"] = new() { Atk = 0.2f, Dur = 3f, Lifesteal = 0.08f, Essence = true },
        ["swift_buckle"] = new() { Atk = 0.2f, Dur = 3f, MoveSpd = 0.07f, Essence = true },
        ["bleed_ampoule"] = new() { Atk = 0.5f, Dur = 2f, Attr = AttrKind.Bleed, AttrPow = 5f, Impurity = true },
        ["corrode_ampoule"] = new() { Atk = 0.5f, Dur = 2f, Attr = AttrKind.Corrode, AttrPow = 5f, Impurity = true },
        ["shock_ampoule"] = new() { Atk = 1.5f, Dur = 2f, Attr = AttrKind.Shock, AttrPow = 6f, Impurity = true },
        ["split_nozzle"] = new() { Atk = 0.2f, Dur = 3f, Multishot = 2f, Essence = true },
        ["pierce_tip"] = new() { Atk = 0.2f, Dur = 4f, Pierce = 2f, Essence = true },
        ["ricochet"] = new() { Atk = 0.2f, Dur = 4f, Bounce = 2f, Essence = true },
        ["shadow_execution"] = new() { Atk = 0.5f, Dur = 3f, ExecHp = 30f, Essence = true },
        ["undying_heart"] = new() { Atk = 0.5f, Dur = 6f, Hp = 30f, Undying = true, Essence = true },
        ["nemesis_core"] = new() { Atk = 0.5f, Dur = 4f, Nemesis = true, Essence = true },
        [Materials.MOUNT_MAT] = new() { Atk = 0f, Dur = 0f },
    };

    
    /// <summary>
    /// Returned by MatStatOf for a null or unlisted key. Its Dur of 6 puts such keys in structural
    /// tier 0.
    /// </summary>
    private static readonly MatStat DefaultStat = new() { Atk = 0.20f, Dur = 6f };

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws ArgumentNullException on a
    /// null key. Every miss, null included, yields the one shared DefaultStat.
    /// </summary>
    public static MatStat MatStatOf(string key) =>
        key != null && Stats.TryGetValue(key, out var s) ? s : DefaultStat;
    /// <summary>
    /// An unlisted key reads Flammability from DefaultStat, which leaves it at the MatStat default.
    /// </summary>
    public static float MatFlammability(string key) => MatStatOf(key).Flammability;

    /// <summary>
    /// Flammability of inventory items, keyed by item keys rather than material keys. Some entries,
    /// such as paper and ore_T2, have no material entry in List.
    /// </summary>
    public static readonly Dictionary<string, float> ItemFlammability = new()
    {
        ["wood"] = 1f,
        ["plank"] = 1f,
        ["paper"] = 1f,
        ["magic_powder"] = 0.5f,
        ["stone"] = 0f,
        ["flint"] = 0f,
        ["ingot_T1"] = 0f,
        ["ore_T2"] = 0f,
    };

    /// <summary>
    /// A null or unlisted item key gives 0, so any item not in the table counts as non-flammable.
    /// </summary>
    public static float ItemFlam(string itemKey) =>
        itemKey != null && ItemFlammability.TryGetValue(itemKey, out var f) ? f : 0f;

    /// <summary>
    /// Weight per material key. MOUNT_MAT has no entry here.
    /// </summary>
    internal static readonly Dictionary<string, float> MatWeightTable = new()
    {
      ["wood"] = 0.17f, ["plank"] = 0.14f, ["dirt"] = 0.18f, ["feeder"] = 0.21f,
      ["stone_plate"] = 0.46f, ["cement"] = 0.39f, ["nail"] = 0.28f, ["wire"] = 0.25f,
      ["glass"] = 0.20f, ["plaster"] = 0.30f, ["timber"] = 0.16f, ["brick"] = 0.42f,
      ["iron_plate"] = 0.63f, ["motor"] = 0.42f, ["engine"] = 0.49f, ["generator"] = 0.35f,
      ["propeller"] = 0.21f, ["wheel"] = 0.32f,
      ["lamp_block"] = 0.16f,
      ["poison"] = 0.11f, ["bomb"] = 0.14f, ["fire_orb"] = 0.11f, ["lightning_orb"] = 0.11f,
      ["frost_orb"] = 0.11f, ["arcane_orb"] = 0.11f,
      ["strength_stone"] = 0.21f, ["bear_heart"] = 0.18f, ["hawk_eye"] = 0.11f,
      ["swift_feather"] = 0.05f, ["iron_brace"] = 0.28f, ["crit_wedge"] = 0.12f,
      ["vampiric_oath"] = 0.12f, ["swift_buckle"] = 0.08f,
      ["bleed_ampoule"] = 0.11f, ["corrode_ampoule"] = 0.11f, ["shock_ampoule"] = 0.11f,
      ["split_nozzle"] = 0.14f, ["pierce_tip"] = 0.12f, ["ricochet"] = 0.14f,
      ["shadow_execution"] = 0.14f, ["undying_heart"] = 0.18f, ["nemesis_core"] = 0.16f,
    };
    public const float WEIGHT_INTERVAL_BASE = 0.5f;
    public const float WEIGHT_INTERVAL_SLOPE = 0.64f;
    public const float WEIGHT_ATK_BONUS = 0.12f;

    /// <summary>
    /// Null, unlisted and mount keys all get 0.18, the same weight dirt has.
    /// </summary>
    public static float MatWeight(string key) =>
        key != null && MatWeightTable.TryGetValue(key, out var w) ? w : 0.18f;

    public static readonly HashSet<string> IronKeys = new() { "iron_plate", "nail" };
    public static readonly HashSet<string> ThrustPartKeys = new() { "propeller", "wheel" };

    /// <summary>
    /// Static field initializers run in textual order, so List is already filled when this
    /// dictionary is built. A duplicate Key in List would make ToDictionary throw during type
    /// initialization.
    /// </summary>
    public static readonly Dictionary<string, MatDef> MatByKey = List.ToDictionary(m => m.Key, m => m);

    public static bool IsMotorBlock(string mat) => mat == "motor" || mat == "engine";

    /// <summary>
    /// Returns an empty string for a null or unknown key.
    /// </summary>
    public static string MatIcon(string key) =>
        key != null && MatByKey.TryGetValue(key, out var d) ? d.Icon : "";

    /// <summary>
    /// A block is special when its Stats entry sets Essence (e.g. strength_stone) or Impurity (e.g.
    /// poison). Null and unknown keys are never special.
    /// </summary>
    public static bool IsSpecialBlock(string mat) =>
        mat != null && Stats.TryGetValue(mat, out var s) && (s.Essence || s.Impurity);

    /// <summary>
    /// Light is nullable. lamp_block is the one entry in Stats that sets it (1.0); every other key
    /// gives 0.
    /// </summary>
    public static float BlockLight(string mat) =>
        mat != null && Stats.TryGetValue(mat, out var s) && s.Light.HasValue ? s.Light.Value : 0f;

    /// <summary>
    /// Maps durability to a tier: Dur of at least 30 gives 3 (iron_plate, 40), at least 18 gives 2
    /// (brick 18, wire 20), at least 11 gives 1 (stone_plate 12, cement 16), and anything lower
    /// gives 0 (wood 5). The mount and special blocks return -1 before Dur is read, so iron_brace
    /// with Dur 14 is still -1. A null key falls through to DefaultStat and lands in tier 0.
    /// </summary>
    public static int StructTier(string mat)
    {
        if (mat == MOUNT_MAT || IsSpecialBlock(mat)) return -1;
        float dur = MatStatOf(mat).Dur;
        if (dur >= 30f) return 3;
        if (dur >= 18f) return 2;
        if (dur >= 11f) return 1;
        return 0;
    }

    /// <summary>
    /// Walks the voxels once and returns (capacity, special count, highest tier), where capacity is
    /// the highest tier capped by the number of tier 1 or higher blocks. Example: iron_plate, wood,
    /// wood and poison give tier 3 with a structural count of 1, since the wood is tier 0 and the
    /// poison is special, so the result is (1, 1, 3). An empty list gives (0, 0, 0).
    /// </summary>
    public static (int, int, int) WeaponSpecialCapacity(IReadOnlyList<Voxel> voxels)
    {
        int maxTier = 0;
        int structCount = 0;
        int specialCount = 0;
        foreach (var v in voxels)
        {
            // Special blocks are counted here and skipped, so they never add to the structural
            // count.
            if (IsSpecialBlock(v.Mat))
            {
                specialCount++;
                continue;
            }
            int tier = StructTier(v.Mat);
            // Tier 0 blocks and the mount (-1) neither count nor raise maxTier.
            if (tier >= 1)
            {
                structCount++;
                if (tier > maxTier) maxTier = tier;
            }
        }
        return (Math.Min(maxTier, structCount), specialCount, maxTier);
    }
}
/// <summary>
/// Maps a motor axis index to a unit direction vector.
/// </summary>
public static class MotorAxes
{
    /// <summary>
    /// An index outside 0..5 falls back to +Z, the same vector as index 0.
    /// </summary>
    public static float3 VecOf(int axisIdx) =>
        axisIdx >= 0 && axisIdx < List.Length ? List[axisIdx].Vec : new float3(0, 0, 1);

    /// <summary>
    /// Indices 0 to 5 hold +Z, -Z, +X, -X, +Y and -Y in that order. Indices 0 and 1 share the same
    /// Name and differ only in vector and icon.
    /// </summary>
    public static readonly MotorAxisDef[] List =
    {
        new() { Vec = new float3(0,0,1),  Name = "수평",     Icon = "↗" },
        new() { Vec = new float3(0,0,-1), Name = "수평",     Icon = "↙" },
        new() { Vec = new float3(1,0,0),  Name = "세로 X+", Icon = "↰" },
        new() { Vec = new float3(-1,0,0), Name = "세로 X−", Icon = "↺" },
        new() { Vec = new float3(0,1,0),  Name = "세로 Y+",  Icon = "️" },
        new() { Vec = new float3(0,-1,0), Name = "세로 Y−",  Icon = "" },
    };
}
/// <summary>
/// One step of a motor's action sequence. Kind decides which value field applies: Deg for a turn,
/// Sec for a wait.
/// </summary>
public struct MotorAction
{
    public MotorActionKind Kind;
    public float Deg;
    public float Sec;

    /// <summary>
    /// The factories set only the field their kind uses and leave the other at 0.
    /// </summary>
    public static MotorAction MakeTurn(float deg) => new() { Kind = MotorActionKind.Turn, Deg = deg };
    public static MotorAction MakeWait(float sec) => new() { Kind = MotorActionKind.Wait, Sec = sec };
}
/// <summary>
/// Mutable data for one motor: the positions it moves, a pivot, an axis number, a speed, an
/// optional action list, and optional hinge settings and follower.
/// </summary>
public sealed class Motor
{
    /// <summary>
    /// Created empty rather than null, so code can add positions to it straight away.
    /// </summary>
    public List<float3> Group = new();
    public float3 Pivot;
    public int Axis;
    public float Speed;
    public List<MotorAction>? Actions;
    /// <summary>
    /// Hinge, OpenDeg and Follow are nullable, so null means the setting was never given.
    /// </summary>
    public bool? Hinge;
    public float? OpenDeg;
    
    public MotorFollow? Follow;
}


/// <summary>
/// A follower attached to a motor: a pin position plus its own list of positions.
/// </summary>
public sealed class MotorFollow
{
    public float3 Pin;
    /// <summary>
    /// Created empty rather than null, like Motor.Group.
    /// </summary>
    public List<float3> Group = new();
}
