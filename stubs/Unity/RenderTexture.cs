// Stand-in for Unity's RenderTexture (a texture target; minimal here, sizes come from Texture).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
    }
}
