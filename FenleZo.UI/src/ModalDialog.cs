/*
 * Shows a single shared modal over the UI root's overlay layer, either as a yes/no confirmation or
 * as a quantity picker limited to 1..max. Confirm or Quantity fills the card, shows or hides the
 * quantity rows and calls Show. Every close path ends in Finish, which runs at most once per
 * opening and hands the result to whichever callback the opening call stored: the buttons, Esc,
 * Enter, a press on the dim background, Close and the decision-shortcut calls. The instance is
 * created lazily through I, and it registers itself with the window stack and the decision
 * shortcuts when built.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>확인 팝업 + 수량 미니 선택. UIRoot.Overlay 위의 스크림+카드.
    /// 닫힘은 예/아니오·Esc·바깥 탭 — 어떤 경로든 콜백 정확히 1회.</summary>
    public sealed class ModalDialog : IUIWindow, IDecisionPrompt
    {
        /// <summary>
        /// Shared value for Priority and DecisionPriority, so the window stack and the decision
        /// shortcuts rank this dialog the same way.
        /// </summary>
        public const int Z = 62;

        static ModalDialog _i;
        /// <summary>
        /// Returns null while UIRoot.I or its Overlay is missing. The first access after they exist
        /// builds the dialog on that overlay, and later accesses reuse it until Reset.
        /// </summary>
        public static ModalDialog I
        {
            get
            {
                if (_i == null && UIRoot.I != null && UIRoot.I.Overlay != null)
                    _i = new ModalDialog(UIRoot.I.Overlay);
                return _i;
            }
        }

        /// <summary>정적 캐시를 무효화(다음 모달 오픈 때 현재 Root.Overlay 에 새로 붙임).</summary>
        public static void Reset() { _i = null; }

        /// <summary>현재 모달이 열려 있나(생성 없이 조회).</summary>
        public static bool AnyOpen { get { return _i != null && _i._open; } }

        public int Priority { get { return Z; } }
        public bool IsOpen { get { return _open; } }
        /// <summary>
        /// Closing from outside counts as a cancel: a confirm callback gets false and a quantity
        /// callback gets null.
        /// </summary>
        public void Close() { Finish(false, null); }

        // 예/아니오 의사결정 창(모드는 Confirm/Quantity 호출로 정해짐, 둘 다 여기로 라우팅)
        public bool DecisionOpen { get { return _open; } }
        public int DecisionPriority { get { return Z; } }
        public DecisionScope DecisionScope { get { return DecisionScope.Game; } }
        public void DecideYes() { Accept(); }   // 수량 모드면 현재 수량으로 확정, 예/아니오 모드는 true
        public void DecideNo() { Finish(false, null); }

        readonly VisualElement _scrim;
        readonly Label _title, _desc;
        readonly VisualElement _qtyRow, _quickRow;
        readonly TextField _value;
        /// <summary>
        /// Quick-pick chips in the order 1, 5, half and max; QuickValue maps each index to its
        /// amount.
        /// </summary>
        readonly Button[] _quick = new Button[4];
        bool _open, _quantityMode;
        /// <summary>
        /// Upper bound used by Clamp and the quick chips; Quantity never sets it below 1.
        /// </summary>
        int _max = 1;
        /// <summary>
        /// Only one of these two callbacks is set at a time, because Confirm and Quantity each
        /// clear the other. Finish relies on that to pick which result to report.
        /// </summary>
        Action<bool> _onConfirm;
        Action<int?> _onQuantity;

        ModalDialog(VisualElement layer)   // 인스턴스는 I(최초 1회)로만 생성
        {
            _scrim = new VisualElement { name = "qty-dlg" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim; // 디밍하고 나머지 HUD 입력 차단
            _scrim.style.alignItems = Align.Center; _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;  // 바깥 클릭 = 바깥 닫힘 — 스크림이 가로챔
            _scrim.userData = 2147483646;
            // Checks the target so that presses on the card or its buttons, which bubble up to the
            // scrim, do not close the dialog. Only a press on the dimmed area itself cancels.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Finish(false, null); });
            _scrim.focusable = true;   // Esc/Enter 는 포커스된 스크림에서 처리
            _scrim.RegisterCallback<KeyDownEvent>(OnKey);
            layer.Add(_scrim);

            var card = new VisualElement();
            Theme.Solid(card, Theme.Rgba(22, 24, 29, 0.96f), 12f);
            Theme.Padding(card, 16f, 18f);
            card.style.maxWidth = Length.Percent(92f);
            _scrim.Add(card);

            _title = Widgets.Text("", 14, Theme.Green, true);
            _title.style.unityTextAlign = TextAnchor.MiddleCenter;
            _title.style.whiteSpace = WhiteSpace.Normal;
            card.Add(_title);

            _desc = Widgets.Text("", 11, Theme.Muted, true);
            _desc.style.unityTextAlign = TextAnchor.MiddleCenter;
            _desc.style.marginTop = 3f;
            _desc.style.whiteSpace = WhiteSpace.Normal;
            card.Add(_desc);

            // 수량 행 — [−] [ 수량 ] [+]
            _qtyRow = new VisualElement();
            _qtyRow.style.flexDirection = FlexDirection.Row; _qtyRow.style.alignItems = Align.Center;
            _qtyRow.style.justifyContent = Justify.Center;
            _qtyRow.style.marginTop = 12f;
            card.Add(_qtyRow);
            var minus = Step("−", -1);
            _qtyRow.Add(minus);
            _value = new TextField { value = "1" };
            _value.style.width = 90f; _value.style.height = 40f;
            _value.style.marginLeft = 8f; _value.style.marginRight = 8f;
            _value.style.marginTop = 0f; _value.style.marginBottom = 0f;
            // Styles the inner text input, found by its USS name; the styling is skipped when the
            // query finds nothing.
            var tin = _value.Q(TextField.textInputUssName);
            if (tin != null)
            {
                Theme.Solid(tin, Theme.Rgba(10, 12, 16, 0.9f), 0f);
                tin.style.color = Theme.Gold; tin.style.fontSize = 22f;
                tin.style.unityFontStyleAndWeight = FontStyle.Bold;
                tin.style.unityTextAlign = TextAnchor.MiddleCenter;
            }
            _qtyRow.Add(_value);
            _qtyRow.Add(Step("+", +1));

            // 빠른 칩 — [1] [5] [½] [최대]
            _quickRow = new VisualElement();
            _quickRow.style.flexDirection = FlexDirection.Row;
            _quickRow.style.justifyContent = Justify.Center;
            _quickRow.style.marginTop = 12f;
            card.Add(_quickRow);
            for (int i = 0; i < _quick.Length; i++)
            {
                int idx = i;
                // idx is a per-iteration copy, so each chip's lambda keeps its own index.
                var q = Widgets.Button("", () => SetValue(QuickValue(idx)));
                Theme.Padding(q, 7f, 10f);
                q.style.fontSize = 12f;
                q.style.flexGrow = 1;
                if (i > 0) q.style.marginLeft = 6f;
                _quick[i] = q;
                _quickRow.Add(q);
            }

            // 예/아니오 또는 확인/취소 — [아니오] [예]
            var confirmRow = new VisualElement();
            confirmRow.style.flexDirection = FlexDirection.Row;
            confirmRow.style.marginTop = 12f;
            card.Add(confirmRow);
            var no = Widgets.Button(DecisionShortcuts.NoLabel("취소"), () => Finish(false, null));
            no.style.flexGrow = 1;
            Theme.Padding(no, 10f, 14f);
            confirmRow.Add(no);
            var yes = Widgets.Button(DecisionShortcuts.YesLabel("확인"), Accept);
            yes.style.flexGrow = 1;
            yes.style.marginLeft = 8f;
            Theme.Padding(yes, 10f, 14f);
            yes.style.backgroundColor = Theme.Rgba(46, 106, 58, 0.92f);
            Theme.BorderColor(yes, Theme.Rgb(0x7CFF8A, 0.4f));
            yes.style.color = Theme.Rgb(0xEAFFF0);
            confirmRow.Add(yes);

            WindowStack.Register(this);
            DecisionShortcuts.Register(this);
        }

        Button Step(string txt, int d)
        {
            // Reads the field through Current, so a step from unparsable text starts at 1. The
            // result is clamped again: with max 5 and value 5, + gives 6, which stays 5.
            var b = Widgets.Button(txt, () => SetValue(Current() + d));
            b.style.width = 40f; b.style.height = 40f;
            Theme.Padding(b, 0f, 0f);
            b.style.fontSize = 22f;
            return b;
        }

        int QuickValue(int idx)
        {
            switch (idx)
            {
                case 0: return 1;                              // [1]
                case 1: return 5;                              // [5]
                // Half of max rounded down and never under 1: max 7 gives 3, and max 1 gives 0,
                // which becomes 1.
                case 2: return Mathf.Max(1, Mathf.FloorToInt(_max / 2f)); // [½]
                default: return _max;                          // [최대]
            }
        }

        /// <summary>
        /// Yes/no mode: the callback later gets true or false. A null or empty desc hides the
        /// description line, and both quantity rows are hidden.
        /// </summary>
        public void Confirm(string title, string desc, Action<bool> cb)
        {
            _quantityMode = false;
            _onConfirm = cb; _onQuantity = null;
            _title.text = title;
            _desc.text = desc ?? "";
            _desc.style.display = string.IsNullOrEmpty(desc) ? DisplayStyle.None : DisplayStyle.Flex;
            _qtyRow.style.display = DisplayStyle.None;
            _quickRow.style.display = DisplayStyle.None;
            Show();
        }

        /// <summary>
        /// Picker mode: def is clamped into 1..max before the dialog shows, and the callback gets
        /// the chosen amount on accept or null on cancel.
        /// </summary>
        public void Quantity(string title, int max, int def, Action<int?> cb)
        {
            _quantityMode = true;
            _max = Mathf.Max(1, max);
            _onQuantity = cb; _onConfirm = null;
            _title.text = title;
            _desc.text = "최대 " + NumStr.Of(_max) + "개";
            _desc.style.display = DisplayStyle.Flex;
            _qtyRow.style.display = DisplayStyle.Flex;
            _quickRow.style.display = DisplayStyle.Flex;
            _quick[0].text = "1"; _quick[1].text = "5";
            _quick[2].text = "½"; _quick[3].text = "최대";
            SetValue(def);
            Show();
        }

        void Show()
        {
            _open = true;
            _scrim.style.display = DisplayStyle.Flex;
            // BringToFront puts the scrim above the other overlay children. Focus routes key
            // presses to OnKey for Esc and Enter.
            _scrim.BringToFront();
            _scrim.Focus();
        }

        /// <summary>
        /// Zero maps to 1, then the value is bounded to 1.._max. With max 7, 12 gives 7, -3 gives 1
        /// and 0 gives 1.
        /// </summary>
        int Clamp(int n) { return Mathf.Max(1, Mathf.Min(_max, n == 0 ? 1 : n)); }

        int Current()
        {
            int n;
            // A failed parse leaves n at 0, which Clamp turns into 1, so empty or non-numeric text
            // reads as 1.
            int.TryParse(_value.value, out n);
            return Clamp(n);
        }

        /// <summary>
        /// Writes without raising a change event, always in the clamped form formatted by
        /// NumStr.Of.
        /// </summary>
        void SetValue(int n) { _value.SetValueWithoutNotify(NumStr.Of(Clamp(n))); }

        void Accept()
        {
            // In quantity mode the text is re-read and clamped at the moment of acceptance, so a
            // typed value counts without any step or chip press.
            if (_quantityMode) Finish(true, Current()); else Finish(true, null);
        }

        void OnKey(KeyDownEvent e)
        {
            if (e.keyCode == KeyCode.Escape)
            {
                // StopPropagation keeps a handled key from reaching other handlers further up the
                // tree.
                e.StopPropagation();
                Finish(false, null);
            }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                e.StopPropagation();
                Accept();
            }
        }

        void Finish(bool ok, int? qty)
        {
            // The open flag makes the first close win. Any later path, such as a key press after a
            // button click, returns here, so each opening reports once.
            if (!_open) return;
            _open = false;
            _scrim.style.display = DisplayStyle.None;
            var cb = _onConfirm; var cbq = _onQuantity;
            // Both callbacks are cleared before one is invoked. A callback that opens the dialog
            // again therefore keeps the callback it has just stored.
            _onConfirm = null; _onQuantity = null;
            // The quantity callback takes precedence; on cancel it receives null, not a number.
            if (cbq != null) cbq(ok ? qty : null);
            else if (cb != null) cb(ok);
        }
    }
}
