// Stand-in for Unity's GUIContent (text for immediate-mode GUI calls; nothing is drawn).
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; } = string.Empty;
    }
}
