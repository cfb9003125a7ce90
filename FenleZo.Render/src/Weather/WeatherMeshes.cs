/*
 * Builds three procedural meshes on first access and caches them in static fields, rebuilding one
 * if the cached object has been destroyed. They are a faceted octahedron for splash chips, a
 * vertical quad split into a grid, and a single-cell unit quad. HideAndDontSave keeps them out of
 * the hierarchy and out of saved scenes.
 */
using UnityEngine;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 날씨 전용 메시 — 튕김 조각용 8면체, 세로로 긴 분할 쿼드, 1x1 쿼드.
    /// </summary>
    public static class WeatherMeshes
    {
        private static Mesh _octa;
        private static Mesh _hazeQuad;
        private static Mesh _flatQuad;

        /// <summary>
        /// Radius 0.06 in mesh units; particle start sizes scale it.
        /// </summary>
        public static Mesh Octahedron => _octa != null ? _octa : (_octa = BuildOctahedron(0.06f));

        /// <summary>가로 2 × 세로 5 분할, 높이 1.8 의 쿼드.</summary>
        public static Mesh HazeQuad => _hazeQuad != null ? _hazeQuad : (_hazeQuad = BuildQuad(1f, 1.8f, 2, 5));
        public static Mesh FlatQuad => _flatQuad != null ? _flatQuad : (_flatQuad = BuildQuad(1f, 1f, 1, 1));

        private static Mesh BuildOctahedron(float r)
        {
            var verts = new Vector3[]
            {
                new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, r, 0),
                new Vector3(0, -r, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r),
            };
            var tris = new[]
            {
                0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4,
                2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5,
            };
            var cv = new Vector3[tris.Length];
            var cn = new Vector3[tris.Length];
            var cu = new Vector2[tris.Length];
            var ct = new int[tris.Length];
            // Each of the 8 faces gets its own three vertices, 24 in all, so every vertex can
            // carry its face normal; this gives hard flat shading instead of normals averaged
            // across corners.
            for (int i = 0; i < tris.Length; i += 3)             // 면 단위 — 면법선 + 삼각형 uv
            {
                var p0 = verts[tris[i]]; var p1 = verts[tris[i + 1]]; var p2 = verts[tris[i + 2]];
                var n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                cv[i] = p0; cv[i + 1] = p1; cv[i + 2] = p2;
                cn[i] = n; cn[i + 1] = n; cn[i + 2] = n;
                cu[i] = new Vector2(0.5f, 1f); cu[i + 1] = new Vector2(0f, 0f); cu[i + 2] = new Vector2(1f, 0f);
                ct[i] = i; ct[i + 1] = i + 1; ct[i + 2] = i + 2;
            }
            var mesh = new Mesh { name = "RF_SplashChip", hideFlags = HideFlags.HideAndDontSave, vertices = cv, normals = cn, uv = cu, triangles = ct };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildQuad(float w, float h, int segX, int segY)
        {
            int vx = segX + 1, vy = segY + 1;
            var v = new Vector3[vx * vy];
            var u = new Vector2[vx * vy];
            var n = new Vector3[vx * vy];
            for (int j = 0; j < vy; j++)
                for (int i = 0; i < vx; i++)
                {
                    // segX and segY must be at least 1, because they are divisors here.
                    float px = i / (float)segX, py = j / (float)segY;
                    int idx = j * vx + i;
                    // The grid is centered on the origin in the XY plane, UVs run 0–1 across it
                    // and every normal faces -Z.
                    v[idx] = new Vector3((px - 0.5f) * w, (py - 0.5f) * h, 0f); u[idx] = new Vector2(px, py); n[idx] = Vector3.back;
                }
            // Two triangles per cell: HazeQuad has 3 × 6 = 18 vertices and 2 × 5 × 6 = 60 indices.
            var t = new int[segX * segY * 6];
            int m = 0;
            for (int j = 0; j < segY; j++)
                for (int i = 0; i < segX; i++)
                {
                    int i0 = j * vx + i, i1 = i0 + 1, i2 = i0 + vx, i3 = i2 + 1;
                    // The order i0, i2, i1 is clockwise seen from -Z, which Unity treats as the
                    // front face, so it matches the normals.
                    t[m++] = i0; t[m++] = i2; t[m++] = i1; t[m++] = i1; t[m++] = i2; t[m++] = i3;
                }
            var mesh = new Mesh { name = $"RF_Quad_{segX}x{segY}", hideFlags = HideFlags.HideAndDontSave, vertices = v, uv = u, normals = n, triangles = t };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
