/*
 * Keeps a single persistent object that owns the skybox material, a low-poly moon and a Clouds3D
 * instance; it is created after the first scene load and rechecked on every later scene load.
 * Awake builds the sky material and makes it the skybox, builds a flat-shaded moon mesh, and makes
 * sure the wind and lighting singletons exist. SetSky and SetClouds take per-frame parameters from
 * callers and store them in material properties and fields. LateUpdate then advances a sky time
 * that only ever grows, places the moon opposite the sun relative to the camera, and updates the
 * clouds, hiding both when underground.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.World;

namespace FenleZo.Render {
    /// <summary>
    /// World SKY RENDER ROOT.
    ///
    /// This is presentation-only: Sim still owns all gameplay truth. The sky/cloud/wind systems
    /// here are deliberately dressing-only and must not touch Sim.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class SkyRoot : MonoBehaviour {
        /// <summary>
        /// Both shaders are looked up by these names; if one is missing, an error is logged and
        /// that part is left unbuilt.
        /// </summary>
        public const string SKY_SHADER = "FenleZo/SkyDome";
        public const string MOON_SHADER = "FenleZo/Moon";

        static readonly int ID_ZENITH = Shader.PropertyToID("_Zenith");
        static readonly int ID_HORIZON = Shader.PropertyToID("_Horizon");
        static readonly int ID_SUNCOL = Shader.PropertyToID("_SunColor");
        static readonly int ID_SUNDIR = Shader.PropertyToID("_SunDir");
        static readonly int ID_SUNI = Shader.PropertyToID("_SunI");
        static readonly int ID_MOONI = Shader.PropertyToID("_MoonI");
        static readonly int ID_GOLDI = Shader.PropertyToID("_GoldI");
        static readonly int ID_SKYTIME = Shader.PropertyToID("_SkyTime");
        static readonly int ID_DAYCLOUD = Shader.PropertyToID("_DayCloud");
        static readonly int ID_DUNGEON = Shader.PropertyToID("_Dungeon");
        static readonly int ID_OPACITY = Shader.PropertyToID("_Opacity");
        static readonly int ID_GAIN = Shader.PropertyToID("_Gain");
        static readonly int ID_CLOUD_SHADOW = Shader.PropertyToID("_RF_CloudShadow");

        /// <summary>
        /// The moon is a 19-unit sphere kept 900 units from the camera; vertex colours are divided
        /// by MOON_GAIN, and the material gets the same value as _Gain.
        /// </summary>
        const float MOON_DIST = 900f, MOON_R = 19f, MOON_GAIN = 1.2f;

        Material _skyMat, _moonMat;
        Transform _moon;
        MeshRenderer _moonRend;
        /// <summary>
        /// Points straight up until the first SetSky call.
        /// </summary>
        Vector3 _moonDir = Vector3.up;
        Clouds3D _clouds;
        float _skyTime;
        float _moonVisI;
        bool _underground;

        public static SkyRoot I { get; private set; }
        public Clouds3D Clouds => _clouds;

        /// <summary>
        /// Removing the handler before adding it keeps a repeated Bootstrap from subscribing twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }

        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m) { EnsureExists(); }

        public static SkyRoot EnsureExists() {
            if (I != null) return I;
            var go = new GameObject("~SkyRoot");
            DontDestroyOnLoad(go);
            return go.AddComponent<SkyRoot>();
        }

        void Awake() {
            // A second instance destroys its own object and leaves the existing singleton in
            // place.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            BuildSky();
            BuildMoon();
            _clouds = new Clouds3D();
            WindSystem.EnsureExists();
            WorldLighting.EnsureExists();
        }

        void OnDestroy() {
            if (I == this) I = null;
            _clouds?.Dispose();
            if (_skyMat != null) Destroy(_skyMat);
            if (_moonMat != null) Destroy(_moonMat);
        }

        void BuildSky() {
            var sh = Shader.Find(SKY_SHADER);
            if (sh == null) { Debug.LogError("[SkyRoot] 셰이더를 찾을 수 없다: FenleZo/SkyDome (BuildFixups.CUSTOM_SHADERS 등록 확인 — 빌드에서만 스트립되는 함정)"); return; }
            _skyMat = new Material(sh) { name = "FenleZoSkyDome", hideFlags = HideFlags.HideAndDontSave };
            // These defaults stay in use until the first SetSky call.
            _skyMat.SetVector(ID_HORIZON, new Vector4(0.56f, 0.80f, 0.91f, 1f));
            _skyMat.SetVector(ID_ZENITH, new Vector4(0.30f, 0.70f, 0.95f, 1f));
            _skyMat.SetVector(ID_SUNCOL, new Vector4(1f, 0.95f, 0.80f, 1f));
            _skyMat.SetVector(ID_SUNDIR, new Vector4(0.5f, 0.8f, 0.3f, 0f));
            _skyMat.SetFloat(ID_SUNI, 1f);
            _skyMat.SetFloat(ID_DAYCLOUD, 1f);
            RenderSettings.skybox = _skyMat;
        }

        void BuildMoon() {
            var sh = Shader.Find(MOON_SHADER);
            if (sh == null) { Debug.LogError("[SkyRoot] 셰이더를 찾을 수 없다: FenleZo/Moon (BuildFixups.CUSTOM_SHADERS 등록 확인)"); return; }

            var v = new List<Vector3>(1024);
            // The loop below reads vertices three at a time, one triangle each, and gives all
            // three the same colour, so every face is flat-shaded.
            LowPolyGeo.AppendIcosphere(v, MOON_R, 2, Vector3.one, Vector3.zero);
            var col = new List<Color32>(v.Count);
            var lightDir = new Vector3(0.5f, 0.35f, 0.79f).normalized;
            for (int t = 0; t + 2 < v.Count; t += 3) {
                var a = v[t]; var b = v[t + 1]; var c = v[t + 2];
                var fc = (a + b + c) / 3f;
                var fn = Vector3.Cross(b - a, c - a).normalized;
                // Faces get a fixed light between 0.82 (facing away from lightDir) and 1.0 (facing
                // it).
                float baked = 0.82f + 0.18f * Mathf.Max(0f, Vector3.Dot(fn, lightDir));
                double hh = Math.Abs(Math.Sin(fc.x * 12.9898 + fc.y * 78.233 + fc.z * 37.719) * 43758.5453);
                // The fractional part of a sine-based hash of the face centre lies in [0, 1);
                // faces under 0.32 are darkened to 66 %.
                float maria = (float)(hh - Math.Floor(hh)) < 0.32f ? 0.66f : 1f;
                float vv = 1.12f * baked * maria / MOON_GAIN;
                // Example: a fully lit face that is not darkened gives vv = 1.12 / 1.2 ≈ 0.933,
                // with blue ≈ 0.971 (capped at 1).
                var cc = new Color(vv, vv, Mathf.Min(1f, vv * 1.04f));
                col.Add(cc); col.Add(cc); col.Add(cc);
            }
            var mesh = LowPolyGeo.BuildFlatMesh("LowPolyMoon", v, col);

            var go = new GameObject("Moon");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            _moonMat = new Material(sh) { name = "FenleZoMoon", hideFlags = HideFlags.HideAndDontSave };
            _moonMat.SetFloat(ID_GAIN, MOON_GAIN);
            _moonRend = go.AddComponent<MeshRenderer>();
            _moonRend.sharedMaterial = _moonMat;
            _moonRend.shadowCastingMode = ShadowCastingMode.Off;
            _moonRend.receiveShadows = false;
            _moonRend.lightProbeUsage = LightProbeUsage.Off;
            _moonRend.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Hidden until LateUpdate finds the moon visible.
            _moonRend.enabled = false;
            _moon = go.transform;
        }

        // ── ShowCase API ──
        public void SetSky(Color horizonLin, Color zenithLin, Color sunColLin, Vector3 sunVisDir,
                           float sunI, float moonI, float goldI, float dayCloud, float dungeon) {
            if (_skyMat == null) return;
            _skyMat.SetVector(ID_HORIZON, new Vector4(horizonLin.r, horizonLin.g, horizonLin.b, 1f));
            _skyMat.SetVector(ID_ZENITH, new Vector4(zenithLin.r, zenithLin.g, zenithLin.b, 1f));
            _skyMat.SetVector(ID_SUNCOL, new Vector4(sunColLin.r, sunColLin.g, sunColLin.b, 1f));
            _skyMat.SetVector(ID_SUNDIR, new Vector4(sunVisDir.x, sunVisDir.y, sunVisDir.z, 0f));
            // The sun's intensity fades in as the sun's y rises from −0.2 to −0.06; at y = −0.13
            // it is halved.
            float sunFade = Mathf.Clamp01((sunVisDir.y + 0.2f) / 0.14f);
            _skyMat.SetFloat(ID_SUNI, sunI * sunFade);
            _skyMat.SetFloat(ID_MOONI, moonI);
            _skyMat.SetFloat(ID_GOLDI, goldI);
            _skyMat.SetFloat(ID_DAYCLOUD, dayCloud);
            _skyMat.SetFloat(ID_DUNGEON, dungeon);

            _moonDir = new Vector3(-sunVisDir.x, -sunVisDir.y, -sunVisDir.z).normalized;
            // Moon visibility is 1 for moon y ≥ −0.033 and 0 for y ≤ −0.117; at y = −0.075 it is
            // 0.5.
            float up = Mathf.Clamp01(_moonDir.y * 12f + 1.4f);
            _moonVisI = moonI * up;
            // When true, LateUpdate hides both the moon and the clouds.
            _underground = dungeon > 0.5f;
        }

        public void SetClouds(Color tintLin, Color emissiveLin, float emissiveI, float overcast,
                              Vector3 glowDir, Color glowColLin, float glowI) {
            if (_clouds == null) return;
            _clouds.Tint(tintLin, emissiveLin, emissiveI);
            _clouds.SetOvercast(overcast);
            _clouds.SetSunGlow(glowDir, glowColLin, glowI);
        }

        // _skyTime 단조 증가 — drift 리셋 점프 방지.
        void LateUpdate() {
            float dt = Time.deltaTime;
            // Frames with no elapsed time, such as when paused, leave the sky time and everything
            // below untouched.
            if (dt <= 0f) return;
            _skyTime += dt;
            if (_skyMat != null) _skyMat.SetFloat(ID_SKYTIME, _skyTime);
            // If any other code has changed the skybox, this material is put back every frame.
            if (_skyMat != null && RenderSettings.skybox != _skyMat) RenderSettings.skybox = _skyMat;

            // Uses the follow camera when it exists, and otherwise the main camera.
            var cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            if (cam == null) return;
            Vector3 camPos = cam.transform.position;
            if (_moonRend != null) {
                bool show = _moonVisI > 0.02f && !_underground;
                _moonRend.enabled = show;
                if (show) {
                    // The moon is repositioned from the camera every frame, so the camera can
                    // never get closer to it.
                    _moon.position = camPos + _moonDir * MOON_DIST;
                    // Opacity reaches 1 once visibility hits about 0.71; for example, a visibility
                    // of 0.5 gives 0.7.
                    _moonMat.SetFloat(ID_OPACITY, Mathf.Min(1f, _moonVisI * 1.4f));
                }
            }
            if (_clouds != null) {
                _clouds.SetVisible(!_underground);
                _clouds.Update(dt, camPos.x, camPos.z, cam);
            }
        }

        public void SetGust(float mul) {
            // The gust multiplier is floored at 0.1.
            if (WindSystem.I != null) WindSystem.I.GustMul = Mathf.Max(0.1f, mul);
        }

        /// <summary>
        /// Negative values are clamped to 0 before the global float is set.
        /// </summary>
        public static void SetCloudShadow(float v) => Shader.SetGlobalFloat(ID_CLOUD_SHADOW, Mathf.Max(0f, v));
        public const string PROP_CLOUD_SHADOW = "_RF_CloudShadow";
    }
}
