// Stand-in for Unity's uGUI Slider (a value held in its range; a change calls onValueChanged).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float minV;
        private float maxV = 1f;
        private bool whole;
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

        public bool wholeNumbers
        {
            get { return whole; }
            set { if (whole != value) { whole = value; Set(v, true); } }
        }

        public virtual float value
        {
            get { return whole ? Mathf.Round(v) : v; }
            set { Set(value, true); }
        }

        public float normalizedValue
        {
            get { return Mathf.Approximately(minV, maxV) ? 0f : Mathf.InverseLerp(minV, maxV, value); }
            set { this.value = Mathf.Lerp(minV, maxV, value); }
        }

        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

        /// <summary>Clamps (and rounds for whole numbers); listeners hear only a real change.</summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, minV, maxV);
            if (whole) newValue = Mathf.Round(newValue);
            if (v == newValue) return;
            v = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }
    }
}
