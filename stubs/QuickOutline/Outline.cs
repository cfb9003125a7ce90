// Stand-in for the QuickOutline asset, an outside package whose Outline component draws a hover
// outline around a GameObject's renderers (FenleZo.Render's HoverFx uses it). Only what the game
// calls: the component keeps the mode, colour and width it is given; no outline is drawn.
using UnityEngine;

namespace QuickOutline
{
    [DisallowMultipleComponent]
    public class Outline : MonoBehaviour
    {
        public enum Mode { OutlineVisible }

        public Mode OutlineMode { get; set; }
        public Color OutlineColor { get; set; }
        public float OutlineWidth { get; set; }
    }
}
