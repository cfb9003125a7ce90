/*
 * Drives Unity's global linear fog from the weather frame. Rain, storm and heavy snow pull the fog
 * closer as intensity rises, and fair high pressure gets its own light haze. Every other weather
 * restores the settings captured before the first change. Apply snapshots those settings on its
 * first call after an inactive state, and Restore writes them back only when a snapshot exists.
 */
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 날씨에 맞춰 RenderSettings 의 선형 포그(시작/끝 거리·색)를 조정한다. 포그가 필요 없는 날씨에서는
    /// 처음 적용 전의 포그 값을 복원한다.
    ///
    /// <para>원래 포그가 꺼져 있던 경우에만 색을 바꾸고, 켜져 있던 경우에는 기존 색을 유지한다.</para>
    /// </summary>
    public sealed class WeatherFog
    {
        private bool _active;
        /// <summary>
        /// True when fog was off at snapshot time; only then is the fog color overwritten and later
        /// restored.
        /// </summary>
        private bool _ownColor;
        private bool _origFog;
        private FogMode _origMode;
        private Color _origColor;
        private float _origStart, _origEnd;

        public void Dispose() => Restore();

        public void Update(Sim.Sim sim, in WeatherFrame f)
        {
            bool rain = f.IsRain;                 // 폭우 포함, 눈 제외
            if (rain || f.IsStorm || (f.IsSnow && f.Intensity > 0.4f))
            {
                bool snow = f.IsSnow;
                float thickness;
                // Any rain, and snow up to 0.6, takes the light branch; storms and snow above 0.6
                // take the dense one.
                if (!(f.IsStorm || (f.IsSnow && f.Intensity > 0.6f)))
                {
                    // ── 비 또는 약한 눈 ──
                    thickness = Mathf.Clamp(f.Intensity, 0.2f, 1f);
                    // Rain at intensity 0.5: near 70 − 6 = 64, far 185 − 17.5 = 167.5.
                    Apply(snow ? Hex(0xcdd6e0) : Hex(0x9aa7b5),
                          (snow ? 64f : 70f) - thickness * 12f,
                          (snow ? 165f : 185f) - thickness * 35f);
                    return;
                }

                // ── 폭우 / 강한 눈 ── 강도 0.82 이상에서 더 짙은 색으로 옮겨 간다.
                float severity = Mathf.Clamp01((f.Intensity - 0.82f) / 0.18f);
                // Storm rain at intensity 0.91 gives severity 0.5, near 50 − 18.2 − 2 = 29.8 and
                // far 130 − 27.3 − 11.5 = 91.2; below 0.82 severity is 0 and the color stays at
                // target.
                float near = (snow ? 44f : 50f) - f.Intensity * 20f - severity * 4f;
                float far = (snow ? 118f : 130f) - f.Intensity * 30f - severity * 23f;
                var target = snow ? Hex(0xc8d3df) : Hex(0x8899aa);
                var canonical = snow ? Hex(0xa6b3c2) : Hex(0x65727e);
                Apply(Color.Lerp(target, canonical, severity), near, far);
                return;
            }

            // ── 맑음 + 고기압 ──
            if (sim.Weather != null && sim.Weather.Kind == WeatherKind.FairPressure)
            {
                float c = Mathf.Clamp(f.Intensity, 0.2f, 1f);
                // At full strength near is 18 and far 65; at the 0.2 floor they are 27.6 and 109.
                Apply(Hex(0xc3cbd4), 30f - c * 12f, 120f - c * 55f);
                return;
            }

            Restore();
        }

        public void Restore()
        {
            if (!_active) return;
            RenderSettings.fog = _origFog;
            RenderSettings.fogMode = _origMode;
            RenderSettings.fogStartDistance = _origStart;
            RenderSettings.fogEndDistance = _origEnd;
            if (_ownColor) RenderSettings.fogColor = _origColor;
            _active = false;
        }

        private void Apply(Color color, float near, float far)
        {
            if (!_active)
            {
                _origFog = RenderSettings.fog;
                _origMode = RenderSettings.fogMode;
                _origColor = RenderSettings.fogColor;
                _origStart = RenderSettings.fogStartDistance;
                _origEnd = RenderSettings.fogEndDistance;
                _ownColor = !_origFog;
                _active = true;
            }
            // Keeps the start at least 0.5 and the end at least one unit past it, so high
            // intensity never yields an empty or inverted fog range.
            near = Mathf.Max(0.5f, near); far = Mathf.Max(near + 1f, far);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = near;
            RenderSettings.fogEndDistance = far;
            if (_ownColor) RenderSettings.fogColor = color;
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque color, with each byte scaled to 0–1.
        /// </summary>
        private static Color Hex(int hex) => new Color(
            ((hex >> 16) & 0xFF) / 255f, ((hex >> 8) & 0xFF) / 255f, (hex & 0xFF) / 255f, 1f);
    }
}
