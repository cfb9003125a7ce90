using System;
using System.Collections.Generic;
using FenleZo.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI {
    /// <summary>
    /// 전역 툴팁. 레이어 어디서든 Tip.Show(text, cursor) 로 띄운다.
    /// 페이드/타이핑 없이 커서를 **즉시** 따라간다. 나갈 때도 즉시 사라진다.
    /// </summary>
    public sealed class Tooltip {
        public const string OWNER = "ui";
        /// <summary>
        /// Offset of the tooltip's top-left corner from the cursor, so the pointer does not cover
        /// it.
        /// </summary>
        private const float DX = 14f;
        private const float DY = 16f;
        /// <summary>
        /// Minimum gap kept between the tooltip and every edge of the viewport.
        /// </summary>
        private const float M = 6f;

        public readonly VisualElement Root;
        private readonly VisualElement _shadow;
        private readonly VisualElement _surface;
        private readonly Label _simple;       // 한 줄짜리
        private readonly VisualElement _rich; // 상세 패널
        private VisualElement _screen;   // 뷰포트 — 여기서 벗어나지 않게 붙잡는다
        private Vector2 _cursor;
        private bool _visible;

        /// <summary>screen = 반드시 보여야 하는 영역(뷰포트). 툴팁이 그 밖으로
        /// 나가거나 화면에 잘리면 찾을 수 없다. null 이면 화면 크기를 쓴다.</summary>
        public Tooltip(VisualElement screen) {
            _screen = screen;
            Root = new VisualElement { name = "rf-tooltip" };
            Root.style.position = Position.Absolute;
            Root.style.display = DisplayStyle.None;
            Root.style.maxWidth = 320f;
            Root.pickingMode = PickingMode.Ignore;

            _shadow = new VisualElement { name = "rf-tooltip-shadow", pickingMode = PickingMode.Ignore };
            _shadow.style.position = Position.Absolute;
            _shadow.style.left = 7;
            _shadow.style.top = 9;
            _shadow.style.right = -7;
            _shadow.style.bottom = -9;
            _shadow.style.backgroundColor = Theme.Rgba(0, 0, 0, 0.52f);
            Root.Add(_shadow);

            _surface = new VisualElement { name = "rf-tooltip-surface", pickingMode = PickingMode.Ignore };
            Theme.Solid(_surface, Theme.Rgba(12, 16, 22, 0.985f), 0f);
            // 얇은 외곽선과 위쪽 accent 선.
            Theme.Border(_surface, Theme.Line2, 1f);
            Theme.Padding(_surface, 9, 12);
            _surface.style.borderTopWidth = 2;
            _surface.style.borderTopColor = Theme.AccentDim;
            Root.Add(_surface);

            // 한 줄짜리 본문.
            _simple = new Label();
            _simple.style.whiteSpace = WhiteSpace.Normal;
            _simple.style.fontSize = 12;
            _simple.style.color = Theme.Text2;
            _surface.Add(_simple);

            _rich = new VisualElement();
            _rich.style.display = DisplayStyle.None;
            _surface.Add(_rich);

            // 크기가 확정되면 그때서야 오른쪽/아래 넘침을 고친다(그 전엔 0).
            Root.RegisterCallback<GeometryChangedEvent>(_ => { if (_visible) Reposition(); });

            // '자기보다 나중에 뜨는 것'에 밀려나간다.
            TooltipBus.Register(OWNER, Hide);
        }

        /// <summary>한 줄짜리 텍스트 툴팁.</summary>
        public void Show(string text, Vector2 cursor) {
            // Empty or null text hides the tooltip rather than showing an empty box.
            if (string.IsNullOrEmpty(text)) { Hide(); return; }
            // Clears the detail content so a previous rich view does not linger under the one-line
            // text.
            _rich.style.display = DisplayStyle.None; _rich.Clear();
            _simple.style.display = DisplayStyle.Flex; _simple.text = text;
            Theme.BorderColor(_surface, Theme.Line);
            _surface.style.borderTopColor = Theme.AccentDim;
            ShowAt(cursor);
        }

        /// <summary>상세 보기.
        /// build 가 본문 영역에 표시 유닛을 그린다.</summary>
        public void ShowRich(Action<VisualElement> build, Vector2 cursor, Color borderCol) {
            _simple.style.display = DisplayStyle.None; _simple.text = "";
            _rich.style.display = DisplayStyle.Flex; _rich.Clear();
            // A null build still shows the frame, with an empty body.
            build?.Invoke(_rich);
            Theme.BorderColor(_surface, borderCol);
            _surface.style.borderTopColor = Theme.Accent;
            ShowAt(cursor);
        }

        private void ShowAt(Vector2 cursor) {
            _cursor = cursor;
            // 측정은 숨긴 채 하지 않는다(0폭) — 보이는 채로 배치하고 크기가 정해지면 다시 고친다.
            Root.style.display = DisplayStyle.Flex;
            // Draws above siblings that were added to the same parent after the tooltip.
            Root.BringToFront();
            _visible = true;
            // Tells the bus before positioning, so another owner registered under a different id
            // is hidden first.
            TooltipBus.Shown(OWNER);
            Reposition();
        }

        public void Move(Vector2 cursor) {
            // Ignored while hidden, so a stray pointer move can never bring the tooltip back.
            if (!_visible) { return; }
            _cursor = cursor;
            Reposition();
        }

        public void Hide() {
            // Already hidden: enforce display None but do not notify the bus, so another owner's
            // claim is left alone.
            if (!_visible) { Root.style.display = DisplayStyle.None; return; }
            _visible = false;
            Root.style.display = DisplayStyle.None;
            TooltipBus.Hidden(OWNER);
        }

        public bool Visible { get => _visible; }

        /// <summary>툴팁을 다른 부모 아래로 옮긴다. bounds 가 없으면 부모가 뷰포트가 된다.</summary>
        public void SetHost(VisualElement parent, VisualElement bounds = null) {
            // Hide first so the tooltip is never left placed against the old bounds.
            Hide();
            _screen = bounds ?? parent;
            // A null parent only changes the bounds; with both arguments null, Reposition falls
            // back to the screen size.
            if (parent == null || Root.parent == parent) { return; }
            Root.RemoveFromHierarchy();
            parent.Add(Root);
        }

        private void Reposition() {
            // resolvedStyle is 0 before the first layout pass, so a zero size falls back to the
            // screen size.
            float vw = _screen != null ? _screen.resolvedStyle.width : Screen.width;
            float vh = _screen != null ? _screen.resolvedStyle.height : Screen.height;
            if (vw <= 0) { vw = Screen.width; }
            if (vh <= 0) { vh = Screen.height; }
            float w = Root.resolvedStyle.width, h = Root.resolvedStyle.height;
            float x = _cursor.x + DX, y = _cursor.y + DY;
            // Overflow flips the tooltip to the other side of the cursor. With vw=800, cursor
            // x=700 and w=200, x=714 and 914>794, so x becomes 700-200-14=486.
            if (x + w > vw - M) { x = _cursor.x - w - DX; }
            if (y + h > vh - M) { y = _cursor.y - h - DY; }
            // Max is applied last, so a tooltip wider than the viewport pins to the left margin M
            // instead of going off-screen.
            Root.style.left = Mathf.Max(M, Mathf.Min(x, vw - w - M));
            Root.style.top = Mathf.Max(M, Mathf.Min(y, vh - h - M));
        }

        /// <summary>칩 텍스트는 매 hover마다 lambda로 새로 만들고 fallback으로 옛 문구를 들고 있지 않는다.</summary>
        public void Attach(VisualElement e, Func<string> text) {
            if (e == null || text == null) { return; }
            // text() runs on every enter, so the tooltip shows the current value rather than the
            // text at attach time.
            e.RegisterCallback<PointerEnterEvent>(evt => Show(text(), evt.position));
            e.RegisterCallback<PointerMoveEvent>(evt => { if (_visible) { Move(evt.position); } });
            e.RegisterCallback<PointerLeaveEvent>(_ => Hide());
        }

        public void Attach(VisualElement e, string text) => Attach(e, () => text);

        /// <summary>상세 툴팁 — 패널 전체를 그린다.</summary>
        public void AttachRich(VisualElement e, Action<VisualElement> build, Func<Color> borderCol) {
            if (e == null || build == null) { return; }
            // The border colour is read on every enter. A null getter uses Theme.Line.
            e.RegisterCallback<PointerEnterEvent>(evt => ShowRich(build, evt.position,
                borderCol != null ? borderCol() : Theme.Line));
            e.RegisterCallback<PointerMoveEvent>(evt => { if (_visible) { Move(evt.position); } });
            e.RegisterCallback<PointerLeaveEvent>(_ => Hide());
        }

        /// <summary>
        /// Helper for build callbacks: a wrapping label that is added to parent and returned.
        /// </summary>
        public static Label Line(VisualElement parent, string text, Color col, int size = 12, bool bold = false) {
            var l = new Label(text);
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.fontSize = size;
            l.style.color = col;
            if (bold) { l.style.unityFontStyleAndWeight = FontStyle.Bold; }
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// Two labels pushed to opposite ends of one row, e.g. a name and its value.
        /// </summary>
        public static void Split(VisualElement parent, string left, string right, Color col, int size = 12) {
            var r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.justifyContent = Justify.SpaceBetween;
            var a = new Label(left);
            a.style.fontSize = size;
            a.style.color = col;
            var b = new Label(right);
            b.style.fontSize = size;
            b.style.color = col;
            r.Add(a);
            r.Add(b);
            parent.Add(r);
        }
    }

    /// <summary>전역 툴팁 핸들.</summary>
    public static class Tip {
        /// <summary>
        /// Stays null until assigned; until then Show and Hide do nothing.
        /// </summary>
        public static Tooltip I;
        public static void Show(string text, Vector2 cursor) { I?.Show(text, cursor); }
        public static void Hide() { I?.Hide(); }
    }

    /// <summary>
    /// 툴팁 소유권 중재자. 레이어마다 Tooltip 인스턴스가 따로라
    /// "마지막으로 보이게 해준 쪽이 소유자"로 두고, 새 소유자가 생기면 이전 소유자를 내린다.
    /// </summary>
    public static class TooltipBus {
        private static readonly Dictionary<string, Action> Hides = new Dictionary<string, Action>(8);
        private static string _active;

        /// <summary>
        /// Re-registering an id replaces its hide action; empty ids are ignored.
        /// </summary>
        public static void Register(string id, Action hide) { if (!string.IsNullOrEmpty(id)) { Hides[id] = hide; } }

        /// <summary>id가 방금 툴팁을 **보이게** 했다 — 활성 소유자를 교체하고, 이전 소유자를 내린다.</summary>
        public static void Shown(string id) {
            // A throwing hide is logged and does not stop the ownership change.
            if (_active != null && _active != id && Hides.TryGetValue(_active, out var prior) && prior != null) {
                try { prior(); } catch (Exception ex) { Debug.LogWarning("[TooltipBus] hide 예외: " + ex.Message); }
            }
            _active = id;   // 소유권은 '마지막으로 보이게 한 쪽'
        }

        /// <summary>id가 숨겼다 — 활성 소유자만 해제한다(나보다 나중에 뜬 쪽이 이미 소유자가 되었으면 건드리지 않는다).</summary>
        public static void Hidden(string id) { if (_active == id) { _active = null; } }

        /// <summary>
        /// Drops all hide actions; owners must register again to be hidden by the bus.
        /// </summary>
        public static void Clear() { Hides.Clear(); _active = null; }
    }
}
