/*
 * Runs a modal window for a processing building's material-craft queue, with category tabs, a row
 * of queue slots and a scrolling grid of craft cards. Build creates every element once, and Open
 * binds a Sim and a Building before the window is shown. Clicking a card queues one craft through
 * the Sim, and a Shift-click asks for a quantity first. Tick refreshes the queue slots on a fixed
 * interval and rechecks material sufficiency when the queue length changes. Cards, chips and slots
 * are pooled and cache their last displayed values, so unchanged labels and styles are not
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 자동 재료 가공 대기열 — 모달, Z72. 클릭=1개 예약(재료 소비),
    /// Shift+클릭=수량. 대기열 칸(생산 중인 1개 진행바) + 제작 목록(재료 충족/부족).
    /// 보유는 플레이어 + 거점 공동 저장고 합산.
    /// </summary>
    public sealed class ProcessingPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Only the first QSLOTS jobs get a visible slot. Any jobs past that are summarized by the
        /// _qMore label.
        /// </summary>
        const int QSLOTS = 12;
        /// <summary>
        /// Seconds between refreshes in Tick, counted down through _cd.
        /// </summary>
        const float REFRESH = 0.1f;

        /// <summary>
        /// The selected category key persists across openings. If it matches no category,
        /// IndexOfCat falls back to tab 0.
        /// </summary>
        string _cat = "wood";
        bool _open;
        Sim.Sim _sim;
        Building _bd;
        float _cd;
        /// <summary>
        /// Uses -1 as a sentinel because a real queue length is never negative. This makes the
        /// first Tick after Open treat the queue as changed, refresh the grid and fire OnChange.
        /// </summary>
        int _lastQLen = -1;

        /// <summary>
        /// Each card is a pooled grid cell. C is the craft the card currently shows, or null while
        /// the card is hidden, and Ok caches whether it is drawn at full opacity.
        /// </summary>
        sealed class Card { public VisualElement E; public Label Ic, Nm, Qty; public VisualElement In; public readonly List<MatChip> Mats = new List<MatChip>(3); public MatCraft C; public bool Ok = true; public string Tip; }
        /// <summary>
        /// Fields start at sentinel values, so the first RefreshGrid after BuildGrid always writes
        /// the count text and color.
        /// </summary>
        sealed class MatChip { public VisualElement E; public Label Icon, Num; public int LastHave = int.MinValue, LastNeed = int.MinValue; public int OkState = -1; }
        /// <summary>
        /// LastPct of int.MinValue marks a slot that was just created or hidden. RefreshQueue uses
        /// it to force the border and bar to be redrawn.
        /// </summary>
        sealed class QSlot { public VisualElement E, Bar, Fill; public Label Ic, Qty; public int LastN = int.MinValue, LastPct = int.MinValue; public string LastOut; public bool Active; }
        readonly List<Card> _cards = new List<Card>(16);
        readonly QSlot[] _qs = new QSlot[QSLOTS];
        readonly List<MatCraft> _shown = new List<MatCraft>(16);
        readonly StringBuilder _sb = new StringBuilder(64);

        VisualElement _scrim, _queue, _grid;
        Label _qEmpty, _qMore;
        CategoryTabs _tabs;

        /// <summary>
        /// Invoked after a successful Queue and whenever Tick sees the queue length change.
        /// </summary>
        public Action OnChange;

        public override int Z => 72;
        public int Priority => 48;

        public bool IsOpen { get { return _open; } }

        public void Close()
        {
            Hide();
        }

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "proc-panel" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.62f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // Only presses whose target is the scrim itself close the window. Presses inside the
            // box have a different target and leave it open.
            _scrim.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e) { if (ReferenceEquals(e.target, _scrim)) Hide(); });

            VisualElement box = new VisualElement();
            box.style.width = 540;
            box.style.maxWidth = Length.Percent(92);
            box.style.maxHeight = Length.Percent(78);
            Widgets.Window(box);
            _scrim.Add(box);

            VisualElement head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.alignSelf = Align.Center;
            head.style.marginBottom = 10;
            box.Add(head);
            VisualElement pill = Widgets.Pill();
            Theme.Padding(pill, 8, 18);
            pill.Add(Widgets.Text("가공소 — 재료 가공", 15, Theme.Text, true));
            head.Add(pill);
            Button close = Widgets.Button("×", Hide);
            close.style.width = 32;
            close.style.height = 32;
            close.style.marginLeft = 8;
            Theme.Padding(close, 0, 0);
            close.style.fontSize = 18;
            head.Add(close);

            string[] labels = new string[Processing.PROC_CATS.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = Processing.PROC_CATS[i].Label;
            _tabs = new CategoryTabs(labels, OnTab);
            _tabs.Root.style.marginBottom = 10;
            box.Add(_tabs.Root);

            _queue = new VisualElement();
            _queue.style.flexDirection = FlexDirection.Row;
            _queue.style.flexWrap = Wrap.Wrap;
            _queue.style.justifyContent = Justify.Center;
            _queue.style.alignItems = Align.Center;
            _queue.style.marginBottom = 10;
            box.Add(_queue);
            // The slots are added to _queue before _qEmpty and _qMore, so both labels always sit
            // after the slots in the wrapped row.
            for (int i = 0; i < QSLOTS; i++) _qs[i] = NewSlot();
            _qEmpty = Widgets.Text("예약된 가공 없음", 11, Theme.Muted);
            _qEmpty.style.unityTextAlign = TextAnchor.MiddleCenter;
            _qEmpty.style.width = Length.Percent(100);
            Theme.Padding(_qEmpty, 8, 0);
            _queue.Add(_qEmpty);
            _qMore = Widgets.Text("", 11, Theme.Muted);
            _qMore.style.unityTextAlign = TextAnchor.MiddleCenter;
            _qMore.style.marginLeft = 6;
            _qMore.style.display = DisplayStyle.None;
            _queue.Add(_qMore);

            ScrollView scroll = ScrollStyle.Vertical();
            scroll.style.flexGrow = 1;
            box.Add(scroll);
            _grid = scroll.contentContainer;
            _grid.style.flexDirection = FlexDirection.Row;
            _grid.style.flexWrap = Wrap.Wrap;

            // The per-item time shown here is 3 seconds, rounded by MathJs.RoundI and formatted by
            // NumStr.Of. Queue's notice uses the same figure.
            Label hint = Widgets.Text("클릭 = 1개 예약 · Shift+클릭 = 수량 선택 · 1개당 " + NumStr.Of(MathJs.RoundI(3f)) + "초 순차 생산 → 저장고", 11, Theme.Muted);
            hint.style.unityTextAlign = TextAnchor.MiddleCenter;
            hint.style.marginTop = 8;
            box.Add(hint);

            Root = _scrim;
            parent.Add(_scrim);
            // Registers the panel with WindowStack through its IUIWindow members IsOpen, Close and
            // Priority.
            WindowStack.Register(this);
        }

        QSlot NewSlot()
        {
            QSlot s = new QSlot();
            s.E = new VisualElement();
            s.E.style.width = 54;
            s.E.style.height = 54;
            s.E.style.marginRight = 6;
            s.E.style.marginBottom = 6;
            s.E.style.alignItems = Align.Center;
            s.E.style.justifyContent = Justify.Center;
            s.E.style.display = DisplayStyle.None;
            Theme.Solid(s.E, Theme.RowBg);
            s.Ic = Widgets.Text("", 24, Theme.Text);
            s.Ic.pickingMode = PickingMode.Ignore;
            s.E.Add(s.Ic);
            s.Qty = Widgets.Text("", 10, Theme.Gold, true);
            s.Qty.style.position = Position.Absolute;
            s.Qty.style.right = 3;
            s.Qty.style.bottom = 7;
            s.Qty.pickingMode = PickingMode.Ignore;
            s.E.Add(s.Qty);
            s.Bar = new VisualElement();
            s.Bar.style.position = Position.Absolute;
            s.Bar.style.left = 4;
            s.Bar.style.right = 4;
            s.Bar.style.bottom = 3;
            s.Bar.style.height = 3;
            s.Bar.style.overflow = Overflow.Hidden;
            s.Bar.style.backgroundColor = Theme.Rgba(255, 255, 255, 0.14f);
            Theme.Radius(s.Bar, 2);
            s.Bar.style.display = DisplayStyle.None;
            s.Bar.pickingMode = PickingMode.Ignore;
            s.E.Add(s.Bar);
            s.Fill = new VisualElement();
            s.Fill.style.height = Length.Percent(100);
            s.Fill.style.width = Length.Percent(0);
            s.Fill.style.backgroundColor = Theme.Green;
            s.Bar.Add(s.Fill);
            _queue.Add(s.E);
            return s;
        }

        /// <summary>
        /// Grows the card pool lazily up to index i. Cells are appended in order, so index i always
        /// matches the i-th grid cell, and cards are never removed, only hidden.
        /// </summary>
        Card CardAt(int i)
        {
            while (_cards.Count <= i)
            {
                Card c = new Card();
                VisualElement cell = new VisualElement();
                cell.style.width = Length.Percent(50);
                cell.style.paddingRight = 4;
                cell.style.paddingBottom = 8;
                c.E = Widgets.Pill();
                Theme.Padding(c.E, 9, 11);
                c.E.style.overflow = Overflow.Hidden;
                Widgets.AttachHover(c.E, Theme.RowBgHover, false);
                cell.Add(c.E);
                c.Ic = Widgets.Text("", 22, Theme.Text);
                c.Ic.pickingMode = PickingMode.Ignore;
                c.E.Add(c.Ic);
                c.Nm = Widgets.Text("", 13, Theme.Text, true);
                c.Nm.style.marginLeft = 6;
                c.Nm.style.overflow = Overflow.Hidden;
                c.Nm.pickingMode = PickingMode.Ignore;
                c.E.Add(c.Nm);
                c.Qty = Widgets.Text("", 12, Theme.Gold, true);
                c.Qty.style.marginLeft = 6;
                c.Qty.pickingMode = PickingMode.Ignore;
                c.E.Add(c.Qty);
                c.In = new VisualElement();
                c.In.style.flexDirection = FlexDirection.Row;
                c.In.style.alignItems = Align.Center;
                c.In.style.marginLeft = StyleKeyword.Auto;
                c.In.pickingMode = PickingMode.Ignore;
                c.E.Add(c.In);
                // The handler reads cap.C when the click happens rather than when the card is
                // made. A reused card therefore queues whichever craft BuildGrid last assigned to
                // it.
                Card cap = c;
                c.E.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e)
                {
                    // Ignores all buttons except the primary one. StopPropagation keeps the press
                    // from bubbling further up after it has been handled.
                    if (e.button != 0) return;
                    if (e.shiftKey) OpenQuantity(cap.C);
                    else Queue(cap.C, 1);
                    e.StopPropagation();
                });
                if (Tip.I != null) Tip.I.Attach(c.E, delegate { return cap.Tip; });
                _grid.Add(cell);
                _cards.Add(c);
            }
            return _cards[i];
        }

        /// <summary>
        /// Works the same way as CardAt, but for the input chips inside one card, appended in order
        /// to c.In.
        /// </summary>
        MatChip Chip(Card c, int i)
        {
            while (c.Mats.Count <= i)
            {
                MatChip m = new MatChip();
                m.E = new VisualElement();
                m.E.style.flexDirection = FlexDirection.Row;
                m.E.style.alignItems = Align.Center;
                m.E.style.marginLeft = 6;
                m.E.pickingMode = PickingMode.Ignore;
                m.Icon = Widgets.Text("", 13, Theme.Text2);
                m.Icon.pickingMode = PickingMode.Ignore;
                m.E.Add(m.Icon);
                m.Num = Widgets.Text("", 12, Theme.Text2, true);
                m.Num.style.marginLeft = 1;
                m.Num.pickingMode = PickingMode.Ignore;
                m.E.Add(m.Num);
                c.In.Add(m.E);
                c.Mats.Add(m);
            }
            return c.Mats[i];
        }

        /// <summary>모달을 연다.</summary>
        public void Open(Sim.Sim sim, Building building)
        {
            // A null argument leaves the panel closed and keeps any earlier binding.
            if (sim == null || building == null) return;
            _sim = sim;
            _bd = building;
            _open = true;
            _lastQLen = -1;
            // Restores the remembered category tab, then fills the queue right away so the slots
            // are correct before the first Tick runs.
            _tabs.Select(IndexOfCat(_cat));
            RefreshQueue();
            _scrim.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Does a linear search of PROC_CATS by key and returns 0 when nothing matches.
        /// </summary>
        static int IndexOfCat(string key)
        {
            for (int i = 0; i < Processing.PROC_CATS.Length; i++) if (Processing.PROC_CATS[i].Key == key) return i;
            return 0;
        }

        void OnTab(int i)
        {
            // Out-of-range tab indices are ignored, so the current category and grid stay as they
            // are.
            if (i < 0 || i >= Processing.PROC_CATS.Length) return;
            _cat = Processing.PROC_CATS[i].Key;
            BuildGrid();
        }

        /// <summary>탭의 카테고리로 제작 카드를 다시 만든다.</summary>
        void BuildGrid()
        {
            // Keeps the MATERIAL_CRAFTS order while filtering by category. Card i is then bound to
            // _shown[i], which is the pairing RefreshGrid relies on.
            _shown.Clear();
            for (int i = 0; i < Processing.MATERIAL_CRAFTS.Length; i++) if (Processing.MATERIAL_CRAFTS[i].Cat == _cat) _shown.Add(Processing.MATERIAL_CRAFTS[i]);
            for (int i = 0; i < _shown.Count; i++)
            {
                MatCraft c = _shown[i];
                Card card = CardAt(i);
                card.C = c;
                card.Ic.text = Processing.ProcIcon(c.Out);
                card.Nm.text = c.Name;
                card.Qty.text = "×" + NumStr.Of(c.N);
                int k = 0;
                _sb.Clear();
                foreach (KeyValuePair<string, int> kv in c.In)
                {
                    MatChip m = Chip(card, k++);
                    m.Icon.text = Processing.ProcIcon(kv.Key);
                    // Resets the chip caches so RefreshGrid repaints this chip even when the
                    // counts match the craft it showed before.
                    m.LastHave = int.MinValue;
                    m.LastNeed = int.MinValue;
                    m.OkState = -1;
                    m.E.style.display = DisplayStyle.Flex;
                    if (_sb.Length > 0) _sb.Append(' ');
                    // Builds the tooltip from the input icons and amounts. For example, inputs
                    // {a:2, b:1} with output ×3 give "A2 B1 → O name×3", where A, B and O stand
                    // for the icons.
                    _sb.Append(Processing.ProcIcon(kv.Key)).Append(kv.Value);
                }
                // Hides any leftover chips from a craft that had more inputs than this one.
                for (int x = k; x < card.Mats.Count; x++) card.Mats[x].E.style.display = DisplayStyle.None;
                _sb.Append(" → ").Append(Processing.ProcIcon(c.Out)).Append(' ').Append(c.Name).Append('×').Append(c.N);
                card.Tip = _sb.ToString();
                card.Ok = true;
                card.E.parent.style.display = DisplayStyle.Flex;
            }
            // Hides the surplus pooled cards and clears their craft, so a stale craft cannot be
            // queued from them.
            for (int i = _shown.Count; i < _cards.Count; i++)
            {
                _cards[i].E.parent.style.display = DisplayStyle.None;
                _cards[i].C = null;
            }
            RefreshGrid();
        }

        /// <summary>플레이어 + 거점 저장고 합산 보유량.</summary>
        int Have(string k)
        {
            // TryGetValue sets the output to 0 when the key is absent, so a missing resource
            // counts as zero in either store.
            int v;
            _sim.Player.Inventory.TryGetValue(k, out v);
            int s;
            _sim.Base.Storage.TryGetValue(k, out s);
            return v + s;
        }

        void RefreshGrid()
        {
            // Assumes BuildGrid has already created card i and its chips, enumerated over c.In in
            // the same order, for each craft in _shown.
            if (_sim == null) return;
            for (int i = 0; i < _shown.Count; i++)
            {
                MatCraft c = _shown[i];
                Card card = _cards[i];
                bool ok = true;
                int k = 0;
                foreach (KeyValuePair<string, int> kv in c.In)
                {
                    MatChip m = card.Mats[k++];
                    int have = Have(kv.Key);
                    if (have < kv.Value) ok = false;
                    if (m.LastHave != have || m.LastNeed != kv.Value)
                    {
                        m.LastHave = have;
                        m.LastNeed = kv.Value;
                        _sb.Clear();
                        _sb.Append(have).Append('/').Append(kv.Value);
                        m.Num.text = _sb.ToString();
                    }
                    // State 0 means the input is short and 1 means it is sufficient. For example,
                    // have 1 and need 2 shows "1/2" in red.
                    int st = have < kv.Value ? 0 : 1;
                    if (st != m.OkState)
                    {
                        m.OkState = st;
                        m.Num.style.color = st == 1 ? (StyleColor)Theme.Text2 : (StyleColor)Theme.Rgb(0xff8a8a);
                        m.Icon.style.color = st == 1 ? (StyleColor)Theme.Text2 : (StyleColor)Theme.Rgb(0xff8a8a);
                    }
                }
                // A card is dimmed to 0.6 opacity when any one of its inputs is short, and
                // restored once all inputs are met.
                if (ok != card.Ok)
                {
                    card.Ok = ok;
                    card.E.style.opacity = ok ? 1f : 0.6f;
                }
            }
        }

        void Queue(MatCraft c, int count)
        {
            if (_sim == null || _bd == null || c == null || count <= 0) return;
            CraftHostRef host = _sim.CraftHostRefOf(_bd, _bd.Type);
            // The return value is treated as the number of jobs actually queued. Zero or less is
            // reported as missing materials, and the success notice shows this returned count
            // rather than the requested one.
            int ok = _sim.QueueProcAt(host, c.Out, count);
            if (ok <= 0)
            {
                _sim.Notice = "재료가 부족합니다";
                RefreshGrid();
                return;
            }
            _sb.Clear();
            _sb.Append(c.Name).Append(" ×").Append(ok).Append("개 예약 (1개당 ").Append(MathJs.RoundI(3f)).Append("초)");
            _sim.Notice = _sb.ToString();
            // Refreshes both views right away instead of waiting for the next Tick interval.
            if (OnChange != null) OnChange();
            RefreshGrid();
            RefreshQueue();
        }

        /// <summary>
        /// Returns the minimum over all inputs of floor(have / need). For example, needing 2 with 7
        /// held gives 3, and needing 1 with 5 held gives 5, so the result is 3. A craft with no
        /// inputs leaves m at int.MaxValue, which returns 0.
        /// </summary>
        int MaxCraftable(MatCraft c)
        {
            int m = int.MaxValue;
            foreach (KeyValuePair<string, int> kv in c.In)
            {
                int q = Have(kv.Key) / kv.Value;
                if (q < m) m = q;
            }
            return m == int.MaxValue ? 0 : (m < 0 ? 0 : m);
        }

        void OpenQuantity(MatCraft c)
        {
            if (_sim == null || c == null) return;
            int max = MaxCraftable(c);
            // The dialog is only opened when at least one item can be made.
            if (max <= 0)
            {
                _sim.Notice = "재료가 부족합니다";
                return;
            }
            // When no ModalDialog instance exists, a Shift-click falls back to queuing a single
            // item.
            ModalDialog d = ModalDialog.I;
            if (d == null)
            {
                Queue(c, 1);
                return;
            }
            _sb.Clear();
            _sb.Append(Processing.ProcIcon(c.Out)).Append(' ').Append(c.Name).Append(" 가공 — 수량 선택");
            // The dialog is limited to max. A null result, such as a cancel, queues nothing.
            d.Quantity(_sb.ToString(), max, max, delegate(int? n) { if (n.HasValue) Queue(c, n.Value); });
        }

        void RefreshQueue()
        {
            if (_bd == null) return;
            // A null job list is treated the same as an empty queue.
            List<ProcJob> q = _bd.ProcJobs;
            int len = q != null ? q.Count : 0;
            _qEmpty.style.display = len == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            int n = len < QSLOTS ? len : QSLOTS;
            for (int i = 0; i < n; i++)
            {
                ProcJob job = q[i];
                QSlot s = _qs[i];
                if (s.LastOut != job.Out)
                {
                    s.LastOut = job.Out;
                    s.Ic.text = Processing.ProcIcon(job.Out);
                }
                if (s.LastN != job.N)
                {
                    s.LastN = job.N;
                    s.Qty.text = "×" + NumStr.Of(job.N);
                }
                // Only the head of the queue is in production, so only slot 0 shows the green
                // border and progress bar.
                bool active = i == 0;
                if (s.Active != active || s.LastPct == int.MinValue)
                {
                    s.Active = active;
                    Theme.BorderColor(s.E, active ? Theme.Green : Theme.Line);
                    s.Bar.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
                }
                if (active)
                {
                    // T is the time remaining and Ttot is the job's total time, with Max keeping
                    // the divisor above zero. For example, T 0.75 with Ttot 3 gives round(75) =
                    // 75%.
                    int pct = MathJs.RoundI((1f - job.T / Mathf.Max(0.01f, job.Ttot)) * 100f);
                    if (pct < 0) pct = 0;
                    else if (pct > 100) pct = 100;
                    if (s.LastPct != pct)
                    {
                        s.LastPct = pct;
                        s.Fill.style.width = Length.Percent(pct);
                    }
                }
                s.E.style.display = DisplayStyle.Flex;
            }
            for (int i = n; i < QSLOTS; i++)
            {
                QSlot s = _qs[i];
                // Already hidden slots are skipped. Newly hidden ones have their caches reset, so
                // they repaint fully when they are shown again.
                if (s.E.style.display == DisplayStyle.None) continue;
                s.E.style.display = DisplayStyle.None;
                s.LastOut = null;
                s.LastN = int.MinValue;
                s.LastPct = int.MinValue;
            }
            if (len > QSLOTS)
            {
                _qMore.style.display = DisplayStyle.Flex;
                // Writes the text only when the length differs from _lastQLen. This works because
                // Tick calls RefreshQueue before updating _lastQLen. For example, 15 jobs show
                // "+3개 더".
                if (_lastQLen != len) _qMore.text = "+" + NumStr.Of(len - QSLOTS) + "개 더";
            }
            else _qMore.style.display = DisplayStyle.None;
        }

        /// <summary>대기열 진행바 갱신(0.1초마다) + 대기열 변화 시 제작 카드(재료 충족) 갱신.</summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            // Does nothing while the window is closed or unbound, and refreshes at most once per
            // REFRESH seconds however small dt is.
            if (!_open || _bd == null) return;
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            RefreshQueue();
            // A change in queue length means a job finished or was added, so held amounts may have
            // changed and the material counts are recomputed.
            int len = _bd.ProcJobs != null ? _bd.ProcJobs.Count : 0;
            if (len != _lastQLen)
            {
                _lastQLen = len;
                RefreshGrid();
                if (OnChange != null) OnChange();
            }
        }
    }
}
