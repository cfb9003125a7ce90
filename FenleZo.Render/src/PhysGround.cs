using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>월드 heightmap 표본 — 렌더 메시와 같은 함수(`WorldGen.RenderHeightAt`)를 샘플해
    /// 물리 지면이 보이는 지면과 맞게 한다. 타일 단위 캐시 — 같은 표본을 매번 다시 만들지 않는다.</summary>
    public static class PhysGround
    {
        /// <summary>
        /// Heights are cached per tile in layer units, before the HeightToY conversion; one entry
        /// serves every interpolation that touches that tile.
        /// </summary>
        static readonly Dictionary<long, float> _h = new Dictionary<long, float>(8192);
        // 캐시가 어느 시드의 값인지 — 시드가 바뀌면 캐시를 비운다.
        static int _seed = int.MinValue;
        const int MAX_ENTRIES = 26000;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static long Key(int tx, int ty) { return ((long)tx << 32) ^ (uint)ty; }

        public static float HeightLayers(int seed, int tx, int ty)
        {
            // A seed change drops every cached value, so heights from another world are never
            // returned.
            if (seed != _seed) { _h.Clear(); _seed = seed; }
            long k = Key(tx, ty);
            if (_h.TryGetValue(k, out float v)) return v;
            v = (float)WorldGen.RenderHeightAt(seed, tx, ty);
            // Past the size cap the whole cache is dropped rather than evicting single entries;
            // the next samples refill it.
            if (_h.Count >= MAX_ENTRIES) _h.Clear();
            _h[k] = v;
            return v;
        }

        /// <summary>월드 (wx,wz)의 지형 면 Y — 4타일 보간.</summary>
        public static float GroundY(int seed, float wx, float wz)
        {
            int tx = Mathf.FloorToInt(wx), tz = Mathf.FloorToInt(wz);
            float fx = wx - tx, fz = wz - tz;
            // 보간은 층값 공간에서 하고, 마지막에 한 번만 Y로 바꾼다.
            float a = HeightLayers(seed, tx, tz), b = HeightLayers(seed, tx + 1, tz);
            float c = HeightLayers(seed, tx, tz + 1), d = HeightLayers(seed, tx + 1, tz + 1);
            // Bilinear blend along x on both rows, then along z; tile (tx,ty) sits at the cell's
            // corner, not its centre.
            float ra = a + (b - a) * fx, rb = c + (d - c) * fx;
            return RenderConst.HeightToY(ra + (rb - ra) * fz);
        }

        /// <summary>면의 국소 평면 — 높이와 중앙차분 법선.</summary>
        public static void Plane(int seed, float wx, float wz, out float y, out Vector3 normal)
        {
            y = GroundY(seed, wx, wz);
            // The normal samples around the nearest tile while the height uses the containing
            // cell, so the two can refer to slightly different neighbourhoods.
            int tx = Mathf.RoundToInt(wx), tz = Mathf.RoundToInt(wz);
            float h00 = HeightLayers(seed, tx - 1, tz), h10 = HeightLayers(seed, tx + 1, tz);
            float h01 = HeightLayers(seed, tx, tz - 1), h11 = HeightLayers(seed, tx, tz + 1);
            // 층값 경사(두 칸 차이의 절반)를 y-축척으로 바꾼다.
            float gx = RenderConst.HeightToY(h10 - h00) * 0.5f;
            float gz = RenderConst.HeightToY(h11 - h01) * 0.5f;
            // Each gradient is half the difference over two tiles. For example, h10-h00 mapping to
            // 1.0 in Y gives gx 0.5 and a normal of about (-0.45,0.89,0).
            normal = new Vector3(-gx, 1f, -gz).normalized;
        }

        /// <summary>수면(층값 3) 아래인지.</summary>
        public static bool IsWater(int seed, float wx, float wz) { return GroundY(seed, wx, wz) < RenderConst.HeightToY(3f); }

        /// <summary>새 게임 등 시드가 바뀌는 경계에서 호출 — 다음 표본에서 어차피 비우지만 명시적으로.</summary>
        public static void Clear() { _h.Clear(); _seed = int.MinValue; }
    }
}
