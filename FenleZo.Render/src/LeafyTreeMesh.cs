/*
 * Builds a deterministic low-poly tree mesh from a seed. Build runs a seeded walk to make the
 * trunk spine, sweeps it into a shaded tube, and adds cylinder braces and twigs. It then scatters
 * leaf cards over sphere-shaped canopy blobs. Every piece appends vertices to the static
 * per-vertex lists. FinishGeometry lifts the result above y = 0, and ToMesh turns the lists into
 * one non-indexed triangle mesh and empties them. Because these lists are shared, each Build must
 * finish before the next one starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;

namespace FenleZo.Render
{
    // Leafy tree mesh: seeded trunk spine swept into a tube, branch braces and twigs
    // as cylinders, leaf cards on canopy blobs, then grounding AO and one mesh.
    public static class LeafyTreeMesh
    {
        // UV pointing at the opaque part of the leaf texture.
        private const float LEAF_TEX_OPAQUE_UV = 0.03f;

        // Shared accumulators, filled sequentially; `ToMesh` reads & clears them.
        private static readonly List<Vector3> _pos = new List<Vector3>(32768);
        /// <summary>
        /// These lists stay parallel to _pos, holding one entry per vertex. Each triangle is three
        /// consecutive vertices.
        /// </summary>
        private static readonly List<Vector3> _nrm = new List<Vector3>(32768);
        private static readonly List<Color> _col = new List<Color>(32768);
        private static readonly List<Vector2> _uv0 = new List<Vector2>(32768);
        private static readonly List<Vector2> _uv1 = new List<Vector2>(32768);
        private static readonly List<Vector3> _uv2 = new List<Vector3>(32768);
        private static readonly List<Vector2> _uv3 = new List<Vector2>(32768);
        /// <summary>
        /// Reused by every PushCyl call; it is cleared before each cylinder is built.
        /// </summary>
        private static readonly GeoSoup _cylScratch = new GeoSoup();
        /// <summary>
        /// The 8-bit copy of _col that ToMesh builds just before upload.
        /// </summary>
        private static readonly List<Color32> _col32 = new List<Color32>(32768);

        /// <summary>Builds the whole tree (trunk, branches, twigs, leaves) into one mesh.</summary>
        public static Mesh Build(in LPTreeColors colors, int seed, bool conifer,
                                 int leafHexOverride, float leafMul, string name, bool evergreen = false)
        {
            // Two streams: O only feeds twig shapes, so changing twig draws does not move the
            // trunk, canopy or leaf layout drawn from P.
            Mulberry32 P = Rng.Mulberry((uint)seed);
            Mulberry32 O = Rng.Mulberry((uint)(seed ^ 23505));
            // This becomes the alpha of every leaf vertex colour: 0 for conifers or evergreens, 1
            // otherwise.
            float leafSeasonA = conifer || evergreen ? 0f : 1f;
            Clear();

            // A negative override means the palette's leaf colour is used.
            int leafHex = leafHexOverride >= 0 ? leafHexOverride : colors.Leaf;

            float canopyR = conifer ? 0.85f + (float)P.NextDouble() * 0.2f : 1.5f + (float)P.NextDouble() * 0.5f;
            float hostH = (conifer ? 2.8f : 2.4f) + (float)P.NextDouble() * 0.9f;
            // xRef is an estimated tree height used to normalise uv1.y. For example, a deciduous
            // tree with hostH 3 and canopyR 1.8 gives xRef = 3 + 1.8 × 1.4 = 5.52 and hostBase =
            // 1.65.
            float xRef = hostH + canopyR * (conifer ? 2f : 1.4f);
            float hostBase = hostH * (conifer ? 0.34f : 0.55f);

            // Trunk spine: a seeded random walk with linear taper.
            int nSeg = conifer ? 3 : 3 + (int)((float)P.NextDouble() * 2f);
            float sh = hostH / nSeg;
            float rBase = conifer ? 0.24f : 0.28f, rTip = 0.11f;
            float sway = conifer ? 0.14f : 0.55f;
            var spine = new List<Vector3>(nSeg + 1) { Vector3.zero };
            var radii = new List<float> { rBase };
            float x = 0f, y = 0f, z = 0f;
            for (int i = 0; i < nSeg; i++)
            {
                float bx = ((float)P.NextDouble() - 0.5f) * sway;
                float bz = ((float)P.NextDouble() - 0.5f) * sway;
                // The vertical part of each step is at least √0.5 of the segment length. With
                // these sway values, bx² + bz² never exceeds 0.152, so the clamp never actually
                // applies.
                float by = MathF.Sqrt(MathF.Max(0.5f, 1f - bx * bx - bz * bz));
                float nx = x + bx * sh, ny = y + by * sh, nz = z + bz * sh;
                spine.Add(new Vector3(nx, ny, nz));
                // The radius tapers linearly by segment index. For nSeg = 3 the radii are 0.28,
                // 0.223, 0.167 and 0.11.
                radii.Add(rBase + (rTip - rBase) * ((i + 1f) / nSeg));
                x = nx;
                y = ny;
                z = nz;
            }
            // The tube carries its own per-vertex colours, so PushGeo uses those, and barkJit 0
            // adds no noise.
            PushGeo(BuildTrunkTube(spine, radii, 12, colors.Trunk, seed), colors.Trunk, 0f, xRef);

            // Canopy attach point + per-host branch anchor table.
            float ax = x, ay = y, az = z;
            // Each entry holds a branch pivot in xyz and a canopy radius in w; these are appended
            // as extra leaf blobs later.
            var anchors = new List<Vector4>(4);

            // Deciduous: scaffold branch braces + twig pops.
            int nBranch = conifer ? 0 : 2 + (int)((float)P.NextDouble() * 3f);
            for (int fi = 0; fi < nBranch; fi++)
            {
                // The brace starts at a spine point floor((0.5..0.95) × nSeg), clamped to 1..nSeg.
                // For example, nSeg 4 with a draw of 0.2 gives floor(2.8) = 2.
                int hostSeg = Math.Min(spine.Count - 1, Math.Max(1, Mathf.FloorToInt((0.5f + (float)P.NextDouble() * 0.45f) * nSeg)));
                Vector3 hp = spine[hostSeg];
                float fx = hp.x, fy = hp.y, fz = hp.z;
                float ang = (float)P.NextDouble() * MathF.PI * 2f;
                float reach = hostH * (0.2f + (float)P.NextDouble() * 0.2f);
                float piv = fx + MathF.Cos(ang) * reach * 0.85f;
                float rise = reach * (0.45f + (float)P.NextDouble() * 0.4f);
                float pivY = fy + rise, pivZ = fz + MathF.Sin(ang) * reach * 0.85f;
                float midX = (fx + piv) / 2f + ((float)P.NextDouble() - 0.5f) * 0.22f;
                float midY = (fy + pivY) / 2f + 0.12f;
                float midZ = (fz + pivZ) / 2f + ((float)P.NextDouble() - 0.5f) * 0.22f;
                // Each brace is two tapered cylinders meeting at a jittered midpoint lifted 0.12
                // above the straight line.
                PushCyl(fx, fy, fz, midX, midY, midZ, 0.1f + (float)P.NextDouble() * 0.04f, 0.07f, colors.Trunk, 0.2f, xRef, 7);
                PushCyl(midX, midY, midZ, piv, pivY, pivZ, 0.07f, 0.045f, colors.Trunk, 0.2f, xRef, 7);
                float hostR = canopyR * (0.42f + (float)P.NextDouble() * 0.22f);
                anchors.Add(new Vector4(piv, pivY, pivZ, hostR));
                // The two twigs fan 0.75 rad either side of the branch heading and use the O
                // stream.
                PushTwig(ref O, piv, pivY, pivZ, ang - 0.75f, hostR, colors.Trunk, xRef);
                PushTwig(ref O, piv, pivY, pivZ, ang + 0.75f, hostR, colors.Trunk, xRef);
            }
            // Compact trunk-top twigs (deciduous only).
            if (!conifer)
            {
                for (int k = 0; k < 3; k++)
                {
                    // Three twigs, roughly a third of a turn apart, each with up to 0.28 turn of
                    // jitter.
                    float ang = (k / 3f + (float)O.NextDouble() * 0.28f) * MathF.PI * 2f;
                    PushTwig(ref O, ax, ay, az, ang, canopyR * 0.6f, colors.Trunk, xRef);
                }
            }

            // Canopy blobs.
            float canopyBottomY = ay + (conifer ? canopyR * 1.2f : -canopyR * 0.18f);
            // The first blob sits above the trunk top for conifers, or sinks slightly into it for
            // deciduous trees.
            var blobs = new List<Vector4> { new Vector4(ax, canopyBottomY, az, canopyR) };
            // nTiers counts that first blob, which is why the loop below starts at 1.
            int nTiers = conifer ? 3 : 6 + (int)((float)P.NextDouble() * 2f);
            for (int ti = 1; ti < nTiers; ti++)
            {
                if (conifer)
                {
                    float ang = (float)P.NextDouble() * MathF.PI * 2f;
                    float off = canopyR * (0.3f + (float)P.NextDouble() * 0.45f);
                    // Each conifer tier sits 0.7 × canopyR lower than the previous one, so the
                    // tiers stack downward.
                    blobs.Add(new Vector4(ax + MathF.Cos(ang) * off, ay + canopyR * 1.2f - ti * canopyR * 0.7f,
                                          az + MathF.Sin(ang) * off, canopyR * (0.5f + (float)P.NextDouble() * 0.35f)));
                }
                else
                {
                    float frt = 0.6f + (float)P.NextDouble() * 0.38f;
                    // The blob is centred near a spine point 60–98% of the way up, rounded and
                    // kept at index 1 or higher.
                    int segI = Math.Min(spine.Count - 1, Math.Max(1, MathJs.RoundI(frt * (spine.Count - 1))));
                    Vector3 s = spine[segI];
                    float ang = (float)P.NextDouble() * MathF.PI * 2f;
                    float off = canopyR * (0.14f + (float)P.NextDouble() * 0.28f);
                    // dropY ranges from −0.14 to +0.36 × canopyR, so most blobs are raised.
                    float dropY = ((float)P.NextDouble() - 0.28f) * canopyR * 0.5f;
                    blobs.Add(new Vector4(s.x + MathF.Cos(ang) * off, s.y + dropY,
                                          s.z + MathF.Sin(ang) * off, canopyR * (0.55f + (float)P.NextDouble() * 0.35f)));
                }
            }
            // Branch-anchored blobs continue the SAME leaf draw sequence.
            for (int ai = 0; ai < anchors.Count; ai++) blobs.Add(anchors[ai]);

            // The leaf cut-off height passed here is hostBase, not the blob bottom. P continues
            // from every draw above, so any change upstream reshuffles all leaves.
            BuildLeaves(ref P, blobs, leafHex, leafMul, hostBase, xRef, conifer, leafSeasonA);

            // ── Grounding AO & pivot ─────────────────────────────────────────────
            FinishGeometry(0.62f, 1f, 0f);
            return ToMesh(name);
        }

        /// <summary>
        /// The twig extends from the origin along ang. Its horizontal reach is 0.78 of reach, and
        /// its height gain is reach × 0.55..1.0. It uses a five-sided cylinder tapering from 0.048
        /// to 0.02.
        /// </summary>
        private static void PushTwig(ref Mulberry32 P, float ox, float oy, float oz,
                                     float ang, float hostR, int trunkHex, float estTop)
        {
            float reach = hostR * (0.55f + (float)P.NextDouble() * 0.35f);
            float rise = 0.55f + (float)P.NextDouble() * 0.45f;
            float fx = ox + MathF.Cos(ang) * reach * 0.78f;
            float fy = oy + reach * rise, fz = oz + MathF.Sin(ang) * reach * 0.78f;
            PushCyl(ox, oy, oz, fx, fy, fz, 0.048f, 0.02f, trunkHex, 0.2f, estTop, 5);
        }

        // ── Leaves: cards on the canopy shell ────────────────────────────────────
        private static void BuildLeaves(ref Mulberry32 P, List<Vector4> blobs, int leafHex, float leafMul,
                                        float canopyBottomY, float estTop, bool conifer, float leafSeasonA)
        {
            var up = Vector3.up;
            Vector3 n = Vector3.zero, right = Vector3.zero, fwd = Vector3.zero;
            Vector3 tFwd = Vector3.zero, tDown = Vector3.zero;
            Vector3 tGrav = Vector3.zero, stem = Vector3.zero, tMid = Vector3.zero;
            // Unpacks a 0xRRGGBB integer into 0..1 channels.
            float baseR = ((leafHex >> 16) & 255) / 255f;
            float baseG = ((leafHex >> 8) & 255) / 255f;
            float baseB = (leafHex & 255) / 255f;
            // True when green is strictly the largest channel. It changes how the tint branches
            // below shift green and blue.
            bool warm = baseG > baseR && baseG > baseB;
            float lr = baseR, lgc = baseG, lbc = baseB; // hoisted per-card (assigned before read)
            var rows0 = new Vector3[3];
            var rows1 = new Vector3[3];
            var rowHW = new float[3];
            var rowG = new float[3];

            for (int b = 0; b < blobs.Count; b++)
            {
                Vector4 c = blobs[b];
                float cx = c.x, cy = c.y, cz = c.z, r = c.w;
                // Leaf count grows with blob radius. For example, r = 1.8 with leafMul 1 gives
                // round(351) = 351 cards; the minimum is 3.
                int count = Math.Max(3, MathJs.RoundI((170f * r + 45f) * leafMul));
                for (int i = 0; i < count; i++)
                {
                    float u1 = (float)P.NextDouble() * MathF.PI * 2f;
                    // Uses a uniform height and a uniform angle, which gives a uniformly
                    // distributed direction on the unit sphere.
                    float uz = 1f - 2f * (float)P.NextDouble();
                    float ut = MathF.Sqrt(MathF.Max(0f, 1f - uz * uz));
                    n = new Vector3(MathF.Cos(u1) * ut, uz, MathF.Sin(u1) * ut).normalized;
                    float radial = 0.55f + (float)P.NextDouble() * 0.35f;
                    stem = new Vector3(cx + n.x * r * radial, cy + n.y * r * radial, cz + n.z * r * radial);
                    // A skipped card consumes fewer draws than a kept one, so the cut-off height
                    // also changes every later card.
                    if (stem.y < canopyBottomY) continue; // keep the open underside open
                    // Tangent basis anchored to world +Y: tDown = up projected off n.
                    tDown = up - n * Vector3.Dot(n, up);
                    // When n is almost vertical, projecting up off n leaves almost nothing, so
                    // world +X projected off n is used instead.
                    if (tDown.sqrMagnitude < 1e-4f) tDown = new Vector3(1f, 0f, 0f) - n * n.x;
                    tDown.Normalize();
                    tFwd = Vector3.Cross(n, tDown).normalized;
                    float a0 = (float)P.NextDouble() * MathF.PI * 2f;
                    float cs = MathF.Cos(a0), sn = MathF.Sin(a0);
                    // Rotates the tangent basis by a0; right and fwd stay orthogonal, since their
                    // dot product is cs·sn − sn·cs = 0.
                    right = tDown * cs + tFwd * sn;
                    fwd   = tDown * sn + tFwd * -cs;
                    // The leaf axis points partly out of the surface and mostly along right.
                    tGrav = (n * 0.45f + right * 0.9f).normalized;
                    float elen = r * (0.55f + (float)P.NextDouble() * 0.35f) * 0.66f;
                    float hw   = elen * (0.55f + (float)P.NextDouble() * 0.2f);
                    float droop = elen * (0.16f + (float)P.NextDouble() * 0.14f);
                    // This draw is discarded, but removing it would shift every later value drawn
                    // from P.
                    P.NextDouble();
                    // Per-leaf shade.
                    float shade = 0.9f + (float)P.NextDouble() * 0.18f;
                    float pickr = (float)P.NextDouble();
                    // Splits cards by pickr: about 35% shift toward red and away from blue, by at
                    // most p = 0.315; 10% get a small brightening; the rest keep the base colour.
                    if (pickr > 0.65f)
                    {
                        float p = (pickr - 0.65f) * 0.9f;
                        lr = MathF.Min(1f, baseR + p * 0.16f);
                        lgc = warm ? MathF.Min(1f, baseG + p * 0.05f) : baseG;
                        lbc = MathF.Max(0f, baseB - p * 0.13f);
                    }
                    else if (pickr < 0.10f)
                    {
                        lr = MathF.Min(1f, baseR + 0.07f);
                        lgc = MathF.Min(1f, baseG + LEAF_TEX_OPAQUE_UV);
                        lbc = MathF.Min(1f, baseB + (warm ? 0f : 0.05f));
                    }
                    else
                    {
                        lr = baseR;
                        lgc = baseG;
                        lbc = baseB;
                    }
                    // 3 bands, one QUAD (2 tris) per adjacent ring pair.
                    for (int row = 0; row < 3; row++)
                    {
                        // The rows sit at t = 0, 0.5 and 1. The centre moves along tGrav and sags
                        // along −n quadratically, while the half width narrows to 85% at the tip.
                        float t = row * 0.5f;
                        tMid = stem + tGrav * (elen * t) + n * (-droop * t * t);
                        float hwR = hw * 0.5f * (1f - t * 0.15f);
                        rows0[row] = tMid + fwd * (-hwR);
                        rows1[row] = tMid + fwd * hwR;
                    }
                    // Card offsets about the anchor (= stem), rotated by the leaf angle.
                    float cla = MathF.Cos(a0), sla = MathF.Sin(a0);
                    // Emits two triangles: (left a, right a, right b) and (left a, right b, left
                    // b). u is 0.12 on the left edge and 0.95 on the right, and tv runs along the
                    // leaf.
                    void Quad(int a, int b)
                    {
                        float t0 = a * 0.5f, t1 = b * 0.5f;
                        PushLeafVert(rows0[a], 0.12f, t0, shade, stem, CardOf(a, -1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                        PushLeafVert(rows1[a], 0.95f, t0, shade, stem, CardOf(a, 1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                        PushLeafVert(rows1[b], 0.95f, t1, shade, stem, CardOf(b, 1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                        PushLeafVert(rows0[a], 0.12f, t0, shade, stem, CardOf(a, -1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                        PushLeafVert(rows1[b], 0.95f, t1, shade, stem, CardOf(b, 1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                        PushLeafVert(rows0[b], 0.12f, t1, shade, stem, CardOf(b, -1f), n, lr, lgc, lbc, estTop, leafSeasonA);
                    }
                    // Rotates the unrotated card offset (half width, distance along the leaf) by
                    // the leaf angle a0.
                    Vector2 CardOf(int ri, float side)
                    {
                        float lx = side * rowHW[ri], ly = rowG[ri]; // ly: 0 (root) → elen (tip)
                        return new Vector2(lx * cla - ly * sla, lx * sla + ly * cla);
                    }
                    // These arrays must be filled before Quad runs, because CardOf reads them
                    // through the closure.
                    rowHW[0] = hw * 0.5f;          rowHW[1] = hw * 0.5f * 0.925f; rowHW[2] = hw * 0.5f * 0.85f;
                    rowG[0] = 0f;                  rowG[1] = elen * 0.5f;         rowG[2] = elen;
                    Quad(0, 1);                    Quad(1, 2);
                }
            }
        }

        /// <summary>Leaf vertex: tinted colour with season alpha; `uv1` carries
        /// (tV, relative height), `uv2` the anchor and `uv3` the card offset.</summary>
        private static void PushLeafVert(in Vector3 P, float u, float tv, float shade, in Vector3 anchor, in Vector2 card,
                             in Vector3 nrm, float lr, float lgc, float lbc, float estTop, float seasonA)
        {
            // Appends one entry to each of the seven per-vertex lists, which keeps them parallel.
            _pos.Add(P);
            _nrm.Add(nrm);
            _col.Add(new Color(MathF.Min(1f, lr * shade), MathF.Min(1f, lgc * shade), MathF.Min(1f, lbc * shade), seasonA));
            // Relative height, e.g. y 2.76 with estTop 5.52 gives 0.5. Values above estTop clamp
            // to 1.
            _uv1.Add(new Vector2(tv, Mathf.Clamp01(P.y / estTop)));
            // Maps tv in 0..1 onto v in 0.05..0.98.
            _uv0.Add(new Vector2(u, 0.05f + tv * 0.93f));
            _uv2.Add(anchor);
            _uv3.Add(card);
        }

        // ── Geometry helpers ─────────────────────────────────────────────────────
        private static void PushGeo(GeoSoup geo, int hex, float barkJit, float estTop)
        {
            // The base colour is unpacked once. The r, g and b variables carry over between loop
            // iterations.
            int rr = (hex >> 16) & 255, gg = (hex >> 8) & 255, bb = hex & 255;
            float r = rr / 255f, g = gg / 255f, b = bb / 255f;
            for (int i = 0; i < geo.Count; i++)
            {
                if (geo.HasColor) { Color lin = geo.Col[i]; r = lin.r; g = lin.g; b = lin.b; }
                else if (barkJit > 0f && i % 3 == 0)
                {
                    // Bark noise (non-colour builds), identical hash → identical shade.
                    double hh = Math.Abs(Math.Sin(i * 12.9898 + 78.233) * 43758.5453) % 1;
                    double nn = (hh - 0.5) * barkJit;
                    // Low hash values are darkened further and high ones brightened; the
                    // multiplier below never drops under 0.5.
                    if (hh < 0.18) nn -= barkJit * 1.1;
                    else if (hh > 0.9) nn += barkJit * 0.5;
                    double mul = Math.Max(0.5, 1 + nn);
                    r = MathF.Min(1f, (float)(rr * mul / 255.0));
                    g = MathF.Min(1f, (float)(gg * mul / 255.0));
                    b = MathF.Min(1f, (float)(bb * mul / 255.0));
                }
                Vector3 p = geo.Pos[i];
                _pos.Add(p);
                // Falls back to +Y when the soup has no normal for each vertex.
                _nrm.Add(geo.Nrm.Count == geo.Count ? geo.Nrm[i] : Vector3.up);
                // Wood vertices get alpha 0, a zero card offset, their own position as anchor, and
                // the fixed uv0 point below.
                _col.Add(new Color(r, g, b, 0f));
                _uv1.Add(new Vector2(0f, Mathf.Clamp01(p.y / estTop)));
                _uv0.Add(new Vector2(LEAF_TEX_OPAQUE_UV, LEAF_TEX_OPAQUE_UV));
                _uv2.Add(p);
                _uv3.Add(Vector2.zero);
            }
        }

        private static void PushCyl(float ax, float ay, float az, float bx, float by, float bz,
                                    float r0, float r1, int hex, float barkJit, float estTop,
                                    int sides = 7)
        {
            float dx = bx - ax, dy = by - ay, dz = bz - az;
            float len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // Skips segments that are too short to give a direction.
            if (len < 1e-4f) return;
            _cylScratch.Clear();
            PropPrimitives.AppendCylinder(_cylScratch, r1, r0, len, sides);
            // Shifted up by half its length, then turned from +Y onto the a→b direction and moved
            // to start at a.
            _cylScratch.Translate(new Vector3(0f, len * 0.5f, 0f));
            var q = Quaternion.FromToRotation(Vector3.up, new Vector3(dx / len, dy / len, dz / len));
            _cylScratch.RotateTranslate(q, new Vector3(ax, ay, az));
            PushGeo(_cylScratch, hex, barkJit, estTop);
        }

        /// <summary>Catmull-rom smoothed trunk tube with per-vertex shading baked into
        /// the soup's `Col`.</summary>
        private static GeoSoup BuildTrunkTube(List<Vector3> spine, List<float> radii, int sides, int hex, int seed)
        {
            // Three samples per spine segment, plus the endpoint on the last segment. For example,
            // 4 spine points give 3 × 3 + 1 = 10 rings.
            const int sub = 3;
            int n = spine.Count;
            var pts = new List<Vector3>((n - 1) * sub + 1);
            var rs = new List<float>((n - 1) * sub + 1);
            for (int i = 0; i < n - 1; i++)
            {
                // Clamping the neighbour indices repeats the end points as their own outer control
                // points.
                Vector3 p0 = spine[Mathf.Max(0, i - 1)], p1 = spine[i],
                        p2 = spine[i + 1], p3 = spine[Mathf.Min(n - 1, i + 2)];
                int steps = i == n - 2 ? sub + 1 : sub;
                for (int st = 0; st < steps; st++)
                {
                    float t = st / (float)sub;
                    pts.Add(new Vector3(Cr1(p0.x, p1.x, p2.x, p3.x, t), Cr1(p0.y, p1.y, p2.y, p3.y, t), Cr1(p0.z, p1.z, p2.z, p3.z, t)));
                    rs.Add(radii[i] + (radii[i + 1] - radii[i]) * t);
                }
            }
            int nS = pts.Count;
            var rv = new Vector3[nS][];
            var rsh = new float[nS][];
            for (int i = 0; i < nS; i++)
            {
                Vector3 centre = pts[Mathf.Max(0, i - 1)];
                // The ring direction runs from the previous sample to the next one, and is
                // one-sided at either end.
                Vector3 dir = pts[Mathf.Min(nS - 1, i + 1)] - centre;
                if (dir.sqrMagnitude < 1e-8f) dir = Vector3.up;
                dir.Normalize();
                // The helper axis switches away from X when dir is nearly along X, so the cross
                // products do not collapse.
                Vector3 w = Mathf.Abs(dir.x) > 0.9f ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f);
                Vector3 u = Vector3.Cross(w, dir).normalized;
                Vector3 v = Vector3.Cross(dir, u).normalized;
                Vector3 Ci = pts[i];
                float ri = rs[i];
                float hz = Ci.y;
                // The lobe phase varies with height and seed, so the bark pattern twists up the
                // trunk.
                float lob = MathF.Sin(hz * 1.7f + seed) * 0.9f;
                rv[i] = new Vector3[sides];
                rsh[i] = new float[sides];
                for (int k = 0; k < sides; k++)
                {
                    float ang = k / (float)sides * MathF.PI * 2f;
                    float gx = MathF.Abs(MathF.Sin(ang * (sides / 2.6f) + lob));
                    float gb = MathF.Abs(MathF.Sin(ang * (sides / 1.3f) + lob * 1.7f + hz * 2.3f));
                    // Radial swell from the lobe pattern, with grooves pulled in.
                    float swell = (gx - 0.5f) * ri * 0.12f;
                    if (gx < 0.18f) swell -= ri * 0.17f;
                    // Grooves can pull the radius in, but never below 56% of the ring radius.
                    float rr2 = MathF.Max(ri * 0.56f, ri + swell);
                    float c = MathF.Cos(ang), s = MathF.Sin(ang);
                    rv[i][k] = new Vector3(
                        Ci.x + (u.x * c + v.x * s) * rr2,
                        Ci.y + (u.y * c + v.y * s) * rr2,
                        Ci.z + (u.z * c + v.z * s) * rr2);
                    // Per-vertex shade, darker in grooves.
                    float rootA = gx < 0.5f ? (0.5f - gx) * 0.95f : 0f;
                    float spar = gx < 0.18f ? 0.22f : 0f;
                    float peel = gb < 0.2f ? 0.13f : 0f;
                    // Grooves, deep grooves and peel bands each subtract shade; the result is
                    // floored at 0.4.
                    rsh[i][k] = MathF.Max(0.4f, 1f - rootA - spar - peel);
                }
            }
            var geo = new GeoSoup();
            float br = ((hex >> 16) & 255) / 255f, bg = ((hex >> 8) & 255) / 255f, bb = (hex & 255) / 255f;
            for (int i = 0; i < nS - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    // k1 wraps back to side 0, which closes the tube. Each ring pair and side
                    // gives two triangles.
                    int k1 = (k + 1) % sides;
                    void Put(int a, int b)
                    {
                        geo.Pos.Add(rv[a][b]);
                        float s = rsh[a][b];
                        geo.Col.Add(new Color(br * s, bg * s, bb * s, 1f));
                        geo.HasColor = true;
                    }
                    Put(i, k); Put(i + 1, k); Put(i, k1);
                    Put(i, k1); Put(i + 1, k); Put(i + 1, k1);
                }
            geo.ComputeFlatNormals();
            return geo;
        }

        /// <summary>
        /// This is a uniform Catmull-Rom interpolation: t = 0 returns b and t = 1 returns c.
        /// </summary>
        private static float Cr1(float a, float b, float c, float d, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (-a + 3f * b - 3f * c + d) * t3);
        }

        private static void Clear()
        {
            _pos.Clear(); _nrm.Clear(); _col.Clear(); _uv0.Clear(); _uv1.Clear(); _uv2.Clear(); _uv3.Clear();
        }

        // ── Grounding AO & pivot ─────────────────────────────────────────────────
        // Lifts the geometry so its lowest point sits at y = 0, then bakes vertical AO.
        private static void FinishGeometry(float aoBottom, float aoTop, float aoConcavity)
        {
            // Only a lowest point below −0.001 triggers a lift. A tree whose lowest point is above
            // ground is not lowered, and uv1 heights are not recomputed.
            float minY = float.MaxValue;
            for (int i = 0; i < _pos.Count; i++) if (_pos[i].y < minY) minY = _pos[i].y;
            if (minY < -1e-3f)
            {
                var shift = new Vector3(0f, -minY, 0f);
                for (int i = 0; i < _pos.Count; i++) _pos[i] = _pos[i] + shift;
                for (int i = 0; i < _uv2.Count; i++) _uv2[i] = _uv2[i] + shift; // keep anchors in step
            }
            PropPrimitives.BakeVerticalAO(_pos, _nrm, _col, aoBottom, aoTop, aoConcavity);
        }

        /// <summary>Sequential indices, 8-bit colours, upload + release of CPU data;
        /// clears the accumulators.</summary>
        private static Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // Every vertex gets its own index, so more than 65000 vertices need 32-bit indices.
            m.indexFormat = _pos.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(_pos);
            m.SetNormals(_nrm);
            _col32.Clear();
            for (int i = 0; i < _col.Count; i++)
            {
                Color c = _col[i];
                // Converts to 8 bits by rounding and clamping. For example, 0.2 becomes 51, and
                // values above 1 become 255.
                _col32.Add(new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
                                       (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
                                       (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255),
                                       (byte)Mathf.Clamp(Mathf.RoundToInt(c.a * 255f), 0, 255)));
            }
            m.SetColors(_col32);
            m.SetUVs(0, _uv0);
            m.SetUVs(1, _uv1);
            m.SetUVs(2, _uv2);
            m.SetUVs(3, _uv3);
            var idx = new int[_pos.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            m.SetIndices(idx, MeshTopology.Triangles, 0);
            // Passing true frees the CPU copy, so the mesh's data can no longer be read back from
            // script.
            m.UploadMeshData(true);
            // Empties the lists so the next Build starts from nothing.
            Clear();
            _col32.Clear();
            return m;
        }
    }
}
