// Stand-in for the player's pointer pressing UI by place: click X Y, for elements with no text (colour swatches).
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public sealed partial class Commands
    {
        /// <summary>
        /// The clickable element under a point of the ui tree's boxes (x right, y down), topmost
        /// panel first: the element picked there, or its nearest clickable ancestor.
        /// </summary>
        static VisualElement ClickableAt(Vector2 at)
        {
            foreach (IPanel p in UIElementsHost.Panels)
                for (VisualElement e = p.Pick(at); e != null; e = e.hierarchy.parent)
                    if (UIElementsHost.IsClickable(e)) return e;
            return null;
        }
    }
}
