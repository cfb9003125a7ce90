// Stand-in for UI Toolkit's runtime event system: each frame it turns the Input System's mouse into pointer events for the panel under it (enter/leave, move, down, up, wheel).
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    internal static class PointerInput
    {
        static readonly Event s_Event = new Event();
        static readonly List<VisualElement> s_Hover = new List<VisualElement>();
        static readonly List<VisualElement> s_NextHover = new List<VisualElement>();
        static Vector2 s_LastScreen, s_LastAt;
        static bool s_HasLast;
        static int s_Held;

        /// <summary>
        /// The panel that gets the pointer is the one holding its capture, else the topmost whose
        /// screen-to-panel point lies inside it and picks an element there (a panel whose
        /// SetScreenToPanelSpaceFunction gives NaN takes none, as in Unity).
        /// </summary>
        internal static void Pump()
        {
            Mouse mouse = Mouse.current;
            Vector2 screen = mouse.position.ReadValue();
            var topLeft = new Vector2(screen.x, Screen.height - screen.y);
            BaseVisualElementPanel panel = null;
            VisualElement picked = null, captor = null;
            Vector2 at = default(Vector2);
            foreach (var p in BaseVisualElementPanel.s_Panels)
            {
                Vector2 q = p.ScreenToPanel(topLeft);
                if (!(p.GetCapturingElement(PointerId.mousePointerId) is VisualElement c) || float.IsNaN(q.x) || float.IsNaN(q.y)) continue;
                panel = p; captor = c; at = q; picked = p.Pick(q);
                break;
            }
            if (panel == null)
                foreach (IPanel ip in UIElementsHost.Panels)
                {
                    var p = (BaseVisualElementPanel)ip;
                    Vector2 q = p.ScreenToPanel(topLeft), size = p.Size;
                    if (!(q.x >= 0f && q.y >= 0f && q.x <= size.x && q.y <= size.y)) continue;
                    VisualElement hit = p.Pick(q);
                    if (hit == null) continue;
                    panel = p; picked = hit; at = q;
                    break;
                }

            EventModifiers mods = Modifiers();
            UpdateHover(picked, at, mods);
            int held = (mouse.leftButton.isPressed ? 1 : 0) | (mouse.rightButton.isPressed ? 2 : 0) | (mouse.middleButton.isPressed ? 4 : 0);
            VisualElement target = captor ?? picked;
            if (target != null && s_HasLast && screen != s_LastScreen)
                Send<PointerMoveEvent>(target, held != 0 ? EventType.MouseDrag : EventType.MouseMove, at, at - s_LastAt, -1, mods);
            for (int b = 0; b < 3; b++)
            {
                int bit = 1 << b;
                bool was = (s_Held & bit) != 0, now = (held & bit) != 0;
                if (!was && now && picked != null) Send<PointerDownEvent>(picked, EventType.MouseDown, at, Vector2.zero, b, mods);
                if (was && !now)
                {
                    // A release goes to the element that captured the press, wherever the pointer is.
                    var up = (panel?.GetCapturingElement(PointerId.mousePointerId) as VisualElement) ?? picked;
                    if (up != null) Send<PointerUpEvent>(up, EventType.MouseUp, at, Vector2.zero, b, mods);
                }
            }
            Vector2 wheel = mouse.scroll.ReadValue();
            if (picked != null && wheel != Vector2.zero)
            {
                // UI wheel deltas count lines, positive downwards: one 120-unit notch up is -1.
                s_Event.type = EventType.ScrollWheel; s_Event.mousePosition = at; s_Event.delta = -wheel / 120f;
                s_Event.button = 0; s_Event.clickCount = 0; s_Event.modifiers = mods;
                using (var e = WheelEvent.GetPooled(s_Event)) { e.target = picked; picked.SendEvent(e); }
            }
            s_Held = held;
            s_LastScreen = screen;
            s_LastAt = at;
            s_HasLast = true;
        }

        /// <summary>Leave for the elements the pointer left (innermost first), enter for those it reached (outermost first).</summary>
        static void UpdateHover(VisualElement picked, Vector2 at, EventModifiers mods)
        {
            s_NextHover.Clear();
            for (var e = picked; e != null; e = e.hierarchy.parent) s_NextHover.Add(e);
            foreach (var e in s_Hover)
                if (!s_NextHover.Contains(e)) Send<PointerLeaveEvent>(e, EventType.MouseMove, at, Vector2.zero, -1, mods);
            for (int i = s_NextHover.Count - 1; i >= 0; i--)
                if (!s_Hover.Contains(s_NextHover[i])) Send<PointerEnterEvent>(s_NextHover[i], EventType.MouseMove, at, Vector2.zero, -1, mods);
            s_Hover.Clear();
            s_Hover.AddRange(s_NextHover);
        }

        static EventModifiers Modifiers()
        {
            Keyboard kb = Keyboard.current;
            EventModifiers m = EventModifiers.None;
            if (kb.shiftKey.isPressed) m |= EventModifiers.Shift;
            if (kb.ctrlKey.isPressed) m |= EventModifiers.Control;
            if (kb.altKey.isPressed) m |= EventModifiers.Alt;
            if (kb.leftMetaKey.isPressed || kb.rightMetaKey.isPressed) m |= EventModifiers.Command;
            return m;
        }

        static void Send<T>(VisualElement target, EventType type, Vector2 at, Vector2 delta, int button, EventModifiers mods) where T : PointerEventBase<T>, new()
        {
            s_Event.type = type; s_Event.mousePosition = at; s_Event.delta = delta;
            s_Event.button = button; s_Event.clickCount = 1; s_Event.modifiers = mods;
            using (var e = PointerEventBase<T>.GetPooled(s_Event)) { e.target = target; target.SendEvent(e); }
        }
    }
}
