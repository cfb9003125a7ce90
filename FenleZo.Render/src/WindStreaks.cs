/*
 * Draws up to 24 thin ribbons that streak downwind past the player whenever the ground-level wind
 * is at least SHOW_MIN, using one instanced draw per frame. Update drains a gust timer only while
 * Wind10At(ALT_LOW) meets that threshold. Each expiry makes SpawnGust place a bunch of 2 to 4
 * streaks at one height upwind of the player, and stronger wind shortens the next delay. Each
 * streak moves with the wind at its height, fades in and out over a life of about one second, and
 * ends when that life runs out or it passes DESPAWN_R downwind. SeasonWind provides the seasonal
 * wind multiplier and the normalized leaf-fall rate that WindLeaves reads.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 바람결 — 플레이어 바람 상류에서 가느다란 유선 띠가 묶음으로 태어나 바람을 따라 흘러간다.
    /// 지상 풍속이 SHOW_MIN 이상일 때만 돌풍이 나오고, 셀수록 자주 나오며 띠가 길고 빠르다.
    /// 표시 전용 — 쌓임·콜라이더·타일 변경 없음, 월드는 건드리지 않는다.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WindStreaks : MonoBehaviour
    {
        /// <summary>
        /// The single live instance, set in Awake and cleared in OnDestroy.
        /// </summary>
        public static WindStreaks I { get; private set; }
        public const string STREAK_SHADER = "FenleZo/WindStreak";

        /// <summary>인스턴스 구조체 크기(바이트): float3+float×5(Yaw·Len·Wof·Fade·패딩).</summary>
        private const int STRIDE = 32;
        /// <summary>동시 최대 유선 — 버퍼·풀 크기.</summary>
        private const int MAX = 24;
        /// <summary>플레이어에서 바람 상류 이만큼 안쪽에서 태어난다(타일).</summary>
        private const float SPAWN_R = 16f;
        /// <summary>이 거리를 넘기면 수명을 못 채웠어도 사라진다.</summary>
        private const float DESPAWN_R = 30f;
        /// <summary>약풍에선 아예 뜨지 않는다 — 이 풍속 이상일 때만 돌풍이 나온다.</summary>
        private const float SHOW_MIN = 4f;
        /// <summary>비행 중에도 읽히는 고도 범위(지면 위, m).</summary>
        private const float ALT_LOW = 1.1f;
        /// <summary>
        /// About 60% of bunches spawn 1.1 to 4.7 above the ground, and the rest spawn 5 to 13 above
        /// it.
        /// </summary>
        private const float ALT_HIGH = 13f;
        private static readonly int ID_Buf = Shader.PropertyToID("_RF_StreakBuf");

        // ---------------- 풀 ----------------

        private struct Streak
        {
            public float X, Y, Z;   // 타일·높이·타일
            public float Age, Life; // 경과·수명(초)
            public float Len;       // 유선 길이(타일)
            public float Wof;       // 곡률(타일)
            public bool Active;
        }

        private struct StreakInstance
        {
            public Vector3 Pos;     // 타일→월드 변환 후
            public float Yaw, Len, Wof, Fade, Pad;
        }

        private readonly Streak[] _streaks = new Streak[MAX];
        private StreakInstance[] _cpu;
        private GraphicsBuffer _buf;
        private Mesh _mesh;
        private Material _mat;
        private MaterialPropertyBlock _mpb;
        private RenderParams _rp;
        /// <summary>
        /// The timer drains only while the wind is strong enough, so the first bunch appears after
        /// one second of such wind.
        /// </summary>
        private float _gustCd = 1.0f;
        private bool _ready;
        /// <summary>
        /// The seed is fixed, so the streak randomness sequence is the same on every start.
        /// </summary>
        private Mulberry32 _rng = Rng.Mulberry(20260707);

        // ---------------- 부트스트랩 ----------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing the handler before adding it keeps it registered once even if Bootstrap
            // runs again.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }
        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
            => EnsureExists();

        public static WindStreaks EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~WindStreaks");
            return go.AddComponent<WindStreaks>();
        }

        private void Awake()
        {
            // A duplicate removes only this component, not its GameObject.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            WindSystem.EnsureExists();

            var shader = Shader.Find(STREAK_SHADER);
            if (shader == null)
            {
                Debug.LogError("[WindStreaks] 셰이더를 찾을 수 없다: " + STREAK_SHADER + " — BuildFixups.CUSTOM_SHADERS 에 등록했는지 확인");
                // Disabling stops Update, and _ready stays false; OnDestroy handles the null
                // buffer, mesh and material this leaves behind.
                enabled = false;
                return;
            }
            _mat = new Material(shader)
            {
                name = "RF_WindStreak",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _mesh = BuildStreakMesh();
            _cpu = new StreakInstance[MAX];
            // One element per pool slot means an upload of the per-frame count always fits.
            _buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MAX, STRIDE);
            _mpb = new MaterialPropertyBlock();
            _mpb.SetBuffer(ID_Buf, _buf);
            _rp = new RenderParams(_mat)
            {
                matProps = _mpb,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 200f),
                layer = gameObject.layer,
            };
            _ready = true;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            // A GraphicsBuffer holds GPU memory that must be released explicitly.
            _buf?.Release(); _buf = null;
            if (_mesh != null) Destroy(_mesh);
            if (_mat != null) Destroy(_mat);
        }

        /// <summary>
        /// 유선 리본 — x ∈ ±0.5 를 따라 10 구간, 반폭 0.13·sin(u·π) 로 양 끝이 가늘어지는 평면 띠.
        /// 정점 22개(양쪽 가장자리 11쌍), 삼각형 20개.
        /// </summary>
        private static Mesh BuildStreakMesh()
        {
            var verts = new Vector3[22];
            var uvs = new Vector2[22];
            var tris = new int[60];
            for (int i = 0; i <= 10; i++)
            {
                float u = i / 10f;
                float x = u - 0.5f;
                // Half-width is 0 at both ends and 0.13 at the middle. For example, u = 0.1 gives
                // 0.13 × sin(0.1π) ≈ 0.04.
                float hw = 0.13f * Mathf.Sin(u * Mathf.PI);
                // Even indices are the −z edge with v = 0, and odd indices are the +z edge with v
                // = 1; u runs along the length.
                verts[i * 2] = new Vector3(x, 0f, -hw); uvs[i * 2] = new Vector2(u, 0f);
                verts[i * 2 + 1] = new Vector3(x, 0f, +hw); uvs[i * 2 + 1] = new Vector2(u, 1f);
            }
            int ti = 0;
            // Each of the 10 segments is a quad of two triangles over vertices 2i to 2i + 3, for
            // 60 indices in total.
            for (int i = 0; i < 10; i++)
            {
                int a = i * 2, b = i * 2 + 1, c = i * 2 + 2, d = i * 2 + 3;
                tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
            }
            var m = new Mesh { name = "RF_StreakRibbon" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            // The bounds are set by hand to cover the unit length along x and the ±0.13 width
            // along z.
            m.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 0.1f, 0.4f));
            return m;
        }

        /// <summary>[0,1) — Mulberry 소비, 시각 난수라 스냅샷 대상 아님.</summary>
        private float Rnd() => (float)_rng.NextDouble();

        /// <summary>
        /// Places one bunch of 2 to 4 streaks side by side, sharing a height and an upwind offset
        /// from (cx, cz), and stops early if the pool is full. A larger w10 lengthens each streak.
        /// </summary>
        private void SpawnGust(float cx, float cz, float w10, int seed)
        {
            var ws = WindSystem.I;
            if (ws == null) return;
            // 머리 고도를 먼저 정하고 그 고도의 바람 방향으로 줄들을 태운다 — 한 묶음이
            // 한 고도의 같은 질주감으로 읽히게.
            float gy = (float)WorldGen.RenderHeightAt(seed, Mathf.Round(cx), Mathf.Round(cz)) * RenderConst.HEIGHT_UNIT;
            float y0 = Rnd() < 0.6f ? ALT_LOW + Rnd() * 3.6f : Mathf.Lerp(5f, ALT_HIGH, Rnd());
            float zc = gy + y0;
            // The direction is sampled at the bunch's absolute height, and every streak in the
            // bunch uses it.
            var w = ws.DirAt(zc);
            float wx = w.x, wz = w.y;
            float perp_x = -wz, perp_z = wx;
            // 묶음은 상류 SPAWN_R 안쪽 한 지점에서 태어나 옆으로 조금씩 벌어진다.
            float along = -(SPAWN_R * (0.55f + Rnd() * 0.4f));
            // The bunch center is shifted sideways by up to ±11.2 tiles.
            float acrossBand = (Rnd() - 0.5f) * 2f * SPAWN_R * 0.7f;
            // Here i is the bunch size (2, 3 or 4), not a slot index; slots come from FindFree.
            for (int i = 2 + (int)(Rnd() * 3f), spawned = 0; spawned < i; spawned++)
            {
                int k = FindFree();
                if (k < 0) break;
                // Offsets are centered on the band: for i = 3, streaks 0, 1 and 2 get −1, 0 and +1
                // times a spacing of 0.4 to 0.9, drawn fresh for each streak.
                float p_across = acrossBand +
                                 (spawned - (i - 1) * 0.5f) * (0.4f + Rnd() * 0.5f);
                _streaks[k].X = cx + wx * along + perp_x * p_across;
                _streaks[k].Z = cz + wz * along + perp_z * p_across;
                // Each streak's height varies by up to ±0.4 around the bunch height.
                _streaks[k].Y = zc + (Rnd() - 0.5f) * 0.8f;
                _streaks[k].Age = 0f;
                _streaks[k].Life = 0.7f + Rnd() * 0.5f;
                // For example, w10 = 8 adds 2 tiles to a base of 4 to 7.5.
                _streaks[k].Len = 4f + Rnd() * 3.5f + w10 * 0.25f;
                _streaks[k].Wof = 0.8f + Rnd() * 1f;
                _streaks[k].Active = true;
            }
        }

        /// <summary>
        /// Linear scan that returns the lowest inactive slot, or −1 when all 24 are in use.
        /// </summary>
        private int FindFree()
        {
            for (int i = 0; i < MAX; i++)
                if (!_streaks[i].Active) return i;
            return -1;
        }

        private void Update()
        {
            if (!_ready) return;
            var gr = GameRoot.I;
            var wind = WindSystem.I;
            if (gr == null || wind == null || !gr.Ready) return;
            int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, pz = gr.PlayerTileY;
            // Unscaled time keeps streaks moving at the same rate whatever Time.timeScale is.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            // 돌풍 스케줄 — 약풍에선 멈추고, 강한 바람일수록 자주 분다(최소 0.5초 간격).
            float w10 = wind.Wind10At(ALT_LOW);
            if (w10 >= SHOW_MIN)
            {
                _gustCd -= dt;
                if (_gustCd <= 0f)
                {
                    SpawnGust(px, pz, w10, seed);
                    // For example, w10 = 10 with roll 0.5 gives 2.4 + 1.3 − 6 × 0.18 = 2.62 s.
                    // With roll 0, the 0.5 s floor takes over once w10 exceeds about 14.6.
                    _gustCd = Mathf.Max(0.5f, 2.4f + Rnd() * 2.6f - (w10 - SHOW_MIN) * 0.18f);
                }
            }

            int cnt = 0;
            for (int i = 0; i < MAX; i++)
            {
                if (!_streaks[i].Active) continue;
                var s = _streaks[i];
                var w = wind.DirAt(s.Y);
                float w10_u = wind.Wind10At(s.Y);
                float sp = 20f + w10_u * 2.2f; // 10m/s → 42 / 16m/s → 55 타일/초
                s.Age += dt;
                s.X += w.x * sp * dt;
                s.Z += w.y * sp * dt;
                // Downwind distance is the player-to-streak offset projected onto the wind
                // direction at the streak's height.
                float ahead = (s.X - px) * w.x + (s.Z - pz) * w.y;
                // Streaks have no sideways distance limit, because their short life already bounds
                // how far they travel.
                if (s.Age >= s.Life || ahead > DESPAWN_R) { _streaks[i].Active = false; continue; }
                _streaks[i] = s; // 수명/위치 갱신을 배열에 반영

                // Fade ramps in over the first 25% of life and out over the last 40%. For example,
                // with Life 1.0, Age 0.1 gives 0.4 × 1 = 0.4 and Age 0.8 gives 1 × 0.5 = 0.5.
                float fade = Mathf.Min(1f, s.Age / (s.Life * 0.25f)) *
                             Mathf.Min(1f, (s.Life - s.Age) / (s.Life * 0.4f));
                _cpu[cnt] = new StreakInstance
                {
                    Pos = RenderConst.TileToWorld(s.X, s.Z, 0f) + new Vector3(0, s.Y, 0),
                    Yaw = Mathf.Atan2(-w.y, w.x),
                    Len = s.Len, Wof = s.Wof, Fade = fade, Pad = 0f,
                };
                cnt++;
            }
            // Zero instances means no upload and no draw this frame.
            if (cnt == 0) return;
            _buf.SetData(_cpu, 0, 0, cnt);
            var pp = gr.PlayerRenderPos;
            // The bounds follow the player and are taller than WindLeaves' box, to include the
            // higher streak altitudes.
            _rp.worldBounds = new Bounds(new Vector3(pp.x, pp.y + 8f, pp.z), new Vector3(75f, 40f, 75f));
            Graphics.RenderMeshPrimitives(_rp, _mesh, 0, cnt);
        }
    }

    /// <summary>
    /// 계절이 바람에 내는 배수(WindMul)와 계절 낙엽 낙하량(LeafFall, 최대 1 로 정규화).
    /// 바람 세기는 여름에 잔잔해지고 가을에 세지며, 겨울 동안 원래대로 돌아간다.
    /// </summary>
    public static class SeasonWind
    {
        // ---------------- 바람 배수 ----------------
        public const float MUL_SPRING = 1.0f;
        public const float MUL_SUMMER = 0.85f;     // 여름엔 잔잔해진다
        public const float MUL_AUTUMN = 1.45f;     // 가을에 계속 세진다
        public const float MUL_WINTER_END = 1.0f;  // 겨울 동안 원래 세기로 돌아간다

        /// <summary>
        /// Seasonal wind factor at progress p, clamped to 0..1. Spring eases linearly from 1.0 to
        /// 0.85, summer holds 0.85, and autumn rises from 0.85 to 1.45 with SmoothStep (1.15 at p =
        /// 0.5). Any other season eases from 1.45 back to 1.0.
        /// </summary>
        public static float WindMul(Season s, float p)
        {
            p = Mathf.Clamp01(p);
            switch (s)
            {
                case Season.Spring: return Mathf.Lerp(MUL_SPRING, MUL_SUMMER, p);
                case Season.Summer: return MUL_SUMMER;
                case Season.Autumn: return Mathf.SmoothStep(MUL_SUMMER, MUL_AUTUMN, p);
                default: return Mathf.Lerp(MUL_AUTUMN, MUL_WINTER_END, p); // Winter
            }
        }

        // ---------------- 낙하 리듬 ----------------
        public const float FALL_PEAK = 1.0f;
        /// <summary>낙엽 상태 기울기를 재는 창 폭(계절 진행도).</summary>
        private const float FALL_DP = 0.01f;

        // 계절 진행도 p 부근에서 잎이 떨어지는 속도(잎 양의 감소율) × 남은 잎 비율.
        private static float LeafFallRaw(Season s, float p)
        {
            p = Mathf.Clamp01(p);
            // The window is 0.01 wide and centered on p, but clipping at 0 and 1 halves it at the
            // ends, leaving 0.005.
            float a = Mathf.Max(0f, p - FALL_DP * 0.5f);
            float b = Mathf.Min(1f, p + FALL_DP * 0.5f);
            float dt = b - a;
            if (dt <= 0f) return 0f;
            // Only the first output of SeasonLeafState is used, read at both ends of the window.
            PropPalette.SeasonLeafState(s, a, out float ma, out float _);
            PropPalette.SeasonLeafState(s, b, out float mb, out float _);
            float slope = (mb - ma) / dt;
            // Only a rising first output counts as falling leaves; a flat or decreasing one gives
            // 0.
            if (slope <= 0f) return 0f;
            // The rate is weighted by 1 minus the window's average. For example, slope 2 with an
            // average of 0.3 gives 2 × 0.7 = 1.4 before normalization.
            float proxy = 1f - (ma + mb) * 0.5f;
            return slope * Mathf.Max(0f, proxy);
        }

        /// <summary>
        /// This is computed once when the type initializes, before LeafFall divides by it.
        /// </summary>
        private static readonly float _fallPeakRaw = ScanFallPeak();

        // 네 계절을 129 점씩 훑어 정규화용 최댓값을 구한다.
        private static float ScanFallPeak()
        {
            float peak = 0f;
            // 129 evenly spaced points per season, including both p = 0 and p = 1.
            for (int s = 0; s <= 128; s++)
            {
                float p = s / 128f;
                peak = Mathf.Max(peak, LeafFallRaw(Season.Spring, p));
                peak = Mathf.Max(peak, LeafFallRaw(Season.Summer, p));
                peak = Mathf.Max(peak, LeafFallRaw(Season.Autumn, p));
                peak = Mathf.Max(peak, LeafFallRaw(Season.Winter, p));
            }
            // The floor prevents division by zero if every sample comes out 0.
            return Mathf.Max(0.0001f, peak);
        }
        /// <summary>
        /// Dividing by the scanned peak makes the largest sampled value exactly 1; progress values
        /// between sample points may come out slightly above 1.
        /// </summary>
        public static float LeafFall(Season s, float p) => LeafFallRaw(s, p) / _fallPeakRaw;
    }
}
