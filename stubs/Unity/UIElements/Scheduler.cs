// Stand-in for UnityEngine.UIElements scheduling (schedule.Execute/StartingIn/Every/Until/ForDuration/Pause/Resume), run by UIElementsHost.Tick.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime { get { return now - start; } }
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal struct ElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Element;

        public ElementScheduler(VisualElement element) { m_Element = element; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) { return Scheduled(timerUpdateEvent, null); }
        public IVisualElementScheduledItem Execute(Action updateEvent) { return Scheduled(null, updateEvent); }

        private IVisualElementScheduledItem Scheduled(Action<TimerState> timed, Action plain)
        {
            var item = new ScheduledItem(m_Element, timed, plain);
            item.Resume();
            return item;
        }
    }

    /// <summary>One scheduled action. Items run only while their element is in a panel, as in Unity.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        // Every live item; UIElementsHost.Tick walks this list.
        internal static readonly List<ScheduledItem> s_Active = new List<ScheduledItem>();
        internal static long s_Now;

        private readonly Action<TimerState> m_Timed;
        private readonly Action m_Plain;
        private long m_Delay;
        private long m_Interval = -1;
        private long m_Duration = -1;
        private Func<bool> m_Until;
        private long m_StartMs;
        private long m_DueMs;
        private long m_LastMs;
        private bool m_Active;

        public ScheduledItem(VisualElement element, Action<TimerState> timed, Action plain)
        {
            this.element = element;
            m_Timed = timed;
            m_Plain = plain;
        }

        public VisualElement element { get; private set; }
        public bool isActive { get { return m_Active; } }

        public void Resume()
        {
            m_StartMs = s_Now;
            m_LastMs = s_Now;
            m_DueMs = s_Now + m_Delay;
            if (!m_Active) { m_Active = true; s_Active.Add(this); }
        }

        public void Pause()
        {
            if (!m_Active) return;
            m_Active = false;
            s_Active.Remove(this);
            element?.m_DetachedItems?.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            Pause();
            m_Delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            m_Delay = delayMs;
            m_DueMs = m_StartMs + delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            m_Interval = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            m_Until = stopCondition;
            return this;
        }

        public IVisualElementScheduledItem ForDuration(long durationMs)
        {
            m_Duration = durationMs;
            return this;
        }

        /// <summary>Runs the item if it is due.</summary>
        internal void Tick(long now)
        {
            if (!m_Active || element == null) return;
            if (element.panel == null)
            {
                // Parked on the element until it is in a panel again (see VisualElement.SetPanel).
                s_Active.Remove(this);
                (element.m_DetachedItems ??= new List<ScheduledItem>()).Add(this);
                return;
            }
            if (now < m_DueMs) return;
            if (m_Until != null && m_Until()) { Pause(); return; }
            if (m_Duration >= 0 && now - m_StartMs > m_Duration + m_Delay) { Pause(); return; }
            var state = new TimerState { start = m_LastMs, now = now };
            m_LastMs = now;
            // Without Every the item runs once; the action may still resume it.
            bool repeat = m_Interval >= 0;
            if (!repeat) Pause();
            else m_DueMs = now + m_Interval;
            try
            {
                if (m_Timed != null) m_Timed(state); else m_Plain?.Invoke();
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void TickAll(long now)
        {
            s_Now = now;
            foreach (var item in s_Active.ToArray()) item.Tick(now);
        }
    }
}
