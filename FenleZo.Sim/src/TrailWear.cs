/*
 * Accumulates per-tile wear from walking, decays it over time and turns tiles above band
 * thresholds into PathKind.Trail strokes. Walk samples each movement and spreads wear bilinearly
 * over up to four tiles through Add. Sweep subtracts linear decay and drops tiles that reach zero.
 * Promote fixes each tile's band with hysteresis, chains same-band 8-neighbours and simplifies
 * each chain into a stroke. SeedFromStrokes rebuilds tiles from saved strokes. Erase and Sweep
 * raise Dirty when a shown band would change, and Promote lowers it again.
 */
using System.Collections.Generic;
using FenleZo.Core;
using Mathf = UnityEngine.Mathf;

namespace FenleZo.Sim
{
    // ─── 사람 행동에 반응해 자라는 길 ───
    //
    // 걸을 때마다 지나간 칸에 자취가 쌓이고, 자취는 시간이 지나면 흐려진다.
    // 밴드 임계치를 넘은 칸만 '표시된 길'로 승격돼 자취 획(PathKind.Trail)으로 나간다.

    public sealed class TrailWear
    {
        /// <summary>
        /// At weight 1, each metre of movement spreads a total of 0.02 over the tiles it passes, so
        /// a tile needs many passes to reach 0.15.
        /// </summary>
        public const float WEAR_PER_METER = 0.02f; // 1m 밟을 때의 기본 자취
        public const float DECAY_PER_SEC = 0.0003f; // 초당 감소
        /// <summary>
        /// Equals BAND_MIN[0], the lowest wear that BandOf maps to a band.
        /// </summary>
        public const float WEAR_MIN = 0.15f; // 밴드 0 임계
        public const float WEAR_MAX = 1.6f; // 포화값(사라지는 데 약 89분)

        /// <summary>
        /// Tiles are tracked only for x and y in [-256, 255]; Add, SetMax and BuildChain skip
        /// anything outside. Key packing allows ±4096, so every tracked tile packs without overlap.
        /// </summary>
        public const int HALF_EXTENT = 256;
        /// <summary>
        /// Add and SetMax create no new tile once this many exist, though wear on existing tiles
        /// still grows.
        /// </summary>
        public const int MAX_TILES = 3000;
        /// <summary>
        /// Promote stops starting new strokes once either limit is reached. The check runs before
        /// each stroke, so the last stroke can push the point total past MAX_POINTS.
        /// </summary>
        public const int MAX_STROKES = 240;
        public const int MAX_POINTS = 700;

        public const float MAX_STEP = 8f; // 이보다 긴 이동은 슬라이드/스냅백/순간이동으로 본다

        /// <summary>
        /// Walk splits a move into pieces no longer than this. For example, a 1.2 m move gives n =
        /// 1 + (int)(1.2 / 0.5) = 3 samples, each adding 0.4 × 0.02 × weight = 0.008 × weight.
        /// </summary>
        private const float SAMPLE_STEP = 0.5f;

        // ─── 밴드(높은 밴드부터 처리한다) ───
        private static readonly float[] BAND_MIN = { 0.15f, 0.38f, 0.72f, 1.15f };
        /// <summary>
        /// BAND_R holds the stroke radius for each band, and NearestBand maps a saved radius back
        /// to its band.
        /// </summary>
        private static readonly float[] BAND_R = { 0.34f, 0.52f, 0.72f, 0.92f };
        /// <summary>
        /// Each value lies inside its band's range (0.26 in [0.15, 0.38), up to 1.38 ≥ 1.15), so
        /// seeding from a stroke restores the band the stroke came from.
        /// </summary>
        private static readonly float[] BAND_MID = { 0.26f, 0.55f, 0.93f, 1.38f };   // 복원 시 밴드의 대표 자취값
        private const int BANDS = 4;
        /// <summary>
        /// Example: a band-2 tile (minimum 0.72) keeps band 2 until its wear falls below 0.72 ×
        /// 0.88 = 0.6336.
        /// </summary>
        private const float BAND_HYST = 0.88f; // 강등은 임계치의 88%를 밑돌 때만(소거 히스테리시스)

        private const float SIMPLIFY_EPS = 0.3f; // 경로 근사 허용 수직거리(칸)
        /// <summary>
        /// Forces a vertex after at most 24 steps even on a perfectly straight run, so long trails
        /// keep interior points.
        /// </summary>
        private const int SIMPLIFY_RUN = 24; // 같은 방향으로 이 칸 넘게 직진하면 강제 정점

        // 8이웃 방향(가로/세로 4개, 대각 4개)과 정규화 계수
        private static readonly int[] NX = { 1, 0, -1, 0, 1, 1, -1, -1 };
        private static readonly int[] NY = { 0, 1, 0, -1, 1, -1, 1, -1 };
        /// <summary>
        /// NL scales diagonal steps by 1/√2, so every direction has length 1 and BuildChain's dot
        /// products compare angles only. The four axis directions come first, so they win ties.
        /// </summary>
        private static readonly float[] NL = { 1f, 1f, 1f, 1f, 0.70710677f, 0.70710677f, 0.70710677f, 0.70710677f };

        // ─── 셀 저장 ───

        private struct Cell
        {
            public float W;
            /// <summary>
            /// The band last fixed by Promote or SeedFromStrokes, or reset by Erase; it can lag
            /// behind W.
            /// </summary>
            public sbyte Band; // 승격 상태(-1 = 승격 없음)
        }

        /// <summary>
        /// Cell is a struct, so every change is made on a copy and must be written back with
        /// _cell[k] = c.
        /// </summary>
        private readonly Dictionary<int, Cell> _cell = new Dictionary<int, Cell>(512);
        /// <summary>
        /// Must list exactly the keys of _cell in insertion order. Add and SetMax append to it,
        /// Sweep and Evict compact it in place, and Clear empties both. An erased tile stays listed
        /// with zero wear until the next Sweep drops it.
        /// </summary>
        private readonly List<int> _keys = new List<int>(512); // 감쇠 순회/정비용 키 목록(사전 순서와 무관하게 결정적)
        private readonly List<int> _sorted = new List<int>(512); // Promote/Evict 버퍼
        /// <summary>
        /// Holds the not-yet-chained tiles of the band Promote is working on, and BuildChain
        /// removes each tile it takes.
        /// </summary>
        private readonly HashSet<int> _open = new HashSet<int>();
        private readonly List<int> _chain = new List<int>(256);
        /// <summary>
        /// Indices into _chain that Simplify keeps as stroke vertices.
        /// </summary>
        private readonly List<int> _keep = new List<int>(64);
        /// <summary>
        /// Set by Erase, Sweep and Evict. Walk never sets it, so a tile that crosses a threshold
        /// through walking is only noticed at the next Sweep.
        /// </summary>
        private bool _dirty;

        public int TileCount { get { return _cell.Count; } }
        public bool Dirty { get { return _dirty; } }

        // 좌표를 (x+4096, y+4096)으로 옮겨 8192 단위로 패킹한다.
        private static int Key(int x, int y) { return (x + 4096) * 8192 + (y + 4096); }
        /// <summary>
        /// Example: Key(0, 0) = 4096 × 8192 + 4096 = 33558528, and KeyX/KeyY divide it back to (0,
        /// 0). Ascending keys order tiles by x, then by y.
        /// </summary>
        private static int KeyX(int k) { return k / 8192 - 4096; }
        private static int KeyY(int k) { return k % 8192 - 4096; }

        // ─── 갱신 경계 ───

        public void Walk(float x0, float y0, float x1, float y1, float weight)
        {
            // Moves with zero weight, zero length or a length above MAX_STEP add nothing.
            if (weight <= 0f) return;
            float dx = x1 - x0, dy = y1 - y0;
            float d2 = dx * dx + dy * dy;
            if (d2 <= 1e-8f) return;
            float d = Mathf.Sqrt(d2);
            if (d > MAX_STEP) return; // 비정상 이동은 흔적 없이 무시
            int n = 1 + (int)(d / SAMPLE_STEP);
            float amt = d / n * WEAR_PER_METER * weight;
            for (int i = 0; i < n; i++)
            {
                // Samples sit at the midpoints of n equal pieces, so the endpoint shared by
                // consecutive Walk calls is never stamped twice.
                float k = (i + 0.5f) / n;
                Splat(x0 + dx * k, y0 + dy * k, amt);
            }
        }

        private void Splat(float wx, float wy, float amt)
        {
            // Shifting by 0.5 puts tile centres on integer coordinates for the bilinear weights. A
            // point at (4.0, 7.5) gives bx = 3 and ox = 0.5, so tiles (3,7) and (4,7) each get
            // half and row 8 gets nothing.
            float fx = wx - 0.5f, fy = wy - 0.5f;
            int bx = Mathf.FloorToInt(fx), by = Mathf.FloorToInt(fy);
            float ox = fx - bx, oy = fy - by;
            float wxm = 1f - ox, wxp = ox, wym = 1f - oy, wyp = oy;
            Add(bx, by, amt * wxm * wym);
            Add(bx + 1, by, amt * wxp * wym);
            Add(bx, by + 1, amt * wxm * wyp);
            Add(bx + 1, by + 1, amt * wxp * wyp);
        }

        private void Add(int tx, int ty, float amt)
        {
            // Zero bilinear shares are skipped, so no empty tile is created.
            if (amt <= 0f) return;
            if (tx < -HALF_EXTENT || tx >= HALF_EXTENT || ty < -HALF_EXTENT || ty >= HALF_EXTENT) return;
            int k = Key(tx, ty);
            Cell c;
            if (_cell.TryGetValue(k, out c))
            {
                c.W += amt;
                if (c.W > WEAR_MAX) c.W = WEAR_MAX;
                _cell[k] = c;
                return;
            }
            if (_cell.Count >= MAX_TILES) return;
            // New tiles start unpromoted and only receive a band through Promote.
            _cell[k] = new Cell { W = amt, Band = -1 };
            _keys.Add(k);
        }

        public void Erase(float wx, float wy, float r)
        {
            if (r <= 0f) return;
            // The box uses the same half-tile offset as Splat, and the loop keeps only tiles whose
            // centre (gx + 0.5, gy + 0.5) lies within r.
            int x0 = Mathf.FloorToInt(wx - r - 0.5f), x1 = Mathf.CeilToInt(wx + r - 0.5f);
            int y0 = Mathf.FloorToInt(wy - r - 0.5f), y1 = Mathf.CeilToInt(wy + r - 0.5f);
            float r2 = r * r;
            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    float dx = gx + 0.5f - wx, dy = gy + 0.5f - wy;
                    if (dx * dx + dy * dy > r2) continue;
                    int k = Key(gx, gy);
                    Cell c;
                    if (!_cell.TryGetValue(k, out c)) continue;
                    if (c.Band >= 0) _dirty = true;
                    // The cell stays in _cell and _keys with zero wear, and the next Sweep with
                    // positive elapsed drops it.
                    c.W = 0f;
                    c.Band = -1;
                    _cell[k] = c;
                }
            }
        }

        public void Sweep(float elapsed)
        {
            if (elapsed <= 0f) return;
            // Decay is linear: 600 seconds subtract 0.0003 × 600 = 0.18, enough to remove a tile
            // sitting at band 0's minimum.
            float dec = DECAY_PER_SEC * elapsed;
            int n = 0;
            for (int i = 0; i < _keys.Count; i++)
            {
                int k = _keys[i];
                Cell c;
                if (!_cell.TryGetValue(k, out c)) continue;
                c.W -= dec;
                if (c.W <= 0f)
                {
                    if (c.Band >= 0) _dirty = true;
                    _cell.Remove(k);
                    continue;
                }
                // Only the flag is raised here; Band itself is updated by Promote.
                if (NextBand(c.W, c.Band) != c.Band) _dirty = true;
                _cell[k] = c;
                // Surviving keys are copied forward in place, keeping their order, and the
                // leftover tail is cut after the loop.
                _keys[n++] = k;
            }
            if (n < _keys.Count) _keys.RemoveRange(n, _keys.Count - n);
            if (_cell.Count > MAX_TILES) Evict();
        }

        private void Evict()
        {
            // Evicts down to MAX_TILES - 300 = 2700 tiles, removing the lowest-wear tiles first.
            int target = MAX_TILES - 300;
            _sorted.Clear();
            for (int i = 0; i < _keys.Count; i++) _sorted.Add(_keys[i]);
            _sorted.Sort(CompareByWearThenKey); // (W asc, key asc) 전순서 → 결정적
            int evict = _cell.Count - target;
            for (int i = 0; i < evict && i < _sorted.Count; i++)
            {
                int k = _sorted[i];
                Cell c;
                if (_cell.TryGetValue(k, out c) && c.Band >= 0) _dirty = true;
                _cell.Remove(k);
            }
            int n = 0;
            for (int i = 0; i < _keys.Count; i++)
                if (_cell.ContainsKey(_keys[i])) _keys[n++] = _keys[i];
            if (n < _keys.Count) _keys.RemoveRange(n, _keys.Count - n);
        }

        // 자취값 오름차순, 같으면 키 오름차순으로 비교한다
        private int CompareByWearThenKey(int a, int b)
        {
            // A key missing from _cell compares as wear 0.
            _cell.TryGetValue(a, out Cell ca);
            _cell.TryGetValue(b, out Cell cb);
            if (ca.W < cb.W) return -1; if (ca.W > cb.W) return 1;
            return a < b ? -1 : (a > b ? 1 : 0);
        }

        // ─── 승격 ───

        private static sbyte BandOf(float w)
        {
            // Scans from the top band down and returns the highest band whose minimum w reaches:
            // 0.5 gives band 1, and 0.1 gives -1.
            for (int i = BANDS - 1; i >= 0; i--)
                if (w >= BAND_MIN[i]) return (sbyte)i;
            return -1;
        }

        private static sbyte NextBand(float w, sbyte prev)
        {
            sbyte b = BandOf(w);
            // A rise takes effect at once, and so does the first band of an unpromoted tile.
            if (prev < 0 || b >= prev) return b;
            if (w >= BAND_MIN[prev] * BAND_HYST) return prev; // 소거 히스테리시스(패턴 붕괴 방지)
            // Below the hysteresis floor the tile drops straight to BandOf(w), possibly skipping
            // bands. For example, with prev 1, wear 0.35 stays at band 1 (≥ 0.3344), while wear
            // 0.30 falls to band 0.
            return b;
        }

        // 승격된 칸을 밴드별 사슬로 묶어 자취 획으로 내보낸다(굵은 밴드부터).
        public void Promote(List<PathStroke> outStrokes)
        {
            // Clearing the flag and then writing each tile's NextBand back makes every Band match
            // what this call emits.
            _dirty = false;
            _sorted.Clear();
            for (int i = 0; i < _keys.Count; i++)
            {
                int k = _keys[i];
                Cell c;
                if (!_cell.TryGetValue(k, out c)) continue;
                sbyte b = NextBand(c.W, c.Band);
                if (b != c.Band) { c.Band = b; _cell[k] = c; }
                if (b >= 0) _sorted.Add(k);
            }
            if (_sorted.Count == 0) return;
            _sorted.Sort(); // 키 오름차순으로 정점 방향 결정성 보장
            int strokes = 0, pts = 0;
            // Bands are chained from thickest to thinnest, and _open holds one band's tiles at a
            // time, so a trail whose tiles differ in band splits into separate strokes.
            for (int band = BANDS - 1; band >= 0; band--)
            {
                if (strokes >= MAX_STROKES || pts >= MAX_POINTS) { break; }
                _open.Clear();
                for (int i = 0; i < _sorted.Count; i++)
                {
                    Cell c;
                    if (_cell.TryGetValue(_sorted[i], out c) && c.Band == band) _open.Add(_sorted[i]);
                }
                if (_open.Count == 0) continue;
                // Seeds are taken in ascending key order, and tiles consumed by an earlier chain
                // are already gone from _open.
                for (int i = 0; i < _sorted.Count; i++)
                {
                    if (strokes >= MAX_STROKES || pts >= MAX_POINTS) { break; }
                    int k = _sorted[i];
                    if (!_open.Contains(k)) continue;
                    BuildChain(k);
                    if (_chain.Count == 0) continue;
                    var s = MakeStroke(band);
                    // Strokes are appended; outStrokes is not cleared here.
                    outStrokes.Add(s);
                    strokes++;
                    pts += s.Pts.Count;
                }
            }
        }

        // 8이웃 사슬을 직전 방향에 가장 가까운 이웃으로 잇는다(사슬 소진까지).
        private void BuildChain(int seed)
        {
            _chain.Clear();
            _open.Remove(seed);
            _chain.Add(seed);
            int cx = KeyX(seed), cy = KeyY(seed);
            // With no direction yet, each first score is just -d × 0.0001. The first step
            // therefore takes the lowest-index open neighbour: +x, then +y, -x, -y, then the
            // diagonals.
            float dx = 0f, dy = 0f; // 현재 진행 방향(대각은 정규화해 단계 길이 1)
            while (true)
            {
                int best = -1;
                // -2 is below any possible score, since the dot product is at least -1, so any
                // open neighbour is accepted.
                float bestScore = -2f;
                for (int d = 0; d < 8; d++)
                {
                    int nx = cx + NX[d], ny = cy + NY[d];
                    if (nx < -HALF_EXTENT || nx >= HALF_EXTENT || ny < -HALF_EXTENT || ny >= HALF_EXTENT) continue;
                    int k = Key(nx, ny);
                    if (!_open.Contains(k)) continue;
                    float ddx = NX[d] * NL[d], ddy = NY[d] * NL[d];
                    // 직진에 가까울수록 선호. 작은 우선순위 항으로 동점은 먼저 시도한 이웃이 가진다.
                    float score = dx * ddx + dy * ddy - d * 0.0001f;
                    if (score > bestScore) { bestScore = score; best = d; }
                }
                // The chain grows in one direction only, and open tiles on the seed's other side
                // start their own strokes later.
                if (best < 0) break;
                cx += NX[best]; cy += NY[best];
                dx = NX[best] * NL[best]; dy = NY[best] * NL[best];
                int bk = Key(cx, cy);
                _open.Remove(bk);
                _chain.Add(bk);
            }
        }

        private PathStroke MakeStroke(int band)
        {
            Simplify();
            var s = new PathStroke { Kind = PathKind.Trail, R = BAND_R[band], Erase = false };
            for (int i = 0; i < _keep.Count; i++)
            {
                int k = _chain[_keep[i]];
                // Points are tile centres in world units.
                s.Pts.Add(new Vec2 { X = KeyX(k) + 0.5f, Y = KeyY(k) + 0.5f });
            }
            return s;
        }

        private void Simplify()
        {
            _keep.Clear();
            int m = _chain.Count;
            _keep.Add(0);
            // A one-tile chain yields a single-point stroke, and a two-tile chain skips the loop
            // and keeps both ends.
            if (m == 1) return;
            int run = 0;
            for (int i = 1; i < m - 1; i++)
            {
                // Example: a straight row of 30 tiles keeps indices 0, 24 and 29, because the run
                // limit forces a vertex at i = 24 even though the line still fits.
                if (i - run < SIMPLIFY_RUN && WithinEps(run, i + 1)) continue;
                _keep.Add(i);
                run = i;
            }
            _keep.Add(m - 1);
        }

        // a와 b 사이의 사슬 칸이 양끝을 잇는 직선에서 SIMPLIFY_EPS 안에 있는지 본다.
        private bool WithinEps(int a, int b)
        {
            // Uses integer tile coordinates; the shared +0.5 of tile centres cancels in the
            // differences.
            int kp = _chain[a], kq = _chain[b];
            float px = KeyX(kp), py = KeyY(kp), qx = KeyX(kq), qy = KeyY(kq);
            float ex = qx - px, ey = qy - py;
            float len2 = ex * ex + ey * ey;
            if (len2 <= 1e-8f) return true;
            float inv = 1f / Mathf.Sqrt(len2);
            // Unit normal of the chord, so the absolute dot product with it is each tile's
            // perpendicular distance.
            float nx = -ey * inv, ny = ex * inv;
            for (int i = a + 1; i < b; i++)
            {
                int k = _chain[i];
                float vx = KeyX(k) - px, vy = KeyY(k) - py;
                float dist = Mathf.Abs(vx * nx + vy * ny);
                if (dist > SIMPLIFY_EPS) return false;
            }
            return true;
        }

        // ─── 경계 ───

        // 저장된 자취 획으로 셀을 복원한다.
        public void SeedFromStrokes(List<PathStroke> strokes)
        {
            // Existing wear is discarded first, and a null list leaves the tracker empty.
            Clear();
            if (strokes == null) return;
            for (int i = 0; i < strokes.Count; i++)
            {
                var s = strokes[i];
                if (s == null || s.Kind != PathKind.Trail || s.Erase || s.Pts == null || s.Pts.Count == 0) continue;
                // Example: a stroke of radius 0.72 maps to band 2 and stamps wear 0.93.
                float w = BAND_MID[NearestBand(s.R)];
                Vec2 a0 = s.Pts[0];
                SetMax(a0.X, a0.Y, w);
                for (int i2 = 1; i2 < s.Pts.Count; i2++)
                {
                    Vec2 p = s.Pts[i2 - 1], q = s.Pts[i2];
                    float dx = q.X - p.X, dy = q.Y - p.Y;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Stamps at least every 0.35 units along each segment. A segment of length 1
                    // gets n = 3 stamps, at 1/3, 2/3 and its end point.
                    int n = 1 + (int)(d / 0.35f);
                    for (int k = 1; k <= n; k++) SetMax(p.X + dx * k / n, p.Y + dy * k / n, w);
                }
            }
            _dirty = false; // 복원 직후에는 변경으로 보지 않는다
        }

        private static int NearestBand(float r)
        {
            // Ties go to the lower band, because only a strictly smaller distance replaces the
            // best.
            int best = 0;
            float bestD = Mathf.Abs(r - BAND_R[0]);
            for (int i = 1; i < BANDS; i++)
            {
                float d = Mathf.Abs(r - BAND_R[i]);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        private void SetMax(float wx, float wy, float w)
        {
            // No half-tile shift here, since stroke points are tile centres and flooring x + 0.5
            // gives back x.
            int tx = Mathf.FloorToInt(wx), ty = Mathf.FloorToInt(wy);
            if (tx < -HALF_EXTENT || tx >= HALF_EXTENT || ty < -HALF_EXTENT || ty >= HALF_EXTENT) return;
            int k = Key(tx, ty);
            Cell c;
            if (_cell.TryGetValue(k, out c))
            {
                // Keeps the larger wear where strokes overlap, and sets Band directly so seeded
                // tiles come back already promoted.
                if (c.W >= w) return;
                c.W = w;
                c.Band = BandOf(w);
                _cell[k] = c;
                return;
            }
            if (_cell.Count >= MAX_TILES) return;
            _cell[k] = new Cell { W = w, Band = BandOf(w) };
            _keys.Add(k);
        }

        public void Clear()
        {
            // The scratch buffers are left as they are; Promote and Evict clear them before use.
            _cell.Clear();
            _keys.Clear();
            _dirty = false;
        }

        // ─── 조회 ───

        public float WearAt(int tx, int ty)
        {
            Cell c;
            // Untracked tiles read as 0.
            return _cell.TryGetValue(Key(tx, ty), out c) ? c.W : 0f;
        }

        // 이 칸의 자취값이 해당하는 밴드(-1 = 셀이 없거나 임계 미만)
        public int BandAt(int tx, int ty)
        {
            Cell c;
            // Ignores hysteresis, so it can differ from PromotedBandAt while a tile sits just
            // under its band's minimum.
            return _cell.TryGetValue(Key(tx, ty), out c) ? BandOf(c.W) : -1;
        }

        // 이 칸이 현재 표시되는 승격 밴드(-1 = 비표시).
        public int PromotedBandAt(int tx, int ty)
        {
            Cell c;
            // Reflects the last Promote, Erase or SeedFromStrokes rather than wear changes made
            // since then; a removed tile reads -1.
            return _cell.TryGetValue(Key(tx, ty), out c) ? c.Band : -1;
        }

        public static float BandRadius(int band)
        {
            // band must be 0 to 3; any other value throws IndexOutOfRangeException.
            return BAND_R[band];
        }
    }
}
