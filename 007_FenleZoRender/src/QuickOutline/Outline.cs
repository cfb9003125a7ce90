using UnityEngine;

namespace QuickOutline
{
    /// <summary>
    /// Outline highlight on a GameObject's renderers (the QuickOutline asset's component). Keeps
    /// its mode, colour and width; while enabled, IsShown is true. No outline pass draws here.
    /// </summary>
    [DisallowMultipleComponent]
    public class Outline : MonoBehaviour
    {
        public enum Mode { OutlineAll, OutlineVisible, OutlineHidden, OutlineAndSilhouette, SilhouetteOnly }

        public Mode OutlineMode { get; set; } = Mode.OutlineAll;
        public Color OutlineColor { get; set; } = Color.white;
        public float OutlineWidth { get; set; } = 2f;
        public bool IsShown { get; private set; }

        void OnEnable() { IsShown = true; }
        void OnDisable() { IsShown = false; }
    }
}
