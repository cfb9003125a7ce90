// Stand-in for UnityEngine.UIElements panels: IPanel, the runtime panel behind a PanelSettings, FocusController, pointer capture and RuntimePanelUtils.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's IPanel declares more members, such as PickAll and contextType, but this stub
    /// declares only these three.
    /// </summary>
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>A runtime panel: one element tree, laid out to the screen (or target texture) size.</summary>
    internal sealed class BaseVisualElementPanel : IPanel
    {
        internal static readonly List<BaseVisualElementPanel> s_Panels = new List<BaseVisualElementPanel>();

        private readonly Dictionary<int, IEventHandler> m_Capture = new Dictionary<int, IEventHandler>();
        private readonly Dictionary<int, VisualElement> m_DownTarget = new Dictionary<int, VisualElement>();
        private float m_LastW = -1f, m_LastH = -1f;

        internal BaseVisualElementPanel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = (settings != null ? settings.name : "Panel") + "-root", pickingMode = PickingMode.Ignore };
            visualTree.SetPanelAsRoot(this);
            s_Panels.Add(this);
        }

        internal PanelSettings settings { get; private set; }
        internal bool layoutDirty = true;
        public VisualElement visualTree { get; private set; }
        public FocusController focusController { get; private set; }

        internal float scale
        {
            get
            {
                if (settings == null) return 1f;
                float s = Math.Max(0.0001f, settings.scale);
                if (settings.scaleMode != PanelScaleMode.ScaleWithScreenSize) return s;
                Vector2 screen = PixelSize;
                var rr = settings.referenceResolution;
                if (rr.x <= 0 || rr.y <= 0) return s;
                float lw = (float)Math.Log(screen.x / rr.x, 2), lh = (float)Math.Log(screen.y / rr.y, 2);
                float l;
                switch (settings.screenMatchMode)
                {
                    case PanelScreenMatchMode.Shrink: l = Math.Min(lw, lh); break;
                    case PanelScreenMatchMode.Expand: l = Math.Max(lw, lh); break;
                    default: l = lw + (lh - lw) * Mathf.Clamp01(settings.match); break;
                }
                return s * (float)Math.Pow(2, l);
            }
        }

        internal Vector2 PixelSize
        {
            get
            {
                var rt = settings != null ? settings.targetTexture : null;
                if (rt != null) return new Vector2(rt.width, rt.height);
                return new Vector2(Screen.width, Screen.height);
            }
        }

        /// <summary>Panel size in panel units (pixels divided by the scale).</summary>
        internal Vector2 Size { get { float s = scale; var p = PixelSize; return new Vector2(p.x / s, p.y / s); } }

        internal Vector2 ScreenToPanel(Vector2 screen)
        {
            if (settings != null && settings.screenToPanelSpace != null) return settings.screenToPanelSpace(screen);
            float s = scale;
            return new Vector2(screen.x / s, screen.y / s);
        }

        public VisualElement Pick(Vector2 point) { return PickIn(visualTree, point); }

        private static VisualElement PickIn(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            var ov = e.style.overflow;
            bool clips = ov.keyword == StyleKeyword.Undefined && ov.value == Overflow.Hidden;
            var wb = e.worldBound;
            bool inside = wb.width > 0f && wb.height > 0f && wb.Contains(point);
            if (clips && !inside) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                var hit = PickIn(e.hierarchy[i], point);
                if (hit != null) return hit;
            }
            if (inside && e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible) return e;
            return null;
        }

        internal void Dispatch(EventBase evt, VisualElement target)
        {
            var pe = evt as IPointerEvent;
            if (pe != null && m_Capture.TryGetValue(pe.pointerId, out var captor)
                && captor is VisualElement cap && cap != target && (evt is PointerMoveEvent || evt is PointerUpEvent))
            {
                // A captured pointer's moves and releases go to the capturing element.
                evt.target = cap;
                target = cap;
            }
            if (evt is PointerDownEvent down) m_DownTarget[down.pointerId] = target;
            EventDispatcher.Dispatch(evt, target);

            if (evt is PointerDownEvent && !evt.isDefaultPrevented) FocusOnPointerDown(target);
            if (evt is PointerUpEvent up && m_DownTarget.TryGetValue(up.pointerId, out var downTarget))
            {
                m_DownTarget.Remove(up.pointerId);
                // Press and release on the same element make a click.
                if (downTarget == target && target.panel == this)
                {
                    using (var click = ClickEvent.GetPooled(up))
                    {
                        click.target = target;
                        EventDispatcher.Dispatch(click, target);
                    }
                }
            }
        }

        private void FocusOnPointerDown(VisualElement target)
        {
            for (var e = target; e != null; e = e.hierarchy.parent)
            {
                if (e.canGrabFocus) { e.Focus(); return; }
            }
            focusController.SwitchFocus(null);
        }

        internal IEventHandler GetCapturingElement(int pointerId)
        {
            return m_Capture.TryGetValue(pointerId, out var h) ? h : null;
        }

        internal void Capture(IEventHandler handler, int pointerId)
        {
            var old = GetCapturingElement(pointerId);
            if (old == handler) return;
            if (old != null) Release(old, pointerId);
            m_Capture[pointerId] = handler;
            using (var e = PointerCaptureEvent.GetPooled(handler, old, pointerId)) handler.SendEvent(e);
        }

        internal void Release(IEventHandler handler, int pointerId)
        {
            if (GetCapturingElement(pointerId) != handler) return;
            m_Capture.Remove(pointerId);
            using (var e = PointerCaptureOutEvent.GetPooled(handler, null, pointerId)) handler.SendEvent(e);
        }

        internal void OnElementDetached(VisualElement e)
        {
            if (focusController.focusedElement is VisualElement f && e.Contains(f)) focusController.SwitchFocus(null);
            foreach (var kv in new List<KeyValuePair<int, IEventHandler>>(m_Capture))
                if (kv.Value is VisualElement c && e.Contains(c)) Release(c, kv.Key);
            foreach (var kv in new List<KeyValuePair<int, VisualElement>>(m_DownTarget))
                if (e.Contains(kv.Value)) m_DownTarget.Remove(kv.Key);
        }

        /// <summary>Lays the tree out if anything changed, sends GeometryChangedEvent, then runs due generateVisualContent callbacks.</summary>
        internal void Update()
        {
            var size = Size;
            if (size.x != m_LastW || size.y != m_LastH) { layoutDirty = true; m_LastW = size.x; m_LastH = size.y; }
            if (layoutDirty)
            {
                layoutDirty = false;
                var changed = new List<KeyValuePair<VisualElement, Rect>>();
                LayoutEngine.Run(visualTree, size.x, size.y, changed);
                foreach (var kv in changed)
                {
                    if (kv.Key.panel != this) continue;
                    using (var e = GeometryChangedEvent.GetPooled(kv.Value, kv.Key.layout)) { e.target = kv.Key; kv.Key.SendEvent(e); }
                }
            }
            Repaint(visualTree);
        }

        private static void Repaint(VisualElement e)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.m_RepaintDirty)
            {
                e.m_RepaintDirty = false;
                var gen = e.generateVisualContent;
                if (gen != null)
                {
                    var ctx = new MeshGenerationContext(e);
                    try { gen(ctx); }
                    catch (Exception ex) { Debug.LogException(ex); }
                    e.lastPainter = ctx.painter2D;
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Repaint(e.hierarchy[i]);
        }

        public void Dispose()
        {
            s_Panels.Remove(this);
        }
    }

    public class FocusController
    {
        private readonly BaseVisualElementPanel m_Panel;

        internal FocusController(BaseVisualElementPanel panel) { m_Panel = panel; }

        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next) return;
            if (old != null)
            {
                using (var e = FocusOutEvent.GetPooled(old, next, this)) old.SendEvent(e);
                focusedElement = null;
                using (var e = BlurEvent.GetPooled(old, next, this)) old.SendEvent(e);
            }
            if (next != null)
            {
                using (var e = FocusInEvent.GetPooled(next, old, this)) next.SendEvent(e);
                focusedElement = next;
                using (var e = FocusEvent.GetPooled(next, old, this)) next.SendEvent(e);
            }
        }
    }

    public static class PointerCaptureHelper
    {
        private static BaseVisualElementPanel PanelOf(IEventHandler handler) { return (handler as VisualElement)?.elementPanel; }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            var p = PanelOf(handler);
            return p != null && p.GetCapturingElement(pointerId) == handler;
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            PanelOf(handler)?.Capture(handler, pointerId);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            PanelOf(handler)?.Release(handler, pointerId);
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId)
        {
            return (panel as BaseVisualElementPanel)?.GetCapturingElement(pointerId);
        }
    }

    /// <summary>
    /// Unity's RuntimePanelUtils also has other methods, such as CameraTransformWorldToPanel, but
    /// this stub offers only ScreenToPanel.
    /// </summary>
    public static class RuntimePanelUtils
    {
        /// <summary>Screen pixels (top-left origin, as in Unity) to panel units, honouring the panel's scale.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            var p = panel as BaseVisualElementPanel;
            return p != null ? p.ScreenToPanel(screenPosition) : screenPosition;
        }
    }
}
