/*
 * Keeps a 32 m square of ground around the player as two byte planes, footprint depth in R and
 * puddle level in G, and publishes them as one RG16 global texture with the window and weather
 * values beside it. Each Update first places or slides the window, then publishes globals, fades
 * footprints and may stamp a new step. It ends with one Flush that uploads the union of every
 * region marked dirty during the call. The per-tile maxima let Decay skip empty tiles, and a grid
 * of tile-corner puddle samples is interpolated into the G texels. Sliding the window shifts the
 * texels, tile maxima and puddle corners by the same whole number of tiles, so all three stay
 * aligned.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 땅에 남는 발자국과 웅덩이 채널.
    ///
    /// 플레이어를 따라가는 32 m 창(1024×1024 texel, texel 0.03125 m) 하나를 RG16 텍스처로 올린다.
    /// R=발자국 깊이, G=웅덩이 수위. 32 texel 타일마다 R 의 최댓값을 들고 있어 감쇠 때 빈 타일을 건너뛴다.
    /// 바뀐 영역만 스테이징 텍스처에서 CopyTexture 하고, 부분 복사를 못 하거나 영역이 넓으면 전체를 올린다.
    ///
    /// 전역 값:
    ///   _RF_ImprintTex    R=발자국, G=웅덩이.
    ///   _RF_ImprintWin    (창 원점 x, 창 원점 z, texel 크기, 1).
    ///   _RF_GroundWeather (진흙, 쌓인 눈, texel 크기, 웅덩이 채널 0|1).
    ///   _RF_SeasonParams  (계절, 계절 온기, 계절 진행도, 쌓인 눈).
    ///
    /// 감쇠: 눈이 오면 초당 8, 진흙·눈이 있으면 0.55, 아니면 3 단계씩 옅어진다.
    /// 땅이 무르고 발이 땅에 붙어 있을 때 0.52 m 마다 좌우 발을 번갈아 찍는다.
    /// </summary>
    internal sealed class GroundImprintFx : IDisposable
    {

        /// <summary>
        /// Property IDs are resolved once; Dispose zeroes only the window and weather vectors.
        /// </summary>
        static readonly int ID_Tex    = Shader.PropertyToID("_RF_ImprintTex");
        static readonly int ID_Win    = Shader.PropertyToID("_RF_ImprintWin");
        static readonly int ID_Params = Shader.PropertyToID("_RF_GroundWeather");
        static readonly int ID_Season = Shader.PropertyToID("_RF_SeasonParams");
        const int RES = 1024;                                     // 창 한 변의 texel 수.
        const float SPAN = 32f;                                   // 창 한 변(m).
        const float PIXEL = 0.03125f;                             // texel 크기(m).
        const int TILE = 32;                                      // 타일 한 변의 texel 수.
        const int TILES = RES / TILE;                             // 32.
        const float TILE_SPAN = SPAN / TILES;                     // 1 m.
        const float SHIFT_MARGIN = 8f;                            // 중심이 가장자리 8 m 안으로 들어오면 창을 옮긴다.
        const float STEP_DISTANCE = 0.52f;                        // 발 하나를 찍는 간격.
        const float STANCE_HALF_W = 0.085f;                       // 두 발 사이 절반.
        const float TOE_OUT = 0.1f;                               // 발끝이 바깥으로 벌어지는 각(rad).
        const float SOLE_HALF_W = 0.075f;   // 발바닥 반폭.
        const float SOLE_HALF_L = 0.15f;    // 발바닥 반길이.
        Texture2D _tex;            // RG16. R=발자국, G=웅덩이.
        Texture2D _stage;          // 부분 업로드용 스테이징 텍스처.
        const int PUD_N = TILES + 1;     // 웅덩이 격자: 타일 모서리 33×33.
        float _ox, _oz;            // 창 원점(m, 타일 단위로 맞춘다).
        float _lastX, _lastZ;      // 마지막 찍은 곳
        /// <summary>
        /// Fractional decay steps left over between frames; only whole steps are applied.
        /// </summary>
        float _decayAccum;
        /// <summary>
        /// _stepReady stays false until the first player position has been recorded as the step
        /// origin.
        /// </summary>
        bool _windowReady, _stepReady;
        /// <summary>
        /// Flipped before every stamp so successive steps land on alternate sides.
        /// </summary>
        bool _left;
        /// <summary>
        /// True when G holds baked puddle data; SyncPuddleChannel compares it with PuddleChannel to
        /// detect a toggle.
        /// </summary>
        bool _pudBaked;

        /// <summary>G 채널(웅덩이)을 채울지 여부.</summary>
        public static bool PuddleChannel = true;
        /// <summary>
        /// FRAC[k] = (k+0.5)/32 is the centre of texel k inside a 32-texel tile as a 0..1 weight,
        /// e.g. FRAC[0]=0.015625 and FRAC[31]=0.984375.
        /// </summary>
        static readonly float[] FRAC = BuildFrac();
        /// <summary>
        /// Read once; without basic CopyTexture support, Flush always falls back to UploadAll.
        /// </summary>
        static readonly bool CanCopyRegion = (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) != 0;
        static float[] BuildFrac()
        {
            var f = new float[TILE]; for (int i = 0; i < TILE; i++) f[i] = (i + 0.5f) / SPAN;
            return f;
        }
        /// <summary>
        /// After ClearDirty, _dx1 is int.MinValue and _dx0 is int.MaxValue, so this is false until
        /// some MarkDirty call.
        /// </summary>
        bool HasDirty => _dx1 >= _dx0;
        /// <summary>
        /// Row-major, index y*RES+x, with x measured along world X from _ox and y along world Z
        /// from _oz.
        /// </summary>
        readonly byte[] _pixels = new byte[RES * RES];   // R = 발자국
        readonly byte[] _pud    = new byte[RES * RES];   // G = 웅덩이
        /// <summary>
        /// Used as an upper bound; zero means the tile has no footprint texels and Decay skips it.
        /// </summary>
        readonly byte[] _tileMax = new byte[TILES * TILES]; // 타일별 R 최댓값.
        readonly byte[] _tileScratch = new byte[TILES * TILES];
        /// <summary>
        /// 33 corners per side because bilinear filling of 32 tiles needs a sample on both edges of
        /// every tile.
        /// </summary>
        readonly byte[] _pudTile = new byte[PUD_N * PUD_N];   // 타일 모서리마다 웅덩이 수위.
        readonly byte[] _pudScratch = new byte[PUD_N * PUD_N];     // 창 이동 때 쓰는 임시.
        /// <summary>
        /// Inclusive texel bounds of the region to upload next; empty when the min exceeds the max.
        /// </summary>
        int _dx0 = int.MaxValue, _dy0 = int.MaxValue;
        int _dx1 = int.MinValue, _dy1 = int.MinValue;
        public GroundImprintFx()
        {
            // Linear, no mip chain: RES*RES texels of two bytes each, matching the interleave in
            // Flush and UploadAll.
            _tex = new Texture2D(RES, RES, TextureFormat.RG16, false, true)
            {
                name = "RF Ground Imprints (RG16)",
                wrapMode = TextureWrapMode.Clamp,        // 창 밖으로 반복하지 않는다.
                filterMode = FilterMode.Bilinear,        // 발자국 경계를 부드럽게.
                anisoLevel = 0,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Uploads the all-zero planes and clears the dirty region; the window is only placed
            // later, so the texture starts empty.
            UploadAll();
            Shader.SetGlobalTexture(ID_Tex, _tex);
            // 창은 첫 Update 에서 잡는다.
        }

        public void Dispose()
        {
            // A zero weather vector also sets the puddle-channel flag in w to 0.
            Shader.SetGlobalVector(ID_Win, Vector4.zero);
            Shader.SetGlobalVector(ID_Params, Vector4.zero);
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            _tex = null; _stage = null;
        }

        /// <summary>
        /// Order matters: the window is placed before globals and stamps so both use the current
        /// origin, and Flush comes last so every change in this call is uploaded together.
        /// </summary>
        public void Update(FenleZo.Sim.Sim sim, float dt)
        {
            if (sim == null || sim.Player == null) return;
            var p = sim.Player;
            // The player's Y coordinate is used as world Z.
            float x = p.X, z = p.Y;
            EnsureWindow(sim, x, z);

            float mud = sim.Mud;
            float snow = sim.SnowDepth;
            bool snowingNow = sim.IsSnowingNow();
            Shader.SetGlobalVector(ID_Win, new Vector4(_ox, _oz, PIXEL, 1f));
            SyncPuddleChannel(sim);

            float pudCh = _pudBaked ? 1f : 0f; // CPU가 채우지 않은 채널은 0으로 알린다.
            Shader.SetGlobalVector(ID_Params, new Vector4(mud, snow, PIXEL, pudCh));
            Shader.SetGlobalVector(ID_Season, new Vector4((float)sim.Season, FenleZo.Sim.Climate.SeasonWarmth(sim.Time.DayFloat), FenleZo.Sim.Climate.SeasonProgress(sim.Time.DayFloat), snow));

            // 눈이 오는 동안에는 빨리 덮이고, 무른 땅에서는 오래 남는다.
            float rate = snowingNow ? 8f : (mud > 0.15f || snow > 0.08f ? 0.55f : 3f);
            // Example: at rate 3 and dt 0.1 the accumulator grows by 0.3 per frame; on the fourth
            // frame it reaches 1.2, Decay(1) runs and 0.2 carries over. Negative dt adds nothing.
            _decayAccum += Mathf.Max(0f, dt) * rate;
            int whole = Mathf.FloorToInt(_decayAccum);
            if (whole > 0)
            {
                _decayAccum -= whole;
                // The clamp keeps the byte cast from wrapping after a very long dt.
                Decay((byte)Mathf.Min(255, whole));
            }

            // ── 발자국: 발이 지면에 붙어 있는 동안, 거리가 찰 때마다 좌우를 번갈아 ──
            bool grounded = p.JumpZ <= 0.025f && Mathf.Abs(p.JumpVel) <= 0.05f && p.JumpWind <= 0f;
            bool soft = mud > 0.14f || snow > 0.06f;
            // The first call only records the start point, so no step is stamped on the first
            // frame.
            if (!_stepReady) { _lastX = x; _lastZ = z; _stepReady = true; }
            else if (grounded && soft)
            {
                float dx = x - _lastX, dz = z - _lastZ;
                // Compares squared distances to avoid a square root: 0.52² = 0.2704.
                if (dx * dx + dz * dz >= STEP_DISTANCE * STEP_DISTANCE)
                {
                    // When _left is true the side sign is -1, otherwise +1.
                    _left = !_left;
                    Stamp(x, z, p.Facing, _left ? -1f : 1f);
                    _lastX = x; _lastZ = z;
                }
            }
            else if (!grounded) { _lastX = x; _lastZ = z; } // 공중에서는 착지한 자리부터 다시 잰다
            Flush();
        }

        // 창은 플레이어가 가장자리 안쪽 여유를 벗어날 때만 타일 단위로 옮긴다.
        void EnsureWindow(FenleZo.Sim.Sim sim, float x, float z)
        {
            if (!_windowReady)
            {
                // Snap floors to whole metres, e.g. x=10.7 gives Snap(-5.3) = -6 as the origin.
                _ox = Snap(x - SPAN / 2f); _oz = Snap(z - SPAN / 2f);
                _windowReady = true;
                if (PuddleChannel) { BakePuddleTiles(sim, 0, TILES, 0, TILES); BakePuddleTexels(0, 0, RES - 1, RES - 1); _pudBaked = true; }
                MarkDirty(0, 0, RES - 1, RES - 1);
                return;
            }
            // Inside the central 16 m square, between 8 and 24 m from the origin on both axes, the
            // window stays put.
            if (x >= _ox + SHIFT_MARGIN && x <= _ox + SPAN - SHIFT_MARGIN && z >= _oz + SHIFT_MARGIN && z <= _oz + SPAN - SHIFT_MARGIN) return;
            float nox = Snap(x - SPAN / 2f), noz = Snap(z - SPAN / 2f);
            // Example: _ox=0 and the player reaches x=24.4, so nox=Snap(8.4)=8 and stx=8; texels
            // move by 256 and old column i+256 becomes column i. Rounding absorbs float error
            // between two whole-metre origins.
            int stx = Mathf.RoundToInt((nox - _ox) / TILE_SPAN), stz = Mathf.RoundToInt((noz - _oz) / TILE_SPAN);
            _ox = nox; _oz = noz;
            // If re-snapping leaves the origin unchanged, no buffer is moved.
            if (stx == 0 && stz == 0) return;

            // Texels, tile maxima and puddle data are shifted by the same tile count, and the
            // whole window is then marked dirty, which Flush turns into a full upload.
            ShiftPixels(stx * TILE, stz * TILE);
            ShiftTiles(stx, stz);
            ShiftPuddle(sim, stx, stz);
            MarkDirty(0, 0, RES - 1, RES - 1); // 창 전체 재업로드
        }

        // 창 이동 때 웅덩이 격자와 G 채널도 옮기고, 새로 드러난 가장자리만 다시 굽는다.
        void ShiftPuddle(FenleZo.Sim.Sim sim, int stx, int stz)
        {
            // Nothing to move when the G channel is not baked.
            if (!_pudBaked) return;
            // 타일 격자
            System.Array.Clear(_pudScratch, 0, _pudScratch.Length);
            for (int j = 0; j < PUD_N; j++)
            {
                // Same source-index rule as ShiftTiles; corners with no source stay 0 until they
                // are re-baked below.
                int sj = j + stz;
                if (sj < 0 || sj >= PUD_N) continue;
                int row = j * PUD_N, srow = sj * PUD_N;
                for (int i = 0; i < PUD_N; i++)
                {
                    int si = i + stx;
                    if (si < 0 || si >= PUD_N) continue;
                    _pudScratch[row + i] = _pudTile[srow + si];
                }
            }
            System.Buffer.BlockCopy(_pudScratch, 0, _pudTile, 0, _pudTile.Length);
            // 화소
            ShiftPlane(_pud, stx * TILE, stz * TILE);
            // 새로 드러난 타일 열·행
            int ax = Mathf.Min(Mathf.Abs(stx), PUD_N), az = Mathf.Min(Mathf.Abs(stz), PUD_N);
            // The shift in tiles is clamped to PUD_N, so a jump of a whole window or more re-bakes
            // every corner. A positive stx exposes the high-index columns, e.g. stx=2 re-bakes
            // corner columns 31..32 for all rows.
            if (ax > 0) { int i0 = stx > 0 ? PUD_N - ax : 0; BakePuddleTiles(sim, i0, i0 + ax - 1, 0, TILES); }
            if (az > 0) {
                int j0 = stz > 0 ? PUD_N - az : 0; BakePuddleTiles(sim, 0, TILES, j0, j0 + az - 1); }
            // 텍셀: 보간이 바뀐 가장자리 한 타일까지 다시 굽는다.
            int pxN = Mathf.Min(Mathf.Abs(stx) * TILE + TILE, RES), pyN = Mathf.Min(Mathf.Abs(stz) * TILE + TILE, RES);
            // Example: stx=2 gives pxN=96 and px0=928, so texels 928..1023 (tiles 29–31) are
            // refilled, covering the 64 exposed columns plus one tile on the inner side.
            if (pxN > 0) { int px0 = stx > 0 ? RES - pxN : 0; BakePuddleTexels(px0, 0, px0 + pxN - 1, RES - 1); }
            if (pyN > 0) { int py0 = stz > 0 ? RES - pyN : 0; BakePuddleTexels(0, py0, RES - 1, py0 + pyN - 1); }
        }

        // PuddleChannel 이 바뀌면 G 채널을 새로 굽거나 비운다.
        void SyncPuddleChannel(FenleZo.Sim.Sim sim)
        {
            // Does nothing before the window exists, since EnsureWindow does the first bake.
            if (!_windowReady || _pudBaked == PuddleChannel) return;
            if (PuddleChannel)
            {
                BakePuddleTiles(sim, 0, TILES, 0, TILES);
                BakePuddleTexels(0, 0, RES - 1, RES - 1);
            }
            else
            {
                System.Array.Clear(_pudTile, 0, _pudTile.Length);
                System.Array.Clear(_pud, 0, _pud.Length);
            }
            _pudBaked = PuddleChannel;
            // A toggle changes every G texel, so the whole texture is re-uploaded.
            MarkDirty(0, 0, RES - 1, RES - 1);
        }

        // 타일 모서리마다 Sim 의 웅덩이 수위를 읽는다.
        void BakePuddleTiles(FenleZo.Sim.Sim sim, int i0, int i1, int j0, int j1)
        {
            if (sim == null) return;
            // Because the origin is snapped to whole metres and a tile is 1 m wide, corner (i,j)
            // lies at integer world cell (bx+i, bz+j).
            int bx = Mathf.FloorToInt(_ox), bz = Mathf.FloorToInt(_oz);
            for (int j = j0; j <= j1; j++)
            {
                int row = j * PUD_N;
                for (int i = i0; i <= i1; i++)
                {
                    float v = PuddleChannel ? sim.PuddleLevelAt(bx + i, bz + j) : 0f;
                    // A level of 0..1 becomes 0..255, e.g. 0.5 gives 128; values outside that
                    // range are clamped.
                    _pudTile[row + i] = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
                }
            }
        }

        // [px0,px1]×[py0,py1] 의 텍셀을 타일 모서리 값의 쌍선형 보간으로 채운다.
        void BakePuddleTexels(int px0, int py0, int px1, int py1)
        {
            for (int py = py0; py <= py1; py++)
            {
                // j is the tile row and fy the vertical weight; row r1 is the next corner row,
                // which always exists because PUD_N = TILES+1.
                int j = py / TILE; float fy = FRAC[py % TILE];
                int r0 = j * PUD_N, r1 = r0 + PUD_N;
                int rowOut = py * RES;
                // Visits only the tiles overlapping [px0,px1]; the span inside each tile is
                // clipped to that range below.
                for (int i = px0 / TILE, iEnd = px1 / TILE; i <= iEnd; i++)
                {
                    float v00 = _pudTile[r0 + i], v10 = _pudTile[r0 + i + 1];
                    float v01 = _pudTile[r1 + i], v11 = _pudTile[r1 + i + 1];
                    float b0 = v00 + (v01 - v00) * fy;
                    // b0 is the left-edge value at this texel row and dx the difference to the
                    // right edge, so each texel gets b0+dx*FRAC, rounded by the +0.5.
                    float dx = v10 + (v11 - v10) * fy - b0;
                    int sxS = i * TILE, sxE = sxS + TILE - 1;
                    if (sxS < px0) sxS = px0; if (sxE > px1) sxE = px1;
                    // Example: with left corners 0 and right corners 255, texel 0 of the tile gets
                    // 4 and texel 31 gets 251.
                    for (int px = sxS; px <= sxE; px++) _pud[rowOut + px] = (byte)(b0 + dx * FRAC[px % TILE] + 0.5f);
                }
            }
        }

        void ShiftPixels(int sx, int sz) { ShiftPlane(_pixels, sx, sz); }

        static void ShiftPlane(byte[] plane, int sx, int sz)
        {
            // Shifts of a full width or more leave no surviving texel, so the plane is simply
            // cleared.
            if (sx <= -RES || sx >= RES || sz <= -RES || sz >= RES) { System.Array.Clear(plane, 0, plane.Length); return; }
            int copyW = RES - System.Math.Abs(sx), srcX = sx >= 0 ? sx : 0, dstX = sx >= 0 ? 0 : -sx;
            // With sz ≥ 0, row y reads the later row y+sz, so walking upward reads each source
            // before it is overwritten; negative sz walks downward for the same reason.
            if (sz >= 0) { for (int y = 0; y < RES; y++) ShiftRow(plane, y, y + sz, srcX, dstX, copyW, sx); }
            else { for (int y = RES - 1; y >= 0; y--) ShiftRow(plane, y, y + sz, srcX, dstX, copyW, sx); } // 겹치지 않게 역방향
        }

        static void ShiftRow(byte[] plane, int ny, int oy, int srcX, int dstX, int copyW, int sx)
        {
            int row = ny * RES;
            // The uint cast rejects both negative and too-large source rows in one compare; such
            // rows are cleared.
            if ((uint)oy >= RES) { System.Array.Clear(plane, row, RES); return; }
            System.Buffer.BlockCopy(plane, oy * RES + srcX, plane, row + dstX, copyW);
            // Clears the columns exposed by the horizontal shift, at the right end for positive sx
            // and the left end otherwise.
            if (sx > 0) System.Array.Clear(plane, row + copyW, sx);
            else if (sx < 0) System.Array.Clear(plane, row, -sx);
        }

        void ShiftTiles(int stx, int stz)
        {
            // Writing into scratch keeps moved entries from being read back as sources; tiles with
            // no source stay 0.
            System.Array.Clear(_tileScratch, 0, _tileScratch.Length);
            for (int j = 0; j < TILES; j++)
            {
                int sj = j + stz;
                if (sj < 0 || sj >= TILES) continue;
                int row = j * TILES, srow = sj * TILES;
                for (int i = 0; i < TILES; i++)
                {
                    int si = i + stx;
                    if (si < 0 || si >= TILES) continue;
                    _tileScratch[row + i] = _tileMax[srow + si];
                }
            }
            System.Buffer.BlockCopy(_tileScratch, 0, _tileMax, 0, _tileMax.Length);
        }

        // 모든 타일의 R 을 d 만큼 줄이고 타일 최댓값을 다시 구한다.
        void Decay(byte d)
        {
            for (int j = 0; j < TILES; j++)
                for (int i = 0; i < TILES; i++)
                {
                    int t = j * TILES + i;
                    byte tm = _tileMax[t];
                    if (tm == 0) continue; // 빈 타일
                    int bx = i * TILE, by = j * TILE;
                    // If the tile maximum is at most d, every texel would reach zero, so the tile
                    // is cleared without a per-texel scan.
                    if (tm <= d)
                    {
                        for (int dy = 0; dy < TILE; dy++) System.Array.Clear(_pixels, (by + dy) * RES + bx, TILE);
                        _tileMax[t] = 0;
                        MarkDirty(bx, by, bx + TILE - 1, by + TILE - 1);
                        continue;
                    }
                    // Recomputes the exact maximum, which can lower the bound left by Stamp.
                    byte nm = 0;
                    for (int dy = 0; dy < TILE; dy++)
                    {
                        int row = (by + dy) * RES + bx;
                        for (int k = row; k < row + TILE; k++)
                        {
                            byte v = _pixels[k];
                            if (v == 0) continue;
                            // Subtraction saturates at zero instead of wrapping.
                            byte nv = v > d ? (byte)(v - d) : (byte)0;
                            _pixels[k] = nv;
                            if (nv > nm) nm = nv;
                        }
                    }
                    _tileMax[t] = nm;
                    // Every non-empty tile is marked dirty, so widespread prints can push Flush
                    // into a full upload.
                    MarkDirty(bx, by, bx + TILE - 1, by + TILE - 1);
                }
        }

        // 발자국 하나: 뒤꿈치·발바닥·앞발 세 타원을 겹친 모양을 R 에 최댓값으로 찍는다.
        void Stamp(float x, float z, float facing, float sideSign)
        {
            // Facing is in radians; (cos, sin) is the walking direction in the XZ plane.
            float fdx = Mathf.Cos(facing), fdz = Mathf.Sin(facing);
            // The foot centre is pushed 0.085 m along the normal (-fdz, fdx), to one side or the
            // other by sideSign.
            float cx = x + (-fdz * sideSign * STANCE_HALF_W);            // facing 좌측 법선
            float cz = z + ( fdx * sideSign * STANCE_HALF_W);
            // The toe is turned 0.1 rad, with the turn's sign following the side.
            float fa = facing + TOE_OUT * sideSign;
            float fwx = Mathf.Cos(fa), fwz = Mathf.Sin(fa);              // 발 앞 방향
            float wlx = -fwz, wlz = fwx;                              // 발 가로축

            // The box is a square of ±SOLE_HALF_L around the centre, about 10 texels each way,
            // clipped to the window.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((cx - SOLE_HALF_L - _ox) / PIXEL));
            int i1 = Mathf.Min(RES - 1, Mathf.CeilToInt((cx + SOLE_HALF_L - _ox) / PIXEL));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((cz - SOLE_HALF_L - _oz) / PIXEL));
            int j1 = Mathf.Min(RES - 1, Mathf.CeilToInt((cz + SOLE_HALF_L - _oz) / PIXEL));
            // The box lies wholly outside the window.
            if (i1 < i0 || j1 < j0) return;

            byte peak = 0;
            for (int j = j0; j <= j1; j++)
            {
                // wx and wz are the offsets from the foot centre to this texel's centre, in
                // metres.
                float wz = _oz + (j + 0.5f) * PIXEL - cz;
                int row = j * RES;
                for (int i = i0; i <= i1; i++)
                {
                    float wx = _ox + (i + 0.5f) * PIXEL - cx;
                    // Foot-local coordinates: u runs across the width, v runs from heel (-1) to
                    // toe (+1).
                    float u = (wx * wlx + wz * wlz) / SOLE_HALF_W;     // 가로
                    float v = (wx * fwx + wz * fwz) / SOLE_HALF_L;     // 세로(앞)
                    // Heel, arch and forefoot lobes are centred at v = -0.62, -0.12 and 0.40; the
                    // arch has weight 0.46, so it is shallower. Overlaps keep the maximum.
                    float a = Lobe(u, v, -0.62f, 0.78f, 0.34f, 1f);
                    a = Mathf.Max(a, Lobe(u, v, -0.12f, 0.60f, 0.42f, 0.46f));
                    a = Mathf.Max(a, Lobe(u, v,  0.40f, 1.00f, 0.58f, 0.95f));
                    if (a <= 0f) continue;

                    byte add = (byte)Mathf.RoundToInt(a * 255f);
                    if (add == 0) continue;
                    int idx = row + i;
                    // Overlapping prints keep the deeper value instead of adding up.
                    if (add > _pixels[idx]) _pixels[idx] = add;
                    if (add > peak) peak = add;
                }
            }
            if (peak == 0) return;
            MarkDirty(i0, j0, i1, j1);
            // Every tile the box touches is raised to the stamp's peak, even where its own texels
            // got less; this is why _tileMax is only an upper bound.
            for (int j = j0 / TILE; j <= j1 / TILE; j++)
            {
                int row = j * TILES;
                for (int i = i0 / TILE; i <= i1 / TILE; i++)
                    if (peak > _tileMax[row + i]) _tileMax[row + i] = peak;
            }
        }

        // 타원 하나: 안쪽에서만 값이 있고 가장자리로 갈수록 줄어든다.
        static float Lobe(float u, float v, float vc, float rw, float rl, float w)
        {
            // nu and nv are normalized elliptical offsets; r2 is 1 minus the squared distance and
            // is positive only inside the ellipse.
            float nu = u / rw, nv = (v - vc) / rl;
            float r2 = 1f - (nu * nu + nv * nv);
            if (r2 <= 0f) return 0f;
            // Full weight holds while the squared distance is at most about 0.47 (the inner ~69%
            // of the radius), then drops linearly in r2, e.g. squared distance 0.75 gives 0.475·w.
            return w * Mathf.Min(1f, r2 * 1.9f);
        }

        void MarkDirty(int x0, int y0, int x1, int y1)
        {
            // Grows the dirty region to the union of all marked areas.
            if (x0 < _dx0) _dx0 = x0;
            if (y0 < _dy0) _dy0 = y0;
            if (x1 > _dx1) _dx1 = x1;
            if (y1 > _dy1) _dy1 = y1;
        }

        void ClearDirty() { _dx0 = _dy0 = int.MaxValue; _dx1 = _dy1 = int.MinValue; }

        void Flush()
        {
            if (_tex == null || !HasDirty) return;
            // The bounds are inclusive, hence the +1. A region of more than 262144 texels
            // (512×512, a quarter of the texture) goes out in one full upload instead.
            int x = _dx0, y = _dy0, w = _dx1 - _dx0 + 1, h = _dy1 - _dy0 + 1;
            // 부분 복사를 못 하거나 영역이 넓으면 통째로 올린다.
            if (!CanCopyRegion || (long)w * h > 262144L) { UploadAll(); return; }
            // The stage is reused when it is large enough; otherwise it is recreated at
            // power-of-two size, e.g. 20×37 becomes 32×64.
            if (_stage == null || _stage.width < w || _stage.height < h)
            {
                if (_stage != null) UnityEngine.Object.Destroy(_stage);
                _stage = new Texture2D(Mathf.NextPowerOfTwo(w), Mathf.NextPowerOfTwo(h), TextureFormat.RG16, false, true)
                {
                    hideFlags = HideFlags.HideAndDontSave, name = "RF_ImprintStage"
                };
            }
            var buf = _stage.GetRawTextureData<byte>();
            int stride = _stage.width;
            for (int r = 0; r < h; r++)
            {
                int src = (y + r) * RES + x;
                // RG16 raw data stores R then G for each texel, so a stage row spans width*2
                // bytes.
                int dst = r * stride * 2;
                for (int c = 0; c < w; c++)
                {
                    buf[dst + c * 2] = _pixels[src + c];
                    buf[dst + c * 2 + 1] = _pud[src + c];
                }
            }
            // Applies the CPU bytes to the stage texture before the GPU copy reads from it.
            _stage.Apply(false, false);
            // Copies w×h texels from the stage's corner into _tex at (x,y).
            Graphics.CopyTexture(_stage, 0, 0, 0, 0, w, h, _tex, 0, 0, x, y);
            ClearDirty();
        }

        void UploadAll()
        {
            if (_tex == null) return;
            var buf = _tex.GetRawTextureData<byte>();
            // Interleaves the whole R and G planes into the texture's raw buffer.
            for (int i = 0, n = RES * RES; i < n; i++)
            {
                buf[i * 2] = _pixels[i];
                buf[i * 2 + 1] = _pud[i];
            }
            _tex.Apply(false, false); ClearDirty();
        }

        /// <summary>
        /// Floors to a whole multiple of 1 m; negative values round down, e.g. -5.3 gives -6.
        /// </summary>
        static float Snap(float v) => Mathf.Floor(v / TILE_SPAN) * TILE_SPAN;
    }
}
