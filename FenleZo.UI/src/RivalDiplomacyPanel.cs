/*
 * Shows the rival shelters the player has discovered, as cards in a modal overlay. Build creates
 * the overlay once, so it must run before Open or Hide. Open and then Tick, every REFRESH seconds
 * while open, call Sync. Sync filters and orders the shelters by disposition, updates the summary
 * counts and binds each shelter to a pooled card. Each card caches what it last displayed, so
 * UpdateCard and UpdateRelations write labels and styles only when a value changes. A card's focus
 * button passes that shelter's coordinates to OnFocus and then closes the panel.
 */
using System.Collections.Generic;
using System.Text;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    // 라이벌 쉘터와의 관계 관리 패널.
    // 발견한 쉘터 목록을 보여준다. 표시 순서: 적대 → 중립 → 우호, 같은 부류 안에서는 발견 목록 순.
    public sealed class RivalDiplomacyPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between refreshes while open. Open resets the countdown, so the first refresh
        /// driven by Tick comes about half a second after opening.
        /// </summary>
        private const float REFRESH = 0.5f;
        /// <summary>
        /// Arrows indexed by BearingIndex. Index 0 points along +x and each step turns 45 degrees
        /// toward +y, so index 2 (+y) shows the down arrow and index 6 (-y) the up arrow.
        /// </summary>
        private static readonly string[] DIR8 = {"→", "↘", "↓", "↙", "←", "↖", "↑", "↗"};

        // 헤더 부류 요약 — 숫자 바뀔 때만 갱신.
        private int _lastF = -1, _lastN = -1, _lastH = -1;

        // 카드 풀 — 순서 바뀌지 않도록 고정 슬롯.
        private readonly List<Card> _cards = new List<Card>(8);
        // 정렬 임시 리스트.
        private readonly List<RivalShelter> _sorted = new List<RivalShelter>(16);
        /// <summary>
        /// One builder shared by every card; UpdateRelations clears it before building each
        /// relations line.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(96);

        /// <summary>
        /// Lower keys sort first: Hostile is 0, Friendly is 2, and any other disposition, Neutral
        /// included, is 1.
        /// </summary>
        private static int SortKey(RivalDisposition d)
        {
            if (d == RivalDisposition.Hostile) return 0;
            if (d == RivalDisposition.Friendly) return 2;
            return 1; // Neutral
        }

        /// <summary>
        /// One pooled card slot. Id -1 means the slot is bound to no shelter. The Last* fields hold
        /// the values last written to the labels and start at sentinels, so the first UpdateCard
        /// compares them with real data and writes each field.
        /// </summary>
        private sealed class Card
        {
            public VisualElement E;
            public Label Name, Badge, Tier, Power, Dist, TrustVal, Relations;
            public VisualElement TrustFill;
            public Button Focus;
            /// <summary>
            /// Target coordinates for the focus button, rewritten on every UpdateCard so a click
            /// uses the latest position.
            /// </summary>
            public float Fx, Fy;
            public int Id = -1;
            public string LastName;
            public RivalDisposition LastDisp = (RivalDisposition)(-1);
            public int LastTier = int.MinValue;
            public int LastPower = int.MinValue;
            public int LastDist = int.MinValue;
            public int LastDirIdx = -1;
            public int LastTrust = int.MinValue;
            /// <summary>
            /// Hash of the relation list last rendered; UpdateRelations compares against it to
            /// decide whether to rebuild the text.
            /// </summary>
            public int LastRelHash = int.MinValue;
        }

        // ── 상태·값 ──

        private bool _open;
        /// <summary>
        /// Set by Open; Tick only falls back to its own argument when this is still null.
        /// </summary>
        private FenleZo.Sim.Sim _sim;
        /// <summary>
        /// Countdown to the next Sync, reset to REFRESH each time it fires.
        /// </summary>
        private float _cd;

        // 위치 보기 — 월드맵을 해당 쉘터에 비추는 훅.
        public System.Action<float, float> OnFocus;

        // ── UI Toolkit ──

        private VisualElement _scrim, _list, _empty;
        /// <summary>
        /// Written only when the matching _lastF, _lastN or _lastH count changes.
        /// </summary>
        private Label _sumFriendly, _sumNeutral, _sumHostile;

        /// <summary>
        /// The same layer value, 73, is reported both as the panel Z and as the window priority.
        /// </summary>
        public override int Z => 73;
        public int Priority => 73;
        public bool IsOpen => _open;
        /// <summary>
        /// Closing through the window interface only hides the panel. Cached card state and the sim
        /// reference are kept.
        /// </summary>
        public void Close() => Hide();

        /// <summary>
        /// Builds the overlay tree: scrim, scrollable window, header with close button, summary
        /// row, empty-state block and an empty list container. Cards are not created here; CardAt
        /// adds them on demand.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "rd-overlay" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // The target check means only presses on the bare backdrop close the panel. Presses
            // inside the window hit child elements and are ignored.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); });

            var panel = ScrollStyle.Vertical();
            panel.style.width = 560;
            panel.style.maxWidth = Length.Percent(96);
            panel.style.maxHeight = Length.Percent(88);
            Theme.Padding(panel, 10, 10);
            Widgets.Window(panel, ticks: true);
            _scrim.Add(panel);

            // Children go into the scroll view's content container so the whole body scrolls
            // inside the height cap.
            var content = panel.contentContainer;

            // 헤더
            var head = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f), 0);
            Theme.Padding(head, 11, 12);
            head.style.marginBottom = 8;
            var title = Widgets.Text("쉘터 관계", 15, Theme.Text);
            title.style.flexGrow = 1;
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            // With picking ignored, pointer events on the title fall through to the header.
            title.pickingMode = PickingMode.Ignore;
            head.Add(title);
            var close = Widgets.Button("×", () => Hide());
            close.style.width = 26; close.style.height = 26;
            Theme.Padding(close, 0, 0);
            close.style.fontSize = 17;
            head.Add(close);
            content.Add(head);

            // 부류 요약
            var summary = Widgets.Pill(default, 0);
            Theme.Padding(summary, 8, 14);
            summary.style.marginBottom = 8;
            _sumFriendly = Widgets.Text("", 12, Theme.Green);
            _sumNeutral = Widgets.Text("", 12, Theme.Text2);
            _sumNeutral.style.marginLeft = 14;
            _sumHostile = Widgets.Text("", 12, Theme.Warn);
            _sumHostile.style.marginLeft = 14;
            summary.Add(_sumFriendly);
            summary.Add(_sumNeutral);
            summary.Add(_sumHostile);
            content.Add(summary);

            // 빈 상태
            _empty = new VisualElement();
            Theme.Solid(_empty, Theme.Rgba(18, 21, 28, 0.7f), 0);
            Theme.Padding(_empty, 32, 16);
            _empty.style.alignItems = Align.Center;
            var emptyLine1 = Widgets.Text("아직 발견한 다른 쉘터가 없습니다", 13, Theme.Muted2, false);
            emptyLine1.style.whiteSpace = WhiteSpace.Normal;
            emptyLine1.style.unityTextAlign = TextAnchor.MiddleCenter;
            var emptyLine2 = Widgets.Text("멀리 탐험해 다른 거점을 찾아보세요", 11, Theme.Green, false);
            emptyLine2.style.marginTop = 4;
            _empty.Add(emptyLine1);
            _empty.Add(emptyLine2);
            // Starts hidden; Sync decides between the empty block and the list.
            _empty.style.display = DisplayStyle.None;
            content.Add(_empty);

            // 카드 목록 컨테이너
            _list = new VisualElement();
            _list.style.flexDirection = FlexDirection.Column;
            content.Add(_list);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        /// <summary>
        /// Grows the pool until slot i exists and then returns it. New cards are added to _list and
        /// _cards in the same order, so slot index equals on-screen order. Slots are never removed,
        /// only hidden by Sync.
        /// </summary>
        private Card CardAt(int i)
        {
            while (_cards.Count <= i)
            {
                var c = new Card();
                c.E = new VisualElement();
                Theme.Solid(c.E, Theme.RowBg, 0);
                Theme.Padding(c.E, 12, 14);
                c.E.style.marginBottom = 8;

                // 헤더 줄: 이름 + 태도 뱃지
                var headRow = new VisualElement();
                headRow.style.flexDirection = FlexDirection.Row;
                headRow.style.alignItems = Align.Center;
                c.Name = Widgets.Text("", 15, Theme.Text);
                c.Name.style.flexGrow = 1;
                c.Name.style.overflow = Overflow.Hidden;
                headRow.Add(c.Name);
                c.Badge = Widgets.Text("", 12, Theme.Text2);
                Theme.Padding(c.Badge, 4, 12);
                Theme.Radius(c.Badge, 5f);
                headRow.Add(c.Badge);
                c.E.Add(headRow);

                // 규모·전력·거리 줄
                var stats = new VisualElement();
                stats.style.flexDirection = FlexDirection.Row;
                stats.style.flexWrap = Wrap.Wrap;
                stats.style.marginTop = 8;
                c.Tier = Widgets.Text("", 12, Theme.Gold);
                c.Power = Widgets.Text("", 12, Theme.Orange);
                c.Power.style.marginLeft = 12;
                c.Dist = Widgets.Text("", 12, Theme.Text2, false);
                c.Dist.style.marginLeft = 12;
                stats.Add(c.Tier);
                stats.Add(c.Power);
                stats.Add(c.Dist);
                c.E.Add(stats);

                // 신뢰도 줄
                var trustLine = new VisualElement();
                trustLine.style.flexDirection = FlexDirection.Row;
                trustLine.style.justifyContent = Justify.SpaceBetween;
                trustLine.style.marginTop = 8;
                trustLine.style.marginBottom = 4;
                trustLine.Add(Widgets.Text("신뢰도", 12, Theme.Text));
                c.TrustVal = Widgets.Text("", 13, Theme.Gold);
                trustLine.Add(c.TrustVal);
                c.E.Add(trustLine);
                // The returned fill element's width is later set to the trust value as a
                // percentage.
                c.TrustFill = Widgets.Track(c.E, Theme.Gold, 5);

                // 타 쉘터 관계 줄 — 데이터가 바뀔 때만 텍스트 갱신.
                c.Relations = Widgets.Text("", 11, Theme.Muted, false);
                c.Relations.style.whiteSpace = WhiteSpace.Normal;
                c.Relations.style.marginTop = 8;
                c.E.Add(c.Relations);

                // 푸터: 가서 보기
                var footRow = new VisualElement();
                footRow.style.flexDirection = FlexDirection.Row;
                footRow.style.marginTop = 8;
                // The click handler reads cap.Fx and cap.Fy when it runs, so it focuses whatever
                // shelter the slot is bound to at that moment.
                var cap = c;
                c.Focus = Widgets.Button("위치 보기", () =>
                {
                    AudioService.PlayUi(UiSfx.OpenPage);
                    OnFocus?.Invoke(cap.Fx, cap.Fy);
                    Hide();
                });
                Theme.Padding(c.Focus, 8, 14);
                c.Focus.style.fontSize = 12;
                footRow.Add(c.Focus);
                c.E.Add(footRow);

                _list.Add(c.E);
                _cards.Add(c);
            }
            return _cards[i];
        }

        /// <summary>
        /// A null sim is ignored and the panel stays closed. Otherwise it clears the summary caches
        /// and unbinds every card, runs Sync so the content is filled before it becomes visible,
        /// then shows the overlay.
        /// </summary>
        public void Open(FenleZo.Sim.Sim sim)
        {
            if (sim == null) return;
            _sim = sim;
            _open = true;
            _cd = REFRESH;
            _lastF = _lastN = _lastH = -1;
            // Resetting Id forces each card's name to be rewritten. The other cached values are
            // kept and still compared against fresh data.
            for (int i = 0; i < _cards.Count; i++) _cards[i].Id = -1;
            Sync();
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.OpenWindow);
        }

        /// <summary>
        /// Clearing _open stops Tick from refreshing until the next Open.
        /// </summary>
        public void Hide() { _open = false; _scrim.style.display = DisplayStyle.None; }

        /// <summary>
        /// Throttles refreshes. For example, with dt 0.2 the countdown goes 0.5, 0.3, 0.1, -0.1 and
        /// Sync runs on the third tick. The countdown then resets to 0.5, dropping the overshoot.
        /// </summary>
        public override void Tick(FenleZo.Sim.Sim sim, float dt)
        {
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            if (_sim == null) _sim = sim;
            Sync();
        }

        /// <summary>
        /// Rebuilds the sorted list and counts, toggles the empty state and binds cards in order.
        /// It does nothing without a sim.
        /// </summary>
        private void Sync()
        {
            if (_sim == null) return;

            // 발견된 쉘터만 정렬 — 적대→중립→우호, 같은 부류는 목록 순.
            _sorted.Clear();
            var all = _sim.RivalShelters;
            int nF = 0, nN = 0, nH = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var sh = all[i];
                if (!sh.Discovered) continue;
                int key = SortKey(sh.Disposition);
                // 삽입 정렬 — 부류 키로 위치 결정, 같은 키는 기존 순서 유지.
                int ins = _sorted.Count;
                while (ins > 0)
                {
                    int prev = SortKey(_sorted[ins - 1].Disposition);
                    if (prev <= key) break;
                    ins--;
                }
                _sorted.Insert(ins, sh);
                // The counts use the same three-way split as SortKey: Friendly, Hostile,
                // everything else neutral.
                if (sh.Disposition == RivalDisposition.Friendly) nF++;
                else if (sh.Disposition == RivalDisposition.Hostile) nH++;
                else nN++;
            }

            // 부류 요약 — 숫자 바뀔 때만.
            if (_lastF != nF) { _lastF = nF; _sumFriendly.text = "우호 " + NumStr.Of(nF); }
            if (_lastN != nN) { _lastN = nN; _sumNeutral.text = "중립 " + NumStr.Of(nN); }
            if (_lastH != nH) { _lastH = nH; _sumHostile.text = "적대 " + NumStr.Of(nH); }

            int n = _sorted.Count;
            bool any = n > 0;
            // Exactly one of the empty block and the list is visible.
            _empty.style.display = any ? DisplayStyle.None : DisplayStyle.Flex;
            _list.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;

            // The player position is read once, so every card's distance uses the same snapshot.
            float px = _sim.Player.X, py = _sim.Player.Y;
            // Slot i takes the i-th sorted shelter. When the order changes, a slot may be rebound
            // to a different shelter, which UpdateCard detects through Id.
            for (int i = 0; i < n; i++) UpdateCard(CardAt(i), _sorted[i], px, py);
            // Surplus slots are hidden and unbound, so a later reuse rewrites their name.
            for (int i = n; i < _cards.Count; i++)
            {
                _cards[i].E.style.display = DisplayStyle.None;
                _cards[i].Id = -1;
            }
        }

        /// <summary>
        /// Shows the card and refreshes each field only when its rounded or derived value differs
        /// from the cache.
        /// </summary>
        private void UpdateCard(Card c, RivalShelter sh, float px, float py)
        {
            c.E.style.display = DisplayStyle.Flex;
            c.Fx = sh.X; c.Fy = sh.Y;

            // A reference comparison means a new string instance triggers a rewrite even with the
            // same text. A null name is shown as empty.
            if (c.Id != sh.Id || !ReferenceEquals(c.LastName, sh.Name))
            {
                c.Id = sh.Id;
                c.LastName = sh.Name;
                c.Name.text = sh.Name ?? "";
            }
            // Disposition drives the badge text and colours and also the card border colour.
            if (c.LastDisp != sh.Disposition)
            {
                c.LastDisp = sh.Disposition;
                c.Badge.text = RivalPanel.DispositionKo(sh.Disposition);
                c.Badge.style.color = RivalPanel.DispositionColor(sh.Disposition);
                c.Badge.style.backgroundColor = RivalPanel.DispositionBg(sh.Disposition);
                // 카드 테두리 — 적대는 경고색, 우호는 녹색, 중립은 기본 테두리.
                Theme.BorderColor(c.E, sh.Disposition == RivalDisposition.Hostile ? Theme.WithA(Theme.Warn, 0.28f)
                    : sh.Disposition == RivalDisposition.Friendly ? Theme.WithA(Theme.Green, 0.22f) : Theme.Line);
            }
            if (c.LastTier != sh.Tier) { c.LastTier = sh.Tier; c.Tier.text = "규모 T" + NumStr.Of(sh.Tier); }
            // Power is rounded before comparing, so changes smaller than the rounding step do not
            // touch the label.
            int power = MathJs.RoundI(sh.Power);
            if (c.LastPower != power) { c.LastPower = power; c.Power.text = "전력 " + NumStr.Of(power); }

            float dx = sh.X - px, dy = sh.Y - py;
            // Straight-line distance in tiles, rounded. For example, dx 3 and dy 4 give 5 and
            // bearing index 1, so the text reads 5 tiles followed by DIR8[1].
            int dist = MathJs.RoundI(Mathf.Sqrt(dx * dx + dy * dy));
            int di = BearingIndex(dx, dy);
            if (c.LastDist != dist || c.LastDirIdx != di)
            {
                c.LastDist = dist;
                c.LastDirIdx = di;
                c.Dist.text = NumStr.Of(dist) + "타일 " + DIR8[di];
            }

            // Trust is clamped to 0 to 100 so the fill width stays within the track. For example,
            // 123.6 rounds to 124 and clamps to 100, and -3 clamps to 0.
            int trust = Mathf.Max(0, Mathf.Min(100, MathJs.RoundI(sh.Trust)));
            if (c.LastTrust != trust)
            {
                c.LastTrust = trust;
                Color tc = RivalPanel.TrustColor(trust);
                c.TrustVal.text = NumStr.Of(trust) + " / 100";
                c.TrustVal.style.color = tc;
                c.TrustFill.style.width = Length.Percent(trust);
                c.TrustFill.style.backgroundColor = tc;
            }

            UpdateRelations(c, sh.Id);
        }

        /// <summary>
        /// Hashes the shelter's relation list and returns early when the hash matches the cache. An
        /// empty list shows the no-relations text in a muted colour. Otherwise it joins the names
        /// with a filled diamond for Friendly and a hollow one for any other relation.
        /// </summary>
        private void UpdateRelations(Card c, int id)
        {
            var rel = _sim.RivalRelationsOf(id);
            int hash = 17;
            // Each entry mixes its id and relation kind; the int arithmetic wraps silently in the
            // default unchecked context. Names are not hashed, so a rename alone does not rebuild
            // the text.
            for (int i = 0; i < rel.Count; i++) hash = hash * 31 + rel[i].Id * 3 + (int)rel[i].Relation;
            // Folding in the count separates lists of different lengths; an empty list hashes to
            // 17*31+0 = 527.
            hash = hash * 31 + rel.Count;
            if (c.LastRelHash == hash) return;
            c.LastRelHash = hash;

            if (rel.Count == 0)
            {
                c.Relations.text = "특이 관계 없음";
                c.Relations.style.color = Theme.Muted;
                return;
            }
            _sb.Clear();
            for (int i = 0; i < rel.Count; i++)
            {
                if (i > 0) _sb.Append(", ");
                _sb.Append(rel[i].Relation == RivalRelation.Friendly ? "◆" : "◇").Append(rel[i].Name);
            }
            c.Relations.text = _sb.ToString();
            c.Relations.style.color = Theme.Text2;
        }

        /// <summary>
        /// Atan2 returns an angle from -pi to pi. Dividing by pi/4 and rounding gives -4 to 4, and
        /// the double modulo maps negatives into 0 to 7. For example, dx 1 and dy -1 give -1, which
        /// maps to 7; dx -1 and dy 0 give 4. A zero offset gives Atan2 0, so index 0.
        /// </summary>
        public static int BearingIndex(float dx, float dy)
        {
            return (MathJs.RoundI(Mathf.Atan2(dy, dx) / (Mathf.PI / 4f)) % 8 + 8) % 8;
        }
    }
}
