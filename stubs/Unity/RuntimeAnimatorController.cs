// Stand-in for Unity's RuntimeAnimatorController (a controller asset reference; no state machine runs).
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }
}
