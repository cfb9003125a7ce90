// Stand-in for Unity's uGUI Image (keeps its sprite and fill amount).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        private float fill = 1f;

        public Sprite sprite { get; set; }

        /// <summary>Held between 0 and 1, as in Unity.</summary>
        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }
    }
}
