using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Faceted primitive shells for props, as triangle soups (three vertices per face, no index).
    /// Every shape is convex and centred on the origin, so faces are wound to face away from it
    /// (clockwise seen from outside, Unity's front face; GeoSoup.ComputeFlatNormals agrees).
    /// Cylinders take (radiusTop, radiusBottom, height, sides) and are centred on their mid-height.
    /// </summary>
    public static class PropPrimitives
    {
        static void Tri(GeoSoup g, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(n, a + b + c) < 0f) { (b, c) = (c, b); n = -n; }
            n = n.sqrMagnitude > 1e-14f ? n.normalized : Vector3.up;
            g.Push(a, n); g.Push(b, n); g.Push(c, n);
        }

        static void TriPos(List<Vector3> dst, Vector3 a, Vector3 b, Vector3 c)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0f) (b, c) = (c, b);
            dst.Add(a); dst.Add(b); dst.Add(c);
        }

        /// <summary>Truncated-cone side plus both caps; a radius of 0 leaves that cap out.</summary>
        public static void AppendCylinder(GeoSoup g, float radiusTop, float radiusBottom, float height, int sides)
        {
            if (sides < 3) sides = 3;
            float h = height * 0.5f;
            var top = new Vector3(0f, h, 0f);
            var bot = new Vector3(0f, -h, 0f);
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                float c0 = Mathf.Cos(a0), s0 = Mathf.Sin(a0), c1 = Mathf.Cos(a1), s1 = Mathf.Sin(a1);
                var t0 = new Vector3(c0 * radiusTop, h, s0 * radiusTop);
                var t1 = new Vector3(c1 * radiusTop, h, s1 * radiusTop);
                var b0 = new Vector3(c0 * radiusBottom, -h, s0 * radiusBottom);
                var b1 = new Vector3(c1 * radiusBottom, -h, s1 * radiusBottom);
                if (radiusTop > 0f) { Tri(g, t0, t1, b0); Tri(g, top, t0, t1); }
                if (radiusBottom > 0f) { Tri(g, t1, b1, b0); Tri(g, bot, b0, b1); }
            }
        }

        /// <summary>Axis-aligned box of full size (w, h, d) centred on the origin.</summary>
        public static void AppendBox(GeoSoup g, float w, float h, float d)
        {
            float x = w * 0.5f, y = h * 0.5f, z = d * 0.5f;
            var p = new Vector3[8];
            for (int i = 0; i < 8; i++) p[i] = new Vector3((i & 1) != 0 ? x : -x, (i & 2) != 0 ? y : -y, (i & 4) != 0 ? z : -z);
            // Faces as corner quads (bit 0 = +x, bit 1 = +y, bit 2 = +z).
            int[][] q = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
            for (int f = 0; f < 6; f++)
            {
                Tri(g, p[q[f][0]], p[q[f][1]], p[q[f][2]]);
                Tri(g, p[q[f][0]], p[q[f][2]], p[q[f][3]]);
            }
        }

        /// <summary>Icosahedron of the given radius; detail n splits each face into (n+1)² on the sphere.</summary>
        public static List<Vector3> Icosahedron(float radius, int detail)
        {
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            var v = new[]
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
            };
            int[] f =
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };
            return Polyhedron(v, f, radius, detail);
        }

        /// <summary>Dodecahedron of the given radius (twelve pentagons as 36 triangles at detail 0).</summary>
        public static List<Vector3> Dodecahedron(float radius, int detail)
        {
            float t = (1f + Mathf.Sqrt(5f)) / 2f, r = 1f / t;
            var v = new[]
            {
                new Vector3(-1, -1, -1), new Vector3(-1, -1, 1), new Vector3(-1, 1, -1), new Vector3(-1, 1, 1),
                new Vector3(1, -1, -1), new Vector3(1, -1, 1), new Vector3(1, 1, -1), new Vector3(1, 1, 1),
                new Vector3(0, -r, -t), new Vector3(0, -r, t), new Vector3(0, r, -t), new Vector3(0, r, t),
                new Vector3(-r, -t, 0), new Vector3(-r, t, 0), new Vector3(r, -t, 0), new Vector3(r, t, 0),
                new Vector3(-t, 0, -r), new Vector3(t, 0, -r), new Vector3(-t, 0, r), new Vector3(t, 0, r),
            };
            int[] f =
            {
                3, 11, 7, 3, 7, 15, 3, 15, 13, 7, 19, 17, 7, 17, 6, 7, 6, 15, 17, 4, 8, 17, 8, 10, 17, 10, 6,
                8, 0, 16, 8, 16, 2, 8, 2, 10, 0, 12, 1, 0, 1, 18, 0, 18, 16, 6, 10, 2, 6, 2, 13, 6, 13, 15,
                2, 16, 18, 2, 18, 3, 2, 3, 13, 18, 1, 9, 18, 9, 11, 18, 11, 3, 4, 14, 12, 4, 12, 0, 4, 0, 8,
                11, 9, 5, 11, 5, 19, 11, 19, 7, 19, 5, 14, 19, 14, 4, 19, 4, 17, 1, 12, 14, 1, 14, 5, 1, 5, 9,
            };
            return Polyhedron(v, f, radius, detail);
        }

        static List<Vector3> Polyhedron(Vector3[] v, int[] f, float radius, int detail)
        {
            int n = Mathf.Max(0, detail) + 1;
            var outList = new List<Vector3>(f.Length / 3 * n * n * 3);
            for (int i = 0; i < f.Length; i += 3)
            {
                Vector3 a = v[f[i]], b = v[f[i + 1]], c = v[f[i + 2]];
                // Barycentric grid of the face: row j holds n - j + 1 points.
                for (int j = 0; j < n; j++)
                    for (int k = 0; k < n - j; k++)
                    {
                        Vector3 p00 = Grid(a, b, c, j, k, n), p10 = Grid(a, b, c, j + 1, k, n), p01 = Grid(a, b, c, j, k + 1, n);
                        TriPos(outList, p00.normalized * radius, p10.normalized * radius, p01.normalized * radius);
                        if (k < n - j - 1)
                        {
                            Vector3 p11 = Grid(a, b, c, j + 1, k + 1, n);
                            TriPos(outList, p10.normalized * radius, p11.normalized * radius, p01.normalized * radius);
                        }
                    }
            }
            return outList;
        }

        static Vector3 Grid(Vector3 a, Vector3 b, Vector3 c, int j, int k, int n)
            => a + (b - a) * ((float)j / n) + (c - a) * ((float)k / n);

        /// <summary>
        /// Darkens colours by height (aoBottom at the lowest vertex → aoTop at the highest) and,
        /// by aoConcavity, on faces turned downwards. Alpha is kept.
        /// </summary>
        public static void BakeVerticalAO(List<Vector3> pos, List<Vector3> nrm, List<Color> col, float aoBottom, float aoTop, float aoConcavity)
        {
            if (pos.Count == 0) return;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < pos.Count; i++) { float y = pos[i].y; if (y < minY) minY = y; if (y > maxY) maxY = y; }
            float span = Mathf.Max(1e-4f, maxY - minY);
            int count = Mathf.Min(pos.Count, col.Count);
            for (int i = 0; i < count; i++)
            {
                float t = (pos[i].y - minY) / span;
                float ao = Mathf.Lerp(aoBottom, aoTop, t);
                if (i < nrm.Count && nrm[i].y < 0f) ao *= 1f - aoConcavity * -nrm[i].y;
                var c = col[i];
                col[i] = new Color(c.r * ao, c.g * ao, c.b * ao, c.a);
            }
        }
    }
}
