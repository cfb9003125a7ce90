// Stand-in for UIElements layout (a small flexbox pass: sizes from style, text measured roughly, rows/columns, grow/shrink, absolute insets).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        // Zero until the first layout pass has run (the game's code expects 0 there).
        private Rect m_Layout;
        private bool m_LaidOut;
        private Vector2 m_WorldOrigin;
        // Set by ScrollView: the content is shifted by the scroll offset and never shrinks to its viewport.
        internal Vector2 m_ScrollShift;
        internal bool m_NoShrink;
        // Measure cache for one layout pass: two slots, as an element is usually measured once with an
        // unknown height basis (while its parent is measured) and once with the parent's final height.
        internal int m_MeasurePass, m_MeasurePass2;
        internal float m_MeasureBasisW, m_MeasureBasisH, m_MeasureBasisW2, m_MeasureBasisH2;
        internal Vector2 m_MeasureResult, m_MeasureResult2;
        internal bool m_HiddenZeroed;

        /// <summary>Position and size relative to the parent, from the last layout pass.</summary>
        public Rect layout { get { return m_Layout; } }

        /// <summary>
        /// In this stub, worldBound is the layout size placed at the accumulated origin (parent
        /// origins, layout position, translate and scroll shift), with no scale or rotation
        /// applied. Unity's worldBound maps the layout rect through the element's full world
        /// transform.
        /// </summary>
        public Rect worldBound { get { return new Rect(m_WorldOrigin.x, m_WorldOrigin.y, m_Layout.width, m_Layout.height); } }

        public Rect contentRect
        {
            get
            {
                float l = Edge(style.paddingLeft) + Border(style.borderLeftWidth);
                float t = Edge(style.paddingTop) + Border(style.borderTopWidth);
                float r = Edge(style.paddingRight) + Border(style.borderRightWidth);
                float b = Edge(style.paddingBottom) + Border(style.borderBottomWidth);
                return new Rect(l, t, m_Layout.width - l - r, m_Layout.height - t - b);
            }
        }

        /// <summary>
        /// In this stub, WorldToLocal only subtracts the world origin. Unity applies the inverse
        /// world transform, so points differ here for scaled or rotated elements.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 p) { return new Vector2(p.x - m_WorldOrigin.x, p.y - m_WorldOrigin.y); }

        /// <summary>Size of the element's own content (text), given the width available inside its padding.</summary>
        internal virtual Vector2 MeasureOwnContent(float availableWidth) { return Vector2.zero; }

        internal static float Edge(StyleLength l) { return l.keyword == StyleKeyword.Undefined && l.value.unit == LengthUnit.Pixel ? l.value.value : 0f; }
        internal static float Border(StyleFloat f) { return f.keyword == StyleKeyword.Undefined ? f.value : 0f; }

        internal void SetLayoutResult(Rect r, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            if (!(r == m_Layout) || !m_LaidOut)
            {
                m_LaidOut = true;
                changed.Add(new KeyValuePair<VisualElement, Rect>(this, m_Layout));
                if (r.width != m_Layout.width || r.height != m_Layout.height) m_RepaintDirty = true;
                m_Layout = r;
            }
        }

        internal void SetWorldOrigin(Vector2 parentOrigin)
        {
            var t = resolvedStyle.translate;
            float tx = t.x.unit == LengthUnit.Percent ? t.x.value * m_Layout.width / 100f : t.x.value;
            float ty = t.y.unit == LengthUnit.Percent ? t.y.value * m_Layout.height / 100f : t.y.value;
            m_WorldOrigin = new Vector2(parentOrigin.x + m_Layout.x + tx - m_ScrollShift.x, parentOrigin.y + m_Layout.y + ty - m_ScrollShift.y);
            for (int i = 0; i < m_Children.Count; i++)
            {
                // Hidden subtrees have no size, so their positions are left alone.
                if (!m_Children[i].m_HiddenZeroed) m_Children[i].SetWorldOrigin(m_WorldOrigin);
            }
        }
    }

    /// <summary>The layout pass: Measure gives an element's border-box size, Arrange places its children.</summary>
    internal static class LayoutEngine
    {
        private static int s_Pass;

        public static void Run(VisualElement root, float width, float height, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            s_Pass++;
            Arrange(root, new Rect(0f, 0f, width, height), changed);
            root.SetWorldOrigin(Vector2.zero);
        }

        private static float Res(StyleLength l, float basis)
        {
            if (l.keyword != StyleKeyword.Undefined) return float.NaN;
            var v = l.value;
            if (v.IsAuto()) return float.NaN;
            return v.unit == LengthUnit.Percent ? basis * v.value / 100f : v.value;
        }

        private static float Margin(StyleLength l, float basis)
        {
            float v = Res(l, basis);
            return float.IsNaN(v) ? 0f : v;
        }

        private static bool IsAutoMargin(StyleLength l) { return l.keyword == StyleKeyword.Auto || (l.keyword == StyleKeyword.Undefined && l.value.IsAuto()); }

        private static bool Shown(VisualElement e) { return e.resolvedStyle.display != DisplayStyle.None; }
        private static bool IsAbsolute(VisualElement e) { var p = e.style.position; return p.keyword == StyleKeyword.Undefined && p.value == Position.Absolute; }
        private static bool IsRow(VisualElement e) { var d = e.resolvedStyle.flexDirection; return d == FlexDirection.Row || d == FlexDirection.RowReverse; }
        private static bool IsReverse(VisualElement e) { var d = e.resolvedStyle.flexDirection; return d == FlexDirection.RowReverse || d == FlexDirection.ColumnReverse; }

        private static float PadX(VisualElement e) { var s = e.style; return VisualElement.Edge(s.paddingLeft) + VisualElement.Edge(s.paddingRight) + VisualElement.Border(s.borderLeftWidth) + VisualElement.Border(s.borderRightWidth); }
        private static float PadY(VisualElement e) { var s = e.style; return VisualElement.Edge(s.paddingTop) + VisualElement.Edge(s.paddingBottom) + VisualElement.Border(s.borderTopWidth) + VisualElement.Border(s.borderBottomWidth); }

        private static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            float mx = Res(max, basis), mn = Res(min, basis);
            if (!float.IsNaN(mx) && v > mx) v = mx;
            if (!float.IsNaN(mn) && v < mn) v = mn;
            return Math.Max(0f, v);
        }

        /// <summary>Border-box size the element wants, given its parent's content size for percentages.</summary>
        public static Vector2 Measure(VisualElement e, float basisW, float basisH)
        {
            if (e.m_MeasurePass == s_Pass && Same(e.m_MeasureBasisW, basisW) && Same(e.m_MeasureBasisH, basisH)) return e.m_MeasureResult;
            if (e.m_MeasurePass2 == s_Pass && Same(e.m_MeasureBasisW2, basisW) && Same(e.m_MeasureBasisH2, basisH)) return e.m_MeasureResult2;
            var result = MeasureUncached(e, basisW, basisH);
            // The older slot moves down.
            e.m_MeasurePass2 = e.m_MeasurePass;
            e.m_MeasureBasisW2 = e.m_MeasureBasisW;
            e.m_MeasureBasisH2 = e.m_MeasureBasisH;
            e.m_MeasureResult2 = e.m_MeasureResult;
            e.m_MeasurePass = s_Pass;
            e.m_MeasureBasisW = basisW;
            e.m_MeasureBasisH = basisH;
            e.m_MeasureResult = result;
            return result;
        }

        private static bool Same(float a, float b) { return a == b || (float.IsNaN(a) && float.IsNaN(b)); }

        private static Vector2 MeasureUncached(VisualElement e, float basisW, float basisH)
        {
            if (!Shown(e)) return Vector2.zero;
            var s = e.style;
            float w = Res(s.width, basisW), h = Res(s.height, basisH);
            float px = PadX(e), py = PadY(e);
            if (float.IsNaN(w) || float.IsNaN(h))
            {
                float innerW = float.IsNaN(w) ? (float.IsNaN(basisW) ? float.NaN : basisW - px) : w - px;
                float innerH = float.IsNaN(h) ? float.NaN : h - py;
                var c = MeasureContent(e, innerW, innerH);
                if (float.IsNaN(w)) w = c.x + px;
                if (float.IsNaN(h)) h = c.y + py;
            }
            return new Vector2(Clamp(w, s.minWidth, s.maxWidth, basisW), Clamp(h, s.minHeight, s.maxHeight, basisH));
        }

        private static Vector2 MeasureContent(VisualElement e, float innerW, float innerH)
        {
            bool row = IsRow(e);
            bool wrap = row && e.style.flexWrap.keyword == StyleKeyword.Undefined && e.style.flexWrap.value != Wrap.NoWrap && !float.IsNaN(innerW);
            float main = 0f, cross = 0f, lineMain = 0f, lineCross = 0f;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                if (!Shown(c) || IsAbsolute(c)) continue;
                var cs = c.style;
                float mx = Margin(cs.marginLeft, innerW) + Margin(cs.marginRight, innerW);
                float my = Margin(cs.marginTop, innerW) + Margin(cs.marginBottom, innerW);
                var sz = Measure(c, innerW, innerH);
                if (row)
                {
                    if (wrap && lineMain > 0f && lineMain + sz.x + mx > innerW + 0.01f)
                    {
                        main = Math.Max(main, lineMain); cross += lineCross; lineMain = 0f; lineCross = 0f;
                    }
                    lineMain += sz.x + mx; lineCross = Math.Max(lineCross, sz.y + my);
                }
                else
                {
                    main += sz.y + my; cross = Math.Max(cross, sz.x + mx);
                }
            }
            Vector2 size = row ? new Vector2(Math.Max(main, lineMain), cross + lineCross) : new Vector2(cross, main);
            var own = e.MeasureOwnContent(innerW);
            return new Vector2(Math.Max(size.x, own.x), Math.Max(size.y, own.y));
        }

        private struct Item
        {
            public VisualElement E;
            public float Main, Cross, M0, M1, C0, C1, Grow, Shrink;
            public bool Auto0, Auto1;
            public Align Align;
        }

        public static void Arrange(VisualElement e, Rect r, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            e.SetLayoutResult(r, changed);
            var s = e.style;
            float bl = VisualElement.Border(s.borderLeftWidth), bt = VisualElement.Border(s.borderTopWidth);
            float x0 = bl + VisualElement.Edge(s.paddingLeft), y0 = bt + VisualElement.Edge(s.paddingTop);
            float cw = Math.Max(0f, r.width - PadX(e)), ch = Math.Max(0f, r.height - PadY(e));
            bool row = IsRow(e), rev = IsReverse(e);
            var ai = s.alignItems; Align alignItems = ai.keyword == StyleKeyword.Undefined ? ai.value : Align.Stretch;
            var jc = s.justifyContent; Justify justify = jc.keyword == StyleKeyword.Undefined ? jc.value : Justify.FlexStart;
            // Only row containers wrap in this stub: a column with flexWrap set still lays all its
            // items out in one line. Unity also wraps columns, and it reverses line order for
            // WrapReverse, which this code treats the same as Wrap.
            bool wrap = row && s.flexWrap.keyword == StyleKeyword.Undefined && s.flexWrap.value != Wrap.NoWrap;
            float mainSize = row ? cw : ch, crossSize = row ? ch : cw;

            var items = new List<Item>();
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                if (!Shown(c))
                {
                    // A subtree already zeroed stays so; children added to it since start at zero.
                    if (c.layout == new Rect(0f, 0f, 0f, 0f) && c.m_HiddenZeroed) continue;
                    c.SetLayoutResult(new Rect(0f, 0f, 0f, 0f), changed);
                    HideAll(c, changed);
                    c.m_HiddenZeroed = true;
                    continue;
                }
                c.m_HiddenZeroed = false;
                if (IsAbsolute(c)) { ArrangeAbsolute(e, c, r, row, alignItems, justify, changed); continue; }
                var cs = c.style;
                var it = new Item { E = c };
                var sz = Measure(c, cw, ch);
                var als = cs.alignSelf;
                it.Align = als.keyword == StyleKeyword.Undefined && als.value != Align.Auto ? als.value : alignItems;
                var fg = cs.flexGrow; it.Grow = fg.keyword == StyleKeyword.Undefined ? fg.value : 0f;
                var fsh = cs.flexShrink; it.Shrink = c.m_NoShrink ? 0f : fsh.keyword == StyleKeyword.Undefined ? fsh.value : 1f;
                var basis = Res(cs.flexBasis, mainSize);
                if (row)
                {
                    it.Main = float.IsNaN(basis) ? sz.x : basis; it.Cross = sz.y;
                    it.M0 = Margin(cs.marginLeft, cw); it.M1 = Margin(cs.marginRight, cw);
                    it.C0 = Margin(cs.marginTop, cw); it.C1 = Margin(cs.marginBottom, cw);
                    it.Auto0 = IsAutoMargin(cs.marginLeft); it.Auto1 = IsAutoMargin(cs.marginRight);
                    if (it.Align == Align.Stretch && float.IsNaN(Res(cs.height, ch)) && !wrap) it.Cross = Clamp(ch - it.C0 - it.C1, cs.minHeight, cs.maxHeight, ch);
                }
                else
                {
                    it.Main = float.IsNaN(basis) ? sz.y : basis; it.Cross = sz.x;
                    it.M0 = Margin(cs.marginTop, cw); it.M1 = Margin(cs.marginBottom, cw);
                    it.C0 = Margin(cs.marginLeft, cw); it.C1 = Margin(cs.marginRight, cw);
                    it.Auto0 = IsAutoMargin(cs.marginTop); it.Auto1 = IsAutoMargin(cs.marginBottom);
                    if (it.Align == Align.Stretch && float.IsNaN(Res(cs.width, cw))) it.Cross = Clamp(cw - it.C0 - it.C1, cs.minWidth, cs.maxWidth, cw);
                }
                items.Add(it);
            }
            if (items.Count == 0) return;

            // Split into lines (only a wrapping row has more than one).
            var lines = new List<List<Item>>();
            var line = new List<Item>();
            float used = 0f;
            foreach (var it in items)
            {
                float need = it.Main + it.M0 + it.M1;
                if (wrap && line.Count > 0 && used + need > mainSize + 0.01f) { lines.Add(line); line = new List<Item>(); used = 0f; }
                line.Add(it); used += need;
            }
            lines.Add(line);

            float crossPos = 0f;
            foreach (var ln in lines)
            {
                // The alignContent style is never read in this stub. Wrapped lines are stacked
                // from the cross start, each as tall as its tallest item including margins, while
                // Unity positions and stretches lines according to alignContent.
                float lineCross = lines.Count == 1 ? crossSize : 0f;
                if (lines.Count > 1) foreach (var it in ln) lineCross = Math.Max(lineCross, it.Cross + it.C0 + it.C1);
                PlaceLine(e, ln, row, rev, justify, mainSize, lineCross, crossPos, x0, y0, changed);
                crossPos += lineCross;
            }
        }

        private static void PlaceLine(VisualElement e, List<Item> ln, bool row, bool rev, Justify justify, float mainSize, float lineCross, float crossPos, float x0, float y0, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            float total = 0f, grow = 0f, shrinkW = 0f;
            int autos = 0;
            foreach (var it in ln)
            {
                total += it.Main + it.M0 + it.M1; grow += it.Grow; shrinkW += it.Shrink * it.Main;
                if (it.Auto0) autos++;
                if (it.Auto1) autos++;
            }
            float free = mainSize - total;
            var sizes = new float[ln.Count];
            for (int i = 0; i < ln.Count; i++)
            {
                var it = ln[i];
                float m = it.Main;
                // Free space is shared out in a single step, and each size is then clamped to its
                // min/max. Unity's flex pass gives space freed or claimed by such clamped items
                // back to the remaining flexible items, so sizes can differ here when a min or max
                // takes effect.
                if (free > 0f && grow > 0f) m += free * it.Grow / grow;
                else if (free < 0f && shrinkW > 0f) m = Math.Max(0f, m + free * it.Shrink * it.Main / shrinkW);
                var cs = it.E.style;
                sizes[i] = row ? Clamp(m, cs.minWidth, cs.maxWidth, mainSize) : Clamp(m, cs.minHeight, cs.maxHeight, mainSize);
            }
            float after = mainSize;
            for (int i = 0; i < ln.Count; i++) after -= sizes[i] + ln[i].M0 + ln[i].M1;
            float start = 0f, gap = 0f, autoEach = 0f;
            if (after > 0f && autos > 0) autoEach = after / autos;
            else if (after > 0f)
            {
                switch (justify)
                {
                    case Justify.Center: start = after / 2f; break;
                    case Justify.FlexEnd: start = after; break;
                    case Justify.SpaceBetween: gap = ln.Count > 1 ? after / (ln.Count - 1) : 0f; break;
                    case Justify.SpaceAround: gap = after / ln.Count; start = gap / 2f; break;
                    case Justify.SpaceEvenly: gap = after / (ln.Count + 1); start = gap; break;
                }
            }
            float pos = start;
            for (int i = 0; i < ln.Count; i++)
            {
                var it = ln[i];
                pos += it.M0 + (it.Auto0 ? autoEach : 0f);
                float main = rev ? mainSize - pos - sizes[i] : pos;
                float cross;
                switch (it.Align)
                {
                    case Align.Center: cross = (lineCross - it.Cross - it.C0 - it.C1) / 2f + it.C0; break;
                    case Align.FlexEnd: cross = lineCross - it.Cross - it.C1; break;
                    default: cross = it.C0; break;
                }
                cross += crossPos;
                var rect = row ? new Rect(x0 + main, y0 + cross, sizes[i], it.Cross) : new Rect(x0 + cross, y0 + main, it.Cross, sizes[i]);
                Arrange(it.E, rect, changed);
                pos += sizes[i] + it.M1 + (it.Auto1 ? autoEach : 0f) + gap;
            }
        }

        private static void ArrangeAbsolute(VisualElement parent, VisualElement c, Rect pr, bool row, Align alignItems, Justify justify, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            var ps = parent.style;
            float bl = VisualElement.Border(ps.borderLeftWidth), bt = VisualElement.Border(ps.borderTopWidth);
            float pw = Math.Max(0f, pr.width - bl - VisualElement.Border(ps.borderRightWidth));
            float ph = Math.Max(0f, pr.height - bt - VisualElement.Border(ps.borderBottomWidth));
            var s = c.style;
            float l = Res(s.left, pw), t = Res(s.top, ph), ri = Res(s.right, pw), bo = Res(s.bottom, ph);
            float ml = Margin(s.marginLeft, pw), mr = Margin(s.marginRight, pw), mt = Margin(s.marginTop, pw), mb = Margin(s.marginBottom, pw);
            var sz = Measure(c, pw, ph);
            float w = sz.x, h = sz.y;
            if (float.IsNaN(Res(s.width, pw)) && !float.IsNaN(l) && !float.IsNaN(ri)) w = Clamp(pw - l - ri - ml - mr, s.minWidth, s.maxWidth, pw);
            if (float.IsNaN(Res(s.height, ph)) && !float.IsNaN(t) && !float.IsNaN(bo)) h = Clamp(ph - t - bo - mt - mb, s.minHeight, s.maxHeight, ph);
            float x, y;
            if (!float.IsNaN(l)) x = bl + l + ml;
            else if (!float.IsNaN(ri)) x = bl + pw - ri - w - mr;
            else x = bl + Offset(row ? AlignOf(justify) : alignItems, pw, w, ml, mr);
            if (!float.IsNaN(t)) y = bt + t + mt;
            else if (!float.IsNaN(bo)) y = bt + ph - bo - h - mb;
            else y = bt + Offset(row ? alignItems : AlignOf(justify), ph, h, mt, mb);
            Arrange(c, new Rect(x, y, w, h), changed);
        }

        private static Align AlignOf(Justify j) { return j == Justify.Center ? Align.Center : j == Justify.FlexEnd ? Align.FlexEnd : Align.FlexStart; }

        private static float Offset(Align a, float space, float size, float m0, float m1)
        {
            switch (a)
            {
                case Align.Center: return (space - size - m0 - m1) / 2f + m0;
                case Align.FlexEnd: return space - size - m1;
                default: return m0;
            }
        }

        private static void HideAll(VisualElement e, List<KeyValuePair<VisualElement, Rect>> changed)
        {
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                c.SetLayoutResult(new Rect(0f, 0f, 0f, 0f), changed);
                HideAll(c, changed);
            }
        }

        /// <summary>Rough text size: Latin glyphs about 0.55 em wide, CJK and Hangul 1 em; lines 1.3 em; rich-text tags skipped.</summary>
        public static Vector2 MeasureText(string text, float fontSize, float letterSpacing, bool wrap, float maxWidth)
        {
            // In this stub, text size is an estimate: each character adds a fixed share of
            // fontSize plus letterSpacing, and lines are 1.3 em tall. Unity measures text from the
            // font's glyph metrics. Any '<' starts a skipped span until the next '>' or line end,
            // even when it is not a real rich-text tag.
            if (string.IsNullOrEmpty(text)) return new Vector2(0f, 0f);
            float lineH = fontSize * 1.3f, widest = 0f, w = 0f;
            int lines = 0;
            bool tag = false;
            for (int i = 0; i <= text.Length; i++)
            {
                char ch = i < text.Length ? text[i] : '\n';
                if (ch == '\n')
                {
                    if (wrap && !float.IsNaN(maxWidth) && maxWidth > 0f && w > maxWidth)
                    {
                        lines += (int)Math.Ceiling(w / maxWidth);
                        w = maxWidth;
                    }
                    else lines++;
                    widest = Math.Max(widest, w);
                    w = 0f;
                    tag = false;
                    continue;
                }
                if (ch == '<') { tag = true; continue; }
                if (tag) { if (ch == '>') tag = false; continue; }
                w += (ch >= 0x2E80 ? fontSize : fontSize * 0.55f) + letterSpacing;
            }
            return new Vector2(widest, lines * lineH);
        }
    }
}
