/*
 * Emits rain splash chips around the view center through one world-space particle system whose own
 * emission is off, so every chip comes from an explicit Emit call in Update. Update turns
 * intensity and the eased rain ramp into a per-second rate and carries the fractional part across
 * frames. It then drops bursts of small octahedron meshes at random ground points, each thrown
 * outward and upward. The renderer is on while rain is active and turns off once rain stops and
 * the last chips expire. Dispose destroys the created GameObject and material.
 */
using FenleZo.Core;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 비가 땅에 닿는 튕김(부서짐). 위로 솟는 아주 작은 8면체 조각을 짧게 뿌린다 — 한 번에
    /// 여러 조각이 동시에 튄다. 중력을 받으며 작아지다 사라진다.
    /// </summary>
    public sealed class SplashFx
    {
        private readonly ParticleSystem _ps;
        private readonly ParticleSystemRenderer _rend;
        private readonly Material _mat;
        /// <summary>
        /// Fractional emission carried between frames; it can dip slightly below zero after
        /// stochastic rounding, and later frames repay it.
        /// </summary>
        private float _acc;
        private Mulberry32 _rng;
        private ParticleSystem.EmitParams _emit;
        private static readonly int _idAlpha = Shader.PropertyToID("_Alpha");

        public SplashFx(Transform root)
        {
            _mat = WeatherShaders.NewMaterial(WeatherShaders.Particle, "RF_SplashMat", WeatherTextures.White);
            if (_mat != null) _mat.SetColor("_Tint", new Color(124 / 255f, 154 / 255f, 181 / 255f));   // #7c9ab5
            var go = new GameObject("SplashPS");
            go.transform.SetParent(root, false);
            _ps = go.AddComponent<ParticleSystem>();
            var main = _ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = WeatherConst.SPLASH_MAX;
            main.startSpeed = 0f;                          // 속도는 파티클별 Emit
            main.startLifetime = WeatherConst.SPLASH_LIFE;
            main.startRotation3D = true;
            main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
            var emission = _ps.emission;
            emission.enabled = false;                      // Emit 전용
            var shape = _ps.shape;
            shape.enabled = false;
            var sol = _ps.sizeOverLifetime;                // 작아지며 사라짐
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            _rend = go.GetComponent<ParticleSystemRenderer>();
            _rend.renderMode = ParticleSystemRenderMode.Mesh;
            _rend.mesh = WeatherMeshes.Octahedron;
            _rend.sharedMaterial = _mat;
            _rend.shadowCastingMode = ShadowCastingMode.Off;
            _rend.receiveShadows = false;
            _rend.sortMode = ParticleSystemSortMode.None;  // 정렬 끔
            _rend.enabled = false;                         // 비가 없으면 렌더 OFF
            _rng = Rng.Mulberry(2964412958u);
            _emit = default;
            _ps.Play();
        }

        public void Dispose()
        {
            if (_ps != null) Object.Destroy(_ps.gameObject);
            if (_mat != null) Object.Destroy(_mat);
        }

        public void SetActive(bool on)
        {
            // Only the renderer is touched, and only once no chips remain; chips already emitted
            // keep simulating until they expire.
            if (!on && _ps.particleCount == 0) _rend.enabled = false;   // 잔여 파편 다 지면 렌더 OFF
        }

        public void Update(in WeatherFrame f)
        {
            if (!f.IsRain)                                                  // IsRain = 비·폭우 (눈 X)
            {
                if (_ps.particleCount == 0) _rend.enabled = false;          // 비 그치면 남은 파편만 정리
                return;
            }
            _rend.enabled = true;
            float cx = f.CenterX, cz = f.CenterZ;
            // Spawn radius follows the view: ViewHalf 20 gives 30 unless SPLASH_RADIUS is larger,
            // and spawnScale raises the rate by the same ratio, so an extent of 30 against a
            // radius of 15 doubles it.
            float extent = Mathf.Max(WeatherConst.SPLASH_RADIUS, f.ViewHalf * 1.5f);
            float spawnScale = Mathf.Max(1f, extent / WeatherConst.SPLASH_RADIUS);
            float inten = Mathf.Clamp(f.Intensity, 0.08f, 1f);
            // Alpha follows clamped intensity: 0.08 gives 0.192, and 1 gives 0.56.
            if (_mat != null) _mat.SetFloat(_idAlpha, Mathf.Min(0.60f, 0.16f + inten * 0.4f));
            float ramp = WeatherRoot.RampEase(f.RainRamp);
            // Rate multiplier is 0.35 + i·(0.55 + 1.1·i), about 0.40 at i = 0.08 and 2.0 at i = 1,
            // then scaled by view size, eased ramp and frame time.
            _acc += (WeatherConst.SPLASH_RATE * (0.35f + inten * (0.55f + inten * 1.1f)) * spawnScale) * ramp * f.Dt;  // 초당 방출
            // Adding a uniform random value before flooring rounds stochastically, so the long-run
            // average matches the rate even when a frame adds less than one.
            int count = Mathf.FloorToInt(_acc + Rand());
            if (count < 0) count = 0;
            _acc -= count;
            // Caps chips per frame across all bursts; splashes cut off by the cap are not returned
            // to the accumulator.
            int cap = WeatherConst.SPLASH_EMIT_PER_FRAME_MAX;
            while (count-- > 0)
            {
                if (cap <= 0) break;
                float dir = Rand() * (float)(Mathf.PI * 2.0);
                // The square root of a uniform value spreads points evenly over the disc area
                // instead of bunching them at the center.
                float dist = Mathf.Sqrt(Rand()) * extent;                   // 원 안에 고르게
                float px = cx + (float)System.Math.Cos(dir) * dist;
                float pz = cz + (float)System.Math.Sin(dir) * dist;
                float gy = RenderConst.HeightToY((float)WorldGen.RenderHeightAt(f.Seed, px, pz));
                // Chips per splash: 2 to 5 at the lowest intensity, 2 to 9 at full intensity.
                int burst = 2 + (int)(Rand() * (3f + inten * 5f));
                for (int b = 0; b < burst && cap > 0; b++, cap--)
                {
                    float dirA = Rand() * (float)(Mathf.PI * 2.0);
                    float h = 0.35f + (inten * 0.65f) + (Rand() * (0.9f + (inten * 1.5f)));
                    float o = 1.0f + (inten * 1.4f) + (Rand() * (1.2f + (inten * 2.2f)));
                    _emit.position = new Vector3(px, gy + WeatherConst.SPLASH_Y_OFFSET, pz);
                    _emit.velocity = new Vector3((float)(Mathf.Cos(dirA) * h), o, (float)(Mathf.Sin(dirA) * h));
                    _emit.startSize = 0.38f + inten * 1.05f;
                    // The lifetime multiplier spans 0.45+0.45i to 1.25+0.45i, so heavier rain
                    // keeps chips longer and the random part staggers their fade.
                    _emit.startLifetime = WeatherConst.SPLASH_LIFE * (0.45f + (inten * 0.45f) + (Rand() * 0.8f));
                    _emit.startColor = new Color32(255, 255, 255, 255);
                    _emit.rotation3D = new Vector3(Rand() * 360f, Rand() * 360f, Rand() * 360f);
                    _emit.angularVelocity3D = new Vector3(690f, 480f, 340f);
                    _ps.Emit(_emit, 1);
                }
            }
            var main = _ps.main;
            float g2 = Mathf.Abs(Physics.gravity.y);                       // 실제 월드 중력
            // Dividing by the world gravity magnitude makes the chips' downward acceleration equal
            // SPLASH_GRAVITY whatever Physics.gravity is; near-zero world gravity gives zero
            // instead of a division by zero.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(g2 > 0.001f ? WeatherConst.SPLASH_GRAVITY / g2 : 0f);
        }

        private float Rand() => (float)_rng.NextDouble();
    }
}
