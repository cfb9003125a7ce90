/*
 * Adds a colour grade to the follow camera's image. A singleton component subscribes to URP's
 * per-camera begin event. When the camera being drawn is the follow camera, it builds the
 * "FenleZo/Grade" material on first use, then queues a GradePass to run after post-processing.
 * SetGrade stores the grading values on the pass. Each time the pass records, it copies those
 * values into four material vectors and adds one full-screen blit into a new texture. That texture
 * then becomes the camera colour.
 */
using FenleZo.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    [DefaultExecutionOrder(320)]
    public sealed class GradeFx : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, OnDestroy clears it only when it still points at this instance, and
        /// Ensure fills it when it is empty.
        /// </summary>
        public static GradeFx I { get; private set; }

        public bool Enabled = true;

        private GradePass _pass;
        private Material _mat;
        private bool _hooked;
        private bool _shaderMissingLogged;

        /// <summary>
        /// Looks in three places in order: the cached instance, then any GradeFx already in the
        /// scene, and finally a new component added to the follow camera's GameObject.
        /// </summary>
        public static GradeFx Ensure()
        {
            if (I != null) return I;
            var found = FindAnyObjectByType<GradeFx>();
            if (found != null) { I = found; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<GradeFx>();
            return I;
        }

        /// <summary>
        /// Does nothing until Awake has created the pass. The values are only stored here and reach
        /// the material at the pass's next RecordRenderGraph, so they apply from the next camera
        /// render. nightT travels in the w slot of the warm vector.
        /// </summary>
        public void SetGrade(Vector3 warm, float sat, float con, float lift,
                             float vig, float nightT, Vector3 warmTint)
        {
            if (_pass == null) return;
            _pass.Warm     = warm;
            _pass.Sat      = sat;
            _pass.Con      = con;
            _pass.Lift     = lift;
            _pass.Vig      = vig;
            _pass.NightT   = nightT;
            _pass.WarmTint = warmTint;
        }

        // ---------------- lifecycle ----------------

        private void Awake()
        {
            // A duplicate removes only this component, so the GameObject it sits on keeps its
            // other components.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            // Running after post-processing means the grade samples the already post-processed
            // colour.
            _pass = new GradePass { renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing };
        }

        private void OnEnable()
        {
            // The _hooked flag keeps repeated enables from adding the handler twice, which would
            // otherwise queue the pass twice per camera.
            if (_hooked) return;
            RenderPipelineManager.beginCameraRendering += _OnBeginCamera;
            _hooked = true;
        }

        private void OnDisable()
        {
            if (!_hooked) return;
            RenderPipelineManager.beginCameraRendering -= _OnBeginCamera;
            _hooked = false;
        }

        private void OnDestroy()
        {
            if (_hooked)
            {
                RenderPipelineManager.beginCameraRendering -= _OnBeginCamera;
                _hooked = false;
            }
            // The material is created with HideAndDontSave, so nothing in the scene owns it and it
            // must be destroyed here.
            if (_mat != null) { Destroy(_mat); _mat = null; }
            if (I == this) I = null;
        }

        /// <summary>
        /// Runs once per camera per frame, so every check after the camera filter is repeated for
        /// each follow-camera render. Setup runs every frame before EnqueuePass because it is what
        /// raises requiresIntermediateTexture.
        /// </summary>
        private void _OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (!Enabled || _pass == null) return;

            var follow = FollowCamera.I;
            if (follow == null || cam != follow.Cam) return;

            if (_mat == null && !_EnsureMaterial()) return;

            var data = cam.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;

            if (!_pass.Setup(_mat)) return;

            data.scriptableRenderer.EnqueuePass(_pass);
        }

        private bool _EnsureMaterial()
        {
            // If the shader is not found, _mat stays null, so the lookup is retried every frame.
            // The flag makes sure the warning is logged only once.
            var sh = Shader.Find("FenleZo/Grade");
            if (sh == null)
            {
                if (!_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Debug.LogWarning("[GradeFx] 셰이더 'FenleZo/Grade' 를 찾지 못했습니다 — 색보정을 건너뜁니다.");
                }
                return false;
            }
            _mat = new Material(sh) { name = "RF_Grade", hideFlags = HideFlags.HideAndDontSave };
            // The LDR check runs only on the call that creates the material, not on every frame.
            _WarnIfLdrGrading();
            return true;
        }

        // 밤 밴딩/주간 노을 클리핑은 파이프라인 에셋의 LDR 그레이딩 체인에서 비롯 — HDR 로 바꿔 달라 요청할 뿐,
        // 에셋을 스스로 고치지 않는다.
        private static void _WarnIfLdrGrading()
        {
            // A pipeline that is not URP gives null here and skips the warning.
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;
            if (asset.colorGradingMode == ColorGradingMode.HighDynamicRange) return;
            Debug.LogWarning("[GradeFx] URP 에셋의 Color Grading Mode 가 LDR 입니다 — 밤 밴딩/노을 클리핑이 생깁니다. "
                + "Assets/Settings/FenleZo_URP.asset 의 m_ColorGradingMode 를 1(HDR)로 바꿔 주세요(총괄).");
        }
    }

    // 색보정 RenderGraph 패스. 전체 화면 한 장짜리 블릿.
    public sealed class GradePass : ScriptableRenderPass
    {
        private const string PASS_NAME = "RF.Grade";

        // 톤맵 대신 얹는 은은한 비네트.
        public const float TS_VIGNETTE = 0.6f;

        private static readonly int ID_WARM  = Shader.PropertyToID("_RFGradeWarm");
        private static readonly int ID_PARAMS = Shader.PropertyToID("_RFGradeParams");
        private static readonly int ID_TINT  = Shader.PropertyToID("_RFGradeTint");
        private static readonly int ID_EXTRA = Shader.PropertyToID("_RFGradeExtra");

        /// <summary>
        /// Scale (1,1) with offset (0,0) samples the whole source texture.
        /// </summary>
        private static readonly Vector4 FULL_BLIT = new Vector4(1f, 1f, 0f, 0f);
        /// <summary>
        /// The delegate is cached in a static so that recording does not build a new delegate every
        /// frame.
        /// </summary>
        private static readonly BaseRenderFunc<PassData, RasterGraphContext> RENDER_FUNC = Execute;

        private sealed class PassData
        {
            public TextureHandle Src;
            public Material      Mat;
        }

        private Material _mat;

        public Vector3 Warm      = new Vector3(1.06f, 1.02f, 0.93f);
        public float   Sat       = 1.12f;
        public float   Con       = 1.02f;
        public float   Lift      = 0.052f;
        public float   Vig       = 0.14f;
        public float   NightT;
        public Vector3 WarmTint  = new Vector3(1.045f, 1.02f, 0.935f);
        public float   SrgbCompensate = 1f;

        public bool IsReady => _mat != null;

        public bool Setup(Material mat)
        {
            _mat = mat;
            if (_mat == null) return false;
            // Asks URP for an intermediate colour target. Even so, the back-buffer check below
            // still skips the pass if the active target is the back buffer.
            requiresIntermediateTexture = true;
            return true;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            if (_mat == null) return;

            var resources = frameData.Get<UniversalResourceData>();
            // The pass must read the active colour and write to a separate target. If the back
            // buffer is active, there is nothing to read from, so the pass bails out.
            if (resources == null || resources.isActiveTargetBackBuffer) return;

            var src = resources.activeColorTexture;
            if (!src.IsValid()) return;

            // Layout: _RFGradeWarm = (warm rgb, nightT), _RFGradeParams = (sat, con, lift, vig),
            // _RFGradeTint = (tint rgb, 0), _RFGradeExtra = (0.6 vignette, SrgbCompensate, 0, 0).
            _mat.SetVector(ID_WARM, new Vector4(Warm.x, Warm.y, Warm.z, NightT));
            _mat.SetVector(ID_PARAMS, new Vector4(Sat, Con, Lift, Vig));
            _mat.SetVector(ID_TINT, new Vector4(WarmTint.x, WarmTint.y, WarmTint.z, 0f));
            _mat.SetVector(ID_EXTRA, new Vector4(TS_VIGNETTE, SrgbCompensate, 0f, 0f));

            // The output takes the source's size and format. It is not cleared because the blit
            // writes every pixel, and it has no depth because only colour is written.
            var desc = renderGraph.GetTextureDesc(src);
            desc.name = "RF_Grade";
            desc.clearBuffer = false;
            desc.depthBufferBits = DepthBits.None;
            var outTex = renderGraph.CreateTexture(desc);

            using (var builder = renderGraph.AddRasterRenderPass<PassData>(PASS_NAME, out var pass))
            {
                pass.Src = src;
                pass.Mat = _mat;
                builder.UseTexture(src, AccessFlags.Read);
                builder.SetRenderAttachment(outTex, 0, AccessFlags.Write);
                // This stops the graph from culling the pass, since nothing declared here reads
                // outTex; it is only handed on through cameraColor.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc(RENDER_FUNC);
            }

            // Later passes and the final blit read the graded texture, and the original src is
            // left unchanged.
            resources.cameraColor = outTex;
        }

        private static void Execute(PassData data, RasterGraphContext ctx)
        {
            Blitter.BlitTexture(ctx.cmd, data.Src, FULL_BLIT, data.Mat, 0);
        }
    }
}
