/*
 * Drives the scene's lighting each frame from the simulation's time of day and weather. Awake
 * creates a shadow-casting sun light and a shadowless rim light, sets trilight ambient and linear
 * fog, and builds a global post-processing volume with tonemapping, color adjustments, optional
 * vignette, bloom and depth of field. LateUpdate waits until GameRoot is ready, then eases the
 * depth of field for placement mode. Unless frozen, it turns darkness, dusk and dawn bump factors
 * and overcast strength into colors and intensities for the lights, ambient, fog, SkyRoot's sky
 * and clouds, the camera background, and either the URP color adjustments or GradeFx.
 */
using FenleZo.Sim;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>시간대에 맞춰 구동하는 라이팅.</summary>
    [DefaultExecutionOrder(200)]
    public sealed class WorldLighting : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the first instance and cleared in OnDestroy; later instances destroy
        /// themselves, so EnsureExists can return this when it is non-null.
        /// </summary>
        public static WorldLighting I { get; private set; }

        // ===== 원본 상수 (three.js 쪽 도메인값) =====
        const float SUN_ELEV_MIN_DEG = 11f, SUN_ELEV_MAX_DEG = 64f;
        /// <summary>
        /// SunAzimuth runs 0..1 and maps linearly onto this range, so 0.5 gives 0 degrees (straight
        /// along +z) and 0 gives -64 degrees.
        /// </summary>
        const float SUN_AZI_START_DEG = -64f, SUN_AZI_END_DEG = 64f;
        /// <summary>
        /// The visible sun/moon orbit spans 116 ticks: ticks 0..76 draw the day arc and the
        /// remaining 40 the night arc.
        /// </summary>
        const float ORBIT_DAY_END = 76f, ORBIT_TOTAL = 76f + 40f;
        /// <summary>
        /// About 0.318; Awake uses it as the key, ambient and rim scale when UseWebGrade is on.
        /// </summary>
        const float LAMBERT_RECIP_PI = 1f / math.PI;

        [Header("색보정 (웹 원본 파리티)")]
        [Tooltip("웹 원본 색보정 경로(FenleZo/Grade 패스). ★현재 기본 false — 아래 주석 참조.")]
        public bool UseWebGrade;

        // ===== URP 환산 세기 =====
        [Header("URP 환산 세기 (원본 three.js 값 → URP 실측 보정)")]
        [Tooltip("원본 dirLight 커브(한낮 ≈1.18) → URP 배율. UseWebGrade 면 Awake 에서 1/π 로 덮어쓴다.")]
        public float KeyScale = 0.52f;
        /// <summary>
        /// Multiplies the summed hemi and ambient colors before they become the trilight sky and
        /// ground colors, so both follow it linearly.
        /// </summary>
        [Tooltip("원본 hemi+ambient 합을 URP Trilight 로 옮길 때의 배율. UseWebGrade 면 1/π.")]
        public float AmbientK = 0.2f;
        /// <summary>
        /// Applied on top of AmbientK to the ground color only; at the defaults the ground sum is
        /// scaled by 0.2 × 0.72 = 0.144 against 0.2 for the sky.
        /// </summary>
        [Tooltip("환경광 지면색 추가 감쇠(원본 hemi ground 비중)")]
        public float AmbientGroundK = 0.72f;
        /// <summary>
        /// Rim intensity each frame is (0.9 - 0.5 × night) × RimScale, so 0.351 in full day and
        /// 0.156 at full night with the default 0.39.
        /// </summary>
        [Tooltip("원본 rimLight 0.9 → URP 0.35 (그림자 미투사)")]
        public float RimScale = 0.39f;

        // ===== 주광 세기(낮/밤) =====
        const float KEY_I_DAY = 1.46f, KEY_I_NIGHT = 0.6f;
        /// <summary>
        /// Given to the rim light once in BuildLights; the time-of-day update changes only the
        /// rim's direction and intensity, not its color.
        /// </summary>
        static readonly Color RIM_COLOR = new Color(0.682f, 0.796f, 1f);
        /// <summary>
        /// Added in EV to the per-frame post exposure only on the URP color-adjustment path; Awake
        /// sets it to 0 when UseWebGrade is on.
        /// </summary>
        [Tooltip("원본 toneMappingExposure 를 EV 로 옮길 때 더하는 보정. UseWebGrade=true 면 무시(원본 노출은 실효 없음).")]
        public float PostExposureBias = 0.10f;
        /// <summary>
        /// True sends palette colors to lights and RenderSettings through Color.gamma and to shader
        /// uniforms unchanged. False does the reverse: lights get the raw value and shaders get
        /// Color.linear.
        /// </summary>
        [Tooltip("원본 팔레트 수치를 linear 로 해석(three setRGB 기본값과 동일 = 정답). false 는 옛 sRGB 오해석")]
        public bool PaletteIsLinear = true;

        /// <summary>
        /// Read only while building the volume, so toggling it after Awake does not add or remove
        /// the bloom override.
        /// </summary>
        [Tooltip("원본 UnrealBloomPass(strength 0.08 / radius 0.72 / threshold 1.16 — lightingDebug 실효값) 이식")]
        public bool EnableBloom = true;

        /// <summary>
        /// Added to the starting post exposure (0.2 + TgExposureEv) and again to the per-frame
        /// exposure on the non-web path.
        /// </summary>
        [Header("Tiny Glade 파리티")]
        [Tooltip("TG 레퍼런스 밝기까지 올리는 노출 보정(EV). 측정 기준 = 잔디 햇빛 밴드 g 184~217")]
        public float TgExposureEv = -0.08f;
        /// <summary>
        /// Each channel of SkyTod.FilterAtHour is multiplied by the matching component before
        /// either grade path uses it.
        /// </summary>
        [Tooltip("TG 웜 파스텔 편향 — 시간대 컬러필터(SkyTod.FilterAtHour) 위에 곱하는 채널 배율.")]
        public Vector3 TgFilterBias = new Vector3(0.90f, 0.99f, 0.88f);
        /// <summary>
        /// Chooses Neutral over ACES only when UseWebGrade is off; the web path uses no
        /// tonemapping. It is read only at build time.
        /// </summary>
        [Tooltip("TG 는 하이라이트가 255 까지 간다. ACES 는 상단을 눌러 180 에서 잘렸다 → Neutral 로.")]
        public bool TgNeutralTonemap = true;
        /// <summary>
        /// When false no depth-of-field override is created, so _dof stays null and every runtime
        /// DOF step becomes a no-op.
        /// </summary>
        [Tooltip("★평시 DOF(미니어처 틸트시프트). 오너 확정 2026-08-06 — 레퍼런스 tg-02 참조. " +
                 "배치모드 전용 랙포커스(PlacementDof)와는 별개다.")]
        public bool TgMiniatureDof = true;
        /// <summary>
        /// The aperture reached when _dofBlend is 1; at 0 the blend sits at DOF_APERTURE_OFF.
        /// </summary>
        [Tooltip("미니어처 DOF 조리개. 클수록 얕은 심도(배경이 더 흐려짐).")]
        public float TgAperture = 4.25f;
        /// <summary>
        /// Copied into the DOF override at build time and again by PushDofLens.
        /// </summary>
        [Tooltip("미니어처 DOF 초점거리(mm). 클수록 흐림이 강해진다.")]
        public float TgFocalLength = 200f;

        [Header("그림자")]
        public float ShadowStrength = 0.8f;
        /// <summary>
        /// Pushed to the key light at build time and by ApplyTuning; the time-of-day update does
        /// not touch either bias.
        /// </summary>
        public float ShadowNormalBias = 0.35f;
        public float ShadowDepthBias = 0.25f;

        [Header("안개")]
        [Tooltip("원본 THREE.Fog(near 80 / far 200)를 시간대 색과 함께 구동. 원본은 항상 켜져 있다.")]
        public bool EnableFog = true;

        /// <summary>
        /// Fog end distance follows the view-culling radius for the follow camera's current zoom,
        /// using zoom 1 when no follow camera exists, so fog tracks what is culled.
        /// </summary>
        float FogFar => ViewCulling.TreeCullR(ViewCulling.ViewR(FollowCamera.I != null ? FollowCamera.I.Zoom : 1f)) * 1f;
        /// <summary>
        /// Fog start is fixed at 55% of the end distance before any mist or overcast scaling.
        /// </summary>
        float FogNear => FogFar * 0.55f;

        // 색보정 sat/con (낮/밤) 및 배율.
        const float GRADE_SAT_DAY = 1.08f, GRADE_SAT_NIGHT = 0.72f, GRADE_CON_DAY = 1.04f, GRADE_CON_NIGHT = 0.98f;
        /// <summary>
        /// GRADE_WARM_MUL becomes a red/blue offset of (1.18 - 1) × 0.15 = 0.027 on the web grade
        /// path; GRADE_CON_MUL scales contrast on both paths.
        /// </summary>
        const float GRADE_CON_MUL = 0.97f, GRADE_WARM_MUL = 1.18f;

        public Light Key { get; private set; }
        public Light Rim { get; private set; }
        /// <summary>
        /// Published each update as the simulation's Darkness value, 0 by day and rising toward 1
        /// at night.
        /// </summary>
        public float NightT { get; private set; }

        UnityEngine.Rendering.Volume _volume;
        VolumeProfile _profile;
        ColorAdjustments _grade;
        Vignette _vignette;
        DepthOfField _dof;
        GradeFx _gradeFx;
        /// <summary>
        /// Makes GradeFx.Ensure run at most once, even when it returns null, so a missing grade
        /// pass is not requested again every frame.
        /// </summary>
        bool _gradeFxTried;
        /// <summary>
        /// Cached camera whose background gets the sky color; looked up again only while it is
        /// null.
        /// </summary>
        Camera _cam;

        /// <summary>
        /// The unconverted colors last written by ApplyAmbient, used to detect when the ambient has
        /// changed enough to rewrite.
        /// </summary>
        Color _lastAmbSky, _lastAmbGnd, _lastAmbEq;

        /// <summary>일시 키.</summary>
        public static bool Suppressed;

        /// <summary>DOF 끈 상태의 조리개.</summary>
        const float DOF_APERTURE_OFF = 22f;
        /// <summary>
        /// Eased 0..1 weight of the depth of field: 0 is fully off, 1 is fully at TgAperture.
        /// </summary>
        float _dofBlend;

        /// <summary>읽기 전용 노출.</summary>
        public Vector3 SunVisDir { get; private set; } = new Vector3(0, 0.9f, 0.35f).normalized;
        /// <summary>
        /// Direction toward the sun used for lighting, derived from elevation and azimuth; the key
        /// light points along its negation.
        /// </summary>
        public Vector3 SunDirWorld { get; private set; } = Vector3.up;
        /// <summary>
        /// The unconverted sky palette color of the last update, also used for the horizon color
        /// and the camera background.
        /// </summary>
        public Color SkyColorCurrent { get; private set; } = Color.white;

        /// <summary>
        /// Starts at 31 so the first detected ambient change increments it to 32, whose low five
        /// bits are zero, and is applied at once.
        /// </summary>
        int _ambFrame = 31;
        /// <summary>
        /// Time constant in seconds for the DOF fade; 0 or less makes the blend jump straight to
        /// its target.
        /// </summary>
        public float DofFadeSec = 0.35f;

        /// <summary>
        /// Returns the live instance if there is one, otherwise asks TerrainRoot to provide
        /// lighting, and only as a last resort creates a standalone object that survives scene
        /// loads.
        /// </summary>
        public static WorldLighting EnsureExists()
        {
            if (I != null) return I;
            var tr = FenleZo.Render.TerrainRoot.EnsureExists();
            if (tr != null) return tr.EnsureLighting();
            var go = new GameObject("~WorldLighting");
            DontDestroyOnLoad(go);
            return go.AddComponent<WorldLighting>();
        }

        void Awake()
        {
            // Only the duplicate component is destroyed, not its GameObject, and it returns before
            // building anything so no second set of lights appears.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            // 웹 원본 색보정 경로에서는 원본 세기(1/π)를 그대로 쓴다.
            if (UseWebGrade)
            {
                // These overrides must happen before BuildLights, which reads ShadowStrength when
                // it sets up the key light.
                KeyScale = LAMBERT_RECIP_PI;
                AmbientK = LAMBERT_RECIP_PI;
                RimScale = LAMBERT_RECIP_PI;
                ShadowStrength = 1f;     // 원본 그림자 불투명
                PostExposureBias = 0f;   // EV 보정 없음
            }
            // Lights, ambient and the volume are built once; later frames only adjust their
            // values.
            BuildLights();
            BuildAmbient();
            BuildPostVolume();
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            // The profile is created at runtime and hidden from saving, so it has to be destroyed
            // explicitly here.
            if (_profile != null) Destroy(_profile);
        }

        void BuildLights()
        {
            // ===== 주광 =====
            var keyGo = new GameObject("KeyLight (Sun)");
            keyGo.transform.SetParent(transform, false);
            // LookRotation of the negated vector makes the light shine away from (0.4, 0.8, 0.2),
            // i.e. down from that point in the sky; the first time-of-day update replaces this
            // rotation.
            keyGo.transform.rotation = Quaternion.LookRotation(-new Vector3(0.4f, 0.8f, 0.2f).normalized, Vector3.up);
            Key = keyGo.AddComponent<Light>();
            Key.type = LightType.Directional;
            Key.color = new Color(1f, 0.941f, 0.800f);
            // Starting value only; the time-of-day update overwrites color and intensity every
            // frame it runs.
            Key.intensity = 1.15f;
            Key.shadows = LightShadows.Soft;
            Key.shadowStrength = ShadowStrength;
            Key.shadowNormalBias = ShadowNormalBias;
            Key.shadowBias = ShadowDepthBias;
            Key.renderMode = LightRenderMode.ForcePixel;
            // Without this the light would take URP's pipeline-wide shadow biases and ignore the
            // values set just above.
            SetLightBiasOverride(keyGo);
            // Registers the key as the scene sun for systems that read RenderSettings.sun.
            RenderSettings.sun = Key;

            // ===== 림(반대편, 그림자 미투사) =====
            var rimGo = new GameObject("RimLight");
            rimGo.transform.SetParent(transform, false);
            // The rim starts roughly opposite the key; each update re-aims it as a horizontal
            // mirror of the sun direction.
            rimGo.transform.rotation = Quaternion.LookRotation(-new Vector3(-22f, 26f, -16f).normalized, Vector3.up);
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Directional;
            rim.color = RIM_COLOR;
            rim.intensity = 0.35f;
            rim.shadows = LightShadows.None;
            Rim = rim;
        }

        /// <summary>
        /// Reuses an existing URP light data component if present, otherwise adds one, then opts
        /// that light out of pipeline bias defaults.
        /// </summary>
        static void SetLightBiasOverride(GameObject lightGo)
        {
            var data = lightGo.GetComponent<UniversalAdditionalLightData>();
            if (data == null) data = lightGo.AddComponent<UniversalAdditionalLightData>();
            data.usePipelineSettings = false; // 파이프라인 기본값 대신 라이트별 바이어스 사용.
        }

        void BuildAmbient()
        {
            // URP 기본 Trilight(3색) 환경광.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // Fixed reflection intensity; nothing in the time-of-day update changes it.
            RenderSettings.reflectionIntensity = 0.35f;
            // Initial trilight colors, written raw rather than through ToLight; ApplyAmbient
            // replaces them on its first accepted change.
            RenderSettings.ambientSkyColor = new Color(0.749f, 0.886f, 0.949f);
            RenderSettings.ambientEquatorColor = new Color(0.85f, 0.813f, 0.746f);
            RenderSettings.ambientGroundColor = new Color(0.406f, 0.454f, 0.321f);

            // The fog flag is set here and in ApplyTuning; the distances below are later rescaled
            // each frame by mist and overcast.
            RenderSettings.fog = EnableFog;
            if (EnableFog)
            {
                // 원본 THREE.Fog 대응 — 선형 안개.
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogStartDistance = FogNear;
                RenderSettings.fogEndDistance = FogFar;
            }
        }

        void BuildPostVolume()
        {
            var go = new GameObject("WorldPostVolume");
            go.transform.SetParent(transform, false);
            _volume = go.AddComponent<Volume>();
            _volume.isGlobal = true;
            // A global volume at priority 0 and full weight, so any higher-priority volume can
            // override these settings.
            _volume.priority = 0;
            _volume.weight = 1f;

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "FenleZoWorldProfile";
            _profile.hideFlags = HideFlags.HideAndDontSave;
            _volume.sharedProfile = _profile;

            // 원본은 ACESFilmic. Neutral 은 포화 영역의 색을 덜 왜곡한다.
            var tonemap = _profile.Add<Tonemapping>(true);
            tonemap.mode.overrideState = true;
            tonemap.mode.value = UseWebGrade ? TonemappingMode.None
                               : (TgNeutralTonemap ? TonemappingMode.Neutral : TonemappingMode.ACES);

            _grade = _profile.Add<ColorAdjustments>(true);
            _grade.postExposure.overrideState = true;
            // Starts at 0.2 + -0.08 = 0.12 EV with the defaults; the non-web path rewrites it
            // every update.
            _grade.postExposure.value = UseWebGrade ? 0f : (0.2f + TgExposureEv);
            // Starting saturation and contrast; the update rewrites both as (value - 1) × 100, so
            // daytime saturation 1.08 becomes 8.
            _grade.saturation.overrideState = true; _grade.saturation.value = UseWebGrade ? 0f : 12f;
            _grade.contrast.overrideState = true;   _grade.contrast.value   = UseWebGrade ? 0f : -4f;
            _grade.colorFilter.overrideState = true; _grade.colorFilter.value = Color.white;

            _vignette = null;
            // The vignette exists only on the URP path; the web path passes its vignette amount to
            // GradeFx instead.
            if (!UseWebGrade)
            {
                _vignette = _profile.Add<Vignette>(true);
                _vignette.intensity.overrideState = true;  _vignette.intensity.value  = 0.14f;
                _vignette.smoothness.overrideState = true; _vignette.smoothness.value = 0.6f;
            }

            if (EnableBloom)
            {
                var bloom = _profile.Add<Bloom>(true);
                // threshold/intensity 는 원본 UnrealBloomPass 값 그대로.
                bloom.threshold.overrideState = true; bloom.threshold.value = 1.16f;
                bloom.intensity.overrideState = true; bloom.intensity.value = 0.08f;
                bloom.scatter.overrideState = true; bloom.scatter.value = 0.72f;
                bloom.highQualityFiltering.overrideState = true; bloom.highQualityFiltering.value = false;
                bloom.clamp.overrideState = true; bloom.clamp.value = 6f;
            }

            if (TgMiniatureDof)
            {
                // The focus distance of 10 is a placeholder until FocusDof reports a positive
                // distance.
                _dof = _profile.Add<DepthOfField>(true);
                _dof.mode.overrideState = true; _dof.mode.value = DepthOfFieldMode.Bokeh;
                _dof.focusDistance.overrideState = true; _dof.focusDistance.value = 10f;
                _dof.aperture.overrideState = true; _dof.aperture.value = TgAperture;
                _dof.focalLength.overrideState = true; _dof.focalLength.value = TgFocalLength;
                _dof.bladeCount.overrideState = true; _dof.bladeCount.value = 5;
            }
        }

        /// <summary>
        /// Runs in LateUpdate with execution order 200, after default-order scripts, so it reads
        /// the simulation's state for this frame.
        /// </summary>
        void LateUpdate()
        {
            var gr = GameRoot.I;
            // Until GameRoot is ready with a simulation, nothing is updated and the lights keep
            // their built values.
            if (gr == null || !gr.Ready || gr.Sim == null) return;

            if (Suppressed)
            {
                // Suppression switches the DOF off immediately with no fade and leaves _dofBlend
                // untouched, so the blend resumes from its old value afterwards.
                if (_dof != null && _dof.active) _dof.active = false;
                return;
            }

            UpdateMiniatureDof(gr);

            // The DOF update runs before this check, so freezing the time of day keeps the
            // tilt-shift working.
            if (FreezeTod) return; // 디버그(TS: lightingDebug.freeze) — 조명 낮밤 고정. 틸트시프트는 계속.

            UpdateTimeOfDayLighting(gr.Sim);
        }

        [Header("디버그")]
        [Tooltip("켜면 TOD 갱신을 멈추고 현재 값을 유지(조명 낮밤 고정). TS: lightingDebug.freeze")]
        public bool FreezeTod;

        /// <summary>
        /// Only the focal length is pushed; the aperture is handled by the per-frame blend.
        /// </summary>
        public void PushDofLens()
        {
            if (_dof == null) return;
            _dof.focalLength.value = TgFocalLength;
        }

        void UpdateMiniatureDof(GameRoot gr)
        {
            if (_dof == null) return;
            // 켜짐(FocusDof.Enabled) && 배치모드일 때만. 켜짐/꺼짐은 _dofBlend 로 짧게 보간.
            bool placing = gr.Sim != null && gr.Sim.Placing;
            bool want = TgMiniatureDof && FocusDof.Enabled && placing;
            // Frame-rate independent easing: rate = 1 - exp(-dt / τ). At 60 fps with τ = 0.35 that
            // is about 0.0465 per frame, covering about 63% of the gap in 0.35 s.
            float rate = DofFadeSec <= 0f ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / DofFadeSec); // 시간상수(초) → 프레임 지수보간
            _dofBlend = Mathf.Lerp(_dofBlend, want ? 1f : 0f, rate);
            // The override stays active until the blend falls to 0.01 or below, so the fade-out
            // finishes before the effect is switched off.
            bool shouldBeOn = _dofBlend > 0.01f;
            if (_dof.active != shouldBeOn) _dof.active = shouldBeOn;
            if (!shouldBeOn) return;
            // The active state is already correct by this point; aperture and focus updates just
            // wait for a main camera.
            if (Camera.main == null) return;

            // At blend 0.5 with the default 4.25 the aperture is 22 + (4.25 - 22) × 0.5 = 13.125,
            // easing from nearly sharp toward shallow focus.
            float targetAperture = Mathf.Lerp(DOF_APERTURE_OFF, TgAperture, _dofBlend);
            if (!Mathf.Approximately(_dof.aperture.value, targetAperture)) _dof.aperture.value = targetAperture;

            float dist = FocusDof.CurrentDistance;
            // A non-positive distance keeps the last focus distance instead of applying it.
            if (dist <= 0f) return;
            if (!Mathf.Approximately(_dof.focusDistance.value, dist)) _dof.focusDistance.value = dist;
        }

        /// <summary>
        /// Produces every per-frame lighting value from darkness, phase, hour, sun position, mist
        /// and weather. Each "x += (target - x) × k" step moves a channel a fraction k toward a
        /// target, so the order of steps changes the result.
        /// </summary>
        void UpdateTimeOfDayLighting(FenleZo.Sim.Sim sim)
        {
            var tod = sim.Time;
            float night = tod.Darkness;
            // Day-to-night color blend that saturates early: it reaches 1 at darkness of about
            // 0.862 (1 / 1.16).
            float fire = Mathf.Min(1f, night * 1.16f);
            var phase = tod.CurrentPhase;
            NightT = night;
            // 일출·일몰 녘 — 해가 수평선에 낮을수록 강해진다.
            bool twilight = phase == Phase.Dawn || phase == Phase.Dusk;
            // Only at dawn or dusk: elevation 0 gives 1, 0.14 gives 0.5, and 0.28 or above gives
            // 0.
            float twilightGlare = twilight ? Mathf.Clamp01(1f - tod.SunElevation / 0.28f) : 0f;
            float warmBump = 0f, pinkBump = 0f, dawnBand = 0f, dawnLift = 0f;
            if (phase == Phase.Dusk)
            {
                float hr = tod.Hour;
                float dk = 0f;
                // A triangular dusk pulse between 18.7 and 19.86 hours peaking at 19.55: hour 19.1
                // gives 0.4 / 0.85 ≈ 0.47, hour 19.7 gives 1 - 0.15 / 0.31 ≈ 0.52.
                if (hr > 18.7f && hr < 19.86f) dk = hr < 19.55f ? (hr - 18.7f) / 0.85f : 1f - (hr - 19.55f) / 0.31f;
                dk = Mathf.Clamp01(dk);
                warmBump = dk * 0.64f;
                pinkBump = dk * 0.88f;
            }
            else if (phase == Phase.Dawn)
            {
                // Maps Ambient 0.15..1 onto 0..1. The band sin(pπ) peaks at p = 0.5, and dawnLift
                // climbs until p = 0.28 (where it is 0.72) and then falls with 1 - p.
                float p = (tod.Ambient - 0.150f) / (1.0f - 0.150f);
                float band = Mathf.Sin(p * math.PI);
                warmBump = band * 0.2f;
                dawnBand = band * 0.9f;
                dawnLift = Mathf.Clamp01(p / 0.28f) * (1f - p);
            }
            float morningMist = sim.MorningMist;
            var weatherKind = sim.Weather != null ? sim.Weather.Kind : WeatherKind.Clear;
            // Only rain and storm feed the overcast factor, with intensity clamped to 0..1; cloudy
            // and overcast kinds only darken cloud shadows through gloom.
            float cloudV = (weatherKind == WeatherKind.Rain || weatherKind == WeatherKind.Storm)
                ? Mathf.Clamp01(sim.Weather.Intensity) : 0f;
            // Night weakens the weather effect by up to 65%, so full-intensity rain gives 1 by day
            // and 0.35 at full night.
            float weatherOvercast = cloudV * (1f - night * 0.65f);
            float gloom = weatherKind == WeatherKind.Overcast || weatherKind == WeatherKind.Cloudy ? 1.45f : 1f;

            // Clear daytime gives 0.18 and cloudy or overcast gives 0.261; the value is 0 once
            // darkness reaches about 0.77 even in clear weather.
            SkyRoot.SetCloudShadow(Mathf.Max(0f, 1f - night * 1.3f - weatherOvercast) * 0.18f * gloom);

            // ===== 주광 색 =====
            var dayColor = Lerp3(1f, 0.972f, 0.878f, 0.15f, 0.29f, 0.68f, fire);
            dayColor.r += (1 - dayColor.r) * warmBump * 0.6f;
            dayColor.g += (0.64f - dayColor.g) * warmBump * 0.5f;
            dayColor.b -= dayColor.b * warmBump * 0.58f;
            dayColor.r += (1 - dayColor.r) * twilightGlare * 0.34f;
            dayColor.g += (0.36f - dayColor.g) * twilightGlare * 0.32f;
            dayColor.b += (0.16f - dayColor.b) * twilightGlare * 0.44f;
            if (weatherOvercast > 0) { dayColor.r -= dayColor.r * weatherOvercast * 0.12f; dayColor.b += (0.95f - dayColor.b) * weatherOvercast * 0.25f; }
            dayColor.r += (1 - dayColor.r) * dawnBand * 0.22f;
            dayColor.b += (0.72f - dayColor.b) * dawnBand * 0.16f;
            if (Key != null)
            {
                Key.color = ToLight(dayColor);
                // Clear full day gives 1.46 × SkyTod's hourly multiplier × KeyScale, e.g. 1.46 ×
                // 0.52 ≈ 0.76 when that multiplier is 1; full night drops the base to 0.6, and
                // full overcast halves it.
                Key.intensity = (KEY_I_DAY - night * (KEY_I_DAY - KEY_I_NIGHT) + dawnLift * 0.5f)
                                * (1f - weatherOvercast * 0.5f)
                                * SkyTod.SunMulAtHour(tod.Hour) * KeyScale;
                Key.shadowStrength = ShadowStrength * (1f - night * 0.45f);
            }

            // ===== 환경광(hemi + ambient) =====
            var hemiSkyC = Lerp3(0.56f, 0.80f, 0.98f, 0.12f, 0.235f, 0.54f, fire);
            var hemiGroundC = Lerp3(0.541f, 0.659f, 0.4f, 0.07f, 0.125f, 0.255f, fire);

            hemiSkyC.r += (1 - hemiSkyC.r) * warmBump * 0.2f;
            hemiSkyC.g += (0.42f - hemiSkyC.g) * warmBump * 0.1f;
            hemiSkyC.r += (0.56f - hemiSkyC.r) * pinkBump * 0.55f;
            hemiSkyC.g += (0.28f - hemiSkyC.g) * pinkBump * 0.45f;
            hemiSkyC.b += (0.62f - hemiSkyC.b) * pinkBump * 0.32f;
            hemiSkyC.r += (0.6f - hemiSkyC.r) * dawnBand * 0.45f;
            hemiSkyC.g += (0.36f - hemiSkyC.g) * dawnBand * 0.28f;
            hemiSkyC.b += (0.66f - hemiSkyC.b) * dawnBand * 0.28f;
            // Hemi intensity 0.46 by day and 0.40 at night, raised by up to 0.4 × dawnLift, and
            // cut by up to 20% under overcast.
            float hemiI = (0.46f - night * 0.06f + dawnLift * 0.4f) * (1f - weatherOvercast * 0.2f);

            var ambC = Lerp3(1f, 1f, 1f, 0.16f, 0.28f, 0.6f, fire);
            ambC.r += (0.62f - ambC.r) * pinkBump * 0.2f;
            ambC.b += (0.66f - ambC.b) * pinkBump * 0.16f;
            ambC.r += (0.7f - ambC.r) * dawnBand * 0.24f;
            ambC.b += (0.62f - ambC.b) * dawnBand * 0.14f;
            float ambI = 0.478f - night * 0.118f + dawnLift * 0.3f;

            // Sky and ground sums share the same ambient term; e.g. clear day red is 0.56 × 0.46 +
            // 1 × 0.478 ≈ 0.736, which becomes about 0.147 after AmbientK.
            var skyBright = Mul(hemiSkyC, hemiI) + Mul(ambC, ambI);
            var groundBright = Mul(hemiGroundC, hemiI) + Mul(ambC, ambI);
            skyBright = Mul(skyBright, AmbientK);
            groundBright = Mul(groundBright, AmbientK * AmbientGroundK);
            // The equator color is the mean of the scaled sky and ground colors.
            var ambH = Mul(skyBright + groundBright, 0.5f);
            ApplyAmbient(skyBright, ambH, groundBright);

            // 하늘 구면 셰이더 우니폼과 카메라 배경을 같은 색으로 맞춘다
            var skyC = Lerp3(0.52f, 0.786f, 0.94f, 0.02f, 0.038f, 0.062f, fire);
            skyC.r += (0.52f - skyC.r) * pinkBump * 0.62f;
            skyC.g += (0.24f - skyC.g) * pinkBump * 0.6f;
            skyC.b += (0.6f - skyC.b) * pinkBump * 0.3f;
            skyC.r += (0.86f - skyC.r) * warmBump * 0.28f;
            skyC.g += (0.34f - skyC.g) * warmBump * 0.1f;
            skyC.r += (0.56f - skyC.r) * dawnBand * 0.55f;
            skyC.g += (0.3f - skyC.g) * dawnBand * 0.45f;
            skyC.b += (0.62f - skyC.b) * dawnBand * 0.3f;
            // A second red pull toward warmth comes after the dawn terms, so it acts on the
            // already shifted value.
            skyC.r += (0.9f - skyC.r) * warmBump * 0.3f;
            skyC.r += (0.82f - skyC.r) * twilightGlare * 0.34f;
            skyC.g += (0.26f - skyC.g) * twilightGlare * 0.24f;
            skyC.b += (0.22f - skyC.b) * twilightGlare * 0.18f;
            if (weatherOvercast > 0)
            {
                skyC.r += (0.6f - skyC.r) * weatherOvercast * 0.6f;
                skyC.g += (0.64f - skyC.g) * weatherOvercast * 0.6f;
                skyC.b += (0.68f - skyC.b) * weatherOvercast * 0.5f;
            }
            // Stored before the fog and weather branches so other code can read the sky color of
            // this frame.
            SkyColorCurrent = skyC;

            if (EnableFog)
            {
                var fogC = Lerp3(0.615f, 0.8f, 0.93f, 0.03f, 0.052f, 0.082f, fire);
                fogC.r += (0.6f - fogC.r) * pinkBump * 0.45f;
                fogC.g += (0.34f - fogC.g) * pinkBump * 0.4f;
                fogC.b += (0.62f - fogC.b) * pinkBump * 0.28f;
                fogC.r += (0.82f - fogC.r) * warmBump * 0.25f;
                fogC.r += (0.62f - fogC.r) * dawnBand * 0.42f;
                fogC.g += (0.38f - fogC.g) * dawnBand * 0.32f;
                fogC.b += (0.64f - fogC.b) * dawnBand * 0.26f;
                fogC.r += (0.78f - fogC.r) * twilightGlare * 0.28f;
                fogC.g += (0.3f - fogC.g) * twilightGlare * 0.22f;
                fogC.b += (0.22f - fogC.b) * twilightGlare * 0.18f;
                if (weatherOvercast > 0)
                {
                    fogC.r += (0.58f - fogC.r) * weatherOvercast * 0.7f;
                    fogC.g += (0.62f - fogC.g) * weatherOvercast * 0.7f;
                    fogC.b += (0.66f - fogC.b) * weatherOvercast * 0.6f;
                }
                // During a storm without mist the fog distances are not rewritten and keep
                // whatever an earlier frame set.
                bool storm = weatherKind == WeatherKind.Storm;
                if (morningMist > 0f)
                {
                    // 아침 박무: 안개를 회청색으로 당기고 거리를 좁힌다.
                    fogC.r += (0.62f - fogC.r) * morningMist * 0.8f;
                    fogC.g += (0.67f - fogC.g) * morningMist * 0.8f;
                    fogC.b += (0.72f - fogC.b) * morningMist * 0.8f;
                    // At full mist the fog starts at 28% and ends at 43% of the normal distances;
                    // partial mist interpolates between them.
                    RenderSettings.fogStartDistance = Mathf.Lerp(FogNear, FogNear * 0.28f, morningMist);
                    RenderSettings.fogEndDistance = Mathf.Lerp(FogFar, FogFar * 0.43f, morningMist);
                }
                else if (!storm)
                {
                    // Overcast pulls the fog in by up to 18% at the start and 35% at the end.
                    RenderSettings.fogStartDistance = FogNear * (1f - weatherOvercast * 0.18f);
                    RenderSettings.fogEndDistance = FogFar * (1f - weatherOvercast * 0.35f);
                }
                RenderSettings.fogColor = ToLight(fogC);
            }

            // ===== 태양 위치(원본 SUN_ELEV_* / SUN_AZI_* 동일 환산) =====
            float e = tod.SunElevation, a = tod.SunAzimuth;
            // Elevation 0..1 maps to 11..64 degrees, so e = 0.5 gives 37.5 degrees.
            float elevRad = (SUN_ELEV_MIN_DEG + (SUN_ELEV_MAX_DEG - SUN_ELEV_MIN_DEG) * e) * Mathf.Deg2Rad;
            float azRad = (SUN_AZI_START_DEG + (SUN_AZI_END_DEG - SUN_AZI_START_DEG) * a) * Mathf.Deg2Rad;
            float hc = math.cos(elevRad);
            // Standard spherical-to-Cartesian with y up: azimuth 0 lies along +z, and positive
            // azimuth turns toward +x.
            SunDirWorld = new Vector3(hc * math.sin(azRad), math.sin(elevRad), hc * math.cos(azRad)).normalized;

            if (Key != null)
            {
                Key.transform.rotation = Quaternion.LookRotation(-SunDirWorld, Vector3.up);
            }
            if (Rim != null)
            {
                // The rim light comes from the horizontally mirrored sun direction, with its
                // height flattened to 70%.
                var rv = new Vector3(-SunDirWorld.x, SunDirWorld.y * 0.7f, -SunDirWorld.z).normalized;
                Rim.transform.rotation = Quaternion.LookRotation(-rv, Vector3.up);
                Rim.intensity = (0.9f - night * 0.5f) * RimScale;
            }

            // ===== 하늘에 보이는 해/달 궤도(낮 ORBIT_DAY_END 틱, 밤 나머지) =====
            float orbit = (tod.Tick % ORBIT_TOTAL + ORBIT_TOTAL) % ORBIT_TOTAL;
            float orbitY, orbitX;
            if (orbit <= ORBIT_DAY_END)
            {
                // Day arc: orbit 0 gives (-1, 0), orbit 38 gives the zenith (0, 1), and orbit 76
                // gives (1, 0).
                float dayU = orbit / ORBIT_DAY_END;
                orbitY = Mathf.Sin(Mathf.PI * dayU);
                orbitX = -Mathf.Cos(Mathf.PI * dayU);
            }
            else
            {
                // Night arc runs back from x = 1 to x = -1 below the horizon over the last 40
                // ticks, so it meets the day arc at both ends.
                float nightU = (orbit - ORBIT_DAY_END) / 40f;
                orbitY = -Mathf.Sin(Mathf.PI * nightU);
                orbitX = Mathf.Cos(Mathf.PI * nightU);
            }
            // Depth grows by up to 0.26 only while the body is above the horizon, tilting the
            // visible sun toward the viewer.
            SunVisDir = new Vector3(orbitX * 0.86f, orbitY * 0.92f, 0.28f + Mathf.Max(0f, orbitY) * 0.26f).normalized;

            // Stars stay at 0 until darkness passes about 0.076 and reach 0.97 at full night.
            float starAlpha = Mathf.Max(0f, night * 1.05f - 0.08f);
            // Glow sums the warm, dawn, pink and glare terms, is capped at 0.85, and is cut by up
            // to 70% under overcast.
            float glow = Mathf.Min(0.85f, warmBump * 1.05f + dawnBand * 0.5f + pinkBump * 0.18f + twilightGlare * 0.48f) * (1f - weatherOvercast * 0.7f);
            var sunTint = new Color(1f, 0.95f, 0.8f);
            sunTint.r += (1f - sunTint.r) * warmBump * 1f;
            sunTint.g += (0.42f - sunTint.g) * warmBump * 0.95f;
            sunTint.b += (0.22f - sunTint.b) * warmBump * 0.95f;
            sunTint.g += (0.3f - sunTint.g) * twilightGlare * 0.92f;
            sunTint.b += (0.12f - sunTint.b) * twilightGlare * 0.96f;
            // Never drops below 0.12 before the overcast cut, so the sky keeps some daylight
            // weight at night.
            float dayK = Mathf.Max(0.12f, 1f - night) * (1f - weatherOvercast * 0.6f);
            var horizonC = new Color(skyC.r * 0.52f, skyC.g * 0.62f, Mathf.Min(1f, skyC.b * 0.88f + 0.015f));
            // Blue horizon weight is 0 at dayK 0.12 and reaches 1 at dayK 0.84, then weakens as
            // glow rises.
            float horizonBlue = Mathf.Clamp01((dayK - 0.12f) / 0.72f) * (1f - glow * 0.85f);
            horizonC.r += (0.3f - horizonC.r) * horizonBlue * 0.85f;
            horizonC.g += (0.7f - horizonC.g) * horizonBlue * 0.85f;
            horizonC.b += (0.95f - horizonC.b) * horizonBlue * 0.85f;
            // The sun disk fades out by darkness of about 0.77 and disappears entirely under full
            // overcast.
            float sunDisk = Mathf.Max(0f, 1f - night * 1.3f) * (1f - weatherOvercast);
            float underground = sim.LocalPlayer != null && sim.LocalPlayer.Underground ? 1f : 0f;

            SkyRoot sr = SkyRoot.I;
            if (sr != null)
            {
                sr.SetSky(ToShader(skyC), ToShader(horizonC), ToShader(sunTint), SunVisDir, dayK, starAlpha, glow, sunDisk, underground);

                // ===== 구름 =====
                float cNight = 1f - night * 0.62f + warmBump * 0.1f + dawnBand * 0.06f;
                float cDay = 1f - night * 0.55f - warmBump * 0.05f - pinkBump * 0.04f;
                float cBright = 1f - night * 0.36f - warmBump * 0.16f + dawnBand * 0.05f + pinkBump * 0.06f;
                if (weatherOvercast > 0)
                {
                    float gl = 0.32f;
                    float grey = Mathf.Min(0.88f, weatherOvercast * 0.95f);
                    cNight += (gl - cNight) * grey; cDay += (gl - cDay) * grey; cBright += (gl * 1.08f - cBright) * grey;
                }
                // Per-channel floors keep the dark cloud color from reaching black at night or in
                // heavy weather.
                var cDark = new Color(Mathf.Max(0.05f, cNight), Mathf.Max(0.06f, cDay), Mathf.Max(0.08f, cBright));
                var cLit = new Color(0.42f + warmBump * 0.5f, 0.46f - warmBump * 0.1f, 0.72f + night * 0.2f);
                float cloudRim = (0.05f + night * 0.22f + glow * 0.1f) * (1f - weatherOvercast * 0.9f);
                // 날마다 다른 노을 강도(일수 해시).
                float dayHash = ((uint)(tod.DayCount * 2654435761L) % 1000u) / 1000f;
                // Only the top 40% of days get vivid sunsets: a hash of 0.6 or less gives 0, and
                // 0.9 gives 0.75.
                float vivid = Mathf.Max(0f, (dayHash - 0.6f) / 0.4f);
                // Sunset strength is capped at 1.7 and reduced by up to 35% under overcast.
                float sunsetK = Mathf.Min(1.7f, warmBump * (1.6f + vivid * 1.8f) + dawnBand * 0.9f + twilightGlare * 0.75f) * (1f - weatherOvercast * 0.35f);
                var sunsetC = new Color(1f, 0.4f - vivid * 0.16f + dawnBand * 0.12f, 0.2f - vivid * 0.08f + dawnBand * 0.16f);

                sr.SetClouds(ToShader(cDark), ToShader(cLit), cloudRim, weatherOvercast, SunVisDir, ToShader(sunsetC), sunsetK);
                // Wind gust multiplier: 1.8 in a storm, 1.25 in rain, otherwise 1.
                sr.SetGust(weatherKind == WeatherKind.Storm ? 1.8f : (weatherKind == WeatherKind.Rain ? 1.25f : 1f));
            }

            // 카메라 배경은 시간대 하늘색 그대로.
            if (_cam == null) _cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            // The background uses the same sky color as the sky shader so gaps between sky and
            // scene do not show.
            if (_cam != null) _cam.backgroundColor = ToLight(skyC);

            // ===== 색보정: 원본 포스트(colorFilter > sat > con) — 우리 그레이드도 동일 순서 =====
            Vector3 filterC = SkyTod.FilterAtHour(tod.Hour);
            filterC = new Vector3(filterC.x * TgFilterBias.x, filterC.y * TgFilterBias.y, filterC.z * TgFilterBias.z);
            // Saturation is 1.08 by day and 0.72 at full night, nudged up slightly at dawn and
            // dusk.
            float sat = GRADE_SAT_DAY - night * 0.36f + (warmBump + dawnBand) * 0.04f;
            // Contrast runs from 1.04 × 0.97 ≈ 1.009 by day to 0.98 × 0.97 ≈ 0.951 at night.
            float con = (GRADE_CON_DAY + (GRADE_CON_NIGHT - GRADE_CON_DAY) * night) * GRADE_CON_MUL;
            float grain = 0.03f - weatherOvercast * 0.01f;
            // Vignette runs linearly from 0.14 by day to 0.2 at full night and feeds both grade
            // paths.
            float vig = 0.14f + (0.2f - 0.14f) * night;
            if (UseWebGrade)
            {
                float liftR = 1.04f + (0.8f - 1.04f) * night;
                float liftG = 1.01f + (0.86f - 1.01f) * night;
                float liftB = 0.95f + (1.34f - 0.95f) * night;
                // Shadow tint moves from slightly warm by day to blue-heavy at night (0.8, 0.86,
                // 1.34), then shifts with the dusk and dawn terms.
                var shadowTint = new Vector3(liftR + warmBump * 0.16f + dawnBand * 0.1f + pinkBump * 0.04f,
                                             liftG - warmBump * 0.06f - dawnBand * 0.02f - pinkBump * 0.05f,
                                             liftB - warmBump * 0.14f + dawnBand * 0.06f + pinkBump * 0.06f);
                if (_gradeFx == null && !_gradeFxTried)
                {
                    _gradeFxTried = true;
                    _gradeFx = GradeFx.Ensure();
                }
                if (_gradeFx != null)
                {
                    // Evaluates to 0.027, added to red and subtracted from blue of the filter.
                    const float warm = (GRADE_WARM_MUL - 1f) * 0.15f;
                    _gradeFx.SetGrade(new Vector3(filterC.x + warm, filterC.y, filterC.z - warm), sat, con, grain, vig, night, shadowTint);
                }
            }
            else if (_grade != null)
            {
                _grade.colorFilter.value = new Color(filterC.x, filterC.y, filterC.z);
                // URP uses percent offsets from neutral, so contrast 1.009 becomes about 0.88.
                _grade.saturation.value = (sat - 1f) * 100f;
                _grade.contrast.value = (con - 1f) * 100f;
                // Exposure is floored at 0.05 so the log stays finite. Clear day gives log2(1.07)
                // ≈ 0.098 EV plus 0.10 - 0.08 ≈ 0.118 EV; full night gives log2(0.89) ≈ -0.17
                // before the biases.
                float exposure = Mathf.Max(0.05f, 1.07f - night * 0.18f - morningMist * 0.12f - weatherOvercast * 0.18f);
                _grade.postExposure.value = Mathf.Log(exposure, 2f) + PostExposureBias + TgExposureEv;
            }
            // Runs after either grade path; on the web path _vignette is null, so this is skipped.
            if (_vignette != null) _vignette.intensity.value = vig;
        }

        /// <summary>
        /// Straight per-channel linear blend; t is not clamped, and alpha is always 1.
        /// </summary>
        static Color Lerp3(float r0, float g0, float b0, float r1, float g1, float b1, float t)
            => new Color(r0 + (r1 - r0) * t, g0 + (g1 - g0) * t, b0 + (b1 - b0) * t);

        /// <summary>
        /// Scales only RGB; the resulting alpha is 1.
        /// </summary>
        static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k);

        /// <summary>팔레트 색 → 라이트/RenderSettings 용 색.</summary>
        Color ToLight(Color c) => PaletteIsLinear ? c.gamma : c;

        /// <summary>팔레트 색 → 셰이더 우니폼용 색.</summary>
        Color ToShader(Color c) => PaletteIsLinear ? c : c.linear;

        /// <summary>환경광 반영. 변화가 작으면 건너뛰고, 32프레임마다 한 번만 갱신한다.</summary>
        void ApplyAmbient(Color sky, Color eq, Color gnd)
        {
            // Skips when every color's summed absolute channel difference from the last applied
            // value is 0.004 or less.
            if (Diff(sky, _lastAmbSky) <= 0.004f && Diff(eq, _lastAmbEq) <= 0.004f && Diff(gnd, _lastAmbGnd) <= 0.004f) return;
            // The counter advances only on detected changes, so changes are applied on every 32nd
            // such call: 32, 64 and so on, starting with the first one.
            if ((++_ambFrame & 31) != 0) return;
            _lastAmbSky = sky; _lastAmbEq = eq; _lastAmbGnd = gnd;
            RenderSettings.ambientSkyColor = ToLight(sky);
            RenderSettings.ambientEquatorColor = ToLight(eq);
            RenderSettings.ambientGroundColor = ToLight(gnd);
            // Refreshes the environment lighting so objects pick up the new trilight colors.
            DynamicGI.UpdateEnvironment();
        }

        static float Diff(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);

        /// <summary>디버그 패널 조절 값을 실시간 적용.</summary>
        public void ApplyTuning()
        {
            // Restores the unscaled shadow strength; the next time-of-day update applies the night
            // reduction again unless FreezeTod is on.
            if (Key != null)
            {
                Key.shadowStrength = ShadowStrength;
                Key.shadowNormalBias = ShadowNormalBias;
                Key.shadowBias = ShadowDepthBias;
            }
            // Only the fog flag is switched here; fog mode was set at build, and distances and
            // color are only rewritten per frame while EnableFog is true.
            RenderSettings.fog = EnableFog;
        }
    }
}
