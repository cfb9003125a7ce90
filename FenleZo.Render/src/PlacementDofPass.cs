/*
 * Blurs the camera colour by depth for placement mode, as a separable blur over two raster passes.
 * Both passes use the same material: shader pass 0 writes a horizontal result, and shader pass 1
 * blurs that result vertically. PlacementDof fills the public fields each LateUpdate. Recording
 * packs them into material properties and binds the camera depth texture when it exists. The
 * vertical output then replaces the camera colour.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    public sealed class PlacementDofPass : ScriptableRenderPass
    {
        public PlacementDofPass() { }

        private const string PASS_H = "RF.PlacementDofH";
        private const string PASS_V = "RF.PlacementDofV";

        private static readonly int ID_PARAMS = Shader.PropertyToID("_RFDofParams");
        private static readonly int ID_FOCUS = Shader.PropertyToID("_RFDofFocus");
        private static readonly int ID_FOCUS_DEPTH = Shader.PropertyToID("_RFDofFocusDepth");
        private static readonly int ID_RES = Shader.PropertyToID("_RFDofRes");
        private static readonly int ID_DEPTH_TEX = Shader.PropertyToID("_RFDofDepth");

        private static readonly Vector4 FULL_BLIT = new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// A single render function serves both passes; PassData.ShaderPass picks horizontal or
        /// vertical.
        /// </summary>
        private static readonly BaseRenderFunc<PassData, RasterGraphContext> RENDER_FUNC = ExecuteBlur;

        private class PassData
        {
            public TextureHandle Src;
            public TextureHandle Depth;
            public Material Mat;
            public int ShaderPass;
            public bool BindDepth;
        }

        private Material _mat;

        public float BlurStrength;                          // 0=선명
        /// <summary>
        /// At record time this is clamped to at least 0.5 before it reaches the shader.
        /// </summary>
        public float DofRange = 9f;                         // 초점면 앞/뒤 깊이 범위(eye 단위)
        public float DepthFocus = 1f;                       // 깊이 초점 사용(0/1)
        public float FocusDepth = 12f;                      // eye 깊이 단위
        public Vector2 FocusCenter = new Vector2(0.5f, 0.5f);     // 포커스 중심(uv)
        public float FocusRadius = 0.8f;                          // 포커스 반경
        public float FocusSoft = 0.7f;                            // 포커스 소프트

        public bool IsReady => _mat != null;

        public bool Setup(Material mat)
        {
            _mat = mat;
            if (_mat == null) return false;
            requiresIntermediateTexture = true;
            // Asks URP to produce the camera depth texture. If it is still missing, hasDepth
            // becomes false, which both tells the shader and skips the depth binding.
            ConfigureInput(ScriptableRenderPassInput.Depth);
            return true;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            if (_mat == null) return;

            var resources = frameData.Get<UniversalResourceData>();
            if (resources == null || resources.isActiveTargetBackBuffer) return;

            var src = resources.activeColorTexture;
            if (!src.IsValid()) return;
            var depth = resources.cameraDepthTexture;
            bool hasDepth = depth.IsValid();

            var desc = renderGraph.GetTextureDesc(src);
            // Clamping to 1 keeps 1/w and 1/h finite. For example, 1920x1080 gives _RFDofRes =
            // (1920, 1080, ~0.00052, ~0.00093).
            int w = Mathf.Max(1, desc.width), h = Mathf.Max(1, desc.height);

            // Layout: x = blur strength, y = depth range, z = depth-focus switch (0/1), w = 1 when
            // a depth texture is available.
            _mat.SetVector(ID_PARAMS, new Vector4(BlurStrength, Mathf.Max(0.5f, DofRange),
                DepthFocus, hasDepth ? 1f : 0f));
            _mat.SetVector(ID_FOCUS, new Vector4(FocusCenter.x, FocusCenter.y, FocusRadius, FocusSoft));
            _mat.SetFloat(ID_FOCUS_DEPTH, FocusDepth);
            _mat.SetVector(ID_RES, new Vector4(w, h, 1f / w, 1f / h));

            // Both intermediate targets have the source's size and format and no depth. They are
            // not cleared because each blit covers the whole target.
            var descH = desc; descH.name = "RF_PlacementDofH"; descH.clearBuffer = false; descH.depthBufferBits = DepthBits.None;
            var blurH = renderGraph.CreateTexture(descH);
            var descV = desc; descV.name = "RF_PlacementDofV"; descV.clearBuffer = false; descV.depthBufferBits = DepthBits.None;
            var blurV = renderGraph.CreateTexture(descV);

            // The horizontal pass writes blurH and the vertical pass reads it. That read/write
            // dependency fixes the order in the graph.
            AddBlurPass(renderGraph, PASS_H, src, blurH, depth, hasDepth, 0);
            AddBlurPass(renderGraph, PASS_V, blurH, blurV, depth, hasDepth, 1);

            // The blurred result takes the place of the camera colour, and src is left unchanged.
            resources.cameraColor = blurV;
        }

        private void AddBlurPass(RenderGraph renderGraph, string name, TextureHandle src,
                                 TextureHandle dst, TextureHandle depth, bool hasDepth, int shaderPass)
        {
            using (var builder = renderGraph.AddRasterRenderPass<PassData>(name, out var data))
            {
                data.Src = src;
                data.Depth = depth;
                data.Mat = _mat;
                data.ShaderPass = shaderPass;
                data.BindDepth = hasDepth;

                builder.UseTexture(src, AccessFlags.Read);
                // Depth is declared as an input only when its handle is valid, so the graph is
                // never given an invalid handle.
                if (hasDepth) builder.UseTexture(depth, AccessFlags.Read);
                builder.SetRenderAttachment(dst, 0, AccessFlags.Write);

                builder.AllowPassCulling(false);
                builder.SetRenderFunc(RENDER_FUNC);
            }
        }

        private static void ExecuteBlur(PassData data, RasterGraphContext ctx)
        {
            // The depth texture is bound inside the render function, at execution, when the handle
            // refers to a real texture.
            if (data.BindDepth) data.Mat.SetTexture(ID_DEPTH_TEX, data.Depth);
            Blitter.BlitTexture(ctx.cmd, data.Src, FULL_BLIT, data.Mat, data.ShaderPass);
        }
    }
}
