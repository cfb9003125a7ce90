using System;
using System.Collections.Generic;
using FenleZo.Core;
using static FenleZo.World.WorldNoise;

namespace FenleZo.World
{
    /// <summary>A cave system found at a tile: its centre and the tile's distance D to the centre.</summary>
    public struct CaveSystem
    {
        public float Cx, Cy;
        public float D;
    }

    /// <summary>
    /// The world from a seed: an endless sea of islands with the home island around the origin.
    /// Heights are in terrain layers (8 layers = 1 world unit). Water lies below SEA_LEVEL (3):
    /// from 1 to 3 is wading depth, below -1 is swimming depth. Streams are carved channels of
    /// shallow water through the land. Cave systems sit under the land, one at most per
    /// CAVE_CELL square, each with a surface entrance, tunnels and a stair ("switch") tile at the
    /// end of its longest tunnel. Every function is a pure function of the seed and position.
    /// A pond as deep as the streams lies a short walk from the origin, where a new game starts,
    /// so the character finds water within its reach.
    /// </summary>
    public static class WorldGen
    {
        const double SEA_LEVEL = 3.0;
        const double STREAM_LEVEL = 2.2;     // carved stream bed: wading depth, still walkable
        const double OCEAN_FLOOR = -30.0;

        const uint SALT_CONT = 11u, SALT_HILL = 23u, SALT_RIDGE = 37u, SALT_TEMP = 41u, SALT_MOIST = 53u,
                   SALT_VOLC = 67u, SALT_RUIN = 79u, SALT_STREAM = 83u, SALT_EDGE = 97u, SALT_CAVE = 131u,
                   SALT_NODE = 149u, SALT_ORE = 163u, SALT_POND = 173u;

        const double POND_DIST = 14.0;       // the home pond's centre lies this far from the origin
        const double POND_R = 3.0;           // radius of its flat bed

        // ---- caves ----
        const int CAVE_CELL = 160;           // at most one cave system per 160x160-tile cell
        const double CAVE_CHANCE = 0.55;
        const double TUNNEL_HALF_WIDTH = 1.6;
        const double CAVE_MAX_DEPTH = 16.0;  // layers below the surface at the far tunnel ends
        const double DEPTH_PER_TILE = 0.7;   // tunnels descend this many layers per tile walked in
        const double MOUTH_R = 4.0;          // radius of the entrance bowl
        const double MOUTH_DEPTH = 4.0;      // bowl depth at the entrance tile
        const double ENTRANCE_R = 1.5;       // the entrance proper (where the player goes down)

        sealed class Cave
        {
            public double Cx, Cy, R;
            public double Ex, Ey;            // entrance
            public double[] Ax, Ay, Bx, By;  // tunnel segments A->B
            public double[] S0;              // path length from the entrance at each segment's A
            public Int2 Switch;
        }

        static readonly Dictionary<(int, int, int), Cave> _caves = new Dictionary<(int, int, int), Cave>();
        static readonly object _caveLock = new object();

        // =====================================================================
        // heights
        // =====================================================================

        /// <summary>
        /// The land's own height (no stream channel, no cave mouth), continuous. e is the
        /// continent value: below 0 is sea.
        /// </summary>
        static double BaseHeight(int seed, double x, double y)
        {
            double c = Fbm(seed, x / 230.0, y / 230.0, SALT_CONT, 5);
            double dist = Math.Sqrt(x * x + y * y);
            // The home island: land is pushed up around the origin, fading out by 220 tiles, and
            // within 110 tiles of it the ground always stands above the sea.
            double home = 1 - SmoothStep(60, 220, dist);
            double e = c * 1.7 + home * 0.35 - 0.05;
            double core = 1 - SmoothStep(30, 110, dist);
            if (core > 0) e = Math.Max(e, core * 0.3);
            if (e < 0) return Math.Max(OCEAN_FLOOR, SEA_LEVEL + e * 30.0);
            double shore = Math.Min(1.0, e * 4.0);
            double hills = Fbm(seed, x / 38.0, y / 38.0, SALT_HILL, 3) * 5.0 * shore;
            double land = Math.Pow(e, 1.25) * 46.0 + hills;
            // Ridged mountains rise only on high ground.
            double mtn = SmoothStep(0.35, 0.75, e);
            if (mtn > 0)
            {
                double r = 1 - Math.Abs(Fbm(seed, x / 60.0, y / 60.0, SALT_RIDGE, 3));
                land += mtn * r * r * 24.0;
            }
            return SEA_LEVEL + Math.Max(0.05, land);
        }

        /// <summary>0 off the streams, rising to 1 in the middle of a stream channel.</summary>
        static double StreamCarve(int seed, double x, double y, double baseH)
        {
            // Streams run through low and middle land only, not the sea or the peaks.
            if (baseH < SEA_LEVEL + 0.6 || baseH > SEA_LEVEL + 24) return 0;
            double n = Math.Abs(Fbm(seed, x / 140.0, y / 140.0, SALT_STREAM, 3));
            double k = 1 - SmoothStep(0.012, 0.03, n);
            if (k <= 0) return 0;
            // Fade the channel out towards the upper end of its height band, and keep the first
            // 20 tiles round the origin (where a new game starts) dry.
            return k * (1 - SmoothStep(SEA_LEVEL + 16, SEA_LEVEL + 24, baseH)) * SmoothStep(20, 40, Math.Sqrt(x * x + y * y));
        }

        /// <summary>
        /// 0 off the home pond, rising to 1 over its bed. The pond sits in a seed-chosen direction
        /// from the origin; its bank widens with the ground's height, so it climbs no more than
        /// about 8 layers a tile and the character can walk back out.
        /// </summary>
        static double HomePond(int seed, double x, double y, double baseH)
        {
            double a = Rand(seed, 0, 0, SALT_POND) * Math.PI * 2;
            double dx = x - Math.Cos(a) * POND_DIST, dy = y - Math.Sin(a) * POND_DIST;
            double bank = Math.Max(4.0, (baseH - STREAM_LEVEL) / 5.0);
            return 1 - SmoothStep(POND_R, POND_R + bank, Math.Sqrt(dx * dx + dy * dy));
        }

        static double SurfaceHeight(int seed, double x, double y, out double baseH)
        {
            baseH = BaseHeight(seed, x, y);
            double h = baseH;
            double k = Math.Max(StreamCarve(seed, x, y, baseH), HomePond(seed, x, y, baseH));
            if (k > 0) h = h + (Math.Min(h, STREAM_LEVEL) - h) * k;
            return h;
        }

        /// <summary>Smooth terrain height at any point, as the terrain mesh, water and props draw it.</summary>
        public static double RenderHeightAt(int seed, double x, double y)
        {
            double h = SurfaceHeight(seed, x, y, out _);
            double mouth = CaveMouthDepthAt(seed, x, y);
            return mouth > 0 ? h - mouth : h;
        }

        /// <summary>
        /// Gameplay height of the tile under (x, y): the render height at the tile centre, floored
        /// to whole layers. Integer thresholds (water below 3, swimming below -1) therefore agree
        /// with the render height at tile centres.
        /// </summary>
        public static double HeightAt(int seed, double x, double y)
        {
            int tx = RoundI(x), ty = RoundI(y);
            return Math.Floor(RenderHeightAt(seed, tx, ty));
        }

        /// <summary>Height of the walkable floor: the tunnel floor on tunnel tiles, the surface elsewhere.</summary>
        public static double GroundHeightAt(int seed, double x, double y)
        {
            int tx = RoundI(x), ty = RoundI(y);
            double h = HeightAt(seed, tx, ty);
            Cave cv = CaveFor(seed, tx, ty);
            if (cv != null && TunnelS(cv, tx, ty, out double s)) h -= DepthFromS(s);
            return h;
        }

        /// <summary>A stream tile: land whose carved channel lies under the sea level.</summary>
        public static bool IsStreamWater(int seed, int tx, int ty)
        {
            double h = SurfaceHeight(seed, tx, ty, out double baseH);
            return baseH >= SEA_LEVEL && h < SEA_LEVEL;
        }

        // =====================================================================
        // biomes
        // =====================================================================

        /// <summary>
        /// Biome at a point. Water where the ground lies under the sea level (sea, shallows and
        /// streams); on land a temperature/moisture map picks the rest, with rare volcanic
        /// regions and ruins. Around the origin only grassland and forest grow.
        /// </summary>
        public static BiomeType BiomeAt(int seed, double x, double y)
        {
            if (RenderHeightAt(seed, x, y) < SEA_LEVEL) return BiomeType.Water;
            double h = BaseHeight(seed, x, y);
            // A little fine noise roughens the borders between biomes.
            double edge = Value(seed, x / 7.0, y / 7.0, SALT_EDGE) * 0.05;
            double temp = Fbm(seed, x / 320.0, y / 320.0, SALT_TEMP, 3) * 1.6 + edge - (h - SEA_LEVEL) * 0.008;
            double moist = Fbm(seed, x / 260.0, y / 260.0, SALT_MOIST, 3) * 1.6 - edge;
            double dist = Math.Sqrt(x * x + y * y);
            if (dist > 110)
            {
                if (Fbm(seed, x / 180.0, y / 180.0, SALT_VOLC, 3) * 1.6 + edge > 0.62 && h > SEA_LEVEL + 6) return BiomeType.Volcanic;
                if (Fbm(seed, x / 70.0, y / 70.0, SALT_RUIN, 2) * 1.6 + edge > 0.68) return BiomeType.Ruins;
                if (temp < -0.38) return BiomeType.Tundra;
                if (temp > 0.3 && moist < -0.05) return BiomeType.Desert;
            }
            if (moist > 0.38 && h < SEA_LEVEL + 10 && dist > 60) return BiomeType.Swamp;
            return moist > 0.0 ? BiomeType.Forest : BiomeType.Grassland;
        }

        // =====================================================================
        // caves
        // =====================================================================

        /// <summary>The cave system of one cell, or null. Cached; pure function of (seed, cell).</summary>
        static Cave CaveOfCell(int seed, int gx, int gy)
        {
            var key = (seed, gx, gy);
            lock (_caveLock)
            {
                if (_caves.TryGetValue(key, out Cave hit)) return hit;
            }
            Cave cv = BuildCave(seed, gx, gy);
            lock (_caveLock)
            {
                if (_caves.Count > 4096) _caves.Clear();
                _caves[key] = cv;
            }
            return cv;
        }

        static Cave BuildCave(int seed, int gx, int gy)
        {
            var q = new Seq(Hash(seed, gx, gy, SALT_CAVE));
            if (q.Next() >= CAVE_CHANCE) return null;
            double r = 18 + q.Next() * 8;                 // radius 18..26
            // The centre keeps 40 tiles from the cell's edges, so a system never crosses a cell.
            double cx = gx * CAVE_CELL + 40 + q.Next() * (CAVE_CELL - 80);
            double cy = gy * CAVE_CELL + 40 + q.Next() * (CAVE_CELL - 80);
            double a0 = q.Next() * Math.PI * 2;
            // The entrance sits on dry land a little off the centre; up to 8 directions are tried.
            double ex = 0, ey = 0; bool found = false;
            for (int k = 0; k < 8 && !found; k++)
            {
                double a = a0 + k * (Math.PI / 4);
                ex = RoundI(cx + Math.Cos(a) * r * 0.6);
                ey = RoundI(cy + Math.Sin(a) * r * 0.6);
                double bh = BaseHeight(seed, ex, ey);
                if (bh >= SEA_LEVEL + 6 && !StreamNear(seed, ex, ey)) { found = true; a0 = a; }
            }
            if (!found) return null;
            int spokes = 2 + (int)(q.Next() * 3);          // 2..4 tunnels beyond the centre
            var ax = new List<double> { ex }; var ay = new List<double> { ey };
            var bx = new List<double> { cx }; var by = new List<double> { cy };
            double lenIn = Math.Sqrt((cx - ex) * (cx - ex) + (cy - ey) * (cy - ey));
            var s0 = new List<double> { 0 };
            double bestLen = -1; double swx = cx, swy = cy;
            for (int k = 0; k < spokes; k++)
            {
                // Spokes fan out on the far side from the entrance.
                double a = a0 + Math.PI + (k - (spokes - 1) * 0.5) * 0.9 + (q.Next() - 0.5) * 0.5;
                double len = r * (0.6 + q.Next() * 0.25);
                double px = cx + Math.Cos(a) * len, py = cy + Math.Sin(a) * len;
                ax.Add(cx); ay.Add(cy); bx.Add(px); by.Add(py); s0.Add(lenIn);
                if (len > bestLen) { bestLen = len; swx = px; swy = py; }
            }
            return new Cave
            {
                Cx = cx, Cy = cy, R = r, Ex = ex, Ey = ey,
                Ax = ax.ToArray(), Ay = ay.ToArray(), Bx = bx.ToArray(), By = by.ToArray(), S0 = s0.ToArray(),
                Switch = new Int2(RoundI(swx), RoundI(swy)),
            };
        }

        /// <summary>A stream channel within the entrance bowl's reach of (x, y).</summary>
        static bool StreamNear(int seed, double x, double y)
        {
            for (int k = -1; k < 8; k++)
            {
                double px = k < 0 ? x : x + Math.Cos(k * Math.PI / 4) * (MOUTH_R + 1);
                double py = k < 0 ? y : y + Math.Sin(k * Math.PI / 4) * (MOUTH_R + 1);
                if (StreamCarve(seed, px, py, BaseHeight(seed, px, py)) > 0) return true;
            }
            return false;
        }

        static Cave CaveFor(int seed, double x, double y)
        {
            int gx = (int)Math.Floor(x / CAVE_CELL), gy = (int)Math.Floor(y / CAVE_CELL);
            return CaveOfCell(seed, gx, gy);
        }

        /// <summary>Cave system whose area (radius + 2) holds the tile, or null.</summary>
        static Cave CaveHolding(int seed, int tx, int ty, out double d)
        {
            d = 0;
            Cave cv = CaveFor(seed, tx, ty);
            if (cv == null) return null;
            d = Math.Sqrt((tx - cv.Cx) * (tx - cv.Cx) + (ty - cv.Cy) * (ty - cv.Cy));
            return d <= cv.R + 2 ? cv : null;
        }

        /// <summary>
        /// Whether (x, y) lies in a tunnel; s is the walked distance from the entrance to the
        /// nearest point of that tunnel.
        /// </summary>
        static bool TunnelS(Cave cv, double x, double y, out double s)
        {
            s = 0;
            double best = double.MaxValue;
            for (int i = 0; i < cv.Ax.Length; i++)
            {
                double vx = cv.Bx[i] - cv.Ax[i], vy = cv.By[i] - cv.Ay[i];
                double l2 = vx * vx + vy * vy;
                double t = l2 > 0 ? ((x - cv.Ax[i]) * vx + (y - cv.Ay[i]) * vy) / l2 : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double qx = cv.Ax[i] + vx * t - x, qy = cv.Ay[i] + vy * t - y;
                double d2 = qx * qx + qy * qy;
                if (d2 < best) { best = d2; s = cv.S0[i] + t * Math.Sqrt(l2); }
            }
            return best <= TUNNEL_HALF_WIDTH * TUNNEL_HALF_WIDTH;
        }

        static double DepthFromS(double s) => Math.Min(CAVE_MAX_DEPTH, 2.0 + s * DEPTH_PER_TILE);

        /// <summary>The cave system around a tile (within its radius + 2), or null.</summary>
        public static CaveSystem? CaveSystemAt(int seed, int tx, int ty)
        {
            Cave cv = CaveHolding(seed, tx, ty, out double d);
            if (cv == null) return null;
            return new CaveSystem { Cx = (float)cv.Cx, Cy = (float)cv.Cy, D = (float)d };
        }

        /// <summary>A walkable tunnel tile of a cave system (cave cells that aren't tunnels are solid rock).</summary>
        public static bool IsTunnelAt(int seed, double x, double y)
        {
            int tx = RoundI(x), ty = RoundI(y);
            Cave cv = CaveHolding(seed, tx, ty, out _);
            return cv != null && TunnelS(cv, tx, ty, out _);
        }

        /// <summary>Depth of a tunnel tile in layers below the surface (2 at the entrance, up to 16); 0 off tunnels.</summary>
        public static double CaveDepthAt(int seed, int tx, int ty)
        {
            Cave cv = CaveHolding(seed, tx, ty, out _);
            if (cv == null || !TunnelS(cv, tx, ty, out double s)) return 0;
            return DepthFromS(s);
        }

        /// <summary>How far down the descent a tunnel tile is, 0 at the entrance to 1 at full depth; 0 off tunnels.</summary>
        public static double CaveDescendT(int seed, int tx, int ty)
        {
            return CaveDepthAt(seed, tx, ty) / CAVE_MAX_DEPTH;
        }

        /// <summary>The stair tile of the cave system around (tx, ty): the end of its longest tunnel.</summary>
        public static Int2? CaveSwitchTile(int seed, int tx, int ty)
        {
            Cave cv = CaveHolding(seed, tx, ty, out _);
            if (cv == null) return null;
            return cv.Switch;
        }

        /// <summary>The surface entrance of the cave system around (tx, ty), or null.</summary>
        public static Int2? CaveEntranceTile(int seed, int tx, int ty)
        {
            Cave cv = CaveHolding(seed, tx, ty, out _);
            if (cv == null) return null;
            return new Int2(RoundI(cv.Ex), RoundI(cv.Ey));
        }

        /// <summary>
        /// On a cave entrance (within 1.5 tiles of it) gives the depth of the entrance bowl there;
        /// NaN anywhere else. Stepping onto it takes the player down or back up.
        /// </summary>
        public static double CaveEntranceCarveAt(int seed, int tx, int ty)
        {
            Cave cv = CaveFor(seed, tx, ty);
            if (cv == null) return double.NaN;
            double d = Math.Sqrt((tx - cv.Ex) * (tx - cv.Ex) + (ty - cv.Ey) * (ty - cv.Ey));
            if (d > ENTRANCE_R) return double.NaN;
            return MouthDepth(d);
        }

        static double MouthDepth(double d)
        {
            if (d >= MOUTH_R) return 0;
            double k = 1 - d / MOUTH_R;
            return MOUTH_DEPTH * k * k;
        }

        /// <summary>How far the ground is sunk by a cave entrance's bowl at (x, y); 0 away from entrances.</summary>
        public static double CaveMouthDepthAt(int seed, double x, double y)
        {
            Cave cv = CaveFor(seed, x, y);
            if (cv == null) return 0;
            double dx = x - cv.Ex, dy = y - cv.Ey;
            if (dx > MOUTH_R || dx < -MOUTH_R || dy > MOUTH_R || dy < -MOUTH_R) return 0;
            return MouthDepth(Math.Sqrt(dx * dx + dy * dy));
        }

        /// <summary>
        /// The test dungeon's entrance for the debug tools: the entrance of the cave system
        /// nearest the origin (the 4x4 cave cells around it), or null when there is none.
        /// </summary>
        public static Int2? DebugTestCaveEntrance(int seed)
        {
            Cave best = null; double bd = double.MaxValue;
            for (int gy = -2; gy <= 1; gy++)
                for (int gx = -2; gx <= 1; gx++)
                {
                    Cave cv = CaveOfCell(seed, gx, gy);
                    if (cv == null) continue;
                    double d = cv.Ex * cv.Ex + cv.Ey * cv.Ey;
                    if (d < bd) { bd = d; best = cv; }
                }
            if (best == null) return null;
            return new Int2(RoundI(best.Ex), RoundI(best.Ey));
        }

        // =====================================================================
        // chunks and resource nodes
        // =====================================================================

        /// <summary>
        /// Generates one chunk: its resource nodes, placed by biome on a jittered 4x4-tile grid
        /// (trees, rocks, ore veins and oil), plus ore veins in the tunnels below. Ore tiers rise
        /// with the distance from the origin chunk and in hot or deep places.
        /// </summary>
        public static ChunkGen GenerateChunk(int seed, int cx, int cy)
        {
            var gen = new ChunkGen { Cx = cx, Cy = cy };
            Int2 o = Coords.ChunkOriginTile(cx, cy);
            var q = new Seq(Hash(seed, cx, cy, SALT_NODE));
            int ring = Math.Max(Math.Abs(cx), Math.Abs(cy));
            int baseTier = Math.Min(4, ring / 2);
            const int STEP = 4;
            for (int gy = 0; gy < Coords.CHUNK; gy += STEP)
                for (int gx = 0; gx < Coords.CHUNK; gx += STEP)
                {
                    // Every cell draws the same number of values, so one cell's outcome never
                    // shifts the rolls of the next.
                    int lx = gx + (int)(q.Next() * STEP), ly = gy + (int)(q.Next() * STEP);
                    double roll = q.Next(), tierRoll = q.Next();
                    int tx = o.X + lx, ty = o.Y + ly;
                    double h = RenderHeightAt(seed, tx, ty);
                    if (h < SEA_LEVEL + 0.5) continue;                       // water and wet shore
                    if (CaveMouthDepthAt(seed, tx, ty) > 0) continue;       // cave entrance bowl
                    if (IsTunnelAt(seed, tx, ty)) continue;                 // keep tunnel roofs bare
                    BiomeType b = BiomeAt(seed, tx, ty);
                    if (!PickNode(b, roll, out ResourceNodeType t)) continue;
                    int tier = 0;
                    if (t == ResourceNodeType.OreVein)
                    {
                        tier = baseTier + (b == BiomeType.Volcanic ? 1 : 0) - (tierRoll < 0.35 ? 1 : 0);
                        tier = Math.Max(0, Math.Min(4, tier));
                    }
                    gen.Nodes.Add(new NodeSpawn(lx, ly, t, tier));
                }

            // Ore in the tunnels of the cave systems that reach into this chunk.
            var oq = new Seq(Hash(seed, cx, cy, SALT_ORE));
            for (int gy = 0; gy < Coords.CHUNK; gy += STEP)
                for (int gx = 0; gx < Coords.CHUNK; gx += STEP)
                {
                    int lx = gx + (int)(oq.Next() * STEP), ly = gy + (int)(oq.Next() * STEP);
                    double roll = oq.Next();
                    int tx = o.X + lx, ty = o.Y + ly;
                    Cave cv = CaveFor(seed, tx, ty);
                    if (cv == null || roll >= 0.3) continue;
                    if (!TunnelS(cv, tx, ty, out double s)) continue;
                    if (tx == cv.Switch.X && ty == cv.Switch.Y) continue;   // keep the stairs clear
                    if (Math.Abs(tx - cv.Ex) <= 2 && Math.Abs(ty - cv.Ey) <= 2) continue;
                    int tier = Math.Max(0, Math.Min(4, baseTier + (DepthFromS(s) >= 11 ? 1 : 0)));
                    gen.Nodes.Add(new NodeSpawn(lx, ly, ResourceNodeType.OreVein, tier));
                }
            return gen;
        }

        /// <summary>Chance table per biome for one grid cell: tree, rock, ore vein, oil.</summary>
        static bool PickNode(BiomeType b, double roll, out ResourceNodeType t)
        {
            double tree, rock, ore, oil;
            switch (b)
            {
                case BiomeType.Grassland: tree = 0.14; rock = 0.07; ore = 0.015; oil = 0; break;
                case BiomeType.Forest: tree = 0.50; rock = 0.05; ore = 0.02; oil = 0; break;
                case BiomeType.Desert: tree = 0.02; rock = 0.12; ore = 0.05; oil = 0.012; break;
                case BiomeType.Tundra: tree = 0.16; rock = 0.10; ore = 0.04; oil = 0; break;
                case BiomeType.Volcanic: tree = 0; rock = 0.14; ore = 0.08; oil = 0.02; break;
                case BiomeType.Swamp: tree = 0.28; rock = 0.03; ore = 0; oil = 0.02; break;
                case BiomeType.Ruins: tree = 0.05; rock = 0.16; ore = 0.05; oil = 0; break;
                default: t = ResourceNodeType.Tree; return false;
            }
            if (roll < tree) { t = ResourceNodeType.Tree; return true; }
            roll -= tree;
            if (roll < rock) { t = ResourceNodeType.Rock; return true; }
            roll -= rock;
            if (roll < ore) { t = ResourceNodeType.OreVein; return true; }
            roll -= ore;
            if (roll < oil) { t = ResourceNodeType.OilBlock; return true; }
            t = ResourceNodeType.Tree;
            return false;
        }
    }
}
