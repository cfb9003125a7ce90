// Stand-in for URP's DecalProjector (size, pivot, material and layer mask kept; nothing is projected).
namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public uint renderingLayerMask { get; set; } = 1u;
    }
}
