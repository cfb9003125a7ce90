// Stand-in for Unity's Time (advanced by the player loop at a fixed step, so runs repeat exactly).
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static bool s_InFixed;

        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        /// <summary>Simulated, not the wall clock: the unscaled time the player has run.</summary>
        public static float realtimeSinceStartup => (float)s_UnscaledTime;
    }
}
