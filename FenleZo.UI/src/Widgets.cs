/*
 * Builds UI Toolkit elements with shared Theme colours, padding and borders so that every panel
 * looks alike. Factories create and style an element. SectionRow, Rule, HeaderBar, Track and Fill
 * also attach it to a parent; the others return it for the caller to place, often through Add,
 * which applies a gap stored in a Box's userData. AccentEdge, Select, CornerTicks, Window and
 * AttachHover change existing elements instead. AttachHover keeps per-element state in a closure.
 * Track and Fill start at 0%, and callers show progress by setting the returned element's width or
 * height percentage.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 与机制无关的 UIElements 部件工厂 —— 把 Menu 里那一整套 flat-dungeon 风格（面板底色、角落 L 游标、
    /// 左侧强调细条、选中态、Pill/Row/Button）当成 UI 组件库暴露出来，让所有 UI/UX 窗口共用同一份样式语言。
    /// 只增不改：不碰任何机制代码，纯 VisualElement + Theme 色板的组合。
    /// </summary>
    public static class Widgets
    {
        // —— 布局：任何容器可挂间距（userData = gap，Add 自动套 margin） —— //

        public static VisualElement Box(FlexDirection dir = FlexDirection.Column, float gap = 0f)
        {
            var v = new VisualElement { style = { flexDirection = dir } };
            // The gap is stored only when positive, and userData is where Add looks for it;
            // replacing a box's userData with anything else turns spacing off for later children.
            if (gap > 0f) v.userData = gap;
            return v;
        }

        /// <summary>向 parent 加子节点；若 parent.userData 是 float（gap）则自动给子节点加间距。</summary>
        public static T Add<T>(VisualElement parent, T child) where T : VisualElement
        {
            // The childCount > 0 check skips the first child, so the gap goes only between
            // siblings: three children with gap 4 get leading margins 0, 4 and 4. The side is
            // picked from the inline flexDirection, so a parent whose direction is not set inline
            // gets top margins.
            if (parent.userData is float gap && gap > 0f && parent.childCount > 0)
            {
                var dir = parent.style.flexDirection;
                // This overwrites any margin the child already had on that side.
                if (dir == FlexDirection.Row || dir == FlexDirection.RowReverse) child.style.marginLeft = gap;
                else child.style.marginTop = gap;
            }
            parent.Add(child);
            return child;
        }

        /// <summary>药丸底（可选圆角、6/14 padding、RowBg 底，横向居中排列）。</summary>
        public static VisualElement Pill(Color? bg = null, float radius = 0f)
        {
            var v = new VisualElement();
            Theme.Solid(v, bg ?? Theme.RowBg, radius);
            Theme.Padding(v, 6, 14);
            v.style.flexDirection = FlexDirection.Row;
            v.style.alignItems = Align.Center;
            return v;
        }

        /// <summary>带 hover 的平滑条行（selectRow 语义：底色 → rowHover + 边框微亮）。</summary>
        public static VisualElement Row(bool hover = true)
        {
            // Row builds on Pill, so it shares the padding and RowBg background; its marginTop of
            // 3 is replaced if it is added through Add to a column Box that has a gap.
            var v = Pill();
            v.style.minHeight = 36f;
            v.style.marginTop = 3f;
            if (hover) AttachHover(v, Theme.RowBgHover);
            return v;
        }

        /// <summary>面板标题（左侧 accent 细条 + titleBg + 大写字距）。</summary>
        public static Label Title(string text = "")
        {
            var l = new Label(text);
            Theme.Solid(l, Theme.TitleBg, 0f);
            Theme.Padding(l, 8, 16);
            // FlexStart keeps the title background as wide as its text instead of stretching
            // across a column parent.
            l.style.alignSelf = Align.FlexStart;
            l.style.marginBottom = 6f;
            l.style.fontSize = 15f;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = Theme.Text;
            l.style.letterSpacing = 3f;
            l.style.borderLeftWidth = 3f;
            l.style.borderLeftColor = Theme.Accent;
            return l;
        }

        /// <summary>分区小标题（Menu 里是 `new Label("── x ──") {style={alignSelf=FlexStart}}`，现在统一小部件）。</summary>
        public static Label Section(string text)
        {
            var l = new Label(text) { style = { alignSelf = Align.FlexStart } };
            Theme.Margin(l, 8, 6, 2, 2);
            l.style.fontSize = 11f;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = Theme.Accent;
            l.style.letterSpacing = 2f;
            return l;
        }

        /// <summary>分区标签 + 右侧分割线（Menu 的 SectionRow，供档案页等复用）。</summary>
        public static VisualElement SectionRow(VisualElement parent, string text)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            Theme.Margin(row, 8, 0, 3, 0);
            var l = Section(text);
            // Replaces the margins Section applied, because the row itself carries the vertical
            // spacing.
            Theme.Margin(l, 0, 8, 0, 2);
            row.Add(l);
            var line = new VisualElement();
            // flexGrow 1 stretches this 1-pixel line across whatever width the label leaves.
            line.style.flexGrow = 1f;
            line.style.height = 1f;
            line.style.backgroundColor = Theme.Line2;
            row.Add(line);
            parent?.Add(row);
            return row;
        }

        /// <summary>细分割线（Menu 大量 `VisualElement{style{height=1, backgroundColor=line2, marginTop/marginBottom}}` 的统一写法）。</summary>
        public static VisualElement Rule(VisualElement parent, float marginV = 6f, Color? col = null)
        {
            var v = new VisualElement();
            v.style.height = 1f;
            v.style.backgroundColor = col ?? Theme.Line2;
            v.style.marginTop = marginV;
            v.style.marginBottom = marginV;
            parent?.Add(v);
            return v;
        }

        /// <summary>弱色小标签（muted，Menu 的 Draft/HeroGrid 里 `style={color=muted,fontSize=13}` 的 Label）。</summary>
        public static Label Key(string text) =>
            new Label(text) { style = { color = Theme.Muted, fontSize = 13f } };

        /// <summary>值标签（粗体，marginLeft auto 靠右，默认 Text 色，13 号字）。</summary>
        public static Label Value(string text, Color? col = null) =>
            new Label(text) { style = { marginLeft = StyleKeyword.Auto, unityFontStyleAndWeight = FontStyle.Bold, color = col ?? Theme.Text, fontSize = 13f } };

        /// <summary>通用字号/颜色文字（Menu 的 `Text(text,size,col,bold)` 签名原样保留，InfoTip/CombatLog 共用）。</summary>
        public static Label Text(string text, int size = 13, Color? col = null, bool bold = false)
        {
            var l = new Label(text);
            l.style.fontSize = size;
            l.style.color = col ?? Theme.Text;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            // Sizes of 15 and above get title-like letter spacing: size 15 is spaced by 3, size 14
            // is not.
            if (size >= 15) l.style.letterSpacing = 3;
            return l;
        }

        // —— 按钮 —— //

        /// <summary>暗底次按钮（Menu 的 `Button(txt,onClick)`）。</summary>
        public static Button Button(string text, Action onClick = null)
        {
            var b = new Button { text = text };
            if (onClick != null) b.clicked += onClick;
            Theme.Solid(b, Theme.RowBg, 0f);
            Theme.Padding(b, 8, 20);
            Theme.Margin(b, 0, 0, 0, 0);
            b.style.color = Theme.Text2;
            b.style.fontSize = 13f;
            b.style.unityFontStyleAndWeight = FontStyle.Bold;
            b.style.letterSpacing = 0.4f;
            // Clearing the background image leaves only the flat Theme colour set by Solid.
            b.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            // Hover is attached here, so PrimaryButton inherits it through this call.
            AttachHover(b, Theme.RowBgHover);
            return b;
        }

        /// <summary>主按钮（Menu 的 `BtnPrimary`：accent 字 + 左侧 accent 细条）。</summary>
        public static Button PrimaryButton(string text, Action onClick = null)
        {
            // Starts from a secondary button and changes only the text colour and the left border,
            // keeping the padding, background and hover.
            var b = Button(text, onClick);
            b.style.color = Theme.Accent;
            b.style.borderLeftWidth = 3f;
            b.style.borderLeftColor = Theme.Accent;
            return b;
        }

        /// <summary>键帽小标签（深底 + accent 55% 边 + accent 10px 粗体 ls2 标签）。</summary>
        public static VisualElement KeyCap(string key)
        {
            // Ignoring picking on both the cap and its label lets pointer events reach the element
            // underneath; minWidth stops one-character caps from shrinking below 20.
            var v = new VisualElement { name = "key-cap", pickingMode = PickingMode.Ignore, style =
            {
                flexDirection = FlexDirection.Row, alignItems = Align.Center, justifyContent = Justify.Center, minWidth = 20f
            } };
            Theme.Solid(v, Theme.CellBg, 0f);
            Theme.BorderColor(v, Theme.WithA(Theme.Accent, 0.55f));
            Theme.Padding(v, 1, 5);
            var l = Text(key, 10, Theme.Accent, true);
            l.pickingMode = PickingMode.Ignore;
            l.style.letterSpacing = 2f;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            v.Add(l);
            return v;
        }

        // —— 强调状态 / 点睛 —— //

        /// <summary>为面板加单侧 accent 强调条（左侧或顶部）。</summary>
        public static void AccentEdge(VisualElement e, Color? col = null, float w = 3f, bool left = true)
        {
            if (e == null) return;
            // A null colour falls back to Accent; the border on the other side is left as it was.
            var c = col ?? Theme.Accent;
            if (left) { e.style.borderLeftWidth = w; e.style.borderLeftColor = c; }
            else { e.style.borderTopWidth = w; e.style.borderTopColor = c; }
        }

        /// <summary>选中态切换（对齐 Menu.selectRow：on 时 accent 左边框 + accentBg 底）。</summary>
        public static void Select(VisualElement e, bool on, Color? baseBg = null)
        {
            if (e == null) return;
            // Turning selection off resets the left border to width 1 in the Line colour rather
            // than removing it, and sets the background to baseBg or RowBg, discarding any earlier
            // background.
            e.style.borderLeftWidth = on ? 3f : 1f;
            e.style.borderLeftColor = on ? Theme.Accent : Theme.Line;
            e.style.backgroundColor = on ? Theme.AccentBg : (baseBg ?? Theme.RowBg);
        }

        /// <summary>角落 L 型 accent 游标小标签（Menu CornerTicks，广泛散落各窗口）。</summary>
        public static void CornerTicks(VisualElement panel, Color? col = null, float len = 10f, float w = 2f)
        {
            if (panel == null) return;
            var c = col ?? Theme.Accent;
            // Each tick is a len by len square showing only two borders, which forms one L; the -1
            // offsets push it onto the panel's outer edge.
            void Tick(bool top, bool left)
            {
                var t = new VisualElement { name = "corner-tick" };
                t.pickingMode = PickingMode.Ignore;
                t.style.position = Position.Absolute;
                t.style.width = len; t.style.height = len;
                if (top) t.style.top = -1f; else t.style.bottom = -1f;
                if (left) t.style.left = -1f; else t.style.right = -1f;
                if (top) { t.style.borderTopWidth = w; t.style.borderTopColor = c; }
                else { t.style.borderBottomWidth = w; t.style.borderBottomColor = c; }
                if (left) { t.style.borderLeftWidth = w; t.style.borderLeftColor = c; }
                else { t.style.borderRightWidth = w; t.style.borderRightColor = c; }
                // Adding through hierarchy places the tick on the panel itself, even if the panel
                // sends ordinary children to another content container.
                panel.hierarchy.Add(t);
            }
            Tick(true, true); Tick(true, false); Tick(false, true); Tick(false, false);
            // 标记后刷到最顶（常在 Build 里加完内容才调，刷顶保证游标盖在内容之上）
            panel.schedule.Execute(() =>
            {
                // Ticks are gathered first and moved afterwards, because BringToFront reorders the
                // same hierarchy that is being indexed.
                var ticks = new System.Collections.Generic.List<VisualElement>(4);
                for (int i = 0; i < panel.hierarchy.childCount; i++)
                    if (panel.hierarchy[i].name == "corner-tick") ticks.Add(panel.hierarchy[i]);
                for (int k = 0; k < ticks.Count; k++) ticks[k].BringToFront();
            });
        }

        /// <summary>面板标题条工厂（HeadBg 底 + 底边线 + 左 accent 竖条 + 大写 + 填充分割线），返回标题条，标题 Label 经 out 给出。</summary>
        public static VisualElement HeaderBar(VisualElement parent, string title, out Label label)
        {
            var hdr = new VisualElement { name = "header-bar" };
            hdr.style.flexDirection = FlexDirection.Row;
            hdr.style.alignItems = Align.Center;
            hdr.style.backgroundColor = Theme.HeadBg;
            Theme.Padding(hdr, 9, 12);
            hdr.style.borderBottomWidth = 1f;
            hdr.style.borderBottomColor = Theme.Line2;
            // 左 accent 竖条
            var bar = new VisualElement();
            // A 3 by 14 accent stripe sits in front of the title text.
            bar.style.width = 3f; bar.style.height = 14f;
            bar.style.backgroundColor = Theme.Accent;
            bar.style.marginRight = 10f;
            hdr.Add(bar);
            label = new Label(title);
            label.style.fontSize = 15f;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = Theme.Text;
            label.style.letterSpacing = 3f;
            hdr.Add(label);
            // The filler grows over the remaining width, drawing a line to the right of the title.
            var fill = new VisualElement();
            fill.style.flexGrow = 1f;
            fill.style.height = 1f;
            fill.style.backgroundColor = Theme.Line2;
            Theme.Margin(fill, 0, 10, 0, 12);
            hdr.Add(fill);
            parent?.Add(hdr);
            return hdr;
        }

        /// <summary>窗口统一装潢：深面板底 + frame 默认边框 +（可选）四角 accent L 游标。</summary>
        public static void Window(VisualElement e, bool ticks = true)
        {
            if (e == null) return;
            Theme.Solid(e, Theme.PanelBg, 0f);
            Theme.BorderColor(e, Theme.Frame);
            // With ticks on, this also schedules the reordering step inside CornerTicks.
            if (ticks) CornerTicks(e);
        }

        // —— 悬停漂浮（对齐 Menu.attachHover：translateY(-1px) + accent 边框 + 可选 hoverBg，移出还原）—— //

        private sealed class HoverState
        {
            public Color BaseBorder;
            public Color BaseBg;
            public Color? HoverBg;
            public bool Off;
            public bool Active;
        }

        /// <summary>挂悬停效果；返回 set(on) 供 map 节点等自行驱动（如当前节点常亮）。off=不完整卡片用 offBorder。</summary>
        public static Action<bool> AttachHover(VisualElement e, Color? hoverBg = null, bool off = false)
        {
            if (e == null) return _ => { };
            // The base colours are read from inline style, so they are the values set before this
            // call; a colour that comes only from a stylesheet is not seen here.
            var st = new HoverState { BaseBorder = e.style.borderTopColor.value, BaseBg = e.style.backgroundColor.value, HoverBg = hoverBg, Off = off };
            void Set(bool on)
            {
                if (st.Active == on) return;   // 幂等：重复 enter/leave 不重复处理
                st.Active = on;
                if (!on)
                {
                    // Leaving restores the border captured on enter, but restores the background
                    // only if a hover background was given, so elements without one keep any
                    // background set in the meantime.
                    Theme.BorderColor(e, st.BaseBorder);
                    if (st.HoverBg != null) e.style.backgroundColor = st.BaseBg;
                    e.style.translate = new Translate(0, 0);
                    return;
                }
                // Capturing again on each enter makes inline style changes made while not hovered,
                // such as Select toggling, the new baseline that leaving restores.
                st.BaseBorder = e.style.borderTopColor.value;
                st.BaseBg = e.style.backgroundColor.value;
                // off swaps the Accent highlight for OffBorder.
                Theme.BorderColor(e, st.Off ? Theme.OffBorder : Theme.Accent);
                if (st.HoverBg != null) e.style.backgroundColor = st.HoverBg.Value;
                // Lifts the element one pixel; leaving resets the translate to 0, 0.
                e.style.translate = new Translate(0, -1);
            }
            e.RegisterCallback<PointerEnterEvent>(_ => Set(true));
            e.RegisterCallback<PointerLeaveEvent>(_ => Set(false));
            // The returned Set shares the Active flag with the pointer callbacks: after a caller
            // calls Set(true), a pointer enter does nothing, and a pointer leave clears the
            // highlight.
            return Set;
        }

        // —— 条（底槽 + 宽度百分比填充）—— //

        /// <summary>创建条轨（底槽）返回填充元素，调用方设 width=Length.Percent(p%)。</summary>
        public static VisualElement Track(VisualElement parent, Color fillCol, float height = 8f)
        {
            var track = new VisualElement();
            track.style.height = height;
            // flexGrow lets the track take the free width of its parent, and hidden overflow clips
            // the fill to the track.
            track.style.flexGrow = 1f;
            track.style.overflow = Overflow.Hidden;
            Theme.Solid(track, Theme.Rgba(6, 8, 11, 0.9f), 0f);
            var fill = new VisualElement();
            fill.style.height = Length.Percent(100);
            // The fill starts empty; setting its width to Length.Percent(60) fills 60% of the
            // track.
            fill.style.width = Length.Percent(0);
            fill.style.backgroundColor = fillCol;
            track.Add(fill);
            parent.Add(track);
            return fill;
        }

        /// <summary>占位蒙版/条填充（absolute 底部）。</summary>
        public static VisualElement Fill(VisualElement parent, Color col)
        {
            var v = new VisualElement();
            // Pinned to the left, right and bottom with a 0% height, the overlay grows upward as
            // its height is raised: 40% covers the bottom 40% of the parent.
            v.style.position = Position.Absolute;
            v.style.left = 0; v.style.right = 0; v.style.bottom = 0;
            v.style.height = Length.Percent(0);
            v.style.backgroundColor = col;
            parent.Add(v);
            return v;
        }
    }
}
