/*
 * Builds triangle meshes for primitive shapes (boxes, rounded boxes, cylinders and cones, spheres,
 * subdivided icosahedra, tori, disks, planes, extruded 2D profiles and tubes), each mesh builder
 * filling a fresh MeshBuf and returning it. Builders append positions with MeshBuf.Vert and index
 * triples with MeshBuf.Tri. Several of them compute indices as offsets from VertCount, so they
 * rely on each Vert call appending at the next index. Extrusion runs Ccw, then Triangulate (hole
 * bridging, then ear clipping), then caps, walls and bevel strips. Tube samples CatmullRom and
 * stitches the rings it builds with AddQuad.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace FenleZo.Render.Builder3D
{
    /// <summary>
    /// Tiny triangle-mesh part library with Three.js-style BoxGeometry /
    /// CylinderGeometry / SphereGeometry / IcosahedronGeometry /
    /// TorusGeometry / CircleGeometry / PlaneGeometry / ExtrudeGeometry /
    /// TubeGeometry builders. All geometry is built from plain triangles,
    /// without depending on Unity's primitive meshes.
    /// </summary>
    public static class PrimGeo
    {

        /// <summary>
        /// Axis-aligned BoxGeometry(w,h,d), faceted per-vertex normals (24 verts,
        /// 36 indices), winding kept outward like a Three.js box.
        /// </summary>
        public static MeshBuf Box(double w, double h, double d)
        {
            // Capacity hints match the six AddQuad calls below: four Vert calls and six indices
            // per face. The faces run in the order +x, -x, +y, -y, +z, -z, and each face makes its
            // own four Vert calls for its corners.
            MeshBuf g = new MeshBuf(24, 36);
            // Half extents centre the box on the origin; for example Box(2, 1, 4) spans x -1..1, y
            // -0.5..0.5 and z -2..2.
            float hw = (float)(w * 0.5), hh = (float)(h * 0.5), hd = (float)(d * 0.5);
            // 6 faces, outward CCW quads split into two triangles each
            AddQuad(g, new Vector3( hw,  hh,  hd), new Vector3( hw,  hh, -hd), new Vector3( hw, -hh, -hd), new Vector3( hw, -hh,  hd));
            AddQuad(g, new Vector3(-hw,  hh, -hd), new Vector3(-hw,  hh,  hd), new Vector3(-hw, -hh,  hd), new Vector3(-hw, -hh, -hd));
            AddQuad(g, new Vector3(-hw,  hh, -hd), new Vector3( hw,  hh, -hd), new Vector3( hw,  hh,  hd), new Vector3(-hw,  hh,  hd));
            AddQuad(g, new Vector3(-hw, -hh,  hd), new Vector3( hw, -hh,  hd), new Vector3( hw, -hh, -hd), new Vector3(-hw, -hh, -hd));
            AddQuad(g, new Vector3(-hw,  hh,  hd), new Vector3( hw,  hh,  hd), new Vector3( hw, -hh,  hd), new Vector3(-hw, -hh,  hd));
            AddQuad(g, new Vector3( hw,  hh, -hd), new Vector3(-hw,  hh, -hd), new Vector3(-hw, -hh, -hd), new Vector3( hw, -hh, -hd));
            return g;
        }

        /// <summary>Adds a planar quad (4 corners in CCW order as seen from outside) as 2 triangles.</summary>
        static void AddQuad(MeshBuf g, in Vector3 a0, in Vector3 a1, in Vector3 a2, in Vector3 a3)
        {
            // Vert returns the index used for each corner. The quad is split along the a0-a2
            // diagonal into (a0,a1,a2) and (a0,a2,a3), so both halves keep the corner order's
            // winding.
            int v0 = g.Vert(a0);
            int v1 = g.Vert(a1);
            int v2 = g.Vert(a2);
            int v3 = g.Vert(a3);
            g.Tri(v0, v1, v2);
            g.Tri(v0, v2, v3);
        }

        /// <summary>
        /// Rounded-corner box (BoxGeometry with its edges and corners rounded),
        /// built with smooth normals.
        ///
        /// The shape is the Minkowski sum of an inner core box (w-2r by h-2r by
        /// d-2r) with a sphere of radius r: each face is a grid whose points
        /// outside the core box are pushed out radially to distance r from it.
        /// When the clamped radius is negligible this falls back to a plain box.
        /// </summary>
        public static MeshBuf RoundedBox(double w, double h, double d, int segments, double radius)
        {
            // Clamp so the radius never consumes a whole axis.
            double r = Math.Min(radius, Math.Min(w, Math.Min(h, d)) * 0.5 - 0.0001);
            // Worked clamp: w=1, h=2, d=3 with radius 0.2 gives r = min(0.2, 0.5 - 0.0001) = 0.2,
            // while radius 5 gives 0.4999. A zero or negative radius, or a smallest dimension of
            // about 0.0004 or less, lands here.
            if (r <= 0.0001)
            {
                return Box(w, h, d);
            }
            // At least one segment per rounded band keeps RoundedAxis from dividing by zero.
            int segs = Mathf.Max(1, segments);
            float hw = (float)(w * 0.5);
            float hh = (float)(h * 0.5);
            float hd = (float)(d * 0.5);
            // Core half extents. With w=1, h=2, d=3 and r=0.2 they are 0.3, 0.8 and 1.3, so each
            // face has a flat core region ringed by bands of width r.
            float iw = Mathf.Max(0f, hw - (float)r);
            float ih = Mathf.Max(0f, hh - (float)r);
            float id = Mathf.Max(0f, hd - (float)r);

            // Each axis gets 2*segs+2 coordinates, or 2*segs+1 when its core half extent is zero.
            // The same array is reused by every face that lies across that axis, which keeps
            // neighbouring grids aligned.
            float[] xs = RoundedAxis(hw, iw, segs);
            float[] ys = RoundedAxis(hh, ih, segs);
            float[] zs = RoundedAxis(hd, id, segs);
            // SmoothNormals is set only on this buffer; the Box fallback above does not set it.
            MeshBuf g = new MeshBuf() { SmoothNormals = true };
            // Grid vertices are welded (quantised position key) so faces that
            // meet along a seam share the same indices.
            Dictionary<(int, int, int), int> welded = new Dictionary<(int, int, int), int>(256);
            // All six calls share the welded dictionary, so a face added later reuses the vertex
            // indices that earlier faces created along shared edges and corners.
            AddRoundedFace(g, welded, 0, hw, xs, ys, zs, iw, ih, id, (float)r); // +x
            AddRoundedFace(g, welded, 1, hw, xs, ys, zs, iw, ih, id, (float)r); // -x
            AddRoundedFace(g, welded, 2, hh, xs, ys, zs, iw, ih, id, (float)r); // +y
            AddRoundedFace(g, welded, 3, hh, xs, ys, zs, iw, ih, id, (float)r); // -y
            AddRoundedFace(g, welded, 4, hd, xs, ys, zs, iw, ih, id, (float)r); // +z
            // OrientOutward runs only after the last face because it averages every vertex
            // position in the buffer.
            AddRoundedFace(g, welded, 5, hd, xs, ys, zs, iw, ih, id, (float)r); // -z
            // The face grids do not all share one winding, so orient every
            // triangle outward against the mesh centroid (the shape is convex).
            OrientOutward(g);
            return g;
        }

        /// <summary>
        /// Grid coordinates along one axis: segments+1 rows from -half to -inner,
        /// a break at +inner (omitted when the inner offset is zero), then
        /// segments rows up to +half.
        /// </summary>
        static float[] RoundedAxis(float half, float inner, int segments)
        {
            // Example with half=1, inner=0.8 and segments=2: step is 0.2, the first loop yields
            // -1, -0.9, -0.8, then 0.8 is added, then 0.9 and 1.0.
            List<float> coords = new List<float>(segments * 2 + 2);
            float step = half - inner;
            for (int i = 0; i <= segments; i++)
            {
                coords.Add(-half + step * i / segments);
            }
            // When inner is zero, the first loop already ends at 0 and the second loop starts just
            // above it, so adding inner would duplicate the centre coordinate.
            if (inner > 0.00001f)
            {
                coords.Add(inner);
            }
            for (int i = 1; i <= segments; i++)
            {
                coords.Add(inner + step * i / segments);
            }
            return coords.ToArray();
        }

        static void AddRoundedFace(MeshBuf g, Dictionary<(int, int, int), int> welded, int face, float half,
            float[] xs, float[] ys, float[] zs, float ex, float ey, float ez, float radius)
        {
            // Per-face grid coordinates along its two in-face axes
            // (z/y for the x-faces, x/z for the y-faces, x/y for the z-faces).
            float[] a0, b0;
            // Faces 0/1 are +x/-x, 2/3 are +y/-y and 4/5 are +z/-z. Each face pair takes its two
            // in-face coordinate arrays from the other axes.
            if (face < 2)
            {
                a0 = zs;
                b0 = ys;
            }
            else if (face < 4)
            {
                a0 = xs;
                b0 = zs;
            }
            else
            {
                a0 = xs;
                b0 = ys;
            }
            int na = a0.Length;
            int nb = b0.Length;
            int[] grid = new int[na * nb];
            for (int j = 0; j < nb; j++)
            {
                for (int i = 0; i < na; i++)
                {
                    Vector3 p;
                    switch (face)
                    {
                        // The negative faces negate one in-face coordinate. The coordinate arrays
                        // are symmetric, so this reverses the grid's traversal without moving its
                        // points, and the winding differences that result are left to
                        // OrientOutward.
                        case 0: p = new Vector3(half, b0[j], a0[i]); break;
                        case 1: p = new Vector3(-half, b0[j], -a0[i]); break;
                        case 2: p = new Vector3(a0[i], half, b0[j]); break;
                        case 3: p = new Vector3(a0[i], -half, -b0[j]); break;
                        case 4: p = new Vector3(a0[i], b0[j], half); break;
                        default: p = new Vector3(-a0[i], b0[j], -half); break;
                    }
                    // Sphere push-out: outside the clamped core box, radial.
                    Vector3 core = new Vector3(
                        Mathf.Clamp(p.x, -ex, ex),
                        Mathf.Clamp(p.y, -ey, ey),
                        Mathf.Clamp(p.z, -ez, ez));
                    // Points over the core's projection have a delta of exactly r along the face
                    // normal, so they stay where they are. Edge and corner points are pushed onto
                    // a sphere of radius r around their nearest core point. For example, x-face
                    // point (0.5, 0.9, 0) with core extents 0.3 and 0.8 clamps to (0.3, 0.8, 0),
                    // and delta (0.2, 0.1, 0) is normalised and scaled by r.
                    Vector3 dlt = p - core;
                    // The threshold keeps a zero-length delta from being normalised.
                    Vector3 q = dlt.sqrMagnitude > 1e-12f ? core + dlt.normalized * radius : p;
                    // Weld by quantised position so shared seams reuse indices.
                    System.ValueTuple<int, int, int> key = new System.ValueTuple<int, int, int>(
                        Mathf.RoundToInt(q.x * 1e5f),
                        Mathf.RoundToInt(q.y * 1e5f),
                        Mathf.RoundToInt(q.z * 1e5f));
                    // Scaling by 1e5 and rounding merges points that agree to about 0.00001 units,
                    // so seam points computed separately by two faces map to one vertex.
                    if (!welded.TryGetValue(key, out int v))
                    {
                        v = g.Vert(q);
                        welded.Add(key, v);
                    }
                    // grid is row-major with na columns: entry j*na+i holds the vertex at in-face
                    // column i of row j.
                    grid[j * na + i] = v;
                }
            }
            // Split each grid cell along its 00-11 diagonal.
            for (int j = 0; j + 1 < nb; j++)
            {
                for (int i = 0; i + 1 < na; i++)
                {
                    // v00 and v11 are diagonal corners of the cell. A face has (na-1)*(nb-1)
                    // cells; with segs=2 and nonzero cores, na=nb=6, giving 25 cells and 50
                    // triangles per face.
                    int v00 = grid[j * na + i];
                    int v10 = grid[j * na + i + 1];
                    int v11 = grid[(j + 1) * na + i + 1];
                    int v01 = grid[(j + 1) * na + i];
                    g.Tri(v00, v10, v11);
                    g.Tri(v00, v11, v01);
                }
            }
        }

        /// <summary>
        /// Flips any triangle whose winding faces the mesh's own vertex-average
        /// centroid, so every triangle of a convex mesh ends up facing outward.
        /// </summary>
        static void OrientOutward(MeshBuf g)
        {
            // Works directly on the buffer's own lists, so the swaps change g in place.
            List<Vector3> v = g.V;
            List<int> i = g.I;
            Vector3 c = Vector3.zero;
            for (int k = 0; k < v.Count; k++)
            {
                c += v[k];
            }
            // Max(1, ...) keeps an empty buffer from dividing by zero.
            c /= Mathf.Max(1, v.Count);
            // Covers every complete triple in the index list, including any triangles added before
            // this call.
            for (int t = 0; t + 2 < i.Count; t += 3)
            {
                Vector3 a = v[i[t]];
                Vector3 b = v[i[t + 1]];
                Vector3 d = v[i[t + 2]];
                // nrm is the geometric normal from the corner order, and fc points from the
                // centroid to the triangle's centre. A negative dot product means they disagree.
                Vector3 nrm = Vector3.Cross(b - a, d - a);
                Vector3 fc = (a + b + d) / 3f - c;
                if (Vector3.Dot(nrm, fc) < 0f)
                {
                    // Swapping the last two indices reverses the winding while keeping the first
                    // corner and all positions unchanged.
                    int swap = i[t + 1];
                    i[t + 1] = i[t + 2];
                    i[t + 2] = swap;
                }
            }
        }

        // ------------------------------------------------------------------
        // CylinderGeometry (side + optional caps), optional partial revolution
        // (thetaStart/thetaLength) so it can render wedges and arcs.
        // ------------------------------------------------------------------
        public static MeshBuf Cylinder(double rTop, double rBottom, double h, int radialSeg,
            bool openEnded = false, double thetaStart = 0.0, double thetaLength = Math.PI * 2.0)
        {
            // Fewer than 3 radial segments are raised to 3.
            int rs = Mathf.Max(3, radialSeg);
            MeshBuf g = new MeshBuf();
            float hy = (float)(h * 0.5);
            // Angles are measured from +z toward +x (x uses sin, z uses cos), so s=0 with
            // thetaStart 0 starts at (0, ±hy, r). Each segment covers thetaLength/rs. Only the
            // curved side and the caps are built, so a partial revolution has no faces on its two
            // cut planes.
            for (int s = 0; s < rs; s++)
            {
                double a0 = thetaStart + thetaLength * s / rs;
                double a1 = thetaStart + thetaLength * (s + 1) / rs;
                Vector3 t0 = new Vector3((float)(Math.Sin(a0) * rTop), hy, (float)(Math.Cos(a0) * rTop));
                Vector3 t1 = new Vector3((float)(Math.Sin(a1) * rTop), hy, (float)(Math.Cos(a1) * rTop));
                Vector3 b0 = new Vector3((float)(Math.Sin(a0) * rBottom), -hy, (float)(Math.Cos(a0) * rBottom));
                Vector3 b1 = new Vector3((float)(Math.Sin(a1) * rBottom), -hy, (float)(Math.Cos(a1) * rBottom));
                // A radius of 1e-6 or less counts as zero, and the side becomes one triangle per
                // segment toward the apex. If both radii are zero, the second branch is taken.
                if (rTop > 1e-6 && rBottom > 1e-6)
                {
                    AddQuad(g, t0, t1, b1, b0);
                }
                else if (rTop <= 1e-6)
                {
                    // Top collapsed: the apex t0 joins bottom edge b1, b0, which follows the
                    // quad's order with t1 dropped.
                    int v0 = g.Vert(t0), v1 = g.Vert(b1), v2 = g.Vert(b0);
                    g.Tri(v0, v1, v2);
                }
                else
                {
                    // Bottom collapsed: top edge t0, t1 joins the apex b0, which follows the
                    // quad's order with b1 dropped.
                    int v0 = g.Vert(t0), v1 = g.Vert(t1), v2 = g.Vert(b0);
                    g.Tri(v0, v1, v2);
                }
            }
            // Caps are made only for ends with a nonzero radius, so a cone gets only its bottom
            // cap.
            if (!openEnded)
            {
                if (rTop > 1e-6)
                {
                    Cap(g, rTop, hy, rs, thetaStart, thetaLength, true);
                }
                if (rBottom > 1e-6)
                {
                    Cap(g, rBottom, -hy, rs, thetaStart, thetaLength, false);
                }
            }
            return g;
        }

        /// <summary>
        /// Fan around a single centre vertex. Each segment makes its own two rim Vert calls instead
        /// of reusing the side wall's corners.
        /// </summary>
        static void Cap(MeshBuf g, double r, float y, int rs, double thetaStart, double thetaLength, bool up)
        {
            int c = g.Vert(0, y, 0);
            for (int s = 0; s < rs; s++)
            {
                double a0 = thetaStart + thetaLength * s / rs;
                double a1 = thetaStart + thetaLength * (s + 1) / rs;
                int v0 = g.Vert((float)(Math.Sin(a0) * r), y, (float)(Math.Cos(a0) * r));
                int v1 = g.Vert((float)(Math.Sin(a1) * r), y, (float)(Math.Cos(a1) * r));
                // The top and bottom fans use opposite corner orders because they face opposite
                // directions along y.
                if (up)
                {
                    g.Tri(c, v1, v0);
                }
                else
                {
                    g.Tri(c, v0, v1);
                }
            }
        }

        // ------------------------------------------------------------------
        // ConeGeometry: a cylinder whose top collapses to a point.
        // ------------------------------------------------------------------
        const double TAU = Math.PI * 2.0;

        public static MeshBuf Cone(double r, double h, int radialSeg)
        {
            // Cone(r, h, n) equals Cylinder(0, r, h, n) over a full turn: the apex is at y=+h/2
            // and the base of radius r is at y=-h/2, with one bottom cap.
            return Cylinder(0, r, h, radialSeg, false, 0, TAU);
        }

        // ------------------------------------------------------------------
        // SphereGeometry (latitude/longitude rings).
        // ------------------------------------------------------------------
        public static MeshBuf Sphere(double r, int widthSeg, int heightSeg,
            double phiStart = 0, double phiLength = Math.PI * 2.0,
            double thetaStart = 0, double thetaLength = Math.PI)
        {
            // The minimum is 3 segments around and 2 down.
            int ws = Mathf.Max(3, widthSeg);
            int hs = Mathf.Max(2, heightSeg);
            MeshBuf g = new MeshBuf();
            // baseIdx is the buffer's count before the grid is added, so the index arithmetic
            // below assumes the grid occupies consecutive indices from there.
            int baseIdx = g.VertCount;
            // Rows step theta from the top (t=0 gives y=r) downward, and columns step phi. x runs
            // to ws inclusive, so the seam column is duplicated, giving (hs+1)*(ws+1) vertices.
            for (int y = 0; y <= hs; y++)
            {
                double t = thetaStart + thetaLength * y / hs;
                for (int x = 0; x <= ws; x++)
                {
                    double p = phiStart + phiLength * x / ws;
                    // At a pole sin(t) is 0, so the whole row collapses onto one point.
                    float px = (float)(-r * Math.Cos(p) * Math.Sin(t));
                    float py = (float)(r * Math.Cos(t));
                    float pz = (float)(r * Math.Sin(p) * Math.Sin(t));
                    g.Vert(px, py, pz);
                }
            }
            for (int y = 0; y < hs; y++)
            {
                for (int x = 0; x < ws; x++)
                {
                    // a and b are neighbours in row y; d = a+ws+1 and c = d+1 are the same two
                    // columns in row y+1.
                    int a = baseIdx + (y * (ws + 1)) + x;
                    int b = a + 1;
                    int c = a + ws + 2;
                    int d = a + ws + 1;
                    // At a full pole, the first triangle of the top row and the second triangle of
                    // the bottom row would have zero area, so they are dropped when the theta
                    // range reaches that pole. Example: ws=3 and hs=2 with default theta keep only
                    // (b,c,d) in row 0 and (a,b,d) in row 1, giving 6 triangles on 12 vertices.
                    if (y != 0 || thetaStart > 0) g.Tri(a, b, d);
                    if (y != hs - 1 || thetaStart + thetaLength < Math.PI) g.Tri(b, c, d);
                }
            }
            return g;
        }

        // ------------------------------------------------------------------
        // IcosahedronGeometry (radius r, detail subdivision).
        // ------------------------------------------------------------------
        public static MeshBuf Icosahedron(double r, int detail)
        {
            // tt is the golden ratio. The 12 points (±1, ±tt, 0) and their cyclic permutations are
            // the corners of a regular icosahedron.
            double tt = (1.0 + Math.Sqrt(5.0)) / 2.0;
            List<Vector3> verts = new List<Vector3>
            {
                new Vector3(-1,  (float)tt, 0), new Vector3( 1,  (float)tt, 0), new Vector3(-1, (float)(-tt), 0), new Vector3( 1, (float)(-tt), 0),
                new Vector3(0, -1,  (float)tt), new Vector3(0,  1,  (float)tt), new Vector3(0, -1, (float)(-tt)), new Vector3(0,  1, (float)(-tt)),
                new Vector3((float)tt, 0, -1), new Vector3((float)tt, 0,  1), new Vector3((float)(-tt), 0, -1), new Vector3((float)(-tt), 0,  1)
            };
            // 20 faces, stored as index triples into verts.
            int[] indx = new int[]
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
                1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9,
                4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
            };
            List<(Vector3, Vector3, Vector3)> faces = new List<(Vector3, Vector3, Vector3)>(20);
            for (int i = 0; i < indx.Length; i += 3)
            {
                faces.Add((verts[indx[i]], verts[indx[i + 1]], verts[indx[i + 2]]));
            }
            // Each level splits every triangle into four using its edge midpoints, so there are
            // 20*4^detail faces (detail 2 gives 320). A negative detail behaves as 0.
            for (int level = 0; level < Mathf.Max(0, detail); level++)
            {
                List<(Vector3, Vector3, Vector3)> next = new List<(Vector3, Vector3, Vector3)>(faces.Count * 4);
                foreach (var (a, b, c) in faces)
                {
                    // Midpoints are taken on the unprojected points; projection onto the sphere
                    // happens only when the faces are emitted.
                    Vector3 vb = (a + b) * 0.5f;
                    Vector3 vc = (b + c) * 0.5f;
                    Vector3 va = (c + a) * 0.5f;
                    next.Add((a, vb, va));
                    next.Add((vb, b, vc));
                    next.Add((va, vc, c));
                    next.Add((vb, vc, va));
                }
                faces = next;
            }
            // Every face makes three fresh Vert calls and one Tri, so both capacities are three
            // per face; detail 1 gives 80 faces and 240 of each.
            MeshBuf g = new MeshBuf(faces.Count * 3, faces.Count * 3);
            foreach (var (a, b, c) in faces)
            {
                int i0 = g.Vert((a.normalized * (float)r));
                int i1 = g.Vert((b.normalized * (float)r));
                int i2 = g.Vert((c.normalized * (float)r));
                // Corners are emitted as (a, c, b), the reverse of the stored order.
                g.Tri(i0, i2, i1);
            }
            return g;
        }

        // ------------------------------------------------------------------
        // TorusGeometry (ring of radius R about an axis, tube radius `tube`).
        // ------------------------------------------------------------------
        public static MeshBuf Torus(double radius, double tube, int radialSeg, int tubularSeg)
        {
            // rs counts steps around the tube's cross-section and ts counts steps around the main
            // ring.
            int rs = Mathf.Max(3, radialSeg);
            int ts = Mathf.Max(3, tubularSeg);
            MeshBuf g = new MeshBuf();
            int baseIdx = g.VertCount;
            // The grid has (rs+1)*(ts+1) vertices. The last row and column repeat the first at
            // angle TAU, which closes the seams by position, not by index.
            for (int j = 0; j <= rs; j++)
            {
                for (int i = 0; i <= ts; i++)
                {
                    double u = TAU * i / ts;
                    double v = TAU * j / rs;
                    // u sweeps the ring in the XY plane around the z axis, and v sweeps the tube,
                    // with z = tube*sin(v). For example, u=0 and v=0 give (radius+tube, 0, 0).
                    float cx = (float)((radius + tube * Math.Cos(v)) * Math.Cos(u));
                    float cy = (float)((radius + tube * Math.Cos(v)) * Math.Sin(u));
                    float cz = (float)(tube * Math.Sin(v));
                    g.Vert(cx, cy, cz);
                }
            }
            for (int j = 1; j <= rs; j++)
            {
                for (int i = 1; i <= ts; i++)
                {
                    // In each cell, a and d lie in row j and b and c in row j-1, at columns i-1
                    // and i. The two triangles share the b-d diagonal.
                    int a = baseIdx + (ts + 1) * j + i - 1;
                    int b = baseIdx + (ts + 1) * (j - 1) + i - 1;
                    int c = baseIdx + (ts + 1) * (j - 1) + i;
                    int d = baseIdx + (ts + 1) * j + i;
                    g.Tri(a, d, b);
                    g.Tri(b, d, c);
                }
            }
            return g;
        }

        // ------------------------------------------------------------------
        // CircleGeometry (filled disk, center + ring).
        // ------------------------------------------------------------------
        public static MeshBuf Circle(double r, int seg)
        {
            // The same minimum of 3 segments applies.
            int s = Mathf.Max(3, seg);
            MeshBuf g = new MeshBuf();
            // c is the centre index. Rim vertices follow at c+1 through c+1+s, which assumes Vert
            // hands out consecutive indices.
            int c = g.Vert(0, 0, 0);
            // i runs to s inclusive, so the last rim vertex repeats the first at angle TAU; s
            // segments use s+1 rim vertices.
            for (int i = 0; i <= s; i++)
            {
                g.Vert((float)(Math.Cos(TAU * i / s) * r), (float)(Math.Sin(TAU * i / s) * r), 0);
            }
            for (int i = 0; i < s; i++)
            {
                // Fan triangle i joins the centre to rim vertices i and i+1. The disk lies in z=0,
                // and its rim starts at (r,0,0).
                g.Tri(c, c + 1 + i, c + 2 + i);
            }
            return g;
        }

        // ------------------------------------------------------------------
        // PlaneGeometry (w x h in XY).
        // ------------------------------------------------------------------
        public static MeshBuf Plane(double w, double h)
        {
            MeshBuf g = new MeshBuf(4, 6);
            float hw = (float)(w * 0.5), hh = (float)(h * 0.5);
            // v0 is top-left, v1 top-right, v2 bottom-right and v3 bottom-left, centred on the
            // origin in z=0.
            int v0 = g.Vert(-hw, hh, 0);
            int v1 = g.Vert(hw, hh, 0);
            int v2 = g.Vert(hw, -hh, 0);
            int v3 = g.Vert(-hw, -hh, 0);
            // Both triangles share the v1-v3 diagonal.
            g.Tri(v0, v3, v1);
            g.Tri(v1, v3, v2);
            return g;
        }

        // ------------------------------------------------------------------
        // ExtrudeGeometry: triangles extruded along +Z from a (possibly holed)
        // 2D profile, with optional front/back beveling.
        // ------------------------------------------------------------------

        /// <summary>
        /// Extrudes a 2D profile along +Z. <paramref name="outer"/> is the outer
        /// contour; <paramref name="holes"/> are inner contours. Emits the back
        /// and front caps, the side walls and, when beveled, the bevel strips
        /// between the walls and the inset caps.
        /// </summary>
        public static MeshBuf Extrude(IList<Vector2> outer, IList<IList<Vector2>> holes, double depth,
            bool bevelEnabled = false, double bevelThickness = 0.0, double bevelSize = 0.0)
        {
            MeshBuf g = new MeshBuf();
            // A null outer contour, or one with fewer than 3 points, yields an empty buffer.
            if (outer == null || outer.Count < 3)
            {
                return g;
            }

            // After this, outer has a non-negative Area. It may be the caller's own list or a
            // reversed copy.
            outer = Ccw(outer);
            List<Vector2> flat = new List<Vector2>();
            // flat receives the merged outer-plus-holes polygon, and tris index into flat, not
            // into outer.
            List<int> tris = Triangulate(outer, holes, flat);

            float z0 = 0f;
            float z1 = (float)depth;
            // A bevel applies only when it is enabled and its size is above 0.0001; bevelThickness
            // alone has no effect.
            bool bevel = bevelEnabled && bevelSize > 0.0001;
            float bevThick = (float)bevelThickness;
            float bevSize = (float)bevelSize;

            // Pre-compute an inset version of the same ring + triangulation for
            // the beveled caps (the strip between wall edge and inset ring forms
            // the small bevel slope).
            List<Vector2> innerFlat = null;
            List<Vector2> innerRing = null;
            List<int> innerTris = null;
            if (bevel)
            {
                // The inset ring keeps the vertex count and order of outer, which AddBevelRing
                // relies on to pair vertices by index.
                innerRing = Inset(outer, bevSize);
                innerFlat = new List<Vector2>();
                innerTris = Triangulate(innerRing, holes, innerFlat);
            }

            // Back cap and front cap
            float capZ0 = bevel ? -bevThick : z0;
            // With a bevel, each cap moves out by bevelThickness while the walls stay in 0..depth.
            // For example, depth 1 with thickness 0.1 puts the caps at -0.1 and 1.1, and the caps
            // use the inset shape.
            float capZ1 = bevel ? (float)(z1 + bevThick) : z1;
            List<Vector2> capShape0 = bevel ? innerFlat : flat;
            List<int> capTris0 = bevel ? innerTris : tris;
            // The back cap at the lower z is emitted with reversed winding; the front cap keeps
            // the triangulation's order.
            AddCap(g, capShape0, capTris0, capZ0, false);
            AddCap(g, capShape0, capTris0, capZ1, true);

            // Side walls for the outer ring
            AddWalls(g, outer, z0, z1, false);
            // Side walls for each hole (face the other way)
            if (holes != null)
            {
                foreach (IList<Vector2> hole in holes)
                {
                    // Each hole passes through Ccw like outer does. The hole flag then reverses
                    // the wall winding, so these walls face into the hole.
                    AddWalls(g, Ccw(hole), z0, z1, true);
                }
            }

            // Bevel strips connecting outer ring, cap z and inset ring edges.
            if (bevel)
            {
                // Bevel strips are built only for the outer contour: the first joins outer at z0
                // to the inset ring at the back cap, and the second joins the inset ring at the
                // front cap to outer at z1.
                AddBevelRing(g, outer, innerRing, z0, capZ0);
                AddBevelRing(g, innerRing, outer, capZ1, (float)(z1));
            }
            return g;
        }

        static IList<Vector2> Ccw(IList<Vector2> ring)
        {
            // An Area of zero or more counts as CCW, and the same instance is returned. Otherwise
            // a reversed copy is returned, leaving the caller's list unchanged.
            if (Area(ring) >= 0) return ring;
            List<Vector2> r = new List<Vector2>(ring);
            r.Reverse();
            return r;
        }

        static void AddCap(MeshBuf g, List<Vector2> pts, List<int> tris, float z, bool front)
        {
            // Indices in tris are local to pts, so they are offset by the buffer's count from
            // before this cap's vertices are added.
            int baseIdx = g.VertCount;
            for (int i = 0; i < pts.Count; i++)
            {
                g.Vert(pts[i].x, pts[i].y, z);
            }
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                // The front cap keeps the order (i, i+1, i+2); the back cap swaps the last two so
                // it faces the opposite way.
                if (front)
                {
                    g.Tri(baseIdx + tris[i], baseIdx + tris[i + 1], baseIdx + tris[i + 2]);
                }
                else
                {
                    g.Tri(baseIdx + tris[i], baseIdx + tris[i + 2], baseIdx + tris[i + 1]);
                }
            }
        }

        static void AddWalls(MeshBuf g, IList<Vector2> ring, float z0, float z1, bool hole)
        {
            // Edge i runs from ring[i] to ring[(i+1)%n], so the last edge closes the loop back to
            // ring[0].
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[(i + 1) % n];
                // Each edge makes its own four Vert calls at z0 and z1, separate from the cap
                // vertices.
                int v0 = g.Vert(a.x, a.y, z0);
                int v1 = g.Vert(b.x, b.y, z0);
                int v2 = g.Vert(b.x, b.y, z1);
                int v3 = g.Vert(a.x, a.y, z1);
                // Hole walls reverse the triangle order relative to outer walls.
                if (hole)
                {
                    g.Tri(v0, v2, v1);
                    g.Tri(v0, v3, v2);
                }
                else
                {
                    g.Tri(v0, v1, v2);
                    g.Tri(v0, v2, v3);
                }
            }
        }

        static void AddBevelRing(MeshBuf g, IList<Vector2> outerRing, IList<Vector2> innerRing, float zOuter, float zInner)
        {
            // Vertex i of one ring is paired with vertex i of the other. Inset keeps count and
            // order, so both rings have the same length here.
            int n = Math.Min(outerRing.Count, innerRing.Count);
            for (int i = 0; i < n; i++)
            {
                Vector2 o0 = outerRing[i];
                Vector2 o1 = outerRing[(i + 1) % n];
                Vector2 i0 = innerRing[i];
                Vector2 i1 = innerRing[(i + 1) % n];
                int v0 = g.Vert(o0.x, o0.y, zOuter);
                int v1 = g.Vert(o1.x, o1.y, zOuter);
                int v2 = g.Vert(i1.x, i1.y, zInner);
                int v3 = g.Vert(i0.x, i0.y, zInner);
                // The quad o0, o1, i1, i0 is split along the o0-i1 diagonal.
                g.Tri(v0, v1, v2);
                g.Tri(v0, v2, v3);
            }
        }

        /// <summary>Inset a ring by `amt` world units toward its centroid.</summary>
        static List<Vector2> Inset(IList<Vector2> ring, float amt)
        {
            // The centre is the plain vertex average, not the area centroid, so closely spaced
            // vertices pull it toward their side of the ring.
            Vector2 c = Vector2.zero;
            for (int i = 0; i < ring.Count; i++)
            {
                c += ring[i];
            }
            c /= Math.Max(1, ring.Count);

            List<Vector2> outR = new List<Vector2>(ring.Count);
            for (int i = 0; i < ring.Count; i++)
            {
                Vector2 dir = ring[i] - c;
                float mag = dir.magnitude;
                // Each vertex moves straight toward the centre by amt, and the fraction it keeps
                // is floored at 0.02. At distance 1, amt 0.1 keeps 0.9 and amt 2 keeps 0.02. A
                // vertex sitting on the centre is left in place.
                float keep = mag > 1e-5f ? Mathf.Max(0.02f, (mag - amt) / mag) : 1f;
                outR.Add(c + dir * keep);
            }
            return outR;
        }

        // ------------------------------------------------------------------
        // Polygon triangulation (holes bridged into the outer shell, then
        // ear-clipping).
        // ------------------------------------------------------------------
        public static List<int> Triangulate(IList<Vector2> outer, IList<IList<Vector2>> holes, List<Vector2> flat)
        {
            // flat is cleared first, so it ends up holding exactly the polygon that the returned
            // indices refer to.
            flat.Clear();
            // Works on copies, so outer and the holes are not modified.
            List<Vector2> poly = new List<Vector2>(outer);

            // Ensure CCW winding for the outer polygon.
            if (Area(poly) < 0) poly.Reverse();

            if (holes != null)
            {
                List<List<Vector2>> sortedHoles = new List<List<Vector2>>();
                foreach (IList<Vector2> h in holes)
                {
                    List<Vector2> hole = new List<Vector2>(h);
                    // Holes are made clockwise, opposite to the outer ring, so that after bridging
                    // the merged boundary has each hole region outside it.
                    if (Area(hole) > 0) hole.Reverse(); // CW
                    sortedHoles.Add(hole);
                }

                // Bridge holes in order of decreasing max x.
                sortedHoles.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));
                foreach (List<Vector2> hole in sortedHoles)
                {
                    poly = BridgeHole(poly, hole);
                }
            }

            flat.AddRange(poly);
            // Indices are positions in flat. When there are holes, each bridge's endpoints appear
            // twice in flat, once on each side of the bridge.
            return EarClip(poly);
        }

        static float MaxX(List<Vector2> p)
        {
            // An empty list yields float.MinValue.
            float m = float.MinValue;
            for (int i = 0; i < p.Count; i++)
            {
                if (p[i].x > m) m = p[i].x;
            }
            return m;
        }

        static float Area(IList<Vector2> p)
        {
            float a = 0;
            // j trails i as the previous vertex and wraps from the last vertex to the first.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                a += (p[j].x + p[i].x) * (p[j].y - p[i].y);
            }
            // This is the trapezoid form of the shoelace formula, negated so that CCW rings come
            // out positive. The unit square (0,0),(1,0),(1,1),(0,1) gives +1, and its reverse
            // gives -1.
            return -a * 0.5f;
        }

        static List<Vector2> BridgeHole(List<Vector2> outer, List<Vector2> hole)
        {
            // Find hole vertex with max x.
            int hi = 0;
            // Picks the rightmost hole vertex; on ties the first one wins because the comparison
            // is strict.
            for (int i = 1; i < hole.Count; i++)
            {
                if (hole[i].x > hole[hi].x) hi = i;
            }
            Vector2 hmax = hole[hi];

            // Find the nearest outer vertex to the right of hmax (simple scan).
            int oi = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < outer.Count; i++)
            {
                Vector2 v = outer[i];
                // Only outer vertices at or to the right of hmax are candidates, and the nearest
                // by squared distance is kept.
                if (v.x < hmax.x) continue;
                float d = (v - hmax).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    oi = i;
                }
            }
            // If no outer vertex lies at or to the right of hmax, bestDist is still
            // float.MaxValue, and the nearest vertex on any side is used.
            if (oi < 0)
            {
                // Fall back to nearest vertex irrespective of side.
                for (int i = 0; i < outer.Count; i++)
                {
                    float d = (outer[i] - hmax).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        oi = i;
                    }
                }
            }

            // Splice: outer[0..oi], hole starting at hi all the way round, hole[hi], outer[oi..end].
            List<Vector2> merged = new List<Vector2>(outer.Count + hole.Count + 2);
            // The splice takes outer up to oi, the full hole loop starting at hi, hmax again, then
            // outer from oi again. The repeated hmax and outer[oi] form the two sides of a
            // zero-width bridge. An outer ring of 4 and a hole of 3 give 9 points.
            for (int i = 0; i <= oi; i++) merged.Add(outer[i]);
            for (int i = 0; i < hole.Count; i++) merged.Add(hole[(hi + i) % hole.Count]);
            merged.Add(hole[hi]);
            for (int i = oi; i < outer.Count; i++) merged.Add(outer[i]);
            return merged;
        }

        /// <summary>Vertices must be in CCW order for this clipper to work.</summary>
        static List<int> EarClip(List<Vector2> poly)
        {
            // (n-2)*3 is the index count of a full triangulation of n points.
            List<int> tris = new List<int>(Math.Max(3, (poly.Count - 2) * 3));
            int n = poly.Count;
            if (n < 3) return tris;

            List<int> idx = new List<int>(n);
            for (int i = 0; i < n; i++) idx.Add(i);

            // guard limits the number of outer passes. Each successful pass removes one vertex, so
            // a polygon that clips cleanly needs only n-3 passes.
            int guard = n * n + 16;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool earFound = false;
                // Each pass takes the first ear found: a strictly convex corner whose triangle
                // contains no other remaining vertex.
                for (int k = 0; k < idx.Count; k++)
                {
                    int iPrev = idx[(k + idx.Count - 1) % idx.Count];
                    int iCur = idx[k];
                    int iNext = idx[(k + 1) % idx.Count];
                    Vector2 a = poly[iPrev];
                    Vector2 b = poly[iCur];
                    Vector2 c = poly[iNext];

                    // This is the z component of (b-a)x(c-a). Positive means a left turn in a CCW
                    // polygon, so reflex corners and near-collinear corners (up to 1e-9) are
                    // skipped.
                    if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) <= 1e-9f)
                    {
                        continue; // not a convex vertex in CCW polygon
                    }

                    bool inside = false;
                    for (int j = 0; j < idx.Count; j++)
                    {
                        int p = idx[j];
                        // Points are excluded by index only. A different index at the same
                        // position as a corner is still tested, and because PointInTri counts
                        // boundary points, it blocks the ear.
                        if (p == iPrev || p == iCur || p == iNext) continue;
                        Vector2 pt = poly[p];
                        if (PointInTri(pt, a, b, c))
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (inside) continue;

                    // The ear is emitted in polygon order prev, cur, next, and then its tip is
                    // removed. For the square [0,1,2,3], the first ear is (3,0,1), and the
                    // remaining (1,2,3) becomes the final triangle.
                    tris.Add(iPrev);
                    tris.Add(iCur);
                    tris.Add(iNext);
                    idx.RemoveAt(k);
                    earFound = true;
                    break;
                }
                // If a full scan finds no ear, the loop stops, and whatever remains is fanned
                // below.
                if (!earFound) break; // Bail out on self-intersecting input.
            }

            // The last three vertices form the final triangle.
            if (idx.Count == 3)
            {
                tris.Add(idx[0]);
                tris.Add(idx[1]);
                tris.Add(idx[2]);
            }
            else if (idx.Count > 3)
            {
                // Fan triangulation fallback for degenerate cases.
                for (int i = 1; i + 1 < idx.Count; i++)
                {
                    // Fans from idx[0] over the remaining vertices, giving idx.Count-2 triangles
                    // whatever the shape.
                    tris.Add(idx[0]);
                    tris.Add(idx[i]);
                    tris.Add(idx[i + 1]);
                }
            }
            return tris;
        }

        static bool PointInTri(in Vector2 p, in Vector2 a, in Vector2 b, in Vector2 c)
        {
            // Each d is a side test against one edge. The point counts as inside unless the signs
            // disagree, so points on an edge or corner return true.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = (d1 < 0) || (d2 < 0) || (d3 < 0);
            bool hasPos = (d1 > 0) || (d2 > 0) || (d3 > 0);
            return !(hasNeg && hasPos);
        }

        // ------------------------------------------------------------------
        // TubeGeometry: extrude a circle along a Catmull-Rom curve.
        // ------------------------------------------------------------------
        public static MeshBuf Tube(IList<Vector3> pts, int tubularSeg, double radius, int radialSeg)
        {
            MeshBuf g = new MeshBuf();
            // For null or fewer than 2 points, a small 0.05 cube is returned instead of a tube.
            if (pts == null || pts.Count < 2)
            {
                return Box(0.05, 0.05, 0.05);
            }

            // segs+1 rings are sampled at t = i/segs along the curve.
            int segs = Mathf.Max(2, tubularSeg);
            int rs = Mathf.Max(3, radialSeg);

            Vector3[] frames = new Vector3[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                // t=0 and t=1 land on the first and last control points, because CatmullRom passes
                // through its control points.
                double t = (double)i / segs;
                frames[i] = CatmullRom(pts, t);
            }

            // Compute consistent Frenet-ish frames down the curve.
            Vector3 prevB = Vector3.zero;
            Vector3[][] rings = new Vector3[segs + 1][];
            for (int i = 0; i <= segs; i++)
            {
                // The tangent is the backward difference to the previous sample (the forward
                // difference for the first sample). Repeated samples fall back to +z.
                Vector3 tangent = (i == 0)
                    ? (frames[1] - frames[0])
                    : (frames[i] - frames[i - 1]);
                if (tangent.sqrMagnitude < 1e-10f) tangent = Vector3.forward;
                tangent.Normalize();

                Vector3 normal;
                if (i == 0)
                {
                    // The first normal is the tangent crossed with a reference axis. +x replaces
                    // +y when the tangent is within about 26 degrees of vertical, so the cross
                    // product does not vanish.
                    Vector3 up = (Mathf.Abs(tangent.y) > 0.9f) ? Vector3.right : Vector3.up;
                    normal = Vector3.Cross(tangent, up).normalized;
                }
                else
                {
                    // Each later normal is the previous ring's normal (held in prevB) with its
                    // tangent component removed, which keeps successive rings from spinning around
                    // the curve. If nothing is left, the cross product with +y is used.
                    normal = prevB - tangent * Vector3.Dot(prevB, tangent);
                    normal = (normal.sqrMagnitude > 1e-10f) ? normal.normalized : Vector3.Cross(tangent, Vector3.up).normalized;
                }
                prevB = normal;
                // bi completes the frame. Ring point j sits at angle TAU*j/rs in the normal/bi
                // plane, at distance radius from the sample.
                Vector3 bi = Vector3.Cross(tangent, normal).normalized;

                Vector3[] ring = new Vector3[rs];
                for (int j = 0; j < rs; j++)
                {
                    double rv = TAU * j / rs;
                    ring[j] = frames[i] + (normal * (float)(Math.Cos(rv) * radius) + bi * (float)(Math.Sin(rv) * radius));
                }
                rings[i] = ring;
            }

            // Quads join ring i to ring i+1, with j1 wrapping to 0, and the ends are left open.
            // Each quad makes its own four Vert calls, for segs*rs*4 in total.
            for (int i = 0; i < segs; i++)
            {
                for (int j = 0; j < rs; j++)
                {
                    int j1 = (j + 1) % rs;
                    AddQuad(g, rings[i][j], rings[i][j1], rings[i + 1][j1], rings[i + 1][j]);
                }
            }
            return g;
        }

        /// <summary>Catmull-Rom interpolation along the supplied control polyline.</summary>
        public static Vector3 CatmullRom(IList<Vector3> p, double t)
        {
            int n = p.Count;
            // A single control point is returned for any t.
            if (n == 1) return p[0];

            // t in 0..1 maps across the n-1 spans. t=1 gives u=n-1, which is clamped to the last
            // span with frac 1. Example: n=4 and t=0.5 give u=1.5, span 1 and frac 0.5, using p[0]
            // through p[3].
            double u = t * (n - 1);
            int iSeg = (int)Math.Floor(u);
            if (iSeg >= n - 1) iSeg = n - 2;
            double frac = u - iSeg;

            // At the ends, the missing neighbour is replaced by the endpoint itself.
            Vector3 p0 = p[Math.Max(0, iSeg - 1)];
            Vector3 p1 = p[iSeg];
            Vector3 p2 = p[iSeg + 1];
            Vector3 p3 = p[Math.Min(n - 1, iSeg + 2)];

            float f = (float)frac;
            float f2 = f * f;
            float f3 = f2 * f;
            // This is the uniform Catmull-Rom blend: frac 0 returns p1 and frac 1 returns p2, so
            // the curve passes through every control point.
            return 0.5f * (2f * p1
                + (-p0 + p2) * f
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * f2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * f3);
        }

    }
}
