// Stand-in for Unity's SystemInfo (answers for a plain desktop device with no GPU work behind it).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
    }
}
