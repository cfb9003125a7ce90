// Stand-in for the Input System's Keyboard (one keyboard whose keys the host presses and releases).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.IMESelected;

        static Keyboard s_Current;

        /// <summary>The keyboard; there always is one (the host's).</summary>
        public static Keyboard current
        {
            // Unlike the Input System, where current is null while no keyboard is connected, this
            // stub creates and registers a keyboard on first access, so current is never null.
            get { if (s_Current == null) { s_Current = new Keyboard(); InputDevices.Add(s_Current); } return s_Current; }
        }

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount];

        public Keyboard() : base("Keyboard")
        {
            for (int i = 1; i < KeyCount; i++)
            {
                var k = (Key)i;
                string n = k.ToString();
                m_Keys[i] = new KeyControl(this, char.ToLowerInvariant(n[0]) + n.Substring(1), k);
            }
            shiftKey = new AnyKeyControl(this, "shift", m_Keys[(int)Key.LeftShift], m_Keys[(int)Key.RightShift]);
            ctrlKey = new AnyKeyControl(this, "ctrl", m_Keys[(int)Key.LeftCtrl], m_Keys[(int)Key.RightCtrl]);
            altKey = new AnyKeyControl(this, "alt", m_Keys[(int)Key.LeftAlt], m_Keys[(int)Key.RightAlt]);
            anyKey = new AnyKeyControl(this, "anyKey", m_Keys);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i];
            }
        }

        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl anyKey { get; }
        public IReadOnlyList<KeyControl> allKeys => Array.FindAll(m_Keys, k => k != null);

        /// <summary>Text typed this frame, one call per character (UI text fields may listen).</summary>
        public event Action<char> onTextInput;

        /// <summary>Not Unity API: the host sends typed text.</summary>
        public void SendText(string text)
        {
            if (text == null) return;
            foreach (char c in text) onTextInput?.Invoke(c);
        }

        /// <summary>Not Unity API: the host holds (true) or lets go of (false) a key; frames see it from the next one.</summary>
        public void SetKey(Key key, bool pressed) { this[key].SetPressed(pressed); }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl nKey => this[Key.N];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftCommandKey => this[Key.LeftMeta];
        public KeyControl rightCommandKey => this[Key.RightMeta];

        /// <summary>A button that is down while any of its keys is (shift = either shift key).</summary>
        sealed class AnyKeyControl : ButtonControl
        {
            readonly KeyControl[] m_Of;
            public AnyKeyControl(InputDevice device, string name, params KeyControl[] of) : base(device, name) { m_Of = of; }
            internal override void Step()
            {
                bool any = false;
                foreach (KeyControl k in m_Of) if (k != null && k.m_Held) { any = true; break; }
                m_Held = any;
                base.Step();
            }
        }
    }
}
