// Stand-in for Unity's GUIContent (text, image and tooltip for immediate-mode GUI calls; nothing is drawn).
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        public string text { get; set; } = string.Empty;
        public Texture image { get; set; }
        public string tooltip { get; set; } = string.Empty;
    }
}
