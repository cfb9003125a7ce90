using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using FenleZo.Audio;
using FenleZo.Sim;

namespace FenleZo.UI
{
    using Sim = FenleZo.Sim.Sim;

    // 생존자 영입 오퍼. 방문 생존자 무리의 간청 + 받아들이기/거절 카드.
    //   - Tick 마다 Sim.PendingOffer 를 *폴링* — 저장 리줌으로 pending 이 살아난 경우에도 자동으로 뜬다.
    //   - 15초 창, 시간이 다하면 Sim 에 Decline 으로 넘긴다 — 카운트다운을 버튼 옆에 드러내 긴박감이 보이게 한다.
    public sealed class SurvivorOfferPanel : UIPanel, IDecisionPrompt
    {
        /// <summary>
        /// Length of the countdown window in seconds; it also sets the bar scale, since the fill
        /// width is remaining time divided by this value. At 3.75 seconds left the bar is 25% wide.
        /// </summary>
        const float OFFER_SEC = 15f;

        // 오퍼를 받아들이거나 거절·만료했을 때 호출된다.
        public Action OnChange;

        Sim _sim;
        SurvivorOffer _shown;   // 지금 카드가 그리는 오퍼(null = 숨김)
        float _remain;
        /// <summary>
        /// Starts at int.MinValue so the first tick after a rebind always differs from any real
        /// second count and writes the label.
        /// </summary>
        int _lastSec = int.MinValue;      // 캐시 가드 — 1초 단위로만 라벨을 갱신
        /// <summary>
        /// -1 matches neither band 0 nor band 2, so the first tick after a rebind always sets the
        /// fill colour.
        /// </summary>
        int _lastPctBand = -1;            // 25% 밴드 변경 시에만 팔레트 교체
        readonly StringBuilder _sb = new StringBuilder(96);

        Label _title;
        Label _face;
        Label _who;
        Label _plea;
        Label _group;
        Label _count;
        VisualElement _card;
        VisualElement _fill;

        public override int Z => 55;

        // 카드가 떠 있는 동안에만 참여.
        public bool DecisionOpen => _shown != null;
        public int DecisionPriority => Z;
        public DecisionScope DecisionScope => DecisionScope.Game;                  // 게임 월드
        public void DecideYes() => OnAccept();                                     // 받아들이기
        public void DecideNo() => OnDecline();                                     // 거절

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "survivor-offer" };
            Theme.Abs(Root, float.NaN, float.NaN, 14f, 300f);
            Root.style.width = 296f;
            Root.style.maxWidth = Length.Percent(84f);
            Root.style.display = DisplayStyle.None;                    // 평소 보이지 않는다 — 오퍼가 있을 때만 나타남

            _card = new VisualElement();
            Widgets.Window(_card, true);                            // 테두리 강조(Accent)
            Theme.Padding(_card, 12f, 13f, 11f, 13f);     // 상 12 / 좌우 13 / 하 11
            Root.Add(_card);

            // ── 타이틀 줄: [! 아이콘] 생존자가 찾아왔어요 (Accent, 굵게) ──
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.marginBottom = 9f;
            head.Add(Widgets.Text("", 13, Theme.Accent, true));            // 느낌표 아이콘
            _title = Widgets.Text("생존자가 찾아왔어요", 13, Theme.Accent, true);
            _title.style.marginLeft = 6f;
            head.Add(_title);
            _card.Add(head);

            // ── 초상 + 이름/성격/대사 ──
            var personRow = new VisualElement();
            personRow.style.flexDirection = FlexDirection.Row;
            personRow.style.alignItems = Align.FlexStart;
            _card.Add(personRow);

            _face = Widgets.Text("", 38, Theme.Text, false);
            _face.style.width = 46f;
            _face.style.height = 46f;
            _face.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Solid(_face, Theme.CellBg, 0f);                          // 카드 안에서 옅은 면으로 한 칸 떨어져 보인다
            personRow.Add(_face);

            var identity = new VisualElement();
            identity.style.flexGrow = 1f;
            identity.style.marginLeft = 11f;
            personRow.Add(identity);

            _who = Widgets.Text("", 11, Theme.Muted, false);
            _who.style.whiteSpace = WhiteSpace.Normal;
            _who.style.marginBottom = 5f;
            identity.Add(_who);

            _plea = Widgets.Text("", 13, Theme.AnnounceText, false);   // 간청 대사 — 알림 대사(AnnounceText) 계열이지만 기울임으로 "누군가의 말"
            _plea.style.whiteSpace = WhiteSpace.Normal;             // 긴 대사는 카드 폭 안에서 줄바꿈
            _plea.style.unityFontStyleAndWeight = FontStyle.Italic;
            identity.Add(_plea);

            _group = Widgets.Text("", 11, Theme.Accent, true);
            _group.style.whiteSpace = WhiteSpace.Normal;
            _group.style.marginTop = 6f;
            _group.style.display = DisplayStyle.None;
            identity.Add(_group);

            // ── 15초 시계: 트랙 바 ──
            var trackWrap = new VisualElement();
            trackWrap.style.marginTop = 11f;
            _card.Add(trackWrap);
            _fill = Widgets.Track(trackWrap, Theme.Accent, 7f);

            // ── 버튼 줄: [받아들이기] [거절]  오른편에 초 카운트 ──
            var btnRow = new VisualElement();
            btnRow.style.flexDirection = FlexDirection.Row;
            btnRow.style.alignItems = Align.Center;
            btnRow.style.marginTop = 9f;
            _card.Add(btnRow);

            var accept = Widgets.Button(DecisionShortcuts.YesLabel("받아들이기"), OnAccept);    // 라벨에 단축키를 함께 적는다
            accept.style.flexGrow = 1f;                                // 두 버튼이 나란히 남은 폭을 균등하게 나눈다
            Theme.Padding(accept, 9f, 10f);            // 상하 9 / 좌우 10
            Widgets.AccentEdge(accept, null, 3f, true);                // 긍정 선택 — 왼쪽 굵은 띠
            accept.style.color = Theme.Accent;
            btnRow.Add(accept);

            var decline = Widgets.Button(DecisionShortcuts.NoLabel("거절"), OnDecline);
            decline.style.flexGrow = 1f;
            decline.style.marginLeft = 6f;
            Theme.Padding(decline, 9f, 10f);
            Widgets.AccentEdge(decline, Theme.Warn, 3f, true);         // 부정/취소 선택 — 왼쪽 *주황* 굵은 띠
            decline.style.color = Theme.WarnText;
            btnRow.Add(decline);

            _count = Widgets.Text("", 11, Theme.Muted, false);
            _count.style.minWidth = 34f;
            _count.style.marginLeft = 9f;
            btnRow.Add(_count);

            parent.Add(Root);
            DecisionShortcuts.Register(this);
        }

        /// <summary>
        /// Polls the sim every tick instead of waiting for an event, so an offer still pending
        /// after a save is resumed shows up without anyone having to push it.
        /// </summary>
        public override void Tick(Sim sim, float dt)
        {
            // Cached for the button handlers, which run outside Tick and do nothing until a sim
            // has been seen at least once.
            _sim = sim;
            var offer = sim?.PendingOffer;     // 폴링 — 저장 리줌으로 되살아난 pending 도 놓치지 않는다

            if (offer == null)
            {
                // The sim cleared the offer by other means, so the card drops it without declining
                // again.
                if (_shown != null) Hide();
                return;
            }

            // Compares references: a new offer object rebinds the card and restarts the full 15
            // seconds, even if its contents match the old one.
            if (offer != _shown) Show(offer);  // 신규 노크(또는 되살아난 것) — 카드 갱신

            // 15초 카운트다운 — 표시 로컬에서 감소
            _remain = Mathf.Max(0f, _remain - dt);
            // Clamped to 100 so the bar can never overflow its track; _remain is also floored at
            // zero above, so pct stays within 0 to 100.
            float pct = Mathf.Min(100f, _remain / OFFER_SEC * 100f);
            _fill.style.width = Length.Percent(pct);
            // Only two bands are in use. At or below 25% of the window (3.75 seconds) the bar
            // switches to the warning colour.
            int band = pct > 25f ? 0 : 2;  // 25% 이하 — 녹색 → 주황
            if (_lastPctBand != band)
            {
                _lastPctBand = band;
                _fill.style.backgroundColor = band == 0 ? Theme.Accent : Theme.Warn;
            }

            // Rounds up, so the label reads 1 until time is fully spent and never shows 0 while
            // the offer can still be answered.
            int sec = Mathf.CeilToInt(_remain);
            if (_lastSec != sec)                  // 캐시 가드 — 매 틱 라벨 갱신 방지
            {
                _lastSec = sec;
                _count.text = NumStr.Of(sec) + "초";
            }

            // Expiry goes through the same decline path as the button, without the click sound,
            // and hides at once so the decline is only sent one time.
            if (_remain <= 0f)                    // 시계 만료 → 거절로 처리
            {
                sim.DeclineSurvivorOffer();
                OnChange?.Invoke();
                Hide();
            }
        }

        void Show(SurvivorOffer offer)
        {
            _shown = offer;
            var speaker = offer.Speaker;       // 대표 = 노크한 생존자
            _face.text = speaker != null ? SurvivorDefs.PersFace(speaker.Personality) : "";

            _sb.Clear();
            if (speaker != null)
                _sb.Append(speaker.Name).Append(" · ").Append(speaker.Age).Append("세 ")
                   .Append(speaker.Gender == Gender.Female ? "여" : "남").Append(" · ")
                   .Append(SurvivorDefs.PersName(speaker.Personality));
            _who.text = _sb.ToString();        // "이름 · 24세 남 · 성격"
            _plea.text = "“" + offer.Plea + "”";

            // Members is taken to include the speaker. A group of 3 shows "2 companions (3 in
            // total)", and a lone survivor hides the group line.
            int extra = offer.Members.Count - 1;   // 대표 제외 — 둘 이상일 때만 "무리" 구도 노출
            if (extra > 0)
            {
                _sb.Clear();
                _sb.Append("일행 ").Append(extra).Append("명과 함께 왔어요 (총 ").Append(offer.Members.Count).Append("명)");
                _group.text = _sb.ToString();
                _group.style.display = DisplayStyle.Flex;
                _title.text = "생존자 무리가 찾아왔어요";
            }
            else
            {
                _group.style.display = DisplayStyle.None;
                _title.text = "생존자가 찾아왔어요";
            }

            // 카드 리바인드 — 새 카운트다운 시작
            _remain = OFFER_SEC;
            _lastSec = int.MinValue;
            _lastPctBand = -1;
            Root.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Popup);
        }

        void OnAccept()
        {
            // Guards against a double press, or a shortcut arriving after the card is hidden, so
            // the sim is never asked to accept or decline an offer that is not being shown.
            if (_shown == null || _sim == null) return;
            AudioService.PlayUi(UiSfx.Click);
            _sim.AcceptSurvivorOffer();
            OnChange?.Invoke();
            Hide();
        }

        void OnDecline()
        {
            if (_shown == null || _sim == null) return;
            AudioService.PlayUi(UiSfx.Click);
            _sim.DeclineSurvivorOffer();
            OnChange?.Invoke();
            Hide();
        }

        void Hide()
        {
            // Clearing _shown also closes DecisionOpen, so the shortcuts stop routing yes and no
            // to this card.
            _shown = null;
            Root.style.display = DisplayStyle.None;
        }
    }
}
