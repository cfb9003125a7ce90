/*
 * Shows a small, clickable HUD card for the sim's active quest and any pending quest offer. Build
 * creates the card hidden. Tick polls the sim, shows or hides the card and each part depending on
 * whether a quest or an offer exists, and rewrites the title, progress text and fill bar only when
 * their values have changed since the last refresh. Clicking anywhere on the card opens the quest
 * log panel.
 */
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>HUD 의뢰 추적 — 진행 중인 의뢰의 진행도, 새 의뢰가 오면 "J" 안내. 누르면 임무 창.</summary>
    public sealed class QuestPanel : UIPanel
    {
        private const float REFRESH = 0.25f;

        private VisualElement _card, _row, _fill, _offer;
        private Label _title, _prog;
        private string _lastTitle;
        /// <summary>
        /// Both start at int.MinValue, so the first comparison against a real quest always finds a
        /// change and writes the progress, even for 0/0.
        /// </summary>
        private int _lastProg = int.MinValue, _lastReq = int.MinValue;
        /// <summary>
        /// _lastHasA and _lastHasO start false, which matches the card hidden in Build, so a first
        /// Tick with no quest and no offer changes nothing. _first lets that first Tick past the
        /// refresh gate.
        /// </summary>
        private bool _lastHasA, _lastHasO, _first = true;

        public override int Z => 42;

        public override void Build(VisualElement parent)
        {
            _card = new VisualElement { name = "quest-tracker" };
            _card.style.position = Position.Absolute;
            // 미니맵 아래.
            _card.style.right = 10f;
            _card.style.top = 426f;
            _card.style.width = 210f;
            Theme.Solid(_card, Theme.WithA(Theme.PanelBg, 0.82f), 6f);
            Theme.Padding(_card, 7f, 10f);
            _card.style.display = DisplayStyle.None;
            _card.RegisterCallback<ClickEvent>(_ => UIRoot.I?.Get<QuestLogPanel>()?.Open(SimBridge.Sim));

            var hd = Widgets.Text("의뢰", 10, Theme.Accent, bold: true);
            // The children ignore picking, so a click on any of them reaches the card's ClickEvent
            // handler.
            hd.pickingMode = PickingMode.Ignore;
            _card.Add(hd);
            _title = Widgets.Text("", 12, Theme.Text, bold: true);
            _title.style.whiteSpace = WhiteSpace.Normal;
            _title.pickingMode = PickingMode.Ignore;
            _card.Add(_title);
            _row = Widgets.Box(FlexDirection.Row, 6f);
            _row.style.alignItems = Align.Center;
            _row.style.marginTop = 4f;
            _row.pickingMode = PickingMode.Ignore;
            _fill = Widgets.Track(_row, Theme.Orange, 4f);
            _prog = Widgets.Text("", 10, Theme.Gold, bold: true);
            _prog.pickingMode = PickingMode.Ignore;
            _row.Add(_prog);
            _card.Add(_row);
            _offer = Widgets.Text("새 의뢰 도착 — [J] 임무", 10, Theme.Gold);
            _offer.pickingMode = PickingMode.Ignore;
            _offer.style.marginTop = 4f;
            _card.Add(_offer);

            Root = _card;
            parent.Add(_card);
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            // Returns on a null sim. Otherwise it returns when Every does not let this frame
            // through, unless this is the very first Tick.
            if (sim == null || !Every(dt, REFRESH) && !_first) return;
            _first = false;
            Quest a = sim.ActiveQuest;
            bool hasA = a != null, hasO = sim.QuestOffer() != null;
            if (hasA != _lastHasA || hasO != _lastHasO)
            {
                _lastHasA = hasA; _lastHasO = hasO;
                _card.style.display = hasA || hasO ? DisplayStyle.Flex : DisplayStyle.None;
                _title.style.display = hasA ? DisplayStyle.Flex : DisplayStyle.None;
                _row.style.display = hasA ? DisplayStyle.Flex : DisplayStyle.None;
                _offer.style.display = hasO ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Clearing _lastTitle makes the title be written again when a quest shows up later,
            // even if its text is unchanged.
            if (!hasA) { _lastTitle = null; return; }
            string t = QuestLogPanel.Describe(a);
            if (t != _lastTitle) { _lastTitle = t; _title.text = t; }
            if (a.Progress != _lastProg || a.Required != _lastReq)
            {
                _lastProg = a.Progress; _lastReq = a.Required;
                _prog.text = a.Progress + "/" + a.Required;
                // Progress 3 of Required 4 gives 75%, and 5 of 4 is clamped to 100%. A Required of
                // 0 or less draws a full bar instead of dividing by zero.
                _fill.style.width = Length.Percent(a.Required > 0 ? Mathf.Clamp01((float)a.Progress / a.Required) * 100f : 100f);
            }
        }
    }
}
