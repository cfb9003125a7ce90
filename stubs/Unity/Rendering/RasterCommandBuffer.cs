// Stand-in for Unity's RasterCommandBuffer (commands are accepted and dropped; nothing executes on a GPU).
namespace UnityEngine.Rendering
{
    /// <summary>The raster-pass command list RenderGraph hands to a render function.</summary>
    public class RasterCommandBuffer
    {
        internal RasterCommandBuffer() { }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
    }
}
