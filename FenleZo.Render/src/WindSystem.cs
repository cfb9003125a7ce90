using UnityEngine;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    /// <summary>
    /// 전역 바람장. WindZone 은 쓰지 않는다. 에셋의 WindManager 는 끄고, 한 식이 지표와 상공 바람을
    /// 한 방향으로 묶어 발행한다:
    ///   1) 전역 셰이더 값 — _RF_WindDir / _RF_WindAloft (x,y=방향, w=세기), _RF_WindStrength, _RF_WindTime, _RF_WindProfile
    ///   2) AssetWindBridge.Publish — 지표 방향·세기
    ///
    /// 구조:
    ///  - 입력은 시간(unscaled)과 GustMul·BiomeMul·SeasonMul, Override* 값이다
    ///  - 싱글톤이며 장면이 로드될 때마다 EnsureExists 로 하나만 유지한다
    ///  - Awake 에서 Tick(0) 을 한 번 돌려 첫 프레임부터 값이 있다
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-60)] // 기본 순서(0)의 컴포넌트보다 먼저 실행된다
    public sealed class WindSystem : MonoBehaviour
    {
        public static WindSystem I { get; private set; }

        /// <summary>지표(Dir)와 상공 Y=24(AloftDir)의 바람 방향.</summary>
        public Vector2 Dir { get; private set; } = new Vector2(1f, 0f);
        public float Strength { get; private set; } = 0.5f;
        public Vector2 AloftDir { get; private set; } = new Vector2(1f, 0f);
        public float AloftStrength { get; private set; } = 0.9f;
        /// <summary>이번 프레임 적용된 상공 선회각(rad).</summary>
        public float VeerRad { get; private set; }

        public float GustMul = 1f;        // 돌풍 배율
        public float BiomeMul = 1f;       // 바이옴 배율
        public float SeasonMul { get; private set; } = 1f; // GameRoot.Sim 의 날짜에서 읽는다
        public float OverrideStrength = -1f; // ≥0 이면 이 값으로 고정
        public float OverrideDirDeg = float.NaN;
        public float WindTime { get; private set; }

        static readonly int ID_WindDir      = Shader.PropertyToID("_RF_WindDir");
        static readonly int ID_WindAloft    = Shader.PropertyToID("_RF_WindAloft");
        static readonly int ID_WindStrength = Shader.PropertyToID("_RF_WindStrength");
        static readonly int ID_WindTime     = Shader.PropertyToID("_RF_WindTime");
        public const string PROP_WIND_DIR      = "_RF_WindDir";
        public const string PROP_WIND_ALOFT    = "_RF_WindAloft";
        public const string PROP_WIND_STRENGTH = "_RF_WindStrength";
        public const string PROP_WIND_TIME     = "_RF_WindTime";
        public const string PROP_WIND_PROFILE  = "_RF_WindProfile";
        static readonly int ID_WindProfile  = Shader.PropertyToID(PROP_WIND_PROFILE);
        static readonly int ID_Wetness      = Shader.PropertyToID("_RF_Wetness");

        /// <summary>바람 고도 프로파일의 꼭대기(m)와 전단 지수.
        /// p(h)=clamp(h/24,0,1)^0.55 (지면 0.0 / 12m 0.68 / 24m 1.0)
        /// θ(h)=p·(16+8·sin(t·0.021 rad))° (8~24°)
        /// |V(h)|=peak·lerp(1, 1.9, p)
        /// W(h)=clamp(|V(h)|·5.5, 0, 10)</summary>
        public const float ALOFT_Y = 24f;
        public const float SHEAR_EXP = 0.55f;
        public const float ALOFT_MUL = 1.9f;
        public static float ProfileT(float altitudeY) => Mathf.Pow(Mathf.Clamp01(altitudeY / ALOFT_Y), SHEAR_EXP);
        public Vector2 DirAt(float altitudeY)
        {
            // ProfileT is 0 at the ground, so there is no rotation there; at 12 m it is about
            // 0.68, giving 0.68 of VeerRad.
            float a = VeerRad * ProfileT(altitudeY);
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(Dir.x * c - Dir.y * s, Dir.x * s + Dir.y * c);
        }
        public float StrengthAt(float altitudeY) => Strength * Mathf.Lerp(1f, ALOFT_MUL, ProfileT(altitudeY));
        public Vector3 VelocityAt(float altitudeY) { var d = DirAt(altitudeY); float v = StrengthAt(altitudeY); return new Vector3(d.x * v, 0f, d.y * v); }
        /// <summary>
        /// Strength 0.5 gives 2.75 at the ground and 0.95 × 5.5 = 5.23 at 24 m.
        /// </summary>
        public float Wind10At(float altitudeY) => Mathf.Clamp(StrengthAt(altitudeY) * 5.5f, 0f, 10f);

        /// <summary>지표 바람(Dir·Strength). 인스턴스가 없으면 기본값.</summary>
        public static Vector2 SurfaceDir => I != null ? I.Dir : new Vector2(1f, 0f);
        public static float SurfaceStrength => I != null ? I.Strength : 0.5f;
        /// <summary>바람 시간 t (_RF_WindTime 과 같은 값).</summary>
        public static float Now => I != null ? I.WindTime : 0f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Removing first keeps exactly one handler even if Bootstrap runs more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }

        static void OnSceneLoaded(Scene s, LoadSceneMode m) => EnsureExists();

        public static WindSystem EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~WindSystem");
            return go.AddComponent<WindSystem>();
        }

        void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            DisableAssetWindManagers();
            Tick(0f); // 첫 Update 전에도 전역 값이 비지 않게
        }

        /// <summary>에셋의 WindManager 는 켜 두면 우리가 쓴 전역 바람을 덮어 쓴다 — 에셋은 손대지 않고 여기서 끈다.</summary>
        static void DisableAssetWindManagers()
        {
            foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (b == null) continue;
                // Matching is by type name only, so any class named WindManager in any namespace
                // is switched off, inactive ones included.
                if (b.GetType().Name != "WindManager") continue;
                b.enabled = false;
                Debug.LogWarning($"[WindSystem] 에셋 WindManager 를 껐다({b.name}) — 바람은 WindSystem + AssetWindBridge 가 단독으로 발행한다.");
            }
        }

        void OnDestroy() { if (I == this) I = null; }

        void Update()
        {
            // Unscaled time keeps the wind moving while timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            // A stall advances wind time by at most 0.1 s, so a 0.5 s hitch moves t by 0.1 and the
            // wind does not jump.
            if (dt > 0.1f) dt = 0.1f;
            Tick(dt);
        }

        void Tick(float dt)
        {
            WindTime += dt;
            float t = WindTime;

            Vector2 d;
            // NaN means no override; any other value, 0 included, fixes the direction.
            if (!float.IsNaN(OverrideDirDeg))
            {
                float rad = OverrideDirDeg * Mathf.Deg2Rad;
                d = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            }
            else
            {
                float ang = t * 0.05f;           // 약 126 초에 한 바퀴
                d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            }
            Dir = d;
            SeasonMul = ReadSeasonMul();
            // Without an override the base swings from 0.36 to 0.60 before the multipliers; an
            // override ignores gust, biome and season.
            Strength = OverrideStrength >= 0f ? OverrideStrength
                : (0.48f + 0.12f * Mathf.Sin(t * 0.11f)) * GustMul * BiomeMul * SeasonMul;

            // 상공 풍향은 지표 방향을 θ=16+8·sin(t·0.021)° 만큼 돌린 것이다.
            VeerRad = (16f + 8f * Mathf.Sin(t * 0.021f)) * Mathf.Deg2Rad;
            // AloftDir is Dir rotated by VeerRad, the same rotation DirAt applies at 24 m where
            // ProfileT is 1; VeerRad itself stays between 0.14 and 0.42 rad.
            float vr = Mathf.Cos(VeerRad), vs = Mathf.Sin(VeerRad);
            AloftDir = new Vector2(d.x * vr - d.y * vs, d.x * vs + d.y * vr);
            AloftStrength = Strength * ALOFT_MUL;

            // z repeats Dir.y and w carries the strength.
            Shader.SetGlobalVector(ID_WindDir,      new Vector4(Dir.x, Dir.y, Dir.y, Strength));
            Shader.SetGlobalVector(ID_WindAloft,    new Vector4(AloftDir.x, AloftDir.y, AloftDir.y, AloftStrength));
            Shader.SetGlobalFloat(ID_WindStrength,  Strength);
            Shader.SetGlobalFloat(ID_WindTime,      WindTime);
            // 바람 고도 프로파일: x=꼭대기 높이 y=전단 지수 z=꼭대기 선회각(rad) w=상공/지표 배율.
            Shader.SetGlobalVector(ID_WindProfile, new Vector4(ALOFT_Y, SHEAR_EXP, VeerRad, ALOFT_MUL));
            AssetWindBridge.Wetness = Shader.GetGlobalFloat(ID_Wetness);
            AssetWindBridge.Publish(Dir, Strength, dt);
        }

        // 본진 Sim 의 날짜로 계절 바람 배율을 읽는다(식은 SeasonWind.WindMul). 준비 전이면 1.
        float ReadSeasonMul()
        {
            var game = GameRoot.I;
            // Until the game is ready the season multiplier stays 1.
            if (game == null || !game.Ready) return 1f;

            var sim = game.Sim;
            if (sim == null) return 1f;
            float day = sim.Time.DayFloat;
            return SeasonWind.WindMul(FenleZo.Sim.Climate.SeasonAt(day), FenleZo.Sim.Climate.SeasonProgress(day));
        }
    }
}
