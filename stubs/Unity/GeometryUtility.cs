// Stand-in for Unity's GeometryUtility (frustum planes from a camera's view-projection, and box tests, computed for real).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        /// <summary>Left, right, bottom, top, near, far; normals point into the frustum.</summary>
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = new Vector4(m.m00, m.m01, m.m02, m.m03);
            Vector4 r1 = new Vector4(m.m10, m.m11, m.m12, m.m13);
            Vector4 r2 = new Vector4(m.m20, m.m21, m.m22, m.m23);
            Vector4 r3 = new Vector4(m.m30, m.m31, m.m32, m.m33);
            planes[0] = Make(r3 + r0);
            planes[1] = Make(r3 - r0);
            planes[2] = Make(r3 + r1);
            planes[3] = Make(r3 - r1);
            planes[4] = Make(r3 + r2);
            planes[5] = Make(r3 - r2);
        }

        private static Plane Make(Vector4 p)
        {
            var n = new Vector3(p.x, p.y, p.z);
            float len = n.magnitude;
            if (len < 1e-20f) return new Plane(Vector3.up, 0f);
            return new Plane(n / len, p.w / len);
        }

        /// <summary>True when the box is not wholly behind any plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var pl in planes)
            {
                Vector3 n = pl.normal;
                float r = e.x * System.Math.Abs(n.x) + e.y * System.Math.Abs(n.y) + e.z * System.Math.Abs(n.z);
                if (Vector3.Dot(n, c) + pl.distance + r < 0f) return false;
            }
            return true;
        }
    }
}
