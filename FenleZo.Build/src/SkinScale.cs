/*
 * Defines the fixed lists of model and starter skin targets, builds the starter tool and tower
 * blueprints from primitive parts, and holds the voxel scale constants. While SkinRegistry loads
 * voxel skins, LegacyVscale turns the fine flag into an explicit scale, and SkinScaleMigration
 * then subdivides coarse skins onto the 0.25 scale. IsStale compares a saved blueprint with its
 * starter counterpart.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace FenleZo.Build {

// 모델 스킨 대상 목록
public static class ModelSkinTargets
{
    /// <summary>
    /// Ids are namespaced by prefix (node:, animal:, monster:), and young animals add :baby to the
    /// adult id, so each growth stage is skinned separately.
    /// </summary>
    public static readonly ModelSkinTarget[] List = {
        new ModelSkinTarget { Id = "player", Name = "플레이어", Icon = "" },
        new ModelSkinTarget { Id = "node:tree", Name = "나무(자원)", Icon = "" },
        new ModelSkinTarget { Id = "node:rock", Name = "돌(자원)", Icon = "" },
        new ModelSkinTarget { Id = "node:ore", Name = "광석(자원)", Icon = "" },
        new ModelSkinTarget { Id = "animal:chicken", Name = "닭", Icon = "" },
        new ModelSkinTarget { Id = "animal:chicken:baby", Name = "병아리", Icon = "" },
        new ModelSkinTarget { Id = "animal:duck", Name = "오리", Icon = "" },
        new ModelSkinTarget { Id = "animal:duck:baby", Name = "새끼 오리", Icon = "" },
        new ModelSkinTarget { Id = "animal:pig", Name = "돼지", Icon = "" },
        new ModelSkinTarget { Id = "animal:pig:baby", Name = "새끼 돼지", Icon = "" },
        new ModelSkinTarget { Id = "animal:cow", Name = "소", Icon = "" },
        new ModelSkinTarget { Id = "animal:cow:baby", Name = "송아지", Icon = "" },
        new ModelSkinTarget { Id = "animal:wolf", Name = "늑대", Icon = "" },
        new ModelSkinTarget { Id = "animal:wolf:baby", Name = "새끼 늑대", Icon = "" },
        new ModelSkinTarget { Id = "monster:slime", Name = "슬라임", Icon = "" },
        new ModelSkinTarget { Id = "monster:split_slime", Name = "분열 슬라임", Icon = "" },
        new ModelSkinTarget { Id = "monster:skeleton", Name = "해골", Icon = "" },
        new ModelSkinTarget { Id = "monster:skeleton_archer", Name = "해골 궁수", Icon = "" },
        new ModelSkinTarget { Id = "monster:skeleton_shaman", Name = "해골 주술사", Icon = "" },
        new ModelSkinTarget { Id = "monster:orc", Name = "오크", Icon = "" },
        new ModelSkinTarget { Id = "monster:orc_archer", Name = "오크 궁수", Icon = "" },
        new ModelSkinTarget { Id = "monster:orc_mage", Name = "오크 마법사", Icon = "" },
        new ModelSkinTarget { Id = "monster:troll", Name = "트롤", Icon = "" },
    };
}

// 스타터 스킨 대상 (skinId = bp_<설계도id>).
public static class StarterSkinTargets
{
    /// <summary>
    /// Ids come from BlueprintItemKey, as in bp_starter_sword, which is the same key a blueprint
    /// recipe produces as its result item.
    /// </summary>
    public static readonly ModelSkinTarget[] List = {
        new ModelSkinTarget { Id = SkinRegistry.BlueprintItemKey("starter_sword"), Name = "나무칼", Icon = "" },
        new ModelSkinTarget { Id = SkinRegistry.BlueprintItemKey("starter_axe"),   Name = "나무 도끼", Icon = "" },
        new ModelSkinTarget { Id = SkinRegistry.BlueprintItemKey("starter_pick"),  Name = "나무 곡괭이", Icon = "" },
        new ModelSkinTarget { Id = SkinRegistry.BlueprintItemKey("starter_shovel"),Name = "나무 삽", Icon = "" },
    };
}

/// <summary>스타터 설계도 파츠 생성용 내부 헬퍼.</summary>
internal static class StarterParts
{
    public static Part P(string kind, string mat, double px, double py, double pz,
                        double sx, double sy, double sz, double3? r = null)
        => new Part { Kind = kind, Mat = mat, P = new double3(px, py, pz),
                      S = new double3(sx, sy, sz), R = r };

    /// <summary>
    /// Every starter tool begins with this same mount-material box; only its py differs between
    /// tools.
    /// </summary>
    public static Part Grip(double px, double py, double pz)
        => P("box", "mount", px, py, pz, 0.16, 0.34, 0.16);

    /// <summary>
    /// Voxels is an empty list rather than null, Bom is derived from the parts, and CreatedAt is
    /// fixed at 0.
    /// </summary>
    public static Blueprint Make(string id, string name, BlueprintKind kind, List<Part> parts)
        => new Blueprint { Id = id, Name = name, Kind = kind, Voxels = new List<Voxel>(),
                           Parts = parts, Bom = Parts.BomOfParts(parts), CreatedAt = 0 };
}

/// <summary>스타터 도구 4종 (파츠 설계도).</summary>
internal static class StarterTools
{
    private const string W = "plank"; // 나무 재료
    public static Blueprint Sword() {
        var parts = new List<Part>() {
            StarterParts.Grip(0, 0.21, 0),
            StarterParts.P("cylinder", W, 0, 0.21, 0, 0.17, 0.42, 0.17),
            StarterParts.P("box", W, 0, 0.50, 0, 0.62, 0.15, 0.20),
            StarterParts.P("box", W, 0, 1.10, 0, 0.24, 1.05, 0.13),
            StarterParts.P("cone", W, 0, 1.72, 0, 0.24, 0.20, 0.13),
        };
        // All four tools use WeaponLineKind.Sword; only WeaponRole (Combat, Chop, Mine, Dig) sets
        // them apart.
        var bp = StarterParts.Make("starter_sword", "나무칼", BlueprintKind.Weapon, parts);
        bp.WeaponLine = WeaponLineKind.Sword; bp.WeaponRole = WeaponRole.Combat;
        return bp;
    }
    public static Blueprint Axe() {
        var parts = new List<Part>() {
            StarterParts.Grip(0, 0.24, 0),
            StarterParts.P("cylinder", W, 0, 0.50, 0, 0.15, 1.0, 0.15),
            StarterParts.P("box", W, -0.11, 1.06, 0, 0.32, 0.36, 0.16),
            StarterParts.P("bevelbox", W, -0.34, 1.06, 0, 0.18, 0.32, 0.09),
        };
        var bp = StarterParts.Make("starter_axe", "나무 도끼", BlueprintKind.Weapon, parts);
        bp.WeaponLine = WeaponLineKind.Sword; bp.WeaponRole = WeaponRole.Chop;
        return bp;
    }
    public static Blueprint Pick() {
        // The two cones mirror each other, with px −0.49 and +0.49 and opposite third r components
        // of ±π/2, on either side of the 0.78-wide head box.
        var parts = new List<Part>() {
            StarterParts.Grip(0, 0.24, 0),
            StarterParts.P("cylinder", W, 0, 0.50, 0, 0.15, 1.0, 0.15),
            StarterParts.P("box", W, 0, 1.06, 0, 0.78, 0.15, 0.13),
            StarterParts.P("cone", W, -0.49, 1.06, 0, 0.15, 0.22, 0.13,
                new double3(0, 0, Math.PI / 2)),
            StarterParts.P("cone", W, 0.49, 1.06, 0, 0.15, 0.22, 0.13,
                new double3(0, 0, -Math.PI / 2)),
        };
        var bp = StarterParts.Make("starter_pick", "나무 곡괭이", BlueprintKind.Weapon, parts);
        bp.WeaponLine = WeaponLineKind.Sword; bp.WeaponRole = WeaponRole.Mine;
        return bp;
    }
    public static Blueprint Shovel() {
        var parts = new List<Part>() {
            StarterParts.Grip(0, 0.28, 0),
            StarterParts.P("cylinder", W, 0, 0.58, 0, 0.15, 1.16, 0.15),
            StarterParts.P("box", W, 0, 1.35, 0, 0.46, 0.38, 0.09),
            StarterParts.P("bevelbox", W, 0, 1.60, 0, 0.44, 0.13, 0.07),
        };
        var bp = StarterParts.Make("starter_shovel", "나무 삽", BlueprintKind.Weapon, parts);
        bp.WeaponLine = WeaponLineKind.Sword; bp.WeaponRole = WeaponRole.Dig;
        return bp;
    }
}

/// <summary>스타터 타워 2종 (건물형 파츠).</summary>
internal static class StarterTowers
{
    /// <summary>
    /// Tower bodies use stone_plate, while the motor and the parts it drives use iron_plate.
    /// </summary>
    private const string S = "stone_plate";
    private const string I = "iron_plate";
    // 활 타워: 모터 받침(id 1) + 연결된 활대(id 2)
    public static Blueprint MakeArrowTower() {
        var parts = new List<Part>() {
            StarterParts.P("box", S, 0, 0.6, 0, 0.8, 1.2, 0.8),
            StarterParts.P("box", S, 0, 1.32, 0, 1.24, 0.24, 1.24),
            StarterParts.P("cylinder", I, 0, 1.54, 0, 0.22, 0.20, 0.22),
            StarterParts.P("box", I, 0, 1.56, 0.26, 1.0, 0.12, 0.12),   // 활대 muzzle
            StarterParts.P("box", "feeder", 0, 1.56, -0.30, 0.44, 0.28, 0.26),
        };
        // Ids are tied to list indexes, so inserting or reordering parts above would move the
        // motor and its link onto other pieces. Only these two parts get an Id.
        parts[2].Id = 1; parts[3].Id = 2;
        // Links holds the Id 2 given to the bar, not an index. This motor is built with Speed 0,
        // unlike the spin tower's 2.5.
        parts[2].Motor = new PartMotor { Axis = 4, Speed = 0, Links = new List<int> { 2 } };
        var bp = StarterParts.Make("starter_tower_archer", "활 타워", BlueprintKind.Building, parts);
        bp.BuildingRole = "voxel_building";
        return bp;
    }
    // 회전 칼날 타워: 모터 받침(id 1) + 연결된 칼날(id 2)
    public static Blueprint MakeSpinTower() {
        var parts = new List<Part>() {
            StarterParts.P("box", S, 0, 0.6, 0, 0.8, 1.2, 0.8),
            StarterParts.P("cylinder", I, 0, 1.32, 0, 0.26, 0.20, 0.26),
            StarterParts.P("box", I, 0, 1.34, 0, 1.8, 0.10, 0.16),      // 회전 칼날
        };
        // Same Id pattern as the arrow tower, but the motor part sits at index 1 here.
        parts[1].Id = 1; parts[2].Id = 2;
        parts[1].Motor = new PartMotor { Axis = 4, Speed = 2.5, Links = new List<int> { 2 } };
        var bp = StarterParts.Make("starter_tower_spin", "회전 칼날 타워", BlueprintKind.Building, parts);
        bp.BuildingRole = "voxel_building";
        return bp;
    }
}

public static class StarterBlueprints
{
    /// <summary>
    /// Built once when the class is first used. Every reader of All shares these same Blueprint
    /// instances, so changing one changes it for all of them.
    /// </summary>
    public static readonly List<Blueprint> All = new List<Blueprint> {
        StarterTools.Sword(), StarterTools.Axe(), StarterTools.Pick(), StarterTools.Shovel(),
        StarterTowers.MakeArrowTower(), StarterTowers.MakeSpinTower(),
    };

    /// <summary>저장된 설계도가 복셀형이고 스타터가 파츠형이면 낡은 것으로 본다.</summary>
    public static bool IsStale(Blueprint cur, Blueprint starter) {
        if (cur == null || starter == null) return false;
        // Null on either side is never stale. Otherwise this is true only when the starter is
        // parts-based and the saved blueprint is not, so two blueprints of the same style never
        // count as stale.
        return starter.IsPartsBlueprint() && !cur.IsPartsBlueprint();
    }
}

/// <summary>복셀 그리드·월드 스케일 기준값.</summary>
public static class VoxelScale
{
    /// <summary>
    /// When a skin has no Grid of its own, SkinScaleMigration multiplies this default by its
    /// factor.
    /// </summary>
    public const int VOXEL_GRID = 12;            // 복셀 그리드 1변(칸)
    public const float VOXEL_WORLD_HW = 0.133f;  // 그리드 1칸 반폭
    /// <summary>
    /// VoxelHW treats a null or non-positive vscale as 1. By default a cell is 0.133 × 1.5 =
    /// 0.1995; with vscale 0.5 the half width is 0.0665 and the cell is 0.09975.
    /// </summary>
    public const float VOXEL_TILE_RATIO = 1.5f;  // 논리 칸 = 반폭의 1.5배

    /// <summary>그리드 1칸 반폭 (월드) — 개체별 스케일(vscale, 기본 1).</summary>
    public static float VoxelHW(float? vscale = null) { return VOXEL_WORLD_HW * ((vscale.HasValue && vscale.Value > 0f) ? vscale.Value : 1f); }

    /// <summary>논리 칸 1개 월드 길이 — voxelHW × VOXEL_TILE_RATIO.</summary>
    public static float VoxelCellWorld(float? vscale = null) { return VoxelHW(vscale) * VOXEL_TILE_RATIO; }

    /// <summary>older 복셀 스킨 스케일: fine:true → vscale 0.5. 명시 vscale 우선.</summary>
    public static float? LegacyVscale(float? vscale, bool? fine)
    {
        // An explicit vscale wins even when fine is set, so (0.25, true) gives 0.25.
        if (vscale != null) return vscale;
        // (null, true) gives 0.5, while (null, false) and (null, null) stay null, which VoxelHW
        // reads as 1.
        return fine == true ? 0.5f : null;
    }
}

/// <summary>
/// vscale 이 0.25 보다 큰 복셀 스킨을 0.25 격자로 분할한다 — 셀 1개 → f³ 서브셀.
/// 모터 보유 스킨과 이미 0.25 이하인 스킨은 그대로 둔다 (멱등).
/// </summary>
public static class SkinScaleMigration
{
    // 보정 목표 스케일.
    internal const float CURRENT_VSCALE = 0.25f;

    /// <summary>
    /// Returns the same instance when no split applies. Otherwise it returns a new skin that
    /// carries only voxels, grid, motors and the 0.25 scale.
    /// </summary>
    internal static ItemSkin MigrateSkinScale(ItemSkin s)
    {
        float v = s.Vscale != null ? s.Vscale.Value : 1f;
        // The 1e-6 tolerance lets a value that equals 0.25 up to float rounding pass as already
        // migrated.
        if ((s.Motors != null && s.Motors.Count > 0) || v <= 0.25f + 1e-6f) return s;
        // The factor is the rounded ratio to 0.25: vscale 1 gives 4 and 0.5 gives 2. A vscale of
        // 0.3 rounds to 1 and is returned by the next check, keeping 0.3.
        int f = (int)math.round(v / CURRENT_VSCALE);
        if (f <= 1) return s;
        var Voxels = new List<Voxel>();
        // Each voxel (x, y, z) becomes an f×f×f block starting at (x·f, y·f, z·f) with the same
        // Mat and Col. At f = 4, one voxel becomes 64.
        foreach (var pv in s.Voxels)
            for (int dz = 0; dz < f; dz++)
                for (int dy = 0; dy < f; dy++)
                    for (int dx = 0; dx < f; dx++)
                        Voxels.Add(new Voxel(pv.X * f + dx, pv.Y * f + dy, pv.Z * f + dz, pv.Mat, pv.Col));
        // Grid scales by the same factor, falling back to VOXEL_GRID, so a grid-less skin at
        // vscale 1 gets 48. The 0.25 result makes a second call return early.
        return new ItemSkin {
            Voxels = Voxels, Grid = (s.Grid != null ? s.Grid.Value : VoxelScale.VOXEL_GRID) * f,
            Motors = s.Motors, Vscale = CURRENT_VSCALE,
        };
    }
}

}
