// Stand-in for Unity's AudioListener (the listening point; nothing is heard).
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
