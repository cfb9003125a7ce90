// Stand-in for Unity's render-state enums (BlendMode, CompareFunction, CullMode, AmbientMode, CopyTextureSupport, DepthBits, MSAASamples; kept, not used).
using System;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1, SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction { Always = 8 }

    public enum CullMode { Off = 0 }

    public enum AmbientMode { Skybox = 0, Trilight = 1 }

    [Flags]
    public enum CopyTextureSupport { Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    public enum DepthBits { None = 0 }

    public enum MSAASamples { None = 1 }
}
