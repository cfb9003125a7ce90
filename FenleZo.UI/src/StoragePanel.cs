/*
 * Shows a modal storage window over a dimming scrim that lists every stored item with a positive
 * quantity, largest quantity first. Clicking a row takes one unit through StorageTake, and the
 * bulk button calls StorageTakeAll. Both paths raise OnChange and refresh the list right away.
 * Open binds the sim and shows the window, and while open, Tick refreshes every 0.4 seconds. Row
 * elements are pooled and reused by sorted position, and surplus rows are hidden rather than
 * removed.
 */
using System;
using System.Collections.Generic;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 저장고 창 — BaseFlow.openStoragePanel/renderStoragePanel/storageTake의 js-src 리빌드판.
    /// 저장고에 쌓인 자원을 여기서 인벤토리로 인출한다.
    /// </summary>
    public sealed class StoragePanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between list refreshes while the window is open.
        /// </summary>
        const float REFRESH = 0.4f;
        public override int Z => 46;
        public int Priority => 46;
        public bool IsOpen => _open;

        /// <summary>
        /// Gates Tick, so a closed window does no work.
        /// </summary>
        bool _open;
        /// <summary>
        /// Set by Open; Tick fills it in only while it is still null.
        /// </summary>
        Sim.Sim _sim;
        float _cd;

        VisualElement _scrim;
        VisualElement _list;
        Label _empty, _hint;
        Button _withdraw;

        /// <summary>
        /// Pooled rows; row i always shows the i-th entry of the sorted key list.
        /// </summary>
        readonly List<Row> _rows = new List<Row>(32);
        /// <summary>
        /// A value of -1 never equals a real count, so the next Refresh always sets the visibility
        /// of the empty text, hint and bulk button.
        /// </summary>
        int _lastCount = -1;

        // 정렬용 재사용 버퍼.
        readonly List<string> _keys = new List<string>(64);
        readonly List<int> _vals = new List<int>(64);
        /// <summary>
        /// Remembers which item key and quantity a pooled row last showed, so Refresh can skip
        /// rewriting unchanged text.
        /// </summary>
        sealed class Row
        {
            public VisualElement E;
            public Label Icon, Name, Qty;
            public string Key;
            public int LastQty = int.MinValue;
        }

        public System.Action OnChange;

        /// <summary>
        /// The window interface's close goes through Hide, so both paths leave the same state.
        /// </summary>
        public void Close()
        {
            Hide();
        }

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "storage-panel" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.62f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            _scrim.RegisterCallback<PointerDownEvent>(e =>
            {
                // The target equals the scrim only when the press lands on the dimmed area itself,
                // so clicks inside the box do not close it.
                if (e.target == _scrim) Hide();
            });

            var box = new VisualElement { style = { width = 360f } };
            box.style.maxWidth = Length.Percent(94f);
            box.style.maxHeight = Length.Percent(86f);
            Theme.Padding(box, 9f, 9f);
            Widgets.Window(box, ticks: true);
            _scrim.Add(box);

            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.alignSelf = Align.Center;
            head.style.marginBottom = 8f;
            box.Add(head);

            var title = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f));
            Theme.Padding(title, 9f, 16f);
            title.Add(Widgets.Text("저장고", 15, Theme.Text, bold: true));
            head.Add(title);

            Button closeBtn = Widgets.Button("×", Hide);
            closeBtn.style.width = 24f;
            closeBtn.style.height = 24f;
            closeBtn.style.marginLeft = 8f;
            Theme.Padding(closeBtn, 0f, 0f);
            closeBtn.style.fontSize = 17f;
            head.Add(closeBtn);

            ScrollView scroll = ScrollStyle.Vertical();
            scroll.style.maxHeight = Length.Percent(62f);
            box.Add(scroll);
            // Rows and the empty message live in the scroll content; _empty is added first, so
            // rows always follow it.
            _list = scroll.contentContainer;

            _empty = Widgets.Text(
                "비어 있음 — 거점(저장고) 근처에서 채집 재료가 자동 입고됩니다",
                12, Theme.Muted2);
            _empty.style.whiteSpace = WhiteSpace.Normal;
            _empty.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Padding(_empty, 16f, 8f);
            Theme.Solid(_empty, Theme.Rgba(18, 21, 28, 0.7f));
            _empty.style.display = DisplayStyle.None;
            _list.Add(_empty);

            _hint = Widgets.Text("항목 클릭 = 1개씩 꺼내기", 11, Theme.Muted);
            _hint.style.alignSelf = Align.Center;
            _hint.style.marginTop = 8f;
            box.Add(_hint);

            _withdraw = Widgets.Button("전체 인출 → 인벤토리", OnWithdrawAll);
            _withdraw.style.alignSelf = Align.Center;
            _withdraw.style.marginTop = 9f;
            Theme.Padding(_withdraw, 9f, 18f);
            _withdraw.style.backgroundColor = Theme.Rgba(46, 106, 58, 0.9f);
            Theme.BorderColor(_withdraw, Theme.WithA(Theme.Accent, 0.3f));
            _withdraw.style.color = Theme.Rgb(0xD8FFE0);
            box.Add(_withdraw);

            // The scrim is the panel root, so showing or hiding Root covers the whole overlay.
            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        /// <summary>
        /// Grows the pool on demand until index i exists; with three rows, asking for index 5
        /// creates rows 3, 4 and 5, each appended to the list.
        /// </summary>
        Row RowAt(int i)
        {
            while (_rows.Count <= i)
            {
                var r = new Row();
                r.E = Widgets.Pill(Theme.Rgba(30, 32, 38, 0.95f));
                r.E.style.minHeight = 40f;
                r.E.style.marginBottom = 5f;
                Theme.Padding(r.E, 6f, 12f);
                Widgets.AttachHover(r.E, Theme.RowBgHover);
                r.Icon = Widgets.Text("", 22, Theme.Text);
                r.Icon.style.width = 26f;
                r.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                r.Icon.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Icon);
                r.Name = Widgets.Text("", 13, Theme.Text);
                r.Name.style.flexGrow = 1f;
                r.Name.style.marginLeft = 10f;
                r.Name.style.overflow = Overflow.Hidden;
                r.Name.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Name);
                r.Qty = Widgets.Text("", 13, Theme.Gold, bold: true);
                r.Qty.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Qty);
                // The handler reads cap.Key when clicked, so a reused row takes whatever item it
                // currently shows.
                var cap = r;
                r.E.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button != 0) return;
                    OnTakeOne(cap);
                    e.StopPropagation();
                });
                if (Tip.I != null) Tip.I.Attach(r.E, "클릭: 1개 꺼내기");
                _list.Add(r.E);
                _rows.Add(r);
            }
            return _rows[i];
        }

        /// <summary>
        /// A null sim returns without showing anything. The refresh runs before the window is
        /// shown, so the first visible frame already has content.
        /// </summary>
        public void Open(Sim.Sim sim)
        {
            if (sim == null) return;
            _sim = sim;
            _open = true;
            _lastCount = -1;
            Refresh();
            _scrim.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            // Hiding keeps _sim; a later Open replaces it.
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        void OnTakeOne(Row r)
        {
            if (_sim == null || r.Key == null) return;
            // A missing key or a quantity below one returns before the sim is asked to take
            // anything.
            if (!_sim.Base.Storage.TryGetValue(r.Key, out int have) || have < 1) return;
            // If the take fails, OnChange is not raised and the list is left as it was.
            if (!_sim.StorageTake(r.Key, 1)) return;
            OnChange?.Invoke();
            Refresh();
        }

        void OnWithdrawAll()
        {
            if (_sim == null) return;
            // The result is not checked, so OnChange fires even when nothing was taken.
            _sim.StorageTakeAll();
            OnChange?.Invoke();
            Refresh();
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            if (_sim == null) _sim = sim;
            Refresh();
        }

        void Refresh()
        {
            if (_sim == null) return;
            var storage = _sim.Base.Storage;
            // 수량 내림차순(js sort). 삽입 정렬로 순서를 매긴다 — 프레임마다 목록+정렬을
            // 새로 만들지 않는다. HUD 패널과 같은 원칙(숫자가 바뀔 때만 문자열을 만든다).
            _keys.Clear();
            _vals.Clear();
            // Entries with a quantity of zero or less are skipped, so they never get a row.
            foreach (var kv in storage)
            {
                if (kv.Value <= 0) continue;
                int idx = _vals.Count;
                while (idx > 0 && _vals[idx - 1] < kv.Value) idx--;
                _keys.Insert(idx, kv.Key);
                _vals.Insert(idx, kv.Value);
            }
            int n = _keys.Count;
            for (int i = 0; i < n; i++)
            {
                Row r = RowAt(i);
                string key = _keys[i];
                // A new key reloads the icon and name from ItemMeta and resets LastQty, so the
                // quantity is rewritten as well.
                if (r.Key != key)
                {
                    r.Key = key;
                    Meta meta = ItemMeta.Of(key);
                    r.Icon.text = meta.I;
                    r.Name.text = meta.N;
                    r.LastQty = int.MinValue;
                }
                if (r.LastQty != _vals[i])
                {
                    r.LastQty = _vals[i];
                    r.Qty.text = NumStr.Of(_vals[i]);
                }
                r.E.style.display = DisplayStyle.Flex;
            }
            for (int i = n; i < _rows.Count; i++)
            {
                // Rows past the current count stay in the pool for reuse.
                _rows[i].E.style.display = DisplayStyle.None;
                _rows[i].Key = null; // 다시 쓰일 행이 강제 갱신되도록
            }
            // Visibility of the empty message, hint and bulk button changes only when the item
            // count changes.
            if (_lastCount != n)
            {
                _lastCount = n;
                _empty.style.display = n == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                _hint.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                _withdraw.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
