/*
 * Builds flat-shaded low-poly geometry. AppendIcosphere takes the 20 faces of a golden-ratio
 * icosahedron and splits each one recursively on the unit sphere. It then scales each vertex and
 * appends three unshared vertices per triangle to a caller-owned list. BuildFlatMesh turns such a
 * list into a Mesh with one normal per face. Hsh provides the deterministic values that callers
 * use for procedural layout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 절차 저폴리 지오메트리 — icosphere 정점을 모아 면마다 평평한 법선의 Mesh로 만든다.
    /// </summary>
    public static class LowPolyGeo
    {
        public static void AppendIcosphere(
            List<Vector3> outVerts, float radius, int detail,
            Vector3 scale, Vector3 offset)
        {
            // ICO_F holds 20 index triples, so the output is 20 × 4^detail triangles; detail 1
            // gives 80 triangles and 240 vertices.
            for (int i = 0; i < ICO_F.Length; i += 3)
            {
                // The corner vectors have length sqrt(1+t²), so normalizing puts them on the unit
                // sphere before any radius is applied.
                var a0 = ICO_V[ICO_F[i]].normalized;
                var b0 = ICO_V[ICO_F[i + 1]].normalized;
                var c0 = ICO_V[ICO_F[i + 2]].normalized;
                Subdivide(outVerts, a0, b0, c0, detail, radius, scale, offset);
            }
        }

        /// <summary>결정적 해시 — [0,1).</summary>
        public static float Hsh(float i, float salt)
        {
            // Only the fractional part of a large scaled sine is kept, which gives [0,1). The same
            // (i, salt) pair always gives the same value.
            double v = System.Math.Sin(i * 127.1 + salt * 311.7) * 43758.5453;
            return (float)(v - System.Math.Floor(v));
        }

        static readonly Vector3[] ICO_V;
        static readonly int[] ICO_F;
        static LowPolyGeo()
        {
            ICO_F = new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            // t is the golden ratio, about 1.618. The twelve (±1, ±t, 0) permutations below are
            // the corners of a regular icosahedron.
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            ICO_V = new[]
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
            };
        }

        static void Subdivide(List<Vector3> outVerts, Vector3 a, Vector3 b, Vector3 c, int depth, float radius, Vector3 scale, Vector3 offset)
        {
            // Vertices are emitted only at the leaves, with no sharing, which is what
            // BuildFlatMesh expects.
            if (depth <= 0)
            {
                outVerts.Add(Place(a, radius, scale, offset));
                outVerts.Add(Place(b, radius, scale, offset));
                outVerts.Add(Place(c, radius, scale, offset));
                return;
            }
            // Midpoints are renormalized so that the new vertices stay on the sphere instead of on
            // the flat face.
            var ab = (a + b).normalized;
            var bc = (b + c).normalized;
            var ca = (c + a).normalized;
            Subdivide(outVerts, a, ab, ca, depth - 1, radius, scale, offset);
            Subdivide(outVerts, ab, b, bc, depth - 1, radius, scale, offset);
            Subdivide(outVerts, ca, bc, c, depth - 1, radius, scale, offset);
            Subdivide(outVerts, ab, bc, ca, depth - 1, radius, scale, offset);
        }

        static Vector3 Place(Vector3 dir, float radius, Vector3 scale, Vector3 offset)
        {
            var p = dir * radius;
            // Scaling per axis happens after the radius is applied, so a scale of (1, 0.66, 1)
            // flattens the sphere.
            p.x *= scale.x; p.y *= scale.y; p.z *= scale.z;
            return p + offset;
        }

        /// <summary>정점 3개마다 삼각형 하나 — 면 법선으로 평평하게 칠한다. colors는 개수가 맞을 때만 쓴다.</summary>
        public static Mesh BuildFlatMesh(string name, List<Vector3> verts, List<Color32> colors = null)
        {
            int n = verts.Count;
            var normals = new Vector3[n];
            var tris = new int[n];
            // Each triple is one triangle that uses its own indices, so no vertex is shared and
            // each face gets a single cross-product normal.
            for (int i = 0; i + 2 < n; i += 3)
            {
                var normal = Vector3.Cross(verts[i + 1] - verts[i], verts[i + 2] - verts[i]).normalized;
                normals[i] = normals[i + 1] = normals[i + 2] = normal;
                tris[i] = i; tris[i + 1] = i + 1; tris[i + 2] = i + 2;
            }
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset };
            // Above 65000 vertices the default 16-bit index format cannot address them all, so
            // 32-bit indices are used.
            if (n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts); mesh.SetNormals(normals);
            if (colors != null && colors.Count == n) mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0, false);
            mesh.RecalculateBounds();
            // Passing false keeps the CPU copy of the mesh readable after upload.
            mesh.UploadMeshData(false);
            return mesh;
        }
    }
}
