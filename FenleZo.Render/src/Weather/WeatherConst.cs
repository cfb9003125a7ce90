/*
 * Fixed tuning numbers for weather effects: particle caps, density and height ranges, fall speeds,
 * streak and flake sizes, and the puddle grid. It also covers splashes, heat, lightning timing and
 * rain ramp durations. The _MAX integer constants bound counts, while MIN/MAX float pairs bound
 * ranges.
 */
using UnityEngine;

namespace FenleZo.Render.Weather
{
    public static class WeatherConst
    {
        public const int RAIN_MAX = 4800;
        public const float VIEW_HALF_BASE = 16f;
        /// <summary>
        /// Scales ViewHalf into WeatherFrame.Reach; with VIEW_HALF_BASE 16 that gives 16 × 2.2 =
        /// 35.2.
        /// </summary>
        public const float RAIN_REACH_K = 2.2f;

        public const float RAIN_DENSITY_MIN = 0.18f;
        public const float RAIN_DENSITY_MAX = 0.55f;
        public const float SNOW_DENSITY_MIN = 0.22f;
        public const float SNOW_DENSITY_MAX = 0.9f;

        public const float RAIN_HEIGHT_MIN = 0f;
        public const float RAIN_HEIGHT_MAX = 13f;
        public const float RAIN_FALL_NORMAL = 26f;
        public const float RAIN_FALL_STORM_EXTRA = 22f;

        public const float RAIN_STREAK_LIGHT = 0.6f;
        public const float RAIN_STREAK_HEAVY = 2.6f;

        public const float SNOW_SIZE = 0.16f;
        public const float RAIN_WIDTH = 0.035f;

        public const int PUDDLE_RADIUS = 18;
        public const float PUDDLE_THRESHOLD = 0.08f;
        /// <summary>
        /// Must be recomputed whenever PUDDLE_RADIUS changes; radius 18 gives a grid of 37 × 37
        /// cells.
        /// </summary>
        public const int PUDDLE_MAX = 1369;         // (2*18+1)^2
        public const float PUDDLE_TILE_SCALE = 0.82f;
        public const float PUDDLE_Y_OFFSET = 0.025f;
        public const float PUDDLE_OPACITY_MAX = 0.54f;

        public const int SPLASH_MAX = 1200;
        public const float SPLASH_LIFE = 0.45f;
        public const float SPLASH_RATE = 340f;
        public const float SPLASH_RADIUS = 18f;
        public const float SPLASH_Y_OFFSET = 0.04f;
        public const float SPLASH_GRAVITY = 9.5f;
        public const int SPLASH_EMIT_PER_FRAME_MAX = 300;

        public const int HEAT_MAX = 36;
        public const float HEAT_RADIUS = 15f;
        public const int HEAT_REBUILD_DIST = 2;
        public const int BOLT_MAX_PTS = 96;
        public const float BOLT_LIFE = 0.22f;
        public const float FLASH_LIFE = 0.5f;
        /// <summary>
        /// These two form a range in the same unit, so STRIKE_MIN_GAP has to stay at or below
        /// STRIKE_MAX_GAP.
        /// </summary>
        public const float STRIKE_MIN_GAP = 16f;
        public const float STRIKE_MAX_GAP = 42f;
        public const float LIGHTNING_MIN_INTENSITY = 0.85f;
        public const float BOLT_SKY_Y = 30f;

        /// <summary>
        /// The rise duration is five times the fall duration (7 ÷ 1.4 = 5).
        /// </summary>
        public const float RAIN_RAMP_RISE_SEC = 7f;
        public const float RAIN_RAMP_FALL_SEC = 1.4f;
    }
}
