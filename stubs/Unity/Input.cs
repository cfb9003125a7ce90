// Stand-in for Unity's old Input class (answers from the Input System's keyboard and mouse).
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Input
    {
        static ButtonControl Control(KeyCode key)
        {
            Keyboard kb = Keyboard.current;
            if (key >= KeyCode.A && key <= KeyCode.Z) return kb[Key.A + (key - KeyCode.A)];
            if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9) return kb[Key.Digit1 + (key - KeyCode.Alpha1)];
            if (key >= KeyCode.F1 && key <= KeyCode.F12) return kb[Key.F1 + (key - KeyCode.F1)];
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return kb[Key.Numpad0 + (key - KeyCode.Keypad0)];
            switch (key)
            {
                case KeyCode.Alpha0: return kb.digit0Key;
                case KeyCode.Return: return kb.enterKey;
                case KeyCode.KeypadEnter: return kb.numpadEnterKey;
                case KeyCode.Escape: return kb.escapeKey;
                case KeyCode.Space: return kb.spaceKey;
                case KeyCode.Tab: return kb.tabKey;
                case KeyCode.Backspace: return kb.backspaceKey;
                case KeyCode.Delete: return kb.deleteKey;
                case KeyCode.UpArrow: return kb.upArrowKey;
                case KeyCode.DownArrow: return kb.downArrowKey;
                case KeyCode.LeftArrow: return kb.leftArrowKey;
                case KeyCode.RightArrow: return kb.rightArrowKey;
                case KeyCode.LeftShift: return kb.leftShiftKey;
                case KeyCode.RightShift: return kb.rightShiftKey;
                case KeyCode.LeftControl: return kb.leftCtrlKey;
                case KeyCode.RightControl: return kb.rightCtrlKey;
                case KeyCode.LeftAlt: return kb.leftAltKey;
                case KeyCode.RightAlt: return kb.rightAltKey;
                case KeyCode.Mouse0: return Mouse.current.leftButton;
                case KeyCode.Mouse1: return Mouse.current.rightButton;
                case KeyCode.Mouse2: return Mouse.current.middleButton;
            }
            // Any other KeyCode gets null here, so GetKeyDown answers false for it, whereas
            // Unity's Input reports every KeyCode.
            return null;
        }

        public static bool GetKeyDown(KeyCode key) { ButtonControl c = Control(key); return c != null && c.wasPressedThisFrame; }
    }
}
