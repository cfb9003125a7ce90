// Stand-in for Unity's Blitter (full-screen blits are accepted and draw nothing).
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, TextureHandle source, Vector4 scaleBias, Material material, int pass) { }
    }
}
