// Stand-in for Unity's QualitySettings and ColorSpace (settings kept as set; the project renders in linear space).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace { Linear = 1 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}
