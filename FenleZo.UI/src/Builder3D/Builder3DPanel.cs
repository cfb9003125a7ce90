/*
 * Builds and refreshes the 3D builder's on-screen UI with UI Toolkit. The layout covers a top bar,
 * a material palette, vertical tools, document tabs, transform fields, sun sliders, BOM,
 * hierarchy, motor and stats docks, a status line, a toast and modals. Every user action goes to
 * the IBuilder3DHost as a method call. All displayed state is read back from the host only when
 * the owner calls a Refresh* method. Build must run before any Refresh*. Each Refresh* returns
 * early while its container is still null, and most of them cache the last shown values so
 * unchanged frames touch nothing. Screen-space pointer positions (origin bottom-left) are turned
 * into panel coordinates for the marquee and for UI hit tests.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Data;
using UnityEngine;
using UnityEngine.UIElements;
 
namespace FenleZo.UI.Builder3D
{
    /// <summary>빌더 패널(UI Toolkit): 상단 바 · 재료 팔레트 · 형태·재료·색 바꾸기 ·
    /// 위치·회전·크기 수치칸(바꾸면 즉시 전송) · 태양 슬라이더(실시간) · BOM·하이어라키·모터·능력치 도크 · 토스트.
    /// 갱신은 소유자가 Refresh* 를 호출할 때만 한다.</summary>
    public sealed class Builder3DPanel
    {
        /// <summary>
        /// Host that owns all builder state. The panel reads its properties on each Refresh* and
        /// forwards every click, drag, slider and field edit to its methods.
        /// </summary>
        private readonly IBuilder3DHost _h;
        /// <summary>
        /// Optional converter from bottom-left screen coordinates to panel coordinates. When it is
        /// null, ScreenToPanel flips Y itself and uses the runtime panel's own mapping.
        /// </summary>
        private readonly Func<Vector2, Vector2> _screenToPanel;
 
        private VisualElement _root;
        private TextField _nameField;
        private Button _mirrorBtn;
        private VisualElement _docTabs;
        private ScrollView _palette;
        private VisualElement _bomBody, _hierBody, _motorBody, _statBody;
        private Label _statusLabel;
        private Label _zoomLabel;
        private VisualElement _xformRoot;       // 위치·회전·크기 행 컨테이너
        /// <summary>
        /// False until the first RefreshXform has run. Until then the 0.005 cache tolerance is
        /// bypassed, so every field gets its first value even when it equals the zero-filled
        /// _xfCache.
        /// </summary>
        private bool _xfInit;
        private readonly TextField[] _xf = new TextField[9]; // [0..2]=위치, [3..5]=회전°, [6..8]=크기
        private readonly float[] _xfCache = new float[9];    // 마지막으로 표시한 값(불필요한 쓰기 방지)
        /// <summary>
        /// Starts false to match the size fields, which are created enabled; if the first selection
        /// is locked, the size fields get disabled on that first RefreshXform.
        /// </summary>
        private bool _sizeLockCache = false;
        private VisualElement _marquee;
        private VisualElement _modalLayer;
        private Label _flash;
        private IVisualElementScheduledItem _flashTimer;
 
        // BOM·제작 버튼 상태 캐시 — Clear 후 재생성하는 대신 결과가 바뀔 때만 건드린다.
        private readonly Dictionary<string, int> _bomCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _heldCache = new Dictionary<string, int>();
        /// <summary>
        /// False until RefreshBom has built the list once, so the first call always renders, even
        /// when the BOM is empty and matches the empty caches.
        /// </summary>
        private bool _bomInit;
        /// <summary>
        /// Starts at -1 so the first RefreshBom sees a mismatch and writes the status line, since a
        /// mass count cannot be negative.
        /// </summary>
        private int _massCache = -1;
        private string _kindCache = "\0"; // null 과도 일반 값과도 구분되는 초기값
        /// <summary>
        /// Created only when the host reports CanCraft. While it stays null, ApplyCraftAffordable
        /// does nothing.
        /// </summary>
        private Button _craftBtn;
        /// <summary>
        /// Last shortage state applied to the craft button. The pointer-leave handler also reads it
        /// to pick the border colour that matches the current state.
        /// </summary>
        private bool _craftShortCache;
        private bool _craftStateInit;
        /// <summary>
        /// Reused buffer for the "short: name n, ..." text, cleared at the start of each BOM
        /// rebuild instead of allocating a new builder every time.
        /// </summary>
        private readonly System.Text.StringBuilder _shortSb = new System.Text.StringBuilder(96);
        private const string CRAFT_TIP_OK = "이 설계를 재료로 즉시 제작(인벤+저장고 소비)";
 
        /// <summary>
        /// Starts at -1 so the first RefreshZoom writes the label for any real zoom percentage.
        /// </summary>
        private float _lastZoom = -1f;
 
        private VisualElement _motorDock, _statDock;       // 모터·능력치 도크의 루트 VisualElement(표시/숨김용)
        private readonly Dictionary<VisualElement, Label> _dockTitles = new Dictionary<VisualElement, Label>(); // 범용 도크 — 제목 라벨 참조(모터 패널 갱신에 제목 실시간 반영용)

        /// <summary>
        /// Sixteen 0xRRGGBB colours shown as paint swatches in two rows of eight. Each value is
        /// passed both to Theme.Rgb for display and to SetSelColor when clicked.
        /// </summary>
        private static readonly int[] PAINT_SWATCHES =
        {
            0xFFFFFF, 0xE8DFD0, 0xD9C9A8, 0xC9A227, 0xD8894F, 0xB4553A, 0x8F5A44, 0x6F7F5A,
            0x9FC08A, 0x6AA9A0, 0x5A7FA8, 0x3F4A5A, 0x8A7FA8, 0xD08FA8, 0x9A9A9A, 0x3A3F47,
        };

        /// <summary>
        /// Hooking Flash into the host lets host-side code show toasts through this panel. Dispose
        /// unhooks it again.
        /// </summary>
        public Builder3DPanel(IBuilder3DHost host, Func<Vector2, Vector2> screenToPanel = null)
        {
            _h = host;
            _screenToPanel = screenToPanel;
            _h.FlashHook = Flash;
        }

        /// <summary>키보드 가드 — 이름 필드·수치칸 등에 포커스가 있으면 단축키가 타이핑을 가로막지 않도록.</summary>
        public bool IsTextFieldFocused
        {
            get
            {
                // Focus can sit on the inner text-input child rather than the TextField itself, so
                // the ancestor check also catches typing inside any TextField.
                var f = _root?.panel?.focusController?.focusedElement as VisualElement;
                return f is TextField || (f != null && f.GetFirstAncestorOfType<TextField>() != null);
            }
        }

        // ════════════════════════════════ 빌드 ════════════════════════════════

        public void Build(VisualElement parent)
        {
            _root = new VisualElement { name = "builder3d" };
            Theme.Fill(_root);
            // Ignoring picks on the full-screen root lets clicks on empty areas pass to whatever
            // lies beneath the panel, while the child widgets stay clickable.
            _root.pickingMode = PickingMode.Ignore;
            parent.Add(_root);

            // The widgets are added as children in this order. UI Toolkit draws later siblings on
            // top, so the marquee, the modal layer and the toast added below sit above all docks
            // and bars.
            BuildTopBar();
            BuildPalette();
            BuildVTools();
            BuildDocTabs();
            BuildXform();
            BuildSunBar();
            BuildDocks();
            BuildStatusAndTips();

            // 드래그 박스 선택 테두리.
            _marquee = new VisualElement();
            _marquee.style.position = Position.Absolute;
            _marquee.style.display = DisplayStyle.None;
            _marquee.style.backgroundColor = new Color(1f, 0.831f, 0.475f, 0.12f);
            Theme.Border(_marquee, Theme.Gold, 1.5f);
            _marquee.pickingMode = PickingMode.Ignore;
            // Ignoring picks on the marquee lets a drag selection keep reaching the 3D view under
            // it.
            _root.Add(_marquee);

            // 중앙 모달 레이어.
            _modalLayer = new VisualElement();
            Theme.Fill(_modalLayer);
            _modalLayer.style.display = DisplayStyle.None;
            // The modal layer covers the whole root but stays hidden until OpenModal or
            // OpenConfirm shows it. Once shown, it is pickable and blocks clicks to the UI
            // beneath.
            _root.Add(_modalLayer);

            _flash = new Label();
            _flash.style.position = Position.Absolute;
            _flash.style.top = 64;
            _flash.style.left = Length.Percent(50);
            // A left offset of 50% plus a -50% translate centres the toast horizontally whatever
            // its text width. The status label, the transform row and the sun bar are centred the
            // same way.
            _flash.style.translate = new Translate(Length.Percent(-50), 0);
            Theme.Solid(_flash, Theme.Rgba(30, 40, 34, 0.95f), 0f);
            Theme.BorderColor(_flash, Theme.Green);
            Theme.Padding(_flash, 9f, 16f);
            _flash.style.color = Theme.Rgb(0xD8FFE0);
            _flash.style.fontSize = 13f;
            _flash.style.unityFontStyleAndWeight = FontStyle.Bold;
            _flash.style.display = DisplayStyle.None;
            _flash.pickingMode = PickingMode.Ignore;
            _root.Add(_flash);
        }

        // ── 상단 바 ──

        private void BuildTopBar()
        {
            var topBar = Widgets.Box(FlexDirection.Row, 6);
            topBar.style.position = Position.Absolute;
            topBar.style.left = 0; topBar.style.right = 0; topBar.style.top = 0;
            topBar.style.alignItems = Align.Center;
            topBar.style.flexWrap = Wrap.Wrap;
            Theme.Padding(topBar, 9f, 12f);
            _root.Add(topBar);

            var title = new Label("제작대");
            Theme.Solid(title, Theme.TitleBg, 0f);
            Theme.Padding(title, 7f, 14f);
            title.style.fontSize = 15f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = Theme.Orange;
            title.style.letterSpacing = 0.4f;
            title.style.marginRight = 4;
            topBar.Add(title);

            // The 24-character limit bounds the document name that is written back into the host
            // on every keystroke.
            _nameField = new TextField { maxLength = 24, value = _h.DocName };
            _nameField.style.width = 150;
            Theme.Solid(_nameField, Theme.RowBg, 0f);
            _nameField.style.color = Theme.Gold;
            _nameField.style.fontSize = 13f;
            _nameField.style.unityFontStyleAndWeight = FontStyle.Bold;
            var nameInput = _nameField.Q(TextField.textInputUssName);
            if (nameInput != null)
            {
                nameInput.style.backgroundColor = Color.clear;
                nameInput.style.color = Theme.Gold;
                Theme.BorderWidth(nameInput, 0);
            }
            // Each edit renames the document in the host at once and rebuilds the tabs so the
            // active tab's label follows the text. RefreshTopBar writes host changes back without
            // notification, so it does not loop into this callback.
            _nameField.RegisterValueChangedCallback(e => { _h.DocName = e.newValue; RefreshDocTabs(); });
            topBar.Add(_nameField);

            topBar.Add(Btn("불러오기", "내 저장 레시피 불러오기", () => OpenRecipeModal()));
            topBar.Add(Btn("저장", "저장 (Ctrl+S)", () => _h.Save()));
            topBar.Add(Btn("다른 이름 저장", "현재 이름으로 새 레시피로 저장(원본 유지)", () => _h.SaveAs()));
            if (_h.CanCraft)
            {
                // The craft button starts in the accent (affordable) style. RefreshBom later
                // switches it through ApplyCraftAffordable.
                _craftBtn = Btn("제작", CRAFT_TIP_OK, () => _h.CraftCurrent());
                _craftBtn.style.color = Theme.Accent;
                _craftBtn.style.borderLeftWidth = 3;
                _craftBtn.style.borderLeftColor = Theme.Accent;
                // 포인터가 떠나면 부족 여부에 맞는 테두리색으로 되돌린다.
                _craftBtn.RegisterCallback<PointerLeaveEvent>(_ => _craftBtn.style.borderLeftColor = _craftShortCache ? Theme.Warn : Theme.Accent);
                topBar.Add(_craftBtn);
            }
            // The global-apply button exists only for admin hosts. Whether it is shown is fixed at
            // Build time and is not re-evaluated afterwards.
            if (_h.IsAdmin) topBar.Add(Btn("전역 적용", "관리자 — 이 모델로 기존 건물 외형을 전역 교체", () => OpenPublishModal()));

            var spacer = new VisualElement(); spacer.style.flexGrow = 1f; spacer.pickingMode = PickingMode.Ignore;
            topBar.Add(spacer);

            var closeBtn = Btn("×", "닫기 (ESC)", () => _h.CloseBuilder());
            closeBtn.style.width = 30;
            closeBtn.style.height = 30;
            Theme.Padding(closeBtn, 0, 0);
            closeBtn.style.fontSize = 18f;
            topBar.Add(closeBtn);
        }

        /// <summary>
        /// Shared top-bar button factory with uniform padding and font. The tooltip is set only
        /// when one is given.
        /// </summary>
        private Button Btn(string text, string tip, Action onClick)
        {
            var b = Widgets.Button(text, onClick);
            Theme.Padding(b, 7, 12);
            b.style.fontSize = 13f;
            if (!string.IsNullOrEmpty(tip)) Tip(b, tip);
            return b;
        }

        private static void Tip(VisualElement e, string text) { e.tooltip = text; }

        // ── 재료 팔레트(좌측) ──

        private void BuildPalette()
        {
            _palette = ScrollStyle.Vertical();
            _palette.style.position = Position.Absolute;
            _palette.style.left = 12; _palette.style.top = 52; _palette.style.bottom = 12;
            _palette.style.width = 168;
            _root.Add(_palette);
            FillPalette();
        }

        public void RefreshPalette() => FillPalette();

        private void FillPalette()
        {
            var body = _palette.contentContainer;
            // The whole palette is rebuilt on each call. RefreshPalette is the public entry, for
            // example after the set of unlocked materials changes.
            body.Clear();

            body.Add(PalHead("재료 (드래그해서 놓기)"));
            int owned = 0;
            foreach (var m in FenleZo.Build.Materials.List)
            {
                // These three material keys never appear among the draggable materials. Locked
                // materials are skipped too, and owned counts what remains so an empty-state hint
                // can be shown.
                if (m.Key == "mount" || m.Key == "generator" || m.Key == "propeller") continue;
                if (!_h.IsMatUnlocked(m.Key)) continue;
                owned++;
                var key = m.Key;
                // Material rows pass their key as the drag payload. Releasing outside the palette
                // drops the material at the cursor, and releasing inside calls AddMass for that
                // key.
                body.Add(PalItem(m.Icon + " " + m.Name, m.Top, m.Name + " · 드래그=바닥에 놓기 / 클릭=배치", () => _h.AddMass(key), key));
            }
            if (owned == 0)
                body.Add(Widgets.Text("아직 아는 재료가 없습니다 — 자원을 모으면 여기 늘어납니다", 13, Theme.Muted));

            body.Add(PalHead("건축 요소"));
            // Window and door rows have no drag payload, so any release after pressing them,
            // inside or outside the palette, calls AddOpening.
            body.Add(PalItem("창문", 0x3A4450, "창문 놓기 — 벽에 겹치면 벽이 자동으로 뚫린다. 크기 기즈모로 조절", () => _h.AddOpening("window")));
            body.Add(PalItem("문", 0xC79A58, "문 놓기 — 벽에 겹치면 바닥까지 개구부가 뚫린다", () => _h.AddOpening("door")));

            body.Add(PalHead("무기 그립"));
            // The grip row does carry a payload ("grip"), so it can be dragged out like a material
            // or clicked to call AddGrip.
            body.Add(PalItem("그립 놓기", 0xFF3DF0, "무기 그립 — 드래그해서 놓고 이동=손잡이 위치 / 회전=칼 방향", _h.AddGrip, "grip"));

            body.Add(PalHead("형태 바꾸기 (선택한 매스)"));
            foreach (var p in Parts.PART_KINDS)
            {
                var key = PartKindUtil.ToKey(p.Kind);
                var label = p.Name;
                // A swatch value of -1 tells PalItem to draw no colour square for shape rows.
                body.Add(PalItem(p.Icon + " " + label, -1, "선택한 매스를 " + label + " 형태로", () => _h.SetSelShape(key)));
            }

            body.Add(PalHead("재료 바꾸기 (선택한 매스)"));
            var matRow = new VisualElement();
            matRow.style.flexDirection = FlexDirection.Row;
            matRow.style.flexWrap = Wrap.Wrap;
            foreach (var m in FenleZo.Build.Materials.List)
            {
                // A material is offered as a swap target only when the host allows swapping to it
                // and it is unlocked.
                if (!_h.CanSwapMaterial(m.Key)) continue;
                if (!_h.IsMatUnlocked(m.Key)) continue;
                var key = m.Key;
                matRow.Add(Swatch(m.Top, "선택한 매스를 " + m.Name + " 재료로 (BOM 이 함께 바뀜)", () => _h.SetSelMaterial(key)));
            }
            body.Add(matRow);

            body.Add(PalHead("색 (선택한 매스)"));
            var paintRow = new VisualElement();
            paintRow.style.flexDirection = FlexDirection.Row;
            paintRow.style.flexWrap = Wrap.Wrap;
            for (int i = 0; i < PAINT_SWATCHES.Length; i++)
            {
                int hex = PAINT_SWATCHES[i];
                // hex is copied per iteration so each swatch's click sends its own colour.
                paintRow.Add(Swatch(hex, "선택한 매스를 이 색으로 칠하기", () => _h.SetSelColor(hex)));
            }
            body.Add(paintRow);

            // Passing null to SetSelColor clears the paint, which the tooltip describes as going
            // back to the material's own colour.
            var reset = Widgets.Button("재료 기본색", () => _h.SetSelColor(null));
            Theme.Padding(reset, 5, 10);
            reset.style.fontSize = 11f;
            reset.style.marginTop = 4;
            Tip(reset, "칠한 색을 지우고 재료 본래 색으로 되돌린다");
            body.Add(reset);
        }

        private VisualElement Swatch(int hex, string tip, Action onClick)
        {
            var s = new VisualElement
            {
                style =
                {
                    width = 22, height = 22, flexShrink = 0, marginRight = 4, marginBottom = 4,
                    backgroundColor = Theme.Rgb(hex),
                },
            };
            Theme.Border(s, Theme.Line2, 1f);
            Widgets.AttachHover(s, null, false);
            Tip(s, tip);
            // The action fires on left-button release over the swatch. Other buttons are ignored.
            s.RegisterCallback<PointerUpEvent>(e => { if (e.button == 0) onClick?.Invoke(); });
            return s;
        }

        private static Label PalHead(string text)
        {
            var l = new Label(text)
            {
                style = { fontSize = 11f, unityFontStyleAndWeight = FontStyle.Bold, color = Theme.Green }
            };
            Theme.Margin(l, 6, 2, 2, 2);
            return l;
        }

        // 클릭=즉시 실행, 끌어서 팔레트 밖에서 놓으면 바닥에 배치 — CapturePointer 기반으로 직접 구현.

        private VisualElement PalItem(string text, int swatchHex, string tip, Action onClick, string dragPayload = null)
        {
            // Each row is a pill with hover highlight. The optional swatch comes before the label,
            // and clicking and dragging are handled by the pointer callbacks below.
            var row = Widgets.Pill(null); // ghost
            row.style.marginBottom = 5;
            Theme.Padding(row, 9, 11);
            Widgets.AttachHover(row, Theme.RowBgHover, false);
            Tip(row, tip);

            if (swatchHex >= 0)
            {
                var sw = new VisualElement();
                sw.style.width = 16; sw.style.height = 16; sw.style.flexShrink = 0;
                sw.style.marginRight = 8;
                sw.style.backgroundColor = Theme.Rgb(swatchHex);
                Theme.Radius(sw, 3f);
                Theme.Border(sw, new Color(0f, 0f, 0f, 0.4f), 1f);
                row.Add(sw);
            }

            var label = new Label(text);
            label.style.fontSize = 13f;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = Theme.Text;
            label.style.overflow = Overflow.Hidden;
            row.Add(label);

            // 누르면 포인터를 잡고, 드래그 대상이면 호스트에 드래그 시작을 알린다.
            bool down = false;
            // down is per-row state. It makes a release count only when the press also began on
            // this row with the left button.
            row.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                down = true;
                // 행은 제자리에 그대로 두고 포인터만 잡는다.
                row.CapturePointer(e.pointerId);
                // The host is told a drag may be starting on every left press of a payload row,
                // even one that ends as a plain click inside the palette.
                if (dragPayload != null) _h.BeginPaletteDrag(dragPayload);
            });
            row.RegisterCallback<PointerUpEvent>(e =>
            {
                // Ignores releases without a matching left press on this row, such as a press that
                // started elsewhere.
                if (e.button != 0 || !down) return;
                down = false;
                if (row.HasPointerCapture(e.pointerId)) row.ReleasePointer(e.pointerId);
                // 블록(dragPayload != null)은 팔레트 밖에서 뗐을 때만 바닥에 놓이고, 그 밖에는 클릭으로 처리한다.
                if (!_palette.worldBound.Contains(e.position) && dragPayload != null)
                    _h.DropPaletteAtCursor();
                else
                    onClick?.Invoke();
            });
            return row;
        }

        // ── 세로 도구(되돌리기/다시/복제/삭제/전체보기/거울/건물) ──

        private void BuildVTools()
        {
            var col = Widgets.Box(FlexDirection.Column, 5);
            col.style.position = Position.Absolute;
            col.style.left = 188; col.style.top = 52;
            col.style.width = 50;
            col.style.alignItems = Align.Center;
            Theme.Padding(col, 6, 5);
            _root.Add(col);

            col.Add(IcoBtn("↶", "실행취소 (Ctrl+Z)", () => _h.Undo()));
            col.Add(IcoBtn("↷", "다시실행 (Ctrl+Y)", () => _h.Redo()));
            col.Add(VSep());
            col.Add(IcoBtn("복", "복제 (Ctrl+D)", () => _h.Duplicate()));
            col.Add(IcoBtn("삭", "삭제 (Del)", () => _h.DeleteSelection()));
            col.Add(IcoBtn("전", "전체보기 (F)", () => _h.FrameAll()));
            col.Add(VSep());
            // The mirror button is kept so RefreshToolbar can restyle it when the host's MirrorOn
            // changes.
            _mirrorBtn = IcoBtn("대", "거울(반전) 모드 — 좌우 대칭 배치·편집(데칼코마니)", () => _h.ToggleMirror());
            col.Add(_mirrorBtn);
            col.Add(VSep());
            col.Add(IcoBtn("집", "건물 짓기 — 벽 4면 자동 생성. 천장을 선택해 위로 당기면 지붕이 됨", () => _h.MakeBuilding()));
        }

        private Button IcoBtn(string ico, string tip, Action onClick)
        {
            var b = Widgets.Button(ico, onClick);
            b.style.width = 38; b.style.height = 34;
            Theme.Padding(b, 0, 0);
            b.style.fontSize = 16f;
            Tip(b, tip);
            return b;
        }

        private static VisualElement VSep()
        {
            var s = new VisualElement
            {
                style = { width = 28, height = 1, backgroundColor = Theme.Line2 }
            };
            Theme.Margin(s, 2, 0, 2, 0);
            return s;
        }

        public void RefreshToolbar()
        {
            // Before Build, the button does not exist and the call is a no-op.
            if (_mirrorBtn == null) return;
            bool on = _h.MirrorOn;
            _mirrorBtn.style.color = on ? Theme.Gold : Theme.Text2;
            Theme.BorderColor(_mirrorBtn, on ? Theme.Gold : Theme.Line);
            _mirrorBtn.style.backgroundColor = on ? Theme.Rgb(0x2A2F1A) : Theme.RowBg;
        }

        // ── 문서 탭 줄 ──

        private void BuildDocTabs()
        {
            _docTabs = Widgets.Box(FlexDirection.Row, 4);
            _docTabs.style.position = Position.Absolute;
            _docTabs.style.left = 250; _docTabs.style.top = 52;
            _docTabs.style.flexWrap = Wrap.Wrap;
            _root.Add(_docTabs);
            RefreshDocTabs();
        }

        public void RefreshDocTabs()
        {
            if (_docTabs == null) return;
            // Tabs are rebuilt from scratch from _h.DocTabs. The trailing "+" pill is added after
            // them each time.
            _docTabs.Clear();

            foreach (var doc in _h.DocTabs)
            {
                // tabId and nameForConfirm are copied so each tab's callbacks refer to their own
                // document rather than the loop variable.
                int tabId = doc.Id;
                var tab = Widgets.Pill(doc.Active ? Theme.Rgb(0x2A2F1A) : Theme.RowBg);
                Theme.Padding(tab, 5, 9);
                if (doc.Active) Theme.BorderColor(tab, Theme.Gold);
                Widgets.AttachHover(tab, Theme.RowBgHover, false);
                Tip(tab, (doc.Dirty ? "*수정중 · " : "") + doc.Name);
                tab.Add(Widgets.Text(doc.Icon, 12));

                // A leading "*" marks a document with unsaved changes. The active tab also gets
                // gold text, a gold border and bold weight.
                var nameLabel = Widgets.Text((doc.Dirty ? "*" : "") + doc.Name, 12, doc.Active ? Theme.Gold : Theme.Text2, doc.Active);
                nameLabel.style.marginLeft = 4;
                tab.Add(nameLabel);

                // × 는 클릭 시 이벤트 전파를 막아 탭 전환까지 올라가지 않게 한다.
                var close = Widgets.Text("×", 12, Theme.Muted);
                close.style.marginLeft = 6;
                string nameForConfirm = doc.Name;
                close.RegisterCallback<PointerUpEvent>(e => { e.StopPropagation(); RequestCloseDoc(tabId, nameForConfirm); });
                tab.Add(close);

                // Clicking anywhere on the tab except its × switches to that document.
                tab.RegisterCallback<PointerUpEvent>(_ => _h.SwitchDoc(tabId));
                _docTabs.Add(tab);
            }

            // The add pill has no background colour argument, unlike the document tabs, and always
            // calls NewDoc.
            var add = Widgets.Pill();
            Theme.Padding(add, 5, 11);
            Widgets.AttachHover(add, Theme.RowBgHover, false);
            Tip(add, "새 문서");
            add.Add(Widgets.Text("＋", 12, Theme.Text2, true));
            add.RegisterCallback<PointerUpEvent>(_ => _h.NewDoc());
            _docTabs.Add(add);
        }

        // ── 위치·회전·크기 행 ──
        // 수치칸은 타이핑·좌우 드래그로 바꾸고(포커스 이탈·드래그 끝=확정), 바꾸는 즉시 전송.
        // 선택이 없으면 자동 숨김.

        private void BuildXform()
        {
            _xformRoot = Widgets.Box(FlexDirection.Column, 4);
            _xformRoot.style.position = Position.Absolute;
            _xformRoot.style.top = 92;
            _xformRoot.style.left = Length.Percent(50);
            _xformRoot.style.translate = new Translate(Length.Percent(-50), 0);
            Theme.Solid(_xformRoot, Theme.Rgba(14, 16, 20, 0.92f), 11f);
            Theme.Padding(_xformRoot, 7, 14);
            // The transform block starts hidden. RefreshXform shows it only while the host reports
            // a selection.
            _xformRoot.style.display = DisplayStyle.None;
            _root.Add(_xformRoot);

            // The base indices 0, 3 and 6 map each row's three fields onto the _xf slots for
            // position, rotation and scale.
            _xformRoot.Add(XformRow("위치", 0, "X", "Y", "Z"));
            _xformRoot.Add(XformRow("회전°", 3, "X", "Y", "Z"));
            _xformRoot.Add(XformRow("크기", 6, "X", "Y", "Z"));

            var flipRow = Widgets.Box(FlexDirection.Row);
            flipRow.style.justifyContent = Justify.Center;
            var flipBtn = Widgets.Button("반전", () => _h.FlipSelection());
            Theme.Padding(flipBtn, 4, 12);
            flipBtn.style.fontSize = 11f;
            Tip(flipBtn, "선택 오브젝트를 좌우(월드 X) 반전");
            flipRow.Add(flipBtn);
            _xformRoot.Add(flipRow);
        }

        /// <summary>
        /// Builds one labelled row of three numeric fields. The axes array must hold at least three
        /// entries, since i runs from 0 to 2.
        /// </summary>
        private VisualElement XformRow(string label, int baseIdx, params string[] axes)
        {
            var row = Widgets.Box(FlexDirection.Row, 5);
            row.style.alignItems = Align.Center;
            var l = Widgets.Text(label, 11, Theme.Green, true);
            l.style.marginRight = 3;
            row.Add(l);
            for (int i = 0; i < 3; i++)
            {
                int idx = baseIdx + i;
                row.Add(Widgets.Text(axes[i], 11, Theme.Rgb(0x5BD4FF), true));
                var f = new TextField();
                f.style.width = 54;
                Theme.Solid(f, Theme.Rgba(30, 32, 38, 0.85f), 5f);
                f.style.color = Theme.Gold;
                f.style.fontSize = 11f;
                f.style.unityFontStyleAndWeight = FontStyle.Bold;
                f.style.unityTextAlign = TextAnchor.MiddleRight;
                var input = f.Q(TextField.textInputUssName);
                if (input != null)
                {
                    input.style.backgroundColor = Color.clear;
                    input.style.color = Theme.Gold;
                    Theme.BorderWidth(input, 0);
                }
                // Every text change sends all nine values to the host at once as a live preview.
                f.RegisterValueChangedCallback(_ => PushXform());
                // Losing focus, whether by tabbing away, clicking elsewhere or the scrub's own
                // Blur call, commits the edit as one step through CommitXform.
                f.RegisterCallback<BlurEvent>(_ => _h.CommitXform());
                // Scrubbing is attached after the value and blur callbacks and uses the same field
                // index.
                AttachScrub(f, idx);
                _xf[idx] = f;
                row.Add(f);
            }
            return row;
        }

        // 누르고 끌기(포인터 다운→이동→업) — 임계값(3px) 넘어야 끄는 걸로 보고 값 변경, 아니면 타이핑.
        private void AttachScrub(TextField f, int idx)
        {
            float startX = 0f, startVal = 0f;
            bool moved = false, dragging = false;
            // Rotation fields (indices 3 to 5) move 0.5 degrees per pixel, and position and size
            // fields move 0.02 units per pixel. For example, a 40-pixel drag right adds 20° to a
            // rotation field or 0.8 to a position field.
            float step = idx >= 3 && idx < 6 ? 0.5f : 0.02f;
            f.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                dragging = true;
                moved = false;
                startX = e.position.x;
                // If the field does not parse, TryParse leaves startVal at 0 and the scrub starts
                // from zero.
                float.TryParse(f.value, out startVal);
            });
            f.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                float d = e.position.x - startX;
                // Moves under 3 pixels are ignored so a plain click still places the caret for
                // typing.
                if (!moved && Mathf.Abs(d) < 3f) return;
                if (!moved)
                {
                    moved = true;
                    // Blurring drops keyboard focus from the field. Without that, RefreshXform
                    // would keep skipping it as the focused field and never show host-side
                    // corrections during the drag.
                    f.Blur();
                    // Capturing the pointer once the drag starts keeps move and up events arriving
                    // when the cursor leaves the narrow field.
                    f.CapturePointer(e.pointerId);
                }
                // The value is always computed from the press-time start plus the total offset, so
                // rounding does not build up. It is set without notification and PushXform is
                // called once, so the host gets a single update per move.
                f.SetValueWithoutNotify((startVal + d * step).ToString("F2"));
                PushXform();
            });
            f.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                if (f.HasPointerCapture(e.pointerId)) f.ReleasePointer(e.pointerId);
                // A commit happens only if the pointer actually scrubbed. A click without movement
                // leaves the field for typing, which commits on blur.
                if (moved) _h.CommitXform();
                moved = false;
            });
        }

        private void PushXform()
        {
            var v = new float[9];
            // Every field is re-read on each push, so an unparseable field is sent as 0 alongside
            // the edited value.
            for (int i = 0; i < 9; i++) float.TryParse(_xf[i].value, out v[i]);
            _h.ApplyXform(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
        }

        public void RefreshXform()
        {
            if (_xformRoot == null) return;
            var x = _h.Xform;
            // With nothing selected, the whole block is hidden and the fields and caches are left
            // untouched.
            if (!x.HasSelection) { _xformRoot.style.display = DisplayStyle.None; return; }
            _xformRoot.style.display = DisplayStyle.Flex;

            // The focused element is read once here. Set skips that field, or the field containing
            // it, so host values never overwrite text being typed.
            var focused = _root?.panel?.focusController?.focusedElement as VisualElement;
            void Set(int i, float v)
            {
                var f = _xf[i];
                if (f == null || f == focused || (focused != null && focused.GetFirstAncestorOfType<TextField>() == f)) return;
                // Values within 0.005 of the last shown number are skipped, which is half a step
                // of the two-decimal display. For example, 1.2349 after 1.2300 is not rewritten,
                // while 1.2400 is.
                if (Mathf.Abs(v - _xfCache[i]) < 0.005f && _xfInit) return;
                _xfCache[i] = v;
                f.SetValueWithoutNotify(v.ToString("F2"));
            }
            Set(0, x.Px); Set(1, x.Py); Set(2, x.Pz);
            Set(3, x.RxDeg); Set(4, x.RyDeg); Set(5, x.RzDeg);
            Set(6, x.Sx); Set(7, x.Sy); Set(8, x.Sz);
            // Set this only after the nine writes, so the first pass on a selection always writes
            // every field.
            _xfInit = true;
            // The size fields are enabled or disabled and dimmed only when the lock state flips,
            // not on every refresh.
            if (_sizeLockCache != x.SizeLocked)
            {
                _sizeLockCache = x.SizeLocked;
                for (int i = 6; i < 9; i++)
                {
                    _xf[i].SetEnabled(!x.SizeLocked);
                    _xf[i].style.opacity = x.SizeLocked ? 0.4f : 1f;
                }
            }
        }

        // ── 태양 슬라이더(시간대·방위·고도, 즉시 반영) ──

        private void BuildSunBar()
        {
            var bar = Widgets.Box(FlexDirection.Row, 12);
            bar.style.position = Position.Absolute;
            bar.style.top = 52;
            bar.style.left = Length.Percent(50);
            bar.style.translate = new Translate(Length.Percent(-50), 0);
            bar.style.alignItems = Align.Center;
            Theme.Solid(bar, Theme.Rgba(14, 16, 20, 0.7f), 9f);
            Theme.Padding(bar, 5, 12);
            _root.Add(bar);

            bar.Add(Widgets.Text("태양", 11, Theme.Gold, true));

            // 시간대(0~24) — 값은 "12.5" 처럼 실수로 저장하되, 옆에 HH:MM으로 함께 표시한다(드래그하며 바로 시간대가 읽히도록).
            var hourLbl = Widgets.Text("12:00", 11, Theme.Gold, true);
            // The label reserves width for "HH:MM" so the slider does not shift as the text
            // changes.
            hourLbl.style.minWidth = 40;
            // The initial slider values are set before any callback is registered, so they are not
            // sent to the host until the user moves a slider.
            var hour = new Slider(0f, 24f) { value = 12f };
            hour.style.width = 150;

            // Azimuth covers 0 to 360 and elevation covers 5 to 90.
            var azi = new Slider(0f, 360f) { value = 52f };
            var elev = new Slider(5f, 90f) { value = 60f };
            azi.style.width = 90;
            elev.style.width = 90;
            // 방위·고도 중 하나가 바뀌면 둘 다 즉시 보낸다.
            void OnSunChange() => _h.SetSun(azi.value, elev.value);
            azi.RegisterValueChangedCallback(_ => OnSunChange());
            elev.RegisterValueChangedCallback(_ => OnSunChange());
            hour.RegisterValueChangedCallback(e =>
            {
                float t = e.newValue;
                // Hours and minutes are clamped so the upper end still reads as a valid clock
                // time. t = 12.5 gives "12:30", while t = 24 gives hh 23 and mm 60, clamped to 59,
                // so "23:59".
                int hh = Mathf.Clamp(Mathf.FloorToInt(t), 0, 23);
                int mm = Mathf.Clamp(Mathf.FloorToInt((t - hh) * 60f), 0, 59);
                hourLbl.text = $"{hh:00}:{mm:00}";
                _h.SetSunHour(t);
            });

            bar.Add(Widgets.Text("시간대", 11, Theme.Text2));
            bar.Add(hour);
            bar.Add(hourLbl);
            bar.Add(Widgets.Text("방위", 11, Theme.Text2));
            bar.Add(azi);
            bar.Add(Widgets.Text("고도", 11, Theme.Text2));
            bar.Add(elev);
        }

        // ── BOM · 하이어라키 · 모터 · 능력치 도크 ──

        private void BuildDocks()
        {
            // All four docks come from Dock and are positioned absolutely. Their maxHeight is a
            // share of the root height, and their scroll views handle overflow.
            var bomDock = Dock("재료 명세 (BOM)", out _bomBody);
            bomDock.style.left = 188; bomDock.style.bottom = 12;
            bomDock.style.width = 200;
            bomDock.style.maxHeight = Length.Percent(30);
            _root.Add(bomDock);

            var hierDock = Dock("하이어라키", out _hierBody);
            hierDock.style.right = 12; hierDock.style.top = 52;
            hierDock.style.width = 220;
            hierDock.style.maxHeight = Length.Percent(40);
            _root.Add(hierDock);

            var motorDock = Dock("모터 설정", out _motorBody);
            motorDock.style.left = 250; motorDock.style.top = 92;
            motorDock.style.width = 218;
            motorDock.style.maxHeight = Length.Percent(56);
            // The motor dock starts hidden. RefreshMotor shows it only while the host reports
            // MotorPanelVisible.
            motorDock.style.display = DisplayStyle.None;
            _root.Add(motorDock);
            _motorDock = motorDock;

            var statDock = Dock("능력치", out _statBody);
            statDock.style.right = 12; statDock.style.bottom = 12;
            statDock.style.width = 240;
            statDock.style.maxHeight = Length.Percent(46);
            _root.Add(statDock);
            _statDock = statDock;
        }

        private VisualElement Dock(string title, out VisualElement body)
        {
            var dock = new VisualElement();
            dock.style.position = Position.Absolute;
            Theme.Solid(dock, Theme.Rgba(14, 16, 20, 0.86f), 9f);
            Theme.Padding(dock, 7, 8);

            var t = new Label(title);
            t.style.fontSize = 11f;
            t.style.unityFontStyleAndWeight = FontStyle.Bold;
            t.style.color = Theme.Green;
            t.style.marginBottom = 5;
            dock.Add(t);
            // The title label is remembered per dock so RefreshMotor can rewrite the motor dock's
            // title without rebuilding it.
            _dockTitles[dock] = t;

            var scroll = ScrollStyle.Vertical();
            scroll.style.flexGrow = 1f;
            dock.Add(scroll);
            // Callers receive the scroll view's content container, so rows added to body scroll
            // inside the dock.
            body = scroll.contentContainer;
            return dock;
        }

        // BOM — 상태 줄은 매스 수/선택 종류가 바뀔 때, 목록은 내용이나 보유량이 바뀔 때만 다시 만든다.
        public void RefreshBom()
        {
            if (_bomBody == null) return;
            // The status line is updated only when the mass count or the selected kind name
            // differs from the cached pair. The first call always differs because of the -1 and
            // "\0" start values.
            int mass = _h.MassCount;
            var kind = _h.SelectedKindName;
            if (_statusLabel != null)
            {
                if (mass != _massCache || kind != _kindCache)
                {
                    _massCache = mass; _kindCache = kind;
                    _statusLabel.text = $"매스 {mass}" + (kind != null ? "  ·  선택: " + kind : "");
                }
            }

            // The list is rebuilt only when some entry's required amount or held amount has
            // changed since the last build. Otherwise both the rows and the craft button stay as
            // they are.
            if (_bomInit && BomUnchanged(_h.Bom)) return; // 내용이 같으면 건드리지 않는다
            _bomInit = true;

            // The snapshot is taken before rebuilding, so the next BomUnchanged check compares
            // against what is shown now.
            CacheBom(_h.Bom);
            _bomBody.Clear();
            var bom = _h.Bom;
            if (bom == null || bom.Count == 0)
            {
                _bomBody.Add(Widgets.Text("매스를 배치하세요", 12, Theme.Muted));
                // An empty design is not reported as short, which restores the craft button's
                // normal style.
                ApplyCraftAffordable(false, null);
                return;
            }

            _shortSb.Clear();
            bool short_ = false;
            foreach (var kv in bom)
            {
                int held = _h.HeldOf(kv.Key);
                // A negative held value means the amount is unknown. The row then shows "×need"
                // instead of "held/need" and is never counted as lacking.
                bool known = held >= 0;
                // For example, needing 10 while holding 4 marks the row as lacking and adds "name
                // 6" to the shortage text.
                bool lack = known && held < kv.Value;
                if (lack) short_ = true;
                var row = Widgets.Box(FlexDirection.Row);
                row.style.alignItems = Align.Center;
                // name falls back to the raw key when md carries no Key.
                string icon = Materials.MatByKey.TryGetValue(kv.Key, out var md) ? md.Icon : "";
                string nm = md.Key != null ? md.Name : kv.Key;
                row.Add(Widgets.Text($"{icon} {nm}", 12, lack ? Theme.WarnText : Theme.Text2));
                row.Add(Widgets.Value(known ? $"{held}/{kv.Value}" : $"×{kv.Value}", lack ? Theme.Warn : Theme.Gold));
                _bomBody.Add(row);
                if (lack)
                {
                    if (_shortSb.Length > 0) _shortSb.Append(", ");
                    _shortSb.Append(nm).Append(' ').Append(kv.Value - held);
                }
            }

            // The shortage text exists only when at least one row lacks material. It is shown
            // under a rule and also passed to the craft button's tooltip.
            string shortText = short_ ? _shortSb.ToString() : null;
            if (short_)
            {
                Widgets.Rule(_bomBody, 5f);
                var notice = Widgets.Text("부족: " + shortText, 11, Theme.WarnText);
                notice.style.whiteSpace = WhiteSpace.Normal;
                _bomBody.Add(notice);
            }
            ApplyCraftAffordable(short_, shortText);
        }

        // 제작 버튼 — 색(강조/부족)과 부족 툴팁이 바뀔 때만 스타일을 건드린다.
        private void ApplyCraftAffordable(bool shortOf, string shortText)
        {
            if (_craftBtn == null) return;
            // Restyles only on the first call or when the shortage flag flips. While still short,
            // the tooltip keeps the shortage text from the flip.
            if (_craftStateInit && _craftShortCache == shortOf) return;
            _craftStateInit = true;
            _craftShortCache = shortOf;
            var acc = shortOf ? Theme.Warn : Theme.Accent;
            _craftBtn.style.color = shortOf ? Theme.WarnText : Theme.Accent;
            _craftBtn.style.borderLeftColor = acc;
            _craftBtn.tooltip = shortOf ? "재료 부족 — " + shortText : CRAFT_TIP_OK;
        }

        private bool BomUnchanged(IReadOnlyDictionary<string, int> bom)
        {
            // A null BOM counts as unchanged only if the cache is also empty, which matches how
            // CacheBom stores null.
            if (bom == null) return _bomCache.Count == 0;
            if (bom.Count != _bomCache.Count) return false;
            foreach (var kv in bom)
            {
                if (!_bomCache.TryGetValue(kv.Key, out int b) || b != kv.Value) return false;
                // Held amounts are compared with live _h.HeldOf values, so a change in inventory
                // or storage alone is enough to trigger a rebuild.
                if (!_heldCache.TryGetValue(kv.Key, out int h) || h != _h.HeldOf(kv.Key)) return false;
            }
            return true;
        }

        private void CacheBom(IReadOnlyDictionary<string, int> bom)
        {
            // Both caches are replaced together so their key sets always match the BOM they
            // describe.
            _bomCache.Clear(); _heldCache.Clear();
            if (bom == null) return;
            foreach (var kv in bom) { _bomCache[kv.Key] = kv.Value; _heldCache[kv.Key] = _h.HeldOf(kv.Key); }
        }

        public void RefreshHierarchy()
        {
            if (_hierBody == null) return;
            // The hierarchy is rebuilt fully on every call, one indented line per host row.
            _hierBody.Clear();
            foreach (var row in _h.Hierarchy)
            {
                int id = row.Id;
                var line = Widgets.Box(FlexDirection.Row, 4);
                line.style.alignItems = Align.Center;
                // Indentation grows by 14 pixels per depth level after a base of 6. A row at depth
                // 2 gets a 34-pixel left padding.
                line.style.paddingLeft = 6 + row.Depth * 14;
                line.style.paddingTop = 2;
                line.style.paddingBottom = 2;
                Theme.Radius(line, 5f);
                if (row.Selected) line.style.backgroundColor = Theme.Rgb(0x2A2F1A);

                var eye = Widgets.Text(row.Hidden ? "숨" : "표", 11, row.Hidden ? Theme.Muted : Theme.Text2);
                // Stopping propagation keeps a visibility toggle from also selecting the row
                // through the line's own handler.
                eye.RegisterCallback<PointerUpEvent>(e => { e.StopPropagation(); _h.ToggleVisibility(id); });
                Tip(eye, "표시 토글");
                line.Add(eye);

                var label = Widgets.Text(row.Label, 11, row.Selected ? Theme.Gold : Theme.Text2);
                line.Add(label);

                line.RegisterCallback<PointerUpEvent>(_ => _h.SelectById(id));
                _hierBody.Add(line);
            }
        }

        // 모터 도크 — 매번 Clear 후 다시 만든다.

        public void RefreshMotor()
        {
            if (_motorBody == null) return;
            // When hidden, the dock's old content is left in place and is rebuilt the next time it
            // becomes visible.
            if (!_h.MotorPanelVisible) { _motorDock.style.display = DisplayStyle.None; return; }
            _motorDock.style.display = DisplayStyle.Flex;
            // The dock title carries the host's current motor label, written through the title
            // saved by Dock.
            _dockTitles[_motorDock].text = "모터 설정 " + _h.MotorLabel;
            _motorBody.Clear();

            // ── 회전축 선택(MotorAxes.List) ──
            _motorBody.Add(Widgets.Text("회전축", 10, Theme.Muted));
            var axRow = Widgets.Box(FlexDirection.Row, 4);
            // At most the first two axes of MotorAxes.List are offered as chips, even if the list
            // holds more.
            for (int i = 0; i < MotorAxes.List.Length && i < 2; i++)
            {
                int ai = i;
                var ax = MotorAxes.List[i];
                var chip = Widgets.Pill(_h.MotorAxis == i ? Theme.Rgb(0x2A2F1A) : Theme.RowBg);
                Theme.Padding(chip, 6, 10);
                if (_h.MotorAxis == i) Theme.BorderColor(chip, Theme.Gold);
                Widgets.AttachHover(chip, Theme.RowBgHover, false);
                Tip(chip, ax.Name);
                chip.Add(Widgets.Text(ax.Icon, 13, _h.MotorAxis == i ? Theme.Gold : Theme.Text2));
                chip.RegisterCallback<PointerUpEvent>(_ => _h.SetMotorAxis(ai));
                axRow.Add(chip);
            }
            _motorBody.Add(axRow);

            // ── 속도 슬라이더(실시간 반영) ──
            var spRow = Widgets.Box(FlexDirection.Row, 6);
            spRow.style.alignItems = Align.Center;
            spRow.Add(Widgets.Text("속도", 11, Theme.Muted));
            // Speed runs from 0 to 2. Dragging sends each value live through SetMotorSpeed, and
            // releasing the pointer commits it once.
            var spd = new Slider(0f, 2f) { value = _h.MotorSpeed };
            spd.style.flexGrow = 1f;
            var spv = Widgets.Text(_h.MotorSpeed.ToString("F2"), 11, Theme.Green);
            spd.RegisterValueChangedCallback(e => { _h.SetMotorSpeed(e.newValue); spv.text = e.newValue.ToString("F2"); });
            spd.RegisterCallback<PointerUpEvent>(_ => _h.CommitMotorSpeed());
            spRow.Add(spd);
            spRow.Add(spv);
            _motorBody.Add(spRow);

            // ── 왕복(yoyo) + 켰을 때만 스윙° ──
            var yoyo = Widgets.Pill(_h.MotorYoyo ? Theme.Rgb(0x2A2F1A) : Theme.RowBg);
            Theme.Padding(yoyo, 5, 9);
            Widgets.AttachHover(yoyo, Theme.RowBgHover, false);
            yoyo.Add(Widgets.Text((_h.MotorYoyo ? "●" : "○") + " 왕복(yoyo) — 왔다갔다 스윙", 11,
                _h.MotorYoyo ? Theme.Gold : Theme.Text2));
            yoyo.RegisterCallback<PointerUpEvent>(_ => _h.ToggleMotorYoyo());
            _motorBody.Add(yoyo);
            // The swing slider exists only while yoyo is on, so toggling yoyo takes a later
            // RefreshMotor to show or hide it.
            if (_h.MotorYoyo)
            {
                var swRow = Widgets.Box(FlexDirection.Row, 6);
                swRow.style.alignItems = Align.Center;
                swRow.Add(Widgets.Text("스윙°", 11, Theme.Muted));
                var sw = new Slider(0f, 360f) { value = _h.MotorSwingDeg };
                sw.style.flexGrow = 1f;
                var swv = Widgets.Text(Mathf.RoundToInt(_h.MotorSwingDeg).ToString(), 11, Theme.Green);
                sw.RegisterValueChangedCallback(e => { _h.SetMotorSwing(e.newValue); swv.text = Mathf.RoundToInt(e.newValue).ToString(); });
                sw.RegisterCallback<PointerUpEvent>(_ => _h.CommitMotorSwing());
                swRow.Add(sw);
                swRow.Add(swv);
                _motorBody.Add(swRow);
            }

            // ── 미리보기 재생/정지 ──
            var play = Widgets.Button(_h.MotorPreviewOn ? "미리보기 정지" : "▶ 미리보기 재생", () => _h.ToggleMotorPreview());
            Theme.Padding(play, 7, 8);
            play.style.fontSize = 12f;
            play.style.color = _h.MotorPreviewOn ? Theme.Rgb(0x0E1014) : Theme.Green;
            play.style.backgroundColor = _h.MotorPreviewOn ? Theme.Green : Theme.Rgb(0x2A4A2F);
            _motorBody.Add(play);

            // ── 연결된 오브젝트 목록 + 연결 오브젝트 추가 ──
            _motorBody.Add(Widgets.Text("연결 오브젝트 (모터와 함께 회전)", 10, Theme.Green, true));
            var links = _h.MotorLinks;
            if (links.Count == 0)
                _motorBody.Add(Widgets.Text("연결된 오브젝트 없음", 10, Theme.Muted));
            for (int i = 0; i < links.Count; i++)
            {
                var lk = links[i];
                int lid = lk.Id;
                var ln = Widgets.Box(FlexDirection.Row, 4);
                ln.style.alignItems = Align.Center;
                // Nested links get an extra marker after their label.
                ln.Add(Widgets.Text(lk.Label + (lk.Nested ? "중첩" : ""), 10, Theme.Text2));
                var kindChip = Widgets.Pill(null);
                Theme.Padding(kindChip, 3, 6);
                kindChip.style.marginLeft = StyleKeyword.Auto;
                Tip(kindChip, "회전 ↔ 피스톤(평행이동)");
                kindChip.Add(Widgets.Text(lk.Piston ? "피스톤" : "회전", 10,
                    lk.Piston ? Theme.Orange : Theme.Text2));
                // Stopping propagation keeps the chip click inside the link row, so only the
                // piston/rotation toggle runs.
                kindChip.RegisterCallback<PointerUpEvent>(e => { e.StopPropagation(); _h.ToggleMotorPistonLink(lid); });
                ln.Add(kindChip);
                var unlink = Widgets.Text("삭제", 10, Theme.Warn);
                unlink.style.marginLeft = 4;
                unlink.RegisterCallback<PointerUpEvent>(e => { e.StopPropagation(); _h.UnlinkMotor(lid); });
                ln.Add(unlink);
                _motorBody.Add(ln);
            }
            // The same button starts and cancels link picking. Its text and inverted colours show
            // when the host is in picking mode.
            var linkBtn = Widgets.Button(
                _h.MotorLinkPicking ? "연결할 오브젝트 클릭…(취소=다시 클릭)" : "+ 연결 오브젝트 추가",
                () => _h.ToggleMotorLinkPick());
            Theme.Padding(linkBtn, 7, 8);
            linkBtn.style.fontSize = 12f;
            linkBtn.style.color = _h.MotorLinkPicking ? Theme.Rgb(0x0E1014) : Theme.Green;
            linkBtn.style.backgroundColor = _h.MotorLinkPicking ? Theme.Green : Theme.Rgba(124, 255, 138, 0.12f);
            _motorBody.Add(linkBtn);
        }

        public void RefreshStats()
        {
            if (_statBody == null) return;
            // The stats dock is cleared and rebuilt in full each time, including on every orb-slot
            // click made inside it.
            _statBody.Clear();
            var s = _h.Stats;

            // 지붕(물매)이 선택되면 능력치 최상단에 설계 파라미터 슬라이더
            // (바뀌면 실시간 반영, 놓으면 확정).
            if (s.RoofSelected)
            {
                // Roof sliders appear first only while a roof is selected. Both sliders commit
                // through the same CommitRoof on release.
                _statBody.Add(Widgets.Text("지붕 조절", 11, Theme.Green, true));
                _statBody.Add(SliderRow("높이 (물매)", 0.2f, 3.5f, s.RoofHeight, v => _h.SetRoofHeight(v), () => _h.CommitRoof()));
                _statBody.Add(SliderRow("부풀림 (돔)", 0f, 1f, s.RoofBulge, v => _h.SetRoofBulge(v), () => _h.CommitRoof()));
                _statBody.Add(Note("위로 당기면(높이↑) 지붕이 서고, 부풀림↑이면 돔형이 됩니다. 폭·회전은 이동/크기 기즈모로."));
            }

            // 종류
            _statBody.Add(Widgets.Text("종류", 11, Theme.Rgb(0x5BD4FF), true));
            var kindRow = Widgets.Box(FlexDirection.Row, 4);
            kindRow.style.flexWrap = Wrap.Wrap;
            // One pill per blueprint kind. The current kind is highlighted, and clicking another
            // sets the document's kind.
            foreach (var kd in BlueprintKinds.List)
                kindRow.Add(MiniPill(kd.Icon + " " + kd.Name, s.Kind == kd.Key, () => _h.SetDocKind(kd.Key)));
            _statBody.Add(kindRow);

            // The sections that follow depend on the kind: weapon, armor and building have their
            // own, and any other kind gets one short note.
            if (s.Kind == BlueprintKind.Weapon)
            {
                _statBody.Add(Widgets.Text("무기 계열", 11, Theme.Rgb(0x5BD4FF), true));
                var line = Widgets.Box(FlexDirection.Row, 4);
                line.style.flexWrap = Wrap.Wrap;
                foreach (var w in WeaponLineDefs.List)
                    line.Add(MiniPill(w.Icon + " " + w.Name, s.Line == w.Key, () => _h.SetWeaponLine(w.Key)));
                _statBody.Add(line);
                _statBody.Add(Widgets.Text("용도(불일치 작업 시 내구 급소모)", 11, Theme.Rgb(0x5BD4FF), true));
                var roleRow = Widgets.Box(FlexDirection.Row, 4);
                roleRow.style.flexWrap = Wrap.Wrap;
                foreach (var w in WeaponRoleDefs.List)
                    roleRow.Add(MiniPill(w.Icon + " " + w.Name, s.Role == w.Key, () => _h.SetWeaponRole(w.Key)));
                _statBody.Add(roleRow);

                // ── 장착 스킬 구슬(무기 전용) — 6칸(숫자키 1~6) + 보유 구슬 목록
                BuildOrbSection();

                _statBody.Add(Widgets.Text("그립포인트(캐릭터 손 부착점)", 11, Theme.Rgb(0x5BD4FF), true));
                var gripRow = Widgets.Box(FlexDirection.Row, 4);
                gripRow.Add(MiniPill("지정", false, () => _h.AddGrip()));
                gripRow.Add(MiniPill("해제", false, () => _h.RemoveGrip()));
                _statBody.Add(gripRow);

                // Weapon numbers appear only when the host supplies them. The selector pills, orb
                // section, grip controls and note are shown either way.
                var weapon = s.Weapon;
                if (weapon != null)
                {
                    _statBody.Add(StatRow("그립", s.HasGrip ? "지정됨" : "미지정"));
                    _statBody.Add(StatRow("공격력", weapon.Atk.ToString("0.#")));
                    _statBody.Add(StatRow("공격속도", weapon.AtkSpd.ToString("0.##")));
                    _statBody.Add(StatRow("무게", weapon.Weight.ToString("0.#") + " kg"));
                    _statBody.Add(StatRow("손잡", weapon.TwoHand ? "양손" : "한손"));
                    _statBody.Add(StatRow("사거리", weapon.Range.ToString("0.##") + " 타일"));
                    _statBody.Add(StatRow("내구도", weapon.DurMax.ToString()));
                    // The attribute name is shown only when the weapon has one and it is found in
                    // Materials.AttrDefs. Otherwise the row reads "없음".
                    _statBody.Add(StatRow("속성", weapon.Attr.HasValue && Materials.AttrDefs.TryGetValue(weapon.Attr.Value, out var ad) ? ad.Name : "없음"));
                }
                _statBody.Add(Note("무거울수록 공격력↑·공격속도↓ · 길수록 사거리↑ · 3kg↑=양손무기"));
            }
            else if (s.Kind == BlueprintKind.Armor)
            {
                var a = s.Armor;
                if (a != null)
                {
                    _statBody.Add(StatRow("방어력", a.Def.ToString()));
                    _statBody.Add(StatRow("체력", "+" + a.Hp));
                    if (a.Resists != null && a.Resists.Count > 0)
                    {
                        var sb = new System.Text.StringBuilder();
                        foreach (var kv in a.Resists)
                        {
                            if (sb.Length > 0) sb.Append(", ");
                            // Resist values are fractions shown as whole percentages. For example,
                            // 0.25 becomes 25%, and an attribute missing from AttrDefs is shown by
                            // its raw key.
                            sb.Append(Materials.AttrDefs.TryGetValue(kv.Key, out var ad) ? ad.Name : kv.Key.ToString())
                              .Append(' ').Append(Mathf.RoundToInt((float)kv.Value * 100f)).Append('%');
                        }
                        _statBody.Add(StatRow("내성", sb.ToString()));
                    }
                }
                _statBody.Add(Note("견고한 블록(쇠판·돌판)↑=방어↑ · 곰의 심장=체력↑ · 속성 구슬=그 속성 내성"));
            }
            else if (s.Kind == BlueprintKind.Building)
            {
                _statBody.Add(Widgets.Text("역할(기능)", 11, Theme.Rgb(0x5BD4FF), true));
                var roleRow = Widgets.Box(FlexDirection.Row, 4);
                roleRow.style.flexWrap = Wrap.Wrap;
                foreach (var br in BuildingRoleDefs.List)
                    roleRow.Add(MiniPill(br.Icon + " " + br.Name, s.BuildingRole == br.Key, () => _h.SetBuildingRole(br.Key)));
                _statBody.Add(roleRow);
                // The role name starts at the fallback "장식" and is replaced by the name of any
                // BuildingRoleDefs entry whose key matches the current role.
                string roleName = "장식";
                foreach (var br in BuildingRoleDefs.List) if (br.Key == s.BuildingRole) roleName = br.Name;
                _statBody.Add(StatRow("역할", roleName));
                _statBody.Add(StatRow("내구도(HP)", s.Building.Hp.ToString()));
                if (s.Building.Reinforced) _statBody.Add(StatRow("철근콘크리트", "×2"));
                // 주거 역할이면 스냅샷의 실내 판정(DwellValid/DwellReason)을 보여 준다.
                if (s.BuildingRole == "house")
                {
                    if (s.DwellValid)
                    {
                        _statBody.Add(StatRow("침상(수용)", s.DwellCapacity + "명"));
                        _statBody.Add(StatRow("실내 부피", s.DwellVolume.ToString("0.#")));
                        _statBody.Add(Note("벽·지붕으로 감싼 실내가 클수록 더 많은 생존자가 살 수 있어요."));
                    }
                    else
                    {
                        _statBody.Add(Widgets.Text("주거 불인정", 12, Theme.Rgb(0xFF8A8A), true));
                        var why = Note(s.DwellReason + " — 사방을 벽으로 두르고 지붕을 덮어 실내 공간을 만들어야 생존자가 살 수 있어요.");
                        why.style.color = Theme.Rgb(0xFFB0B0);
                        _statBody.Add(why);
                    }
                }
                else
                    _statBody.Add(Note("역할 부여 시 그 건물처럼 작동 · (시멘트·흙)+철=내구 ×2"));
            }
            else
                _statBody.Add(Note(s.Kind == BlueprintKind.Boat ? "배 — 물 위 이동" : "탑승물 — 모터/엔진으로 추진"));
        }

        /// <summary>
        /// Labelled slider with a two-decimal readout. onChange fires on every value change for
        /// live preview, and onCommit fires on pointer release.
        /// </summary>
        private VisualElement SliderRow(string label, float lo, float hi, float val, Action<float> onChange, Action onCommit)
        {
            var col = Widgets.Box(FlexDirection.Column, 2);
            var head = Widgets.Box(FlexDirection.Row, 4);
            head.Add(Widgets.Text(label, 11, Theme.Text2));
            var valLbl = Widgets.Text(val.ToString("F2"), 11, Theme.Gold, true);
            valLbl.style.marginLeft = StyleKeyword.Auto;
            head.Add(valLbl);
            col.Add(head);
            var sl = new Slider(lo, hi) { value = val };
            sl.RegisterValueChangedCallback(e => { onChange(e.newValue); valLbl.text = e.newValue.ToString("F2"); });
            sl.RegisterCallback<PointerUpEvent>(_ => onCommit());
            col.Add(sl);
            return col;
        }

        // 스킬 구슬 섹션: 6칸 — 각 칸은 숫자키 1~6과 1:1이다. 칸을 고른 뒤(_orbSlot) 아래 보유 목록에서
        // 구슬을 고르면 그 칸에 박히고, 구슬이 든 선택된 칸을 다시 누르면 빼낸다.
        private int _orbSlot;
 
        private void BuildOrbSection()
        {
            var orbs = _h.SkillOrbs();
            // The selected slot persists between rebuilds. It is clamped back to slot 0 if it is
            // ever outside 0 to 5.
            if (_orbSlot < 0 || _orbSlot >= 6) _orbSlot = 0;
            // powered counts the non-empty orb IDs the host returns, shown as "n / 6" in the
            // header.
            int powered = 0;
            for (int i = 0; i < orbs.Count; i++)
                if (!string.IsNullOrEmpty(orbs[i])) powered++;
            _statBody.Add(Widgets.Text($"스킬 구슬 {powered} / 6 · 칸 번호 = 인게임 숫자키", 11, Theme.Rgb(0x5BD4FF), true));
            var slotRow = Widgets.Box(FlexDirection.Row, 4);
            slotRow.style.flexWrap = Wrap.Wrap;
            for (int i = 0; i < 6; i++)
            {
                int slot = i;
                string id = i < orbs.Count ? orbs[i] : null;
                bool has = !string.IsNullOrEmpty(id);
                string ico = "·";
                if (has && SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var meta)) ico = meta.Icon;
                string label = (_orbSlot == i ? "▸" : " ") + NumStr.Of(i + 1) + " " + ico;
                // A slot pill is highlighted when it is selected or filled. Clicking a filled slot
                // that is already selected clears it, and any other click just selects that slot.
                // Both cases then rebuild the dock.
                slotRow.Add(MiniPill(label, _orbSlot == i || has, () =>
                {
                    if (has && _orbSlot == slot) _h.ClearSkillOrb(slot);
                    else _orbSlot = slot;
                    RefreshStats();
                }));
            }
            _statBody.Add(slotRow);
            var avail = _h.AvailableSkillOrbs();
            if (avail.Count == 0)
                _statBody.Add(Widgets.Text("보유한 스킬 구슬이 없습니다 — 몬스터가 떨굽니다", 10, Theme.Text2));
            else
            {
                _statBody.Add(Widgets.Text("↓ 누르면 " + NumStr.Of(_orbSlot + 1) + "번 칸에 박습니다", 10, Theme.Text2));
                var orbRow = Widgets.Box(FlexDirection.Row, 4);
                orbRow.style.flexWrap = Wrap.Wrap;
                for (int i = 0; i < avail.Count; i++)
                {
                    var row = avail[i];
                    string lbl = row.Icon + " " + row.Name + (row.Count > 1 ? " ×" + NumStr.Of(row.Count) : "");
                    // The target slot is taken when the list is built, so a click fills the slot
                    // that was selected then.
                    string cap = row.SkillId; int target = _orbSlot;
                    orbRow.Add(MiniPill(lbl, row.Equipped, () =>
                    {
                        _h.SetSkillOrb(target, cap);
                        var now = _h.SkillOrbs();
                        // After placing an orb, the selection moves to the first empty slot. For
                        // example, with slots 1 to 3 filled after the placement, it moves to 4. If
                        // all six are full, the selection stays where it was.
                        for (int j = 0; j < 6; j++) if (j < now.Count && string.IsNullOrEmpty(now[j])) { _orbSlot = j; break; }
                        RefreshStats();
                    }));
                }
                _statBody.Add(orbRow);
            }
        }

        /// <summary>
        /// Compact toggle pill used by all the selectors in the stats dock. When on, it gets a
        /// darker background, gold border and bold gold text.
        /// </summary>
        private static VisualElement MiniPill(string text, bool on, Action onClick)
        {
            var p = Widgets.Pill(on ? Theme.Rgb(0x2A2F1A) : Theme.RowBg);
            Theme.Padding(p, 4, 8);
            p.style.marginBottom = 4;
            if (on) Theme.BorderColor(p, Theme.Gold);
            Widgets.AttachHover(p, Theme.RowBgHover, false);
            p.Add(Widgets.Text(text, 10, on ? Theme.Gold : Theme.Text2, on));
            p.RegisterCallback<PointerUpEvent>(_ => onClick());
            return p;
        }

        private static VisualElement StatRow(string k, string v)
        {
            var row = Widgets.Box(FlexDirection.Row);
            row.style.alignItems = Align.Center;
            row.Add(Widgets.Text(k, 12, Theme.Muted));
            row.Add(Widgets.Value(v, Theme.Gold));
            return row;
        }

        private static Label Note(string text)
        {
            var l = Widgets.Text(text, 10, Theme.Muted);
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.marginTop = 4;
            return l;
        }

        // ── 하단 안내 줄·줌 표시·토스트 ──

        private void BuildStatusAndTips()
        {
            // The status label starts as "매스 0" until the first RefreshBom writes the real count
            // and selection.
            _statusLabel = new Label("매스 0");
            _statusLabel.style.position = Position.Absolute;
            _statusLabel.style.bottom = 8;
            _statusLabel.style.left = Length.Percent(50);
            _statusLabel.style.translate = new Translate(Length.Percent(-50), 0);
            Theme.Solid(_statusLabel, Theme.Rgba(14, 16, 20, 0.86f), 0f);
            Theme.Padding(_statusLabel, 5, 12);
            _statusLabel.style.color = Theme.Gold;
            _statusLabel.style.fontSize = 12f;
            _statusLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            _statusLabel.pickingMode = PickingMode.Ignore;
            _root.Add(_statusLabel);

            // The hint row is centred 40 pixels above the bottom, just above the status label. It
            // ignores picking so it never blocks clicks to the view.
            var tipRow = Widgets.Box(FlexDirection.Row, 6);
            tipRow.style.position = Position.Absolute;
            tipRow.style.bottom = 40;
            tipRow.style.left = Length.Percent(50);
            tipRow.style.translate = new Translate(Length.Percent(-50), 0);
            tipRow.style.flexWrap = Wrap.Wrap;
            tipRow.style.justifyContent = Justify.Center;
            tipRow.style.maxWidth = 820;
            Theme.Solid(tipRow, Theme.Rgba(10, 12, 16, 0.30f), 8f);
            Theme.Padding(tipRow, 5, 12);
            tipRow.pickingMode = PickingMode.Ignore;
            _root.Add(tipRow);

            // Only the zoom label is kept for updates. The long shortcut hint beside it is fixed
            // text.
            _zoomLabel = Widgets.Text("조작 100%", 10, Theme.Green, true);
            tipRow.Add(_zoomLabel);
            tipRow.Add(Widgets.Text("WASD 이동 · 우드래그 회전 · 휠 줌 · 중드래그/Space 팬 · 좌클릭 선택·기즈모 · F 전체보기 · Del 삭제 · Ctrl+Z/Y 취소/복구 · Ctrl+C/V/D 복사/붙여넣기/복제 · Ctrl+S 저장", 10, Theme.Rgb(0xB9C2CF)));
        }

        public void RefreshZoom()
        {
            if (_zoomLabel == null) return;
            float pct = _h.ZoomPercent;
            // Unchanged zoom skips the text write. For example, 87.6 shows as "조작 88%".
            if (Mathf.Approximately(pct, _lastZoom)) return;
            _lastZoom = pct;
            _zoomLabel.text = "조작 " + Mathf.RoundToInt(pct) + "%";
        }

        public void RefreshTopBar()
        {
            // The host name is copied in without notification so the field's change callback does
            // not write it straight back. A null name is treated as empty.
            if (_nameField != null && _nameField.value != (_h.DocName ?? ""))
                _nameField.SetValueWithoutNotify(_h.DocName ?? "");
        }

        public void SetMarquee(Vector2? a, Vector2? b)
        {
            if (_marquee == null) return;
            // A missing corner hides the marquee, which is how callers end a drag selection.
            if (a == null || b == null) { _marquee.style.display = DisplayStyle.None; return; }
            var pa = ScreenToPanel(a.Value);
            var pb = ScreenToPanel(b.Value);
            // Taking the min and max of each axis makes the rectangle correct whichever direction
            // the drag went.
            float x0 = Mathf.Min(pa.x, pb.x), x1 = Mathf.Max(pa.x, pb.x);
            float y0 = Mathf.Min(pa.y, pb.y), y1 = Mathf.Max(pa.y, pb.y);
            _marquee.style.display = DisplayStyle.Flex;
            _marquee.style.left = x0;
            _marquee.style.top = y0;
            _marquee.style.width = x1 - x0;
            _marquee.style.height = y1 - y0;
        }

        // 화면(좌하단 원점) → UI Toolkit 패널 좌표(상단 원점). 주입된 변환이 있으면 그것을 쓴다.
        private Vector2 ScreenToPanel(Vector2 screenBottomLeft)
        {
            if (_screenToPanel != null) return _screenToPanel(screenBottomLeft);
            // Screen coordinates start at the bottom, panel coordinates at the top. For example,
            // with a 1080-pixel-high screen, y = 100 becomes 980.
            var scr = new Vector2(screenBottomLeft.x, Screen.height - screenBottomLeft.y);
            var panel = _root?.panel;
            if (panel == null) return scr;
            // RuntimePanelUtils maps the flipped point into the panel's own space, accounting for
            // the panel's scaling.
            return RuntimePanelUtils.ScreenToPanel(panel, scr);
        }

        // 포인터 아래 최상위 요소가 루트가 아닌 UI 요소인지 판정한다.
        public bool IsPointerOverUi(Vector2 screenBottomLeft)
        {
            var panel = _root?.panel;
            if (panel == null) return false;
            var p = ScreenToPanel(screenBottomLeft);
            // Points that map to NaN are treated as not over the UI.
            if (float.IsNaN(p.x) || float.IsNaN(p.y)) return false;
            var hit = panel.Pick(p);
            // The root ignores picking, so a hit means some real widget is under the pointer.
            // Empty space returns null and counts as not over the UI.
            return hit != null && hit != _root;
        }

        // 호환용 — 아무 일도 하지 않는다.
        public void SetPanCursor(bool on) { }

        public void Flash(string msg)
        {
            if (_flash == null) return;
            _flash.text = msg;
            _flash.style.display = DisplayStyle.Flex;
            // Pausing the earlier hide timer means a new message gets its full 2.2 seconds instead
            // of disappearing on the previous toast's schedule.
            _flashTimer?.Pause();
            // The hide is scheduled on the label itself, 2200 milliseconds from now.
            _flashTimer = _flash.schedule.Execute(() => _flash.style.display = DisplayStyle.None).StartingIn(2200);
        }

        // ════════════════════════════════ 공용 모달(안내/불러오기/전역적용) ════════════════════════════════

        private void OpenModal(string title, Color titleCol, Action<VisualElement> fill, float width)
        {
            // Clearing first means only one modal exists at a time. Opening a new one replaces
            // whatever was showing.
            _modalLayer.Clear();
            _modalLayer.style.display = DisplayStyle.Flex;
            _modalLayer.style.backgroundColor = Color.clear; // 배경은 투명(딤 없음)
            _modalLayer.style.alignItems = Align.Center;
            _modalLayer.style.justifyContent = Justify.Center;

            var box = new VisualElement();
            box.style.width = width;
            box.style.maxWidth = Length.Percent(92);
            box.style.maxHeight = Length.Percent(82);
            Theme.Solid(box, Theme.Rgba(14, 16, 20, 0.97f), 14f);
            Theme.BorderColor(box, Theme.Line2);
            Theme.Padding(box, 16f, 16f);
            _modalLayer.Add(box);

            var t = new Label(title);
            t.style.fontSize = 14f;
            t.style.unityFontStyleAndWeight = FontStyle.Bold;
            t.style.color = titleCol;
            t.style.marginBottom = 10;
            t.style.whiteSpace = WhiteSpace.Normal;
            box.Add(t);

            // The caller fills the box between the title and the close row.
            fill(box);

            var btnRow = Widgets.Box(FlexDirection.Row);
            btnRow.style.justifyContent = Justify.FlexEnd;
            btnRow.style.marginTop = 12;
            // Every OpenModal box ends with the same close button.
            btnRow.Add(Widgets.Button("닫기", CloseModal));
            box.Add(btnRow);
        }

        private void CloseModal()
        {
            _modalLayer.Clear();
            _modalLayer.style.display = DisplayStyle.None;
        }

        private void RequestCloseDoc(int id, string name)
        {
            // A clean document closes at once. Only unsaved ones get the confirmation dialog.
            if (!_h.IsDocDirty(id)) { _h.CloseDoc(id); return; }
            // Save works on the active document, so the closed tab is made active for it and the
            // tab that was active is brought back afterwards.
            var cur = id;
            // cur starts as the closed tab's id and becomes the id of whichever tab the host
            // reports as active.
            foreach (var t in _h.DocTabs) if (t.Active) cur = t.Id;
            OpenConfirm("저장하지 않고 닫을까요?",
                "\"" + (string.IsNullOrEmpty(name) ? "새 설계도" : name) + "\" 에 저장하지 않은 변경이 있습니다. 닫으면 되돌릴 수 없습니다.",
                "저장하고 닫기", () => { _h.SwitchDoc(id); _h.Save(); _h.CloseDoc(id); _h.SwitchDoc(cur); },
                "저장 안 함", () => _h.CloseDoc(id));
        }

        private void OpenConfirm(string title, string body, string okText, Action onOk, string dangerText, Action onDanger)
        {
            _modalLayer.Clear();
            _modalLayer.style.display = DisplayStyle.Flex;
            _modalLayer.style.backgroundColor = Color.clear; // 배경은 투명(딤 없음)
            _modalLayer.style.alignItems = Align.Center;
            _modalLayer.style.justifyContent = Justify.Center;

            var box = new VisualElement();
            box.style.width = 380;
            box.style.maxWidth = Length.Percent(92);
            Theme.Solid(box, Theme.Rgba(14, 16, 20, 0.97f), 14f);
            Theme.BorderColor(box, Theme.Line2);
            Theme.Padding(box, 16f, 16f);
            _modalLayer.Add(box);

            var t = new Label(title);
            t.style.fontSize = 14f;
            t.style.unityFontStyleAndWeight = FontStyle.Bold;
            t.style.color = Theme.Accent;
            t.style.marginBottom = 8;
            t.style.whiteSpace = WhiteSpace.Normal;
            box.Add(t);

            var b = Widgets.Text(body, 12, Theme.Text2);
            b.style.whiteSpace = WhiteSpace.Normal;
            box.Add(b);

            var btnRow = Widgets.Box(FlexDirection.Row, 6);
            btnRow.style.justifyContent = Justify.FlexEnd;
            btnRow.style.marginTop = 14;
            // Both action buttons close the modal before running their action, so an action that
            // opens another modal is not wiped by this one closing.
            var danger = Widgets.Button(dangerText, () => { CloseModal(); onDanger?.Invoke(); });
            danger.style.color = Theme.WarnText;
            Widgets.AccentEdge(danger, Theme.Warn, 3f, true);
            btnRow.Add(Widgets.Button("취소", CloseModal));
            btnRow.Add(danger);
            // Button order from left to right is cancel, the destructive choice, then the primary
            // action.
            btnRow.Add(Widgets.PrimaryButton(okText, () => { CloseModal(); onOk?.Invoke(); }));
            box.Add(btnRow);
        }

        private void OpenRecipeModal()
        {
            var rows = _h.ListRecipes();
            // The count in the title covers only the user's own recipes. Global entries are listed
            // too but not counted.
            int own = 0; foreach (var r in rows) if (!r.Global) own++;
            OpenModal($"내 레시피 불러오기 ({own}개)", Theme.Green, box =>
            {
                var scroll = ScrollStyle.Vertical();
                scroll.style.flexGrow = 1f;
                box.Add(scroll);
                bool printedGlobalHeader = false;
                foreach (var r in rows)
                {
                    // The global header is printed once, just before the first global row in the
                    // host's list order.
                    if (r.Global && !printedGlobalHeader)
                    {
                        printedGlobalHeader = true;
                        scroll.contentContainer.Add(Widgets.Text("전역 모델 (관리자)", 12, Theme.Orange, true));
                    }
                    string id = r.Id; bool glob = r.Global;
                    var row = Widgets.Pill(null);
                    row.style.marginBottom = 6;
                    Theme.Padding(row, 8, 12);
                    if (glob) Theme.BorderColor(row, Theme.Rgb(0xFFAE5A, 0.4f));
                    Widgets.AttachHover(row, Theme.RowBgHover, false);
                    row.Add(Widgets.Text(r.KindIcon, 13));
                    var name = Widgets.Text(r.Name, 13, Theme.Text, true);
                    name.style.marginLeft = 8;
                    name.style.flexGrow = 1f;
                    row.Add(name);
                    row.Add(Widgets.Text(r.KindName, 10, glob ? Theme.Orange : Theme.Muted));
                    // The modal closes before LoadRecipe, passing along whether the chosen row is
                    // global.
                    row.RegisterCallback<PointerUpEvent>(_ => { CloseModal(); _h.LoadRecipe(id, glob); });
                    scroll.contentContainer.Add(row);
                }
                if (rows.Count == 0) scroll.contentContainer.Add(Note("저장된 레시피가 없습니다. 만들어서 저장하면 여기에 나타납니다."));
            }, 460);
        }

        private void OpenPublishModal()
        {
            var targets = _h.ListSkinTargets();
            OpenModal("외형을 바꿀 대상 선택 — 건물 · 자원 · 동물 · 플레이어 · 몬스터 (저장 시 전역 적용 · 관리자 전용)",
                Theme.Orange, box =>
                {
                    var search = new TextField();
                    Theme.Solid(search, Theme.Rgba(30, 32, 38, 0.85f), 9f);
                    Theme.BorderColor(search, Theme.Rgb(0xFFD479, 0.4f));
                    search.style.marginBottom = 10;
                    box.Add(search);

                    var scroll = ScrollStyle.Vertical();
                    scroll.style.flexGrow = 1f;
                    box.Add(scroll);
                    var grid = new VisualElement();
                    grid.style.flexDirection = FlexDirection.Row;
                    grid.style.flexWrap = Wrap.Wrap;
                    scroll.contentContainer.Add(grid);

                    void Refill(string q)
                    {
                        grid.Clear();
                        foreach (var t in targets)
                        {
                            // The query is already trimmed and lowercased. An empty query shows
                            // every target, and otherwise a target stays if its name or id
                            // contains the query.
                            if (!string.IsNullOrEmpty(q)
                                && (t.Name == null || !t.Name.ToLowerInvariant().Contains(q))
                                && (t.Id == null || !t.Id.ToLowerInvariant().Contains(q)))
                                continue;
                            string id = t.Id;
                            var tile = Widgets.Pill(null);
                            tile.style.flexDirection = FlexDirection.Column;
                            tile.style.width = 104;
                            tile.style.height = 74;
                            tile.style.marginRight = 8;
                            tile.style.marginBottom = 8;
                            tile.style.alignItems = Align.Center;
                            tile.style.justifyContent = Justify.Center;
                            Widgets.AttachHover(tile, Theme.RowBgHover, false);
                            Tip(tile, t.Name);
                            var iconLbl = Widgets.Text(t.Icon, 22);
                            tile.Add(iconLbl);
                            tile.Add(Widgets.Text(t.Name, 11, Theme.Text2));
                            tile.RegisterCallback<PointerUpEvent>(_ => { CloseModal(); _h.PublishGlobal(id); });
                            grid.Add(tile);
                        }
                    }
                    Refill("");
                    // Each edit refills the grid from the same target list taken when the modal
                    // opened.
                    search.RegisterValueChangedCallback(e => Refill((e.newValue ?? "").Trim().ToLowerInvariant()));
                }, 760);
        }

        public void Dispose()
        {
            // Unhooking the toast callback keeps the host from calling into a panel whose UI has
            // been removed.
            _h.FlashHook = null;
            _root?.RemoveFromHierarchy();
            _root = null;
        }
    }
}
