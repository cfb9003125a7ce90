// Stand-in for UnityEngine.UIElements.VisualElement (a real element tree: hierarchy, inline style, classes, callbacks; no drawing).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable
    {
        public const string disabledUssClassName = "unity-disabled";

        public enum MeasureMode { Undefined, Exactly, AtMost }

        private readonly List<VisualElement> m_Children = new List<VisualElement>();
        private VisualElement m_Parent;
        private readonly List<string> m_Classes = new List<string>();
        private readonly InlineStyle m_Style;
        private readonly ResolvedStyle m_Resolved;
        private BaseVisualElementPanel m_Panel;
        private bool m_EnabledSelf = true;
        private string m_Name = string.Empty;
        private Action<MeshGenerationContext> m_GenerateVisualContent;
        internal bool m_RepaintDirty = true;
        // Scheduled items waiting for this element to be in a panel again.
        internal List<ScheduledItem> m_DetachedItems;

        public VisualElement()
        {
            m_Style = new InlineStyle(this);
            m_Resolved = new ResolvedStyle(this);
            focusable = false;
        }

        // ---- identity ----

        public string name { get { return m_Name; } set { m_Name = value ?? string.Empty; } }
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        // ---- hierarchy ----

        public VisualElement parent { get { return m_Parent; } }
        public IPanel panel { get { return m_Panel; } }
        internal BaseVisualElementPanel elementPanel { get { return m_Panel; } }
        public virtual VisualElement contentContainer { get { return this; } }
        public Hierarchy hierarchy { get { return new Hierarchy(this); } }

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            var c = contentContainer;
            if (c == this) hierarchy.Add(child); else c.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentException("Cannot insert null element");
            var c = contentContainer;
            if (c == this) hierarchy.Insert(index, element); else c.Insert(index, element);
        }

        public void Clear()
        {
            var c = contentContainer;
            if (c == this) hierarchy.Clear(); else c.Clear();
        }

        public void RemoveFromHierarchy()
        {
            if (m_Parent != null) m_Parent.hierarchy.Remove(this);
        }

        public int childCount { get { var c = contentContainer; return c == this ? m_Children.Count : c.childCount; } }
        public VisualElement this[int key] { get { return ElementAt(key); } }
        public VisualElement ElementAt(int index) { var c = contentContainer; return c == this ? m_Children[index] : c.ElementAt(index); }
        public IEnumerable<VisualElement> Children() { var c = contentContainer; return c == this ? m_Children.ToArray() : c.Children(); }
        public bool Contains(VisualElement child)
        {
            for (var p = child; p != null; p = p.m_Parent) if (p == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = m_Parent; p != null; p = p.m_Parent) if (p is T t) return t;
            return null;
        }

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
            m_Parent.MarkLayoutDirty();
        }

        /// <summary>The physical children, ignoring contentContainer (like Unity's VisualElement.Hierarchy).</summary>
        public struct Hierarchy
        {
            private readonly VisualElement m_Owner;

            internal Hierarchy(VisualElement owner) { m_Owner = owner; }

            public VisualElement parent { get { return m_Owner.m_Parent; } }
            public int childCount { get { return m_Owner.m_Children.Count; } }
            public VisualElement this[int key] { get { return m_Owner.m_Children[key]; } }

            public void Add(VisualElement child) { Insert(m_Owner.m_Children.Count, child); }

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (child == m_Owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.Contains(m_Owner)) throw new ArgumentException("Cannot insert an ancestor as a child");
                if (child.m_Parent == m_Owner)
                {
                    // Re-adding to the same parent moves it; the index counts without it.
                    int old = m_Owner.m_Children.IndexOf(child);
                    m_Owner.m_Children.RemoveAt(old);
                    if (old < index) index--;
                    m_Owner.m_Children.Insert(Math.Min(Math.Max(index, 0), m_Owner.m_Children.Count), child);
                    m_Owner.MarkLayoutDirty();
                    return;
                }
                child.RemoveFromHierarchy();
                if (index < 0 || index > m_Owner.m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
                m_Owner.m_Children.Insert(index, child);
                child.m_Parent = m_Owner;
                child.SetPanel(m_Owner.m_Panel);
                m_Owner.MarkLayoutDirty();
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot remove null element");
                if (child.m_Parent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(m_Owner.m_Children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = m_Owner.m_Children[index];
                m_Owner.m_Children.RemoveAt(index);
                child.m_Parent = null;
                child.SetPanel(null);
                m_Owner.MarkLayoutDirty();
            }

            public void Clear()
            {
                while (m_Owner.m_Children.Count > 0) RemoveAt(m_Owner.m_Children.Count - 1);
            }
        }

        private void SetPanel(BaseVisualElementPanel p)
        {
            if (m_Panel == p) return;
            var old = m_Panel;
            if (old != null)
            {
                old.OnElementDetached(this);
                using (var e = DetachFromPanelEvent.GetPooled(old, p)) { e.target = this; SendEvent(e); }
            }
            m_Panel = p;
            m_RepaintDirty = true;
            if (p != null && m_DetachedItems != null && m_DetachedItems.Count > 0)
            {
                ScheduledItem.s_Active.AddRange(m_DetachedItems);
                m_DetachedItems.Clear();
            }
            if (p != null)
            {
                using (var e = AttachToPanelEvent.GetPooled(old, p)) { e.target = this; SendEvent(e); }
            }
            foreach (var c in m_Children.ToArray()) c.SetPanel(p);
        }

        internal void SetPanelAsRoot(BaseVisualElementPanel p) { SetPanel(p); }

        // ---- style ----

        public IStyle style { get { return m_Style; } }
        public IResolvedStyle resolvedStyle { get { return m_Resolved; } }

        // Properties that change only how an element is painted, not where it is.
        private static readonly HashSet<string> s_PaintOnly = new HashSet<string>
        {
            "color", "backgroundColor", "backgroundImage", "opacity", "unityBackgroundImageTintColor",
            "borderLeftColor", "borderRightColor", "borderTopColor", "borderBottomColor",
            "borderTopLeftRadius", "borderTopRightRadius", "borderBottomLeftRadius", "borderBottomRightRadius",
            "unityTextAlign", "unityTextOutlineColor", "unityTextOutlineWidth", "textShadow", "rotate", "scale", "transformOrigin",
        };

        internal void OnStyleChanged(string property)
        {
            if (!s_PaintOnly.Contains(property)) MarkLayoutDirty();
            m_RepaintDirty = true;
        }

        internal void MarkLayoutDirty()
        {
            if (m_Panel != null) m_Panel.layoutDirty = true;
        }

        // ---- classes ----

        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className); }
        public void RemoveFromClassList(string className) { m_Classes.Remove(className); }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) { return m_Classes.Contains(cls); }

        // ---- enabled / focus ----

        public bool enabledSelf { get { return m_EnabledSelf; } }

        public bool enabledInHierarchy
        {
            get
            {
                for (var p = this; p != null; p = p.m_Parent) if (!p.m_EnabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
            m_RepaintDirty = true;
        }

        public override FocusController focusController { get { return m_Panel != null ? m_Panel.focusController : null; } }

        public override bool canGrabFocus
        {
            get { return focusable && m_Panel != null && enabledInHierarchy && IsDisplayedInHierarchy(); }
        }

        internal bool IsDisplayedInHierarchy()
        {
            for (var p = this; p != null; p = p.m_Parent)
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        // ---- events ----

        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            if (e.target == null) e.target = this;
            var target = e.target as VisualElement ?? this;
            // As in Unity, an element outside any panel drops the events sent to it.
            if (m_Panel != null) m_Panel.Dispatch(e, target);
        }

        // ---- drawing (kept, not drawn) ----

        public Action<MeshGenerationContext> generateVisualContent
        {
            get { return m_GenerateVisualContent; }
            set { m_GenerateVisualContent = value; m_RepaintDirty = true; }
        }

        public void MarkDirtyRepaint() { m_RepaintDirty = true; }

        /// <summary>The Painter2D calls of the last generateVisualContent run (kept for inspection).</summary>
        public Painter2D lastPainter { get; internal set; }

        // ---- scheduling ----

        public IVisualElementScheduler schedule { get { return new ElementScheduler(this); } }

        public override string ToString()
        {
            return GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name) + " " + layout;
        }
    }
}
