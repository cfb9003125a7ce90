/*
 * Runs two world-space particle systems, rain and snow, both made by BuildSystem and retuned every
 * Update from the WeatherFrame. Each frame the rain and snow paths work independently. They derive
 * emission rate, speed, size, wind drift and noise from intensity, camera reach and wind. They
 * then move the emitter box above the frame center and set the emission rate. When a weather type
 * ends, its rate drops to 0, and its renderer is disabled only once no live particles remain, so
 * drops fall out instead of vanishing. Rain swaps between its normal and storm material when the
 * storm state changes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;

namespace FenleZo.Render.Weather
{
    /// <summary>Regen (Stretched-Billboards) + Schnee, je kameragefolgt (CenterX/Z)
    /// und vom Wind-Vektor beeinflusst.</summary>
    public sealed class PrecipitationFx
    {
        private static readonly int _idAlpha = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// Vertical depth of the snow emitter box, and so the distance a flake falls.
        /// </summary>
        private const float SNOW_HEIGHT = 9f;

        private readonly ParticleSystem _rain;
        private readonly ParticleSystemRenderer _rainRend;
        private readonly Material _rainMat, _stormMat;

        private readonly ParticleSystem _snow;
        private readonly ParticleSystemRenderer _snowRend;
        private readonly Material _snowMat;

        private float _rainT, _snowT;
        /// <summary>
        /// Remembers which rain material is assigned so the swap happens only when IsStorm flips.
        /// </summary>
        private bool _stormMatActive;

        public PrecipitationFx(Transform root)
        {
            Shader ps = WeatherShaders.Particle;
            _rainMat = WeatherShaders.NewMaterial(ps, "RF_RainMat", WeatherTextures.Rain);
            _stormMat = WeatherShaders.NewMaterial(ps, "RF_StormMat", WeatherTextures.Storm);
            _snowMat = WeatherShaders.NewMaterial(ps, "RF_SnowMat", WeatherTextures.Snow);

            _rain = BuildSystem(root, "RainPS", WeatherConst.RAIN_MAX, out _rainRend);
            _rainRend.renderMode = ParticleSystemRenderMode.Stretch;
            // With lengthScale 0, streak length comes only from velocityScale, which UpdateRain
            // sets every frame.
            _rainRend.lengthScale = 0f;
            _rainRend.sharedMaterial = _rainMat;

            // Snow shares the RAIN_MAX particle cap.
            _snow = BuildSystem(root, "SnowPS", WeatherConst.RAIN_MAX, out _snowRend);
            _snowRend.renderMode = ParticleSystemRenderMode.Billboard;
            _snowRend.sharedMaterial = _snowMat;
            ParticleSystem.NoiseModule nz = _snow.noise;
            nz.enabled = true;
            nz.quality = ParticleSystemNoiseQuality.Medium;
            nz.frequency = 0.28f;
            nz.scrollSpeed = 0.35f;
            // Noise makes flakes wander. Its strength and frequency are set again each frame in
            // UpdateSnow.
            nz.damping = false;

            // Both systems start with a zero rate. They have no particles yet, so both renderers
            // also start disabled.
            SetActive(false);
        }

        public void Dispose()
        {
            if (_rain != null) Object.Destroy(_rain.gameObject);
            if (_snow != null) Object.Destroy(_snow.gameObject);
            if (_rainMat != null) Object.Destroy(_rainMat);
            if (_stormMat != null) Object.Destroy(_stormMat);
            if (_snowMat != null) Object.Destroy(_snowMat);
        }

        /// <summary>Emission-Rate auf 0; nur ausblenden wenn Partikel weg sind (kein Pop).</summary>
        public void SetActive(bool on)
        {
            if (!on)
            {
                SetRate(_rain, 0f); SetRate(_snow, 0f);
                // A renderer is kept on while particles remain, so they finish falling. A later
                // Update hides it once the count reaches 0.
                if (_rain.particleCount == 0) _rainRend.enabled = false;
                if (_snow.particleCount == 0) _snowRend.enabled = false;
            }
        }

        public void Update(in WeatherFrame f)
        {
            UpdateRain(in f);
            UpdateSnow(in f);
        }

        // ---------------- Rain ----------------

        private void UpdateRain(in WeatherFrame f)
        {
            // Sichtbar wenn Rain-Wetter ODER Env-Mix noch nicht ganz 0 (Ausblenden, kein Pop).
            if (!f.IsRain && f.RainRamp <= 0.001f)
            {
                // Rain stays active while RainRamp is above 0.001, even after IsRain ends, so it
                // fades out.
                SetRate(_rain, 0f);
                if (_rain.particleCount == 0) _rainRend.enabled = false;
                return;
            }

            // _rainT only advances while rain runs, and drives the wind swell below.
            _rainT += f.Dt;
            // Intensity is floored at 0.1 so light rain still emits.
            float I = Mathf.Clamp(f.Intensity, 0.100f, 1f);
            float ramp = WeatherRoot.RampEase(f.RainRamp); // 0..1

            float rainRateMul = WeatherConst.RAIN_DENSITY_MIN + (WeatherConst.RAIN_DENSITY_MAX - WeatherConst.RAIN_DENSITY_MIN) * I;
            float n = f.Reach * 2f;
            // Target particle count is density × emitter area (n², with n = Reach·2 as the box
            // side) × eased ramp, clamped to 1…RAIN_MAX.
            float rate = Mathf.Clamp(rainRateMul * n * n * ramp, 1f, WeatherConst.RAIN_MAX);

            // Fall speed uses the unclamped intensity.
            float speed = WeatherConst.RAIN_FALL_NORMAL + WeatherConst.RAIN_FALL_STORM_EXTRA * f.Intensity;
            float life = WeatherConst.RAIN_STREAK_LIGHT + (WeatherConst.RAIN_STREAK_HEAVY - WeatherConst.RAIN_STREAK_LIGHT) * I;

            // Wind-Swell: die Drift pulsiert um den Basiswert.
            float v = 1f + 0.45f * Mathf.Sin(_rainT * 0.6f) + 0.18f * Mathf.Sin(_rainT * 1.9f + 1.3f);
            float capW = Mathf.Min(7f, f.WindStrength); // auf 7 begrenzt
            // Horizontal drift. Example: wind 2, no storm, v = 1 gives 2.5 + 12 = 14.5.
            float baseS = (2.5f + capW * 6f + (f.IsStorm ? 8f : 0f)) * v;

            // Rain gets fainter as it gets heavier: 0.545 at I = 0.1 and 0.41 at I = 1.
            float rainAlpha = 0.56f - I * 0.150f;
            bool useStorm = f.IsStorm;
            if (useStorm != _stormMatActive)
            {
                _rainRend.sharedMaterial = useStorm ? _stormMat : _rainMat;
                _stormMatActive = useStorm;
            }
            (useStorm ? _stormMat : _rainMat).SetFloat(_idAlpha, rainAlpha);

            // Drop speeds vary between 75% and 100% of speed.
            float smin = speed * 0.75f, smax = speed;
            // Lifetime lets even the slowest drop fall the full RAIN_HEIGHT_MAX.
            float stretch = WeatherConst.RAIN_HEIGHT_MAX / smin;                       // Lebensdauer bei Mindesttempo
            float stretchMean = WeatherConst.RAIN_HEIGHT_MAX / ((smin + smax) * 0.5f); // mittlere Lebensdauer
            // Emission per second = target count / mean lifetime, so the live count settles near
            // rate. Example: rate 1000 and mean life 0.5 s give 2000/s.
            float emit = rate / Mathf.Max(0.001f, stretchMean);

            ParticleSystem.MainModule mm = _rain.main;
            mm.startLifetime = stretch;
            mm.startSpeed = new ParticleSystem.MinMaxCurve(smin, smax);
            mm.startSize = new ParticleSystem.MinMaxCurve(0.028f, 0.0455f);
            mm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.201f, 0.257f, 0.34f, 1f), new Color(0.36f, 0.459f, 0.608f, 1f));
            mm.maxParticles = WeatherConst.RAIN_MAX;
            ParticleSystem.VelocityOverLifetimeModule vol = _rain.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(baseS * f.WindDir.x);
            vol.y = new ParticleSystem.MinMaxCurve(0f);
            vol.z = new ParticleSystem.MinMaxCurve(baseS * f.WindDir.y);
            float siglen = Mathf.Sqrt(speed * speed + baseS * baseS);
            // Stretched length = velocity × velocityScale, so each streak is about life world
            // units long whatever its speed.
            _rainRend.velocityScale = life / Mathf.Max(1f, siglen);

            ParticleSystem.ShapeModule sm = _rain.shape;
            // An n × n horizontal box. Local Z becomes world Y through the emitter's rotation.
            sm.scale = new Vector3(n, n, 0.5f);

            // The emitter follows the frame center at RAIN_HEIGHT_MAX.
            _rain.transform.position = new Vector3(f.CenterX, WeatherConst.RAIN_HEIGHT_MAX, f.CenterZ);
            SetRate(_rain, emit);
            _rainRend.enabled = true;
        }

        // ---------------- Snow ----------------

        private void UpdateSnow(in WeatherFrame f)
        {
            // Snow stops as soon as IsSnow is false. Unlike rain, it has no ramp.
            if (!f.IsSnow)
            {
                SetRate(_snow, 0f);
                if (_snow.particleCount == 0) _snowRend.enabled = false;
                return;
            }
            // Intensity is floored at 0.15 for snow.
            float I = Mathf.Clamp(f.Intensity, 0.15f, 1f);
            _snowT += f.Dt;

            float snowMul = (f.IsStorm ? 1.25f : 1.0f);
            float flakeMul = WeatherConst.SNOW_DENSITY_MIN + (WeatherConst.SNOW_DENSITY_MAX - WeatherConst.SNOW_DENSITY_MIN) * I;
            float rate = flakeMul * snowMul;
            float n = f.Reach * 2f;
            rate = rate * n * n * 2f;                           // wächst mit Kamera-Reichweite
            rate = Mathf.Clamp(rate, 1f, WeatherConst.RAIN_MAX);

            // Fall speed per second. Example: no storm, I = 0.5 gives (0.025 + 0.0225)·60 = 2.85.
            float fall = ((f.IsStorm ? 0.055f : 0.025f) + I * (f.IsStorm ? 0.095f : 0.045f)) * 60f;
            float drift = ((f.IsStorm ? 0.075f : 0.012f) + I * (f.IsStorm ? 0.075f : 0.022f)) * 60f;
            float swell = 0.82f + 0.22f * Mathf.Sin(_snowT * 0.73f) + 0.11f * Mathf.Sin(_snowT * 2.17f + 1.1f);
            // Drift grows with wind, capped at 4. The swell pulses it, never dropping below 0.25×.
            float windDrift = drift * (0.55f + Mathf.Min(4f, f.WindStrength) * 1.45f) * Mathf.Max(0.25f, swell);
            float turb = (f.IsStorm ? 0.055f : 0.025f) * 60f;

            _snowMat.SetFloat(_idAlpha, Mathf.Min(0.95f, 0.48f + I * 0.48f));
            // Lifetime is the time to fall SNOW_HEIGHT at base speed, with fall floored at 0.5.
            // For fall 2.85 this is ≈ 3.16 s.
            float snowLifetimeFactor = SNOW_HEIGHT / Mathf.Max(0.5f, fall);
            // Same steady-state rule as rain: emission = target count / lifetime.
            float snowCountFactor = rate / Mathf.Max(0.001f, snowLifetimeFactor);
            float sizeBase = WeatherConst.SNOW_SIZE * (0.75f + I * (f.IsStorm ? 0.65f : 0.35f));
            float snowBoxMin = sizeBase * 0.7f, snowBoxMax = sizeBase * 1.25f;

            ParticleSystem.MainModule mm = _snow.main;
            mm.startLifetime = snowLifetimeFactor;
            mm.startSpeed = new ParticleSystem.MinMaxCurve(fall * 0.8f, fall * 1.15f);
            mm.startSize = new ParticleSystem.MinMaxCurve(snowBoxMin, snowBoxMax);
            mm.startColor = Color.white;
            mm.maxParticles = WeatherConst.RAIN_MAX;
            ParticleSystem.VelocityOverLifetimeModule vol = _snow.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(windDrift * f.WindDir.x);
            vol.y = new ParticleSystem.MinMaxCurve(0f);
            vol.z = new ParticleSystem.MinMaxCurve(windDrift * f.WindDir.y);
            ParticleSystem.NoiseModule nz = _snow.noise;
            // Turbulence strength grows with wind, capped at 3.
            nz.strength = turb * (0.7f + Mathf.Min(3f, f.WindStrength));
            nz.frequency = f.IsStorm ? 0.42f : 0.26f;
            ParticleSystem.ShapeModule sm = _snow.shape;
            // Box thickness SNOW_HEIGHT, centered at y = 4.5, so flakes spawn from y = 0 up to 9.
            sm.scale = new Vector3(n, n, SNOW_HEIGHT);

            _snow.transform.position = new Vector3(f.CenterX, 4.5f, f.CenterZ);
            SetRate(_snow, snowCountFactor);
            _snowRend.enabled = true;
        }

        // ---------------- helpers ----------------

        private static ParticleSystem BuildSystem(Transform root, string name, int maxParticles,
            out ParticleSystemRenderer rend)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            // The 90° X rotation makes the box's local +Z emission point straight down.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // lokal Z → Welt -Y

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule mm = ps.main;
            mm.loop = true;
            mm.playOnAwake = true;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            mm.maxParticles = maxParticles;
            mm.gravityModifier = 0f;
            mm.startRotation = 0f; // keine Rotation
            // Off-screen systems pause and fast-forward when seen again, instead of simulating
            // every frame.
            mm.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1f, 1f, 0.5f);

            ParticleSystem.EmissionModule emi = ps.emission;
            emi.enabled = true;
            // No emission until an Update sets a rate.
            emi.rateOverTime = 0f;

            ParticleSystem.CollisionModule coll = ps.collision;
            coll.enabled = false;
            ParticleSystem.LightsModule lights = ps.lights;
            lights.enabled = false;
            ParticleSystem.TrailModule trails = ps.trails;
            trails.enabled = false;

            rend = go.GetComponent<ParticleSystemRenderer>();
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // No sorting keeps the per-frame cost low.
            rend.sortMode = ParticleSystemSortMode.None; // keine Sortier-Kosten
            rend.alignment = ParticleSystemRenderSpace.View;
            ps.Play();
            return ps;
        }

        private static void SetRate(ParticleSystem ps, float rate)
        {
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = rate;
        }
    }
}
