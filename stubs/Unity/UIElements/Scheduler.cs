// Stand-in for UnityEngine.UIElements scheduling (schedule.Execute/StartingIn/Every/Until/Pause/Resume), run by UIElementsHost.Tick.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's scheduled item also has isActive, ExecuteLater and ForDuration, which this stub
    /// leaves out.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>
    /// Unity's scheduler also has an Execute overload that takes an Action of TimerState, but this
    /// stub has only the plain Action form.
    /// </summary>
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal struct ElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Element;

        public ElementScheduler(VisualElement element) { m_Element = element; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(m_Element, updateEvent);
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

        private readonly Action m_Plain;
        private long m_Delay;
        private long m_Interval = -1;
        private Func<bool> m_Until;
        private long m_StartMs;
        private long m_DueMs;
        private bool m_Active;

        public ScheduledItem(VisualElement element, Action plain)
        {
            this.element = element;
            m_Plain = plain;
        }

        public VisualElement element { get; private set; }

        public void Resume()
        {
            m_StartMs = s_Now;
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
            // Without Every the item runs once; the action may still resume it.
            bool repeat = m_Interval >= 0;
            if (!repeat) Pause();
            else m_DueMs = now + m_Interval;
            try
            {
                m_Plain?.Invoke();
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
