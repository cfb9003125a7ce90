/*
 * Draws one mesh with a given material, model matrix and property block straight onto the camera's
 * active colour texture as a raster pass in URP's render graph. The caller sets the public fields;
 * RecordRenderGraph copies them into pass data, and Execute sets the given view and projection
 * before drawing.
 */
using UnityEngine;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
namespace FenleZo.Render
{
    public sealed class WorldCardOverlayPass : ScriptableRenderPass
    {
        public Mesh Mesh;
        public Material Mat;
        public MaterialPropertyBlock Mpb;
        public Matrix4x4 Model;
        public Matrix4x4 View, Proj;

        /// <summary>
        /// Holding the delegate in a static field creates it once instead of at every recording.
        /// </summary>
        static readonly BaseRenderFunc<PassData, RasterGraphContext> RenderFunc = Execute;

        class PassData
        {
            public Mesh M;
            public Material Mat;
            public MaterialPropertyBlock B;
            public Matrix4x4 Model;
            public Matrix4x4 View, Proj;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            // A missing mesh or material, missing resource data or an invalid colour target adds
            // no pass for this frame.
            if (Mesh == null || Mat == null) return;
            var res = frameData.Get<UniversalResourceData>();
            if (res == null) return;

            TextureHandle color = res.activeColorTexture;
            if (!color.IsValid()) return;

            using (var b = renderGraph.AddRasterRenderPass<PassData>("RF.WorldCardOverlay", out var d))
            {
                d.M = Mesh;
                d.Mat = Mat;
                d.B = Mpb;
                d.Model = Model;
                d.View = View;
                d.Proj = Proj;

                // ReadWrite keeps what is already in the colour target, so the mesh is drawn over
                // it.
                b.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                // The pass has no output that a later pass reads, so culling is turned off to keep
                // it in the graph.
                b.AllowPassCulling(false);
                b.SetRenderFunc(RenderFunc);
            }
        }

        static void Execute(PassData data, RasterGraphContext ctx)
        {
            // The draw uses the caller's view and projection, not the camera's own.
            ctx.cmd.SetViewProjectionMatrices(data.View, data.Proj);
            ctx.cmd.DrawMesh(data.M, data.Model, data.Mat, 0, 0, data.B);
        }
    }
}
