// Stand-in for Unity's AudioMixer (UnityEngine.Audio). No game part uses a mixer, but FenleZo.Audio's AudioService imports the namespace, so one empty type keeps it.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }
}
