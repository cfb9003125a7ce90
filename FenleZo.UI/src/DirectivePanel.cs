/*
 * Shows and edits how the player behaves, through three pick lists in one window: a directive
 * (trait), a way of working that depends on that directive, and a hunting policy, plus a line
 * naming the current act. Build creates every row once. A click calls a Sim setter and then raises
 * OnChange, and it repaints nothing itself. While the window is open, Tick reads the player's
 * trait, life focus and hunting policy and the Sim's current act, and repaints only the parts
 * whose cached _shown value differs. On opening, SetOpen resets the trait, focus and act caches so
 * the next Tick repaints those parts.
 */
using System;
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>'이번 플레이의 방식'을 정하는 패널.</summary>
    public sealed class DirectivePanel : UIPanel, IUIWindow, IPlatedWindow
    {
        /// <summary>
        /// Raised after each pick, once the Sim setter has run; a null handler is skipped.
        /// </summary>
        public Action OnChange;
        /// <summary>
        /// Set by Open and by every Tick call, even while the window is closed, so the click
        /// handlers reach the current Sim; each handler does nothing while this is null.
        /// </summary>
        private Sim.Sim _sim;
        private bool _open;
        private VisualElement _win;
        /// <summary>
        /// Rows are added in the order of Dispositions.ALL, and Tick relies on row i here matching
        /// ALL[i].
        /// </summary>
        private readonly List<VisualElement> _dirRows = new List<VisualElement>(3);
        /// <summary>
        /// Three fixed focus rows whose texts are rewritten whenever the trait changes; rows past
        /// the current directive's foci are hidden.
        /// </summary>
        private readonly List<VisualElement> _focusRows = new List<VisualElement>(3);
        /// <summary>
        /// Rows are added in the order of Dispositions.HUNT_POLICIES, and Tick matches row i to
        /// HUNT_POLICIES[i].
        /// </summary>
        private readonly List<VisualElement> _huntRows = new List<VisualElement>(3);
        /// <summary>
        /// The _shown fields cache what was last painted; starting them at -1 makes the first
        /// comparison in Tick differ from the live value and forces a paint.
        /// </summary>
        private HuntPolicy _shownHunt = unchecked((HuntPolicy)(-1));
        /// <summary>
        /// Trait the hunt note was last written for, kept apart from _shownTrait because the note
        /// depends on both the trait and the hunting policy.
        /// </summary>
        private Trait _shownNoteTrait = (Trait)(-1);
        private Label _huntNote;
        private readonly List<Label> _focusName = new List<Label>(3);
        private readonly List<Label> _focusDesc = new List<Label>(3);
        private VisualElement _focusBox;
        private Label _actLabel;
        private Trait _shownTrait = (Trait)(-1);
        private Focus _shownFocus = (Focus)(-1);
        private ActType _shownAct = unchecked((ActType)(-1));

        public override int Z => 58;
        public int Priority => 58;
        public bool IsOpen => _open;
        public void Close() => SetOpen(false);
        public override bool BlocksWorldInput => _open;

        public VisualElement WindowRoot => _win;

        public int PlateRtWidth => 1200;

        public int PlateRtHeight => 900;

        public float PlateUiScale => 1.5f;

        public float PlateScreenFrac => 0.50f;

        public void ClosePlated() => Close();

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "directive" };
            Theme.Fill(Root);
            // The full-screen root ignores picking, so only the window and its children take
            // pointer events.
            Root.pickingMode = PickingMode.Ignore;
            parent.Add(Root);

            _win = new VisualElement { name = "directive-win" };
            // Starts hidden; SetOpen switches display between None and Flex.
            _win.style.display = DisplayStyle.None;
            _win.style.alignSelf = Align.Center;
            Widgets.Window(_win, ticks: true);
            Root.Add(_win);

            Widgets.HeaderBar(_win, "행동 지침", out _);
            var p = new VisualElement();
            p.style.paddingLeft = 14; p.style.paddingRight = 14;
            p.style.paddingTop = 10; p.style.paddingBottom = 12;
            _win.Add(p);

            var nowBox = Widgets.Box(FlexDirection.Row, 8);
            nowBox.style.marginBottom = 10;
            p.Add(nowBox);
            nowBox.Add(Widgets.Key("지금"));
            _actLabel = Widgets.Value("—", Theme.Accent);
            nowBox.Add(_actLabel);
            Widgets.Rule(p, 6);

            Widgets.SectionRow(p, "무엇을 우선할까");
            var dirInfos = Dispositions.ALL;
            for (int d = 0; d < dirInfos.Length; d++)
            {
                var info = dirInfos[d];
                var row = Widgets.Row(true);
                row.style.paddingTop = 7; row.style.paddingBottom = 7;
                row.style.paddingLeft = 10; row.style.paddingRight = 10;
                row.style.flexDirection = FlexDirection.Column;
                row.Add(Widgets.Text(info.Name, 15, Theme.Text, true));
                row.Add(Widgets.Text(info.Desc, 13, Theme.Muted));
                Widgets.AttachHover(row);
                // A fresh local per pass, so each row's click sets its own directive's trait.
                var t = info.Trait;
                row.RegisterCallback<ClickEvent>(_ => PickDirective(t));
                p.Add(row);
                _dirRows.Add(row);
            }

            Widgets.Rule(p, 6);
            Widgets.SectionRow(p, "어떤 방식으로");
            _focusBox = new VisualElement();
            p.Add(_focusBox);
            // Exactly three focus rows are made up front, so at most the first three foci of a
            // directive can be shown; Tick hides the rows a directive does not use.
            for (int r = 0; r < 3; r++)
            {
                var row = Widgets.Row(true);
                row.style.paddingTop = 6; row.style.paddingBottom = 6;
                row.style.paddingLeft = 10; row.style.paddingRight = 10;
                row.style.flexDirection = FlexDirection.Column;
                var name = Widgets.Text("", 13, Theme.Text, true);
                var desc = Widgets.Text("", 13, Theme.Muted);
                row.Add(name);
                row.Add(desc);
                Widgets.AttachHover(row);
                // Copy the loop counter: a C# for variable is shared by all passes, so capturing r
                // directly would make every row pass 3.
                int idx = r;
                row.RegisterCallback<ClickEvent>(_ => PickFocusAt(idx));
                _focusBox.Add(row);
                _focusRows.Add(row);
                _focusName.Add(name);
                _focusDesc.Add(desc);
            }

            Widgets.Rule(p, 6);
            Widgets.SectionRow(p, "짐승을 사냥할까");
            var huntInfos = Dispositions.HUNT_POLICIES;
            for (int h = 0; h < huntInfos.Length; h++)
            {
                var info = huntInfos[h];
                var row = Widgets.Row(true);
                row.style.paddingTop = 6; row.style.paddingBottom = 6;
                row.style.paddingLeft = 10; row.style.paddingRight = 10;
                row.style.flexDirection = FlexDirection.Column;
                row.Add(Widgets.Text(info.Name, 13, Theme.Text, true));
                row.Add(Widgets.Text(info.Desc, 13, Theme.Muted));
                Widgets.AttachHover(row);
                var hp = info.Policy;
                row.RegisterCallback<ClickEvent>(_ => PickHunt(hp));
                p.Add(row);
                _huntRows.Add(row);
            }
            _huntNote = Widgets.Text("", 12, Theme.Muted);
            _huntNote.style.paddingLeft = 10;
            _huntNote.style.paddingTop = 4;
            _huntNote.style.whiteSpace = WhiteSpace.Normal;
            p.Add(_huntNote);

            // Registered with WindowStack, which SetOpen later uses through CloseExcept(this).
            WindowStack.Register(this);
        }

        private void PickDirective(Trait t)
        {
            if (_sim == null) return;
            _sim.SetTrait(t);
            AudioService.PlayUi(UiSfx.Click);
            OnChange?.Invoke();
        }

        private void PickHunt(HuntPolicy h)
        {
            if (_sim == null) return;
            _sim.SetHuntPolicy(h);
            AudioService.PlayUi(UiSfx.Click);
            OnChange?.Invoke();
        }

        private void PickFocusAt(int idx)
        {
            if (_sim == null) return;
            // The foci list is looked up again at click time from the player's current trait, so
            // the row index maps onto the list Tick painted from; an index past its end is
            // ignored.
            var foci = Dispositions.Info(Dispositions.Of(_sim.Player.Trait)).Foci;
            if (idx < 0 || idx >= foci.Length) return;
            _sim.SetLifeFocus(foci[idx]);
            AudioService.PlayUi(UiSfx.Click);
            OnChange?.Invoke();
        }

        public void Toggle() => SetOpen(!_open);
        public void Open(Sim.Sim sim) { _sim = sim; SetOpen(true); }

        private void SetOpen(bool on)
        {
            // Returning on no change keeps a repeated open from replaying the sound or resetting
            // the caches.
            if (_open == on) return;
            _open = on;
            _win.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
            {
                WindowStack.CloseExcept(this);
                // Clearing these caches makes the next Tick repaint the directive, focus and act
                // rows even if nothing changed while the window was closed.
                _shownTrait = (Trait)(-1);
                _shownFocus = (Focus)(-1);
                _shownAct = unchecked((ActType)(-1));
                AudioService.PlayUi(UiSfx.Open);
            }
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            // Nothing is painted while closed or before a player exists, but _sim is still
            // refreshed above.
            if (!_open || sim == null || sim.Player == null) return;

            var trait = sim.Player.Trait;
            var focus = sim.Player.LifeFocus;
            var directive = Dispositions.Of(trait);
            // 방식 줄은 성향에 묶여 있어 바뀔 때만
            if (trait != _shownTrait)
            {
                _shownTrait = trait;
                for (int i = 0; i < _dirRows.Count; i++)
                    Widgets.Select(_dirRows[i], Dispositions.ALL[i].Trait == trait);
                // Example: if the new directive lists two foci, rows 0 and 1 get their names and
                // descriptions and row 2 is hidden.
                var foci = Dispositions.Info(directive).Foci;
                for (int i = 0; i < _focusRows.Count; i++)
                {
                    bool used = i < foci.Length;
                    _focusRows[i].style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                    if (used)
                    {
                        var fi = Dispositions.Info(foci[i]);
                        _focusName[i].text = fi.Name;
                        _focusDesc[i].text = fi.Desc;
                    }
                }
                // Forcing the focus cache to -1 makes the block below run in this same Tick, so
                // the highlight moves onto the new set of rows even when the life focus value did
                // not change.
                _shownFocus = (Focus)(-1);
            }

            if (focus != _shownFocus)
            {
                _shownFocus = focus;
                // A row is highlighted only when its slot exists for this directive and holds the
                // player's focus; if the focus is not among the listed foci, no row is
                // highlighted.
                var foci = Dispositions.Info(directive).Foci;
                for (int i = 0; i < _focusRows.Count; i++)
                    Widgets.Select(_focusRows[i], i < foci.Length && foci[i] == focus);
            }

            var hunt = sim.Player.Hunting;
            // Repaints when either the policy or the trait moves, because the note below depends
            // on both.
            if (hunt != _shownHunt || trait != _shownNoteTrait)
            {
                _shownHunt = hunt;
                _shownNoteTrait = trait;
                // The note is filled only when the policy is not Auto and the trait is not Aggro;
                // otherwise it is blanked.
                var hinfos = Dispositions.HUNT_POLICIES;
                for (int i = 0; i < _huntRows.Count; i++)
                    Widgets.Select(_huntRows[i], hinfos[i].Policy == hunt);
                // 실제 보정이 적용되지 않는 조합에서는 문구로 드러낸다.
                _huntNote.text = hunt == HuntPolicy.Auto ? ""
                               : trait == Trait.Aggro    ? ""
                               : "※ 스스로 사냥에 나서는 것은 '전투 우선'일 때뿐입니다. 지금 성향에서는 이 설정이 쓰이지 않아요.";
            }

            // The act label is rewritten only when Sim.CurrentAct changes.
            var act = sim.CurrentAct;
            if (act != _shownAct)
            {
                _shownAct = act;
                _actLabel.text = ActLabel(act);
            }
        }

        /// <summary>
        /// Maps the current act to a short status phrase; any act without its own case falls back
        /// to the default phrase.
        /// </summary>
        private static string ActLabel(ActType a)
        {
            switch (a)
            {
                case ActType.Harvest: return "자원을 채집하는 중";
                case ActType.Fetch: return "떨어진 물건을 줍는 중";
                case ActType.Explore: return "주변을 둘러보는 중";
                case ActType.Hunt: return "동물을 사냥하는 중";
                case ActType.Store: return "저장고로 옮기는 중";
                case ActType.PenCorral: return "가축을 우리에 넣는 중";
                case ActType.Fish: return "낚시하는 중";
                default: return "무엇을 할지 생각하는 중";
            }
        }
    }
}
