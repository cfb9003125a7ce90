// Stand-in for Unity's Graphics and RenderParams (draw calls draw nothing; CopyTexture copies texels between readable textures).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            matProps = null;
            camera = null;
            layer = 0;
            renderingLayerMask = 1u;
            rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera;
        }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
    }

    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }

        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1) { }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = 1023, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }

        /// <summary>Copies the region texel by texel when both are Texture2Ds; other targets keep nothing.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // The element and mip arguments are ignored, and texels outside either texture are
            // skipped silently; in Unity those arguments select the array slice and mip level, and
            // an out-of-range region is reported as an error.
            if (!(src is Texture2D s) || !(dst is Texture2D d)) return;
            for (int y = 0; y < srcHeight; y++)
            {
                int dy = dstY + y;
                if (dy < 0 || dy >= d.height || srcY + y >= s.height) continue;
                for (int x = 0; x < srcWidth; x++)
                {
                    int dx = dstX + x;
                    if (dx < 0 || dx >= d.width || srcX + x >= s.width) continue;
                    d.SetPixel(dx, dy, s.GetPixel(srcX + x, srcY + y));
                }
            }
        }
    }
}
