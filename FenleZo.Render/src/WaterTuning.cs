using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Water look constants and the shader values they feed: the colour ramp of the legacy
    /// shader, the fake sun light every water material reads, and the sky colour the surface
    /// reflects when no reflection texture is drawn.
    /// </summary>
    public static class WaterTuning
    {
        public static readonly Color SHALLOW = new Color(0.36f, 0.72f, 0.70f, 1f);
        public static readonly Color DEEP = new Color(0.07f, 0.27f, 0.40f, 1f);
        public static readonly Color SKY_FALLBACK = new Color(0.62f, 0.78f, 0.92f, 1f);
        public static readonly Vector3 FAKE_LIGHT_DIR = new Vector3(-0.35f, 0.82f, 0.45f);
        public const float FAKE_LIGHT_INTENSITY = 1.05f;
        public const float ASSET_SMOOTHNESS = 0.92f;
        public const float ASSET_ALPHA = 0.78f;

        static readonly int ID_FakeLightDir = Shader.PropertyToID("_RF_FakeLightDir");
        static readonly int ID_FakeLightCol = Shader.PropertyToID("_RF_FakeLightColor");
        static readonly int ID_WaterShallow = Shader.PropertyToID("_RF_WaterShallow");
        static readonly int ID_WaterDeep = Shader.PropertyToID("_RF_WaterDeep");
        static readonly int ID_WaterSky = Shader.PropertyToID("_RF_WaterSky");

        /// <summary>Per-material fake sun (the water shaders do not use the scene light).</summary>
        public static void ApplyFakeLight(Material m)
        {
            if (m == null) return;
            var d = FAKE_LIGHT_DIR.normalized;
            m.SetVector(ID_FakeLightDir, new Vector4(d.x, d.y, d.z, 0f));
            m.SetColor(ID_FakeLightCol, Color.white * FAKE_LIGHT_INTENSITY);
        }

        /// <summary>The imported water asset's material, pulled towards the game's palette.</summary>
        public static void ApplyAssetLook(Material m)
        {
            if (m == null) return;
            m.SetColor("_ShallowColor", SHALLOW);
            m.SetColor("_DeepColor", DEEP);
            m.SetFloat("_Smoothness", ASSET_SMOOTHNESS);
            m.SetFloat("_Alpha", ASSET_ALPHA);
        }

        /// <summary>Colours that never change, published once as shader globals.</summary>
        public static void PublishStatic()
        {
            Shader.SetGlobalColor(ID_WaterShallow, SHALLOW);
            Shader.SetGlobalColor(ID_WaterDeep, DEEP);
        }

        /// <summary>The sky colour the surface reflects: the scene's ambient sky, or the fallback.</summary>
        public static void PublishSky()
        {
            Color sky = RenderSettings.ambientSkyColor;
            if (Mathf.Max(sky.r, Mathf.Max(sky.g, sky.b)) <= 0.01f) sky = SKY_FALLBACK;
            Shader.SetGlobalColor(ID_WaterSky, sky);
        }
    }
}
