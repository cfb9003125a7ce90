/*
 * WaterRoot is a scene-independent singleton that drives every water effect from one LateUpdate.
 * Bootstrap creates it after the first scene load and again on each later load if it is gone, and
 * the first instance publishes the water shader globals once. Each frame, once the game root is
 * ready and a camera is found, it advances time, daylight, wind, the player ripple and waves, and
 * rescans for nearby water on a timer. It then runs reflection and the optional subsystems,
 * creating each lazily and disposing it when its toggle is off. Subsystems read the shared values
 * exposed here, such as WaterTime, Cam, WindDir and DayLight.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    /// <summary>
    /// The negative order runs Awake and LateUpdate ahead of scripts left at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public sealed class WaterRoot : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared only by the same instance in OnDestroy.
        /// </summary>
        public static WaterRoot I { get; private set; }

        [Header("품질 (반사 패스는 씬을 한 번 더 그린다 — 가장 비싸다)")]
        [Tooltip("planar 반사(수면에 절벽/나무/건물이 비침). 에셋 불투명 물에서는 쓰지 않는다.")]
        public bool EnableReflection;

        /// <summary>
        /// WaterReflection clamps this to 0.15–1 and never goes below 64 px; a 1920×1080 camera at
        /// 0.35 gives a 672×378 target.
        /// </summary>
        [Tooltip("반사 RT 해상도 배율(화면 대비). 0.35 ≈ 1/3 해상도 — 잔물결로 흩뿌리므로 저해상도로 충분하다.")]
        [Range(0.15f, 1f)]
        public float ReflectionScale = 0.35f;

        /// <summary>
        /// WaterReflection counts calls and re-renders only when the count modulo this value is 0;
        /// other frames reuse the last texture.
        /// </summary>
        [Tooltip("반사를 N 프레임에 1회만 갱신(2 = 절반 비용). 물결이 있어 갱신 지연이 잘 안 보인다.")]
        [Range(1, 4)]
        public int ReflectionInterval = 2;

        public bool EnableShoreFoam;

        [Header("수중 생태")]
        public bool EnableFish = true;
        public bool EnablePetals = true;
        public bool EnableUnderwater = true;

        [Tooltip("★연잎 — TG 레퍼런스 연못에서 가장 눈에 띄는 요소. 웹의 terrain3d 담당분이 이식 누락됐던 것.")]
        public bool EnableLilies = true;

        [Tooltip("★폭포 — 시냇물이 급경사를 지나는 지점에 에셋 폭포 메시를 세운다(Waterfalls.cs).")]
        public bool EnableWaterfalls = true;

        [Tooltip("★수영 포말 — 물에 뜬 캐릭터 주변의 흰 물보라 + 항적(SwimFoam.cs).")]
        public bool EnableSwimFoam = true;

        /// <summary>반사를 강제로 끈다</summary>
        public static bool ForceNoReflection;

        /// <summary>
        /// Accumulates scaled Time.deltaTime only on frames that pass the readiness and camera
        /// checks, so it pauses otherwise.
        /// </summary>
        public float WaterTime { get; private set; }
        public bool CameraSubmerged { get; private set; }
        public Camera Cam { get; private set; }
        /// <summary>
        /// Ambient is remapped so 0.12 maps to 0 and 1 maps to 1; an ambient of 0.56 gives 0.5.
        /// </summary>
        public float DayLight { get; private set; } = 1f;
        public Vector2 WindDir { get; private set; } = new Vector2(0.86f, 0.51f);
        public float WindStrength { get; private set; } = 0.35f;

        public WaterWaves DebugWaves => _waves;

        WaterReflection _reflection;
        WaterFish _fish;
        ShoreFoam _foam;
        WaterPetals _petals;
        UnderwaterView _underwater;
        WaterLilies _lilies;
        Waterfalls _waterfalls;
        SwimFoam _swimFoam;
        readonly WaterWaves _waves = new WaterWaves();

        /// <summary>
        /// Static, so it outlives any instance and the globals are published once per domain load,
        /// even across scene changes.
        /// </summary>
        static bool _globalsInit;

        // 플레이어 주변 잔물결
        const float RIPPLE_RADIUS = 2.6f;
        const float RIPPLE_STRENGTH = 0.55f;
        const float RIPPLE_TRAIL_TAU = 0.22f;
        Vector3 _rippleTail;
        bool _rippleTailReady;

        // 카메라 주변 물 탐색 — 물이 없으면 반사·생태를 쉰다
        const float WATER_SCAN_R = 44f;
        const int WATER_SCAN_STEP = 3;
        const float WATER_SCAN_INTERVAL = 0.25f;
        /// <summary>
        /// After this many seconds of reflection not being wanted, the reflection camera and
        /// texture are freed; they are recreated on demand.
        /// </summary>
        const float REFLECT_IDLE_DISPOSE = 5f;
        float _waterScanT;
        float _noWaterT;
        bool _waterNear = true;

        static readonly int ID_WaterRipple = Shader.PropertyToID("_RF_WaterRipple");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Unsubscribing first keeps the handler registered once if Bootstrap runs again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }

        static void OnSceneLoaded(Scene s, LoadSceneMode m) => EnsureExists();

        public static WaterRoot EnsureExists()
        {
            if (I != null) return I;
            return new GameObject("~WaterRoot").AddComponent<WaterRoot>();
        }

        public static void EnsureGlobalsInitialized()
        {
            if (_globalsInit) return;
            _globalsInit = true;
            Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, WaterSurface.ReflectDummy);
            Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f);
            Shader.SetGlobalFloat(WaterSurface.ID_ReflectPass, 0f);
            Shader.SetGlobalFloat(WaterSurface.ID_WaterTime, 0f);
            Shader.SetGlobalFloat(WaterSurface.ID_DayLight, 1f);
            Shader.SetGlobalFloat(WaterSurface.ID_WaterY, WaterSurface.SURFACE_Y);
            Shader.SetGlobalVector(ID_WaterRipple, Vector4.zero);
            WaterTuning.PublishStatic();
            WaterTuning.PublishSky();
        }

        void Awake()
        {
            // A second instance destroys itself so only the singleton drives shader globals.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            EnsureGlobalsInitialized();
        }

        void OnDestroy()
        {
            // A duplicate being destroyed must not clear the live instance or its globals.
            if (I != this) return;
            I = null;
            _reflection?.Dispose();
            _fish?.Dispose();
            _foam?.Dispose();
            _petals?.Dispose();
            _underwater?.Dispose();
            _lilies?.Dispose();
            _waterfalls?.Dispose();
            _swimFoam?.Dispose();
            // Points the water back at the dummy texture so materials never sample a destroyed
            // reflection target.
            Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f);
            Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, WaterSurface.ReflectDummy);
        }

        void LateUpdate()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready) return;
            ResolveCamera();
            if (Cam == null) return;

            float dt = Time.deltaTime;
            WaterTime += dt;

            var sim = root.Sim;
            // Falls back to full ambient when the simulation or its clock is absent.
            float ambient = sim != null && sim.Time != null ? sim.Time.Ambient : 1f;
            DayLight = Mathf.Clamp01((ambient - 0.12f) / 0.88f);

            // 바람: 전역 풍향이 있으면 따르고, 없으면 천천히 도는 기본 바람
            Vector4 wind = Shader.GetGlobalVector(WaterSurface.ID_WindDir);
            var windXZ = new Vector2(wind.x, wind.z);
            // A nonzero global wind in xz wins; its w is the strength, with 0.35 used when w is
            // not positive.
            if (windXZ.sqrMagnitude > 1e-6f)
            {
                WindDir = windXZ.normalized;
                WindStrength = Mathf.Clamp01(wind.w > 0f ? wind.w : 0.35f);
            }
            else
            {
                // The fallback direction turns at 0.035 rad/s, about one full turn per 180 s;
                // strength swings between 0.14 and 0.42.
                float ang = WaterTime * 0.035f;
                WindDir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                WindStrength = 0.28f + 0.14f * Mathf.Sin(WaterTime * 0.11f);
            }

            Shader.SetGlobalFloat(WaterSurface.ID_WaterTime, WaterTime);
            Shader.SetGlobalFloat(WaterSurface.ID_DayLight, DayLight);
            Shader.SetGlobalFloat(WaterSurface.ID_WaterY, WaterSurface.SURFACE_Y);
            if (WaterSurface.UsesTuningRamp) WaterTuning.PublishSky();

            // The 0.02 margin keeps a camera sitting at the surface counted as above water.
            CameraSubmerged = Cam.transform.position.y < WaterSurface.SURFACE_Y - 0.02f;

            int seed = root.WorldSeed;
            // World z is used as the tile y coordinate here and in every later call.
            float camTx = Cam.transform.position.x;
            float camTy = Cam.transform.position.z;

            // 플레이어 잔물결 — 머리(현재 위치)와 지수 감쇠로 따라오는 꼬리
            Vector3 player = root.PlayerRenderPos;
            int ptx = Mathf.FloorToInt(root.PlayerTileX);
            int pty = Mathf.FloorToInt(root.PlayerTileY);
            // Both the player's height and a water tile under the floored tile position are
            // required.
            bool inWater = player.y < WaterSurface.SURFACE_Y + 0.1f && WaterSurface.IsWaterTile(seed, ptx, pty);
            var rippleHead = new Vector3(player.x, WaterSurface.SURFACE_Y, player.z);
            // Outside water the tail snaps to the head, so re-entering water does not streak a
            // trail from the last swim spot.
            if (!_rippleTailReady || !inWater)
            {
                _rippleTail = rippleHead;
                _rippleTailReady = true;
            }
            else
            {
                // Frame-rate independent smoothing: at dt = 1/60, k ≈ 0.073, and after 0.22 s the
                // tail has closed about 63% of the gap.
                float k = 1f - Mathf.Exp(-dt / RIPPLE_TRAIL_TAU);
                _rippleTail += (rippleHead - _rippleTail) * k;
            }
            var terrain = TerrainRoot.I;
            if (terrain != null) terrain.SetWaterRipple(rippleHead, _rippleTail, inWater);
            // The global packs x, z, radius and strength; a zero vector turns the ripple off.
            if (WaterSurface.UsesRippleGlobal)
                Shader.SetGlobalVector(ID_WaterRipple, inWater ? new Vector4(player.x, player.z, RIPPLE_RADIUS, RIPPLE_STRENGTH) : Vector4.zero);

            _waves.Update(terrain, WindDir, WindStrength);

            // The timer starts at 0, so the first frame scans immediately and later scans happen
            // every 0.25 s.
            _waterScanT -= dt;
            if (_waterScanT <= 0f)
            {
                _waterScanT = WATER_SCAN_INTERVAL;
                _waterNear = AnyWaterNear(seed, camTx, camTy);
            }

            UpdateReflection(dt);

            // Fish also stay alive while submerged, even with no water found nearby; the last
            // argument marks an above-water view.
            if (EnableFish && (_waterNear || CameraSubmerged))
            {
                if (_fish == null) _fish = new WaterFish(seed);
                _fish.Update(root, dt, camTx, camTy, !CameraSubmerged);
            }
            else if (_fish != null) { _fish.Dispose(); _fish = null; }

            // Shore foam ignores the water-proximity scan and the submerged state.
            if (EnableShoreFoam)
            {
                if (_foam == null) _foam = new ShoreFoam(seed);
                _foam.Update(root, dt, DayLight);
            }
            else if (_foam != null) { _foam.Dispose(); _foam = null; }

            if (EnablePetals)
            {
                if (_petals == null) _petals = new WaterPetals(seed);
                _petals.Update(root, dt, camTx, camTy, WindDir, WindStrength);
            }
            else if (_petals != null) { _petals.Dispose(); _petals = null; }

            if (EnableUnderwater)
            {
                if (_underwater == null) _underwater = new UnderwaterView(seed);
                _underwater.Update(this, root, dt);
            }
            else if (_underwater != null) { _underwater.Dispose(); _underwater = null; }

            // 폭포·연잎은 수중이거나 물이 멀 때 갱신만 멈추고, 기능이 꺼졌을 때만 해제한다
            if (EnableWaterfalls && !CameraSubmerged)
            {
                // When submerged, an existing Waterfalls object is kept but not updated until the
                // camera surfaces.
                if (_waterfalls == null) _waterfalls = new Waterfalls(seed);
                _waterfalls.Update(camTx, camTy);
            }
            else if (_waterfalls != null && !EnableWaterfalls) { _waterfalls.Dispose(); _waterfalls = null; }

            if (EnableLilies && _waterNear && !CameraSubmerged)
            {
                // Lilies are kept, not freed, when water is far or the camera is underwater; only
                // disabling the feature disposes them.
                if (_lilies == null) _lilies = new WaterLilies(seed);
                _lilies.Update(camTx, camTy, WaterTime);
            }
            else if (_lilies != null && !EnableLilies) { _lilies.Dispose(); _lilies = null; }

            if (EnableSwimFoam)
            {
                if (_swimFoam == null) _swimFoam = new SwimFoam(transform);
                _swimFoam.Update(root, dt);
            }
            else if (_swimFoam != null) { _swimFoam.Dispose(); _swimFoam = null; }
        }

        static bool AnyWaterNear(int seed, float camTx, float camTy)
        {
            // Adding 0.5 before flooring picks the tile nearest the camera.
            int cx = Mathf.FloorToInt(camTx + 0.5f);
            int cy = Mathf.FloorToInt(camTy + 0.5f);
            int r = Mathf.CeilToInt(WATER_SCAN_R);
            float r2 = WATER_SCAN_R * WATER_SCAN_R;
            // Offsets run from -44 to 43 in steps of 3, 30 per axis, so at most 900 tiles are
            // tested; the circle test skips corners and the first water hit returns early.
            for (int dy = -r; dy <= r; dy += WATER_SCAN_STEP)
            {
                for (int dx = -r; dx <= r; dx += WATER_SCAN_STEP)
                {
                    if (dx * dx + dy * dy > r2) continue;
                    if (WaterTileCache.IsWater(seed, cx + dx, cy + dy)) return true;
                }
            }
            return false;
        }

        void UpdateReflection(float dt)
        {
            // Reflection needs the feature on, no global override, a camera above water and water
            // within scan range.
            bool want = EnableReflection && !ForceNoReflection && !CameraSubmerged && _waterNear;
            if (!want)
            {
                // Counts time since reflection was last wanted; the counter resets as soon as it
                // is wanted again.
                _noWaterT += dt;
                if (_reflection != null && _noWaterT >= REFLECT_IDLE_DISPOSE)
                {
                    _reflection.Dispose();
                    _reflection = null;
                }
                // While reflection is unwanted the globals are reset every frame, even if the
                // object itself is still kept.
                Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f);
                Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, WaterSurface.ReflectDummy);
                return;
            }
            _noWaterT = 0f;
            // The reflection camera is parented under this object's transform.
            if (_reflection == null) _reflection = new WaterReflection(transform);
            _reflection.Render(Cam, ReflectionScale, ReflectionInterval);
        }

        void ResolveCamera()
        {
            // The camera is looked up again only when the cached one is destroyed or inactive; the
            // follow camera is preferred over Camera.main.
            if (Cam != null && Cam.isActiveAndEnabled) return;
            var follow = FollowCamera.I;
            Cam = follow != null && follow.Cam != null ? follow.Cam : Camera.main;
        }

        /// <summary>
        /// Diagnostic counters report 0 while their subsystem does not exist.
        /// </summary>
        public int FishVisible => _fish != null ? _fish.VisibleCount : 0;
        public WaterFish DebugFish => _fish;
        public int FoamSegments => _foam != null ? _foam.SegmentCount : 0;
        public bool ReflectionActive => _reflection != null;
        public bool WaterNear => _waterNear;
        public int LilyVisible => _lilies != null ? _lilies.VisibleCount : 0;
        public int WaterfallVisible => _waterfalls != null ? _waterfalls.VisibleCount : 0;
        public int SwimFoamVisible => _swimFoam != null ? _swimFoam.VisibleCount : 0;
        public int WaterfallCells => _waterfalls != null ? _waterfalls.ScannedCells : 0;
    }
}
