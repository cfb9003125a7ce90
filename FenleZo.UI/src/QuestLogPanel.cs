/*
 * Shows the current quest and any pending offer in a modal card that is built once, hidden, and
 * registered with the window stack. Open closes other windows, stores the sim, syncs and shows the
 * card; Tick then re-reads the sim whenever its countdown runs out, and each button handler
 * forwards to the sim and syncs at once. Sync keeps each section's empty label and box mutually
 * exclusive. Changes that went through invoke OnChange, and abandoning asks a confirm dialog first
 * when one exists.
 */
using System;
using FenleZo.Audio;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>임무(J) — 진행 중인 의뢰와 새로 들어온 의뢰. 수락·거절·포기는 Sim 에 그대로 넘긴다.</summary>
    public sealed class QuestLogPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Resync interval, counted down by Tick's dt: with dt 0.2 the countdown goes 0.3, 0.1,
        /// then below zero, so Sync runs on the second tick.
        /// </summary>
        private const float REFRESH = 0.3f;

        private bool _open;
        /// <summary>
        /// Last sim passed to Open or Tick; Sync and every handler do nothing while it is null.
        /// </summary>
        private Sim.Sim _sim;
        private float _cd;

        private VisualElement _scrim;
        private Label _activeTitle, _activeProg, _activeReward, _activeEmpty;
        private VisualElement _activeBox, _activeFill;
        private Label _offerTitle, _offerReward, _offerEmpty;
        private VisualElement _offerBox;
        private Button _accept;

        /// <summary>수락·거절·포기 뒤 — 저장 훅.</summary>
        public Action OnChange;

        public override int Z => 73;
        public int Priority => 73;
        public bool IsOpen => _open;
        public void Close() { Hide(); }
        public override bool BlocksWorldInput => _open;

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "quest-log" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // Only a press on the dimmed scrim itself closes the card; presses on the card or its
            // children have another target and fail this check.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); });

            var card = new VisualElement();
            card.style.width = 440f;
            card.style.maxWidth = Length.Percent(96f);
            Theme.Padding(card, 10f, 10f);
            Widgets.Window(card, true);
            _scrim.Add(card);

            var hd = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f), 0f);
            Theme.Padding(hd, 11f, 12f);
            hd.style.marginBottom = 8f;
            var ti = Widgets.Text("임무", 15, Theme.Text, bold: true);
            ti.style.flexGrow = 1;
            ti.pickingMode = PickingMode.Ignore;
            hd.Add(ti);
            var x = Widgets.Button("×", Hide);
            x.style.width = 26; x.style.height = 26;
            Theme.Padding(x, 0f, 0f);
            hd.Add(x);
            card.Add(hd);

            // 진행 중
            Widgets.SectionRow(card, "진행 중인 의뢰");
            _activeEmpty = Widgets.Text("진행 중인 의뢰가 없습니다.", 12, Theme.Muted);
            card.Add(_activeEmpty);
            _activeBox = new VisualElement();
            Theme.Solid(_activeBox, Theme.RowBg);
            Theme.Padding(_activeBox, 10f, 12f);
            _activeTitle = Widgets.Text("", 13, Theme.Text, bold: true);
            _activeBox.Add(_activeTitle);
            var prog = Widgets.Box(FlexDirection.Row, 8f);
            prog.style.alignItems = Align.Center;
            prog.style.marginTop = 6f;
            // Sync sets the returned element's width to the progress percentage.
            _activeFill = Widgets.Track(prog, Theme.Orange, 6f);
            _activeProg = Widgets.Text("", 11, Theme.Gold, bold: true);
            prog.Add(_activeProg);
            _activeBox.Add(prog);
            _activeReward = Widgets.Text("", 11, Theme.Text2);
            _activeReward.style.marginTop = 4f;
            _activeBox.Add(_activeReward);
            var abandon = Widgets.Button("포기", OnAbandon);
            abandon.style.alignSelf = Align.FlexEnd;
            abandon.style.marginTop = 6f;
            _activeBox.Add(abandon);
            card.Add(_activeBox);

            // 새 의뢰
            Widgets.SectionRow(card, "새 의뢰");
            _offerEmpty = Widgets.Text("들어온 의뢰가 없습니다.", 12, Theme.Muted);
            card.Add(_offerEmpty);
            _offerBox = new VisualElement();
            Theme.Solid(_offerBox, Theme.RowBg);
            Theme.Padding(_offerBox, 10f, 12f);
            _offerTitle = Widgets.Text("", 13, Theme.Text, bold: true);
            _offerBox.Add(_offerTitle);
            _offerReward = Widgets.Text("", 11, Theme.Text2);
            _offerReward.style.marginTop = 4f;
            _offerBox.Add(_offerReward);
            var btns = Widgets.Box(FlexDirection.Row, 6f);
            btns.style.justifyContent = Justify.FlexEnd;
            btns.style.marginTop = 6f;
            btns.Add(Widgets.Button("거절", OnDecline));
            _accept = Widgets.PrimaryButton("수락", OnAccept);
            btns.Add(_accept);
            _offerBox.Add(btns);
            card.Add(_offerBox);

            Root = _scrim;
            parent.Add(_scrim);
            // Registration puts this panel under WindowStack, whose Esc handling uses Priority 73.
            WindowStack.Register(this);
        }

        public void Open(Sim.Sim sim)
        {
            if (sim == null) return;
            WindowStack.CloseExcept(this);
            _sim = sim;
            _open = true;
            // The countdown restarts because Sync runs right here; without the reset a leftover
            // countdown could resync again on the very next tick.
            _cd = REFRESH;
            // Syncing before showing avoids a frame with empty or old text.
            Sync();
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        public void Hide()
        {
            // Hide keeps _sim, and Tick stops syncing because it checks _open first.
            _open = false;
            if (_scrim != null) _scrim.style.display = DisplayStyle.None;
        }

        public void Toggle()
        {
            if (_open) Hide();
            else Open(SimBridge.Sim);
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            // A null argument keeps the stored sim instead of clearing it.
            if (sim != null) _sim = sim;
            _cd -= dt;
            if (_cd > 0f) return;
            // The countdown is reset, not topped up, so a long frame such as dt 1.0 produces one
            // Sync, not several.
            _cd = REFRESH;
            Sync();
        }

        private void Sync()
        {
            if (_sim == null) return;
            Quest a = _sim.ActiveQuest;
            bool hasA = a != null;
            _activeEmpty.style.display = hasA ? DisplayStyle.None : DisplayStyle.Flex;
            _activeBox.style.display = hasA ? DisplayStyle.Flex : DisplayStyle.None;
            if (hasA)
            {
                _activeTitle.text = Describe(a);
                _activeProg.text = a.Progress + " / " + a.Required;
                // Fill percent is clamped to 0 to 100: Progress 3 of Required 4 gives 75, 6 of 4
                // gives 100, and Required of zero or less shows a full bar.
                float pct = a.Required > 0 ? Mathf.Clamp01((float)a.Progress / a.Required) * 100f : 100f;
                _activeFill.style.width = Length.Percent(pct);
                _activeReward.text = RewardText(a.Reward);
            }

            // The offer is fetched by method on every sync; when none exists the accept button
            // keeps its last enabled state but is hidden with the box.
            Quest o = _sim.QuestOffer();
            bool hasO = o != null;
            _offerEmpty.style.display = hasO ? DisplayStyle.None : DisplayStyle.Flex;
            _offerBox.style.display = hasO ? DisplayStyle.Flex : DisplayStyle.None;
            if (hasO)
            {
                _offerTitle.text = Describe(o);
                _offerReward.text = RewardText(o.Reward);
                // 의뢰는 하나씩만 — 진행 중이면 수락이 막힌다.
                _accept.SetEnabled(!hasA);
            }
        }

        private void OnAccept()
        {
            if (_sim == null) return;
            var r = _sim.AcceptQuest();
            // Only Busy sets a notice and only Ok plays a sound and fires OnChange; any other
            // result just resyncs.
            if (r == AcceptQuestResult.Busy) _sim.Notice = "진행 중인 의뢰를 먼저 끝내세요";
            if (r == AcceptQuestResult.Ok) { AudioService.PlayUi(UiSfx.Confirm); OnChange?.Invoke(); }
            Sync();
        }

        private void OnDecline()
        {
            // Bails out when no offer is shown, so declining never fires OnChange for nothing.
            if (_sim == null || _sim.QuestOffer() == null) return;
            _sim.DeclineQuest();
            AudioService.PlayUi(UiSfx.Click);
            OnChange?.Invoke();
            Sync();
        }

        private void OnAbandon()
        {
            if (_sim == null || _sim.ActiveQuest == null) return;
            var dlg = ModalDialog.I;
            Action<bool> done = ok =>
            {
                // The callback checks _sim again because the dialog may answer later; a cancel
                // changes nothing.
                if (!ok || _sim == null) return;
                _sim.AbandonQuest();
                OnChange?.Invoke();
                Sync();
            };
            // Without a dialog instance the abandon goes ahead at once, with no confirmation.
            if (dlg == null) { done(true); return; }
            dlg.Confirm("의뢰 포기", "진행 중인 의뢰를 포기할까요? 진행도는 사라집니다.", done);
        }

        /// <summary>의뢰 한 줄 — 종류별 문구.</summary>
        public static string Describe(Quest q)
        {
            if (q == null) return "";
            switch (q.Kind)
            {
                // Kill text shows only the count, Craft only the item name, and every other kind
                // is worded as gathering with both name and count.
                case QuestGoalKind.Kill: return "몬스터 " + q.Required + "마리 처치";
                case QuestGoalKind.Craft: return ItemMeta.Of(q.Target).N + " 제작";
                default: return ItemMeta.Of(q.Target).N + " " + q.Required + "개 채집";
            }
        }

        public static string RewardText(QuestReward r)
        {
            // A null reward yields an empty string, as a null quest does in Describe.
            if (r == null) return "";
            string s = "보상: " + r.Gold + " 골드";
            // The item part is added only when Item is non-empty and Qty has a value: Gold 50 with
            // Qty 2 gives 보상: 50 골드 · name ×2.
            if (!string.IsNullOrEmpty(r.Item) && r.Qty.HasValue) s += " · " + ItemMeta.Of(r.Item).N + " ×" + r.Qty.Value;
            return s;
        }
    }
}
