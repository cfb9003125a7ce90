using System;
using System.Collections.Generic;

namespace FenleZo.Build {

// 아이템·유닛 스킨 (공유 스킨 + 사용자 개별 스킨)

/// <summary>유닛 종류별 스킨.</summary>
public sealed class ItemSkin {
    public List<Voxel> Voxels = new List<Voxel>();
    public int? Grid;
    public List<Motor> Motors;
    public float? Vscale;
    public List<Part> Parts;
    public bool? Fine;
}

/// <summary>
/// 실행 중 스킨 (공유 스킨 + 사용자 개별 착용).
/// 아이템 복셀 스킨의 단일 진입점.
/// </summary>
public static partial class SkinRegistry
{
    // 공유 스킨
    private static readonly Dictionary<string, ItemSkin> skinRegistry = new Dictionary<string, ItemSkin>();
    // 이 클라이언트만 입힌 개별 아이템 스킨
    private static readonly Dictionary<string, ItemSkin> personalSkins = new Dictionary<string, ItemSkin>();
    // 렌더러 캐시 무효화용 epoch
    private static int _skinEpoch = 0;
    // 등록된 스킨이 없을 때 기본 스킨을 내려주는 프로바이더.
    public static Func<string, ItemSkin> DefaultSkinProvider;

    /// <summary>
    /// Every write below bumps this, so renderers can compare epochs to detect any skin or
    /// blueprint change.
    /// </summary>
    public static int SkinEpoch() { return _skinEpoch; }

    /// <summary>공유 스킨 설정 (비어 있으면 제거).</summary>
    public static void SetItemSkin(string itemId, ItemSkin skin)
    {
        // A skin with no voxels and no parts counts as empty and removes the entry instead of
        // storing it.
        if (skin != null && (skin.Voxels.Count > 0 || (skin.Parts != null && skin.Parts.Count > 0)))
            skinRegistry[itemId] = skin;
        else
            skinRegistry.Remove(itemId);
        // Bumped even when nothing was stored, so a removal also invalidates caches.
        _skinEpoch++;
    }

    /// <summary>개별 아이템에 적용된 스킨 우선, 아니면 공유/기본 스킨. 없으면 null.</summary>
    public static ItemSkin GetItemSkin(string itemId)
    {
        // Lookup order is personal, then shared, then the default provider; a null id skips both
        // maps and goes straight to the provider.
        if (itemId != null && personalSkins.TryGetValue(itemId, out var p)) return p;
        if (itemId != null && skinRegistry.TryGetValue(itemId, out var s)) return s;
        return DefaultSkinProvider != null ? DefaultSkinProvider(itemId) : null;
    }

    /// <summary>(저장용).</summary>
    public static Dictionary<string, ItemSkin> AllItemSkins() { return skinRegistry; }

    public static void LoadItemSkins(Dictionary<string, ItemSkin> map)
    {
        // A load replaces all shared skins; a null map leaves the registry empty.
        skinRegistry.Clear();
        if (map != null) foreach (var kv in map)
        {
            var s = kv.Value;
            if (s == null) continue;
            // Parts skins keep only their parts; voxels, grid, motors and scale are dropped.
            if (s.Parts != null && s.Parts.Count > 0)
            {
                skinRegistry[kv.Key] = new ItemSkin { Voxels = new List<Voxel>(), Parts = s.Parts };
                continue;
            }
            if (s.Voxels == null) continue;
            // Voxel skins first get a scale from the old fine flag, then are split to the current
            // scale.
            skinRegistry[kv.Key] = SkinScaleMigration.MigrateSkinScale(new ItemSkin {
                Voxels = s.Voxels, Grid = s.Grid, Motors = s.Motors,
                Vscale = VoxelScale.LegacyVscale(s.Vscale, s.Fine),
            });
        }
        // One bump after the whole load, not one per entry.
        _skinEpoch++;
    }

    /// <summary>이 클라이언트만 개별 아이템에 스킨을 입힌다 (비어 있으면 제거).</summary>
    public static void SetPersonalItemSkin(string itemId, ItemSkin skin)
    {
        if (skin != null && (skin.Voxels.Count > 0 || (skin.Parts != null && skin.Parts.Count > 0)))
            personalSkins[itemId] = skin;
        else
            personalSkins.Remove(itemId);
        _skinEpoch++;
    }

    /// <summary>개별 아이템의 나 전용 스킨. 없으면 null.</summary>
    public static ItemSkin GetPersonalItemSkin(string itemId)
    {
        // Unlike GetItemSkin there is no fallback, and a null id is not guarded here.
        return personalSkins.TryGetValue(itemId, out var v) ? v : null;
    }

    /// <summary>(저장용).</summary>
    public static Dictionary<string, ItemSkin> AllPersonalItemSkins() { return personalSkins; }

    /// <summary>
    /// Same rules as LoadItemSkins, applied to the personal map.
    /// </summary>
    public static void LoadPersonalItemSkins(Dictionary<string, ItemSkin> map)
    {
        personalSkins.Clear();
        if (map != null) foreach (var kv in map)
        {
            var s = kv.Value;
            if (s == null) continue;
            if (s.Parts != null && s.Parts.Count > 0)
            {
                personalSkins[kv.Key] = new ItemSkin { Voxels = new List<Voxel>(), Parts = s.Parts };
                continue;
            }
            if (s.Voxels == null) continue;
            personalSkins[kv.Key] = SkinScaleMigration.MigrateSkinScale(new ItemSkin {
                Voxels = s.Voxels, Grid = s.Grid, Motors = s.Motors,
                Vscale = VoxelScale.LegacyVscale(s.Vscale, s.Fine),
            });
        }
        _skinEpoch++;
    }

    /// <summary>(상태 초기화 시).</summary>
    public static void ClearPersonalItemSkins()
    {
        personalSkins.Clear();
        _skinEpoch++;
    }
}

}
