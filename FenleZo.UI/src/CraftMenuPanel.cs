/*
 * Shows a popup for a clicked production building and runs crafting, output collection, anvil
 * upgrades, tool lending, recovery and repair through the Sim. Open sends some building types to
 * callbacks or harvests a ready farm directly. For other buildings it fills pooled recipe rows,
 * category tabs and side sections, then sizes and places the menu. Open does nothing until Tick
 * has stored a Sim, and Build must run first because every method uses the elements it creates.
 * Tick keeps the menu placed, pulses the starter-axe border and every 0.5 seconds either refreshes
 * or closes the menu if the building is gone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;
namespace FenleZo.UI {
// ─── 건물 제작 메뉴 ────────────────────────────────────────────────────────────
// 화로·제분기·제재소 같은 제작 건물을 누르면 그 건물 근처에 뜨는 팝업.
// 제작·재료·진행·수거를 여기서 처리합니다.
// 제작대·공용건설대는 자기 빌더 창으로 넘깁니다.
public sealed class CraftMenuPanel : UIPanel, IUIWindow {
    /// <summary>
    /// Seconds between the periodic checks in Tick: whether the building still exists and whether
    /// running jobs or output need the labels refreshed.
    /// </summary>
    const float PROD_REFRESH = 0.5f;

    // ── 상단 헤더: 제작대 열기 / 회수 / 무기 수리 / 전선 회수 ────────────────
    VisualElement _scrim, _menu;
    Label _titleLbl;
    /// <summary>
    /// These four header buttons start hidden (HeadBtn) and are shown or hidden per building by
    /// Open and RefreshHead.
    /// </summary>
    Button _openBuilderBtn, _recoverBtn, _repairBtn, _wireBtn;
    VisualElement _prog;
    Label _progLbl;
    VisualElement _progFill;
    VisualElement _collect;
    Label _collectGet;
    Label _hint;

    // ── 강화대(upgrade) 섹션 ────────────────────────────────────────────────
    VisualElement _upgSec;

    // ── 공용 도구함(anvil) 섹션 ─────────────────────────────────────────────
    VisualElement _toolSec;
    /// <summary>
    /// Pooled tool-pool rows, built on demand by ToolRowAt and hidden rather than removed when the
    /// pool shrinks.
    /// </summary>
    readonly List<ToolRow> _toolRows = new List<ToolRow>(6);
    Label _toolEmpty;
    /// <summary>
    /// Pooled deposit buttons, one per tool stack in the player's inventory. Each button keeps its
    /// item key in userData.
    /// </summary>
    readonly List<Button> _depositBtns = new List<Button>(6);
    Button _repairAllBtn;

    // ── 자동가공 섹션 ────────────────────────────────────────────────────────
    VisualElement _autoProc;
    Label _apFlow, _apHave;

    // ── 카테고리 탭 + 레시피 표 ──────────────────────────────────────────────
    VisualElement _tabs;
    ScrollView _gridScroll;
    VisualElement _grid;
    readonly List<Button> _tabBtns = new List<Button>(8);
    /// <summary>
    /// Selected category key. It stays set after the menu closes, so reopening a building with the
    /// same category shows that tab again. An unknown key falls back to the first group.
    /// </summary>
    string _category = "";

    Sim.Sim _sim;
    Building _anchor;             // 열려 있는 건물 (닫힘 = null)
    /// <summary>
    /// Countdown to the next periodic check in Tick. It starts at 0, so the first Tick after
    /// opening runs the check at once.
    /// </summary>
    float _prodCd;
    /// <summary>
    /// Set once the delayed free-shape hint toast has been scheduled. Nothing resets it, so the
    /// toast appears at most once per panel instance.
    /// </summary>
    bool _voxelCostHinted;
    /// <summary>
    /// Time accumulated while the starter-axe row is highlighted, used as the phase of the border
    /// pulse in Tick.
    /// </summary>
    float _pulseT;
    /// <summary>
    /// Row currently pulsed by Tick. It is cleared on close, on row rebuild and at the start of
    /// each ApplyAxeStarterHighlight.
    /// </summary>
    RecipeRow _axeHi;

    /// <summary>
    /// Host callbacks. Open uses the building-taking ones to hand factory, crusher and farm
    /// buildings to other windows. OnChange fires after every action that changes Sim state.
    /// </summary>
    public Action OnOpenBuilder;
    public Action<Building> OnOpenProcessing;
    public Action<Building> OnOpenCrusher;
    public Action<Building> OnOpenFarmMenu;
    public Action OnChange;
    public Func<float, float, Vector2> ScreenPosOf;   // worldToScreen
    /// <summary>
    /// Draw order for the panel host. It uses the same value as Priority below.
    /// </summary>
    public override int Z => 47;

    // ── IUIWindow (WindowStack 상호배제) ──────────────────────────────────────
    public int Priority => 47;
    /// <summary>
    /// Open state comes only from _anchor, so CloseMenu must clear it for WindowStack to treat the
    /// window as closed.
    /// </summary>
    public bool IsOpen => _anchor != null;
    public void Close() => CloseMenu();

    /// <summary>
    /// Creates the element tree once. The section builders run in order because each appends to
    /// _menu, and that order is the on-screen stacking order.
    /// </summary>
    public override void Build(VisualElement parent) {
        var root = new VisualElement { name = "bld-menu-root" };
        Theme.Fill(root);
        root.pickingMode = PickingMode.Ignore;   // root 자체는 이벤트를 잡지 않음
        root.style.display = DisplayStyle.None;
        _scrim = new VisualElement { name = "prop-backdrop" };     // 제작 메뉴 배경 스크림 (뒤 클릭 흡수)
        Theme.Fill(_scrim);
        _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.55f);
        _scrim.pickingMode = PickingMode.Position;
        root.Add(_scrim);

        _menu = new VisualElement { name = "bld-menu" };
        _menu.style.position = Position.Absolute;
        _menu.style.flexDirection = FlexDirection.Column;
        Theme.Padding(_menu, 10, 10);
        Widgets.Window(_menu, true);
        root.Add(_menu);

        BuildHead();
        BuildProgress();
        BuildCollect();
        BuildUpgradeSection();
        BuildToolSection();
        BuildAutoProc();
        BuildTabsAndGrid();

        Root = root;
        parent.Add(root);
        // Registers the panel for mutual exclusion with other windows. Dispose unregisters it.
        WindowStack.Register(this);
    }

    void BuildHead() {
        var head = Widgets.Pill(Theme.Rgba(22, 24, 29, 0.95f), 0);
        head.style.alignSelf = Align.Center;
        Theme.Padding(head, 9, 12);
        head.style.marginBottom = 8;
        _menu.Add(head);
        _titleLbl = Widgets.Text("", 15, Theme.Text, true);
        _titleLbl.style.letterSpacing = 1;
        head.Add(_titleLbl);
        // × 닫기 버튼
        var x = Widgets.Button("×", CloseMenu);
        x.style.width = 24; x.style.height = 24; x.style.marginLeft = 10;
        Theme.Padding(x, 0, 0);
        x.style.fontSize = 17;
        x.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        head.Add(x);

        // The builder button is shown only for builder-host buildings. Clicking it closes this
        // menu and then asks the host to open the builder window.
        _openBuilderBtn = HeadBtn("제작대 열기", Theme.WithA(Theme.Accent, 0.16f), Theme.Accent, Theme.Accent);
        _openBuilderBtn.clicked += () => {
            // The anchor is read before CloseMenu clears it, so the callback fires only when a
            // building was actually open.
            var bd = _anchor;
            CloseMenu();
            if (bd != null) OnOpenBuilder?.Invoke();
        };
        _recoverBtn = HeadBtn("회수 · 재료 40% 환급", Theme.WithA(Theme.Warn, 0.14f), Theme.WithA(Theme.Warn, 0.7f), Theme.WarnText);
        _recoverBtn.clicked += OnRecover;
        _repairBtn = HeadBtn("무기 수리", Theme.WithA(Theme.Accent, 0.16f), Theme.Accent, Theme.Accent);
        _repairBtn.clicked += OnRepairWeapon;
        _wireBtn = HeadBtn("전선 회수 · 재료 50% 환급", Theme.WithA(Theme.Accent, 0.12f), Theme.AccentDim, Theme.Gold);
        _wireBtn.clicked += OnWireRecover;
    }

    /// <summary>
    /// Creates a header button that starts hidden and is appended to _menu in call order. That
    /// makes the four header buttons stack in the order they are created.
    /// </summary>
    Button HeadBtn(string text, Color bg, Color border, Color fg) {
        var b = Widgets.Button(text, null);
        b.style.alignSelf = Align.Center;
        Theme.Padding(b, 5, 14);
        b.style.marginBottom = 9;
        b.style.fontSize = 11;
        b.style.backgroundColor = bg;
        Theme.BorderColor(b, border);
        b.style.color = fg;
        b.style.display = DisplayStyle.None;
        _menu.Add(b);
        return b;
    }

    void BuildProgress() {
        _prog = new VisualElement();
        _prog.style.alignSelf = Align.Center;
        _prog.style.width = 320;
        _prog.style.maxWidth = Length.Percent(100);
        _prog.style.marginTop = 2;
        _prog.style.marginBottom = 9;
        _prog.style.display = DisplayStyle.None;
        _menu.Add(_prog);
        _progLbl = Widgets.Text("", 12, Theme.Text2);
        _progLbl.style.unityTextAlign = TextAnchor.MiddleCenter;
        _progLbl.style.marginBottom = 4;
        _prog.Add(_progLbl);
        // _progFill is the fill element whose percent width RefreshOutput sets from the first
        // job's remaining time.
        _progFill = Widgets.Track(_prog, Theme.Accent, 8);
    }

    void BuildCollect() {
        _collect = Widgets.Pill(Theme.Rgba(46, 106, 58, 0.92f), 0);
        _collect.style.alignSelf = Align.Center;
        Theme.Padding(_collect, 7, 16);
        _collect.style.marginBottom = 9;
        _collect.style.display = DisplayStyle.None;
        Theme.BorderColor(_collect, Theme.WithA(Theme.Accent, 0.4f));
        Widgets.AttachHover(_collect);
        // Only a primary-button press collects. StopPropagation keeps the press from also reaching
        // the elements behind the pill.
        _collect.RegisterCallback<PointerDownEvent>(e => { if (e.button == 0) { OnCollect(); e.StopPropagation(); } });
        _menu.Add(_collect);
        _collectGet = Widgets.Text("", 13, Theme.Rgb(0xeafff0), true);
        // The label ignores picking so presses on its text still land on the _collect pill that
        // owns the callback.
        _collectGet.pickingMode = PickingMode.Ignore;
        _collect.Add(_collectGet);
        _hint = Widgets.Text("레시피를 눌러 제작 예약 · Shift+클릭=수량", 11, Theme.Muted);
        _hint.style.alignSelf = Align.Center;
        _hint.style.marginBottom = 8;
        _hint.style.display = DisplayStyle.None;
        _menu.Add(_hint);
    }

    void BuildUpgradeSection() {
        _upgSec = new VisualElement();
        _upgSec.style.marginBottom = 9;
        _upgSec.style.display = DisplayStyle.None;
        _menu.Add(_upgSec);
        // Upgrade rows are added below this title by UpgRowAt, so the title stays first in the
        // section.
        var title = Widgets.Text("강화 (직접 선택)", 12, Theme.Accent, true);
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        title.style.alignSelf = Align.Center;
        title.style.marginBottom = 6;
        _upgSec.Add(title);
    }

    void BuildToolSection() {
        _toolSec = new VisualElement();
        _toolSec.style.marginTop = 8;
        _toolSec.style.display = DisplayStyle.None;
        _menu.Add(_toolSec);
        var tsTitle = Widgets.Text("공용 도구함 · 생존자 대여", 12, Theme.Accent, true);
        Theme.Margin(tsTitle, 4, 0, 4, 0);
        _toolSec.Add(tsTitle);
        // Children of _toolSec end up ordered as: title, tool rows, this empty message, deposit
        // buttons, repair-all button. ToolRowAt and DepositBtn insert by index to keep that order.
        _toolEmpty = Widgets.Text("맡긴 도구가 없어요 — 제작대에서 도끼·곡괭이를 만들어 여기 맡기면 생존자가 빌려 씁니다", 11, Theme.Muted);
        _toolEmpty.style.whiteSpace = WhiteSpace.Normal;
        Theme.Padding(_toolEmpty, 4, 2);
        _toolSec.Add(_toolEmpty);
        _repairAllBtn = Widgets.Button("도구 전체 수리", OnRepairTools);
        _repairAllBtn.style.alignSelf = Align.Center;
        Theme.Padding(_repairAllBtn, 5, 14);
        _repairAllBtn.style.marginTop = 4;
        _repairAllBtn.style.fontSize = 11;
        _repairAllBtn.style.backgroundColor = Theme.Rgba(46, 80, 106, 0.9f);
        Theme.BorderColor(_repairAllBtn, Theme.Accent);
        _repairAllBtn.style.color = Theme.Accent;
        _repairAllBtn.style.display = DisplayStyle.None;
        _toolSec.Add(_repairAllBtn);
    }

    void BuildAutoProc() {
        _autoProc = new VisualElement();
        _autoProc.style.alignSelf = Align.Center;
        _autoProc.style.maxWidth = Length.Percent(92);
        _autoProc.style.marginBottom = 9;
        Theme.Solid(_autoProc, Theme.RowBg);
        Theme.Padding(_autoProc, 10, 16);
        _autoProc.style.display = DisplayStyle.None;
        _menu.Add(_autoProc);
        var apTitle = Widgets.Text("자동 가공 · 3초마다", 12, Theme.Accent, true);
        apTitle.style.unityTextAlign = TextAnchor.MiddleCenter;
        apTitle.style.marginBottom = 6;
        _autoProc.Add(apTitle);
        _apFlow = Widgets.Text("", 13, Theme.Text);
        _apFlow.style.unityTextAlign = TextAnchor.MiddleCenter;
        _apFlow.style.marginBottom = 5;
        _autoProc.Add(_apFlow);
        _apHave = Widgets.Text("", 12, Theme.Text2);
        _apHave.style.unityTextAlign = TextAnchor.MiddleCenter;
        _autoProc.Add(_apHave);
    }

    void BuildTabsAndGrid() {
        _tabs = new VisualElement();
        _tabs.style.flexDirection = FlexDirection.Row;
        _tabs.style.flexWrap = Wrap.Wrap;
        _tabs.style.justifyContent = Justify.Center;
        _tabs.style.marginBottom = 9;
        _tabs.style.display = DisplayStyle.None;
        _menu.Add(_tabs);
        _gridScroll = ScrollStyle.Vertical();
        // Recipe rows go into the scroll view's content container, which wraps them in a row
        // layout so 50%-wide rows form two columns.
        _grid = _gridScroll.contentContainer;
        _grid.style.flexDirection = FlexDirection.Row;
        _grid.style.flexWrap = Wrap.Wrap;
        _menu.Add(_gridScroll);
    }

    // ── 열기 / 닫기 ──────────────────────────────────────────────────────────
    public void Open(Building bd) {
        // Dispatches on building type. ability_editor only shows a toast. factory, crusher and a
        // farm that is not ready go to host callbacks. A ready farm is harvested at once with a
        // toast. Every other type opens this menu with its recipe list.
        var sim = _sim;
        if (bd == null || sim == null) return;
        if (bd.Type == "ability_editor") {
            CraftToast.Show("스킬은 이제 무기에 부여됩니다", 1.5f, false);
            return;
        }
        if (bd.Type == "factory") { OnOpenProcessing?.Invoke(bd); return; }
        if (bd.Type == "crusher") { OnOpenCrusher?.Invoke(bd); return; }
        if (bd.Type == "farm") {
            if (sim.Base.FarmReady(bd)) {
                // The crop name comes from bd.Seed and is read before HarvestFarm runs. It is
                // empty when the seed is unset or not found in Crops.CROPS.
                string cropName = !string.IsNullOrEmpty(bd.Seed) && Crops.CROPS.TryGetValue(bd.Seed, out CropDef crop) ? crop.Name : "";
                var harvest = sim.Base.HarvestFarm(bd, sim.Player.Inventory);
                OnChange?.Invoke();
                string msg = harvest.HasValue
                    ? cropName + " " + harvest.Value.N.ToString() + "개 수확! 다시 심을 수 있어요"
                    : "수확 완료";
                CraftToast.Show(msg, 1.5f, false);
                return;
            }
            OnOpenFarmMenu?.Invoke(bd);
            return;
        }
        // Opening the building that is already shown only refreshes the labels. OnTabClick clears
        // _anchor first to get past this and force a full rebuild.
        if (_anchor == bd && Root.style.display == DisplayStyle.Flex) {
            RefreshAll();
            return;
        }
        _anchor = bd;
        Root.style.display = DisplayStyle.Flex;
        // Builder hosts get no recipe list here. With _recipes empty there are no groups, no tabs
        // and no shown rows, so the grid is hidden and only the builder button remains.
        bool builder = Recipes.IsBuilderHost(bd.Type);
        _recipes.Clear();
        if (!builder) _recipes.AddRange(Recipes.RecipesFor(bd.Type));

        _groups.Clear();
        // Recipes are grouped by category key in first-seen order. Each group keeps every
        // recipe of its category.
        for (int i = 0; i < _recipes.Count; i++) {
            var rc = _recipes[i];
            ControlDefs.RecipeCat(rc.Id, out string key, out string label);
            Grp grp = null;
            for (int j = 0; j < _groups.Count; j++) {
                if (_groups[j].Key == key) { grp = _groups[j]; break; }
            }
            if (grp == null) {
                grp = new Grp { Key = key, Label = label };
                _groups.Add(grp);
            }
            // The tab groups hold the same recipes as the untabbed path, so a category with 7
            // recipes shows 7 with or without tabs.
            grp.Items.Add(rc);
        }
        // Groups are sorted by category order before tabs are built, so tab positions and
        // OnTabClick indices both follow the sorted order.
        SortGroups();

        // Tabs need more than one category and more than 12 recipes. Two columns are used with
        // tabs or with more than 8 recipes. Example: 10 recipes in 3 categories gives no tabs but
        // 2 columns. 15 recipes in 1 category also gives 2 columns and no tabs.
        bool useTabs = _groups.Count > 1 && _recipes.Count > 12;
        int cols = useTabs || _recipes.Count > 8 ? 2 : 1;
        _big = cols == 2;
        _shown.Clear();
        if (useTabs) {
            bool found = false;
            for (int i = 0; i < _groups.Count; i++) {
                if (_groups[i].Key == _category) { found = true; break; }
            }
            // If the remembered category is not among this building's groups, the first sorted
            // group is selected. _groups cannot be empty here because useTabs requires more than
            // one group.
            if (!found) _category = _groups[0].Key;
            for (int i = 0; i < _groups.Count; i++) {
                if (_groups[i].Key == _category) { _shown.AddRange(_groups[i].Items); break; }
            }
        } else {
            _shown.AddRange(_recipes);
        }
        BuildTabs(useTabs);
        BuildRows(bd, cols);

        // Only the anvil gets the upgrade and shared-tool sections.
        bool anvil = bd.Type == "anvil";
        Show(_openBuilderBtn, builder);
        Show(_upgSec, anvil);
        Show(_toolSec, anvil);
        Show(_gridScroll, _shown.Count > 0);
        // Auto-processing info shows only for a building with no recipes that is neither a builder
        // host nor an anvil and has an entry in BaseSystem.AUTO_PROCESS.
        bool autoProc = _recipes.Count == 0 && !builder && !anvil && BaseSystem.AUTO_PROCESS.ContainsKey(bd.Type);
        Show(_autoProc, autoProc);
        // Sizing runs before RefreshAll and PositionMenu, because PositionMenu falls back to the
        // width chosen from _big when layout has not resolved yet.
        ApplySize();
        RefreshAll();
        PositionMenu();
    }

    /// <summary>
    /// Insertion sort by ControlDefs.RecipeCatOrder. The strict greater-than comparison makes it
    /// stable, so categories with equal order keep their first-seen order.
    /// </summary>
    void SortGroups() {
        for (int i = 1; i < _groups.Count; i++) {
            var g = _groups[i];
            int order = ControlDefs.RecipeCatOrder(g.Key);
            int j = i - 1;
            for (; j >= 0 && ControlDefs.RecipeCatOrder(_groups[j].Key) > order; j--) {
                _groups[j + 1] = _groups[j];
            }
            _groups[j + 1] = g;
        }
    }

    public void CloseMenu() {
        // Clearing _anchor is what marks the menu closed for IsOpen, Tick and every action
        // handler. _axeHi is cleared so the pulse stops.
        _anchor = null;
        _axeHi = null;
        if (Root != null) Root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The display style is written only when it differs from the current one.
    /// </summary>
    static void Show(VisualElement e, bool on) {
        var d = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (e.style.display != d) e.style.display = d;
    }

    void ApplySize() {
        float sw = ScreenW();
        float sh = ScreenH();
        // The wide layout is 624 px and the narrow one 300 px, capped at 96% of the screen width.
        // Example: on a 500 px wide screen both become 480 px.
        _menu.style.width = Mathf.Min(_big ? 624f : 300f, sw * 0.96f);
        _menu.style.maxHeight = sh * 0.92f;
        _gridScroll.style.maxHeight = sh * 0.56f;
    }

    float ScreenW() {
        // Before layout the resolved width can be 0 or NaN, and both fail the greater-than-1 test,
        // so the fallback is Screen.width.
        float w = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.resolvedStyle.width : 0f;
        return w > 1f ? w : Screen.width;
    }

    float ScreenH() {
        float h = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.resolvedStyle.height : 0f;
        return h > 1f ? h : Screen.height;
    }

    // ── 탭 / 행 빌드 ─────────────────────────────────────────────────────────
    void BuildTabs(bool useTabs) {
        // Tab buttons are pooled. Disabling tabs only hides them, and enabling them reuses or
        // grows the pool to the group count.
        Show(_tabs, useTabs);
        if (!useTabs) {
            for (int i = 0; i < _tabBtns.Count; i++) Show(_tabBtns[i], false);
            return;
        }
        for (int i = 0; i < _groups.Count; i++) {
            var g = _groups[i];
            while (_tabBtns.Count <= i) {
                // idx is a new local on each pass of the while loop, so each click lambda keeps
                // its own button index instead of sharing one changing variable.
                int idx = _tabBtns.Count;
                var tb = Widgets.Button("", () => OnTabClick(idx));
                Theme.Padding(tb, 6, 12);
                tb.style.fontSize = 12;
                tb.style.marginRight = 5;
                tb.style.marginBottom = 5;
                _tabs.Add(tb);
                _tabBtns.Add(tb);
            }
            var btn = _tabBtns[i];
            // The tab caption is the category label followed by its recipe count. The selected tab
            // is drawn gold on the accent background.
            btn.text = g.Label + " " + NumStr.Of(g.Items.Count);
            bool on = g.Key == _category;
            btn.style.color = on ? Theme.Gold : Theme.Muted;
            Theme.BorderColor(btn, on ? Theme.Gold : Theme.Frame);
            btn.style.backgroundColor = on ? Theme.AccentBg : Theme.CellBg;
            Show(btn, true);
        }
        for (int i = _groups.Count; i < _tabBtns.Count; i++) Show(_tabBtns[i], false);
    }

    void OnTabClick(int i) {
        // Picks the clicked group's key and reruns Open for the same building. Clearing _anchor
        // first stops Open from taking its refresh-only shortcut.
        if (i < 0 || i >= _groups.Count || _anchor == null) return;
        _category = _groups[i].Key;
        var bd = _anchor;
        _anchor = null;
        Open(bd);
    }

    void BuildRows(Building bd, int cols) {
        // Rows are reused by index, so rows i and _shown[i] always match. RefreshRecipes and
        // ApplyAxeStarterHighlight rely on that pairing.
        _axeHi = null;
        for (int i = 0; i < _shown.Count; i++) {
            var rc = _shown[i];
            var row = Row(i);
            row.Rid = rc.Id;
            // Each row takes half or all of the wrapping grid's width, which yields two columns or
            // one.
            row.Wrap.style.width = Length.Percent(cols == 2 ? 50f : 100f);
            row.Ic.text = ItemMeta.Of(rc.Result.Item).I;
            for (int j = 0; j < rc.Inputs.Count; j++) {
                var m = Mat(row.Mats, row.In, j);
                m.Icon.text = ItemMeta.Of(rc.Inputs[j].Item).I;
                // Invalidate resets the span's cached values, so the next Set rewrites its count
                // text and color even when the numbers happen to match the previous recipe that
                // used this span.
                m.Invalidate();
                Show(m.E, true);
            }
            // Material spans beyond this recipe's input count stay pooled but hidden.
            for (int j = rc.Inputs.Count; j < row.Mats.Count; j++) Show(row.Mats[j].E, false);
            int secs = MathJs.RoundI(Recipes.RecipeTime(rc));
            row.Secs.text = NumStr.Of(secs) + "s";
            // 다음 갱신에서 투명도·툴팁이 반드시 다시 계산되도록 반대값으로 둔다
            row.Afford = !AffordOf(rc);
            row.Highlight = false;
            Theme.BorderColor(row.Pill, Theme.Line);
            Show(row.Wrap, true);
        }
        // Rows left over from a longer previous list are hidden, not removed.
        for (int i = _shown.Count; i < _rows.Count; i++) Show(_rows[i].Wrap, false);
    }

    /// <summary>
    /// Returns pooled row i, creating rows until the pool is long enough.
    /// </summary>
    RecipeRow Row(int i) {
        while (_rows.Count <= i) _rows.Add(NewRow());
        return _rows[i];
    }

    /// <summary>
    /// Builds one recipe row. The press handler and tooltip provider read r.Rid and r.Tip when the
    /// event fires, so a reused row always acts on its current recipe.
    /// </summary>
    RecipeRow NewRow() {
        var r = new RecipeRow();
        r.Wrap = new VisualElement();
        r.Wrap.style.paddingRight = 2.5f;
        r.Wrap.style.paddingLeft = 2.5f;
        r.Wrap.style.marginBottom = 5;
        r.Pill = Widgets.Pill(null, 0);
        r.Pill.style.minHeight = 38;
        Theme.Padding(r.Pill, 5, 14);
        r.Pill.style.overflow = Overflow.Hidden;
        Widgets.AttachHover(r.Pill, Theme.RowBgHover);
        r.Wrap.Add(r.Pill);
        r.Ic = Widgets.Text("", 23, Theme.Text);
        r.Ic.style.width = 28;
        r.Ic.style.unityTextAlign = TextAnchor.MiddleCenter;
        r.Ic.pickingMode = PickingMode.Ignore;
        r.Pill.Add(r.Ic);
        r.In = new VisualElement();
        r.In.style.flexDirection = FlexDirection.Row;
        r.In.style.alignItems = Align.Center;
        r.In.style.marginLeft = StyleKeyword.Auto;
        r.In.pickingMode = PickingMode.Ignore;
        r.Pill.Add(r.In);
        r.Secs = Widgets.Text("", 9, Theme.Text2);
        r.Secs.style.position = Position.Absolute;
        r.Secs.style.right = 4;
        r.Secs.style.bottom = 2;
        r.Secs.style.opacity = 0.6f;
        r.Secs.pickingMode = PickingMode.Ignore;
        r.Pill.Add(r.Secs);
        r.Pill.RegisterCallback<PointerDownEvent>(e => {
            if (e.button != 0) return;
            OnRecipeClick(r, e.shiftKey);
            e.StopPropagation();
        });
        // The tooltip is attached only if Tip.I exists when the row is created. Rows created
        // earlier never get a tooltip later.
        if (Tip.I != null) Tip.I.Attach(r.Pill, () => r.Tip);
        _grid.Add(r.Wrap);
        return r;
    }

    /// <summary>
    /// Returns material span i of a row, creating spans under parent until the list is long enough.
    /// Recipe rows and upgrade rows share this helper.
    /// </summary>
    MatSpan Mat(List<MatSpan> list, VisualElement parent, int i) {
        while (list.Count <= i) {
            var m = new MatSpan();
            m.E = new VisualElement();
            m.E.style.flexDirection = FlexDirection.Row;
            m.E.style.alignItems = Align.Center;
            m.E.style.marginLeft = 11;
            m.E.pickingMode = PickingMode.Ignore;
            m.Icon = Widgets.Text("", 15, Theme.Text);
            m.Icon.pickingMode = PickingMode.Ignore;
            m.E.Add(m.Icon);
            m.Num = Widgets.Text("", 13, Theme.Rgb(0xe6ebf2), true);
            m.Num.style.marginLeft = 2;
            m.Num.pickingMode = PickingMode.Ignore;
            m.E.Add(m.Num);
            parent.Add(m.E);
            list.Add(m);
        }
        return list[i];
    }

    // ── 갱신 ─────────────────────────────────────────────────────────────────
    void RefreshAll() {
        // Refreshes every visible part from the current Sim state. Anvil sections and the
        // auto-processing line update only when they apply, and the axe highlight is reapplied
        // last so it can override tooltip and border.
        var bd = _anchor;
        if (bd == null || _sim == null) return;
        RefreshHead(bd);
        RefreshOutput(bd);
        RefreshRecipes();
        if (bd.Type == "anvil") {
            RefreshUpgrades();
            RefreshToolPool(bd);
        }
        if (_autoProc.style.display == DisplayStyle.Flex) RefreshAutoProc(bd.Type);
        ApplyAxeStarterHighlight();
    }

    void RefreshHead(Building bd) {
        var sim = _sim;
        if (_titleLbl.text != bd.Name) _titleLbl.text = bd.Name;
        // Building coordinates are rounded to whole grid cells for the wire check. The same
        // rounding is used when the wire is removed.
        bool wire = sim.Base.HasWire(MathJs.RoundI(bd.Gx), MathJs.RoundI(bd.Gy));
        // Starter buildings cannot be recovered, so their recover button stays hidden.
        Show(_recoverBtn, !bd.Starter);
        if (!bd.Starter) {
            string txt = wire ? "구조물 회수 · 재료 40% 환급" : "회수 · 재료 40% 환급";
            if (_recoverBtn.text != txt) _recoverBtn.text = txt;
        }
        var p = sim.Player;
        // Weapon repair shows only at an anvil when the weapon has a positive maximum durability
        // and is below it. Example label: "무기 수리 (37/50)".
        bool canRepair = bd.Type == "anvil" && p.WeaponDurMax > 0f && p.WeaponDur < p.WeaponDurMax;
        Show(_repairBtn, canRepair);
        if (canRepair) {
            _sb.Clear();
            _sb.Append("무기 수리 (").Append(MathJs.RoundI(p.WeaponDur)).Append('/').Append((int)p.WeaponDurMax).Append(')');
            string txt = _sb.ToString();
            if (_repairBtn.text != txt) _repairBtn.text = txt;
        }
        Show(_wireBtn, wire);
    }

    void RefreshOutput(Building bd) {
        bool hasRecipes = _recipes.Count > 0;
        var jobs = bd.Jobs;
        var output = bd.Output;
        int jobCount = jobs != null ? jobs.Count : 0;
        // Progress shows only for recipe buildings with at least one job. The first job is shown
        // and the rest are counted as waiting.
        bool showProg = hasRecipes && jobCount > 0;
        Show(_prog, showProg);
        if (showProg) {
            var job = jobs[0];
            var rc = Crafting.JobRecipe(bd.Type, job.Recipe);
            // Percent done is 1 minus remaining over total time, clamped to 0..100. The divisor is
            // at least 0.01 so a zero total cannot divide by zero. Example: T=3, Ttot=12 gives
            // 75%.
            int pct = Mathf.Max(0, Mathf.Min(100, MathJs.RoundI((1f - job.T / Mathf.Max(0.01f, job.Ttot)) * 100f)));
            _sb.Clear();
            _sb.Append("제작 중 ").Append(rc != null ? ItemMeta.Of(rc.Result.Item).I : "").Append(' ').Append(NumStr.Of(pct)).Append('%');
            if (jobCount > 1) _sb.Append(" +").Append(jobCount - 1).Append(" 대기");
            string txt = _sb.ToString();
            if (_progLbl.text != txt) _progLbl.text = txt;
            _progFill.style.width = Length.Percent(pct);
        }
        // One pooled slot per output entry with a positive count, and total is their sum. Example:
        // outputs of 3 and 2 give two slots and the label "받기 (5)".
        int slots = 0;
        int total = 0;
        if (hasRecipes && output != null) {
            foreach (var kv in output) {
                if (kv.Value <= 0) continue;
                var slot = Slot(slots++);
                string icon = ItemMeta.Of(kv.Key).I;
                if (slot.Icon.text != icon) slot.Icon.text = icon;
                string num = NumStr.Of(kv.Value);
                if (slot.Num.text != num) slot.Num.text = num;
                Show(slot.E, true);
                total += kv.Value;
            }
        }
        for (int i = slots; i < _collectSlots.Count; i++) Show(_collectSlots[i].E, false);
        Show(_collect, slots > 0);
        if (slots > 0) {
            _sb.Clear();
            _sb.Append("받기 (").Append(total).Append(')');
            string txt = _sb.ToString();
            if (_collectGet.text != txt) _collectGet.text = txt;
        }
        // The recipe hint appears only when the building has recipes and nothing is queued or
        // waiting for collection.
        Show(_hint, hasRecipes && slots == 0 && jobCount == 0);
    }

    CollectSlot Slot(int i) {
        while (_collectSlots.Count <= i) {
            var s = new CollectSlot();
            s.E = new VisualElement();
            s.E.style.flexDirection = FlexDirection.Row;
            s.E.style.alignItems = Align.Center;
            s.E.style.marginRight = 10;
            s.E.pickingMode = PickingMode.Ignore;
            s.Icon = Widgets.Text("", 18, Theme.Text);
            s.Icon.pickingMode = PickingMode.Ignore;
            s.E.Add(s.Icon);
            s.Num = Widgets.Text("", 12, Theme.Rgb(0xd8ffe0), true);
            s.Num.style.marginLeft = 3;
            s.Num.pickingMode = PickingMode.Ignore;
            s.E.Add(s.Num);
            // Slots are inserted before the caption label, which was the pill's first child, so
            // the items appear to the left of the "받기" text.
            _collect.Insert(_collectSlots.Count, s.E);
            _collectSlots.Add(s);
        }
        return _collectSlots[i];
    }

    /// <summary>
    /// Counts an item across the player's inventory and base storage together. A key absent from
    /// either adds 0.
    /// </summary>
    int MatHave(string k) {
        _sim.Player.Inventory.TryGetValue(k, out int inv);
        _sim.Base.Storage.TryGetValue(k, out int stored);
        return inv + stored;
    }

    /// <summary>
    /// True when every input is covered by MatHave. A recipe with no inputs is always affordable.
    /// </summary>
    bool AffordOf(Recipe rc) {
        for (int i = 0; i < rc.Inputs.Count; i++) {
            if (MatHave(rc.Inputs[i].Item) < rc.Inputs[i].Qty) return false;
        }
        return true;
    }

    /// <summary>
    /// Per-frame-cheap recipe refresh: material counts go through MatSpan.Set, and opacity plus
    /// tooltip are rebuilt only when affordability flips.
    /// </summary>
    void RefreshRecipes() {
        for (int i = 0; i < _shown.Count; i++) {
            var rc = _shown[i];
            var row = _rows[i];
            bool afford = true;
            for (int j = 0; j < rc.Inputs.Count; j++) {
                var inp = rc.Inputs[j];
                int have = MatHave(inp.Item);
                if (have < inp.Qty) afford = false;
                var m = row.Mats[j];
                // If the cached values are unchanged, Set will not touch the text, so null is
                // passed and no count string is built.
                if (m.LastHave == have && m.LastQty == inp.Qty) {
                    m.Set(null, have, inp.Qty);
                } else {
                    _sb.Clear();
                    _sb.Append(have).Append('/').Append(inp.Qty);
                    m.Set(_sb.ToString(), have, inp.Qty);
                }
            }
            if (afford != row.Afford) {
                row.Afford = afford;
                row.Pill.style.opacity = afford ? 1f : 0.42f;
                _sb.Clear();
                _sb.Append(rc.Name);
                if (rc.Result.Qty > 1) _sb.Append(" ×").Append(rc.Result.Qty);
                // The tooltip reads like "name ×2 · 12초 (재료 부족) · Shift+클릭=수량". The quantity part
                // appears only for results above 1, and the shortage note only when unaffordable.
                _sb.Append(" · ").Append(MathJs.RoundI(Recipes.RecipeTime(rc))).Append('초');
                if (!afford) _sb.Append(" (재료 부족)");
                _sb.Append(" · Shift+클릭=수량");
                row.Tip = _sb.ToString();
            }
        }
    }

    /// <summary>
    /// Rebuilds the upgrade rows from _sim.UpgradeList each refresh, reusing pooled rows in list
    /// order and hiding any extra ones.
    /// </summary>
    void RefreshUpgrades() {
        var opts = _sim.UpgradeList();
        for (int i = 0; i < opts.Count; i++) {
            var o = opts[i];
            var row = UpgRowAt(i);
            row.Id = o.Id;
            if (row.Ic.text != o.Icon) row.Ic.text = o.Icon;
            if (row.Nm.text != o.Name) row.Nm.text = o.Name;
            // The word "하락가능" is stripped from the note because the separate red Risk label shows
            // it. The tooltip below still uses the full note.
            string note = o.Note != null ? o.Note.Replace("하락가능", "") : "";
            if (row.Note.text != note) row.Note.text = note;
            // The risk label and reddish border appear only for options that can drop and are not
            // already at max. Options at max or not affordable are dimmed.
            bool risk = o.DropRisk && !o.Max;
            Show(row.Risk, risk);
            if (row.Cur.text != o.Cur) row.Cur.text = o.Cur;
            for (int j = 0; j < o.Cost.Count; j++) {
                var c = o.Cost[j];
                var m = Mat(row.Mats, row.In, j);
                if (m.Icon.text != c.Icon) m.Icon.text = c.Icon;
                m.Set(NumStr.Of(c.Qty), c.Have, c.Qty);
                Show(m.E, true);
            }
            for (int j = o.Cost.Count; j < row.Mats.Count; j++) Show(row.Mats[j].E, false);
            bool dim = o.Max || !o.Can;
            row.Pill.style.opacity = dim ? 0.42f : 1f;
            Theme.BorderColor(row.Pill, risk ? Theme.Rgb(0xff7850, 0.25f) : Theme.Line);
            _sb.Clear();
            _sb.Append(o.Name).Append(" · 현재 ").Append(o.Cur).Append(" · ").Append(o.Note);
            row.Tip = _sb.ToString();
            Show(row.Pill, true);
        }
        for (int i = opts.Count; i < _upgRows.Count; i++) Show(_upgRows[i].Pill, false);
    }

    /// <summary>
    /// Returns pooled upgrade row i. Each row's press handler reads u.Id when pressed, so a reused
    /// row upgrades whatever option it currently shows.
    /// </summary>
    UpgRow UpgRowAt(int i) {
        while (_upgRows.Count <= i) {
            var u = new UpgRow();
            u.Pill = Widgets.Pill(null, 0);
            u.Pill.style.minHeight = 38;
            Theme.Padding(u.Pill, 5, 14);
            u.Pill.style.marginBottom = 5;
            Widgets.AttachHover(u.Pill, Theme.RowBgHover);
            _upgSec.Add(u.Pill);
            u.Ic = Widgets.Text("", 23, Theme.Text);
            u.Ic.style.width = 28;
            u.Ic.style.unityTextAlign = TextAnchor.MiddleCenter;
            u.Ic.pickingMode = PickingMode.Ignore;
            u.Pill.Add(u.Ic);
            var col = new VisualElement();
            col.style.flexDirection = FlexDirection.Column;
            col.style.marginLeft = 10;
            col.pickingMode = PickingMode.Ignore;
            u.Pill.Add(col);
            u.Nm = Widgets.Text("", 13, Theme.Text, true);
            col.Add(u.Nm);
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            col.Add(line);
            u.Note = Widgets.Text("", 10, Theme.Muted, true);
            line.Add(u.Note);
            u.Risk = Widgets.Text("하락가능", 10, Theme.Rgb(0xff8080), true);
            u.Risk.style.marginLeft = 4;
            u.Risk.style.display = DisplayStyle.None;
            line.Add(u.Risk);
            u.In = new VisualElement();
            u.In.style.flexDirection = FlexDirection.Row;
            u.In.style.alignItems = Align.Center;
            u.In.style.marginLeft = StyleKeyword.Auto;
            u.In.pickingMode = PickingMode.Ignore;
            u.Pill.Add(u.In);
            u.Cur = Widgets.Text("", 13, Theme.Gold, true);
            u.In.Add(u.Cur);
            u.Pill.RegisterCallback<PointerDownEvent>(e => {
                if (e.button == 0) { OnUpgrade(u.Id); e.StopPropagation(); }
            });
            if (Tip.I != null) Tip.I.Attach(u.Pill, () => u.Tip);
            _upgRows.Add(u);
        }
        return _upgRows[i];
    }

    /// <summary>
    /// Fills one row per pooled tool and one deposit button per tool stack in the inventory. The
    /// repair-all button shows only if some tool is below full durability.
    /// </summary>
    void RefreshToolPool(Building bd) {
        var pool = bd.ToolPool;
        int n = pool != null ? pool.Count : 0;
        Show(_toolEmpty, n == 0);
        bool anyWorn = false;
        for (int i = 0; i < n; i++) {
            var t = pool[i];
            var row = ToolRowAt(i);
            // Durability percent picks the bar color: above 50 green, above 20 gold, otherwise
            // warning. Example: 30/40 gives 75 and green, 16/40 gives 40 and gold, 8/40 gives 20
            // and warning.
            int pct = Mathf.Max(0, MathJs.RoundI(t.Dur / Mathf.Max(0.0001f, t.DurMax) * 100f));
            Color col = pct > 50 ? Theme.Green : pct > 20 ? Theme.Gold : Theme.Warn;
            var meta = ItemMeta.Of(t.Key);
            string icon = string.IsNullOrEmpty(meta.I) ? "" : meta.I;
            if (row.Icon.text != icon) row.Icon.text = icon;
            if (row.Name.text != meta.N) row.Name.text = meta.N;
            row.Fill.style.width = Length.Percent(pct);
            row.Fill.style.backgroundColor = col;
            _sb.Clear();
            _sb.Append(MathJs.RoundI(t.Dur)).Append('/').Append((int)t.DurMax);
            string dur = _sb.ToString();
            if (row.Dur.text != dur) {
                row.Dur.text = dur;
                // The color is set only with the text. When the text is unchanged the percent is
                // too, so the color is already right.
                row.Dur.style.color = col;
            }
            Show(row.E, true);
            if (t.Dur < t.DurMax) anyWorn = true;
        }
        for (int i = n; i < _toolRows.Count; i++) Show(_toolRows[i].E, false);

        int btns = 0;
        foreach (var kv in _sim.Player.Inventory) {
            if (kv.Value <= 0 || !IsTool(kv.Key)) continue;
            var btn = DepositBtn(btns++);
            var meta = ItemMeta.Of(kv.Key);
            _sb.Clear();
            _sb.Append(string.IsNullOrEmpty(meta.I) ? "" : meta.I).Append(' ').Append(meta.N).Append(" 맡기기 (").Append(kv.Value).Append(')');
            string txt = _sb.ToString();
            if (btn.text != txt) btn.text = txt;
            // The item key travels in userData so the pooled button's click handler deposits
            // whatever this button currently shows.
            btn.userData = kv.Key;
            Show(btn, true);
        }
        for (int i = btns; i < _depositBtns.Count; i++) Show(_depositBtns[i], false);
        Show(_repairAllBtn, anyWorn);
    }

    /// <summary>
    /// Only inventory items found in WeaponItems with an Axe or Pickaxe role count as depositable
    /// tools.
    /// </summary>
    static bool IsTool(string k) {
        return WeaponItems.WEAPON_ITEMS.TryGetValue(k, out WeaponItem w) && w.Role.HasValue
            && (w.Role.Value == ToolRole.Axe || w.Role.Value == ToolRole.Pickaxe);
    }

    ToolRow ToolRowAt(int i) {
        while (_toolRows.Count <= i) {
            var t = new ToolRow();
            t.E = Widgets.Pill(null, 0);
            Theme.Padding(t.E, 4, 8);
            t.E.style.marginTop = 3;
            t.E.style.marginBottom = 3;
            // The offset of 1 skips the section title, so tool rows stack after the title and
            // before the empty message.
            _toolSec.Insert(1 + _toolRows.Count, t.E);
            t.Icon = Widgets.Text("", 15, Theme.Text);
            t.E.Add(t.Icon);
            t.Name = Widgets.Text("", 12, Theme.Text);
            t.Name.style.flexGrow = 1;
            t.Name.style.marginLeft = 6;
            t.E.Add(t.Name);
            t.Track = new VisualElement();
            t.Track.style.width = 56;
            t.Track.style.height = 6;
            t.Track.style.overflow = Overflow.Hidden;
            t.Track.style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
            Theme.Radius(t.Track, 3);
            t.E.Add(t.Track);
            t.Fill = new VisualElement();
            t.Fill.style.height = Length.Percent(100);
            t.Track.Add(t.Fill);
            t.Dur = Widgets.Text("", 11, Theme.Text2);
            t.Dur.style.width = 54;
            t.Dur.style.marginLeft = 6;
            t.Dur.style.unityTextAlign = TextAnchor.MiddleRight;
            t.E.Add(t.Dur);
            _toolRows.Add(t);
        }
        return _toolRows[i];
    }

    Button DepositBtn(int i) {
        while (_depositBtns.Count <= i) {
            var b = Widgets.Button("", null);
            b.style.alignSelf = Align.Center;
            Theme.Padding(b, 5, 14);
            b.style.marginTop = 4;
            b.style.fontSize = 11;
            b.style.backgroundColor = Theme.Rgba(46, 80, 106, 0.9f);
            Theme.BorderColor(b, Theme.Accent);
            b.style.color = Theme.Accent;
            b.clicked += () => OnDepositTool(b.userData as string);
            // Inserted just before the last child, the repair-all button, so deposit buttons stay
            // below the tool rows and above that button.
            _toolSec.Insert(_toolSec.childCount - 1, b);
            _depositBtns.Add(b);
        }
        return _depositBtns[i];
    }

    void RefreshAutoProc(string type) {
        // Shows the recipe as "input ×InN → output ×OutN" plus the total held. When the held
        // amount is short, the line gets a shortage note and the warning color.
        if (!BaseSystem.AUTO_PROCESS.TryGetValue(type, out AutoProcess ap)) return;
        var inMeta = ItemMeta.Of(ap.In);
        var outMeta = ItemMeta.Of(ap.Out);
        int have = MatHave(ap.In);
        bool enough = have >= ap.InN;
        _sb.Clear();
        _sb.Append(inMeta.I).Append(' ').Append(inMeta.N).Append(" ×").Append(ap.InN)
           .Append("   →   ").Append(outMeta.I).Append(' ').Append(outMeta.N).Append(" ×").Append(ap.OutN);
        string flow = _sb.ToString();
        if (_apFlow.text != flow) _apFlow.text = flow;
        _sb.Clear();
        _sb.Append("보유 ").Append(inMeta.I).Append(' ').Append(have);
        if (!enough) _sb.Append(" · 재료 부족");
        string haveTxt = _sb.ToString();
        // The shortage note is part of the text, so any change in sufficiency changes the text and
        // the color update below is never skipped.
        if (_apHave.text != haveTxt) {
            _apHave.text = haveTxt;
            _apHave.style.color = enough ? Theme.Text2 : Theme.Warn;
        }
    }

    /// <summary>
    /// Looks for the axe_starter recipe among the shown rows. While the player's AxePower is below
    /// 15 it highlights that row, overrides its tooltip and schedules the free-shape hint toast
    /// once, 400 ms later. Otherwise it clears the highlight and resets the border.
    /// </summary>
    void ApplyAxeStarterHighlight() {
        _axeHi = null;
        RecipeRow axe = null;
        for (int i = 0; i < _shown.Count; i++) {
            if (_rows[i].Rid == "axe_starter") { axe = _rows[i]; break; }
        }
        if (axe == null) return;
        if (_sim.Player.AxePower < 15f) {
            axe.Highlight = true;
            _axeHi = axe;
            axe.Tip = "도끼부터 만들어 보세요 — 나무 6개";
            if (!_voxelCostHinted) {
                _voxelCostHinted = true;
                Root.schedule.Execute(() => CraftToast.Show("원하는 모양을 자유롭게 제작할 수 있어요. 복셀을 많이 쓸수록 재료가 더 듭니다.", 4f, false)).StartingIn(400);
            }
        } else {
            axe.Highlight = false;
            Theme.BorderColor(axe.Pill, Theme.Line);
        }
    }

    // ── 동작: 수거 / 제작 / 강화 / 회수 / 수리 / 맡기기 ──────────────────────
    void OnCollect() {
        // The text of the received items is built from bd.Output before CollectCraftAt runs. The
        // toast lists them only when the collect succeeded and something positive was present.
        var bd = _anchor;
        if (bd == null) return;
        var sim = _sim;
        var host = sim.CraftHostRefOf(bd, bd.Type);
        _sb.Clear();
        if (bd.Output != null) {
            bool first = true;
            foreach (var kv in bd.Output) {
                if (kv.Value <= 0) continue;
                if (!first) _sb.Append(' ');
                first = false;
                _sb.Append(ItemMeta.Of(kv.Key).I).Append(kv.Value);
            }
        }
        string got = _sb.ToString();
        bool ok = sim.CollectCraftAt(host);
        OnChange?.Invoke();
        CraftToast.Show(ok && got.Length > 0 ? "받기 " + got : "받을 아이템이 없어요", 1.5f, false);
        RefreshAll();
    }

    void OnRecipeClick(RecipeRow r, bool shift) {
        var bd = _anchor;
        if (bd == null || r.Rid == null) return;
        // A plain press queues one. Shift opens a quantity dialog, and the chosen amount is queued
        // only if the dialog returns a value.
        if (!shift) {
            DoQueue(r.Rid, 1);
            return;
        }
        var rc = Crafting.JobRecipe(bd.Type, r.Rid);
        string name = rc != null ? rc.Name : "제작";
        // The recipe id is copied into a local so the dialog callback queues the recipe that was
        // pressed, even if the row is reused before the dialog closes.
        string rid = r.Rid;
        ModalDialog.I?.Quantity(name + " 제작 수량", 30, 5, v => {
            if (v.HasValue) DoQueue(rid, v.Value);
        });
    }

    void DoQueue(string rid, int qty) {
        var bd = _anchor;
        if (bd == null) return;
        var host = _sim.CraftHostRefOf(bd, bd.Type);
        // n is the number the Sim actually queued. A result of 0 is reported as missing materials.
        int n = _sim.QueueCraftAt(host, rid, qty);
        OnChange?.Invoke();
        CraftToast.Show(n > 0 ? n.ToString() + "개 제작 예약" : "재료가 부족합니다", 1.5f, false);
        RefreshAll();
    }

    void OnUpgrade(UpgradeId id) {
        if (_anchor == null) return;
        var outcome = _sim.DoUpgrade(id);
        // The base version is bumped after every upgrade attempt, whatever its outcome. The toast
        // lasts 3 s with the warning flag for a drop, 2 s for success and 1.5 s otherwise.
        _sim.Base.Version++;
        OnChange?.Invoke();
        if (outcome.Result == UpgradeResult.Dropped) CraftToast.Show(outcome.Msg, 3f, true);
        else if (outcome.Result == UpgradeResult.Success) CraftToast.Show(outcome.Msg, 2f, false);
        else CraftToast.Show(outcome.Msg, 1.5f, false);
        RefreshAll();
    }

    void OnRecover() {
        var bd = _anchor;
        if (bd == null) return;
        string name = bd.Name;
        // The confirm callback checks that the same building is still open, so a dialog answered
        // after the menu closed or moved to another building does nothing.
        ModalDialog.I?.Confirm("'" + name + "'을(를) 회수할까요?", "재료 40%를 돌려받고 철거합니다.", ok => {
            if (!ok || _anchor != bd) return;
            var refund = _sim.Base.RecoverBuilding(bd, _sim.Player.Inventory);
            string txt = RefundText(refund);
            CloseMenu();
            OnChange?.Invoke();
            // The name was captured before recovery, so the toast can still use it after the
            // building is removed and the menu is closed.
            CraftToast.Show(txt.Length > 0 ? name + " 회수 (" + txt + " 환급)" : name + " 회수", 1.5f, false);
        });
    }

    void OnRepairWeapon() {
        var p = _sim.Player;
        if (p.WeaponDurMax <= 0f) return;
        // Restores the weapon straight to its maximum durability.
        p.WeaponDur = p.WeaponDurMax;
        CraftToast.Show("무기 수리 완료", 1.5f, false);
        OnChange?.Invoke();
        RefreshAll();
    }

    void OnDepositTool(string key) {
        var bd = _anchor;
        if (bd == null || string.IsNullOrEmpty(key)) return;
        // Nothing is shown or refreshed when the Sim refuses the deposit.
        if (!_sim.DepositTool(bd, key)) return;
        CraftToast.Show("도구를 도구함에 맡겼어요", 1.5f, false);
        OnChange?.Invoke();
        RefreshAll();
    }

    void OnRepairTools() {
        var bd = _anchor;
        if (bd == null) return;
        int n = _sim.RepairTools(bd);
        CraftToast.Show(n > 0 ? "도구 " + n.ToString() + "개 수리 완료" : "수리할 도구가 없어요", 1.5f, false);
        OnChange?.Invoke();
        RefreshAll();
    }

    void OnWireRecover() {
        var bd = _anchor;
        if (bd == null) return;
        ModalDialog.I?.Confirm("전선을 회수할까요?", "재료 50%를 돌려받습니다.", ok => {
            // Same guard as in recovery. The wire is removed at the building's rounded grid cell
            // and the menu stays open, refreshed without the wire button.
            if (!ok || _anchor != bd) return;
            var refund = _sim.Base.RemoveWireAt(MathJs.RoundI(bd.Gx), MathJs.RoundI(bd.Gy), _sim.Player.Inventory);
            string txt = RefundText(refund);
            OnChange?.Invoke();
            CraftToast.Show(txt.Length > 0 ? "전선 회수 (" + txt + " 환급)" : "전선 회수", 1.5f, false);
            RefreshAll();
        });
    }

    /// <summary>
    /// Joins refund entries as resource icon plus count, separated by spaces. An empty refund gives
    /// an empty string, and the callers then omit the refund part of the toast.
    /// </summary>
    string RefundText(Dictionary<string, int> refund) {
        _sb.Clear();
        bool first = true;
        foreach (var kv in refund) {
            if (!first) _sb.Append(' ');
            first = false;
            _sb.Append(ControlDefs.ResIcon(kv.Key)).Append(kv.Value);
        }
        return _sb.ToString();
    }

    // ── Tick / 위치 ──────────────────────────────────────────────────────────
    public override void Tick(Sim.Sim sim, float dt) {
        // The Sim is stored on every tick, even while closed, because Open and every refresh use
        // _sim.
        _sim = sim;
        if (_anchor == null) return;
        PositionMenu();
        if (_axeHi != null && _axeHi.Highlight) {
            _pulseT += dt;
            // The border alpha pulses between 0.4 and 0.75 with a period of about 1.4 s (2π /
            // 4.5).
            float a = 0.4f + 0.35f * (Mathf.Sin(_pulseT * 4.5f) * 0.5f + 0.5f);
            Theme.BorderColor(_axeHi.Pill, Theme.WithA(Theme.Gold, a));
        }
        _prodCd -= dt;
        if (_prodCd > 0f) return;
        _prodCd = PROD_REFRESH;
        var bd = _anchor;
        // A building no longer in the base list closes the menu before any refresh can touch it.
        if (!sim.Base.Buildings.Contains(bd)) {
            CloseMenu();
            return;
        }
        // Idle buildings are not refreshed periodically. Only running jobs or pending output make
        // the labels change over time.
        if ((bd.Jobs != null && bd.Jobs.Count > 0) || (bd.Output != null && bd.Output.Count > 0)) RefreshAll();
    }

    /// <summary>
    /// The wide menu, or a host without a projection callback, is centered on screen. Otherwise the
    /// menu sits above the building's projected point, pushed down if it would pass the top edge
    /// and clamped horizontally to 6 px from each side.
    /// </summary>
    void PositionMenu() {
        float sw = ScreenW();
        float sh = ScreenH();
        float w = _menu.resolvedStyle.width;
        if (w <= 1f) w = _big ? 624f : 300f;
        if (_big || ScreenPosOf == null) {
            _menu.style.left = (sw - w) * 0.5f;
            _menu.style.top = StyleKeyword.Auto;
            float h = _menu.resolvedStyle.height;
            // Before layout the height is unknown, so the bottom falls back to 20% of the screen.
            // Example: sh=1000 and h=600 gives a bottom of 200.
            _menu.style.bottom = h > 1f ? new Length(Mathf.Max(8f, (sh - h) * 0.5f)) : Length.Percent(20f);
            return;
        }
        Vector2 sp = ScreenPosOf(_anchor.Gx, _anchor.Gy);
        _menu.style.top = StyleKeyword.Auto;
        // The bottom edge sits 18 px above the projected point and at least 40 px up. Example:
        // sh=1080, sp.y=600 gives 498; with a menu height of 700 that leaves -118 px at the top,
        // so the bottom becomes 1080-700-8=372.
        float bottom = Mathf.Max(40f, sh - sp.y + 18f);
        float mh = _menu.resolvedStyle.height;
        if (mh > 1f && sh - bottom - mh < 8f) bottom = sh - mh - 8f;
        _menu.style.bottom = bottom;
        float half = w * 0.5f;
        float minX = half + 6f;
        float maxX = sw - half - 6f;
        // Example: w=300, sw=1920 gives a clamp range of 156..1764, so a point at x=50 centers at
        // 156 and left becomes 6. A screen narrower than the menu centers it instead.
        float cx = minX > maxX ? sw * 0.5f : Mathf.Max(minX, Mathf.Min(maxX, sp.x));
        _menu.style.left = cx - half;
    }

    public override void Dispose() {
        WindowStack.Unregister(this);
    }

    // ── 레시피 행(넓은 표 / 카테고리 표)이 채운 패널 상태 ────────────────────
    sealed class RecipeRow {
        /// <summary>
        /// Pooled recipe row. Rid and Tip are read by the press and tooltip callbacks, Afford
        /// caches the last applied opacity state, and Highlight marks the starter-axe pulse.
        /// </summary>
        public VisualElement Wrap, Pill;
        public Label Ic;
        public readonly List<MatSpan> Mats = new List<MatSpan>(4);
        public VisualElement In;
        public Label Secs;
        public string Rid, Tip;
        public bool Highlight, Afford = true;
    }
    sealed class MatSpan {
        public VisualElement E;
        public Label Icon, Num;
        /// <summary>
        /// The int.MinValue and -1 sentinels make the first Set after creation or Invalidate always
        /// write the text and the color.
        /// </summary>
        public int LastHave = int.MinValue, LastQty = int.MinValue, OkState = -1;
        // 목록 재빌드 대신 텍스트/색만 교체한다.
        public void Set(string text, int have, int qty) {
            // The text is written only when have or qty changed. This is why RefreshRecipes can
            // pass null for unchanged numbers. The color toggles between normal and warning only
            // when sufficiency flips.
            if (LastHave != have || LastQty != qty) { LastHave = have; LastQty = qty; Num.text = text; }
            int ok = have >= qty ? 1 : 0;
            if (ok != OkState) { OkState = ok; Num.style.color = ok == 1 ? Theme.Rgb(0xe6ebf2) : Theme.Warn; }
        }
        public void Invalidate() { LastHave = int.MinValue; LastQty = int.MinValue; OkState = -1; }
    }
    sealed class UpgRow {
        public VisualElement Pill;
        public Label Ic, Nm, Note, Risk, Cur;
        public VisualElement In;
        public readonly List<MatSpan> Mats = new List<MatSpan>(3);
        public UpgradeId Id;
        public string Tip;
    }
    sealed class ToolRow {
        public VisualElement E;
        public Label Icon, Name, Dur;
        public VisualElement Track, Fill;
    }
    sealed class CollectSlot {
        public VisualElement E;
        public Label Icon, Num;
    }
    /// <summary>
    /// Collect slots are pooled like the rows and inserted into _collect ahead of its caption.
    /// </summary>
    readonly List<CollectSlot> _collectSlots = new List<CollectSlot>(6);
    readonly List<UpgRow> _upgRows = new List<UpgRow>(3);
    readonly List<RecipeRow> _rows = new List<RecipeRow>(24);
    readonly List<Recipe> _recipes = new List<Recipe>(32);
    /// <summary>
    /// A category group: key, display label and its recipes in first-seen order. Open fills the
    /// groups and SortGroups orders them.
    /// </summary>
    sealed class Grp { public string Key, Label; public readonly List<Recipe> Items = new List<Recipe>(5); }
    readonly List<Grp> _groups = new List<Grp>(8);
    /// <summary>
    /// Recipes currently rendered, either all of _recipes or the selected tab's group. Its index i
    /// always matches _rows[i].
    /// </summary>
    readonly List<Recipe> _shown = new List<Recipe>(32);
    /// <summary>
    /// True when two columns are used. It picks the 624 px width and makes PositionMenu center the
    /// menu.
    /// </summary>
    bool _big;
    /// <summary>
    /// One builder shared by all text formatting in this panel. Each user clears it before
    /// appending and takes its string before the next user runs.
    /// </summary>
    readonly StringBuilder _sb = new StringBuilder(96);
}
}
