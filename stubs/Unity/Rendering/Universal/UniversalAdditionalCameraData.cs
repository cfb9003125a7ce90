// Stand-in for URP's UniversalAdditionalCameraData, its enums and Camera.GetUniversalAdditionalCameraData (settings kept; each camera has one renderer that queues passes).
namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0 }

    public enum CameraOverrideOption { Off = 0, UsePipelineSettings = 2 }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        private readonly UniversalRenderer m_Renderer = new UniversalRenderer();

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        public ScriptableRenderer scriptableRenderer => m_Renderer;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first ask as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var go = camera.gameObject;
            var data = go.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = go.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }
}
