/*
 * Runs an in-game tutorial overlay built with UI Toolkit, with nine goals checked against the
 * simulation state. Each Tick re-checks every goal, shows a toast when a goal turns done, and
 * picks the first goal that is neither done nor skipped by the Next button. That goal is shown
 * through a card, a dimmed spotlight around a UI control, or a world marker. While the tool-making
 * goal is current and the builder is open, a six-stage builder walkthrough replaces it, and only
 * the Next button moves through those stages. Build must run before Begin, and Tick does nothing
 * until Begin; Finish ends the run once every goal is done or skipped.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 튜토리얼 코치 — UI 툴킷 전용. 단계별 작은 목표를 카드·하이라이트·지시선으로 차례로
    /// 안내한다. 시각·조작은 전부 여기서 끝나고, 판정은 <see cref="StepDone"/> 가
    /// 시뮬 상태를 읽어 수행한다(외부가 Tick 을 호출 — UI툴킷은 GO가 아니다).
    /// </summary>
    public sealed class TutorialCoachPanel : UIPanel
    {
        /// <summary>
        /// Must match the length of STEP_ICON, STEP_LABEL, STEP_INSTR and both per-row flag arrays,
        /// and StepDone's switch handles indices 0 through 8.
        /// </summary>
        private const int STEP_COUNT = 9;
        private const int STEP_TOOL = 3;      // 도구 제작 단계 — 빌더판 안내가 붙는다
        private const int STEP_SURVIVOR = 7;
        /// <summary>
        /// Parallel to STEP_LABEL and indexed by the same main step number.
        /// </summary>
        private static readonly string[] STEP_ICON = { "🌲", "🔥", "🏡", "🪓", "📦", "🛏️", "🌾", "👤", "🚧" };
        /// <summary>
        /// Labels also form the completion toast text (label plus " 완료!") and are what
        /// StepIndexOfLabel matches by prefix.
        /// </summary>
        private static readonly string[] STEP_LABEL =
        {
            "나무 채집 (10개)", "모닥불 만들기 (제작)", "모닥불 놓기 (첫 거점)", "도구 제작 (도끼/곡괭이)",
            "저장고 건설", "오두막(집) 건설", "농지 그리기 (식량)", "첫 생존자 맞이하기", "울타리로 영역 두르기",
        };
        private static readonly string[] STEP_INSTR =
        {
            "이 세계의 물건은 전부 당신이 직접 만듭니다 — 그러려면 재료부터 있어야 합니다. 캐릭터는 스스로 움직이니 T 를 눌러 \"파밍 우선\"으로 두면 알아서 나무를 모읍니다. 카메라는 WASD 로 움직이고, Space 로 캐릭터에게 돌아갑니다.",
            "ESC → \"제작 (3D 빌더)\" 를 여세요. 모아 온 통나무가 왼쪽 팔레트에 들어와 있습니다. 통나무로 모닥불을 쌓고 역할을 \"모닥불\" 로 고른 뒤 \"제작\" 을 누르면 가방에 들어갑니다.",
            "가방(I)에서 만든 모닥불을 우클릭해 꺼내세요. 배치 상태가 되면 지면을 클릭해 마음에 드는 자리에 놓습니다. 그 자리가 첫 거점이 됩니다.",
            "",
            "B — 건설 메뉴에서 저장고를 지어 자원을 보관하세요. 채집한 자원이 여기에 쌓입니다.",
            "B — 건설 메뉴에서 오두막(집)을 지으세요. 빈 침상이 있어야 생존자가 머물 수 있어요. 집을 늘릴수록 더 많은 생존자를 받습니다.",
            "생존자는 식량을 소비해요. B — 건설 메뉴의 “땅 그리기 → 농지 그리기”로 밭을 드래그해 그리면, 농사 특성 생존자가 씨를 뿌려 작물을 길러 식량을 채웁니다.",
            "",            // STEP_TOOL/STEP_SURVIVOR 는 StepInstr 가 상태별로 다룬다 — 정적 문구 아님
            "여유가 되면 울타리로 거점 둘레를 꾸며 보세요. 가축을 가두거나 구역을 나누는 데도 좋아요 — B — 건설 메뉴에서 울타리를 골라 이어 그리면 됩니다.",
        };

        // ---- 빌더 캠페인 구간(0=안내, 1=재료, 2=파트, 3=회전, 4=완성, 5=저장) — STEP_TOOL(도구 제작)에서만 쓴다 ----
        private static readonly string[] B_ICON = { "🔧", "🧱", "🧩", "🌀", "🪓", "💾" };
        /// <summary>
        /// B_ICON, B_LABEL, B_INSTR and B_TARGET are parallel and six entries long. B_ICON.Length
        /// serves as the builder stage count both in OnNext and in the "빌더 n/6" progress text.
        /// </summary>
        private static readonly string[] B_LABEL =
        {
            "3D 빌더", "① 재료 선택", "② 파트 놓기", "③ 시점 조절", "④ 도구 모양", "⑤ 저장",
        };
        /// <summary>
        /// Unlike the main steps, these are shown verbatim in builder mode with no state-dependent
        /// variants.
        /// </summary>
        private static readonly string[] B_INSTR =
        {
            "파트를 조립해 도구·무기·건물을 직접 빚는 이 게임의 핵심이에요. 아래 “다음 ▶”으로 사용법을 익혀보세요.",
            "왼쪽 팔레트에서 재료(예: 통나무)를 클릭해 고르세요. 고른 재료로 파트가 놓입니다.",
            "가운데 격자 바닥을 클릭하면 파트가 놓이고, 놓인 파트의 면을 클릭하면 그 방향으로 이어 붙습니다.",
            "우클릭 드래그로 회전, 휠로 확대/축소해 원하는 면을 보며 쌓으세요. (E=지우개)",
            "손잡이 + 날 모양으로 도끼나 곡괭이를 만들어 보세요. 모양은 자유롭게!",
            "다 만들었으면 상단 “저장”을 누르세요. 완성한 도구는 “내 설계도”에서 언제든 다시 제작할 수 있어요.",
        };
        // 빌더 안내가 어느 컨트롤을 가리킬지(튜토리얼판 UI 키) — 가시한 빌더 컨트롤을 따라간다(builder-*). 전체 캔버스가 1차 타깃.
        private static readonly string[] B_TARGET =
        { "builder-canvas", "builder-palette", "builder-canvas", "builder-canvas", "builder-canvas", "builder-save" };

        /// <summary>
        /// Invoked at most once per run, because Finish returns early once _finished is set.
        /// </summary>
        public System.Action OnDone;                       // 튜토리얼 종료 시 호출
        /// <summary>
        /// Takes tile x, tile y and an elevation. When it is unset, World returns a NaN point
        /// instead.
        /// </summary>
        public Func<float, float, float, Vector2> WorldToScreen;   // 단계 지시선의 화면 좌표(월드→픽셀)
        /// <summary>
        /// Read only by MarkBuildSpot, which leaves the marker unset when the delegate is missing
        /// or z is negative.
        /// </summary>
        public Func<Vector3> BuildSpotHint;                // 건설 추천 지점 — z<0 이면 없음
        public Func<Vector3> TutorialTreeAt;               // 튜토리얼이 지목한 나무 — z<0 이면 없음
        /// <summary>
        /// When unset, ResolveBuilderState falls back to the visibility of the "builder3d" target
        /// and can only yield 2 or 0.
        /// </summary>
        public Func<int> BuilderState;                     // 빌더 상태(0=닫힘, 1=제작 중, 2=저장 대기)

        private bool _started;
        private bool _finished;
        /// <summary>
        /// Four strips that surround the spotlight hole; together they darken everything except the
        /// hole.
        /// </summary>
        private VisualElement _dimT, _dimB, _dimL, _dimR;
        private VisualElement _ring;
        private VisualElement _callout;
        private VisualElement _toast;
        private Label _prog, _label, _instr, _toastLbl;
        private Button _next, _end;
        /// <summary>
        /// Seconds left before the toast hides; Tick counts it down by dt.
        /// </summary>
        private float _toastT;
        private int _mainIdx;
        /// <summary>
        /// Survives between Ticks and is reset only by Begin; only OnNext increments it.
        /// </summary>
        private int _builderIdx;
        private bool _builderMode;
        private bool _hasSpawn;
        private float _spawnX, _spawnY;

        private bool _markerGround;                        // true=지면 원형 마커, false=엔티티 라벨
        // 마커가 지목하는 것이 나무(살아 있는 오브젝트)면 true — 캐릭터 아래 바닥원을 안 그리고 나무 옆 이름표 핀에 단다.
        private bool _markerOnTree;
        private const string TUT_MARKER = "tutorial";      // WorldUi 마커 키
        private const float TUT_TREE_FACE_RADIUS = 0.9f;   // 나무 이름표 핀 반지름(월드 단위)
        // 현재 단계의 월드 마커 — z<0 이면 표시 없음
        private Vector3 _markerAt = new Vector3(0f, 0f, -1f);
        private float _markerDia = 1.45f;
        private string _lastBuilderHint;                  // 시스템 메뉴로 보낸 빌더 힌트 캐시

        private bool _calloutTop;                          // 지시선을 위쪽 배치
        /// <summary>
        /// Holds the previous Tick's result for each row so a toast fires only when a row changes
        /// from not done to done.
        /// </summary>
        private readonly bool[] _prevDone = new bool[STEP_COUNT];        // 토스트는 전이(false→true) 때만
        private readonly bool[] _manualSkip = new bool[STEP_COUNT];      // "다음 ▶"으로 넘긴 행

        // 변경 감지 캐시 — 텍스트는 바뀐 단계에서만 갱신(스팸 방지).
        // _lastMode: -1 미정, 0 튜토리얼판, 1 빌더판 — 어느 라벨을 그렸는지 구분해 캐시 잠금을 막는다.
        // _lastBuilder*: -1 미정.
        private int _lastMode = -1;
        private int _lastMainIdx = -1;
        private int _lastBuilderIdx = -1;
        private int _lastPassed = -1;
        /// <summary>
        /// Compared by reference, which works because StepInstr and the instruction tables return
        /// the same string instances on every Tick.
        /// </summary>
        private string _lastInstr;
        /// <summary>
        /// Reused for the progress and title text so redraws do not build new concatenated strings
        /// piece by piece.
        /// </summary>
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(64);

        public override int Z => 118;   // 윈도우·홈(114) 위·지시선 아래(120) — 카드가 패널보다 위
        /// <summary>
        /// True only between Begin and Finish.
        /// </summary>
        public bool Active => _started && !_finished;

        /// <summary>
        /// Creates the whole element tree once and attaches it to parent, with Root hidden until
        /// Begin. Begin, Finish, TryAdvance and Tick all dereference Root or its children, so this
        /// must run first.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "tut-overlay" };
            Theme.Fill(Root);
            Root.pickingMode = PickingMode.Ignore;          // 클릭은 게임으로(조작이 목표이므로 차단 금지)
            Root.style.display = DisplayStyle.None;

            // The dim strips are added before the ring, callout and toast, so UI Toolkit draws
            // them underneath those later siblings.
            _dimT = Dim(Root); _dimB = Dim(Root); _dimL = Dim(Root); _dimR = Dim(Root);
            _ring = new VisualElement { name = "tut-hole" };
            _ring.style.position = Position.Absolute; _ring.pickingMode = PickingMode.Ignore;
            Theme.Border(_ring, Theme.Accent, 3f);
            _ring.style.display = DisplayStyle.None;
            Root.Add(_ring);

            // ---- 지시선 카드(화면 하단) — 정적 자식 구조 1회, 변동은 텍스트만 ----
            _callout = new VisualElement { name = "tut-callout" };
            _callout.style.position = Position.Absolute;
            // 위치는 PositionCallout 이 top/bottom 을 전환한다.
            _callout.style.left = 0f;
            _callout.style.right = 0f;                     // 가로 센터 배치 — 폭은 카드 maxWidth 내용에 맞춘다(화면 폭으로 늘리지 않아야 여기로 센터된다)
            _callout.style.bottom = 96f;                   // 기본 하단 배치(인벤토리와 겹치지 않게 살짝 띄움)
            _callout.style.alignItems = Align.Center;
            _callout.pickingMode = PickingMode.Ignore;
            Root.Add(_callout);

            var card = new VisualElement();
            // Caps the card width so the centred callout row sizes to its content.
            card.style.maxWidth = 440;
            Theme.Solid(card, Theme.Rgba(20, 23, 31, 0.92f));
            Theme.BorderColor(card, Theme.Rgb(0xFFFFFF, 0.08f));
            Theme.Padding(card, 11f, 15f);
            _callout.Add(card);

            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            card.Add(head);
            _prog = Widgets.Text("", 11, Theme.Accent, bold: true);
            head.Add(_prog);
            // Pressing Next skips the current row, or moves to the next builder stage; TryAdvance
            // triggers the same action from the keyboard.
            _next = Widgets.Button("다음 ▶", OnNext);
            _next.style.marginLeft = StyleKeyword.Auto;
            Theme.Padding(_next, 4f, 12f);
            _next.style.fontSize = 12;
            _next.style.backgroundColor = Theme.WithA(Theme.Accent, 0.92f);
            Theme.BorderColor(_next, Theme.WithA(Theme.Accent, 0.92f));
            _next.style.color = Theme.Rgb(0x0C0F15);
            head.Add(_next);
            // Has no text and calls Finish directly; its tooltip is attached only when the Tip
            // singleton exists.
            _end = Widgets.Button("", Finish);
            _end.style.marginLeft = 6f;
            Theme.Padding(_end, 3f, 7f);
            _end.style.fontSize = 12f;
            _end.style.backgroundColor = Theme.Rgb(0xFFFFFF, 0.04f);
            _end.style.color = Theme.Muted;
            if (Tip.I != null) Tip.I.Attach(_end, "튜토리얼 종료");
            head.Add(_end);

            _label = Widgets.Text("", 14, Theme.Gold, bold: true);
            _label.style.whiteSpace = WhiteSpace.Normal;   // 긴 문장을 카드 폭 안에서 줄바꿈(한 줄 = 화면 폭 너비 버그 방지)
            Theme.Margin(_label, 5, 0, 2, 0);
            card.Add(_label);
            _instr = Widgets.Text("", 13, Theme.Text);
            _instr.style.whiteSpace = WhiteSpace.Normal;   // 긴 문장을 카드 폭 안에서 줄바꿈(한 줄 = 화면 폭 너비 버그 방지)
            card.Add(_instr);

            // 완료 토스트(중앙 상단) — 정적 자식 구조 1회, 변동은 텍스트만
            _toast = new VisualElement { name = "tut-toast" };
            _toast.style.position = Position.Absolute;
            // Sits near the top centre; Toast shows it and Tick hides it when the timer runs out.
            _toast.style.left = 0; _toast.style.right = 0; _toast.style.top = 84;
            _toast.style.alignItems = Align.Center;
            _toast.pickingMode = PickingMode.Ignore;
            _toast.style.display = DisplayStyle.None;
            Root.Add(_toast);
            var tb = new VisualElement();
            Theme.Solid(tb, Theme.Rgba(20, 28, 20, 0.92f));
            Theme.BorderColor(tb, Theme.WithA(Theme.Accent, 0.4f));
            Theme.Padding(tb, 9f, 16f);
            _toast.Add(tb);
            _toastLbl = Widgets.Text("", 13, Theme.Accent, bold: true);
            tb.Add(_toastLbl);

            parent.Add(Root);
        }

        /// <summary>
        /// The 0.72 alpha is only a starting value, because SetDim replaces the colour with alpha
        /// 0.3 whenever it shows a strip.
        /// </summary>
        private static VisualElement Dim(VisualElement parent)
        {
            var d = new VisualElement();
            d.style.position = Position.Absolute;
            d.pickingMode = PickingMode.Ignore;
            d.style.backgroundColor = Theme.Rgba(5, 7, 11, 0.72f);
            parent.Add(d);
            return d;
        }

        // ---- 수명 ----

        /// <summary>UI가 새 판에서 부른다 — 첫 단계로 리셋. 지시선·목표는 Tick 이 갱신.</summary>
        public void Begin()
        {
            // Clears both per-row arrays and sets the change caches to -1 and null, so the first
            // Tick after Begin always rewrites the card text.
            _started = true; _finished = false;
            _mainIdx = 0; _builderIdx = 0;
            _hasSpawn = false;
            for (int i = 0; i < STEP_COUNT; i++) _prevDone[i] = false;
            for (int i = 0; i < STEP_COUNT; i++) _manualSkip[i] = false;
            _lastMode = _lastMainIdx = _lastBuilderIdx = _lastPassed = -1;
            _lastInstr = null;
            // TryAdvance treats this inline Flex value as meaning the overlay is open.
            Root.style.display = DisplayStyle.Flex;
        }

        /// <summary>튜토리얼 종료 — 오버레이가 닫힌 뒤 UI 에 OnDone 콜백.</summary>
        public void Finish()
        {
            // Clearing the marker and the builder hint runs even on repeat calls; only the first
            // call hides the overlay and fires OnDone.
            WorldMarkers.Clear(TUT_MARKER);                 // 오버레이가 닫히기 전에 — 튜토리얼 마커가 새지 않는다
            ApplyBuilderHint(null);
            if (_finished) return;
            _finished = true;
            Root.style.display = DisplayStyle.None;
            OnDone?.Invoke();
        }

        /// <summary>카드 〈다음 ▶〉/Enter 와 같은 동작. 오버레이가 닫혀 있으면 false.</summary>
        public bool TryAdvance()
        {
            // Reads the inline style value set by Begin and Finish. Before Build, Root is null and
            // the method returns false without advancing.
            if (Root == null || Root.style.display.value != DisplayStyle.Flex) return false;
            OnNext();
            return true;
        }

        /// <summary>현재 표시 단계(0 기반, 튜토리얼판 행 번호). -1 = 오버레이 닫힘.</summary>
        public int ActiveStep
        {
            get
            {
                // Returns the row picked on the most recent Tick, not a recomputed one.
                if (!_started || _finished) return -1;
                return _mainIdx;
            }
        }

        /// <summary>현재 표시 단계 라벨(디버그·IPC). "(없음)" = 오버레이 닫힘.</summary>
        public string ActiveStepLabel
        {
            get
            {
                if (!_started || _finished || _mainIdx < 0 || _mainIdx >= STEP_COUNT) return "(없음)";
                return STEP_LABEL[_mainIdx];
            }
        }

        /// <summary>
        /// Outside builder mode it marks the row chosen on the last Tick as skipped, so the next
        /// Tick moves to the following open row. In builder mode it steps through stages 0 to 5;
        /// pressing it at stage 5 skips the tool row, and the next Tick selects the row after it.
        /// </summary>
        private void OnNext()
        {
            Audio.AudioService.PlayUi(Audio.UiSfx.Toggle);
            if (_builderMode)
            {
                // 빌더판 — 다음 빌더 단계로 넘기고, 마지막 빌더 단계 뒤에는 도구 제작 행을 넘긴다
                if (_builderIdx < B_ICON.Length - 1)
                    _builderIdx++;
                else
                    _manualSkip[STEP_TOOL] = true;
            }
            else
            {
                _manualSkip[_mainIdx] = true;                // 현재 행의 완료 판정을 끈다
            }
            // A null cache fails the reference comparison in Tick, so the card is redrawn on the
            // next Tick even when the chosen row's text is unchanged.
            _lastInstr = null;                               // 문구 재확인 강제(넘김 행도 갱신)
        }

        /// <summary>
        /// Each call overwrites the text and restarts the 2.2-second timer, so when several rows
        /// complete on one Tick only the last label stays visible.
        /// </summary>
        private void Toast(string msg)
        {
            _toastLbl.text = msg;
            _toast.style.display = DisplayStyle.Flex;
            _toastT = 2.2f;
        }

        // ---- 판정·지시선(Tick 은 UIRoot.TickUI 가 호출) ----

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_started || _finished || sim == null) return;

            if (_toastT > 0f)
            {
                _toastT -= dt;
                if (_toastT <= 0f) _toast.style.display = DisplayStyle.None;
            }

            // 행별 완료 판정 순회 — 완료 전이 토스트 + 첫 미완료 행 선택
            int mainIdx = -1;
            int passed = 0;
            for (int i = 0; i < STEP_COUNT; i++)
            {
                bool d = StepDone(sim, i);
                // Because Begin clears _prevDone, any goal already met when the tutorial starts
                // toasts on the first Tick.
                if (d && !_prevDone[i]) Toast(STEP_LABEL[i] + " 완료!");
                _prevDone[i] = d;
                if (mainIdx < 0 && !d && !_manualSkip[i]) mainIdx = i;
                if (d || _manualSkip[i]) passed++;
            }

            // No open row is left, meaning every row is done or skipped.
            if (mainIdx < 0)
            {
                Finish();   // 종료 게이트 전원 충족
                return;
            }

            _mainIdx = mainIdx;

            // 도구 제작 행(STEP_TOOL=3)일 때 빌더 단계 조회
            int bstate = ResolveBuilderState();
            // Builder mode requires both the tool row and an open builder; closing the builder
            // returns to the main card but keeps _builderIdx.
            _builderMode = mainIdx == STEP_TOOL && bstate != 0;

            // 단계별 지시선·마커 키 해결
            Vector2 worldPt = new Vector2(float.NaN, float.NaN);
            float worldR = 0f;
            _markerAt = new Vector3(0f, 0f, -1f);
            _markerGround = false; _markerDia = 1.45f; _markerOnTree = false;
            string icon, label, instr, key;
            if (_builderMode)
            {
                icon = B_ICON[_builderIdx];
                label = B_LABEL[_builderIdx];
                instr = B_INSTR[_builderIdx];
                key = B_TARGET[_builderIdx];
            }
            else
            {
                icon = STEP_ICON[mainIdx];
                label = STEP_LABEL[mainIdx];
                instr = StepInstr(sim, mainIdx, bstate);
                key = StepTargetKey(sim, mainIdx, bstate, ref worldPt, ref worldR);
            }

            // 지시문까지 포함해 캐시 — 빌더판 상태가 같은 행 안에서 바뀌어도 라벨·문구 갱신
            int mode = _builderMode ? 1 : 0;
            // Text is rewritten only when one of these inputs changes, so the labels are not
            // reassigned on every frame.
            if (_lastMode != mode || _lastMainIdx != mainIdx || _lastBuilderIdx != _builderIdx || _lastPassed != passed
                || !ReferenceEquals(_lastInstr, instr))
            {
                _lastMode = mode; _lastMainIdx = mainIdx; _lastBuilderIdx = _builderIdx; _lastPassed = passed;
                _lastInstr = instr;
                _sb.Clear();
                // Example: builder stage index 2 shows "빌더 3/6", while 4 passed rows show "튜토리얼
                // 4/9".
                if (_builderMode)
                    _sb.Append("빌더 ").Append(_builderIdx + 1).Append('/').Append(B_ICON.Length);
                else
                    _sb.Append("튜토리얼 ").Append(passed).Append('/').Append(STEP_COUNT);
                _prog.text = _sb.ToString();
                _sb.Clear(); _sb.Append(icon).Append(' ').Append(label);
                _label.text = _sb.ToString();
                _instr.text = instr;
            }

            // 제작 행에만 힌트 전달 — 그 외 행은 힌트 지움
            ApplyBuilderHint((!_builderMode && IsMakeStep(mainIdx)) ? instr : null);

            // Runs every Tick, because the target's position and visibility can change without the
            // step changing.
            UpdateSpotlight(key, worldPt, worldR);
            UpdateWorldMarker(icon, label, instr);
        }

        // 월드 마커가 있으면 카드를 숨기고 마커에 안내를 싣는다 — 없으면 마커를 지우고 카드를 보인다.
        private void UpdateWorldMarker(string icon, string label, string instr)
        {
            // The negated comparison also treats a NaN z as "no marker".
            if (!(_markerAt.z >= 0f))
            {
                WorldMarkers.Clear(TUT_MARKER);
                if (_callout != null) _callout.style.display = DisplayStyle.Flex;
                return;
            }
            // The card is hidden whenever a world marker carries the instruction, and the text
            // gains a hint that Enter advances.
            if (_callout != null) _callout.style.display = DisplayStyle.None;

            string text = instr + "\n엔터 = 다음";
            // A tree marker takes priority over a ground marker, and anything else is drawn as an
            // objective marker.
            if (_markerOnTree)
            {
                WorldUi.Label(TUT_MARKER, _markerAt.x, _markerAt.y, _markerAt.z, label, null, -1f, text, 0f, TUT_TREE_FACE_RADIUS, null);
                return;
            }
            if (_markerGround)
            {
                WorldUi.GroundCallout(TUT_MARKER, _markerAt.x, _markerAt.y, _markerAt.z, label, null, -1f, text, _markerDia, null, icon, 1.15f);
                return;
            }
            WorldUi.Objective(TUT_MARKER, _markerAt.x, _markerAt.y, _markerAt.z, label, text, icon, true, null);
        }

        /// <summary>
        /// Reads simulation state only. Row 0 counts wood carried plus wood stored, so 4 carried
        /// and 6 stored reaches the threshold of 10.
        /// </summary>
        private bool StepDone(Sim.Sim sim, int i)
        {
            switch (i)
            {
                case 0:
                {
                    sim.Player.Inventory.TryGetValue("wood", out int carried);
                    sim.Base.Storage.TryGetValue("wood", out int stored);
                    return carried + stored >= 10;
                }
                case 1:
                    // Met either while a campfire blueprint item is held or once such a campfire
                    // is placed, so placing it keeps the row done.
                    return HasCampfireItem(sim) || HasPlacedCampfire(sim);
                case 2:
                    return sim.Base.Bases.Count > 0;
                case STEP_TOOL:
                    // Either tool power at 15 or more is enough.
                    return sim.Player.AxePower >= 15f || sim.Player.PickPower >= 15f;
                case 4:
                    return sim.Base.HasStorage();
                case 5:
                    for (int b = 0; b < sim.Base.Buildings.Count; b++)
                        if (BaseDefs.IsHouse(sim.Base.Buildings[b].Type)) return true;
                    return false;
                case 6:
                    return sim.Farmland.Count > 0;
                case STEP_SURVIVOR:
                    return sim.SurvivorsJoined > 0 || sim.Workers.Count > 0;
                case 8:
                    for (int b = 0; b < sim.Base.Buildings.Count; b++)
                    {
                        // Building types without a definition are skipped instead of dereferenced.
                        ManualDef def = BaseDefs.Def(sim.Base.Buildings[b].Type);
                        if (def != null && def.Fence) return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        // 가방·퀵슬롯에 모닥불 설계도 아이템이 있는지
        private static bool HasCampfireItem(Sim.Sim sim)
        {
            // Only keys with the "bp_" prefix are checked. Substring(3) removes the prefix, so
            // "bp_x" is looked up as blueprint "x".
            foreach (KeyValuePair<string, int> kv in sim.Player.Inventory)
            {
                if (kv.Value > 0 && kv.Key != null && kv.Key.StartsWith("bp_") && IsCampfireBlueprint(kv.Key.Substring(3)))
                    return true;
            }
            foreach (QuickItem q in sim.Player.Quickslots)
            {
                if (!q.IsEmpty && q.Key != null && q.Key.StartsWith("bp_") && IsCampfireBlueprint(q.Key.Substring(3)))
                    return true;
            }
            return false;
        }

        // 설계도로 만든 모닥불이 이미 놓였는지
        private static bool HasPlacedCampfire(Sim.Sim sim)
        {
            for (int b = 0; b < sim.Base.Buildings.Count; b++)
            {
                Building bld = sim.Base.Buildings[b];
                // Only a campfire built from a blueprint counts; one with an empty BlueprintId
                // does not.
                if (bld.Type == "campfire" && !string.IsNullOrEmpty(bld.BlueprintId)) return true;
            }
            return false;
        }

        private static bool IsCampfireBlueprint(string bpId)
        {
            FenleZo.Build.Blueprint bp = FenleZo.Build.SkinRegistry.GetBlueprint(bpId);
            return bp != null && bp.BuildingRole == "campfire";
        }

        // 상태에 따라 바뀌는 지시문 — 도구 제작(빌더 상태별)·생존자(팝업·집 유무별)
        private string StepInstr(Sim.Sim sim, int i, int bstate)
        {
            // bstate 1 means the builder is being used, 2 means waiting to save, and anything else
            // gets the text that tells the player to open the builder.
            if (i == STEP_TOOL)
            {
                if (bstate == 1)
                    return "왼쪽 팔레트에서 재료를 고르고, 가운데 격자의 면을 클릭해 블록을 쌓으세요. 도끼/곡괭이 모양을 만들면 됩니다.";
                if (bstate == 2)
                    return "모양을 다 만들었으면 상단 \"저장\"을 눌러 완성하세요. 저장한 도구는 \"내 설계도\"에서 제작할 수 있어요.";
                return "ESC → \"제작 (3D 빌더)\" 로 빌더를 여세요. 거기서 도끼나 곡괭이를 만듭니다.";
            }
            if (i == STEP_SURVIVOR)
            {
                // A visible survivor offer takes precedence over the house and food texts.
                if (Visible(TutorialTargets.Find("survivor-offer")))
                    return "생존자가 문 앞에 찾아왔어요! 우측 팝업의 “수락”을 눌러 맞이하세요. (방치하면 발길을 돌려요)";
                bool hasHouse = false;
                for (int b = 0; b < sim.Base.Buildings.Count; b++)
                {
                    if (BaseDefs.IsHouse(sim.Base.Buildings[b].Type)) { hasHouse = true; break; }
                }
                if (!hasHouse)
                    return "먼저 집(오두막)을 지어 빈 침상을 만드세요. 집과 식량이 있어야 생존자가 찾아옵니다.";
                return "집과 식량이 갖춰지면 떠돌이 생존자가 거점을 찾아옵니다. 잠시 기다리면 우측 하단에 합류 요청 팝업이 떠요 — 그때 “수락”하세요.";
            }
            // All other rows use the fixed table entry.
            return STEP_INSTR[i];
        }

        // 단계별 하이라이트 UI 키(없으면 null) + 월드 마커 지정
        private string StepTargetKey(Sim.Sim sim, int i, int bstate, ref Vector2 worldPt, ref float worldR)
        {
            // Returns the UI target key to spotlight, or null for none. As side effects it can set
            // the world marker fields and write worldPt and worldR.
            switch (i)
            {
                case 0:
                {
                    // A tree chosen by the tutorial wins; it gets a name-tag pin and returns null,
                    // so no UI control is spotlighted.
                    Vector3 tree = TutorialTreeAt != null ? TutorialTreeAt() : new Vector3(0f, 0f, -1f);
                    if (tree.z >= 0f)
                    {
                        worldPt = World(tree.x, tree.y, 1f);
                        worldR = 46f;
                        _markerAt = new Vector3(tree.x, tree.y, tree.z);
                        _markerOnTree = true;
                        return null;
                    }
                    // 지목한 나무가 없으면 캐릭터에 가장 가까운 나무
                    float best = float.MaxValue;
                    float bx = 0f, by = 0f;
                    bool found = false;
                    List<ResourceNode> nodes = sim.Nodes;
                    for (int n = 0; n < nodes.Count; n++)
                    {
                        ResourceNode node = nodes[n];
                        if (node.Type != ResourceNodeType.Tree) continue;
                        float dx = node.X - sim.Player.X;
                        float dy = node.Y - sim.Player.Y;
                        float d2 = dx * dx + dy * dy;
                        if (d2 < best)
                        {
                            best = d2; bx = node.X; by = node.Y; found = true;
                        }
                    }
                    if (found)
                    {
                        worldPt = World(bx, by, 0.5f);
                        worldR = 44f;
                        // Neither the tree flag nor the ground flag is set here, so this fallback
                        // is drawn as an objective marker at a fixed height of 2.
                        _markerAt = new Vector3(bx, by, 2f);
                    }
                    return null;
                }
                case 1:
                    // The campfire crafting row has no spotlight or marker, so only the card is
                    // shown.
                    return null;
                case 2:
                    // The ground marker at the suggested spot appears even when the placement
                    // toggle is not visible.
                    MarkBuildSpot();
                    return Visible(TutorialTargets.Find("place-toggle")) ? "place-toggle" : null;
                case STEP_TOOL:
                    // With bstate 0 it returns null, so the player sees only the card telling them
                    // to open the builder.
                    if (bstate == 1)
                        return Visible(TutorialTargets.Find("builder-palette")) ? "builder-palette" : "builder-canvas";
                    if (bstate == 2)
                        return Visible(TutorialTargets.Find("builder-save")) ? "builder-save" : "builder-canvas";
                    return null;
                case STEP_SURVIVOR:
                    // Without a visible offer it points at the placement toggle.
                    return Visible(TutorialTargets.Find("survivor-offer")) ? "survivor-offer" : "place-toggle";
                default:
                    // Handles rows 4, 5, 6 and 8: it marks the suggested build spot and spotlights
                    // the placement toggle.
                    MarkBuildSpot();
                    return "place-toggle";
            }
        }

        private static bool IsMakeStep(int stepIdx)
        {
            return stepIdx == 1 || stepIdx == STEP_TOOL;
        }

        /// <summary>라벨 접두어로 단계 번호를 찾는다. 없으면 -1.</summary>
        public static int StepIndexOfLabel(string prefix)
        {
            // Returns the first label in step order that starts with prefix, so "도구" gives 3.
            if (string.IsNullOrEmpty(prefix)) return -1;
            for (int i = 0; i < STEP_LABEL.Length; i++)
            {
                if (STEP_LABEL[i] != null && STEP_LABEL[i].StartsWith(prefix)) return i;
            }
            return -1;
        }

        public static bool IsMakeStepPublic(int stepIdx)
        {
            return IsMakeStep(stepIdx);
        }

        private void ApplyBuilderHint(string text)
        {
            // Compared by reference, so repeated nulls or the same cached instruction send
            // nothing.
            if (ReferenceEquals(_lastBuilderHint, text)) return;
            _lastBuilderHint = text;
            // When UIRoot or the system menu panel is missing, nothing is sent, but the cache is
            // still updated.
            UIRoot.I?.Get<SystemMenuPanel>()?.SetBuilderHint(text);
        }

        private Vector2 World(float tx, float ty, float elev)
        {
            if (WorldToScreen == null) return new Vector2(float.NaN, float.NaN);
            return WorldToScreen(tx, ty, elev);
        }

        /// <summary>
        /// Puts a 2.2-wide ground marker at height 1.7 on the first building of the given type;
        /// returns false when none exists.
        /// </summary>
        private bool MarkBuilding(Sim.Sim sim, string type)
        {
            for (int b = 0; b < sim.Base.Buildings.Count; b++)
            {
                Building bld = sim.Base.Buildings[b];
                if (bld.Type != type) continue;
                _markerAt = new Vector3(bld.Gx, bld.Gy, 1.7f);
                _markerGround = true;
                _markerDia = 2.2f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses a 2.8-wide ground marker at height 1.4; a missing delegate or negative z leaves the
        /// marker unset.
        /// </summary>
        private void MarkBuildSpot()
        {
            if (BuildSpotHint == null) return;
            Vector3 spot = BuildSpotHint();
            if (spot.z < 0f) return;
            _markerAt = new Vector3(spot.x, spot.y, 1.4f);
            _markerGround = true;
            _markerDia = 2.8f;
        }

        /// <summary>
        /// Projects the first building of the given type to the screen at height 0.6, or returns
        /// NaN when there is none.
        /// </summary>
        private Vector2 BuildingPoint(Sim.Sim sim, string type)
        {
            for (int b = 0; b < sim.Base.Buildings.Count; b++)
            {
                Building bld = sim.Base.Buildings[b];
                if (bld.Type == type) return World(bld.Gx, bld.Gy, 0.6f);
            }
            return new Vector2(float.NaN, float.NaN);
        }

        /// <summary>
        /// A provided delegate overrides the fallback, so it can also report state 1.
        /// </summary>
        private int ResolveBuilderState()
        {
            if (BuilderState != null) return BuilderState();
            return Visible(TutorialTargets.Find("builder3d")) ? 2 : 0;
        }

        // 조상까지 모두 보이고 크기가 있는 요소만 가시
        private static bool Visible(VisualElement e)
        {
            // Walks up through hierarchy.parent and fails on any ancestor with display None or
            // visibility Hidden. It then also requires the element's own bounds to be more than 2
            // pixels in each direction.
            if (e == null) return false;
            for (VisualElement p = e; p != null; p = p.hierarchy.parent)
            {
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
                if (p.resolvedStyle.visibility == Visibility.Hidden) return false;
            }
            Rect r = e.worldBound;
            return r.width > 2f && r.height > 2f;
        }

        // 대상 UI 를 구멍으로 남기고 주변을 어둡게 — 대상이 없으면 어둠·테두리를 끈다
        private void UpdateSpotlight(string uiKey, Vector2 worldPt, float worldR)
        {
            // With no resolved root size the method returns early, leaving the previous dim, ring
            // and callout state as they were.
            float sw = Root.resolvedStyle.width;
            float sh = Root.resolvedStyle.height;
            if (sw <= 0f || sh <= 0f) return;

            VisualElement target = uiKey != null ? TutorialTargets.Find(uiKey) : null;
            if (!Visible(target))
            {
                SetDim(false, 0f, 0f, 0f, 0f, sw, sh, 0f);
                _ring.style.display = DisplayStyle.None;
                PositionCallout(false, sh);
                return;
            }

            // The hole is padded 12 px on each side and 10 px above and below. Example: a target
            // at (100,200) sized 80×40 gives a hole at (88,190) sized 104×60.
            Rect r = target.worldBound;
            float x = r.xMin - 12f;
            float y = r.yMin - 10f;
            float w = r.width + 24f;
            float h = r.height + 20f;
            SetDim(true, x, y, w, h, sw, sh, 0.3f);
            _ring.style.display = DisplayStyle.Flex;
            _ring.style.left = x;
            _ring.style.top = y;
            _ring.style.width = w;
            _ring.style.height = h;
            Theme.Radius(_ring, 11f);

            // 대상이 화면 하단 중앙이면(또는 배치 선택 중이면) 카드를 위로 올린다
            bool toTop = Visible(TutorialTargets.Find("place-pick"))
                || (y + h * 0.5f > sh * 0.62f && Mathf.Abs(x + w * 0.5f - sw * 0.5f) < sw * 0.28f);
            PositionCallout(toTop, sh);
        }

        /// <summary>
        /// The top and bottom strips span the full width, and the side strips fill only the band
        /// beside the hole. The hole edges are clamped to the screen, and every size is clamped at
        /// zero, so a hole partly off-screen leaves no negative strip.
        /// </summary>
        private void SetDim(bool on, float x, float y, float w, float h, float sw, float sh, float alpha)
        {
            if (!on)
            {
                _dimT.style.display = DisplayStyle.None;
                _dimB.style.display = DisplayStyle.None;
                _dimL.style.display = DisplayStyle.None;
                _dimR.style.display = DisplayStyle.None;
                return;
            }
            Color c = Theme.Rgba(5, 7, 11, alpha);
            float left = Mathf.Max(0f, x);
            float top = Mathf.Max(0f, y);
            float right = Mathf.Min(sw, x + w);
            float bottom = Mathf.Min(sh, y + h);
            Place(_dimT, 0f, 0f, sw, top, c);
            Place(_dimB, 0f, bottom, sw, Mathf.Max(0f, sh - bottom), c);
            Place(_dimL, 0f, top, left, Mathf.Max(0f, bottom - top), c);
            Place(_dimR, right, top, Mathf.Max(0f, sw - right), Mathf.Max(0f, bottom - top), c);
        }

        private static void Place(VisualElement e, float x, float y, float w, float h, Color c)
        {
            e.style.display = DisplayStyle.Flex;
            e.style.left = x;
            e.style.top = y;
            e.style.width = w;
            e.style.height = h;
            e.style.backgroundColor = c;
        }

        /// <summary>
        /// The early return avoids restyling on every Tick. _calloutTop starts false, which matches
        /// the bottom position 96 that Build sets.
        /// </summary>
        private void PositionCallout(bool toTop, float sh)
        {
            if (_calloutTop == toTop) return;
            _calloutTop = toTop;
            if (toTop)
            {
                _callout.style.bottom = StyleKeyword.Auto;
                _callout.style.top = 120f;
                return;
            }
            _callout.style.top = StyleKeyword.Auto;
            _callout.style.bottom = 96f;
        }
    }
}
