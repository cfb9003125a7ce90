// Stand-in for URP's ScriptableRenderPass, ScriptableRenderer and their enums (passes are kept in the renderer's queue; none is executed).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        AfterRenderingOpaques = 300,
        BeforeRenderingTransparents = 450,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600
    }

    [Flags]
    public enum ScriptableRenderPassInput { Depth = 1, Color = 4 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        public ScriptableRenderPassInput input { get; private set; }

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
