using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>
    /// 메뉴 블러가 캐릭터까지 흐리던 것을 막는다. UiBackdropPass(블러)가 큐된 <b>다음</b>에 로컬 캐릭터
    /// 렌더러들을 카메라 컬러에 다시 그리며, 기존 깊이 버퍼로 검사해 가려진 부분은 그리지 않는다.
    /// 별도 카메라나 렌더 텍스처 없이 패스 하나로 처리한다.
    /// </summary>
    public sealed class UiBackdropKeepSharpPass : ScriptableRenderPass
    {
        /// <summary>
        /// Filled again by UiBackdrop each camera frame; the list instance is shared with the
        /// recorded pass data, not copied.
        /// </summary>
        public readonly List<Renderer> Rends = new List<Renderer>(8);
        public Matrix4x4 View, Proj;

        static readonly BaseRenderFunc<PassData, RasterGraphContext> RENDER_FUNC = Execute;

        class PassData
        {
            public List<Renderer> R;
            public Matrix4x4 View, Proj;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            // With nothing to draw, no pass is recorded at all.
            if (Rends.Count == 0) return;
            var res = frameData.Get<UniversalResourceData>();
            if (res == null) return;
            var color = res.activeColorTexture;
            var depth = res.activeDepthTexture;
            if (!color.IsValid() || !depth.IsValid()) return;

            using (var builder = renderGraph.AddRasterRenderPass<PassData>(
                       "RF.UiBackdropKeepSharp", out var data))
            {
                // The list is referenced, not copied, so it must not be cleared between recording
                // and execution in the same frame.
                data.R = Rends;
                data.View = View;
                data.Proj = Proj;
                // 컬러에 그리되 기존 깊이로 검사만 한다 — 더 가까운 배경에 가려진 픽셀은 그리지 않는다.
                builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                // Depth is read-only, so the redraw is tested against scene depth without writing
                // it, and nearer scenery still hides the character.
                builder.SetRenderAttachmentDepth(depth, AccessFlags.Read);
                // This pass writes only to the shared camera color, so culling is turned off to
                // keep the graph from dropping it.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc(RENDER_FUNC);
            }
        }

        static void Execute(PassData data, RasterGraphContext ctx)
        {
            // 카메라의 뷰·투영 행렬로 그린다.
            ctx.cmd.SetViewProjectionMatrices(data.View, data.Proj);
            var list = data.R;
            for (int i = 0; i < list.Count; i++)
            {
                var rend = list[i];
                if (rend == null || !rend.enabled || !rend.gameObject.activeInHierarchy) continue;
                // Each material slot is drawn as the submesh of the same index, always with shader
                // pass 0.
                var mats = rend.sharedMaterials;
                if (mats == null) continue;
                for (int m = 0; m < mats.Length; m++)
                    if (mats[m] != null) ctx.cmd.DrawRenderer(rend, mats[m], m, 0);
            }
        }
    }
}
