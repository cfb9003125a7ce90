// Stand-in for Unity's Camera and its enums (settings kept; projection, view and screen/viewport/world conversions computed as Unity does; Render draws nothing).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Depth (3) and Nothing (4), which this stub leaves out.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>
    /// Only None is defined; Unity also has the Depth, DepthNormals and MotionVectors flags.
    /// </summary>
    [Flags]
    public enum DepthTextureMode { None = 0 }

    public class Camera : Behaviour
    {
        private float m_Aspect = -1f;
        private bool m_CustomProjection;
        private Matrix4x4 m_Projection;
        private bool m_CustomView;
        private Matrix4x4 m_View;

        /// <summary>Every camera made and not yet destroyed, in creation order.</summary>
        private static readonly System.Collections.Generic.List<Camera> s_Cameras = new System.Collections.Generic.List<Camera>();

        public Camera() { s_Cameras.Add(this); }

        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            s_Cameras.Remove(this);
        }

        /// <summary>The first enabled camera tagged MainCamera in an active object, as Unity finds it.</summary>
        public static Camera main
        {
            get
            {
                // Cameras whose object was destroyed are only flagged, so they are dropped here.
                s_Cameras.RemoveAll(c => c.m_Destroyed);
                foreach (var c in s_Cameras)
                    if (c.gameObject != null && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                s_Cameras.RemoveAll(c => c.m_Destroyed);
                var list = new System.Collections.Generic.List<Camera>();
                foreach (var c in s_Cameras)
                    if (c.gameObject != null && c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Normalised viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get { var r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set { rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight); }
        }

        public int pixelWidth => Math.Max(1, (int)Math.Round(pixelRect.width));
        public int pixelHeight => Math.Max(1, (int)Math.Round(pixelRect.height));

        /// <summary>Width over height of the pixel rect until set; ResetAspect goes back to that.</summary>
        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; }
            set { m_Aspect = value; }
        }

        /// <summary>The camera's world-to-view matrix (right-handed: looks down -Z), from its transform unless set.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_CustomView) return m_View;
                var t = transform;
                Matrix4x4 inv = Matrix4x4.Rotate(Quaternion.Inverse(t.rotation)) * Matrix4x4.TRS(-t.position, Quaternion.identity, Vector3.one);
                return Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f)) * inv;
            }
            set { m_View = value; m_CustomView = true; }
        }

        public Matrix4x4 cameraToWorldMatrix => CameraMath.Inverse(worldToCameraMatrix);

        public void ResetWorldToCameraMatrix() { m_CustomView = false; }

        /// <summary>OpenGL-style projection from fieldOfView/aspect/clip planes (or orthographicSize) unless set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_CustomProjection) return m_Projection;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return CameraMath.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return CameraMath.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { m_Projection = value; m_CustomProjection = true; }
        }

        public void ResetProjectionMatrix() { m_CustomProjection = false; }

        /// <summary>A projection whose near plane is clipPlane (camera space), as Unity's oblique-frustum helper makes it.</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            var q = CameraMath.Inverse(p) * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            float dot = clipPlane.x * q.x + clipPlane.y * q.y + clipPlane.z * q.z + clipPlane.w * q.w;
            Vector4 c = clipPlane * (2f / dot);
            p.m20 = c.x - p.m30;
            p.m21 = c.y - p.m31;
            p.m22 = c.z - p.m32;
            p.m23 = c.w - p.m33;
            return p;
        }

        // ---------- conversions ----------

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-20f ? 1e-20f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        /// <summary>The world point at viewport (x, y) and distance z from the camera along its view axis.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 dir = ViewDirection(position.x, position.y, out Vector3 nearPoint);
            Vector3 viewFwd = -ViewAxisZ();
            if (orthographic) return nearPoint + viewFwd * (position.z - nearClipPlane);
            float along = Vector3.Dot(dir, viewFwd);
            Vector3 eye = cameraToWorldMatrix.GetPosition();
            if (Math.Abs(along) < 1e-8f) return eye + viewFwd * position.z;
            return eye + dir * (position.z / along);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 dir = ViewDirection(pos.x, pos.y, out Vector3 origin);
            return new Ray(origin, dir);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(ScreenToViewportPoint(pos));
        }

        /// <summary>Unprojects the viewport point on the near and far planes: the ray starts on the near plane.</summary>
        private Vector3 ViewDirection(float vx, float vy, out Vector3 nearPoint)
        {
            Matrix4x4 inv = CameraMath.Inverse(projectionMatrix * worldToCameraMatrix);
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            nearPoint = CameraMath.Project(inv, new Vector4(nx, ny, -1f, 1f));
            Vector3 farPoint = CameraMath.Project(inv, new Vector4(nx, ny, 1f, 1f));
            return (farPoint - nearPoint).normalized;
        }

        /// <summary>The world direction of view-space +Z (the camera looks down view -Z).</summary>
        private Vector3 ViewAxisZ()
        {
            Matrix4x4 c2w = cameraToWorldMatrix;
            return new Vector3(c2w.m02, c2w.m12, c2w.m22).normalized;
        }

        public void Render() { }
        /// <summary>
        /// Only the settings listed here are copied; depthTextureMode, useOcclusionCulling, a set
        /// aspect and set view or projection matrices stay as they were, while Unity copies the
        /// other camera's whole setup.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect; depth = other.depth;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    /// <summary>Matrix helpers the camera needs that Matrix4x4 does not carry.</summary>
    internal static class CameraMath
    {
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            var m = Matrix4x4.zero;
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = (zFar + zNear) / (zNear - zFar);
            m.m23 = 2f * zFar * zNear / (zNear - zFar);
            m.m32 = -1f;
            return m;
        }

        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            var m = Matrix4x4.identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (zFar - zNear);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(zFar + zNear) / (zFar - zNear);
            return m;
        }

        public static Vector3 Project(Matrix4x4 m, Vector4 p)
        {
            Vector4 r = m * p;
            float w = Math.Abs(r.w) < 1e-20f ? 1e-20f : r.w;
            return new Vector3(r.x / w, r.y / w, r.z / w);
        }

        /// <summary>General 4x4 inverse (cofactors); a singular matrix gives zero.</summary>
        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            var a = new double[16];
            for (int i = 0; i < 16; i++) a[i] = m[i];
            var inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            var r = Matrix4x4.zero;
            if (Math.Abs(det) < 1e-30) return r;
            det = 1.0 / det;
            for (int i = 0; i < 16; i++) r[i] = (float)(inv[i] * det);
            return r;
        }
    }
}
