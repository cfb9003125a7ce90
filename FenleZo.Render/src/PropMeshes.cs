/*
 * Builds small prop meshes from PropPrimitives shells, and supplies the hashing, species and color
 * rules used for trees. Each builder fills a GeoSoup, reshapes it, recomputes flat normals where
 * positions were added or moved without them, paints a base color and calls ToMesh. Rocks take a
 * seed and per-axis scale such as a ROCK_VARIANTS row; the charred tree uses a fixed random
 * sequence. PropPalette maps coordinates to hashes, hashes to species, and biome, species and
 * season progress to colors, leaf fall and autumn tint.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
    /// <summary>
    /// Small shared world prop meshes built from hard-faceted primitive shells.
    /// </summary>
    public static class PropMeshes
    {
        public const float ROCK_BURY_FRAC = 0.24f;

        public static Mesh BuildRock(float seed, float sx, float sy, float sz, string name, out float heightAfterBury)
        {
            // Detail 1 splits each of the 36 base triangles into four, and neighbouring triangles
            // repeat shared corners; welding by quantized position gives every copy of a corner
            // the same displacement, so the surface stays closed.
            var basePos = PropPrimitives.Dodecahedron(1f, 1);
            var map = new Dictionary<long, Vector3>(basePos.Count);
            var welded = new long[basePos.Count];
            for (int i = 0; i < basePos.Count; i++)
            {
                Vector3 v = basePos[i];
                long key = WeldKey(v);
                welded[i] = key;
                if (!map.ContainsKey(key)) map[key] = basePos[i];
            }
            var displaced = new Dictionary<long, Vector3>(map.Count);
            foreach (var kv in map)
            {
                Vector3 v = kv.Value;
                float n0 = Hash3(v.x * 1.7f, v.y * 1.7f, v.z * 1.7f, seed);
                float n1 = Hash3(v.x * 5.3f + 4f, v.y * 5.3f + 2f, v.z * 5.3f + 7f, seed);
                // n0 and n1 lie in [0, 1), so scale runs from 0.71 to just under 1.19.
                float scale = 0.78f + n0 * 0.34f + (n1 - 0.5f) * 0.14f;
                v *= scale;
                // Points below the centre are widened by 12% for a broader base.
                if (v.y < 0f) { v.x *= 1.12f; v.z *= 1.12f; }
                v.x *= sx; v.y *= sy; v.z *= sz;
                displaced[kv.Key] = v;
            }

            var g = new GeoSoup();
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < basePos.Count; i++)
            {
                // Positions go straight into Pos; ComputeFlatNormals adds normals after the
                // translate.
                Vector3 q = displaced[welded[i]];
                g.Pos.Add(q);
                if (q.y < minY) minY = q.y;
                if (q.y > maxY) maxY = q.y;
            }
            float height = maxY - minY;
            // Puts the lowest point at -height * ROCK_BURY_FRAC; e.g. height 2 leaves the bottom
            // at -0.48 and the top at 1.52, which is heightAfterBury = 2 * 0.76.
            g.Translate(new Vector3(0f, -minY - height * ROCK_BURY_FRAC, 0f));
            g.ComputeFlatNormals();
            g.Paint(0xffffff);
            heightAfterBury = height * (1f - ROCK_BURY_FRAC);
            return g.ToMesh(name);
        }

        // Integer weld key from positions quantized to 1e-4.
        private static long WeldKey(in Vector3 v)
        {
            // E.g. x = 0.12346 gives 1234.6, rounded to 1235.
            long ix = (long)Mathf.Round(v.x * 10000f);
            long iy = (long)Mathf.Round(v.y * 10000f);
            long iz = (long)Mathf.Round(v.z * 10000f);
            return ix * 73856093L ^ iy * 19349663L ^ iz * 83492791L;
        }

        private static float Hash3(float x, float y, float z, float seed)
        {
            // Fractional part of a scaled sine: a value in [0, 1) fixed by the inputs and seed.
            double d = Math.Sin(x * 12.9898 + y * 78.233 + z * 37.719 + seed * 0.137) * 43758.5453;
            return (float)(d - Math.Floor(d));
        }

        public static Mesh BuildCharredTree(string name, out float height)
        {
            // Fixed seed so the silhouette is the same on every build.
            var rng = Rng.Mulberry(42u);
            var soup = new GeoSoup();

            // Trunk.
            var trunk = new GeoSoup();
            PropPrimitives.AppendCylinder(trunk, 0.14f, 0.04f, 1f, 6);
            trunk.Scale(new Vector3(0.85f, 1.1f, 0.85f));
            // The cylinder spans y -0.5..0.5; scaling by 1.1 gives -0.55..0.55, so this lift puts
            // the base at 0 and the top at 1.1.
            trunk.Translate(new Vector3(0f, 0.55f, 0f));
            trunk.Paint(0x2a1f10);
            soup.Append(trunk);

            // Short charred branches.
            int[][] branchDirs = new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
            for (int b = 0; b < branchDirs.Length; b++)
            {
                // A direction is skipped when this draw is below 0.25. The draws follow a fixed
                // order, so adding, removing or reordering one changes every later branch.
                if (rng.NextDouble() < 0.25) continue;
                int dirX = branchDirs[b][0], dirZ = branchDirs[b][1];
                float length = 0.18f + (float)rng.NextDouble() * 0.18f;
                // Branches attach between 0.605 and 0.99 up the 1.1-high trunk.
                float attachHeight = 1.1f * (0.55f + (float)rng.NextDouble() * 0.35f);
                int segs = rng.NextDouble() < 0.5 ? 3 : 4;
                var br = new GeoSoup();
                PropPrimitives.AppendCylinder(br, 0.028f, 0.04f, length, segs);
                // 0.45π is 81 degrees, plus up to ±0.15 radians of jitter.
                float tiltZ = MathJs.Sign(dirX) * (float)Math.PI * 0.45f + ((float)rng.NextDouble() - 0.5f) * 0.3f;
                float tiltX = MathJs.Sign(dirZ) * (float)Math.PI * 0.45f + ((float)rng.NextDouble() - 0.5f) * 0.3f;
                // The Z rotation is applied before the X rotation; the translate then offsets by
                // 0.4 of the length along the direction.
                br.RotateTranslate(Quaternion.AngleAxis(tiltZ * Mathf.Rad2Deg, Vector3.forward), Vector3.zero);
                br.RotateTranslate(Quaternion.AngleAxis(tiltX * Mathf.Rad2Deg, Vector3.right), Vector3.zero);
                br.Translate(new Vector3(dirX * length * 0.4f, attachHeight, dirZ * length * 0.4f));
                br.Paint(0x1e1410);
                soup.Append(br);
            }

            soup.AlignBottomToZero();
            // Recomputed from the final positions, replacing the primitives' normals.
            soup.ComputeFlatNormals();
            float h = 0f;
            for (int i = 0; i < soup.Pos.Count; i++) if (soup.Pos[i].y > h) h = soup.Pos[i].y;
            height = h;
            return soup.ToMesh(name);
        }

        // Crystal box; idx 0 and 1 pick the two larger sizes, anything else the smallest.
        public static Mesh BuildCrystal(int idx, string name)
        {
            var soup = new GeoSoup();
            // AppendBox pushes its own face normals, so no normal pass follows.
            if (idx == 0) PropPrimitives.AppendBox(soup, 0.11f, 0.21f, 0.095f);
            else if (idx == 1) PropPrimitives.AppendBox(soup, 0.088f, 0.155f, 0.078f);
            else PropPrimitives.AppendBox(soup, 0.073f, 0.115f, 0.067f);
            soup.Paint(0xffffff);
            return soup.ToMesh(name);
        }

        // Forage fruit — one icosahedron primitive.
        public static Mesh BuildFruit(string name)
        {
            var soup = new GeoSoup();
            // Detail 0 gives 20 triangles of positions only, so normals are computed below.
            var poly = PropPrimitives.Icosahedron(0.13f, 0);
            for (int i = 0; i < poly.Count; i++) soup.Pos.Add(poly[i]);
            soup.ComputeFlatNormals();
            soup.Paint(0xffffff);
            return soup.ToMesh(name);
        }

        // [seed, sx, sy, sz] per rock variant.
        public static readonly float[][] ROCK_VARIANTS = new[]
        {
            new[] { 101f, 0.92f, 1.28f, 0.96f },
            new[] { 217f, 1.10f, 1.02f, 0.86f },
            new[] { 349f, 0.80f, 1.55f, 0.84f },
            new[] { 463f, 1.08f, 1.16f, 1.04f },
            new[] { 571f, 0.88f, 1.42f, 0.90f },
            new[] { 683f, 0.98f, 1.08f, 1.08f },
            new[] { 797f, 1.02f, 1.32f, 0.88f },
            new[] { 911f, 0.84f, 1.20f, 0.94f },
        };
    }

    // Per-biome / per-species tree palette: trunk, leaf and secondary leaf colors.
    public struct LPTreeColors
    {
        /// <summary>
        /// Each field is a 0xRRGGBB color as read by FromHex.
        /// </summary>
        public int Trunk, Leaf, LeafSub;

        public LPTreeColors(int trunk, int leaf, int leafSub)
        {
            Trunk = trunk;
            Leaf = leaf;
            LeafSub = leafSub;
        }
    }

    public static class PropPalette
    {
        private const float AUTUMN_DROP_END = 0.75f;

        // Integer hash of a tree slot; the double→int32 conversion wraps around.
        public static int TreeHash(double tx, double ty, int slot)
        {
            // ToInt32 truncates, then wraps modulo 2^32; e.g. -1.0 becomes 4294967295, whose bits
            // read as -1. NaN and infinities give 0.
            int a = ToInt32(tx * 7.3856093e7) ^ ToInt32(ty * 1.9349663e7) ^ ToInt32(slot * 8.3492791e7);
            int h = (a ^ (int)((uint)a >> 16)) * 0x45d9f3b;
            return h ^ (int)((uint)h >> 16);
        }

        public static uint TreeHashU(double tx, double ty, int slot)
        {
            return unchecked((uint)TreeHash(tx, ty, slot));
        }

        private static int ToInt32(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            double m = Math.Truncate(v) % 4294967296.0;
            if (m < 0) m += 4294967296.0;
            return unchecked((int)(uint)m);
        }

        // Species index picked from hashVal % 100 with per-biome weights.
        public static int GetTreeSpecies(BiomeType biome, int hashVal)
        {
            // The remainder keeps the sign of hashVal, so a negative value gives h in -99..-1,
            // which every branch returns as species 0.
            int h = hashVal % 100;
            if (biome == BiomeType.Snowy || biome == BiomeType.Grassland || biome == BiomeType.Magma)
            {
                // Here h 0–77 gives species 0, 78–90 species 2 and 91–99 species 1; species 3
                // never appears.
                if (h < 78) return 0;
                if (h < 91) return 2;
                return 1;
            }
            if (biome == BiomeType.Deadlands)
            {
                if (h < 50) return 0;
                if (h < 70) return 1;
                if (h < 90) return 2;
                return 3;
            }
            if (h < 42) return 0;
            if (h < 64) return 1;
            if (h < 82) return 2;
            return 3;
        }

        public static LPTreeColors TreeColorsFor(BiomeType b)
        {
            switch (b)
            {
                case BiomeType.Frontier: return new LPTreeColors(0xc2a37e, 0xc6d89a, 0xd6e3ac);
                case BiomeType.Ashlands: return new LPTreeColors(0xc2a37e, 0xb7cf8e, 0xc8dc9f);
                case BiomeType.Grassland: return new LPTreeColors(0xcaa878, 0xd2bf84, 0xdecb96);
                case BiomeType.Snowy: return new LPTreeColors(0xac9a86, 0xbcd0cc, 0xceddDb);
                case BiomeType.Magma: return new LPTreeColors(0x8e6b4e, 0x8c9c72, 0x9cac82);
                case BiomeType.Deadlands: return new LPTreeColors(0x93805c, 0x9aae7e, 0xaabf90);
                case BiomeType.Haunted: return new LPTreeColors(0xac9a7a, 0x9cae7e, 0xacbe8e);
                default: return TreeColorsFor(BiomeType.Frontier);
            }
        }

        public static LPTreeColors SpeciesColors(int species)
        {
            switch (species)
            {
                case 1: return new LPTreeColors(0xb2825e, 0xd98f5a, 0xe6aa74); // Red Leaf Tree
                case 2: return new LPTreeColors(0xb4aea8, 0xaebfa2, 0xc2d0b6);
                case 3: return new LPTreeColors(0xb0925c, 0xd6c274, 0xe2d190); // Yellow Leaf Tree
                default: return TreeColorsFor(BiomeType.Frontier);
            }
        }

        public static int LeafHexOverride(int species, in LPTreeColors biomeColors)
        {
            // -1 means keep the biome leaf; species 2 and any value other than 0, 1 and 3 get
            // species 2's leaf.
            if (species == 0) return -1; // Tree: biome leaf
            if (species == 1) return SpeciesColors(1).Leaf;
            if (species == 3) return SpeciesColors(3).Leaf;
            return SpeciesColors(2).Leaf;
        }

        public static bool IsConifer(BiomeType biome, int species)
        {
            // Every Snowy tree is a conifer; in Ashlands only species 0.
            return biome == BiomeType.Snowy || (biome == BiomeType.Ashlands && species == 0);
        }

        public static bool IsEvergreen(BiomeType biome, int species)
        {
            return IsConifer(biome, species) || BiomeDefs.Get(biome).IgnoresSeasons;
        }

        public static int TreeShapeSeed(int species, BiomeType biome)
        {
            // Multiplication binds before XOR; e.g. species 1 with a biome value of 2 gives 127 ^
            // 622 = 529. The mask keeps 0..65535.
            return (species * 127 ^ (int)biome * 311) & 0xffff;
        }

        // Leaf fall (0 = full crown, 1 = bare) and autumn tint (0..1) for a season's progress.
        public static void SeasonLeafState(Season season, float progress, out float fall, out float autumn)
        {
            // The values meet at the joins: autumn ends with fall at AUTUMN_DROP_END, where the
            // default case starts, and the default case reaches 1, where spring starts.
            float p = Mathf.Clamp01(progress);
            switch (season)
            {
                case Season.Spring:
                    fall = 1f - Smooth(p, 0f, 0.35f);
                    autumn = 1f - Smooth(p, 0f, 0.12f);
                    return;
                case Season.Summer:
                    fall = 0f;
                    autumn = 0f;
                    return;
                case Season.Autumn:
                    // Fall stays 0 for the first half of autumn, then rises to 0.75; e.g. p = 0.75
                    // gives t = 0.5 and fall 0.375.
                    fall = Smooth(p, 0.5f, 1f) * AUTUMN_DROP_END;
                    autumn = Smooth(p, 0.05f, 0.55f);
                    return;
                default:
                    // Any other season drops the remaining quarter of the crown during its first
                    // quarter.
                    fall = AUTUMN_DROP_END + 0.25f * Smooth(p, 0f, 0.25f);
                    autumn = 1f;
                    return;
            }
        }

        private static float Smooth(float x, float a, float b)
        {
            // Smoothstep of x from a to b; the Max prevents division by zero on a zero-width
            // range.
            float t = Mathf.Clamp01((x - a) / Mathf.Max(0.0001f, b - a));
            return t * t * (3f - 2f * t);
        }

        // Per-channel multiplier that turns the default biome leaf color into the red-leaf color.
        public static Vector3 AutumnLeafMul()
        {
            int autumnLeaf = SpeciesColors(1).Leaf;
            int baseLeaf = TreeColorsFor(BiomeType.Frontier).Leaf;
            // x, y and z are red, green and blue; multiplying the Frontier leaf channels by these
            // ratios gives species 1's leaf.
            return new Vector3(
                (float)((autumnLeaf >> 16) & 0xff) / (float)((baseLeaf >> 16) & 0xff),
                (float)((autumnLeaf >> 8) & 0xff) / (float)((baseLeaf >> 8) & 0xff),
                (float)(autumnLeaf & 0xff) / (float)(baseLeaf & 0xff));
        }

        public static int[] ORE_CRYSTAL_COLORS => OreTiers.CRYSTAL_COLORS;

        public static Color FromHex(int hex)
        {
            return new Color(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f, (hex & 0xff) / 255f, 1f);
        }

        public static Color LerpHex(int a, int b, float t)
        {
            t = Mathf.Clamp01(t);
            float ar = ((a >> 16) & 0xff) / 255f;
            float ag = ((a >> 8) & 0xff) / 255f;
            float ab = (a & 0xff) / 255f;
            float br = ((b >> 16) & 0xff) / 255f;
            float bg = ((b >> 8) & 0xff) / 255f;
            float bb = (b & 0xff) / 255f;
            return new Color(ar + (br - ar) * t, ag + (bg - ag) * t, ab + (bb - ab) * t, 1f);
        }

        public static readonly int[] ROCK_COLORS = new[] { 0xc6b998, 0xb3a685, 0xcfc3a6, 0x9aa284 };
    }
}
