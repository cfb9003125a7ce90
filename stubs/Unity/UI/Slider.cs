// Stand-in for Unity's uGUI Slider (a value held in its range; a change calls onValueChanged).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float minV;
        private float maxV = 1f;
        private float v;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return minV; }
            set { if (minV != value) { minV = value; Set(v, true); } }
        }

        public float maxValue
        {
            get { return maxV; }
            set { if (maxV != value) { maxV = value; Set(v, true); } }
        }

        public virtual float value
        {
            get { return v; }
            set { Set(value, true); }
        }

        /// <summary>Clamps; listeners hear only a real change.</summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, minV, maxV);
            if (v == newValue) return;
            v = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }
    }
}
