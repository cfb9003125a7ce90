using System;
using System.Diagnostics;
using UnityEngine;
using FenleZo.Core;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Render
{
    /// <summary>
    /// One grass cell's instance data + its own packed flower buffer.
    /// </summary>
    public sealed class GrassCell
    {
        static readonly int ID_FlowerBuf = Shader.PropertyToID("_RF_FlowerBuf");

        /// <summary>
        /// Cx, Cy are cell coordinates. A cell's world tile origin is (Cx*CELL, Cy*CELL), so Cx=3
        /// covers tiles 48..63 on x.
        /// </summary>
        public int Cx, Cy;
        public int GrassCount, FlowerCount;
        public Bounds Bounds;
        public Matrix4x4[] GrassMatrices;
        /// <summary>
        /// Laid out as 4 runs of 65 ints, one per stratum. Entry 65*s+b counts the tufts in stratum
        /// s whose snow bin is below b.
        /// </summary>
        public int[] SnowCum;           // 4 strata, contiguous
        /// <summary>
        /// Has 65 entries. Entry b counts the flowers whose bloom bin is below b, and entry 64 is
        /// FlowerCount.
        /// </summary>
        public int[] BloomCum;          // bloom-only

        GraphicsBuffer _flowerBuf;
        MaterialPropertyBlock _flowerMpb;
        public MaterialPropertyBlock FlowerProps => _flowerMpb;

        /// <summary>
        /// Copies a finished builder into this cell, so the builder can be reused for the next
        /// cell. The flower buffer is created again each time because its size follows FlowerCount.
        /// </summary>
        public void Fill(GrassCellBuilder b)
        {
            // Releases the previous GPU buffer before a new one is made, so refilling a cell does
            // not leak a GraphicsBuffer.
            ReleaseBuffers();
            Cx = b.Cx;
            Cy = b.Cy;
            GrassCount = b.GrassCount;
            FlowerCount = b.FlowerCount;
            if (GrassCount > 0)
            {
                // The matrix array only ever grows. It is reused when it is large enough, so after
                // a smaller fill its tail holds stale matrices past GrassCount.
                if (GrassMatrices == null || GrassMatrices.Length < GrassCount)
                    GrassMatrices = new Matrix4x4[GrassCount];
                Array.Copy(b.GrassMatrices, GrassMatrices, GrassCount);
                // SnowCum and BloomCum are only copied when their count is above zero. A cell
                // filled with zero grass keeps the SnowCum values from its last fill, so readers
                // must check GrassCount first.
                if (SnowCum == null) SnowCum = new int[b.SnowCum.Length];
                Array.Copy(b.SnowCum, SnowCum, b.SnowCum.Length);
            }
            if (FlowerCount > 0)
            {
                if (BloomCum == null) BloomCum = new int[b.BloomCum.Length];
                Array.Copy(b.BloomCum, BloomCum, b.BloomCum.Length);
                // The stride of 64 bytes must match the size of FlowerInstance and the shader's
                // struct. GraphicsBuffer rejects a count of zero, which is why this sits inside
                // the FlowerCount > 0 branch.
                _flowerBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, FlowerCount, 64); // 16 floats
                _flowerBuf.SetData(b.FlowerArray, 0, 0, FlowerCount);
                if (_flowerMpb == null) _flowerMpb = new MaterialPropertyBlock();
                _flowerMpb.SetBuffer(ID_FlowerBuf, _flowerBuf);
            }

            float wx = Cx * GrassCellBuilder.CELL * 1f;
            float wz = Cy * GrassCellBuilder.CELL * 1f;
            float cell = GrassCellBuilder.CELL;
            float minY = 0f;
            // The bounds cover a fixed height range of 0..6.75 instead of the measured heights.
            // Tuft bases are terrain height times 0.125, so they stay inside as long as terrain
            // stays under 54 before the blade length.
            float maxY = 6.75f;
            Bounds = new Bounds(
                new Vector3(wx + cell * 0.5f, (minY + maxY) * 0.5f, wz + cell * 0.5f),
                new Vector3(cell + 1f, maxY - minY, cell + 1f));
        }

        /// <summary>
        /// Leaves the cached arrays and property block in place for reuse. Only the GPU buffer and
        /// the counts are dropped.
        /// </summary>
        public void ReleaseBuffers()
        {
            _flowerBuf?.Release();
            _flowerBuf = null;
            GrassCount = 0;
            FlowerCount = 0;
        }

        /// <summary>World-tile distance from a point to this cell's footprint.</summary>
        public float TileDistance(float ptx, float pty)
        {
            // Gives 0 for points inside the cell. Otherwise it is the Euclidean distance to the
            // nearest edge or corner of the square, measured in tiles.
            float x0 = Cx * GrassCellBuilder.CELL, y0 = Cy * GrassCellBuilder.CELL;
            float x1 = x0 + GrassCellBuilder.CELL, y1 = y0 + GrassCellBuilder.CELL;
            float dx = ptx - Mathf.Clamp(ptx, x0, x1);
            float dy = pty - Mathf.Clamp(pty, y0, y1);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// The streaming builder. A cell is a small state machine so a frame's work
    /// stops at a time budget instead of a tile count. Nothing here allocates per
    /// frame; all scratch is sized once.
    /// </summary>
    public sealed class GrassCellBuilder
    {
        public enum Phase { Idle, SampleHeight, Emit, Ready }

        // ---- geometry constants ----
        public const int CELL = 16;              // tiles per cell side
        /// <summary>
        /// Two samples per tile put the height grid on half tiles, which lets HeightAtTile read the
        /// ±0.5 offsets used for tuft normals.
        /// </summary>
        const int SUB = 2;                       // height samples per tile axis
        const int PAD = 2;                       // rim samples on each side
        /// <summary>
        /// 16*2 + 2*2 + 1 = 37. The rim lets the ±0.5 tile normal taps at the cell edge still land
        /// on sampled data.
        /// </summary>
        const int HG = CELL * SUB + PAD * 2 + 1; // 37: half-tile height samples with a rim

        public const float TUFT_LEN_MUL = 0.85f;
        public const float TUFT_SCALE_MIN = 0.85f;
        /// <summary>
        /// Equal to 0.85 * 1.1. Tuft scale therefore ranges over 10% above the minimum.
        /// </summary>
        public const float TUFT_SCALE_MAX = TUFT_SCALE_MIN * 1.1f;
        public const float TUFT_MAX_SLOPE = 45f;  // degrees; steeper ground grows no tuft
        public const int SNOW_STRATA = 4;

        public const float FLOWER_TV_GATE = 0.34f;
        const float FLOWER_PER_DENSITY = 1.2f;
        const float FLOWER_MARGIN = 0.12f;       // world: inset 0.12 tiles from the tile edge

        const float TILE_WATER_MARGIN = 1.5f;    // min terrain height for grass
        /// <summary>
        /// Compared against the double returned by CaveMouthDepthAt, which is why this constant is
        /// a double.
        /// </summary>
        const double TILE_CAVE_DEPTH = 2.5;      // cave-mouth depth beyond which a tile stays bare
        const float TILE_PATH_CUT = 0.85f;       // hide core on top of path tiles

        // ---- streaming state ----
        int _gn;             // grass count on the in-flight copy
        int _fn;
        int _seed;
        int _ox, _oy;
        /// <summary>
        /// This row cursor is shared by both phases. It counts height rows (0..HG) during
        /// SampleHeight and tile rows (0..CELL) during Emit, and is reset to 0 between them.
        /// </summary>
        int _row;

        static int _nanSkipped;

        /// <summary>
        /// These factors equal 0.85 * 0.97348835, 0.85 * 0.885, 0.85 * 1.089 and 0.85 * 0.99, so
        /// they are fixed fractions of the blade length.
        /// </summary>
        public static float TuftTopY    => 0.8274751f * FenleZo.Render.GrassRoot.BladeLenY;
        public static float TuftTopYMin => 0.75225f * FenleZo.Render.GrassRoot.BladeLenY;
        public static float TuftFullLen => 0.92565006f * FenleZo.Render.GrassRoot.BladeLenY;
        public static float TuftFullLenMin => 0.84150004f * FenleZo.Render.GrassRoot.BladeLenY;

        public Phase State { get; private set; } = Phase.Idle;
        public int Cx { get; private set; }
        public int Cy { get; private set; }

        /// <summary>
        /// These expose the builder's scratch directly. They are only valid until the next Begin,
        /// which is why GrassCell.Fill copies them.
        /// </summary>
        public Matrix4x4[] GrassMatrices => _gm;
        public FlowerInstance[] FlowerArray => _f;
        public int GrassCount => _gn;
        public int FlowerCount => _fn;
        public int[] SnowCum => _cum;
        public int[] BloomCum => _fcum;

        /// <summary>Reset for a new cell; the height field is sampled next.</summary>
        public void Begin(int seed, int cx, int cy)
        {
            _seed = seed; Cx = cx; Cy = cy;
            _ox = cx * CELL; _oy = cy * CELL;
            _gn = 0; _fn = 0;
            _row = 0;
            State = Phase.SampleHeight;
        }

        /// <summary>
        /// Resets the counts without touching the arrays. A later Begin starts the cell from
        /// scratch.
        /// </summary>
        public void Abort() { State = Phase.Idle; _gn = 0; _fn = 0; }

        /// <summary>Advance one sub-step: height rows until the budget, then emit
        /// rows until the budget, then presort. Returns true when Ready.</summary>
        public bool Step(Stopwatch sw, double budgetMs)
        {
            switch (State)
            {
                case Phase.SampleHeight: StepSampleHeight(sw, budgetMs); break;
                case Phase.Emit:          StepEmit(sw, budgetMs); break;
            }
            return State == Phase.Ready;
        }

        void StepSampleHeight(Stopwatch sw, double budgetMs)
        {
            while (_row < HG)
            {
                // With PAD=2, row 0 is r=-2, which is one tile before the cell origin.
                int r = _row - PAD;
                // half-tile heights, so bilinear interpolation reproduces every
                // point the height field was sampled at
                double wy = _oy + r / (double)SUB;
                int ddy = _row * HG;
                for (int c = 0; c < HG; c++)
                {
                    int cc = c - PAD;
                    double wx = _ox + cc / (double)SUB;
                    _h[ddy + c] = (float)WorldGen.RenderHeightAt(_seed, wx, wy);
                }
                _row++;
                // The budget is checked after each whole row of 37 samples, so a single row can
                // run past the budget.
                if (sw.Elapsed.TotalMilliseconds >= budgetMs) return;
            }
            _row = 0;
            State = Phase.Emit;
        }

        /// <summary>
        /// Bilinear height at a fractional tile position. Positions outside the padded grid are
        /// clamped to its rim, so far-away taps return edge heights instead of reading out of
        /// bounds.
        /// </summary>
        float HeightAtTile(float tx, float ty)
        {
            float lx = (tx - _ox) * SUB + PAD;
            float lz = (ty - _oy) * SUB + PAD;
            // The upper limit of HG-1.001 keeps ix+1 and iy+1 inside the 37×37 grid.
            lx = Mathf.Clamp(lx, 0f, HG - 1.001f);
            lz = Mathf.Clamp(lz, 0f, HG - 1.001f);
            int ix = (int)lx, iy = (int)lz;
            float fx = lx - ix, fy = lz - iy;
            int i = iy * HG + ix;
            float a = _h[i];
            float b = _h[i + 1];
            float c = _h[i + HG];
            float d = _h[i + HG + 1];
            float ab = Mathf.Lerp(a, b, fx);
            float cd = Mathf.Lerp(c, d, fx);
            return Mathf.Lerp(ab, cd, fy);
        }

        /// <summary>
        /// Reads the sample at the tile corner (tx,ty) with no interpolation. Only valid for tiles
        /// inside this cell.
        /// </summary>
        float TileH(int tx, int ty) => _h[((ty - _oy) * SUB + PAD) * HG + ((tx - _ox) * SUB + PAD)];

        void StepEmit(Stopwatch sw, double budgetMs)
        {
            while (_row < CELL)
            {
                // The budget is checked after each row of 16 tiles, not after each tile.
                int ty = _oy + _row;
                for (int lx = 0; lx < CELL; lx++)
                    EmitTile(_ox + lx, ty);
                _row++;
                if (sw.Elapsed.TotalMilliseconds >= budgetMs) return;
            }
            // Shuffle and sort run in the same call as the last emitted row, so this call can
            // overrun the budget.
            Shuffle();
            State = Phase.Ready;
        }

        /// <summary>
        /// Total non-finite tufts the builder dropped across the session (diagnostics).
        /// </summary>
        public static int NanSkipped => _nanSkipped;

        /// <summary>
        /// Written out by hand because float.IsFinite is not available on .NET Standard 2.0.
        /// </summary>
        static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        void EmitTile(int tx, int ty)
        {
            var biome = WorldGen.BiomeAt(_seed, tx, ty);
            GetDensity(biome, out int grass, out int flower);
            if (grass == 0 && flower == 0) return;

            // The water carve: tiles below the water margin grow nothing.
            float h0 = TileH(tx, ty);
            // The tile is tested at its corner sample. Single tufts are also dropped below 3 later
            // on.
            if (h0 < TILE_WATER_MARGIN) return;

            // Shallow caves: the cave mouth stays bare.
            if (WorldGen.CaveMouthDepthAt(_seed, tx, ty) > TILE_CAVE_DEPTH) return;

            // Clearing modifiers: outside them, skip outright (keeps gen near free).
            float farmF = ClearingMap.FarmGrassFactor(tx, ty);
            // Groomed meadow: hard zero.
            if (farmF <= 0.001f) return;
            if (PathMask.Coverage(tx + 0.5f, ty + 0.5f) > TILE_PATH_CUT) return;

            // whole-tile clearing gate, tested at the tile center
            float clearF = ClearingMap.GrassFactor(tx + 0.5f, ty + 0.5f);
            if (clearF <= 0f) return;

            // The same hash as FlowerTileHash. It is inlined here, so the two must stay identical
            // or the supply query will drift away from the emit.
            float tv0 = TerrainPalette.TileVariance(tx * 3, ty * 5 + 1);

            // ---- tufts ----
            int tuftsPerSide = GrassRoot.TuftsPerTileAxis;
            if (tuftsPerSide > 0 && grass > 0)
            {
                for (int row = 0; row < tuftsPerSide; row++)
                    for (int col = 0; col < tuftsPerSide; col++)
                    {
                        // A full tuft buffer ends the whole tile, flowers included. Later tiles in
                        // the cell still try, and each returns at once.
                        if (_gn >= _gm.Length) return;

                        float jx = TerrainPalette.TileVariance(tx * 7 + col * 91 + row * 13 + 2, ty * 3 - row * 71 - col * 7 - 1);
                        float jz = TerrainPalette.TileVariance(tx * 5 - col * 17 - row * 53, ty * 7 + row * 23 + col * 11 + 4);
                        float hs = TerrainPalette.TileVariance(tx * 3 + col * 43 + row * 67, ty * 11 - row * 29 - col * 19);

                        float stripW = 1f / tuftsPerSide;
                        // The stratified strip supplies the even floor; the jitter stays
                        // inside its band so strata keep disjoint and the spread organic.
                        float x = tx + 0.05f + (col + jx * 0.9f + 0.05f) * stripW - 0.05f;
                        float z = ty + 0.05f + (row + jz * 0.9f + 0.05f) * stripW - 0.05f;
                        float scale = Mathf.Lerp(TUFT_SCALE_MIN, TUFT_SCALE_MAX, hs);
                        float yaw   = jz * 360f;

                        // heights are on the 1/2-tile grid, so the footprint bilinearly
                        // interpolates the very samples the terrain is built from
                        float gh = HeightAtTile(x, z);
                        // Compared with raw height here. 3 is higher than TILE_WATER_MARGIN, so
                        // individual tufts near the shore are dropped even on tiles that pass the
                        // gate.
                        if (gh < 3f) continue;
                        // Heights scale by 0.125 into world Y. The same factor is used for the
                        // gradient and for the flower Y.
                        float px = gh * RenderConst.HEIGHT_UNIT;
                        // Normal from the ±0.5-tile footprint around the tuft.
                        float gx = (HeightAtTile(x - 0.5f, z)
                                  - HeightAtTile(x + 0.5f, z)) * RenderConst.HEIGHT_UNIT;
                        float gz = (HeightAtTile(x, z - 0.5f)
                                  - HeightAtTile(x, z + 0.5f)) * RenderConst.HEIGHT_UNIT;
                        // The gradient is taken over 1 tile and scaled by 0.125, so a 1-tile slope
                        // of Δh=8 tilts the normal by 45°.
                        Vector3 tuftNormal = new Vector3(gx, 1f, gz).normalized;

                        // slope settle: blades tilted off vertical shorten on steep
                        // ground; beyond the max slope no blade is planted
                        float tiltDeg = Mathf.Acos(Mathf.Clamp(tuftNormal.y, -1f, 1f)) * Mathf.Rad2Deg;
                        if (tiltDeg > TUFT_MAX_SLOPE) continue;
                        // Blade length falls linearly from full at 0° to half at 45°. For example,
                        // 22.5° gives 0.75 × scale.
                        float lenFactor = scale * Mathf.Lerp(1f, 0.5f, tiltDeg / TUFT_MAX_SLOPE);
                        // The finer per-tuft clearing test runs only on tiles that are partly
                        // cleared. A tile with clearF ≥ 1 skips the extra lookup.
                        if (clearF < 1f)
                        {
                            float clr = ClearingMap.GrassFactor(x, z);
                            if (clr <= 0.02f) continue;      // fully cleared core
                            lenFactor *= clr;
                        }
                        // paths: graded hide, full removal on core
                        float pathCov = PathMask.Coverage(x, z);
                        if (pathCov > 0.12f)
                        {
                            if (pathCov > 0.55f)
                                continue;                          // trampled core: no blade at all
                            // Length fades from 1 at coverage 0.12 to 0 at 0.55. 0.43 is 0.55 −
                            // 0.12, so the ramp reaches zero exactly where the cut-off begins.
                            lenFactor *= 1f - (pathCov - 0.12f) / 0.43f;   // margin graded off, not just cut
                        }
                        if (farmF < 1f)
                        {
                            // Per-tuft dice keyed on position: a graded margin beside
                            // groomed ground instead of a hard wall of grass.
                            if (TerrainPalette.TileVariance(tx * 61 + col * 7 + 5, ty * 67 - row * 11 - 3) > farmF) continue;
                            lenFactor *= Mathf.Lerp(0.45f, 1f, farmF);
                        }

                        // non-finite scatter values must never reach the TRS matrix
                        if (!IsFinite(px) || !IsFinite(lenFactor) || lenFactor <= 0f
                            || !IsFinite(tuftNormal.x) || !IsFinite(tuftNormal.y) || !IsFinite(tuftNormal.z)
                            || !IsFinite(x) || !IsFinite(z))
                        {
                            _nanSkipped++;
                            continue;
                        }

                        // snow thins DOWN the tuft array in snow-threshold order
                        _sk[_gn] = (byte)GrassSnowField.Bin(
                            GrassSnowField.TuftThreshold(x, z, tuftNormal.y));
                        Quaternion hillRot = Quaternion.FromToRotation(Vector3.up, tuftNormal)
                                             * Quaternion.Euler(0, yaw, 0);
                        // pos.y = exact base; the length factor scales the tuft uniformly,
                        // stretched along Y by the blade length
                        _gm[_gn++] = Matrix4x4.TRS(new Vector3(x, px, z), hillRot,
                                                    new Vector3(lenFactor, lenFactor * GrassRoot.BladeLenY, lenFactor));
                    }
            }

            // ---- flowers ----
            // Head colors come from a pastel table through their own hash; stems
            // take the biome's grass color.
            if (flower > 0 && tv0 > FLOWER_TV_GATE)
            {
                // The flower count is shared with FlowerRichnessAt. Changing the formula in one
                // place changes both.
                int fN = FlowerCountForTile(tv0, flower);
                for (int fi = 0; fi < fN; fi++)
                {
                    // Here a full flower buffer only ends this tile's flowers. The tuft cap above
                    // returns from the whole tile instead.
                    if (_fn >= _f.Length) break;
                    if (farmF < 1f && FlowerFarmHash(tx, ty, fi) > farmF) continue;

                    float fv1 = TerrainPalette.TileVariance(tx * 13 + fi * 29 + 5, ty * 17 - fi * 11 - 3);
                    float fv2 = TerrainPalette.TileVariance(tx * 19 - fi * 23 - 7, ty * 11 + fi * 37 + 9);
                    float fv3 = TerrainPalette.TileVariance(tx * 7 + fi * 41, ty * 5 - fi * 19);
                    FlowerXZ(tx, ty, fv1, fv3, out float fx, out float fz);

                    // Flowers skip the water, slope and finite checks that tufts go through. Their
                    // Y is the unclamped height × 0.125.
                    float fy = HeightAtTile(fx, fz) * RenderConst.HEIGHT_UNIT;
                    float fsize = 0.7f + fv1 * 0.4f;
                    float fyaw = fv3 * Mathf.PI * 2f;
                    // The tint argument is fixed at 0.4, so every flower stem in a biome gets the
                    // same color.
                    GrassColorForBiome(biome, 0.4f, out float sr, out float sg, out float sb);
                    // The Min guards against fv2 == 1, which would index one past the end of the
                    // table.
                    int colIdx = Mathf.Min(
                        Mathf.FloorToInt(fv2 * FLOWER_COLORS.Length), FLOWER_COLORS.Length - 1);

                    Vector3 headCol = FLOWER_COLORS[colIdx];
                    // bin on the flower's OWN bloom hash → snow above the
                    // threshold returns for less, flower by flower
                    _fk[_fn] = (byte)GrassSnowField.Bin(FlowerBloomHash(tx, ty, fi));
                    _f[_fn++] = new FlowerInstance
                    {
                        Pos = new Vector3(fx, fy, fz),
                        Yaw = fyaw,
                        HeadColor = headCol,
                        TiltX = (fv2 - 0.5f) * 0.7f,
                        StemColor = new Vector3(sr, sg, sb),
                        TiltZ = (fv1 - 0.5f) * 0.7f,
                        Scale = fsize,
                        Hash = fv3,
                    };
                }
            }
        }

        // ----------------------------------------------------------------------
        void Shuffle()
        {
            // Seeded from the cell coordinates, so the same cell always shuffles the same way. A
            // zero seed is replaced with 1. The shuffle is a Fisher–Yates using an LCG with a
            // multiplier of 1664525 and an increment of 1013904223.
            uint s = (uint)(Cx * 73856093 ^ Cy * 19349663);
            if (s == 0) s = 1;
            for (int i = _gn - 1; i > 0; i--)
            {
                s = s * 1664525 + 1013904223;
                // Modulo bias is tolerated here, since the shuffle only needs to look random
                // across strata.
                int j = (int)(s % (uint)(i + 1));
                (_gm[i], _gm[j]) = (_gm[j], _gm[i]);
                (_sk[i], _sk[j]) = (_sk[j], _sk[i]);
            }
            // The shuffle must come before the sort. It spreads tufts evenly over the four index
            // strata, and the stable sort then orders each stratum by snow bin without changing
            // which tufts belong to it.
            SortByThreshold();   // stable counting sort: down-array stays snow-sorted
            s = (uint)(Cx * 40503 ^ Cy * 90523);
            if (s == 0) s = 1;
            for (int i = _fn - 1; i > 0; i--)
            {
                s = s * 1664525 + 1013904223;
                int j = (int)(s % (uint)(i + 1));
                (_f[i], _f[j]) = (_f[j], _f[i]);
                (_fk[i], _fk[j]) = (_fk[j], _fk[i]);
            }
            // Flowers form a single stratum. Their shuffle only randomizes the order inside each
            // bloom bin.
            SortByBloom();       // down-array bloom order: FlowerCount per bin
        }

        // Stable counting sub-sort: _fcum[b] = instances with bloom bin < b.
        void SortByBloom()
        {
            // Cleared before the empty check, so an empty cell still publishes an all-zero table.
            System.Array.Clear(_fcum, 0, _fcum.Length);
            if (_fn <= 0) return;
            System.Array.Clear(_bin, 0, 64);
            // Bins must be 0..63 because _bin has only 64 slots. The byte keys come from
            // GrassSnowField.Bin.
            for (int i = 0; i < _fn; i++) _bin[_fk[i]]++;
            int acc = 0;
            for (int b = 0; b < 64; b++)
            {
                int cnt = _bin[b];
                _fcum[b] = acc;
                _bin[b] = acc;
                acc += cnt;
            }
            _fcum[64] = acc;
            for (int i = 0; i < _fn; i++)
            {
                int dst = _bin[_fk[i]]++;
                _fsort[dst] = _f[i];
            }
            System.Array.Copy(_fsort, 0, _f, 0, _fn);
        }

        // Stable counting sub-sort of the tuft ranges: _cum[65*s+b] ends up
        // = instances with bin < b inside stratum s (strata partition by index).
        // Works in the _sort scratch.
        void SortByThreshold()
        {
            System.Array.Clear(_cum, 0, _cum.Length);
            if (_gn <= 0) return;
            for (int s = 0; s < 4; s++)
            {
                // Strata are quarter ranges of the index. With _gn=10 they are [0,2), [2,5), [5,7)
                // and [7,10). The long cast keeps _gn*s from overflowing.
                int lo = (int)((long)_gn * s / 4L);
                int hi = (int)((long)_gn * (s + 1) / 4L);
                int baseIdx = s * 65;
                if (hi <= lo) continue;   // empty stratum stays all zeros
                System.Array.Clear(_bin, 0, 64);
                for (int i = lo; i < hi; i++) _bin[_sk[i]]++;
                int acc = 0;
                for (int b = 0; b < 64; b++)
                {
                    int cnt = _bin[b];
                    _cum[baseIdx + b] = acc;
                    _bin[b] = acc;
                    acc += cnt;
                }
                _cum[baseIdx + 64] = acc;
                for (int i = lo; i < hi; i++)
                {
                    int dst = _bin[_sk[i]]++;
                    // _sort is indexed from 0 within a stratum, so it only needs a quarter of the
                    // capacity plus slack (33000/4+4).
                    _sort[dst] = _gm[i];
                }
                System.Array.Copy(_sort, 0, _gm, lo, hi - lo);
            }
        }

        /// <summary>
        /// The tile's own flower-presence hash: the entry gate of both the flower
        /// emit and <see cref="FlowerRichnessAt(int, int, int)"/>.
        /// </summary>
        public static float FlowerTileHash(int tx, int ty)
            => TerrainPalette.TileVariance(tx * 3, ty * 5 + 1);

        // An independent hash family keyed per flower slot, for the farm thin.
        static float FlowerFarmHash(int tx, int ty, int fi)
            => TerrainPalette.TileVariance(tx * 73 + fi * 17 + 9, ty * 79 - fi * 23 - 7);

        /// <summary>
        /// Per-slot bloom hash — its own family, so the per-flower streaming bin is
        /// independent of placement and color.
        /// </summary>
        public static float FlowerBloomHash(int tx, int ty, int fi)
            => TerrainPalette.TileVariance(tx * 97 + fi * 31 + 13, ty * 89 - fi * 41 - 5);

        /// <summary>Flowers rolled per passing tile. Shared by emit and the supply query.</summary>
        static int FlowerCountForTile(float tv0, int dFlower)
            => 1 + Mathf.FloorToInt(tv0 * (dFlower + 1) * FLOWER_PER_DENSITY);

        /// <summary>
        /// Flower slot placement inside the tile (color-free) — shared by emit and
        /// <see cref="TryFlowerSpot"/>.
        /// </summary>
        static void FlowerXZ(int tx, int ty, float fv1, float fv3, out float wx, out float wz)
        {
            const float FLOWER_RANGE = 0.76f;    // world: mapped to 0.0..0.76 tiles (range = 1-2·MARGIN)
            wx = tx + FLOWER_MARGIN + fv3 * FLOWER_RANGE;
            wz = ty + FLOWER_MARGIN + fv1 * FLOWER_RANGE;
        }

        /// <summary>
        /// The render-side flower-supply predicate: runs the emit's gates and returns
        /// how many of the tile's flower slots bloom.
        /// </summary>
        public static int FlowerRichnessAt(int seed, int tx, int ty)
            => FlowerRichnessAt(seed, tx, ty, out _);

        /// <summary>
        /// Richness plus how many flower slots the tile attempted.
        /// </summary>
        public static int FlowerRichnessAt(int seed, int tx, int ty, out int attempts)
        {
            attempts = 0;
            float tv0 = FlowerTileHash(tx, ty);
            // These gates repeat EmitTile's in a different order. Water and cave depth are sampled
            // with RenderHeightAt at the tile corner, not the cached grid. The result only counts
            // slots and does not check farm thinning or buffer caps.
            if (tv0 <= FLOWER_TV_GATE) return 0;
            if (PathMask.Coverage(tx + 0.5f, ty + 0.5f) > TILE_PATH_CUT) return 0;
            float clearF = ClearingMap.GrassFactor(tx + 0.5f, ty + 0.5f);
            if (clearF <= 0f) return 0;
            if (ClearingMap.FarmGrassFactor(tx, ty) <= 0.001f) return 0;

            GetDensity(WorldGen.BiomeAt(seed, tx, ty), out _, out int flower);
            if (flower <= 0) return 0;
            // Water gate: no supply over water.
            if (FenleZo.World.WorldGen.RenderHeightAt(seed, tx, ty) < TILE_WATER_MARGIN) return 0;
            // Caves hold no flora.
            if (FenleZo.World.WorldGen.CaveMouthDepthAt(seed, tx, ty) > TILE_CAVE_DEPTH) return 0;
            // Same flower roll as the emit; each slot tests its OWN bloom hash against
            // the season's bloom bin. attempts stays the unthresholded slot count.
            int n = FlowerCountForTile(tv0, flower);
            attempts = n;
            int bin = GrassSeason.BloomBin;
            // 64 means no snow, so every slot blooms. 0 means everything is snowed over.
            if (bin >= 64) return n;                      // snow off: full supply
            if (bin <= 0) return 0;                       // full snow: the world is bare
            int richness = 0;
            for (int i = 0; i < n; i++)
                if (GrassSnowField.Bin(FlowerBloomHash(tx, ty, i)) < bin) richness++;
            return richness;
        }

        /// <summary>
        /// The first bloom-passing, farm-passing slot of a supply tile, starting at the
        /// slot picked by <paramref name="sel"/>, as the slot's exact world XZ.
        /// False when the tile has no supply.
        /// </summary>
        public static bool TryFlowerSpot(int seed, int tx, int ty, float sel, out float wx, out float wz)
        {
            wx = wz = 0f;
            if (FlowerRichnessAt(seed, tx, ty, out int n) <= 0) return false;
            // Unreachable once richness is positive, because attempts is then also positive. Kept
            // as a guard before the n-1 clamp.
            if (n <= 0) return false;
            float farmF = ClearingMap.FarmGrassFactor(tx, ty);
            int bin = GrassSeason.BloomBin;
            // sel in 0..1 picks the starting slot. The walk then wraps around, so any valid slot
            // can be found from any start. For example, sel=0.6 with n=5 starts at slot 3.
            int start = Mathf.Clamp((int)(sel * n), 0, n - 1);
            for (int k = 0; k < n; k++)
            {
                int i = start + k;
                if (i >= n) i -= n;
                if (farmF < 1f && FlowerFarmHash(tx, ty, i) > farmF) continue;
                if (bin < 64 && GrassSnowField.Bin(FlowerBloomHash(tx, ty, i)) >= bin) continue;
                // These must match the fv1 and fv3 keys in EmitTile so the spot lands exactly on a
                // rendered flower.
                float fv1 = TerrainPalette.TileVariance(tx * 13 + i * 29 + 5, ty * 17 - i * 11 - 3);
                float fv3 = TerrainPalette.TileVariance(tx * 7 + i * 41, ty * 5 - i * 19);
                FlowerXZ(tx, ty, fv1, fv3, out wx, out wz);
                return true;
            }
            return false;
        }

        // One density table (grass, flower) per biome, shared by emit and the supply query.
        static void GetDensity(BiomeType b, out int grass, out int flower)
        {
            switch (b)
            {
                case BiomeType.FlowerField:          grass = 3; flower = 2; break; // vivid dense blooms
                case BiomeType.MysticForest:         grass = 2; flower = 2; break;
                case BiomeType.NorthWoods:           grass = 2; flower = 1; break; // thin blooms
                case BiomeType.GoldenGrassland:      grass = 1; flower = 0; break; // dry gold
                case BiomeType.BorealForest:         grass = 1; flower = 0; break;
                case BiomeType.BarePlains:           grass = 0; flower = 0; break;
                case BiomeType.MagicalForest:        grass = 1; flower = 1; break;
                default:                             grass = 0; flower = 0; break;
            }
        }

        // Per-biome color pools (0..1). Grass stays naturalistic per biome flavor.
        static void GrassColorForBiome(BiomeType b, float tv, out float r, out float g, out float bl)
        {
            switch (b)
            {
                case BiomeType.FlowerField:
                    r = 0.44f + tv * 0.07f;
                    g = 0.51f + tv * 0.06f;
                    bl = 0.33f + tv * 0.04f;
                    break;
                case BiomeType.MysticForest:
                    r = 0.39f + tv * 0.06f;
                    g = 0.47f + tv * 0.05f;
                    bl = 0.30f + tv * 0.04f;
                    break;
                case BiomeType.NorthWoods:
                    r = 0.42f + tv * 0.06f;
                    g = 0.50f + tv * 0.05f;
                    bl = 0.32f + tv * 0.04f;
                    break;
                case BiomeType.BorealForest:        // desaturated sage
                    r = 0.6f + tv * 0.05f;
                    g = 0.68f + tv * 0.05f;
                    bl = 0.58f + tv * 0.05f;
                    break;
                case BiomeType.GoldenGrassland:     // ochre dry grass
                    r = 0.78f + tv * 0.08f;
                    g = 0.62f + tv * 0.07f;
                    bl = 0.4f + tv * 0.05f;
                    break;
                default:
                    r = 0.54f; g = 0.66f; bl = 0.43f;
                    break;
            }
        }

        /// <summary>
        /// Colors are linear 0..1 RGB. The index comes from fv2, so adding entries changes the
        /// color of existing flowers.
        /// </summary>
        static readonly Vector3[] FLOWER_COLORS = new Vector3[]
        {
            new Vector3(1.0f, 0.72f, 0.82f), new Vector3(0.98f, 0.6f, 0.72f), new Vector3(1.0f, 0.92f, 0.62f),
            new Vector3(1.0f, 1.0f, 0.97f), new Vector3(0.82f, 0.66f, 0.98f), new Vector3(0.72f, 0.62f, 0.95f),
            new Vector3(0.7f, 0.84f, 1.0f),
        };

        readonly float[] _h = new float[HG * HG];
        /// <summary>
        /// 33000 is the tuft capacity per cell. _sk must have the same length, and _sort must hold
        /// at least a quarter of it.
        /// </summary>
        readonly Matrix4x4[] _gm        = new Matrix4x4[33000];
        /// <summary>
        /// The flower arrays _f, _fk and _fsort must all share this capacity.
        /// </summary>
        readonly FlowerInstance[] _f    = new FlowerInstance[4000];
        readonly byte[] _sk             = new byte[33000];
        readonly int[] _cum             = new int[65 * SNOW_STRATA];
        readonly int[] _bin             = new int[64];
        readonly Matrix4x4[] _sort      = new Matrix4x4[33000 / 4 + 4];
        readonly byte[] _fk             = new byte[4000];
        readonly int[] _fcum            = new int[65];
        readonly FlowerInstance[] _fsort = new FlowerInstance[4000];
    }

    /// <summary>
    /// Displacer positions uploaded to global shader arrays every frame; up to
    /// 8 "trampled grass" displacers per frame.
    /// </summary>
    public static class GrassDisplacers
    {
        public const int MAX = 8;
        public const string PROP_DISP = "_RF_GrassDisp";
        public const string PROP_DISP_N = "_RF_GrassDispN";
        public const string PROP_CLEAR = "_RF_GrassClear";
        public const string PROP_TOPDOWN = "_RF_GrassTopDown";

        // Shader property ids.
        static readonly int ID_Disp   = Shader.PropertyToID(PROP_DISP);
        static readonly int ID_DispN  = Shader.PropertyToID(PROP_DISP_N);
        static readonly int ID_Clear  = Shader.PropertyToID(PROP_CLEAR);
        static readonly int ID_TopDown = Shader.PropertyToID(PROP_TOPDOWN);
        static readonly Vector4[] _arr = new Vector4[MAX];
        static int _n;

        /// <summary>Reset for a new frame; pairs with CommitFrame after all displacers are pushed.</summary>
        public static void BeginFrame() => _n = 0;

        /// <summary>Add one displacer (position + bend radius + strength, up to MAX).</summary>
        public static void Push(float x, float z, float radius, float strength)
        {
            // A non-positive radius is skipped because CommitFrame uses a radius of −1 to mark
            // unused slots.
            if (_n >= MAX || radius <= 0) return;
            _arr[_n++] = new Vector4(x, z, radius, strength);
        }

        /// <summary>Upload the pushed displacers and their count as global shader arrays.</summary>
        public static void CommitFrame()
        {
            // Unused slots are padded with radius −1 every frame, so displacers from the last
            // frame do not linger in the array.
            for (int i = _n; i < MAX; i++)
                _arr[i] = new Vector4(0, 0, -1f, 0);
            Shader.SetGlobalVectorArray(ID_Disp, _arr);
            Shader.SetGlobalFloat(ID_DispN, _n);
        }

        /// <summary>Arm the clearing ring: center x,z, radius and progress.</summary>
        public static void SetClearRing(float x, float z, float radius, float progress)
            => Shader.SetGlobalVector(ID_Clear, new Vector4(x, z, radius, progress));

        /// <summary>Disable the clearing ring (radius −1).</summary>
        public static void ClearRingOff()
            => Shader.SetGlobalVector(ID_Clear, new Vector4(0, 0, -1f, 0));

        /// <summary>Top-down flatten weight (clamped to 0..1) for the grass shader.</summary>
        public static void SetTopDown(float t)
            => Shader.SetGlobalFloat(ID_TopDown, Mathf.Clamp01(t));
    }
}
