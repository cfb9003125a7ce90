/*
 * Builds and drives a modal overlay that shows the simulation's survivors: a shelter summary line,
 * a row that sends one command to everyone, and one pooled card per worker. Open stores the Sim,
 * unbinds every card and paints once. While the panel is open, Tick repaints every half second,
 * and each card button goes through Act, which changes the Sim, fires OnChange and repaints at
 * once. Sync binds card i to the i-th worker, and each card caches its last shown values, so
 * labels and styles are only rewritten when a value changes or a different worker lands in the
 * slot. Pressing on the dimmed area outside the window hides it.
 */
using System;
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using ImgColor = UnityEngine.Color;

namespace FenleZo.UI
{
    /// <summary>
    /// 생존자(워커) 오버레이 — 쉘터·집·식량 요약 + 생존자별 카드(HP/상태/욕구 바
    /// ·일일명령·작업할당·성향·초점).
    /// 명령/할당/성향/초점/건설우선 토글은 저장값을 상태색으로 표시하고,
    /// 클릭하면 즉시 반영한다. 열려 있는 동안 0.5s 마다 갱신한다.
    /// </summary>
    public sealed class WorkerManagePanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between periodic repaints; Open and every elapsed countdown in Tick reset _cd to
        /// this value.
        /// </summary>
        private const float REFRESH = 0.5f;

        public override int Z => 72;
        public int Priority => 72;
        public bool IsOpen => _open;
        public void Close() => Hide();

        /// <summary>
        /// Gates Tick; Open sets it and Hide clears it.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Set by Open, or by Tick as a fallback; Sync and Act return early while it is null.
        /// </summary>
        private Sim.Sim _sim;
        private float _cd;

        // 요약줄 캐시값
        private int _lastPop = int.MinValue, _lastCap = int.MinValue, _lastHouse = int.MinValue,
                    _lastFood = int.MinValue, _lastAvg = int.MinValue;

        /// <summary>
        /// Sync shows _allRow and _empty in opposite states, and _list holds the card roots in pool
        /// order.
        /// </summary>
        private VisualElement _scrim, _allRow, _empty, _list;
        private Label _cnt, _houses, _food, _avgSat;

        /// <summary>
        /// 카드 행위(명령·할당·해고 …) 때 호출.
        /// </summary>
        public Action OnChange;

        /// <summary>
        /// Card pool where index i is bound to the i-th entry of Sim.Workers; it only grows, and
        /// surplus cards are hidden.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>(12);
        /// <summary>
        /// Shared builder for the role line and the satisfaction tooltip; each user clears it
        /// before appending.
        /// </summary>
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(96);

        /// <summary>
        /// Must run before Open, Hide or Sync, since they all use the elements created here; the
        /// overlay starts hidden.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "worker-manage" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            // 오버레이(전면 화면 전용) — 가운데 정렬
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            // 스크림은 마우스 입력을 받아 모달처럼 동작한다(바깥 클릭이면 닫기).
            _scrim.pickingMode = PickingMode.Position;
            // Compares the target to the scrim so that presses bubbling up from the window or its
            // children do not close it.
            _scrim.RegisterCallback<PointerDownEvent>(e =>
            {
                if (ReferenceEquals(e.target, _scrim)) Hide();
            });

            // 카드 목록이 길어질 수 있으니 창 전체를 스크롤 컨테이너로
            var panel = ScrollStyle.Vertical();
            panel.style.width = 520;
            panel.style.maxWidth = Length.Percent(94);
            panel.style.maxHeight = Length.Percent(80);
            Theme.Padding(panel, 8, 10);
            Widgets.Window(panel);
            _scrim.Add(panel);

            VisualElement content = panel.contentContainer;
            content.Add(Widgets.Title("생존자 관리"));

            // 쉘터 인원 / 집 / 식량 / 평균 만족
            var shelter = Widgets.Pill();
            Theme.Padding(shelter, 8, 14);
            shelter.style.marginBottom = 6;
            _cnt = Widgets.Text("", 13, Theme.Green, true);
            _houses = Widgets.Text("", 13, Theme.Orange, true);
            _houses.style.marginLeft = 10;
            _food = Widgets.Text("", 13, Theme.Gold, true);
            _food.style.marginLeft = 10;
            _avgSat = Widgets.Text("", 13, Theme.Text, true);
            _avgSat.style.marginLeft = StyleKeyword.Auto;
            shelter.Add(_cnt); shelter.Add(_houses); shelter.Add(_food); shelter.Add(_avgSat);
            content.Add(shelter);

            // 전체 명령 한 번에
            _allRow = new VisualElement();
            _allRow.style.flexDirection = FlexDirection.Row;
            _allRow.style.flexWrap = Wrap.Wrap;
            _allRow.style.marginBottom = 6;
            var allLbl = Widgets.Text("전체", 11, Theme.Muted, true);
            allLbl.style.alignSelf = Align.Center;
            Theme.Padding(allLbl, 0, 6);
            _allRow.Add(allLbl);
            // One button per CMD_IDS entry, labelled from CMD_LABEL at the same index; cmd is
            // copied per iteration so each closure keeps its own command.
            for (int i = 0; i < SurvivorDefs.CMD_IDS.Length; i++)
            {
                WorkerCommand cmd = SurvivorDefs.CMD_IDS[i];
                Button b = SmallBtn(SurvivorDefs.CMD_LABEL[i], () =>
                {
                    // The all-workers command goes straight to the Sim rather than through Act,
                    // because no single card or worker is involved.
                    if (_sim == null) return;
                    _sim.CommandAllWorkers(cmd);
                    OnChange?.Invoke();
                    Sync();
                });
                _allRow.Add(b);
            }
            content.Add(_allRow);

            // 빈 상태 안내(워커가 아무도 없을 때만)
            _empty = new VisualElement();
            Theme.Solid(_empty, Theme.RowBg);
            Theme.Padding(_empty, 24, 14);
            _empty.style.marginBottom = 6;
            var emptyLbl = Widgets.Text("아직 합류한 생존자가 없어요 — 집·식량 등 쉘터를 갖추면 하나둘 찾아옵니다",
                13, Theme.Muted);
            emptyLbl.style.whiteSpace = WhiteSpace.Normal;
            emptyLbl.style.unityTextAlign = TextAnchor.MiddleCenter;
            _empty.Add(emptyLbl);
            content.Add(_empty);

            _list = new VisualElement();
            _list.style.flexDirection = FlexDirection.Column;
            content.Add(_list);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        /// <summary>클릭음을 내는 작은 버튼.</summary>
        private static Button SmallBtn(string text, Action onClick)
        {
            // The click sound plays before the caller's action, so it plays even when that action
            // returns early.
            Button b = Widgets.Button(text, () =>
            {
                AudioService.PlayUi(UiSfx.Click);
                onClick();
            });
            b.style.flexGrow = 1;
            b.style.minWidth = 54;
            Theme.Padding(b, 8, 4);
            b.style.fontSize = 12;
            b.style.marginLeft = 6;
            b.style.marginBottom = 6;
            return b;
        }

        /// <summary>
        /// Marks a toggle as selected with gold text and border on the hover background, or resets
        /// it to the plain row look.
        /// </summary>
        private static void SetOn(Button b, bool on)
        {
            b.style.color = on ? Theme.Gold : Theme.Text2;
            Theme.BorderColor(b, on ? Theme.Gold : Theme.Line);
            b.style.backgroundColor = on ? Theme.RowBgHover : Theme.RowBg;
        }

        /// <summary>원소 재사용 풀 — Sync 가 0.5s 마다 새로 만들지 않도록.</summary>
        private Card CardAt(int i)
        {
            // Creates cards until index i exists; for example, with 2 pooled cards and i = 4,
            // three cards are built. Each is appended to _list, so screen order matches pool
            // index.
            while (_cards.Count <= i)
            {
                var c = new Card();
                c.E = new VisualElement();
                Theme.Solid(c.E, Theme.RowBg);
                Theme.Padding(c.E, 10, 12);
                c.E.style.marginBottom = 8;

                VisualElement head = new VisualElement();
                head.style.flexDirection = FlexDirection.Row;
                head.style.alignItems = Align.Center;
                c.Name = Widgets.Text("", 14, Theme.Text, true);
                c.Role = Widgets.Text("", 11, Theme.Muted);
                c.Role.style.marginLeft = 8;
                c.Hp = Widgets.Text("", 11, Theme.Orange, true);
                c.Hp.style.marginLeft = 8;
                c.State = Widgets.Text("", 11, Theme.Muted, true);
                c.State.style.marginLeft = StyleKeyword.Auto;
                head.Add(c.Name); head.Add(c.Role); head.Add(c.Hp); head.Add(c.State);
                c.E.Add(head);

                c.Wants = Widgets.Text("", 11, Theme.Gold, true);
                c.Wants.style.whiteSpace = WhiteSpace.Normal;
                c.Wants.style.marginTop = 2;
                c.Wants.style.marginBottom = 2;
                c.E.Add(c.Wants);

                // Only the satisfaction row is kept, because UpdateSatTip puts its tooltip on that
                // row.
                c.HunFill = Bar(c.E, "🍖", out c.HunVal, out _);
                c.SatFill = Bar(c.E, "😊", out c.SatVal, out c.SatRow);
                c.FatFill = Bar(c.E, "💤", out c.FatVal, out _);

                // 일일 명령
                c.E.Add(Lbl("즉시 명령"));
                VisualElement cmdRow = BtnRow(c.E);
                // The closures capture the card, not a worker, so a click acts on whichever worker
                // the slot is bound to at click time, resolved through c.Id in Act.
                Card capA = c;
                for (int k = 0; k < SurvivorDefs.CMD_IDS.Length; k++)
                {
                    WorkerCommand cmd = SurvivorDefs.CMD_IDS[k];
                    Button b = SmallBtn(SurvivorDefs.CMD_LABEL[k], () =>
                        Act(capA, w => _sim.CommandWorker(w.Id, cmd)));
                    // Card.Cmd has four slots, so CMD_IDS may have at most four entries.
                    c.Cmd[k] = b;
                    cmdRow.Add(b);
                }

                // 고용 시: 일급·계약 + -1G/+1G/+5G
                c.SalaryRow = BtnRow(c.E);
                c.SalaryRow.style.alignItems = Align.Center;
                c.SalaryLbl = Widgets.Text("", 12, Theme.Gold, true);
                c.SalaryLbl.style.marginRight = StyleKeyword.Auto;
                c.SalaryRow.Add(c.SalaryLbl);
                // Produces the labels "-1G", "+1G" and "+5G"; a plus is prepended only for
                // positive values because negative ints print their own minus.
                int[] deltas = { -1, 1, 5 };
                for (int di = 0; di < deltas.Length; di++)
                {
                    int d = deltas[di];
                    Button db = SmallBtn((d > 0 ? "+" : "") + d + "G",
                        () => Act(capA, w => _sim.SetWorkerSalary(w.Id, w.Salary + d)));
                    db.style.flexGrow = 0;
                    c.SalaryRow.Add(db);
                }
                // Stays hidden until UpdateCard sees a hired worker.
                c.SalaryRow.style.display = DisplayStyle.None;

                // 작업 할당
                c.E.Add(Lbl("작업 할당"));
                VisualElement jobRow = BtnRow(c.E);
                for (int k = 0; k < SurvivorDefs.JOB_IDS.Length; k++)
                {
                    WorkerJob job = SurvivorDefs.JOB_IDS[k];
                    Button b = SmallBtn(SurvivorDefs.JOB_LABEL[k],
                        () => Act(capA, w => _sim.SetWorkerJob(w.Id, job)));
                    // Card.Job also has four slots, so JOB_IDS may have at most four entries.
                    c.Job[k] = b;
                    jobRow.Add(b);
                }

                // 경비·건설우선·해고
                VisualElement bottomRow = BtnRow(c.E);
                // Guard duty sets two things, the Aggressive trait and the AggressiveGuard focus;
                // UpdateCard lights this button only when both hold.
                c.Guard = SmallBtn("경비", () => Act(capA, w =>
                {
                    _sim.SetWorkerTrait(w.Id, Trait.Aggressive);
                    _sim.SetWorkerFocus(w.Id, Focus.AggressiveGuard);
                }));
                c.Guard.style.flexGrow = 0;
                c.Guard.style.color = Theme.Orange;
                if (Tip.I != null) Tip.I.Attach(c.Guard, "거점 방어 경비병으로 배치(호전 + 거점 방어)");
                bottomRow.Add(c.Guard);
                c.Build = SmallBtn("건설우선 OFF", () => Act(capA,
                    w => _sim.SetWorkerHelpBuild(w.Id, !w.HelpBuild ?? true)));
                bottomRow.Add(c.Build);
                c.Dismiss = SmallBtn("해고", () => Act(capA, w => _sim.DismissWorker(w.Id)));
                c.Dismiss.style.flexGrow = 0;
                // Hidden until UpdateCard sees a hired worker.
                c.Dismiss.style.display = DisplayStyle.None;
                bottomRow.Add(c.Dismiss);

                // 성향 (행동 경향)
                c.E.Add(Lbl("성향 (행동 경향)"));
                VisualElement traitRow = BtnRow(c.E);
                for (int k = 0; k < SurvivorDefs.TRAIT_IDS.Length; k++)
                {
                    Trait t = SurvivorDefs.TRAIT_IDS[k];
                    Button b = SmallBtn(SurvivorDefs.TRAIT_LABEL[k],
                        () => Act(capA, w => _sim.SetWorkerTrait(w.Id, t)));
                    if (Tip.I != null) Tip.I.Attach(b, SurvivorDefs.TRAIT_TIP[k]);
                    c.TraitBtn[k] = b;
                    traitRow.Add(b);
                }

                // 초점 (평생 칭호)
                VisualElement focusRow = BtnRow(c.E);
                // Three focus slots whose labels UpdateCard fills from the worker's trait; at
                // click time the slot maps through FocusIds(w.Trait), and slots beyond that array
                // do nothing.
                for (int k = 0; k < 3; k++)
                {
                    int slot = k;
                    Button b = SmallBtn("", () => Act(capA, w =>
                    {
                        Focus[] foci = SurvivorDefs.FocusIds(w.Trait);
                        if (slot < foci.Length) _sim.SetWorkerFocus(w.Id, foci[slot]);
                    }));
                    c.FocusBtn[k] = b;
                    focusRow.Add(b);
                }

                _list.Add(c.E);
                _cards.Add(c);
            }
            return _cards[i];
        }

        private static Label Lbl(string t)
        {
            Label l = Widgets.Text(t, 10, Theme.Accent, true);
            l.style.marginTop = 2;
            l.style.letterSpacing = 1;
            return l;
        }

        private static VisualElement BtnRow(VisualElement parent)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            row.style.marginTop = 2;
            parent.Add(row);
            return row;
        }

        /// <summary>아이콘 + 트랙 + fill(너비=값%) + 값 라벨.</summary>
        private static VisualElement Bar(VisualElement parent, string icon,
            out Label val, out VisualElement row)
        {
            VisualElement r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.style.marginTop = 3;
            Label ico = Widgets.Text(icon, 11, Theme.Text, false);
            ico.style.marginRight = 8;
            r.Add(ico);
            // The bar's fill element is what Bar returns, and SetBar later sizes it as a
            // percentage.
            VisualElement fill = Widgets.Track(r, Theme.Orange);
            val = Widgets.Text("", 11, Theme.Text2, true);
            val.style.minWidth = 34;
            val.style.marginLeft = 8;
            val.style.unityTextAlign = TextAnchor.MiddleRight;
            r.Add(val);
            parent.Add(r);
            row = r;
            return fill;
        }

        /// <summary>명령/할당/해고 행위 공통: 적용한 뒤 변경을 알리고 즉시 갱신한다.</summary>
        private void Act(Card c, Action<WorkerNpc> apply)
        {
            // A negative Id means the slot is unbound, either reset by Open or hidden by Sync, so
            // clicks on it are ignored.
            if (_sim == null || c.Id < 0) return;
            // Looks the worker up by id rather than by index, because the list may have changed
            // since the last Sync; if the worker has gone, the click does nothing.
            WorkerNpc w = WorkerById(c.Id);
            if (w == null) return;
            apply(w);
            OnChange?.Invoke();
            // Repaints immediately so the toggles reflect the change without waiting up to half a
            // second.
            Sync();
        }

        private WorkerNpc WorkerById(int id)
        {
            List<WorkerNpc> ws = _sim.Workers;
            // Linear scan; the first match wins and null means no such worker.
            for (int i = 0; i < ws.Count; i++) if (ws[i].Id == id) return ws[i];
            return null;
        }

        public void Open(Sim.Sim sim)
        {
            // A null sim is ignored and the panel stays closed.
            if (sim == null) return;
            _sim = sim;
            _open = true;
            // A full countdown means the first periodic repaint comes half a second after the
            // immediate Sync below.
            _cd = REFRESH;
            // Resetting the summary caches forces all four summary labels to be rewritten on this
            // Sync.
            _lastPop = _lastCap = _lastHouse = _lastFood = _lastAvg = int.MinValue;
            // 같은 슬롯에 다른 워커가 있을 수 있으니 재연결 키를 비워 강제 재도장
            for (int i = 0; i < _cards.Count; i++) _cards[i].Id = -1;
            Sync();
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        /// <summary>
        /// Keeps _sim and the pooled cards; the next Open unbinds the cards and repaints them.
        /// </summary>
        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            // Countdown example: with dt 0.2, _cd goes 0.5, 0.3, 0.1, then -0.1, so the third tick
            // repaints and _cd is reset to a full 0.5, dropping the overshoot.
            _cd -= dt;
            if (_cd > 0) return;
            _cd = REFRESH;
            // Lets a panel whose _sim is still null pick up the Sim passed to Tick.
            if (_sim == null) _sim = sim;
            Sync();
        }

        private void Sync()
        {
            if (_sim == null) return;
            List<WorkerNpc> workers = _sim.Workers;
            int pop = workers.Count;
            int cap = _sim.ShelterCapacity();
            int houses = _sim.HouseCount();
            int food = _sim.ShelterFood();
            // Average satisfaction is the rounded mean; for example, 70, 55 and 80 give 205 / 3 =
            // 68.33, shown as 68. It stays 0 when there are no workers.
            int avg = 0;
            if (pop > 0)
            {
                float total = 0f;
                for (int i = 0; i < pop; i++) total += workers[i].Satisfaction;
                avg = MathJs.RoundI(total / pop);
            }
            // 문자열 할당은 바뀌었을 때만
            if (_lastPop != pop || _lastCap != cap)
            {
                _lastPop = pop; _lastCap = cap;
                _cnt.text = NumStr.Of(pop) + " / " + NumStr.Of(cap) + "명";
            }
            if (_lastHouse != houses) { _lastHouse = houses; _houses.text = "집 " + NumStr.Of(houses) + "채"; }
            if (_lastFood != food) { _lastFood = food; _food.text = "식량 " + NumStr.Of(food); }
            // With no workers the text is reassigned on every Sync, so it is cleared even though
            // avg stays 0.
            if (_lastAvg != avg || pop == 0)
            {
                _lastAvg = avg;
                _avgSat.text = pop > 0 ? "평균 만족 " + NumStr.Of(avg) + "%" : "";
            }
            bool some = pop > 0;
            _allRow.style.display = some ? DisplayStyle.Flex : DisplayStyle.None;
            _empty.style.display = some ? DisplayStyle.None : DisplayStyle.Flex;
            // CardAt grows the pool as needed before each card is painted.
            for (int i = 0; i < pop; i++) UpdateCard(CardAt(i), workers[i]);
            // Surplus cards are hidden and unbound, so they repaint fully if they are shown again.
            for (int i = pop; i < _cards.Count; i++)
            {
                _cards[i].E.style.display = DisplayStyle.None;
                _cards[i].Id = -1;
            }
        }

        private void UpdateCard(Card c, WorkerNpc w)
        {
            c.E.style.display = DisplayStyle.Flex;
            // A slot that was unbound, or bound to a different worker, sets reuse, which makes
            // every cached section below repaint.
            bool reuse = c.Id != w.Id;
            c.Id = w.Id;

            // 헤더(분류 아이콘 접두)
            if (reuse || !ReferenceEquals(c.LastName, w.Name))
            {
                // Names are compared by reference, so a new string with the same text still
                // triggers a repaint.
                c.LastName = w.Name;
                c.Name.text = SurvivorDefs.SpecIcon(w.Spec) + " " + w.Name;
            }
            // Indexes the aptitude table by the enum's integer value, so every Apt value needs a
            // matching entry.
            AptitudeMeta apt = SimDefs.APTITUDE_META[(int)w.Apt];
            _sb.Clear();
            _sb.Append(apt.Icon).Append(apt.Name).Append(" · ")
               .Append(w.Age).Append("세 · ").Append(SurvivorDefs.PersName(w.Personality));
            // The role text is rebuilt on every Sync but assigned only when it changes; the
            // aptitude description tooltip is updated along with it.
            string roleText = _sb.ToString();
            if (reuse || c.LastRole != roleText)
            {
                c.LastRole = roleText;
                c.Role.text = roleText;
                c.Role.tooltip = apt.Desc;
            }
            string wantsText = "바라는 것: " + _sim.SurvivorWant(w);
            if (reuse || c.LastWants != wantsText) { c.LastWants = wantsText; c.Wants.text = wantsText; }

            // HP and max HP are rounded first, so fractional changes that round to the same value
            // do not repaint.
            int hp = MathJs.RoundI(w.Hp), maxHp = MathJs.RoundI(w.MaxHp);
            if (reuse || c.LastHp != hp || c.LastMaxHp != maxHp)
            {
                c.LastHp = hp; c.LastMaxHp = maxHp;
                c.Hp.text = hp + "/" + maxHp;
            }
            // The state line is the thought, a space, then ThoughtText, or the state key when
            // ThoughtText is empty.
            string st = (string.IsNullOrEmpty(w.Thought) ? "" : w.Thought) + " " +
                        (string.IsNullOrEmpty(w.ThoughtText)
                            ? WorkerStateUtil.ToKey(w.State)
                            : w.ThoughtText);
            if (reuse || c.LastState != st) { c.LastState = st; c.State.text = st; }

            // 욕구 바: 포만=주황, 만족/피로=색 티어
            int hun = Clamp100(w.Hunger);
            if (reuse || c.LastHun != hun)
            {
                c.LastHun = hun;
                SetBar(c.HunFill, c.HunVal, hun, Theme.Orange);
            }
            int sat = Clamp100(w.Satisfaction);
            if (reuse || c.LastSat != sat)
            {
                c.LastSat = sat;
                // Satisfaction tiers: 60 and up is green, 30 to 59 is gold, below 30 is warn; for
                // example, 45 is gold. The tooltip is refreshed only when the rounded value
                // changes.
                SetBar(c.SatFill, c.SatVal, sat,
                       sat >= 60 ? Theme.Green : (sat >= 30 ? Theme.Gold : Theme.Warn));
                UpdateSatTip(c, w, sat);
            }
            int fat = Clamp100(w.Fatigue);
            if (reuse || c.LastFat != fat)
            {
                c.LastFat = fat;
                // Fatigue colours run the other way: 80 and up is warn, 50 to 79 is orange, below
                // 50 is green.
                SetBar(c.FatFill, c.FatVal, fat,
                       fat >= 80 ? Theme.Warn : (fat >= 50 ? Theme.Orange : Theme.Green));
            }

            if (reuse || c.LastCmd != w.Command)
            {
                c.LastCmd = w.Command;
                for (int i = 0; i < c.Cmd.Length; i++)
                    SetOn(c.Cmd[i], SurvivorDefs.CMD_IDS[i] == w.Command);
            }
            // HasHired forces a first paint, since the default false of LastHired would otherwise
            // match an unhired worker and skip it.
            if (reuse || !c.HasHired || c.LastHired != w.Hired)
            {
                c.HasHired = true;
                c.LastHired = w.Hired;
                c.SalaryRow.style.display = w.Hired ? DisplayStyle.Flex : DisplayStyle.None;
                c.Dismiss.style.display = w.Hired ? DisplayStyle.Flex : DisplayStyle.None;
                // Clears the salary cache so the label below repaints whenever hiring status
                // flips.
                c.LastSalary = int.MinValue;
            }
            if (w.Hired)
            {
                // Contract days are rounded, and the salary label is rewritten when either the
                // salary or the rounded days change.
                int contractRound = MathJs.RoundI(w.ContractDays);
                if (c.LastSalary != w.Salary || c.LastContract != contractRound)
                {
                    c.LastSalary = w.Salary;
                    c.LastContract = contractRound;
                    c.SalaryLbl.text = "일급 " + w.Salary + "G · 계약 " + contractRound + "일";
                }
            }
            if (reuse || c.LastJob != w.Job)
            {
                c.LastJob = w.Job;
                for (int i = 0; i < c.Job.Length; i++)
                    SetOn(c.Job[i], SurvivorDefs.JOB_IDS[i] == w.Job);
            }
            // Mirrors the guard button's action: it is on only when both the Aggressive trait and
            // the AggressiveGuard focus are set.
            bool guardOn = w.Trait == Trait.Aggressive && w.LifeFocus == Focus.AggressiveGuard;
            if (reuse || !c.HasGuard || c.LastGuard != guardOn)
            {
                c.HasGuard = true;
                c.LastGuard = guardOn;
                SetOn(c.Guard, guardOn);
            }
            // An unset HelpBuild is shown as OFF.
            bool hb = w.HelpBuild ?? false;
            if (reuse || !c.HasHelpBuild || c.LastHelpBuild != hb)
            {
                c.HasHelpBuild = true;
                c.LastHelpBuild = hb;
                c.Build.text = hb ? "건설우선 ON" : "건설우선 OFF";
                SetOn(c.Build, hb);
            }
            if (reuse || c.LastTrait != w.Trait)
            {
                c.LastTrait = w.Trait;
                for (int i = 0; i < c.TraitBtn.Length; i++)
                    SetOn(c.TraitBtn[i], SurvivorDefs.TRAIT_IDS[i] == w.Trait);
                // 초점 라벨은 성향 그룹에 묶여 있으니 성향이 바뀌면 함께 갱신
                string[] labels = SurvivorDefs.FocusLabels(w.Trait);
                for (int i = 0; i < c.FocusBtn.Length; i++)
                    c.FocusBtn[i].text = i < labels.Length ? labels[i] : "";
                // Setting the -1 sentinel makes the focus block below repaint with the new trait's
                // focus list.
                c.LastFocus = (Focus)(-1);
            }
            Focus? lifeFocus = w.LifeFocus;
            // A missing LifeFocus maps to a -2 sentinel, so "no focus" compares equal to itself
            // and does not repaint every tick, yet differs from the -1 reset after a trait change.
            var focusKey = lifeFocus.HasValue ? lifeFocus.Value : (Focus)(-2);
            if (reuse || c.LastFocus != focusKey)
            {
                c.LastFocus = focusKey;
                Focus[] foci = SurvivorDefs.FocusIds(w.Trait);
                // A focus button is lit only when its slot exists for this trait and equals the
                // worker's life focus.
                for (int i = 0; i < c.FocusBtn.Length; i++)
                    SetOn(c.FocusBtn[i], i < foci.Length && w.LifeFocus.HasValue
                                                          && foci[i] == w.LifeFocus.Value);
            }
        }

        private static int Clamp100(float v)
        {
            // Rounds, then clamps to 0 through 100; for example, 104.6 becomes 100 and -3 becomes
            // 0.
            return Mathf.Max(0, Mathf.Min(100, MathJs.RoundI(v)));
        }

        private static void SetBar(VisualElement fill, Label val, int pct, ImgColor col)
        {
            // Width is a percentage of the track, so pct 0 to 100 maps directly to an
            // empty-to-full bar.
            fill.style.width = Length.Percent(pct);
            fill.style.backgroundColor = col;
            val.text = NumStr.Of(pct) + "%";
        }

        /// <summary>만족도 툴팁: 기여가 큰 항목 2개만.</summary>
        private void UpdateSatTip(Card c, WorkerNpc w, int sat)
        {
            // Shows the two sources with the largest absolute delta, whichever their sign.
            List<SatisfactionSource> srcs = _sim.SatisfactionSources(w);
            _sb.Clear();
            _sb.Append("만족도 ").Append(sat).Append('%');
            int a = -1, b = -1;
            float am = 0f, bm = 0f;
            for (int i = 0; i < srcs.Count; i++)
            {
                float m = Mathf.Abs(srcs[i].Delta);
                // A new maximum pushes the old one into second place. For example, deltas +5, -12,
                // +8 end with a on -12 and b on +8. Zero deltas never pass the strict comparisons,
                // so they are never picked.
                if (m > am) { b = a; bm = am; a = i; am = m; }
                else if (m > bm) { b = i; bm = m; }
            }
            if (a >= 0) { _sb.Append("  ·  "); AppendSrc(srcs[a]); }
            if (b >= 0) { _sb.Append(" · "); AppendSrc(srcs[b]); }
            c.SatRow.tooltip = _sb.ToString();
        }

        private void AppendSrc(SatisfactionSource s)
        {
            // Writes icon, label and the signed rounded delta; zero and positive values get a
            // plus, so -3.6 prints -4 and 0.2 prints +0.
            _sb.Append(s.Icon).Append(s.Label).Append(' ');
            int d = MathJs.RoundI(s.Delta);
            if (d >= 0) _sb.Append('+');
            _sb.Append(d);
        }

        /// <summary>카드 한 명 분량의 재사용 원소들. 같은 슬롯이 다른 워커가 되면
        /// Id 가 달라져 통째로 재도장된다.</summary>
        private sealed class Card
        {
            /// <summary>
            /// -1 means the card is bound to no worker.
            /// </summary>
            public int Id = -1;
            public VisualElement E;
            public Label Name, Role, Hp, State, Wants;
            public VisualElement HunFill, SatFill, FatFill;
            public Label HunVal, SatVal, FatVal;
            public VisualElement SatRow;
            public readonly Button[] Cmd = new Button[4];
            public VisualElement SalaryRow;
            public Label SalaryLbl;
            public readonly Button[] Job = new Button[4];
            public Button Guard, Build;
            public Button Dismiss;
            public readonly Button[] TraitBtn = new Button[3];
            public readonly Button[] FocusBtn = new Button[3];

            /// <summary>
            /// int.MinValue and -1 enum values act as "never painted" sentinels, and the Has flags
            /// do the same job for the bool caches.
            /// </summary>
            public int LastHp = int.MinValue, LastMaxHp = int.MinValue;
            public int LastHun = int.MinValue, LastSat = int.MinValue, LastFat = int.MinValue;
            public string LastName, LastRole, LastWants, LastState;
            public WorkerCommand LastCmd = (WorkerCommand)(-1);
            public WorkerJob LastJob = (WorkerJob)(-1);
            public bool LastHelpBuild, HasHelpBuild;
            public bool LastGuard, HasGuard;
            public Trait LastTrait = (Trait)(-1);
            public Focus LastFocus = (Focus)(-1);
            public bool LastHired, HasHired;
            public int LastSalary = int.MinValue, LastContract = int.MinValue;
        }
    }
}
