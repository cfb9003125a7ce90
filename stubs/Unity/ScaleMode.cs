// Stand-in for Unity's ScaleMode (how an image fits its rect).
namespace UnityEngine
{
    public enum ScaleMode { ScaleToFit = 2 }
}
