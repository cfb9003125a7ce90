/*
 * Builds each building or machine model as a list of Part primitives, each with a shape kind,
 * material, centre, size and rotation, laid out around the origin with the ground at y=0. Recipe
 * picks a hand-placed layout by type name, often built from the shared Room, Plinth, GableRoof,
 * Window, Door, Chimney, Barrel and Crate helpers. Random touches such as chimney size and post
 * height come from a HashRnd seeded only by type and variant, so the same pair always gives the
 * same parts. GenerateBuildingParts caches each result by type and variant. BuildingVariant hashes
 * a grid position to pick one of the three variants.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using FenleZo.Core;

namespace FenleZo.Build
{
    // Authored structure/machine meshes (cottages, smithy, sawmill, smelter…) — compound shapes from
    // the Part primitives. Deterministic per variant seed.
    public static class BuildingGen
    {
        /// <summary>
        /// Wall thickness shared by Room, the shed posts and the window and door insets of 0.065,
        /// which is half of it.
        /// </summary>
        private const double WALL_T = 0.13;
        /// <summary>
        /// Default plinth height; Cottage and the factory start their walls at this height, so
        /// walls sit on top of the plinth.
        /// </summary>
        private const double PLINTH = 0.16;

        /// <summary>
        /// Recipe also handles "lamp_on", which is not in this set.
        /// </summary>
        public static readonly HashSet<string> PROC_BUILDING_TYPES = new HashSet<string>
        {
            "house_s", "house_m", "house_l", "house", "storage", "workbench", "anvil", "sawmill",
            "smelter", "paper_mill", "factory", "crusher", "generator", "drill", "lamp",
            "ability_editor", "farm",
        };

        public const int BUILDING_VARIANTS = 3;
        /// <summary>
        /// Keyed "type|variant"; the stored list object is the one handed to every later caller,
        /// and an unknown type stores null.
        /// </summary>
        private static readonly Dictionary<string, List<Part>> _cache = new Dictionary<string, List<Part>>();

        /// <summary>
        /// Equal seeds give equal draw sequences, which is what keeps each variant's randomness
        /// repeatable.
        /// </summary>
        private static HashRnd Rng(double seed) => new HashRnd(seed);
        /// <summary>
        /// Unrotated overload: R is set to zero.
        /// </summary>
        private static Part P(string kind, string mat, double3 p, double3 s)
            => new Part { Kind = kind, P = p, S = s, R = double3.zero, Mat = mat };
        private static Part P(string kind, string mat, double3 p, double3 s, double3 r)
            => new Part { Kind = kind, P = p, S = s, R = r, Mat = mat };

        // A standing rectangular enclosure: front/back walls span X, side walls span Z, each inset by half a wall thickness.
        private static void Room(List<Part> o, double w, double d, double h, double y0, string mat)
        {
            // The front and back walls run the full width w, and the side walls are shortened by
            // two wall thicknesses so they fit between them without overlap; e.g. w=d=1.02 puts
            // the side walls at x=±0.445 with depth 0.76.
            double a = w / 2, hb = d / 2;
            o.Add(P("box", mat, new double3(0, y0 + h / 2, hb - WALL_T / 2), new double3(w, h, WALL_T)));
            o.Add(P("box", mat, new double3(0, y0 + h / 2, -hb + WALL_T / 2), new double3(w, h, WALL_T)));
            o.Add(P("box", mat, new double3(-a + WALL_T / 2, y0 + h / 2, 0), new double3(WALL_T, h, d - WALL_T * 2)));
            o.Add(P("box", mat, new double3(a - WALL_T / 2, y0 + h / 2, 0), new double3(WALL_T, h, d - WALL_T * 2)));
        }
        /// <summary>
        /// The slab is centred at h/2 so its bottom is at y=0, and it is 0.12 wider and deeper than
        /// the footprint, leaving a 0.06 lip on each side.
        /// </summary>
        private static Part Plinth(double w, double d, double h = PLINTH)
            => P("stoneplate", "stone_plate", new double3(0, h / 2, 0), new double3(w + 0.12, h, d + 0.12));

        // Roof laid on top of a room, slightly overhanging.
        private static Part GableRoof(double w, double d, double h, double eaveY, string mat = "plank", double over = 0.14)
        {
            // The overhang is added to the full width and depth, so the default 0.14 sticks out
            // 0.07 past each wall.
            var p = P("roof", mat, new double3(0, eaveY, 0), new double3(w + over, h, d + over));
            p.RoofBulge = 0.12;
            return p;
        }
        private static void Chimney(List<Part> o, double x, double z, double top, HashRnd r)
        {
            // The column height is measured from the ground, so it reaches 0.24 to 0.42 above top
            // when Next() lies in [0,1). It takes exactly two draws from r, and this count shifts
            // every later draw from the same generator.
            double s = 0.2 + r.Next() * 0.05, th = top + 0.24 + r.Next() * 0.18;
            o.Add(P("brickwall", "brick", new double3(x, th / 2, z), new double3(s, th, s)));
            // The cap is centred half its 0.09 thickness above the column top and is 0.1 wider
            // than the column.
            o.Add(P("stoneplate", "stone_plate", new double3(x, th + 0.045, z), new double3(s + 0.1, 0.09, s + 0.1)));
        }
        private static Part FrontDoor(double d, double y0, double w = 0.42, double h = 0.76)
            => P("door", "plank", new double3(0, y0 + 0.06 + h / 2, d / 2 - 0.065), new double3(w, h, 0.19));
        /// <summary>
        /// The face picks the wall: 0 front (+z), 1 back (-z), 2 left (-x), 3 right (+x). off
        /// slides the window along that wall, and y is its centre height.
        /// </summary>
        private static Part Window(int face, double w, double d, double y, double off, double sw = 0.34, double sh = 0.40)
        {
            const double t = 0.19;
            if (face == 0) return P("window", "plank", new double3(off, y, d / 2 - 0.065), new double3(sw, sh, t));
            if (face == 1) return P("window", "plank", new double3(off, y, -d / 2 + 0.065), new double3(sw, sh, t));
            if (face == 2) return P("window", "plank", new double3(-w / 2 + 0.065, y, off), new double3(t, sh, sw));
            return P("window", "plank", new double3(w / 2 - 0.065, y, off), new double3(t, sh, sw));
        }

        // Cottage with a chimney: plinth + walls + door + windows + roof + chimney.
        private static List<Part> Cottage(double w, double d, double wallH, double roofH, double seed, bool loft = false)
        {
            // Seeded with the recipe seed itself, while Recipe's own r uses seed+5, so the two
            // sequences differ.
            var r = Rng(seed);
            double y0 = PLINTH;
            var o = new List<Part> { Plinth(w, d) };
            Room(o, w, d, wallH, y0, "plaster");
            o.Add(FrontDoor(d, y0));
            // Side windows are centred at 62% of the wall height.
            double wy = y0 + wallH * 0.62;
            // The left and right walls always get one centred window each.
            o.Add(Window(2, w, d, wy, 0)); o.Add(Window(3, w, d, wy, 0));
            // Only walls taller than 1.75, which among the cottages means house_l at 1.95, get a
            // second row at 84% height: two windows either side of the front door and one at the
            // back. Lower cottages get a single back window at 62% instead, so their front shows
            // only the door.
            if (wallH > 1.75) { double wy2 = y0 + wallH * 0.84; o.Add(Window(0, w, d, wy2, -w * 0.22)); o.Add(Window(0, w, d, wy2, w * 0.22)); o.Add(Window(1, w, d, wy2, 0)); }
            else { o.Add(Window(1, w, d, wy, 0)); }
            // The roof's eave rests on the wall tops at y0+wallH.
            o.Add(GableRoof(w, d, roofH, y0 + wallH));
            // The chimney goes on a random side, 0.22 inside the wall.
            Chimney(o, (w / 2 - 0.22) * (r.Next() < 0.5 ? -1 : 1), -d * 0.16, y0 + wallH + roofH * 0.55, r);
            // porch lintel + doorstep stone
            o.Add(P("woodbeam", "timber", new double3(0, y0 + 0.94, d / 2 + 0.06), new double3(0.72, 0.07, 0.26), new double3(0.34, 0, 0)));
            // A thin step 0.1 high lying just outside the front wall at d/2+0.16.
            o.Add(P("stoneplate", "stone_plate", new double3(0, 0.05, d / 2 + 0.16), new double3(0.5, 0.1, 0.26)));
            // The loft adds a dormer window and a small roof over it on the front half, placed
            // partway up the main roof.
            if (loft)
            {
                o.Add(P("window", "plank", new double3(0, y0 + wallH + roofH * 0.42, d * 0.22), new double3(0.30, 0.34, 0.24)));
                o.Add(P("roof", "plank", new double3(0, y0 + wallH + roofH * 0.6, d * 0.2), new double3(0.42, 0.20, 0.36)));
            }
            return o;
        }

        // Open-sided shed: 4 vertical posts, beams, optional rear wall and optional side wall.
        private static List<Part> Shed(double w, double d, double postH, double roofH, double seed, bool backWall = true, bool sideWall = false)
        {
            // Draws from r once per post in loop order, so the four post heights repeat for a
            // given seed.
            var r = Rng(seed);
            // The posts are inset 0.09 from each corner.
            double px = w / 2 - 0.09, pz = d / 2 - 0.09;
            var o = new List<Part>
            {
                P("stoneplate", "stone_plate", new double3(0, 0.05, 0), new double3(w + 0.06, 0.1, d + 0.06)),
            };
            // The two loops visit the four corners via the sign pairs (-1,-1), (-1,1), (1,-1),
            // (1,1).
            for (int i = 0; i < 2; i++) for (int k = 0; k < 2; k++)
            {
                // Each post is 97% to 103% of postH for Next() in [0,1).
                double sx = i == 0 ? -1 : 1, sz = k == 0 ? -1 : 1, h = postH * (0.97 + r.Next() * 0.06);
                o.Add(P("woodpost", "timber", new double3(sx * px, h / 2, sz * pz), new double3(WALL_T, h, WALL_T)));
            }
            // The two beams run along X just under the post tops, at the front and back posts.
            for (int k = 0; k < 2; k++) { double sz = k == 0 ? -1 : 1; o.Add(P("woodbeam", "timber", new double3(0, postH - 0.06, sz * pz), new double3(w - 0.1, 0.09, 0.1))); }
            // The back wall closes the -z side and the side wall closes the -x side, each 94% of
            // the post height; the +z and +x sides stay open.
            if (backWall) { o.Add(P("plank", "plank", new double3(0, postH * 0.5, -d / 2 + 0.05), new double3(w - 0.06, postH * 0.94, 0.09))); }
            if (sideWall) { o.Add(P("plank", "plank", new double3(-w / 2 + 0.05, postH * 0.5, 0), new double3(0.09, postH * 0.94, d - 0.16))); }
            // The eave sits at the nominal postH, not the jittered post tops, with a wider 0.2
            // overhang.
            o.Add(GableRoof(w, d, roofH, postH, "plank", 0.2));
            return o;
        }
        private static Part Bench(double x, double z, double w, double d, double y)
            => P("plank", "plank", new double3(x, y, z), new double3(w, 0.08, d));
        /// <summary>
        /// Two iron hoops sit at 26% and 74% of the height and are 4% wider than the staves so they
        /// show.
        /// </summary>
        private static void Barrel(List<Part> o, double x, double z, double h, double rad)
        {
            o.Add(P("cylinder", "plank", new double3(x, h / 2, z), new double3(rad * 2, h, rad * 2)));
            o.Add(P("cylinder", "iron_plate", new double3(x, h * 0.74, z), new double3(rad * 2.08, 0.05, rad * 2.08)));
            o.Add(P("cylinder", "iron_plate", new double3(x, h * 0.26, z), new double3(rad * 2.08, 0.05, rad * 2.08)));
        }
        /// <summary>
        /// Both the box and its 0.05-thick band turn by the same yaw rot, with the band at
        /// mid-height; y is the crate's base.
        /// </summary>
        private static void Crate(List<Part> o, double x, double y, double z, double s, double rot = 0)
        {
            o.Add(P("plank", "plank", new double3(x, y + s / 2, z), new double3(s, s, s), new double3(0, rot, 0)));
            o.Add(P("woodbeam", "timber", new double3(x, y + s / 2, z), new double3(s * 1.02, 0.05, s * 1.02), new double3(0, rot, 0)));
        }

        /// <summary>
        /// Returns a fresh list for each known type and null for anything else.
        /// </summary>
        private static List<Part> Recipe(string type, int variant)
        {
            // The seed depends only on variant and name length, so types whose names have the same
            // length share a seed for a given variant; e.g. "sawmill" at variant 1 gives
            // 977+7*31.7=1198.9.
            double seed = variant * 977 + type.Length * 31.7;
            // Only the anvil, smelter and factory chimneys use this generator; cottages and sheds
            // seed their own from seed.
            var r = Rng(seed + 5);
            switch (type)
            {
                // All four cottages use the same generator, varying only size, roof height and the
                // loft flag.
                case "house_s": return Cottage(1.02, 1.02, 1.28, 0.62, seed);
                case "house_m": return Cottage(1.08, 1.08, 1.55, 0.72, seed);
                case "house": return Cottage(1.06, 1.06, 1.46, 0.70, seed);
                case "house_l": return Cottage(1.12, 1.12, 1.95, 0.86, seed, loft: true);

                case "storage":
                {
                    // Built by hand rather than with Room: the plank walls are 0.1 thick and inset
                    // 0.05, so the side walls shrink by 0.2 to fit between the front and back.
                    double w = 1.06, d = 1.06, wh = 1.28, y0 = PLINTH;
                    var o = new List<Part> { Plinth(w, d) };
                    o.Add(P("plank", "plank", new double3(0, y0 + wh / 2, d / 2 - 0.05), new double3(w, wh, 0.1)));
                    o.Add(P("plank", "plank", new double3(0, y0 + wh / 2, -d / 2 + 0.05), new double3(w, wh, 0.1)));
                    o.Add(P("plank", "plank", new double3(-w / 2 + 0.05, y0 + wh / 2, 0), new double3(0.1, wh, d - 0.2)));
                    o.Add(P("plank", "plank", new double3(w / 2 - 0.05, y0 + wh / 2, 0), new double3(0.1, wh, d - 0.2)));
                    // The door is centred at y0+0.06+0.38, half its 0.76 height, matching
                    // FrontDoor's layout with storage's thinner inset.
                    o.Add(P("door", "plank", new double3(0, y0 + 0.06 + 0.38, d / 2 - 0.05), new double3(0.46, 0.76, 0.18)));
                    o.Add(GableRoof(w, d, 0.62, y0 + wh, "plank", 0.18));
                    // The crate and barrel stand on the ground just in front of the front wall;
                    // d*0.46+0.16 is about 0.65, past the 0.53 wall face.
                    Crate(o, -w * 0.32, 0, d * 0.46 + 0.16, 0.30, 0.3);
                    Barrel(o, w * 0.36, d * 0.46 + 0.2, 0.36, 0.13);
                    return o;
                }
                case "workbench":
                {
                    // A shed with both its back and side walls, fitted with a bench at 0.78 and
                    // small tools on it.
                    var o = Shed(1.05, 1.0, 1.32, 0.50, seed, true, true);
                    o.Add(Bench(0, 0.12, 0.86, 0.40, 0.78));
                    o.Add(P("box", "iron_plate", new double3(-0.2, 0.86, 0.12), new double3(0.16, 0.08, 0.1)));
                    // This small log is turned 90° about Z so it lies along X.
                    o.Add(P("cylinder", "timber", new double3(0.26, 0.86, 0.16), new double3(0.1, 0.1, 0.1), new double3(0, 0, Math.PI / 2)));
                    Crate(o, -0.3, 0, -0.28, 0.26);
                    o.Add(P("plank", "plank", new double3(0.3, 0.5, -0.36), new double3(0.06, 0.9, 0.06), new double3(0, 0, 0.12)));
                    return o;
                }
                case "anvil":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.06, 0), new double3(1.0, 0.12, 1.0)));
                    o.Add(P("stoneplate", "stone_plate", new double3(-0.22, 0.34, -0.18), new double3(0.5, 0.44, 0.44)));
                    // An arch set on the front face of the forge block.
                    o.Add(P("arch", "brick", new double3(-0.22, 0.34, 0.06), new double3(0.34, 0.36, 0.2)));
                    // The chimney rises from a top of 1.05 behind the forge block.
                    Chimney(o, -0.22, -0.3, 1.05, r);
                    o.Add(P("woodbeam", "timber", new double3(0.3, 0.24, 0.16), new double3(0.28, 0.24, 0.28)));
                    o.Add(P("box", "iron_plate", new double3(0.3, 0.42, 0.16), new double3(0.34, 0.12, 0.16)));
                    // Yawed 90° to form the horn at the anvil's +x end.
                    o.Add(P("wedge", "iron_plate", new double3(0.46, 0.48, 0.16), new double3(0.14, 0.10, 0.14), new double3(0, Math.PI / 2, 0)));
                    Barrel(o, 0.34, -0.3, 0.30, 0.12);
                    return o;
                }
                case "sawmill":
                {
                    var o = Shed(1.10, 1.02, 1.30, 0.48, seed, true, false);
                    o.Add(Bench(0, 0.1, 0.9, 0.34, 0.6));
                    // A thin disc turned 90° about X so it stands upright above the bench as the
                    // blade.
                    o.Add(P("cylinder", "iron_plate", new double3(0.06, 0.82, 0.1), new double3(0.46, 0.04, 0.46), new double3(Math.PI / 2, 0, 0)));
                    o.Add(P("box", "iron_plate", new double3(0.06, 0.66, -0.1), new double3(0.16, 0.2, 0.16)));
                    // Three logs turned to lie along X, each stepped 0.06 in x and 0.16 higher to
                    // form a leaning pile.
                    for (int k = 0; k < 3; k++) o.Add(P("cylinder", "timber", new double3(-0.3 + k * 0.06, 0.12 + k * 0.16, -0.3), new double3(0.16, 0.7, 0.16), new double3(0, 0, Math.PI / 2)));
                    return o;
                }
                case "smelter":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.07, 0), new double3(1.02, 0.14, 1.02)));
                    // The furnace body is 1.40 tall and the cone caps it near 1.66; the chimney
                    // then goes from a top of 1.9.
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.78, -0.06), new double3(0.78, 1.40, 0.72)));
                    o.Add(P("arch", "brick", new double3(0, 0.44, 0.28), new double3(0.42, 0.50, 0.26)));
                    o.Add(P("cone", "stone_plate", new double3(0, 1.66, -0.06), new double3(0.72, 0.36, 0.66)));
                    Chimney(o, 0, -0.06, 1.9, r);
                    Barrel(o, -0.4, 0.34, 0.30, 0.12); Crate(o, 0.38, 0, 0.34, 0.26, -0.2);
                    return o;
                }
                case "paper_mill":
                {
                    var o = Shed(1.06, 1.02, 1.30, 0.50, seed, true, true);
                    // A barrel with a glass disc inside at 0.44, plus three drying racks each
                    // tilted 0.06 about Z.
                    Barrel(o, -0.24, 0.14, 0.42, 0.2); o.Add(P("cylinder", "glass", new double3(-0.24, 0.44, 0.14), new double3(0.36, 0.04, 0.36)));
                    for (int k = 0; k < 3; k++) o.Add(P("plank", "plank", new double3(0.28, 0.5 + k * 0.22, -0.1), new double3(0.34, 0.03, 0.42), new double3(0, 0, 0.06)));
                    return o;
                }
                case "factory":
                {
                    double w = 1.1, d = 1.06, wh = 1.50, y0 = PLINTH;
                    var o = new List<Part> { Plinth(w, d) };
                    // Stone walls built with the same Room helper as the cottages, with a wider
                    // 0.5 door and side windows only.
                    Room(o, w, d, wh, y0, "stone_plate");
                    o.Add(FrontDoor(d, y0, 0.5, 0.8));
                    o.Add(Window(2, w, d, y0 + wh * 0.66, 0)); o.Add(Window(3, w, d, y0 + wh * 0.66, 0));
                    o.Add(GableRoof(w, d, 0.60, y0 + wh, "stone_plate", 0.18));
                    // The brick chimney and the iron stack stand on opposite sides of the roof.
                    Chimney(o, w * 0.3, -d * 0.28, y0 + wh + 0.5, r);
                    o.Add(P("cylinder", "iron_plate", new double3(-w * 0.3, y0 + wh + 0.3, -d * 0.2), new double3(0.14, 0.6, 0.14)));
                    return o;
                }
                case "crusher":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.07, 0), new double3(1.0, 0.14, 1.0)));
                    for (int k = 0; k < 2; k++)
                        for (int m = 0; m < 2; m++)
                        {
                            double sx = k == 0 ? -1 : 1, sy = m == 0 ? -1 : 1;
                            o.Add(P("woodpost", "timber", new double3(sx * 0.36, 0.34, sy * 0.36), new double3(0.12, 0.68, 0.12)));
                        }
                    o.Add(P("box", "iron_plate", new double3(0, 0.76, 0), new double3(0.66, 0.24, 0.62)));
                    // The π turn about X flips the cone so it tapers downward into the box below.
                    o.Add(P("cone", "iron_plate", new double3(0, 1.16, 0), new double3(0.72, 0.56, 0.68), new double3(Math.PI, 0, 0)));
                    // Two discs turned to face along X on the +x side of the box.
                    o.Add(P("cylinder", "iron_plate", new double3(0.36, 0.76, 0), new double3(0.1, 0.24, 0.24), new double3(0, 0, Math.PI / 2)));
                    o.Add(P("cylinder", "iron_plate", new double3(0.44, 0.76, 0), new double3(0.06, 0.34, 0.34), new double3(0, 0, Math.PI / 2)));
                    return o;
                }
                case "generator":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.06, 0), new double3(0.94, 0.12, 0.94)));
                    o.Add(P("box", "iron_plate", new double3(0, 0.36, 0), new double3(0.66, 0.48, 0.56)));
                    o.Add(P("engine", "iron_plate", new double3(0, 0.72, 0), new double3(0.6, 0.30, 0.5)));
                    o.Add(P("cylinder", "iron_plate", new double3(-0.26, 1.02, -0.18), new double3(0.12, 0.42, 0.12)));
                    o.Add(P("cone", "iron_plate", new double3(-0.26, 1.26, -0.18), new double3(0.18, 0.12, 0.18)));
                    Barrel(o, 0.34, 0.3, 0.32, 0.12);
                    return o;
                }
                case "drill":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.06, 0), new double3(0.9, 0.12, 0.9)));
                    for (int k = 0; k < 2; k++)
                        for (int m = 0; m < 2; m++)
                        {
                            double sx = k == 0 ? -1 : 1, sz = m == 0 ? -1 : 1;
                            // Four tall posts whose tilt about X and Z takes its sign from the
                            // corner.
                            o.Add(P("woodpost", "timber", new double3(sx * 0.3, 0.95, sz * 0.3), new double3(0.11, 1.9, 0.11), new double3(sz * 0.09, 0, -sx * 0.09)));
                        }
                    // Two bracing rings at y=1.9/3 and 2·1.9/3, each a square of four beams at
                    // half-size bs, which shrinks with height: about 0.24 at y≈0.63 and 0.18 at
                    // y≈1.27.
                    for (int l = 1; l <= 2; l++) { double y = 1.9 * (l / 3.0), bs = 0.3 * (1 - y / 3.04); o.Add(P("woodbeam", "timber", new double3(0, y, bs), new double3(bs * 2.1, 0.07, 0.07))); o.Add(P("woodbeam", "timber", new double3(0, y, -bs), new double3(bs * 2.1, 0.07, 0.07))); o.Add(P("woodbeam", "timber", new double3(bs, y, 0), new double3(0.07, 0.07, bs * 2.1))); o.Add(P("woodbeam", "timber", new double3(-bs, y, 0), new double3(0.07, 0.07, bs * 2.1))); }
                    o.Add(P("box", "iron_plate", new double3(0, 1.96, 0), new double3(0.3, 0.12, 0.3)));
                    // The bit runs from the ground up to y=1.0 in the middle of the frame.
                    o.Add(P("cylinder", "iron_plate", new double3(0, 0.5, 0), new double3(0.1, 1.0, 0.1)));
                    o.Add(P("box", "iron_plate", new double3(0.3, 0.26, 0.3), new double3(0.24, 0.28, 0.2)));
                    return o;
                }
                case "lamp":
                case "lamp_on":
                {
                    // The "lamp_on" case shares this layout and differs only in the globe's
                    // material.
                    bool on = type == "lamp_on";
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.05, 0), new double3(0.34, 0.1, 0.34)));
                    o.Add(P("woodpost", "timber", new double3(0, 0.78, 0), new double3(0.11, 1.42, 0.11)));
                    o.Add(P("woodbeam", "timber", new double3(0.09, 1.46, 0), new double3(0.28, 0.07, 0.07)));
                    o.Add(P("box", "iron_plate", new double3(0.2, 1.38, 0), new double3(0.16, 0.04, 0.16)));
                    o.Add(P("cone", "iron_plate", new double3(0.2, 1.32, 0), new double3(0.22, 0.12, 0.22)));
                    o.Add(P("sphere", on ? "lamp_block" : "glass", new double3(0.2, 1.20, 0), new double3(0.16, 0.18, 0.16)));
                    return o;
                }
                case "ability_editor":
                {
                    var o = new List<Part>();
                    o.Add(P("stoneplate", "stone_plate", new double3(0, 0.07, 0), new double3(0.96, 0.14, 0.96)));
                    o.Add(P("cylinder", "stone_plate", new double3(0, 0.42, 0), new double3(0.5, 0.56, 0.5)));
                    o.Add(P("cylinder", "stone_plate", new double3(0, 0.74, 0), new double3(0.66, 0.1, 0.66)));
                    o.Add(P("sphere", "lamp_block", new double3(0, 1.0, 0), new double3(0.26, 0.26, 0.26)));
                    // Three stones 120° apart, starting at 0.4 rad on a radius of 0.4, each yawed
                    // by -an and tipped 0.08.
                    for (int i = 0; i < 3; i++) { double an = i / 3.0 * Math.PI * 2 + 0.4; o.Add(P("stoneplate", "stone_plate", new double3(Math.Cos(an) * 0.4, 0.28, Math.Sin(an) * 0.4), new double3(0.12, 0.34, 0.12), new double3(0, -an, 0.08))); }
                    o.Add(P("plank", "plank", new double3(0.24, 0.82, 0.20), new double3(0.24, 0.04, 0.18), new double3(-0.5, 0.3, 0)));
                    return o;
                }
                case "farm":
                {
                    // Soil rows in a wood-edged plot.
                    var o = new List<Part> { P("dirtblock", "dirt", new double3(0, 0.06, 0), new double3(1.0, 0.12, 1.0)) };
                    // Three raised rows run along X at z=-0.3, 0 and 0.3.
                    for (int k = 0; k < 3; k++) o.Add(P("dirtblock", "dirt", new double3(0, 0.16, -0.3 + k * 0.3), new double3(0.96, 0.10, 0.16)));
                    // Timber edges lie at x=±0.52, just outside the 1.0-wide base.
                    for (int k = 0; k < 2; k++) { double sx = k == 0 ? -1 : 1; o.Add(P("woodbeam", "timber", new double3(sx * 0.52, 0.08, 0), new double3(0.06, 0.10, 1.04))); }
                    return o;
                }
            }
            // Unmatched types end here.
            return null;
        }

        public static List<Part> GenerateBuildingParts(string type, int variant = 0)
        {
            // The "|" separator keeps a type name from running into the variant number in the key.
            string key = type + "|" + variant;
            // A hit returns the same list object, so a change made by one caller is seen by every
            // later caller of the same key.
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var parts = Recipe(type, variant);
            _cache[key] = parts;
            return parts;
        }

        public static int BuildingVariant(double gx, double gy)
        {
            // Each rounded coordinate is multiplied in long, cut to its low 32 bits by the int
            // cast, and the two results are XORed, so h always lies within int range; e.g. (0,0)
            // gives 0.
            long h = (int)(MathJs.RoundI(gx) * 73856093L) ^ (int)(MathJs.RoundI(gy) * 19349663L);
            // The hash can be negative, so Math.Abs maps it before the modulo, giving 0..2.
            return (int)(Math.Abs(h) % BUILDING_VARIANTS);
        }
    }
}
