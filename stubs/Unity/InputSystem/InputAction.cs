// Stand-in for the Input System's InputAction and InputActionMap (bindings to keyboard/mouse paths, read from the devices each frame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1 }

    public class InputAction : IDisposable
    {
        sealed class Binding
        {
            public string Path;
            public string Composite;                  // "2DVector" etc.
            public readonly Dictionary<string, string> Parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        readonly List<Binding> m_Bindings = new List<Binding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
                           string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            // Interactions, processors and the expected control type are dropped here, so bindings
            // read raw values, whereas the Input System applies them.
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new Binding { Path = binding });
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
        public void Dispose() { enabled = false; }

        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            var b = new Binding { Composite = composite };
            m_Bindings.Add(b);
            return new CompositeSyntax(this, b);
        }

        public struct CompositeSyntax
        {
            readonly InputAction m_Action;
            readonly object m_Binding;
            internal CompositeSyntax(InputAction action, object binding) { m_Action = action; m_Binding = binding; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                ((Binding)m_Binding).Parts[name] = binding;
                return this;
            }
        }

        static bool Held(string path)
        {
            InputControl c = InputDevices.Resolve(path);
            return c != null && c.Magnitude >= 0.5f;
        }

        Vector2 ReadComposite(Binding b)
        {
            float x = 0f, y = 0f;
            if (b.Parts.TryGetValue("Up", out string p) && Held(p)) y += 1f;
            if (b.Parts.TryGetValue("Down", out p) && Held(p)) y -= 1f;
            if (b.Parts.TryGetValue("Left", out p) && Held(p)) x -= 1f;
            if (b.Parts.TryGetValue("Right", out p) && Held(p)) x += 1f;
            return new Vector2(x, y).normalized; // 2DVector's default mode: digital, normalised
        }

        /// <summary>The strongest bound value this frame (default while disabled).</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default(TValue);
            object best = null;
            float bestMag = -1f;
            foreach (Binding b in m_Bindings)
            {
                object v; float mag;
                if (b.Composite != null) { Vector2 c = ReadComposite(b); v = c; mag = c.magnitude; }
                else
                {
                    InputControl c = InputDevices.Resolve(b.Path);
                    if (c == null) continue;
                    v = c.ReadValueAsObject(); mag = c.Magnitude;
                }
                if (mag > bestMag) { best = v; bestMag = mag; }
            }
            if (best is TValue t) return t;
            // Here a Vector2 read as float gives its length and other mismatches give default,
            // whereas the Input System throws when the requested type does not match the value.
            if (typeof(TValue) == typeof(float) && best is Vector2 v2) return (TValue)(object)v2.magnitude;
            return default(TValue);
        }

        IEnumerable<ButtonControl> Buttons()
        {
            foreach (Binding b in m_Bindings)
            {
                if (b.Composite != null)
                {
                    foreach (string part in b.Parts.Values)
                        if (InputDevices.Resolve(part) is ButtonControl pb) yield return pb;
                }
                else if (InputDevices.Resolve(b.Path) is ButtonControl bc) yield return bc;
            }
        }

        public bool IsPressed()
        {
            if (!enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.isPressed) return true;
            return false;
        }

        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.wasPressedThisFrame) return true;
            return false;
        }

        /// <summary>True in the frame a bound button goes down.</summary>
        public bool triggered => WasPressedThisFrame();
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null,
                                     string interactions = null, string processors = null, string groups = null, string expectedControlType = null)
        {
            var a = new InputAction(name, type, binding, interactions, processors, expectedControlType) { actionMap = this };
            m_Actions.Add(a);
            // Here an action added to an enabled map is simply enabled, whereas the Input System
            // refuses to add actions to an enabled map and throws.
            if (enabled) a.Enable();
            return a;
        }

        public void Enable() { enabled = true; foreach (InputAction a in m_Actions) a.Enable(); }
        public void Disable() { enabled = false; foreach (InputAction a in m_Actions) a.Disable(); }
        public void Dispose() { Disable(); }
    }
}
