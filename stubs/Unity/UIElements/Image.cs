// Stand-in for UnityEngine.UIElements.Image (keeps its texture or sprite and scale mode; nothing is drawn).
namespace UnityEngine.UIElements
{
    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image() { AddToClassList(ussClassName); }

        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }
}
