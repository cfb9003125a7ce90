// Stand-in for URP's UniversalRenderPipelineAsset, UniversalRenderPipeline and ColorGradingMode (settings kept; no pipeline runs).
namespace UnityEngine.Rendering.Universal
{
    public enum ColorGradingMode { LowDynamicRange = 0, HighDynamicRange = 1 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public ColorGradingMode colorGradingMode { get; set; } = ColorGradingMode.LowDynamicRange;
        public bool supportsCameraOpaqueTexture { get; set; }
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        /// <summary>A request to render one camera into a destination texture.</summary>
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
