using UnityEngine;
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Render
{
    /// <summary>
    /// Singleton season state and the leaf tint derived from it, computed off
    /// the same Climate.SeasonAt curve for every caller.
    ///
    /// Tint multipliers come from <see cref="PropPalette.SpeciesColors"/> and
    /// <see cref="PropPalette.TreeColorsFor"/> (leaf-channel ratio) plus a
    /// synthetic <b>Sprout green</b>: the temperate sub-leaf green warmed
    /// toward the dry tint.
    /// </summary>
    public static class GrassSeason
    {
        // ---------------------------------------------------------------
        // Per-leaf-band "season weight" by height within the blade.
        // ---------------------------------------------------------------
        public const float W_TIP = 1.30f;
        public const float W_MID = 1.00f;
        public const float W_BASE = 0.65f;

        // Singleton state, recomputed by Update.
        public static Season Now { get; private set; } = Season.Summer;
        public static float Dry { get; private set; }
        public static float Faded { get; private set; }
        public static float Sprout { get; private set; }
        /// <summary>
        /// Perennial bloom visibility (1 = full greens).
        /// </summary>
        public static float Bloom { get; private set; } = 1f;
        public static int BloomBin { get; private set; } = 64;
        /// <summary>False ⇒ tint is identity.</summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Strength slider [0..1]; 0 = identity tint.
        /// Callers can also switch the tint off via <see cref="Update"/>'s enabled arg.
        /// </summary>
        public static float Strength = 1f;

        // Sprout tint blend toward the dry tint.
        private const float SPRING_GOLD = 0.45f;
        private const float SPRING_GAIN = 2.0f;
        private static Vector3 _dry, _fade, _sprout;
        private static bool _mulReady;

        // ------------------------------------------------------ multipliers

        private static Vector3 DryMul()
        {
            int target = PropPalette.SpeciesColors(3).Leaf;
            int src = PropPalette.TreeColorsFor(BiomeType.Temperate).Leaf;
            return Ratio(target, src);
        }

        private static Vector3 FadeMul()
        {
            int target = PropPalette.SpeciesColors(2).Leaf;
            int src = PropPalette.TreeColorsFor(BiomeType.Temperate).Leaf;
            return Ratio(target, src);
        }

        private static Vector3 SproutMul()
        {
            Vector3 dry = DryMul();
            float tintAmt = Chan(PropPalette.TreeColorsFor(BiomeType.Temperate).LeafSub, 1)
                          / Chan(PropPalette.TreeColorsFor(BiomeType.Temperate).Leaf, 1);
            // Normalises the dry ratio to its green channel so that only its hue shift is used.
            // The floor avoids a division by zero when the dry green is zero.
            Vector3 norm = dry / Mathf.Max(1e-4f, dry.y);
            return new Vector3(
                tintAmt * Mathf.Lerp(1f, norm.x, SPRING_GOLD),
                tintAmt * Mathf.Lerp(1f, norm.y, SPRING_GOLD),
                tintAmt * Mathf.Lerp(1f, norm.z, SPRING_GOLD));
        }

        /// <summary>
        /// i indexes the channels of a 0xRRGGBB value: 0 for red, 1 for green, 2 for blue.
        /// </summary>
        private static float Chan(int hex, int i) => (hex >> (16 - i * 8)) & 0xFF;

        /// <summary>
        /// A zero source channel gives an infinite or NaN multiplier.
        /// </summary>
        private static Vector3 Ratio(int target, int src) => new Vector3(
            Chan(target, 0) / Chan(src, 0),
            Chan(target, 1) / Chan(src, 1),
            Chan(target, 2) / Chan(src, 2));

        /// <summary>
        /// Recompute from day fraction + enabled. enabled = false (or a
        /// Strength of 0) resets the state to the identity tint.
        /// </summary>
        public static void Update(float dayFloat, bool enabled)
        {
            // Strength is clamped here, so values outside [0,1] set on the public field are
            // tolerated.
            float str = enabled ? Mathf.Clamp01(Strength) : 0f;
            if (str <= 0f)
            {
                Now = Season.Summer; Dry = 0f; Faded = 0f; Sprout = 0f;
                Bloom = 1f; BloomBin = 64; Active = false;
                return;
            }
            Now = Climate.SeasonAt(dayFloat);
            PropPalette.SeasonLeafState(Now, Climate.SeasonProgress(dayFloat), out float faded, out float dry);
            Dry = dry * str;
            // Scaled by dry, so Faded can never exceed Dry.
            Faded = faded * dry * str; // faded implies dry
            // Sprout is nonzero only while SeasonWarmth is negative. It reaches full strength at
            // warmth -0.5 or below and is cut back by dryness.
            Sprout = Mathf.Clamp01(-Climate.SeasonWarmth(dayFloat) * 2f) * (1f - dry) * str;
            // Bloom falls with faded alone, not with faded × dry as Faded does.
            Bloom = Mathf.Clamp01(1f - faded * str);
            BloomBin = GrassSnowField.SplitBin(Bloom);
            Active = Dry > 0f || Faded > 0f || Sprout > 0f;
            // The multipliers depend only on the palette, so they are built once and cached. Tint
            // repeats this guard in case it is called before any active Update.
            if (!_mulReady) { _dry = DryMul(); _fade = FadeMul(); _sprout = SproutMul(); _mulReady = true; }
        }

        /// <summary>Whole-tint season rescale: color × chained season mults. Pure float math.</summary>
        public static Color Tint(Color c, float w)
        {
            if (!Active) return c;
            if (!_mulReady) { _dry = DryMul(); _fade = FadeMul(); _sprout = SproutMul(); _mulReady = true; }
            Vector3 m = Vector3.one;
            // A weight above 1, such as W_TIP, raises the amount before Accum clamps it to 1. The
            // three multipliers compound rather than sum.
            Accum(ref m, _dry, Dry * w);
            Accum(ref m, _fade, Faded * w);
            Accum(ref m, _sprout, Sprout * w);
            return new Color(
                Mathf.Clamp01(c.r * m.x),
                Mathf.Clamp01(c.g * m.y),
                Mathf.Clamp01(c.b * m.z),
                c.a);
        }

        private static void Accum(ref Vector3 m, in Vector3 mul, float amount)
        {
            float a = Mathf.Clamp01(amount);
            if (a <= 0f) return;
            // Each channel moves linearly from 1 at amount 0 to mul at amount 1. For example, mul
            // 0.8 at amount 0.5 gives 0.9.
            m.x *= 1f + (mul.x - 1f) * a;
            m.y *= 1f + (mul.y - 1f) * a;
            m.z *= 1f + (mul.z - 1f) * a;
        }
    }

    /// <summary>
    /// Tuft-breakup layer for the grass planes. Pure math node: the hash,
    /// value-noise, flatten/remap constants and bin mapping.
    ///
    /// Density threshold:
    ///   d = smoothstep(FLATTEN_LO, FLATTEN_HI, noise01) * 0.88 + EDGE
    ///       + (1-d)*(1 - smoothstep(UP_LO, UP_HI, groundNormalY))
    /// Flat ground keeps the noise-driven threshold; sloped ground is raised
    /// toward 1.
    /// </summary>
    public static class GrassSnowField
    {
        // ---------------------------------------------------------------
        // Value noise over XZ
        // ---------------------------------------------------------------
        public const float NOISE_SCALE = 0.62f;
        public const float NOISE_OFFSET = 37f;

        // Noise remap endpoints and floor.
        public const float FLATTEN_LO = 0.08f;
        public const float FLATTEN_HI = 0.92f;
        public const float EDGE = 0.06f;

        // Slope breakup over the ground normal's up component.
        public const float UP_LO = 0.5f;
        public const float UP_HI = 0.84f;

        public const int BINS = 64;

        /// <summary>Pure integer hash xor-mix.</summary>
        public static uint Hash2(int x, int y)
        {
            // Hash2 uses unchecked-style int wrap; the uint shifts make them logical, not
            // arithmetic, so the high bits mix in without sign extension. The same (x, y) always
            // gives the same hash, so the noise field repeats exactly.
            int h = x * -1640531535 ^ y * -2048144777;          // -0x61C8_864F / -0x7A14_3589
            h = (h ^ (int)((uint)h >> 15)) * 739982445;         // 0x2C1B_3C6D
            h = (h ^ (int)((uint)h >> 12)) * 695872825;         // 0x297A_2D39
            return (uint)(h ^ (int)((uint)h >> 15));
        }

        /// <summary>Hash in [0,1): 2.3283064e-10 = 1 / 2^32.</summary>
        public static float Hash01(int x, int y) => Hash2(x, y) * 2.3283064e-10f;

        public static float SmoothStep(float a, float b, float x)
        {
            // Zero at or below a and one at or above b. If a equals b the division is by zero,
            // which gives an infinity or NaN that Clamp01 does not turn into 0.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Integer floor to match GLSL floor(float).</summary>
        public static int FloorI(float v)
        {
            // A cast truncates toward zero, so a negative non-integer comes out one too high and
            // is stepped down. For example, -2.3 casts to -2 and returns -3, while -2.0 stays -2.
            int f = (int)v;
            return v < f ? f - 1 : f;
        }

        /// <summary>Bilinear value noise on cell hashes in [0,1] at (px,pz).</summary>
        public static float Noise01(float px, float pz)
        {
            // NOISE_OFFSET moves the world origin off the cell corner at (0,0). Changing either
            // constant moves every tuft pattern.
            float sx = px * NOISE_SCALE + NOISE_OFFSET;
            float sz = pz * NOISE_SCALE + NOISE_OFFSET;
            int xi = FloorI(sx);
            int zi = FloorI(sz);
            float tx = sx - xi;
            float tz = sz - zi;
            // The smoothstep fade on the cell fraction makes the slope zero at cell edges, so the
            // bilinear blend has no visible creases along the grid.
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            float h0 = Hash01(xi, zi);
            float h1 = Hash01(xi + 1, zi);
            float h2 = Hash01(xi, zi + 1);
            float h3 = Hash01(xi + 1, zi + 1);
            float hbot = h0 + (h1 - h0) * tx;
            float htop = h2 + (h3 - h2) * tx;
            return hbot + (htop - hbot) * tz;
        }

        /// <summary>Noise-driven base threshold: smoothstep(FLATTEN_LO, FLATTEN_HI, n) * 0.88 + EDGE.</summary>
        public static float Threshold(float n)
        {
            // Keeps the result within [0.06, 0.94] for any n.
            return SmoothStep(FLATTEN_LO, FLATTEN_HI, n) * 0.88f + EDGE;
        }

        /// <summary>
        /// Threshold with the slope breakup:
        /// foldout = 1 − smoothstep(UP_LO, UP_HI, groundNormalY),
        /// threshold = mix(base, 1, foldout).
        /// </summary>
        public static float TuftThreshold(float px, float pz, float groundNormalY)
        {
            float n = Noise01(px, pz);
            float curve = SmoothStep(FLATTEN_LO, FLATTEN_HI, n);
            float auth = curve * 0.88f + EDGE;
            float edgeSlope = SmoothStep(UP_LO, UP_HI, groundNormalY);
            // Blends the base threshold toward 1 as the ground steepens. A normal y of 0.84 or
            // more keeps the base unchanged, and 0.5 or less gives 1. With n = 0.5 the curve is
            // 0.5 and auth is 0.5, so on a vertical face the result is 1.
            return auth + (1f - auth) * (1f - edgeSlope);
        }

        /// <summary>Host binning: bin = clamp((int)(threshold * 63.999), 0, 63).</summary>
        public static int Bin(float threshold)
        {
            // 63.999 keeps a threshold of exactly 1 in bin 63 rather than 64. For example, 0.5
            // maps to bin 31.
            int b = (int)(threshold * 63.999f);
            if (b < 0) return 0;
            if (b > BINS - 1) return BINS - 1;
            return b;
        }

        /// <summary>
        /// Binning that keeps a top bin at BINS: clamp((int)(depth * 64), 0, 64).
        /// </summary>
        public static int SplitBin(float depth)
        {
            // Unlike Bin, a depth of 1 lands on 64, which gives full depth its own bin. Bloom 1
            // gives 64, matching the reset value of BloomBin.
            int b = (int)(depth * BINS);
            if (b < 0) return 0;
            if (b > BINS) return BINS;
            return b;
        }
    }
}
