/*
 * Keeps an in-memory list of blueprints keyed by Id and turns each one into a crafting recipe for
 * the facility that hosts its kind. AddBlueprint and RemoveBlueprint edit the list and bump the
 * skin epoch that the skin half of SkinRegistry also uses. LoadBlueprints replaces the whole list
 * from saved data and fills in missing names and bills of materials.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace FenleZo.Build {

// 설계도 저장소 + 시설 조합대 제작 레시피

/// <summary>설계도 → 조합소 조합 레시피.</summary>
public sealed class BlueprintRecipe {
    /// <summary>
    /// BlueprintToRecipe fills both Id and ResultItem with the same bp_ key, so a recipe and its
    /// product share one identifier.
    /// </summary>
    public string Id;
    public string Name;
    public string Ricon;
    public string ResultItem;
    public int ResultQty;
    public List<BlueprintRecipeInput> Inputs = new List<BlueprintRecipeInput>();
    public float? Time;
}

/// <summary>
/// 설계도 저장소 — 설계도를 id 로 보유하고 조합 레시피로 변환한다.
/// </summary>
public static partial class SkinRegistry
{
    // 설계도 등록소
    private static readonly List<Blueprint> registry = new List<Blueprint>();

    /// <summary>추가 또는 교체 (Id 키).</summary>
    public static void AddBlueprint(Blueprint bp)
    {
        // Replacing in place keeps the old position, so BlueprintRecipesFor still lists the
        // blueprint in its original order.
        int i = registry.FindIndex(b => b.Id == bp.Id);
        if (i >= 0) registry[i] = bp; else registry.Add(bp);
        _skinEpoch++; // 갱신본 반영
    }

    /// <summary>삭제 (Id 키).</summary>
    public static void RemoveBlueprint(string id)
    {
        int i = registry.FindIndex(b => b.Id == id);
        // The epoch moves only when something was removed, so an unknown id changes nothing.
        if (i >= 0) { registry.RemoveAt(i); _skinEpoch++; }
    }

    /// <summary>전체.</summary>
    public static List<Blueprint> AllBlueprints() { return registry; }

    /// <summary>단건.</summary>
    public static Blueprint GetBlueprint(string id) { return registry.Find(b => b.Id == id); }

    /// <summary>저장된 설계도 로드.</summary>
    public static void LoadBlueprints(List<Blueprint> list)
    {
        // Clearing first means a null list leaves the registry empty, not unchanged.
        registry.Clear();
        if (list == null) return;
        foreach (var b in list)
        {
            // Unknown kinds are dropped here because BlueprintToRecipe and BlueprintRecipesFor
            // index BlueprintKinds.Map by kind directly.
            if (b == null || !BlueprintKinds.Map.ContainsKey(b.Kind)) continue;
            // An empty parts list counts as none, so an entry survives only with parts or at least
            // one voxel.
            var parts = (b.Parts != null && b.Parts.Count > 0) ? b.Parts : null;
            var voxels = b.Voxels ?? new List<Voxel>();
            if (parts == null && voxels.Count == 0) continue;
            // An entry with Fine true and no Vscale gets 0.5 here, and that value then feeds the
            // voxel BOM instead of the default 1.
            var vscale = VoxelScale.LegacyVscale(b.Vscale, b.Fine);
            // A stored non-empty Bom wins and is otherwise recomputed. Duplicate ids in the input
            // are all kept, and GetBlueprint returns the first of them.
            registry.Add(new Blueprint {
                Id = b.Id, Name = !string.IsNullOrEmpty(b.Name) ? b.Name : BlueprintKindUtil.ToKey(b.Kind),
                Kind = b.Kind, Voxels = voxels, Parts = parts,
                Bom = (b.Bom != null && b.Bom.Count > 0)
                    ? b.Bom
                    : (parts == null
                        ? BlueprintStats.BomOf(voxels, vscale != null ? vscale.Value : 1f)
                        : Parts.BomOfParts(parts)),
                Grid = b.Grid, Motors = b.Motors, Links = b.Links, Strings = b.Strings,
                Vscale = vscale,
                WeaponLine = b.WeaponLine, WeaponRole = b.WeaponRole,
                BuildingRole = b.BuildingRole,
                SkillId = b.SkillId, SkillIds = b.SkillIds, Groups = b.Groups,
                CreatedAt = b.CreatedAt,
            });
        }
    }

    /// <summary>설계도로 만들 산출물 키.</summary>
    public static string BlueprintItemKey(string id) { return "bp_" + id; }

    /// <summary>설계도 → 조합소 조합 레시피 (BOM 그대로).</summary>
    public static BlueprintRecipe BlueprintToRecipe(Blueprint bp)
    {
        var k = BlueprintKinds.Map[bp.Kind];
        var inputs = new List<BlueprintRecipeInput>();
        foreach (var kv in bp.Bom)
            inputs.Add(new BlueprintRecipeInput { Item = kv.Key, Qty = kv.Value, Icon = Materials.MatIcon(kv.Key) });
        // Time is twice the build work units, with a floor of 10. For example, 3 units gives 6,
        // which is raised to 10, and 12 units gives 24.
        return new BlueprintRecipe {
            Id = BlueprintItemKey(bp.Id), Name = k.Icon + " " + bp.Name, Ricon = k.Icon,
            ResultItem = BlueprintItemKey(bp.Id), ResultQty = 1, Inputs = inputs,
            Time = (float)Math.Max(10d, BlueprintStats.BuildWorkUnits(bp) * 2d),
        };
    }

    /// <summary>이 시설(craftHost) 조합대의 설계도 레시피 전부.</summary>
    public static List<BlueprintRecipe> BlueprintRecipesFor(string hostType)
    {
        var list = new List<BlueprintRecipe>();
        // Every registered kind must be in BlueprintKinds.Map, including kinds added through
        // AddBlueprint, which does not check this.
        foreach (var bp in registry)
            if (BlueprintKinds.Map[bp.Kind].CraftHost == hostType) list.Add(BlueprintToRecipe(bp));
        return list; // 등록 순서
    }
}
}
