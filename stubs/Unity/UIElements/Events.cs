// Stand-in for UnityEngine.UIElements event types (pointer, mouse, wheel, click, key, focus, change, geometry, panel).
using System;

namespace UnityEngine.UIElements
{
    public static class PointerId
    {
        public static readonly int mousePointerId = 0;
    }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        EventModifiers modifiers { get; }
        bool shiftKey { get; }
    }

    public interface IMouseEvent
    {
        EventModifiers modifiers { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        Vector2 mouseDelta { get; }
        int clickCount { get; }
        int button { get; }
        int pressedButtons { get; }
    }

    public interface IKeyboardEvent
    {
        EventModifiers modifiers { get; }
        char character { get; }
        KeyCode keyCode { get; }
    }

    internal interface IPointerEventInternal
    {
        void SetLocal(VisualElement currentTarget);
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent, IPointerEventInternal where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; }
        public string pointerType { get; protected set; }
        public bool isPrimary { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition { get; protected set; }
        public Vector3 deltaPosition { get; protected set; }
        public float deltaTime { get; protected set; }
        public int clickCount { get; protected set; }
        public float pressure { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey { get { return (modifiers & EventModifiers.Shift) != 0; } }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            pointerId = PointerId.mousePointerId;
            pointerType = PointerType.mouse;
            isPrimary = true;
            button = -1;
            pressedButtons = 0;
            position = Vector3.zero;
            localPosition = Vector3.zero;
            deltaPosition = Vector3.zero;
            deltaTime = 0f;
            clickCount = 0;
            pressure = 0f;
            modifiers = EventModifiers.None;
        }

        void IPointerEventInternal.SetLocal(VisualElement currentTarget)
        {
            localPosition = currentTarget != null ? (Vector3)currentTarget.WorldToLocal(position) : position;
        }

        /// <summary>Builds the event from an IMGUI mouse event (position in panel space, top-left origin).</summary>
        public static T GetPooled(Event systemEvent)
        {
            T e = GetPooled();
            if (systemEvent == null) return e;
            e.imguiEvent = systemEvent;
            e.position = systemEvent.mousePosition;
            e.localPosition = systemEvent.mousePosition;
            e.deltaPosition = systemEvent.delta;
            e.button = systemEvent.button;
            e.clickCount = systemEvent.clickCount;
            e.modifiers = systemEvent.modifiers;
            e.originalMousePosition = systemEvent.mousePosition;
            // pressedButtons is taken from this one event only: a MouseDown with button 1 gives 1
            // << 1 = 2, while MouseUp or MouseMove leaves 0 even with a button held; Unity reads
            // the held buttons from its pointer device state.
            if (systemEvent.type == EventType.MouseDown || systemEvent.type == EventType.MouseDrag) e.pressedButtons = systemEvent.button >= 0 ? 1 << systemEvent.button : 1;
            e.pressure = e.pressedButtons != 0 ? 0.5f : 0f;
            return e;
        }

        public static T GetPooled(IPointerEvent triggerEvent)
        {
            T e = GetPooled();
            if (triggerEvent == null) return e;
            e.pointerId = triggerEvent.pointerId;
            e.pointerType = triggerEvent.pointerType;
            e.isPrimary = triggerEvent.isPrimary;
            e.button = triggerEvent.button;
            e.pressedButtons = triggerEvent.pressedButtons;
            e.position = triggerEvent.position;
            e.localPosition = triggerEvent.localPosition;
            e.deltaPosition = triggerEvent.deltaPosition;
            e.deltaTime = triggerEvent.deltaTime;
            e.clickCount = triggerEvent.clickCount;
            e.modifiers = triggerEvent.modifiers;
            e.originalMousePosition = triggerEvent.position;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; tricklesDown = false; }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public Vector2 mousePosition { get; protected set; }
        public Vector2 localMousePosition { get; internal set; }
        public Vector2 mouseDelta { get; protected set; }
        public int clickCount { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            modifiers = EventModifiers.None;
            mousePosition = Vector2.zero;
            localMousePosition = Vector2.zero;
            mouseDelta = Vector2.zero;
            clickCount = 0;
            button = 0;
            pressedButtons = 0;
        }

        public static T GetPooled(Event systemEvent)
        {
            T e = GetPooled();
            if (systemEvent == null) return e;
            e.imguiEvent = systemEvent;
            e.modifiers = systemEvent.modifiers;
            e.mousePosition = systemEvent.mousePosition;
            e.localMousePosition = systemEvent.mousePosition;
            e.mouseDelta = systemEvent.delta;
            e.button = systemEvent.button;
            e.clickCount = systemEvent.clickCount;
            e.originalMousePosition = systemEvent.mousePosition;
            // pressedButtons is never filled from the system event here and stays 0, while Unity
            // takes it from its pointer device state.
            e.FromSystemEvent(systemEvent);
            return e;
        }

        protected virtual void FromSystemEvent(Event systemEvent) { }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }

        protected override void Init() { base.Init(); delta = Vector3.zero; }
        protected override void FromSystemEvent(Event systemEvent) { delta = systemEvent.delta; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public char character { get; protected set; }
        public KeyCode keyCode { get; protected set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            modifiers = EventModifiers.None;
            character = '\0';
            keyCode = KeyCode.None;
        }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; protected set; }
        public FocusController focusController { get; protected set; }

        protected override void Init() { base.Init(); tricklesDown = true; relatedTarget = null; focusController = null; }

        /// <summary>
        /// Unlike Unity's overload, this takes no focus change direction or delegation flag, and
        /// the event carries no direction.
        /// </summary>
        public static T GetPooled(IEventHandler target, Focusable relatedTarget, FocusController focusController)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.focusController = focusController;
            return e;
        }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; }
    }

    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; }
    }

    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public interface IChangeEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; previousValue = default(T); newValue = default(T); }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            T e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }

        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }

        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.pointerId = pointerId;
            return e;
        }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }
}
