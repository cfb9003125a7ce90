/*
 * Keeps a CPU byte copy of a path-coverage raster and its GPU texture in step with the
 * simulation's stroke list, and builds procedural surface textures that shaders read alongside it.
 * SyncFrom compares the sim's path version with the last one applied and, on change, clears the
 * buffer and restamps every stroke. BeginStroke, AddPoint and EndStroke stamp a stroke being drawn
 * straight into the same buffer before it is handed to the sim. Every stamp widens one shared
 * dirty rectangle, and Flush uploads that region and then resets it. SyncFrom and BeginStroke
 * lazily create both the mask and the PathTextures set and publish their shader globals.
 */
using System;
using System.Collections.Generic;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
    /// <summary>
    /// Renderer-side raster of the simulation's path strokes: a 1024×1024 RGBA8 mask over a fixed
    /// 512-tile extent at 2 px/tile (channels = kind), published to shaders through the globals
    /// `_RF_PathTex`/`_RF_PathWin`. Strokes are stamped as discs along their segments. Uploads happen
    /// by dirty rectangle on the main thread: an unchanged version returns early, an edit rasterizes
    /// the whole stroke set, and a live stroke stamps incrementally.
    /// </summary>
    public static class PathMask
    {
        /// <summary>
        /// Spans world tiles -256 to 256 on each axis, which is what ORIGIN_WORLD and 1024 px at 2
        /// px per tile work out to.
        /// </summary>
        public const int MASK_TILES = 512;  // centred on 0,0
        private const int MASK_PX = 1024;
        private const float PX_PER_TILE = 2f;
        private const float ORIGIN_WORLD = -256f;
        private static readonly int ID_Tex = Shader.PropertyToID("_RF_PathTex");
        private static readonly int ID_Win = Shader.PropertyToID("_RF_PathWin");
        /// <summary>
        /// The byte for channel c of pixel (x,y) is at (y*1024+x)*4+c. Gravel goes in G, Stone in B
        /// and every other kind in R. Nothing ever writes alpha, so it stays zero.
        /// </summary>
        private static byte[] _data;  // RGBA8, 1024² · 4
        private static Texture2D _tex;
        private static Texture2D _stage;  // reused dirty-rect staging
        private static bool _ready;
        /// <summary>
        /// The last sim PathVersion mirrored into the buffer. It starts at -1, so any other version
        /// makes the first SyncFrom rasterize.
        /// </summary>
        private static int _applied = -1;
        private static int _dx0, _dy0, _dx1, _dy1;  // dirty rect in PIXELS (inclusive)
        /// <summary>
        /// The stroke being painted. _lastX/_lastY hold its last accepted point and are only
        /// meaningful while _hasLast is true.
        /// </summary>
        private static PathStroke _cur;
        private static float _lastX, _lastY;
        private static bool _hasLast;

        /// <summary>
        /// Runs its body once. It allocates the zeroed buffer and texture, uploads the empty mask,
        /// builds the surface textures and publishes globals. Coverage checks _ready and returns 0
        /// until this has run.
        /// </summary>
        static void Ensure()
        {
            if (_ready) return;
            _ready = true;
            _data = new byte[MASK_PX * MASK_PX * 4];
            // The final true makes the texture linear, so coverage bytes reach shaders without an
            // sRGB conversion.
            _tex = new Texture2D(MASK_PX, MASK_PX, TextureFormat.RGBA32, false, true) { name = "RF_PathMask" };
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.filterMode = FilterMode.Bilinear;  // smooth analytic edges
            _tex.hideFlags = HideFlags.HideAndDontSave;
            _tex.SetPixelData(_data, 0);
            _tex.Apply(updateMipmaps:false, makeNoLongerReadable:false);
            ClearDirty();
            PathTextures.Ensure();
            Publish();
        }

        static void Publish()
        {
            Shader.SetGlobalTexture(ID_Tex, _tex);
            // Packs the world origin into x,y and the inverse extent 1/512 into z, so (world -
            // origin) * z spans 0..1 across the mask. Here w is 1, and Disable zeroes the whole
            // vector.
            Shader.SetGlobalVector(ID_Win, new Vector4(ORIGIN_WORLD, ORIGIN_WORLD, 1f / MASK_TILES, 1f));
        }

        /// <summary>Zeroes the mask window so shaders stop sampling the mask.</summary>
        public static void Disable() { Shader.SetGlobalVector(ID_Win, Vector4.zero); }

        /// <summary>
        /// Inverted sentinels mean "nothing dirty". The first MarkDirty then replaces them
        /// outright, because any real coordinate beats them.
        /// </summary>
        static void ClearDirty() { _dx0 = _dy0 = int.MaxValue; _dx1 = _dy1 = int.MinValue; }
        static bool HasDirty => _dx1 >= _dx0 && _dy1 >= _dy0;

        /// <summary>Main thread, once per frame. Mirrors sim.PathStrokes when its version moved on.</summary>
        public static void SyncFrom(Sim.Sim sim)
        {
            Ensure();
            // Ensure runs before the null check, so the globals are published even when no sim is
            // passed.
            if (sim == null || sim.PathVersion == _applied) return;
            _applied = sim.PathVersion;
            Rasterize(sim.PathStrokes);
        }

        /// <summary>
        /// Strokes are replayed in list order because erase strokes and kind changes only subtract
        /// what earlier strokes already placed. The result therefore depends on the order.
        /// </summary>
        static void Rasterize(List<PathStroke> strokes)
        {
            Array.Clear(_data, 0, _data.Length);
            // The whole mask was cleared, so the whole mask must be uploaded.
            MarkDirty(0, 0, MASK_PX - 1, MASK_PX - 1);
            if (strokes != null) for (int i = 0; i < strokes.Count; i++)
            {
                var s = strokes[i];
                if (s == null || s.Pts == null || s.Pts.Count == 0) continue;
                var p0 = s.Pts[0];
                // The first point is stamped on its own because StampLine skips its start point.
                // Each point is then stamped exactly once.
                Stamp(p0.X, p0.Y, s.R, s.Kind, s.Erase);
                for (int j = 1; j < s.Pts.Count; j++)
                    StampLine(s.Pts[j - 1].X, s.Pts[j - 1].Y, s.Pts[j].X, s.Pts[j].Y, s.R, s.Kind, s.Erase);
            }
            // The dirty rect now covers the whole mask, so Flush takes its full-upload path.
            Flush();
        }

        // ---- incremental stroke building (local, not yet in Sim) ----
        public static void BeginStroke(PathKind? kind, float radiusTiles)
        {
            Ensure();
            // A null kind means an erase stroke with a default Kind. The radius is floored at 0.35
            // tiles (0.7 px), and Stamp then raises that to its 1 px minimum.
            _cur = new PathStroke { Kind = kind.GetValueOrDefault(), R = Mathf.Max(0.35f, radiusTiles), Erase = !kind.HasValue };
            _hasLast = false;
        }

        public static void AddPoint(float tx, float ty)
        {
            if (_cur == null) return;
            if (_hasLast)
            {
                float dx = tx - _lastX, dy = ty - _lastY;
                // 0.02 squared tiles is a move of about 0.14 tile. A rejected point is neither
                // stamped nor recorded.
                if (dx * dx + dy * dy < 0.02f) return;  // jitter dedupe: minimum squared move
            }
            // Stamps from the previous accepted point to this one, or a single disc for the first
            // point. Flush then uploads only the area this call touched.
            if (_hasLast) StampLine(_lastX, _lastY, tx, ty, _cur.R, _cur.Kind, _cur.Erase);
            else Stamp(tx, ty, _cur.R, _cur.Kind, _cur.Erase);
            _cur.Pts.Add(new Core.Vec2{X=tx,Y=ty});
            _lastX = tx; _lastY = ty; _hasLast = true;
            Flush();
        }

        public static void EndStroke(Sim.Sim sim)
        {
            // Painting state is cleared before the checks, so a stroke with no points, or no sim,
            // is simply dropped and Painting turns false.
            var s = _cur; _cur = null; _hasLast = false;
            if (s == null || s.Pts.Count == 0 || sim == null) return;
            // Builds a fresh list with the new stroke appended, rather than adding to the sim's
            // list, and passes it to CommitPathStrokes.
            var next = new List<PathStroke>(sim.PathStrokes.Count + 1);
            next.AddRange(sim.PathStrokes);
            next.Add(s);
            sim.CommitPathStrokes(next);
            // Records whatever version the sim reports after the commit, so the next SyncFrom hits
            // its equality check and returns early.
            _applied = sim.PathVersion;  // our rasterize already shows it; don't double-pass
        }

        public static bool Painting => _cur != null;

        // ---- raster ----
        const float FULL_FRAC = 0.55f;  // solid core inside this fraction of the stamp radius
        static void StampLine(float ax, float ay, float bx, float by, float r, PathKind kind, bool erase)
        {
            float dx = bx - ax, dy = by - ay;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // Example: r = 1.5 tiles gives tol 0.495. A 2-tile segment then gets n = ceil(4.04) =
            // 5 stamps, at t = 0.2, 0.4 … 1.0.
            float tol = Mathf.Max(0.05f, r * 0.33f);  // segment length ≤ ~0.6 × core → boundary sag ≪1 px
            int n = Mathf.Max(1, Mathf.CeilToInt(len / tol));
            // Starts at i = 1, so the start point is never restamped. Callers have already stamped
            // it.
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n;
                Stamp(ax + dx * t, ay + dy * t, r, kind, erase);
            }
        }

        static void Stamp(float tx, float ty, float r, PathKind kind, bool erase)
        {
            // The stamped disc radius is the stroke radius (at least one pixel): a solid core
            // inside FULL_FRAC of it, then a linear falloff to the rim.
            float outer = r;
            float outerPx = Mathf.Max(1f, outer * PX_PER_TILE);
            // World tile to mask pixel. Tile (0,0) maps to pixel (512,512).
            float cx = (tx - ORIGIN_WORLD) * PX_PER_TILE, cy = (ty - ORIGIN_WORLD) * PX_PER_TILE;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - outerPx)), x1 = Mathf.Min(MASK_PX - 1, Mathf.CeilToInt(cx + outerPx));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - outerPx)), y1 = Mathf.Min(MASK_PX - 1, Mathf.CeilToInt(cy + outerPx));
            // A disc wholly off the mask clamps to an empty range and marks nothing dirty.
            if (x1 < x0 || y1 < y0) return;
            int ch = kind == PathKind.Gravel ? 1 : kind == PathKind.Stone ? 2 : 0;
            float outerF = outerPx * FULL_FRAC;
            for (int y = y0; y <= y1; y++)
            {
                int row = y * MASK_PX * 4;
                float dy = y - cy;
                for (int x = x0; x <= x1; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + dy * dy);
                    if (d > outerPx) continue;
                    // Example: r = 1.5 tiles gives outerPx 3 and a core of 1.65 px. A pixel 2.3 px
                    // from the centre gets a = 1 - 0.65/1.35 ≈ 0.52, stored as 133.
                    float a = d <= outerF ? 1f : 1f - (d - outerF) / Mathf.Max(1e-4f, outerPx - outerF);
                    if (a <= 0f) continue;
                    int i = row + x * 4;
                    // Erasing lowers all three kind channels by the coverage and saturates at 0. A
                    // full-strength centre clears the pixel.
                    if (erase)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int v = _data[i + c] - Mathf.RoundToInt(a * 255f);
                            _data[i + c] = v < 0 ? (byte)0 : (byte)v;
                        }
                    }
                    else
                    {
                        byte bv = (byte)Mathf.RoundToInt(a * 255f);
                        // Taking the max stops overlapping discs of one kind from stacking. A
                        // dense line of stamps peaks at 255 and never wraps the byte.
                        if (bv > _data[i + ch]) _data[i + ch] = bv;
                        for (int c = 0; c < 3; c++) if (c != ch)
                        {
                            int v = _data[i + c] - bv;  // kind swap ERASES the other kinds here
                            _data[i + c] = v < 0 ? (byte)0 : (byte)v;
                        }
                    }
                }
            }
            // Marks the clamped bounding box even when no pixel inside it passed the radius test.
            MarkDirty(x0, y0, x1, y1);
        }

        static void MarkDirty(int x0, int y0, int x1, int y1)
        {
            if (x0 < _dx0) _dx0 = x0;
            if (y0 < _dy0) _dy0 = y0;
            if (x1 > _dx1) _dx1 = x1;
            if (y1 > _dy1) _dy1 = y1;
        }

        static void Flush()
        {
            if (!HasDirty) return;
            // The full-upload threshold is 1024²/4 = 262144 pixels. A 512×512 rect still goes
            // through staging, while 513×512 uploads everything.
            int w = _dx1 - _dx0 + 1, h = _dy1 - _dy0 + 1;
            // Large rects: upload the whole mask instead of going through the staging texture.
            if ((long)w * h > (long)MASK_PX * MASK_PX / 4)
            {
                _tex.SetPixelData(_data, 0);
                _tex.Apply(updateMipmaps:false, makeNoLongerReadable:false);
                ClearDirty();
                return;
            }
            // The staging texture only ever grows, to power-of-two sizes. For example, a 37×20
            // rect allocates 64×32 and later smaller rects reuse it.
            if (_stage == null || _stage.width < w || _stage.height < h)
            {
                if (_stage != null) UnityEngine.Object.DestroyImmediate(_stage);
                _stage = new Texture2D(Mathf.NextPowerOfTwo(w), Mathf.NextPowerOfTwo(h), TextureFormat.RGBA32, false, true)
                { hideFlags = HideFlags.HideAndDontSave, name = "RF_PathStage" };
            }
            // Rows in the staging data are stage.width pixels apart. Each copies the w*4 bytes of
            // one dirty row, leaving the stage's unused area untouched.
            var raw = _stage.GetRawTextureData<byte>();
            int stride = _stage.width;
            for (int y = 0; y < h; y++)
            {
                int src = ((_dy0 + y) * MASK_PX + _dx0) * 4, dst = y * stride * 4;
                for (int x = 0; x < w * 4; x++) raw[dst + x] = _data[src + x];
            }
            _stage.Apply(updateMipmaps:false, makeNoLongerReadable:false);
            // Copies only the w×h corner of the stage into the mask at (_dx0,_dy0). The stage is
            // larger than that region whenever it was sized for a bigger rect.
            Graphics.CopyTexture(_stage, 0, 0, 0, 0, w, h, _tex, 0, 0, _dx0, _dy0);
            ClearDirty();
        }

        /// <summary>CPU query for tests/diagnostics: max-channel coverage at a world tile centre.</summary>
        public static float Coverage(float tx, float ty)
        {
            if (!_ready) return 0f;
            // Rounds to the nearest mask pixel. Positions outside ±256 tiles read as 0.
            int x = Mathf.RoundToInt((tx - ORIGIN_WORLD) * PX_PER_TILE), y = Mathf.RoundToInt((ty - ORIGIN_WORLD) * PX_PER_TILE);
            if (x < 0 || y < 0 || x >= MASK_PX || y >= MASK_PX) return 0f;
            int i = (y * MASK_PX + x) * 4;
            // Takes the strongest of the three kind channels. Stroke kind doesn't matter for
            // coverage.
            int m = _data[i]; if (_data[i + 1] > m) m = _data[i + 1]; if (_data[i + 2] > m) m = _data[i + 2];
            return m / 255f;
        }
    }

    /// <summary>
    /// Tile-repeatable surface textures for the path kinds, published as shader globals: Voronoi
    /// pebble cells with grout seams for stone/gravel, periodic value noise with scattered pebbles
    /// for dirt. Mipmapped for the grazing view.
    /// </summary>
    public static class PathTextures
    {
        const int SIZE = 256;
        const float DETAIL = 0.26f;
        static readonly int ID_Dirt = Shader.PropertyToID("_RF_PathDirtTex");
        static readonly int ID_Stone = Shader.PropertyToID("_RF_PathStoneTex");
        static readonly int ID_Gravel = Shader.PropertyToID("_RF_PathGravelTex");
        static readonly int ID_Detail = Shader.PropertyToID("_RF_PathDetail");
        static Texture2D _dirt, _stone, _gravel;
        static bool _built;

        public static void Ensure()
        {
            if (_built) return;
            _built = true;
            // Fixed seeds make the textures identical on every build. Stone uses 26 large cells
            // and gravel 150 small ones.
            _stone = MakeVoronoi(SIZE, 26, 1337, "RF_PathStone");
            _gravel = MakeVoronoi(SIZE, 150, 73, "RF_PathGravel");
            _dirt = MakeDirt(SIZE, 91, "RF_PathDirt");
            Shader.SetGlobalTexture(ID_Dirt, _dirt);
            Shader.SetGlobalTexture(ID_Stone, _stone);
            Shader.SetGlobalTexture(ID_Gravel, _gravel);
            Shader.SetGlobalFloat(ID_Detail, DETAIL);
        }

        static Texture2D MakeVoronoi(int size, int nCells, uint seed, string name)
        {
            var rng = new Rng(seed);
            var cx = new float[nCells]; var cy = new float[nCells]; var col = new Color[nCells];
            for (int i = 0; i < nCells; i++)
            {
                cx[i] = rng.Next(); cy[i] = rng.Next();
                // Cell brightness falls in 0.5–0.86 and scales the tint chosen below.
                float b = 0.5f + rng.Next() * 0.36f;
                float hue = rng.Next();
                // About 13% of cells get a yellowish tint, about 11% a greenish one, and the rest
                // a cool grey.
                col[i] = hue < 0.13f ? new Color(b * 0.95f, b * 0.88f, b * 0.55f)
                       : hue < 0.24f ? new Color(b * 0.7f, b * 0.82f, b * 0.66f)
                       : new Color(b * 0.86f, b * 0.87f, b * 0.9f);
            }
            var grout = new Color(0.30f, 0.30f, 0.31f);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float yf = (float)y / size;
                for (int x = 0; x < size; x++)
                {
                    float xf = (float)x / size;
                    // Nearest and second-nearest cell over wrapped distance; their gap gives seam proximity.
                    float d1 = 1e9f, d2 = 1e9f;
                    int best = 0;
                    for (int i = 0; i < nCells; i++)
                    {
                        // Subtracting the rounded offset gives the shortest wrapped offset, within
                        // ±0.5. Cells near one edge therefore continue across the opposite edge
                        // and the texture tiles.
                        float ex = xf - cx[i]; ex -= Mathf.Round(ex);
                        float ey = yf - cy[i]; ey -= Mathf.Round(ey);
                        float d = ex * ex + ey * ey;
                        // Keeps the two smallest squared distances. A new nearest pushes the old
                        // nearest down to second place.
                        if (d < d1) { d2 = d1; d1 = d; best = i; }
                        else if (d < d2) d2 = d;
                    }
                    float edge = Mathf.Sqrt(d2) - Mathf.Sqrt(d1);
                    // Grout width scales with typical cell spacing: 0.03 for 26 cells and about
                    // 0.0125 for 150. Where the nearest-distance gap is zero the pixel is pure
                    // grout, and it fades to none once the gap reaches that width.
                    float grout01 = 1f - Mathf.Min(1f, edge / (0.03f * Mathf.Sqrt(26f / nCells)));  // tight groove per cell size
                    // Darkens away from the cell's seed point. The darkening caps at 22%, which is
                    // reached at distance ≈ 0.244.
                    float shade = 1f - Mathf.Min(0.22f, Mathf.Sqrt(d1) * 0.9f);
                    var c = col[best];
                    px[y * size + x] = new Color(
                        (c.r * shade) * (1f - grout01) + grout.r * grout01,
                        (c.g * shade) * (1f - grout01) + grout.g * grout01,
                        (c.b * shade) * (1f - grout01) + grout.b * grout01, 1f);
                }
            }
            return Finish(px, size, name);
        }

        static Texture2D MakeDirt(int size, uint seed, string name)
        {
            // Low-frequency mottling + scattered small pebble discs so the texture doesn't read
            // as a flat colour patch.
            float[] low = TileNoise(size, 6, seed);
            // Two wrapped noise fields: a 6-cell lattice for broad mottling and a 24-cell one for
            // fine grain.
            float[] hi = TileNoise(size, 24, seed + 7);
            var rng = new Rng(seed + 99);
            const int PEBBLES = 34;
            var px_x = new float[PEBBLES]; var px_y = new float[PEBBLES]; var pr = new float[PEBBLES];
            // Pebble radii are 0.006–0.018 of the texture, about 1.5–4.6 px at 256 px.
            for (int i = 0; i < PEBBLES; i++) { px_x[i] = rng.Next(); px_y[i] = rng.Next(); pr[i] = 0.006f + rng.Next() * 0.012f; }
            var a = new Color(0.55f, 0.44f, 0.32f);
            var b = new Color(0.40f, 0.31f, 0.22f);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float yf = (float)y / size;
                for (int x = 0; x < size; x++)
                {
                    float xf = (float)x / size;
                    int i = y * size + x;
                    // Mixes the two noise fields into a 0..1 blend factor between the light and
                    // dark earth colours.
                    float m = Mathf.Clamp01(low[i] * 0.75f + hi[i] * 0.35f);
                    float r = Mathf.Lerp(a.r, b.r, m), g = Mathf.Lerp(a.g, b.g, m), bl = Mathf.Lerp(a.b, b.b, m);
                    // Fine noise also modulates brightness between 0.92 and 1.08.
                    float bright = 0.92f + hi[i] * 0.16f;
                    r *= bright; g *= bright; bl *= bright;
                    // Pebble discs (periodic distance).
                    float p01 = 0f;
                    for (int k = 0; k < PEBBLES; k++)
                    {
                        float dxp = xf - px_x[k]; dxp -= Mathf.Round(dxp);
                        float dyp = yf - px_y[k]; dyp -= Mathf.Round(dyp);
                        float d2 = dxp * dxp + dyp * dyp;
                        // Cone profile: 1 at a pebble centre, falling to 0 at its radius. Where
                        // pebbles overlap, the strongest one wins.
                        if (d2 < pr[k] * pr[k]) p01 = Mathf.Max(p01, 1f - Mathf.Sqrt(d2) / pr[k]);
                    }
                    if (p01 > 0f)
                    {
                        // A per-pixel hash gives pebbles a speckled grey in 0.62–0.74, tinted
                        // slightly warm by the lower green and blue factors.
                        float pebbleLum = 0.62f + Hash01(x, y) * 0.12f;
                        r = Mathf.Lerp(r, pebbleLum, p01);
                        g = Mathf.Lerp(g, pebbleLum * 0.96f, p01);
                        bl = Mathf.Lerp(bl, pebbleLum * 0.86f, p01);
                    }
                    px[i] = new Color(r, g, bl, 1f);
                }
            }
            return Finish(px, size, name);
        }

        /// <summary>Seamlessly periodic value noise: lattice of (cells+1) with wrapped column/row.</summary>
        static float[] TileNoise(int size, int cells, uint seed)
        {
            var rng = new Rng(seed);
            int l = cells + 1;
            var lat = new float[l * l];
            for (int y = 0; y <= cells; y++)
                for (int x = 0; x <= cells; x++)
                    lat[y * l + x] = (x == cells) ? lat[y * l + 0] : (y == cells) ? lat[x] : rng.Next();
            var outp = new float[size * size];
            // With cells = 6 and size = 256, the last pixel lands at gx ≈ 5.98. So x0 + 1 ≤ 6
            // always stays inside the lattice.
            float f = (float)cells / size;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float gx = x * f, gy = y * f;
                    int x0 = (int)gx, y0 = (int)gy;
                    float fx = gx - x0, fy = gy - y0;
                    // Smoothstep weights hide the lattice grid lines that plain bilinear
                    // interpolation would show.
                    float s = fx * fx * (3f - 2f * fx), t = fy * fy * (3f - 2f * fy);
                    float a = lat[y0 * l + x0], b = lat[y0 * l + x0 + 1], c = lat[(y0 + 1) * l + x0], d = lat[(y0 + 1) * l + x0 + 1];
                    outp[y * size + x] = Mathf.Lerp(Mathf.Lerp(a, b, s), Mathf.Lerp(c, d, s), t);
                }
            return outp;
        }

        /// <summary>
        /// An integer hash of the pixel coordinates, giving values in 0–0.999 in steps of 0.001.
        /// </summary>
        static float Hash01(int x, int y) { unchecked { uint h = (uint)(x * 374761393 ^ y * 668265263); return (h ^ (h >> 13)) % 1000 / 1000f; } }

        static Texture2D Finish(Color32[] px, int size, string name)
        {
            // These are sRGB colour textures with a full mip chain, unlike the linear, mip-less
            // coverage mask.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, mipChain:true, linear:false) { name = name };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            t.Apply(updateMipmaps:true, makeNoLongerReadable:false);
            return t;
        }

        /// <summary>
        /// A linear congruential generator. As a mutable struct each copy advances on its own, so
        /// every builder keeps its own local instance.
        /// </summary>
        struct Rng
        {
            uint _s;
            public Rng(uint seed) { _s = seed; }
            /// <summary>
            /// Dividing the 32-bit state by 2³² yields a value in [0,1).
            /// </summary>
            public float Next() { _s = _s * 1664525u + 1013904223u; return (_s / 4294967296f); }
        }
    }
}
