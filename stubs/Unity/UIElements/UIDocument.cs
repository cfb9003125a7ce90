// Stand-in for UnityEngine.UIElements.UIDocument (puts its root element into the panel of its PanelSettings while enabled).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public sealed class UIDocument : MonoBehaviour
    {
        private static readonly List<UIDocument> s_Live = new List<UIDocument>();

        private PanelSettings m_PanelSettings;
        private VisualElement m_Root;
        private float m_SortingOrder;

        /// <summary>Documents whose root is in a panel now, in no particular order.</summary>
        public static IReadOnlyList<UIDocument> liveDocuments { get { return s_Live; } }

        public PanelSettings panelSettings
        {
            get { return m_PanelSettings; }
            set
            {
                if (m_PanelSettings == value) return;
                Detach();
                m_PanelSettings = value;
                if (isActiveAndEnabled) Attach();
            }
        }

        public float sortingOrder
        {
            get { return m_SortingOrder; }
            set { m_SortingOrder = value; if (m_Root != null && m_Root.parent != null) Attach(); }
        }

        /// <summary>The document's root, or null while it has no panel (disabled or no PanelSettings), as in Unity.</summary>
        public VisualElement rootVisualElement { get { return m_Root != null && m_Root.panel != null ? m_Root : null; } }

        private void OnEnable() { Attach(); }
        private void OnDisable() { Detach(); }
        private void OnDestroy() { Detach(); }

        private void Attach()
        {
            if (m_PanelSettings == null) return;
            if (m_Root == null)
            {
                m_Root = new VisualElement { name = gameObject != null ? gameObject.name + "-container" : "UIDocument-container", pickingMode = PickingMode.Ignore };
                m_Root.style.position = Position.Absolute;
                m_Root.style.left = 0f;
                m_Root.style.top = 0f;
                m_Root.style.right = 0f;
                m_Root.style.bottom = 0f;
            }
            var tree = m_PanelSettings.panel.visualTree;
            if (m_Root.parent == tree) m_Root.RemoveFromHierarchy();
            // Documents are ordered by sortingOrder; a higher one comes later, so it is drawn and picked on top.
            int index = 0;
            for (; index < tree.hierarchy.childCount; index++)
            {
                var other = OwnerOf(tree.hierarchy[index]);
                if (other != null && other.m_SortingOrder > m_SortingOrder) break;
            }
            tree.hierarchy.Insert(index, m_Root);
            if (!s_Live.Contains(this)) s_Live.Add(this);
        }

        private static UIDocument OwnerOf(VisualElement root)
        {
            foreach (var d in s_Live) if (d.m_Root == root) return d;
            return null;
        }

        private void Detach()
        {
            if (m_Root != null) m_Root.RemoveFromHierarchy();
            s_Live.Remove(this);
        }
    }
}
