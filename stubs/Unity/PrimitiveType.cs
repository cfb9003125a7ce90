// Stand-in for Unity's PrimitiveType and its built-in meshes (the shapes GameObject.CreatePrimitive makes).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>One shared mesh per shape, sized as Unity's (1 unit across; plane 10x10; capsule 2 high).</summary>
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 f in n)
                    {
                        Vector3 a = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 b = Vector3.Cross(f, a);
                        int s = v.Count;
                        v.Add((f - a - b) * 0.5f); v.Add((f + a - b) * 0.5f); v.Add((f + a + b) * 0.5f); v.Add((f - a + b) * 0.5f);
                        t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                    }
                    break;
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                // Unity's built-in plane is a grid of 10 by 10 quads (121 vertices); this stub
                // makes the same 10-unit square from a single quad of 4 vertices.
                case PrimitiveType.Plane:
                    v.AddRange(new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) });
                    t.AddRange(new[] { 0, 2, 3, 0, 3, 1 });
                    break;
                default:
                    // Sphere (radius 0.5), cylinder (height 2) and capsule (height 2) as rings round the y axis.
                    const int seg = 16, rings = 8;
                    float half = type == PrimitiveType.Sphere ? 0.5f : 1f;
                    for (int r = 0; r <= rings; r++)
                    {
                        float k = (float)r / rings;
                        float y, rad;
                        // This stub's cylinder is only a side wall with no end caps, unlike
                        // Unity's built-in cylinder, which has flat caps.
                        if (type == PrimitiveType.Cylinder) { y = Mathf.Lerp(-half, half, k); rad = 0.5f; }
                        else
                        {
                            float a = Mathf.Lerp(-Mathf.PI / 2f, Mathf.PI / 2f, k);
                            rad = 0.5f * Mathf.Cos(a);
                            y = 0.5f * Mathf.Sin(a) + (type == PrimitiveType.Capsule ? (a < 0f ? -0.5f : 0.5f) : 0f);
                        }
                        for (int i = 0; i <= seg; i++)
                        {
                            float a = 2f * Mathf.PI * i / seg;
                            v.Add(new Vector3(rad * Mathf.Cos(a), y, rad * Mathf.Sin(a)));
                        }
                    }
                    for (int r = 0; r < rings; r++)
                        for (int i = 0; i < seg; i++)
                        {
                            int p = r * (seg + 1) + i, q = p + seg + 1;
                            t.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                        }
                    break;
            }
            // No UVs are set here, unlike Unity's built-in primitives, which carry texture
            // coordinates.
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_Meshes[type] = m;
            return m;
        }
    }
}
