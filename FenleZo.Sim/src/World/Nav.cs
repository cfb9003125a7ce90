using System;
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>
    /// Tile navigation for movers. A position's tile is its rounded coordinate. A step into
    /// another tile needs the tile unblocked, the height step passable and, for diagonals, the
    /// corner rule of the context. When the straight line is blocked the mover follows an A*
    /// tile path (8 directions), re-planned at most every REPATH_CD seconds.
    /// </summary>
    public static class Nav
    {
        const float DEFAULT_R = 0.3f;
        const float REPATH_CD = 0.6f;
        const float WAYPOINT_R = 0.4f;
        const float MAX_SUBSTEP = 0.45f;
        const int SEARCH_MARGIN = 32;
        const int SEARCH_SPAN_MAX = 256;
        const int MAX_EXPAND = 8000;

        static readonly List<INavMover> _near = new List<INavMover>(16);

        /// <summary>One int per tile; unique for coordinates -4096..4095 (the key Sim's node and block sets use).</summary>
        public static int TileKey(int x, int y) => (x + 4096) * 8192 + (y + 4096);

        static int Tile(float v) => (int)Math.Floor(v + 0.5f);

        /// <summary>
        /// Moves b up to speed*dt towards (gx, gy) and returns the distance still left to the goal.
        /// </summary>
        public static float NavMove(INavMover b, float gx, float gy, float speed, float dt, INavCtx ctx)
        {
            if (b.NavRepathCd != null) b.NavRepathCd = b.NavRepathCd.Value - dt;
            float dx = gx - b.X, dy = gy - b.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-4f) { b.NavPath = null; return d; }
            float step = Math.Min(d, Math.Max(0f, speed) * dt);
            if (step <= 0f) return d;

            int goalKey = TileKey(Tile(gx), Tile(gy));
            List<Int2> path = b.NavPath;
            if (path != null && (b.NavGoalKey != goalKey || path.Count == 0)) b.NavPath = path = null;
            bool moved = false;
            if (path == null)
            {
                moved = TryMove(b, dx / d * step, dy / d * step, ctx);
                if (!moved && (b.NavRepathCd == null || b.NavRepathCd.Value <= 0f))
                {
                    path = FindPath(Tile(b.X), Tile(b.Y), Tile(gx), Tile(gy), ctx);
                    if (path != null && path.Count == 0) path = null;
                    b.NavPath = path;
                    b.NavGoalKey = goalKey;
                    b.NavRepathCd = REPATH_CD;
                }
            }
            if (!moved && path != null)
            {
                while (path.Count > 0 && Dist(b.X, b.Y, path[0].X, path[0].Y) < WAYPOINT_R) path.RemoveAt(0);
                if (path.Count == 0)
                {
                    b.NavPath = null;
                    moved = TryMove(b, dx / d * step, dy / d * step, ctx);
                }
                else
                {
                    float wx = path[0].X - b.X, wy = path[0].Y - b.Y;
                    float wd = (float)Math.Sqrt(wx * wx + wy * wy);
                    float st = Math.Min(step, wd);
                    moved = TryMove(b, wx / wd * st, wy / wd * st, ctx)
                         || TryMove(b, Math.Sign(wx) * Math.Min(st, Math.Abs(wx)), 0f, ctx)
                         || TryMove(b, 0f, Math.Sign(wy) * Math.Min(st, Math.Abs(wy)), ctx);
                    // Stuck on the path (something moved into the way): plan again after the cooldown.
                    if (!moved) b.NavPath = null;
                }
            }
            // Neither the line nor a path moved the body: slide along whichever axis is open.
            if (!moved && !TryMove(b, dx / d * step, 0f, ctx)) TryMove(b, 0f, dy / d * step, ctx);
            Separate(b, ctx);
            dx = gx - b.X; dy = gy - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        static float Dist(float x, float y, int tx, int ty)
        {
            float dx = tx - x, dy = ty - y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Moves by (mx, my) in sub-steps of under half a tile; stops at the first refused tile.</summary>
        static bool TryMove(INavMover b, float mx, float my, INavCtx ctx)
        {
            float len = (float)Math.Sqrt(mx * mx + my * my);
            if (len < 1e-6f) return false;
            int n = Math.Max(1, (int)Math.Ceiling(len / MAX_SUBSTEP));
            float sx = mx / n, sy = my / n;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                if (!StepOk(b.X, b.Y, b.X + sx, b.Y + sy, ctx)) break;
                b.X += sx; b.Y += sy; any = true;
            }
            return any;
        }

        static bool StepOk(float fx, float fy, float nx, float ny, INavCtx ctx)
        {
            int ftx = Tile(fx), fty = Tile(fy), ttx = Tile(nx), tty = Tile(ny);
            // Moving within one tile is always allowed, so a body standing on a blocked tile can
            // still walk off it.
            if (ftx == ttx && fty == tty) return true;
            return EdgeOk(ftx, fty, ttx, tty, ctx, false);
        }

        static bool EdgeOk(int fx, int fy, int tx, int ty, INavCtx ctx, bool goal)
        {
            if (!goal && ctx.Blocked(tx, ty)) return false;
            if (!ctx.Passable(fx, fy, tx, ty)) return false;
            if (fx != tx && fy != ty)
            {
                bool a = ctx.Blocked(tx, fy), c = ctx.Blocked(fx, ty);
                if (ctx.StrictCorner() ? (a || c) : (a && c)) return false;
            }
            return true;
        }

        /// <summary>Pushes b out of other movers it overlaps (half the overlap, never into a refused tile).</summary>
        static void Separate(INavMover b, INavCtx ctx)
        {
            if (b.NoSep) return;
            float rb = b.R ?? DEFAULT_R;
            ctx.QueryMovers(b.X, b.Y, rb * 4f, _near);
            for (int i = 0; i < _near.Count; i++)
            {
                INavMover o = _near[i];
                if (ReferenceEquals(o, b) || o.NoSep) continue;
                float rr = rb + (o.R ?? DEFAULT_R);
                float dx = b.X - o.X, dy = b.Y - o.Y;
                float dd = (float)Math.Sqrt(dx * dx + dy * dy);
                if (dd >= rr || dd < 1e-4f) continue;
                float push = (rr - dd) * 0.5f;
                float px = b.X + dx / dd * push, py = b.Y + dy / dd * push;
                if (StepOk(b.X, b.Y, px, py, ctx)) { b.X = px; b.Y = py; }
            }
            _near.Clear();
        }

        /// <summary>
        /// A* over tiles from (sx, sy) to (dx, dy) with 8 neighbours. The goal tile may itself be
        /// blocked (a node or building one walks up to). Returns the tiles after the start up to
        /// and including the goal, or null when no path is found inside the search window.
        /// </summary>
        public static List<Int2> FindPath(int sx, int sy, int dx, int dy, INavCtx ctx)
        {
            if (sx == dx && sy == dy) return new List<Int2>();
            int minX = Math.Min(sx, dx) - SEARCH_MARGIN, minY = Math.Min(sy, dy) - SEARCH_MARGIN;
            int w = Math.Abs(dx - sx) + SEARCH_MARGIN * 2 + 1, h = Math.Abs(dy - sy) + SEARCH_MARGIN * 2 + 1;
            if (w > SEARCH_SPAN_MAX || h > SEARCH_SPAN_MAX) return null;
            int n = w * h;
            var g = new float[n];
            var from = new int[n];
            var state = new byte[n];   // 0 unseen, 1 open, 2 closed
            int start = (sy - minY) * w + (sx - minX), goal = (dy - minY) * w + (dx - minX);
            for (int i = 0; i < n; i++) { g[i] = float.MaxValue; from[i] = -1; }
            var open = new PriorityQueue<int, float>();
            g[start] = 0f; state[start] = 1;
            open.Enqueue(start, Heur(sx, sy, dx, dy));
            int expanded = 0;
            while (open.Count > 0)
            {
                int cur = open.Dequeue();
                if (state[cur] == 2) continue;
                state[cur] = 2;
                if (cur == goal) break;
                if (++expanded > MAX_EXPAND) return null;
                int cx = cur % w + minX, cy = cur / w + minY;
                for (int k = 0; k < 8; k++)
                {
                    int nx = cx + DX[k], ny = cy + DY[k];
                    int lx = nx - minX, ly = ny - minY;
                    if (lx < 0 || ly < 0 || lx >= w || ly >= h) continue;
                    int ni = ly * w + lx;
                    if (state[ni] == 2) continue;
                    if (!EdgeOk(cx, cy, nx, ny, ctx, ni == goal)) continue;
                    float ng = g[cur] + (k < 4 ? 1f : 1.41421356f);
                    if (ng >= g[ni]) continue;
                    g[ni] = ng; from[ni] = cur; state[ni] = 1;
                    open.Enqueue(ni, ng + Heur(nx, ny, dx, dy));
                }
            }
            if (from[goal] < 0) return null;
            var path = new List<Int2>();
            for (int c = goal; c != start; c = from[c]) path.Add(new Int2(c % w + minX, c / w + minY));
            path.Reverse();
            return path;
        }

        static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] DY = { 0, 0, 1, -1, 1, -1, 1, -1 };

        static float Heur(int x, int y, int gx, int gy)
        {
            int ax = Math.Abs(gx - x), ay = Math.Abs(gy - y);
            return Math.Max(ax, ay) + 0.41421356f * Math.Min(ax, ay);
        }
    }
}
