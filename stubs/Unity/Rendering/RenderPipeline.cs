// Stand-in for Unity's render-pipeline core (RenderPipelineAsset, RenderPipeline, RenderPipelineManager, ScriptableRenderContext, GraphicsSettings): callbacks are kept; no frame is rendered.
using System;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public abstract class RenderPipeline
    {
        /// <summary>No pipeline renders here, so no render request is supported.</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) { return false; }

        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }
}
