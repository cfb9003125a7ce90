// Stand-in for the Input System's InputControl and InputDevice (named controls whose state the host sets, read once a frame).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(InputDevice device, string name)
        {
            this.device = device ?? this as InputDevice;
            this.name = name;
            device?.m_Controls.Add(this);
        }

        public string name { get; }
        public InputDevice device { get; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + name;

        public abstract object ReadValueAsObject();

        /// <summary>Size of the value, for actions that pick the strongest binding.</summary>
        internal virtual float Magnitude => 0f;

        /// <summary>Takes the host's latest state as this frame's.</summary>
        internal virtual void Step() { }

        public override string ToString() { return path; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(InputDevice device, string name) : base(device, name) { }
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() { return ReadValue(); }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_Controls = new List<InputControl>();

        public InputDevice(string name) : base(null, name) { }

        public override object ReadValueAsObject() { return null; }

        /// <summary>Finds a control by its path below the device ("space", "scroll/y").</summary>
        public InputControl TryGetChildControl(string path)
        {
            foreach (InputControl c in m_Controls)
                if (string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        internal override void Step()
        {
            foreach (InputControl c in m_Controls.ToArray()) c.Step();
        }
    }

    /// <summary>The devices the player steps each frame (stand-in only).</summary>
    internal static class InputDevices
    {
        static readonly List<InputDevice> s_All = new List<InputDevice>();
        static bool s_Hooked;

        internal static void Add(InputDevice d)
        {
            s_All.Add(d);
            if (s_Hooked) return;
            s_Hooked = true;
            PlayerLoop.beforeUpdate += Update;
        }

        static void Update()
        {
            foreach (InputDevice d in s_All.ToArray()) d.Step();
        }

        /// <summary>Resolves "&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/scroll/y" to a control.</summary>
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf('>');
            if (close < 0) return null;
            string layout = path.Substring(1, close - 1);
            string rest = path.Substring(close + 1).TrimStart('/');
            InputDevice dev = null;
            if (layout.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)) dev = Keyboard.current;
            else if (layout.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || layout.Equals("Pointer", StringComparison.OrdinalIgnoreCase)) dev = Mouse.current;
            return dev?.TryGetChildControl(rest);
        }
    }
}
