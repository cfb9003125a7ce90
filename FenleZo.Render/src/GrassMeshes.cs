using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{

    // Procedural meshes for the grass / flower prefab variants, plus loading of the
    // authored grass tuft asset when it exists.
    public static class GrassMeshes
    {
        // Art-direction globals read by the grass/flower mesh builders below:
        //   blade: height GRASS_H, width GRASS_W, bend-with-height curve, 5 segments.
        //   flower: stem height FLOWER_STEM_H, sway fade 0..FLOWER_SWAY_H
        public const float GRASS_H = 0.62f;        // blade height (m)
        public const float GRASS_W = 0.034f;       // base half-width (m)
        public const float FLOWER_STEM_H = 0.24f;
        public const float FLOWER_HEAD_Y = 0.24f;
        public const float FLOWER_SWAY_H = 0.32f;
        // Resource name of the authored grass tuft asset. Until the asset exists the
        // procedural blade below stands in.
        public const string TUFT_RES = "RF_GrassTuft";
        public const float TUFT_HEIGHT = 0.885f;   // live tuft height (m)
        public const float TUFT_BOTTOM = -0.105f;  // authored height of the meshes' base (m)
        public const float TUFT_FULL_LEN = 0.99f;  // full-zone blade length factor
        static Mesh _tuft0, _tuft1; static Material _tuftMat; static bool _tuftTried;
        static Material _terrainMat; // the asset's shared TerrainTex material
        // the asset's two geometry levels (MeshFilter names "LOD0" / "LOD1")
        public static Material AssetGrassMaterial
        {
            // Reading either material runs the one-time load first, so each getter is valid even
            // if LoadAssetTufts has not been called yet.
            get { LoadAssetTufts(out _, out _); return _tuftMat; }
        }
        public static Material AssetTerrainMaterial
        {
            get { LoadAssetTufts(out _, out _); return _terrainMat; }
        }
        public static void LoadAssetTufts(out Mesh lod0, out Mesh lod1)
        {
            // The load is attempted only once. If the asset is missing, later calls return the
            // cached nulls and do not retry Resources.Load.
            if (!_tuftTried)
            {
                _tuftTried = true;
                var pre = Resources.Load<GameObject>(TUFT_RES);
                if (pre != null)
                    foreach (var mf in pre.GetComponentsInChildren<MeshFilter>(true))
                    {
                        // Filters without a mesh add neither a mesh nor a material.
                        if (mf.sharedMesh == null) continue;
                        if (mf.name == "LOD0") _tuft0 = mf.sharedMesh;
                        else if (mf.name == "LOD1") _tuft1 = mf.sharedMesh;
                        var mr = mf.GetComponent<MeshRenderer>();
                        // "TerrainTex" holds the terrain material, kept apart in _terrainMat
                        if (mf.name == "TerrainTex") { if (mr != null) _terrainMat = mr.sharedMaterial; continue; }
                        // The first renderer found that is not "TerrainTex" supplies the grass
                        // material, whichever LOD it belongs to.
                        if (_tuftMat == null && mr != null) _tuftMat = mr.sharedMaterial;
                    }
                // If both LODs were absent, both outputs stay null.
                if (_tuft1 == null) _tuft1 = _tuft0; // one-level asset: both roles same mesh
            }
            lod0 = _tuft0; lod1 = _tuft1;
        }
        // ^ nulls = not authored → procedural stand-in
        public static Mesh Blade { get { return _blade != null ? _blade : (_blade = BuildBladeMesh()); } }
        public static Mesh Flower { get { return _flower != null ? _flower : (_flower = BuildFlowerMesh()); } }

        static Mesh _blade, _flower;

        // A single grass blade: two columns of 5 segments, tapered toward the tip and
        // bent with height. Base at the origin; blade grows along +Y.
        static Mesh BuildBladeMesh()
        {
            int cols = 2, segs = 5;
            int verts = cols * segs;
            var v = new Vector3[verts];
            var n = new Vector3[verts];
            var uv = new Vector2[verts];
            // This is (0, 0.95, 0.30) normalized, about (0, 0.954, 0.301). Every vertex shares it,
            // which tips the blade's lighting toward +Z.
            float ny = 0.95f / Mathf.Sqrt(0.95f * 0.95f + 0.30f * 0.30f); // sloped normal
            Vector3 nrm = new Vector3(0f, ny, 0.30f / Mathf.Sqrt(0.95f * 0.95f + 0.30f * 0.30f));
            for (int seg = 0; seg < segs; seg++)
            {
                // This works out to 0.624 - 0.155*seg. Segment 0 is the tip at 0.624 and segment 4
                // the root at 0.004, so rows run top to bottom.
                float centerY = 0.31f - seg * 0.155f + 0.31f + 0.004f;
                // At the tip, 0.624/0.62 is just over 1 and clamps to 1. There the taper factor is
                // 0.95-0.74 = 0.21 and the bend is 1.
                float u = Mathf.Clamp01(centerY / GRASS_H);
                // Taper: the blade stays near full width through its lower half and
                // pinches off toward the tip.
                float t = u < 0.5f ? 1f - u * 0.10f : 0.95f - 0.74f * Mathf.Pow((u - 0.5f) / 0.5f, 1.25f);
                // Bend: the lower part stays upright, the upper part bows over.
                float bend = Mathf.Pow(Mathf.Max(0f, (u - 0.3f) / 0.7f), 1.4f);
                float shade = 0.88f + u * 0.12f; // shading varies from root to tip
                for (int col = 0; col < cols; col++)
                {
                    int i = seg * cols + col;
                    // Bend moves both columns by the same amount, so the blade shifts sideways
                    // without changing its width. At the tip the shift is +0.16 m.
                    float xo = (col == 0 ? -GRASS_W : GRASS_W) * t + bend * 0.16f;
                    // At full bend the tip drops by 0.09 m, from 0.624 to 0.534, before the tilt.
                    float y = centerY - bend * 0.09f;
                    v[i] = new Vector3(xo, y, 0f);
                    n[i] = nrm;
                    uv[i] = new Vector2(u, shade);
                }
            }
            // Tilt the whole blade sideways by a uniform -0.04 rad.
            float cx = Mathf.Cos(-0.04f), sx = Mathf.Sin(-0.04f);
            for (int i = 0; i < verts; i++)
            {
                // This rotates about Z. Normals get the same rotation so lighting follows the
                // tilted blade.
                var p = v[i]; v[i] = new Vector3(p.x * cx - p.y * sx, p.x * sx + p.y * cx, p.z);
                var m = n[i]; n[i] = new Vector3(m.x * cx - m.y * sx, m.x * sx + m.y * cx, m.z).normalized;
            }
            // 4 quads of 2 triangles each gives 24 indices. Vertex i = seg*2+col, so a/d are one
            // row and b/c the row below.
            var tris = new int[(segs - 1) * (cols - 1) * 6];
            int ti = 0;
            for (int seg = 0; seg < segs - 1; seg++)
            {
                int a = seg * cols, b = (seg + 1) * cols, c = (seg + 1) * cols + 1, d = seg * cols + 1;
                tris[ti++] = a; tris[ti++] = b; tris[ti++] = d;
                tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
            }
            var m2 = new Mesh { name = "RF_GrassBlade" };
            m2.SetVertices(v); m2.SetNormals(n); m2.SetUVs(0, uv); m2.SetTriangles(tris, 0);
            // Bounds are fixed instead of recalculated. They span y from -0.10 to 0.72 and ±0.20
            // in X and Z.
            m2.bounds = new Bounds(new Vector3(0, 0.31f, 0), new Vector3(0.40f, 0.82f, 0.40f));
            return m2;
        }

        // Flower: a 5-sided stem + a ring of 5 petals + a center head.
        static Mesh BuildFlowerMesh()
        {
            var pos = new List<Vector3>(256);
            var uv = new List<Vector2>(256);
            var tri = new List<int>(512);
            // stem: a 5-sided tube tapering from base to head height
            for (int i = 0; i <= 5; i++)
            {
                float ang = i / 5f * Mathf.PI * 2f;
                float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                pos.Add(new Vector3(cos * 0.022f, 0, sin * 0.022f)); uv.Add(new Vector2(0, 0));
                // The stem top gets uv.x = 0.24/0.32 = 0.75, and the base gets 0, matching the
                // sphere UV rule below.
                pos.Add(new Vector3(cos * 0.016f, FLOWER_STEM_H, sin * 0.016f)); uv.Add(new Vector2(Mathf.Clamp01(FLOWER_STEM_H / FLOWER_SWAY_H), 0));
            }
            for (int i = 0; i < 5; i++)
            {
                int a = i * 2, b = i * 2 + 1, c = i * 2 + 2, d = i * 2 + 3;
                tri.Add(a); tri.Add(b); tri.Add(c);
                tri.Add(b); tri.Add(d); tri.Add(c);
            }
            // 5 petals: flattened spheres set in a ring at head height.
            for (int p = 0; p < 5; p++)
            {
                float ang = p / 5f * Mathf.PI * 2f;
                Vector3 off = new Vector3(Mathf.Cos(ang) * 0.075f, FLOWER_HEAD_Y, Mathf.Sin(ang) * 0.075f);
                AddSphere(pos, uv, tri, 0.062f, 4, 2, new Vector3(1.05f, 0.5f, 1.05f), off);
            }
            // center head at the top of the stem
            AddSphere(pos, uv, tri, 0.050f, 4, 2, new Vector3(1f, 0.7f, 1f), new Vector3(0, FLOWER_STEM_H + 0.012f, 0));
            var m = new Mesh { name = "RF_Flower" };
            m.SetVertices(pos); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            // Normals come from the triangles, so each sphere and the stem are shaded on their own
            // shared vertices.
            m.RecalculateNormals();
            m.bounds = new Bounds(new Vector3(0, 0.18f, 0), new Vector3(0.40f, 0.50f, 0.40f));
            return m;
        }

        // UV.x = height / FLOWER_SWAY_H (0 bottom → 1 top), used to fade the sway in from the base
        static void AddSphere(List<Vector3> pos, List<Vector2> uv, List<int> tris, float r, int ws, int hs,
            Vector3 scale, Vector3 offset)
        {
            // Indices are offset from the current count so several spheres can be appended into
            // the same lists. With ws=4 and hs=2, each adds 15 vertices.
            int idx0 = pos.Count;
            for (int y = 0; y <= hs; y++)
            {
                float t = (float)y / hs * Mathf.PI;
                for (int x = 0; x <= ws; x++)
                {
                    float s = (float)x / ws * Mathf.PI * 2;
                    var p = new Vector3(-r * Mathf.Cos(s) * Mathf.Sin(t), r * Mathf.Cos(t), r * Mathf.Sin(s) * Mathf.Sin(t));
                    p = new Vector3(p.x * scale.x, p.y * scale.y, p.z * scale.z) + offset;
                    pos.Add(p); uv.Add(new Vector2(Mathf.Clamp01(p.y / FLOWER_SWAY_H), 1f));
                }
            }
            int wsp = ws + 1;
            for (int y = 0; y < hs; y++)
                for (int x = 0; x < ws; x++)
                {
                    int a = idx0 + y * wsp + x + 1, b = idx0 + y * wsp + x;
                    int c = idx0 + (y + 1) * wsp + x, d = idx0 + (y + 1) * wsp + x + 1;
                    // The first and last latitude rows touch a pole where one vertex pair
                    // coincides. Skipping one triangle there avoids emitting degenerate triangles.
                    if (y != 0) { tris.Add(a); tris.Add(b); tris.Add(d); }
                    if (y != hs - 1) { tris.Add(b); tris.Add(c); tris.Add(d); }
                }
        }
    }
}
