/*
 * Maps eight biome types to a specialty record with a key, name and icon, and forwards biome
 * definition lookups to Core's BiomeDefs.
 */
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Data {
    /// <summary>
    /// Immutable after construction: the constructor sets all three readonly fields once.
    /// </summary>
    public sealed class Specialty {
        public readonly string Key, Name, Icon;
        public Specialty(string key, string name, string icon) { Key = key; Name = name; Icon = icon; }
    }

    public static class Biomes {
        /// <summary>바이옴 정의(Core가 단일 소스) — 데이터 층에서는 이쪽으로.</summary>
        public static BiomeDef Def(BiomeType b) => BiomeDefs.Get(b);

        /// <summary>
        /// Looking up a biome missing from this table with the indexer throws KeyNotFoundException;
        /// the field is readonly, but the dictionary itself can still be changed.
        /// </summary>
        public static readonly Dictionary<BiomeType, Specialty> SPECIALTY = new Dictionary<BiomeType, Specialty>() {
            { BiomeType.BreadLand, new Specialty("spec_grain", "황금 곡물", "") },
            { BiomeType.Sapwood,   new Specialty("spec_sap", "수액", "") },
            { BiomeType.GlassDune, new Specialty("spec_glass", "유리 모래", "") },
            { BiomeType.IceRidge,  new Specialty("spec_ice", "영원의 빙정", "") },
            { BiomeType.Caldera,   new Specialty("spec_obsidian", "흑요석", "") },
            { BiomeType.Fungalis,  new Specialty("spec_spore", "신비한 포자", "") },
            { BiomeType.Ruins,     new Specialty("spec_relic", "고대 유물", "") },
            { BiomeType.BaseCamp,  new Specialty("", "", "") },
        };
    }
}
