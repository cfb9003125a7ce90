// Stand-in for Unity's RenderTexture, RenderTextureFormat and RenderTextureReadWrite (a render target whose size and settings are kept; Create allocates nothing).
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        DefaultHDR = 9
    }

    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        /// <summary>Kept for callers that made one without a size (the stand-in's own users).</summary>
        internal RenderTexture() { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public bool Create() { return true; }
        public void Release() { }
    }
}
