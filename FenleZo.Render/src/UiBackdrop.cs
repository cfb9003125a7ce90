/*
 * Drives the menu backdrop by fading one blend value and feeding two URP render passes. LateUpdate
 * ramps _amount up while any plated window is open and no placement or 3D builder is active, ramps
 * it down otherwise, and turns it into blur, dim and desaturation on the blur pass. A
 * beginCameraRendering hook does work only while Active is true and only for the follow camera. It
 * creates the material on first use and enqueues the blur pass, then the keep-sharp pass filled
 * with the local player's renderers. One instance is created after scene load and kept across
 * scene loads.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using FenleZo.UI;

namespace FenleZo.Render
{
    /// <summary>
    /// 메뉴·창이 열렸을 때의 배경 블러. URP 렌더 그래프 풀스크린 패스로 팔로우 카메라가 그린
    /// 월드를 흐리고 어둡게 하며, 로컬 캐릭터 렌더러는 그 위에 다시 선명하게 그린다.
    /// 씬 로드 후 자동 생성되는 독립 매니저다. 셰이더 'FenleZo/UiBackdrop' 가 빌드에 포함되어 있어야 한다.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class UiBackdrop : MonoBehaviour
    {
        public const float BLUR_MAX = 0.010f;   // 최대 블러 반경(텍스처 비율)
        public const float DIM_MAX = 0.40f;     // 최대 암전 비율
        public const float DESAT_MAX = 0.16f;   // 최대 무채화
        public const float FADE_SEC = 0.18f;

        /// <summary>
        /// This is the single instance; Ensure or Awake sets it, and OnDestroy clears it.
        /// </summary>
        public static UiBackdrop I { get; private set; }

        UiBackdropPass _pass;
        UiBackdropKeepSharpPass _sharp;
        Material _mat;
        /// <summary>
        /// This flag stops the camera callback from being subscribed twice across repeated enable
        /// calls.
        /// </summary>
        bool _hooked;
        bool _shaderMissingLogged;
        float _amount;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() => Ensure();

        public static UiBackdrop Ensure()
        {
            if (I != null) return I;
            var existing = UnityEngine.Object.FindAnyObjectByType<UiBackdrop>();
            if (existing != null) { I = existing; return I; }
            var go = new GameObject("UiBackdrop");
            UnityEngine.Object.DontDestroyOnLoad(go);
            I = go.AddComponent<UiBackdrop>();
            return I;
        }

        public bool Active { get; private set; }
        public float Amount => _amount;

        void Awake()
        {
            // A second copy removes only its own component, leaving its GameObject, and never
            // builds passes.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            _pass = new UiBackdropPass
            {
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents,
            };
            _sharp = new UiBackdropKeepSharpPass
            {
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents,
            };
        }

        void OnEnable()
        {
            if (_hooked) return;
            RenderPipelineManager.beginCameraRendering += _OnBeginCamera;
            _hooked = true;
        }

        void OnDisable()
        {
            if (!_hooked) return;
            RenderPipelineManager.beginCameraRendering -= _OnBeginCamera;
            _hooked = false;
        }

        void OnDestroy()
        {
            if (_mat != null) { Destroy(_mat); _mat = null; }
            if (I == this) I = null;
        }

        void LateUpdate()
        {
            // 창이 하나라도 열려 있으면 블러. 배치 중이거나 3D 빌더가 열려 있으면 제외한다.
            var gr = GameRoot.I;
            bool placing = gr != null && gr.Ready && gr.Sim != null && gr.Sim.Placing;
            // 3D 빌더는 전용 뷰라 배경 블러를 넣지 않는다.
            bool builder = Builder3D.Builder3DEditor.IsOpen;
            bool panel = !placing && !builder && PlatedWindows.AnyOpen();
            // 선형 보간(프레임 간격은 0.1초로 제한).
            float step = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f) / Mathf.Max(0.02f, FADE_SEC);
            _amount = panel ? Mathf.Min(1f, _amount + step) : Mathf.Max(0f, _amount - step);
            // Below this threshold the effect counts as off, and the pass parameters keep their
            // last values without being updated.
            Active = _amount > 0.004f;
            if (!Active) return;
            // Smoothstep easing maps amount 0.25 to t≈0.156, which gives blur≈0.00156 and
            // dim≈0.0625, while amount 0.5 stays at t 0.5.
            float t = _amount * _amount * (3f - 2f * _amount);
            _pass.Blur = BLUR_MAX * t;
            _pass.Dim = DIM_MAX * t;
            _pass.Desat = DESAT_MAX * t;
        }

        void _OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // This runs for every camera, so it exits early unless the effect is on and the camera
            // is the follow camera.
            if (!Active) return;
            var fc = FollowCamera.I;
            if (fc == null || cam != fc.Cam) return;
            // The material is created on first use; while the shader is missing this fails on
            // every call and the blur is skipped.
            if (_mat == null && !_EnsureMaterial()) return;
            var data = cam.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;
            // Setup fails only on a null material; it also asks URP for an intermediate colour
            // target and the opaque texture.
            if (!_pass.Setup(_mat)) return;
            data.scriptableRenderer.EnqueuePass(_pass);
            // 배경 블러 위에 로컬 캐릭터 렌더러를 원래 깊이로 다시 그려 선명하게 유지한다.
            _sharp.Rends.Clear();
            // The renderer list is rebuilt on each camera render, skipping null entries, and the
            // sharp pass is queued after the blur pass.
            var list = PlayerViews.LocalRenderers;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) _sharp.Rends.Add(list[i]);
            if (_sharp.Rends.Count > 0)
            {
                // The sharp pass draws with this camera's own matrices, so the characters line up
                // with the depth buffer they are tested against.
                _sharp.View = cam.worldToCameraMatrix;
                _sharp.Proj = cam.projectionMatrix;
                data.scriptableRenderer.EnqueuePass(_sharp);
            }
        }

        bool _EnsureMaterial()
        {
            var sh = Shader.Find("FenleZo/UiBackdrop");
            if (sh == null)
            {
                // The warning is logged only once, but the shader lookup is retried on every later
                // call.
                if (!_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Debug.LogWarning("[UiBackdrop] 셰이더 'FenleZo/UiBackdrop' 를 못 찾았다 — 배경 블러를 건너뛴다.");
                }
                return false;
            }
            // HideAndDontSave keeps the material out of scenes, and OnDestroy destroys it
            // explicitly.
            _mat = new Material(sh) { name = "RF_UiBackdrop", hideFlags = HideFlags.HideAndDontSave };
            return true;
        }
    }
}
