// Stand-in for Unity's AudioListener (the listening point; global volume and pause are kept; nothing is heard).
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        public static float volume { get { return s_Volume; } set { s_Volume = Mathf.Clamp01(value); } }
        private static float s_Volume = 1f;
        public static bool pause { get; set; }
    }
}
