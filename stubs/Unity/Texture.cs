// Stand-in for Unity's Texture base and its sampling enums (sizes and settings kept; nothing on a GPU).
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat
    {
        Alpha8 = 1, RGBA32 = 4, ARGB32 = 5,
        RG16 = 62, R8 = 63
    }

    public abstract class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }
}
