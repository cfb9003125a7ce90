// Stand-in for Unity's MotionVectorGenerationMode (a renderer setting; kept, not used).
namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
}
