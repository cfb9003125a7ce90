// Stand-in for Unity's Volume framework (Volume, VolumeProfile, VolumeComponent, VolumeParameter and its common kinds): profiles keep their overrides and parameter values; nothing is blended or drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get { return m_Value; } set { m_Value = value; } }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get { return m_Value; } set { m_Value = Math.Clamp(value, min, max); } }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get { return m_Value; } set { m_Value = Math.Max(value, min); } }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get { return m_Value; } set { m_Value = Math.Clamp(value, min, max); } }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        /// <summary>
        /// This stub ignores hdr, showAlpha and showEyeDropper, while Unity keeps them as public
        /// fields on the parameter.
        /// </summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>One effect's settings in a profile; its parameters are its VolumeParameter fields.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        public IReadOnlyList<VolumeParameter> parameters
        {
            // This stub rebuilds the list by reflection on every read, while Unity collects it
            // once when the component is enabled.
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a new component of type T; overrides sets every parameter's override state. A second of one type throws, as in Unity.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent
        {
            // Any subclass of T counts here, while Unity's Has compares each component's exact
            // type.
            foreach (var c in components) if (c is T) return true;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}
