/*
 * Shows one decision card for whichever rival offer the simulation has pending, and a war
 * ultimatum takes precedence over an alliance proposal. Tick runs with the current sim and picks a
 * mode. When the mode changes, SetMode recolours and relabels the card. After that, text, button
 * dimming and the countdown bar are rewritten only when the shown values change, using the cached
 * fields and one shared StringBuilder. Both buttons and the Yes/No shortcuts lead to OnA or OnB,
 * which call the sim and raise OnChange. Build must run before Tick, because Tick and SetMode
 * write to the elements Build creates.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using FenleZo.Audio;
using FenleZo.Sim;

namespace FenleZo.UI
{
    public sealed class RivalWarPanel : UIPanel, IDecisionPrompt
    {
        /// <summary>
        /// None means the card is hidden and DecisionOpen is false; War and Ally each select their
        /// own colours, labels and sim calls.
        /// </summary>
        private enum Mode { None, War, Ally }

        /// <summary>
        /// Set by Tick, so the button handlers do nothing until Tick has run at least once.
        /// </summary>
        private FenleZo.Sim.Sim _sim;
        private Mode _mode;
        /// <summary>
        /// Raised after every choice that reaches the sim, including placating, which leaves the
        /// card open.
        /// </summary>
        public System.Action OnChange;

        private VisualElement _card, _fill;
        private Label _icon, _title, _msg, _count;
        private Button _aBtn, _bBtn;
        private string _lastName;
        /// <summary>
        /// While _hasCanPay is false, the next war Tick reapplies the pay button's opacity even if
        /// canPay equals the stale _lastCanPay.
        /// </summary>
        private bool _lastCanPay;
        private bool _hasCanPay;

        public override int Z => 56;

        public bool DecisionOpen => _mode != Mode.None;
        public int DecisionPriority => Z;
        public DecisionScope DecisionScope => DecisionScope.Game;

        /// <summary>
        /// Shortcut decisions go through the same handlers as clicks, so the same null-sim and mode
        /// checks apply.
        /// </summary>
        public void DecideYes() { OnA(); }
        public void DecideNo() { OnB(); }

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "rival-war" };
            Theme.Abs(Root, float.NaN, float.NaN, 14f, 300f);
            Root.style.width = 300f;
            Root.style.maxWidth = Length.Percent(84f);
            // Starts hidden; only SetMode shows the card.
            Root.style.display = DisplayStyle.None;

            _card = new VisualElement();
            Theme.Solid(_card, Theme.Rgba(30, 20, 20, 0.85f), 10f);
            Theme.Padding(_card, 12f, 13f, 11f, 13f);
            Root.Add(_card);

            var head = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginBottom = 8f } };
            _icon = Widgets.Text("", 13, Theme.Warn, true);
            head.Add(_icon);
            _title = Widgets.Text("최후통첩", 13, Theme.Warn, true);
            _title.style.marginLeft = 6f;
            head.Add(_title);
            _card.Add(head);

            _msg = Widgets.Text("", 13, Theme.Rgb(0xffd9d0));
            _msg.style.whiteSpace = WhiteSpace.Normal;
            _card.Add(_msg);

            var track = new VisualElement { style = { marginTop = 11f } };
            _card.Add(track);
            // _fill is the inner bar whose width SetBar sets as a percentage of the track.
            _fill = Widgets.Track(track, Theme.Warn, 7f);

            _count = Widgets.Text("", 11, Theme.Muted);
            _count.style.marginTop = 5f;
            _count.style.unityTextAlign = TextAnchor.MiddleRight;
            _card.Add(_count);

            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 10f } };
            _card.Add(row);
            _aBtn = Widgets.Button("", OnA);
            _aBtn.style.flexGrow = 1f;
            Theme.Padding(_aBtn, 10f, 8f);
            _aBtn.style.backgroundColor = Theme.WithA(Theme.Accent, 0.14f);
            Theme.BorderColor(_aBtn, Theme.WithA(Theme.Accent, 0.5f));
            _aBtn.style.color = Theme.Rgb(0xbaffc4);
            row.Add(_aBtn);
            _bBtn = Widgets.Button("", OnB);
            _bBtn.style.flexGrow = 1f;
            _bBtn.style.marginLeft = 8f;
            Theme.Padding(_bBtn, 10f, 8f);
            _bBtn.style.backgroundColor = Theme.WithA(Theme.Warn, 0.16f);
            Theme.BorderColor(_bBtn, Theme.WithA(Theme.Warn, 0.55f));
            _bBtn.style.color = Theme.Rgb(0xffb9b0);
            row.Add(_bBtn);

            parent.Add(Root);
            // Registering here lets DecisionShortcuts call DecideYes and DecideNo on this panel.
            DecisionShortcuts.Register(this);
        }

        public override void Tick(FenleZo.Sim.Sim sim, float dt)
        {
            _sim = sim;
            var war = sim?.PendingRivalWar;
            var ally = sim?.PendingRivalAlliance;
            // If both a war and an alliance are pending, War is chosen; the alliance shows once
            // the war is gone.
            var target = war != null ? Mode.War : ally != null ? Mode.Ally : Mode.None;
            if (target == Mode.None)
            {
                // Hides only when a card is showing, so an idle panel does no style writes each
                // tick.
                if (_mode != Mode.None) Hide();
                return;
            }
            // SetMode resets all caches, so a mode switch forces the blocks below to rebuild every
            // text.
            if (target != _mode) SetMode(target);
            if (target == Mode.War && war != null)
            {
                // Equal amounts count as payable: with 50 gold and a demand of 50, the button
                // stays at full opacity.
                bool canPay = sim.Player.Gold >= war.Demand;
                // The button text written here includes the demand in gold and replaces the label
                // set by SetMode. Clearing _hasCanPay makes the opacity check below run again.
                if (_lastName != war.Name || _lastDemand != war.Demand)
                {
                    _lastName = war.Name;
                    _lastDemand = war.Demand;
                    _sb.Clear();
                    _sb.Append(war.Name).Append("가 싸움을 걸어옵니다. 공물 ").Append(war.Demand).Append("G를 바쳐 회유하거나, 전쟁을 받아들이세요.");
                    _msg.text = _sb.ToString();
                    _sb.Clear();
                    _sb.Append("[Y] 회유하기 (").Append(war.Demand).Append("G)");
                    _aBtn.text = _sb.ToString();
                    _hasCanPay = false;
                }
                if (!_hasCanPay || _lastCanPay != canPay)
                {
                    _hasCanPay = true;
                    _lastCanPay = canPay;
                    _aBtn.style.opacity = canPay ? 1f : 0.5f;
                }
                SetBar(war.T, war.Dur, "초 후 그들이 쳐들어옵니다");
            }
            else if (target == Mode.Ally && ally != null)
            {
                // Alliance text depends only on the name, so it is rewritten only when the name
                // changes.
                if (_lastName != ally.Name)
                {
                    _lastName = ally.Name;
                    _sb.Clear();
                    _sb.Append(ally.Name).Append("가 동맹을 제안합니다. 동맹을 맺으면 유리한 가격과 습격 면제 등 우호 관계가 됩니다.");
                    _msg.text = _sb.ToString();
                }
                SetBar(ally.T, ally.Dur, "초 후 제안이 만료됩니다");
            }
        }

        private void SetMode(Mode m)
        {
            _mode = m;
            bool war = m == Mode.War;
            _card.style.backgroundColor = war ? Theme.Rgba(30, 20, 20, 0.85f) : Theme.Rgba(20, 30, 24, 0.85f);
            Theme.BorderColor(_card, war ? Theme.WithA(Theme.Warn, 0.4f) : Theme.WithA(Theme.Green, 0.4f));
            _icon.text = war ? "" : "";
            _icon.style.color = war ? Theme.Warn : Theme.Green;
            _title.text = war ? "최후통첩" : "동맹 제안";
            _title.style.color = war ? Theme.Warn : Theme.Green;
            _msg.style.color = war ? Theme.Rgb(0xffd9d0) : Theme.Rgb(0xd6ffde);
            _fill.style.backgroundColor = war ? Theme.Warn : Theme.Green;
            _aBtn.text = DecisionShortcuts.YesLabel(war ? "회유하기" : "동맹 받아들이기");
            _aBtn.style.opacity = 1f;
            _bBtn.text = DecisionShortcuts.NoLabel(war ? "받아들이기" : "사양하기");
            _lastName = null;
            _lastDemand = int.MinValue;
            _lastSec = int.MinValue;
            _hasCanPay = false;
            Root.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        private void SetBar(float t, float dur, string suffix)
        {
            // For example, t = 7.5 and dur = 30 gives 25%. The 0.1 floor avoids dividing by zero,
            // and the result is clamped to 0–100.
            float pct = Mathf.Max(0f, Mathf.Min(100f, t / Mathf.Max(0.1f, dur) * 100f));
            _fill.style.width = Length.Percent(pct);
            // Rounded up, so 4.2 seconds left shows as 5; a negative t shows 0.
            int sec = Mathf.CeilToInt(Mathf.Max(0f, t));
            // The label is rebuilt only when the whole-second value changes, not every frame.
            if (_lastSec == sec) return;
            _lastSec = sec;
            _sb.Clear();
            _sb.Append(sec).Append(suffix);
            _count.text = _sb.ToString();
        }

        private void OnA()
        {
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Click);
            // Placating does not hide the card; it stays until a Tick finds no pending offer.
            if (_mode == Mode.War) { _sim.PlacateRival(); OnChange?.Invoke(); return; }
            if (_mode == Mode.Ally) { _sim.AcceptRivalAlliance(); OnChange?.Invoke(); Hide(); }
        }

        private void OnB()
        {
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Click);
            if (_mode == Mode.War) _sim.AcceptRivalWar();
            else if (_mode == Mode.Ally) _sim.DeclineRivalAlliance();
            OnChange?.Invoke();
            Hide();
        }

        /// <summary>
        /// Caches are left as they are; SetMode resets them the next time the card opens.
        /// </summary>
        private void Hide()
        {
            _mode = Mode.None;
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// int.MinValue never matches a shown demand or second, so the first Tick after SetMode
        /// always writes the text.
        /// </summary>
        private int _lastDemand = int.MinValue;
        private int _lastSec = int.MinValue;
        private readonly StringBuilder _sb = new StringBuilder(128);
    }
}
