using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>
    /// 잔물결 수면의 평면 반사 — LWRP 에셋의 PlanarReflections.cs를 이식한 것이다.
    ///
    /// 단일 Reflection Probe를 쓰지 않는다:
    /// · 연못은 Renderer 경계로 박스투영 캡처하는데 프로브는 카메라 중심 구체를 고른다 →
    ///   박스↔구체가 어긋나 반사가 크게 찌그러짐
    /// 그래서 '수면이 수평'이라는 특수성을 이용해 수면 높이를 경유하는 법선(위)으로 '뒤집은' 카메라를
    /// 따로 돌려 전용 RenderTexture에 반사 장면을 받는다. 잔물결 법선으로 그 텍스처를 어긋나게
    /// 샘플해 흔들림을 만든다.
    /// </summary>
    public sealed class WaterReflection
    {
        const float CLIP_PLANE_OFFSET = 0.01f;   // 수면에 딱 붙으면 바닥 텍셀이 반사면을 뚫는다
        const float REFLECT_FAR = 220f;

        readonly Transform _parent;
        Camera _cam;
        UniversalAdditionalCameraData _camData;
        RenderTexture _rt;
        int _rtW, _rtH;
        int _frame;
        /// <summary>리엔트런시 가드 — 반사 렌더 중 다시 반사 렌더로 들어가지 않게 한다.</summary>
        static bool _rendering;

        public WaterReflection(Transform parent) { _parent = parent; }

        public RenderTexture Texture => _rt;

        public void Render(Camera src, float scale, int interval)
        {
            if (src == null || _rendering) return;
            if (src.transform.position.y <= WaterSurface.SURFACE_Y) { Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f); return; }  // 수면 아래 시점에서는 보이지 않는다
            EnsureTarget(src, scale);
            if (_rt == null) return;

            _frame++;
            // With interval 2, only even frames render. The odd frames republish the previous
            // texture at full amount so the water keeps showing a reflection.
            if (interval > 1 && (_frame % interval) != 0)            // 갱신하지 않는 프레임은 지난 텍스처를 그대로 쓴다
            {
                Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, _rt);
                Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 1f);
                return;
            }

            EnsureCamera(src);
            Vector3 pos = new Vector3(0f, WaterSurface.SURFACE_Y, 0f);
            Vector3 normal = Vector3.up;
            // Plane constant for the water plane y = 0.355, lowered by the clip offset. With
            // normal (0,1,0) it is -0.355 - 0.01 = -0.365.
            float d = -Vector3.Dot(normal, pos) - CLIP_PLANE_OFFSET;
            var reflMat = CalculateReflectionMatrix(new Vector4(normal.x, normal.y, normal.z, d));

            _cam.CopyFrom(src);
            _cam.enabled = false;
            _cam.targetTexture = _rt;
            _cam.allowMSAA = false;
            _cam.allowHDR = src.allowHDR;
            _cam.useOcclusionCulling = false;             // 뒤집힌 시점에서는 오클루전 데이터가 맞지 않는다
            _cam.depthTextureMode = DepthTextureMode.None;
            _cam.clearFlags = src.clearFlags;
            _cam.backgroundColor = src.backgroundColor;
            // Leaves out layers 5 and 29 so they do not show up in the reflection.
            _cam.cullingMask = src.cullingMask & ~(1 << 5) & ~(1 << 29);
            _cam.ResetProjectionMatrix();
            _cam.farClipPlane = Mathf.Min(src.farClipPlane, REFLECT_FAR);
            if (_camData != null)
            {
                // 반사 RT에는 포스트 처리·색/깊이 텍스처·그림자가 필요 없다.
                _camData.renderPostProcessing = false;
                _camData.requiresColorOption = CameraOverrideOption.Off;
                _camData.requiresDepthOption = CameraOverrideOption.Off;
                _camData.renderShadows = false;
            }
            // Putting the reflection after the source view mirrors the world across the water
            // plane before the source camera's view is applied.
            _cam.worldToCameraMatrix = src.worldToCameraMatrix * reflMat;

            // sideSign 1 keeps what lies above the water surface. The oblique near plane then cuts
            // off anything below it.
            Vector4 p = CameraSpacePlane(_cam, pos, normal, 1f);
            _cam.projectionMatrix = _cam.CalculateObliqueMatrix(p); // 수면 아래 물체가 반사에 들어오지 않게 사선 근평면으로 자른다

            // Sets the guard before rendering, so any Render call made during the reflection pass
            // returns at once.
            _rendering = true;
            bool prevInv = GL.invertCulling;
            GL.invertCulling = !prevInv;                  // 반사 행렬이 감김 순서를 뒤집으므로 컬링도 뒤집는다
            Shader.SetGlobalFloat(WaterSurface.ID_ReflectPass, 1f); // 셰이더가 반사 패스임을 알 수 있게 한다
            Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f);    // 반사 소스를 렌더하는 중에는 수면이 반사 텍스처를 참조하지 않는다
            // The finally block puts the pass flag, the culling state and the guard back even if
            // the render throws. Otherwise culling would stay inverted and reflections would be
            // blocked for good.
            try { SubmitRender(_cam, _rt); }
            finally { Shader.SetGlobalFloat(WaterSurface.ID_ReflectPass, 0f); GL.invertCulling = prevInv; _rendering = false; }

            // Puts the matrices back and detaches the target, so the reusable camera does not keep
            // the mirrored state into the next CopyFrom.
            _cam.ResetProjectionMatrix();
            _cam.ResetWorldToCameraMatrix();
            _cam.targetTexture = null;
            Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, _rt);
            Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 1f);
        }

        static void SubmitRender(Camera cam, RenderTexture rt)
        {
            var req = new UniversalRenderPipeline.SingleCameraRequest { destination = rt };
            // Uses a URP single-camera request when the pipeline supports it, and falls back to a
            // direct Render into the target otherwise.
            if (RenderPipeline.SupportsRenderRequest(cam, req)) RenderPipeline.SubmitRenderRequest(cam, req);
            else { cam.targetTexture = rt; cam.Render(); }
        }

        void EnsureTarget(Camera src, float scale)
        {
            // The scale is clamped to 0.15..1 and each side is kept at 64 px or more. For example,
            // 1920 px at 0.35 gives 672 px.
            int w = Mathf.Max(64, Mathf.RoundToInt(src.pixelWidth  * Mathf.Clamp(scale, 0.15f, 1f)));
            int h = Mathf.Max(64, Mathf.RoundToInt(src.pixelHeight * Mathf.Clamp(scale, 0.15f, 1f)));
            // The texture is rebuilt only when the size changes. The old one is released and
            // destroyed first, so it does not leak.
            if (_rt != null && _rtW == w && _rtH == h) return;
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
            _rtW = w; _rtH = h;
            _rt = new RenderTexture(w, h, 24, RenderTextureFormat.DefaultHDR)
            {
                name = "RF_WaterReflection",
                hideFlags = HideFlags.HideAndDontSave,
                useMipMap = false, autoGenerateMips = false,
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                antiAliasing = 1,
            };
            _rt.Create();
        }

        void EnsureCamera(Camera src)
        {
            if (_cam != null) return;
            var go = new GameObject("~WaterReflectionCam") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(_parent, false);
            _cam = go.AddComponent<Camera>();
            _cam.enabled = false;
            _camData = go.GetComponent<UniversalAdditionalCameraData>();
            if (_camData == null) _camData = go.AddComponent<UniversalAdditionalCameraData>();
            _camData.renderType = CameraRenderType.Base;  // Overlay는 URP에서 반사 캡처가 불가하다
        }

        /// <summary>반사 카메라 공간의 클립 평면</summary>
        static Vector4 CameraSpacePlane(Camera cam, Vector3 pos, Vector3 normal, float sideSign)
        {
            Vector3 p = pos + normal * CLIP_PLANE_OFFSET;
            Matrix4x4 m = cam.worldToCameraMatrix;
            Vector3 cpos = m.MultiplyPoint(p);
            Vector3 cnrm = m.MultiplyVector(normal).normalized * sideSign;
            // Builds a plane in camera space from the transformed normal and a point on the plane,
            // which is the form CalculateObliqueMatrix expects.
            return new Vector4(cnrm.x, cnrm.y, cnrm.z, -Vector3.Dot(cpos, cnrm));
        }

        /// <summary>평면 p에 대한 반사 행렬</summary>
        static Matrix4x4 CalculateReflectionMatrix(Vector4 p)
        {
            // Standard Householder reflection across the plane n·x + w = 0. It assumes the normal
            // is unit length.
            var m = Matrix4x4.identity;
            m.m00 = 1f - 2f * p.x * p.x; m.m01 = -2f * p.x * p.y;      m.m02 = -2f * p.x * p.z;      m.m03 = -2f * p.w * p.x;
            m.m10 = -2f * p.y * p.x;     m.m11 = 1f - 2f * p.y * p.y;   m.m12 = -2f * p.y * p.z;      m.m13 = -2f * p.w * p.y;
            m.m20 = -2f * p.z * p.x;     m.m21 = -2f * p.z * p.y;      m.m22 = 1f - 2f * p.z * p.z;   m.m23 = -2f * p.w * p.z;
            m.m30 = 0f;                  m.m31 = 0f;                   m.m32 = 0f;                    m.m33 = 1f;
            return m;
        }

        /// <summary>
        /// Republishes the placeholder texture and a zero amount, so shaders never sample a
        /// destroyed texture.
        /// </summary>
        public void Dispose()
        {
            if (_cam != null) { Object.Destroy(_cam.gameObject); _cam = null; _camData = null; }
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
            Shader.SetGlobalFloat(WaterSurface.ID_ReflAmt, 0f);
            Shader.SetGlobalTexture(WaterSurface.ID_ReflTex, WaterSurface.ReflectDummy);
        }
    }
}
