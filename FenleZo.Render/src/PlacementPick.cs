/*
 * Converts screen points into tile positions and finds which object column a screen ray hits
 * during placement. ScreenToTile intersects the camera ray with terrain height. PickTallTile tests
 * the ray against upright boxes that CollectColumns builds from buildings, fence paths, bases,
 * workers, animals, monsters and, near the player, resource nodes and drops. Callers fill a
 * reusable list with CollectColumns, then pass it with the same seed and underground flag, so box
 * bottoms sit on the terrain heights used for ground picks.
 */
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render
{
    public static class PlacementPick
    {
        /// <summary>
        /// Half-width of each column's box on both horizontal axes, making boxes 1.1 tiles wide.
        /// </summary>
        public const float HALF = 0.55f;
        /// <summary>
        /// Resource nodes and drops farther than this from the player are left out of the column
        /// list.
        /// </summary>
        private const float COLLECT_R = 30f;

        /// <summary>
        /// Intersects the ray with a flat plane, samples terrain height at the hit tile and
        /// re-intersects at that height, up to 5 times or until the height changes by less than
        /// 0.001. For example, origin y 20 and direction y -0.5 hit y 0 at t 40; if the terrain
        /// there is 2, the next pass uses t 36. A null camera or near-horizontal ray returns the
        /// fallback, and seed 0 treats the ground as flat at zero.
        /// </summary>
        public static Vector2 ScreenToTile(Camera cam, Vector2 screenPos, int seed, bool underground, float fallbackTx, float fallbackTz)
        {
            if (cam == null) return new Vector2(fallbackTx, fallbackTz);
            Ray ray = cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            if (Mathf.Abs(d.y) < 1e-6f) return new Vector2(fallbackTx, fallbackTz);

            float yGround = 0f;
            float tx = fallbackTx, tz = fallbackTz;
            const int ITERS = 5;
            for (int i = 0; i < ITERS; i++)
            {
                float t = (yGround - o.y) / d.y;
                tx = o.x + d.x * t;
                tz = o.z + d.z * t;
                if (seed == 0) break;
                float yNew = GroundY(seed, tx, tz, underground);
                if (Mathf.Abs(yNew - yGround) < 0.001f) break;
                yGround = yNew;
            }
            return new Vector2(tx, tz);
        }

        /// <summary>
        /// Height of the nearest whole tile from the underground or surface generator, scaled into
        /// render units; seed 0 means flat at zero.
        /// </summary>
        public static float GroundY(int seed, float tx, float tz, bool underground)
        {
            if (seed == 0) return 0f;
            int gx = MathJs.RoundI(tx);
            int gy = MathJs.RoundI(tz);
            float y = (float)(underground
                ? WorldGen.GroundHeightAt(seed, gx, gy)
                : WorldGen.HeightAt(seed, gx, gy));
            return y * RenderConst.HEIGHT_UNIT;
        }

        /// <summary>
        /// An upright pick box centred at X,Y in tile space, reaching H above its ground.
        /// </summary>
        public struct Column
        {
            public float X, Y, H;
            public Column(float x, float y, float h) { X = x; Y = y; H = h; }
        }

        /// <summary>
        /// Slab-tests the ray against each box, which spans from 0.1 below ground up to ground plus
        /// H, and keeps the nearest hit in front of the camera. When the ray starts inside a box,
        /// tmin is negative and the exit distance tmax is used instead.
        /// </summary>
        public static bool PickTallTile(Camera cam, Vector2 screenPos, List<Column> items, int seed, bool underground, out Column hit)
        {
            hit = default;
            if (cam == null || items == null || items.Count == 0) return false;
            Ray ray = cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            float best = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < items.Count; i++)
            {
                Column s = items[i];
                float ground = GroundY(seed, s.X, s.Y, underground);
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                if (!Slab(o.x, d.x, s.X - HALF, s.X + HALF, ref tmin, ref tmax)) continue;
                if (!Slab(o.y, d.y, ground - 0.1f, ground + s.H, ref tmin, ref tmax)) continue;
                if (!Slab(o.z, d.z, s.Y - HALF, s.Y + HALF, ref tmin, ref tmax)) continue;
                float tHit = tmin >= 0f ? tmin : tmax;
                if (tHit >= 0f && tHit < best) { best = tHit; hit = s; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Narrows [t0, t1] to where the ray lies between lo and hi on one axis; a ray parallel to
        /// that axis passes only if its origin is already in range. Returns false once the interval
        /// is empty.
        /// </summary>
        private static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float tmp = a; a = b; b = tmp; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t1 >= t0;
        }

        /// <summary>
        /// Clears and refills the list on each call.
        /// </summary>
        public static void CollectColumns(Sim.Sim sim, List<Column> outList)
        {
            outList.Clear();
            if (sim == null) return;

            BaseSystem bs = sim.Base;
            if (bs != null)
            {
                List<Building> bL = bs.Buildings;
                for (int i = 0; i < bL.Count; i++)
                {
                    Building b = bL[i];
                    // Fences with a path get a column at each vertex plus fill-in columns about
                    // every 0.5 units along each segment, so fence runs are pickable between
                    // corners; a 2.2-long segment gives n=4 and adds points at 1/4, 1/2 and 3/4.
                    bool isFencePathed = b.Path != null && b.Path.Count > 0 && IsFenceType(b.Type);
                    if (isFencePathed)
                    {
                        // Fence height is 1.35 scaled by the building's height multiplier, or 1
                        // when that is unset.
                        float fh = 1.35f * (b.Hmul ?? 1f);
                        List<Vec2> path = b.Path;
                        for (int pi = 0; pi < path.Count; pi++)
                        {
                            Vec2 p = path[pi];
                            outList.Add(new Column(p.X, p.Y, fh));
                            if (pi > 0)
                            {
                                Vec2 prev = path[pi - 1];
                                Vec2 cur = p;
                                int n = Mathf.FloorToInt(Mathf.Sqrt((cur.X - prev.X) * (cur.X - prev.X) + (cur.Y - prev.Y) * (cur.Y - prev.Y)) / 0.5f);
                                for (int k = 1; k < n; k++)
                                {
                                    float tt = (float)k / n;
                                    outList.Add(new Column(prev.X + (cur.X - prev.X) * tt, prev.Y + (cur.Y - prev.Y) * tt, fh));
                                }
                            }
                        }
                        continue;
                    }
                    bool isBp = !string.IsNullOrEmpty(b.BlueprintId);
                    // Other buildings use one column at their grid tile, taller for blueprint
                    // buildings.
                    outList.Add(new Column(b.Gx, b.Gy, isBp ? 2.6f : 1.2f));
                }

                List<global::FenleZo.Sim.Base> baseList = bs.Bases;
                for (int i = 0; i < baseList.Count; i++)
                {
                    Sim.Base bb = baseList[i];
                    outList.Add(new Column(bb.X, bb.Y, 1.4f));
                }
            }

            List<WorkerNpc> workers = sim.Workers;
            for (int i = 0; i < workers.Count; i++)
            {
                WorkerNpc w = workers[i];
                outList.Add(new Column(w.X, w.Y, 1.6f));
            }

            Character pl = sim.Player;
            // With no player, the distance filter below is measured from the origin.
            float pxX = pl != null ? pl.X : 0f;
            float pxY = pl != null ? pl.Y : 0f;

            List<Animal> animals = sim.Animals;
            for (int i = 0; i < animals.Count; i++)
            {
                Animal a = animals[i];
                // Animals and monsters are snapped to the nearest whole tile; monster height grows
                // with scale.
                outList.Add(new Column(MathJs.Round(a.X), MathJs.Round(a.Y), 0.7f));
            }

            List<Monster> monsters = sim.Monsters;
            for (int i = 0; i < monsters.Count; i++)
            {
                Monster m = monsters[i];
                outList.Add(new Column(MathJs.Round(m.X), MathJs.Round(m.Y), 0.6f + m.Scale * 0.7f));
            }

            const float R2 = COLLECT_R * COLLECT_R;
            List<ResourceNode> nodes = sim.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                ResourceNode n = nodes[i];
                float dx = n.X - pxX, dy = n.Y - pxY;
                if (dx * dx + dy * dy > R2) continue;
                // Node height by type: mines tallest, then bushes, tufts lowest, and other types
                // 0.5.
                float h = n.Type == ResourceNodeType.Mine ? 2.2f
                        : n.Type == ResourceNodeType.Bush ? 0.6f
                        : n.Type == ResourceNodeType.Tuft ? 0.3f
                        : 0.5f;
                outList.Add(new Column(n.X, n.Y, h));
            }

            List<Drop> drops = sim.Drops;
            for (int i = 0; i < drops.Count; i++)
            {
                Drop d = drops[i];
                float dx = d.X - pxX, dy = d.Y - pxY;
                if (dx * dx + dy * dy > R2) continue;
                outList.Add(new Column(MathJs.Round(d.X), MathJs.Round(d.Y), 0.3f));
            }
        }

        private static bool IsFenceType(string t)
        {
            // Only these four type ids count as path-laid fences.
            return t == "fence_wood" || t == "fence_stone" || t == "fence_copper" || t == "fence_iron";
        }
    }
}
