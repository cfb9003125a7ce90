// Stand-in for URP's DecalProjector (size, pivot, material and layer mask kept; nothing is projected).
namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public Vector2 uvScale { get; set; } = Vector2.one;
        public Vector2 uvBias { get; set; } = Vector2.zero;
        public float fadeFactor { get; set; } = 1f;
        public float drawDistance { get; set; } = 1000f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public uint renderingLayerMask { get; set; } = 1u;
    }
}
