/*
 * Implements the backdrop as a two-step separable blit in the render graph. UiBackdrop calls Setup
 * with its material and writes Blur, Dim and Desat each frame. RecordRenderGraph pushes those
 * values and the resolution into the material, then records two raster passes. The first runs
 * horizontally from the camera opaque texture into a transient texture, and the second runs
 * vertically from that texture into the active camera colour. Both passes share Execute and differ
 * only in the shader pass index.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>
    /// UI 뒤 배경 블러(UiBackdrop용) — 렌더 그래프 전용, 투명·UI 패스 이전에 큐된다.
    /// 불투명 텍스처를 셰이더 패스 0(수평)으로 임시 텍스처에, 패스 1(수직)로 카메라 컬러에 그리며
    /// 블러·암전·무채화를 함께 적용한다. see FenleZo.Render.UiBackdrop
    /// </summary>
    public sealed class UiBackdropPass : ScriptableRenderPass
    {
        const string PASS_H = "RF.UiBackdropH";
        const string PASS_V = "RF.UiBackdropV";

        Material _mat;
        public float Blur;
        public float Dim;
        public float Desat;

        static readonly int ID_PARAMS = Shader.PropertyToID("_RFBdParams");
        static readonly int ID_RES = Shader.PropertyToID("_RFBdRes");
        // 블릿 스케일·오프셋(전체 화면).
        static readonly Vector4 FULL_BLIT = new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// This is a cached static delegate, so recording each frame does not allocate a new one.
        /// </summary>
        static readonly BaseRenderFunc<PassData, RasterGraphContext> RENDER_FUNC = Execute;

        class PassData
        {
            public TextureHandle Src;
            public Material Mat;
            public int ShaderPass;
        }

        /// <summary>
        /// Returns false when mat is null; otherwise it requests an intermediate colour target and
        /// the opaque colour copy that RecordRenderGraph reads.
        /// </summary>
        public bool Setup(Material mat)
        {
            _mat = mat;
            if (_mat == null) return false;
            requiresIntermediateTexture = true;
            ConfigureInput(ScriptableRenderPassInput.Color);
            return true;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            // Blur is BLUR_MAX times the eased amount, so this skips frames where the eased amount
            // is below 0.005.
            if (_mat == null || Blur <= 5e-5f) return;
            var res = frameData.Get<UniversalResourceData>();
            if (res == null || res.isActiveTargetBackBuffer) return;
            var color = res.activeColorTexture;
            var opaque = res.cameraOpaqueTexture;
            if (!color.IsValid() || !opaque.IsValid()) return;

            var desc = renderGraph.GetTextureDesc(opaque);
            // Sizes come from the opaque texture and are floored at 1, so the texel size never
            // divides by zero; 1920×1080 gives _RFBdRes of (1920, 1080, ≈0.00052, ≈0.00093).
            int w = Mathf.Max(1, desc.width), h = Mathf.Max(1, desc.height);
            // 블러·암전·무채화 파라미터
            _mat.SetVector(ID_PARAMS, new Vector4(Blur, Mathf.Clamp01(Dim), Mathf.Clamp01(Desat), 0f));
            // 해상도와 텍셀 크기
            _mat.SetVector(ID_RES, new Vector4(w, h, 1f / w, 1f / h));

            // The temporary texture copies the opaque texture's size and format but drops depth
            // and MSAA, and it is not cleared because the full-screen horizontal pass writes every
            // texel.
            var desc2 = desc;
            desc2.name = "RF_UiBackdropH";
            desc2.clearBuffer = false;
            desc2.depthBufferBits = DepthBits.None;
            desc2.msaaSamples = MSAASamples.None;
            var tmp = renderGraph.CreateTexture(desc2);

            // The order matters: the vertical pass reads what the horizontal pass wrote, and only
            // the second pass writes the camera colour.
            AddPass(renderGraph, PASS_H, opaque, tmp, 0);
            AddPass(renderGraph, PASS_V, tmp, color, 1);
        }

        void AddPass(RenderGraph renderGraph, string name, TextureHandle src, TextureHandle dst,
                     int shaderPass)
        {
            using (var builder = renderGraph.AddRasterRenderPass<PassData>(name, out var data))
            {
                data.Src = src;
                data.Mat = _mat;
                data.ShaderPass = shaderPass;

                builder.UseTexture(src, AccessFlags.Read);
                // Write-only access is enough because the blit covers the whole target, and
                // disabling culling stops the graph from dropping either pass.
                builder.SetRenderAttachment(dst, 0, AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.SetRenderFunc(RENDER_FUNC);
            }
        }

        static void Execute(PassData data, RasterGraphContext ctx)
        {
            // FULL_BLIT has scale (1,1) and offset (0,0), so the blit samples the whole source.
            Blitter.BlitTexture(ctx.cmd, data.Src, FULL_BLIT, data.Mat, data.ShaderPass);
        }
    }
}
