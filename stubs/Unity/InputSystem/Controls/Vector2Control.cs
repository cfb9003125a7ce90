// Stand-in for the Input System's Vector2Control (two axes; the host sets them).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(InputDevice device, string name) : base(device, name)
        {
            // The axis is named as the parent's name plus "/x" here, while the Input System names
            // this child just "x".
            x = new AxisControl(device, name + "/x");
            y = new AxisControl(device, name + "/y");
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        public override Vector2 ReadValue() { return new Vector2(x.m_Value, y.m_Value); }
        internal override float Magnitude => ReadValue().magnitude;

        internal void Set(Vector2 v) { x.m_Set = v.x; y.m_Set = v.y; }
        internal Vector2 Pending => new Vector2(x.m_Set, y.m_Set);
    }

    public class DeltaControl : Vector2Control
    {
        public DeltaControl(InputDevice device, string name) : base(device, name) { }
    }
}
