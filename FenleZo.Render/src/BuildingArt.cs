/*
 * Holds the view data for buildings, keyed by building type strings: colour and shape tables with
 * fallback defaults, helpers for packed 0xRRGGBB colours, a cache that turns part lists into
 * meshes, and shared primitive meshes. BuildingMeshCache.Build asks PartMesh for solid, glow and
 * glass geometry from the same parts. It lifts all three layers by the solid layer's lowest point
 * so they stay aligned, then uploads them as GPU-only meshes. The cache owns those meshes until
 * Dispose. BuildingPrims creates each primitive the first time its property is read and reuses it
 * after that.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Render.Builder3D;
using Unity.Mathematics;
using UnityEngine;

namespace FenleZo.Render
{
    // =====================================================================================
    //  <summary>Building view data: typed palettes, silhouettes, colour helpers.</summary>
    // =====================================================================================
    public struct BuildingShape
    {
        public float FloorH, RoofH, RoofOfsY, FloorScaleXZ, RoofScaleXZ;
        public BuildingShape(float floorH, float roofH, float roofOfsY, float floorXZ, float roofXZ)
        { FloorH = floorH; RoofH = roofH; RoofOfsY = roofOfsY; FloorScaleXZ = floorXZ; RoofScaleXZ = roofXZ; }
    }

    public static class BuildingArt
    {
        public const int WOOD_FENCE_TINT = 0xD2B48D;
        public const int BUILDING_COLOR_DEFAULT = 0xA0A0A0;
        /// <summary>
        /// Colours are packed 0xRRGGBB ints, the format Brighten, Tint and HexV3 unpack. ColorOf
        /// returns 0xA0A0A0 for any type not listed here. Wire and copper fences share one value.
        /// </summary>
        public static readonly Dictionary<string, int> BUILDING_COLOR = new Dictionary<string, int>
        {
            ["campfire"]=0xFF9A3A,["workbench"]=0xA06030,["anvil"]=0x808890,
            ["house_s"]=0xC79A5E,["house_m"]=0xA6773F,["house_l"]=0x8C5F34,
            ["sawmill"]=0xC0842C,["smelter"]=0x8C5C38,["farm"]=0x7EAA3C,["storage"]=0xB86C2C,["drill"]=0x7A8898,
            ["generator"]=0x4A6A8A,["lamp"]=0xFFEE88,["wire"]=0xD89A5A,["fence_wood"]=0xE0D1A6,
            ["fence_stone"]=0xCBB488,["fence_copper"]=0xD89A5A,["fence_iron"]=0x868F9C,["door"]=0xC8A060,
            ["paper_mill"]=0xDCE0B0,["factory"]=0x607080,["crusher"]=0x586068,["ability_editor"]=0x8060B0,["voxel_building"]=0x909090,
        };
        // Stone palette.
        public static readonly int[] STONE_PALETTE = { 0xBCAE93, 0xC9BC9F, 0xA89A7E, 0xD2C6AB, 0x9F9377, 0xC4B596 };
        /// <summary>
        /// Types missing here, such as the fences, door, wire and voxel_building, get
        /// BUILDING_SHAPE_DEFAULT through ShapeOf. Farm is the only entry with a zero roof height
        /// and offset.
        /// </summary>
        public static readonly Dictionary<string, BuildingShape> BUILDING_SHAPES = new Dictionary<string, BuildingShape>
        {
            ["campfire"]=new BuildingShape(0.22f,0.30f,0.26f,0.46f,0.22f),
            ["workbench"]=new BuildingShape(0.38f,0.14f,0.26f,0.72f,0.64f),
            ["anvil"]=new BuildingShape(0.24f,0.20f,0.22f,0.50f,0.60f),
            ["house_s"]=new BuildingShape(0.52f,0.34f,0.50f,0.70f,0.82f),
            ["house_m"]=new BuildingShape(0.64f,0.42f,0.62f,0.86f,0.98f),
            ["house_l"]=new BuildingShape(0.78f,0.52f,0.76f,1.02f,1.16f),
            ["sawmill"]=new BuildingShape(0.36f,0.18f,0.28f,0.80f,0.70f),
            ["smelter"]=new BuildingShape(0.44f,0.28f,0.36f,0.62f,0.40f),
            ["farm"]=new BuildingShape(0.10f,0.00f,0.00f,0.90f,0.90f),
            ["storage"]=new BuildingShape(0.46f,0.14f,0.36f,0.76f,0.72f),
            ["drill"]=new BuildingShape(0.20f,0.56f,0.22f,0.44f,0.26f),
            ["generator"]=new BuildingShape(0.42f,0.20f,0.34f,0.60f,0.44f),
            ["lamp"]=new BuildingShape(0.08f,0.54f,0.10f,0.22f,0.24f),
            ["paper_mill"]=new BuildingShape(0.40f,0.20f,0.32f,0.78f,0.68f),
            ["factory"]=new BuildingShape(0.50f,0.22f,0.44f,0.88f,0.76f),
            ["crusher"]=new BuildingShape(0.46f,0.30f,0.34f,0.70f,0.52f),
            ["ability_editor"]=new BuildingShape(0.44f,0.32f,0.36f,0.64f,0.50f),
        };
        public static readonly BuildingShape BUILDING_SHAPE_DEFAULT = new BuildingShape(0.40f,0.16f,0.30f,0.70f,0.60f);
        // Building kinds that emit smoke.
        public static readonly HashSet<string> SMOKING_BUILDINGS = new HashSet<string>
            { "smelter", "factory", "sawmill", "paper_mill" };
        public static readonly Vector3 WHITE_V3 = Vector3.one;

        /// <summary>
        /// TryGetValue throws ArgumentNullException on a null key, so a null type throws here and
        /// in ShapeOf instead of getting the default.
        /// </summary>
        public static int ColorOf(string type) => BUILDING_COLOR.TryGetValue(type, out var c) ? c : BUILDING_COLOR_DEFAULT;
        public static BuildingShape ShapeOf(string type) => BUILDING_SHAPES.TryGetValue(type, out var s) ? s : BUILDING_SHAPE_DEFAULT;
        /// <summary>
        /// Door counts as a fence type. A null string returns false.
        /// </summary>
        public static bool IsFenceType(string t) => t == "fence_wood" || t == "fence_stone" || t == "fence_copper" || t == "fence_iron" || t == "door";

        // <summary>Deterministic cell hash in [0,1). Do NOT substitute UnityEngine.Random here.</summary>
        public static double HashXY(double x, double y, double salt)
        { double v = Math.Sin(x * 127.1 + y * 311.7 + salt * 74.7) * 43758.5453; return v - Math.Floor(v); }
        // <summary>Brighten toward white by amount×255 per channel (clamped).</summary>
        public static int Brighten(int hex, double amount)
        {
            // Unpacks the channels; for example, 0xC79A5E gives R=199, G=154, B=94.
            int R = hex >> 16 & 255, G = hex >> 8 & 255, B = hex & 255;
            // MathF.Round rounds halves to even. With amount 0.1, 25.5 rounds to 26, so grey 0xA0
            // (160) becomes 186 (0xBA). Only the top is clamped, at 255.
            R = Math.Min(255, R + (int)MathF.Round((float)(255 * amount)));
            G = Math.Min(255, G + (int)MathF.Round((float)(255 * amount)));
            B = Math.Min(255, B + (int)MathF.Round((float)(255 * amount)));
            return R << 16 | G << 8 | B;
        }
        // <summary>Clamped per-channel multiply.</summary>
        public static int Tint(int hex, double tone)
        {
            // The cast truncates. Tone 0.5 on 0xC79A5E gives R = 99 from 99.5, and tones above 1
            // clamp each channel at 255.
            int R = Math.Min(255, (int)((hex >> 16 & 255) * tone));
            int G = Math.Min(255, (int)((hex >> 8 & 255) * tone));
            int B = Math.Min(255, (int)((hex & 255) * tone));
            return R << 16 | G << 8 | B;
        }
        /// <summary>
        /// Parts.HexToLinear returns its components as double-typed x, y, z. They are narrowed to
        /// float for Unity.
        /// </summary>
        public static Vector3 HexV3(int hex) { var v = Parts.HexToLinear(hex); return new Vector3((float)v.x, (float)v.y, (float)v.z); }
        // Hover = whole-linear +0.26 lerp toward white, then ×1.06.
        public static Vector3 HoverBright(in Vector3 linear) => Vector3.Lerp(linear, Vector3.one, 0.26f) * 1.06f;
    }

    // <summary>Building solid, glow and glass meshes, baked once per key.</summary>
    public sealed class BuildingMeshCache
    {
        public sealed class Entry
        {
            /// <summary>
            /// A layer with no geometry leaves its field null. Once a mesh is uploaded, its vertex
            /// data can no longer be read from script.
            /// </summary>
            public Mesh Solid, Glow, Glass;            // uploaded → CPU copy released
            /// <summary>
            /// This is the mean of the glow vertex colours, taken before they are whitened. It
            /// falls back to white when the glow buffer has no colours.
            /// </summary>
            public Vector3 GlowColor;                  // average glow part color
            /// <summary>
            /// This is measured on the grounded solid, so it equals the solid's full height.
            /// </summary>
            public float TopY;                         // roof top height (above ground)
            /// <summary>
            /// Set when there are no parts or the solid geometry is empty. In that case all three
            /// meshes stay null.
            /// </summary>
            public bool Empty;
        }

        /// <summary>
        /// Build on an existing key replaces the entry. The old entry's meshes remain in _owned
        /// until Dispose.
        /// </summary>
        readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>(64);
        /// <summary>
        /// Lists every mesh this cache baked so Dispose can destroy them.
        /// </summary>
        readonly List<Mesh> _owned = new List<Mesh>(128);

        public int Count => _map.Count;

        public bool TryGet(string key, out Entry e) => _map.TryGetValue(key, out e);

        /// <summary>Build + cache one entry; <paramref name="parts"/> null/empty → an Empty
        /// entry.</summary>
        public Entry Build(string key, IReadOnlyList<Part> parts)
        {
            var e = new Entry();
            // The entry is stored before any geometry is built, so an Empty result is cached too
            // and TryGet finds it.
            _map[key] = e;
            if (parts == null || parts.Count == 0) { e.Empty = true; return e; }
            var solid = PartMesh.BuildPartsModelGeometry(parts, "solid", false, true);
            if (solid == null || solid.V.Count == 0) { e.Empty = true; return e; }
            // Ground the solid part at its floor base, bake vertical AO, then ground the
            // glow and glass parts with the SAME floor base.
            var sb = solid.Bounds();
            // Example: a solid spanning y -0.2 to 0.8 is lifted by 0.2, giving TopY 1.0.
            float minY = sb.min.y;
            // The shift is skipped when the floor is within 1e-4 of zero.
            if (Math.Abs(minY) > 1e-4f) solid.Translate(0, -minY, 0);
            solid.BakeVerticalAO(0.74, 1.0, 0.1);
            e.Solid = Bake(solid, key + "|solid");
            // The bounds were taken before the shift, so max minus min is the height above the new
            // ground.
            e.TopY = sb.max.y - minY;
            var glowBuf = PartMesh.BuildPartsModelGeometry(parts, "glow", false, false);
            if (glowBuf != null && glowBuf.V.Count > 0)
            {
                // The shift uses the solid's minY, not the glow layer's own lowest point, so glow
                // keeps its position relative to the solid.
                glowBuf.Translate(0, -minY, 0);
                // Must run before Whiten. Otherwise the average would always be white.
                e.GlowColor = AverageColor(glowBuf);
                // glow meshes carry white vertex colour; the part color is kept in GlowColor.
                Whiten(glowBuf);
                e.Glow = Bake(glowBuf, key + "|glow");
            }
            var glassBuf = PartMesh.BuildPartsModelGeometry(parts, "glass", false, false);
            if (glassBuf != null && glassBuf.V.Count > 0)
            {
                glassBuf.Translate(0, -minY, 0);
                e.Glass = Bake(glassBuf, key + "|glass");
            }
            return e;
        }

        Mesh Bake(MeshBuf buf, string name)
        {
            var m = buf.ToMesh(null, true, true);
            m.name = name; m.hideFlags = HideFlags.HideAndDontSave;
            // Passing true marks the mesh no longer readable and frees its CPU-side copy.
            m.UploadMeshData(true);
            _owned.Add(m);
            return m;
        }

        static Vector3 AverageColor(MeshBuf g)
        {
            if (!g.HasColor || g.C.Count == 0) return Vector3.one;
            double r = 0, gg = 0, b = 0;
            // Sums are kept in double to limit rounding over many vertices.
            for (int i = 0; i < g.C.Count; i++) { var c = g.C[i]; r += c.r; gg += c.g; b += c.b; }
            float n = g.C.Count; return new Vector3((float)(r / n), (float)(gg / n), (float)(b / n));
        }
        static void Whiten(MeshBuf g) { g.EnsureColor(); for (int i = 0; i < g.C.Count; i++) g.C[i] = Color.white; }

        /// <summary>
        /// Destroys every mesh this cache baked, including those of replaced entries, then clears
        /// the map. Entry objects handed out earlier then refer to destroyed meshes.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _owned.Count; i++)
                if (_owned[i] != null) UnityEngine.Object.DestroyImmediate(_owned[i]);
            _owned.Clear(); _map.Clear();
        }
    }

    /// <summary>Shared primitive meshes for the building overlay: box, rounded (bevelled) box,
    /// flat quad and flame profile.</summary>
    public static class BuildingPrims
    {
        /// <summary>
        /// Unity's overloaded != treats destroyed meshes as null, so a destroyed primitive is
        /// rebuilt on its next access.
        /// </summary>
        static Mesh _box, _bevelBox, _quad, _flame;
        public static Mesh Box => _box != null ? _box : (_box = Make(PrimGeo.Box(1, 1, 1), "RF_BldBox", false));
        /// <summary>
        /// Only this primitive gets flat normals and vertical AO from Make.
        /// </summary>
        public static Mesh BevelBox => _bevelBox != null ? _bevelBox : (_bevelBox = Make(PrimGeo.RoundedBox(1, 1, 1, 2, 0.2), "RF_BldBevelBox", true));
        public static Mesh Quad => _quad != null ? _quad : (_quad = Make(PrimGeo.Plane(1, 1), "RF_BldQuad", false));

        public static Mesh Flame
        {
            get
            {
                if (_flame != null) return _flame;
                // The capacities match the exact counts. There are 7 rings of 7 vertices plus a
                // tip, 50 vertices in all. The indices come to 6·7 quads × 6 plus 7 tips × 3,
                // which is 273.
                var g = new MeshBuf(50, 273);
                var level = new float[7]; var radial = new float[7];
                for (int i = 0; i <= 6; i++)
                {
                    // Ring heights run from 0 to 0.89. The tip vertex sits above them at 1.
                    float t = i / 6f;
                    level[i] = t * 0.89f;
                    // Flare eases from 0 up to 1 by t = 0.28 and holds there, while squeeze falls
                    // to 0 at t = 1. Ring 0 has radius 0.21. Ring 1 has about 0.38. Ring 6 has
                    // radius 0, so it collapses to a point.
                    float flare = Mathf.Sin(Mathf.Clamp01(t / 0.28f) * Mathf.PI * 0.5f);
                    float squeeze = Mathf.Pow(1f - t, 0.85f);
                    radial[i] = 0.5f * (0.42f + 0.58f * flare) * squeeze;
                }
                var ring = new int[7, 7];
                for (int y = 0; y <= 6; y++)
                    for (int s = 0; s < 7; s++)
                    {
                        float ang = s / 7f * Mathf.PI * 2f;
                        // This gives a fixed per-vertex jitter between 0.82 and 1.18. Because it
                        // needs no random state, the flame is the same every time it is built.
                        float pert = 0.82f + 0.36f * Mathf.Abs(Mathf.Sin(s * 12.9898f + y * 78.233f));
                        float r = radial[y] * pert;
                        // Each ring is twisted another 0.16 radians, which spirals the surface.
                        float tw = y * 0.16f;
                        ring[y, s] = g.Vert(Mathf.Cos(ang + tw) * r, level[y], Mathf.Sin(ang + tw) * r);
                    }
                int tip = g.Vert(0, 1, 0);
                for (int i = 0; i < 6; i++)
                    for (int s = 0; s < 7; s++)
                    {
                        // Wraps the last segment back to the first to close each ring.
                        int s1 = (s + 1) % 7;
                        g.Quad(ring[i, s], ring[i, s1], ring[i + 1, s1], ring[i + 1, s]);
                    }
                // A triangle fan joins the top ring to the tip.
                for (int s = 0; s < 7; s++) g.Tri(ring[6, s], ring[6, (s + 1) % 7], tip);
                _flame = Make(g, "RF_BldFlame", false);
                return _flame;
            }
        }

        static Mesh Make(MeshBuf g, string name, bool ao)
        {
            // Every vertex gets a white colour before the optional AO shading.
            g.BakeColor(0xFFFFFF);
            // Flat normals (one per face) and a light vertical AO with top=1, so only
            // subtle corner shading remains.
            if (ao) { g.Flat(); g.BakeVerticalAO(0.82, 1.0, 0.08); }
            var m = g.ToMesh(null, true, true);
            m.name = name; m.hideFlags = HideFlags.HideAndDontSave;
            m.UploadMeshData(true);
            return m;
        }
    }
}
