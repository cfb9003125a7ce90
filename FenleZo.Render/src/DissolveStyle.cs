/*
 * Holds the look of one dissolve (edge colour, intensity and width, noise tiling, duration, and
 * whether a death clip plays) and provides three preset values.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>Per-case look: edge color/width + clip duration + death-clip flag.</summary>
    public struct DissolveStyle
    {
        public float Duration;
        public Color EdgeColor;
        public float EdgeIntensity;
        public float EdgeWidth;
        public float NoiseTiling;
        /// <summary>
        /// Only the Death preset sets this to true.
        /// </summary>
        public bool PlayDeathClip;

        /// <summary>Monster/boss death — ember-orange edge, death clip.</summary>
        public static DissolveStyle Death
        {
            // Each preset getter builds a new value, so a caller can change its copy without
            // affecting later reads of the preset.
            get => new DissolveStyle
            {
                Duration = 0.55f,
                EdgeColor = new Color(1f, 0.42f, 0.16f),
                EdgeIntensity = 2.6f,
                EdgeWidth = 0.17f,
                NoiseTiling = 1.8f,
                PlayDeathClip = true
            };
        }

        /// <summary>XP heart — warm gold, no clip.</summary>
        public static DissolveStyle Gather
        {
            get => new DissolveStyle
            {
                Duration = 0.4f,
                EdgeColor = new Color(1f, 0.83f, 0.47f),
                EdgeIntensity = 2f,
                EdgeWidth = 0.18f,
                NoiseTiling = 1.6f,
                PlayDeathClip = false
            };
        }

        /// <summary>Loot drop materialize-in — fast, shorter dissolve.</summary>
        public static DissolveStyle Drop
        {
            // Drop has the shortest duration of the three presets and the widest edge, 0.20
            // against 0.17 and 0.18.
            get => new DissolveStyle
            {
                Duration = 0.22f,
                EdgeColor = new Color(1f, 0.68f, 0.35f),
                EdgeIntensity = 1.6f,
                EdgeWidth = 0.20f,
                NoiseTiling = 1.3f,
                PlayDeathClip = false
            };
        }
    }
}
