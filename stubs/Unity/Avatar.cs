// Stand-in for Unity's Avatar (a rig description; none ship, so a made one is neither valid nor human unless told).
namespace UnityEngine
{
    public class Avatar : Object
    {
        public bool isValid { get; set; }
        public bool isHuman { get; set; }
    }
}
