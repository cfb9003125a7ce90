/*
 * Keeps a static map from string keys to tutorial target elements. Find prefers a registered
 * element that is still non-null, and otherwise looks the key up as an element name on the current
 * UIRoot screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>가이드 타겟을 UI Toolkit 이름으로 찾는 공용 등록소.</summary>
    public static class TutorialTargets
    {
        private static readonly Dictionary<string, VisualElement> Map = new(8);

        public static void Register(string key, VisualElement e)
        {
            if (!string.IsNullOrEmpty(key)) Map[key] = e;
        }

        public static VisualElement Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A key registered with null falls through to the name query instead of returning
            // null.
            if (Map.TryGetValue(key, out var e) && e != null) return e;

            var screen = UIRoot.I != null ? UIRoot.I.Screen : null;
            return screen?.Q(key);
        }

        public static void Clear() => Map.Clear();
    }
}
