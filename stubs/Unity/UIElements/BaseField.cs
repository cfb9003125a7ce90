// Stand-in for UnityEngine.UIElements.BaseField<T> and INotifyValueChanged<T> (a value whose changes send ChangeEvent<T>).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h) { h.RegisterCallback(callback); return true; }
            return false;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";

        private TValueType m_Value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { name = "unity-label" };
            labelElement.AddToClassList(labelUssClassName);
            this.visualInput = visualInput;
            if (visualInput != null)
            {
                visualInput.AddToClassList(inputUssClassName);
                hierarchy.Add(visualInput);
            }
            this.label = label;
        }

        public Label labelElement { get; private set; }
        internal VisualElement visualInput { get; private set; }

        /// <summary>The label is in the tree only while it has text, as in Unity.</summary>
        public string label
        {
            get { return labelElement.text; }
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value)) labelElement.RemoveFromHierarchy();
                else if (labelElement.parent != this) hierarchy.Insert(0, labelElement);
            }
        }

        protected TValueType rawValue { get { return m_Value; } set { m_Value = value; } }

        public virtual TValueType value
        {
            get { return m_Value; }
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                TValueType previous = m_Value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (var evt = ChangeEvent<TValueType>.GetPooled(previous, m_Value))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }
}
