using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render.Ambient
{
    /// <summary>
    /// Flat-shaded primitive meshes for the ambient life layer — a unit wing block,
    /// a butterfly, a quad for GPU particles and a clustered smoke puff.
    /// </summary>
    public static class AmbientMeshes
    {
        /// <summary>
        /// The hindwing plane sits this far below the forewing plane, which keeps the two sheets
        /// off the same plane where they overlap near the body.
        /// </summary>
        private const float BFLY_HIND_DROP = 0.055f;

        private static void AddQuad(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                    Vector3 c, Vector3 u, Vector3 w, Vector4 tag)
        {
            int b = v.Count;
            // The normal is w × u, so callers must order u and w to make it point outward. AddBox
            // picks each face's pair this way, e.g. on the +x face cross(uy, uz) = +x.
            Vector3 nn = Vector3.Cross(w, u).normalized;
            v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
            n.Add(nn); n.Add(nn); n.Add(nn); n.Add(nn);
            uv.Add(tag); uv.Add(tag); uv.Add(tag); uv.Add(tag);
            // The two triangles (0,1,3) and (1,2,3) split the quad along the diagonal from corner
            // c−u+w to corner c+u−w.
            tri.Add(b); tri.Add(b + 1); tri.Add(b + 3); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b + 3);
        }

        private static void AddTri(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                   Vector3 a, Vector3 b, Vector3 c, Vector4 ta, Vector4 tb, Vector4 tc)
        {
            int base_ = v.Count;
            Vector3 nn = Vector3.Cross(b - a, c - a).normalized;
            v.Add(a); v.Add(b); v.Add(c);
            n.Add(nn); n.Add(nn); n.Add(nn);
            uv.Add(ta); uv.Add(tb); uv.Add(tc);
            tri.Add(base_); tri.Add(base_ + 1); tri.Add(base_ + 2);
        }

        /// <summary>Cloth is double-sided: a single-sided membrane is invisible from its far side.</summary>
        private static void AddSheetTri(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                        Vector3 a, Vector3 b, Vector3 c, Vector4 ta, Vector4 tb, Vector4 tc)
        {
            // The second triangle has the reversed winding and its own three vertices, so AddTri
            // gives it the opposite flat normal instead of sharing the first face's.
            AddTri(v, n, uv, tri, a, b, c, ta, tb, tc);
            AddTri(v, n, uv, tri, a, c, b, ta, tc, tb);
        }

        private static void AddBox(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                   Vector3 center, Vector3 half, Vector4 tag)
        {
            Vector3 ux = new Vector3(half.x, 0, 0), uy = new Vector3(0, half.y, 0), uz = new Vector3(0, 0, half.z);
            AddQuad(v, n, uv, tri, center + ux, uz, uy, tag);
            AddQuad(v, n, uv, tri, center - ux, uy, uz, tag);
            AddQuad(v, n, uv, tri, center + uy, ux, uz, tag);
            AddQuad(v, n, uv, tri, center - uy, uz, ux, tag);
            AddQuad(v, n, uv, tri, center + uz, uy, ux, tag);
            AddQuad(v, n, uv, tri, center - uz, ux, uy, tag);
        }

        /// <summary>
        /// Unit wing block: a centre box plus one box on each side (x = ±0.5).
        /// Tags: centre (0, 0), right panel (1, +1), left panel (1, −1) — UV.x marks
        /// the flapping part, UV.y its side.
        /// </summary>
        public static Mesh BuildWingMesh()
        {
            // The capacities are exact: 3 boxes × 6 quads × 4 vertices = 72, and 3 × 6 × 6 indices
            // = 108.
            var v = new List<Vector3>(72); var n = new List<Vector3>(72); var uv = new List<Vector4>(72); var tri = new List<int>(108);
            var half = new Vector3(0.5f, 0.5f, 0.5f);
            AddBox(v, n, uv, tri, Vector3.zero, half, new Vector4(0f, 0f, 0f, 0f));
            // The side boxes are centred at ±0.5 with half-size 0.5, so each one overlaps half of
            // the centre box and the block spans x from −1 to 1.
            AddBox(v, n, uv, tri, new Vector3(0.5f, 0f, 0f), half, new Vector4(1f, 1f, 0f, 0f));
            AddBox(v, n, uv, tri, new Vector3(-0.5f, 0f, 0f), half, new Vector4(1f, -1f, 0f, 0f));
            return Finish("RF_AmbientWing", v, n, uv, tri);
        }

        // === Butterfly ===
        // A square-section body tube along z plus two pairs of double-sided fan wings.
        //   * vertex tags: UV.x = part (0 body, 1 fore, 2 hind), UV.y = side (±1),
        //     UV.zw = the panel-plane outline point.
        // Local frame: x = span (+x right wing), y = dorsal up, z = forward.

        /// <summary>Forewing outline in the panel plane (x = span, y = forward).</summary>
        private static readonly Vector2[] BFLY_FORE = new[]
        {
            new Vector2(0.05f, -0.02f), // hub (thorax edge)
            new Vector2(0.07f, 0.36f),  // leading edge
            new Vector2(0.55f, 0.50f),  // tip shoulder
            new Vector2(1.00f, 0.26f),  // outer corner
            new Vector2(0.72f, -0.06f), // rear
        };
        /// <summary>
        /// This point is the apex of every fan triangle, so it has to see the whole outline for the
        /// triangles not to fold over each other.
        /// </summary>
        private static readonly Vector2 BFLY_FORE_HUB = new Vector2(0.46f, 0.19f); // fan centre

        /// <summary>Hindwing outline in the panel plane.</summary>
        private static readonly Vector2[] BFLY_HIND = new[]
        {
            new Vector2(0.05f, -0.06f), // hub root
            new Vector2(0.58f, -0.18f), // leading edge
            new Vector2(0.50f, -0.42f), // tip
            new Vector2(0.18f, -0.54f), // rear lobe point
            new Vector2(0.04f, -0.34f), // rear rim
        };
        private static readonly Vector2 BFLY_HIND_HUB = new Vector2(0.28f, -0.28f);

        /// <summary>Dorsal arch over a wing plane: height above the plane along the span.</summary>
        private static float BflyCamber(float u) => u * (0.42f - 0.52f * u);

        /// <summary>Square cross-section of the body tube (corners in the x/y plane).</summary>
        private static readonly Vector2[] BFLY_RING = new[]
        {
            new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f), new Vector2(0f, -1f),
        };

        public static Mesh BuildButterflyMesh()
        {
            var v = new List<Vector3>(192); var n = new List<Vector3>(192);
            var uv = new List<Vector4>(192); var tri = new List<int>(192);
            AddButterflyBody(v, n, uv, tri);
            AddButterflyWing(v, n, uv, tri, +1f);
            AddButterflyWing(v, n, uv, tri, -1f);
            return Finish("RF_Butterfly", v, n, uv, tri);
        }

        private static void AddButterflyWing(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri, float side)
        {
            AddButterflyFan(v, n, uv, tri, side, BFLY_FORE, BFLY_FORE_HUB, part: 1f, dropY: 0f);
            AddButterflyFan(v, n, uv, tri, side, BFLY_HIND, BFLY_HIND_HUB, part: 2f, dropY: -BFLY_HIND_DROP);
        }

        /// <summary>Convex fan (centroid + rim) per panel; the whole fan is dorsally cambered.
        /// Winding is flipped on the left side.</summary>
        private static void AddButterflyFan(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                            float side, Vector2[] outline, Vector2 hub, float part, float dropY)
        {
            Vector3 c = BflyVert(hub, side, dropY);
            Vector4 tc = BflyTag(hub, side, part);
            for (int i = 0; i < outline.Length; i++)
            {
                // The modulo closes the rim, so the last outline point joins back to the first.
                Vector2 p0 = outline[i], p1 = outline[(i + 1) % outline.Length];
                Vector3 a = BflyVert(p0, side, dropY), b = BflyVert(p1, side, dropY);
                Vector4 t0 = BflyTag(p0, side, part), t1 = BflyTag(p1, side, part);
                // Mirroring x with side reverses the rim's turning direction, so the left fan
                // swaps a and b to keep its first-facing triangles wound like the right fan's.
                if (side > 0f) AddSheetTri(v, n, uv, tri, c, a, b, tc, t0, t1);
                else AddSheetTri(v, n, uv, tri, c, b, a, tc, t1, t0);
            }
        }

        private static Vector3 BflyVert(Vector2 p, float side, float dropY)
        {
            // The camber uses the unsigned span p.x, so both wings arch the same way while x is
            // mirrored by side.
            return new Vector3(p.x * side, BflyCamber(p.x) + dropY, p.y);
        }

        private static Vector4 BflyTag(Vector2 p, float side, float part)
        {
            // The tag stores the unmirrored outline point, so both sides carry the same zw values
            // and differ only in UV.y.
            return new Vector4(part, side, p.x, p.y);
        }

        /// <summary>Body: three tapered ring segments from the rump (z = −0.5) to the
        /// head (z = +0.5), closed by a cap at each end. All body tags are zero.</summary>
        private static void AddButterflyBody(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri)
        {
            var tag = new Vector4(0f, 0f, 0f, 0f);
            // The radii run 0.07 → 0.34 → 0.5 → 0.2 along z. Each segment starts with the radius
            // the previous one ended on, so the tube has no steps.
            AddBodyRingPair(v, n, uv, tri, -0.5f, 0.07f, -0.12f, 0.34f, tag);
            AddBodyRingPair(v, n, uv, tri, -0.12f, 0.34f, 0.14f, 0.5f, tag);
            AddBodyRingPair(v, n, uv, tri, 0.14f, 0.5f, 0.5f, 0.2f, tag);
            // The cap radii must match the tube ends: 0.07 at z = −0.5 and 0.2 at z = +0.5.
            AddBodyCap(v, n, uv, tri, -0.5f, 0.07f, false, tag);
            AddBodyCap(v, n, uv, tri, 0.5f, 0.2f, true, tag);
        }

        /// <summary>Tube segment between two square rings (radius ra at za, rb at zb).</summary>
        private static void AddBodyRingPair(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                            float za, float ra, float zb, float rb, Vector4 tag)
        {
            for (int k = 0; k < 4; k++)
            {
                // Here & 3 is the same as % 4, wrapping corner 3 back to corner 0.
                Vector2 d0 = BFLY_RING[k], d1 = BFLY_RING[(k + 1) & 3];
                Vector3 a0 = new Vector3(d0.x * ra, d0.y * ra, za), a1 = new Vector3(d1.x * ra, d1.y * ra, za);
                Vector3 b0 = new Vector3(d0.x * rb, d0.y * rb, zb), b1 = new Vector3(d1.x * rb, d1.y * rb, zb);
                // This winding makes the sides face away from the z axis, matching the cap
                // windings.
                AddTri(v, n, uv, tri, a0, b1, b0, tag, tag, tag);
                AddTri(v, n, uv, tri, a0, a1, b1, tag, tag, tag);
            }
        }

        /// <summary>Square lid closing one end of the body tube; the front and rear
        /// caps are wound in opposite directions.</summary>
        private static void AddBodyCap(List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri,
                                       float z, float r, bool front, Vector4 tag)
        {
            Vector3 P(int k) { var div = BFLY_RING[k]; return new Vector3(div.x * r, div.y * r, z); }
            if (front)
            {
                AddTri(v, n, uv, tri, P(0), P(1), P(2), tag, tag, tag);
                AddTri(v, n, uv, tri, P(0), P(2), P(3), tag, tag, tag);
            }
            else
            {
                AddTri(v, n, uv, tri, P(0), P(2), P(1), tag, tag, tag);
                AddTri(v, n, uv, tri, P(0), P(3), P(2), tag, tag, tag);
            }
        }

        private static Mesh Finish(string name, List<Vector3> v, List<Vector3> n, List<Vector4> uv, List<int> tri)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0, false);
            // These bounds are fixed rather than computed from the vertices, and they are set last
            // so nothing overwrites them. A 3-unit cube around the origin has room for vertices
            // that end up outside the built shape.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(3f, 3f, 3f));
            return mesh;
        }

        /// <summary>Unit quad in XY plane (for particle billboards).</summary>
        public static Mesh BuildQuadMesh(string name = "RF_AmbientQuad")
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
            mesh.SetNormals(new List<Vector3> { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) });
            mesh.SetTriangles(new[] { 0, 1, 3, 1, 2, 3 }, 0, false);
            // The quad's bounds are also fixed, at a 2-unit cube, which is larger than its 1×1
            // extent.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));
            return mesh;
        }

        /// <summary>Volumetric smoke puff — a clustered low-poly "brush blob".
        /// A handful of overlapping sub-spheres offset in a cluster gives the puff an
        /// irregular silhouette so neighbouring puffs blend into a volumetric bank
        /// instead of a string of balls. Built as a unit (radius 1) cluster of eight
        /// icospheres.</summary>
        public static Mesh BuildSmokePuffMesh()
        {
            var v = new List<Vector3>(1024);
            // Core — a slightly larger body anchoring the cluster.
            LowPolyGeo.AppendIcosphere(v, 0.72f, 1, Vector3.one, Vector3.zero);
            // Ring: 7 parts around the core, offset outward with a
            // low-amplitude vertical wobble.
            const int n = 7;
            for (int i = 0; i < n; i++)
            {
                float r = 0.34f + Hsh(i, 2f) * 0.34f;
                // The base angles are evenly spaced at 2π/7, and each one gets a hashed jitter of
                // up to 1.2 radians so the ring is irregular.
                float a = i / (float)n * Mathf.PI * 2f + Hsh(i, 4f) * 1.2f;
                float rd = 0.42f + Hsh(i, 6f) * 0.42f;
                // The z offset is scaled by 0.85, which flattens the ring into an ellipse.
                float ox = Mathf.Cos(a) * rd, oz = Mathf.Sin(a) * rd * 0.85f;
                float oy = (Hsh(i, 8f) - 0.42f) * 0.7f;
                var scl = Vector3.one;
                LowPolyGeo.AppendIcosphere(v, r, 1, scl, new Vector3(ox, oy, oz));
            }
            // Normalize so the max radius across the cluster is ~1.0 (callers scale).
            float mx = 0f;
            for (int i = 0; i < v.Count; i++) { float m = v[i].magnitude; if (m > mx) mx = m; }
            // The guard avoids dividing by a near-zero radius on a degenerate cluster. For
            // example, if the farthest vertex is at 1.6, every vertex is scaled by 0.625.
            float inv = mx > 1e-4f ? 1f / mx : 1f;
            for (int i = 0; i < v.Count; i++) v[i] = v[i] * inv;
            return LowPolyGeo.BuildFlatMesh("RF_SmokePuff", v, null);
        }

        private static float Hsh(float i, float salt) => LowPolyGeo.Hsh(i, salt);
    }

    /// <summary>
    /// Owns the ambient-life renderers for the current scene (recreated when the world seed changes).
    /// Holds the layer toggles, runs the per-frame simulation,
    /// and rebuilds with the world.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-30)]
    public sealed class AmbientRoot : MonoBehaviour
    {
        public static AmbientRoot I { get; private set; }

        [Header("토글(디버그 패널에서 끄고 켜기)")]
        public bool EnableLife = true;
        public bool EnableBirds = true;
        public bool EnableSmoke = true;

        public AmbientLife Life { get; private set; }
        public Birds Birds { get; private set; }
        public SmokeRibbons Smoke { get; private set; }

        private bool _built;
        private int _seed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing the handler before adding it keeps a second Bootstrap call from registering
            // OnSceneLoaded twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            EnsureExists();
        }
        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m) => EnsureExists();

        public static AmbientRoot EnsureExists()
        {
            if (I != null) return I;
            var go = new GameObject("~AmbientRoot");
            return go.AddComponent<AmbientRoot>();
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, so only the first instance keeps the
            // layers.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            WindSystem.EnsureExists();
        }

        private void OnDestroy()
        {
            if (I != this) return;
            I = null;
            Life?.Dispose(); Life = null;
            Birds?.Dispose(); Birds = null;
            Smoke?.Dispose(); Smoke = null;
            _built = false;
        }

        private void Build(int seed)
        {
            _seed = seed;
            Life = new AmbientLife(seed);
            Birds = new Birds(seed);
            Smoke = new SmokeRibbons();
            _built = true;
        }

        private void Update()
        {
            var game = GameRoot.I;
            if (game == null || !game.Ready) return;
            // When the seed changes, the old layers are disposed before Build replaces them. The
            // layers are built even when their toggles are off, so switching a toggle back on
            // needs no rebuild.
            if (!_built || _seed != game.WorldSeed) { if (_built) { Life?.Dispose(); Birds?.Dispose(); Smoke?.Dispose(); } Build(game.WorldSeed); }

            // Unscaled time keeps the ambient layers moving while the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            float px = game.PlayerTileX, py = game.PlayerTileY;
            // BeginFrame here is paired with EndFrame in LateUpdate, and both are gated on
            // EnableSmoke.
            if (EnableSmoke) Smoke.BeginFrame();
            if (EnableLife) Life.Update(game.Sim, dt, px, py);
            if (EnableBirds) Birds.Update(game.Sim, dt, px, py);
        }

        private void LateUpdate()
        {
            // Smoke advances after all Update calls, driven by the current wind.
            if (!_built || !EnableSmoke) return;
            var game = GameRoot.I;
            if (game == null || !game.Ready) return;
            var wind = WindSystem.I;
            // With no wind system, the smoke drifts along +x at strength 0.5.
            Vector2 wd = wind != null ? wind.Dir : new Vector2(1f, 0f);
            float ws = wind != null ? wind.Strength : 0.5f;
            Smoke.Update(Time.unscaledDeltaTime, wd.x, wd.y, ws);
            Smoke.EndFrame();
        }
    }
}
