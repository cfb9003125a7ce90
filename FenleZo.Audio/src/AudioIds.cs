/*
 * Resolves audio enum values to resource path strings under one shared root folder, and turns
 * material kind strings into MatKind values. Each lookup indexes a static array with the enum's
 * integer value, so each array's entry order has to follow its enum's value order.
 */
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Audio
{
    public static class AudioPaths
    {
        public const string ROOT = "rfsnd/";

        /// <summary>
        /// An enum value outside the array's range throws IndexOutOfRangeException rather than
        /// returning null.
        /// </summary>
        public static string Path(ClipId id) { return CLIP[(int)id]; }
        /// <summary>
        /// Returns the shared inner array itself, so a caller writing into it changes later lookups
        /// for every caller.
        /// </summary>
        public static string[] Paths(ClipGroup g) { return GROUP[(int)g]; }
        public static string Path(BgmTrack t) { return BGM[(int)t]; }

        /// <summary>
        /// Yields null when ProcSynth supplies no override key; otherwise the key is prefixed with
        /// ROOT, so key "x" becomes "rfsnd/x".
        /// </summary>
        public static string OverridePath(ProcSound s)
        {
            string key = ProcSynth.OverrideKey(s);
            return key == null ? null : ROOT + key;
        }

        private static readonly string[] CLIP =
        {
            ROOT + "ui_click", ROOT + "Popup1", ROOT + "bonfire", ROOT + "rain",
        };
        private static readonly string[][] GROUP =
        {
            new[] { ROOT + "ore/AxeOnWood_34", ROOT + "ore/AxeOnWood_115", ROOT + "ore/AxeOnWood_123" },
            new[] { ROOT + "ore/Axe_On_Flesh_Axe_1", ROOT + "ore/Axe_On_Metal_Axe_1", ROOT + "ore/Axe_On_Metal_Axe_2" },
            new[] { ROOT + "walk/walk1", ROOT + "walk/walk2", ROOT + "walk/walk3", ROOT + "walk/walk4" },
            new[] { ROOT + "owl/owl2", ROOT + "owl/owl3" },
            new[] { ROOT + "thunder/thunder1", ROOT + "thunder/thunder4" },
            new[] { ROOT + "weapon/sword/Impact_76", ROOT + "weapon/sword/Impact_102", ROOT + "weapon/sword/Impact_103" },
            new[] { ROOT + "weapon/axe/axe1" },
            new[] { ROOT + "monster/boss1" },
            new[] { ROOT + "fence_wood_drag1", ROOT + "fence_wood_drag2", ROOT + "fence_wood_drag3" },
            new[] { ROOT + "stone_drag1", ROOT + "stone_drag2" },
            new[] { ROOT + "build_hammer", ROOT + "build_saw" },
        };
        private static readonly string[] BGM =
        {
            ROOT + "bgm/The Quiet Meadow", ROOT + "bgm/Meadow Morning",
            ROOT + "bgm/Campfire Tales", ROOT + "bgm/The Last Stand",
        };
    }

    public static class AudioKinds
    {
        public static MatKind Parse(string kind)
        {
            switch (kind)
            {
                case "stone": return MatKind.Stone;
                case "ore": return MatKind.Ore;
                case "metal": return MatKind.Metal;
                // Unmatched strings, including null and "wood", fall through to Wood.
                default: return MatKind.Wood;
            }
        }
    }
}
