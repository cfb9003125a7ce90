/*
 * Builds one dynamic mesh of per-tile quads for wet ground around the camera and fades it in with
 * the frame's wetness. Update hides it during snow or when wetness is below 0.04. It rebuilds
 * whenever the rounded camera tile changes, then sets opacity and fill. Rebuild reads the sim's
 * puddle level for each tile in a square of PUDDLE_RADIUS. It keeps only tiles whose axis
 * neighbours at distance 1 and 2 all have height at least 3. It stores the level in vertex alpha
 * and stops at PUDDLE_MAX quads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;

namespace FenleZo.Render.Weather
{
    /// <summary>Dynamische Boden-Nässe. Ein Quad je nasser Kachel im 37×37-Bereich
    /// um die Kamera, nur wo alle Nachbarn im Abstand 1 und 2 mindestens Höhe 3 haben.
    /// Neuaufbau bei jedem Kachel-Wechsel der Kamera.</summary>
    public sealed class PuddleFx
    {
        private static readonly int _idOpacity = Shader.PropertyToID("_Opacity");
        private static readonly int _idFill = Shader.PropertyToID("_Fill");
        private static readonly int _idTileScale = Shader.PropertyToID("_TileScale");

        private readonly GameObject _go;
        private readonly MeshRenderer _mr;
        private readonly Mesh _mesh;
        private readonly Material _mat;
        private int _count;
        /// <summary>
        /// Highest puddle level found in the last rebuild, used to gate visibility.
        /// </summary>
        private float _maxLevel;

        private readonly List<Vector3> _verts = new List<Vector3>(WeatherConst.PUDDLE_MAX * 4);
        private readonly List<Vector2> _uvs = new List<Vector2>(WeatherConst.PUDDLE_MAX * 4);
        private readonly List<Color32> _cols = new List<Color32>(WeatherConst.PUDDLE_MAX * 4);
        private readonly List<int> _tris = new List<int>(WeatherConst.PUDDLE_MAX * 6);
        /// <summary>
        /// Start far from any real tile so the first Update always rebuilds.
        /// </summary>
        private int _lastTx = -9999, _lastTy = -9999;

        public PuddleFx(Transform root)
        {
            _mesh = new Mesh { name = "RF_PuddleMesh", hideFlags = HideFlags.HideAndDontSave };
            // Marked dynamic because the mesh is rewritten on every tile change.
            _mesh.MarkDynamic();
            _mat = WeatherShaders.NewMaterial(WeatherShaders.Puddle, "RF_PuddleMat");
            // Opacity and fill start at 0 and are only set in Update.
            if (_mat != null) { _mat.SetFloat(_idTileScale, WeatherConst.PUDDLE_TILE_SCALE); _mat.SetFloat(_idOpacity, 0f); _mat.SetFloat(_idFill, 0f); }

            _go = new GameObject("Puddles");
            _go.transform.SetParent(root, false); _go.transform.position = Vector3.zero;
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _mr = _go.AddComponent<MeshRenderer>();
            _mr.sharedMaterial = _mat;
            _mr.shadowCastingMode = ShadowCastingMode.Off;
            _mr.receiveShadows = true;
            _mr.enabled = false;
        }

        public void Dispose()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
        }

        /// <summary>Nur sichtbar, wenn Quads vorhanden sind.</summary>
        public void SetActive(bool on) { if (_mr != null) _mr.enabled = on && _count > 0; }

        /// <summary>Blendet die Pfützen nach der Nässe ein; aus bei Schnee oder zu wenig Nässe.</summary>
        public void Update(Sim.Sim sim, in WeatherFrame f)
        {
            // Snow hides the puddles without touching the cached mesh.
            if (f.IsSnow) { _mr.enabled = false; return; }
            float w = f.Wetness;
            if (w < 0.04f) { _mr.enabled = false; return; }

            // Rounds to the nearest tile: 3.5 → 4, −0.5 → 0.
            int tx = Mathf.FloorToInt(f.CenterX + 0.5f), ty = Mathf.FloorToInt(f.CenterZ + 0.5f);
            if (tx != _lastTx || ty != _lastTy) { Rebuild(sim, f.Seed, tx, ty); _lastTx = tx; _lastTy = ty; }
            if (_count == 0) { _mr.enabled = false; return; }
            // Hides the mesh when even the strongest puddle stays below the threshold. Example: w
            // = 0.3 and _maxLevel = 0.5 give 0.25·PUDDLE_OPACITY_MAX.
            if (Mathf.Min(1f, w * _maxLevel / 0.6f) * WeatherConst.PUDDLE_OPACITY_MAX < WeatherConst.PUDDLE_THRESHOLD) { _mr.enabled = false; return; }
            // Opacity saturates at w ≈ 0.67.
            float alpha = Mathf.Min(1f, w * 1.5f) * WeatherConst.PUDDLE_OPACITY_MAX;
            // Fill is 1 at w = 0.6. The square root lifts small values: w = 0.15 → 0.5.
            float fill = Mathf.Sqrt(Mathf.Min(1f, w / 0.6f));
            if (_mat != null)
            {
                _mat.SetFloat(_idOpacity, alpha);
                _mat.SetFloat(_idFill, fill);
            }
            _mr.enabled = true;
        }

        private void Rebuild(Sim.Sim sim, int seed, int cx, int cy)
        {
            _verts.Clear(); _uvs.Clear(); _cols.Clear(); _tris.Clear();
            _count = 0; _maxLevel = 0f;
            // Rows are scanned from −dy upward, so once PUDDLE_MAX is reached, tiles in later rows
            // are dropped.
            for (int dy = -WeatherConst.PUDDLE_RADIUS; dy <= WeatherConst.PUDDLE_RADIUS && _count < WeatherConst.PUDDLE_MAX; dy++)
            {
                for (int dx = -WeatherConst.PUDDLE_RADIUS; dx <= WeatherConst.PUDDLE_RADIUS && _count < WeatherConst.PUDDLE_MAX; dx++)
                {
                    int tx = cx + dx, ty = cy + dy;
                    float i = sim.PuddleLevelAt(tx, ty);
                    if (i <= 0f) continue;
                    // Only straight-axis neighbours are checked, never diagonals.
                    if (WorldGen.HeightAt(seed, tx + 2, ty) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx - 2, ty) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx, ty + 2) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx, ty - 2) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx + 1, ty) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx - 1, ty) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx, ty + 1) < 3d) continue;
                    if (WorldGen.HeightAt(seed, tx, ty - 1) < 3d) continue;
                    float y = RenderConst.HeightToY((float)WorldGen.RenderHeightAt(seed, tx, ty)) + WeatherConst.PUDDLE_Y_OFFSET;
                    // Tile coordinates are used directly as world x and z.
                    Vector3 o = new Vector3(tx, y, ty);
                    // Puddle level becomes vertex alpha: 0.5 → 128.
                    Color32 c = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.RoundToInt(i * 255f), 0, 255));
                    int vb = _verts.Count;
                    // All four vertices share one position and differ only in their UV corner.
                    _verts.Add(o); _uvs.Add(new Vector2(-0.5f, -0.5f)); _cols.Add(c);
                    _verts.Add(o); _uvs.Add(new Vector2(0.5f, -0.5f)); _cols.Add(c);
                    _verts.Add(o); _uvs.Add(new Vector2(-0.5f, 0.5f)); _cols.Add(c);
                    _verts.Add(o); _uvs.Add(new Vector2(0.5f, 0.5f)); _cols.Add(c);
                    // Two triangles per tile, sharing vertices vb + 1 and vb + 2.
                    _tris.Add(vb); _tris.Add(vb + 2); _tris.Add(vb + 1);
                    _tris.Add(vb + 1); _tris.Add(vb + 2); _tris.Add(vb + 3);
                    if (i > _maxLevel) _maxLevel = i;
                    _count++;
                }
            }
            // The mesh is cleared first, so a rebuild with no tiles leaves no old quads behind.
            _mesh.Clear();
            if (_count == 0) return;
            _mesh.SetVertices(_verts);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_cols);
            _mesh.SetTriangles(_tris, 0, true);
            var b = _mesh.bounds;
            // Computed bounds only cover the shared tile positions. Expanding adds 0.5 on x and z
            // and 0.1 on y on each side.
            b.Expand(new Vector3(1f, 0.2f, 1f));
            _mesh.bounds = b;
        }
    }
}
