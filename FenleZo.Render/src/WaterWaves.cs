using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Wave direction and height follow the wind, eased so a gust does not snap the sea. Pushed to
    /// the terrain's water material each frame.
    /// </summary>
    public sealed class WaterWaves
    {
        const float EASE = 0.04f;            // share of the gap closed per frame
        const float POWER_CALM = 0.15f, POWER_GALE = 1.0f;
        const float SIZE_CALM = 6f, SIZE_GALE = 14f;

        public Vector2 Dir { get; private set; } = new Vector2(0.86f, 0.51f);
        public float Power { get; private set; } = POWER_CALM;
        public float WindSize { get; private set; } = SIZE_CALM;

        public void Update(TerrainRoot terrain, Vector2 windDir, float windStrength)
        {
            float s = Mathf.Clamp01(windStrength);
            if (windDir.sqrMagnitude > 1e-6f)
            {
                Vector2 d = Vector2.Lerp(Dir, windDir.normalized, EASE);
                if (d.sqrMagnitude > 1e-6f) Dir = d.normalized;
            }
            Power = Mathf.Lerp(Power, Mathf.Lerp(POWER_CALM, POWER_GALE, s), EASE);
            WindSize = Mathf.Lerp(WindSize, Mathf.Lerp(SIZE_CALM, SIZE_GALE, s), EASE);
            if (terrain != null) terrain.SetWaterWaves(Dir, Power, WindSize);
        }
    }
}
