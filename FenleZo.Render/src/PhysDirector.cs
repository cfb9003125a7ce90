/*
 * Mirrors the sim's falling trees, corpses, rolled rocks and, when drop physics is enabled,
 * airborne drops into physics bodies owned by FallPhysics. Each Sync call first rebuilds the _seen
 * set from every sim object it visits. Objects that already have a body are counted toward their
 * kind's cap. New bodies are spawned only for objects that are still fresh, under the cap, inside
 * the spawn radius around the cull center and above water level. After all lists are walked,
 * SweepDead is given _aliveFn to remove bodies that are no longer alive.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>시뮬의 낙하 나무/시체/굴림 바위/드롭을 시야 반경 안에서 물리 표본으로 띄우고,
    /// 시뮬에서 사라진 표본은 거둔다.</summary>
    public sealed partial class PhysDirector
    {
        const int MAX_TREES = 8;
        const int MAX_CORPSES = 8;
        const int MAX_ROCKS = 4;
        const int MAX_DROPS = 10;
        /// <summary>
        /// A new body is spawned only while the object's T is at most 0.35. An object that already
        /// has a body keeps it however large T grows.
        /// </summary>
        const float FRESH_T = 0.35f;
        const float TREE_LEN = 1.9f;
        const float TREE_RAD = 0.16f;
        const float NEIGHBOR_PAD = 1.5f;

        /// <summary>
        /// Scales the sim drop velocity into world units before it is handed to SpawnDrop.
        /// </summary>
        static readonly float DROP_VEL_K = Mathf.Sqrt(1.5714285f);
        static readonly Color TREE_COLOR = new Color(0.42f, 0.29f, 0.18f);
        static readonly Color TREE_CHARRED = new Color(0.12f, 0.1f, 0.09f);
        static readonly Color ROCK_COLOR = new Color(0.55f, 0.55f, 0.58f);
        static readonly Color ORE_COLOR = new Color(0.75f, 0.6f, 0.25f);
        static readonly Color DROP_COLOR = new Color(0.95f, 0.8f, 0.35f);

        readonly FallPhysics _fall;
        readonly HashSet<object> _seen;
        readonly List<FallNeighbor> _neighbors;
        readonly Func<object, bool> _aliveFn;
        int _trees, _corpses, _rocks, _drops;

        public void Sync(GameRoot gr)
        {
            Sim.Sim sim = gr.Sim;
            int seed = gr.WorldSeed;
            Vector2 center = ViewCulling.CullCenterTile(gr);
            float r2 = PhysWorld.SPAWN_RADIUS * PhysWorld.SPAWN_RADIUS;

            // Counters restart every call, and each one counts bodies met so far in this pass,
            // both existing and newly spawned, toward its MAX_* cap.
            _seen.Clear();
            _trees = _corpses = _rocks = _drops = 0;

            List<FallingTree> trees = sim.FallingTrees;
            for (int i = 0; i < trees.Count; i++)
            {
                FallingTree t = trees[i];
                _seen.Add(t);
                if (_fall.Has(t)) { _trees++; continue; }
                // The cap and range checks apply only to spawning. The object was already added to
                // _seen above, whether or not it gets a body.
                if (t.T > FRESH_T || _trees >= MAX_TREES || !InRange(t.X, t.Y, center, r2)) continue;
                Vector3 w = Ground(seed, t.X, t.Y);
                if (IsSubmerged(seed, w)) continue;
                GatherNeighbors(sim, seed, t.X, t.Y);
                if (_fall.SpawnTree(t, w, TREE_LEN, TREE_RAD, t.Dir, _neighbors, t.Charred ? TREE_CHARRED : TREE_COLOR)) _trees++;
            }

            List<Corpse> corpses = sim.Corpses;
            for (int i = 0; i < corpses.Count; i++)
            {
                Corpse c = corpses[i];
                _seen.Add(c);
                if (_fall.Has(c)) { _corpses++; continue; }
                // Shattered corpses never get a new body, but they still go into _seen.
                if (c.Shattered || c.T > FRESH_T || _corpses >= MAX_CORPSES || !InRange(c.X, c.Y, center, r2)) continue;
                Vector3 w = Ground(seed, c.X, c.Y);
                if (IsSubmerged(seed, w)) continue;
                // Missing knockback falls back to zero, and a missing colour falls back to the
                // grey hex 0x9A9A9A.
                float kbx = c.Kbx ?? 0f, kbz = c.Kbz ?? 0f;
                Color color = ViewMaterials.FromHex(c.Color ?? 0x9A9A9A);
                if (_fall.SpawnCorpse(c, w, c.SizeR, c.SizeH, c.SizeR, c.Dir, 1.6f, kbx, kbz, color)) _corpses++;
            }

            List<RolledRock> rocks = sim.RolledRocks;
            for (int i = 0; i < rocks.Count; i++)
            {
                RolledRock r = rocks[i];
                _seen.Add(r);
                if (_fall.Has(r)) { _rocks++; continue; }
                if (r.T > FRESH_T || _rocks >= MAX_ROCKS || !InRange(r.X, r.Y, center, r2)) continue;
                Vector3 w = Ground(seed, r.X, r.Y);
                if (IsSubmerged(seed, w)) continue;
                float radius = r.Ore ? 0.34f : 0.3f;
                if (_fall.SpawnRollingRock(r, w, radius, r.Dir, r.Ore ? ORE_COLOR : ROCK_COLOR)) _rocks++;
            }

            if (PhysWorld.DropPhysics)
            {
                List<Drop> drops = sim.Drops;
                for (int i = 0; i < drops.Count; i++)
                {
                    Drop d = drops[i];
                    // Landed or discarded drops are skipped before _seen.Add, so they are the only
                    // objects here left out of _seen.
                    if (d.Landed || d.Discarded) continue;
                    _seen.Add(d);
                    if (_fall.Has(d)) { _drops++; continue; }
                    if (_drops >= MAX_DROPS || !InRange(d.X, d.Y, center, r2)) continue;
                    Vector3 w = Ground(seed, d.X, d.Y);
                    if (IsSubmerged(seed, w)) continue;
                    // Lifts the spawn point by the 0.12 drop radius plus any positive sim height
                    // Z, so the sphere starts on or above the ground.
                    w.y += 0.12f + Mathf.Max(0f, d.Z);
                    // Sim Vz becomes world Y and sim Vy becomes world Z, because the sim's
                    // vertical axis is Z.
                    Vector3 vel = new Vector3(d.Vx, d.Vz, d.Vy) * DROP_VEL_K;
                    if (_fall.SpawnDrop(d, w, vel, 0.12f, DROP_COLOR)) _drops++;
                }
            }

            _fall.SweepDead(_aliveFn);
        }

        static bool InRange(float tx, float ty, Vector2 center, float r2)
        {
            float dx = tx - center.x, dy = ty - center.y;
            // Squared-distance test with an inclusive edge. With r2 = 34² = 1156, an offset of
            // (30, 16) gives 900 + 256 = 1156 and is in range.
            return dx * dx + dy * dy <= r2;
        }

        static Vector3 Ground(int seed, float tx, float ty)
        {
            // Converts tile coordinates at height 0, then replaces Y with the interpolated terrain
            // height at that world XZ.
            Vector3 w = RenderConst.TileToWorld(tx, ty, 0f);
            w.y = PhysGround.GroundY(seed, w.x, w.z);
            return w;
        }

        /// <summary>
        /// Below the Y of height layer 3, the water surface level used by PhysGround.IsWater.
        /// </summary>
        static bool IsSubmerged(int seed, Vector3 w) { return w.y < RenderConst.HeightToY(3f); }

        // 쓰러지는 나무 주변의 자원 노드(나무/바위)를 최대 6개 모은다.
        void GatherNeighbors(Sim.Sim sim, int seed, float fx, float fy)
        {
            _neighbors.Clear();
            float r2 = 3.4f * 3.4f;
            List<ResourceNode> nodes = sim.Nodes;
            // Stops after 6 neighbours, in sim node order, not nearest first.
            for (int i = 0; i < nodes.Count && _neighbors.Count < 6; i++)
            {
                ResourceNode n = nodes[i];
                float dx = n.X - fx, dy = n.Y - fy;
                float d2 = dx * dx + dy * dy;
                // Keeps nodes from 0.2 up to 3.4 tiles away (d2 from 0.04 to 11.56). A node at
                // almost the same spot as the falling tree is left out.
                if (d2 > r2 || d2 < 0.04f) continue;
                bool tree = n.Type == ResourceNodeType.Tree;
                Vector3 w = Ground(seed, n.X, n.Y);
                // Trees use the falling-tree trunk size. Every other node type is treated as a
                // 0.3-radius, 0.6-high obstacle.
                _neighbors.Add(new FallNeighbor { Wx = w.x, Wz = w.z, BaseY = w.y, Radius = tree ? TREE_RAD : 0.3f, Height = tree ? TREE_LEN : 0.6f });
            }
        }
    }
}
