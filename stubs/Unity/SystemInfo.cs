// Stand-in for Unity's SystemInfo (answers for a plain desktop device with no GPU work behind it).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => true;
        public static int processorCount => System.Environment.ProcessorCount;
        public static string deviceModel => "Stand-in";
        public static string graphicsDeviceName => "Stand-in";
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 2048;
    }
}
