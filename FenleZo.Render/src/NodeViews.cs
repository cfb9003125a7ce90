/*
 * Shows boulder resource nodes within the cull radius as pooled cubes on a shared material; every
 * other node type is ignored. Sync creates an entry the first time a boulder comes into range. On
 * every frame it places the cube on the terrain height at the blended position, sets shadows by
 * distance and applies the tier colour. Boulders not visited this frame go back to the pool. If
 * their tick position is still inside the cull radius, they are dissolved with the gather style.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Resource boulders: pooled primitive cubes on a shared material, tinted by tier.
    /// </summary>
    public sealed class NodeViews
    {
        private const float BLOCK_SIZE = 0.6f;

        private readonly ViewPool _blockPool;
        private readonly Dictionary<ResourceNode, Entry> _live = new Dictionary<ResourceNode, Entry>();
        private readonly HashSet<ResourceNode> _seen = new HashSet<ResourceNode>();
        /// <summary>
        /// Holds stale keys so entries are removed only after _live has been fully enumerated.
        /// </summary>
        private readonly List<ResourceNode> _stale = new List<ResourceNode>();

        private sealed class Entry
        {
            public GameObject Go;
            public Renderer[] Renderers;
        }

        public NodeViews(Transform parent)
        {
            var blockMat = ViewMaterials.GetShared("node_block");
            _blockPool = new ViewPool(parent, () =>
                ViewPrimitives.Create(PrimitiveType.Cube, "BlockNodeView", blockMat));
        }

        public void Sync(Sim.Sim sim, float alpha, int seed, Vector2 cullCenterTile, float viewR)
        {
            float cullR2 = ViewCulling.CullR2(viewR);
            float shadowR2 = ViewCulling.ShadowR2(viewR);
            _seen.Clear();

            var nodes = sim.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // Only boulders get a 3D mesh here.
                if (n.Type == ResourceNodeType.Boulders)
                {
                    float rx = Mathf.Lerp(n.Px, n.X, alpha), ry = Mathf.Lerp(n.Py, n.Y, alpha);
                    float ddx = rx - cullCenterTile.x, ddy = ry - cullCenterTile.y;
                    float d2 = ddx * ddx + ddy * ddy;
                    if (d2 > cullR2) continue;
                    _seen.Add(n);
                    if (!_live.TryGetValue(n, out var e))
                    {
                        e = new Entry();
                        e.Go = _blockPool.Acquire();
                        // Renderers, including inactive children, are cached once at acquisition
                        // so the per-frame shadow loop avoids a hierarchy search. Colour is set on
                        // the first renderer only.
                        e.Renderers = e.Go.GetComponentsInChildren<Renderer>(true);
                        _live[n] = e;
                    }
                    double rgh = WorldGen.RenderHeightAt(seed, rx, ry);
                    var pos = RenderConst.TileToWorld(rx, ry, (float)rgh);
                    // Unity's cube primitive is 1 unit wide, so at BLOCK_SIZE its half-height is
                    // 0.3. This lift rests the cube's base on the terrain.
                    pos.y += 0.3f;
                    e.Go.transform.localScale = Vector3.one * BLOCK_SIZE;
                    e.Go.transform.position = pos;
                    bool shadow = d2 <= shadowR2;
                    for (int r = 0; r < e.Renderers.Length; r++)
                        e.Renderers[r].shadowCastingMode = shadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    ViewMaterials.SetColor(e.Renderers[0], BlockColor(n));
                }
            }

            _stale.Clear();
            foreach (var kv in _live) if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                var n = _stale[i]; var e = _live[n];
                float dx = n.X - cullCenterTile.x, dy = n.Y - cullCenterTile.y;
                // A boulder that vanished while in range dissolves; one that only left range is
                // released at once.
                if (dx * dx + dy * dy <= cullR2)
                    DissolveFx.ReleaseWithDissolve(_blockPool, e.Go, DissolveStyle.Gather);
                else
                    _blockPool.Release(e.Go);
                _live.Remove(n);
            }
        }

        /// <summary>
        /// Boulder tint by tier: a warm dark gray scaled 0.75→1.07 from T0 (darkest) to T4 (brightest).
        /// </summary>
        private static Color BlockColor(ResourceNode n)
        {
            var warm = new Color(0.12f, 0.11f, 0.10f);   // low-luma warm gray base
            // The tier is clamped to 0–4, so T0 gives 0.75 and T4 gives 1.07. For example, T2
            // gives 0.91, which makes the red channel about 0.109.
            float t = 0.75f + Mathf.Clamp(n.Tier, 0, 4) * 0.08f;
            return warm * t;
        }

    }
}
