/*
 * Chooses a tree model name from a biome, a species value and a hash, and resolves a name to a
 * prefab and scale through ArtCatalog. PickTreeShape selects either a per-biome list of living
 * trees or the dead list and indexes it by hash. Every name in those lists also appears in KEYS.
 */
using UnityEngine;

namespace FenleZo.Render
{
    public static class TreeCatalog
    {
        public const float TREE_SCALE = 0.44f;
        public static readonly string[] KEYS = {
            "beech","birch","oak","poplar","pine","spruce","cypress","acacia","baobab","willow",
            "beech_dead","oak_dead","acacia_dead","cypress_dead"};

        // 생태 적합도 풀(생물군계 열거값: 0초원 1숲 2사막 3툰드라 4화산 5습지 6유적). 외부 자원 테이블이 아니라 순수 우리
        // 상수 — "숲에 아카시아", "툰드라에 바오밥" 같은 오판단이 생기지 않게 거르는 편성표일 뿐 아트가 아니다.
        static readonly string[] GRASSLAND = { "oak", "beech", "poplar", "birch" };
        static readonly string[] FOREST = { "beech", "birch", "pine", "spruce", "oak" };
        static readonly string[] TUNDRA = { "pine", "spruce", "cypress" };
        static readonly string[] DESERT = { "acacia", "baobab" };
        static readonly string[] VOLCANIC = { "spruce", "pine", "baobab" };
        static readonly string[] SWAMP = { "willow", "cypress", "poplar" };
        static readonly string[] RUINS = { "beech", "oak", "poplar" };
        static readonly string[] LIVING_DEFAULT = { "oak", "beech", "birch" };
        static readonly string[] DEAD_LIST = { "beech_dead", "oak_dead", "acacia_dead", "cypress_dead" };

        static string[] LivingFor(FenleZo.Core.BiomeType b)
        {
            switch (b)
            {
                case FenleZo.Core.BiomeType.Grassland: return GRASSLAND;
                case FenleZo.Core.BiomeType.Forest: return FOREST;
                case FenleZo.Core.BiomeType.Tundra: return TUNDRA;
                case FenleZo.Core.BiomeType.Desert: return DESERT;
                case FenleZo.Core.BiomeType.Volcanic: return VOLCANIC;
                case FenleZo.Core.BiomeType.Swamp: return SWAMP;
                case FenleZo.Core.BiomeType.Ruins: return RUINS;
                // Any biome value not named above gets the oak, beech and birch mix.
                default: return LIVING_DEFAULT;
            }
        }

        // species 2 = 고사목 목록, 그 외는 생물군계별 생존 수종 풀에서 고른다. 해시는 인덱스 분산용으로만 쓴다.
        public static string PickTreeShape(FenleZo.Core.BiomeType biome, int species, int hash)
        {
            // Species 2 ignores the biome entirely; every other species value, including
            // negatives, uses the living list.
            string[] list = species == 2 ? DEAD_LIST : LivingFor(biome);
            // Example: Desert with species 1 and hash -3 gives -3 % 2 = -1, shifted to 1, which is
            // "baobab".
            int k = hash % list.Length; if (k < 0) k += list.Length;
            return list[k];
        }

        public static bool TryGet(string key, out GameObject prefab, out float scale)
        {
            var c = ArtCatalog.Instance;
            if (c != null && c.TryGetTree(key, out var e))
            {
                prefab = e.Prefab;
                // A scale of zero or less falls back to 0.44, the same value returned when no tree
                // entry or catalog is found.
                scale = e.Scale > 0 ? e.Scale : TREE_SCALE;
                return true;
            }
            prefab = null; scale = TREE_SCALE; return false;
        }
    }
}
