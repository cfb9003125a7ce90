// Stand-in for the engine side of UI Toolkit: the hook the player loop calls each frame, and helpers a host uses to find, click and type.
//
// How a host drives the UI (the player's "click TEXT", "type TEXT" and "ui" commands):
//   * Each frame, after the MonoBehaviour Updates, call UIElementsHost.Tick(nowMs) with the time in
//     milliseconds since start. It sends the mouse's pointer events (PointerInput), runs due
//     schedule.Execute items, lays out every panel (sending GeometryChangedEvent) and runs
//     generateVisualContent where a repaint is due.
//   * FindShown(text or #name) and ScreenPoint(element) tell a host where to put the mouse.
//   * UIElementsHost.Panels / Roots are the live panels (one per PanelSettings in use) and their root
//     elements; UIDocument.liveDocuments are the documents in them.
//   * FindClickable(text) returns the innermost shown, enabled Button or element with click/pointer
//     callbacks whose text (or a shown descendant's text) is that text (else contains it, ignoring
//     case), top panel first; Click(element) sends it a
//     left-button PointerDown and PointerUp (the panel adds the ClickEvent; a Button's Clickable runs
//     clicked). Button.clickable.Invoke(null) runs a button's actions directly.
//   * Type(text) focuses the focused or first shown TextField, sets its value (a ChangeEvent follows)
//     and sends a Return KeyDownEvent; SendKey sends one key to the focused element.
//   * Dump(writer) prints the shown tree of each document, topmost first: type, #name, "text", flags, rect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UIElementsHost
    {
        /// <summary>Runs one UI frame: the mouse's pointer events, scheduled items, layout and GeometryChangedEvent, generateVisualContent.</summary>
        public static void Tick(long nowMs)
        {
            try { PointerInput.Pump(); }
            catch (Exception ex) { Debug.LogException(ex); }
            ScheduledItem.TickAll(nowMs);
            foreach (var p in BaseVisualElementPanel.s_Panels.ToArray())
            {
                try { p.Update(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>Live panels, the one drawn on top first: by PanelSettings.sortingOrder, then by the
        /// highest sortingOrder of the UIDocuments in it, then newest first.</summary>
        public static IReadOnlyList<IPanel> Panels
        {
            get
            {
                var list = new List<BaseVisualElementPanel>(BaseVisualElementPanel.s_Panels);
                list.Reverse();
                return list.OrderByDescending(p => p.settings != null ? p.settings.sortingOrder : 0f)
                    .ThenByDescending(DocumentOrder).ToArray();
            }
        }

        private static float DocumentOrder(BaseVisualElementPanel p)
        {
            float best = float.MinValue;
            foreach (var d in UIDocument.liveDocuments)
                if (d.panelSettings != null && d.panelSettings.HasPanel && d.panelSettings.panel == p) best = Math.Max(best, d.sortingOrder);
            return best;
        }

        public static IEnumerable<VisualElement> Roots
        {
            get { foreach (var p in Panels) yield return p.visualTree; }
        }

        /// <summary>True if the element and all its parents are displayed and visible.</summary>
        public static bool IsShown(VisualElement e)
        {
            if (e == null || e.panel == null) return false;
            for (var p = e; p != null; p = p.hierarchy.parent)
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return e.resolvedStyle.visibility == Visibility.Visible;
        }

        /// <summary>The element's own text: a field's value, a text element's text without rich-text tags, else "".</summary>
        public static string TextOf(VisualElement e)
        {
            if (e is TextField tf) return tf.value ?? string.Empty;
            if (e is TextElement te) return StripTags(te.text).Trim();
            return string.Empty;
        }

        public static bool IsClickable(VisualElement e)
        {
            return e is Button || e.HasCallback<ClickEvent>() || e.HasCallback<PointerDownEvent>() || e.HasCallback<PointerUpEvent>() || e.HasCallback<MouseDownEvent>();
        }

        /// <summary>The innermost match: of the exact matches (else the partial ones), the first in tree order,
        /// top panel first, with no other such match inside it. A window's scrim that has a press callback
        /// and holds all of the window's text then loses to the button inside it.</summary>
        public static VisualElement FindClickable(string text)
        {
            var exact = new List<VisualElement>();
            var partial = new List<VisualElement>();
            string want = (text ?? string.Empty).Trim();
            foreach (var root in Roots) Collect(root, want, exact, partial);
            var pool = exact.Count > 0 ? exact : partial;
            foreach (var e in pool)
                if (!pool.Any(inner => inner != e && IsInside(inner, e))) return e;
            return null;
        }

        private static bool IsInside(VisualElement e, VisualElement ancestor)
        {
            for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
                if (p == ancestor) return true;
            return false;
        }

        private static void Collect(VisualElement e, string want, List<VisualElement> exact, List<VisualElement> partial)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (IsClickable(e) && e.enabledInHierarchy && e.resolvedStyle.visibility == Visibility.Visible)
            {
                int m = MatchIn(e, want);
                if (m == 2) exact.Add(e); else if (m == 1) partial.Add(e);
            }
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], want, exact, partial);
        }

        // 2 = exact text, 1 = contains (ignoring case), 0 = none.
        private static int MatchIn(VisualElement e, string want)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility != Visibility.Visible) return 0;
            string own = TextOf(e);
            int best = 0;
            if (own.Length > 0)
            {
                if (own == want) return 2;
                if (want.Length > 0 && own.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) best = 1;
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                int m = MatchIn(e.hierarchy[i], want);
                if (m == 2) return 2;
                if (m > best) best = m;
            }
            return best;
        }

        /// <summary>The first shown element named NAME ("#NAME"), else the first whose own text is TEXT, else contains it (ignoring case); top panel first.</summary>
        public static VisualElement FindShown(string text)
        {
            string want = (text ?? string.Empty).Trim();
            VisualElement partial = null;
            foreach (var root in Roots)
                foreach (var e in root.Query<VisualElement>().ToList())
                {
                    if (!IsShown(e)) continue;
                    if (want.Length > 1 && want[0] == '#') { if (e.name == want.Substring(1)) return e; continue; }
                    string own = TextOf(e);
                    if (own.Length == 0 || want.Length == 0) continue;
                    if (own == want) return e;
                    if (partial == null && own.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) partial = e;
                }
            return partial;
        }

        /// <summary>
        /// Where the element's centre shows on screen (pixels, origin bottom-left). A screen panel
        /// maps by its scale; a panel drawn into a render texture maps through the first enabled
        /// mesh renderer whose material shows that texture (its mesh UVs, then Camera.main).
        /// </summary>
        public static bool ScreenPoint(VisualElement e, out Vector2 screen)
        {
            screen = default(Vector2);
            var p = e?.elementPanel;
            if (p == null) return false;
            Vector2 c = e.worldBound.center;
            float s = p.scale;
            var rt = p.settings != null ? p.settings.targetTexture : null;
            if (rt == null) { screen = new Vector2(c.x * s, Screen.height - c.y * s); return true; }
            var uv = new Vector2(c.x * s / rt.width, 1f - c.y * s / rt.height);
            Camera cam = Camera.main;
            if (cam == null) return false;
            foreach (var r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                Mesh mesh = r.enabled && r.sharedMaterial != null && r.sharedMaterial.mainTexture == rt ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null || !UvToLocal(mesh, uv, out Vector3 local)) continue;
                Vector3 sp = cam.WorldToScreenPoint(r.transform.TransformPoint(local));
                if (sp.z <= 0f) continue;
                screen = new Vector2(sp.x, sp.y);
                return true;
            }
            return false;
        }

        // The mesh point whose UV is uv: the triangle holding it in UV space, by barycentric weights.
        private static bool UvToLocal(Mesh mesh, Vector2 uv, out Vector3 local)
        {
            local = default(Vector3);
            Vector2[] uvs = mesh.uv;
            Vector3[] vs = mesh.vertices;
            int[] tris = mesh.triangles;
            if (uvs.Length != vs.Length) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector2 a = uvs[tris[i]], b = uvs[tris[i + 1]], c = uvs[tris[i + 2]];
                float d = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
                if (Math.Abs(d) < 1e-12f) continue;
                float v = ((uv.x - a.x) * (c.y - a.y) - (c.x - a.x) * (uv.y - a.y)) / d;
                float w = ((b.x - a.x) * (uv.y - a.y) - (uv.x - a.x) * (b.y - a.y)) / d;
                if (v < -1e-4f || w < -1e-4f || v + w > 1.0001f) continue;
                local = vs[tris[i]] * (1f - v - w) + vs[tris[i + 1]] * v + vs[tris[i + 2]] * w;
                return true;
            }
            return false;
        }

        private static Event MouseEvent(EventType type, Vector2 at)
        {
            return new Event { type = type, mousePosition = at, button = 0, clickCount = 1 };
        }

        /// <summary>Sends a left-button press and release to the element at its centre. False if it is not in a panel or disabled.</summary>
        public static bool Click(VisualElement e)
        {
            if (e == null || e.panel == null || !e.enabledInHierarchy) return false;
            var wb = e.worldBound;
            var at = wb.center;
            using (var down = PointerDownEvent.GetPooled(MouseEvent(EventType.MouseDown, at))) { down.target = e; e.SendEvent(down); }
            using (var up = PointerUpEvent.GetPooled(MouseEvent(EventType.MouseUp, at))) { up.target = e; e.SendEvent(up); }
            return true;
        }

        private static Focusable Focused()
        {
            foreach (var p in Panels)
                if (p.focusController.focusedElement != null) return p.focusController.focusedElement;
            return null;
        }

        public static bool Type(TextField field, string text, bool submit = true)
        {
            if (field == null || field.panel == null || !field.enabledInHierarchy || field.isReadOnly) return false;
            field.Focus();
            text = text ?? string.Empty;
            if (field.maxLength >= 0 && text.Length > field.maxLength) text = text.Substring(0, field.maxLength);
            field.value = text;
            if (submit) SendKey(KeyCode.Return, '\n');
            return true;
        }

        /// <summary>Sends a KeyDownEvent then a KeyUpEvent to the focused element, or to the top panel's root if none has focus.</summary>
        public static void SendKey(KeyCode key, char character = '\0', EventModifiers modifiers = EventModifiers.None)
        {
            VisualElement target = Focused() as VisualElement;
            if (target == null)
                foreach (var p in Panels) { target = p.visualTree; break; }
            if (target == null) return;
            using (var down = KeyDownEvent.GetPooled(character, key, modifiers)) { down.target = target; target.SendEvent(down); }
            using (var up = KeyUpEvent.GetPooled(character, key, modifiers)) { up.target = target; target.SendEvent(up); }
        }

        /// <summary>Prints the shown element tree (or every element if shownOnly is false): each document's root,
        /// topmost first, then its descendants indented.</summary>
        public static void Dump(TextWriter w, bool shownOnly = true)
        {
            foreach (var p in Panels)
            {
                var tree = p.visualTree;
                for (int i = tree.hierarchy.childCount - 1; i >= 0; i--) DumpElement(w, tree.hierarchy[i], 0, shownOnly);
            }
        }

        private static void DumpElement(TextWriter w, VisualElement e, int depth, bool shownOnly)
        {
            bool hidden = e.resolvedStyle.display == DisplayStyle.None || e.style.visibility == Visibility.Hidden;
            if (hidden && shownOnly) return;
            var sb = new StringBuilder();
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            string text = TextOf(e);
            if (text.Length > 0) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            if (e is Slider sl) sb.Append(" value=").Append(sl.value.ToString(CultureInfo.InvariantCulture));
            if (IsClickable(e)) sb.Append(" [clickable]");
            if (!e.enabledInHierarchy) sb.Append(" [disabled]");
            if (hidden) sb.Append(" [hidden]");
            var r = e.layout;
            sb.Append(string.Format(CultureInfo.InvariantCulture, " ({0:0},{1:0} {2:0}x{3:0})", e.worldBound.x, e.worldBound.y, r.width, r.height));
            w.WriteLine(sb.ToString());
            // A text field's inner input repeats its value; the field line already shows it.
            if (e is TextField) return;
            for (int i = 0; i < e.hierarchy.childCount; i++) DumpElement(w, e.hierarchy[i], depth + 1, shownOnly);
        }

        private static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? string.Empty;
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                // Only well-formed tags like <b> or <color=#fff> are dropped; a lone '<' stays.
                if (close > i && close - i < 40 && s.IndexOf('<', i + 1, close - i - 1) < 0) { i = close + 1; continue; }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }
    }
}
