// Stand-in for Unity's Light, LightType, LightShadows and LightRenderMode (settings kept as set; nothing is lit).
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Spot (0) and the area light types are missing here.
    /// </summary>
    public enum LightType { Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
    }
}
