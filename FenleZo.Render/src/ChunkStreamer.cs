using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    // 청크 스트리밍 — 플레이어 청크 중심 Chebyshev 5×5 를 로드.
    // 로드된 청크는 반경 2 + 히스테리시스 1(반경 3) 초과 시에만 드롭. 부팅에는 Prime 이 필수.
    [DisallowMultipleComponent]
    public sealed class ChunkStreamer : MonoBehaviour
    {
        /// <summary>
        /// Chebyshev radius 2 gives (2*2+1)^2 = 25 chunks around the player.
        /// </summary>
        public const int CHUNK_RADIUS = 2;       // 플레이어 기준 반경(5×5)
        /// <summary>
        /// Chunks drop only beyond distance 3, so walking back and forth across one border does not
        /// reload the same column each time.
        /// </summary>
        public const int CHUNK_UNLOAD_HYST = 1;  // drop는 반경 2 + 1 = 3 초과

        public static ChunkStreamer I { get; private set; }

        [SerializeField, Tooltip("프레임당 최대 청크 생성 수(히칭 방지). 부팅 초기 로드에는 적용되지 않는다.")]
        private int _chunksPerFrame = 1;
        [SerializeField, Tooltip("생성한 ChunkGen(바이옴/색 버퍼)을 보관해 늦게 붙은 렌더 레인이 ReplayLoaded로 따라잡게 한다.")]
        private bool _keepGen = true;

        // 로드된 청크 키 (cx<<32)|uint(cy) — 음수 cx/cy 안전.
        private readonly HashSet<long> _loaded = new HashSet<long>();
        // 로드된 청크의 생성 결과(바이옴/색 버퍼). 드롭 시 함께 제거(_keepGen=false면 미보관).
        private readonly Dictionary<long, ChunkGen> _gens = new Dictionary<long, ChunkGen>();
        private readonly Queue<long> _queue = new Queue<long>();
        private readonly HashSet<long> _queued = new HashSet<long>();
        private readonly List<long> _scratch = new List<long>(64);
        /// <summary>
        /// int.MinValue is a sentinel that no real chunk matches, so the first SetCenter always
        /// computes.
        /// </summary>
        private int _prevCx = int.MinValue, _prevCy = int.MinValue;

        private Sim.Sim _sim;
        private int _seed;
        private int _cx, _cy;
        private bool _bound;

        // 청크 로드 직후(Sim.SpawnChunk 이후) 발행.
        public event Action<ChunkGen> ChunkLoaded;
        // 청크 드롭 직후(Sim.DespawnChunk 이후) 발행 — Render 레인이 이 청크에서 심었던 자원을 되돌린다.
        public event Action<int, int> ChunkUnloaded;

        public int LoadedCount { get { return _loaded.Count; } }
        public int PendingCount { get { return _queue.Count; } }
        public bool IsBound { get { return _bound; } }

        private void Awake()
        {
            if (I != null && I != this) Debug.LogWarning("[ChunkStreamer] 씬에 2개 이상 존재 — 마지막 것으로 교체");
            I = this;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
        }

        // 시뮬/시드가 정해진 뒤 Prime 전에 호출. 다시 호출하면 중심 캐시를 무효화한다.
        public void Bind(Sim.Sim sim, int worldSeed)
        {
            _sim = sim;
            _seed = worldSeed;
            _bound = true;
            // 리바인드 — 다음 SetCenter 가 반드시 재계산하도록 캐시 무효화.
            _prevCx = int.MinValue;
            _prevCy = int.MinValue;
        }

        /// <summary>
        /// Casting each coordinate to uint before packing keeps negative values from sign-extending
        /// into the other half. For example, (-1, 2) packs to 0xFFFFFFFF_00000002.
        /// </summary>
        private static long Key(int cx, int cy) { return (long)(uint)cx << 32 | (uint)cy; }
        /// <summary>
        /// The casts here reverse the packing in Key, so negative coordinates come back intact.
        /// </summary>
        private static int KeyCx(long k) { return (int)(uint)(k >> 32); }
        private static int KeyCy(long k) { return (int)(uint)k; }

        // 부팅 전용: 플레이어 반경 전부를 동기 스폰(프레임당 캡 무시).
        public void Prime(float px, float py)
        {
            if (!_bound) { Debug.LogError("[ChunkStreamer] Bind 전에 Prime 호출됨"); return; }
            SetCenter(px, py);
            // int.MaxValue drains the whole queue at once, so boot never shows a partial ring of
            // chunks.
            Pump(int.MaxValue);
        }

        // 청크가 바뀔 때만 재계산: 범위 밖 청크 드롭, 누락 청크 enqueue.
        public void SetCenter(float px, float py)
        {
            if (!_bound) return;
            Int2 c = Coords.WorldToChunk(px, py);
            int cx = c.X, cy = c.Y;
            if (cx == _prevCx && cy == _prevCy) return;
            _prevCx = cx;
            _prevCy = cy;
            _cx = cx;
            _cy = cy;

            int maxD = CHUNK_RADIUS + CHUNK_UNLOAD_HYST;
            // Drops are gathered first because _loaded cannot be modified while it is being
            // enumerated.
            _scratch.Clear();
            foreach (long k in _loaded)
            {
                int x = KeyCx(k), y = KeyCy(k);
                if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) > maxD) _scratch.Add(k);
            }
            for (int i = 0; i < _scratch.Count; i++)
            {
                long k = _scratch[i];
                int x = KeyCx(k), y = KeyCy(k);
                // The despawn happens before the event fires, so subscribers see the sim already
                // without the chunk.
                _sim.DespawnChunk(x, y);
                _loaded.Remove(k);
                _gens.Remove(k);
                // A throwing subscriber is logged and swallowed so the remaining drops and
                // enqueues still happen.
                try { ChunkUnloaded?.Invoke(x, y); }
                catch (Exception ex) { Debug.LogError("[ChunkStreamer] ChunkUnloaded 구독자 예외: " + ex); }
            }

            for (int dy = -CHUNK_RADIUS; dy <= CHUNK_RADIUS; dy++)
                for (int dx = -CHUNK_RADIUS; dx <= CHUNK_RADIUS; dx++)
                {
                    int x = cx + dx, y = cy + dy;
                    long k = Key(x, y);
                    // _queued prevents duplicate queue entries when the center moves back before
                    // the queue has drained.
                    if (!_loaded.Contains(k) && !_queued.Contains(k))
                    {
                        _queue.Enqueue(k);
                        _queued.Add(k);
                    }
                }
        }

        // 큐에서 최대 maxThisFrame개 생성+스폰, 스폰한 개수 반환(maxThisFrame ≤ 0 이면 1).
        public int Pump(int maxThisFrame)
        {
            if (!_bound || _queue.Count == 0) return 0;
            // A non-positive cap still makes progress, so the streamer cannot stall.
            if (maxThisFrame <= 0) maxThisFrame = 1;
            int spawned = 0;
            while (_queue.Count > 0 && spawned < maxThisFrame)
            {
                long k = _queue.Dequeue();
                _queued.Remove(k);
                int x = KeyCx(k), y = KeyCy(k);
                // 대기 중에 플레이어가 멀어졌거나 이미 로드됐으면 스킵.
                if (Math.Max(Math.Abs(x - _cx), Math.Abs(y - _cy)) > CHUNK_RADIUS || _loaded.Contains(k)) continue;

                ChunkGen gen = WorldGen.GenerateChunk(_seed, x, y);
                _sim.SpawnChunk(x, y, gen.Nodes);
                _loaded.Add(k);
                // _gens holds generated data only while _keepGen is true. Drops remove entries
                // either way.
                if (_keepGen) _gens[k] = gen;
                spawned++;
                // The event fires after the sim has spawned the chunk and after it is marked
                // loaded.
                try { ChunkLoaded?.Invoke(gen); }
                catch (Exception ex) { Debug.LogError("[ChunkStreamer] ChunkLoaded 구독자 예외: " + ex); }
            }
            return spawned;
        }

        // 프레임 경로 — 프레임당 _chunksPerFrame 개까지.
        public int PumpFrame()
        {
            return Pump(_chunksPerFrame);
        }

        // 보관된 생성 결과마다 콜백 — 늦게 붙은 Render 레인의 "이미 로드된 청크" 따라잡기용.
        // _keepGen=false면 _gens가 비어 아무것도 안 나간다.
        public void ReplayLoaded(Action<ChunkGen> cb)
        {
            if (cb == null) return;
            foreach (var kv in _gens)
            {
                // One failing callback does not stop the replay of the other chunks.
                try { cb(kv.Value); }
                catch (Exception ex) { Debug.LogError("[ChunkStreamer] ReplayLoaded 콜백 예외: " + ex); }
            }
        }

        // 청크의 생성 결과를 꺼낸다(_keepGen 전제). false면 로드되지 않았거나 보관 끔.
        public bool TryGetGen(int cx, int cy, out ChunkGen gen)
        {
            return _gens.TryGetValue(Key(cx, cy), out gen);
        }

        // 그 칸이 지금 로드돼 있는지.
        public bool IsLoaded(int cx, int cy)
        {
            return _loaded.Contains(Key(cx, cy));
        }
    }
}
