/*
 * A full-screen character-creation panel: the left column holds category tabs with part grids,
 * three body sliders and colour swatch rows, and the right side holds a preview area plus a bottom
 * bar with the name field and buttons. The panel never edits character data itself. Every user
 * choice leaves through a public Action field, and the host pushes state back in through
 * SetCatalog, SetSelection, SetMaterialSelection, SetShape and SetName. Build must run before any
 * other member because it creates every element and registers the panel with WindowStack.
 * SetCatalog then fills the tabs and swatches, and Open shows the panel. While SetBusy(true) is in
 * effect, Confirm, Cancel and Close return without doing anything.
 */
using System;
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 캐릭터 생성 풀스크린 화면.
    ///
    /// 레이아웃:
    ///   [좌 430px — 탭 + 옵션]           [우 flex1 — 3D 미리보기 아레나]
    ///   캐릭터 생성
    ///   수직 카테고리 탭 + 지금 탭의 그룹 1개 (카드 격자)
    ///   체형 (슬라이더 3개)
    ///   색 (스와치)                      하단: [이름][무작위][뒤로][시작]
    ///
    /// 이름은 2~16자. 아레나 안에서 드래그하면 PreviewDrag 로 포인터 이동량을 넘긴다.
    /// Confirmed(name) 호출 후 SetBusy(true) 로 잠그고 응답을 SetBusy(false, message) 로 돌려받는다.
    /// 카테고리/스와치는 SetCatalog 로 데이터 주도 빌드한다.
    /// </summary>
    public sealed class CharacterCreatePanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Value that SelectedPart and SelectedMaterial return when the key is null or unknown.
        /// </summary>
        public const ulong NONE = 0UL;
        /// <summary>
        /// Confirm checks these bounds against the trimmed name, so "  a " trims to "a", has length
        /// 1 and is rejected; NAME_MAX is also the TextField's maxLength.
        /// </summary>
        public const int NAME_MIN = 2;
        public const int NAME_MAX = 16;

        // ---- 옵션 액션 — 패널은 표시·콜백만 담당 ----
        public Action<string, ulong> PartChanged;             // (categoryKey, partId)
        /// <summary>
        /// Fires with all three current slider values together, whichever slider moved.
        /// </summary>
        public Action<float, float, float> ShapeChanged;      // (gender, weight, shape) 0..1
        public Action<string, ulong> MaterialChanged;         // (slot, materialId)
        public Action<string> Confirmed;                      // (characterName)
        public Action Cancelled;
        public Action RandomizeRequested;
        /// <summary>
        /// Raised only when the preview's worldBound differs from the last rectangle reported,
        /// either from a geometry change or from Open.
        /// </summary>
        public Action<Rect> PreviewRectChanged;               // 프리뷰 아레나 월드 사각형
        /// <summary>
        /// Raised only during a primary-button drag and only for non-zero deltas; Open also checks
        /// whether it has subscribers to decide if the drag hint is shown.
        /// </summary>
        public Action<Vector2> PreviewDrag;                   // 아레나 안의 포인터 이동량, 픽셀
        private bool _open;
        /// <summary>
        /// Set by SetBusy and cleared by Open; while true, Confirm and Cancel return immediately.
        /// </summary>
        private bool _busy;
        // ---- 카테고리/슬롯 카탈로그 (SetCatalog 로 데이터 주도 필드 생성) ----
        private readonly List<CharCreatePartGrid> _grids = new List<CharCreatePartGrid>(20);
        /// <summary>
        /// Ordinal lookup from category key to grid; with duplicate keys only the last grid is
        /// reachable, though every grid stays on screen.
        /// </summary>
        private readonly Dictionary<string, CharCreatePartGrid> _gridByKey =
            new Dictionary<string, CharCreatePartGrid>(24, StringComparer.Ordinal);
        private readonly List<CharCreateSwatchRow> _swatches = new List<CharCreateSwatchRow>(4);
        private readonly Dictionary<string, CharCreateSwatchRow> _swatchByKey =
            new Dictionary<string, CharCreateSwatchRow>(6, StringComparer.Ordinal);
        // 그룹 이름당 그룹박스 하나 — 탭(_tabs)으로 한 번에 하나만 펼친다.
        private readonly List<VisualElement> _groupBoxes = new List<VisualElement>(6);
        /// <summary>
        /// Stays null when SetCatalog finds no valid category.
        /// </summary>
        private CategoryTabs _tabs;
        // ---- UI ----
        private VisualElement _root;
        private VisualElement _left;
        private VisualElement _tabsHost;
        private VisualElement _shapeHost;
        private VisualElement _matHost;
        private VisualElement _preview;
        private VisualElement _hint;
        private ScrollView _scroll;
        private TextField _name;
        private Button _confirm;
        private Button _back;
        private Button _rand;
        private Label _msg;
        private CharCreateChoiceRow _gender;
        private CharCreateShapeRow _weight;
        private CharCreateShapeRow _shape;
        /// <summary>
        /// Tracks whether the message label is visible, so ClearMessage does nothing when it is
        /// already hidden.
        /// </summary>
        private bool _msgOn;
        // ---- 드래그 ----
        private bool _dragging;
        private Vector2 _dragLast;
        /// <summary>
        /// Last rectangle passed to PreviewRectChanged; used as the equality guard so the same
        /// rectangle is not reported twice.
        /// </summary>
        private Rect _previewRect;
        public override int Z => 76;
        public int Priority => 58;
        public bool IsOpen => _open;

        /// <summary>
        /// Goes through Cancel, so closing while busy does nothing, and a successful close also
        /// raises Cancelled.
        /// </summary>
        public void Close()
        {
            Cancel();
        }

        // 이름 칸 편집 중 여부
        public static bool NameFocused { get; private set; }

        // 프리뷰 아레나
        public VisualElement PreviewArea => _preview;
        public Rect PreviewRect => _previewRect;                  // 마지막으로 알려준 월드 사각형
        /// <summary>
        /// A missing field or null value yields an empty string, which fails the NAME_MIN check in
        /// Confirm.
        /// </summary>
        public string CharacterName => _name == null ? string.Empty : (_name.value ?? string.Empty).Trim();
        /// <summary>
        /// Falls back to the 0.5 midpoint before Build has created the rows; the two properties
        /// below do the same.
        /// </summary>
        public float GenderValue => _gender == null ? 0.5f : _gender.Value01;       // 0 여성 → 1 남성
        public float WeightValue => _weight == null ? 0.5f : _weight.Value01;       // 0 마름 → 1 통통
        public float ShapeValue => _shape == null ? 0.5f : _shape.Value01;          // 0 가녀림 → 1 건장
        // 선택 없으면 NONE(0)
        public ulong SelectedPart(string categoryKey)
        {
            CharCreatePartGrid grid;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return categoryKey != null && _gridByKey.TryGetValue(categoryKey, out grid) ? grid.Selected : NONE;
        }
        public ulong SelectedMaterial(string slotKey)
        {
            CharCreateSwatchRow swatch;
            return slotKey != null && _swatchByKey.TryGetValue(slotKey, out swatch) ? swatch.Selected : NONE;
        }

        // ============================================================ 빌드

        public override void Build(VisualElement parent)
        {
            // 전체 화면 — 왼쪽 입력, 오른쪽 3D 프리뷰 아레나.
            _root = new VisualElement { name = "char-create" };
            Theme.Fill(_root);
            _root.style.flexDirection = FlexDirection.Row;
            // The root stays hidden until Open switches it to Flex.
            _root.style.display = DisplayStyle.None;
            _root.pickingMode = PickingMode.Position;

            // Left is added before right, so in the row layout the input column sits to the left
            // of the preview.
            BuildLeft();
            BuildRight();

            Root = _root;
            parent.Add(_root);
            // Paired with WindowStack.Unregister in Dispose.
            WindowStack.Register(this);
        }

        // 왼쪽 입력 열 (430px): 수직 카테고리 탭(_tabsHost) + 지금 탭의 그룹 + 체형 슬라이더 + 색 스와치.
        // 탭과 그룹은 SetCatalog 가 채운다.
        private void BuildLeft()
        {
            _left = new VisualElement();
            _left.style.width = 430f;
            // The percentage cap wins on narrow screens: on an 800px-wide parent, 46% is 368px,
            // which is less than 430.
            _left.style.maxWidth = Length.Percent(46f);
            _left.style.height = Length.Percent(100f);
            _left.style.overflow = Overflow.Hidden;
            Theme.Padding(_left, 18f, 10f, 14f, 18f);
            _root.Add(_left);

            _left.Add(Widgets.Title("캐릭터 생성"));

            _tabsHost = new VisualElement();
            _tabsHost.style.marginBottom = 4f;
            _left.Add(_tabsHost);

            _scroll = ScrollStyle.Vertical();
            _scroll.style.flexGrow = 1f;
            _scroll.style.flexShrink = 1f;
            // A zero minimum height lets the scroll view shrink below its content and scroll,
            // instead of pushing the fixed-height shape and colour sections out of the column.
            _scroll.style.minHeight = 0f;
            _left.Add(_scroll);

            // 체형 3슬라이더 — flexShrink 0(고정 높이)
            _shapeHost = new VisualElement();
            _shapeHost.style.marginTop = 6f;
            _shapeHost.style.flexShrink = 0f;
            _left.Add(_shapeHost);
            _shapeHost.Add(Widgets.Section("체형"));
            // Each row's callback ignores the value it receives and calls EmitShape, which reads
            // all three rows.
            _gender = new CharCreateChoiceRow("성별", "여성", "남성", _ => EmitShape());
            _weight = new CharCreateShapeRow("체중", "마름", "통통", _ => EmitShape());
            _shape = new CharCreateShapeRow("체격", "가녀림", "건장", _ => EmitShape());
            _shapeHost.Add(_gender.Root);
            _shapeHost.Add(_weight.Root);
            _shapeHost.Add(_shape.Root);

            // Rows start at the midpoint, matching the fallback of GenderValue, WeightValue and
            // ShapeValue.
            _gender.Set(0.5f);
            _weight.Set(0.5f);
            _shape.Set(0.5f);

            // 색 — SetCatalog 가 스와치 묶음을 채운다.
            _matHost = new VisualElement();
            _matHost.style.flexShrink = 0f;
            _left.Add(_matHost);
        }

        private void BuildRight()
        {
            var arena = new VisualElement();
            arena.style.flexGrow = 1f;
            // The arena itself ignores pointers, so only the preview and the bottom bar inside it
            // take input.
            arena.pickingMode = PickingMode.Ignore;
            _root.Add(arena);

            // 프리뷰 아레나 — 렌더러가 이 사각형에 3D 캐릭터를 합성한다.
            _preview = new VisualElement { name = "char-create-preview" };
            _preview.style.flexGrow = 1f;
            _preview.pickingMode = PickingMode.Position;
            arena.Add(_preview);

            _preview.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // GeometryChangedEvent can fire for layout changes that leave the world rectangle
                // the same; the comparison below filters those out.
                Rect rect = _preview.worldBound;
                if (rect == _previewRect)
                {
                    return;
                }
                _previewRect = rect;
                PreviewRectChanged?.Invoke(rect);
            });

            // 캐릭터 드래그 회전 — 포인터 이동량만 넘겨 준다.
            _preview.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only button 0, the primary button, starts a rotation drag.
                if (e.button != 0)
                {
                    return;
                }
                _dragging = true;
                _dragLast = new Vector2(e.position.x, e.position.y);
                // Capturing the pointer keeps move and up events coming to the preview even after
                // the cursor leaves it.
                PointerCaptureHelper.CapturePointer(_preview, e.pointerId);
                e.StopPropagation();
            });
            _preview.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!_dragging)
                {
                    return;
                }
                var p = new Vector2(e.position.x, e.position.y);
                // The delta is the movement since the previous event; moving from (100,200) to
                // (104,198) sends (4,-2) and makes (104,198) the new reference.
                Vector2 delta = p - _dragLast;
                _dragLast = p;
                if (delta.sqrMagnitude > 0f)
                {
                    PreviewDrag?.Invoke(delta);
                }
            });
            _preview.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!_dragging)
                {
                    return;
                }
                _dragging = false;
                PointerCaptureHelper.ReleasePointer(_preview, e.pointerId);
            });
            // If capture is taken away without a PointerUp, this ends the drag; otherwise
            // _dragging would stay true and later moves would keep sending deltas.
            _preview.RegisterCallback<PointerCaptureOutEvent>(_ => _dragging = false);

            _hint = new VisualElement();
            _hint.style.position = Position.Absolute;
            _hint.style.left = 0f;
            _hint.style.right = 0f;
            _hint.style.bottom = 10f;
            _hint.style.alignItems = Align.Center;
            _hint.style.display = DisplayStyle.None; // 콜백이 있을 때만 보인다
            _hint.pickingMode = PickingMode.Ignore;
            VisualElement hintPill = Widgets.Pill(Theme.InfoBg, 0f);
            Theme.Padding(hintPill, 5f, 12f);
            hintPill.pickingMode = PickingMode.Ignore;
            Label hintLabel = Widgets.Text("드래그해서 돌려보기", 11, Theme.Muted, false);
            hintLabel.pickingMode = PickingMode.Ignore;
            hintPill.Add(hintLabel);
            _hint.Add(hintPill);
            _preview.Add(_hint);

            // 하단 바 — 이름 칸 + 무작위 + 뒤로 + 초록 '시작'
            var strip = new VisualElement();
            strip.style.alignItems = Align.Center;
            Theme.Padding(strip, 0f, 18f, 22f, 18f);
            // The column direction stacks the growing preview above the bottom bar.
            arena.style.flexDirection = FlexDirection.Column;
            arena.Add(strip);

            _msg = Widgets.Text(string.Empty, 12, Theme.WarnText, true);
            _msg.style.marginBottom = 5f;
            _msg.style.display = DisplayStyle.None;
            strip.Add(_msg);

            VisualElement pill = Widgets.Pill(null, 0f);
            Theme.Padding(pill, 9f, 12f);
            pill.pickingMode = PickingMode.Position;
            strip.Add(pill);

            Label nameLabel = Widgets.Text("이름", 13, Theme.Muted, true);
            nameLabel.style.marginRight = 8f;
            nameLabel.pickingMode = PickingMode.Ignore;
            pill.Add(nameLabel);

            _name = new TextField { maxLength = NAME_MAX };
            _name.style.width = 220f;
            Theme.Margin(_name, 0f, 8f, 0f, 0f);
            // Looks up the inner text-input element for styling; it can be null, so the styling
            // here and the focus-border callbacks check for it.
            VisualElement input = _name.Q(TextInputBaseField<string>.textInputUssName);
            if (input != null)
            {
                Theme.Solid(input, Theme.Rgba(20, 22, 28, 0.9f), 0f);
                input.style.color = Theme.Rgb(0xF0ECE0);
                input.style.fontSize = 13f;
                Theme.Padding(input, 8f, 10f);
            }
            if (_name.textEdition != null)
            {
                _name.textEdition.placeholder = "캐릭터 이름 (2~16자)";
                _name.textEdition.hidePlaceholderOnFocus = false;
            }
            _name.RegisterCallback<FocusInEvent>(_ =>
            {
                // Static, so it can be read without a reference to the panel; Hide and Dispose
                // also reset it.
                NameFocused = true;
                if (input != null)
                {
                    Theme.BorderColor(input, Theme.Green);
                }
            });
            _name.RegisterCallback<FocusOutEvent>(_ =>
            {
                NameFocused = false;
                if (input != null)
                {
                    Theme.BorderColor(input, Theme.Line);
                }
            });
            // Any edit to the name hides the current warning or status message.
            _name.RegisterValueChangedCallback(_ => ClearMessage());
            _name.RegisterCallback<KeyDownEvent>(e =>
            {
                // Both Enter keys confirm, and the event is stopped so the key press goes no
                // further.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Confirm();
                    e.StopPropagation();
                }
            });
            pill.Add(_name);

            _rand = Widgets.Button("무작위", () =>
            {
                Sfx();
                RandomizeRequested?.Invoke();
            });
            Theme.Padding(_rand, 8f, 14f);
            _rand.style.marginRight = 8f;
            // Hidden here; Open shows it only when RandomizeRequested has a subscriber.
            _rand.style.display = DisplayStyle.None;
            pill.Add(_rand);

            // 중립 버튼 — 초록은 주 버튼(시작)이 쓴다.
            _back = Widgets.Button("← 뒤로", Cancel);
            Theme.Padding(_back, 8f, 16f);
            _back.style.marginRight = 8f;
            pill.Add(_back);

            _confirm = Widgets.Button("이 캐릭터로 시작 →", Confirm);
            Theme.Padding(_confirm, 8f, 18f);
            _confirm.style.color = Theme.Green;
            Theme.BorderColor(_confirm, Theme.Rgb(0x7CFF8A, 0.45f));
            pill.Add(_confirm);
        }

        // 카테고리를 Group 이름 단위로 묶어 그룹박스를 등장 순서대로 만들고, 그룹마다 탭 하나를 둔다.
        // 색 슬롯은 스와치 행으로 _matHost 에 채운다. 호출마다 전부 비우고 다시 채운다.
        public void SetCatalog(CharCreateCategory[] categories, CharCreateMaterialSlot[] materialSlots)
        {
            // Every call rebuilds from scratch: old tabs, grids, swatches and lookups are dropped
            // before the new catalog is read.
            _tabsHost.Clear();
            _scroll.Clear();
            _matHost.Clear();
            _groupBoxes.Clear();
            _grids.Clear();
            _gridByKey.Clear();
            _swatches.Clear();
            _swatchByKey.Clear();
            _tabs = null;

            var groups = new List<string>(6); // 등장 순서 = 탭 순서
            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    CharCreateCategory category = categories[i];
                    if (category == null || string.IsNullOrEmpty(category.Key))
                    {
                        continue;
                    }
                    // A category with no group name goes into a shared fallback group.
                    string name = string.IsNullOrEmpty(category.Group) ? "기타" : category.Group;
                    // Tab index is the order in which a group first appears: groups A, B, A give A
                    // tab 0 and B tab 1, and the third category joins box 0.
                    int tab = groups.IndexOf(name);
                    if (tab < 0)
                    {
                        tab = groups.Count;
                        groups.Add(name);
                        var box = new VisualElement();
                        box.style.display = DisplayStyle.None; // 탭 선택 전까지 숨김 — ShowGroup
                        _groupBoxes.Add(box);
                        _scroll.Add(box);
                    }
                    CharCreatePartGrid grid = new CharCreatePartGrid(category, OnPartPicked);
                    grid.SelectFirstSilently();
                    _grids.Add(grid);
                    // A duplicate key only logs a warning; the later grid replaces the earlier one
                    // in the lookup, but both stay visible.
                    if (_gridByKey.ContainsKey(category.Key))
                    {
                        Debug.LogWarning($"[CharacterCreatePanel] 카테고리 키 중복: {category.Key} — 뒤엣것이 이깁니다.");
                    }
                    _gridByKey[category.Key] = grid;
                    _groupBoxes[tab].Add(grid.Root);
                }
            }
            // With no valid categories there are no tabs, and _tabs stays null.
            if (groups.Count > 0)
            {
                _tabs = new CategoryTabs(groups.ToArray(), ShowGroup);
                _tabsHost.Add(_tabs.Root);
                // Every group box was created hidden, so selecting the first tab is what makes any
                // part grid visible.
                _tabs.Select(0); // 첫 탭 선택
            }

            // The colour section header is added only when at least one slot is given; duplicate
            // slot keys overwrite without a warning.
            if (materialSlots != null && materialSlots.Length > 0)
            {
                _matHost.Add(Widgets.Section("색"));
                for (int i = 0; i < materialSlots.Length; i++)
                {
                    CharCreateMaterialSlot slot = materialSlots[i];
                    if (slot == null || string.IsNullOrEmpty(slot.Key))
                    {
                        continue;
                    }
                    CharCreateSwatchRow row = new CharCreateSwatchRow(slot, OnMaterialPicked);
                    row.SelectFirstSilently();
                    _swatches.Add(row);
                    _swatchByKey[slot.Key] = row;
                    _matHost.Add(row.Root);
                }
            }
        }

        // 지금 탭의 그룹만 펼치고 나머지는 숨긴다.
        private void ShowGroup(int idx)
        {
            for (int i = 0; i < _groupBoxes.Count; i++)
            {
                // Only the box at idx is shown; an out-of-range idx hides them all.
                _groupBoxes[i].style.display = i == idx ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Resets the scroll so a newly chosen tab starts at the top.
            _scroll.scrollOffset = Vector2.zero; // 새 탭은 맨 위부터
        }

        // 셋팅을 UI 에 반영 (캐릭터 만들기 초기값 / 저장된 내 캐릭터)
        public bool SetSelection(string categoryKey, ulong partId, bool notify = false)
        {
            CharCreatePartGrid grid;
            // Returns false for a null or unknown key or when the grid's SetSelected rejects the
            // id; notify is passed on to the grid.
            return categoryKey != null && _gridByKey.TryGetValue(categoryKey, out grid) && grid.SetSelected(partId, notify);
        }
        public bool SetMaterialSelection(string slotKey, ulong materialId, bool notify = false)
        {
            CharCreateSwatchRow swatch;
            return slotKey != null && _swatchByKey.TryGetValue(slotKey, out swatch) && swatch.SetSelected(materialId, notify);
        }

        /// <summary>
        /// Requires Build to have run, since the rows are used without null checks; EmitShape is
        /// called here only when notify is true.
        /// </summary>
        public void SetShape(float gender, float weight, float shape, bool notify = false)
        {
            _gender.Set(gender);
            _weight.Set(weight);
            _shape.Set(shape);
            if (notify)
            {
                EmitShape();
            }
        }

        public void SetName(string name)
        {
            // Setting the value without notification skips the value-changed callback, so the
            // message is cleared explicitly.
            _name.SetValueWithoutNotify(name ?? string.Empty);
            ClearMessage();
        }

        // 서버 응답 대기 — 확인을 잠그고 결과 메시지를 띄운다
        public void SetBusy(bool busy, string message = null)
        {
            // Busy disables and dims all three buttons to 0.5 opacity; false restores them.
            _busy = busy;
            _confirm.SetEnabled(!busy);
            _back.SetEnabled(!busy);
            _rand.SetEnabled(!busy);
            _confirm.style.opacity = busy ? 0.5f : 1f;
            _back.style.opacity = busy ? 0.5f : 1f;
            _rand.style.opacity = busy ? 0.5f : 1f;
            // A message is shown in gold whether or not busy; a null message with busy false
            // clears the label, and a null message with busy true leaves any existing message.
            if (message != null)
            {
                Message(message, Theme.Gold);
            }
            else if (!busy)
            {
                ClearMessage();
            }
        }

        public void Message(string text, Color col)
        {
            // Null or empty text acts as a clear, so callers can reset the message through this
            // method.
            if (string.IsNullOrEmpty(text))
            {
                ClearMessage();
                return;
            }
            _msg.text = text;
            _msg.style.color = col;
            _msg.style.display = DisplayStyle.Flex;
            _msgOn = true;
        }

        private void ClearMessage()
        {
            if (!_msgOn)
            {
                return;
            }
            _msgOn = false;
            _msg.style.display = DisplayStyle.None;
        }

        // ============================================================ Open / Hide

        public void Open(string name = null)
        {
            _open = true;
            // Resets any busy state left from an earlier session; SetBusy(false) with no message
            // also clears the message label.
            _busy = false;
            SetBusy(false);
            if (name != null)
            {
                SetName(name);
            }
            // 드래그 힌트는 PreviewDrag 구독자가 있을 때만 띄운다
            _hint.style.display = PreviewDrag != null ? DisplayStyle.Flex : DisplayStyle.None;
            // The random button appears only when RandomizeRequested has a subscriber.
            _rand.style.display = RandomizeRequested != null ? DisplayStyle.Flex : DisplayStyle.None;
            _root.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
            // 패널 레이아웃이 잡혀 있으면 지금 사각형을 알려 준다
            Rect rect = _preview.worldBound;
            if (rect.width > 0f && rect != _previewRect)
            {
                _previewRect = rect;
                PreviewRectChanged?.Invoke(rect);
            }
        }

        public void Hide()
        {
            _open = false;
            // Ends any drag and resets the static focus flag so neither carries over to the next
            // Open.
            _dragging = false;
            NameFocused = false;
            Tip.Hide();
            _root.style.display = DisplayStyle.None;
        }

        // ============================================================ 응답

        private void OnPartPicked(string key, ulong id)
        {
            Sfx();
            PartChanged?.Invoke(key, id);
        }

        private void OnMaterialPicked(string slot, ulong id)
        {
            Sfx();
            MaterialChanged?.Invoke(slot, id);
        }

        private void EmitShape()
        {
            ShapeChanged?.Invoke(GenderValue, WeightValue, ShapeValue);
        }

        private void Cancel()
        {
            // While waiting on SetBusy, cancelling, including through Close, does nothing.
            if (_busy)
            {
                return;
            }
            Sfx();
            // The panel is hidden before Cancelled runs, so the subscriber sees it already closed.
            Hide();
            Cancelled?.Invoke();
        }

        // 클라 사전 검증
        private void Confirm()
        {
            // Both the start button and the Enter key end up here, so the busy guard covers both.
            if (_busy)
            {
                return;
            }
            string name = CharacterName;
            // Example: "Al" has length 2 and passes; an empty or whitespace-only name fails, shows
            // a warning and puts focus back on the field.
            if (name.Length < NAME_MIN || name.Length > NAME_MAX)
            {
                Message($"이름은 {NAME_MIN}~{NAME_MAX}자로 입력하세요.", Theme.WarnText);
                _name.Focus();
                return;
            }
            Sfx();
            ClearMessage();
            // Confirm does not lock the panel itself; locking is left to SetBusy, which disables
            // the buttons.
            Confirmed?.Invoke(name);
        }

        private static void Sfx()
        {
            AudioService.PlayUi(UiSfx.Confirm);
        }

        /// <summary>
        /// The panel needs no per-frame work.
        /// </summary>
        public override void Tick(FenleZo.Sim.Sim sim, float dt)
        {
        }

        public override void Dispose()
        {
            // Undoes the registration from Build and clears the static focus flag.
            WindowStack.Unregister(this);
            NameFocused = false;
        }
    }
}
