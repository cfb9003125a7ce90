/*
 * Keeps one scene-wide terrain object that turns chunks announced by ChunkStreamer into rendered
 * views, building one chunk at a time across frames. Loaded chunks go into a de-duplicated queue.
 * Each Update picks the queued chunk nearest the player, starts the builder on it and advances it
 * within a per-frame time budget, and Finish puts the result into a pooled view. Unloaded chunks
 * leave the queue, return their view to the pool and abort a matching build. Nothing is built
 * until ChunkStreamer and GameRoot exist.
 */
using System.Collections.Generic;
using System.Diagnostics;
using FenleZo.Core;
using FenleZo.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace FenleZo.Render
{
    [DefaultExecutionOrder(-50)]
    public sealed class TerrainRoot : MonoBehaviour
    {
        public const string TERRAIN_SHADER = "FenleZo/Terrain";
        [Header("빌드 예산")]
        [Tooltip("한 프레임에 지형 샘플링에 쓸 최대 시간(ms). 낮추면 청크가 늦게 뜨지만 프레임이 안정적.")]
        public double BuildBudgetMs = 6.0;
        [Tooltip("부팅 중(주변 청크가 아직 안 뜬 동안) 쓰는 예산(ms). 빈 월드를 오래 보여주지 않기 위해 크게 잡는다.")]
        public double BootBudgetMs = 30.0;
        [Tooltip("이 개수만큼 청크가 뜨면 부팅 예산에서 평시 예산으로 전환.")]
        public int BootChunkCount = 9;

        public static TerrainRoot I { get; private set; }
        public Material DebugWaterMaterial => _waterMat;
        /// <summary>
        /// Packs cx into the high 32 bits and cy, zero-extended through uint, into the low 32, so k
        /// &gt;&gt; 32 and (int)(uint)k restore both signs; (-1, 2) becomes 0xFFFFFFFF00000002.
        /// Without the uint cast a negative cy would sign-extend over cx.
        /// </summary>
        static long Key(int cx, int cy) { return ((long)cx << 32) ^ (uint)cy; }

        Material _terrainMat;
        Material _waterMat;
        Transform _chunkRoot;
        WorldLighting _lighting;
        ChunkStreamer _streamer;
        bool _bound;

        /// <summary>
        /// _active maps keys to shown views, _pool holds released views for reuse, and _all lists
        /// every view ever made so teardown and shadow changes reach pooled ones too.
        /// </summary>
        readonly Dictionary<long, TerrainChunkView> _active = new Dictionary<long, TerrainChunkView>(64);
        readonly Stack<TerrainChunkView> _pool = new Stack<TerrainChunkView>(32);
        readonly List<TerrainChunkView> _all = new List<TerrainChunkView>(64);

        /// <summary>
        /// _queue keeps keys in arrival order for PopNearest, and _queued mirrors it for fast
        /// duplicate checks; the two must be changed together.
        /// </summary>
        readonly List<long> _queue = new List<long>(64);
        readonly HashSet<long> _queued = new HashSet<long>();
        TerrainChunkBuilder _builder;
        int _serial;
        int _seed;
        readonly Stopwatch _sw = new Stopwatch();
        public static bool WaterReceiveShadows { get; private set; } = true;
        static readonly int ID_TargetPose = Shader.PropertyToID("_TargetTurbulencePose");
        static readonly int ID_TargetPose2 = Shader.PropertyToID("_TargetTurbulencePose2");
        static readonly int ID_TargetOn = Shader.PropertyToID("_TargetTurbulence");
        static readonly int ID_WaveDir = Shader.PropertyToID("_WaveDirection");
        static readonly int ID_WavePower = Shader.PropertyToID("_WavePower");
        static readonly int ID_WindSize = Shader.PropertyToID("_WindSize");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap() { SceneManager.sceneLoaded -= OnSceneLoaded; SceneManager.sceneLoaded += OnSceneLoaded; EnsureExists(); }
        static void OnSceneLoaded(Scene s, LoadSceneMode m) { EnsureExists(); }

        public static TerrainRoot EnsureExists()
        {
            if (I != null) return I;
            return new GameObject("~TerrainRoot").AddComponent<TerrainRoot>();
        }

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;

            TerrainTuning.PublishAll();
            Shader sh = Shader.Find(TERRAIN_SHADER);
            if (sh == null)
            {
                Debug.LogError("[" + nameof(TerrainRoot) + "] 셰이더를 찾을 수 없다: " + TERRAIN_SHADER + " (Assets/FenleZo/Render/Terrain/Shaders/FenleZoTerrain.shader)");
            }
            else
            {
                _terrainMat = new Material(sh) { name = "FenleZoTerrain", hideFlags = HideFlags.HideAndDontSave };
            }

            _waterMat = WaterSurface.CreateMaterial();
            Debug.Log("[" + nameof(TerrainRoot) + "] 단계 A: 머티리얼 생성 완료 → 청크 루트");

            _chunkRoot = new GameObject("Chunks").transform;
            _chunkRoot.SetParent(transform, false);
            Debug.Log("[" + nameof(TerrainRoot) + "] 단계 B: 청크 루트 완료 → 빌더 할당");

            _builder = new TerrainChunkBuilder();
            Debug.Log("[" + nameof(TerrainRoot) + "] 단계 C: 빌더 할당 완료(Awake 끝)");
        }
        public WorldLighting EnsureLighting()
        {
            if (_lighting == null) _lighting = gameObject.AddComponent<WorldLighting>();
            return _lighting;
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            Unbind();
            _builder?.Dispose();
            for (int i = 0; i < _all.Count; i++) _all[i].Destroy();
            _all.Clear();
            if (_terrainMat != null) Destroy(_terrainMat);
            if (_waterMat != null) Destroy(_waterMat);
        }

        void TryBind()
        {
            if (_bound) return;
            _streamer = ChunkStreamer.I;
            if (_streamer == null) return;
            _streamer.ChunkLoaded += OnChunkLoaded;
            _streamer.ChunkUnloaded += OnChunkUnloaded;
            _bound = true;
            EnsureLighting();

            // Replays chunks the streamer already holds, so chunks loaded before binding are
            // queued too.
            _streamer.ReplayLoaded(OnChunkLoaded);
        }

        void Unbind()
        {
            if (!_bound || _streamer == null) { _bound = false; return; }
            _streamer.ChunkLoaded -= OnChunkLoaded;
            _streamer.ChunkUnloaded -= OnChunkUnloaded;
            _bound = false;
        }

        void OnChunkLoaded(ChunkGen gen)
        {
            if (gen == null) return;
            long k = Key(gen.Cx, gen.Cy);
            // Skips chunks already shown or waiting; the chunk being built is in neither set.
            if (_active.ContainsKey(k) || _queued.Contains(k)) return;
            _queue.Add(k);
            _queued.Add(k);
        }

        public void RebuildAllChunks()
        {
            // Keys are copied first because removing from a dictionary while enumerating it
            // throws. After every view is pooled and the queue emptied, the replay queues all
            // loaded chunks again.
            var toPool = new List<long>(_active.Keys);
            for (int i = 0; i < toPool.Count; i++)
            {
                if (_active.TryGetValue(toPool[i], out var v))
                {
                    _active.Remove(toPool[i]);
                    v.Release();
                    _pool.Push(v);
                }
            }
            _queued.Clear();
            _queue.Clear();
            _streamer?.ReplayLoaded(OnChunkLoaded);
        }

        void OnChunkUnloaded(int cx, int cy)
        {
            long k = Key(cx, cy);
            if (_queued.Remove(k))
            {
                int qi = _queue.IndexOf(k);
                if (qi >= 0) _queue.RemoveAt(qi);
            }
            if (_active.TryGetValue(k, out var v))
            {
                _active.Remove(k);
                v.Release();
                _pool.Push(v);
            }

            // A build for the chunk that just left is aborted, while builds for other chunks go
            // on.
            if (_builder.State != TerrainChunkBuilder.Phase.Idle && _builder.Cx == cx && _builder.Cy == cy)
                _builder.Abort();
        }

        public void SetWaterReceiveShadows(bool on)
        {
            // Rent also reads this static flag, so views created later start with the same
            // setting.
            WaterReceiveShadows = on;
            for (int i = 0; i < _all.Count; i++) _all[i].SetWaterReceiveShadows(on);
        }

        public void SetWaterRipple(Vector3 head, Vector3 tail, bool on)
        {
            if (_waterMat == null) return;
            // Writes go to the single water material handed to every view; nothing is set when
            // creating that material failed.
            _waterMat.SetVector(ID_TargetPose, head);
            _waterMat.SetVector(ID_TargetPose2, tail);
            _waterMat.SetFloat(ID_TargetOn, on ? 1f : 0f);
        }

        public void SetWaterWaves(Vector2 waveDir, float wavePower, float windSize)
        {
            if (_waterMat == null) return;
            _waterMat.SetVector(ID_WaveDir, new Vector4(waveDir.x, waveDir.y, 0f, 0f));
            _waterMat.SetFloat(ID_WavePower, wavePower);
            _waterMat.SetFloat(ID_WindSize, windSize);
        }

        void Update()
        {
            if (_builder == null) return;
            if (!_bound) { TryBind(); if (!_bound) return; }
            var gr = GameRoot.I;
            if (gr == null) return;
            _seed = gr.WorldSeed;

            // The stopwatch restarts before Begin, so starting a build also counts against this
            // frame's budget.
            _sw.Restart();

            if (_builder.State == TerrainChunkBuilder.Phase.Idle && _queue.Count > 0)
            {
                long k = PopNearest();
                int cx = (int)(k >> 32), cy = (int)(uint)k;
                _queued.Remove(k);
                _builder.Begin(_seed, cx, cy);
            }
            if (_builder.State == TerrainChunkBuilder.Phase.Idle) return;

            // While fewer than BootChunkCount views are active, the larger boot budget applies:
            // with the defaults, 30 ms until 9 chunks show, then 6 ms.
            double budget = _active.Count < BootChunkCount ? BootBudgetMs : BuildBudgetMs;
            // When Step reports true, Finish installs the result; otherwise the same build resumes
            // next frame.
            if (_builder.Step(_sw, budget)) Finish();
        }

        long PopNearest()
        {
            // Falls back to the oldest entry when only one is queued or GameRoot is missing.
            // Squared chunk distance is taken in long, and ties keep the earlier entry; with the
            // player in chunk (0,0), (2,2) at 8 beats (3,-1) at 10.
            int pick = 0;
            var gr = GameRoot.I;
            if (gr != null && _queue.Count > 1)
            {
                Int2 pc = Coords.WorldToChunk(gr.PlayerTileX, gr.PlayerTileY);
                long best = long.MaxValue;
                for (int i = 0; i < _queue.Count; i++)
                {
                    long k = _queue[i];
                    int cx = (int)(k >> 32), cy = (int)(uint)k;
                    long dx = cx - pc.X, dy = cy - pc.Y;
                    long d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; pick = i; }
                }
            }
            long pk = _queue[pick];
            _queue.RemoveAt(pick);
            return pk;
        }

        void Finish()
        {
            int cx = _builder.Cx, cy = _builder.Cy;
            long k = Key(cx, cy);
            // The view is placed at the chunk's origin tile in world space and filled with both
            // meshes, and visibility follows which mesh got content.
            var view = Rent();
            Int2 o = Coords.ChunkOriginTile(cx, cy);
            view.Acquire(cx, cy, RenderConst.TileToWorld(o.X, o.Y, 0f));
            _builder.Apply(view.TerrainMesh, view.WaterMesh, out bool terrainHas, out bool waterHas);
            view.SetVisible(terrainHas, waterHas);
            // If a view already holds this key, it is swapped out and pooled, so a key never has
            // two live views.
            if (_active.TryGetValue(k, out var old))
            {
                _active[k] = view;
                old.Release();
                _pool.Push(old);
            }
            else
            {
                _active.Add(k, view);
            }
        }

        TerrainChunkView Rent()
        {
            // New views get a serial number and the current water shadow setting; pooled views
            // already carry it because SetWaterReceiveShadows walks _all.
            if (_pool.Count > 0) return _pool.Pop();
            var v = new TerrainChunkView(_chunkRoot, _terrainMat, _waterMat, _serial++);
            if (!WaterReceiveShadows) v.SetWaterReceiveShadows(false);
            _all.Add(v);
            return v;
        }

        public int ActiveChunks { get { return _active.Count; } }
        public int PooledChunks { get { return _pool.Count; } }
        public int PendingChunks { get { return _queue.Count; } }
        public WorldLighting Lighting { get { return _lighting; } }
    }
}
