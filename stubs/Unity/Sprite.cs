// Stand-in for Unity's Sprite (an image reference for UI; it holds nothing here).
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
    }
}
