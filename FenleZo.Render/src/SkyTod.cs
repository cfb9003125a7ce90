/*
 * Maps an hour of the day to a three-channel filter colour and a sun multiplier by linear
 * interpolation between keyed rows. The hour is first wrapped into 0..24, and the first and last
 * rows of each table are equal, so the curves join at midnight.
 */
using UnityEngine;

namespace FenleZo.Render {
    /// <summary>
    /// 순수 하늘 색상 시리즈 — 시간별 필터 색과 태양 배율 곡선.
    /// </summary>
    public static class SkyTod {
        /// <summary>
        /// Each row holds an hour followed by three filter channels; the hours must rise so that
        /// the search finds the right segment.
        /// </summary>
        static readonly float[,] FILTER_KEYS = {
            { 0f, 0.60f, 0.78f, 2.3f },
            { 3f, 0.62f, 0.82f, 2.5f },
            { 5f, 1.45f, 0.98f, 0.52f },
            { 11f, 1.04f, 1.02f, 0.93f },
            { 13f, 1.06f, 1.02f, 0.92f },
            { 17.5f, 1.05f, 1.01f, 0.92f },
            { 18.7f, 1.03f, 0.99f, 0.91f },
            { 19.55f, 1.38f, 1.02f, 0.52f },
            { 20.1f, 0.82f, 0.62f, 0.52f },
            { 20.7f, 0.58f, 0.68f, 1.3f },
            { 24f, 0.60f, 0.78f, 2.3f },
        };

        /// <summary>
        /// Each row holds an hour and a sun multiplier, with the hours rising.
        /// </summary>
        static readonly float[,] SUN_MUL_KEYS = {
            { 0f, 1.0f }, { 5f, 1.0f }, { 7f, 0.90f }, { 8f, 0.95f },
            { 13f, 0.95f }, { 17f, 0.92f }, { 18f, 1.0f }, { 20f, 1.3f },
            { 22f, 1.05f }, { 24f, 1.0f },
        };

        public static Vector3 FilterAtHour(float h) {
            // Wraps negative hours too: −1 becomes 23 and 24 becomes 0.
            h = ((h % 24f) + 24f) % 24f;
            int n = FILTER_KEYS.GetLength(0);
            for (int i = 0; i < n - 1; i++) {
                float a = FILTER_KEYS[i, 0], b = FILTER_KEYS[i + 1, 0];
                if (h >= a && h <= b) {
                    // Example: hour 12 lies between the 11 and 13 rows at t = 0.5, which gives
                    // (1.05, 1.02, 0.925).
                    float t = b == a ? 0f : (h - a) / (b - a);
                    return new Vector3(
                        FILTER_KEYS[i, 1] + (FILTER_KEYS[i + 1, 1] - FILTER_KEYS[i, 1]) * t,
                        FILTER_KEYS[i, 2] + (FILTER_KEYS[i + 1, 2] - FILTER_KEYS[i, 2]) * t,
                        FILTER_KEYS[i, 3] + (FILTER_KEYS[i + 1, 3] - FILTER_KEYS[i, 3]) * t
                    );
                }
            }
            // Reached only when no segment matches, for example when the hour is NaN.
            return new Vector3(FILTER_KEYS[0, 1], FILTER_KEYS[0, 2], FILTER_KEYS[0, 3]);
        }

        public static float SunMulAtHour(float h) {
            h = ((h % 24f) + 24f) % 24f;
            int n = SUN_MUL_KEYS.GetLength(0);
            for (int i = 0; i < n - 1; i++) {
                float a = SUN_MUL_KEYS[i, 0], b = SUN_MUL_KEYS[i + 1, 0];
                if (h >= a && h <= b) {
                    float t = b == a ? 0f : (h - a) / (b - a);
                    // Example: hour 19 lies halfway between 18 (1.0) and 20 (1.3), which gives
                    // 1.15.
                    return SUN_MUL_KEYS[i, 1] + (SUN_MUL_KEYS[i + 1, 1] - SUN_MUL_KEYS[i, 1]) * t;
                }
            }
            return 1f;
        }
    }
}
