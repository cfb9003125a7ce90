using System.Collections.Generic;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 물 타일 판정용 렌더 높이 캐시.
    /// 시드가 바뀌면 비우고, 항목 수가 상한에 닿으면 통째로 비운다.
    /// </summary>
    public static class WaterTileCache
    {
        /// <summary>
        /// Packs tx into the high 32 bits and ty, taken as unsigned, into the low 32, so negative
        /// ty never sign-extends over tx. For example (1, -1) gives 0x1_FFFFFFFF.
        /// </summary>
        static long Key(int tx, int ty) => ((long)tx << 32) ^ (uint)ty;

        public static float HeightAt(int seed, int tx, int ty)
        {
            // A new seed makes every cached height stale, so the whole table is dropped before it
            // is used.
            if (seed != _seed) { _h.Clear(); _seed = seed; }
            long k = Key(tx, ty);
            if (_h.TryGetValue(k, out float v)) return v;
            v = (float)WorldGen.RenderHeightAt(seed, tx, ty);
            // Once the cache holds 24000 entries it is emptied in one go rather than evicting
            // single keys, so the next lookups all miss and refill it.
            if (_h.Count >= MAX_ENTRIES) _h.Clear(); // 상한에 닿으면 통째로 비운다
            _h[k] = v;
            return v;
        }

        /// <summary>렌더 높이 3.0 미만이면 물</summary>
        public static bool IsWater(int seed, int tx, int ty) => HeightAt(seed, tx, ty) < 3f;

        public static float FloorY(int seed, int tx, int ty) => RenderConst.HeightToY(HeightAt(seed, tx, ty));

        /// <summary>수면(0.355)에서 지형까지의 깊이 — 얕음/깊음 판정의 기준</summary>
        public static float DepthW(int seed, int tx, int ty) => WaterSurface.SURFACE_Y - FloorY(seed, tx, ty);

        /// <summary>
        /// Resets the seed to int.MinValue as well, so the next HeightAt starts from an empty
        /// table.
        /// </summary>
        public static void Clear() { _h.Clear(); _seed = int.MinValue; }

        const int MAX_ENTRIES = 24000;
        static readonly Dictionary<long, float> _h = new Dictionary<long, float>(8192);
        static int _seed = int.MinValue;
    }
}
