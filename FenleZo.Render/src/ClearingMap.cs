/*
 * Builds and caches grass-clearing discs from buildings and base markers, indexes them in 16 m
 * buckets, and bakes them into a 256 m square R8 texture centred near the player that shaders read
 * through global properties. Tick hashes building and base positions together with the
 * simulation's farm and path versions. It rebuilds discs and buckets only when that hash changes,
 * and rebakes the window when discs changed or the player drifts more than RECENTER_M from the
 * window centre. GrassFactor and FarmGrassFactor answer CPU point queries from the same disc list
 * and from the simulation's farmland, whose bounds are cached per FarmVersion.
 */
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Render {
    /// <summary>
    /// 기반 클리어링 마스크 — `_RF_ClearTex`로 바닥 풀을 숨긴다. 플레이어 주변 카메라 창에만
    /// 굽고, 창은 일정 거리 이상 벗어날 때만 다시 중심을 잡는다.
    ///
    /// 전역(Shader.SetGlobalTexture) — ProceduralGrass가 메시 UV로 읽음.
    /// 건물·기반 원판을 작은 R8 픽셀 창으로 굽는다.
    /// </summary>
    public static class ClearingMap {
        /// <summary>
        /// Building discs come first, then base discs; bucket lists hold indices into this list, so
        /// it must only change through RebuildDiscs followed by AddBaseDiscs.
        /// </summary>
        static readonly List<Disc> _discs = new List<Disc>(128);
        /// <summary>
        /// Key packs a cell's x index in the high 32 bits and its z index in the low 32 bits; each
        /// list names every disc whose radius plus FADE reaches into that cell.
        /// </summary>
        static readonly Dictionary<long, List<int>> _buckets = new Dictionary<long, List<int>>(256);
        static readonly int ID_Tex = Shader.PropertyToID("_RF_ClearTex");
        static readonly int ID_Win = Shader.PropertyToID("_RF_ClearWin");

        /// <summary>
        /// Rises by one on each disc rebuild, so a reader can compare it against a stored value to
        /// notice changes.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// -1 means nothing has been built yet; Dispose restores it so the next Tick rebuilds.
        /// </summary>
        static int _lastHash = -1;

        // 카메라 창 — 플레이어 주변 탑다운 마스크 텍스처.
        const int WIN_PX = 512;          // 2 texels per meter
        const float WIN_M = 256f;
        const float PX_PER_M = WIN_PX / WIN_M;
        const float RECENTER_M = 32f;    // 32m buffered re-center
        static Texture2D _tex;
        static byte[] _px;
        static Vector2 _winOrigin;       // 창 SW 모서리(월드 xz)
        static Vector2 _winCenter;
        /// <summary>
        /// Stays false until the first bake and again after Dispose, which makes Tick bake
        /// regardless of distance.
        /// </summary>
        static bool _winValid;
        struct Disc { public float X, Z, R; }

        /// <summary>
        /// Every clearing radius is the footprint plus this margin; beyond that radius grass
        /// returns linearly over FADE metres.
        /// </summary>
        const float MARGIN = 0.75f;
        const float FADE = 0.9f;
        const float DEFAULT_FP = 0.55f;
        /// <summary>
        /// Bucket cell size in metres; both RebuildDiscs and AddBaseDiscs must use it so that
        /// GrassFactor finds the same cells.
        /// </summary>
        const float BUCKET_M = 16f;

        // 경작지 fill 완화 — 바닥 풀에서만. 구역 필드는 이진(1.0) 유지.
        // (a) 안쪽 타일, 8방향 이웃 수 k: keep = lerp(EDGE, CORE, k/8).
        // (b) 바깥 타일, 8방향 이웃 수 k > 0: keep = lerp(1, RING, k/8).
        const float FARM_CORE_KEEP = 0.05f;
        const float FARM_EDGE_KEEP = 0.22f;
        const float FARM_RING_KEEP = 0.55f;

        // EnsureFarmBounds 캐시 — 페이로드: _farmVer(Sim.FarmVersion)·_farmCount,
        // 정수 바운딩 박스(_fx0.._fy1; _fx0 == int.MaxValue 면 비움).
        static int _farmVer = int.MinValue;
        static int _farmCount;
        static int _fx0, _fy0, _fx1, _fy1; // 정수 바운딩 박스; _fx0 == int.MaxValue 면 비움

        /// <summary>
        /// Returns without touching anything when there is no simulation or building list.
        /// Positions are scaled by 8 and rounded, so moves smaller than about an eighth of a unit
        /// leave the hash unchanged.
        /// </summary>
        public static void Tick(Vector3 playerPos) {
            var sim = GameRoot.I != null ? GameRoot.I.Sim : null;
            var list = sim?.Base?.Buildings;
            if (list == null) return;

            int hash = list.Count;
            for (int k = 0; k < list.Count; k++) {
                var b = list[k];
                hash = hash * 31 + Mathf.RoundToInt(b.Gx * 8f);
                hash = hash * 31 + Mathf.RoundToInt(b.Gy * 8f);
            }
            hash = hash * 31 + sim.FarmVersion;
            hash = hash * 31 + sim.PathVersion;
            var bases = sim.Base?.Bases;
            if (bases != null)
                for (int k = 0; k < bases.Count; k++) {
                    hash = hash * 31 + Mathf.RoundToInt(bases[k].X * 8f);
                    hash = hash * 31 + Mathf.RoundToInt(bases[k].Y * 8f);
                }
            // Runs on every Tick, whatever the hash comparison says.
            PathMask.SyncFrom(sim);
            bool rebuilt = hash != _lastHash;
            // RebuildDiscs empties both the disc list and the buckets before AddBaseDiscs appends,
            // so base discs are not duplicated across rebuilds.
            if (rebuilt) { _lastHash = hash; RebuildDiscs(list); AddBaseDiscs(sim); Version++; }

            // 원판이 바뀌었거나 플레이어가 창 중심에서 RECENTER_M 이상 벗어나면 창을 다시 굽는다.
            var pv = new Vector2(playerPos.x, playerPos.z);
            if (rebuilt || !_winValid || Vector2.Distance(pv, _winCenter) > RECENTER_M)
                BakeWindow(pv);
        }

        static void RebuildDiscs(List<Building> list) {
            _discs.Clear();
            // Bucket lists are emptied but kept in the dictionary, so their allocations are
            // reused.
            foreach (var kv in _buckets) kv.Value.Clear();
            for (int k = 0; k < list.Count; k++) {
                var b = list[k];
                if (!Clears(b.Type)) continue;
                // With no footprint: 0.55 + 0.75 gives a 1.3 m clear radius, and 2.2 m of reach
                // once FADE is added.
                float fp = b.Footprint ?? DEFAULT_FP;
                float r = fp + MARGIN;
                _discs.Add(new Disc { X = b.Gx, Z = b.Gy, R = r });
            }
            for (int k = 0; k < _discs.Count; k++) {
                var d = _discs[k];
                float reach = d.R + FADE;
                // Example: a 1.3 m disc at x = 15 reaches from 12.8 to 17.2, so it covers x cells
                // 0 and 1.
                int x0 = Mathf.FloorToInt((d.X - reach) / BUCKET_M), x1 = Mathf.FloorToInt((d.X + reach) / BUCKET_M);
                int z0 = Mathf.FloorToInt((d.Z - reach) / BUCKET_M), z1 = Mathf.FloorToInt((d.Z + reach) / BUCKET_M);
                for (int gz = z0; gz <= z1; gz++)
                    for (int gx = x0; gx <= x1; gx++) {
                        // Casting z to uint zero-extends it, so a negative z index cannot spill
                        // sign bits into the x half of the key.
                        long bk = ((long)gx << 32) ^ (uint)gz;
                        if (!_buckets.TryGetValue(bk, out var l)) { l = new List<int>(4); _buckets[bk] = l; }
                        l.Add(k);
                    }
            }
        }

        static void AddBaseDiscs(Sim.Sim sim) {
            var bases = sim?.Base?.Bases;
            if (bases == null) return;
            for (int k = 0; k < bases.Count; k++) {
                var b = bases[k];
                // Tier is clamped to 1..3 and defaults to 1: tier 1 gives 0.55 + 0.75 = 1.3 m, and
                // tier 3 gives 0.75 + 0.75 = 1.5 m.
                float r = (0.45f + 0.10f * Mathf.Clamp(b.Tier ?? 1, 1, 3)) + MARGIN;
                // The index is taken before the Add, so it equals the new disc's position in
                // _discs.
                int idx = _discs.Count;
                _discs.Add(new Disc { X = b.X, Z = b.Y, R = r });
                float reach = r + FADE;
                int x0 = Mathf.FloorToInt((b.X - reach) / BUCKET_M), x1 = Mathf.FloorToInt((b.X + reach) / BUCKET_M);
                int z0 = Mathf.FloorToInt((b.Y - reach) / BUCKET_M), z1 = Mathf.FloorToInt((b.Y + reach) / BUCKET_M);
                for (int gz = z0; gz <= z1; gz++)
                    for (int gx = x0; gx <= x1; gx++) {
                        long bk = ((long)gx << 32) ^ (uint)gz;
                        if (!_buckets.TryGetValue(bk, out var l)) { l = new List<int>(4); _buckets[bk] = l; }
                        l.Add(idx);
                    }
            }
        }

        static bool Clears(string type) {
            if (string.IsNullOrEmpty(type)) return false;
            // 울타리 패널은 뼈대일 뿐 — 그 밑 바닥 풀은 벌채/경작이 실제 지형을 결정.
            if (BuildingArt.IsFenceType(type)) return false;
            // Empty types and fence panels return false as well; every other type clears grass.
            return type != "wire" && type != "road" && type != "farm";
        }

        /// <summary>FarmVersion이 바뀔 때만 경작지 타일 좌표를 훑어 정수 바운딩 박스 갱신
        /// (편집 + 로드당 1회). 빈 사전은 _fx0 = MaxValue로 표시(조회는 거부).</summary>
        static void EnsureFarmBounds(Sim.Sim sim) {
            // The farmland scan runs only when the version changes.
            if (sim.FarmVersion == _farmVer) return;
            _farmVer = sim.FarmVersion;
            _farmCount = sim.Farmland.Count;
            // An empty farmland leaves the sentinels in place; FarmGrassFactor's ±1 on MaxValue
            // and MinValue does not overflow, and its _farmCount check rejects the query anyway.
            _fx0 = _fy0 = int.MaxValue; _fx1 = _fy1 = int.MinValue;
            int tx, ty;
            foreach (var kv in sim.Farmland) {
                Vec.UnKey2(kv.Key, out tx, out ty);
                if (tx < _fx0) _fx0 = tx;
                if (tx > _fx1) _fx1 = tx;
                if (ty < _fy0) _fy0 = ty;
                if (ty > _fy1) _fy1 = ty;
            }
        }

        /// <summary>경작지 타일별 풀 유지 비율(1 = 풀 그대로). 안쪽 타일은 8방향 경작지 이웃이
        /// 많을수록 EDGE에서 CORE로 줄고, 바깥 타일은 이웃이 있으면 1에서 RING 쪽으로 줄어든다.</summary>
        public static float FarmGrassFactor(int tx, int ty) {
            var sim = GameRoot.I != null ? GameRoot.I.Sim : null;
            if (sim == null || sim.Farmland.Count == 0) return 1f;
            EnsureFarmBounds(sim);
            // The box is widened by one tile because a tile just outside the farmland can still
            // have farm neighbours that reduce its grass.
            if (_farmCount == 0 || tx < _fx0 - 1 || tx > _fx1 + 1 || ty < _fy0 - 1 || ty > _fy1 + 1)
                return 1f;
            var farm = sim.Farmland;
            bool inside = farm.ContainsKey(Vec.Key2(tx, ty));
            int n = 0;
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++) {
                    if (ox == 0 && oy == 0) continue;
                    if (farm.ContainsKey(Vec.Key2(tx + ox, ty + oy))) n++;
                }
            // Example: an inside tile with 3 farm neighbours gives lerp(0.22, 0.05, 0.375) ≈
            // 0.156; a fully surrounded one gives 0.05.
            float bite = n / 8f;
            if (inside)
                return Mathf.Lerp(FARM_EDGE_KEEP, FARM_CORE_KEEP, bite);
            if (n == 0) return 1f;
            // Example: an outside tile with 2 farm neighbours gives lerp(1, 0.55, 0.25) = 0.8875.
            return Mathf.Lerp(1f, FARM_RING_KEEP, bite);
        }

        /// <summary>
        /// Returns 1 for untouched grass and 0 inside any disc, with a linear ramp across the FADE
        /// band.
        /// </summary>
        public static float GrassFactor(float wx, float wz) {
            if (_discs.Count == 0) return 1f;
            // Looking up one cell is enough, because each disc was registered in every cell its
            // reach overlaps.
            long bk = ((long)Mathf.FloorToInt(wx / BUCKET_M) << 32) ^ (uint)Mathf.FloorToInt(wz / BUCKET_M);
            if (!_buckets.TryGetValue(bk, out var l) || l.Count == 0) return 1f;
            float f = 1f;
            for (int k = 0; k < l.Count; k++) {
                var d = _discs[l[k]];
                float dx = wx - d.X, dz = wz - d.Z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist >= d.R + FADE) continue;
                if (dist <= d.R) return 0f;
                // Example: R = 1.3 and dist = 1.75 give (1.75 − 1.3) / 0.9 = 0.5; where discs
                // overlap, the lowest value wins.
                f = Mathf.Min(f, (dist - d.R) / FADE);
            }
            return f;
        }

        /// <summary>카메라 창을 (재)생성 — 원판을 창 텍스처에 굽고 전역 셰이더 값을 갱신한다.</summary>
        static void BakeWindow(Vector2 center) {
            // The texture is created once and reused by later bakes: linear colour space, no mip
            // chain, clamped so samples outside the window repeat its edge texels.
            if (_tex == null) {
                _tex = new Texture2D(WIN_PX, WIN_PX, TextureFormat.R8, false, true) {
                    name = "RF_ClearingMap", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _px = new byte[WIN_PX * WIN_PX];
            }
            _winCenter = center;
            // The window spans 128 m on each side of the centre; the origin is its south-west
            // corner.
            _winOrigin = center - new Vector2(WIN_M * 0.5f, WIN_M * 0.5f);
            System.Array.Clear(_px, 0, _px.Length);
            for (int i = 0; i < _discs.Count; i++) {
                var d = _discs[i];
                float reach = d.R + FADE;
                // The disc's bounding square is converted to pixel indices and clamped to the
                // texture; discs wholly outside it are skipped below.
                int px0 = Mathf.Max(0, Mathf.FloorToInt((d.X - reach - _winOrigin.x) * PX_PER_M));
                int px1 = Mathf.Min(WIN_PX - 1, Mathf.CeilToInt((d.X + reach - _winOrigin.x) * PX_PER_M));
                int py0 = Mathf.Max(0, Mathf.FloorToInt((d.Z - reach - _winOrigin.y) * PX_PER_M));
                int py1 = Mathf.Min(WIN_PX - 1, Mathf.CeilToInt((d.Z + reach - _winOrigin.y) * PX_PER_M));
                if (px1 < px0 || py1 < py0) continue;
                for (int py = py0; py <= py1; py++) {
                    // Each pixel is sampled at its centre, half a texel (0.25 m) inside its cell.
                    float wz = _winOrigin.y + (py + 0.5f) / PX_PER_M;
                    int row = py * WIN_PX;
                    for (int px = px0; px <= px1; px++) {
                        float wx = _winOrigin.x + (px + 0.5f) / PX_PER_M;
                        float dx = wx - d.X, dz = wz - d.Z;
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        if (dist >= reach) continue;
                        // This stores the inverse of the grass factor. At dist 1.75 with R 1.3 it
                        // gives 0.5 × 255 = 127.5, which truncates to 127.
                        byte val = (byte)(((dist <= d.R) ? 1f : 1f - (dist - d.R) / FADE) * 255f);
                        // Max blending lets overlapping discs keep the strongest clearing.
                        if (val > _px[row + px]) _px[row + px] = val;
                    }
                }
            }
            _tex.SetPixelData(_px, 0);
            // No mip update, and the CPU copy is kept readable.
            _tex.Apply(false, false);
            _winValid = true;
            Shader.SetGlobalTexture(ID_Tex, _tex);
            // Shaders get the window origin x/z, the reciprocal of its size in metres (1/256), and
            // a w of 1 that Dispose later sets to 0.
            Shader.SetGlobalVector(ID_Win, new Vector4(_winOrigin.x, _winOrigin.y, 1f / WIN_M, 1f));
        }

        /// <summary>
        /// Frees the texture and resets all caches, so the next Tick rebuilds discs and rebakes the
        /// window from scratch.
        /// </summary>
        public static void Dispose() {
            if (_tex != null) { Object.Destroy(_tex); _tex = null; }
            _px = null;
            _winValid = false;
            _lastHash = -1;
            _discs.Clear();
            _buckets.Clear();
            Shader.SetGlobalVector(ID_Win, Vector4.zero);
        }
    }
}
