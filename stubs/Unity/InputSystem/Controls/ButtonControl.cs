// Stand-in for the Input System's AxisControl/ButtonControl/KeyControl (held state set by the host; pressed/released compared with the last frame).
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Set;   // what the host set
        internal float m_Value; // this frame's value

        public AxisControl(InputDevice device, string name) : base(device, name) { }

        public override float ReadValue() { return m_Value; }
        internal override float Magnitude => Mathf.Abs(m_Value);
        internal override void Step() { m_Value = m_Set; }
    }

    public class ButtonControl : AxisControl
    {
        internal bool m_Held;     // what the host set
        bool m_Now, m_Before;

        public ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => m_Now;
        public bool wasPressedThisFrame => m_Now && !m_Before;
        public bool wasReleasedThisFrame => !m_Now && m_Before;

        internal void SetPressed(bool pressed) { m_Held = pressed; }

        internal override void Step()
        {
            m_Before = m_Now;
            m_Now = m_Held;
            m_Value = m_Now ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(InputDevice device, string name, Key key) : base(device, name) { keyCode = key; }
        public Key keyCode { get; }
    }
}
