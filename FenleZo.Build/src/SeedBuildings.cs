/*
 * Produces a repeatable pseudo-random sequence from a seed. It also lazily builds a cached list of
 * building blueprints by running the building generator once per SPEC entry.
 */
using System;
using System.Collections.Generic;

namespace FenleZo.Build {

// 해시 난수 + 시드 건물 레지스트리.

/// <summary>seed 기반 난수 (sin 해시).</summary>
public sealed class HashRnd {
    private readonly double _base;
    private int _i;

    public HashRnd(double baseSeed) { _base = baseSeed; }

    public double Next() {
        double v = Math.Sin((_base + (_i++) * 1.6180339887) * 127.1 + 311.7) * 43758.5453;
        // Keeping only the fractional part puts every result in [0, 1). The counter makes each
        // call differ, and the same seed replays the same sequence.
        return v - Math.Floor(v);
    }
}

/// <summary>시드 건물 레지스트리 — 설계도 id = "seed_" 접두 + 건물 종류.</summary>
public static class SeedBuildings {
    public const string ID_PREFIX = "seed_";
    private static List<Blueprint> _all;

    public static List<Blueprint> All {
        get {
            if (_all != null) return _all;
            _all = new List<Blueprint>(SPEC.Length);
            foreach (var (r, hk, name) in SPEC) {
                var bp = BuildingGen.GenerateBuildingParts(r);
                // A generator key that yields no parts is skipped, so the list can be shorter than
                // SPEC.
                if (bp == null || bp.Count == 0) continue;
                var clone = new List<Part>(bp.Count);
                for (int i = 0; i < bp.Count; i++) clone.Add(bp[i].Clone());
                var d = new Blueprint {
                    Id = ID_PREFIX + r, Name = name,
                    Kind = BlueprintKind.Building, BuildingRole = hk,
                    Parts = clone, Voxels = new List<Voxel>(),
                };
                d.Bom = BlueprintStats.BomOf(d);
                _all.Add(d);
            }
            return _all;
        }
    }

    /// <summary>
    /// Each tuple is (generator key, building role, display name). The three house sizes share the
    /// house role, and the key also forms the id, as in seed_house_s.
    /// </summary>
    public static readonly (string, string, string)[] SPEC = {
        ("house_s","house","오두막"), ("house_m","house","통나무집"), ("house_l","house","저택"),
        ("storage","storage","저장고"), ("anvil","anvil","대장간"), ("sawmill","sawmill","제재소"),
        ("smelter","smelter","제련소"), ("paper_mill","paper_mill","종이 공방"), ("factory","factory","가공소"),
        ("generator","generator","발전기"), ("drill","drill","시추기"),
    };
}

}
