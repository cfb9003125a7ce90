/*
 * Draws instanced heat-shimmer quads on desert tiles around a center point. Update does nothing
 * unless it is active and the material exists. It rebuilds the matrix array only after the rounded
 * center has moved far enough, then sets the alpha and issues one instanced draw each call.
 * Rebuild spreads up to HEAT_MAX quads around the center with fixed per-index jitter, so the same
 * center and seed always give the same layout.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using WorldGen = FenleZo.World.WorldGen;

namespace FenleZo.Render.Weather
{
    /// <summary>Wüstenluft-Schimmer über Wüstentiles.</summary>
    public sealed class HeatHazeFx
    {
        private static readonly int _idAlpha = Shader.PropertyToID("_Alpha");

        private readonly Material _mat;
        private int _count;
        private readonly Matrix4x4[] _mats = new Matrix4x4[WeatherConst.HEAT_MAX];
        /// <summary>
        /// Start far from any real center so the first Update triggers a Rebuild.
        /// </summary>
        private int _lastTx = -9999, _lastTy = -9999;

        public HeatHazeFx(Transform root)
        {
            _mat = WeatherShaders.NewMaterial(WeatherShaders.HeatHaze, "RF_HeatHazeMat");
            // Alpha starts at 0 and is only raised in Update, once there is something to draw.
            if (_mat != null) { _mat.enableInstancing = true; _mat.SetFloat(_idAlpha, 0f); }
        }

        public void Dispose() { if (_mat != null) Object.Destroy(_mat); }

        public void SetActive(bool on)
        {
        }

        public void Update(bool active, float cx, float cz, int seed)
        {
            if (!active) return;
            if (_mat == null) return;
            // Rebuild nur bei echter Verschiebung >= 2 Tiles
            int tx = MathJs.RoundI(cx), ty = MathJs.RoundI(cz);
            // Movement is measured as Manhattan distance in whole tiles: going from (10,10) to
            // (11,11) counts as 2.
            if (Mathf.Abs(tx - _lastTx) + Mathf.Abs(ty - _lastTy) >= WeatherConst.HEAT_REBUILD_DIST) { Rebuild(tx, ty, seed); _lastTx = tx; _lastTy = ty; }
            // This is 0 when no sampled point landed on desert.
            if (_count == 0) return;
            _mat.SetFloat(_idAlpha, 0.18f);
            Graphics.DrawMeshInstanced(WeatherMeshes.HazeQuad, 0, _mat, _mats, _count, null,
                ShadowCastingMode.Off, false);
        }

        private void Rebuild(int cx, int cy, int seed)
        {
            // Array slots past the new _count keep stale matrices, but they are never drawn
            // because only _count instances are passed.
            _count = 0;
            const int N = WeatherConst.HEAT_MAX;
            const float R = WeatherConst.HEAT_RADIUS, inner = 2.5f;
            for (int i = 0; i < N; i++)
            {
                // Angles are evenly spaced around the circle, plus a fixed offset of up to 30 ×
                // 0.013 = 0.39 rad.
                float ang = i / (float)N * Mathf.PI * 2f + (((i * 97) % 31) * 0.013f);
                // The square root spreads points evenly over the ring's area instead of bunching
                // them near the inner edge. For i=1, sqrt(53/997) ≈ 0.23, so dist = 2.5 + 0.23·R.
                float dist = inner + Mathf.Sqrt(((i * 53) % 997) / 997f) * R;
                float x = cx + Mathf.Cos(ang) * dist;
                float z = cy + Mathf.Sin(ang) * dist;
                int tx = MathJs.RoundI(x), tz = MathJs.RoundI(z);
                if (WorldGen.BiomeAt(seed, tx, tz) != BiomeType.Desert) continue; // nur Wüstentiles
                // Ground height is clamped to at least 0, then the quad floats 0.35 above it.
                float y = Mathf.Max(0f, RenderConst.HeightToY((float)WorldGen.RenderHeightAt(seed, x, z))) + 0.35f;
                // Faces the quad along the ring's tangent, with a tilt of −5…5 × 0.08 rad.
                float rot = ang + Mathf.PI * 0.5f + ((((i * 17) % 11) - 5) * 0.08f);
                // Width ends up in [0.8, 1.6) and height in [0.7, 1.6).
                float w = 0.8f + ((i * 23) % 100 / 100f) * 0.8f, h = 0.7f + ((i * 41) % 100 / 100f) * 0.9f;
                _mats[_count++] = Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.Euler(0f, rot * Mathf.Rad2Deg, 0f),
                    new Vector3(w, h, w));
            }
        }
    }
}
