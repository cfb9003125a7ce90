using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    using Sim = FenleZo.Sim.Sim;

    // ESC 시스템 메뉴 — 월드를 덮는 스크림, 중앙에 버튼형 메뉴(Theme.Window).
    public sealed class SystemMenuPanel : UIPanel, IUIWindow, IPlatedWindow
    {
        bool _open;
        VisualElement _scrim;
        VisualElement _box;          // 메뉴 창 박스
        /// <summary>
        /// Kept separate from the scrim so PlatedWindows can move the menu onto its plate while the
        /// full-screen scrim stays where it is.
        /// </summary>
        VisualElement _plateRoot;    // PlatedWindows 가 접시로 옮기는 컨테이너

        /// <summary>
        /// Render-target size and scale given to PlatedWindows for this menu's plate. The plate
        /// takes 40% of the screen.
        /// </summary>
        const int RtW = 620;   // 시스템 메뉴 접시 RT 폭
        const int RtH = 780;   // 높이
        const float RtUiScale = 1.5f;   // 접시 RT 에 이 메뉴만의 UiScale
        const float ScreenFrac = 0.4f;  // 접시의 화면 쓰는 비율(40%)

        // ── PlatedWindows ──
        public VisualElement WindowRoot => _plateRoot;   // 스크림이 아니라 접시 컨테이너만 재배치
        public int PlateRtWidth => RtW;
        public int PlateRtHeight => RtH;
        public float PlateUiScale => RtUiScale;
        public float PlateScreenFrac => ScreenFrac;
        public void ClosePlated() => Hide();

        // 조작 스택 멤버 — 우선순위 5 = 가장 낮음.
        public override int Z => 72;
        /// <summary>
        /// Lowest priority in the window stack, so any other open window is closed by ESC before
        /// this menu.
        /// </summary>
        public int Priority => 5;
        public bool IsOpen => _open;
        /// <summary>
        /// Blocks world input only while open; the scrim itself is set to ignore picking.
        /// </summary>
        public override bool BlocksWorldInput => _open;   // 열린 동안 월드 입력을 막는다
        public void Close() => Hide();
        Button _builderItem;     // 제작 버튼 — 안내 문구가 있으면 테두리로 강조
        Label _builderHint;
        string _builderHintText;

        public Action OnQuitToMenu;        // "메인 메뉴로" — 마운트가 연결
        public Action OnMultiplayer;       // 메뉴 "멀티플레이" 버튼 — 마운트가 연결. 연결됐을 때만 Open() 에서 보인다
        public Action OnOpenBuilder;       // 메뉴 "제작 (3D 빌더)" 버튼 — 마운트가 연결
        VisualElement _toMenu;             // OnQuitToMenu 가 연결됐을 때만 보인다
        VisualElement _multi;              // OnMultiplayer 가 연결됐을 때만 보인다

        public override void Build(VisualElement parent)
        {
            // 스크림 — 월드 위를 덮는 전체 화면 컨테이너.
            _scrim = new VisualElement { name = "sys-menu" };
            Theme.Fill(_scrim);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            // The scrim and the plate container ignore pointer picking, so only the menu box and
            // its buttons receive clicks.
            _scrim.pickingMode = PickingMode.Ignore;

            // 풀스크린 전용 접시 컨테이너 — PlatedWindows 가 이 컨테이너를 접시에 재배치한다.
            _plateRoot = new VisualElement { name = "sys-menu-plate" };
            _plateRoot.style.flexGrow = 1f;
            _plateRoot.style.alignItems = Align.Center;
            _plateRoot.style.justifyContent = Justify.Center;
            _plateRoot.pickingMode = PickingMode.Ignore;
            _scrim.Add(_plateRoot);

            // 메뉴 박스 — Theme.Window 패널 + 세로 버튼 스택.
            _box = Widgets.Box(FlexDirection.Column, 6f);
            _box.name = "sys-menu-box";
            _box.style.width = Length.Percent(86f);            // 화면 폭 비율
            _box.style.maxWidth = 380f;
            Theme.Padding(_box, 12f, 12f);
            Widgets.Window(_box, true);
            _plateRoot.Add(_box);

            var title = Widgets.Title("메뉴");
            title.style.alignSelf = Align.Stretch;
            title.style.marginBottom = 8f;
            _box.Add(title);

            // Each entry hides this menu before opening its target, so the two windows are never
            // open together.
            _box.Add(Item("계속하기", () => Hide()));
            _box.Add(Item("행동 지침", () => { Hide(); UIRoot.I?.Get<DirectivePanel>()?.Open(SimBridge.Sim); }));
            _builderItem = Item("제작 (3D 빌더)", () => { Hide(); OnOpenBuilder?.Invoke(); });
            _box.Add(_builderItem);
            _builderHint = Widgets.Text("", 12, Theme.Accent, false);
            _builderHint.style.whiteSpace = WhiteSpace.Normal;
            _builderHint.style.display = DisplayStyle.None;                                                            // SetBuilderHint 가 켠다
            Theme.Padding(_builderHint, 4f, 16f);
            _builderHint.style.marginBottom = 4f;
            _box.Add(_builderHint);
            _box.Add(Item("정보 도감", () => { Hide(); UIRoot.I?.Get<CodexPanel>()?.Open(SimBridge.Sim); }));
            _box.Add(Item("목표", () => { Hide(); UIRoot.I?.Get<GoalsPanel>()?.Open(SimBridge.Sim); }));
            _box.Add(Item("임무", () => { Hide(); UIRoot.I?.Get<QuestLogPanel>()?.Open(SimBridge.Sim); }));
            _box.Add(Item("던전 원정", () => { Hide(); UIRoot.I?.Get<ExpeditionPanel>()?.Open(SimBridge.Sim); }));
            _box.Add(Item("쉘터 관계", () => { Hide(); UIRoot.I?.Get<RivalDiplomacyPanel>()?.Open(SimBridge.Sim); }));
            _multi = Item("멀티플레이", () => { Hide(); OnMultiplayer?.Invoke(); });
            _box.Add(_multi);
            _box.Add(Item("설정", () => { Hide(); UIRoot.I?.Get<SettingsPanel>()?.Open(); }));
            _toMenu = Item("메인 메뉴로", () =>
            {
                // Hides only on confirmation, so a cancelled dialog leaves the menu open.
                ModalDialog.I?.Confirm("메인 메뉴로 나갈까요?", "진행 상황은 자동 저장됩니다.", ok =>
                {
                    if (ok) { Hide(); OnQuitToMenu?.Invoke(); }
                });
            });
            _box.Add(_toMenu);
            _box.Add(Item("게임 종료", () =>
            {
                ModalDialog.I?.Confirm("게임을 종료할까요?", "진행 상황은 자동 저장됩니다.", ok =>
                {
                    if (ok) Quit();
                });
            }));

            // Root is the scrim, not the box, so showing or hiding the panel covers the whole
            // screen.
            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);       // ESC 해제 멤버
            PlatedWindows.Register(this);
        }

        static Button Item(string text, Action onClick)
        {
            var b = Widgets.Button(text, onClick);
            b.style.width = Length.Percent(100f);
            // Fixed 38px height keeps every entry at the same touch-target size.
            b.style.height = 38f;               // 터치 타겟 ≥38px
            b.style.fontSize = 13f;
            b.style.borderLeftWidth = 3f;                 // 왼쪽 강조 띠
            b.style.borderLeftColor = Theme.WithA(Theme.Accent, 0.45f);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            Theme.Padding(b, 8f, 16f);
            return b;
        }

        static void Quit() => Application.Quit();

        public void Open()
        {
            // ‘메인 메뉴로’: 복귀 콜백이 연결돼 있을 때만
            if (_toMenu != null) _toMenu.style.display = OnQuitToMenu != null ? DisplayStyle.Flex : DisplayStyle.None;
            // ‘멀티플레이’: 마운트가 OnMultiplayer 를 연결했을 때만
            if (_multi != null) _multi.style.display = OnMultiplayer != null ? DisplayStyle.Flex : DisplayStyle.None;
            _open = true;
            _scrim.style.display = DisplayStyle.Flex;
        }

        // 제작 버튼 아래 안내 문구. null = 숨김.
        public void SetBuilderHint(string text)
        {
            if (_builderItem == null || _builderHint == null) return;
            // Empty text is normalised to null, so "" and null are treated alike and the equality
            // check below can skip a redundant restyle.
            if (string.IsNullOrEmpty(text)) text = null;
            if (_builderHintText == text) return;
            _builderHintText = text;
            if (text == null)
            {
                _builderHint.style.display = DisplayStyle.None;
                // Restores the look Item() gives the button: no outer border, plus the same 3px
                // left stripe at 45% accent. Theme.Border resets the left edge, so the stripe is
                // set again afterwards.
                Theme.Border(_builderItem, Theme.WithA(Theme.Accent, 0f), 0f);          // Item() 기본 테두리 — 문구 사라지면 무테로
                _builderItem.style.borderLeftWidth = 3f;
                _builderItem.style.borderLeftColor = Theme.WithA(Theme.Accent, 0.45f);
            }
            else
            {
                _builderHint.text = text;
                _builderHint.style.display = DisplayStyle.Flex;
                // The left stripe is set again after Border so it stays 3px wide while the full
                // border is 1px.
                Theme.Border(_builderItem, Theme.Accent, 1f);                            // 안내 중엔 테두리가 버튼을 감싼다
                _builderItem.style.borderLeftWidth = 3f;
                _builderItem.style.borderLeftColor = Theme.Accent;
            }
        }

        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        public void Toggle()
        {
            if (_open) Hide(); else Open();
        }

        public override void Tick(Sim sim, float dt)   // 갱신 없음
        {
        }
    }
}
