// Stand-in for UnityEngine.UIElements.CallbackEventHandler/Focusable (registered callbacks, run by the dispatcher in EventBase.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        private List<Registration> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            if (Find(typeof(TEventType), callback, useTrickleDown) != null) return;
            Add(new Registration { EventType = typeof(TEventType), Callback = callback, Phase = useTrickleDown, Invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Remove(Find(typeof(TEventType), callback, useTrickleDown));
        }

        private Registration Find(Type type, Delegate callback, TrickleDown phase)
        {
            if (m_Callbacks == null || callback == null) return null;
            foreach (var r in m_Callbacks)
                if (r.EventType == type && r.Phase == phase && r.Callback.Equals(callback)) return r;
            return null;
        }

        private void Add(Registration r)
        {
            // Copy on write, so a callback that registers or unregisters during dispatch does not
            // disturb the list being walked.
            var list = m_Callbacks == null ? new List<Registration>() : new List<Registration>(m_Callbacks);
            list.Add(r);
            m_Callbacks = list;
        }

        private void Remove(Registration r)
        {
            if (r == null) return;
            var list = new List<Registration>(m_Callbacks);
            list.Remove(r);
            m_Callbacks = list;
        }

        /// <summary>True if a callback for this event type is registered here (used by hosts to find clickable elements).</summary>
        public bool HasCallback<TEventType>() where TEventType : EventBase<TEventType>, new()
        {
            if (m_Callbacks == null) return false;
            foreach (var r in m_Callbacks) if (r.EventType == typeof(TEventType)) return true;
            return false;
        }

        /// <summary>Runs the callbacks of this handler that match the event's type and current phase.</summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            var list = m_Callbacks;
            if (list == null) return;
            Type type = evt.GetType();
            PropagationPhase phase = evt.propagationPhase;
            foreach (var r in list)
            {
                if (r.EventType != type) continue;
                if (phase == PropagationPhase.TrickleDown && r.Phase != TrickleDown.TrickleDown) continue;
                if (phase == PropagationPhase.BubbleUp && r.Phase != TrickleDown.NoTrickleDown) continue;
                r.Invoke(evt);
                if (evt.isImmediatePropagationStopped) break;
            }
        }

        public abstract void SendEvent(EventBase e);

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        internal void RunDefaultActionAtTarget(EventBase evt) { ExecuteDefaultActionAtTarget(evt); }
        internal void RunDefaultAction(EventBase evt) { ExecuteDefaultAction(evt); }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        private bool m_Focusable;

        public abstract FocusController focusController { get; }
        public virtual bool focusable { get { return m_Focusable; } set { m_Focusable = value; } }
        /// <summary>
        /// Only stored here and never read by Focus; in Unity, an element with this set passes its
        /// focus on to a focusable child.
        /// </summary>
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus { get { return focusable; } }

        public virtual void Focus()
        {
            var fc = focusController;
            if (fc != null && canGrabFocus) fc.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }
}
