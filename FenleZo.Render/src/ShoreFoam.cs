/*
 * Draws pulsing foam quads on shoreline water tiles near the player. Each frame, Update checks the
 * player's distance from the last scan point and calls Rescan when needed. Rescan fills the spot
 * list from WaterTileCache for this seed, capped at MAX_PATCHES so one fixed matrix array and one
 * instanced draw cover every spot. The quad is built on first draw. After Dispose nulls the
 * material, Update still rescans but draws nothing.
 */
using System.Collections.Generic;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Foam patches on the water tiles that touch land, around the player. The shoreline is
    /// rescanned when the player has moved RESCAN tiles; patches pulse with a per-tile phase and
    /// dim at night.
    /// </summary>
    public sealed class ShoreFoam
    {
        const int RADIUS = 24;
        const float RESCAN = 6f;
        const int MAX_PATCHES = 1023;

        readonly int _seed;
        readonly List<Vector3> _spots = new List<Vector3>(256);
        readonly Matrix4x4[] _mats = new Matrix4x4[MAX_PATCHES];
        /// <summary>
        /// Starting at float.MaxValue puts any player position far past RESCAN, so the first Update
        /// always scans.
        /// </summary>
        Vector2 _scanAt = new Vector2(float.MaxValue, float.MaxValue);
        float _t;
        Material _mat;
        Mesh _quad;

        /// <summary>Shore segments (one a water tile on the shoreline) found by the last scan.</summary>
        public int SegmentCount => _spots.Count;

        public ShoreFoam(int seed)
        {
            _seed = seed;
            var sh = Shader.Find("FenleZo/ShoreFoam");
            if (sh != null) _mat = new Material(sh) { name = "ShoreFoam", hideFlags = HideFlags.HideAndDontSave };
        }

        public void Update(GameRoot root, float dt, float dayLight)
        {
            if (root == null || !root.Ready) return;
            _t += dt;
            var p = new Vector2(root.PlayerTileX, root.PlayerTileY);
            // The squared distance is compared with 36, so moving 5 tiles right and 4 up (about
            // 6.4 tiles) triggers a rescan.
            if ((p - _scanAt).sqrMagnitude > RESCAN * RESCAN) Rescan(p);
            if (_mat == null || _spots.Count == 0) return;
            if (_quad == null) _quad = BuildQuad();
            int n = Mathf.Min(_spots.Count, MAX_PATCHES);
            for (int i = 0; i < n; i++)
            {
                var s = _spots[i];
                // Each patch breathes on its own phase; at night the foam shrinks with the light.
                float k = (0.75f + 0.25f * Mathf.Sin(_t * 1.3f + s.x * 0.7f + s.z * 1.1f)) * Mathf.Lerp(0.6f, 1f, dayLight);
                // The sine term makes the first factor run from 0.5 to 1. With dayLight 0 the
                // scale is 0.3 to 0.6. Only x and z scale, so the quad stays flat.
                _mats[i] = Matrix4x4.TRS(s, Quaternion.identity, new Vector3(k, 1f, k));
            }
            Graphics.RenderMeshInstanced(new RenderParams(_mat), _quad, 0, _mats, n);
        }

        void Rescan(Vector2 p)
        {
            _scanAt = p;
            _spots.Clear();
            int cx = Mathf.FloorToInt(p.x), cy = Mathf.FloorToInt(p.y);
            // The window covers 49×49 tiles. Rows go upward, so if the cap is hit, the lowest rows
            // win.
            for (int y = cy - RADIUS; y <= cy + RADIUS; y++)
                for (int x = cx - RADIUS; x <= cx + RADIUS; x++)
                {
                    if (!WaterTileCache.IsWater(_seed, x, y)) continue;
                    // A tile counts as shoreline if any of its four edge neighbours is not water.
                    // Diagonal neighbours are not checked.
                    if (WaterTileCache.IsWater(_seed, x + 1, y) && WaterTileCache.IsWater(_seed, x - 1, y) &&
                        WaterTileCache.IsWater(_seed, x, y + 1) && WaterTileCache.IsWater(_seed, x, y - 1)) continue;
                    _spots.Add(new Vector3(x, Constants.WATER_SURFACE + 0.01f, y));
                    if (_spots.Count >= MAX_PATCHES) return;
                }
        }

        static Mesh BuildQuad()
        {
            var m = new Mesh { name = "shore_foam" };
            // The quad is 1.2 wide, so at full scale neighbouring patches overlap by 0.2.
            m.vertices = new[] { new Vector3(-0.6f, 0f, -0.6f), new Vector3(-0.6f, 0f, 0.6f), new Vector3(0.6f, 0f, -0.6f), new Vector3(0.6f, 0f, 0.6f) };
            m.triangles = new[] { 0, 1, 2, 2, 1, 3 };
            m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            m.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 0.1f, 1.2f));
            return m;
        }

        public void Dispose()
        {
            _spots.Clear();
            if (_mat != null) Object.Destroy(_mat);
            if (_quad != null) Object.Destroy(_quad);
            _mat = null; _quad = null;
        }
    }
}
