/*
 * Shows a modal trade and diplomacy window for one rival shelter, built once by Build and reused
 * for whichever shelter Open is given. Open stores the Sim and shelter id, resets the change
 * caches and fills the window. Tick then calls Refresh every 0.4 seconds, which looks the shelter
 * up again, hides the window if it is gone, and redraws the header and only the visible tab. Each
 * button handler calls one Sim action, raises OnChange and refreshes at once, while pooled list
 * rows read their current Key at click time.
 */
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 이웃 쉘터(NPC 거점)와의 외교·무역 창.
    ///
    /// 두 개의 탭으로 구성된다:
    ///   탭 0 "무역": 신뢰도 바(0~100) + 보유 골드, 구매(쉘터가 파는 물건; ★ 특산품 안내 포함),
    ///     판매(쉘터가 사는 물건), 펼침식 "가격 제안"(보유 물품을 골라 단가·수량을 정해 ProposeSaleToRival).
    ///   탭 1 "외교": 관계 배지, 조공(50/100/200 G), 동맹 제안(신뢰 70 이상일 때만),
    ///     전쟁 선포(적대가 아닐 때), 공성 시작·화친(적대일 때).
    ///
    /// 창은 포커스 스택(WindowStack)에 등록된다.
    /// </summary>
    public sealed class RivalPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// The -1 value marks the window as closed: Hide sets it, and RefreshProposeForm returns
        /// early while the id is negative.
        /// </summary>
        private int _shelterId = -1;      // 보고 있는 쉘터의 RivalShelter.Id (-1 = 닫힘)
        private bool _open;            // 창이 열려 있는가
        /// <summary>
        /// Open sets this and Hide keeps it. Tick fills it only when it is still null, so the Sim
        /// passed to Open takes precedence over later Tick arguments.
        /// </summary>
        private Sim.Sim _sim;              // 마지막 Tick/Open의 시뮬 참조(버튼 핸들러용)
        /// <summary>
        /// Seconds left until the next timed refresh. Open sets it to REFRESH, so the first timed
        /// refresh comes one full interval after the immediate fill.
        /// </summary>
        private float _cd;              // 갱신 카운트다운
        /// <summary>
        /// This is the refresh interval in seconds. At about 60 frames per second (dt near 0.0167),
        /// it means one refresh roughly every 24 frames.
        /// </summary>
        private const float REFRESH = 0.4f;

        // 조공 금액 세 단계 (클릭하면 해당 골드를 그대로 바친다)
        private static readonly int[] TRIBUTE_AMOUNTS = { 50, 100, 200 };

        /// <summary>거래·외교 행동으로 상태가 바뀌면 호출된다.</summary>
        public System.Action OnChange;

        // ─── 탭 상태 ───
        private int _tab;              // 현재 탭 (0 = 무역, 1 = 외교)
        /// <summary>
        /// Tab switches and hostility leave this flag alone. Only the toggle bar, Open and Hide
        /// change it, so the section returns in the same state after switching back.
        /// </summary>
        private bool _proposeOpen;     // 가격 제안 접이식 열림 여부
        /// <summary>
        /// Null means no item is chosen, which hides the form. It is cleared on deselect, on an
        /// accepted proposal, on a tab change, on collapse, and by Open and Hide.
        /// </summary>
        private string _proposeSelKey; // 가격 제안에서 선택된 아이템 키
        /// <summary>
        /// Every writer keeps this at 1 or more. It is reseeded from the shelter's fair price
        /// whenever a different item row is picked.
        /// </summary>
        private int _propPrice = 1;    // 가격 제안 단가 (설정된 값)
        /// <summary>
        /// The stepper, the quick buttons, RefreshProposeForm and OnPropose each clamp this to the
        /// range 1 to MaxPropQty.
        /// </summary>
        private int _propQty = 1;      // 가격 제안 수량 (설정된 값)
        /// <summary>
        /// OnPropose sets this, and any selection click, collapse, tab change, Open or Hide clears
        /// it. A result therefore stays only until the player does something else with the form.
        /// </summary>
        private bool _resultShown;       // 제안 결과 표시 중인가
        private bool _resultAccepted;    // 제안 수락 여부
        private string _resultMsg;      // 제안 결과 메시지
        /// <summary>
        /// This is the fair price returned with the last result. RefreshProposeForm shows it only
        /// for a rejection where the value is above zero.
        /// </summary>
        private int _resultFair;        // 제안 적정가

        /// <summary>
        /// RefreshInfo compares this with sh.Name. Open sets it back to null so the next shelter's
        /// name gets written.
        /// </summary>
        private string _lastName;       // 쉘터 이름 캐시

        // ─── 캐시된 참조 ───
        private VisualElement _scrim;      // 전체 화면 스크림(모달 배경)
        private Label _headTitle;       // 창 제목(쉘터 이름)

        // ─── 쉘터 정보 헤더 ───
        private Label _infoName;        // 이름
        private Label _infoDisp;        // 관계 배지 (우호/중립/적대)
        private Label _infoTier;        // 규모 T
        private Label _infoPower;       // 전력
        private Label _infoSpec;        // 특산품
        private Label _infoHpLabel;     // 체력 라벨
        private VisualElement _infoHpWrap;    // 체력 바 감싸개 (체력이 꽉 찼으면 숨김)
        private VisualElement _infoHpFill;    // 체력 채움

        // ─── 탭 ───
        private CategoryTabs _tabs;         // 두 탭 바 (무역 / 외교)
        private VisualElement _tradeBody;     // '무역' 탭 본문
        private VisualElement _diploBody;     // '외교' 탭 본문

        // ─── 무역 탭 상단 ───
        private Label _trustVal;        // 신뢰도 수치
        private Label _goldLbl;         // 보유 골드
        private VisualElement _trustFill;       // 신뢰도 바 채움(폭·색 갱신)

        // ─── 무역 탭 본문 ───
        private VisualElement _warBlock;        // 적대 상태 안내(무역 불가)
        private VisualElement _shopSec;         // '구매' 절 제목(적대면 숨김)
        private VisualElement _shopEmpty;       // 판매 물품 없음 안내
        private VisualElement _shopList;        // 판매 물품 목록 컨테이너
        private VisualElement _sellSec;         // '판매' 절 제목(적대면 숨김)
        private VisualElement _sellEmpty;       // 구매 의사 있는 물품 없음 안내
        private VisualElement _sellList;        // 판매 물품 목록 컨테이너

        // ─── 무역 탭의 가격 제안 접이식 ───
        private VisualElement _proposeToggle;   // 접이식 머리(클릭해서 펼침)
        private VisualElement _proposeBody;     // 접이식 본문
        private VisualElement _propItemList;    // 제안할 물품 목록

        // ─── 무역 탭의 가격 제안 폼(수량·단가 제시 + 결과) ───
        private VisualElement _propForm;        // 가격 제안 폼 감싸개
        private VisualElement _propEmpty;       // 제안할 물품 없음 안내
        private Label _proposeArrow;    // 접이식 펼침 방향(▼/▲)
        private Label _propFormTitle;   // 폼 제목(선택한 물품 이름)
        private Label _propFairHint;    // 적정가 힌트 라벨
        private Label _propPriceLbl;    // 제안 단가(수치)
        private Label _propQtyLbl;      // 제안 수량(수치)
        private Label _propResult;      // 결과 메시지
        private Label _propResultFair;  // 적정가 표시(거절 시)
        private Label _propResultWarn;  // 재요청 경고
        private VisualElement _propResultBox;   // 결과 메시지 감싸개
        private Button _propSubmit;     // 제안하기 버튼

        // ─── 외교 탭 ───
        private VisualElement _allianceBadge;   // 동맹 관계 안내(우호일 때)
        private Label _dispBadge;       // 현재 관계 배지
        private Label _tributeSecLbl;   // 조공 절 제목
        private VisualElement _tributeSec;      // 조공 섹션
        /// <summary>
        /// Indexed in step with TRIBUTE_AMOUNTS. BuildDiploTab fills it, and RefreshDiplo locks or
        /// unlocks each button by its own amount.
        /// </summary>
        private readonly Button[] _tributeBtns = new Button[TRIBUTE_AMOUNTS.Length]; // 조공 금액 버튼들(잠김/풀림 갱신)
        private Label _allianceSecLbl;  // 동맹 제안 절 제목
        private VisualElement _allianceRow;     // 동맹 제안 행(우호/적대면 숨김)
        private Button _allianceBtn;    // 동맹 제안 버튼(신뢰 70에 잠김/풀림)
        private Label _allianceHint;    // 동맹 조건 안내(신뢰 부족 사유)
        private VisualElement _warnBox;         // 전쟁 가능 경고
        private VisualElement _actionRow;       // 전쟁/공성/화친 버튼 행
        private Button _warBtn;         // 전쟁 선포 버튼(적대 아님→보임)
        private Button _siegeBtn;       // 공성 시작 버튼(적대→보임)
        private Button _peaceBtn;       // 화친 버튼(적대→보임)

        // ─── 캐시(이전 갱신 값 — 바뀔 때만 다시 쓴다) ───
        private int _lastGold = int.MinValue;
        private int _lastTrust = int.MinValue;
        private int _lastTier = int.MinValue;
        private int _lastPower = int.MinValue;
        private int _lastHp = int.MinValue;
        private int _lastMaxHp = int.MinValue;
        /// <summary>
        /// The -1 cast means "nothing shown yet", so RefreshInfo repaints the disposition badge on
        /// its first pass after Open.
        /// </summary>
        private RivalDisposition _lastDisp = (RivalDisposition)(-1);

        // ─── 목록(풀) ───
        private readonly List<ShopRow> _shopRows = new List<ShopRow>(8);   // 판매 행 풀(구매)
        private readonly List<SellRow> _sellRows = new List<SellRow>(8);   // 판매 행 풀(판매)
        private readonly List<PropRow> _propRows = new List<PropRow>(24);  // 가격 제안 행 풀
        /// <summary>
        /// CollectPlayerItems rebuilds this list on each refresh of the open proposal section.
        /// Entry i matches _itemQty[i] and the i-th PropRow.
        /// </summary>
        private readonly List<string> _itemKeys = new List<string>(64);   // 보유 물품 키(쉘터 매입 여부 순)
        private readonly List<int> _itemQty = new List<int>(64);      // _itemKeys 보유량(같은 인덱스)
        /// <summary>
        /// This map is also the "still held" test for the selected item in RefreshProposeForm and
        /// the quantity cap in MaxPropQty. Both therefore see the totals from the most recent
        /// collection, not live inventory.
        /// </summary>
        private readonly Dictionary<string, int> _itemMap = new Dictionary<string, int>(64);    // 합친 보유량(물품 키 → 보유량, 매번 새로 짓는다)
        /// <summary>
        /// LookupLabel fills this per-shelter cache and Open empties it, because names and icons
        /// come from the current shelter's offers.
        /// </summary>
        private readonly Dictionary<string, string> _labelName = new Dictionary<string, string>(32);    // 물품 이름 캐시(쉘터 거래 목록에서 채움)
        private readonly Dictionary<string, string> _labelIcon = new Dictionary<string, string>(32);    // 물품 아이콘 캐시(쉘터 거래 목록에서 채움)

        public override int Z => 73;
        public int Priority => 73;
        public bool IsOpen => _open;

        /// <summary>ESC → Hide()로 닫힌다(IUIWindow.Close).</summary>
        public void Close() => Hide();

        /// <summary>
        /// Builds the element tree once: a full-screen scrim holding a scrolling window with the
        /// header, info block, tab bar and both tab bodies. The scrim starts hidden and becomes
        /// Root, and the window then registers with WindowStack.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "rival-panel" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            // Hidden until Open switches it to Flex.
            _scrim.style.display = DisplayStyle.None;
            // Position picking lets the scrim itself receive pointer presses, which the
            // outside-click handler below relies on.
            _scrim.pickingMode = PickingMode.Position;
            // 창 바깥(스크림) 클릭 → 닫힘
            _scrim.RegisterCallback<PointerDownEvent>((evt =>
            {
                // The target is the scrim only when the press lands on the dimmed area itself, not
                // on the window or any of its children. Clicks inside the window therefore do not
                // close it.
                if (evt.target == _scrim)
                    Hide();
            }));

            // ── 본체(창) ──
            // 콘텐츠(헤더+안내+탭 본문)가 화면에 다 들어가지 않으면 스크롤되도록 스크롤 패널로 감싼다.
            var panel = ScrollStyle.Vertical();
            panel.style.width = 560;
            panel.style.maxWidth = Length.Percent(96);   // 좁은 화면에서 옆으로 삐져나가지 않게
            panel.style.maxHeight = Length.Percent(88);  // 콘텐츠가 많으면 스크롤
            Theme.Padding(panel, 9f, 9f);
            Widgets.Window(panel, true);
            _scrim.Add(panel);

            // Header, info, tabs and bodies all go into the scroll view's content container, so
            // they scroll as one column.
            var col = panel.contentContainer;

            BuildHead(col);
            BuildInfo(col);

            // ── 탭 ── [무역][외교]
            _tabs = new CategoryTabs(new[] { "무역", "외교" }, OnTabSelect);
            // Each tab button grows to an equal share of the bar. Only the first one gets a right
            // margin, which leaves a single 6-pixel gap between the two.
            for (int i = 0; i < _tabs.Root.childCount; i++)   // 균등 배분 + 간격
            {
                _tabs.Root[i].style.flexGrow = 1;
                _tabs.Root[i].style.marginRight = i == 0 ? 6 : 0;
            }
            _tabs.Root.style.marginTop = 6;
            _tabs.Root.style.marginBottom = 6;
            col.Add(_tabs.Root);

            // 탭 본문 컨테이너 — 선택된 쪽만 보인다(OnTabSelect가 토글).
            _tradeBody = Column(col);
            _diploBody = Column(col);

            BuildTradeTab(_tradeBody);
            BuildDiploTab(_diploBody);

            // The scrim, not the inner window, is Root and is the element added to the parent.
            // Showing or hiding it covers the whole modal.
            Root = _scrim;
            parent.Add(_scrim);

            // 모달 창 → 포커스 스택에 등록한다.
            WindowStack.Register(this);
        }

        /// <summary>열(column) 방향 컨테이너를 만들어 parent에 붙인다.</summary>
        private static VisualElement Column(VisualElement parent)
        {
            var el = new VisualElement();
            el.style.flexDirection = FlexDirection.Column;
            parent.Add(el);
            return el;
        }

        // ─────────────────────────────────────────
        //  창 머리 — 창 제목 + 닫기
        // ─────────────────────────────────────────
        private void BuildHead(VisualElement box)
        {
            var head = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f));
            Theme.Padding(head, 10f, 12f);
            head.style.marginBottom = 8;

            _headTitle = Widgets.Text("", 15, Theme.Text, true);
            // The title grows to fill the bar, which pushes the close button to the right edge.
            _headTitle.style.flexGrow = 1;
            _headTitle.style.unityTextAlign = TextAnchor.MiddleCenter;
            _headTitle.pickingMode = PickingMode.Ignore;
            head.Add(_headTitle);

            // The close button calls Hide directly, the same path used by ESC and by clicks on the
            // scrim.
            var closeBtn = Widgets.Button("×", Hide);
            closeBtn.style.width = 24; closeBtn.style.height = 24;
            Theme.Padding(closeBtn, 0f, 0f);
            closeBtn.style.fontSize = 17;
            head.Add(closeBtn);

            box.Add(head);
        }

        // ─────────────────────────────────────────
        //  쉘터 정보 — 이름 / 관계 배지 / 규모·전력 / 특산품 / 체력 바
        // ─────────────────────────────────────────
        private void BuildInfo(VisualElement box)
        {
            // The info labels start empty. RefreshInfo fills them and rewrites only those whose
            // values changed.
            var info = new VisualElement();
            Theme.Solid(info, Theme.RowBg);
            Theme.Padding(info, 10f, 14f);
            info.style.marginBottom = 2;
            box.Add(info);

            // 쉘터 이름 + 관계 배지
            var topRow = new VisualElement();
            topRow.style.flexDirection = FlexDirection.Row;
            topRow.style.alignItems = Align.Center;

            _infoName = Widgets.Text("", 15, Theme.Text, true);
            _infoDisp = Widgets.Text("", 12, Theme.Text2);
            _infoDisp.style.marginLeft = 8;

            topRow.Add(_infoName);
            topRow.Add(_infoDisp);
            info.Add(topRow);

            // 규모 / 전력
            var statRow = new VisualElement();
            statRow.style.flexDirection = FlexDirection.Row;
            statRow.style.marginTop = 4;

            _infoTier = Widgets.Text("", 12, Theme.Muted);
            _infoPower = Widgets.Text("", 12, Theme.Muted);
            _infoPower.style.marginLeft = 10;

            statRow.Add(_infoTier);
            statRow.Add(_infoPower);
            info.Add(statRow);

            // 특산품(있으면)
            _infoSpec = Widgets.Text("", 12, Theme.Gold, true);
            _infoSpec.style.marginTop = 2;
            info.Add(_infoSpec);

            // 체력 바(체력이 꽉 찼으면 통째로 숨김)
            _infoHpWrap = new VisualElement();
            _infoHpWrap.style.marginTop = 4;

            _infoHpLabel = Widgets.Text("", 10, Theme.Muted);
            _infoHpLabel.style.marginBottom = 2;
            _infoHpWrap.Add(_infoHpLabel);

            // RefreshInfo sets the returned element's width as a percentage of current over
            // maximum HP.
            _infoHpFill = Widgets.Track(_infoHpWrap, Theme.Warn, 8f);
            info.Add(_infoHpWrap);
        }

        // ─────────────────────────────────────────
        //  무역 탭 — 신뢰도 / 골드 / 구매 / 판매 / 가격 제안
        // ─────────────────────────────────────────
        private void BuildTradeTab(VisualElement body)
        {
            // ── 신뢰도 행 ──
            var trustBox = new VisualElement();
            Theme.Solid(trustBox, Theme.RowBg);
            Theme.Padding(trustBox, 8f, 14f);
            trustBox.style.marginBottom = 6;

            var trustRow = new VisualElement();
            trustRow.style.flexDirection = FlexDirection.Row;
            trustRow.style.justifyContent = Justify.SpaceBetween;
            trustRow.style.marginBottom = 5;

            trustRow.Add(Widgets.Text("신뢰도", 12, Theme.Text, true));
            _trustVal = Widgets.Text("", 13, Theme.Gold, true);
            trustRow.Add(_trustVal);
            trustBox.Add(trustRow);

            // 신뢰도 바(단색 채움 갱신 — 너비·색)
            _trustFill = Widgets.Track(trustBox, Theme.Gold, 6f);
            body.Add(trustBox);

            // ── 골드 행 ──
            var goldBox = Widgets.Pill();
            Theme.Padding(goldBox, 8f, 14f);
            goldBox.style.marginBottom = 6;

            _goldLbl = Widgets.Text("", 13, Theme.Gold, true);
            goldBox.Add(_goldLbl);
            body.Add(goldBox);

            // ── 적대 상태 경고 블록(평소엔 숨김) ──
            _warBlock = new VisualElement();
            Theme.Solid(_warBlock, Theme.Rgba(60, 20, 30, 0.75f));
            Theme.BorderColor(_warBlock, Theme.WithA(Theme.Warn, 0.35f));
            Theme.Padding(_warBlock, 18, 14);
            _warBlock.style.marginBottom = 6;
            _warBlock.style.alignItems = Align.Center;

            var warLbl = Widgets.Text("전쟁 중 — 무역할 수 없습니다", 13, Theme.Rgb(0xF7CCD6), true);
            warLbl.style.whiteSpace = WhiteSpace.Normal;
            warLbl.style.unityTextAlign = TextAnchor.MiddleCenter;

            var warSub = Widgets.Text("외교 탭에서 화친 후 무역이 가능합니다", 12, Theme.Muted);
            warSub.style.whiteSpace = WhiteSpace.Normal;
            warSub.style.marginTop = 4;
            warSub.style.unityTextAlign = TextAnchor.MiddleCenter;

            _warBlock.Add(warLbl);
            _warBlock.Add(warSub);
            _warBlock.style.display = DisplayStyle.None;
            body.Add(_warBlock);

            // ── 구매(쉘터 판매) ──
            _shopSec = Widgets.Section("구매 (쉘터가 팝니다)");
            body.Add(_shopSec);

            // The empty notices start hidden. RefreshTrade shows each one only when its offer list
            // has no entries.
            _shopEmpty = Empty("판매 중인 상품이 없습니다");
            body.Add(_shopEmpty);

            // ShopRowAt appends pooled rows to this column in index order.
            _shopList = Column(body);

            // ── 판매(쉘터가 구매) ──
            _sellSec = Widgets.Section("판매 (쉘터가 삽니다)");
            _sellSec.style.marginTop = 4;
            body.Add(_sellSec);

            _sellEmpty = Empty("쉘터가 구매 의사를 보이는 상품이 없습니다");
            body.Add(_sellEmpty);

            _sellList = Column(body);

            // ── 가격 제안(접이식) — 적대면 RefreshPropose가 잠근다
            var proposeBarLbl = Widgets.Section("가격 제안");
            proposeBarLbl.style.marginTop = 4;
            body.Add(proposeBarLbl);

            BuildProposeSection(body);
        }

        /// <summary>"표시할 물품이 없습니다" 안내 한 줄(판매/구매 목록이 비었을 때 보임).</summary>
        private static VisualElement Empty(string text)
        {
            // The notice is created hidden, so callers only ever need to switch it on.
            var el = Widgets.Text(text, 12, Theme.Muted2);
            el.style.whiteSpace = WhiteSpace.Normal;
            el.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Padding(el, 18, 14);
            Theme.Solid(el, Theme.Rgba(18, 21, 28, 0.7f));
            el.style.marginBottom = 5;
            el.style.display = DisplayStyle.None;
            return el;
        }

        // ─────────────────────────────────────────
        //  가격 제안 — 보유 물품 행을 눌러 고른 뒤 단가·수량을 정해 제안
        // ─────────────────────────────────────────

        /// <summary>"가격 제안" 접이식: 머리(클릭해서 펼침) + 본문(보유 물품 행 목록 → 선택되면 폼 노출).</summary>
        private void BuildProposeSection(VisualElement body)
        {
            // 접이식 토글 바
            _proposeToggle = Widgets.Pill();
            Theme.Padding(_proposeToggle, 9f, 14f);
            _proposeToggle.style.marginBottom = 5;
            Widgets.AttachHover(_proposeToggle, Theme.RowBgHover);

            var toggleLbl = Widgets.Text("다른 물건 팔기 · 가격 제안", 13, Theme.Text, true);
            // The labels ignore picking, so the bar itself is the target of a press anywhere on
            // it.
            toggleLbl.pickingMode = PickingMode.Ignore;
            _proposeToggle.Add(toggleLbl);

            _proposeArrow = Widgets.Text("▼", 11, Theme.Muted);
            _proposeArrow.style.marginLeft = StyleKeyword.Auto;
            _proposeArrow.pickingMode = PickingMode.Ignore;
            _proposeToggle.Add(_proposeArrow);

            _proposeToggle.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button toggles. Collapsing also drops the selection and any
                // shown result, so reopening starts with the form hidden.
                if (e.button != 0) return;
                AudioService.PlayUi(UiSfx.Toggle);
                _proposeOpen = !_proposeOpen;
                if (!_proposeOpen)
                {
                    _proposeSelKey = null;
                    _resultShown = false;
                }
                // Refresh redraws the arrow and shows or hides the body through RefreshPropose.
                // StopPropagation keeps the press from travelling further up to ancestor handlers.
                Refresh();
                e.StopPropagation();
            });
            body.Add(_proposeToggle);

            // 접이식 본문
            _proposeBody = Column(body);
            _proposeBody.style.display = DisplayStyle.None;

            _propEmpty = Empty("보유한 아이템이 없습니다");
            _proposeBody.Add(_propEmpty);

            // PropRowAt appends pooled item rows here, so the list sits above the form built next.
            _propItemList = Column(_proposeBody);

            BuildProposeForm(_proposeBody);
        }

        /// <summary>가격 제안 폼(기본 숨김). 아이템을 고르면 보임 — 이름·적정가 힌트·단가/수량 조절·제안하기 버튼.</summary>
        private void BuildProposeForm(VisualElement parent)
        {
            // The form stays hidden until RefreshProposeForm finds a selected item that is still
            // in the last collection.
            _propForm = new VisualElement();
            Theme.Solid(_propForm, Theme.Rgba(22, 24, 29, 0.95f));
            Theme.BorderColor(_propForm, Theme.WithA(Theme.Gold, 0.25f));
            Theme.Padding(_propForm, 12, 14);
            _propForm.style.marginTop = 4;
            _propForm.style.display = DisplayStyle.None;
            parent.Add(_propForm);

            _propFormTitle = Widgets.Text("", 12, Theme.Gold, true);
            _propForm.Add(_propFormTitle);

            _propFairHint = Widgets.Text("", 11, Theme.Muted);
            _propFairHint.style.whiteSpace = WhiteSpace.Normal;
            _propFairHint.style.marginTop = 4;
            _propForm.Add(_propFairHint);

            // 단가 조절 행
            _propPriceLbl = Stepper(_propForm, "제안 가격 (G):", d =>
            {
                // The price has a floor of 1 and no ceiling. For example, a price of 5 with −10
                // gives Max(1, −5) = 1.
                _propPrice = Mathf.Max(1, _propPrice + d);
                // Only the form is redrawn, not the whole panel, so the cap comes from the
                // _itemMap of the last collection.
                RefreshProposeForm();
            });

            // 수량 조절 행 (1~보유량)
            _propQtyLbl = Stepper(_propForm, "수량:", d =>
            {
                // The quantity is clamped to the range 1 to the held amount. With 7 held and 3
                // chosen, +10 gives Min(7, 13) = 7 and −10 gives Max(1, −7) = 1.
                _propQty = Mathf.Max(1, Mathf.Min(MaxPropQty(), _propQty + d));
                RefreshProposeForm();
            }, extra: row =>
            {
                // These buttons jump straight to 1 or to the full held amount. Like the steppers,
                // they redraw only the form.
                var btn1 = Quick(row, "1개", () => { _propQty = 1; RefreshProposeForm(); });
                var allBtn = Quick(row, "전량", () => { _propQty = Mathf.Max(1, MaxPropQty()); RefreshProposeForm(); });
                btn1.style.marginLeft = 8;
                allBtn.style.marginLeft = 4;
            });

            // 제안하기 버튼
            _propSubmit = Widgets.Button("제안하기", OnPropose);
            _propSubmit.style.marginTop = 10;
            Theme.Padding(_propSubmit, 10f, 10f);
            _propSubmit.style.backgroundColor = Theme.Rgba(90, 60, 20, 0.9f);
            Theme.BorderColor(_propSubmit, Theme.WithA(Theme.Accent, 0.4f));
            _propSubmit.style.color = Theme.Rgb(0xFFF5E0);
            _propForm.Add(_propSubmit);

            // 결과 메시지 감싸개 + 결과/적정가/경고 라벨
            _propResultBox = new VisualElement();
            Theme.Solid(_propResultBox, Theme.Rgba(70, 20, 30, 0.85f)); // 수락 여부에 따라 RefreshProposeForm이 다시 칠한다
            Theme.Padding(_propResultBox, 9, 14);
            _propResultBox.style.marginTop = 8;
            _propResultBox.style.display = DisplayStyle.None;

            _propResult = Widgets.Text("", 12, Theme.Text, true);
            _propResult.style.whiteSpace = WhiteSpace.Normal;
            _propResultBox.Add(_propResult);

            _propResultFair = Widgets.Text("", 11, Theme.Muted);
            _propResultFair.style.marginTop = 4;
            _propResultBox.Add(_propResultFair);

            // The warning text is fixed. RefreshProposeForm shows it together with the fair-price
            // line, and only for a rejection that came with a fair price.
            _propResultWarn = Widgets.Text("재요청을 반복하면 신뢰가 떨어집니다", 11, Theme.Rgb(0xFFCA7A), true);
            _propResultWarn.style.whiteSpace = WhiteSpace.Normal;
            _propResultWarn.style.marginTop = 6;
            _propResultBox.Add(_propResultWarn);

            _propForm.Add(_propResultBox);
        }

        /// <summary>수치 표시기 + 양쪽 −/+ 버튼. onDelta는 −10/−1/+1/+10. extra로 행 끝에 추가 버튼을 둔다.</summary>
        private Label Stepper(VisualElement parent, string label, System.Action<int> onDelta, System.Action<VisualElement> extra = null)
        {
            // The row wraps, so the extra quick buttons drop to a new line when the window is
            // narrow.
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexWrap = Wrap.Wrap;
            row.style.marginTop = 10;
            parent.Add(row);

            var lbl = Widgets.Text(label, 12, Theme.Muted);
            lbl.style.marginRight = 8;
            row.Add(lbl);

            // Each button only passes a fixed delta to onDelta; the caller owns clamping and
            // redrawing.
            var minus10 = MiniBtn(row, "−10", () => onDelta(-10));
            MiniBtn(row, "−", () => onDelta(-1));
            // The caller keeps this label as _propPriceLbl or _propQtyLbl. Its initial text
            // matches the fields' starting value of 1.
            var valLbl = Widgets.Text("1", 14, Theme.Gold, true);
            valLbl.style.minWidth = 58;
            valLbl.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Solid(valLbl, Theme.Rgba(0, 0, 0, 0.3f), 6);
            Theme.Padding(valLbl, 4f, 6f);
            Theme.Margin(valLbl, 0, 4, 0, 4);
            row.Add(valLbl);
            var plus1 = MiniBtn(row, "+", () => onDelta(1));
            MiniBtn(row, "+10", () => onDelta(10));
            minus10.style.marginRight = 4;
            plus1.style.marginRight = 4;

            // extra runs after the +10 button is added, so whatever it builds lands at the end of
            // the row.
            extra?.Invoke(row);
            return valLbl;
        }

        private static Button MiniBtn(VisualElement parent, string text, System.Action onClick)
        {
            // The wrapper plays the toggle sound before running the action, so callers do not play
            // it themselves.
            var b = Widgets.Button(text, () => { AudioService.PlayUi(UiSfx.Toggle); onClick(); });
            b.style.minWidth = 26; b.style.height = 26;
            Theme.Padding(b, 0f, 6f);
            b.style.fontSize = 13;
            parent.Add(b);
            return b;
        }

        private static Button Quick(VisualElement parent, string text, System.Action onClick)
        {
            // Same sound-then-action wrapper as MiniBtn, with wider padding and smaller text for
            // the quick buttons.
            var b = Widgets.Button(text, () => { AudioService.PlayUi(UiSfx.Toggle); onClick(); });
            Theme.Padding(b, 4f, 10f);
            b.style.fontSize = 11;
            parent.Add(b);
            return b;
        }

        // ─────────────────────────────────────────
        //  외교 탭 — 동맹 배지 / 현재 관계 / 조공 / 동맹 제안 / 전쟁 선포·공성·화친
        // ─────────────────────────────────────────
        private void BuildDiploTab(VisualElement body)
        {
            // ── 동맹 배지(우호일 때만 보임) ──
            _allianceBadge = Widgets.Pill(Theme.Rgba(30, 70, 40, 0.85f), 0f);
            Theme.BorderColor(_allianceBadge, Theme.WithA(Theme.Green, 0.4f));
            Theme.Padding(_allianceBadge, 10, 14);
            _allianceBadge.style.marginBottom = 6;
            _allianceBadge.Add(Widgets.Text("동맹 관계 — 유리한 가격·습격 없음", 13, Theme.Rgb(0xB6FFBF), true));
            _allianceBadge.style.display = DisplayStyle.None;
            body.Add(_allianceBadge);

            // ── 현재 관계 표시 ──
            var dispRow = Widgets.Pill();
            Theme.Padding(dispRow, 12, 14);
            dispRow.style.marginBottom = 6;

            dispRow.Add(Widgets.Text("현재 관계: ", 13, Theme.Text));

            _dispBadge = Widgets.Text("", 12, Theme.Text2, true);
            // 글씨색·배경색은 관계마다 바뀌므로 RefreshDiplo에서 칠한다.
            Theme.Padding(_dispBadge, 3, 10);
            Theme.Radius(_dispBadge, 5);
            _dispBadge.style.marginLeft = 6;

            dispRow.Add(_dispBadge);
            body.Add(dispRow);

            // ── 기본 안내 ──
            var hintLbl = Widgets.Text(
                "상대 거점의 코어(모닥불)를 파괴하면 내 거점으로 편입됩니다. 평상시 중립을 유지하면 무역이 가능하며, 전쟁을 선포해야만 공성·정복이 가능합니다.",
                12, Theme.Muted);
            hintLbl.style.whiteSpace = WhiteSpace.Normal;
            Theme.Solid(hintLbl, Theme.Rgba(20, 22, 28, 0.75f));
            Theme.Padding(hintLbl, 8, 14);
            hintLbl.style.marginBottom = 6;
            body.Add(hintLbl);

            // ── 조공 섹션 ──
            _tributeSecLbl = Widgets.Section("조공 바치기");
            body.Add(_tributeSecLbl);

            // RefreshDiplo hides this section and its heading together while the shelter is
            // hostile.
            _tributeSec = new VisualElement();
            Theme.Solid(_tributeSec, Theme.RowBg);
            Theme.Padding(_tributeSec, 12, 14);
            _tributeSec.style.marginBottom = 6;

            var tributeDesc = Widgets.Text("조공을 바치면 신뢰가 오릅니다. 골드를 선택해 바칩니다.", 11, Theme.Muted);
            tributeDesc.style.whiteSpace = WhiteSpace.Normal;
            _tributeSec.Add(tributeDesc);

            var tributeRow = new VisualElement();
            tributeRow.style.flexDirection = FlexDirection.Row;
            tributeRow.style.marginTop = 8;

            for (int i = 0; i < TRIBUTE_AMOUNTS.Length; i++)
            {
                // A per-iteration copy is captured because a for loop's variable i is one variable
                // shared by every lambda. Reading TRIBUTE_AMOUNTS[i] at click time would see i = 3
                // and index past the array.
                int amount = TRIBUTE_AMOUNTS[i];
                var btn = Widgets.Button(NumStr.Of(amount) + " G", () => OnTribute(amount));
                btn.style.flexGrow = 1;
                btn.style.minWidth = 70;
                // Only buttons after the first get a left margin, which gives even 6-pixel gaps.
                if (i > 0) btn.style.marginLeft = 6;
                Theme.Padding(btn, 8, 10);
                btn.style.backgroundColor = Theme.Rgba(50, 40, 10, 0.9f);
                Theme.BorderColor(btn, Theme.WithA(Theme.Gold, 0.3f));
                btn.style.color = Theme.Gold;
                _tributeBtns[i] = btn;
                tributeRow.Add(btn);
            }

            _tributeSec.Add(tributeRow);
            body.Add(_tributeSec);

            // ── 동맹 제안 섹션 ──
            _allianceSecLbl = Widgets.Section("동맹 제안");
            body.Add(_allianceSecLbl);

            // The row and its heading show only while the shelter is neither hostile nor allied.
            _allianceRow = new VisualElement();
            _allianceRow.style.flexDirection = FlexDirection.Row;
            _allianceRow.style.marginBottom = 4;

            _allianceBtn = Widgets.Button("동맹 제안", OnAlliance);
            _allianceBtn.style.flexGrow = 1;
            Theme.Padding(_allianceBtn, 11, 10);
            _allianceBtn.style.backgroundColor = Theme.Rgba(20, 55, 35, 0.95f);
            Theme.BorderColor(_allianceBtn, Theme.WithA(Theme.Accent, 0.4f));
            _allianceBtn.style.color = Theme.Rgb(0xD8FFE0);
            _allianceRow.Add(_allianceBtn);
            body.Add(_allianceRow);

            // This starts empty. RefreshDiplo writes the trust shortfall here and shows it only
            // while the alliance button is locked.
            _allianceHint = Widgets.Text("", 11, Theme.Muted);
            Theme.Padding(_allianceHint, 2f, 4f);
            _allianceHint.style.marginBottom = 4;
            body.Add(_allianceHint);

            // ── 전쟁 경고(적대가 아닐 때만 보임) ──
            _warnBox = new VisualElement();
            Theme.Solid(_warnBox, Theme.Rgba(60, 40, 20, 0.75f));
            Theme.BorderColor(_warnBox, Theme.WithA(Theme.Accent, 0.3f));
            Theme.Padding(_warnBox, 8, 14);
            _warnBox.style.marginBottom = 6;

            var warnLbl = Widgets.Text("전쟁을 선포하면 무역이 즉시 중단되고 상대 코어를 공격할 수 있게 됩니다.", 12, Theme.Rgb(0xFFCA7A));
            warnLbl.style.whiteSpace = WhiteSpace.Normal;
            _warnBox.Add(warnLbl);
            body.Add(_warnBox);

            // ── 행동 버튼 행 ──
            _actionRow = new VisualElement();
            _actionRow.style.flexDirection = FlexDirection.Row;
            _actionRow.style.flexWrap = Wrap.Wrap;
            body.Add(_actionRow);

            // 전쟁 선포(적대 아님일 때만)
            _warBtn = Widgets.Button("전쟁 선포", OnDeclareWar);
            _warBtn.style.flexGrow = 1;
            Theme.Padding(_warBtn, 11, 10);
            _warBtn.style.backgroundColor = Theme.Rgba(90, 30, 40, 0.95f);
            Theme.BorderColor(_warBtn, Theme.WithA(Theme.Warn, 0.4f));
            _warBtn.style.color = Theme.Rgb(0xF7CCD6);
            _actionRow.Add(_warBtn);

            // 공성 시작(적대일 때만)
            _siegeBtn = Widgets.Button("공성 시작", OnSiege);
            _siegeBtn.style.flexGrow = 1;
            Theme.Padding(_siegeBtn, 11, 10);
            _siegeBtn.style.backgroundColor = Theme.Rgba(80, 40, 10, 0.95f);
            Theme.BorderColor(_siegeBtn, Theme.WithA(Theme.Accent, 0.4f));
            _siegeBtn.style.color = Theme.Rgb(0xFFE0B0);
            // The ?. operator means no tooltip is attached when Tip.I is null.
            Tip.I?.Attach(_siegeBtn, "패널을 닫고 상대 코어(모닥불)를 직접 공격합니다");
            _actionRow.Add(_siegeBtn);

            // 화친(적대일 때만)
            _peaceBtn = Widgets.Button("화친", OnPeace);
            _peaceBtn.style.flexGrow = 1;
            // Only the peace button gets a left margin, because it appears beside the siege button
            // whenever the two are visible.
            _peaceBtn.style.marginLeft = 8;
            Theme.Padding(_peaceBtn, 11, 10);
            _peaceBtn.style.backgroundColor = Theme.Rgba(30, 60, 40, 0.95f);
            Theme.BorderColor(_peaceBtn, Theme.WithA(Theme.Accent, 0.3f));
            _peaceBtn.style.color = Theme.Rgb(0xD8FFE0);
            _actionRow.Add(_peaceBtn);
        }

        // ═════════════════════════════════════════
        //  열기 / 닫기 / 탭 전환
        // ═════════════════════════════════════════
        public void Open(Sim.Sim sim, int shelterId)
        {
            // Returns without touching any state when the Sim is missing or has no shelter with
            // this id, so the window stays as it was.
            if (sim == null) return;
            // 존재하지 않는 쉘터면 무시
            if (FindShelter(sim, shelterId) == null) return;

            // 새로 열거나 다른 쉘터로 바꿔 열면 첫 탭(무역)부터 보여준다
            if (!_open || _shelterId != shelterId) _tab = 0;

            // Stored for the button handlers, which act on _shelterId through this Sim.
            _sim = sim;
            _shelterId = shelterId;

            // Proposal state is reset even when reopening the same shelter, so the section always
            // starts collapsed after Open.
            _proposeOpen = false;
            _proposeSelKey = null;
            _resultShown = false;

            _open = true;
            _cd = REFRESH;

            // 열기 직후 한 번 채우기(이전 값 캐시 초기화)
            _lastGold = _lastTrust = _lastTier = _lastPower = _lastHp = _lastMaxHp = int.MinValue;
            // Together with the line above, this makes every cached header and trade value differ
            // from the shelter's, so the first Refresh rewrites all of them.
            _lastDisp = (RivalDisposition)(-1);
            _lastName = null;
            // The label caches hold one shelter's names, so they are emptied before LookupLabel
            // reads another shelter's offers.
            _labelName.Clear();
            _labelIcon.Clear();

            // The tab bar is given the kept or reset tab before the fill below.
            _tabs.Select(_tab);
            Refresh();
            // The scrim appears only after Refresh, so the first visible frame already shows
            // current values.
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Craft);
        }

        public void Hide()
        {
            // _sim and _tab are kept. Because _open becomes false, the next Open still resets the
            // tab to trade.
            _open = false;
            _shelterId = -1;
            _proposeOpen = false;
            _proposeSelKey = null;
            _resultShown = false;
            _scrim.style.display = DisplayStyle.None;
        }

        /// <summary>탭 바 선택 변경(CategoryTabs 콜백 → 본문 토글 + 갱신).</summary>
        private void OnTabSelect(int i)
        {
            // 탭을 바꾸면 제안 폼 상태는 초기화해 둔다(다른 본문이 보이기 때문).
            if (_tab != i)
            {
                // Switching tabs drops the selection and result but leaves the section open or
                // collapsed as it was.
                _proposeSelKey = null;
                _resultShown = false;
            }
            _tab = i;
            // Display is set for both bodies here. Refresh then fills only the newly visible one.
            _tradeBody.style.display = i == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _diploBody.style.display = i == 1 ? DisplayStyle.Flex : DisplayStyle.None;
            Refresh();
        }

        // ═════════════════════════════════════════
        //  행동 핸들러
        // ═════════════════════════════════════════
        private void OnTribute(int amount)
        {
            // Each action handler follows the same steps: return without a Sim, play the click,
            // call one Sim action on _shelterId, notify listeners through OnChange, then refresh
            // so the outcome shows immediately.
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            // The Sim decides the outcome. RefreshDiplo only locks buttons whose amount exceeds
            // the gold seen at the last refresh.
            _sim.SendTributeToRival(_shelterId, amount);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnAlliance()
        {
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            // The button is locked below 70 trust, but the result still comes from the Sim call.
            _sim.RequestAllianceWithRival(_shelterId);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnDeclareWar()
        {
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            // If the Sim changes the disposition, the Refresh below switches the tab to the
            // hostile layout.
            _sim.DeclareWarOnRival(_shelterId);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnPeace()
        {
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            _sim.MakePeaceWithRival(_shelterId);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnSiege()
        {
            // Unlike the other handlers, this one raises no OnChange and closes the window instead
            // of refreshing.
            if (_sim == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            _sim.BeginSiegeRival(_shelterId);
            Hide();          // 공성으로 나가면 창을 닫는다
        }

        private void OnBuy(string key)
        {
            if (_sim == null || key == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            // Buys one unit per click. The button's enabled state reflects stock and gold from the
            // last refresh, which can be up to 0.4 seconds old.
            _sim.BuyFromRival(_shelterId, key, 1);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnSell(string key)
        {
            if (_sim == null || key == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            // Sells one unit per click.
            _sim.SellToRival(_shelterId, key, 1);
            OnChange?.Invoke();
            Refresh();
        }

        private void OnPropose()
        {
            // Requires a selected item. The clamps below use MaxPropQty from the last collection:
            // with 5 chosen and 3 held there, 3 are offered.
            if (_sim == null || _proposeSelKey == null) return;
            AudioService.PlayUi(UiSfx.Toggle);
            int maxQty = MaxPropQty();
            int qty = Mathf.Max(1, Mathf.Min(maxQty, _propQty));
            int price = Mathf.Max(1, _propPrice);
            var result = _sim.ProposeSaleToRival(_shelterId, _proposeSelKey, qty, price);

            // The result is stored in fields rather than drawn here. The Refresh below reaches
            // RefreshProposeForm, which paints it.
            _resultShown = true;
            _resultAccepted = result.Accepted;
            _resultMsg = result.Msg;
            _resultFair = result.Fair;

            // Only an accepted sale notifies listeners. Clearing the selection also makes the next
            // form redraw hide the form.
            if (result.Accepted)
            {
                OnChange?.Invoke();
                _proposeSelKey = null; // 성사되면 선택 해제
            }
            Refresh();
        }

        // ═════════════════════════════════════════
        //  갱신
        // ═════════════════════════════════════════
        public override void Tick(Sim.Sim sim, float dt)
        {
            // Countdown example: with dt 0.25, _cd goes from 0.4 to 0.15 and then to −0.1, so the
            // second tick refreshes.
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            // The overshoot below zero is discarded, so with large frame times the real interval
            // runs a little longer than 0.4 seconds.
            _cd = REFRESH;
            if (_sim == null) _sim = sim;
            Refresh();
        }

        private static RivalShelter FindShelter(Sim.Sim sim, int id)
        {
            // Linear search by Id. It returns null when nothing matches, which Open treats as
            // "ignore" and Refresh as "close".
            if (sim == null) return null;
            var shelters = sim.RivalShelters;
            for (int i = 0; i < shelters.Count; i++)
            {
                if (shelters[i].Id == id) return shelters[i];
            }
            return null;
        }

        private void Refresh()
        {
            // Handlers and steppers can reach this while the window is closed; the _open check
            // turns those calls into no-ops.
            if (!_open || _sim == null) return;
            var sh = FindShelter(_sim, _shelterId);
            if (sh == null)
            {
                Hide();      // 쉘터가 사라졌으면 닫는다
                return;
            }

            // The title is rewritten on every pass, unlike the cached info labels.
            _headTitle.text = sh.Name + " 외교·무역";
            RefreshInfo(sh);
            // Only the visible tab is refreshed. The other one goes stale until OnTabSelect
            // refreshes it.
            if (_tab == 0) RefreshTrade(sh);
            else RefreshDiplo(sh);
        }

        /// <summary>쉘터 정보 헤더 — 값이 바뀐 라벨만 다시 쓴다.</summary>
        private void RefreshInfo(RivalShelter sh)
        {
            if (_lastName != sh.Name)
            {
                _lastName = sh.Name;
                _infoName.text = sh.Name ?? "";
            }

            if (_lastDisp != sh.Disposition)
            {
                _lastDisp = sh.Disposition;
                _infoDisp.text = DispositionKo(sh.Disposition);
                _infoDisp.style.color = DispositionColor(sh.Disposition);
            }

            if (_lastTier != sh.Tier)
            {
                _lastTier = sh.Tier;
                _infoTier.text = "규모 T" + NumStr.Of(sh.Tier);
            }

            // Power is rounded before comparing, so changes smaller than the rounding step do not
            // rewrite the label.
            int power = MathJs.RoundI(sh.Power);
            if (_lastPower != power)
            {
                _lastPower = power;
                _infoPower.text = "전력 " + NumStr.Of(power);
            }

            // The specialty is fetched and written on every pass, with no cache.
            var spec = _sim.RivalSpecialty(sh.Id);
            if (spec != null)
            {
                _infoSpec.text = "특산품: " + spec.Icon + " " + spec.Name;
                _infoSpec.style.display = DisplayStyle.Flex;
            }
            else
            {
                _infoSpec.style.display = DisplayStyle.None;
            }

            // At full health (Hp not below MaxHp) the whole HP block is hidden and the HP cache is
            // left unchanged.
            if (sh.Hp < sh.MaxHp)
            {
                _infoHpWrap.style.display = DisplayStyle.Flex;
                int hp = MathJs.RoundI(sh.Hp);
                int maxHp = MathJs.RoundI(sh.MaxHp);
                // The label is rewritten only when the rounded values change, but the bar width is
                // set on every pass.
                if (_lastHp != hp || _lastMaxHp != maxHp)
                {
                    _lastHp = hp;
                    _lastMaxHp = maxHp;
                    _infoHpLabel.text = "코어 체력 " + hp.ToString() + " / " + maxHp.ToString();
                }
                // The width is a clamped percentage. For example, Hp 30 of MaxHp 120 gives 25%,
                // and MaxHp 0 gives 0 rather than a division by zero.
                float pct = Mathf.Max(0f, Mathf.Min(100f, sh.MaxHp > 0f ? sh.Hp / sh.MaxHp * 100f : 0f));
                _infoHpFill.style.width = Length.Percent(pct);
            }
            else
            {
                _infoHpWrap.style.display = DisplayStyle.None;
            }
        }

        /// <summary>무역 탭 — 신뢰도·골드·구매/판매 목록·가격 제안.</summary>
        private void RefreshTrade(RivalShelter sh)
        {
            // Trust is rounded and then clamped to 0 to 100, so −5 becomes 0 and 130 becomes 100.
            // The same int feeds the text, the bar width and TrustColor.
            int trust = Mathf.Max(0, Mathf.Min(100, MathJs.RoundI(_sim.RivalTrust(sh.Id))));
            if (_lastTrust != trust)
            {
                _lastTrust = trust;
                var trustCol = TrustColor(trust);
                _trustVal.text = NumStr.Of(trust) + " / 100";
                _trustVal.style.color = trustCol;
                // Trust maps directly to a width percentage, so trust 55 fills 55% of the bar in
                // Gold.
                _trustFill.style.width = Length.Percent(trust);
                _trustFill.style.backgroundColor = trustCol;
            }

            // Gold is read on every pass but the label is rewritten only on change. The same value
            // drives the buy checks below.
            int gold = _sim.Player.Gold;
            if (_lastGold != gold)
            {
                _lastGold = gold;
                _goldLbl.text = "보유 골드: " + gold.ToString() + " G";
            }

            // 적대면 무역 목록을 숨기고 경고 블록만 보인다
            bool hostile = sh.Disposition == RivalDisposition.Hostile;
            var tradeDisplay = hostile ? DisplayStyle.None : DisplayStyle.Flex;
            _warBlock.style.display = hostile ? DisplayStyle.Flex : DisplayStyle.None;
            _shopSec.style.display = tradeDisplay;
            _sellSec.style.display = tradeDisplay;
            _shopList.style.display = tradeDisplay;
            _sellList.style.display = tradeDisplay;
            // In the hostile case the empty notices are hidden too and the proposal section is
            // locked. Pooled rows keep their contents, but their containers are hidden.
            if (hostile)
            {
                _shopEmpty.style.display = DisplayStyle.None;
                _sellEmpty.style.display = DisplayStyle.None;
                RefreshPropose(sh, true);
                return;
            }

            // Offers and specialty are fetched fresh on each pass. List entry i maps to pooled row
            // i.
            var offers = _sim.RivalTradeOffers(sh.Id);
            var spec = _sim.RivalSpecialty(sh.Id);

            // ── 구매(쉘터가 파는 물건) ──
            _shopEmpty.style.display = offers.Sell.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < offers.Sell.Count; i++)
            {
                var item = offers.Sell[i];
                var row = ShopRowAt(i);
                // Icon and name are rewritten only when a different item lands in this row. Stock
                // and price are written on every pass.
                if (row.Key != item.Key)
                {
                    row.Key = item.Key;
                    row.Icon.text = item.Icon;
                    row.Name.text = item.Name;
                }
                row.Stock.text = "재고 " + NumStr.Of(item.Stock);
                row.Price.text = item.Price.ToString() + " G";

                // The button is enabled only with stock left and gold at least equal to the price.
                // For example, stock 3, price 40 and gold 35 lock it with the gold tooltip.
                bool canBuy = item.Stock > 0 && !(gold < item.Price);
                SetEnabled(row.Btn, canBuy);
                // The out-of-stock tooltip takes priority over the not-enough-gold tooltip when
                // both apply.
                row.Btn.tooltip = item.Stock <= 0 ? "재고 없음" : gold < item.Price ? "골드 부족" : "";

                // 특산품이면 금색 테두리 + ★ 안내
                bool isSpecialty = spec != null && item.Key == spec.Key;
                Theme.BorderColor(row.E, isSpecialty ? Theme.WithA(Theme.Gold, 0.55f) : Theme.Line);
                row.Hint.style.display = isSpecialty ? DisplayStyle.Flex : DisplayStyle.None;
                // Visibility is set on Wrap so the row and its specialty note appear and disappear
                // together.
                row.Wrap.style.display = DisplayStyle.Flex;
            }
            // Surplus rows are hidden and their Key is cleared. A later reuse then rewrites the
            // icon and name, and any click on such a row passes a null key, which OnBuy ignores.
            for (int i = offers.Sell.Count; i < _shopRows.Count; i++)
            {
                _shopRows[i].Wrap.style.display = DisplayStyle.None;
                _shopRows[i].Key = null;
            }

            // ── 판매(쉘터가 사는 물건) ──
            _sellEmpty.style.display = offers.Buy.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < offers.Buy.Count; i++)
            {
                var item = offers.Buy[i];
                var row = SellRowAt(i);
                if (row.Key != item.Key)
                {
                    row.Key = item.Key;
                    row.Icon.text = item.Icon;
                    row.Name.text = item.Name;
                }

                // 보유량 = 소지품 + 거점 창고
                _sim.Player.Inventory.TryGetValue(item.Key, out int carried);
                _sim.Base.Storage.TryGetValue(item.Key, out int stored);
                // For example, 2 carried and 5 stored show 7 held and enable the sell button.
                int have = carried + stored;

                row.Have.text = "보유 " + NumStr.Of(have);
                row.Price.text = "+" + item.Price.ToString() + " G";
                SetEnabled(row.Btn, have > 0);
                row.Btn.tooltip = have <= 0 ? "보유량 없음" : "";
                row.E.style.display = DisplayStyle.Flex;
            }
            // Same hide-and-clear rule for surplus sell rows; OnSell also ignores a null key.
            for (int i = offers.Buy.Count; i < _sellRows.Count; i++)
            {
                _sellRows[i].E.style.display = DisplayStyle.None;
                _sellRows[i].Key = null;
            }

            // The proposal section is refreshed last, with the same shelter and the non-hostile
            // flag.
            RefreshPropose(sh, false);
        }

        /// <summary>잠금/풀림 + 흐리게 표시.</summary>
        private static void SetEnabled(VisualElement e, bool on)
        {
            // Opacity 0.4 marks the locked state visually, alongside the disabled interaction.
            e.SetEnabled(on);
            e.style.opacity = on ? 1f : 0.4f;
        }

        /// <summary>i번째 구매 행(없으면 풀에 새로 만든다).</summary>
        private ShopRow ShopRowAt(int i)
        {
            // Grows the pool until index i exists. A first call with i = 3 on an empty pool builds
            // rows 0 to 3 in order and appends each to _shopList.
            while (_shopRows.Count <= i)
            {
                var row = new ShopRow();
                row.Wrap = new VisualElement();
                row.E = Widgets.Pill();
                row.E.style.minHeight = 34;
                Theme.Padding(row.E, 8f, 12f);
                row.E.style.marginBottom = 5;

                row.Icon = Widgets.Text("", 18, Theme.Text);
                row.Icon.style.width = 24;
                row.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                row.E.Add(row.Icon);

                row.Name = Widgets.Text("", 13, Theme.Text, true);
                row.Name.style.flexGrow = 1;
                row.Name.style.marginLeft = 8;
                row.Name.style.overflow = Overflow.Hidden;
                row.E.Add(row.Name);

                row.Stock = Widgets.Text("", 11, Theme.Muted);
                row.Stock.style.minWidth = 44;
                row.Stock.style.unityTextAlign = TextAnchor.MiddleRight;
                row.E.Add(row.Stock);

                row.Price = Widgets.Text("", 13, Theme.Gold, true);
                row.Price.style.minWidth = 54;
                row.Price.style.marginLeft = 8;
                row.Price.style.unityTextAlign = TextAnchor.MiddleRight;
                row.E.Add(row.Price);

                // The lambda reads row.Key at click time, so a reused row buys whichever item it
                // currently shows.
                row.Btn = Widgets.Button("구매", () => OnBuy(row.Key));
                row.Btn.style.marginLeft = 8;
                Theme.Padding(row.Btn, 6f, 12f);
                row.Btn.style.fontSize = 12;
                row.Btn.style.backgroundColor = Theme.Rgba(46, 106, 58, 0.9f);
                Theme.BorderColor(row.Btn, Theme.WithA(Theme.Accent, 0.3f));
                row.Btn.style.color = Theme.Rgb(0xD8FFE0);
                row.E.Add(row.Btn);
                // Both E and the hint sit inside Wrap, and Wrap is what goes into the list.
                row.Wrap.Add(row.E);

                // 특산품 안내(특산품 행에서만 보임)
                row.Hint = Widgets.Text("★ 이 특산품은 무역으로만 얻을 수 있습니다", 11, Theme.Gold);
                row.Hint.style.whiteSpace = WhiteSpace.Normal;
                Theme.Padding(row.Hint, 0f, 12f, 6f, 12f);
                row.Hint.style.display = DisplayStyle.None;
                row.Wrap.Add(row.Hint);

                _shopList.Add(row.Wrap);
                _shopRows.Add(row);
            }
            return _shopRows[i];
        }

        /// <summary>i번째 판매 행(없으면 풀에 새로 만든다).</summary>
        private SellRow SellRowAt(int i)
        {
            // Same growth rule as ShopRowAt. Sell rows have no wrapper, so E itself is listed,
            // shown and hidden.
            while (_sellRows.Count <= i)
            {
                var row = new SellRow();
                row.E = Widgets.Pill();
                row.E.style.minHeight = 34;
                Theme.Padding(row.E, 8f, 12f);
                row.E.style.marginBottom = 5;

                row.Icon = Widgets.Text("", 18, Theme.Text);
                row.Icon.style.width = 24;
                row.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                row.E.Add(row.Icon);

                row.Name = Widgets.Text("", 13, Theme.Text, true);
                row.Name.style.flexGrow = 1;
                row.Name.style.marginLeft = 8;
                row.Name.style.overflow = Overflow.Hidden;
                row.E.Add(row.Name);

                row.Have = Widgets.Text("", 11, Theme.Muted);
                row.Have.style.minWidth = 44;
                row.Have.style.unityTextAlign = TextAnchor.MiddleRight;
                row.E.Add(row.Have);

                row.Price = Widgets.Text("", 13, Theme.Gold, true);
                row.Price.style.minWidth = 54;
                row.Price.style.marginLeft = 8;
                row.Price.style.unityTextAlign = TextAnchor.MiddleRight;
                row.E.Add(row.Price);

                // Reads row.Key when clicked, like the buy button.
                row.Btn = Widgets.Button("판매", () => OnSell(row.Key));
                row.Btn.style.marginLeft = 8;
                Theme.Padding(row.Btn, 6f, 12f);
                row.Btn.style.fontSize = 12;
                row.Btn.style.backgroundColor = Theme.Rgba(90, 60, 20, 0.9f);
                Theme.BorderColor(row.Btn, Theme.WithA(Theme.Accent, 0.3f));
                row.Btn.style.color = Theme.Rgb(0xFFF5E0);
                row.E.Add(row.Btn);

                _sellList.Add(row.E);
                _sellRows.Add(row);
            }
            return _sellRows[i];
        }

        /// <summary>가격 제안 접이식 — 적대면 잠그고, 펼쳐져 있으면 보유 물품 목록과 폼을 채운다.</summary>
        private void RefreshPropose(RivalShelter sh, bool hostile)
        {
            // Hostility locks the toggle but leaves _proposeOpen unchanged. The arrow can still
            // read ▲ while the body is hidden, and the section reopens once trade resumes.
            SetEnabled(_proposeToggle, !hostile);
            _proposeToggle.tooltip = hostile ? "전쟁 중에는 교섭할 수 없습니다" : "";
            _proposeArrow.text = _proposeOpen ? "▲" : "▼";
            if (!_proposeOpen || hostile)
            {
                _proposeBody.style.display = DisplayStyle.None;
                return;
            }
            _proposeBody.style.display = DisplayStyle.Flex;

            // Collection runs only while the section is open and trade is allowed, so _itemMap can
            // lag behind the inventory while collapsed.
            CollectPlayerItems();
            _propEmpty.style.display = _itemKeys.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < _itemKeys.Count; i++)
            {
                string key = _itemKeys[i];
                var row = PropRowAt(i);
                if (row.Key != key)
                {
                    row.Key = key;
                    // Name and icon are looked up only when a row receives a new key.
                    LookupLabel(sh.Id, key, out string name, out string icon);
                    row.Icon.text = icon;
                    row.Name.text = name;
                }
                row.Have.text = "×" + NumStr.Of(_itemQty[i]);
                // The badge marks items the shelter buys and is queried per row on every pass.
                // CollectPlayerItems has already placed these items last in the list.
                bool buys = _sim.RivalBuysItem(sh.Id, key);
                row.Badge.style.display = buys ? DisplayStyle.Flex : DisplayStyle.None;
                // The selected item's row gets a gold border; all other rows get the plain line
                // colour.
                Theme.BorderColor(row.E, _proposeSelKey == key ? Theme.Gold : Theme.Line);
                row.E.style.display = DisplayStyle.Flex;
            }
            // Clearing Key also makes the hidden row's press handler ignore presses.
            for (int i = _itemKeys.Count; i < _propRows.Count; i++)
            {
                _propRows[i].E.style.display = DisplayStyle.None;
                _propRows[i].Key = null;
            }

            // The form is drawn after the row list so it sees the _itemMap collected just above.
            RefreshProposeForm();
        }

        /// <summary>가격 제안 폼 — 선택된 물품이 없으면 숨긴다. 단가·수량·결과 메시지를 맞춘다.</summary>
        private void RefreshProposeForm()
        {
            // This runs both from RefreshPropose and directly from the stepper and quick buttons,
            // so it needs its own guards.
            if (_sim == null || _shelterId < 0) return;
            // The form hides when nothing is selected or the selected item is missing from the
            // last collection, for example after the whole stack was sold. The selection itself is
            // kept.
            if (_proposeSelKey == null || !_itemMap.ContainsKey(_proposeSelKey))
            {
                _propForm.style.display = DisplayStyle.None;
                return;
            }
            _propForm.style.display = DisplayStyle.Flex;

            int maxQty = MaxPropQty();
            // The fair price and label are fetched again on each redraw.
            int fair = _sim.RivalSaleFairPrice(_shelterId, _proposeSelKey);
            LookupLabel(_shelterId, _proposeSelKey, out string name, out string icon);
            _propFormTitle.text = icon + " " + name + " 판매 제안";
            _propFairHint.text = "적정가 " + fair.ToString() + " G 이하로 제안하면 수락 가능성이 높습니다";

            // Re-clamping here catches a held amount that shrank after the value was chosen. For
            // example, quantity 6 with 4 now held shows 4.
            _propPrice = Mathf.Max(1, _propPrice);
            _propQty = Mathf.Max(1, Mathf.Min(maxQty, _propQty));
            _propPriceLbl.text = _propPrice.ToString();
            _propQtyLbl.text = _propQty.ToString();

            // Without a pending result, only the inputs are drawn.
            if (!_resultShown)
            {
                _propResultBox.style.display = DisplayStyle.None;
                return;
            }

            _propResultBox.style.display = DisplayStyle.Flex;
            _propResultBox.style.backgroundColor = _resultAccepted ? Theme.Rgba(30, 70, 40, 0.85f) : Theme.Rgba(70, 20, 30, 0.85f);
            Theme.BorderColor(_propResultBox, _resultAccepted ? Theme.WithA(Theme.Green, 0.35f) : Theme.WithA(Theme.Warn, 0.35f));
            _propResult.text = _resultMsg;
            _propResult.style.color = _resultAccepted ? Theme.Rgb(0xB6FFBF) : Theme.Rgb(0xF7CCD6);

            // 거절됐고 적정가를 알려 줬으면 적정가 + 재요청 경고
            bool showFair = !_resultAccepted && _resultFair > 0;
            var fairDisplay = showFair ? DisplayStyle.Flex : DisplayStyle.None;
            _propResultFair.style.display = fairDisplay;
            _propResultWarn.style.display = fairDisplay;
            if (showFair)
                _propResultFair.text = "적정가: " + _resultFair.ToString() + " G 이하";
        }

        /// <summary>선택된 물품의 보유량(최소 1).</summary>
        private int MaxPropQty()
        {
            // Returns the collected total for the selection, with a floor of 1 when nothing is
            // selected or the total is 0, so quantity bounds never collapse below 1.
            if (_proposeSelKey != null && _itemMap.TryGetValue(_proposeSelKey, out int have))
                return Mathf.Max(1, have);
            return 1;
        }

        /// <summary>i번째 가격 제안 행(없으면 풀에 새로 만든다). 행을 누르면 선택/해제된다.</summary>
        private PropRow PropRowAt(int i)
        {
            // Same on-demand growth as the other pools; rows go into _propItemList.
            while (_propRows.Count <= i)
            {
                var row = new PropRow();
                row.E = Widgets.Pill();
                row.E.style.minHeight = 32;
                Theme.Padding(row.E, 8f, 12f);
                row.E.style.marginBottom = 5;
                Widgets.AttachHover(row.E, Theme.RowBgHover);

                row.Icon = Widgets.Text("", 18, Theme.Text);
                row.Icon.style.width = 24;
                row.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                // The child labels ignore picking, so presses land on E and reach its handler.
                row.Icon.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Icon);

                row.Name = Widgets.Text("", 13, Theme.Text, true);
                row.Name.style.flexGrow = 1;
                row.Name.style.marginLeft = 8;
                row.Name.style.overflow = Overflow.Hidden;
                row.Name.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Name);

                row.Have = Widgets.Text("", 11, Theme.Muted);
                row.Have.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Have);

                // 쉘터가 정식으로 사는 물품 배지
                row.Badge = Widgets.Text("정식매입", 10, Theme.Green, true);
                Theme.Padding(row.Badge, 2f, 7f);
                Theme.Radius(row.Badge, 4);
                row.Badge.style.backgroundColor = Theme.WithA(Theme.Green, 0.15f);
                row.Badge.style.marginLeft = 8;
                row.Badge.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Badge);

                row.E.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Hidden rows have a null Key and ignore presses, and only the primary button
                    // counts.
                    if (e.button != 0 || row.Key == null) return;
                    AudioService.PlayUi(UiSfx.Toggle);
                    // Pressing the selected row deselects it. Pressing another row selects it with
                    // the price reset to the Sim's fair price (at least 1) and quantity 1; for
                    // example, a fair price of 0 gives a price of 1.
                    if (_proposeSelKey == row.Key)
                    {
                        _proposeSelKey = null;
                    }
                    else
                    {
                        // 새로 고르면 적정가·1개로 시작
                        _proposeSelKey = row.Key;
                        _propPrice = Mathf.Max(1, _sim != null ? _sim.RivalSaleFairPrice(_shelterId, row.Key) : 1);
                        _propQty = 1;
                    }
                    // Any selection change clears the shown result, then a full Refresh redraws
                    // the borders and the form.
                    _resultShown = false;
                    Refresh();
                    // Stops the press from bubbling further, so only this row handles it.
                    e.StopPropagation();
                });

                _propItemList.Add(row.E);
                _propRows.Add(row);
            }
            return _propRows[i];
        }

        /// <summary>소지품 + 거점 창고 보유량을 합쳐 _itemMap에 모으고, 쉘터 매입 여부 순으로 _itemKeys/_itemQty를 채운다.</summary>
        private void CollectPlayerItems()
        {
            // The map is rebuilt from scratch and only positive amounts count. For example, wood 3
            // carried plus 4 stored gives 7, and an item with none carried but 2 stored is still
            // added.
            _itemMap.Clear();
            foreach (var kv in _sim.Player.Inventory)
            {
                if (kv.Value > 0) _itemMap[kv.Key] = kv.Value;
            }
            foreach (var kv in _sim.Base.Storage)
            {
                if (kv.Value <= 0) continue;
                _itemMap.TryGetValue(kv.Key, out int had);
                _itemMap[kv.Key] = had + kv.Value;
            }

            // 매입하지 않는 물품이 앞, 매입하는 물품이 뒤(같은 순위끼리는 모은 순서)
            _itemKeys.Clear();
            _itemQty.Clear();
            foreach (var kv in _itemMap)
            {
                // This is an insertion sort by rank that keeps equal ranks in the dictionary's
                // enumeration order. Ranks 1, 0, 1, 0 for A, B, C, D end as B, D, A, C, and each
                // comparison asks the Sim again through RankOf.
                int rank = RankOf(kv.Key);
                int at = _itemKeys.Count;
                while (at > 0 && RankOf(_itemKeys[at - 1]) > rank) at--;
                // _itemQty is inserted at the same index so both lists stay aligned.
                _itemKeys.Insert(at, kv.Key);
                _itemQty.Insert(at, kv.Value);
            }
        }

        private int RankOf(string key)
        {
            // Rank 0 is for items the shelter does not buy and rank 1 for items it does, so
            // unbought items sort first.
            return _sim.RivalBuysItem(_shelterId, key) ? 1 : 0;
        }

        /// <summary>물품 이름·아이콘 — 쉘터 거래 목록에 있으면 그 표기, 없으면 ItemMeta(그것도 없으면 키).</summary>
        private void LookupLabel(int shelterId, string key, out string name, out string icon)
        {
            // The offers are scanned whenever the key is not cached. An item the shelter neither
            // sells nor buys is never added, so each lookup of it fetches the offers again before
            // falling back to ItemMeta.
            if (_labelName.Count == 0 || !_labelName.ContainsKey(key))
            {
                var offers = _sim.RivalTradeOffers(shelterId);
                for (int i = 0; i < offers.Sell.Count; i++)
                {
                    // Later entries overwrite earlier ones, so a key present in both lists ends up
                    // with its buy-list name and icon.
                    _labelName[offers.Sell[i].Key] = offers.Sell[i].Name;
                    _labelIcon[offers.Sell[i].Key] = offers.Sell[i].Icon;
                }
                for (int i = 0; i < offers.Buy.Count; i++)
                {
                    _labelName[offers.Buy[i].Key] = offers.Buy[i].Name;
                    _labelIcon[offers.Buy[i].Key] = offers.Buy[i].Icon;
                }
            }

            if (_labelName.TryGetValue(key, out string cached))
            {
                name = cached;
                // Both dictionaries are filled together above, so a cached name implies a cached
                // icon.
                icon = _labelIcon[key];
                return;
            }

            var meta = ItemMeta.Of(key);
            // A missing name falls back to the key itself, and a missing icon falls back to an
            // empty string.
            name = string.IsNullOrEmpty(meta.N) ? key : meta.N;
            icon = string.IsNullOrEmpty(meta.I) ? "" : meta.I;
        }

        /// <summary>외교 탭 — 관계에 따라 조공·동맹 제안·전쟁/공성/화친 버튼을 보이고 잠근다.</summary>
        private void RefreshDiplo(RivalShelter sh)
        {
            // The badge text and colours are set on every pass, without the caches RefreshInfo
            // uses.
            bool hostile = sh.Disposition == RivalDisposition.Hostile;
            bool allied = sh.Disposition == RivalDisposition.Allied;

            _allianceBadge.style.display = allied ? DisplayStyle.Flex : DisplayStyle.None;
            _dispBadge.text = DispositionKo(sh.Disposition);
            _dispBadge.style.color = DispositionColor(sh.Disposition);
            _dispBadge.style.backgroundColor = DispositionBg(sh.Disposition);

            // 조공 — 적대면 숨김, 골드가 모자란 금액은 잠금
            var tributeDisplay = hostile ? DisplayStyle.None : DisplayStyle.Flex;
            _tributeSecLbl.style.display = tributeDisplay;
            _tributeSec.style.display = tributeDisplay;
            if (!hostile)
            {
                // Each amount is locked when gold is below it. With 120 gold, 50 and 100 are open
                // and 200 is locked.
                int gold = _sim.Player.Gold;
                for (int i = 0; i < TRIBUTE_AMOUNTS.Length; i++)
                {
                    bool afford = gold >= TRIBUTE_AMOUNTS[i];
                    SetEnabled(_tributeBtns[i], afford);
                    _tributeBtns[i].tooltip = afford ? TRIBUTE_AMOUNTS[i].ToString() + " G 조공" : "골드 부족";
                }
            }

            // 동맹 제안 — 중립일 때만, 신뢰 70 이상이면 풀림
            bool canPropose = !hostile && !allied;
            // The alliance section is offered only while the shelter is neither hostile nor
            // allied.
            var allianceDisplay = canPropose ? DisplayStyle.Flex : DisplayStyle.None;
            _allianceSecLbl.style.display = allianceDisplay;
            _allianceRow.style.display = allianceDisplay;
            if (canPropose)
            {
                // Here trust is clamped before rounding, while RefreshTrade rounds first. The
                // threshold is inclusive: 70 enables the button, and 69 shows the hint with the
                // current value.
                int trust = MathJs.RoundI(Mathf.Max(0f, Mathf.Min(100f, _sim.RivalTrust(sh.Id))));
                bool enough = trust >= 70;
                SetEnabled(_allianceBtn, enough);
                _allianceHint.style.display = enough ? DisplayStyle.None : DisplayStyle.Flex;
                if (!enough)
                    _allianceHint.text = "신뢰 70 이상 필요 (현재 " + NumStr.Of(trust) + ")";
            }
            else
            {
                _allianceHint.style.display = DisplayStyle.None;
            }

            // 전쟁 경고·선포는 적대가 아닐 때, 공성·화친은 적대일 때
            _warnBox.style.display = hostile ? DisplayStyle.None : DisplayStyle.Flex;
            _warBtn.style.display = hostile ? DisplayStyle.None : DisplayStyle.Flex;
            _siegeBtn.style.display = hostile ? DisplayStyle.Flex : DisplayStyle.None;
            _peaceBtn.style.display = hostile ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ─────────────────────────────────────────
        //  관계 배지 규칙 — 이름 / 글씨색 / 배경
        // ─────────────────────────────────────────

        /// <summary>적대/우호/중립의 사람이 읽는 이름.</summary>
        public static string DispositionKo(RivalDisposition d)
        {
            // Any value other than Hostile or Allied reads as neutral.
            switch (d)
            {
                case RivalDisposition.Hostile: return "적대";
                case RivalDisposition.Allied: return "우호";
                default: return "중립";
            }
        }

        /// <summary>적대/우호/중립 관계 글씨색.</summary>
        public static Color DispositionColor(RivalDisposition d)
        {
            // Uses the same fallback as DispositionKo: every other value gets Text2.
            switch (d)
            {
                case RivalDisposition.Hostile: return Theme.Warn;
                case RivalDisposition.Allied: return Theme.Green;
                default: return Theme.Text2;
            }
        }

        /// <summary>적대/우호/중립 배지 배경 — 관계 색을 15% 불투명도로 깐다.</summary>
        public static Color DispositionBg(RivalDisposition d)
        {
            switch (d)
            {
                case RivalDisposition.Hostile: return Theme.WithA(Theme.Warn, 0.15f);
                case RivalDisposition.Allied: return Theme.WithA(Theme.Green, 0.15f);
                // Neutral uses its own fixed colour instead of Text2, at the same 0.15 alpha.
                default: return Theme.Rgb(0xCFD6E4, 0.15f);
            }
        }

        /// <summary>신뢰도 등급 색(70 이상 Green / 40 이상 Gold / 그 미만 Warn).
        /// 신뢰도 수치와 바 채움에 쓴다.</summary>
        public static Color TrustColor(int t)
        {
            // The thresholds are inclusive: 70 is Green, 69 and 40 are Gold, and 39 is Warn.
            if (t >= 70) return Theme.Green;
            if (t >= 40) return Theme.Gold;
            return Theme.Warn;
        }

        // ─────────────────────────────────────────
        //  행 풀 항목
        // ─────────────────────────────────────────

        /// <summary>구매 행(쉘터가 파는 물건) — 행 + 특산품 안내를 Wrap이 감싼다.</summary>
        private sealed class ShopRow
        {
            /// <summary>
            /// Wrap holds E and Hint, so showing or hiding Wrap moves the row and its specialty
            /// note together.
            /// </summary>
            public VisualElement Wrap;
            public VisualElement E;
            public Label Icon;
            public Label Name;
            public Label Stock;
            public Label Price;
            public Button Btn;
            public Label Hint;
            /// <summary>
            /// The item key this row currently shows. It is null while the row is hidden, and OnBuy
            /// treats null as no action.
            /// </summary>
            public string Key;
        }

        /// <summary>판매 행(쉘터가 사는 물건).</summary>
        private sealed class SellRow
        {
            public VisualElement E;
            public Label Icon;
            public Label Name;
            public Label Have;
            public Label Price;
            public Button Btn;
            /// <summary>
            /// The item key this row currently shows. It is null while the row is hidden, and
            /// OnSell returns on null.
            /// </summary>
            public string Key;
        }

        /// <summary>가격 제안 행(보유 물품).</summary>
        private sealed class PropRow
        {
            public VisualElement E;
            public Label Icon;
            public Label Name;
            public Label Have;
            /// <summary>
            /// Shown only for items the shelter buys, as reported by RivalBuysItem on each refresh.
            /// </summary>
            public Label Badge;
            /// <summary>
            /// The item key this row currently shows. It is null while the row is hidden, and the
            /// press handler ignores rows with a null Key.
            /// </summary>
            public string Key;
        }
    }
}
