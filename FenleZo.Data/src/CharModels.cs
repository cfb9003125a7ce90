/*
 * Builds small voxel models as lists of integer cells and wraps them in ItemSkin objects that
 * share one grid and scale. Each Voxel carries a material string and a packed 0xRRGGBB color.
 * FillBox and FillEllipsoid add cells to a working list, and Creature, NodeModel, BuildingModel
 * and AnimalModel combine those shapes. Every finished model is expanded by Subdivide, so each
 * cell becomes DETAIL³ cells. Player and monster models are built once during static
 * initialization and gathered into DEFAULT_CHAR_SKINS. Animal, node and building models are
 * rebuilt on every GetBuilderDefaultSkin call.
 */
#nullable enable
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;

namespace FenleZo.Data
{
    /// <summary>
    /// Generates the voxel models for characters, animals, resource nodes and buildings.
    /// Z is up.
    /// </summary>
    public static class CharModels
    {
        // Sub-voxel subdivision factor applied to every model.
        private const int DETAIL = 2;
        /// <summary>
        /// GRID and VSCALE are copied unchanged into every ItemSkin built here; Creature and
        /// FinalizeModel are the only readers.
        /// </summary>
        private const float VSCALE = 0.25f;
        private const int GRID = 24;

        /// <summary>
        /// All fractional placements in this class round through this wrapper, so every model
        /// shares one rounding rule.
        /// </summary>
        private static int JsRoundI(double x) => MathJs.RoundI(x);

        // ---------------- helpers ----------------
        private static List<Voxel> Subdivide(List<Voxel> vox, int d)
        {
            // A factor of 1 or less returns the input list itself rather than a copy, so callers
            // should not assume they get a fresh list.
            if (d <= 1) return vox;
            // Each source cell expands into exactly d*d*d cells, so the capacity is sized exactly.
            var outVox = new List<Voxel>(vox.Count * d * d * d);
            // Cell (x,y,z) maps to the block starting at (x*d, y*d, z*d). With d=2, (1,0,2)
            // becomes the eight cells x 2..3, y 0..1, z 4..5, and material and color are carried
            // over.
            foreach (var v in vox)
                for (int ez = 0; ez < d; ez++)
                    for (int ey = 0; ey < d; ey++)
                        for (int ex = 0; ex < d; ex++)
                            outVox.Add(new Voxel(v.X * d + ex, v.Y * d + ey, v.Z * d + ez, v.Mat, v.Col));
            return outVox;
        }

        /// <summary>
        /// Adds one plank cell per integer point of the half-open box
        /// [x0,x0+w)×[y0,y0+d)×[z0,z0+h). A zero or negative size adds nothing. Existing cells are
        /// not checked, so overlapping calls add repeated cells.
        /// </summary>
        private static void FillBox(List<Voxel> v, int x0, int y0, int z0,
                                     int w, int d, int h, int col)
        {
            for (int x = x0; x < x0 + w; x++)
                for (int y = y0; y < y0 + d; y++)
                    for (int z = z0; z < z0 + h; z++)
                        v.Add(new Voxel(x, y, z, "plank", col));
        }

        /// <summary>
        /// Scans the integer box around the center and keeps points whose normalized squared
        /// distance is at most 1.05, slightly past the true surface so boundary cells survive. For
        /// cx=0 and rx=5 the x range is -5..5, and x=5 with y and z at the center gives about
        /// 0.99998, so that cell is included.
        /// </summary>
        private static void FillEllipsoid(List<Voxel> v, float cx, float cy, float cz,
                                           float rx, float ry, float rz, int col)
        {
            for (int x = (int)Math.Floor(cx - rx); x <= (int)Math.Ceiling(cx + rx); x++)
                for (int y = (int)Math.Floor(cy - ry); y <= (int)Math.Ceiling(cy + ry); y++)
                    for (int z = (int)Math.Floor(cz - rz); z <= (int)Math.Ceiling(cz + rz); z++)
                    {
                        // The 1e-4 added to each radius keeps a zero radius from dividing by zero;
                        // with rx=0 only cells exactly at cx pass.
                        float nx = (x - cx) / (rx + 1e-4f);
                        float ny = (y - cy) / (ry + 1e-4f);
                        float nz = (z - cz) / (rz + 1e-4f);
                        if (nx * nx + ny * ny + nz * nz <= 1.05f)
                            v.Add(new Voxel(x, y, z, "plank", col));
                    }
        }

        /// <summary>
        /// Moves each 8-bit channel a fraction k of the way toward 255. With k=0.18, a channel of
        /// 160 becomes 160+95*0.18=177.1, which rounds to 177, and Min keeps results at or below
        /// 255. Bits above the low 24 are dropped.
        /// </summary>
        private static int Lighten(int col, float k = 0.18f)
        {
            int L(int c) => Math.Min(255, JsRoundI(c + (255 - c) * k));
            int r = (col >> 16) & 255, g = (col >> 8) & 255, b = col & 255;
            return (L(r) << 16) | (L(g) << 8) | L(b);
        }

        // ---------------- character builder ----------------
        private static ItemSkin Creature(CreatureOpts o)
        {
            // Builds a creature in its own coordinates: the body at the origin, a head stacked on
            // top, eyes on the +y face, and then an optional mount marker and weapon on the +x
            // side. Unlike FinalizeModel, no re-origin is applied, so every cell stays exactly
            // where it is placed.
            var v = new List<Voxel>();
            // Uses a dark default eye color when EyeCol is unset.
            int eye = o.EyeCol ?? 0x202428;

            if (o.Round)
            {
                // Round bodies are stacked horizontal discs whose radius shrinks with height: t
                // runs 0..1 from bottom to top and rr=sqrt(1-0.82t²), so the top layer keeps about
                // 0.42 of the base radius.
                float cx = (o.Bw - 1) / 2f, cy = (o.Bd - 1) / 2f;
                for (int x = 0; x < o.Bw; x++)
                    for (int y = 0; y < o.Bd; y++)
                        for (int z = 0; z < o.Bh; z++)
                        {
                            // A one-layer body (Bh=1) uses t=0 to avoid dividing by zero.
                            float t = o.Bh > 1 ? z / (float)(o.Bh - 1) : 0f;
                            float rr = (float)Math.Sqrt(Math.Max(0f, 1f - t * t * 0.82f));
                            // Offsets are divided by the half-width plus 0.6 so edge columns can
                            // still pass. For the slime (Bw=Bd=7, cx=3) the top layer has
                            // rr²=0.18. On the center row, x=2 gives (1/3.6)²≈0.08 and is kept,
                            // while x=1 gives about 0.31 and is dropped.
                            float dx = ((x - cx) / (cx + 0.6f));
                            float dy = ((y - cy) / (cy + 0.6f));
                            if (dx * dx + dy * dy <= rr * rr)
                                v.Add(new Voxel(x, y, z, "plank", o.BodyCol));
                        }
            }
            else
            {
                FillBox(v, 0, 0, 0, o.Bw, o.Bd, o.Bh, o.BodyCol);
            }

            // With Hs>0, a cubic head of side Hs sits on the body top (z=Bh), centered in x and
            // shifted one cell toward +y.
            if (o.Hs > 0)
            {
                int headCol = o.HeadCol ?? o.BodyCol;
                int hx = JsRoundI((o.Bw - o.Hs) / 2.0);
                int hy = JsRoundI((o.Bd - o.Hs) / 2.0) + 1; // sits slightly forward
                int hz = o.Bh;
                FillBox(v, hx, hy, hz, o.Hs, o.Hs, o.Hs, headCol);
                // face: two eyes on the front (max y)
                int fy = hy + o.Hs;
                // Eyes go in the cell just in front of the head's face, since the head spans
                // hy..hy+Hs-1 and the eyes sit at hy+Hs, about 55% up the head. For the troll
                // (Bd=8, Hs=6, Bh=9), hy=2, so the eyes sit at y=8 and z=9+3=12.
                int ez = hz + JsRoundI(o.Hs * 0.55);
                // The Max and Min keep both eyes inside the head's x span even for very small
                // heads.
                int e1 = hx + Math.Max(0, JsRoundI(o.Hs * 0.25) - 1);
                int e2 = hx + Math.Min(o.Hs - 1, JsRoundI(o.Hs * 0.75));
                v.Add(new Voxel(e1, fy, ez, "plank", eye));
                v.Add(new Voxel(e2, fy, ez, "plank", eye));
                // A hat is a single Hs×Hs layer directly above the head.
                if (o.Hat.HasValue) FillBox(v, hx, hy, hz + o.Hs, o.Hs, o.Hs, 1, o.Hat.Value);
            }
            else
            {
                // Without a head, the eyes go on the body's front at y=Bd, 60% up. For the slime
                // (Bw=7, Bh=6) that puts them at x=2 and x=5, z=4.
                int fy = o.Bd;
                int ey = JsRoundI(o.Bh * 0.6);
                v.Add(new Voxel(JsRoundI(o.Bw * 0.3), fy, ey, "plank", eye));
                v.Add(new Voxel(JsRoundI(o.Bw * 0.7), fy, ey, "plank", eye));
            }

            if (o.Mount)
            {
                // Adds one cell with material "mount" instead of "plank", just past the +x side at
                // mid depth and height. It is the only non-plank material produced in this class.
                v.Add(new Voxel(o.Bw, JsRoundI(o.Bd * 0.5), JsRoundI(o.Bh * 0.5), "mount", 0xff3df0));
            }

            if (o.Weapon != CreatureWeapon.None)
            {
                // Weapons stand in the column just past the body's +x side, anchored at half depth
                // and half height, and every part is placed relative to wz.
                int wx = o.Bw;
                int wy = JsRoundI(o.Bd * 0.5);
                int wz = JsRoundI(o.Bh * 0.5);
                if (o.Weapon == CreatureWeapon.Sword)
                {
                    // Sword: a 2-cell grip from wz-1, a 3-wide guard at wz+1, then a 7-cell blade
                    // from wz+2 to wz+8.
                    FillBox(v, wx, wy, wz - 1, 1, 1, 2, 0x5A4632);
                    FillBox(v, wx - 1, wy, wz + 1, 3, 1, 1, 0x8A6A3A);
                    FillBox(v, wx, wy, wz + 2, 1, 1, 7, 0xCFD6E4);
                }
                else if (o.Weapon == CreatureWeapon.Bow)
                {
                    // Bow: an 8-cell stave from wz-3 to wz+4, tip cells one step toward +y at both
                    // ends, and a grip cell at wz that repeats a stave cell.
                    FillBox(v, wx, wy, wz - 3, 1, 1, 8, 0x9A7040);
                    FillBox(v, wx, wy + 1, wz - 3, 1, 1, 1, 0x9A7040);
                    FillBox(v, wx, wy + 1, wz + 4, 1, 1, 1, 0x9A7040);
                    FillBox(v, wx, wy, wz, 1, 1, 1, 0x6A4A28);
                }
                else
                {
                    // Any other weapon value, including Staff, gets a 7-cell shaft from wz-2 to
                    // wz+4 topped by a 3×3×3 block centered on it at wz+5.
                    FillBox(v, wx, wy, wz - 2, 1, 1, 7, 0x6A4A28);
                    FillBox(v, wx - 1, wy - 1, wz + 5, 3, 3, 3, 0xB86FF0);
                }
            }

            // The dimensions above are in pre-subdivision cells; subdividing by DETAIL doubles
            // every coordinate.
            return new ItemSkin { Voxels = Subdivide(v, DETAIL), Grid = GRID, Vscale = VSCALE };
        }

        // Player + monsters, keyed "player" and "monster:<id>".
        private static Dictionary<string, ItemSkin> BuildDefaultCharSkins()
        {
            // Entries share the same ItemSkin instances as PLAYER and MONSTERS rather than copies.
            // The monster keys become, for example, "monster:slime".
            var d = new Dictionary<string, ItemSkin> { ["player"] = PLAYER };
            foreach (var kv in MONSTERS) d["monster:" + kv.Key] = kv.Value;
            return d;
        }

        // Re-origins raw voxels to their bounding-box minimum and subdivides by
        // DETAIL.
        private static ItemSkin FinalizeModel(List<Voxel> v)
        {
            // Shifts every cell so the smallest x, y and z become 0, which lets builders use
            // negative coordinates; the ore node's ellipsoid starting at x=-5 moves to x=0. An
            // empty list yields an empty model because the shift loop never runs.
            int minx = int.MaxValue, miny = int.MaxValue, minz = int.MaxValue;
            foreach (var c in v) { if (c.X < minx) minx = c.X; if (c.Y < miny) miny = c.Y; if (c.Z < minz) minz = c.Z; }
            var outVox = new List<Voxel>(v.Count);
            foreach (var c in v) outVox.Add(new Voxel(c.X - minx, c.Y - miny, c.Z - minz, c.Mat, c.Col));
            return new ItemSkin { Voxels = Subdivide(outVox, DETAIL), Grid = GRID, Vscale = VSCALE };
        }

        // ---------------- animals ----------------
        private struct AnimalDim
        {
            /// <summary>
            /// Torso width, depth and height, leg height and width, and head cube size, all in
            /// cells before baby scaling.
            /// </summary>
            public int Bw, Bd, Bh, LegH, LegW, HeadS;
            public AnimalDim(int bw, int bd, int bh, int legH, int legW, int headS)
            { Bw = bw; Bd = bd; Bh = bh; LegH = legH; LegW = legW; HeadS = headS; }
        }

        /// <summary>
        /// Only five species have dimensions here; other species in ANIMAL_COLOR are drawn with the
        /// pig's.
        /// </summary>
        private static readonly Dictionary<string, AnimalDim> ANIMAL_DIMS = new()
        {
            ["chicken"] = new AnimalDim(4, 4, 3, 2, 1, 2), ["duck"]   = new AnimalDim(4, 5, 3, 1, 1, 2),
            ["pig"]     = new AnimalDim(5, 6, 4, 2, 2, 3), ["cow"]    = new AnimalDim(6, 8, 5, 3, 2, 3),
            ["wolf"]    = new AnimalDim(4, 7, 4, 3, 1, 3),
        };

        // Adult/baby body color pairs.
        private static readonly Dictionary<string, (int Color, int BabyColor)> ANIMAL_COLOR = new()
        {
            ["chicken"] = (0xf0ead6, 0xffd23b), ["duck"]  = (0xeae3c2, 0xfff0c0),
            ["pig"]     = (0xf4a0c4, 0xf8c8da), ["cow"]   = (0xe8e4dc, 0xf0eee8),
            ["wolf"]    = (0x7a7e88, 0xa8acb4),
            ["cat"]  = (0x2a2a2e, 0x4a4a50), ["deer"] = (0xb07840, 0xc99a63), ["boar"] = (0x5a4a3c, 0x7a6450),
            ["fox"]  = (0xd06a2a, 0xe08a4a), ["bear"] = (0x4a3626, 0x6a5240),
            ["tiger"] = (0xd9761f, 0xe89a4a), ["lion"] = (0xc89a5a, 0xd8b078),
        };

        /// <summary>Look up a species' adult/baby body colors by key. Returns false if
        /// the species is unknown.</summary>
        public static bool TryGetAnimalColor(string species, out int color, out int babyColor)
        {
            // On a miss both outs are set to 0, so callers must check the return value rather than
            // the colors.
            if (ANIMAL_COLOR.TryGetValue(species, out var t))
            {
                color = t.Color;
                babyColor = t.BabyColor;
                return true;
            }
            color = 0;
            babyColor = 0;
            return false;
        }

        // ---------------- nodes ----------------
        private static ItemSkin NodeModel(string kind)
        {
            var v = new List<Voxel>();
            // Tree: a 2×2×5 trunk with an ellipsoid canopy centered over it. The canopy's lowest
            // layer, z=5, sits right on top of the trunk.
            if (kind == "tree")
            {
                FillBox(v, 0, 0, 0, 2, 2, 5, 0x6A4A2A);
                FillEllipsoid(v, 1f, 1f, 8f, 4f, 4f, 3f, 0x4F9A3A);
            }
            else if (kind == "rock")
            {
                // Rock: a single flattened ellipsoid whose negative-z cells are moved up by
                // FinalizeModel.
                FillEllipsoid(v, 0f, 0f, 2f, 5f, 4f, 3f, 0x8C9098);
            }
            else // ore
            {
                // Any kind other than tree or rock is drawn as ore: a flatter rock plus three
                // short crystal columns rising from z=3 near the center.
                FillEllipsoid(v, 0f, 0f, 2f, 5f, 4f, 2f, 0x8C9098);
                FillBox(v, -1, 0, 3, 1, 1, 4, 0x7AD0FF);
                FillBox(v, 1, 0, 3, 1, 1, 3, 0x9AE0FF);
                FillBox(v, 0, 1, 3, 1, 1, 3, 0x7AD0FF);
            }
            return FinalizeModel(v);
        }

        // ---------------- buildings ----------------
        private struct BuildingDim
        {
            /// <summary>
            /// Fw sets both the x and y size of the base box and Fh sets its height. Rw and Rh size
            /// a square upper box, and Col is the base color.
            /// </summary>
            public int Fw, Fh, Rw, Rh, Col;
            public BuildingDim(int fw, int fh, int rw, int rh, int col) { Fw = fw; Fh = fh; Rw = rw; Rh = rh; Col = col; }
        }

        /// <summary>
        /// farm has Rw and Rh of 0, so it is a flat 9×9×1 slab with no upper box.
        /// </summary>
        private static readonly Dictionary<string, BuildingDim> BUILDING_DIMS = new()
        {
            ["workbench"] = new BuildingDim(7, 4, 6, 2, 0xA06030), ["anvil"]   = new BuildingDim(5, 3, 6, 2, 0x808890),
            ["sawmill"]   = new BuildingDim(8, 4, 7, 2, 0xC0842C), ["smelter"] = new BuildingDim(6, 5, 4, 3, 0x8C5C38),
            ["storage"]   = new BuildingDim(8, 5, 7, 2, 0xB86C2C), ["farm"]    = new BuildingDim(9, 1, 0, 0, 0x7EAA3C),
            ["altar"]     = new BuildingDim(5, 3, 2, 3, 0xB0A878),
        };

        private static ItemSkin BuildingModel(string type)
        {
            var v = new List<Voxel>();
            // Door is handled before the table lookup: a 6×1×10 slab with a knob cell on its +y
            // face.
            if (type == "door")
            {
                FillBox(v, 0, 0, 0, 6, 1, 10, 0xC8A060);
                FillBox(v, 4, 1, 4, 1, 1, 1, 0xFFD479); // knob
                return FinalizeModel(v);
            }
            // Any type not in the table gets a grey 7×7×4 base with a 6×6×2 upper box, so this
            // method never returns null.
            var d = BUILDING_DIMS.TryGetValue(type, out var td) ? td : new BuildingDim(7, 4, 6, 2, 0xA0A0A0);
            FillBox(v, 0, 0, 0, d.Fw, d.Fw, d.Fh, d.Col);
            if (d.Rw > 0 && d.Rh > 0)
            {
                // The upper box is centered on the base and uses a lightened base color. For the
                // smelter (Fw=6, Rw=4, Fh=5, Rh=3) the inset is 1, so it covers x and y 1..4 and z
                // 5..7.
                int rinset = JsRoundI((d.Fw - d.Rw) / 2.0);
                FillBox(v, rinset, rinset, d.Fh, d.Rw, d.Rw, d.Rh, Lighten(d.Col));
            }
            // The altar crystal is 2 cells tall on top of the upper box, at the integer half of
            // Fw: x=y=2 and z=6..7.
            if (type == "altar") // small beacon crystal
                FillBox(v, d.Fw / 2, d.Fw / 2, d.Fh + d.Rh, 1, 1, 2, 0xFFCE6A);
            return FinalizeModel(v);
        }

        private static ItemSkin AnimalModel(string species, bool baby)
        {
            // Colors and dimensions fall back to the pig separately, so a species listed only in
            // ANIMAL_COLOR keeps its own color on a pig-shaped body.
            if (!ANIMAL_COLOR.TryGetValue(species, out var colors))
                colors = ANIMAL_COLOR["pig"];
            int bodyCol = colors.Color, babyCol = colors.BabyColor;
            int col = baby ? babyCol : bodyCol;
            if (!ANIMAL_DIMS.TryGetValue(species, out var dim))
                dim = ANIMAL_DIMS["pig"];
            // Babies scale every dimension by 0.7 with per-dimension minimums. For a baby chicken,
            // width goes 4 to 3 and depth 4 to 2.8, rounding to 3 (the minimum). Height goes 3 to
            // 2, leg height 2 to 1, and leg width stays 1, while the head goes 2 to 1 and is
            // raised back to its minimum of 2.
            float s = baby ? 0.7f : 1f;
            int R(int n, int min) => Math.Max(min, JsRoundI(n * s));
            int bw = R(dim.Bw, 2), bd = R(dim.Bd, 3), bh = R(dim.Bh, 2);
            int legH = R(dim.LegH, 1), legW = R(dim.LegW, 1), headS = R(dim.HeadS, 2);

            var v = new List<Voxel>();
            // The torso starts at z=legH so it rests on the legs, which fill z 0..legH-1.
            int baseZ = legH;
            FillBox(v, 0, 0, baseZ, bw, bd, bh, col);
            // 4 legs at the corners.
            int rightx = Math.Max(0, bw - legW);
            // The right and back legs are flush with the torso's far edges; Max clamps them to 0
            // if a leg is wider than the body.
            int backy = Math.Max(0, bd - legW);
            FillBox(v, 0, 0,    0,    legW, legW, legH, col);
            FillBox(v, rightx, 0,    0,    legW, legW, legH, col);
            FillBox(v, 0, backy, 0,    legW, legW, legH, col);
            FillBox(v, rightx, backy, 0,    legW, legW, legH, col);
            // head: on the nose end of the torso.
            int hx = Math.Max(0, JsRoundI((bw - headS) / 2.0));
            // The head starts at y=bd, just past the torso's last row, so +y is the nose end.
            int hy = bd;             // directly in front of the torso
            // hz is the torso's top layer, so the head overlaps it by one layer and rises headS-1
            // cells above it.
            int hz = baseZ + bh - 1;
            FillBox(v, hx, hy, hz, headS, headS, headS, col);
            // Eyes sit one cell in front of the head's face at its two outer columns, about 60% up
            // the head.
            int fy = hy + headS;
            int ez = hz + JsRoundI(headS * 0.6);
            int eyeC = 0x14110F;
            v.Add(new Voxel(hx, fy, ez, "plank", eyeC));
            v.Add(new Voxel(hx + headS - 1, fy, ez, "plank", eyeC));
            // cx2 is the head's middle column and is used to center the beak and snout.
            int cx2 = hx + headS / 2;
            // Species with no case here, such as those drawn with pig dimensions, get no extra
            // features.
            switch (species)
            {
                // Chicken and duck share a 2-wide beak in front of the head. Only the chicken gets
                // a comb cell just above the head, one row in from its back.
                case "chicken" or "duck":
                    // beak + comb (chicken only)
                    FillBox(v, cx2 - 1, hy + headS, hz + 1, 2, 1, 1, species == "chicken" ? 0xFF9A3A : 0xFFCF3A);
                    if (species == "chicken") v.Add(new Voxel(cx2, hy + 1, hz + headS, "plank", 0xD83A2A));
                    break;
                case "pig":
                    FillBox(v, cx2 - 1, hy + headS, hz + 1, 2, 1, 2, 0xF07CA0); // snout
                    break;
                case "cow":
                    // Cow horns and wolf ears use the same two cells above the head's back corners
                    // and differ only in color.
                    v.Add(new Voxel(hx, hy, hz + headS, "plank", 0xF0EEE8)); // horns
                    v.Add(new Voxel(hx + headS - 1, hy, hz + headS, "plank", 0xF0EEE8));
                    break;
                case "wolf":
                    v.Add(new Voxel(hx, hy, hz + headS, "plank", col)); // ears
                    v.Add(new Voxel(hx + headS - 1, hy, hz + headS, "plank", col));
                    // The tail sits at y=-1 behind the torso, so FinalizeModel shifts the whole
                    // wolf one cell toward +y.
                    FillBox(v, Math.Max(0, JsRoundI((bw - legW) / 2.0)), -1, baseZ + 1, legW, 1, 1, col); // tail
                    break;
            }
            return FinalizeModel(v);
        }

        /// <summary>The voxel model a not-yet-edited token in the character builder
        /// falls back to. animal:* (e.g. "animal:wolf" or "animal:wolf:baby"), node:*
        /// and building:* only. Returns null for any unrecognized id.</summary>
        public static ItemSkin GetBuilderDefaultSkin(string id)
        {
            // Each call builds a new model and nothing is cached. For "animal:wolf:baby", rest is
            // "wolf:baby", baby is true and species is "wolf".
            if (id.StartsWith("animal:"))
            {
                string rest = id.Substring("animal:".Length);
                bool baby = rest.EndsWith(":baby");
                string species = baby ? rest.Substring(0, rest.Length - ":baby".Length) : rest;
                // Species are checked against ANIMAL_COLOR, not ANIMAL_DIMS, so "animal:fox" is
                // accepted and drawn with pig dimensions.
                return ANIMAL_COLOR.ContainsKey(species) ? AnimalModel(species, baby) : null;
            }
            if (id.StartsWith("node:"))
            {
                string rest = id.Substring("node:".Length);
                // Only the three exact node kinds pass, because NodeModel would otherwise draw any
                // other name as ore.
                return rest == "tree" || rest == "rock" || rest == "ore" ? NodeModel(rest) : null;
            }
            if (id.StartsWith("building:"))
            {
                // Any building suffix returns a model; unknown types get the grey default from
                // BuildingModel.
                return BuildingModel(id.Substring("building:".Length));
            }
            return null;
        }

        // ---------------- definitions ----------------
        public static System.Collections.Generic.IEnumerable<string> AnimalColorKeys => ANIMAL_COLOR.Keys;

        /// <summary>
        /// Built during static initialization; this is the only creature with Mount set.
        /// </summary>
        private static readonly ItemSkin PLAYER = Creature(new CreatureOpts {
            Bw = 6, Bd = 5, Bh = 7, Hs = 5, BodyCol = 0x3a78b8, HeadCol = 0xf5d090, Mount = true,
        });

        /// <summary>
        /// Both slimes have Hs=0, so their eyes are placed on the body instead of a head.
        /// </summary>
        private static readonly Dictionary<string, ItemSkin> MONSTERS = new()
        {
            ["slime"]            = Creature(new CreatureOpts { Bw = 7, Bd = 7, Bh = 6, Hs = 0, BodyCol = 0x6fcf5a, EyeCol = 0x143d10, Round = true }),
            ["split_slime"]      = Creature(new CreatureOpts { Bw = 6, Bd = 6, Bh = 5, Hs = 0, BodyCol = 0x8fe07a, EyeCol = 0x1a4d14, Round = true }),
            ["skeleton"]         = Creature(new CreatureOpts { Bw = 5, Bd = 4, Bh = 7, Hs = 4, BodyCol = 0xe8e4d8, HeadCol = 0xf2efe6, EyeCol = 0x101010, Weapon = CreatureWeapon.Sword }),
            ["skeleton_archer"]  = Creature(new CreatureOpts { Bw = 5, Bd = 4, Bh = 7, Hs = 4, BodyCol = 0xd8d4c8, HeadCol = 0xeeeae0, Hat = 0x6a8f3a, EyeCol = 0x101010, Weapon = CreatureWeapon.Bow }),
            ["skeleton_shaman"]  = Creature(new CreatureOpts { Bw = 5, Bd = 4, Bh = 7, Hs = 4, BodyCol = 0xd0ccc0, HeadCol = 0xe6e2d6, Hat = 0x9048d0, EyeCol = 0x6a2ea6, Weapon = CreatureWeapon.Staff }),
            ["orc"]              = Creature(new CreatureOpts { Bw = 7, Bd = 6, Bh = 7, Hs = 5, BodyCol = 0x5f7f3f, HeadCol = 0x6f8f4a, EyeCol = 0xd03020, Weapon = CreatureWeapon.Sword }),
            ["orc_archer"]       = Creature(new CreatureOpts { Bw = 7, Bd = 6, Bh = 7, Hs = 5, BodyCol = 0x577538, HeadCol = 0x678544, Hat = 0x7a5a30, EyeCol = 0xd03020, Weapon = CreatureWeapon.Bow }),
            ["orc_mage"]         = Creature(new CreatureOpts { Bw = 7, Bd = 6, Bh = 7, Hs = 5, BodyCol = 0x4f6f5f, HeadCol = 0x5f7f6a, Hat = 0xb86ff0, EyeCol = 0xff7a3a, Weapon = CreatureWeapon.Staff }),
            ["troll"]            = Creature(new CreatureOpts { Bw = 9, Bd = 8, Bh = 9, Hs = 6, BodyCol = 0x7a6a4a, HeadCol = 0x8a7a58, EyeCol = 0xffd040, Weapon = CreatureWeapon.Sword }),
            ["bug"]              = Creature(new CreatureOpts { Bw = 4, Bd = 5, Bh = 2, Hs = 2, BodyCol = 0x2a2418, HeadCol = 0x191309, EyeCol = 0xff5524, Round = true }),
            ["rat"]              = Creature(new CreatureOpts { Bw = 4, Bd = 6, Bh = 3, Hs = 3, BodyCol = 0x6b6258, HeadCol = 0x756c60, EyeCol = 0xd83020 }),
            ["scorpion"]         = Creature(new CreatureOpts { Bw = 5, Bd = 7, Bh = 2, Hs = 2, BodyCol = 0x3a241a, HeadCol = 0x2a160e, EyeCol = 0xffcf3a }),
        };

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below PLAYER and MONSTERS;
        /// placed above them, BuildDefaultCharSkins would read them before they are set.
        /// </summary>
        public static readonly Dictionary<string, ItemSkin> DEFAULT_CHAR_SKINS = BuildDefaultCharSkins();
    }
}
