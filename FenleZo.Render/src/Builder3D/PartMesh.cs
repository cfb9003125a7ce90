/*
 * Procedurally builds colored triangle meshes (MeshBuf) for building parts such as planks, beams,
 * posts, stone and brick walls, roofs, doors, windows, stairs, vines and bushes.
 * BuildPartsModelGeometry is the entry point. It widens the part list with computed extras,
 * filters the parts by mode and sends each one to a tube builder (paths), to BuildWallWithHoles
 * (walls with openings), or to BuildSizedPartGeometry, which chooses a generator by kind and
 * material. The generators combine PrimGeo primitives and local grids, add jitter from HashRnd
 * generators seeded by index, position or caller seed, bake colors and merge the pieces. The same
 * inputs therefore always give the same mesh.
 */
namespace FenleZo.Render.Builder3D
{
    using System;
    using System.Collections.Generic;
    using FenleZo.Core;
    using FenleZo.Build;
    using Unity.Mathematics;
    using UnityEngine;
    public static class PartMesh
    {
        /// <summary>
        /// Returns the index of the axis with the smallest absolute extent, with ties going to the
        /// lower index. For example, (2, 0.2, 0.2) fails the x test (2 &gt; 0.2), and 0.2 &lt;= 0.2
        /// then selects 1.
        /// </summary>
        static int WallThinAxis(double sx, double sy, double sz)
        {
                double ax = Math.Abs(sx), ay = Math.Abs(sy), az = Math.Abs(sz);
                return (ax <= ay && ax <= az) ? 0 : (ay <= az ? 1 : 2);
        }
        /// <summary>
        /// Selects a component by axis index. Any index other than 0 or 1 reads z.
        /// </summary>
        static double Ax3(double x, double y, double z, int i) { return i == 1 ? y : (i == 0 ? x : z); }
        static float AxV(in Vector3 p, int a) { return a == 1 ? p.y : (a == 0 ? p.x : p.z); }
        /// <summary>
        /// Any index other than 0 or 1 writes z, matching AxV.
        /// </summary>
        static void SetAxV(ref Vector3 p, int a, float val) { if (a == 0) p.x = val; else if (a == 1) p.y = val; else p.z = val; }
        /// <summary>
        /// Applies the Z rotation first, then Y, then X, skipping zero angles. Changing this order
        /// gives a different final orientation for non-zero angles on more than one axis.
        /// </summary>
        static void RotEulerXYZ(MeshBuf g, double3 r)
        {
                if (r.z != 0) g.RotateZ(r.z);
                if (r.y != 0) g.RotateY(r.y);
                if (r.x != 0) g.RotateX(r.x);
        }
        /// <summary>
        /// Moves local x onto axis u, y onto axis v and z onto axis th. For example, u=1, v=2, th=0
        /// sends (x, y, z) to (z, x, y). The axes must be distinct, or a later write overwrites an
        /// earlier one and a component is lost.
        /// </summary>
        static void ApplyBasis(MeshBuf g, int u, int v, int th)
        {
                for (int i = 0; i < g.V.Count; i++)
                {
                    Vector3 p = g.V[i];
                    Vector3 q = Vector3.zero;
                    SetAxV(ref q, u, p.x); SetAxV(ref q, v, p.y); SetAxV(ref q, th, p.z);
                    g.V[i] = q;
                }
        }
        static MeshBuf FlatColor(MeshBuf g) { if (!g.IsFlat()) g.Flat(); g.EnsureColor(); return g; }
        /// <summary>
        /// Builds a w×h×d box centered on the origin from six independently gridded faces, so
        /// vertices along the edges are duplicated rather than shared. Segment counts are raised to
        /// at least 1 because BoxPlane divides by them.
        /// </summary>
        internal static MeshBuf BoxSeg(double w, double h, double d, int ws, int hs, int ds)
        {
                ws = Math.Max(1, ws); hs = Math.Max(1, hs); ds = Math.Max(1, ds);
                var g = new MeshBuf();
                // Each pair of calls makes opposite faces. A negative depth puts the second face
                // on the far side, and the flipped udir or vdir reverses its winding. Here the ±x
                // faces span z by d and y by h.
                BoxPlane(g, 2, 1, 0, -1, -1, d, h, w, ds, hs); BoxPlane(g, 2, 1, 0, 1, -1, d, h, -w, ds, hs);
                BoxPlane(g, 0, 2, 1, 1, 1, w, d, h, ws, ds); BoxPlane(g, 0, 2, 1, 1, -1, w, d, -h, ws, ds);
                BoxPlane(g, 0, 1, 2, 1, -1, w, h, d, ws, hs); BoxPlane(g, 0, 1, 2, -1, -1, w, h, -d, ws, hs);
                return g;
        }
        /// <summary>
        /// Appends a (gridX+1)×(gridY+1) vertex grid lying at wAx = depth/2, centered in the u and
        /// v axes and mirrored by udir and vdir. It then adds two triangles per cell. For example,
        /// gridX=2 and gridY=1 give 6 vertices and 4 triangles. vStart offsets indices into the
        /// shared buffer so faces can be appended one after another.
        /// </summary>
        static void BoxPlane(MeshBuf g, int u, int v, int wAx, double udir, double vdir, double width, double height, double depth, int gridX, int gridY)
        {
                double gw = width / gridX, gh = height / gridY, hw = width / 2, hh = height / 2, hd = depth / 2;
                int cols = gridX + 1, rows = gridY + 1, vStart = g.VertCount;
                var p = new double[3];
                for (int i = 0; i < rows; i++)
                {
                    double y = i * gh - hh;
                    for (int j = 0; j < cols; j++)
                    {
                        double x = j * gw - hw;
                        p[u] = x * udir; p[v] = y * vdir; p[wAx] = hd;
                        g.Vert((float)p[0], (float)p[1], (float)p[2]);
                    }
                }
                for (int iy = 0; iy < gridY; iy++)
                {
                    for (int ix = 0; ix < gridX; ix++)
                    {
                        // a is the cell corner at (ix, iy), b is the corner one row up, c is
                        // diagonally opposite a, and dIdx is the corner one column over. Both
                        // triangles share the b–dIdx diagonal.
                        int a = vStart + ix + cols * iy, b = vStart + ix + cols * (iy + 1), c = vStart + (ix + 1) + cols * (iy + 1), dIdx = vStart + (ix + 1) + cols * iy;
                        g.Tri(a, dIdx, b); g.Tri(b, dIdx, c);
                    }
                }
        }
        /// <summary>
        /// Builds a frustum with radius rTop at y=+h/2 and rBottom at y=-h/2 on a
        /// (heightSeg+1)×(radialSeg+1) grid. The last column repeats angle 2π, so the seam has its
        /// own vertices. radialSeg is at least 3 and heightSeg at least 1.
        /// </summary>
        internal static MeshBuf CylSeg(double rTop, double rBottom, double h, int radialSeg, int heightSeg)
        {
                int rs = Math.Max(3, radialSeg), hs2 = Math.Max(1, heightSeg);
                var g = new MeshBuf();
                double half = h / 2;
                var grid = new int[hs2 + 1][];
                for (int iy = 0; iy <= hs2; iy++)
                {
                    var row = new int[rs + 1];
                    // v runs from 0 at the top row to 1 at the bottom, and the radius is
                    // interpolated between rTop and rBottom. With h=2 and two height segments, the
                    // rows sit at y = 1, 0 and -1.
                    double v = iy / (double)hs2, radius = v * (rBottom - rTop) + rTop;
                    for (int ix = 0; ix <= rs; ix++)
                    {
                        double u = ix / (double)rs * System.Math.PI * 2d;
                        row[ix] = g.Vert((float)(radius * Math.Sin(u)), (float)(-v * h + half), (float)(radius * Math.Cos(u)));
                    }
                    grid[iy] = row;
                }
                for (int ix = 0; ix < rs; ix++)
                {
                    for (int iy = 0; iy < hs2; iy++)
                    {
                        int a = grid[iy][ix], b = grid[iy + 1][ix], c = grid[iy + 1][ix + 1], dIdx = grid[iy][ix + 1];
                        // With a zero top radius, every vertex in the top row sits on the axis, so
                        // the triangle using a and dIdx in row 0 would have no area and is
                        // skipped. The next line does the same for the bottom row.
                        if (rTop > 0 || iy != 0) g.Tri(a, b, dIdx);
                        if (rBottom > 0 || iy != hs2 - 1) g.Tri(b, c, dIdx);
                    }
                }
                // Caps are added only for positive radii. A zero radius already closes to a point.
                if (rTop > 0) CylCap(g, rTop, half, rs, true);
                if (rBottom > 0) CylCap(g, rBottom, -half, rs, false);
                return g;
        }
        /// <summary>
        /// Adds a triangle-fan disc at height y. It places radialSeg separate center vertices, one
        /// per wedge, followed by radialSeg+1 ring vertices. The two caps use opposite winding so
        /// they face opposite ways.
        /// </summary>
        static void CylCap(MeshBuf g, double radius, double y, int rs, bool top)
        {
                int center = g.VertCount;
                for (int k = 1; k <= rs; k++) g.Vert(0f, (float)y, 0f);
                int ringStart = g.VertCount;
                for (int k = 0; k <= rs; k++)
                {
                    double u = k / (double)rs * System.Math.PI * 2d;
                    g.Vert((float)(radius * Math.Sin(u)), (float)y, (float)(radius * Math.Cos(u)));
                }
                for (int k = 0; k < rs; k++)
                {
                    int ci = center + k, ri = ringStart + k;
                    if (top) g.Tri(ri, ri + 1, ci); else g.Tri(ri + 1, ri, ci);
                }
        }
        /// <summary>
        /// Builds a box of absolute extents (each at least 0.02) and subdivides it along its
        /// longest axis (2 to 5 segments) and its second-longest axis L (6 to 14). It then colors
        /// every vertex with a sine grain pattern banded along axis L. For example, w=2, h=0.3,
        /// d=0.2 sorts to [0, 1, 2], so L=1. The longest axis gets round(5.71)=6, clamped to 5
        /// segments, and y gets round(8.57)=9.
        /// </summary>
        internal static MeshBuf MakeWoodBeamGeo(double w, double h, double d, int hex, double seed)
        {
                double[] a = { Math.Max(0.02, Math.Abs(w)), Math.Max(0.02, Math.Abs(h)), Math.Max(0.02, Math.Abs(d)) };
                var l = new[] { 0, 1, 2 };
                // sort descending by a (ties keep lower index first)
                for (int i = 1; i < 3; i++)
                {
                    int v = l[i]; int jj = i - 1;
                    while (jj >= 0 && a[l[jj]] < a[v]) { l[jj + 1] = l[jj]; jj--; }
                    l[jj + 1] = v;
                }
                int L = l[1];
                int wSeg = (int)Math.Max(2, Math.Min(5, MathJs.Round(a[l[0]] / 0.35)));
                int lenSeg = (int)Math.Max(6, Math.Min(14, MathJs.Round(a[L] / 0.035)));
                var segs = new[] { 1, 1, 1 }; segs[l[0]] = wSeg; segs[L] = lenSeg;
                // The mesh is flattened before coloring, and the color loop writes one color per
                // vertex of the flattened buffer.
                var gr = BoxSeg(a[0], a[1], a[2], segs[0], segs[1], segs[2]).Flat();
                var base_ = Parts.HexToLinear(hex);
                // Uses the same seed derivation as the grain phases in MakeHewnBoard, so an equal
                // seed gives equal grain phases in both.
                var rnd = new HashRnd(seed * 2.1 + 4);
                double phA = rnd.Next() * 6.2831853, phB = rnd.Next() * 6.2831853, phC = rnd.Next() * 6.2831853;
                gr.EnsureColor();
                for (int i = 0; i < gr.V.Count; i++)
                {
                    Vector3 p = gr.V[i];
                    // u runs from -0.5 to 0.5 across the extent of axis L.
                    double u = AxV(p, L) / a[L];
                    // The amplitudes sum to 1.04, so grain stays within ±1.04.
                    double grain = Math.Sin(u * 34 + phA) * 0.58 + Math.Sin(u * 61 + phB) * 0.3 + Math.Sin(u * 103 + phC) * 0.16;
                    // Negative grain darkens more strongly than positive grain brightens. tv stays
                    // between about 0.73 and 1.104, and each channel is then capped at 1.
                    double tv = Math.Max(0.55, grain < 0 ? 1 + grain * 0.26 : 1 + grain * 0.1);
                    gr.C[i] = new Color((float)Math.Min(1, base_.x * tv), (float)Math.Min(1, base_.y * tv), (float)Math.Min(1, base_.z * tv), 1f);
                }
                return gr;
        }
        /// <summary>
        /// Builds a hewn board lying along x: length len (at least 0.1), thickness th in y (at
        /// least 0.03) and width wid in z (at least 0.06). The length gets 3 to 6 segments and the
        /// width 10 to 20. Every vertex is then warped by piecewise-linear profiles over n+1 random
        /// control points along the length and colored with grain running across the width.
        /// </summary>
        internal static MeshBuf MakeHewnBoard(double len, double th, double wid, double ch, double seed, int baseHex)
        {
                double L = Math.Max(0.1, len), tk = Math.Max(0.03, th), wd;
                int sx = (int)Math.Max(3, Math.Min(6, MathJs.Round(L / 0.3)));
                // wd is assigned inside this expression, so the segment count and the BoxSeg call
                // below both use the clamped width.
                int sz = (int)Math.Max(10, Math.Min(20, MathJs.Round((wd = Math.Max(0.06, wid)) / 0.03)));
                var gb = BoxSeg(L, tk, wd, sx, 1, sz).Flat();
                var rnd = new HashRnd(seed);
                int n = Math.Max(3, sx);
                var f = new List<double>(n + 1); var lat = new List<double>(n + 1); var vert = new List<double>(n + 1);
                // Each control point draws in a fixed order: width factor (0.9 to 1.06), lateral
                // offset (±4.5% of the width), then vertical offset (±16% of the thickness).
                // Reordering the draws changes every board made from the same seed.
                for (int k = 0; k <= n; k++) { f.Add(0.9 + rnd.Next() * 0.16); lat.Add((rnd.Next() - 0.5) * wd * 0.09); vert.Add((rnd.Next() - 0.5) * tk * 0.32); }
                var base_ = Parts.HexToLinear(baseHex);
                var pth = new HashRnd(seed * 2.1 + 4);
                double phA = pth.Next() * 6.2831853, phB = pth.Next() * 6.2831853, phC = pth.Next() * 6.2831853;
                gb.EnsureColor();
                for (int i = 0; i < gb.V.Count; i++)
                {
                    Vector3 p = gb.V[i];
                    // u is the vertex's position along the length, normalized to the range 0 to 1.
                    double u = Math.Max(0, Math.Min(1, (p.x + L / 2) / L));
                    double sp = u * n;
                    // At u=1, sp equals n, so i0 = i1 = n and fr=0. For n=4 and u=0.6, sp=2.4,
                    // giving i0=2, i1=3 and fr=0.4. The result is 40% of the way from control
                    // point 2 to control point 3.
                    int i0 = (int)Math.Floor(sp); if (i0 > n) i0 = n;
                    int i1 = Math.Min(n, i0 + 1); double fr = sp - i0;
                    double curve = f[i0] + (f[i1] - f[i0]) * fr;
                    double latOff = lat[i0] + (lat[i1] - lat[i0]) * fr;
                    double vertOff = vert[i0] + (vert[i1] - vert[i0]) * fr;
                    // The width narrows by up to 8% toward the +x end.
                    double taper = 1 - u * 0.08;
                    double x = p.z, vv = x / wd;
                    // Only the cross-width coordinate is scaled and shifted sideways. Just a
                    // quarter of the vertical offset is applied to y, and x is left as it was.
                    gb.V[i] = new Vector3(p.x, (float)(p.y + vertOff * 0.25), (float)(x * curve * taper + latOff));
                    // The grain bands across the width (vv = z/wd, using z before the warp),
                    // unlike MakeWoodBeamGeo.
                    double grain = Math.Sin(vv * 34 + phA) * 0.58 + Math.Sin(vv * 61 + phB) * 0.3 + Math.Sin(vv * 103 + phC) * 0.16;
                    // rTurn adds a slow shade change along the length, up to ±0.14, on top of the
                    // grain.
                    double rTurn = Math.Sin(u * 6 + phB) * 0.14, tt = grain + rTurn;
                    double tVal = Math.Max(0.55, tt < 0 ? 1 + tt * 0.3 : 1 + tt * 0.1);
                    gb.C[i] = new Color((float)Math.Min(1, base_.x * tVal), (float)Math.Min(1, base_.y * tVal), (float)Math.Min(1, base_.z * tVal), 1f);
                }
                return gb;
        }
        /// <summary>
        /// Fills the horizontal footprint with side-by-side hewn boards. Boards run along the
        /// longer of |w| and |d|. Strips 0.28 to 0.62 wide are laid across the other axis until
        /// less than 0.05 of the width remains or 160 strips exist. h is the board thickness, at
        /// least 0.05. Each strip's generator is seeded only by its index, so the layout depends
        /// only on the dimensions.
        /// </summary>
        internal static MeshBuf MakePlankGeo(double w, double h, double d)
            {
            double pw = Math.Abs(w), ph = Math.Max(0.05, Math.Abs(h)), pdd = Math.Abs(d);
            bool acrossX = pw >= pdd;
            double pLen = acrossX ? pw : pdd, pWid = acrossX ? pdd : pw;
            var base_ = Parts.WOOD_BLOND;
            var strips = new List<MeshBuf>(); double cum = 0; int guard = 0;
            while (cum < pWid - 0.05 && guard < 160)
            {
                var rg = new HashRnd(guard * 41.7 + 0.9);
                double sw = 0.28 + rg.Next() * 0.34;
                // The last strip is trimmed to the remaining width. If that leaves less than 0.08,
                // no strip is added and the leftover stays open. With a width of 1.0, strips of
                // 0.5 and then 0.6 give 0.5 plus 0.5 after trimming, and the loop ends.
                if (cum + sw > pWid) sw = pWid - cum;
                if (sw < 0.08) break;
                // This is the strip's center offset from the middle of the footprint along the
                // width axis.
                double center = cum + sw / 2 - pWid / 2;
                double texD = Math.Min(0.04, Math.Min(ph * 0.4, sw * 0.24));
                // Picks a random WOOD_BLOND tone for the strip and jitters it by up to 0.1.
                int sHex = Parts.JitterHex(base_[(int)Math.Floor(rg.Next() * base_.Length)], rg, 0.1);
                // Each board is 0.003 shorter and 0.006 narrower than its slot, leaving small
                // seams between neighbours.
                var ps = MakeHewnBoard(pLen - 0.003, ph, sw - 0.006, texD, guard * 41.7 + 0.9, sHex);
                // Boards are built along x, so a quarter turn about Y is needed when the planks
                // run along z.
                if (!acrossX) ps.RotateY(System.Math.PI / 2);
                double roll = (rg.Next() - 0.5) * 0.05, pitch = (rg.Next() - 0.5) * 0.03, dip = (rg.Next() - 0.5) * ph * 0.1;
                // Small random turns about Y (±0.025) and Z (±0.015) are applied, and a vertical
                // dip of ±5% of the thickness follows.
                RotEulerXYZ(ps, new double3(0, roll, pitch));
                ps.Translate(acrossX ? 0 : center, dip, acrossX ? center : 0);
                strips.Add(ps);
                cum += sw;
                guard++;
            }
            // The flat box fallback, colored with the first WOOD_BLOND tone, is used only when no
            // strip fits, for example when the width is 0.05 or less.
            return strips.Count > 0 ? MeshBuf.Merge(strips) : PrimGeo.Box(pw, ph, pdd).Flat().BakeColor(base_[0]);
            }
        /// <summary>
        /// Builds a crooked five-sided post. It is a frustum with bottom radius 0.62 of the smaller
        /// footprint side, a top 80% of that, and height ph. Each height row is offset by a random
        /// walk and scaled by 0.95 to 1.17. The walk's velocity halves each step and gains noise
        /// within ±amp/2, so offsets drift smoothly instead of jumping. The seed mixes seedBase
        /// with the rounded dimensions, so equal posts match.
        /// </summary>
        internal static MeshBuf MakeWoodPostGeo(double w, double h, double d, double seedBase = 0)
            {
                double pw = Math.Max(0.05, Math.Abs(w)), ph = Math.Max(0.06, Math.Abs(h)), pd = Math.Max(0.05, Math.Abs(d));
                double radius = Math.Min(pw, pd) * 0.62;
                // For ph=2, vs=5 and hs=6. hs is always between 3 and 10.
                int vs = (int)Math.Max(2, MathJs.Round(ph / 0.4));
                int hs = Math.Max(3, Math.Min(10, vs + 1));
                var rg = new HashRnd(seedBase * 1.7 + MathJs.Round(pw * 100) * 7.3 + MathJs.Round(pd * 100) * 3.1 + vs * 17.7 + 7.3);
                var lx = new double[hs + 1]; var lz = new double[hs + 1]; var sc = new double[hs + 1];
                double dx = 0, dz = 0, vxx = 0, vzz = 0, amp = radius * 0.28;
                for (int i = 0; i <= hs; i++)
                {
                    vxx = vxx * 0.5 + (rg.Next() - 0.5) * amp;
                    vzz = vzz * 0.5 + (rg.Next() - 0.5) * amp;
                    dx += vxx; dz += vzz;
                    lx[i] = dx; lz[i] = dz;
                    sc[i] = 0.95 + rg.Next() * 0.22;
                }
                var wg = CylSeg(radius * 0.8, radius, ph, 5, hs);
                for (int i = 0; i < wg.V.Count; i++)
                {
                    Vector3 p = wg.V[i];
                    // The vertex height is mapped to the nearest row index, with the bottom at 0
                    // and the top at hs. Cap vertices share their ring's height, so they shift and
                    // scale with their ring and the caps stay attached.
                    int seg = MathJs.RoundI(Math.Max(0, Math.Min(1, (p.y + ph / 2) / ph)) * hs);
                    if (seg < 0) seg = 0; if (seg > hs) seg = hs;
                    double s = sc[seg];
                    wg.V[i] = new Vector3((float)(p.x * s + lx[seg]), p.y, (float)(p.z * s + lz[seg]));
                }
                var gw = wg.Flat(); gw.BakeColor(0xDCCDA4);
                return gw;
            }
        /// <summary>
        /// Builds a wood beam, then bows it sideways in x and z by up to 13% of the width and 22.5%
        /// of the depth, leans it by ±0.025 per unit height, and twists it about the vertical axis
        /// by up to ±0.1 rad at the ends.
        /// </summary>
        internal static MeshBuf MakeWarpedPlankV(double wid, double hgt, double dep, int hex, double seed)
            {
                var g = MakeWoodBeamGeo(wid, hgt, dep, hex, seed);
                var rg = new HashRnd(seed * 3.3 + 1);
                double kx = (rg.Next() - 0.5) * wid * 0.26, kz = (rg.Next() - 0.5) * dep * 0.45, twist = (rg.Next() - 0.5) * 0.2, sway = (rg.Next() - 0.5) * 0.05;
                for (int i = 0; i < g.V.Count; i++)
                {
                    Vector3 p = g.V[i];
                    // t runs from -0.5 to 0.5 over the height. bow = 1-4t² is 1 at mid-height and
                    // 0 at both ends; for example, t=0.25 gives 0.75.
                    double t = p.y / hgt, bow = 1 - 4 * t * t, x = p.x + kx * bow + sway * p.y, z = p.z + kz * bow;
                    // The twist angle grows linearly from the middle, reaching ±twist at t=±0.5.
                    double a = twist * t * 2, ca = Math.Cos(a), sa = Math.Sin(a);
                    g.V[i] = new Vector3((float)(x * ca - z * sa), p.y, (float)(x * sa + z * ca));
                }
                return g;
            }
        /// <summary>
        /// MakePlankGeo treats its second argument as thickness. This picks the smallest dimension
        /// as thickness (ties go to h, then d) and rotates a quarter turn so the thickness lands
        /// back on that axis. When d is smallest, the build uses (w, d, h) and RotateX swaps the y
        /// and z roles.
        /// </summary>
        internal static MeshBuf OrientPlankGeo(double w, double h, double d)
            {
                if (h <= w && h <= d) return MakePlankGeo(w, h, d);
                if (d <= w && d <= h) { var a = MakePlankGeo(w, d, h); a.RotateX(Math.PI / 2); return a; }
                {
                    var a = MakePlankGeo(h, w, d); a.RotateZ(Math.PI / 2); return a;
                }
            }
        /// <summary>
        /// Builds a door of 4 to 9 vertical warped planks whose tops follow a rounded head, plus a
        /// narrow batten and two torus rings. The head is flat at springY with a circular cap of
        /// radius min(W/2, 0.42·height). Each slat is sampled near its outer edge. For W=1 and
        /// height 1.9: radius 0.5, springY 0.45 and 6 slats. The outer slat samples at 0.487 and
        /// gets a height of about 1.51; the slats at x=±0.083 get about 1.88.
        /// </summary>
        internal static MeshBuf MakeDoorGeo(double w, double h, double d)
            {
                double W = Math.Max(0.3, w), Hh = Math.Max(0.4, h), Td = Math.Max(0.06, d);
                var geos = new List<MeshBuf>();
                double r = W / 2;
                double radius = Math.Min(r, Hh * 0.42);
                double springY = Hh / 2 - radius;
                double TopAt(double x) { double ax = Math.Abs(x); return springY + (ax <= radius ? Math.Sqrt(Math.Max(0, radius * radius - ax * ax)) : 0); }
                int slats = (int)Math.Max(4, Math.Min(9, MathJs.Round(W / 0.16)));
                double slatW = W / slats;
                for (int i = 0; i < slats; i++)
                {
                    double x = -W / 2 + slatW * (i + 0.5);
                    // The sample point is capped just under W/2 so it stays inside the arc for the
                    // outermost slats.
                    double ax = Math.Min(r - 0.001, Math.Abs(x) + slatW * 0.42);
                    double localTop = TopAt(ax);
                    double sh = localTop + Hh / 2;
                    // Slats shorter than 0.12 are dropped.
                    if (sh < 0.12) continue;
                    // Seeds depend only on the slat index, so doors with the same slat count share
                    // tones and warps.
                    double seed = i * 53.7 + 3.1;
                    int tone = Parts.JitterHex(0xE2D4AC, new HashRnd(seed + 9), 0.05);
                    var pl = MakeWarpedPlankV(slatW - 0.005, sh, Td * 0.78, tone, seed);
                    // Planks are centered on their own height, so they are moved up to the
                    // midpoint between the door bottom and their arched top.
                    pl.Translate(x, (-Hh / 2 + localTop) / 2, 0);
                    geos.Add(pl);
                }
                var core = PrimGeo.Box(0.028, Hh * 0.88, Td * 0.5).Flat();
                core.Translate(0, -Hh * 0.02, Td * 0.3); core.BakeColor(0xB2A074); geos.Add(core);
                for (int side = 0; side < 2; side++)
                {
                    int sgn = side == 0 ? -1 : 1;
                    var ring = PrimGeo.Torus(Math.Min(0.075, W * 0.085), Math.Min(0.020, W * 0.022), 6, 12).Flat();
                    ring.Translate(sgn * W * 0.14, -Hh * 0.05, Td * 0.42);
                    ring.BakeColor(0x3A3A40); geos.Add(ring);
                }
                return MeshBuf.Merge(geos);
            }
        /// <summary>
        /// Builds a window. It assembles a dark recessed pane, four wood frame bars, a diagonal
        /// lattice, a sill, optional shutters (60%) and an optional flower box (50%), then bends
        /// the whole mesh forward in z. The optional parts draw from one generator in a fixed
        /// order, so adding draws earlier changes everything after them. The helper kw clamps each
        /// piece to at least 0.02. Wood pieces get beams with their own grain seeds from seedCtr;
        /// other pieces get a rounded box when the chamfer exceeds 0.012, and a plain box
        /// otherwise.
        /// </summary>
        internal static MeshBuf MakeWindowGeo(double w, double h, double d, double seed = 0)
            {
                double W = Math.Max(0.24, w), H = Math.Max(0.24, h), Db = Math.Max(0.06, d);
                var pr = new HashRnd(seed * 13.7 + 21.3);
                var geos = new List<MeshBuf>();
                int seedCtr = 11;
                double border = Math.Min(W, H) * 0.14, glassT = Db * 0.85;
                double sillD = Db * 0.5 - glassT * 0.5;
                void kw(double bw, double bh, double bd, double x, double y, double z, int hex, bool round = true, bool wood = false)
                {
                    bw = Math.Max(0.02, bw); bh = Math.Max(0.02, bh); bd = Math.Max(0.02, bd);
                    if (wood) { var gw = MakeWoodBeamGeo(bw, bh, bd, hex, seedCtr++); gw.Translate(x, y, z); geos.Add(gw); return; }
                    double ch = Math.Min(bw, Math.Min(bh, bd)) * 0.34;
                    var g = (round && ch > 0.012 ? PrimGeo.RoundedBox(bw, bh, bd, 2, ch) : PrimGeo.Box(bw, bh, bd)).Flat();
                    g.Translate(x, y, z); g.BakeColor(hex); geos.Add(g);
                }
                kw(W - border * 1.5, H - border * 1.5, Db * 0.35, 0, 0, -Db * 0.18, 0x463C55, false);
                kw(W, border, glassT, 0, H / 2 - border / 2, sillD, 0xE6D7B0, true, true);
                kw(W, border, glassT, 0, -H / 2 + border / 2, sillD, 0xCDBF90, true, true);
                // The side bars are shorter than H so they fit between the top and bottom bars.
                kw(border, H - border * 1.6, glassT, -W / 2 + border / 2, 0, sillD, 0xE6D7B0, true, true);
                kw(border, H - border * 1.6, glassT, W / 2 - border / 2, 0, sillD, 0xE6D7B0, true, true);
                // These are the half extents of the inner opening that the lattice fills.
                double ibw = (W - border * 1.9) / 2, ibh = (H - border * 1.9) / 2;
                double brZ = -Db * 0.02, brW = Math.Min(W, H) * 0.03, brC = Math.Min(ibw, ibh) * 0.62;
                // The lattice lines are y = sDir·x + kOff for slopes of ±1, stepped by diagLen in
                // intercept. pitch = ibw+ibh is the largest intercept whose line still touches the
                // opening.
                double diagLen = System.Math.Sqrt(2) * brC;
                double pitch = ibw + ibh;
                var brCol = MeshBuf.HexLin(0xC4B488);
                if (diagLen > 1e-6)
                {
                    foreach (double sDir in new[] { 1.0, -1.0 })
                    {
                        for (double kOff = -pitch; kOff <= pitch + 1e-6; kOff += diagLen)
                        {
                            var cross = new List<(double, double)>(4);
                            foreach (double bx in new[] { -ibw, ibw })
                            {
                                double yAt = sDir * bx + kOff;
                                // Crossings with the vertical sides include corners. Crossings
                                // with the horizontal sides on the next loop must be strictly
                                // inside, so a corner is not counted twice.
                                if (yAt >= -ibh - 1e-6 && yAt <= ibh + 1e-6) cross.Add((bx, yAt));
                            }
                            foreach (double by in new[] { -ibh, ibh })
                            {
                                double xAt = (by - kOff) / sDir;
                                if (xAt > -ibw + 1e-6 && xAt < ibw - 1e-6) cross.Add((xAt, by));
                            }
                            // Keeps the farthest pair of crossings as the visible segment. For ibw
                            // = ibh = 0.4, sDir=1 and kOff=0, only the corners (-0.4, -0.4) and
                            // (0.4, 0.4) qualify, giving a band of about 1.13.
                            if (cross.Count < 2) continue;
                            var p1 = cross[0]; var p2 = cross[1];
                            double best = 0;
                            for (int i = 0; i < cross.Count; i++)
                                for (int j = i + 1; j < cross.Count; j++)
                                {
                                    double ddx = cross[i].Item1 - cross[j].Item1, ddy = cross[i].Item2 - cross[j].Item2;
                                    double dd = ddx * ddx + ddy * ddy;
                                    if (dd > best) { best = dd; p1 = cross[i]; p2 = cross[j]; }
                                }
                            double band = Math.Sqrt(best);
                            // Segments shorter than 0.05 are skipped.
                            if (band < 0.05) continue;
                            var strip = PrimGeo.Box(band, brW, brW * 1.2).Flat();
                            strip.RotateZ(Math.Atan2(p2.Item2 - p1.Item2, p2.Item1 - p1.Item1));
                            strip.Translate((p1.Item1 + p2.Item1) / 2, (p1.Item2 + p2.Item2) / 2, brZ);
                            strip.EnsureColor();
                            // Colors are written directly with one precomputed linear color rather
                            // than through BakeColor.
                            for (int si = 0; si < strip.C.Count; si++) strip.C[si] = brCol;
                            geos.Add(strip);
                        }
                    }
                }
                // The sill is wider (1.14·W) and deeper than the frame and sits just below it.
                kw(W * 1.14, border * 0.7, Db * 1.7, 0, -H / 2 - border * 0.1, Db * 0.4, 0xEEE0BC, true);
                if (pr.Next() < 0.6)
                {
                    // Each shutter has a width capped at 0.5 and is a chamfered board with three
                    // slats. It is swung open about Y by 0.28 to 0.48 rad, mirrored per side, and
                    // placed just outside the frame.
                    double wbw = Math.Min(W * 0.44, 0.5), wbh = H * 0.86, wbd = Math.Max(0.030, Db * 0.3);
                    double shutterZ = sillD + wbd * 0.6;
                    for (int side = 0; side < 2; side++)
                    {
                        int sgn = side == 0 ? -1 : 1;
                        var parts = new List<MeshBuf>();
                        var body = ChamferBox(wbw, wbh, wbd, 0.020).Flat();
                        body.BakeColor(Parts.JitterHex(0xCDB488, pr, 0.06));
                        parts.Add(body);
                        for (int sl = 0; sl < 3; sl++)
                        {
                            var slat = PrimGeo.Box(wbw * 0.86, wbh * 0.10, wbd * 0.5).Flat();
                            slat.Translate(0, -wbh * 0.30 + sl * wbh * 0.30, wbd * 0.40); slat.BakeColor(0xB59D76); parts.Add(slat);
                        }
                        var combo = MeshBuf.Merge(parts);
                        combo.RotateY(sgn * (0.28 + pr.Next() * 0.2));
                        combo.Translate(sgn * (W / 2 + wbw * 0.42), 0, shutterZ);
                        geos.Add(combo);
                    }
                }
                if (pr.Next() < 0.5)
                {
                    double boxW = W * 0.86, boxH = Math.Min(0.16, H * 0.16), boxD = Math.Max(0.12, Db * 1.2);
                    var box = ChamferBox(boxW, boxH, boxD, 0.018).Flat();
                    box.Translate(0, -H / 2 - border * 0.7 - boxH * 0.5, Db * 0.55);
                    box.BakeColor(Parts.JitterHex(0xC4A97E, pr, 0.05));
                    geos.Add(box);
                    // The flower box gets 6 to 10 items. Each has a 40% chance of being a pink or
                    // violet blossom; the others are leaf cards.
                    int count = 6 + (int)Math.Floor(pr.Next() * 5);
                    for (int i = 0; i < count; i++)
                    {
                        bool far = pr.Next() < 0.4;
                        double fx = (pr.Next() - 0.5) * boxW * 0.85, fz = Db * 0.55 + (pr.Next() - 0.5) * boxD * 0.5;
                        double fy = -H / 2 - border * 0.7 + boxH * (0.2 + pr.Next() * 0.5);
                        if (far)
                        {
                            var bl = Blossom(0.035 + pr.Next() * 0.020, Parts.JitterHex(pr.Next() < 0.5 ? 0xE27B8E : 0xB583C9, pr, 0.07));
                            bl.RotateX(-Math.PI / 2 + (pr.Next() - 0.5) * 0.8); bl.RotateY(pr.Next() * Math.PI * 2);
                            bl.Translate(fx, fy + 0.05, fz); geos.Add(bl);
                        }
                        else
                        {
                            var lf = LeafCard(0.07 + pr.Next() * 0.05, 0.09 + pr.Next() * 0.06, Parts.JitterHex(Parts.VINE_LEAF[(int)Math.Floor(pr.Next() * Parts.VINE_LEAF.Length)], pr, 0.10));
                            lf.RotateZ(pr.Next() * Math.PI * 2); lf.RotateX(-0.5 - pr.Next() * 0.5);
                            lf.Translate(fx, fy + 0.03, fz); geos.Add(lf);
                        }
                    }
                }
                var gg = MeshBuf.Merge(geos);
                // The lift is Db·0.4 at x=0 and falls off as 1-u², reaching zero at |x| ≥ halfW.
                // For example, x = halfW/2 keeps 75% of the lift.
                double lift = Db * 0.4, halfW = W * 0.5 + 0.001;
                for (int i = 0; i < gg.V.Count; i++)
                {
                    Vector3 p = gg.V[i];
                    double u = Math.Min(1, Math.Abs(p.x) / halfW);
                    gg.V[i] = new Vector3(p.x, p.y, (float)(p.z + lift * (1 - u * u)));
                }
                return gg;
        }
        /// <summary>
        /// Pale stone plate: courses 0.30 high and stones 0.62 wide, with a 0.032 gap, a 0.9 bevel
        /// factor and a level top.
        /// </summary>
        internal static MeshBuf MakeStonePlateGeo(double w, double h, double d)
            {
                var palette = new[] { 0xF2EAD2, 0xEDE3C9, 0xF5ECD8, 0xE9DFC4, 0xF0E6CC };
                return MakeAshlarGeo(w, h, d, palette, 0.30, 0.62, 0.032, 0.9, false);
            }
        /// <summary>
        /// Brick masonry: smaller courses and a 0.012 gap, with a ragged top course.
        /// </summary>
        internal static MeshBuf MakeBrickMasonryGeo(double w, double h, double d)
            {
                var palette = new[] { 0xC08468, 0xB87A5E, 0xCC9174, 0xB27055, 0xC9A284, 0xBD8264 };
                return MakeAshlarGeo(w, h, d, palette, 0.16, 0.32, 0.012, 0.35, true);
            }
        /// <summary>
        /// A single rounded box with a soft tint. The tint seed is fixed, so every call picks the
        /// same palette entry and jitter.
        /// </summary>
        internal static MeshBuf MakeBrickWallGeo(double w, double h, double d)
            {
                double W = Math.Max(0.06, Math.Abs(w)), H = Math.Max(0.06, Math.Abs(h)), D = Math.Max(0.06, Math.Abs(d));
                double bevel = Math.Min(0.045, Math.Min(W, Math.Min(H, D)) * 0.16);
                return BakeSoftVertexTint(PrimGeo.RoundedBox(W, H, D, 2, bevel), new[] { 0xBDBAB4, 0xB9B6B0, 0xC1BEB8 }, 5.7, 0.012);
            }
        /// <summary>
        /// Same construction as MakeBrickWallGeo, with an earth palette, a larger bevel and a
        /// different fixed tint seed.
        /// </summary>
        internal static MeshBuf MakeDirtGeo(double w, double h, double d)
            {
                double W = Math.Max(0.06, Math.Abs(w)), H = Math.Max(0.06, Math.Abs(h)), D = Math.Max(0.06, Math.Abs(d));
                double bevel = Math.Min(0.055, Math.Min(W, Math.Min(H, D)) * 0.18);
                return BakeSoftVertexTint(PrimGeo.RoundedBox(W, H, D, 2, bevel), new[] { 0x947552, 0x9A7B57, 0x8E704E }, 3.3, 0.018);
            }
        /// <summary>
        /// A rounded box with three subdivisions, wobbled by 35% of the material amount. Its tint
        /// seed comes from the caller.
        /// </summary>
        internal static MeshBuf MakePlasterGeo(double w, double h, double d, double seed)
            {
                double W = Math.Max(0.06, Math.Abs(w)), H = Math.Max(0.06, Math.Abs(h)), D = Math.Max(0.06, Math.Abs(d));
                double bevel = Math.Min(0.055, Math.Min(W, Math.Min(H, D)) * 0.18);
                var g = PrimGeo.RoundedBox(W, H, D, 3, bevel);
                g.Wobble(seed, Parts.WobbleAmt(W, H, D) * 0.35);
                return BakeSoftVertexTint(g, new[] { 0xEADFCA, 0xE7DBC5, 0xEEE4D1 }, seed, 0.012);
            }
        /// <summary>
        /// Builds a gable roof whose ridge runs along the longer horizontal side. It is built with
        /// the ridge along x and turned a quarter turn about Y when d is longer. The parts are two
        /// dark slabs under each slope, staggered tile rows on both slopes, and a row of ridge
        /// caps. Slate materials switch to the slate palette and colors. For half-width 1, H=1 and
        /// length 3: slope length about 1.414, pitch π/4, 8 rows and 9 columns of 0.333.
        /// </summary>
        internal static MeshBuf MakeRoofGeo(double w, double h, double d, double bulge = 0, string mat = "")
        {
                bool isSlate = Parts.ROOF_SLATE_MATS.Contains(mat);
                var pal = isSlate ? Parts.ROOF_SLATE : Parts.ROOF_TILES;
                int accent = isSlate ? 0xA8A48E : 0xB99A6A, ridgeC = isSlate ? 0x7D8388 : 0x8E4A33;
                double W = Math.Max(0.2, Math.Abs(w)), H = Math.Max(0.15, Math.Abs(h)), D = Math.Max(0.2, Math.Abs(d));
                bool acrossX = W >= D;
                double len = acrossX ? W : D, hW = (acrossX ? D : W) / 2;
                double rise = Math.Sqrt(hW * hW + H * H);
                double pitch = Math.Atan2(H, hW);
                // bulge is clamped to the range 0 to 1 and scaled to at most a quarter of the roof
                // width. plump then pushes the middle rows outward along a sine profile.
                double bl = Math.Max(0.0, Math.Min(1.0, bulge)) * hW * 0.5;
                int rows = (int)Math.Min(48, Math.Max(2, MathJs.Round((rise + 0.12) / 0.19)));
                int cols = (int)Math.Min(64, Math.Max(2, MathJs.Round(len / 0.34)));
                double slotW = len / cols;
                var geos = new List<MeshBuf>();
                for (int s = 0; s < 2; s++)
                {
                    int sgn = s == 0 ? -1 : 1;
                    var vis = PrimGeo.Box(len + 0.04, 0.027, rise + 0.12).Flat();
                    vis.RotateX(s == 0 ? -pitch : pitch);
                    double sy = sgn * Math.Sin(pitch), cy = Math.Cos(pitch);
                    // Each slab is centered mid-slope at (H/2, ±hW/2), nudged a little along the
                    // slope normal.
                    vis.Translate(0, H * 0.5 - cy * 0.045 * 0.4, sgn * hW * 0.5 - sy * 0.045 * 0.4);
                    vis.BakeColor(0x3A2A22);
                    geos.Add(vis);
                }
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    double angle = sgn == -1 ? -pitch : pitch, sy = sgn * Math.Sin(pitch), cy = Math.Cos(pitch);
                    for (int row = 0; row < rows; row++)
                    {
                        // along is the distance up the slope from just below the eave. Row 0 gives
                        // -0.025, which clamps to ts=0.
                        double along = (row + 0.5) * 0.19 - 0.12;
                        double ts = Math.Max(0.0, Math.Min(1.0, along / rise));
                        double plump = bl * Math.Sin(ts * Math.PI);
                        // Going up the slope, the horizontal position moves from the eave at ±hW
                        // toward the ridge at 0, and the height rises from 0 to H.
                        double ax = sgn * (hW * (1 - ts) + plump), ayy = H * ts + plump * 0.35;
                        // Each row sits 0.0072 further off the slope than the row below, so
                        // overlapping tiles stack instead of intersecting.
                        double cp = 0.0225 + row * 0.045 * 0.16;
                        // Odd rows shift by half a slot, giving a staggered bond.
                        double off = row % 2 != 0 ? slotW * 0.5 : 0;
                        // Columns run from -1 to cols so shifted rows still reach both ends. Tiles
                        // more than half a slot beyond either end are dropped.
                        for (int col = -1; col <= cols; col++)
                        {
                            double cx = -len / 2 + (col + 0.5) * slotW + off;
                            if (cx < -len / 2 - slotW * 0.5 || cx > len / 2 + slotW * 0.5) continue;
                            // (sgn+1)/2 is integer division and gives 0 or 1, so each slope gets
                            // its own tile seeds.
                            var seeder = new HashRnd((row * 131 + col + 1) * 7.7 + (sgn + 1) / 2 * 3.1);
                            var tile = ChamferBox(slotW * (0.90 + seeder.Next() * 0.07), 0.045, 0.361, 0.028).Flat();
                            tile.RotateX(angle);
                            tile.Translate(cx + (seeder.Next() - 0.5) * slotW * 0.02, ayy + cy * cp, ax + sy * cp);
                            double r = seeder.Next();
                            // Each tile has a 7% chance of the mossy tone and 6% of the accent
                            // tone; otherwise it takes a palette tone.
                            int base_ = r < 0.07 ? 0x8F8A5A : r < 0.13 ? accent : pal[(int)Math.Floor(seeder.Next() * pal.Length)];
                            tile.BakeColor(Parts.JitterHex(base_, seeder, 0.055));
                            geos.Add(tile);
                        }
                    }
                }
                double cpRidge = 0.0225 + rows * 0.045 * 0.34;
                // Ridge caps are about 10% narrower than a tile slot, with between 2 and 72 of
                // them.
                int capCols = (int)Math.Min(72, Math.Max(2, MathJs.Round(len / (slotW * 0.9))));
                for (int i = 0; i < capCols; i++)
                {
                    double cx = -len / 2 + (i + 0.5) * (len / capCols);
                    var rid = new HashRnd(i * 9.3 + 101);
                    var cap = ChamferBox(len / capCols * 0.98, 0.063, Math.Min(0.42, hW * 0.5) + 0.09, 0.03).Flat();
                    cap.RotateZ(Math.PI / 4); cap.Translate(cx, H + cpRidge * 0.5 + 0.045, 0);
                    cap.BakeColor(Parts.JitterHex(ridgeC, rid, 0.06));
                    geos.Add(cap);
                }
                var res = geos.Count > 0 ? MeshBuf.Merge(geos) : PrimGeo.Box(W, H, D);
                if (!acrossX) res.RotateY(Math.PI / 2);
                return res;
            }
        /// <summary>
        /// Two triangles with their own vertices share the vertical midline, so the two halves can
        /// be shaded apart. The side tips sit 0.02 forward in z, giving a slight fold.
        /// </summary>
        internal static MeshBuf LeafCard(double sx, double sy, int hex)
            {
                var g = new MeshBuf(6, 6);
                int a0 = g.Vert(0, (float)(-sy / 2), 0), a1 = g.Vert((float)(sx / 2), 0, 0.02f), a2 = g.Vert(0, (float)(sy / 2), 0);
                int b0 = g.Vert(0, (float)(-sy / 2), 0), b1 = g.Vert(0, (float)(sy / 2), 0), b2 = g.Vert((float)(-sx / 2), 0, 0.02f);
                g.Tri(a0, a1, a2); g.Tri(b0, b1, b2);
                return g.BakeColor(hex);
            }
        /// <summary>
        /// Flattens a five-segment disc and raises every vertex at x=y=0 to 0.45·r, turning the
        /// disc into a shallow cone.
        /// </summary>
        internal static MeshBuf Blossom(double r, int hex)
            {
                var g = PrimGeo.Circle(r, 5).Flat();
                for (int i = 0; i < g.V.Count; i++) { Vector3 p = g.V[i]; if (p.x == 0f && p.y == 0f) g.V[i] = new Vector3(p.x, p.y, (float)(r * 0.45)); }
                return g.BakeColor(hex);
            }
        /// <summary>
        /// Grows one or two vine stems up from the bottom edge. Each segment moves x by up to
        /// ±0.21, clamped 0.05 inside the sides, and rises about h/segCount times 0.85 to 1.15. A
        /// segment has a 35% chance of a side branch with a leaf (and 60% of that a flower), 0 to 2
        /// leaves at its middle, and a 30% chance of a flower at its end.
        /// </summary>
        internal static MeshBuf MakeWallVineGeo(double w, double h, double d, double seed)
            {
                var geos = new List<MeshBuf>();
                void AddStemSeg(double x0, double y0, double x1, double y1, double th, int hex)
                {
                    // Segments shorter than 0.02 are skipped. The others are boxes 6% longer than
                    // the segment, so joints overlap.
                    double len = System.Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                    if (len < 0.02) return;
                    var p = PrimGeo.Box(len * 1.06, th, th).Flat();
                    p.RotateZ(System.Math.Atan2(y1 - y0, x1 - x0));
                    p.Translate((x0 + x1) / 2, (y0 + y1) / 2, 0);
                    p.BakeColor(hex);
                    geos.Add(p);
                }
                void AddLeaf(double x, double y, HashRnd u)
                {
                    var lf = LeafCard(0.09 + u.Next() * 0.06, 0.12 + u.Next() * 0.07, Parts.JitterHex(Parts.VINE_LEAF[(int)Math.Floor(u.Next() * Parts.VINE_LEAF.Length)], u, 0.08));
                    lf.RotateZ(u.Next() * Math.PI * 2); lf.RotateY((u.Next() - 0.5) * 0.9); lf.RotateX((u.Next() - 0.5) * 0.5);
                    lf.Translate(x, y, 0.03 + u.Next() * 0.04);
                    geos.Add(lf);
                }
                void AddFlower(double x, double y, HashRnd f)
                {
                    var fl = Blossom(0.045 + f.Next() * 0.030, Parts.JitterHex(Parts.VINE_FLOWER[(int)Math.Floor(f.Next() * Parts.VINE_FLOWER.Length)], f, 0.07));
                    fl.RotateY((f.Next() - 0.5) * 0.7); fl.RotateX((f.Next() - 0.5) * 0.5);
                    fl.Translate(x, y, 0.05 + f.Next() * 0.03);
                    geos.Add(fl);
                }
                var pickRnd = new HashRnd(seed * 9.13 + 3.7);
                int stems = 1 + (pickRnd.Next() < 0.5 ? 1 : 0);
                for (int s = 0; s < stems; s++)
                {
                    // Each stem is seeded by its own index, so the second stem does not change the
                    // first.
                    var rnd = new HashRnd(seed * 9.13 + s * 41.7 + 5.1);
                    double sx = (rnd.Next() - 0.5) * w * 0.6;
                    double y = -h / 2;
                    int stemHex = Parts.VINE_STEM[(int)Math.Floor(rnd.Next() * Parts.VINE_STEM.Length)];
                    int segCount = (int)Math.Max(3, Math.Min(14, MathJs.Round(h / 0.3)));
                    for (int k = 0; k < segCount; k++)
                    {
                        double maxX = w / 2 - 0.05, minX = -w / 2 + 0.05;
                        double nx = Math.Max(minX, Math.Min(maxX, sx + (rnd.Next() - 0.5) * 0.42));
                        double ny = y + (h / segCount) * (0.85 + rnd.Next() * 0.3);
                        AddStemSeg(sx, y, nx, ny, 0.028, stemHex);
                        if (rnd.Next() < 0.35)
                        {
                            double bx = nx + (rnd.Next() - 0.5) * 0.7, by = ny - rnd.Next() * 0.2;
                            AddStemSeg(nx, ny, bx, by, 0.020, stemHex);
                            AddLeaf(bx, by, rnd);
                            if (rnd.Next() < 0.6) AddFlower(bx + (rnd.Next() - 0.5) * 0.1, by + (rnd.Next() - 0.5) * 0.1, rnd);
                        }
                        // floor(r·2.4) gives 0 or 1 about 42% of the time each, and 2 about 17%.
                        int nl = (int)Math.Floor(rnd.Next() * 2.4);
                        for (int li = 0; li < nl; li++) AddLeaf((sx + nx) / 2 + (rnd.Next() - 0.5) * 0.16, (y + ny) / 2 + (rnd.Next() - 0.5) * 0.16, rnd);
                        if (rnd.Next() < 0.3) AddFlower(nx + (rnd.Next() - 0.5) * 0.2, ny + (rnd.Next() - 0.5) * 0.15, rnd);
                        sx = nx; y = ny;
                        // Growth stops once the stem is within 0.1 of the top, or after segCount
                        // segments.
                        if (y > h / 2 - 0.1) break;
                    }
                }
                return geos.Count > 0 ? MeshBuf.Merge(geos) : PrimGeo.Box(0.02, 0.02, 0.02).Flat().BakeColor(Parts.VINE_STEM[0]);
        }
        /// <summary>
        /// Builds a bush from a scaled icosahedron core. Around it go 10 to 17 leaf cards on the
        /// upper half, turned outward, and 0 to 3 pink or white blossoms on top.
        /// </summary>
        internal static MeshBuf MakeBushGeo(double w, double h, double d, double seed)
            {
                var geos = new List<MeshBuf>();
                var rnd = new HashRnd(seed * 7.31 + 11.3);
                var blob = PrimGeo.Icosahedron(0.5, 0).Flat();
                blob.Scale(w * 0.42, h * 0.5, d * 0.42);
                blob.Translate(0, -h * 0.08, 0);
                blob.BakeColor(0x4F7038);
                geos.Add(blob);
                int leafCount = 10 + (int)Math.Floor(rnd.Next() * 8);
                for (int i = 0; i < leafCount; i++)
                {
                    // phi is the angle around the bush, and theta is the height angle from 0 to
                    // π/2, so leaves stay on the upper half.
                    double phi = rnd.Next() * Math.PI * 2, theta = rnd.Next() * Math.PI * 0.5;
                    double px = Math.Cos(phi) * Math.Cos(theta) * w * 0.45, pz = Math.Sin(phi) * Math.Cos(theta) * d * 0.45;
                    double py = Math.Sin(theta) * h * 0.5 - h * 0.05;
                    int leafHex = Parts.JitterHex(Parts.VINE_LEAF[(int)Math.Floor(rnd.Next() * Parts.VINE_LEAF.Length)], rnd, 0.1);
                    var lf = LeafCard(0.16 + rnd.Next() * 0.10, 0.20 + rnd.Next() * 0.12, leafHex);
                    lf.RotateZ(rnd.Next() * Math.PI * 2);
                    // atan2(px, pz) turns each leaf to face away from the center, with ±0.4 rad of
                    // spread.
                    lf.RotateY(Math.Atan2(px, pz) + (rnd.Next() - 0.5) * 0.8);
                    lf.RotateX(-theta * 0.6 + (rnd.Next() - 0.5) * 0.4);
                    lf.Translate(px, py, pz);
                    geos.Add(lf);
                }
                int blossomCount = (int)Math.Floor(rnd.Next() * 4);
                for (int i = 0; i < blossomCount; i++)
                {
                    var b = Blossom(0.05 + rnd.Next() * 0.025, Parts.JitterHex(rnd.Next() < 0.5 ? 0xE98F9F : 0xF2EADF, rnd, 0.06));
                    b.RotateX(-Math.PI / 2 + (rnd.Next() - 0.5) * 0.7);
                    b.RotateY(rnd.Next() * Math.PI * 2);
                    b.Translate((rnd.Next() - 0.5) * w * 0.5, h * 0.42 + rnd.Next() * h * 0.1, (rnd.Next() - 0.5) * d * 0.5);
                    geos.Add(b);
                }
                return geos.Count > 0 ? MeshBuf.Merge(geos) : PrimGeo.Box(w, h, d).Flat().BakeColor(0x6F9048);
        }
        /// <summary>
        /// Builds a wall slab with rectangular openings. The thinnest axis is taken as depth, and
        /// the next two axes in cyclic order form the wall plane (u, v). The outer rectangle and
        /// each hole rectangle, wound the opposite way, are extruded along local z and centered.
        /// ApplyBasis then maps local (x, y, z) to (u, v, depth). For S=(0.2, 3, 4), depth is x, u
        /// is y and v is z, so the hole coordinates U and V are measured along y and z.
        /// </summary>
        public static MeshBuf BuildWallWithHoles(Part pt, IReadOnlyList<WallHole> holes)
            {
                double pSX = Math.Abs(pt.S.x), pSY = Math.Abs(pt.S.y), pSZ = Math.Abs(pt.S.z);
                int th = WallThinAxis(pSX, pSY, pSZ), uA = (th + 1) % 3, vA = (th + 2) % 3;
                double uLen = Ax3(pSX, pSY, pSZ, uA), vLen = Ax3(pSX, pSY, pSZ, vA), depthTh = Ax3(pSX, pSY, pSZ, th);
                // Extruder takes Vector2 bars; in the (u,v) wall plane Y is v.
                var outer = new List<Vector2>(4)
                {
                    new Vector2((float)(-uLen / 2), (float)(-vLen / 2)), new Vector2((float)(uLen / 2), (float)(-vLen / 2)),
                    new Vector2((float)(uLen / 2), (float)(vLen / 2)), new Vector2((float)(-uLen / 2), (float)(vLen / 2)),
                };
                List<IList<Vector2>> innerBars = null;
                if (holes != null && holes.Count > 0)
                {
                    innerBars = new List<IList<Vector2>>(holes.Count);
                    for (int j = 0; j < holes.Count; j++)
                    {
                        var hp = holes[j];
                        innerBars.Add(new List<Vector2>(4)
                        {
                            new Vector2((float)(hp.U - hp.Hu), (float)(hp.V - hp.Hv)), new Vector2((float)(hp.U - hp.Hu), (float)(hp.V + hp.Hv)),
                            new Vector2((float)(hp.U + hp.Hu), (float)(hp.V + hp.Hv)), new Vector2((float)(hp.U + hp.Hu), (float)(hp.V - hp.Hv)),
                        });
                    }
                }
                var g = PrimGeo.Extrude(outer, innerBars, depthTh, false, 0, 0);
                g.Translate(0, 0, -depthTh / 2);
                ApplyBasis(g, uA, vA, th);
                g.Flat();
                // Natural materials are wobbled and get a face palette. The seed uses the position
                // rounded to half units, the same formula as in BuildPartsModelGeometry.
                if (Parts.TG_NATURAL.Contains(pt.Mat))
                {
                    double seed = MathJs.Round(pt.P.x * 2) * 131.7 + MathJs.Round(pt.P.z * 2) * 57.9;
                    g.Wobble(seed, Parts.WobbleAmt(uLen, vLen, depthTh) * 0.6);
                    var pal = Parts.MatFacePalette(pt.Mat);
                    if (pal != null) g.BakeFacePalette(pal, seed, 0.045);
                }
                return g;
        }
        /// <summary>
        /// The mode picks which parts are drawn. "solid" drops glow and glass parts, "glow" and
        /// "glass" keep only their own kind, and any other value keeps all parts. Joints, and the
        /// extra supports, trim and flora when supports is true, are added only outside the glow
        /// and glass modes. Each part is built, flattened, rotated and placed. If it carries no
        /// baked colors, or it has an explicit color, it is colored with per-triangle brightness
        /// jitter. With floorAlign, the merged mesh is shifted to y=0 and receives vertical ambient
        /// shading.
        /// </summary>
        public static MeshBuf BuildPartsModelGeometry(IReadOnlyList<Part> parts, string mode = "all", bool floorAlign = true, bool supports = false)
            {
                var geos = new List<MeshBuf>();
                var arr = new List<Part>(parts.Count);
                arr.AddRange(parts);
                if (mode != "glow" && mode != "glass")
                {
                    arr.AddRange(Parts.ComputeJoints(parts));
                    if (supports)
                    {
                        arr.AddRange(Parts.ComputeSupports(parts));
                        arr.AddRange(Parts.ComputeCornerPosts(parts));
                        arr.AddRange(Parts.ComputeOpenings(parts));
                        arr.AddRange(Parts.ComputeFoundation(parts));
                        arr.AddRange(Parts.ComputeRoofEaves(parts));
                        arr.AddRange(Parts.ComputeWindowBraces(parts));
                        arr.AddRange(Parts.ComputeStoneTrim(parts));
                        arr.AddRange(Parts.ComputeWallFlora(parts));
                    }
                }
                // Wall holes are computed from the caller's parts alone, and only for the "solid"
                // and "all" modes.
                var holesByWall = (mode == "solid" || mode == "all") ? Parts.ComputeWallHoles(parts) : null;
                for (int i = 0; i < arr.Count; i++)
                {
                    Part pt = arr[i];
                    if (pt.Mat == "mount") continue;  // mount-ready indicators
                    bool gl = Parts.IsGlowPart(pt), gs = Parts.IsGlassPart(pt);
                    if (mode == "solid" && (gl || gs)) continue;
                    if (mode == "glow" && !gl) continue;
                    if (mode == "glass" && !gs) continue;
                    List<WallHole> hs = null;
                    // hs stays null when there are no hole data or this part has no entry, and the
                    // part is then built normally.
                    holesByWall?.TryGetValue(pt, out hs);
                    // Positions are rounded to half units. For example, P.x=1.26 gives
                    // round(2.52)=3, which contributes 3·131.7.
                    double seed = MathJs.Round(pt.P.x * 2) * 131.7 + MathJs.Round(pt.P.z * 2) * 57.9;
                    var g = pt.Path != null ? BuildWireGeometry(pt.Path) : (hs != null ? BuildWallWithHoles(pt, hs) : BuildSizedPartGeometry(pt.Kind, pt.S.x, pt.S.y, pt.S.z, pt.RoofBulge ?? 0, seed, pt.Mat));
                    // Generator colors are kept only when the part has no color of its own.
                    // HasColor is read before Flat.
                    bool preColored = g.HasColor && pt.Col == null;
                    // The rotation happens about the part's own origin, before it is moved to its
                    // position.
                    g.Flat(); RotEulerXYZ(g, pt.Rot); g.Translate(pt.P.x, pt.P.y, pt.P.z);
                    if (!preColored)
                    {
                        var b = Parts.HexToLinear(Parts.PartColor(pt));
                        g.EnsureColor();
                        int n = g.V.Count;
                        var f = new HashRnd(seed * 3.7 + 11);
                        double spread = (gl || gs) ? 0 : 0.07;
                        // The loop advances three vertices at a time, so each consecutive triple
                        // of the flattened buffer shares one brightness within ±3.5%. Glow and
                        // glass parts get none.
                        for (int k = 0; k < n; k += 3)
                        {
                            double v = 1 + (f.Next() - 0.5) * spread;
                            var col = new Color((float)Math.Min(1, b.x * v), (float)Math.Min(1, b.y * v), (float)Math.Min(1, b.z * v), 1f);
                            for (int t = 0; t < 3 && k + t < n; t++) g.C[k + t] = col;
                        }
                    }
                    geos.Add(g);
                }
                if (geos.Count == 0) return null;
                var combined = MeshBuf.Merge(geos);
                if (combined.V.Count == 0) return null;
                if (floorAlign)
                {
                    // The lowest vertex is moved to y=0 unless it is already within 1e-4. Vertical
                    // ambient shading is baked only in this branch.
                    double mn = combined.Bounds().min.y;
                    if (Math.Abs(mn) > 1e-4) combined.Translate(0, -mn, 0);
                    combined.BakeVerticalAO(0.74, 1, 0.1);
                }
                return combined;
            }
        public static MeshBuf BuildWireGeometry(IReadOnlyList<double3> path, double radius = 0.055)
            {
                // Paths with fewer than two points become a small box.
                if (path == null || path.Count < 2) return PrimGeo.Box(0.05, 0.05, 0.05);
                var p3 = new List<Vector3>(path.Count);
                for (int i = 0; i < path.Count; i++) p3.Add(new Vector3((float)path[i].x, (float)path[i].y, (float)path[i].z));
                // Uses six tube pieces per path point, clamped between 6 and 120.
                int pieces = Math.Max(6, Math.Min(120, p3.Count * 6));
                return PrimGeo.Tube(p3, pieces, radius, 6);
            }
        /// <summary>
        /// A unit triangular prism with 6 vertices and 8 triangles: two end triangles at x=±0.5,
        /// plus back, bottom and sloped faces of two triangles each. The slope drops from the top
        /// back edge (z=-0.5) to the bottom front edge.
        /// </summary>
        internal static MeshBuf MakeWedgeGeo()
            {
                var g = new MeshBuf(6, 24);
                g.Vert(-0.5f, -0.5f, -0.5f); g.Vert(-0.5f, -0.5f, 0.5f); g.Vert(-0.5f, 0.5f, -0.5f);
                g.Vert(0.5f, -0.5f, -0.5f); g.Vert(0.5f, 0.5f, -0.5f); g.Vert(0.5f, -0.5f, 0.5f);
                g.Tri(0, 2, 1); g.Tri(3, 5, 4); g.Tri(0, 4, 2); g.Tri(0, 3, 4); g.Tri(1, 4, 5); g.Tri(1, 2, 4); g.Tri(0, 5, 3); g.Tri(0, 1, 5);
                return g;
        }
        /// <summary>
        /// A unit square outline with a half-circle notch of radius 0.42 cut up from the bottom
        /// middle, extruded to depth 1 and centered. The arc's first point repeats (0.42, -0.5) and
        /// the final point repeats the start. Shape2 drops both duplicates.
        /// </summary>
        internal static MeshBuf MakeArchGeo()
            {
                var shape = new PrimsA.Shape2();
                shape.MoveTo(-0.5, -0.5); shape.LineTo(-0.5, 0.5); shape.LineTo(0.5, 0.5); shape.LineTo(0.5, -0.5);
                shape.LineTo(0.42, -0.5);
                for (int i = 0; i <= 6; i++) { double a = i / 6.0 * Math.PI; shape.LineTo(Math.Cos(a) * 0.42, -0.5 + Math.Sin(a) * 0.42); }
                shape.LineTo(-0.5, -0.5);
                var g = PrimGeo.Extrude(shape.Ring(), null, 1, false, 0, 0);
                g.Translate(0, 0, -0.5);
                return g;
        }
        /// <summary>
        /// Three boxes 1/3, 2/3 and 1 tall, each 1/3 deep, all standing on y=-0.5. The shortest is
        /// at the front (+z) and the tallest at the back.
        /// </summary>
        internal static MeshBuf MakeStairsGeo()
            {
                var geos = new List<MeshBuf>(3);
                for (int i = 0; i < 3; i++)
                {
                    double hh = (i + 1) / 3.0, dd = 1.0 / 3;
                    var s = PrimGeo.Box(1, hh, dd);
                    s.Translate(0, -0.5 + hh * 0.5, 0.5 - dd * (i + 0.5));
                    geos.Add(s);
                }
                return MeshBuf.Merge(geos);
        }
        /// <summary>
        /// A box handle, a thin shaft turned to lie along +z, and a cone tip at z=0.8.
        /// </summary>
        public static MeshBuf BuildGripGeometry()
            {
                var geos = new List<MeshBuf>(3);
                var handle = PrimGeo.Box(0.24, 0.24, 0.30);
                geos.Add(handle);
                var shaft = PrimGeo.Cylinder(0.035, 0.035, 0.55, 6, false, 0, Math.PI * 2);
                shaft.RotateX(Math.PI / 2); shaft.Translate(0, 0, 0.42); geos.Add(shaft);
                var tip = PrimGeo.Cone(0.11, 0.22, 8);
                tip.RotateX(Math.PI / 2); tip.Translate(0, 0, 0.8); geos.Add(tip);
                return MeshBuf.Merge(geos);
        }
        /// <summary>
        /// Unit-size prototype meshes by kind. Roof, window and door use fixed sizes, and unknown
        /// kinds fall back to a unit box.
        /// </summary>
        public static MeshBuf MakePartGeometry(string kind)
            {
                switch (kind)
                {
                    case "box": return PrimGeo.Box(1, 1, 1);
                    case "bevelbox": return PrimGeo.RoundedBox(1, 1, 1, 1, 0.16);
                    case "cylinder": return PrimGeo.Cylinder(0.5, 0.5, 1, 12, false, 0, Math.PI * 2);
                    case "sphere": return PrimGeo.Icosahedron(0.5, 1);
                    case "cone": return PrimGeo.Cone(0.5, 1, 12);
                    case "wedge": return MakeWedgeGeo();
                    case "arch": return MakeArchGeo();
                    case "stairs": return MakeStairsGeo();
                    case "roof": return MakeRoofGeo(1, 0.7, 1.4);
                    case "window": return MakeWindowGeo(1, 1.3, 0.2);
                    case "door": return MakeDoorGeo(1, 1.9, 0.2);
                    default: return PrimGeo.Box(1, 1, 1);
                }
        }
        /// <summary>
        /// Clamps every extent to an absolute value of at least 0.02, then picks a generator by
        /// kind. Box kinds pass on to material-specific generators, while shaped kinds get the
        /// natural-material finish when their material is natural.
        /// </summary>
        public static MeshBuf BuildSizedPartGeometry(string kind, double w, double h, double d, double roofBulge = 0, double seed = 0, string mat = "")
            {
                w = Math.Max(0.02, Math.Abs(w)); h = Math.Max(0.02, Math.Abs(h)); d = Math.Max(0.02, Math.Abs(d));
                switch (kind)
                {
                    case "box":
                        return MakeMatMassGeo(w, h, d, seed, mat);
                    case "bevelbox":
                        {
                            // The bevel is capped at 0.11 and at 48% of the smallest side, so
                            // opposite bevels never meet.
                            double bev = System.Math.Min(0.11, System.Math.Min(w, Math.Min(h, d)) * 0.48);
                            var box = PrimGeo.RoundedBox(w, h, d, 3, bev);
                            if (!Parts.TG_NATURAL.Contains(mat)) return box;
                            box.Wobble(seed, Parts.WobbleAmt(w, h, d) * 0.45);
                            return box;
                        }
                    case "cylinder":
                        {
                            if (mat == "plank" || mat == "timber")
                                return MakeWoodPostGeo(w, h, d, seed);
                            double cr = System.Math.Min(w, d) * 0.5;
                            // The segment count grows with the radius, clamped to 8 through 28;
                            // for example, a radius of 0.5 gives 13.
                            int cs = (int)System.Math.Max(8, Math.Min(28, MathJs.Round(cr * 26)));
                            var cyl = PrimGeo.Cylinder(cr, cr, h, cs, false, 0, Math.PI * 2);
                            // Non-round footprints are built circular at the smaller radius and
                            // then stretched. For w=2 and d=1, x scales by 2 and z by 1.
                            if (Math.Abs(w - d) > 1e-3) cyl.Scale(w / (2 * cr), 1, d / (2 * cr));
                            return TgNaturalFinish(cyl, w, h, d, seed, mat);
                        }
                    case "cone":
                        {
                            double cr = System.Math.Min(w, d) * 0.5;
                            int cs = (int)System.Math.Max(8, Math.Min(28, MathJs.Round(cr * 26)));
                            var cone = PrimGeo.Cone(cr, h, cs);
                            if (Math.Abs(w - d) > 1e-3) cone.Scale(w / (2 * cr), 1, d / (2 * cr));
                            return TgNaturalFinish(cone, w, h, d, seed, mat);
                        }
                    case "sphere":
                        {
                            // Finer subdivision is used only when the smallest half extent exceeds
                            // 1.4.
                            int detail = System.Math.Min(w, Math.Min(h, d)) * 0.5 > 1.4 ? 2 : 1;
                            var sph = PrimGeo.Icosahedron(0.5, detail);
                            sph.Scale(w, h, d);
                            return TgNaturalFinish(sph, w, h, d, seed, mat);
                        }
                    case "stairs": return MakeStairsSizedGeo(w, h, d, seed, mat);
                    case "wedge":
                        {
                            var wg = MakeWedgeGeo(); wg.Scale(w, h, d);
                            return TgNaturalFinish(wg, w, h, d, seed, mat);
                        }
                    case "arch":
                        {
                            var ag = MakeArchSizedGeo(w, h, d);
                            return TgNaturalFinish(ag, w, h, d, seed, mat);
                        }
                    case "nail": return MakeNailGeo(w, h, d);
                    case "motor": return MakeMotorGeo(w, h, d);
                    case "engine": return MakeEngineGeo(w, h, d);
                    case "stoneplate": return MakeStonePlateGeo(w, h, d);
                    case "plank": return MakePlankGeo(w, h, d);
                    case "woodpost": return MakeWoodPostGeo(w, h, d, seed);
                    case "woodbeam": return MakeWoodBeamGeo(w, h, d, 0xE2D4AC, seed);
                    case "brickwall": return MakeBrickWallGeo(w, h, d);
                    case "dirtblock": return MakeDirtGeo(w, h, d);
                    case "roof": return MakeRoofGeo(w, h, d, roofBulge, mat);
                    case "window": return MakeWindowGeo(w, h, d, seed);
                    case "door": return MakeDoorGeo(w, h, d);
                    case "vine": return MakeWallVineGeo(w, h, d, seed);
                    case "bush": return MakeBushGeo(w, h, d, seed);
                    default: return PrimGeo.Box(w, h, d);
                }
        }
        /// <summary>
        /// A tapered shaft, a cone tip flipped to point down, a head disc and a flattened dome cap.
        /// All are sized from the smaller of w and d and spaced along h.
        /// </summary>
        internal static MeshBuf MakeNailGeo(double w, double h, double d)
            {
                double kw = System.Math.Min(w, d);
                double sr = kw * 0.22;
                var parts = new List<MeshBuf>(4);
                var shaft = PrimGeo.Cylinder(sr, sr * 0.5, h * 0.74, 8, false, 0, System.Math.PI * 2);
                shaft.Translate(0, h * 0.02, 0); parts.Add(shaft);
                var tip = PrimGeo.Cone(sr * 0.5, h * 0.20, 8);
                tip.RotateX(System.Math.PI); tip.Translate(0, -h * 0.45, 0); parts.Add(tip);
                var head = PrimGeo.Cylinder(kw * 0.5, kw * 0.42, h * 0.05, 14, false, 0, System.Math.PI * 2);
                head.Translate(0, h * 0.39, 0); parts.Add(head);
                var cap = PrimGeo.Sphere(kw * 0.5, 14, 5, 0, System.Math.PI * 2, 0, System.Math.PI / 2);
                cap.Scale(1, 0.42, 1);
                cap.Translate(0, h * 0.41, 0); parts.Add(cap);
                return MeshBuf.Merge(parts);
            }
        /// <summary>
        /// The chamfer is limited to just under half of each side. Below 0.006 a plain box is
        /// returned; for example, sides of 0.015 allow only 0.0055.
        /// </summary>
        internal static MeshBuf ChamferBox(double w, double h, double d, double ch)
            {
                double c = System.Math.Min(ch, System.Math.Min(w * 0.5 - 0.002, System.Math.Min(h * 0.5 - 0.002, d * 0.5 - 0.002)));
                if (c <= 0.006) return PrimGeo.Box(w, h, d);
                return PrimGeo.RoundedBox(w, h, d, 1, c);
            }
        /// <summary>
        /// Builds one stone: up to ±1.2% size jitter, a bevel clamped to 0.012 or more, faces
        /// turned outward, a tiny turn about Z and a small offset. The caller keeps drawing from
        /// the same generator afterwards, so changing the number of draws here shifts every later
        /// value for that stone.
        /// </summary>
        internal static MeshBuf MakeCarvedStone(double bw, double bh, double depth, double bevel, HashRnd rnd)
            {
                double w = bw * (0.988 + rnd.Next() * 0.024), h = bh * (0.988 + rnd.Next() * 0.024), d = System.Math.Max(0.02, depth);
                double ch = System.Math.Max(0.012, System.Math.Min(bevel * 1.35, System.Math.Min(w, System.Math.Min(h, d)) * 0.18));
                var g = PrimGeo.RoundedBox(w, h, d, 3, ch);
                OrientOutward(g);
                g.RotateZ((rnd.Next() - 0.5) * 0.018);
                g.Translate((rnd.Next() - 0.5) * bw * 0.008, (rnd.Next() - 0.5) * bh * 0.008, 0);
                return g;
            }
        /// <summary>
        /// For each triangle, compares its normal with the direction from the vertex centroid to
        /// the triangle's center. Where they oppose, it swaps two indices to reverse the winding.
        /// </summary>
        internal static void OrientOutward(MeshBuf g)
            {
                if (g.V.Count == 0 || g.I.Count < 3) return;
                Vector3 center = Vector3.zero;
                for (int i = 0; i < g.V.Count; i++) center += g.V[i];
                center /= g.V.Count;
                for (int i = 0; i + 2 < g.I.Count; i += 3)
                {
                    Vector3 a = g.V[g.I[i]], b = g.V[g.I[i + 1]], c = g.V[g.I[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a), centerV = (a + b + c) / 3f;
                    if (Vector3.Dot(n, centerV - center) < 0f)
                    {
                        int tmp = g.I[i + 1];
                        g.I[i + 1] = g.I[i + 2];
                        g.I[i + 2] = tmp;
                    }
                }
        }
        internal static Vector3 AxVec(int k) { int u = k == 0 ? 1 : 0; return new Vector3(u, k == 1 ? 1 : 0, k == 2 ? 1 : 0); }
        /// <summary>
        /// Builds a coursed stone wall. The thinnest axis th is the thickness, and courses stack
        /// along t1 with stones running along t0, both taken cyclically after th. A darker backing
        /// slab at 72% thickness sits behind the courses. Courses are 0.34 to 0.46 of rowH (22% of
        /// the time) or 0.8 to 1.3 of it. Each course starts at a random offset so joints do not
        /// line up. With raggedTop, the top course drops 30% of its stones and varies their
        /// heights, and the backing slab is shortened by 0.9 of a row.
        /// </summary>
        internal static MeshBuf MakeAshlarGeo(double w, double h, double d, int[] palette,
                                   double rowH, double colW, double gap, double chamferMul = 1.0, bool raggedTop = false)
            {
                double[] a = { Math.Abs(w), Math.Abs(h), Math.Abs(d) };
                int th = (a[0] <= a[1] && a[0] <= a[2]) ? 0 : (a[1] <= a[2] ? 1 : 2);
                int t0 = (th + 1) % 3, t1 = (th + 2) % 3;
                double L0 = System.Math.Max(0.12, a[t0]), L1 = System.Math.Max(0.12, a[t1]), Td = System.Math.Max(0.06, a[th]);
                var geos = new List<MeshBuf>();
                double cum = 0; int guard = 0;
                // Each channel of the first palette color is scaled by 0.8 and repacked, giving
                // the darker backing tone.
                var borderC0 = palette[0]; int borderHex = (MathJs.RoundI(((borderC0 >> 16) & 255) * 0.8) << 16) | (MathJs.RoundI(((borderC0 >> 8) & 255) * 0.8) << 8) | MathJs.RoundI((borderC0 & 255) * 0.8);
                var b0 = new double[3]; b0[t0] = L0; b0[t1] = raggedTop ? System.Math.Max(0.10, L1 - rowH * 0.9) : L1; b0[th] = System.Math.Max(0.05, Td * 0.72);
                var border = PrimGeo.Box(b0[0], b0[1], b0[2]).Flat();
                // The shortened backing is moved down by half the removed length so it stays flush
                // with the bottom.
                if (raggedTop) { var bo = new double[3]; bo[t1] = -(L1 - b0[t1]) / 2.0; border.Translate(bo[0], bo[1], bo[2]); }
                border.BakeColor(borderHex);
                geos.Add(border);
                while (cum < L1 - 0.08 && guard < 90)
                {
                    var rg = new HashRnd(guard * 53.3 + 1.7);
                    double rH = rg.Next() < 0.22 ? rowH * (0.34 + rg.Next() * 0.12) : rowH * (0.8 + rg.Next() * 0.5);
                    if (cum + rH > L1) rH = L1 - cum;
                    // Courses thinner than 0.13 still use up height but get no stones.
                    if (rH < 0.13) { cum += rH; guard++; continue; }
                    double rowCenter = cum + rH / 2 - L1 / 2, offset = rg.Next() * colW * 0.7;
                    // onCap marks a course that reaches within 0.14 of the top edge.
                    bool onCap = cum + rH >= L1 - 0.14;
                    double i = -offset; int g2 = 0; double maxX = L0 - 0.05; int glimit = 90;
                    while (i < maxX && g2 < glimit)
                    {
                        var cg = new HashRnd((guard * 131 + g2) * 7.9 + 3.1);
                        double cW = colW * (0.72 + cg.Next() * 0.58);
                        // Stones are clipped to the wall length. Clipped end pieces narrower than
                        // 0.16 after the gap are dropped, leaving the backing visible.
                        double aa = Math.Max(i, 0), bb = Math.Min(i + cW, L0);
                        i += cW; g2++;
                        if (raggedTop && onCap && cg.Next() < 0.30) continue;
                        double keep0 = bb - aa - gap;
                        double stoneHh = raggedTop && onCap ? (rH - gap) * (0.5 + cg.Next() * 0.5) : (rH - gap);
                        if (keep0 < 0.16 || stoneHh < 0.1) continue;
                        double stoneBevel = Math.Min(0.05 * chamferMul, Math.Min(Td * 0.40, Math.Min(keep0 * 0.18, stoneHh * 0.18)));
                        double stoneTd = Td * (0.94 + cg.Next() * 0.08);
                        var stone = MakeCarvedStone(keep0, stoneHh, stoneTd, stoneBevel, cg);
                        PrimsA.ApplyBasis(stone, AxVec(t0), AxVec(t1), AxVec(th));
                        // Stones in the ragged top course sit on the course bottom instead of
                        // being centered in it.
                        double stoneRowCenter = raggedTop && onCap ? cum + (stoneHh + gap) / 2 - L1 / 2 : rowCenter;
                        // Stones stand 3.5% to 5.5% of the thickness forward of the center plane.
                        var sc = new double[3]; sc[t0] = (aa + bb) / 2 - L0 / 2; sc[t1] = stoneRowCenter; sc[th] = Td * (0.045 + (cg.Next() - 0.5) * 0.02);
                        stone.Translate(sc[0], sc[1], sc[2]);
                        stone.BakeColor(Parts.JitterHex(palette[(int)Math.Floor(cg.Next() * palette.Length)], cg, 0.05));
                        geos.Add(stone);
                    }
                    cum += rH; guard++;
                }
                var mo = geos.Count > 0 ? MeshBuf.Merge(geos) : null;
                if (mo == null) { var b = PrimGeo.Box(a[0], a[1], a[2]).Flat(); b.BakeColor(palette[0]); return b; }
                return mo;
            }
        /// <summary>
        /// The casing is turned to lie along z, and the collar and shaft extend toward +z.
        /// </summary>
        internal static MeshBuf MakeMotorGeo(double w, double h, double d)
            {
                double r = System.Math.Min(w, h) * 0.5;
                var parts = new List<MeshBuf>(3);
                var casing = PrimGeo.Cylinder(r, r, d * 0.72, 12, false, 0, System.Math.PI * 2);
                casing.RotateX(System.Math.PI / 2); parts.Add(casing);
                var collar = PrimGeo.Cylinder(r * 0.62, r * 0.62, d * 0.12, 8, false, 0, System.Math.PI * 2);
                collar.RotateX(System.Math.PI / 2); collar.Translate(0, 0, d * 0.42); parts.Add(collar);
                var shaft = PrimGeo.Cylinder(r * 0.18, r * 0.18, d * 0.4, 8, false, 0, System.Math.PI * 2);
                shaft.RotateX(System.Math.PI / 2); shaft.Translate(0, 0, d * 0.55); parts.Add(shaft);
                return MeshBuf.Merge(parts);
            }
        /// <summary>
        /// A block fills the lower half, with a row of round(d/0.42) cylinders (at least 1) along
        /// z, each with a wider cap.
        /// </summary>
        internal static MeshBuf MakeEngineGeo(double w, double h, double d)
            {
                var parts = new List<MeshBuf>();
                var block = PrimGeo.Box(w, h * 0.5, d);
                block.Translate(0, -h * 0.25, 0); parts.Add(block);
                int cyl = (int)Math.Max(1, MathJs.Round(d / 0.42));
                double slot = d / cyl, cr = System.Math.Min(w, slot) * 0.34;
                for (int i = 0; i < cyl; i++)
                {
                    var tin = PrimGeo.Cylinder(cr, cr, h * 0.62, 8, false, 0, System.Math.PI * 2);
                    tin.Translate(0, h * 0.16, -d / 2 + slot * (i + 0.5)); parts.Add(tin);
                    var cap = PrimGeo.Cylinder(cr * 1.15, cr * 1.15, h * 0.1, 8, false, 0, System.Math.PI * 2);
                    cap.Translate(0, h * 0.48, -d / 2 + slot * (i + 0.5)); parts.Add(cap);
                }
                return MeshBuf.Merge(parts);
            }
        /// <summary>
        /// Builds stairs with round(h/0.24) steps, at least 1, rising toward -z. Non-natural
        /// materials give solid boxes stacked from the floor. Natural ones give a tread per step (a
        /// hewn board at most 0.10 thick for wood, a wobbled stone at most 0.17 thick otherwise)
        /// and a filler block beneath when the gap exceeds 0.03. For h=0.72 in stone, the first
        /// tread top is at -0.12 and leaves a 0.07 filler.
        /// </summary>
        internal static MeshBuf MakeStairsSizedGeo(double w, double h, double d, double seed = 0, string mat = "")
            {
                int steps = (int)System.Math.Max(1, MathJs.Round(h / 0.24));
                double run = d / steps, rise = h / steps;
                if (!Parts.TG_NATURAL.Contains(mat))
                {
                    var gs = new List<MeshBuf>(steps);
                    for (int i = 0; i < steps; i++)
                    {
                        double top = (i + 1) * rise;
                        var step = PrimGeo.Box(w, top, run);
                        step.Translate(0, -h / 2 + top / 2, d / 2 - run * (i + 0.5));
                        gs.Add(step);
                    }
                    return MeshBuf.Merge(gs);
                }
                bool wood = mat == "plank" || mat == "timber";
                // The palette falls back to the material's top color, and then to a default tan.
                var palette = Parts.MatFacePalette(mat) ?? new[] { mat != null && Materials.MatByKey.TryGetValue(mat, out var md) ? md.Top : 0xB98A52 };
                var geos = new List<MeshBuf>();
                for (int i = 0; i < steps; i++)
                {
                    double top = -h / 2 + (i + 1) * rise, cz = d / 2 - run * (i + 0.5);
                    double sseed = seed * 3.1 + i * 17.3;
                    var rg = new HashRnd(sseed);
                    double step = System.Math.Min(rise, wood ? 0.10 : 0.17);
                    if (wood)
                    {
                        // Treads are 12% longer than the run, so each one overlaps the next step.
                        var board = MakeHewnBoard(w * 0.995, step, run * 1.12, 0, sseed, Parts.JitterHex(0xE2D4AC, rg, 0.09));
                        board.Translate((rg.Next() - 0.5) * w * 0.01, top - step / 2, cz + run * 0.05);
                        geos.Add(board);
                    }
                    else
                    {
                        var stone = ChamferBox(w * (0.97 + rg.Next() * 0.03), step, run * 1.12, 0.035).Flat();
                        stone.Wobble(sseed, System.Math.Min(0.03, step * 0.35));
                        stone.Translate((rg.Next() - 0.5) * w * 0.02, top - step / 2, cz + run * 0.05);
                        stone.BakeColor(Parts.JitterHex(palette[(int)Math.Floor(rg.Next() * palette.Length)], rg, 0.06));
                        geos.Add(stone);
                    }
                    double fill = top - step - -h / 2;
                    if (fill > 0.03)
                    {
                        var f = PrimGeo.Box(w * 0.94, fill, run * 0.98).Flat();
                        f.Translate(0, -h / 2 + fill / 2, cz - run * 0.02);
                        f.BakeColor(Parts.JitterHex(palette[(int)Math.Floor(rg.Next() * palette.Length)], rg, 0.05));
                        geos.Add(f);
                    }
                }
                var mge = geos.Count > 0 ? MeshBuf.Merge(geos) : null;
                if (mge == null) { var box = PrimGeo.Box(w, h, d).Flat(); box.BakeColor(palette[0]); return box; }
                return mge;
            }
        /// <summary>
        /// Like MakeArchGeo, but sized w×h×d. The inner radius is 0.84 of the smaller half extent,
        /// and the arc uses round(radius·10) segments, clamped to 6 through 20.
        /// </summary>
        internal static MeshBuf MakeArchSizedGeo(double w, double h, double d)
            {
                double hw = w / 2, hh = h / 2, innerR = System.Math.Min(hw, hh) * 0.84;
                var shape = new PrimsA.Shape2();
                shape.MoveTo(-hw, -hh); shape.LineTo(-hw, hh); shape.LineTo(hw, hh); shape.LineTo(hw, -hh); shape.LineTo(innerR, -hh);
                int seg = (int)Math.Max(6, Math.Min(20, MathJs.Round(innerR * 10)));
                for (int i = 0; i <= seg; i++) { double a = i / (double)seg * Math.PI; shape.LineTo(Math.Cos(a) * innerR, -hh + Math.Sin(a) * innerR); }
                shape.LineTo(-hw, -hh);
                var g = PrimGeo.Extrude(shape.Ring(), null, d, false, 0, 0);
                g.Translate(0, 0, -d / 2);
                return g;
        }
        /// <summary>
        /// Returns the mesh unchanged for non-natural materials. Otherwise it applies a full wobble
        /// and, when the material has a palette, a soft tint.
        /// </summary>
        internal static MeshBuf TgNaturalFinish(MeshBuf g, double w, double h, double d, double seed, string mat)
            {
                if (!Parts.TG_NATURAL.Contains(mat)) return g;
                g.Wobble(seed, Parts.WobbleAmt(w, h, d));
                var pal = Parts.MatFacePalette(mat);
                if (pal != null) BakeSoftVertexTint(g, pal, seed, 0.010);
                return g;
        }
        /// <summary>
        /// Picks one palette color by a seeded draw and jitters it. Each vertex is then shaded from
        /// 0.985 at the lowest point to 1.008 at the highest. A mesh with no height gets 0.985
        /// throughout. The index is capped at the last entry.
        /// </summary>
        internal static MeshBuf BakeSoftVertexTint(MeshBuf g, int[] palette, double seed, double amount = 0.018)
            {
                if (g == null || palette == null || palette.Length == 0) return g;
                g.EnsureColor();
                Bounds bounds = g.Bounds();
                float minY = bounds.min.y;
                float invH = bounds.size.y > 1e-5f ? 1f / bounds.size.y : 0f;
                var rr = new HashRnd(seed * 1.91 + 17.3);
                int idx = System.Math.Min(palette.Length - 1, (int)Math.Floor(rr.Next() * palette.Length));
                Color baseCol = MeshBuf.HexLin(Parts.JitterHex(palette[idx], rr, amount));
                for (int i = 0; i < g.V.Count; i++)
                {
                    Vector3 p = g.V[i];
                    float t = Mathf.Clamp01((p.y - minY) * invH);
                    float light = Mathf.Lerp(0.985f, 1.008f, t);
                    g.C[i] = new Color(baseCol.r * light, baseCol.g * light, baseCol.b * light, baseCol.a);
                }
                return g;
        }
        /// <summary>
        /// Chooses the box generator by material. Glass and lamp blocks stay plain boxes, and
        /// unknown materials get a chamfered box.
        /// </summary>
        internal static MeshBuf MakeMatMassGeo(double w, double h, double d, double seed, string mat)
            {
                switch (mat)
                {
                    case "plank": return OrientPlankGeo(w, h, d);
                    case "timber": return MakeWoodBeamGeo(w, h, d, 0xE2D4AC, seed);
                    case "stone_plate": return MakeStonePlateGeo(w, h, d);
                    case "cement": return MakeBrickWallGeo(w, h, d);
                    case "dirt": return MakeDirtGeo(w, h, d);
                    case "brick": return MakeBrickMasonryGeo(w, h, d);
                    case "glass":
                    case "lamp_block":
                        return PrimGeo.Box(w, h, d);
                    case "plaster": return MakePlasterGeo(w, h, d, seed);
                    default: return ChamferBox(w, h, d, 0.045);
                }
        }
        internal static class PrimsA
        {
            /// <summary>
            /// Writes each vertex as p.x·bx + p.y·by + p.z·bz, mapping the local axes onto the
            /// given basis vectors.
            /// </summary>
            internal static void ApplyBasis(MeshBuf g, Vector3 bx, Vector3 by, Vector3 bz)
            {
                for (int i = 0; i < g.V.Count; i++)
                {
                    Vector3 p = g.V[i];
                    g.V[i] = new Vector3(bx.x * p.x + by.x * p.y + bz.x * p.z, bx.y * p.x + by.y * p.y + bz.y * p.z, bx.z * p.x + by.z * p.y + bz.z * p.z);
                }
            }
            /// <summary>
            /// Records a 2D outline. Push drops a point equal to the previous one, and Ring drops a
            /// final point equal to the first. Ring returns and changes the internal list itself,
            /// so later pushes change lists already handed out.
            /// </summary>
            internal sealed class Shape2
            {
                readonly List<Vector2> _p = new List<Vector2>(32);
                public void MoveTo(double x, double y) { Push(x, y); }
                public void LineTo(double x, double y) { Push(x, y); }
                /// <summary>
                /// The repeated first point is removed again by Ring.
                /// </summary>
                public void ClosePath() { if (_p.Count > 0) Push(_p[0].x, _p[0].y); }
                void Push(double x, double y) { var v = new Vector2((float)x, (float)y); if (_p.Count > 0 && _p[_p.Count - 1] == v) return; _p.Add(v); }
                public List<Vector2> Ring() { if (_p.Count > 2 && _p[_p.Count - 1] == _p[0]) _p.RemoveAt(_p.Count - 1); return _p; }
            }
        }
    }
}
