/*
 * Shows one simulation worker's details in a modal window and sends the player's choices back to
 * the simulation. Build creates every element once and must run before Open or Hide, because both
 * use the scrim it creates. Open stores the sim and worker id, clears the change caches and
 * renders. Tick then re-renders every REFRESH seconds while the panel is open. Render looks the
 * worker up by id each time and hides the panel if the worker is gone. Every shown value is cached
 * in a _last field so elements are only written when something changed, and button clicks go
 * through Act, which applies a simulation setter, fires OnChange and re-renders at once.
 */
using System.Collections.Generic;
using System.Text;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    public sealed class WorkerInfoPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between timed re-renders. Open resets the countdown to this value, so the first
        /// timed refresh comes this long after opening.
        /// </summary>
        const float REFRESH = 0.6f;

        public override int Z => 71;
        public int Priority => 50;

        bool _open;
        /// <summary>
        /// -1 means no worker. Find returns null for any negative id, and Hide sets this back to
        /// -1.
        /// </summary>
        int _workerId = -1;
        /// <summary>
        /// Set by Open. Tick only fills it in if it is still null.
        /// </summary>
        Sim.Sim? _sim;
        /// <summary>
        /// Countdown to the next timed Render, lowered by dt in Tick.
        /// </summary>
        float _cd;
        /// <summary>
        /// Raised after a setter or a dismissal goes through, but not on timed refreshes.
        /// </summary>
        public System.Action OnChange;

        VisualElement _scrim;
        Label _title, _think, _profile, _apt, _wants, _home, _spec, _specKey;
        Label _hunVal, _satVal, _satIcon;
        VisualElement _aptRow;
        VisualElement _hunFill, _satFill, _hungerWarn;
        VisualElement _detailBody, _setBody, _contractBody, _contractHead;
        Label _noSrc, _contractDays, _contractSalary;
        Button _buildBtn, _dismissBtn;
        /// <summary>
        /// BuildSettings fills these by index from SurvivorDefs.JOB_IDS and TRAIT_IDS, and Render
        /// reads them back by the same index. Those tables must therefore hold exactly 4 and 3
        /// entries.
        /// </summary>
        readonly Button[] _jobBtn = new Button[4];
        readonly Button[] _traitBtn = new Button[3];
        readonly Button[] _focusBtn = new Button[3];
        /// <summary>
        /// A pool of satisfaction-source rows that SrcRowAt grows on demand. Rows are never
        /// removed; ones not in use are hidden.
        /// </summary>
        readonly List<SrcRow> _srcRows = new List<SrcRow>(12);
        /// <summary>
        /// Collapse states are never reset in Open, so an expanded section stays expanded for the
        /// next worker.
        /// </summary>
        bool _openDetail, _openSettings, _openContract;

        /// <summary>
        /// int.MinValue can never equal a clamped 0–100 value or a rounded day count, so the first
        /// comparison after a reset always rewrites the element.
        /// </summary>
        int _lastHun = int.MinValue, _lastSat = int.MinValue, _lastSalary = int.MinValue, _lastContract = int.MinValue;
        string? _lastTitle, _lastThink, _lastProfile, _lastApt, _lastWants, _lastHome, _lastSpecKey;
        /// <summary>
        /// -1 marks these enums as not drawn yet, so Render repaints the highlights whenever the
        /// worker's value differs from it.
        /// </summary>
        WorkerJob _lastJob = (WorkerJob)(-1);
        Trait _lastTrait = (Trait)(-1);
        Focus _lastFocus = (Focus)(-1);
        /// <summary>
        /// A bool has no spare value to act as a sentinel, so the _has flags record whether
        /// _lastHelp and _lastHired hold a real value.
        /// </summary>
        bool _lastHelp, _hasHelp;
        bool _lastHired, _hasHired;
        /// <summary>
        /// A single builder is cleared and reused for each composed string in Render.
        /// </summary>
        readonly StringBuilder _sb = new StringBuilder(96);

        public bool IsOpen => _open;
        public void Close() => Hide();
        public int OpenWorkerId => _open ? _workerId : -1;

        public override void Build(VisualElement parent)
        {
            // A full-screen scrim that stays hidden until Open shows it. Its pointer picking lets
            // it catch clicks outside the window.
            _scrim = new VisualElement { name = "worker-info" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center; _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None; _scrim.pickingMode = PickingMode.Position;
            // The target check means only presses on the bare scrim close the panel. Presses
            // inside the window have a child element as their target.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); });

            var win = ScrollStyle.Vertical();
            win.style.width = 320; win.style.maxWidth = Length.Percent(92); win.style.maxHeight = Length.Percent(84);
            Theme.Padding(win, 4f, 6f);
            Widgets.Window(win);
            _scrim.Add(win);
            var body = win.contentContainer;

            _title = Widgets.Title();
            body!.Add(_title);
            body.Add(Widgets.Section("지금 생각"));
            var th = Row(body); _think = Widgets.Text("", 13, Theme.Text); _think.style.whiteSpace = WhiteSpace.Normal; th.Add(_think);
            _profile = KeyValueRow(body, "신상", out _); _apt = KeyValueRow(body, "타고난 특성", out _aptRow);
            _wants = KeyValueRow(body, "바라는 것", out _); _home = KeyValueRow(body, "보금자리", out _);
            // KeyValueRow adds the key label to the row first, so index 0 is that key. Render
            // rewrites the key with the worker's specialty each refresh, while the value text set
            // here never changes.
            _spec = KeyValueRow(body, "특기", out var _sr); _specKey = (Label)_sr[0]; _spec.text = "+80% 속도 · +1 산출";
            body.Add(Widgets.Section("상태"));
            // The hunger bar has no icon, so its icon label is discarded. The satisfaction icon
            // label below is kept for Render.
            _hunFill = BarRow(body, "", out _hunVal, out _);
            _satFill = BarRow(body, "🤝", out _satVal, out _satIcon);
            // Shown only while the worker's raw hunger is at or below zero. See Render.
            _hungerWarn = new VisualElement();
            var warn = Widgets.Text("기진(허기) — 저장고에 고기를 채워주세요.", 11, Theme.Rgb(0xff8a6a), false);
            warn.style.whiteSpace = WhiteSpace.Normal; Theme.Padding(warn, 2f, 8f);
            _hungerWarn.Add(warn); _hungerWarn.style.display = DisplayStyle.None; body.Add(_hungerWarn);

            _detailBody = CollapseSection(body, "만족도 상세", () => _openDetail, v => _openDetail = v);
            _noSrc = Widgets.Text("집·식량·온기·방어 등을 갖추면 만족도가 올라갑니다.", 11, Theme.Muted);
            _noSrc.style.whiteSpace = WhiteSpace.Normal; Theme.Padding(_noSrc, 2f, 8f);
            _detailBody.Add(_noSrc);

            _setBody = CollapseSection(body, "설정 (작업 · 건설 · 성향)", () => _openSettings, v => _openSettings = v);
            BuildSettings(_setBody);

            // This overload also returns the header, so Render can hide the whole contract section
            // for workers who are not hired.
            _contractBody = CollapseSection(body, "계약", () => _openContract, v => _openContract = v, out _contractHead);
            _contractDays = KeyValueRow(_contractBody, "남은 계약", out _); _contractSalary = KeyValueRow(_contractBody, "일급", out _);

            var bot = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 4 } };
            var close = Widgets.Button("닫기", () => Hide());
            close.style.flexGrow = 1; Theme.Padding(close, 9f, 6f);
            bot.Add(close);
            // Stays hidden until Render sees a hired worker.
            _dismissBtn = Widgets.Button("해고", OnDismiss);
            _dismissBtn.style.flexGrow = 1; _dismissBtn.style.marginLeft = 6; Theme.Padding(_dismissBtn, 9f, 6f);
            _dismissBtn.style.display = DisplayStyle.None;
            bot.Add(_dismissBtn);
            body.Add(bot);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        void BuildSettings(VisualElement body)
        {
            body.Add(SubLabel("작업 할당"));
            var jobs = ButtonRow(body);
            for (var i = 0; i < SurvivorDefs.JOB_IDS.Length; i++)
            {
                // Copied into a per-iteration local so each lambda captures its own job. Capturing
                // the shared loop variable i would leave every button with its final value.
                var job = SurvivorDefs.JOB_IDS[i];
                var b = FlexBtn(SurvivorDefs.JOB_LABEL[i], () => Act(w => _sim!.SetWorkerJob(w.Id, job)));
                _jobBtn[i] = b;
                jobs.Add(b);
            }
            body.Add(SubLabel("건설"));
            var build = ButtonRow(body);
            // Reads the worker's flag at click time and sends the opposite. A null flag counts as
            // false, so the first click turns it on.
            _buildBtn = FlexBtn("건설 우선 OFF", () => Act(w => _sim!.SetWorkerHelpBuild(w.Id, !w.HelpBuild.GetValueOrDefault())));
            if (Tip.I != null) Tip.I.Attach(_buildBtn, "켜면 채집보다 공사를 우선. 끄면 공사장별 최소 1명 + 유휴 시만 돕습니다.");
            build.Add(_buildBtn);
            body.Add(SubLabel("성향 (행동 경향)"));
            var traits = ButtonRow(body);
            for (var i = 0; i < SurvivorDefs.TRAIT_IDS.Length; i++)
            {
                var t = SurvivorDefs.TRAIT_IDS[i];
                var b = FlexBtn(SurvivorDefs.TRAIT_LABEL[i], () => Act(w => _sim!.SetWorkerTrait(w.Id, t)));
                if (Tip.I != null) Tip.I.Attach(b, SurvivorDefs.TRAIT_TIP[i]);
                _traitBtn[i] = b;
                traits.Add(b);
            }
            var focus = ButtonRow(body); focus.style.marginTop = 5f;
            // Focus labels depend on the trait, so Render fills them in later. A click looks its
            // slot up in the current trait's FocusIds, and a slot past the end of that list does
            // nothing.
            for (var slot = 0; slot < 3; slot++)
            {
                var s = slot;
                var b = FlexBtn("", () => Act(w =>
                {
                    var ids = SurvivorDefs.FocusIds(w.Trait);
                    if (s < ids.Length) _sim!.SetWorkerFocus(w.Id, ids[s]);
                }));
                _focusBtn[slot] = b;
                focus.Add(b);
            }
        }

        /* ---------- small view helpers ---------- */
        static VisualElement Row(VisualElement parent)
        {
            var row = Widgets.Pill(null);
            row.style.minHeight = 27f;
            Theme.Padding(row, 4f, 12f);
            row.style.marginTop = 3f;
            parent.Add(row);
            return row;
        }

        /// <returns>The value label.</returns>
        static Label KeyValueRow(VisualElement parent, string key, out VisualElement row)
        {
            var r = Row(parent);
            r.Add(Widgets.Text(key, 12, Theme.Muted, false));
            var v = Widgets.Value("", Theme.Gold);
            v.style.fontSize = 12;
            r.Add(v);
            row = r;
            return v;
        }

        /// <summary>
        /// Returns the element from Widgets.Track, which Render resizes by percent to draw the
        /// bar's fill.
        /// </summary>
        static VisualElement BarRow(VisualElement parent, string icon, out Label val, out Label iconLbl)
        {
            var r = Row(parent);
            iconLbl = Widgets.Text(icon, 12, Theme.Muted, false);
            iconLbl.style.marginRight = 8f;
            r.Add(iconLbl);
            var track = Widgets.Track(r, Theme.Orange, 12f);
            val = Widgets.Value("", Theme.Gold);
            val.style.fontSize = 12f;
            val.style.marginLeft = 8f;
            r.Add(val);
            return track;
        }

        static Label SubLabel(string t)
        {
            var l = Widgets.Section(t);
            Theme.Margin(l, 4f, 6f, 1f, 6f);
            return l;
        }

        static VisualElement ButtonRow(VisualElement parent)
        {
            var r = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
            parent.Add(r);
            return r;
        }

        static Button FlexBtn(string text, System.Action onClick)
        {
            // Every settings button plays the UI click sound before running its action.
            var b = Widgets.Button(text, () => { Audio.AudioService.PlayUi(Audio.UiSfx.Button); onClick(); });
            b.style.flexGrow = 1; b.style.minWidth = 60;
            Theme.Padding(b, 9f, 4f);
            b.style.fontSize = 12; b.style.marginLeft = 4; b.style.marginBottom = 4;
            return b;
        }

        static VisualElement CollapseSection(VisualElement parent, string title, System.Func<bool> get, System.Action<bool> set)
            => CollapseSection(parent, title, get, set, out _);

        /// <summary>
        /// The open or closed state lives in a panel field reached through get and set, so Render
        /// can read it (as it does _openContract). The initial caret and display also come from
        /// get, so a saved state is respected.
        /// </summary>
        static VisualElement CollapseSection(VisualElement parent, string title, System.Func<bool> get,
            System.Action<bool> set, out VisualElement head)
        {
            var h = Widgets.Pill(Theme.TitleBg);
            Theme.Padding(h, 5f, 10f); Theme.Margin(h, 4f, 0f, 1f, 0f);
            Widgets.AttachHover(h, Theme.RowBgHover, false);
            var l = Widgets.Text(title, 11, Theme.Accent, true);
            l.style.letterSpacing = 1f; l.style.flexGrow = 1f; l.pickingMode = PickingMode.Ignore;
            h.Add(l);
            var caret = Widgets.Text(get() ? "▾" : "▸", 10, Theme.Muted, false);
            caret.pickingMode = PickingMode.Ignore; h.Add(caret);
            parent.Add(h);
            var body = new VisualElement { style = { flexDirection = FlexDirection.Column, display = get() ? DisplayStyle.Flex : DisplayStyle.None } };
            parent.Add(body);
            h.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button (0) toggles the section.
                if (e.button != 0) return;
                Audio.AudioService.PlayUi(Audio.UiSfx.Button);
                var v = !get();
                set(v);
                body.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;
                caret.text = v ? "▾" : "▸";
                // Stops the press from bubbling on to ancestor handlers.
                e.StopPropagation();
            });
            head = h;
            return body;
        }

        /// <summary>
        /// Returns pooled row i, creating rows until it exists. For example, with 2 pooled rows,
        /// asking for i = 4 creates rows 2, 3 and 4.
        /// </summary>
        SrcRow SrcRowAt(int i)
        {
            while (_srcRows.Count <= i)
            {
                var e = Row(_detailBody!);
                var k = Widgets.Text("", 12, Theme.Muted);
                e.Add(k);
                var v = Widgets.Value("", Theme.Gold);
                v.style.fontSize = 12;
                e.Add(v);
                _srcRows.Add(new SrcRow { E = e, K = k, V = v });
            }
            return _srcRows[i];
        }

        /* ---------- open / close ---------- */
        public void Open(Sim.Sim sim, int workerId)
        {
            // A null sim is ignored and leaves the panel's state as it was.
            if (sim == null) return;
            _sim = sim; _workerId = workerId; _open = true; _cd = REFRESH;
            InvalidateCache();
            Render();
            // Render calls Hide when the worker id is not found, which clears _open. In that case
            // the panel is not shown and no sound plays.
            if (!_open) return;
            _scrim.style.display = DisplayStyle.Flex;
            Audio.AudioService.PlayUi(Audio.UiSfx.Open);
        }

        public void Hide()
        {
            // Clears the id so later Find calls return null. _sim is kept.
            _open = false; _workerId = -1;
            _scrim.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Resets every cache to its sentinel so the next Render rewrites every element.
        /// </summary>
        void InvalidateCache()
        {
            _lastTitle = _lastThink = _lastProfile = _lastApt = _lastWants = _lastHome = _lastSpecKey = null;
            _lastHun = _lastSat = _lastSalary = _lastContract = int.MinValue;
            _lastJob = (WorkerJob)(-1);
            _lastTrait = (Trait)(-1);
            _lastFocus = (Focus)(-1);
            _hasHelp = _hasHired = false;
        }

        /// <summary>
        /// Closes the panel after dismissing, since the worker is no longer there to render.
        /// </summary>
        void OnDismiss()
        {
            Audio.AudioService.PlayUi(Audio.UiSfx.Button);
            var w = Find();
            if (w == null) return;
            _sim!.DismissWorker(w.Id);
            OnChange?.Invoke();
            Hide();
        }

        /// <summary>
        /// Does nothing if the worker is gone. Otherwise it applies the change, notifies listeners
        /// and re-renders at once instead of waiting for the timer.
        /// </summary>
        void Act(System.Action<WorkerNpc> apply)
        {
            var w = Find();
            if (w == null) return;
            apply(w);
            OnChange?.Invoke();
            Render();
        }

        /// <summary>
        /// A linear search by id on every call, so a worker removed from the simulation is noticed
        /// on the next render.
        /// </summary>
        WorkerNpc? Find()
        {
            if (_sim == null || _workerId < 0) return null;
            var ws = _sim.Workers;
            for (var i = 0; i < ws.Count; i++)
                if (ws[i].Id == _workerId) return ws[i];
            return null;
        }

        /* ---------- per-frame ---------- */
        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            // The sim from Open takes priority. The Tick argument is only used if none was stored.
            _sim ??= sim;
            Render();
        }

        void Render()
        {
            // Hides the panel as soon as the worker is no longer in the simulation.
            var w = Find();
            if (w == null) { Hide(); return; }

            _sb.Clear();
            _sb.Append(SurvivorDefs.SpecIcon(w.Spec)).Append(' ').Append(w.Name).Append(" · ").Append(SurvivorDefs.SpecName(w.Spec)).Append('꾼');
            if (w.Hired) _sb.Append(" (고용)");
            SetText(ref _lastTitle, _title!, _sb.ToString());

            _sb.Clear();
            _sb.Append(string.IsNullOrEmpty(w.Thought) ? "" : w.Thought).Append("  ").Append(string.IsNullOrEmpty(w.ThoughtText) ? "…" : w.ThoughtText);
            SetText(ref _lastThink, _think!, _sb.ToString());

            _sb.Clear();
            _sb.Append(w.Age).Append("세 · ").Append(w.Gender == Gender.Female ? "여성" : "남성").Append(" · ").Append(SurvivorDefs.PersName(w.Personality));
            SetText(ref _lastProfile, _profile!, _sb.ToString());

            // The aptitude table is indexed by the enum's integer value.
            var a = SimDefs.APTITUDE_META[(int)w.Apt];
            _sb.Clear();
            _sb.Append(a.Icon).Append(' ').Append(a.Name);
            // The tooltip is rewritten only when the aptitude text changed.
            if (SetText(ref _lastApt, _apt!, _sb.ToString())) _aptRow!.tooltip = a.Desc;

            SetText(ref _lastWants, _wants!, _sim!.SurvivorWant(w));
            // Resting wins over having a home, and having a home wins over none.
            var home = w.Resting ? "집에서 휴식 중" : (w.HomeBuildingId != null ? "집에 입주함" : "노숙");
            SetText(ref _lastHome, _home!, home);
            _sb.Clear();
            _sb.Append("특기 · ").Append(SurvivorDefs.SpecIcon(w.Spec)).Append(' ').Append(SurvivorDefs.SpecName(w.Spec));
            SetText(ref _lastSpecKey, _specKey!, _sb.ToString());

            // For example, a hunger of 104.7 rounds to 105 and clamps to 100, and -3.2 rounds to
            // -3 and clamps to 0.
            var hun = Clamp100(w.Hunger);
            if (_lastHun != hun)
            {
                _lastHun = hun;
                _hunFill!.style.width = Length.Percent(hun);
                _hunFill.style.backgroundColor = Theme.Orange;
                _hunVal!.text = NumStr.Of(hun) + "%";
            }
            // Checks the raw value and sits outside the cache check, so the warning follows hunger
            // on every render.
            _hungerWarn!.style.display = w.Hunger <= 0f ? DisplayStyle.Flex : DisplayStyle.None;
            var sat = Clamp100(w.Satisfaction);
            if (_lastSat != sat)
            {
                _lastSat = sat;
                _satFill!.style.width = Length.Percent(sat);
                // The bar turns green from 40 upward and uses the warning color below that.
                _satFill.style.backgroundColor = sat >= 40 ? Theme.Green : Theme.Warn;
                _satVal!.text = NumStr.Of(sat);
                _satIcon!.text = sat >= 70 ? "" : sat >= 40 ? "" : "";
            }

            // The source rows are rewritten on every render, with no cache.
            var src = _sim.SatisfactionSources(w);
            for (var i = 0; i < src.Count; i++)
            {
                var r = SrcRowAt(i);
                r.E.style.display = DisplayStyle.Flex;
                r.K.text = src[i].Icon + " " + src[i].Label;
                var d = FenleZo.Core.MathJs.RoundI(src[i].Delta);
                // A rounded delta of zero shows as "+0" in green. Negative numbers already carry
                // their minus sign from ToString.
                r.V.text = d >= 0 ? "+" + d : d.ToString();
                r.V.style.color = d >= 0 ? Theme.Green : Theme.Warn;
            }
            // Rows left over from an earlier worker or render with more sources are hidden, not
            // removed.
            for (var i = src.Count; i < _srcRows.Count; i++) _srcRows[i].E.style.display = DisplayStyle.None;
            _noSrc!.style.display = src.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;

            if (_lastJob != w.Job)
            {
                _lastJob = w.Job;
                for (var i = 0; i < _jobBtn.Length; i++) SetOn(_jobBtn[i], SurvivorDefs.JOB_IDS[i] == w.Job);
            }
            var help = w.HelpBuild.GetValueOrDefault();
            if (!_hasHelp || _lastHelp != help)
            {
                _hasHelp = true; _lastHelp = help;
                _buildBtn!.text = help ? "건설 우선 ON" : "건설 우선 OFF";
                SetOn(_buildBtn, help);
            }
            if (_lastTrait != w.Trait)
            {
                _lastTrait = w.Trait;
                for (var i = 0; i < _traitBtn.Length; i++) SetOn(_traitBtn[i], SurvivorDefs.TRAIT_IDS[i] == w.Trait);
                // A new trait brings new focus labels. Clearing _lastFocus forces the highlight to
                // be redrawn, because the same focus may now sit in a different slot.
                var labels = SurvivorDefs.FocusLabels(w.Trait);
                for (var s = 0; s < _focusBtn.Length; s++) _focusBtn[s].text = s < labels.Length ? labels[s] : "";
                _lastFocus = (Focus)(-1);
            }
            // No focus maps to a -2 sentinel. That differs from the -1 reset value, so the
            // highlight is redrawn after a reset even when no focus is set.
            var lifeFocus = w.LifeFocus.HasValue ? w.LifeFocus.Value : (Focus)(-2);
            if (_lastFocus != lifeFocus)
            {
                _lastFocus = lifeFocus;
                var ids = SurvivorDefs.FocusIds(w.Trait);
                for (var s = 0; s < _focusBtn.Length; s++)
                    SetOn(_focusBtn[s], s < ids.Length && w.LifeFocus != null && ids[s] == w.LifeFocus.Value);
            }

            // The contract header, body and dismiss button only change when the hired state
            // changes.
            if (!_hasHired || _lastHired != w.Hired)
            {
                _hasHired = true; _lastHired = w.Hired;
                var disp = w.Hired ? DisplayStyle.Flex : DisplayStyle.None;
                _contractHead!.style.display = disp;
                // The contract body also respects the section's collapse state, so a collapsed
                // section stays collapsed while hired.
                _contractBody!.style.display = (w.Hired && _openContract) ? DisplayStyle.Flex : DisplayStyle.None;
                _dismissBtn!.style.display = disp;
                // Clears the salary and contract caches so both values are rewritten whenever the
                // worker becomes hired again.
                _lastSalary = _lastContract = int.MinValue;
            }
            if (w.Hired)
            {
                // For example, 2.6 remaining contract days rounds to 3 and shows as "3일".
                var days = FenleZo.Core.MathJs.RoundI(w.ContractDays);
                if (_lastContract != days) { _lastContract = days; _contractDays!.text = days + "일"; }
                if (_lastSalary != w.Salary) { _lastSalary = w.Salary; _contractSalary!.text = w.Salary + " G"; }
            }
        }

        /// <summary>
        /// Rounds first, then limits the result to the 0–100 range used for bar widths and number
        /// labels.
        /// </summary>
        static int Clamp100(float v) => Mathf.Max(0, Mathf.Min(100, FenleZo.Core.MathJs.RoundI(v)));

        /// Flips a cached text only when it actually moved.
        static bool SetText(ref string? cache, Label l, string v)
        {
            if (cache == v) return false;
            cache = v;
            l.text = v;
            return true;
        }

        /// <summary>
        /// Draws the on or off look with a gold text and border or the plain row colors. Only style
        /// is changed; no state is stored.
        /// </summary>
        static void SetOn(Button b, bool on)
        {
            b.style.color = on ? Theme.Gold : Theme.Text2;
            Theme.BorderColor(b, on ? Theme.Gold : Theme.Line);
            b.style.backgroundColor = on ? Theme.RowBgHover : Theme.RowBg;
        }

        /// <summary>
        /// One pooled satisfaction row: the row element, its key label and its value label.
        /// </summary>
        sealed class SrcRow { public VisualElement E = null!; public Label K = null!; public Label V = null!; }
    }
}
