/*
 * Builds and drives the bottom-left build toggle and its pop-up picker grid, which lists building
 * types and blueprints for the selected category tab and writes the player's choice into the
 * shared Sim (Placing, PlaceType, PlaceBlueprintId, demolish state). Tick drives the panel over
 * time: it swaps in a new Sim when the session changes, polls for newly unlocked buildings once a
 * second, and refreshes the grid every 0.3 seconds while placing. Each refresh collects blueprint
 * entries into a reused buffer, then fills pooled grid slots in order, building types first and
 * blueprints second, and hides any leftover slots. Every slot goes through a Configure step that
 * runs only when its content changes and a Refresh step that writes styles only when a cached
 * value differs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>건설 패널 — 좌측 하단 "건설" 토글 + 건물 메뉴 + 그리드 선택. 풀 기반.</summary>
    public sealed class BuildMenuPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between grid refreshes while placing; Tick counts _pickCd down by dt and calls
        /// UpdatePick when it reaches zero.
        /// </summary>
        private const float PICK_REFRESH = 0.3f;

        private Button _placeBtn;
        private Label _placeBtnTitle;
        private Label _placeBtnSub;
        private VisualElement _pick;
        private ScrollView _gridScroll;
        private VisualElement _grid;
        private Label _empty;
        private CategoryTabs _tabs;
        private Button _demolishBtn;
        private VisualElement _newBadge;

        /// <summary>
        /// Grid slots in display order; the list only grows, and UpdatePick hides the slots past
        /// the count it used in the current pass.
        /// </summary>
        private readonly List<PickBtn> _pool = new List<PickBtn>(24);
        /// <summary>
        /// Key of the selected category; if no PLACE_CATS entry has this key, UpdatePick falls back
        /// to the first category.
        /// </summary>
        private string _placeCat = "core";
        /// <summary>
        /// Building keys seen unlocked so far; CheckNewlyUnlocked shows a toast only for keys that
        /// newly enter this set after the first pass.
        /// </summary>
        private readonly HashSet<string> _knownUnlocked = new HashSet<string>(32);     // 해금 감지
        /// <summary>
        /// Entries beyond _bpCount keep stale data from earlier passes and are ignored, because
        /// every loop over this list stops at _bpCount.
        /// </summary>
        private readonly List<BpEntry> _bpEntries = new List<BpEntry>(16);            // per-frame 재사용 — 설계도 목록
        /// <summary>
        /// Keyed by blueprint id; an entry is reused only while it points at the same Blueprint
        /// instance, so a replacement instance under the same id is recomputed.
        /// </summary>
        private readonly Dictionary<string, BomCache> _bomCache = new Dictionary<string, BomCache>(16);

        /// <summary>BlueprintStats.BomOf 캐시 — 해당 BP 인스턴스가 바뀌면 재계산.</summary>
        private sealed class BomCache
        {
            public Blueprint Src;
            public Dictionary<string, int> Bom;
        }

        /// <summary>CollectBlueprintEntries 의 설계도 1건 — 프레임마다 재계산하는 dict/리스트 할당을 피하려 고정 버퍼에 재사용.</summary>
        private sealed class BpEntry
        {
            public string Id;
            public string Name;
            public string Icon;
            /// <summary>
            /// Copies of this blueprint item in the player inventory; 0 when the item is absent.
            /// </summary>
            public int Count;
            public bool IsNew;
            public Dictionary<string, int> Bom;
            /// <summary>배치 카테고리 키 — null 이면 설계도 카테고리(Blueprints)에 표시.</summary>
            public string CatKey;
            /// <summary>
            /// Base tier needed to build from materials, taken from the blueprint's building role,
            /// or 1 when there is no role.
            /// </summary>
            public int MinTier;
        }

        /// <summary>그리드 항목 1칸 — 풀에서 재사용.</summary>
        private sealed class PickBtn
        {
            public VisualElement E;
            public Label Nm;
            public VisualElement CostRow;
            public Label NeedWb;
            public Label Lock;
            public Label Badge;
            public VisualElement Thumb;
            /// <summary>
            /// True once an icon has been applied to Thumb for the current blueprint; it is reset
            /// on a change so the icon is applied again.
            /// </summary>
            public bool ThumbReady;
            /// <summary>
            /// Building key of a type slot, or null when the slot shows a blueprint; after any
            /// Configure call, at most one of Type and BpId is set.
            /// </summary>
            public string Type;
            public string BpId;
            public string Tip;
            /// <summary>
            /// Number of cost labels filled by the last Configure call.
            /// </summary>
            public int BomCount;
            public string TierLockText;
            /// <summary>
            /// LastSel, LastNew and LastNeedBuild hold the values last written to the slot's
            /// styles; Refresh compares against them and skips the style writes when nothing
            /// changed.
            /// </summary>
            public bool LastSel;
            public bool LastNew;
            public bool LastNeedBuild;
            public readonly List<Label> Cost = new List<Label>(4);
            /// <summary>
            /// Held count that the blueprint labels were built for; -1 forces ConfigureBp to
            /// rebuild and is kept for type slots.
            /// </summary>
            public int ShownCount = -1;
            /// <summary>
            /// Set by Configure so that the next Refresh rewrites every style regardless of the
            /// cached Last values.
            /// </summary>
            public bool Dirty = true;
            /// <summary>
            /// 0 means available, 1 a tier lock and 2 not yet unlocked; -1 matches none of these,
            /// so the first Refresh always writes the lock label.
            /// </summary>
            public int LastLockKind = -1;
            /// <summary>
            /// Affordability of each cost label from the last refresh, indexed like Cost.
            /// </summary>
            public readonly List<bool> LastOk = new List<bool>(4);
        }

        public VisualElement PlaceButton => _placeBtn;

        /// <summary>배치 모드 진입/종료 알림(인자 = Placing).</summary>
        public Action<bool> OnPlacingChanged;

        public int Priority => 31;

        /// <summary>
        /// Open state is the Sim's Placing flag rather than panel visibility, and it is false until
        /// the first Tick supplies a Sim.
        /// </summary>
        public bool IsOpen => _sim != null && _sim.Placing;

        /// <summary>창 닫기 — 배치 모드 종료.</summary>
        public void Close() => ExitPlaceMode();

        public override int Z => 31;

        public override void Build(VisualElement parent)
        {
            // 패널 자체는 포인터 입력을 막지 않음
            var root = new VisualElement { name = "build-menu" };
            Theme.Fill(root);
            root.pickingMode = PickingMode.Ignore;

            BuildToggle(root);
            BuildPick(root);

            Root = root;
            parent.Add(root);
            // 레이아웃 확정 후 그리드 스크롤 높이 산출(최초 빌드 시 rect.height=0 이라 Build()에서 계산하면 스크롤 뷰포트가 붕괴해 그리드가 비던 버그).
            root.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Example: a root 1000 px tall caps the grid at 420 px, and the grid scrolls
                // beyond that.
                if (_gridScroll != null)
                    _gridScroll.style.maxHeight = e.newRect.height * 0.42f;
            });
            // Registration is paired with Unregister in Dispose.
            WindowStack.Register(this);
        }

        private void BuildToggle(VisualElement root)
        {
            // The button's own text is cleared and two stacked child labels carry the text, so
            // UpdatePlaceBtn changes those labels instead of the button.
            _placeBtn = Widgets.Button("", TogglePlace);
            _placeBtn.text = "";
            _placeBtn.style.position = Position.Absolute;
            _placeBtn.style.left = 16;
            _placeBtn.style.bottom = 84;
            _placeBtn.style.flexDirection = FlexDirection.Column;
            _placeBtn.style.alignItems = Align.FlexStart;
            Theme.Padding(_placeBtn, 12, 14);
            _placeBtnTitle = Widgets.Text("건설", 13, Theme.Text2, true);
            // The child labels ignore picking so that presses land on the button itself.
            _placeBtnTitle.pickingMode = PickingMode.Ignore;
            _placeBtn.Add(_placeBtnTitle);
            _placeBtnSub = Widgets.Text("건물 설치", 10, Theme.Muted);
            _placeBtnSub.pickingMode = PickingMode.Ignore;
            _placeBtn.Add(_placeBtnSub);
            root.Add(_placeBtn);
        }

        private void BuildPick(VisualElement root)
        {
            _pick = new VisualElement { name = "place-pick" };
            _pick.style.position = Position.Absolute;
            _pick.style.left = 0;
            _pick.style.right = 0;
            _pick.style.bottom = 82;
            _pick.style.alignItems = Align.Center;
            // The picker stays hidden until UpdatePick sees Placing turn true; this starting state
            // matches _lastPlacing being false.
            _pick.style.display = DisplayStyle.None;
            _pick.pickingMode = PickingMode.Ignore;
            root.Add(_pick);

            var inner = new VisualElement();
            inner.style.alignItems = Align.Center;
            inner.style.maxWidth = Length.Percent(96f);
            Theme.Padding(inner, 8, 8);
            _pick.Add(inner);

            _gridScroll = ScrollStyle.Vertical(float.NaN);
            _gridScroll.style.flexGrow = 0;     // 선언 높이(maxHeight) 적용 — 기본 1 이면 행 수에 따라 그리드가 찌그러짐
            // Slots are added to the scroll view's content container, which wraps them into
            // centered rows.
            _grid = _gridScroll.contentContainer;
            _grid.style.flexDirection = FlexDirection.Row;
            _grid.style.flexWrap = Wrap.Wrap;
            _grid.style.justifyContent = Justify.Center;
            Theme.Padding(_grid, 10, 10, 6, 10);
            inner.Add(_gridScroll);

            _empty = Widgets.Text("이 분류에 건물이 없어요", 12, Theme.Muted);
            Theme.Padding(_empty, 14, 20);
            _empty.style.display = DisplayStyle.None;
            inner.Add(_empty);

            // 분류 탭 — 그리드 아래에 표시. 라벨은 아이콘+이름
            var labels = new string[ControlDefs.PLACE_CATS.Length];
            for (var i = 0; i < labels.Length; ++i)
                labels[i] = ControlDefs.PLACE_CATS[i].Icon + " " + ControlDefs.PLACE_CATS[i].Name;
            _tabs = new CategoryTabs(labels, OnTab);
            _tabs.Root.style.marginTop = 3;
            _tabs.Root.style.borderTopWidth = 1;
            Theme.BorderColor(_tabs.Root, Theme.Line2);
            _tabs.Root.style.paddingTop = 3;
            inner.Add(_tabs.Root);

            // '제작' 탭(설계도 카테고리)에 「새」 뱃지 — 미확인 설계도가 있으면 표시
            var craftIdx = -1;
            // If several categories have the Blueprints flag, the last one wins; with none,
            // craftIdx stays -1 and no badge is made, which is why every later _newBadge use
            // checks for null.
            for (var i = 0; i < ControlDefs.PLACE_CATS.Length; ++i)
                if (ControlDefs.PLACE_CATS[i].Blueprints) craftIdx = i;
            if (craftIdx >= 0 && craftIdx < _tabs.Root.childCount)
            {
                _newBadge = new VisualElement();
                _newBadge.style.position = Position.Absolute;
                _newBadge.style.top = -4;
                _newBadge.style.right = -4;
                _newBadge.style.width = 9;
                _newBadge.style.height = 9;
                _newBadge.style.backgroundColor = Theme.Gold;
                Theme.Radius(_newBadge, 5);
                _newBadge.style.display = DisplayStyle.None;
                _newBadge.pickingMode = PickingMode.Ignore;
                // The dot goes on the tab child at that index, which assumes CategoryTabs adds one
                // child per label in the same order; the childCount check guards the index.
                _tabs.Root[craftIdx].Add(_newBadge);
            }

            // 철거 토글 — 탭 아래 표시.
            _demolishBtn = Widgets.Button("철거", ToggleDemolish);
            Theme.Padding(_demolishBtn, 5, 12);
            _demolishBtn.style.fontSize = 11;
            _demolishBtn.style.alignSelf = Align.Center;
            _demolishBtn.style.marginTop = 4;
            _demolishBtn.style.marginBottom = 2;
            inner.Add(_demolishBtn);
            // This runs while _sim is still null, so the button starts in its off style.
            UpdateDemolishBtn();

            _tabs.Select(0);
        }

        /// <summary>철거 모드 토글.</summary>
        private void ToggleDemolish()
        {
            var sim = _sim;
            if (sim == null) return;
            sim.SetDemolish(!sim.PlaceDemolish);
            UpdateDemolishBtn();
            // The grid is refreshed so the selection borders reflect the new mode at once.
            UpdatePick();
        }

        private void UpdateDemolishBtn()
        {
            if (_demolishBtn == null) return;
            var on = _sim != null && _sim.PlaceDemolish;
            _demolishBtn.text = on ? "철거 중 — 건물을 클릭" : "철거";
            // 켜짐 상태는 진한 반투명 Warn 배경, 꺼짐은 옅은 배경
            _demolishBtn.style.backgroundColor = on ? Theme.WithA(Theme.Warn, 0.18f) : Theme.WithA(Theme.Warn, 0.06f);
            _demolishBtn.style.color = on ? Theme.WarnText : Theme.Text2;
            Theme.BorderColor(_demolishBtn, on ? Theme.Warn : Theme.Line);
        }

        private void OnTab(int i)
        {
            // Out-of-range indices are ignored and the current category stays selected.
            if (i < 0 || i >= ControlDefs.PLACE_CATS.Length) return;
            _placeCat = ControlDefs.PLACE_CATS[i].Key;
            UpdatePick();
        }

        /// <summary>배치 모드 토글 — 건설 버튼 좌클릭(UI). 설치 가능한 건물이 없으면 토스트만(빈 상태로 진입 안 함).</summary>
        public void TogglePlace()
        {
            var sim = _sim;
            if (sim == null) return;
            // Only entering place mode is gated; leaving always succeeds, and ExitPlaceMode relies
            // on that.
            if (!sim.Placing && !CanPlaceAnything())
            {
                CraftToast.Show("설치할 자원이 부족합니다", 1.5f, false);
                return;
            }
            sim.Placing = !sim.Placing;
            sim.SetDemolish(false);   // 배치 모드 진입/종료 시 철거도 끔 — 이전 세션 철거 의도(PlaceDemolish)가 새 설치를 가로채는 문제 방지
            sim.ClearLineAnchor();     // 모드 진입/종료 시 줄 앵커 초기화 — 이전 세션 앵커가 새 배치의 줄 보간에 섞이는 것 방지
            sim.PlaceBlueprintId = null;   // 설계도 배치 선택 초기화
            if (!sim.Placing) CraftFlags.NewBlueprintIds.Clear();   // 설계도 "NEW" — 배치 메뉴를 닫으면 미확인 표시 해제
            if (sim.Placing) { sim.PlaceType = ""; sim.HoverNode = null; sim.HoverMonster = null; sim.HoverBuilding = null; sim.HoverAnimal = null; Tip.Hide(); }   // 진입 시 선택·호버 초기화
            // Listeners are notified after the Sim state is reset and before the button and grid
            // are restyled.
            OnPlacingChanged?.Invoke(sim.Placing);
            UpdatePlaceBtn();
            UpdateDemolishBtn();
            // UpdatePick also shows or hides the picker according to Placing.
            UpdatePick();
        }

        public void ExitPlaceMode()
        {
            // Goes through TogglePlace so that leaving clears the same state as the button does;
            // it does nothing when not placing or before a Sim exists.
            if (_sim != null && _sim.Placing) TogglePlace();
        }
        public void RefreshPlaceDock() => UpdatePick();

        /// <summary>
        /// Counts an item across the player inventory and base storage combined, with a missing key
        /// counting as 0; for example, 3 carried plus 8 stored gives 11, which covers a cost of 10.
        /// </summary>
        private int MatHave(string k) => _sim == null ? 0 :
            ((_sim.Player.Inventory.TryGetValue(k, out var pi) ? pi : 0) +
             (_sim.Base.Storage.TryGetValue(k, out var si) ? si : 0));

        /// <summary>채굴 도구(ToolRole.Mining) 보유 — 농장 해금 조건. 장착 무기와 퀵슬롯을 스캔.</summary>
        private bool HasDigTool()
        {
            // Reads _sim without a null check; the only caller path is UpdatePick, which has
            // already checked the Sim.
            var me = _sim.Player;
            if (IsDig(me.EquippedWeapon)) return true;
            var qs = me.Quickslots;
            // Quickslot entries are matched by their Key, and a null Quickslots array simply means
            // there are no slots to scan.
            if (qs != null) for (var i = 0; i < qs.Length; ++i) if (IsDig(qs[i].Key)) return true;
            return false;
        }

        /// <summary>
        /// A MinTier of 0 in the definition is treated as tier 1, so every building needs at least
        /// tier 1.
        /// </summary>
        private static int MinTier(ManualDef def) { return def.MinTier == 0 ? 1 : def.MinTier; }

        private static bool IsDig(string k)
        {
            WeaponItem wd;
            // Empty keys, keys missing from WEAPON_ITEMS and weapons with any role other than
            // Mining all return false.
            return !string.IsNullOrEmpty(k) && WeaponItems.WEAPON_ITEMS.TryGetValue(k, out wd) && wd.Role == ToolRole.Mining;
        }

        /// <summary>해당 타입 배치 가능 여부 — 농장은 채굴 도구 보유 시에만 건설/표시.</summary>
        private bool PlaceTypeAvailable(string t) { return t != "farm" || HasDigTool(); }

        /// <summary>제작대 건설이 필요 — 아직 없는데 재료는 충분해 '추천'으로 띄울 수 있는 상태.</summary>
        private bool NeedWorkbenchBuild()
        {
            if (_sim == null) return false;
            if (_sim.Base.HasWorkbench()) return false;
            var d = BaseDefs.Def("workbench");
            if (d == null || d.Cost == null) return true;     // 비용 미정의면 무조건 추천
            foreach (var kv in d.Cost) if (MatHave(kv.Key) < kv.Value) return false;   // 재료 부족이면 추천 안 함(지어도 못 함)
            return true;
        }

        private void CheckNewlyUnlocked(Sim.Sim sim)
        {
            // first is true only on the first pass after construction or after Tick clears
            // _unlockInit for a new Sim; that pass fills the baseline without toasts.
            var first = !_unlockInit; _unlockInit = true;
            foreach (var kv in BaseDefs.MANUAL_DEFS)
            {
                var k = kv.Key;
                // Example: a key that was locked at the baseline and unlocks later is added on
                // that later pass, Add returns true and one toast appears; on later passes Add
                // returns false.
                if (!BuildUnlock.Unlocked(sim, k)) continue;
                if (!_knownUnlocked.Add(k) || first) continue;   // 최초 관측 또는 이전에도 잠금 해제 상태면 건너뜀
                // Falls back to the raw key when no display label exists.
                var nm = ControlDefs.PLACE_LABEL.TryGetValue(k, out var l) ? l : k;
                CraftToast.Show("새 건물을 지을 수 있어요 — " + nm, 3.5f, false);
            }
        }

        /// <summary>하나라도 배치 가능한 건물(충분 재료+해금)이 있는지 — 빈 상태 진입을 막는 단일 조건(UI).</summary>
        private bool CanPlaceAnything()
        {
            // Assumes _sim is set; TogglePlace checks it before calling.
            var sim = _sim;
            var hasWb = sim.Base.HasWorkbench();
            foreach (var kv in BaseDefs.MANUAL_DEFS)
            {
                var k = kv.Key; var def = kv.Value;
                // A building type counts only if its workbench need is met, it is unlocked and
                // MatHave covers every cost entry.
                if (def.NeedWorkbench && !hasWb) continue;
                if (!BuildUnlock.Unlocked(sim, k)) continue;
                var ok = true;
                foreach (var c in def.Cost) if (MatHave(c.Key) < c.Value) { ok = false; break; }
                if (ok) return true;
            }
            // Refills the shared _bpEntries buffer, and holding even one copy of any placeable
            // blueprint is enough to enter place mode.
            CollectBlueprintEntries();
            for (var i = 0; i < _bpCount; ++i) if (_bpEntries[i].Count > 0) return true;
            return false;
        }

        private void CollectBlueprintEntries()
        {
            // Resetting the count instead of clearing the list keeps the BpEntry objects for
            // reuse.
            _bpCount = 0;
            var inv = _sim.Player.Inventory;
            var bps = SkinRegistry.AllBlueprints();
            for (var i = 0; i < bps.Count; ++i)
            {
                var bp = bps[i];
                if (!BlueprintKinds.Map.TryGetValue(bp.Kind, out var kind) || !kind.Placeable) continue;   // 배치 불가 종류는 건너뜀
                // A blueprint that is not in the inventory leaves count at 0, the default value
                // from TryGetValue.
                inv.TryGetValue(SkinRegistry.BlueprintItemKey(bp.Id), out var count);
                // BpAt grows the buffer on demand, so it ends up holding as many entries as the
                // largest pass so far.
                var e = BpAt(_bpCount++);
                e.Id = bp.Id;
                e.Name = bp.Name;
                e.Icon = kind.Icon;
                e.Count = count;
                // An empty BuildingRole or a role without a definition gives tier 1.
                var role = string.IsNullOrEmpty(bp.BuildingRole) ? null : BaseDefs.Def(bp.BuildingRole);
                e.MinTier = role != null ? MinTier(role) : 1;
                // Only seed blueprints get a category key; all other blueprints show in the
                // Blueprints category.
                e.CatKey = SeedCatKey(bp.Id);
                // IsNew mirrors CraftFlags.NewBlueprintIds, which TogglePlace and Tick clear when
                // place mode closes.
                e.IsNew = CraftFlags.NewBlueprintIds.Contains(bp.Id);
                e.Bom = BomFor(bp);
            }
        }

        /// <summary>설계도 ID에서 씨앗 타입 추출(seed_ 접두어). 씨앗이 아니면 null.</summary>
        private static string SeedType(string bpId)
        {
            // Ordinal prefix check; for example, "seed_abc" yields "abc", while null or any id
            // without the prefix yields null.
            if (bpId == null || !bpId.StartsWith("seed_", StringComparison.Ordinal)) return null;
            return bpId.Substring("seed_".Length);
        }

        /// <summary>씨앗 설계도의 배치 카테고리 키 — 씨앗 타입이 속한 <see cref="ControlDefs.PLACE_CATS"/> 엔트리(없으면 null).</summary>
        private static string SeedCatKey(string bpId)
        {
            var t = SeedType(bpId);
            if (t == null) return null;
            // Scans the categories in order and returns the first one whose Types list contains
            // the seed type, so a type listed in two categories goes to the earlier one.
            for (var i = 0; i < ControlDefs.PLACE_CATS.Length; ++i)
            {
                var ts = ControlDefs.PLACE_CATS[i].Types;
                for (var j = 0; j < ts.Length; ++j) if (ts[j] == t) return ControlDefs.PLACE_CATS[i].Key;
            }
            return null;
        }

        /// <summary>해당 타입이 씨앗 설계도로 대체됐는지 — 기본 팔레트에서 숨김(배치는 설계도로).</summary>
        private static bool ReplacedBySeed(string type)
        {
            // Types listed in SeedBuildings.SPEC are hidden from the building palette and appear
            // only as seed blueprints.
            for (var i = 0; i < SeedBuildings.SPEC.Length; ++i)
                if (SeedBuildings.SPEC[i].Item1 == type) return true;
            return false;
        }

        /// <summary>
        /// Pads the buffer with new entries up to index i; entries are never removed.
        /// </summary>
        private BpEntry BpAt(int i)
        {
            while (_bpEntries.Count <= i) _bpEntries.Add(new BpEntry());
            return _bpEntries[i];
        }

        /// <summary>설계도 재료 — 레시피 BOM을 UI가 직접 계산하지 않고 BlueprintStats에 위임.</summary>
        private Dictionary<string, int> BomFor(Blueprint bp)
        {
            // bp.Bom이 직접 재료 목록을 담고 있으면(Bom!=null 이고 항목 있음) RecipeBOM 테이블 조회 없이 그대로 사용 — BlueprintStats.BomOf와 동일 우선순위
            if (bp.Bom != null && bp.Bom.Count > 0) return bp.Bom;
            // The cache hit requires reference equality on the Blueprint, so a new instance under
            // the same id misses and is recomputed.
            if (_bomCache.TryGetValue(bp.Id, out var c) && c.Src == bp) return c.Bom;
            var bom = BlueprintStats.BomOf(bp);
            // Overwrites any older entry for this id, so the cache holds one result per id.
            _bomCache[bp.Id] = new BomCache { Src = bp, Bom = bom };
            return bom;
        }

        private void UpdatePlaceBtn()
        {
            var on = _sim != null && _sim.Placing;
            _placeBtnTitle.text = on ? "건설 중" : "건설";
            _placeBtnTitle.style.color = on ? Theme.Green : Theme.Text2;
            _placeBtnSub.text = on ? "클릭=설치 · Shift+클릭=울타리 연속 · 우클릭/ESC=종료" : "건물 설치";
            ApplyPlaceBtnBorder();
        }

        /// <summary>건설 버튼 테두리만 재적용(무할당) — 새 설계도가 있으면 눈에 띄게 금색, 없으면 배치 상태 초록/기본선. 건설 모드를 열지 않아도 보이게(디스커버리 표면).</summary>
        private void ApplyPlaceBtnBorder()
        {
            var on = _sim != null && _sim.Placing;
            // The gold border, shown for new blueprints or a recommended workbench, takes priority
            // over the green placing border.
            Theme.BorderColor(_placeBtn, _lastHasNew ? Theme.Gold : (on ? Theme.Green : Theme.Line));
        }

        private Sim.Sim _sim;
        /// <summary>
        /// The countdown timers start at 0, so the first Tick runs the unlock check at once and, if
        /// placing, a grid refresh as well.
        /// </summary>
        private float _pickCd;
        /// <summary>
        /// Placing state from the previous Tick, used to detect opening and closing even when they
        /// happen outside TogglePlace.
        /// </summary>
        private bool _wasPlacing;
        /// <summary>
        /// Set after the workbench hint toast so that it shows once for each stretch in which
        /// NeedWorkbenchBuild stays true.
        /// </summary>
        private bool _wbHintShown;
        private const float UNLOCK_CHECK = 1f;
        private float _unlockCd;
        private bool _unlockInit;     // 첫 관측은 알림 없이 기준선만 기록
        private int _bpCount;         // CollectBlueprintEntries 가 _bpEntries 에서 채우는 개수
        /// <summary>
        /// Placing state the picker visibility was last set for; it starts false to match the
        /// hidden picker.
        /// </summary>
        private bool _lastPlacing;
        /// <summary>
        /// Whether the build button border currently shows the gold discovery color.
        /// </summary>
        private bool _lastHasNew;

        private void UpdatePick()
        {
            var sim = _sim;
            if (sim == null) return;
            var on = sim.Placing;
            // Visibility is written only when Placing changes, which avoids a style write on every
            // refresh.
            if (on != _lastPlacing) { _lastPlacing = on; _pick.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; }
            if (!on) return;   // 숨김 상태 — 빌드/표시 자체를 건너뜀
            var wb = sim.Base.HasWorkbench();
            var tier = sim.Base.MaxTier;
            // Computed once per pass and passed to every type slot; only the workbench entry uses
            // it, to show the recommendation badge.
            var needBuild = NeedWorkbenchBuild();

            // 현재 분류 — 없으면 첫 분류
            ControlDefs.PlaceCat cat = null;
            for (var i = 0; i < ControlDefs.PLACE_CATS.Length; i++) if (ControlDefs.PLACE_CATS[i].Key == _placeCat) { cat = ControlDefs.PLACE_CATS[i]; break; }
            if (cat == null) cat = ControlDefs.PLACE_CATS[0];

            // 설계도 항목 — 배치 가능한 설계도 전체를 _bpCount/_bpEntries 에 채운다.
            CollectBlueprintEntries();
            var anyBpNew = false;
            // The tab dot reflects new blueprints from every category, not only the one being
            // shown.
            for (var i = 0; i < _bpCount; ++i) if (_bpEntries[i].IsNew) { anyBpNew = true; break; }
            if (_newBadge != null) _newBadge.style.display = anyBpNew ? DisplayStyle.Flex : DisplayStyle.None;

            var shown = 0;   // 이번 프레임에 쓴 슬롯 수 — 나머지 풀 슬롯은 숨김

            for (var i = 0; i < cat.Types.Length; ++i)   // 건물 — 재료/제작대 필요시 잠김
            {
                var t = cat.Types[i];
                if (ReplacedBySeed(t)) continue;            // 씨앗 설계도로 대체된 타입 — 설계도로만 배치
                if (!PlaceTypeAvailable(t)) continue;       // 해금 조건(예: 농장=채굴 도구 보유) 미충족 시 메뉴에서 숨김
                // Types without a definition are skipped without taking a slot.
                var def = BaseDefs.Def(t); if (def == null) continue;
                // Slots are taken in order, so a slot can switch from one item to another between
                // passes; Configure detects the switch and rebuilds the slot.
                var b = Slot(shown++);
                ConfigureType(b, t, def);
                RefreshType(b, def, tier, wb, sim, needBuild);
            }

            for (var i = 0; i < _bpCount; ++i)          // 설계도 — 이 분류에 속한 것만
            {
                var e = _bpEntries[i];
                // A seed blueprint shows only in its own category, and any other blueprint shows
                // only in a category flagged Blueprints; for example, an entry with a null CatKey
                // is skipped in a non-Blueprints category.
                if (e.CatKey != null ? e.CatKey != cat.Key : !cat.Blueprints) continue;
                var b = Slot(shown++);
                ConfigureBp(b, e);
                RefreshBp(b, e, sim);
            }

            // Leftover slots are hidden rather than removed so the pool can reuse them.
            for (var i = shown; i < _pool.Count; ++i) if (_pool[i].E.style.display != DisplayStyle.None) _pool[i].E.style.display = DisplayStyle.None;
            var emptyDisp = shown == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // The empty note appears only when no slot was used.
            if (_empty.style.display != emptyDisp) _empty.style.display = emptyDisp;
        }

        /// <summary>
        /// Grows the pool up to index i and makes that slot visible; NewButton also appends the
        /// element to the grid, so pool order matches grid order.
        /// </summary>
        private PickBtn Slot(int i)
        {
            while (_pool.Count <= i) _pool.Add(NewButton());
            var b = _pool[i];
            if (b.E.style.display != DisplayStyle.Flex) b.E.style.display = DisplayStyle.Flex;
            return b;
        }

        private PickBtn NewButton()
        {
            var b = new PickBtn();
            b.E = Widgets.Pill(null, 0);
            b.E.style.flexDirection = FlexDirection.Column;
            b.E.style.alignItems = Align.FlexStart;
            Theme.Padding(b.E, 7, 12);
            b.E.style.marginRight = 6;
            b.E.style.marginBottom = 6;
            Widgets.AttachHover(b.E, Theme.RowBgHover);

            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            // The thumbnail starts hidden; only blueprint slots show it.
            b.Thumb = ItemIconCatalog.Create(30);
            b.Thumb.style.marginRight = 6;
            b.Thumb.style.display = DisplayStyle.None;
            row.Add(b.Thumb);
            b.Nm = Widgets.Text("", 13, Theme.Text2, true);
            b.Nm.pickingMode = PickingMode.Ignore;
            row.Add(b.Nm);
            b.E.Add(row);

            b.CostRow = new VisualElement();
            b.CostRow.style.flexDirection = FlexDirection.Row;
            b.CostRow.style.marginTop = 2;
            b.CostRow.pickingMode = PickingMode.Ignore;
            b.E.Add(b.CostRow);

            // NeedWb and Lock are added to CostRow before any cost label, and CostLabel inserts
            // the cost labels ahead of them.
            b.NeedWb = Widgets.Text("제작대", 11, Theme.Warn, true);
            b.NeedWb.style.marginLeft = 7;
            b.NeedWb.style.display = DisplayStyle.None;
            b.NeedWb.pickingMode = PickingMode.Ignore;
            b.CostRow.Add(b.NeedWb);
            b.Lock = Widgets.Text("", 11, Theme.Warn, true);
            b.Lock.style.marginLeft = 7;
            b.Lock.style.display = DisplayStyle.None;
            b.Lock.pickingMode = PickingMode.Ignore;
            b.CostRow.Add(b.Lock);

            // 뱃지 — 항목 우상단. 제작대 「추천」 또는 설계도 「NEW」.
            b.Badge = Widgets.Text("", 8, Theme.Rgb(0x1a1c22), true);
            // Absolute positioning with negative offsets pushes the badge past the slot's
            // top-right corner.
            b.Badge.style.position = Position.Absolute;
            b.Badge.style.top = -7;
            b.Badge.style.right = -7;
            Theme.Padding(b.Badge, 1, 4);
            Theme.Radius(b.Badge, 5);
            b.Badge.style.backgroundColor = Theme.Gold;
            b.Badge.style.display = DisplayStyle.None;
            b.Badge.pickingMode = PickingMode.Ignore;
            b.E.Add(b.Badge);

            b.E.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button selects, and a blueprint id takes precedence over a
                // type.
                if (e.button != 0 || _sim == null) return;
                if (b.BpId != null) OnPickBlueprint(b.BpId);
                else if (b.Type != null) OnPickType(b.Type);
                // Stopping propagation keeps the slot's ancestors from receiving the press.
                e.StopPropagation();
            });
            // The tip text is passed as a lambda that reads b.Tip when invoked, so text rewritten
            // by Configure is used without attaching again.
            if (Tip.I != null) Tip.I.Attach(b.E, () => b.Tip);
            _grid.Add(b.E);
            return b;
        }

        private void OnPickType(string t)
        {
            // Picking an item always leaves demolish mode, so the next click places instead of
            // demolishing.
            _sim.SetDemolish(false);   // 철거 모드 끄기
            UpdateDemolishBtn();
            _sim.PlaceType = t;
            // Type and blueprint selections exclude each other.
            _sim.PlaceBlueprintId = null;   // 설계도 배치 해제
            _sim.ClearLineAnchor();   // 항목 전환 시 줄 앵커 초기화
            UpdatePick();
        }

        private void OnPickBlueprint(string id)
        {
            _sim.SetDemolish(false);   // 철거 모드 끄기
            UpdateDemolishBtn();
            _sim.PlaceType = "";
            _sim.PlaceBlueprintId = id;
            // Facing is reset to 0 for a blueprint pick, while a type pick leaves PlaceFacing as
            // it was.
            _sim.PlaceFacing = 0f;
            _sim.ClearLineAnchor();   // 항목 전환 시 줄 앵커 초기화
            UpdatePick();
        }

        /// <summary>건물 타입 항목 구성(변경 시 1회) — 비용 칸 설정 + 잠금 텍스트 사전계산.</summary>
        private void ConfigureType(PickBtn b, string t, ManualDef def)
        {
            // Runs only when the slot switches to a different type; later passes for the same type
            // return here.
            if (b.Type == t && b.BpId == null) return;
            b.Type = t; b.BpId = null;
            b.ShownCount = -1;               // 건물 항목 — 설계도 보유 개수 개념 없음(RefreshType이 읽지 않음)
            b.ThumbReady = false;
            b.Thumb.style.display = DisplayStyle.None;   // 건물은 썸네일 없음(설계도 항목만)
            b.Nm.text = ControlDefs.PLACE_LABEL.TryGetValue(t, out var nm) ? nm : t;

            // Example: a two-material cost fills labels 0 and 1 and hides any further labels left
            // from an earlier item.
            var n = 0;
            foreach (var kv in def.Cost)
            {
                var lb = CostLabel(b, n++);
                lb.text = ControlDefs.ResIcon(kv.Key) + NumStr.Of(kv.Value);
                lb.style.display = DisplayStyle.Flex;
            }
            for (var i = n; i < b.Cost.Count; ++i) b.Cost[i].style.display = DisplayStyle.None;
            b.BomCount = n;
            while (b.LastOk.Count < n) b.LastOk.Add(false);

            // The tier text is prepared once here and reused by RefreshType whenever the lock kind
            // is 1.
            b.TierLockText = "거점 T" + NumStr.Of(MinTier(def));
            // The tip, including any unlock hint, is built only when the slot is configured.
            b.Tip = BuildTypeTip(t, def);
            b.Dirty = true;
        }

        private string BuildTypeTip(string t, ManualDef def)
        {
            var sb = new StringBuilder(160);
            // The unlock hint comes first so that the reason for a lock leads the tip.
            if (!BuildUnlock.Unlocked(_sim, t)) { sb.Append(BuildUnlock.Hint(_sim, t)).Append('\n'); }
            sb.Append(ControlDefs.PLACE_LABEL.TryGetValue(t, out var nm0) ? nm0 : t);
            if (ControlDefs.PLACE_DESC.TryGetValue(t, out var desc) && !string.IsNullOrEmpty(desc)) sb.Append('\n').Append(desc);
            if (def.Cost != null && def.Cost.Count > 0)
            {
                sb.Append("\n재료:");
                foreach (var kv in def.Cost)
                {
                    var m = ItemMeta.Of(kv.Key);
                    sb.Append("\n  ").Append(m.I).Append(' ').Append(m.N).Append(" × ").Append(kv.Value);
                }
            }
            var needWb = def.NeedWorkbench;
            // Tier 1 is the minimum, so only higher requirements are listed.
            var needTier = MinTier(def) > 1;
            if (needWb || needTier)
            {
                sb.Append("\n요구: ");
                if (needWb) sb.Append("제작대 필요");
                // The separator is written only when both requirements apply.
                if (needWb && needTier) sb.Append(" · ");
                if (needTier) sb.Append("거점 T").Append(MinTier(def));
            }
            return sb.ToString();
        }

        /// <summary>건물 타입 항목 갱신 — 변경 없으면 스타일 쓰기 0회.</summary>
        private void RefreshType(PickBtn b, ManualDef def, int tier, bool hasWb, Sim.Sim sim, bool needWbHint)
        {
            var need = MinTier(def);
            var tierLocked = need > tier;                       // 거점 단계 부족(잠김)
            var notUnlocked = !BuildUnlock.Unlocked(sim, b.Type); // 도감 잠금(획득 전)
            var locked = tierLocked || notUnlocked;
            // Not unlocked (2) outranks a tier lock (1); an item that is both not unlocked and
            // short on tier shows the unlock hint.
            var lockKind = notUnlocked ? 2 : (tierLocked ? 1 : 0);
            var sel = b.Type == sim.PlaceType;
            // Dirty is consumed here, so later passes compare against the cached values only.
            var fresh = b.Dirty;
            b.Dirty = false;

            var nn = 0;
            foreach (var kv in def.Cost)
            {
                var ok = MatHave(kv.Key) >= kv.Value;
                while (b.LastOk.Count <= nn) b.LastOk.Add(!ok);   // 강제 첫 반영
                // def.Cost is iterated in the same order as in ConfigureType, so index nn
                // addresses the matching label.
                if (fresh || b.LastOk[nn] != ok) { b.LastOk[nn] = ok; b.Cost[nn].style.color = ok ? Theme.Muted : Theme.Warn; }
                nn++;
            }
            // NeedWb visibility is compared directly against the current style instead of a cached
            // flag.
            var wbDisp = def.NeedWorkbench && !hasWb ? DisplayStyle.Flex : DisplayStyle.None;
            if (b.NeedWb.style.display != wbDisp) b.NeedWb.style.display = wbDisp;
            if (fresh || lockKind != b.LastLockKind)
            {
                b.LastLockKind = lockKind;
                b.Lock.style.display = lockKind != 0 ? DisplayStyle.Flex : DisplayStyle.None;
                if (lockKind == 2)
                {
                    b.Lock.text = BuildUnlock.Hint(sim, b.Type);
                    b.Lock.style.color = Theme.Muted;
                }
                else if (lockKind == 1)
                {
                    b.Lock.text = b.TierLockText;
                    b.Lock.style.color = Theme.Warn;
                }
                // Locked items are dimmed to 0.55 opacity; the press handler does not check the
                // lock, so they can still be selected.
                b.E.style.opacity = locked ? 0.55f : 1f;
            }
            // Only the workbench entry gets the recommendation, and only while NeedWorkbenchBuild
            // holds; it shares the green border used for selection.
            var isRec = needWbHint && b.Type == "workbench";
            if (fresh || sel != b.LastSel || isRec != b.LastNeedBuild)
            {
                b.LastSel = sel; b.LastNeedBuild = isRec;
                Theme.BorderColor(b.E, sel || isRec ? Theme.Green : Theme.Line);
                b.Nm.style.color = sel ? Theme.Green : Theme.Text2;
                b.Badge.style.display = isRec ? DisplayStyle.Flex : DisplayStyle.None;
                // The badge text and color are set only when the badge is shown.
                if (isRec) { b.Badge.text = "추천"; b.Badge.style.backgroundColor = Theme.Green; }
            }
        }

        /// <summary>설계도 항목 구성(변경 시 1회) — 썸네일·비용 칸·툴팁 설정.</summary>
        private void ConfigureBp(PickBtn b, BpEntry e)
        {
            // This comparison runs before BpId is overwritten below, so it detects a switch from
            // another blueprint or from a type slot.
            if (b.BpId != e.Id) b.ThumbReady = false;   // 다른 설계도로 바뀌면 썸네일 재적용
            if (!b.ThumbReady)
            {
                // Apply's result decides whether the thumbnail shows; when it fails, the name
                // carries the kind icon instead and Apply is tried again on the next pass.
                b.ThumbReady = ItemIconCatalog.Apply(b.Thumb, SkinRegistry.BlueprintItemKey(e.Id));
                b.Thumb.style.display = b.ThumbReady ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Rebuilds when the id or the held count changes, because the label set depends on
            // whether any copies are held.
            if (b.BpId == e.Id && b.ShownCount == e.Count) return;
            b.BpId = e.Id; b.Type = null;
            b.ShownCount = e.Count;
            b.Nm.text = b.ThumbReady ? e.Name : e.Icon + " " + e.Name;

            var sb = new StringBuilder(160);
            sb.Append(e.Icon).Append(' ').Append(e.Name);
            var n = 0;
            // Held copies take precedence and give a single count label; for example, a Count of 2
            // shows one label and hides the material labels.
            if (e.Count > 0)
            {
                var lb = CostLabel(b, n++);
                lb.text = "보유 ×" + NumStr.Of(e.Count);
                lb.style.display = DisplayStyle.Flex;
                sb.Append("\n설계 건물 · 보유 ").Append(e.Count).Append("개\n클릭 후 지면에 설치");
            }
            else if (e.Bom == null || e.Bom.Count == 0)
            {
                var lb = CostLabel(b, n++);
                lb.text = "무료";
                lb.style.display = DisplayStyle.Flex;
                sb.Append("\n설계 건물 · 재료로 바로 건설");
            }
            else
            {
                // Otherwise each material gets its own label.
                foreach (var kv in e.Bom)
                {
                    var lb = CostLabel(b, n++);
                    lb.text = ItemMeta.Of(kv.Key).I + NumStr.Of(kv.Value);
                    lb.style.display = DisplayStyle.Flex;
                }
                sb.Append("\n설계 건물 · 재료로 바로 건설\n재료:");
                foreach (var kv in e.Bom)
                {
                    var m = ItemMeta.Of(kv.Key);
                    sb.Append("\n  ").Append(m.I).Append(' ').Append(m.N).Append(" × ").Append(kv.Value);
                }
            }
            for (var i = n; i < b.Cost.Count; ++i) b.Cost[i].style.display = DisplayStyle.None;
            b.BomCount = n;
            // Blueprint slots never show the workbench label; RefreshBp shows the lock label again
            // when a tier lock applies.
            b.NeedWb.style.display = DisplayStyle.None;
            b.Lock.style.display = DisplayStyle.None;
            b.E.style.opacity = 1f;
            b.Tip = sb.ToString();
            b.Dirty = true;
        }

        /// <summary>설계도 항목 갱신 — 변경 없으면 스타일 쓰기 0회.</summary>
        private void RefreshBp(PickBtn b, BpEntry e, Sim.Sim sim)
        {
            var fresh = b.Dirty;
            b.Dirty = false;

            // Material colors are tracked only when the entry is built from materials; held or
            // free entries color their single label once, on a fresh pass.
            if (e.Count <= 0 && e.Bom != null && e.Bom.Count > 0)
            {
                var n = 0;
                foreach (var kv in e.Bom)
                {
                    var ok = MatHave(kv.Key) >= kv.Value;
                    while (b.LastOk.Count <= n) b.LastOk.Add(!ok);
                    // Orange when affordable, Warn when short.
                    if (fresh || b.LastOk[n] != ok) { b.LastOk[n] = ok; b.Cost[n].style.color = ok ? Theme.Orange : Theme.Warn; }
                    n++;
                }
            }
            else if (fresh && b.Cost.Count > 0)
            {
                b.Cost[0].style.color = Theme.Orange;
            }

            // Held blueprints are never tier-locked; only building from materials needs the role's
            // tier.
            var locked = e.Count <= 0 && e.MinTier > sim.Base.MaxTier;
            var lockKind = locked ? 1 : 0;
            if (fresh || lockKind != b.LastLockKind)
            {
                b.LastLockKind = lockKind;
                b.Lock.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
                if (locked) b.Lock.text = "거점 T" + NumStr.Of(e.MinTier);
            }

            var sel = e.Id == sim.PlaceBlueprintId;
            if (fresh || sel != b.LastSel || e.IsNew != b.LastNew)
            {
                b.LastSel = sel; b.LastNew = e.IsNew;
                // Border precedence is green when selected, then gold when new, then the default
                // blueprint color.
                Theme.BorderColor(b.E, sel ? Theme.Green : (e.IsNew ? Theme.Gold : Theme.Rgb(0x4a5a6a)));
                b.Nm.style.color = sel ? Theme.Green : Theme.Text2;
                b.Badge.style.display = e.IsNew ? DisplayStyle.Flex : DisplayStyle.None;
                if (e.IsNew) { b.Badge.text = "NEW"; b.Badge.style.backgroundColor = Theme.Gold; }
            }
        }

        /// <summary>
        /// Creates labels up to index i, inserting each one at position Cost.Count in CostRow so
        /// the cost labels stay in front of NeedWb and Lock; for example, the very first cost label
        /// goes to index 0, ahead of NeedWb.
        /// </summary>
        private Label CostLabel(PickBtn b, int i)
        {
            while (b.Cost.Count <= i)
            {
                var lb = Widgets.Text("", 11, Theme.Muted);
                lb.style.marginRight = 7;
                lb.pickingMode = PickingMode.Ignore;
                b.CostRow.Insert(b.Cost.Count, lb);
                b.Cost.Add(lb);
            }
            return b.Cost[i];
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (_sim != sim)
            {
                // 세션이 바뀌면(새 Sim) 옛 Sim을 가리키지 않도록 갈아끼우고 해금 기준선을 초기화
                _sim = sim;
                _knownUnlocked.Clear();
                _unlockInit = false;
                // The button and grid are restyled right away so they show the new Sim's state.
                UpdatePlaceBtn();
                UpdatePick();
            }
            // 해금 감지 → 건설 목록에 새 건물이 생겼음을 알림 — 탐색 보상이 UI에서 조용히 지나가지 않게
            _unlockCd -= dt;
            // Checked once per second instead of every frame.
            if (_unlockCd <= 0f) { _unlockCd = UNLOCK_CHECK; CheckNewlyUnlocked(sim); }
            // The grid refresh runs only while placing; otherwise the picker is hidden and
            // UpdatePick would return early anyway.
            if (sim.Placing)
            {
                _pickCd -= dt;
                if (_pickCd <= 0f) { _pickCd = PICK_REFRESH; UpdatePick(); }
            }
            // 설계도 NEW는 배치 메뉴를 닫으면 해제 — 닫을 때 한 번만 재구축
            var on = sim.Placing;
            // Also catches a close that happened outside TogglePlace; the UpdatePick call hides
            // the picker.
            if (_wasPlacing && !on) { CraftFlags.NewBlueprintIds.Clear(); UpdatePlaceBtn(); UpdatePick(); }
            else if (!_wasPlacing && on) UpdatePlaceBtn();   // 진입 시 건설 버튼 갱신
            _wasPlacing = on;
            // 제작대 자동 유도 — 자원을 다 모았는데 제작대가 없으면 토스트 안내(길게, 1회)
            var needWb = NeedWorkbenchBuild();
            if (needWb && !_wbHintShown) { _wbHintShown = true; CraftToast.Show("나무가 모였어요! 좌하단 “배치 모드”에서 제작대를 지으세요 (나무 10)", 4.2f, false); }
            // Resetting when the condition clears lets the hint show again the next time it
            // becomes true.
            if (!needWb) _wbHintShown = false;
            // 디스커버리 표면 — 새 설계도가 생기면 건설 버튼 테두리 색을 즉시 반영(배치 모드를 안 열어도 보임)
            var hasNew = CraftFlags.NewBlueprintIds.Count > 0 || needWb;
            if (hasNew != _lastHasNew) { _lastHasNew = hasNew; ApplyPlaceBtnBorder(); }
        }
        /// <summary>
        /// Pairs with the WindowStack.Register call in Build.
        /// </summary>
        public override void Dispose() { WindowStack.Unregister(this); }
    }
}
