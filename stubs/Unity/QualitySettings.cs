// Stand-in for Unity's QualitySettings and ColorSpace (settings kept as set; the project renders in linear space).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}
