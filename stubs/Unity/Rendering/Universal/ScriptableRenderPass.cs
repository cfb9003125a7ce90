// Stand-in for URP's ScriptableRenderPass, ScriptableRenderer and their enums (passes are kept in the renderer's queue; none is executed).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210,
        AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000
    }

    [Flags]
    public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        public ScriptableRenderPassInput input { get; private set; }
        protected internal string passName { get; set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput) { input = passInput; }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();

        /// <summary>Kept in event order, once each, as URP sorts its queue; nothing runs them.</summary>
        public void EnqueuePass(ScriptableRenderPass pass)
        {
            if (pass == null || queue.Contains(pass)) return;
            int i = queue.Count;
            while (i > 0 && queue[i - 1].renderPassEvent > pass.renderPassEvent) i--;
            queue.Insert(i, pass);
        }
    }

    /// <summary>The renderer every camera has here (URP's default forward renderer).</summary>
    public sealed class UniversalRenderer : ScriptableRenderer
    {
    }
}
