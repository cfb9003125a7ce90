using System.Collections.Generic;
using FenleZo.Build;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render.Builder3D
{
    /// <summary>Vertex/triangle accumulator for the procedural builder. Stays
    /// Unity-light except for the <see cref="Mesh"/> conversion at the end. It
    /// also carries an optional per-vertex color buffer: pick a color per face
    /// with <see cref="BakeFacePalette"/> or for the whole buffer via
    /// <see cref="BakeColor"/>, then it lands on the final mesh.</summary>
    public sealed class MeshBuf
    {
        public readonly List<Vector3> V = new List<Vector3>(256);
        public readonly List<int> I = new List<int>(512);
        /// <summary>Optional per-vertex color. Null until <see cref="EnsureColor"/> /
        /// <see cref="BakeColor"/> / a palette bake runs; ToMesh writes colors only
        /// if this is set. Kept in lockstep with <see cref="V"/> when present.</summary>
        public List<Color> C;
        /// <summary>True when the part wants smoothed normals (organic blobs).</summary>
        public bool SmoothNormals;

        public MeshBuf() { }
        public MeshBuf(int vCap, int iCap)
        {
            V.Capacity = vCap;
            I.Capacity = iCap;
        }

        public int VertCount => V.Count;
        public int TriCount => I.Count / 3;
        public bool HasColor => C != null && C.Count == V.Count;

        public int Vert(float x, float y, float z)
        {
            V.Add(new Vector3(x, y, z));
            // Once C exists, every new vertex gets a white color so HasColor stays true.
            if (C != null) C.Add(Color.white);
            return V.Count - 1;
        }
        public int Vert(in Vector3 p)
        {
            V.Add(p);
            if (C != null) C.Add(Color.white);
            return V.Count - 1;
        }

        // When set, Tri emits its corners as (a, c, b) instead of (a, b, c).
        public static bool FlipWinding = true;
        public void Tri(int a, int b, int c)
        {
            // Because FlipWinding is static, changing it affects every buffer that builds
            // triangles afterwards.
            if (FlipWinding) { I.Add(a); I.Add(c); I.Add(b); }
            else { I.Add(a); I.Add(b); I.Add(c); }
        }
        // Quad a,b,c,d as two tris, (a,b,c,d) cyclic: a-b-c plus a-c-d.
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        public void Clear() { V.Clear(); I.Clear(); C?.Clear(); }

        public MeshBuf EnsureColor()
        {
            // White is the neutral value for the multiplicative darkening in BakeVerticalAO.
            if (C == null) C = new List<Color>(V.Count);
            while (C.Count < V.Count) C.Add(Color.white);
            return this;
        }
        public MeshBuf BakeColor(int hex)
        {
            Color col = HexLin(hex);
            EnsureColor();
            for (int i = 0; i < C.Count; i++) C[i] = col;
            return this;
        }
        // Hex color converted to linear space.
        public static Color HexLin(int hex)
        {
            Unity.Mathematics.double3 L = Parts.HexToLinear(hex);
            return new Color((float)L.x, (float)L.y, (float)L.z, 1f);
        }
        /// <summary>Pick a color per TRIANGLE from a palette with per-triangle hue
        /// jitter. Only meaningful on a flat-shaded buffer (shared vertices would
        /// smear the colors), so the buffer is flattened first if needed.</summary>
        public MeshBuf BakeFacePalette(int[] palette, double seed, double amt = 0.05)
        {
            if (palette == null || palette.Length == 0) return this;
            if (!IsFlat()) Flat();
            EnsureColor();
            int nV = V.Count;
            for (int t = 0; t < nV; t += 3)
            {
                // The seed mixes the triangle's start index with the caller seed, so the same
                // buffer and seed always reproduce the same face colors.
                HashRnd rg = new HashRnd(t * 1.317 + seed * 7.7); // this triangle's own hue wander
                int idx = (int)System.Math.Floor(rg.Next() * palette.Length);
                // Clamps guard against the random value landing exactly on 1 or slightly outside
                // [0,1), which would index past the palette.
                if (idx < 0) idx = 0;
                if (idx >= palette.Length) idx = palette.Length - 1;
                Color c = HexLin(Parts.JitterHex(palette[idx], rg, amt));
                // Palette colors are assigned per run of three vertices, which matches triangles
                // only because the buffer was flattened above; a trailing partial run is clamped
                // by the bound check.
                for (int k = 0; k < 3 && t + k < nV; k++) C[t + k] = c;
            }
            return this;
        }

        // ---- transforms ----
        public MeshBuf Translate(double x, double y, double z)
        {
            Vector3 o = new Vector3((float)x, (float)y, (float)z);
            for (int i = 0; i < V.Count; i++) V[i] = V[i] + o;
            return this;
        }
        public MeshBuf Scale(double x, double y, double z)
        {
            Vector3 s = new Vector3((float)x, (float)y, (float)z);
            for (int i = 0; i < V.Count; i++) { var p = V[i]; V[i] = new Vector3(p.x * s.x, p.y * s.y, p.z * s.z); }
            // Negating one axis flips handedness → flip winding so face normals stay outward.
            if (s.x * s.y * s.z < 0) ReverseWinding();
            return this;
        }
        public MeshBuf RotateX(double rad)
        {
            float c = (float)System.Math.Cos(rad), s = (float)System.Math.Sin(rad);
            for (int i = 0; i < V.Count; i++) { var p = V[i]; V[i] = new Vector3(p.x, p.y * c - p.z * s, p.y * s + p.z * c); }
            return this;
        }
        public MeshBuf RotateY(double rad)
        {
            float c = (float)System.Math.Cos(rad), s = (float)System.Math.Sin(rad);
            for (int i = 0; i < V.Count; i++) { var p = V[i]; V[i] = new Vector3(p.x * c + p.z * s, p.y, -p.x * s + p.z * c); }
            return this;
        }
        public MeshBuf RotateZ(double rad)
        {
            float c = (float)System.Math.Cos(rad), s = (float)System.Math.Sin(rad);
            for (int i = 0; i < V.Count; i++) { var p = V[i]; V[i] = new Vector3(p.x * c - p.y * s, p.x * s + p.y * c, p.z); }
            return this;
        }
        public MeshBuf ReverseWinding()
        {
            for (int i = 0; i + 2 < I.Count; i += 3) { int t = I[i + 1]; I[i + 1] = I[i + 2]; I[i + 2] = t; }
            return this;
        }

        public MeshBuf Merge(MeshBuf o)
        {
            if (o == null || o.V.Count == 0) return this;
            // Smoothing is sticky: one smooth part makes the whole merged buffer keep indexed
            // vertices in ToMesh.
            SmoothNormals |= o.SmoothNormals;
            int off = V.Count;
            // Promote BEFORE appending so colors stay in lockstep with verts.
            if (o.HasColor && C == null) EnsureColor();
            for (int i = 0; i < o.V.Count; i++) V.Add(o.V[i]);
            if (C != null)
                for (int i = 0; i < o.V.Count; i++) C.Add(o.HasColor ? o.C[i] : Color.white);
            // Incoming indices are shifted by the vertex count before the append, e.g. with 10
            // existing verts, index 2 of the other buffer becomes 12.
            for (int i = 0; i < o.I.Count; i++) I.Add(o.I[i] + off);
            return this;
        }
        public static MeshBuf Merge(params MeshBuf[] parts)
        {
            MeshBuf b = new MeshBuf();
            if (parts != null) for (int i = 0; i < parts.Length; i++) b.Merge(parts[i]);
            return b;
        }
        public static MeshBuf Merge(List<MeshBuf> parts)
        {
            MeshBuf b = new MeshBuf();
            if (parts != null) for (int i = 0; i < parts.Count; i++) b.Merge(parts[i]);
            return b;
        }

        /// <summary>Duplicate every triangle's verts (no sharing) → per-face shading
        /// with hard creases at every facet.</summary>
        public MeshBuf Flat()
        {
            if (I.Count == 0) return this;
            int n = I.Count;
            List<Vector3> np = new List<Vector3>(n);
            // Colors are duplicated alongside positions only when present, keeping C in lockstep
            // after the rebuild.
            List<Color> nc = C != null ? new List<Color>(n) : null;
            for (int i = 0; i < n; i++)
            {
                int s = I[i];
                np.Add(V[s]);
                nc?.Add(C[s]);
            }
            V.Clear(); V.AddRange(np);
            if (nc != null) { C.Clear(); C.AddRange(nc); }
            I.Clear();
            for (int i = 0; i < n; i++) I.Add(i);
            // Flattened vertices are no longer shared, so smoothing is cleared to keep ToMesh from
            // treating the buffer as smooth.
            SmoothNormals = false;
            return this;
        }
        /// <summary>True when the index buffer is exactly the identity ordering
        /// that <see cref="Flat"/> writes (0..N-1 in order).</summary>
        public bool IsFlat()
        {
            // A buffer with unused or shared vertices can never count as flat, since Flat writes
            // exactly one vertex per index.
            if (I.Count != V.Count) return false;
            for (int i = 0; i < I.Count; i++) if (I[i] != i) return false;
            return true;
        }

        // ---- shading treatments ----
        /// <summary>Small hash-driven position offset per vertex so flat-shaded
        /// facets don't line up too crisply. No-op for tiny amounts.</summary>
        public MeshBuf Wobble(double seed, double amt)
        {
            // Amounts at or below 0.004 are treated as no offset at all.
            if (amt <= 0.004) return this;
            for (int i = 0; i < V.Count; i++)
            {
                Vector3 p = V[i];
                double x = p.x, y = p.y, z = p.z;
                V[i] = new Vector3(
                    (float)(x + (WobHash(x, y, z, 1, seed) * amt)),
                    (float)(y + (WobHash(x, y, z, 2, seed) * amt)),
                    (float)(z + (WobHash(x, y, z, 3, seed) * amt)));
            }
            return this;
        }
        // Fractional part of a scaled sine of the position/seed/axis mix, centred on 0.
        private static double WobHash(double x, double y, double z, double k, double seed)
        {
            double t = (x * 73.17) + (y * 179.31) + (z * 283.71) + (seed * 1.618) + (k * 97.13);
            double v = System.Math.Sin(t * 12.9898) * 43758.5453;
            // Identical positions get identical offsets, so vertices duplicated by Flat move
            // together and seams stay closed.
            return v - System.Math.Floor(v) - 0.5;
        }

        /// <summary>Darken the bottom of the part towards <paramref name="bottom"/>,
        /// and darken downward-facing vertices by up to <paramref name="concavity"/>.</summary>
        public MeshBuf BakeVerticalAO(double bottom = 0.5, double top = 1.0, double concavity = 0.14)
        {
            if (V.Count == 0) return this;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < V.Count; i++) { float y = V[i].y; if (y < minY) minY = y; if (y > maxY) maxY = y; }
            // The height floor of 1e-4 avoids dividing by zero on a completely flat part; every
            // vertex then gets t = 0.
            double h = System.Math.Max(1e-4, maxY - minY);
            Vector3[] nrm = ComputeNormals();
            EnsureColor();
            for (int i = 0; i < V.Count; i++)
            {
                double t = (V[i].y - minY) / h;
                // Smoothstep of the normalized height: t = 0.5 gives 0.5, so with the defaults mul
                // = 0.5 + 0.5 * 0.5 = 0.75.
                double mul = bottom + ((top - bottom) * (t * t * (3 - 2 * t)));
                // A straight-down normal scales by 1 - concavity (0.86 by default), while a
                // straight-up normal leaves the value unchanged.
                if (concavity > 0) mul *= 1 - concavity + concavity * (nrm[i].y * 0.5 + 0.5);
                Color c = C[i];
                // Alpha is kept and only RGB is darkened, so this multiplies whatever colors were
                // baked before it.
                C[i] = new Color((float)(c.r * mul), (float)(c.g * mul), (float)(c.b * mul), c.a);
            }
            return this;
        }

        /// <summary>Area-weighted per-vertex normals accumulated from the triangles.</summary>
        public Vector3[] ComputeNormals()
        {
            var n = new Vector3[V.Count];
            for (int i = 0; i + 2 < I.Count; i += 3)
            {
                int a = I[i], b = I[i + 1], c = I[i + 2];
                // The cross product is not normalized, so larger triangles contribute
                // proportionally more to the vertex normal.
                Vector3 fn = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                n[a] += fn; n[b] += fn; n[c] += fn;
            }
            // Degenerate or unreferenced vertices fall back to up instead of normalizing a zero
            // vector.
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 1e-12f ? n[i].normalized : Vector3.up;
            return n;
        }

        public Mesh ToMesh(Mesh mesh = null, bool flat = true, bool recalcBounds = true)
        {
            // Default keeps the faceted look (Flat when this buffer isn't already
            // flat); flat:false or SmoothNormals keeps the indexed mesh.
            if (flat && !SmoothNormals && !IsFlat()) Flat();
            if (mesh == null) mesh = new Mesh { name = "b3-part" };
            else mesh.Clear();
            // UInt16 indices can address at most 65535 vertices, so larger buffers switch to
            // 32-bit indices.
            mesh.indexFormat = V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(V);
            mesh.SetTriangles(I, 0, recalcBounds);
            // When reusing a mesh, colors are explicitly cleared if this buffer has none or C is
            // out of step with V.
            if (HasColor) mesh.SetColors(C); else mesh.colors = null;
            mesh.RecalculateNormals();
            if (recalcBounds) mesh.RecalculateBounds();
            return mesh;
        }

        public Bounds Bounds()
        {
            // An empty buffer reports a zero-size box at the origin and not an inverted min/max.
            if (V.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 mn = V[0], mx = V[0];
            for (int i = 1; i < V.Count; i++) { mn = Vector3.Min(mn, V[i]); mx = Vector3.Max(mx, V[i]); }
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        public static double Hash1(double x)
        {
            double v = System.Math.Sin(x * 127.1 + 311.7) * 43758.5453;
            // The result is the fractional part, so it lies in [0,1).
            return v - System.Math.Floor(v);
        }

    }
}
