/*
 * Lets the player send a party of home survivors to a discovered dungeon and then follow its
 * progress. The window shows one of two boxes: an idle box with a party-size stepper, a
 * block-reason label and a send button, or a busy box with the dungeon location, remaining minutes
 * and a progress bar. While open, Tick reads sim.Expedition() and swaps the boxes when Active
 * differs from _shownBusy. It repaints labels only when their cached _last value changes. SetOpen
 * clears those caches so a reopened window repaints, and Dispatch hands the chosen size to
 * SendExpedition.
 */
using System;
using FenleZo.Audio;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 던전 원정 패널. 거점의 생존자 무리를 발견한 던전으로 보낸다.
    /// 창은 두 상태다. 대기: 인원 선택 + 파견(막힌 사유가 있으면 회색).
    /// 진행 중: 던전 위치와 0~100% 채움 + 남은 시간.
    /// </summary>
    public sealed class ExpeditionPanel : UIPanel, IUIWindow, IPlatedWindow
    {
        /// <summary>
        /// Raised only after SendExpedition accepts a dispatch.
        /// </summary>
        public Action OnChange;
        private Sim.Sim _sim;
        private bool _open;
        private VisualElement _win;
        private VisualElement _idleBox;
        private VisualElement _busyBox;
        private VisualElement _progFill;
        private Label _status;        // 거점 생존자 · 발견 수 / 진행 시 규칙 문장
        private Label _partyLabel;
        private Label _blockLabel;    // 사유 — 있을 때만 표시
        private Label _busyLabel;     // 진행: "N명이 (x, y)를 탐험하는 중 — 약 …분 남음"
        private Label _busyPct;       // 0%
        private Button _send;
        private Button _minus;
        private Button _plus;
        /// <summary>
        /// Which box is currently displayed; Tick compares it with Expedition().Active to decide
        /// whether to swap them.
        /// </summary>
        private bool _shownBusy;
        /// <summary>
        /// Requested party size; the buttons change it freely and Tick clamps it into [2, max(2,
        /// MaxPartySize)] before painting.
        /// </summary>
        private int _want = 2;
        /// <summary>
        /// int.MinValue and the "\0" string differ from any percent or party size Tick computes and
        /// from a null or empty reason, so setting a cache to them forces the next Tick to repaint.
        /// </summary>
        private int _lastPct = int.MinValue;
        private int _lastWant = int.MinValue;
        private string _lastBlock = "\0";

        public override int Z => 58;
        public int Priority => 58;
        public bool IsOpen => _open;
        public void Close() => SetOpen(false);
        public override bool BlocksWorldInput => _open;

        public VisualElement WindowRoot => _win;

        public int PlateRtWidth => 1200;

        public int PlateRtHeight => 820;

        public float PlateUiScale => 1.5f;

        public float PlateScreenFrac => 0.48f;

        public void ClosePlated() => Close();

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "expedition" };
            Theme.Fill(Root);
            Root.pickingMode = PickingMode.Ignore;
            parent.Add(Root);

            _win = new VisualElement { name = "expedition-win" };
            _win.style.display = DisplayStyle.None;
            _win.style.alignSelf = Align.Center;
            Widgets.Window(_win, ticks: true);
            Root.Add(_win);

            Widgets.HeaderBar(_win, "던전 원정", out _);

            var p = new VisualElement();
            p.style.paddingLeft = 14; p.style.paddingRight = 14;
            p.style.paddingTop = 10; p.style.paddingBottom = 12;
            _win.Add(p);

            _status = Widgets.Text("", 13, Theme.Text2);
            _status.style.whiteSpace = WhiteSpace.Normal;
            _status.style.marginBottom = 8;
            p.Add(_status);
            Widgets.Rule(p, 6);

            // ── 대기 ───────────────────────────────────────────
            _idleBox = new VisualElement();
            p.Add(_idleBox);
            Widgets.SectionRow(_idleBox, "병사 모집");
            var partyRow = Widgets.Box(FlexDirection.Row, 8);
            partyRow.style.alignItems = Align.Center;
            partyRow.style.marginTop = 4;
            partyRow.style.marginBottom = 6;
            _idleBox.Add(partyRow);
            partyRow.Add(Widgets.Key("인원"));
            // The step is not range-checked here; resetting _lastWant makes the next Tick clamp
            // the value and repaint the label and both button states.
            _minus = Widgets.Button("−", () => { _want--; _lastWant = int.MinValue; });
            partyRow.Add(_minus);
            _partyLabel = Widgets.Value("2", Theme.Accent);
            partyRow.Add(_partyLabel);
            _plus = Widgets.Button("+", () => { _want++; _lastWant = int.MinValue; });
            partyRow.Add(_plus);
            var note = Widgets.Text("전투에 능한 생존자부터 자동으로 뽑습니다. 던전이 멀수록 오래 걸리고 위험합니다.",
                                    13, Theme.Muted);
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.marginBottom = 8;
            _idleBox.Add(note);
            _blockLabel = Widgets.Text("", 13, Theme.Warn);
            _blockLabel.style.whiteSpace = WhiteSpace.Normal;
            _blockLabel.style.marginBottom = 6;
            _idleBox.Add(_blockLabel);
            _send = Widgets.PrimaryButton("원정대 파견", Dispatch);
            _idleBox.Add(_send);

            // ── 진행 중 ────────────────────────────────────────
            _busyBox = new VisualElement();
            _busyBox.style.display = DisplayStyle.None;
            p.Add(_busyBox);
            Widgets.SectionRow(_busyBox, "원정 진행 중");
            _busyLabel = Widgets.Text("", 13, Theme.Text2);
            _busyLabel.style.whiteSpace = WhiteSpace.Normal;
            _busyLabel.style.marginBottom = 6;
            _busyBox.Add(_busyLabel);
            var track = Widgets.Track(_busyBox, Theme.Accent, height: 10);
            _progFill = Widgets.Fill(track, Theme.Accent);
            _busyPct = Widgets.Text("0%", 13, Theme.Accent);
            _busyPct.style.marginTop = 4;
            _busyBox.Add(_busyPct);

            WindowStack.Register(this);
        }

        private void Dispatch()
        {
            if (_sim == null) return;
            // A refused send returns without a sound or OnChange.
            if (!_sim.SendExpedition(_want)) return;
            AudioService.PlayUi(UiSfx.Click);
            _shownBusy = false;   // 대기/진행 분기 강제 갱신
            OnChange?.Invoke();
        }

        public void Toggle() => SetOpen(!_open);
        public void Open(Sim.Sim sim) { _sim = sim; SetOpen(true); }

        private void SetOpen(bool on)
        {
            if (_open == on) return;
            _open = on;
            _win.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
            {
                WindowStack.CloseExcept(this);
                // Both boxes are painted to match the flag, so the next Tick swaps them whenever
                // the flag differs from e.Active.
                _idleBox.style.display = _shownBusy ? DisplayStyle.None : DisplayStyle.Flex;
                _busyBox.style.display = _shownBusy ? DisplayStyle.Flex : DisplayStyle.None;
                // Clearing the caches makes the next Tick rewrite progress, party size and block
                // reason even if nothing changed while the window was closed.
                _lastPct = int.MinValue; _lastWant = int.MinValue; _lastBlock = "\0";
                AudioService.PlayUi(UiSfx.Open);
            }
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            // _sim is refreshed before this check so Dispatch sees the current Sim even when the
            // window was opened through Toggle.
            if (!_open || sim == null) return;
            var e = sim.Expedition();
            if (e.Active != _shownBusy)
            {
                _shownBusy = e.Active;
                _idleBox.style.display = e.Active ? DisplayStyle.None : DisplayStyle.Flex;
                _busyBox.style.display = e.Active ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (e.Active)
            {
                // Example: Progress 0.374 gives 37; the bar, the percent and the minutes text are
                // rewritten only when this whole number changes, so the minutes line is updated
                // only at a percent step.
                int pct = Mathf.RoundToInt(e.Progress * 100f);
                if (pct != _lastPct)
                {
                    _lastPct = pct;
                    _progFill.style.width = Length.Percent(pct);
                    _busyPct.text = pct + "%";
                    // Remaining seconds round up to whole minutes: Left 61 shows 2 and Left 60
                    // shows 1.
                    int mins = Mathf.CeilToInt(e.Left / 60f);
                    _busyLabel.text = $"{e.Count}명이 던전({e.Cave.X}, {e.Cave.Y})을 탐험하는 중 — 약 {mins}분 남음";
                }
                _status.text = "원정대가 돌아오면 전리품이 저장고에 쌓입니다. 게임을 꺼도 원정은 계속됩니다.";
                // While an expedition is active, the idle part (block reason, party size) is not
                // evaluated.
                return;
            }

            int maxParty = sim.MaxPartySize();
            string block = sim.ExpeditionBlockReason();
            // A null or empty reason hides the label and enables the send button; any text shows
            // it and disables sending.
            if (block != _lastBlock)
            {
                _lastBlock = block;
                bool show = !string.IsNullOrEmpty(block);
                _blockLabel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                _blockLabel.text = block ?? "";
                _send.SetEnabled(!show);
            }
            int hand = sim.HomeWorkerCount();
            // The status line is rebuilt on every idle Tick, not cached.
            _status.text = $"거점 생존자 {hand}명 · 발견한 던전 {sim.DiscoveredCaves.Count}곳";
            int mn = 2;
            // The lower bound 2 also floors the upper bound: if MaxPartySize returns 0 or 1, the
            // range collapses to exactly 2 and both stepper buttons end up disabled.
            int mx = Mathf.Max(mn, maxParty);
            _want = Mathf.Clamp(_want, mn, mx);
            if (_want != _lastWant)
            {
                _lastWant = _want;
                _partyLabel.text = _want + "명";
                _minus.SetEnabled(_want > mn);
                _plus.SetEnabled(_want < mx);
            }
        }

        public override void Dispose()
        {
            // Removes the registration made at the end of Build.
            WindowStack.Unregister(this);
        }
    }
}
