// Stand-in for UnityEngine.UIElements.EventBase/EventBase<T> and the dispatcher: trickle-down, at-target and bubble-up to registered callbacks.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        protected EventBase() { Init(); }

        public long timestamp { get; private set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        /// <summary>
        /// Nothing in this stub sets isImmediatePropagationStopped or isDefaultPrevented, so both
        /// stay false and the isDefaultPrevented check in Dispatch never skips the default actions;
        /// in Unity, StopImmediatePropagation sets the first.
        /// </summary>
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        public Event imguiEvent { get; protected set; }
        public Vector2 originalMousePosition { get; protected set; }

        public void StopPropagation() { isPropagationStopped = true; }

        protected virtual void Init()
        {
            // Milliseconds since the Unix epoch; Unity stamps events with milliseconds since
            // startup, so the two timestamps differ in scale.
            timestamp = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
            bubbles = false;
            tricklesDown = false;
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            isPropagationStopped = false;
            isImmediatePropagationStopped = false;
            isDefaultPrevented = false;
            imguiEvent = null;
            originalMousePosition = Vector2.zero;
        }

        /// <summary>
        /// Does nothing; in Unity, disposing a pooled event returns it to the event pool.
        /// </summary>
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>Returns a fresh event (this stand-in keeps no pool).</summary>
        public static T GetPooled() { return new T(); }
    }

    /// <summary>Sends events along the element path: trickle-down from the root, at the target, then bubble-up.</summary>
    internal static class EventDispatcher
    {
        // Disabled elements get none of these, as in Unity.
        private static bool IsInputEvent(EventBase e)
        {
            return e is IPointerEvent || e is IMouseEvent || e is IKeyboardEvent;
        }

        public static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt == null || target == null) return;
            evt.dispatch = true;
            var path = new List<VisualElement>();
            for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            bool input = IsInputEvent(evt);

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    Invoke(evt, path[i], input);
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                Invoke(evt, target, input);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                    Invoke(evt, path[i], input);
            }
            if (!evt.isDefaultPrevented && (!input || target.enabledInHierarchy))
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                target.RunDefaultActionAtTarget(evt);
                evt.propagationPhase = PropagationPhase.DefaultAction;
                target.RunDefaultAction(evt);
            }
            evt.currentTarget = null;
            evt.propagationPhase = PropagationPhase.None;
            evt.dispatch = false;
        }

        private static void Invoke(EventBase evt, VisualElement el, bool input)
        {
            if (input && !el.enabledInHierarchy) return;
            evt.currentTarget = el;
            if (evt is IPointerEventInternal pe) pe.SetLocal(el);
            try { el.HandleEvent(evt); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
