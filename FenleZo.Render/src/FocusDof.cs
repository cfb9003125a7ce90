using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// The miniature depth-of-field switch and its focus: WorldLighting blurs around this distance
    /// while placing. The focus is the player (the camera orbits it), measured from the main
    /// camera; 0 when there is no camera or game yet, which keeps the previous focus.
    /// </summary>
    public static class FocusDof
    {
        public static bool Enabled = true;

        public static float CurrentDistance
        {
            get
            {
                var cam = Camera.main;
                var gr = GameRoot.I;
                if (cam == null || gr == null || !gr.Ready) return 0f;
                return Vector3.Distance(cam.transform.position, gr.PlayerRenderPos);
            }
        }
    }
}
