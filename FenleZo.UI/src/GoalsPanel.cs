/*
 * Shows the simulation's goals in a full-screen modal, with a progress row per goal, refreshed on
 * a timer while open. Build creates the overlay, header, banner, summary bar and an empty list
 * once, so it must run before Open, Hide or Sync touch those elements. Open resets the per-row
 * memos and syncs at once; Tick then counts down REFRESH seconds between syncs. Sync reads
 * GoalStatus from the sim, skips hidden ids, updates the done-of-total summary and fills pooled
 * rows in order through RowAt. UpdateRow writes only the labels and styles whose remembered values
 * changed.
 */
using System.Collections.Generic;
using System.Globalization;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>목표 — full-screen modal (self-drawn).</summary>
    public sealed class GoalsPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between syncs while open; at 60 frames per second (dt about 0.0167) a sync
        /// happens roughly every 36 frames.
        /// </summary>
        private const float REFRESH = 0.6f;

        private bool _open;
        private Sim.Sim _sim;
        /// <summary>
        /// Countdown to the next sync; Tick subtracts dt and syncs once it reaches zero or below.
        /// </summary>
        private float _cd;

        private VisualElement _scrim;
        private VisualElement _banner;
        private VisualElement _list;
        private Label _sumVal, _sumTotal;
        private bool _lastReached;
        /// <summary>
        /// int.MinValue marks "not yet written", so the first Sync after Open always writes both
        /// summary labels. A sentinel _lastTotal also forces the banner to be written.
        /// </summary>
        private int _lastDone = int.MinValue, _lastTotal = int.MinValue;

        // Goals hidden from the UI (the id stays).
        private static readonly HashSet<string> HIDDEN_GOAL_IDS = new HashSet<string> { "repel" };

        /// <summary>
        /// Row pool, index-aligned with the shown goals. It grows as needed and never shrinks;
        /// surplus rows are hidden instead.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>(10);

        public override int Z => 73;

        public int Priority => 73;
        public bool IsOpen => _open;
        /// <summary>
        /// Closing through the window interface is the same as Hide.
        /// </summary>
        public void Close() { Hide(); }

        // overlay.scrim.goals.card (flex, align/justify:center).
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "gp-overlay" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            // Hidden until Open switches it to Flex.
            _scrim.style.display = DisplayStyle.None;
            // Position picking lets the scrim receive the pointer events its close callback needs.
            _scrim.pickingMode = PickingMode.Position;
            // Background-only click closes.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); });

            // .goals-card — window chrome; maxHeight:88% so content always scrolls.
            var card = ScrollStyle.Vertical();
            card.style.width = 540f;
            card.style.maxWidth = Length.Percent(96f);
            card.style.maxHeight = Length.Percent(88f);
            Theme.Padding(card, 10f, 10f);
            Widgets.Window(card, ticks: true);
            _scrim.Add(card);
            var col = card.contentContainer;

            // Header: title + close.
            var hd = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f), 0f);
            Theme.Padding(hd, 11f, 12f);
            hd.style.marginBottom = 8f;
            var ti = Widgets.Text("목표", 15, Theme.Text, bold: true);
            ti.style.flexGrow = 1;
            ti.style.unityTextAlign = TextAnchor.MiddleCenter;
            ti.pickingMode = PickingMode.Ignore;
            hd.Add(ti);
            var x = Widgets.Button("×", Hide);
            x.style.width = 26; x.style.height = 26;
            Theme.Padding(x, 0f, 0f); // override ModalClose padding for a 26px box
            x.style.fontSize = 17;
            hd.Add(x);
            col.Add(hd);

            // Enough-food banner (endgame reached) — hidden by default.
            _banner = Widgets.Pill(Theme.WithA(Theme.Gold, 0.13f), 0f);
            Theme.BorderColor(_banner, Theme.WithA(Theme.Gold, 0.35f));
            Theme.Padding(_banner, 13f, 18f);
            _banner.style.justifyContent = Justify.Center;
            _banner.style.marginBottom = 8f;
            var bnTxt = Widgets.Text("번영의 쉘터 달성 — 이 땅의 중심이 되었습니다", 14, Theme.Gold, bold: true);
            bnTxt.style.whiteSpace = WhiteSpace.Normal;
            bnTxt.style.unityTextAlign = TextAnchor.MiddleCenter;
            _banner.Add(bnTxt);
            _banner.style.display = DisplayStyle.None;
            col.Add(_banner);

            // Summary bar (done-of-total) — re-evaluated every refresh.
            var sum = Widgets.Pill();
            Theme.Padding(sum, 9f, 14f);
            sum.style.marginBottom = 8f;
            sum.Add(Widgets.Text("달성", 12, Theme.Muted));
            _sumVal = Widgets.Text("0", 13, Theme.Gold, bold: true);
            _sumVal.style.marginLeft = 6f;
            sum.Add(_sumVal);
            _sumTotal = Widgets.Text(" / 총 0", 12, Theme.Muted);
            sum.Add(_sumTotal);
            col.Add(sum);

            // Row elements are appended here by RowAt, in pool order.
            _list = new VisualElement();
            _list.style.flexDirection = FlexDirection.Column;
            col.Add(_list);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        // Keyed rows: one persistent item per goal. Status/progress update in place; row-level
        // styles only toggle on a done-state edge. No rows are destroyed per tick.
        private Row RowAt(int i)
        {
            // Sync asks for indices 0, 1, 2… in sequence, so this loop usually adds at most one
            // row. Each new element is appended to _list, keeping visual order equal to pool
            // index.
            while (_rows.Count <= i)
            {
                var row = new Row();
                row.E = new VisualElement();
                Theme.Solid(row.E, Theme.RowBg);
                Theme.Padding(row.E, 12f, 14f);
                row.E.style.marginBottom = 6f;
                Widgets.AttachHover(row.E, Theme.RowBgHover); // .goal-row:hover

                var top = new VisualElement();
                top.style.flexDirection = FlexDirection.Row;
                top.style.alignItems = Align.Center;
                row.Icon = Widgets.Text("", 18, Theme.Text);
                row.Icon.pickingMode = PickingMode.Ignore;
                top.Add(row.Icon);
                row.Title = Widgets.Text("", 13, Theme.Text, bold: true);
                row.Title.style.flexGrow = 1;
                row.Title.style.marginLeft = 8f;
                row.Title.style.overflow = Overflow.Hidden;
                row.Title.pickingMode = PickingMode.Ignore;
                top.Add(row.Title);
                row.Check = Widgets.Text("", 16, Theme.Green, bold: true);
                // Space for the check mark is always reserved, so toggling it never shifts the
                // title.
                row.Check.style.visibility = Visibility.Hidden; // visibility toggle, no layout change
                row.Check.pickingMode = PickingMode.Ignore;
                top.Add(row.Check);
                row.E.Add(top);

                var prog = new VisualElement();
                prog.style.flexDirection = FlexDirection.Row;
                prog.style.justifyContent = Justify.SpaceBetween;
                prog.style.marginTop = 7f;
                prog.style.marginBottom = 4f;
                var nums = new VisualElement();
                nums.style.flexDirection = FlexDirection.Row;
                row.Cur = Widgets.Text("0", 11, Theme.Gold, bold: true);
                row.Total = Widgets.Text(" / 0", 11, Theme.Muted);
                nums.Add(row.Cur);
                nums.Add(row.Total);
                prog.Add(nums);
                row.Pct = Widgets.Text("0%", 11, Theme.Text2);
                prog.Add(row.Pct);
                row.E.Add(prog);

                // Bar width:pct%; color is set on state changes.
                row.Fill = Widgets.Track(row.E, Theme.Orange, height: 5f);
                _list.Add(row.E);
                _rows.Add(row);
            }
            return _rows[i];
        }

        public void Open(Sim.Sim sim)
        {
            // A null sim is ignored, leaving the panel's state unchanged.
            if (sim == null) return;
            _sim = sim;
            _open = true;
            // The countdown is reset because Sync runs immediately below, so the first timed sync
            // comes a full REFRESH later.
            _cd = REFRESH;
            // A fresh open re-seats the memo so the next open never paints the previous one's rows.
            _lastDone = _lastTotal = int.MinValue;
            // A null Id makes UpdateRow re-seat every reused row. HasDone false forces the border,
            // check and bar color to be reapplied, and a sentinel LastPct forces the percentage to
            // be rewritten.
            for (int i = 0; i < _rows.Count; i++) { _rows[i].Id = null; _rows[i].HasDone = false; _rows[i].LastPct = int.MinValue; }
            Sync();
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            if (_sim == null) _sim = sim;
            Sync();
        }

        private void Sync()
        {
            // Without a sim there is nothing to read, and the panel keeps whatever it last showed.
            if (_sim == null) return;
            List<GoalStatusItem> items = _sim.GoalStatus();
            bool reached = _sim.EndgameReached;
            // The banner is written when the endgame flag changes or on the first sync after Open,
            // when _lastTotal still holds the sentinel.
            if (_lastReached != reached || _lastTotal == int.MinValue)
            {
                _lastReached = reached;
                _banner.style.display = reached ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // This first pass counts only non-hidden goals. For example, five items where "repel"
            // is done give shown 4, and repel does not add to done.
            int done = 0, shown = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (HIDDEN_GOAL_IDS.Contains(items[i].Id)) continue;
                shown++;                      // 달성: done-of-total (hidden goals excluded)
                if (items[i].Done) done++;
            }
            if (_lastDone != done) { _lastDone = done; _sumVal.text = NumStr.Of(done); }
            if (_lastTotal != shown) { _lastTotal = shown; _sumTotal.text = " / 총 " + NumStr.Of(shown); }
            // n counts the rendered rows, so hidden goals do not use up a pooled row.
            int n = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (HIDDEN_GOAL_IDS.Contains(items[i].Id)) continue; // hidden goals aren't rendered
                UpdateRow(RowAt(n++), items[i]);
            }
            // Pool rows beyond n are hidden and their Id is cleared, so a later reuse re-seats
            // them.
            for (int i = n; i < _rows.Count; i++) { _rows[i].E.style.display = DisplayStyle.None; _rows[i].Id = null; }
        }

        private void UpdateRow(Row r, GoalStatusItem g)
        {
            r.E.style.display = DisplayStyle.Flex;
            // A different goal in this slot triggers a full re-seat: icon, title and capstone
            // styling are applied, and every memo is reset so the writes below all happen.
            if (r.Id != g.Id)
            {
                r.Id = g.Id;
                r.Icon.text = g.Icon;
                r.Title.text = g.Title;
                // The goal with id "capstone" gets a 15px gold title and larger padding; every
                // other goal gets the 13px default.
                r.Capstone = g.Id == "capstone";
                r.Title.style.fontSize = r.Capstone ? 15 : 13;
                r.Title.style.color = r.Capstone ? Theme.Gold : Theme.Text;
                Theme.Padding(r.E, r.Capstone ? 15f : 12f, r.Capstone ? 16f : 14f);
                r.LastCur = float.NaN; r.LastTarget = float.NaN; r.LastPct = int.MinValue; r.HasDone = false;
            }
            // With a positive Target, the ratio is capped at 1 and rounded: Cur 37 of Target 80
            // gives 46.25, which rounds to 46. With Target at zero or below, the result is 100 if
            // the goal is done and 0 otherwise.
            int pct = MathJsRound((g.Target > 0f ? Mathf.Min(g.Cur / g.Target, 1f) : g.Done ? 1f : 0f) * 100f);
            // Comparing NaN with Mathf.Approximately is never true, so the NaN set when a row is
            // created or re-seated guarantees the first write.
            if (!Mathf.Approximately(r.LastCur, g.Cur)) { r.LastCur = g.Cur; r.Cur.text = NumText(g.Cur); }
            if (!Mathf.Approximately(r.LastTarget, g.Target)) { r.LastTarget = g.Target; r.Total.text = " / " + NumText(g.Target); }
            if (r.LastPct != pct)
            {
                r.LastPct = pct;
                r.Pct.text = NumStr.Of(pct) + "%";
                r.Fill.style.width = Length.Percent(pct);
            }
            // This branch runs on the first sync after a re-seat or when Done flips. At that point
            // LastPct already equals pct, so the bar color matches the else branch.
            if (!r.HasDone || r.LastDone != g.Done)
            {
                // .goal-row.done / .capstone.done: border recolor + check toggle + bar green, on state edge only.
                r.HasDone = true; r.LastDone = g.Done;
                Theme.BorderColor(r.E, g.Done ? (r.Capstone ? Theme.WithA(Theme.Gold, .7f) : Theme.WithA(Theme.Accent, .35f))
                                              : (r.Capstone ? Theme.WithA(Theme.Gold, .38f) : Theme.Line));
                r.Check.style.visibility = g.Done ? Visibility.Visible : Visibility.Hidden;
                r.Fill.style.backgroundColor = g.Done ? Theme.Green : (r.LastPct >= 50 ? Theme.Gold : Theme.Orange);
            }
            else
            {
                // There is no done edge here, but pct can cross 50 between syncs. For example, 49
                // moving to 50 turns an unfinished bar from orange to gold, so the color is
                // reapplied each refresh.
                r.Fill.style.backgroundColor = g.Done ? Theme.Green : (pct >= 50 ? Theme.Gold : Theme.Orange);
            }
        }

        private static int MathJsRound(float v) => MathJs.RoundI(v); // Math.round: half-up

        /// <summary>Integers with thousands grouping; otherwise one decimal.</summary>
        private static string NumText(float v)
        {
            // Manual thousands grouping (NumStr.Of): culture-proof "1,234".
            int iv = Mathf.FloorToInt(v);
            // v is floored first, so a whole value like 1234 is shown with grouping. A fraction
            // such as 12.34 falls through and gives "12.3", while 12.96 gives "13" through "0.#".
            if (Mathf.Approximately(v, iv)) return NumStr.Of(iv);
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds one goal row's elements plus the last values written to them. NaN and int.MinValue
        /// mean "never written".
        /// </summary>
        private sealed class Row
        {
            public VisualElement E, Fill;
            public Label Icon, Title, Check, Cur, Total, Pct;
            public string Id;
            /// <summary>
            /// HasDone marks whether LastDone holds a real value yet.
            /// </summary>
            public bool Capstone, LastDone, HasDone;
            public float LastCur = float.NaN, LastTarget = float.NaN;
            public int LastPct = int.MinValue;
        }
    }
}
