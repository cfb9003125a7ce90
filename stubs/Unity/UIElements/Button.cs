// Stand-in for UnityEngine.UIElements.Button and Clickable (a press then release of the left button runs clicked).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>Runs its clicked actions when the target gets a left-button press followed by a release.
    /// Hosts can run them directly with Invoke.</summary>
    public class Clickable
    {
        private VisualElement m_Target;
        private bool m_Active;
        private int m_PointerId = -1;

        public Clickable(Action handler) { if (handler != null) clicked += handler; }

        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        public VisualElement target
        {
            get { return m_Target; }
            set
            {
                if (m_Target == value) return;
                if (m_Target != null)
                {
                    m_Target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
                    m_Target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
                    m_Target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
                }
                m_Target = value;
                if (m_Target != null)
                {
                    m_Target.RegisterCallback<PointerDownEvent>(OnPointerDown);
                    m_Target.RegisterCallback<PointerUpEvent>(OnPointerUp);
                    m_Target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
                }
            }
        }

        /// <summary>Runs the clicked actions now, as a completed click would.</summary>
        public void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || m_Active) return;
            m_Active = true;
            m_PointerId = evt.pointerId;
            m_Target.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Active || evt.pointerId != m_PointerId || evt.button != 0) return;
            m_Active = false;
            if (m_Target.HasPointerCapture(evt.pointerId)) m_Target.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
            // A release anywhere runs the actions here; Unity's Clickable runs them only when the
            // pointer is released over the target.
            if (m_Target.enabledInHierarchy) Invoke(evt);
        }

        private void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            if (m_Active && evt.pointerId == m_PointerId) m_Active = false;
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";

        private Clickable m_Clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get { return m_Clickable; }
            set
            {
                if (m_Clickable != null) m_Clickable.target = null;
                m_Clickable = value;
                if (m_Clickable != null) m_Clickable.target = this;
            }
        }

        public event Action clicked
        {
            add
            {
                if (m_Clickable == null) clickable = new Clickable(value);
                else m_Clickable.clicked += value;
            }
            remove
            {
                if (m_Clickable != null) m_Clickable.clicked -= value;
            }
        }
    }

    /// <summary>The arrow buttons of a Scroller.</summary>
    public class RepeatButton : TextElement
    {
        /// <summary>
        /// Holds no action and never repeats; Unity's RepeatButton runs its action repeatedly while
        /// it is held down.
        /// </summary>
        public RepeatButton() { }
    }
}
