/*
 * Maps integer keys to texture assets under the Resources folder and loads each one lazily, on its
 * first request. Get checks the key range, then the cache, then a per-key attempt flag, before it
 * calls Resources.Load. A texture that is not found is logged once and returns null from then on.
 * Preload makes all loads happen up front.
 */
using UnityEngine;

namespace FenleZo.Render.Vfx
{
    /// <summary>VFX 텍스처 카탈로그 — Resources/RFVfx/ 에서 인덱스로 로드.</summary>
    public static class VfxTex
    {
        public const int MuzzleFlash  = 0;
        public const int FlashMagic   = 1;
        public const int FlashFire    = 2;
        public const int FlashArrow   = 3;
        public const int GlowSoft     = 4;
        public const int ImpactHit    = 5;
        public const int FireFlipbook = 6;
        public const int SlashTrail   = 7;
        public const int SlashArc     = 8;
        public const int MagicCircle  = 9;
        public const int MagicRune    = 10;
        public const int MagicRing    = 11;
        public const int ParticleDot  = 12;
        public const int ParticleStar = 13;
        public const int SparkSingle  = 14;
        public const int SparkTrail   = 15;
        public const int GradientTrail = 16;
        public const int COUNT = 17;

        /// <summary>
        /// Entry i must be the path for the key constant equal to i, so adding a texture means a
        /// new constant, a path at that index and a larger COUNT.
        /// </summary>
        public static readonly string[] PATHS = new string[]
        {
            "RFVfx/muzzle_flash", "RFVfx/flash_magic", "RFVfx/flash_fire", "RFVfx/flash_arrow",
            "RFVfx/glow_soft", "RFVfx/impact_hit", "RFVfx/fire_flipbook",
            "RFVfx/slash_trail", "RFVfx/slash_arc", "RFVfx/magic_circle", "RFVfx/magic_rune", "RFVfx/magic_ring",
            "RFVfx/particle_dot", "RFVfx/particle_star", "RFVfx/spark_single", "RFVfx/spark_trail", "RFVfx/gradient_trail",
        };

        private static readonly Texture2D[] _cache = new Texture2D[COUNT];
        /// <summary>
        /// This flag lets a missing asset stay null without calling Resources.Load or logging again
        /// on every call.
        /// </summary>
        private static readonly bool[] _tried = new bool[COUNT];

        public static Texture2D Get(int key)
        {
            if (key < 0 || key >= COUNT) return null;
            if (_cache[key] != null) return _cache[key];
            // Here the earlier load for this key returned null, so there is no retry.
            if (_tried[key]) return null;
            _tried[key] = true;
            Texture2D t = Resources.Load<Texture2D>(PATHS[key]);
            if (t == null) Debug.LogError("[Vfx] 텍스처를 찾을 수 없다: Resources/" + PATHS[key] + " — Assets/VFX/Resources/RFVfx/ 반입 여부 확인");
            _cache[key] = t;
            return t;
        }

        public static void Preload() { for (int i = 0; i < COUNT; i++) Get(i); }
    }
}
