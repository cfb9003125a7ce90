/*
 * Draws waterfalls around the camera. Each Update turns the camera's tile position into a block
 * and walks the 7×7 blocks around it. Any block not yet in the cache is scanned once, and its list
 * of falls is kept for later frames. The visible falls are then drawn as copies of one shared
 * sheet mesh, each placed, turned and stretched by its Fall. The material is made only in the
 * constructor, so without the shader the scan still runs but nothing is drawn.
 */
using System.Collections.Generic;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Falls where a stream runs over a steep step: stream tiles near the camera whose downhill
    /// neighbour is at least DROP layers lower get a falling-water mesh from the top of the step
    /// to the bottom. Found spots are kept per 16-tile block, so a block is scanned once.
    /// </summary>
    public sealed class Waterfalls
    {
        const int BLOCK = 16;
        const int RADIUS_BLOCKS = 3;
        const float DROP = 3f;                  // layers (0.375 units) of step that make a fall

        public struct Fall { public Vector3 Top; public float Height; public float Yaw; }

        readonly int _seed;
        readonly Dictionary<long, List<Fall>> _blocks = new Dictionary<long, List<Fall>>();
        readonly List<Fall> _visible = new List<Fall>(32);
        Material _mat;
        Mesh _sheet;

        public int VisibleCount => _visible.Count;
        public int ScannedCells => _blocks.Count;

        public Waterfalls(int seed)
        {
            _seed = seed;
            var sh = Shader.Find("FenleZo/Waterfall");
            if (sh != null) _mat = new Material(sh) { name = "Waterfall", hideFlags = HideFlags.HideAndDontSave };
        }

        /// <summary>
        /// Puts bx in the high 32 bits and by, cast to uint, in the low 32 bits, so a negative by
        /// cannot sign-extend into bx's half. For example, (-1, 2) and (1, 2) give different keys.
        /// </summary>
        static long Key(int bx, int by) => ((long)bx << 32) ^ (uint)by;

        public void Update(float camTx, float camTy)
        {
            // Rounds down, so negative tiles land in the right block: tile -1 is in block -1, not
            // block 0.
            int bx0 = Mathf.FloorToInt(camTx / BLOCK), by0 = Mathf.FloorToInt(camTy / BLOCK);
            _visible.Clear();
            for (int by = by0 - RADIUS_BLOCKS; by <= by0 + RADIUS_BLOCKS; by++)
                for (int bx = bx0 - RADIUS_BLOCKS; bx <= bx0 + RADIUS_BLOCKS; bx++)
                {
                    long k = Key(bx, by);
                    // Empty lists are cached too, so a block with no falls is never scanned again
                    // until Dispose clears the cache.
                    if (!_blocks.TryGetValue(k, out var list)) _blocks[k] = list = Scan(bx, by);
                    _visible.AddRange(list);
                }
            if (_mat == null || _visible.Count == 0) return;
            // The sheet mesh is built once, the first time there is something to draw.
            if (_sheet == null) _sheet = BuildSheet();
            for (int i = 0; i < _visible.Count; i++)
            {
                var f = _visible[i];
                // The sheet hangs from y 0 down to y -1, so scaling y by Height makes it reach
                // from Top down to the foot of the step.
                var m = Matrix4x4.TRS(f.Top, Quaternion.Euler(0f, f.Yaw, 0f), new Vector3(1f, f.Height, 1f));
                Graphics.RenderMesh(new RenderParams(_mat), _sheet, 0, m);
            }
        }

        List<Fall> Scan(int bx, int by)
        {
            var list = new List<Fall>();
            for (int y = by * BLOCK; y < (by + 1) * BLOCK; y++)
                for (int x = bx * BLOCK; x < (bx + 1) * BLOCK; x++)
                {
                    if (!WorldGen.IsStreamWater(_seed, x, y)) continue;
                    float h = (float)WorldGen.RenderHeightAt(_seed, x, y);
                    // Steepest drop among the four neighbours.
                    float best = 0f; int dx = 0, dy = 0;
                    for (int d = 0; d < 4; d++)
                    {
                        // The four neighbours are checked in the order +x, -x, +y, -y.
                        int nx = d == 0 ? 1 : d == 1 ? -1 : 0, ny = d == 2 ? 1 : d == 3 ? -1 : 0;
                        float drop = h - (float)WorldGen.RenderHeightAt(_seed, x + nx, y + ny);
                        // Best starts at 0, so neighbours that are higher are ignored. A tie keeps
                        // the earlier direction.
                        if (drop > best) { best = drop; dx = nx; dy = ny; }
                    }
                    // For example, a height of 10 with its lowest neighbour at 8 gives a drop of 2
                    // and is skipped. A neighbour at 6 gives a drop of 4 and makes a fall.
                    if (best < DROP) continue;
                    // The top sits on the edge halfway toward the lower neighbour, at the stream's
                    // own height. Yaw is 90° for +x and 0° for +y.
                    list.Add(new Fall
                    {
                        Top = RenderConst.TileToWorld(x + dx * 0.5f, y + dy * 0.5f, h),
                        Height = best * RenderConst.HEIGHT_UNIT,
                        Yaw = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg,
                    });
                }
            return list;
        }

        static Mesh BuildSheet()
        {
            // A unit-high sheet hanging down from its top edge, facing along +z.
            var m = new Mesh { name = "waterfall" };
            // The bottom edge is pushed 0.1 along +z, so the sheet leans out over the drop.
            m.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, -1f, 0.1f), new Vector3(0.5f, -1f, 0.1f) };
            m.triangles = new[] { 0, 1, 2, 2, 1, 3 };
            m.uv = new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// Clearing the cache makes later blocks rescan. Because the material is destroyed and
        /// never made again, Update still scans after this but draws nothing.
        /// </summary>
        public void Dispose()
        {
            _blocks.Clear();
            _visible.Clear();
            if (_mat != null) Object.Destroy(_mat);
            if (_sheet != null) Object.Destroy(_sheet);
            _mat = null; _sheet = null;
        }
    }
}
