/*
 * Builds combat HUD visuals from procedural meshes and per-renderer property blocks, without
 * runtime textures. CombatHudPrims generates unit meshes (quad, wedge, disc, ring) and wraps each
 * new hidden renderer GameObject as a HudPiece. Bar2 pairs two such pieces as a track and a fill.
 * Callers then drive shader values through HudPiece.Set and SetColor and toggle visibility with
 * Show. Colors come from FromHex and are faded with Fade.
 */
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    // 전투 HUD 프리미티브 — 메시+프로퍼티블록, 런타임 텍스처 없음.
    internal sealed class HudPiece
    {
        public Transform T;
        public MeshRenderer R;
        public MaterialPropertyBlock B;

        /// <summary>
        /// The renderer's current block is read into B before writing, so values set earlier on
        /// this renderer (for example a color) are kept alongside the new one.
        /// </summary>
        public void Set(int id, float v)
        {
            R.GetPropertyBlock(B);
            B.SetFloat(id, v);
            R.SetPropertyBlock(B);
        }
        public void SetColor(int id, Color c)
        {
            R.GetPropertyBlock(B);
            B.SetColor(id, c);
            R.SetPropertyBlock(B);
        }
        public void Show(bool on)
        {
            // Assigns only when the state actually changes, so calling Show every frame with the
            // same value performs no renderer writes.
            if (R.enabled != on) R.enabled = on;
        }
    }

    /// <summary>
    /// A track piece and a fill piece whose visibility is always switched together.
    /// </summary>
    internal sealed class Bar2
    {
        public HudPiece Track;
        public HudPiece Fill;
        public void Show(bool on) { Track.Show(on); Fill.Show(on); }
    }

    internal static class CombatHudPrims
    {
        /// <summary>
        /// Shader property IDs are resolved once here and reused for every property block write.
        /// </summary>
        public static readonly int ID_Color = Shader.PropertyToID("_Color");
        public static readonly int ID_Fill = Shader.PropertyToID("_Fill");
        public static readonly int ID_Border = Shader.PropertyToID("_Border");
        public static readonly int ID_BorderCol = Shader.PropertyToID("_BorderCol");

        // 단위사각(XY평면 ±0.5).
        public static Mesh BuildQuad()
        {
            Mesh m = new Mesh { name = "CombatHudQuad" };
            m.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) });
            m.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            // Two triangles over vertices ordered bottom-left, bottom-right, top-right, top-left;
            // UVs map the corners to 0..1.
            m.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            m.RecalculateBounds();
            return m;
        }

        // 부채꼴(+Z 기준, 좌우 halfAngleDeg).
        public static Mesh BuildWedge(float halfAngleDeg, int segs)
        {
            var v = new List<Vector3>(segs + 2);
            var uv = new List<Vector2>(segs + 2);
            var t = new List<int>(segs * 3);
            // The centre vertex has uv.x 0 and every rim vertex has uv.x 1, so a shader can read
            // radial distance from uv.x and position across the arc from uv.y.
            v.Add(Vector3.zero);
            uv.Add(new Vector2(0, 0.5f));
            float half = halfAngleDeg * Mathf.Deg2Rad;
            // segs+1 rim vertices include both edges. For example, halfAngleDeg 45 and segs 4 put
            // rim points at -45, -22.5, 0, 22.5 and 45 degrees. Angle 0 points along +Z, and y
            // stays 0, so the wedge lies in the XZ plane.
            for (int i = 0; i <= segs; i++)
            {
                float f = i / (float)segs;
                float a = Mathf.Lerp(-half, half, f);
                v.Add(new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)));
                uv.Add(new Vector2(1, f));
            }
            // Fan triangles (centre, i, i+1), where i+1 reaches the last rim vertex segs+1. segs
            // must be at least 1: with 0, f is 0/0 and no triangles are added.
            for (int i = 1; i <= segs; i++) { t.Add(0); t.Add(i); t.Add(i + 1); }
            Mesh m = new Mesh { name = "CombatWedge" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // 원반(중심 uv.x=0, 가장자리=1).
        public static Mesh BuildDisc(int segs)
        {
            var v = new List<Vector3>(segs + 2);
            var uv = new List<Vector2>(segs + 2);
            var t = new List<int>(segs * 3);
            v.Add(Vector3.zero);
            uv.Add(new Vector2(0, 0.5f));
            // The loop runs to i == segs, so the last rim vertex repeats the first position at 2π
            // but carries uv.y 1 instead of 0, giving uv.y a continuous 0..1 run around the edge.
            for (int i = 0; i <= segs; i++)
            {
                float a = (i / (float)segs) * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)));
                uv.Add(new Vector2(1, i / (float)segs));
            }
            for (int i = 1; i <= segs; i++) { t.Add(0); t.Add(i); t.Add(i + 1); }
            Mesh m = new Mesh { name = "CombatDisc" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // 고리(rIn~rOut).
        public static Mesh BuildRing(float rIn, float rOut, int segs)
        {
            var v = new List<Vector3>((segs + 1) * 2);
            var uv = new List<Vector2>((segs + 1) * 2);
            var t = new List<int>(segs * 6);
            // Each step adds an inner vertex (uv.x 0) followed by an outer vertex (uv.x 1), so
            // inner vertices sit at even indices and outer ones at odd indices. The final step
            // duplicates the first for the uv.y seam.
            for (int i = 0; i <= segs; i++)
            {
                float f = i / (float)segs;
                float a = f * Mathf.PI * 2f;
                float sx = Mathf.Sin(a), cz = Mathf.Cos(a);
                v.Add(new Vector3(sx * rIn, 0, cz * rIn));
                uv.Add(new Vector2(0, f));
                v.Add(new Vector3(sx * rOut, 0, cz * rOut));
                uv.Add(new Vector2(1, f));
            }
            for (int i = 0; i < segs; i++)
            {
                // Joins step i to step i+1 with two triangles; for i = 0 these use vertices 0,1,2
                // and 1,3,2.
                int a0 = i * 2, a1 = a0 + 1, b0 = a0 + 2, b1 = a0 + 3;
                t.Add(a0); t.Add(a1); t.Add(b0);
                t.Add(a1); t.Add(b1); t.Add(b0);
            }
            Mesh m = new Mesh { name = "CombatRing" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The mesh and material are assigned as shared, so pieces reuse them rather than copying.
        /// Shadows and light probes are turned off. The renderer starts disabled, so nothing draws
        /// until Show(true), and _Fill is preset to 1 in the piece's block.
        /// </summary>
        public static HudPiece NewPiece(string name, Mesh mesh, Material mat, Transform parent, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.enabled = false;
            var p = new HudPiece { T = go.transform, R = mr, B = new MaterialPropertyBlock() };
            p.Set(ID_Fill, 1f);
            return p;
        }

        // 트랙+채우기 바(같은 메시 사용).
        public static Bar2 NewBar2(Mesh mesh, Material trackMat, Material fillMat, Transform parent, int layer, string name)
        {
            return NewBar2(mesh, mesh, trackMat, fillMat, parent, layer, name);
        }

        // 트랙/채우기 메시를 따로 주는 바.
        public static Bar2 NewBar2(Mesh trackMesh, Mesh fillMesh, Material trackMat, Material fillMat, Transform parent, int layer, string name)
        {
            // The track is created before the fill, and each child is named with a -track or -fill
            // suffix.
            return new Bar2
            {
                Track = NewPiece(name + "-track", trackMesh, trackMat, parent, layer),
                Fill = NewPiece(name + "-fill", fillMesh, fillMat, parent, layer)
            };
        }

        public static Color Fade(Color c, float a)
        {
            // Multiplies the existing alpha rather than replacing it, with the factor clamped to
            // 0..1. For example, c.a 0.8 and a 0.5 give 0.4, and any a above 1 leaves the alpha
            // unchanged.
            return new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(a));
        }

        // 0xRRGGBB → Color
        public static Color FromHex(int hex, float alpha = 1f)
        {
            // Only the low 24 bits are read; alpha comes from the separate argument. For example,
            // 0xFF8000 gives r 1, g 128/255 ≈ 0.502 and b 0.
            float r = ((hex >> 16) & 0xFF) / 255f;
            float g = ((hex >> 8) & 0xFF) / 255f;
            float b = (hex & 0xFF) / 255f;
            return new Color(r, g, b, alpha);
        }
    }
}
