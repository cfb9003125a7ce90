// Stand-in for the Input System's Pointer and Mouse (one mouse: position, buttons and wheel set by the host; delta from the last frame).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        public Pointer(string name) : base(name)
        {
            position = new Vector2Control(this, "position");
            delta = new DeltaControl(this, "delta");
            press = new ButtonControl(this, "press");
        }

        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;

        /// <summary>The mouse; there always is one (the host's).</summary>
        public static Mouse current
        {
            get { if (s_Current == null) { s_Current = new Mouse(); InputDevices.Add(s_Current); } return s_Current; }
        }

        Vector2 m_LastPos;
        bool m_Moved;

        public Mouse() : base("Mouse")
        {
            leftButton = new ButtonControl(this, "leftButton");
            rightButton = new ButtonControl(this, "rightButton");
            middleButton = new ButtonControl(this, "middleButton");
            forwardButton = new ButtonControl(this, "forwardButton");
            backButton = new ButtonControl(this, "backButton");
            scroll = new DeltaControl(this, "scroll");
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public DeltaControl scroll { get; }

        /// <summary>Not Unity API: the host moves the pointer (screen pixels, origin bottom-left).</summary>
        public void SetPosition(Vector2 p) { position.Set(p); m_Moved = true; }

        /// <summary>Not Unity API: the host holds or lets go of a button (0 left, 1 right, 2 middle).</summary>
        public void SetButton(int button, bool pressed)
        {
            ButtonControl b = button == 0 ? leftButton : button == 1 ? rightButton : middleButton;
            b.SetPressed(pressed);
            if (button == 0) press.SetPressed(pressed);
        }

        /// <summary>Not Unity API: the host turns the wheel (counted for the next frame only).</summary>
        public void AddScroll(Vector2 s) { scroll.Set(scroll.Pending + s); }

        internal override void Step()
        {
            Vector2 now = position.Pending;
            delta.Set(m_Moved ? now - m_LastPos : Vector2.zero);
            m_LastPos = now;
            m_Moved = false;
            base.Step();
            scroll.Set(Vector2.zero); // the wheel counts for one frame
        }
    }
}
