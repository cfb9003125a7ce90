/*
 * Converts build parts into at most 24 collider specs. It filters with Collidable and skips parts
 * smaller than MIN_HALF on every axis. Colliders are shifted down so the lowest bottom among kept
 * parts sits at y = 0. If the kept parts fit the budget, each becomes one collider in input order.
 * Otherwise the largest 23 by volume each get one, and all the rest merge into one axis-aligned
 * box. Scratch storage is a thread-static list reused across calls.
 */
using System.Collections.Generic;

using FenleZo.Build;

namespace FenleZo.Render
{
    /// <summary>Build parts -> collider specs merged toward a collider budget.</summary>
    public static class PartsColliders
    {
        /// <summary>Collider budget.</summary>
        public const int MAX_COLLIDERS = 24;

        // Not physics-relevant.
        public static readonly HashSet<string> SKIP_KINDS = new HashSet<string> { "wiretube", "vine", "bush", "nail" };

        /// <summary>
        /// A part is dropped only when all three half extents fall below this. Cylinders also need
        /// a radius above it to become capsules.
        /// </summary>
        const float MIN_HALF = 0.02f;

        /// <summary>
        /// Each thread gets its own scratch list, created lazily on first use in Build.
        /// </summary>
        [System.ThreadStaticAttribute]
        static List<Pick> _pick;
        static readonly System.Comparison<Pick> CMP_VOL_DESC;
        static PartsColliders()
        {
            CMP_VOL_DESC = delegate(Pick a, Pick b) { return b.Vol.CompareTo(a.Vol); };
        }

        /// <summary>Physics-relevant parts -> <paramref name="outCols"/> (cleared first), merged to the budget.
        /// Returns the collider count.</summary>
        public static int Build(IReadOnlyList<Part> parts, List<PartCollider> outCols)
        {
            outCols.Clear();
            if (parts == null || parts.Count == 0) return 0;
            if (_pick == null) _pick = new List<Pick>(64);
            _pick.Clear();
            // Lowest bottom face over kept parts, e.g. P.y = 1 with half.y = 0.25 gives 0.75.
            // Every collider centre is later lowered by it.
            double floor = double.PositiveInfinity;
            for (int i = 0; i < parts.Count; i++)
            {
                Part part = parts[i];
                if (!Collidable(part)) continue;
                Unity.Mathematics.double3 half = Parts.ObbHalf(part);
                // A thin plate with just one or two small extents is still kept.
                if (half.x < MIN_HALF && half.y < MIN_HALF && half.z < MIN_HALF) continue;
                double f = part.P.y - half.y;
                if (f < floor) floor = f;
                _pick.Add(new Pick
                {
                    Index = i,
                    Vol = Parts.PartVolume(part),
                    Hx = (float)half.x,
                    Hy = (float)half.y,
                    Hz = (float)half.z,
                    Cx = (float)part.P.x,
                    Cy = (float)part.P.y,
                    Cz = (float)part.P.z
                });
            }

            if (_pick.Count == 0) return 0;
            float f0 = (float)floor;
            int n = _pick.Count;
            if (n <= MAX_COLLIDERS)
            {
                for (int k = 0; k < n; k++) outCols.Add(Make(parts[_pick[k].Index], f0));
            }
            else
            {
                _pick.Sort(CMP_VOL_DESC);
                // Leaves the last slot for the composite box. E.g. 30 picks give 23 single
                // colliders plus one box covering the other 7.
                int top = MAX_COLLIDERS - 1;
                for (int k = 0; k < top; k++) outCols.Add(Make(parts[_pick[k].Index], f0));
                // One composite box covering every remainder part.
                float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
                for (int k = top; k < n; k++)
                {
                    Pick q = _pick[k];
                    if (q.Cx - q.Hx < minX) minX = q.Cx - q.Hx;
                    if (q.Cx + q.Hx > maxX) maxX = q.Cx + q.Hx;
                    if (q.Cy - q.Hy < minY) minY = q.Cy - q.Hy;
                    if (q.Cy + q.Hy > maxY) maxY = q.Cy + q.Hy;
                    if (q.Cz - q.Hz < minZ) minZ = q.Cz - q.Hz;
                    if (q.Cz + q.Hz > maxZ) maxZ = q.Cz + q.Hz;
                }

                // The composite box is unrotated, spans the remainder parts' centres plus or minus
                // their half extents, and is at least 0.04 on each side.
                outCols.Add(Box(
                    new UnityEngine.Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f - f0, (minZ + maxZ) * 0.5f),
                    new UnityEngine.Vector3(UnityEngine.Mathf.Max(maxX - minX, 0.04f), UnityEngine.Mathf.Max(maxY - minY, 0.04f), UnityEngine.Mathf.Max(maxZ - minZ, 0.04f)),
                    UnityEngine.Quaternion.identity));
            }
            return outCols.Count;
        }

        public static PartCollider Box(UnityEngine.Vector3 center, UnityEngine.Vector3 size, UnityEngine.Quaternion rot) =>
            new PartCollider
            {
                Center = center,
                Rot = rot,
                Size = size,
                Shape = PartColliderShape.Box
            };

        /// <summary>
        /// Rejects null parts, "mount" material, hidden parts, parts with a Path, and kinds listed
        /// in SKIP_KINDS.
        /// </summary>
        public static bool Collidable(Part pt)
        {
            if (pt == null) return false;
            if (pt.Mat == "mount") return false;
            if (pt.Hidden == true) return false;
            if (pt.Path != null) return false;
            return pt.Kind == null || !SKIP_KINDS.Contains(pt.Kind);
        }

        /// <summary>
        /// The centre is lowered by floor and sizes use the absolute scale. A "cylinder" becomes a
        /// y-axis capsule only if x and z differ by at most 5% and the height is at least the
        /// diameter. E.g. S = (1, 3, 1) gives radius 0.5 and height 3, while S = (1, 0.5, 1) stays
        /// a box.
        /// </summary>
        static PartCollider Make(Part pt, float floor)
        {
            UnityEngine.Vector3 center = new UnityEngine.Vector3((float)pt.P.x, (float)pt.P.y - floor, (float)pt.P.z);
            UnityEngine.Quaternion q = Builder3D.PartView.QuatFromXyzRad(pt.Rot);
            float dx = UnityEngine.Mathf.Abs((float)pt.S.x), dy = UnityEngine.Mathf.Abs((float)pt.S.y), dz = UnityEngine.Mathf.Abs((float)pt.S.z);
            if (pt.Kind == "cylinder")
            {
                float r = UnityEngine.Mathf.Min(dx, dz) * 0.5f;
                if (UnityEngine.Mathf.Abs(dx - dz) <= 0.05f * UnityEngine.Mathf.Max(dx, dz) && r > MIN_HALF && dy >= r * 2f)
                    return new PartCollider
                    {
                        Center = center,
                        Rot = q,
                        Size = new UnityEngine.Vector3(r * 2f, dy, r * 2f),
                        Radius = r,
                        Height = dy,
                        Axis = 1,
                        Shape = PartColliderShape.Capsule
                    };
            }
            return Box(center, new UnityEngine.Vector3(UnityEngine.Mathf.Max(dx, 0.04f), UnityEngine.Mathf.Max(dy, 0.04f), UnityEngine.Mathf.Max(dz, 0.04f)), q);
        }

        #region nested
        /// <summary>
        /// Sort candidate: index into parts, volume for ordering, and float centre and half extents
        /// for the merged box.
        /// </summary>
        private struct Pick
        {
            public int Index;
            public double Vol;
            public float Hx;
            public float Hy;
            public float Hz;
            public float Cx;
            public float Cy;
            public float Cz;
        }
        #endregion // nested
    }
}
