// Stand-in for the player's pointer and keyboard reaching the UI: the ui, click and type commands and where the mouse points, through UIElementsHost.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public sealed partial class Commands
    {
        /// <summary>Prints the shown element tree of every panel (type, #name, "text", one a line, indented).</summary>
        void PrintUi()
        {
            if (UIElementsHost.Panels.Count == 0) { m_Out.WriteLine("(no UI)"); return; }
            UIElementsHost.Dump(m_Out);
        }

        /// <summary>The innermost shown, enabled Button or clickable element with this text (UIElementsHost.FindClickable) gets a left press and release.</summary>
        bool Click(string text)
        {
            VisualElement target = UIElementsHost.FindClickable(text);
            if (target == null || !UIElementsHost.Click(target))
            {
                Error("no visible, enabled element with text \"" + text + "\"");
                return false;
            }
            return true;
        }

        /// <summary>A point on screen: X Y (pixels, origin bottom-left), else the centre of the shown element FindShown gives for #NAME or TEXT.</summary>
        bool TryAt(string arg, out Vector2 at)
        {
            if (TryPoint(arg, out at)) return true;
            VisualElement e = UIElementsHost.FindShown(arg);
            if (e != null && UIElementsHost.ScreenPoint(e, out at)) return true;
            Error(e == null ? "no shown element \"" + arg + "\" (or X Y)" : "\"" + arg + "\" is not on screen");
            return false;
        }

        static TextField FocusedField()
        {
            foreach (IPanel p in UIElementsHost.Panels)
            {
                var e = p.focusController?.focusedElement as VisualElement;
                if (e == null) continue;
                return e as TextField ?? e.GetFirstAncestorOfType<TextField>();
            }
            return null;
        }

        static bool Usable(TextField f)
        {
            return f != null && UIElementsHost.IsShown(f) && f.enabledInHierarchy && !f.isReadOnly;
        }

        /// <summary>
        /// Into the focused text field while it is empty; else the first shown empty one (so two
        /// type lines fill a form's two fields); else the focused one. Enter is not sent: "key enter" does that.
        /// </summary>
        bool Type(string text)
        {
            TextField focused = FocusedField();
            TextField field = Usable(focused) && string.IsNullOrEmpty(focused.value) ? focused : null;
            if (field == null)
                field = UIElementsHost.Roots.SelectMany(r => r.Query<TextField>().ToList())
                    .FirstOrDefault(f => Usable(f) && string.IsNullOrEmpty(f.value));
            if (field == null && Usable(focused)) field = focused;
            if (field == null || !UIElementsHost.Type(field, text, false))
            {
                Error("no focused or empty text field to type into");
                return false;
            }
            Keyboard.current.SendText(text);
            return true;
        }

        /// <summary>A key also reaches the focused UI element as KeyDown/KeyUp (Enter submits a field).</summary>
        static void SendKeyToFocusedUi(Key key)
        {
            KeyCode code = ToKeyCode(key);
            if (code == KeyCode.None || UIElementsHost.Panels.Count == 0) return;
            char c = code == KeyCode.Return || code == KeyCode.KeypadEnter ? '\n' : '\0';
            UIElementsHost.SendKey(code, c);
        }

        static KeyCode ToKeyCode(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            switch (key)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Escape: return KeyCode.Escape;
                case Key.Space: return KeyCode.Space;
                case Key.Tab: return KeyCode.Tab;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.Delete: return KeyCode.Delete;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                default: return KeyCode.None;
            }
        }
    }
}
