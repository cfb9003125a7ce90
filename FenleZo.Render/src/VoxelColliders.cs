using System;
using System.Collections.Generic;
using FenleZo.Build;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 복셀 청사진을 콜라이더용 상자로 분해한다 — 행(+X)을 먼저 늘리고, 같은 폭으로 +Y, 같은 단면으로 +Z 로 민다.
    /// 상자가 <see cref="MAX_BOXES"/>를 넘으면 전체 경계 상자 1개로 폴백한다.
    /// </summary>
    public static class VoxelColliders
    {
        // 상자 상한 — 넘으면 경계 상자 1개로 폴백
        public const int MAX_BOXES = 32;
        /// <summary>
        /// These sets are lazily created per thread and reused, cleared on each Build.
        /// </summary>
        [ThreadStatic] private static HashSet<int> _occ, _used;   // 스레드마다 따로 — 시뮬 스레드와 드로가 부딪치지 않게

        /// <summary>
        /// Packs 10 bits per axis. Coordinates wrap modulo 1024, so voxels 1024 apart collide in
        /// the key.
        /// </summary>
        private static int VKey(int x, int y, int z) => ((x & 1023) << 20) | ((y & 1023) << 10) | (z & 1023);

        /// <summary>
        /// 직사각체 커버 상자들을 outBoxes에 담고 개수를 돌려준다(MAX_BOXES 초과 시 경계 상자 1개 폴백).
        /// </summary>
        public static int Build(Blueprint bp, List<MergedBox> outBoxes)
        {
            outBoxes.Clear();
            if (bp == null || bp.Voxels == null || bp.Voxels.Count == 0) return 0;
            // A null grid size defaults to 12, giving a centre offset of 5.5 cells.
            int grid = bp.Grid ?? 12;
            float center = (grid - 1) * 0.5f, vs = VoxelScale.VoxelCellWorld(bp.Vscale);
            _occ ??= new HashSet<int>(1024);
            _used ??= new HashSet<int>(1024);
            _occ.Clear(); _used.Clear();

            int xMin = int.MaxValue, yMin = int.MaxValue, zMin = int.MaxValue;
            int xMax = int.MinValue, yMax = int.MinValue, zMax = int.MinValue;
            var vox = bp.Voxels;
            for (int i = 0; i < vox.Count; i++)
            {
                var v = vox[i];
                _occ.Add(VKey(v.X, v.Y, v.Z));
                if (v.X < xMin) xMin = v.X; if (v.X > xMax) xMax = v.X;
                if (v.Y < yMin) yMin = v.Y; if (v.Y > yMax) yMax = v.Y;
                if (v.Z < zMin) zMin = v.Z; if (v.Z > zMax) zMax = v.Z;
            }

            for (int z = zMin; z <= zMax; z++)
                for (int y = yMin; y <= yMax; y++)
                    for (int x = xMin; x <= xMax; x++)
                    {
                        // Scans in z, y, x order; each unused occupied voxel seeds a greedy box.
                        if (!_occ.Contains(VKey(x, y, z)) || _used.Contains(VKey(x, y, z))) continue;

                        // 같은 행을 먼저 늘리고, 행 전체가 빌 때까지 +Y(같은 폭)로 쌓고, 같은 단면을 +Z로 민다.
                        int xe = x;
                        while (xe + 1 <= xMax && Free(xe + 1, y, z)) xe++;
                        int ye = y;
                        while (ye + 1 <= yMax && RowFree(x, xe, ye + 1, z)) ye++;
                        int ze = z;
                        while (ze + 1 <= zMax && SlabFree(x, xe, y, ye, ze + 1)) ze++;

                        for (int zz = z; zz <= ze; zz++)
                        for (int yy = y; yy <= ye; yy++)
                        for (int xx = x; xx <= xe; xx++) _used.Add(VKey(xx, yy, zz));

                        outBoxes.Add(MakeBox(x, xe, y, ye, z, ze, center, vs));
                        // The 33rd box triggers a fallback to one bounding box. That box also
                        // covers empty cells.
                        if (outBoxes.Count > MAX_BOXES)
                        {
                            outBoxes.Clear();
                            outBoxes.Add(MakeBox(xMin, xMax, yMin, yMax, zMin, zMax, center, vs));
                            return 1;
                        }
                    }

            return outBoxes.Count;
        }

        private static bool Free(int x, int y, int z)
        {
            int k = VKey(x, y, z);
            return _occ.Contains(k) && !_used.Contains(k);
        }
        private static bool RowFree(int xa, int xb, int y, int z)
        {
            for (int x = xa; x <= xb; x++) if (!Free(x, y, z)) return false;
            return true;
        }
        private static bool SlabFree(int xa, int xb, int ya, int yb, int z)
        {
            for (int y = ya; y <= yb; y++) if (!RowFree(xa, xb, y, z)) return false;
            return true;
        }

        // x·y 는 격자 중심 기준, z 는 0 에서 시작한다 — 셀 크기 vw 를 곱해 월드 단위로 낸다.
        private static MergedBox MakeBox(int xa, int xb, int ya, int yb, int za, int zb, float c, float vw)
        {
            // X and Y are centred on the grid; for example, with grid 12, cells 0..11 give a
            // centre of 0.
            float cx = ((xa + xb) * 0.5f - c) * vw;
            float hx = (xb - xa + 1) * 0.5f * vw;
            float cy = ((ya + yb) * 0.5f - c) * vw;
            float hyy = (yb - ya + 1) * 0.5f * vw;
            // Z starts at the origin, so cell z=0 sits from 0 to vw and the shape rests on the
            // base.
            float zLo = za * vw, zHi = (zb + 1) * vw;
            return new MergedBox
            {
                Center = new Vector3(cx, (zLo + zHi) * 0.5f, cy),   // z(앞뒤) → Unity y(높이)
                HalfExtents = new Vector3(hx, (zHi - zLo) * 0.5f, hyy)
            };
        }
    }
}
