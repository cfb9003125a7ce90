/*
 * Generates a small weed-tuft mesh from an integer seed. BuildWeedTuft seeds a random generator
 * and adds curved, tapering blades through AddBlade, Quad and Tri. These write into shared static
 * vertex, normal, colour and index lists, which ToMesh then copies into a new Mesh. Every random
 * choice comes from the generator seeded with variantSeed. Because the lists are static and
 * cleared at the start of each build, builds must run one at a time.
 */
using System.Collections.Generic;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 잡풀 덤불: variantSeed 로 결정적으로 굽는 프로시저 메시.
    /// </summary>
    public static class FarmMeshes
    {
        // 잎 한 장당 세그먼트 수.
        const int SEG = 3;

        public static Mesh BuildWeedTuft(int variantSeed, string name)
        {
            var rng = Rng.Mulberry((uint)(variantSeed * 2654435761L + 17));
            Clear();
            var blades = 5 + (int)(rng.NextDouble() * 4);
            var hueBase = (float)rng.NextDouble(); // 화초 변주 = hue 평행이동
            for (var i = 0; i < blades; i++)
            {
                var ang = (float)i / blades * Mathf.PI * 2f + (float)rng.NextDouble() * 0.5f;
                var lean = 0.22f + (float)rng.NextDouble() * 0.38f;
                var h = 0.62f + (float)rng.NextDouble() * 0.38f;
                var w = 0.085f + (float)rng.NextDouble() * 0.055f;
                var off = (float)rng.NextDouble() * 0.1f;
                var tip = Hsv(0.22f + hueBase * 0.06f + (float)rng.NextDouble() * 0.05f,
                              0.4f + (float)rng.NextDouble() * 0.15f, 0.62f + (float)rng.NextDouble() * 0.26f);
                // Multiplying a Color also scales its alpha, so alpha is reset to 1 after the root
                // is darkened to 55% of the tip.
                var root = tip * 0.55f; root.a = 1f;
                AddBlade(Mathf.Cos(ang) * off, Mathf.Sin(ang) * off, ang, lean, h, w, root, tip);
            }
            return ToMesh(name);
        }

        // 잎의 곡선+테이퍼(적층 사각).
        static void AddBlade(float ox, float oz, float ang, float lean, float h, float w, in Color root, in Color tip)
        {
            var dx = Mathf.Cos(ang); var dz = Mathf.Sin(ang);
            var px = -dz; var pz = dx;
            for (var k = 0; k < SEG; k++)
            {
                // Each blade is three stacked segments, with the colour lerped from root to tip at
                // each segment boundary.
                var t0 = k / (float)SEG; var t1 = (k + 1) / (float)SEG;
                Curve(t0, ox, oz, dx, dz, lean, h, w, out var p0, out var hw0);
                Curve(t1, ox, oz, dx, dz, lean, h, w, out var p1, out var hw1);
                var a0 = p0 + new Vector3(px * hw0, 0f, pz * hw0); var b0 = p0 - new Vector3(px * hw0, 0f, pz * hw0);
                var a1 = p1 + new Vector3(px * hw1, 0f, pz * hw1); var b1 = p1 - new Vector3(px * hw1, 0f, pz * hw1);
                var c0 = Color.Lerp(root, tip, t0); var c1 = Color.Lerp(root, tip, t1);
                Quad(a0, b0, b1, a1, c0, c0, c1, c1);
            }
        }

        static void Curve(float t, float ox, float oz, float dx, float dz, float lean, float h, float w,
                          out Vector3 p, out float halfW)
        {
            // The blade rises linearly while leaning outward quadratically, so it bends more
            // toward the tip. At t 1 it sits lean units out along its angle, at height h.
            var s = lean * t * t;
            p = new Vector3(ox + dx * s, h * t, oz + dz * s);
            // For w 0.1, the half-width is 0.05 at the base and 0.006 at the tip.
            halfW = w * (1f - t * 0.88f) * 0.5f; // 심한 수축(끝=거의 첨점)
        }

        static void Clear() { _pos.Clear(); _nrm.Clear(); _col.Clear(); _idx.Clear(); }

        static void Quad(in Vector3 a, in Vector3 b, in Vector3 c, in Vector3 d, in Color ca, in Color cb, in Color cc, in Color cd)
        {
            // Emits the quad twice with opposite winding, four triangles in all, so the blade
            // shows from both sides with normals facing each way.
            Tri(a, b, c, ca, cb, cc); Tri(a, c, d, ca, cc, cd);
            Tri(c, b, a, cc, cb, ca); Tri(d, c, a, cd, cc, ca);
        }

        static void Tri(in Vector3 a, in Vector3 b, in Vector3 c, in Color ca, in Color cb, in Color cc)
        {
            var fn = Vector3.Cross(b - a, c - a);
            // A near-zero-area triangle falls back to an up normal instead of normalising a zero
            // vector.
            fn = fn.sqrMagnitude > 1e-10f ? fn.normalized : Vector3.up;
            // Vertices are never shared: each triangle adds three of its own, carrying one flat
            // normal.
            var i0 = _pos.Count;
            _pos.Add(a); _pos.Add(b); _pos.Add(c);
            _nrm.Add(fn); _nrm.Add(fn); _nrm.Add(fn);
            _col.Add(ca); _col.Add(cb); _col.Add(cc);
            _idx.Add(i0); _idx.Add(i0 + 1); _idx.Add(i0 + 2);
        }

        static Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            m.SetVertices(_pos);
            m.SetNormals(_nrm);
            m.SetColors(_col);
            m.SetTriangles(_idx, 0, true);
            m.RecalculateBounds();
            return m;
        }

        static Color Hsv(float h, float s, float v)
        {
            var c = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Scratch buffers reused across builds. Clear empties them, and ToMesh copies their
        /// contents into the new Mesh.
        /// </summary>
        static readonly List<Vector3> _pos = new List<Vector3>(512);
        static readonly List<Vector3> _nrm = new List<Vector3>(512);
        static readonly List<Color> _col = new List<Color>(512);
        static readonly List<int> _idx = new List<int>(768);
    }
}
