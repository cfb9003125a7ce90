// Stand-in for Unity's GeometryUtility (frustum planes from a camera's view-projection, computed for real).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        /// <summary>Left, right, bottom, top, near, far; normals point into the frustum.</summary>
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = new Vector4(m.m00, m.m01, m.m02, m.m03);
            Vector4 r1 = new Vector4(m.m10, m.m11, m.m12, m.m13);
            Vector4 r2 = new Vector4(m.m20, m.m21, m.m22, m.m23);
            Vector4 r3 = new Vector4(m.m30, m.m31, m.m32, m.m33);
            // Only the first six slots are written, and a shorter array throws
            // IndexOutOfRangeException; Unity rejects any length but six with an
            // ArgumentException.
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
    }
}
