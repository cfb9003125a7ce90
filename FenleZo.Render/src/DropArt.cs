/*
 * Chooses the mesh, tint and on-ground size for an item lying on the ground. Ore and ingot items
 * carry a one-based tier in their name that selects the catalog rock mesh and crystal colour.
 * Stone and charcoal pick a stone mesh from a hash of their position, so a drop keeps the same
 * shape from frame to frame. Unknown, empty or unparseable items get a null mesh, a default tint
 * and zero size. Mesh lookups depend on ArtCatalog.Instance and return null when it or the key is
 * absent.
 */
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    /// 땅에 놓인 자원의 '모양새'.
    public static class DropArt
    {
        /// <summary>
        /// Indexed by the zero-based tier from TryTier, with one entry per ore tier.
        /// </summary>
        private static readonly string[] ORE_DROP_KEYS =
        {
            "ore_nugget", "ore_lump", "ore_nugget", "ore_block", "ore_lump",
            "ore_nugget", "ore_lump", "gem_gem", "gem_crystal", "gem_gem", "ore_block",
        };
        private const float ORE_SIZE = 0.30f;
        private const float GEM_SIZE = 0.26f;
        private const float STONE_SIZE = 0.26f;

        private static readonly string[] STONE_KEYS = { "stone_piece_tiny", "stone_piece_small", "stone_piece_med" };

        public struct Look
        {
            public Mesh Mesh;                 // 없으면 null
            public Color Color;               // 틴트
            public float Size;                // 땅 위 지름(m)
        }

        public static Look For(string item, float x, float y)
        {
            // This default is what callers get for empty or unrecognised items: no mesh and Size
            // 0.
            var look = new Look { Mesh = null, Color = new Color(0.95f, 0.8f, 0.35f), Size = 0f };
            if (string.IsNullOrEmpty(item)) return look;
            if (TryTier(item, "ore_T", out int oreTier))
            {
                look.Mesh = OreMesh(ORE_DROP_KEYS[oreTier]);
                look.Color = PropPalette.FromHex(PropPalette.ORE_CRYSTAL_COLORS[oreTier]);
                // Zero-based tiers 7 to 9 count as gems and use the smaller size, while tier 10
                // falls back to ore size. For example, "ore_T8" gives tier 7, which maps to
                // "gem_gem" at 0.26.
                look.Size = oreTier >= 7 && oreTier != 10 ? GEM_SIZE : ORE_SIZE;
                return look;
            }
            if (TryTier(item, "ingot_T", out int ingotTier))
            {
                look.Mesh = OreMesh("ore_block");
                // Ingots reuse the block mesh with the ore colour moved 18% toward white.
                look.Color = Color.Lerp(PropPalette.FromHex(PropPalette.ORE_CRYSTAL_COLORS[ingotTier]), Color.white, 0.18f);
                look.Size = ORE_SIZE * 0.92f;
                return look;
            }
            switch (item)
            {
                case "stone":
                    // Salt 0x15 picks the shape and 0x17 picks the colour, so shape and colour
                    // vary separately across positions.
                    look.Mesh = StoneMesh(PropPalette.TreeHashU(x, y, 0x15));
                    look.Color = PropPalette.FromHex(PropPalette.ROCK_COLORS[PropPalette.TreeHashU(x, y, 0x17) % (uint)PropPalette.ROCK_COLORS.Length]);
                    look.Size = STONE_SIZE;
                    return look;
                case "charcoal":
                    // Using the same salt as stone means charcoal at a given spot gets the shape
                    // stone would get there.
                    look.Mesh = StoneMesh(PropPalette.TreeHashU(x, y, 0x15));          // 돌과 같은 메시 풀 — 검정으로 읽힌다
                    look.Color = new Color(0.16f, 0.14f, 0.12f);
                    look.Size = STONE_SIZE * 0.9f;
                    return look;
                case "magnet":
                    look.Mesh = OreMesh("ore_block");
                    look.Color = new Color(0.30f, 0.32f, 0.36f);
                    look.Size = ORE_SIZE * 0.8f;
                    return look;
                default:
                    return look;
            }
        }

        private static bool TryTier(string item, string prefix, out int tier)
        {
            tier = 0;
            // An ordinal prefix match, so "ore_T" also rejects items such as "Ore_T3". Anything
            // after the prefix that is not an integer makes the item fall through to the switch.
            if (!item.StartsWith(prefix, System.StringComparison.Ordinal)) return false;
            if (!int.TryParse(item.Substring(prefix.Length), out int oneBased)) return false;
            // The name is one-based and is clamped into the colour table. "ore_T0" becomes tier 0
            // and "ore_T99" becomes the last tier.
            tier = Mathf.Clamp(oneBased - 1, 0, PropPalette.ORE_CRYSTAL_COLORS.Length - 1);
            return true;
        }

        private static Mesh OreMesh(string key)
        {
            ArtCatalog c = ArtCatalog.Instance;
            // The ore variant is preferred and the stone variant is used if the ore one is
            // missing. StoneMesh uses the opposite order.
            if (c != null && c.TryGetRock(key, out ArtCatalog.RockEntry e)) return e.Ore != null ? e.Ore : e.Stone;
            return null;
        }

        private static Mesh StoneMesh(uint hash)
        {
            ArtCatalog c = ArtCatalog.Instance;
            if (c == null) return null;
            string key = STONE_KEYS[hash % (uint)STONE_KEYS.Length];
            if (!c.TryGetRock(key, out ArtCatalog.RockEntry e)) return null;
            return e.Stone != null ? e.Stone : e.Ore;
        }

    }
}
