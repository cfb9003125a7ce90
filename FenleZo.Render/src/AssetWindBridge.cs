using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Feeds WindSystem's ground wind to the imported vegetation assets' shader globals (their own
    /// WindManager is switched off): direction, strength, a gust phase that advances faster in
    /// stronger wind, and how wet the foliage is (wet leaves sway less).
    /// </summary>
    public static class AssetWindBridge
    {
        static readonly int ID_Direction = Shader.PropertyToID("WIND_SETTINGS_WorldDirectionAndSpeed");
        static readonly int ID_Flex = Shader.PropertyToID("WIND_SETTINGS_FlexNoiseScale");
        static readonly int ID_Gust = Shader.PropertyToID("WIND_SETTINGS_GustWorldScale");
        static readonly int ID_Time = Shader.PropertyToID("WIND_SETTINGS_Time");
        const float WET_DAMP = 0.35f;       // share of sway a soaked canopy loses

        /// <summary>0 = dry, 1 = soaked; WindSystem copies the weather's wetness here each frame.</summary>
        public static float Wetness;
        public static float Phase { get; private set; }

        public static void Publish(Vector2 dir, float strength, float dt)
        {
            if (dir.sqrMagnitude > 1e-6f) dir.Normalize(); else dir = new Vector2(1f, 0f);
            float s = Mathf.Max(0f, strength) * (1f - Mathf.Clamp01(Wetness) * WET_DAMP);
            Phase += Mathf.Max(0f, dt) * (0.5f + s);
            // Wraps so the float keeps its precision in long sessions.
            if (Phase > 1000f) Phase -= 1000f;
            Shader.SetGlobalVector(ID_Direction, new Vector4(dir.x, 0f, dir.y, s));
            Shader.SetGlobalFloat(ID_Flex, 0.4f + s * 0.6f);
            Shader.SetGlobalFloat(ID_Gust, 0.05f + s * 0.1f);
            Shader.SetGlobalFloat(ID_Time, Phase);
        }
    }
}
