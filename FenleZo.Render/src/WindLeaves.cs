/*
 * Draws a pool of up to 128 leaves that drift with the wind around the player, using one instanced
 * draw per frame. Each Update first drains a gust timer at a rate scaled by SeasonFall. When the
 * timer expires, SpawnGust fills free pool slots on the player's upwind side. Update then moves
 * every active leaf using WindSystem's direction and strength at that leaf's height. It retires
 * leaves that go too far downwind, too far away or below the terrain render height, and packs the
 * rest into _cpu for the GPU buffer. Nothing runs until Awake has built the material, mesh and
 * buffer and set _ready.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 바람에 실려 나뭇잎이 흘러가는 층. 플레이어 바람 상류에서 돌풍 한 덩어리가 태어나
    /// 바람 방향으로 쓸고 지나가며, 잎이 흔들리고 돌면서 몇 초에 걸쳐 떠다닌다.
    /// 쌓임·콜라이더·타일 변경 없음 — 표시 전용이다.
    ///
    /// 돌풍 간격과 물량은 계절 낙하량(SeasonWind.LeafFall)과 바람 세기에 따라 달라진다.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WindLeaves : MonoBehaviour
    {
        /// <summary>
        /// The single live instance: Awake sets it, OnDestroy clears it, and EnsureExists checks it
        /// so that a second object is not created.
        /// </summary>
        public static WindLeaves I { get; private set; }
        public bool Ready => _ready;
        /// <summary>
        /// The number of leaves packed for drawing in the last Update that got past its early
        /// returns.
        /// </summary>
        public int ActiveLeaves { get; private set; }
        /// <summary>
        /// Awake looks this up with Shader.Find, and if it is missing the component disables
        /// itself.
        /// </summary>
        public const string LEAF_SHADER = "FenleZo/WindLeaf";

        /// <summary>동시 최대 잎. 버퍼·풀 크기 — 넘으면 새 돌풍 물량이 잘린다.</summary>
        private const int MAX = 128;
        /// <summary>인스턴스 구조체 크기(바이트): float3+float+float4+float3+float(패딩).</summary>
        private const int STRIDE = 48;
        /// <summary>플레이어 바람 상류 스폰 반경(타일).</summary>
        private const float SPAWN_R = 20f;
        /// <summary>바람 방향으로 이 거리를 넘기면 사라진다.</summary>
        private const float DESPAWN_R = 28f;
        /// <summary>돌풍 간격 하한/폭(초).</summary>
        private const float GUST_MIN_S = 1.8f;
        /// <summary>
        /// Each new gust delay is GUST_MIN_S + roll × GUST_SPAN_S, so 1.8 to 4.0 seconds before the
        /// fall multiplier speeds the timer.
        /// </summary>
        private const float GUST_SPAN_S = 2.2f;
        /// <summary>한 돌풍 인원 하한·폭(기준) × 시즌 낙하량 → 실제 물량.</summary>
        private const int GUST_MIN_N = 10;
        /// <summary>
        /// The base count is 10 to 24 before the fall multiplier. For example, a roll of 0.5 gives
        /// 17, and fall 0.6 turns that into floor(10.2) = 10 leaves.
        /// </summary>
        private const int GUST_SPAN_N = 14;
        /// <summary>돌풍 타이머가 흐르는 최소 배속 — 낙하량이 0 에 가까워도 돌풍이 완전히 멈추지 않는다.</summary>
        private const float FALL_CD_MIN = 0.125f;
        /// <summary>바람 세기가 FROM 을 넘으면 SPAN 에 걸쳐 낙하량이 최대 BONUS 만큼 늘어난다.</summary>
        private const float GUST_WIND_FROM = 0.6f;
        private const float GUST_WIND_SPAN = 0.6f;
        /// <summary>
        /// For example, strength 0.9 gives boost (0.9 − 0.6) / 0.6 = 0.5, so fall is multiplied by
        /// 1 + 0.5 × 0.5 = 1.25; from strength 1.2 upward the factor stays at 1.5.
        /// </summary>
        private const float GUST_WIND_BONUS = 0.5f;
        private static readonly int ID_Buf = Shader.PropertyToID("_RF_LeafBuf");
        /// <summary>
        /// Each spawned leaf picks one of these six colors with equal odds, and only RGB reaches
        /// the GPU.
        /// </summary>
        private static readonly Color[] LEAF_COLORS =
        {
            new Color(0.43529412f, 0.56078434f, 0.24313726f),
            new Color(0.5254902f, 0.62352943f, 0.2784314f),
            new Color(0.654902f, 0.5882353f, 0.18431373f),
            new Color(0.7529412f, 0.49803922f, 0.17254902f),
            new Color(0.6039216f, 0.41568628f, 0.16862746f),
            new Color(0.72156864f, 0.5686275f, 0.18431373f),
        };

        // ---------------- 풀 ----------------

        private struct Leaf
        {
            public float X, Y, Z;      // 타일 좌표/높이
            public float Vy;           // 낙하 드리프트
            public float Phase;        // 흔들림 위상
            public float SwayAmp;      // 흔들림 폭(타일)
            public float Rot, RotSpd;  // 요축 각도/회전 속도(rad, rad/s)
            public float Spin;         // 굽힘 각도(arch)
            public Color C;
            /// <summary>
            /// Inactive slots are free for SpawnGust to reuse; their other fields keep stale values
            /// until they are overwritten there.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// The layout must match STRIDE and the shader's buffer element: 3 + 1 + 4 + 3 + 1 floats =
        /// 12 floats = 48 bytes, which is why Pad exists.
        /// </summary>
        private struct LeafInstance
        {
            public Vector3 Pos;        // 타일→월드 변환 후
            public float Scale;
            public Vector4 Rot;        // 굽힘·요·기울임 합성 쿼터니언
            public Vector3 Color;
            public float Pad;
        }

        private readonly Leaf[] _leaves = new Leaf[MAX];
        private LeafInstance[] _cpu;
        private GraphicsBuffer _buf;
        private Mesh _mesh;
        private Material _mat;
        private MaterialPropertyBlock _mpb;
        private RenderParams _rp;
        /// <summary>
        /// This counts down by scaled seconds × max(FALL_CD_MIN, fall), so the first gust arrives
        /// after at most 1.5 / 0.125 = 12 seconds, and sooner when fall is higher.
        /// </summary>
        private float _gustCd = 1.5f;   // 첫 돌풍은 금방 온다
        private bool _ready;
        /// <summary>
        /// The seed is fixed, so the leaf randomness sequence is the same on every start; Rnd draws
        /// only from this generator.
        /// </summary>
        private Mulberry32 _rng = Rng.Mulberry(918273);

        /// <summary>
        /// This counts every timer expiry, including gusts whose scaled count rounded down to zero.
        /// </summary>
        public int GustsFired { get; private set; }
        public int LastGustN { get; private set; }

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

        /// <summary>
        /// The new component's Awake runs inside AddComponent and sets I, so the returned component
        /// is already the singleton.
        /// </summary>
        public static WindLeaves EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~WindLeaves");
            return go.AddComponent<WindLeaves>();
        }

        private void Awake()
        {
            // A duplicate removes only this component, not its GameObject.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            // Update reads WindSystem.I every frame and stays idle without it.
            WindSystem.EnsureExists();

            var shader = Shader.Find(LEAF_SHADER);
            if (shader == null)
            {
                Debug.LogError("[WindLeaves] 셰이더를 찾을 수 없다: " + LEAF_SHADER + " — BuildFixups.CUSTOM_SHADERS 에 등록했는지 확인");
                // Disabling stops Update, and _ready stays false; OnDestroy handles the null
                // buffer, mesh and material this leaves behind.
                enabled = false;
                return;
            }
            _mat = new Material(shader)
            {
                name = "RF_WindLeaf",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _mesh = BuildLeafMesh();
            _cpu = new LeafInstance[MAX];
            // There is one element per pool slot, so the count uploaded in Update never exceeds
            // the buffer's capacity.
            _buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MAX, STRIDE);
            _mpb = new MaterialPropertyBlock();
            _mpb.SetBuffer(ID_Buf, _buf);
            // Update replaces these starting bounds with a box around the player on every frame
            // that draws.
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
        /// Returns a 12-vertex flat leaf in the XY plane with every normal pointing −Z; all
        /// instances share it, and each instance's position and rotation come from the buffer.
        /// </summary>
        private static Mesh BuildLeafMesh()
        {
            // 두 이차 베지어 곡선으로 만든 평면 나뭇잎: 뿌리(0,-0.15)–팁(0,0.17), 첫 정점 기준 팬 삼각분할.
            Vector3 Q(Vector2 l, Vector2 m, Vector2 n, float t)
            {
                float i = 1f - t;
                // Quadratic Bézier: (1−t)²·l + 2(1−t)t·m + t²·n, so t = 0 gives l and t = 1 gives
                // n.
                Vector2 p = i * i * l + 2f * i * t * m + t * t * n;
                return new Vector3(p.x, p.y, 0f);
            }
            var list = new System.Collections.Generic.List<Vector3>(GUST_SPAN_N);
            // This builds seven points from root to tip along the right edge; at t = 0.5 the edge
            // bulges to x = 2 × 0.5 × 0.5 × 0.12 = 0.06.
            for (int k = 0; k <= 6; k++)
            {
                float t = k / 6f;
                list.Add(Q(new Vector2(0f, -0.15f), new Vector2(0.12f, -0.01f), new Vector2(0f, 0.17f), t));
            }
            // These are five interior points back down the left edge. Both ends are skipped
            // because the tip was already added and the root is vertex 0.
            for (int k = 1; k < 6; k++)
            {
                float t = k / 6f;
                list.Add(Q(new Vector2(0f, 0.17f), new Vector2(-0.12f, -0.01f), new Vector2(0f, -0.15f), t));
            }
            int n = list.Count; // 12
            // A fan of n − 2 = 10 triangles from the root vertex: (0,1,2), (0,2,3) … (0,10,11).
            // Because both edges bulge outward, the fan covers the outline.
            var tris = new int[(n - 2) * 3];
            int ti = 0;
            for (int i = 1; i < n - 1; i++)
            {
                tris[ti++] = 0; tris[ti++] = i; tris[ti++] = i + 1;
            }
            var norms = new Vector3[n];
            for (int i = 0; i < n; i++) norms[i] = Vector3.back;
            var m = new Mesh { name = "RF_Leaf" };
            m.SetVertices(list);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            // The bounds are set by hand, and they cover the outline, which spans y −0.15 to 0.17
            // and x ±0.06.
            m.bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.4f, 0.1f));
            return m;
        }

        // ---------------- 시뮬 ----------------

        private float Rnd() => (float)_rng.NextDouble();

        /// <summary>계절 낙하량(SeasonWind.LeafFall)에 바람 세기 보너스를 곱한 배수.
        /// 시뮬이 없으면 1.</summary>
        private float SeasonFall(GameRoot gr, WindSystem wind)
        {
            var sim = gr.Sim;
            // Without a simulation there is no day to read, so the multiplier stays neutral at 1.
            if (sim == null) return 1f;
            float d = sim.Time.DayFloat;
            // LeafFall is scaled so its largest sampled value over the year is 1, and it is 0
            // wherever leaf state is not falling.
            float fall = SeasonWind.LeafFall(Climate.SeasonAt(d), Climate.SeasonProgress(d));
            float boost = Mathf.Clamp01((wind.Strength - GUST_WIND_FROM) / GUST_WIND_SPAN);
            // The result ranges from 0 to 1.5, and Update applies it both to the timer rate and to
            // the gust size.
            return fall * (1f + GUST_WIND_BONUS * boost);
        }

        /// <summary>
        /// Places up to n leaves in free slots on a band upwind of (cx, cz): 11 to 20 tiles back
        /// against the wind direction and up to 20 tiles to either side. If fewer than n slots are
        /// free, the extra leaves are dropped.
        /// </summary>
        private void SpawnGust(float cx, float cz, int seed, int n)
        {
            var ws = WindSystem.I;
            if (ws == null || n <= 0) return;
            var w = ws.Dir;
            float wx = w.x, wz = w.y;
            // The wind direction rotated 90 degrees in the ground plane, used for the sideways
            // offset.
            float perp_x = -wz, perp_z = wx;
            // 플레이어 바람 상류쪽 SPAWN_R 안쪽에 "돌풍 면"을 깔아 옆으로 고루 퍼뜨린다.
            for (int i = 0, spawned = 0; i < MAX && spawned < n; i++)
            {
                if (_leaves[i].Active) continue;
                float along = -(SPAWN_R * (0.55f + Rnd() * 0.45f));
                float across = (Rnd() - 0.5f) * SPAWN_R * 2f;
                _leaves[i].X = cx + wx * along + perp_x * across;
                _leaves[i].Z = cz + wz * along + perp_z * across;
                // 스폰 높이는 지형 렌더 높이 위로 뽑는다 — RenderHeightAt 직접 호출.
                float gy = (float)WorldGen.RenderHeightAt(seed, Mathf.Round(_leaves[i].X), Mathf.Round(_leaves[i].Z)) * RenderConst.HEIGHT_UNIT;
                _leaves[i].Y = gy + 0.6f + Rnd() * 3.2f;
                // The initial sink rate is 0.10 to 0.35 per second, which Update then pushes up
                // and down sinusoidally.
                _leaves[i].Vy = -0.10f - Rnd() * 0.25f;
                _leaves[i].Phase = Rnd() * Mathf.PI * 2f;
                _leaves[i].SwayAmp = 0.6f + Rnd() * 1.1f;
                _leaves[i].Rot = Rnd() * Mathf.PI * 2f;
                // The spin rate is between −1.6 and +1.6 rad/s, so leaves turn either way.
                _leaves[i].RotSpd = (Rnd() - 0.5f) * 3.2f;
                _leaves[i].Spin = Rnd() * Mathf.PI * 2f;
                // The modulo keeps the index in range if the float conversion of Rnd rounds up to
                // 1.
                _leaves[i].C = LEAF_COLORS[Mathf.FloorToInt(Rnd() * LEAF_COLORS.Length) % LEAF_COLORS.Length];
                _leaves[i].Active = true;
                spawned++;
            }
        }

        /// <summary>
        /// Runs the gust schedule, moves and culls every leaf, then uploads the survivors and
        /// issues one instanced draw. It does nothing until Awake has finished and GameRoot reports
        /// Ready.
        /// </summary>
        private void Update()
        {
            if (!_ready) return;
            var gr = GameRoot.I;
            var wind = WindSystem.I;
            if (gr == null || wind == null || !gr.Ready) return;
            int seed = gr.WorldSeed;
            float px = gr.PlayerTileX, pz = gr.PlayerTileY;
            // Capping dt at 0.1 s keeps a long frame from jumping leaves far or draining the timer
            // in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // 돌풍 스케줄 — 타이머는 계절 낙하 배수만큼 빨리 흐르고(최소 FALL_CD_MIN),
            // 한 돌풍의 물량도 같은 배수를 받는다.
            float fall = SeasonFall(gr, wind);
            // With fall at 0 the timer still drains at 1/8 speed, so a 4 s delay lasts 32 s; that
            // gust then gets floor(base × 0) = 0 leaves.
            _gustCd -= dt * Mathf.Max(FALL_CD_MIN, fall);
            if (_gustCd <= 0f)
            {
                _gustCd = GUST_MIN_S + Rnd() * GUST_SPAN_S;
                // For example, a roll of 0.25 gives 13.5, and fall 1.25 turns that into
                // floor(16.875) = 16 leaves.
                int n = Mathf.FloorToInt((GUST_MIN_N + Rnd() * GUST_SPAN_N) * fall);
                GustsFired++;
                LastGustN = n;
                if (n > 0) SpawnGust(px, pz, seed, n);
            }

            int cnt = 0;
            // Each leaf is copied out, advanced and written back only if it survives the lifetime
            // test.
            for (int i = 0; i < MAX; i++)
            {
                if (!_leaves[i].Active) continue;
                var lf = _leaves[i];
                // Wind is sampled at each leaf's own height, so leaves at different heights can
                // drift in different directions and at different speeds.
                var w = wind.DirAt(lf.Y);
                float wm = wind.StrengthAt(lf.Y);
                float wx = w.x, wz = w.y;
                float perp_x = -wz, perp_z = wx;

                // Strength 0 gives 3.4 tiles/s, and strength 1 gives 8.4.
                float speed = 3.4f + wm * 5.0f;
                // Sway frequency rises with amplitude, at 1.6 + SwayAmp rad/s.
                lf.Phase += dt * (1.6f + lf.SwayAmp);
                float sway = Mathf.Sin(lf.Phase) * lf.SwayAmp;
                lf.X += (wx * speed + perp_x * sway * 0.4f) * dt;
                lf.Z += (wz * speed + perp_z * sway * 0.4f) * dt;
                // Vy receives an oscillating push, so it wanders around its starting sink rate
                // instead of growing without bound.
                lf.Vy += Mathf.Sin(lf.Phase * 1.7f) * 0.35f * dt;            // 천천 오르락·내리락
                lf.Y += (lf.Vy + 0.18f * Mathf.Sin(lf.Phase)) * dt;
                lf.Rot += lf.RotSpd * dt;
                lf.Spin += (1.2f + lf.SwayAmp) * dt;

                // 수명: 플레이어에서 너무 멀어지거나 지면 아래로 내려오면 사라진다.
                float dxw = (lf.X - px) * wx + (lf.Z - pz) * wz;
                float gh = (float)WorldGen.RenderHeightAt(seed, Mathf.Round(lf.X), Mathf.Round(lf.Z)) * RenderConst.HEIGHT_UNIT;
                float ddx = lf.X - px, ddz = lf.Z - pz;
                // There are three exits: more than 28 tiles downwind, less than 0.04 above ground,
                // or more than 34 tiles away in any direction (compared squared to avoid a square
                // root).
                if (dxw > DESPAWN_R || lf.Y < gh + 0.04f || ddx * ddx + ddz * ddz > (DESPAWN_R + 6f) * (DESPAWN_R + 6f))
                {
                    _leaves[i].Active = false;
                    continue;
                }
                // Only surviving leaves are written back; a retired slot keeps its last state
                // until SpawnGust reuses it.
                _leaves[i] = lf;

                // Euler takes degrees, hence Rad2Deg on each angle; the roll wobble stays within
                // ±0.5 rad.
                var q = Quaternion.Euler(lf.Spin * Mathf.Rad2Deg,          // 굽힘
                                         lf.Rot * Mathf.Rad2Deg,           // 요
                                         Mathf.Sin(lf.Phase) * 0.5f * Mathf.Rad2Deg); // 기울임 흔들림
                _cpu[cnt] = new LeafInstance
                {
                    Pos = new Vector3(lf.X * 1f, lf.Y, lf.Z * 1f),
                    Scale = 1f,
                    Rot = new Vector4(q.x, q.y, q.z, q.w),
                    Color = new Vector3(lf.C.r, lf.C.g, lf.C.b),
                    Pad = 0f,
                };
                cnt++;
            }

            ActiveLeaves = cnt;
            // Zero instances means no upload and no draw this frame.
            if (cnt == 0) return;
            _buf.SetData(_cpu, 0, 0, cnt);
            var pp = gr.PlayerRenderPos;
            // The bounds follow the player so the draw is not culled when the player leaves the
            // starting box around the origin.
            _rp.worldBounds = new Bounds(new Vector3(pp.x, pp.y + 4f, pp.z), new Vector3(70f, 24f, 70f));
            Graphics.RenderMeshPrimitives(_rp, _mesh, 0, cnt);
        }
    }
}
