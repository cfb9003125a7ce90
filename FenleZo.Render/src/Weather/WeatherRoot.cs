/*
 * Per-frame hub for weather visuals. It creates itself after scene load on a persistent GameObject
 * and owns every effect subsystem. In LateUpdate it packs the simulation's weather into one shared
 * WeatherFrame that each subsystem reads, publishes wetness and rain intensity as global shader
 * values, and forwards storm bolt events to lightning. Nothing runs until GameRoot reports ready,
 * and the generator is reseeded once from the world seed on that frame. OnDestroy unsubscribes and
 * disposes each subsystem.
 */
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 날씨 렌더의 허브: 강수·튕김·웅덩이·번개·아지랑이·포그·지면 자국을 매 프레임 한 자리에서 갱신하고,
    /// 젖음·강수 강도를 셰이더 전역값으로 넘긴다.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class WeatherRoot : MonoBehaviour
    {
        public const string PROP_WETNESS = "_RF_Wetness";
        public const string PROP_RAIN_INTENSITY = "_RF_RainIntensity";
        public const string PROP_WIND_DIR = "_RF_WindDir";
        public const string PROP_WIND_STRENGTH = "_RF_WindStrength";

        private static readonly int _idWetness = Shader.PropertyToID(PROP_WETNESS);
        private static readonly int _idRainIntensity = Shader.PropertyToID(PROP_RAIN_INTENSITY);
        private static readonly int _idWindDir = Shader.PropertyToID(PROP_WIND_DIR);
        private static readonly int _idWindStrength = Shader.PropertyToID(PROP_WIND_STRENGTH);

        public static WeatherRoot I { get; private set; }

        [Header("서브시스템 on/off (디버그)")]
        public bool EnablePrecipitation = true;
        public bool EnableSplash = true;
        public bool EnablePuddles = true;
        public bool EnableLightning = true;
        public bool EnableHeatHaze = true;
        public bool EnableFog = true;

        /// <summary>
        /// Starting angle of the fallback wind rotation, replaced by a world-seeded value on the
        /// first ready frame.
        /// </summary>
        private float _windPhase0 = 0.7f;

        private PrecipitationFx _precip;
        private SplashFx _splash;
        private PuddleFx _puddles;
        private LightningFx _lightning;
        private HeatHazeFx _heat;
        private WeatherFog _fog;
        private GroundImprintFx _ground;

        private float _rainRamp;     // 0~1 — 비 시작 시 7초에 걸쳐 차오르고 1.4초에 걸쳐 빠진다
        private float _windT;
        private Mulberry32 _rng;
        private WeatherFrame _frame;
        private bool _seeded;

        /// <summary>풍력 측정 고도.</summary>
        private const float PRECIP_WIND_ALTITUDE = 6f;

        /// <summary>
        /// Runs after the first scene loads, so the root exists without being placed in any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("WeatherRoot (FenleZo)");
            DontDestroyOnLoad(go);
            go.AddComponent<WeatherRoot>();
        }

        private void Awake()
        {
            // Destroy(this) removes only the duplicate component and leaves its GameObject.
            if (I != null && I != this) { Destroy(this); return; }              // 중복 제거: I 를 건드리기 전에 정리
            I = this;
            _rng = Rng.Mulberry(1592594996u);

            var root = transform;
            _precip = new PrecipitationFx(root);
            _splash = new SplashFx(root);
            _puddles = new PuddleFx(root);
            _lightning = new LightningFx(root);
            _heat = new HeatHazeFx(root);
            _fog = new WeatherFog();
            _ground = new GroundImprintFx();

            FenleZo.Core.Events.On<VfxEvent>(OnVfx);
        }

        private void OnVfx(VfxEvent e)
        {
            if (I != this) return;
            if (e.Name == "storm_bolt") _lightning?.StrikeAtTile(e.X, e.Y);
        }

        private void OnDestroy()
        {
            FenleZo.Core.Events.Off<VfxEvent>(OnVfx);
            if (I == this) I = null;
            _precip?.Dispose();
            _splash?.Dispose();
            _puddles?.Dispose();
            _lightning?.Dispose();
            _heat?.Dispose();
            _fog?.Dispose();
            _ground?.Dispose();
        }

        private void LateUpdate()
        {
            var gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;
            var sim = gr.Sim;
            int seed = gr.WorldSeed;
            // Seeding waits for a ready frame because the world seed comes from GameRoot; the uint
            // cast keeps the low 32 bits of the product.
            if (!_seeded)
            {
                _rng = Rng.Mulberry((uint)(seed * 2654435761L));
                _windPhase0 = (float)_rng.NextDouble() * Mathf.PI * 2f;
                _seeded = true;
            }
            // Unscaled time keeps weather animating when the time scale changes or is zero; the
            // 0.1 s cap stops a long hitch from jumping ramps and emission forward.
            float dt = Time.unscaledDeltaTime;
            if (dt > 0.1f) dt = 0.1f;
            float px = gr.PlayerTileX, pz = gr.PlayerTileY;
            float zoom = FollowCamera.I != null ? FollowCamera.I.Zoom : 1f;              // 보는 범위 = 뷰 반경(타일)
            if (zoom <= 0f) zoom = 1f;
            // Zoom 0.5 doubles the view half-width; zoom is floored at 0.2, so the half-width is
            // at most five times VIEW_HALF_BASE.
            float viewHalf = WeatherConst.VIEW_HALF_BASE / Mathf.Max(0.2f, zoom);
            float rainReach = Mathf.Max(WeatherConst.VIEW_HALF_BASE, viewHalf * WeatherConst.RAIN_REACH_K);

            var w = sim.Weather;
            var biome = WorldGen.BiomeAt(
                seed,
                MathJs.RoundI(sim.Player.X),
                MathJs.RoundI(sim.Player.Y));
            // Snow is checked only for storm, rain and hail; precipitation needs rain or storm
            // without snow, so hail and snow both leave IsRain false.
            bool isStormEarly = w.Kind == WeatherKind.Storm || w.Kind == WeatherKind.Rain || w.Kind == WeatherKind.Hail;
            bool isSnowEarly = isStormEarly && sim.IsSnowingNow();

            bool isRain = w.Kind == WeatherKind.Rain || w.Kind == WeatherKind.Storm;
            bool isStorm = w.Kind == WeatherKind.Storm;
            bool precipActive = isRain && !isSnowEarly;

            // The ramp moves linearly toward 1 during rain and toward 0 otherwise, clamped to 0–1;
            // RampEase then curves it so 0.5 maps to 0.2 and 1 stays 1.
            _rainRamp = precipActive ? Mathf.Min(1f, _rainRamp + dt * (1f / WeatherConst.RAIN_RAMP_RISE_SEC)) : Mathf.Max(0f, _rainRamp - dt * (1f / WeatherConst.RAIN_RAMP_FALL_SEC));

            Vector2 windDir;
            float windStrength;
            ReadWind(dt, out windDir, out windStrength);

            _frame.Dt = dt;
            _frame.CenterX = px;
            _frame.CenterZ = pz;
            _frame.ViewHalf = viewHalf;
            _frame.Reach = rainReach;
            _frame.IsRain = precipActive;                            // 폭우 포함, 눈 제외
            _frame.IsSnow = isSnowEarly;
            _frame.IsStorm = isStorm;
            _frame.Intensity = w.Intensity;
            _frame.RainRamp = _rainRamp;
            _frame.WindDir = windDir;
            _frame.WindStrength = windStrength;
            _frame.Wetness = Mathf.Max(sim.WaterTable, sim.GroundWetness * 0.35f);
            _frame.Seed = seed;

            // 월드 셰이더 전역값
            Shader.SetGlobalFloat(_idWetness, Mathf.Max(sim.Mud, sim.GroundWetness));
            // The global rain intensity drops to 0 as soon as rain stops, while subsystems still
            // receive the falling ramp through the frame.
            Shader.SetGlobalFloat(_idRainIntensity, precipActive ? w.Intensity * RampEase(_rainRamp) : 0f);

            // Ground imprints update every ready frame regardless of the toggles.
            _ground.Update(sim, dt);

            // A disabled subsystem is deactivated, or for fog its original settings are restored,
            // so its output does not linger.
            if (EnablePrecipitation) _precip.Update(in _frame); else _precip.SetActive(false);

            if (EnableFog) _fog.Update(sim, in _frame); else _fog.Restore();

            if (EnablePuddles) _puddles.Update(sim, in _frame); else _puddles.SetActive(false);

            if (EnableLightning) _lightning.Update(in _frame); else _lightning.SetActive(false);

            if (EnableSplash) _splash.Update(in _frame); else _splash.SetActive(false);

            if (EnableHeatHaze) _heat.Update(biome == BiomeType.Desert, px, pz, seed); else _heat.SetActive(false);
        }

        /// <summary>비 진입 ramp 를 부드럽게 하는 ease.</summary>
        public static float RampEase(float ramp) => ramp * ramp * (ramp * 0.4f + 0.6f);

        public void StrikeNow() => _lightning?.StrikeNow();

        /// <summary>
        /// 바람 연출 방향·강도 — 바람 시스템이 있으면 풍력 측정 고도에서 읽고, 없으면 셰이더 전역 바람값을 쓴다.
        /// 둘 다 없으면 천천히 도는 방향과 출렁이는 강도로 대신한다.
        /// </summary>
        private void ReadWind(float dt, out Vector2 dir, out float strength)
        {
            // Source priority: WindSystem at the fixed altitude, then global shader wind if its XZ
            // direction is nonzero, else a synthetic wind.
            if (WindSystem.I != null)
            {
                dir = WindSystem.I.DirAt(PRECIP_WIND_ALTITUDE);
                strength = WindSystem.I.StrengthAt(PRECIP_WIND_ALTITUDE);
                return;
            }
            Vector4 g = Shader.GetGlobalVector(_idWindDir);
            float gs = Shader.GetGlobalFloat(_idWindStrength);
            float len = Mathf.Sqrt(g.x * g.x + g.z * g.z);
            if (len > 0.0001f)
            {
                dir = new Vector2(g.x / len, g.z / len);
                // Strength comes from the separate global float when positive, otherwise from the
                // direction vector's w component.
                strength = gs > 0.0001f ? gs : g.w;
                return;
            }
            _windT += dt;
            // The fallback direction turns at 0.035 rad/s, and strength swings between 0.5 and 2.3
            // with a period of about 30 s; _windT advances only while the fallback is in use.
            float ang = _windPhase0 + _windT * 0.035f;
            dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            strength = 1.4f + 0.9f * Mathf.Sin(_windT * 0.21f);
        }
    }
}
