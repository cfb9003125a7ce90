// Stand-in for Unity's ScaleMode (how an image fits its rect).
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
}
