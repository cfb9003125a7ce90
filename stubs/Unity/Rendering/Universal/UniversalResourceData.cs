// Stand-in for URP's UniversalResourceData (the frame's camera textures as RenderGraph handles; none are backed by pixels).
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalResourceData
    {
        public bool isActiveTargetBackBuffer { get; set; }
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public TextureHandle cameraColor { get; set; }
        public TextureHandle cameraOpaqueTexture { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
    }
}
