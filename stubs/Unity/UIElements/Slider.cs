// Stand-in for UnityEngine.UIElements.Slider and BaseSlider<T> (a clamped value with Unity's inner tracker/dragger elements; a horizontal Slider follows a pointer dragged on it).
using System;

namespace UnityEngine.UIElements
{
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-slider";

        private TValueType m_Low;
        private TValueType m_High;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize)
            : base(label, new VisualElement { name = "unity-drag-container" })
        {
            AddToClassList(ussClassName);
            this.direction = direction;
            this.pageSize = pageSize;
            m_Low = start;
            m_High = end;
            var drag = visualInput;
            drag.Add(new VisualElement { name = "unity-tracker" });
            drag.Add(new VisualElement { name = "unity-dragger-border", pickingMode = PickingMode.Ignore });
            drag.Add(new VisualElement { name = "unity-dragger" });
            SetValueWithoutNotify(start);
        }

        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }

        public TValueType lowValue
        {
            get { return m_Low; }
            set { m_Low = value; SetValueWithoutNotify(rawValue); }
        }

        public TValueType highValue
        {
            get { return m_High; }
            set { m_High = value; SetValueWithoutNotify(rawValue); }
        }

        private TValueType ClampValue(TValueType v)
        {
            TValueType lo = m_Low, hi = m_High;
            if (lo.CompareTo(hi) > 0) { var t = lo; lo = hi; hi = t; }
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }

        public override TValueType value
        {
            get { return base.value; }
            set { base.value = ClampValue(value); }
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(ClampValue(newValue));
        }
    }

    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";

        public Slider() : this(null, 0f, 10f, SliderDirection.Horizontal, 0f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            // No keyboard or navigation handling is registered, unlike Unity's slider, which steps
            // its value on arrow-key navigation.
            AddToClassList(ussClassName);
            // Unity's ClampedDragger on the drag container: a left press puts the dragger's centre
            // under the pointer (pageSize 0) and, while the pointer is captured, moves keep it there.
            var drag = visualInput;
            drag.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                drag.CapturePointer(e.pointerId);
                ValueAt(e.position.x);
                e.StopPropagation();
            });
            drag.RegisterCallback<PointerMoveEvent>(e => { if (drag.HasPointerCapture(e.pointerId)) ValueAt(e.position.x); });
            drag.RegisterCallback<PointerUpEvent>(e => { if (drag.HasPointerCapture(e.pointerId)) drag.ReleasePointer(e.pointerId); });
        }

        // The value for a pointer at panel x: the dragger's travel is the container's width less its own.
        private void ValueAt(float x)
        {
            Rect box = visualInput.worldBound;
            VisualElement dragger = visualInput.Q("unity-dragger");
            float w = dragger != null ? dragger.layout.width : 0f;
            if (box.width - w <= 0f) return;
            // Only the pointer's x is read, so a vertical slider also maps horizontal position
            // here, unlike Unity, which uses y for a vertical slider.
            float t = Mathf.Clamp01((x - box.x - w * 0.5f) / (box.width - w));
            value = lowValue + (highValue - lowValue) * t;
        }
    }
}
