/*
 * Lists the key names for rocks, ore rocks, bushes, flowers and grass, picks one name from a list
 * by hash, and resolves a name to a prefab and scale through ArtCatalog. TryGet checks the prop
 * table before the ore table, so a key present in both resolves as a prop. A prop entry without a
 * prefab falls through to the ore table.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 자원 장식(돌덩이·광석 바위·덤불·꽃·풀) 키 목록과 카탈로그 조회.
    /// 근거: client/src/lowpolyProps.ts의 ROCK_KEYS·ORE_ROCK_KEYS·BUSH_KEYS·FLOWER_KEYS·GRASS_KEYS.
    /// 결정론(같은 입력 → 같은 출력)은 해시 분산으로 보존한다.
    /// </summary>
    public static class PropCatalog
    {
        public const float PROP_SCALE = 0.44f;
        public const float ORE_SCALE = 1.0f;

        public const string PALM = "palm", DEAD_TREE = "dead_tree", SWAMP_TREE = "swamp_tree", OAK_BIG = "oak_big", MUSHROOM_LG = "mushroom_lg";
        public const string BIG_ROCK = "big_rock";

        public static readonly string[] ROCK_KEYS = { "big_rock", "rock_b", "rock_c", "rock_d", "rock_e", "stone_a", "stone_b", "stone_c", "ground_stones_a", "ground_stones_b" };
        // 광석 바위: base_rock·vein·metal·deposit·gem·crystal 계열.
        public static readonly string[] ORE_ROCK_KEYS = { "base_rock_s", "base_rock_l", "rock_s_vein", "rock_l_vein", "rock_s_vein_metal", "rock_l_vein_metal", "rock_s_deposit", "rock_l_deposit", "rock_s_deposit_metal", "rock_l_deposit_metal", "rock_s_gem", "rock_l_gem", "rock_s_crystal", "rock_l_crystal", "ore_rock_vein", "ore_rock_deposit", "stone_ore_rock" };
        public static readonly string[] BUSH_KEYS = { "bush_round_s", "bush_round_m", "bush_round_l", "bush_shrub_a", "bush_shrub_b", "bush_shrub_c", "bush_blackberry", "bush_dead" };
        public static readonly string[] FLOWER_KEYS = { "flower_daisy", "flower_poppy", "flower_cornflower", "flower_dandelion", "clover" };
        public static readonly string[] GRASS_KEYS = { "grass_small_a", "grass_small_b", "grass_small_c", "grass_medium_a", "grass_medium_b", "grass_medium_c", "grass_thick_a", "grass_reed", "grass_fern" };

        // 카탈로그 조회(프랍 → 광석 순). 스케일 인자도 함께 돌려준다.
        // 임포트가 아직 안 됐으면 prefab==null, scale=PROP_SCALE 폴백.
        public static bool TryGet(string key, out GameObject prefab, out float scale)
        {
            var c = ArtCatalog.Instance;
            if (c != null)
            {
                // A stored scale of zero or less counts as unset, so the table default applies:
                // 0.44 for props, 1.0 for ores.
                if (c.TryGetProp(key, out ArtCatalog.PropEntry e)) { prefab = e.Prefab; scale = e.Scale > 0 ? e.Scale : PROP_SCALE; return true; }
                if (c.TryGetOre(key, out ArtCatalog.PropEntry o)) { prefab = o.Prefab; scale = o.Scale > 0 ? o.Scale : ORE_SCALE; return true; }
            }
            // Also reached when the catalog asset is missing; scale is still set to the prop
            // default.
            prefab = null; scale = PROP_SCALE; return false;
        }

        // 해시 분산으로 종류 배정(목록이 비어 있으면 null).
        public static string Pick(string[] list, int hash)
        {
            if (list == null || list.Length == 0) return null;
            // Example: FLOWER_KEYS has 5 names, and hash -7 gives -7 % 5 = -2, shifted to 3, which
            // is "flower_dandelion".
            int k = hash % list.Length; if (k < 0) k += list.Length;
            return list[k];
        }
    }
}
