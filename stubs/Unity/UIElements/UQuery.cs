// Stand-in for UnityEngine.UIElements UQuery (Q/Query by type, name and class: depth-first over the element and its descendants).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds only the name and class filters given to Q or Query. Unity's builder also chains
    /// further filters such as Name, Class, Where, Children and Descendents, which this struct does
    /// not offer.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement m_Root;
        private readonly string m_Name;
        private readonly string[] m_Classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            m_Root = root;
            m_Name = name;
            m_Classes = classes;
        }

        private static bool Matches(VisualElement e, string name, string[] classes)
        {
            if (!(e is T)) return false;
            if (!string.IsNullOrEmpty(name) && e.name != name) return false;
            if (classes != null)
                foreach (var c in classes)
                    if (!string.IsNullOrEmpty(c) && !e.ClassListContains(c)) return false;
            return true;
        }

        private static void Collect(VisualElement e, string name, string[] classes, List<T> into, bool firstOnly)
        {
            if (Matches(e, name, classes)) { into.Add((T)e); if (firstOnly) return; }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                Collect(e.hierarchy[i], name, classes, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            if (m_Root != null) Collect(m_Root, m_Name, m_Classes, list, false);
            return list;
        }

        public T First()
        {
            var list = new List<T>();
            if (m_Root != null) Collect(m_Root, m_Name, m_Classes, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, classes).First();
        }

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes)
        {
            return new UQueryBuilder<VisualElement>(e, name, classes).First();
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, classes);
        }
    }
}
