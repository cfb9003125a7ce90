// Stand-in for URP's UniversalAdditionalLightData (per-light URP settings kept as set).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
    }
}
