/*
 * Produces lightning strikes, a full-screen flash and thunder events. StrikeNow sets a flag that
 * the next Update consumes at the frame center. StrikeAtTile strikes immediately, using the seed
 * remembered from the last Update. Each strike samples the ground height, spawns a storm-strike
 * effect, starts the flash timer and emits a Thunder event whose delay and gain depend on the
 * camera distance. Update counts the timer down, pulses the additive quad's alpha and keeps the
 * quad in front of the active camera, then hides it when the timer runs out.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.World;
using Vfx = FenleZo.Render.Vfx;

namespace FenleZo.Render.Weather
{
    /// <summary>Blitz + Donner + kurzer Bildschirm-Blitz-Puls.</summary>
    public sealed class LightningFx
    {
        private static readonly int _idAlpha = Shader.PropertyToID("_Alpha");
        private static readonly int _idColor = Shader.PropertyToID("_Color");
        /// <summary>
        /// The flash material draws with ZTest Always, so scene depth never hides it.
        /// </summary>
        private static readonly int _idZTest = Shader.PropertyToID("_ZTest");

        /// <summary>Skalierung des Sturmblitz-Effekts.</summary>
        private const float STORM_STRIKE_SCALE = 1.7f;

        private readonly GameObject _flashGo;
        private readonly MeshRenderer _flashMr;
        private readonly Material _flashMat;
        /// <summary>
        /// Tracks the current camera parent so the quad is only reparented when the camera changes.
        /// </summary>
        private Transform _flashParent;

        private float _flashT;
        private bool _pendingStrike;

        /// <summary>
        /// Fixed seed, so the random sequence is the same every run.
        /// </summary>
        private Mulberry32 _rng;

        /// <summary>Donner-Verzögerung skaliert linear mit der Kachel-Distanz vom Treffpunkt
        /// zur aktuellen Kamera-Position — nah = kurz, weit = lang. Die Lautstärke wird mit der
        /// Entfernung gedämpft.</summary>
        private const float THUNDER_SEC_PER_TILE = 0.045f;
        /// <summary>
        /// At or beyond this distance, thunder gets its minimum gain and the flash its shortest
        /// length.
        /// </summary>
        private const float THUNDER_FAR_TILES = 95f;

        /// <summary>Letzter Seed aus Update(); StrikeAtTile ist vor dem ersten Update() ein No-op.</summary>
        private int _seed;
        /// <summary>
        /// Set by Update. Before that, StrikeAtTile has no seed for ground height and returns.
        /// </summary>
        private bool _lastSeedValid;

        public LightningFx(Transform root)
        {
            _rng = Rng.Mulberry(0x11607E1Fu);
            _flashMat = WeatherShaders.NewMaterial(WeatherShaders.Additive, "RF_FlashMat", WeatherTextures.White);
            if (_flashMat != null)
            {
                _flashMat.SetColor(_idColor, new Color(0.941f, 0.965f, 1f, 1f));
                _flashMat.SetFloat(_idAlpha, 0f);
                _flashMat.SetFloat(_idZTest, (float)CompareFunction.Always);
                // Queue 4000 sorts the flash after opaque and normal transparent geometry.
                _flashMat.renderQueue = 4000;
            }
            _flashGo = new GameObject("LightningFlash");
            _flashGo.transform.SetParent(root, false);
            _flashGo.AddComponent<MeshFilter>().sharedMesh = WeatherMeshes.FlatQuad;
            _flashMr = _flashGo.AddComponent<MeshRenderer>();
            _flashMr.sharedMaterial = _flashMat;
            _flashMr.shadowCastingMode = ShadowCastingMode.Off;
            _flashMr.receiveShadows = false;
            // Stays hidden until a strike sets the flash timer.
            _flashMr.enabled = false;
        }

        public void Dispose()
        {
            if (_flashGo != null) Object.Destroy(_flashGo);
            if (_flashMat != null) Object.Destroy(_flashMat);
        }

        /// <summary>
        /// Only switching off acts here. When switched on, Update re-enables the flash while the
        /// timer is running.
        /// </summary>
        public void SetActive(bool on) { if (!on) _flashMr.enabled = false; }

        /// <summary>Löst beim nächsten Update einen Blitz an der Kameramitte aus.</summary>
        public void StrikeNow() => _pendingStrike = true;

        public void Update(in WeatherFrame f)
        {
            // A pending strike is handled before the countdown, so its timer already loses this
            // frame's Dt.
            if (_pendingStrike) { _pendingStrike = false; Strike(f.CenterX, f.CenterZ, f.Seed); }

            if (_flashT > 0f)
            {
                _flashT -= f.Dt;
                if (_flashT <= 0f)
                {
                    _flashT = 0f;
                    _flashMr.enabled = false;
                    if (_flashMat != null) _flashMat.SetFloat(_idAlpha, 0f);
                }
                else
                {
                    // p falls toward 0. It starts at 1 for a near strike and at 0.35 for the
                    // farthest, because Strike shortens _flashT.
                    float p = Mathf.Clamp01(_flashT / WeatherConst.FLASH_LIFE);
                    // burst swings between 0.44 and 1.0, four full cycles over a whole FLASH_LIFE.
                    // At p=1, sin(8π)=0, so alpha = min(0.85, 0.72·0.95) ≈ 0.68.
                    float burst = 0.72f + 0.28f * Mathf.Sin(p * Mathf.PI * 8f);
                    if (_flashMat != null) _flashMat.SetFloat(_idAlpha, Mathf.Min(0.85f, p * burst * 0.95f));
                    // The quad is re-placed every frame because the camera's FOV or aspect may
                    // have changed.
                    PlaceFlashQuad();
                    _flashMr.enabled = true;
                }
            }
            _seed = f.Seed;
            _lastSeedValid = true;
        }

        /// <summary>Blitz an einer Kachel-Position; No-op vor dem ersten Update()
        /// (kein Seed zur Bodenhöhen-Bestimmung verfügbar).</summary>
        public void StrikeAtTile(float tx, float ty)
        {
            if (!_lastSeedValid) return;
            // Converts tile coordinates to world units.
            Strike(tx * RenderConst.TILE_UNIT, ty * RenderConst.TILE_UNIT, _seed);
        }

        private void Strike(float sx, float sz, int seed)
        {
            float gy = Mathf.Max(0f, RenderConst.HeightToY((float)WorldGen.RenderHeightAt(seed, sx, sz)));
            // If no Pack exists, the visual strike is skipped but the flash and thunder still
            // happen.
            Vfx.VfxRoot.Pack?.StormStrike(new Vector3(sx, gy, sz), STORM_STRIKE_SCALE);

            // Donner: Verzögerung und Lautstärke abhängig von der Distanz zur Kamera.
            float dTiles = StrikeDistanceTiles(sx, sz);
            // Example: at 47.5 tiles, t = 0.5. The flash lasts 0.675·FLASH_LIFE, the delay is 0.1
            // + 47.5·0.045 ≈ 2.24 s, and the gain is lerp(0.1, 1, 0.25) = 0.325.
            float t = 1f - Mathf.Clamp01(dTiles / THUNDER_FAR_TILES); // 1 = nah, 0 = fern
            _flashT = WeatherConst.FLASH_LIFE * Mathf.Lerp(0.35f, 1f, t);                // fernere Blitze kürzer
            var ev = new Thunder
            {
                Delay = 0.1f + dTiles * THUNDER_SEC_PER_TILE,
                // quadratische Kennlinie
                Gain = Mathf.Lerp(0.1f, 1f, t * t),
            };
            Events.Emit(ref ev);
        }

        /// <summary>Entfernung Blitz→Kamera in Kachel-Einheiten; ohne Kamera ein fester Wert.</summary>
        private static float StrikeDistanceTiles(float sx, float sz)
        {
            Camera cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            // With no camera, 30 tiles is assumed, which gives t ≈ 0.68.
            if (cam == null) return 30f;
            Vector3 c = cam.transform.position;
            float dx = sx - c.x, dz = sz - c.z;
            return Mathf.Sqrt(dx * dx + dz * dz) / RenderConst.TILE_UNIT;
        }

        private void PlaceFlashQuad()
        {
            Camera cam = FollowCamera.I != null ? FollowCamera.I.Cam : Camera.main;
            if (cam == null) { _flashMr.enabled = false; return; }
            Transform ct = cam.transform;
            if (_flashParent != ct) { _flashGo.transform.SetParent(ct, false); _flashParent = ct; }
            // Sits just beyond the near clip plane so the quad is not clipped away.
            float nearD = cam.nearClipPlane + 0.02f;
            // Frustum height at that depth. Width and height are scaled by 1.05 so the edges are
            // fully covered.
            float h = 2f * nearD * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float w = h * cam.aspect;
            _flashGo.transform.localPosition = new Vector3(0f, 0f, nearD);
            _flashGo.transform.localRotation = Quaternion.identity;
            _flashGo.transform.localScale = new Vector3(w * 1.05f, h * 1.05f, 1f);
        }

        private float Rand() => (float)_rng.NextDouble();
    }
}
