/*
 * Holds a non-indexed triangle mesh as parallel lists of positions, normals and colors, where each
 * three consecutive vertices form one triangle. Callers fill it, transform it in place, recolor it
 * and convert it with ToMesh. Push adds no color, so Col can lag behind Pos until Paint or Append
 * pads it. ToMesh uploads colors only when the two counts match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Mutable triangle soup with per-vertex normals and color.
    /// </summary>
    public sealed class GeoSoup
    {
        /// <summary>
        /// Index i of Pos, Nrm and Col is one vertex; vertices 3k to 3k+2 are triangle k.
        /// </summary>
        public readonly List<Vector3> Pos = new List<Vector3>(1024);
        public readonly List<Vector3> Nrm = new List<Vector3>(1024);
        public readonly List<Color> Col = new List<Color>(1024);
        public bool HasColor;

        public int Count => Pos.Count;

        public void Clear()
        {
            Pos.Clear();
            Nrm.Clear();
            Col.Clear();
            HasColor = false;
        }

        public void Push(in Vector3 p, in Vector3 n)
        {
            Pos.Add(p);
            Nrm.Add(n);
        }

        public void PushCol(in Color c)
        {
            Col.Add(c);
            HasColor = true;
        }

        /// <summary>
        /// Normals are rotated but not translated; Nrm must be at least as long as Pos.
        /// </summary>
        public void RotateTranslate(in Quaternion q, in Vector3 t)
        {
            for (int i = 0; i < Pos.Count; i++)
            {
                Pos[i] = q * Pos[i] + t;
                Nrm[i] = q * Nrm[i];
            }
        }

        public void Translate(in Vector3 t)
        {
            for (int i = 0; i < Pos.Count; i++) Pos[i] = Pos[i] + t;
        }

        // Non-uniform scale; normals are divided by the scale and renormalized.
        public void Scale(in Vector3 s)
        {
            for (int i = 0; i < Pos.Count; i++) Pos[i] = Vector3.Scale(Pos[i], s);
            for (int i = 0; i < Nrm.Count; i++)
            {
                var n = Nrm[i];
                // Axes scaled by less than 1e-6 keep their normal component undivided; e.g. n
                // (0.707, 0.707, 0) with s (2, 1, 1) becomes (0.354, 0.707, 0), normalized to
                // about (0.447, 0.894, 0).
                var inv = new Vector3(Mathf.Abs(s.x) > 1e-6f ? n.x / s.x : n.x, Mathf.Abs(s.y) > 1e-6f ? n.y / s.y : n.y, Mathf.Abs(s.z) > 1e-6f ? n.z / s.z : n.z);
                Nrm[i] = inv.sqrMagnitude > 1e-12f ? inv.normalized : n;
            }
        }

        public void Paint(int colorHex)
        {
            var c = PropPalette.FromHex(colorHex);
            Col.Clear();
            for (int i = 0; i < Pos.Count; i++) Col.Add(c);
            HasColor = true;
        }

        /// <summary>
        /// Replaces every normal with the face normal cross(b - a, c - a); degenerate faces get
        /// straight up, and one or two leftover vertices get no normal.
        /// </summary>
        public void ComputeFlatNormals()
        {
            Nrm.Clear();
            for (int i = 0; i + 2 < Pos.Count; i += 3)
            {
                Vector3 a = Pos[i], b = Pos[i + 1], c = Pos[i + 2];
                Vector3 n = Vector3.Cross(b - a, c - a);
                n = n.sqrMagnitude > 1e-14f ? n.normalized : Vector3.up;
                Nrm.Add(n);
                Nrm.Add(n);
                Nrm.Add(n);
            }
        }

        /// <summary>Translate the soup so its lowest vertex sits at y=0.
        /// Returns the pre-align minimum y.</summary>
        public float AlignBottomToZero()
        {
            float minY = float.MaxValue;
            for (int i = 0; i < Pos.Count; i++) if (Pos[i].y < minY) minY = Pos[i].y;
            // Offsets within ±0.001 are left alone; an empty soup returns float.MaxValue
            // unchanged.
            if (minY < -0.001f || minY > 0.001f) Translate(new Vector3(0f, -minY, 0f));
            return minY;
        }

        /// <summary>Merge another soup into this one (union). Color follows its
        /// own HasColor — merging an unpainted soup reads as white.</summary>
        public void Append(GeoSoup other)
        {
            // Existing unpainted vertices read as white so colors stay aligned with positions.
            while (Col.Count < Pos.Count) Col.Add(Color.white);
            // other.Nrm, and other.Col when other.HasColor, must be as long as other.Pos.
            for (int i = 0; i < other.Pos.Count; i++)
            {
                Pos.Add(other.Pos[i]);
                Nrm.Add(other.Nrm[i]);
                Col.Add(other.HasColor ? other.Col[i] : Color.white);
            }
            HasColor = true;
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.indexFormat = (Pos.Count > 65000) ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(Pos);
            mesh.SetNormals(Nrm);
            if (HasColor && Col.Count == Pos.Count) mesh.SetColors(Col);
            // One index per vertex keeps faces flat-shaded; Pos.Count must be a multiple of three.
            var idx = new int[Pos.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            mesh.SetIndices(idx, MeshTopology.Triangles, 0, calculateBounds: true);
            return mesh;
        }
    }
}
