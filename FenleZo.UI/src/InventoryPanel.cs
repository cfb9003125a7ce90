/*
 * Drives the player's inventory UI: a quick-slot bar that is always built, and a fold-out
 * dashboard with equipment, character and a 50-cell bag card that is hidden until opened. Item
 * counts live in the player's Inventory dictionary and Quickslots array. `_invOrder` is a UI-only
 * map from each bag cell to an inventory key, reconciled by SyncOrder before the bag is redrawn.
 * Pointer handlers on every slot feed one shared DragState. On release, PickDropTarget resolves
 * the element under the mouse, and MoveOrSwap, EquipToSlot or ConfirmDiscard applies the change.
 * Every mutation ends with Changed (sim re-sync and OnChange) and a forced Refresh, while Tick
 * redraws lazily every 0.4 s and updates skill cooldown masks every 0.1 s.
 */
using System;
using System.Collections.Generic;
using FenleZo;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 평소에는 접힌 퀵슬롯만 보이고, I / 퀵슬롯 버튼으로 캐릭터 상세 창을 펼친다.
    /// 장비 / 캐릭터 정보 / 50칸 가방은 서로 다른 카드로 분리해 한눈에 읽히게 한다.
    /// </summary>
    public sealed class InventoryPanel : UIPanel, IUIWindow, IPlatedWindow
    {
        /// <summary>
        /// Bag geometry is 10 columns by 5 rows, so COLS * ROWS equals CELLS (50), and `_cells` and
        /// `_invOrder` are both sized by CELLS; SLOTS is the quick-bar length and must match the
        /// length of the player's Quickslots array, which Refresh indexes up to SLOTS.
        /// </summary>
        const int COLS = 10, ROWS = 5, SLOTS = 10, CELLS = 50;
        /// <summary>
        /// DRAG_TH is the pointer travel in panel pixels before a press becomes a drag; a shorter
        /// move counts as a click (see OnDragUp).
        /// </summary>
        const float SLOT_PX = 52f, CELL_PX = 50f, DRAG_TH = 5f;

        VisualElement _barWrap;
        VisualElement _bar;
        VisualElement _panel;
        VisualElement _equipCol;
        VisualElement _detailCol;
        UIGrid _grid;
        VisualElement _discardZone;
        VisualElement _ghost;
        VisualElement _ghostIcon;
        Label _weightTxt;
        VisualElement _weightFill;
        bool _lastOver;
        /// <summary>
        /// One view object per quick-bar slot, filled in BuildBar; index i matches Quickslots[i].
        /// </summary>
        readonly SlotUI[] _slots = new SlotUI[SLOTS];
        /// <summary>
        /// One view object per bag cell, filled in BuildPanel; index i matches `_invOrder[i]` and
        /// the UIGrid cell i.
        /// </summary>
        readonly CellUI[] _cells = new CellUI[CELLS];
        Sim.Sim _sim;
        /// <summary>
        /// Non-null from a left press on an occupied slot until the matching pointer-up; hover,
        /// tooltips, cooldown updates and bag redraws all back off while it is set.
        /// </summary>
        DragState _drag;
        /// <summary>
        /// Starts at int.MinValue so the first Refresh always differs from any real 0..100
        /// percentage and writes the weight bar.
        /// </summary>
        int _lastWeightPct = int.MinValue;
        /// <summary>
        /// The element whose hover highlight is currently on, with the setter that turns it off;
        /// they are swapped together in SetItemHover so only one item is highlighted at a time.
        /// </summary>
        VisualElement _hoveredItem;
        Action<bool> _hoveredItemSetter;
        bool _open;
        /// <summary>
        /// Separate accumulators for the 0.4 s lazy refresh and the 0.1 s cooldown update in Tick.
        /// </summary>
        float _accRefresh, _accCd;
        /// <summary>
        /// Bag layout: cell index to inventory key, or null for an empty cell; counts are never
        /// stored here but always read from Character.Inventory.
        /// </summary>
        readonly string[] _invOrder = new string[CELLS];
        string _nickname = "";
        /// <summary>
        /// Defaults to a function returning 0 so RenderCharSide can call it before SetCharMeta
        /// supplies a real day counter.
        /// </summary>
        Func<int> _getDays = () => 0;
        /// <summary>
        /// Invoked when the points row on the character card is pressed.
        /// </summary>
        public Action OnOpenPassiveTree;
        /// <summary>
        /// Raised by Changed after every inventory or quick-slot mutation, right after the sim
        /// re-syncs.
        /// </summary>
        public Action OnChange;
        HudFade _barFade;

        /// <summary>
        /// Records the outcome of the last left or middle press on a slot as a readable string,
        /// overwritten on each press; right presses return before touching it.
        /// </summary>
        public static string DragProbe { get; private set; } = "(호출 안 됨)";

        /// <summary>
        /// Shares the quick-bar layer because the root element holds both the bar and the fold-out
        /// panel.
        /// </summary>
        public override int Z => Theme.Z_QUICKBAR;
        /// <summary>
        /// World clicks are blocked only while the dashboard is open; the bar alone does not block
        /// them.
        /// </summary>
        public override bool BlocksWorldInput => _open;

        // ---------------- 판자(플레이트) 윈도우 — Plated 프로토콜 ----------------
        public VisualElement WindowRoot => _panel;
        /// <summary>
        /// Plated render target size; the 1088 x 724 dashboard at scale 1.5 is 1632 x 1086, which
        /// fits inside 1680 x 1260.
        /// </summary>
        public int PlateRtWidth => 1680;
        public int PlateRtHeight => 1260;
        public float PlateUiScale => 1.5f;
        public float PlateScreenFrac => 0.8f;
        public void ClosePlated() => Close();
        /// <summary>드래그 중일 때만 노출 — 판자 창 콤포지션에서 유령으로 그린다.</summary>
        public VisualElement DragGhost => _ghost;
        /// <summary>
        /// Key and moved flag are read by the plated-window compositor; DragKey is null when no
        /// drag is active.
        /// </summary>
        public string DragKey => _drag?.Key;
        public bool DragMoved => _drag != null && _drag.Moved;

        /// <summary>
        /// Null until the first Tick supplies a Sim, so every method that reads it checks for null
        /// or relies on a caller that did.
        /// </summary>
        Character P => _sim == null ? null : _sim.Player;

        /// <summary>
        /// Priority and IsOpen belong to the IUIWindow contract used by WindowStack.
        /// </summary>
        public int Priority => 40;
        public bool IsOpen => _open;

        /// <summary>
        /// Attached as userData to every quick slot and bag cell; FindData walks up to it to learn
        /// which container and index a pointer hit.
        /// </summary>
        sealed class Loc
        {
            public Cont C;
            public int I;
            public Loc(Cont c, int i) { C = c; I = i; }
        }

        /// <summary>
        /// userData of an equipment row; it makes the row a drop target for equipment and gives
        /// hover tooltips the key and count.
        /// </summary>
        sealed class EquipRef
        {
            public EquipSlotId Id;
            public string Key;
            public int Count;
        }

        /// <summary>
        /// Marker type only: FindData&lt;DiscardTarget&gt; detects that a drop landed on the
        /// discard zone.
        /// </summary>
        sealed class DiscardTarget { }

        /// <summary>
        /// Key and Count cache what is drawn so Refresh can skip icon and label writes when nothing
        /// changed.
        /// </summary>
        sealed class SlotUI
        {
            public VisualElement E;
            public VisualElement Icon;
            public Label Num;
            public Label Cnt;
            public Label CdTxt;
            public Label Cost;
            public VisualElement CdMask;
            public string Key = "";
            /// <summary>
            /// -1 never equals a real count (0 or more), so the first Refresh always writes the
            /// label.
            /// </summary>
            public int Count = -1;
        }

        sealed class CellUI
        {
            public VisualElement E;
            public VisualElement Icon;
            public Label Cnt;
            public string Key = "";
            public int Count = -1;
        }

        /// <summary>
        /// Snapshot of what was grabbed at press time; Start is the press position used for the
        /// DRAG_TH test.
        /// </summary>
        sealed class DragState
        {
            public Loc From;
            public string Key;
            public int Count;
            public bool Moved;
            public Vector2 Start;
        }

        enum Cont
        {
            Grid = 0,
            Quick = 1,
        }

        /// <summary>
        /// Hides the dashboard without going through Toggle, clears hover and tooltip, and drops
        /// the new-item highlights, as the close branch of Toggle does.
        /// </summary>
        public void Close()
        {
            _open = false;
            ClearItemHover();
            if (_panel != null) _panel.style.display = DisplayStyle.None;
            CraftFlags.NewItemKeys.Clear();
        }

        /// <summary>
        /// Builds the dashboard first and the bar second, so the bar is added later and sits above
        /// it in the same root; then builds the ghost and registers with both window registries.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            var root = new VisualElement { name = "inventory" };
            Theme.Fill(root);
            // Root ignores picking so the full-screen container does not swallow clicks; only its
            // children with their own picking modes receive pointer events.
            root.pickingMode = PickingMode.Ignore;
            BuildPanel(root);
            BuildBar(root);
            BuildGhost();
            Root = root;
            parent.Add(root);
            WindowStack.Register(this);
            PlatedWindows.Register(this);
        }

        /// <summary>
        /// Builds the bottom-centred quick bar: a full-width absolute wrapper with picking ignored,
        /// so only the bar itself takes input.
        /// </summary>
        void BuildBar(VisualElement root)
        {
            _barWrap = new VisualElement();
            _barWrap.style.position = Position.Absolute;
            _barWrap.style.left = 0;
            _barWrap.style.right = 0;
            _barWrap.style.bottom = 12;
            _barWrap.style.alignItems = Align.Center;
            _barWrap.pickingMode = PickingMode.Ignore;
            root.Add(_barWrap);

            _bar = new VisualElement { name = "inv-bar" };
            _bar.style.flexDirection = FlexDirection.Row;
            Theme.Solid(_bar, Theme.InfoBg, 10f);
            Theme.Border(_bar, Theme.Frame, 1f);
            Theme.Padding(_bar, 6f, 6f);
            _barWrap.Add(_bar);

            // Each slot layers icon, key-number label, count, cooldown mask, cooldown text and
            // resource cost; all overlays ignore picking so presses land on the slot element that
            // carries the Loc.
            for (int i = 0; i < SLOTS; i++)
            {
                var ui = new SlotUI();
                ui.E = new VisualElement { name = $"inventory-quick-{i}" };
                ui.E.style.width = SLOT_PX;
                ui.E.style.height = SLOT_PX;
                ui.E.style.overflow = Overflow.Hidden;
                ui.E.style.alignItems = Align.Center;
                ui.E.style.justifyContent = Justify.Center;
                // Gap only between slots, not before the first.
                if (i > 0) ui.E.style.marginLeft = 6;
                ui.E.style.backgroundColor = Theme.CellBg;
                Theme.Border(ui.E, Theme.Frame, 1f);
                Theme.Radius(ui.E, 0f);
                // The Loc identifies the slot as quick slot i for the drag, drop and right-click
                // handlers.
                ui.E.userData = new Loc(Cont.Quick, i);
                ui.Icon = ItemIconCatalog.Create(38f);
                ui.E.Add(ui.Icon);
                // The label shows the hotkey digit, not the index; see SlotLabel.
                ui.Num = Widgets.Text(SlotLabel(i), 9, Theme.Muted, true);
                ui.Num.style.position = Position.Absolute;
                ui.Num.style.left = 3;
                ui.Num.style.top = 1;
                ui.Num.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.Num);
                ui.Cnt = Widgets.Text("", 10, Theme.Text, true);
                ui.Cnt.style.position = Position.Absolute;
                ui.Cnt.style.right = 3;
                ui.Cnt.style.bottom = 1;
                ui.Cnt.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.Cnt);
                ui.CdMask = new VisualElement();
                ui.CdMask.style.position = Position.Absolute;
                ui.CdMask.style.left = 0;
                ui.CdMask.style.right = 0;
                ui.CdMask.style.bottom = 0;
                // Starts at 0 % height; UpdateBarCooldowns grows it from the bottom in proportion
                // to the remaining cooldown.
                ui.CdMask.style.height = Length.Percent(0);
                ui.CdMask.style.backgroundColor = new Color(0, 0, 0, 0.62f);
                ui.CdMask.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.CdMask);
                ui.CdTxt = Widgets.Text("", 15, Color.white, true);
                ui.CdTxt.style.position = Position.Absolute;
                ui.CdTxt.style.left = 0;
                ui.CdTxt.style.right = 0;
                ui.CdTxt.style.unityTextAlign = TextAnchor.MiddleCenter;
                ui.CdTxt.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.CdTxt);
                ui.Cost = Widgets.Text("", 10, Theme.Gold, true);
                ui.Cost.style.position = Position.Absolute;
                ui.Cost.style.right = 3;
                ui.Cost.style.top = 1;
                ui.Cost.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.Cost);
                // The same handlers are attached to bag cells, so one drag path serves both
                // containers.
                AttachSlotEvents(ui.E);
                _slots[i] = ui;
                _bar.Add(ui.E);
            }
        }

        /// <summary>
        /// Builds the hidden dashboard: header, weight bar, then three fixed-width cards in a row
        /// and a footer; the equipment and character cards stay empty until RenderCharSide fills
        /// them.
        /// </summary>
        void BuildPanel(VisualElement root)
        {
            _panel = new VisualElement { name = "inv-panel" };
            Theme.Fill(_panel);
            _panel.style.backgroundColor = Color.clear;
            _panel.style.alignItems = Align.Center;
            _panel.style.justifyContent = Justify.Center;
            _panel.style.display = DisplayStyle.None;
            // Unlike the transparent root, the full-screen panel picks by position, so clicks
            // around the dashboard are caught here and do not reach the world.
            _panel.pickingMode = PickingMode.Position;
            root.Add(_panel);

            var dashboard = new VisualElement { name = "inventory-dashboard" };
            dashboard.style.width = 1088;
            dashboard.style.height = 724;
            dashboard.style.flexShrink = 0;
            Theme.Solid(dashboard, Theme.WithA(Theme.PanelBg, 0.82f), 0f);
            Theme.BorderColor(dashboard, Theme.Line2);
            _panel.Add(dashboard);

            var header = Widgets.HeaderBar(dashboard, "캐릭터 & 인벤토리", out _);
            header.style.height = 44;
            header.Add(Widgets.Text("LOADOUT / INVENTORY", 10, Theme.Muted, true));
            var toggle = Widgets.Text("I  ·  ESC", 11, Theme.Text2, true);
            toggle.style.marginLeft = 14;
            header.Add(toggle);

            // Weight text and fill are updated only by Refresh, which recolours the fill at 85 %
            // and when overloaded.
            var weightWrap = new VisualElement { name = "inventory-weight" };
            weightWrap.style.width = Length.Percent(100);
            weightWrap.style.height = 46;
            Theme.Padding(weightWrap, 7f, 14f);
            weightWrap.style.backgroundColor = Theme.WithA(Theme.HeadBg, 0.72f);
            weightWrap.style.borderBottomWidth = 1;
            weightWrap.style.borderBottomColor = Theme.Line;
            dashboard.Add(weightWrap);
            var wRow = new VisualElement();
            wRow.style.flexDirection = FlexDirection.Row;
            wRow.style.justifyContent = Justify.SpaceBetween;
            wRow.style.marginBottom = 5;
            weightWrap.Add(wRow);
            wRow.Add(Widgets.Text("소지 무게", 11, Theme.Muted, true));
            _weightTxt = Widgets.Text("0 / 0 kg", 11, Theme.Text2);
            wRow.Add(_weightTxt);
            var barTrack = new VisualElement();
            barTrack.style.height = 4;
            barTrack.style.width = Length.Percent(100);
            Theme.Solid(barTrack, Theme.CellBg, 0f);
            Theme.BorderWidth(barTrack, 0f);
            barTrack.style.overflow = Overflow.Hidden;
            weightWrap.Add(barTrack);
            // Fill width is a percentage of the track, set from carried / capacity in Refresh.
            _weightFill = new VisualElement();
            _weightFill.style.height = Length.Percent(100);
            _weightFill.style.width = Length.Percent(0);
            _weightFill.style.backgroundColor = Theme.Text2;
            barTrack.Add(_weightFill);

            // Card widths 214 + 278 + 546 with two 12 px gaps and 12 px padding on each side total
            // 1086, just inside the 1088 px dashboard.
            var columns = new VisualElement { name = "inventory-columns" };
            columns.style.flexDirection = FlexDirection.Row;
            columns.style.alignItems = Align.Stretch;
            columns.style.flexGrow = 1;
            Theme.Padding(columns, 12f, 12f);
            dashboard.Add(columns);

            _equipCol = new VisualElement { name = "inventory-equipment-card" };
            StyleInventoryCard(_equipCol, 214f);
            _equipCol.style.marginRight = 12;
            columns.Add(_equipCol);

            _detailCol = new VisualElement { name = "inventory-character-card" };
            StyleInventoryCard(_detailCol, 278f);
            _detailCol.style.marginRight = 12;
            columns.Add(_detailCol);

            var bagCard = new VisualElement { name = "inventory-bag-card" };
            StyleInventoryCard(bagCard, 546f);
            AddCardHeader(bagCard, "가방", "50칸");
            // UIGrid creates the 50 cell elements; the loop below decorates them rather than
            // making new ones.
            _grid = new UIGrid(COLS, ROWS, CELL_PX, CELL_PX, 4f);
            bagCard.Add(_grid.Root);
            columns.Add(bagCard);

            for (int i = 0; i < CELLS; i++)
            {
                var ui = new CellUI { E = _grid.Cells[i] };
                ui.E.name = $"inventory-cell-{i}";
                // Bag cells carry Loc(Grid, i) so drops and right-clicks resolve to
                // `_invOrder[i]`.
                ui.E.userData = new Loc(Cont.Grid, i);
                ui.E.style.backgroundColor = Theme.WithA(Theme.CellBg, 0.78f);
                Theme.BorderColor(ui.E, Theme.Line);
                ui.Icon = ItemIconCatalog.Create(36f);
                ui.E.Add(ui.Icon);
                ui.Cnt = Widgets.Text("", 10, Theme.Text, true);
                ui.Cnt.style.position = Position.Absolute;
                ui.Cnt.style.right = 3;
                ui.Cnt.style.bottom = 1;
                ui.Cnt.pickingMode = PickingMode.Ignore;
                ui.E.Add(ui.Cnt);
                AttachSlotEvents(ui.E);
                _cells[i] = ui;
            }

            // Drop target for discarding; a drop here only opens a confirmation dialog, and the
            // item leaves only if the player accepts.
            _discardZone = new VisualElement { name = "inventory-discard-zone" };
            // The marker userData is what OnDragUp searches for; the visual styling plays no part
            // in detection.
            _discardZone.userData = new DiscardTarget();
            _discardZone.style.height = 34;
            _discardZone.style.marginTop = 10;
            _discardZone.style.flexDirection = FlexDirection.Row;
            _discardZone.style.alignItems = Align.Center;
            _discardZone.style.justifyContent = Justify.Center;
            Theme.Solid(_discardZone, Theme.WithA(Theme.Warn, 0.035f), 0f);
            Theme.BorderColor(_discardZone, Theme.WithA(Theme.Warn, 0.24f));
            _discardZone.Add(Widgets.Text("버리기  ·  이곳에 놓으면 확인 후 처리", 11, Theme.WarnText));
            // The returned hover setter is not kept, so this highlight is separate from the item
            // hover tracked in `_hoveredItem`.
            Widgets.AttachHover(_discardZone, Theme.WithA(Theme.Warn, 0.12f), true);
            bagCard.Add(_discardZone);

            var hint = Widgets.Text("드래그  위치 변경 / 퀵슬롯 등록     우클릭  사용 / 장착", 10, Theme.Muted);
            hint.style.marginTop = 9;
            bagCard.Add(hint);

            var footer = new VisualElement { name = "inventory-footer" };
            footer.style.height = 31;
            footer.style.flexDirection = FlexDirection.Row;
            footer.style.alignItems = Align.Center;
            Theme.Padding(footer, 0f, 14f);
            footer.style.borderTopWidth = 1;
            footer.style.borderTopColor = Theme.Line;
            footer.Add(Widgets.Text("장비는 가방에서 슬롯으로 드래그하거나 우클릭", 10, Theme.Muted));
            var footerNote = Widgets.Text("한계 초과 시 이동·획득 제한", 10, Theme.Muted2);
            footerNote.style.marginLeft = StyleKeyword.Auto;
            footer.Add(footerNote);
            dashboard.Add(footer);
        }

        /// <summary>
        /// Shared look of the three dashboard cards; flexShrink 0 keeps the fixed widths from being
        /// squeezed by the row.
        /// </summary>
        static void StyleInventoryCard(VisualElement card, float width)
        {
            card.style.width = width;
            card.style.flexShrink = 0;
            Theme.Solid(card, Theme.WithA(Theme.RowBg, 0.54f), 0f);
            Theme.BorderColor(card, Theme.Line);
            Theme.Padding(card, 10f, 10f);
        }

        /// <summary>
        /// Header row with an accent tick, a title, a rule line that stretches to fill, and an
        /// optional right-aligned meta text that is omitted when null or empty.
        /// </summary>
        static void AddCardHeader(VisualElement parent, string title, string meta = null)
        {
            var row = new VisualElement();
            row.style.height = 27;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 9;
            var bar = new VisualElement();
            bar.style.width = 2;
            bar.style.height = 11;
            bar.style.marginRight = 8;
            bar.style.backgroundColor = Theme.AccentDim;
            row.Add(bar);
            row.Add(Widgets.Text(title, 12, Theme.Text, true));
            var line = new VisualElement();
            line.style.height = 1;
            line.style.flexGrow = 1;
            line.style.marginLeft = 9;
            line.style.backgroundColor = Theme.Line;
            row.Add(line);
            if (!string.IsNullOrEmpty(meta))
            {
                var right = Widgets.Text(meta, 10, Theme.Muted);
                right.style.marginLeft = 8;
                row.Add(right);
            }
            parent.Add(row);
        }

        /// <summary>
        /// The ghost is a picking-ignored 44 x 44 icon that starts hidden; OnDragMove shows and
        /// positions it, and OnDragUp hides it.
        /// </summary>
        void BuildGhost()
        {
            // HUD의 드래그 유령은 생존창이 열린 채 HUD 줄의 마우스를 막으니,
            // 만드는 것만 열리는 창(판자)과 같은 오버레이 계층에 둔다. 위치/숨김
            // 조작은 예전처럼 HUD 쪽에서 — 싱크·타이밍 불변, '어디에 두나'만 바뀐다.
            _ghost = new VisualElement();
            _ghost.style.position = Position.Absolute;
            _ghost.style.width = 44; _ghost.style.height = 44;
            _ghost.style.alignItems = Align.Center;
            _ghost.style.justifyContent = Justify.Center;
            _ghost.style.display = DisplayStyle.None;
            _ghost.style.opacity = 0.9f;
            _ghost.pickingMode = PickingMode.Ignore;
            _ghostIcon = ItemIconCatalog.Create(40f);
            _ghost.Add(_ghostIcon);
            if (UIRoot.I != null) UIRoot.I.Overlay.Add(_ghost);
            else Root?.Add(_ghost);
        }

        /// <summary>
        /// Index 0 shows "1" through index 8 showing "9", and index 9 shows "0", matching the digit
        /// row order.
        /// </summary>
        static string SlotLabel(int i) => i >= 9 ? "0" : (i + 1).ToString();

        /// <summary>
        /// Wires hover, press, move and release on a slot or cell; moves and releases go to the
        /// same element because a left press captures the pointer on it.
        /// </summary>
        void AttachSlotEvents(VisualElement e)
        {
            AttachItemHover(e);
            // A right press (button 1) uses the item in place and never starts a drag;
            // StopPropagation keeps the press from reaching the panel beneath.
            e.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button == 1)
                {
                    if (e.userData is Loc loc) UseItem(loc);
                    evt.StopPropagation();
                    return;
                }
                DragProbe = "down";
                // Only the left button (0) starts a drag; other buttons are recorded in DragProbe
                // and ignored.
                if (evt.button != 0) { DragProbe = $"button={evt.button}"; return; }
                var loc2 = e.userData as Loc;
                if (loc2 == null) { DragProbe = "userData 없음"; return; }
                var item2 = ItemAt(loc2);
                if (item2 == null) { DragProbe = $"빈칸({loc2.C}/{loc2.I})"; return; }
                DragProbe = "잡음";
                // Key and count are copied now, so later inventory changes during the drag do not
                // alter what the ghost shows.
                _drag = new DragState { From = loc2, Key = item2.Value.Key, Count = item2.Value.Count, Moved = false, Start = evt.position };
                // Capture routes later move and up events to this element even when the pointer
                // leaves it, which is why the drop target must be found by picking instead of
                // reading the event target.
                PointerCaptureHelper.CapturePointer(e, evt.pointerId);
                evt.StopPropagation();
            });
            // OnDragMove and OnDragUp are shared by every slot and act on the single `_drag`,
            // returning early when it is null.
            e.RegisterCallback<PointerMoveEvent>(OnDragMove);
            e.RegisterCallback<PointerUpEvent>(OnDragUp);
        }

        /// <summary>
        /// Hover for anything whose userData is a Loc or EquipRef: highlight on enter, tooltip
        /// follows on move, and everything clears when leaving the element that owns the hover.
        /// </summary>
        void AttachItemHover(VisualElement e)
        {
            var setHover = Widgets.AttachHover(e, Theme.RowBgHover);
            e.RegisterCallback<PointerEnterEvent>(evt => SetItemHover(e, setHover, evt.position));
            // Hover tracking is suspended while dragging so the tooltip does not reappear under
            // the ghost.
            e.RegisterCallback<PointerMoveEvent>(evt => { if (_drag == null) SetItemHover(e, setHover, evt.position); });
            // Only the current owner clears; a leave from an element that already lost the hover
            // to another does nothing.
            e.RegisterCallback<PointerLeaveEvent>(_ => { if (_hoveredItem == e) ClearItemHover(); });
        }

        /// <summary>
        /// Moves the highlight to `e` when it is a new element by turning the old setter off first,
        /// then shows a fresh tooltip, or only repositions the existing one when the same element
        /// is still hovered and the tip is visible.
        /// </summary>
        void SetItemHover(VisualElement e, Action<bool> setter, Vector2 pos)
        {
            if (_drag != null) return;
            // Reference comparison on purpose: any other element counts as a change even if it
            // shows the same item.
            bool changed = !ReferenceEquals(_hoveredItem, e);
            if (changed)
            {
                _hoveredItemSetter?.Invoke(false);
                _hoveredItem = e;
                _hoveredItemSetter = setter;
                setter?.Invoke(true);
            }
            // A hidden tip, for example after Tip.Hide elsewhere, is rebuilt instead of moved.
            if (changed || Tip.I == null || !Tip.I.Visible) ShowTipFor(e, pos);
            else Tip.I.Move(pos);
        }

        /// <summary>
        /// Resets all hover state and hides the global tooltip; called on close, when a drag
        /// starts, and before the character cards are rebuilt.
        /// </summary>
        void ClearItemHover()
        {
            _hoveredItemSetter?.Invoke(false);
            _hoveredItem = null;
            _hoveredItemSetter = null;
            Tip.Hide();
        }

        /// <summary>
        /// Picks the tooltip source by userData: a Loc is read live through ItemAt, an EquipRef
        /// uses the key and count stored on the row, and anything else or an empty slot hides the
        /// tip.
        /// </summary>
        void ShowTipFor(VisualElement e, Vector2 pos)
        {
            if (_drag != null) { Tip.Hide(); return; }
            if (e.userData is Loc loc)
            {
                var item = ItemAt(loc);
                if (item == null) { Tip.Hide(); return; }
                ShowItemTip(item.Value.Key, item.Value.Count, pos);
            }
            else if (e.userData is EquipRef er && !string.IsNullOrEmpty(er.Key))
            {
                ShowItemTip(er.Key, er.Count, pos);
            }
            else Tip.Hide();
        }

        /// <summary>
        /// A null nickname becomes an empty string, and a null getDays keeps the previous function;
        /// the character card redraws at once only if the window is open.
        /// </summary>
        public void SetCharMeta(string nickname, Func<int> getDays)
        {
            _nickname = nickname ?? "";
            if (getDays != null) _getDays = getDays;
            if (_open) RenderCharSide();
        }

        /// <summary>
        /// Opening an already open window redraws both sides with force instead of toggling it
        /// shut.
        /// </summary>
        public void Open()
        {
            if (_open) { RenderCharSide(); Refresh(true); } else Toggle();
        }

        /// <summary>
        /// Flips visibility; opening closes the other stacked windows and draws everything with
        /// force, closing clears the new-item highlights and hover.
        /// </summary>
        public void Toggle()
        {
            _open = !_open;
            _panel.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            if (_open)
            {
                WindowStack.CloseExcept(this);
                RenderCharSide();
                Refresh(true);
            }
            else
            {
                CraftFlags.NewItemKeys.Clear();
            }
            if (!_open) ClearItemHover();
        }

        /// <summary>
        /// Activates a quick slot, either by hotkey or by a click without drag, and acts on what it
        /// holds, checking in this order: a skill is cast, then food or water is consumed, then a
        /// sapling starts the planting aim, then a placeable item drops one unit at the player's
        /// feet. Any other case, including an empty slot, cancels a sapling aim.
        /// </summary>
        public void SelectSlot(int slot)
        {
            var ch = P;
            if (ch == null) return;
            ch.ActiveSlot = slot;
            var qs = ch.Quickslots[slot];
            if (!qs.IsEmpty)
            {
                // Skill entries are "skill:<id>"; the prefix is stripped before casting, and the
                // slot keeps the skill.
                if (qs.Key.StartsWith("skill:"))
                {
                    _sim.CastSkillId(qs.Key.Substring("skill:".Length));
                    Refresh(true);
                    return;
                }
                // A non-skill stack with a zero count skips every action and falls through to the
                // cancel at the end.
                if (qs.Count > 0)
                {
                    // Food and water are checked before PlaceableItem, which would otherwise
                    // accept them, because it excludes neither.
                    if (Food.FOOD.ContainsKey(qs.Key) || qs.Key == "water")
                    {
                        Consume(new Loc(Cont.Quick, slot), qs.Key);
                        return;
                    }
                    if (qs.Key == "sapling" || qs.Key == "fruit_sapling")
                    {
                        _sim.BeginSaplingAim();
                        Changed();
                        Refresh(true);
                        return;
                    }
                    // Example: a slot holding 3 of a placeable key drops one and keeps 2; at 1 the
                    // count reaches 0 and the slot becomes QuickItem.None.
                    if (PlaceableItem(qs.Key))
                    {
                        _sim.PlaceDropAtFeet(qs.Key);
                        qs.Count--;
                        ch.Quickslots[slot] = qs.Count <= 0 ? QuickItem.None : qs;
                        Changed();
                        Refresh(true);
                        return;
                    }
                }
            }
            // Reached for an empty slot, a zero count, or a key that none of the branches above
            // accepts.
            _sim.CancelSaplingAim();
            Changed();
            Refresh(true);
        }

        /// <summary>
        /// True only for "bp_" keys whose blueprint kind is marked Placeable; such keys are kept
        /// out of the bag grid by SyncOrder.
        /// </summary>
        static bool IsPlaceableBlueprintKey(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("bp_")) return false;
            var bp = SkinRegistry.GetBlueprint(key.Substring(3));
            return bp != null && BlueprintKinds.Map.TryGetValue(bp.Kind, out var def) && def.Placeable;
        }

        /// <summary>
        /// Everything not listed here counts as droppable at the player's feet from the quick bar:
        /// weapons, blueprints, "skf:" keys, saplings, pick_/axe_ tools, torch, whetstone and anvil
        /// are excluded.
        /// </summary>
        static bool PlaceableItem(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (WeaponItems.WEAPON_ITEMS.ContainsKey(key)) return false;
            if (key.StartsWith("bp_") || key.StartsWith("skf:")) return false;
            if (key == "sapling" || key == "fruit_sapling") return false;
            if (key.StartsWith("pick_") || key.StartsWith("axe_")) return false;
            if (key == "torch" || key == "whetstone" || key == "anvil") return false;
            return true;
        }

        /// <summary>
        /// Equipment means any weapon key, or a "bp_" key whose blueprint is Armor; these are
        /// refused by the quick bar and equipped instead.
        /// </summary>
        static bool IsEquipKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (WeaponItems.WEAPON_ITEMS.ContainsKey(key)) return true;
            if (key.StartsWith("bp_"))
            {
                var bp = SkinRegistry.GetBlueprint(key.Substring(3));
                return bp != null && bp.Kind == BlueprintKind.Armor;
            }
            return false;
        }

        /// <summary>
        /// Re-evaluates the active quick slot after its contents may have changed: a sapling there
        /// keeps or starts the planting aim, anything else cancels it; the character card redraws
        /// if the window is open.
        /// </summary>
        void ApplyEquip()
        {
            var ch = P;
            if (ch == null) return;
            var it = ch.Quickslots[ch.ActiveSlot];
            if (!it.IsEmpty && (it.Key == "sapling" || it.Key == "fruit_sapling"))
                _sim.BeginSaplingAim();
            else
                _sim.CancelSaplingAim();
            if (_open) RenderCharSide();
        }

        /// <summary>
        /// Every mutation path goes through here so the sim re-syncs its arrangement before
        /// listeners on OnChange run.
        /// </summary>
        void Changed()
        {
            _sim?.SyncArrange();
            OnChange?.Invoke();
        }

        /// <summary>
        /// Used after equip and unequip, which also change the character card, so it redraws that
        /// card as well as the bar and bag.
        /// </summary>
        void SyncAfterChange()
        {
            Changed();
            Refresh(true);
            if (_open) RenderCharSide();
        }

        /// <summary>
        /// Value pair returned by ItemAt; the nullable form stands for an empty slot.
        /// </summary>
        readonly struct ItemRef
        {
            public readonly string Key;
            public readonly int Count;
            public ItemRef(string k, int c) { Key = k; Count = c; }
        }

        /// <summary>
        /// Reads the current stack at a location: quick slots return their entry, while bag cells
        /// resolve the key through `_invOrder` and the count through Inventory. Null means no
        /// player, an empty slot, or a count of 0 or less.
        /// </summary>
        ItemRef? ItemAt(Loc loc)
        {
            var ch = P;
            if (ch == null) return null;
            if (loc.C == Cont.Quick)
            {
                var q = ch.Quickslots[loc.I];
                return q.IsEmpty ? (ItemRef?)null : new ItemRef(q.Key, q.Count);
            }
            // An index outside 0..49 would throw here; every Loc is created with an index taken
            // from the build loops.
            string key = _invOrder[loc.I];
            if (string.IsNullOrEmpty(key)) return null;
            ch.Inventory.TryGetValue(key, out int cnt);
            return cnt <= 0 ? (ItemRef?)null : new ItemRef(key, cnt);
        }

        /// <summary>
        /// Turns a press into a drag once the pointer has moved at least DRAG_TH from Start, then
        /// keeps the ghost centred on the pointer.
        /// </summary>
        void OnDragMove(PointerMoveEvent e)
        {
            var d = _drag;
            if (d == null) return;
            Vector2 p = e.position;
            // Example: Start (100,100) and pointer (103,103) is about 4.24 px away, below 5, so
            // nothing happens and a release there counts as a click.
            if (!d.Moved && Vector2.Distance(p, d.Start) < DRAG_TH) return;
            // This runs once per drag: the first crossing of the threshold hides hover and
            // tooltip, loads the ghost icon and shows it.
            if (!d.Moved)
            {
                d.Moved = true;
                Tip.Hide();
                ClearItemHover();
                ItemIconCatalog.Apply(_ghostIcon, d.Key);
                // 유령을 드래그 시작한 창(인벤토리·제작대 등) 루트로 — 같은 panel이라
                // 좌표계는 그대로, 다른 창(예: 슬롯 하이라이트 오버레이)에 가리지 않는다.
                if (e.target is VisualElement ve && ve.panel?.visualTree != null
                    && _ghost.parent != ve.panel.visualTree)
                {
                    _ghost.RemoveFromHierarchy();
                    ve.panel.visualTree.Add(_ghost);
                }
                _ghost.style.display = DisplayStyle.Flex;
            }
            // 22 is half the 44 px ghost size, so the icon centres on the pointer.
            _ghost.style.left = p.x - 22;
            _ghost.style.top = p.y - 22;
        }

        /// <summary>
        /// Finishes a drag: always clears `_drag`, hides the ghost and releases capture, then
        /// treats a press without movement as a click and a moved press as a drop.
        /// </summary>
        void OnDragUp(PointerUpEvent e)
        {
            var d = _drag;
            if (d == null) return;
            // Cleared before any handler runs so that Refresh and the hover code called below see
            // no active drag.
            _drag = null;
            _ghost.style.display = DisplayStyle.None;
            // Releases only if this element still holds the capture taken at press time.
            if (e.target is VisualElement te && PointerCaptureHelper.HasPointerCapture(te, e.pointerId))
                PointerCaptureHelper.ReleasePointer(te, e.pointerId);
            // A click on a quick slot activates it like its hotkey; a click on a bag cell does
            // nothing, since right-click is the use action there.
            if (!d.Moved)
            {
                if (d.From.C == Cont.Quick) SelectSlot(d.From.I);
                return;
            }
            // Drop resolution order: an equipment row (only for items from the bag), then any slot
            // or cell, then the discard zone; anything else just redraws.
            VisualElement target = PickDropTarget(e);
            var er = FindData<EquipRef>(target);
            // An item dragged from the quick bar onto an equipment row falls through to the later
            // checks, as the row carries no Loc.
            if (er != null && d.From.C == Cont.Grid)
            {
                if (_sim.EquipToSlot(er.Id, d.Key)) Announce.Say(ItemMeta.Of(d.Key).N + " 장착");
                else Announce.Say("이 슬롯에 맞는 장비가 아니에요");
                SyncAfterChange();
                return;
            }
            // Dropping on the starting slot returns early inside MoveOrSwap without any change.
            var target2 = FindData<Loc>(target);
            if (target2 != null)
            {
                MoveOrSwap(d.From, target2);
                return;
            }
            if (FindData<DiscardTarget>(target) != null)
            {
                ConfirmDiscard(d.From);
                return;
            }
            // A drop on nothing of interest leaves data untouched; the forced redraw restores what
            // the drag suppressed.
            Refresh(true);
        }

        /// <summary>
        /// Finds the element under the mouse at release, since the captured event target is always
        /// the starting slot. It tries the screen panel first, then the plated windows, then picks
        /// in the event's own panel.
        /// </summary>
        VisualElement PickDropTarget(PointerUpEvent e)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 screen = mouse.position.ReadValue();
                IPanel window = UIRoot.I?.Screen?.panel;
                if (window != null)
                {
                    // Input System screen coordinates start at the bottom left, while the UI panel
                    // starts at the top left, so y is flipped: at a height of 1080, a mouse y of
                    // 100 becomes 980.
                    Vector2 sp = new Vector2(screen.x, Screen.height - screen.y);
                    Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(window, sp);
                    VisualElement hit = window.Pick(panelPos);
                    // A hit on the screen panel is kept only when it resolves to a quick slot or
                    // bag cell; equipment rows and the discard zone are found through the plated
                    // lookup below.
                    if (FindData<Loc>(hit) != null) return hit;
                }
                // 수동 창(판자)도 모듈식으로 위임(GameShell) — InventoryPanel 이 UI 창을 직접 알지
                // 않는다. PlateScreenRect 기반이라 DIP 무관.
                VisualElement plated = PlatedWindows.PickAtScreen?.Invoke(screen);
                if (plated != null) return plated;
            }
            // Reached when no mouse device exists or neither lookup found anything.
            if (e.target is VisualElement selfTarget && selfTarget.panel != null)
                return selfTarget.panel.Pick(e.position);
            return null;
        }

        /// <summary>
        /// Reads the name and count only for the dialog text; the dialog callback calls Discard,
        /// which reads the location again, so what gets dropped is whatever is there at confirm
        /// time.
        /// </summary>
        void ConfirmDiscard(Loc loc)
        {
            var item = ItemAt(loc);
            if (item == null) return;
            string name = ItemMeta.Of(item.Value.Key).N;
            int count = item.Value.Count;
            // Nothing happens when no ModalDialog instance exists.
            ModalDialog.I?.Confirm("아이템을 버릴까요?", $"{name} {count}개를 월드에 내려놓습니다.", ok =>
            {
                if (ok) Discard(loc);
            });
        }

        /// <summary>
        /// Walks from the hit element up through its parents and returns the first userData of type
        /// T, so a hit on an icon inside a slot still finds the slot's Loc; returns null for a null
        /// start or when no ancestor matches.
        /// </summary>
        static T FindData<T>(VisualElement e) where T : class
        {
            while (e != null)
            {
                if (e.userData is T t) return t;
                e = e.parent;
            }
            return null;
        }

        /// <summary>
        /// Applies a drop from location a to location b across the bag and quick bar. Bag to bag
        /// and quick to quick swap entries, while mixed moves transfer whole stacks between
        /// Inventory and Quickslots, merging when the keys match.
        /// </summary>
        void MoveOrSwap(Loc a, Loc b)
        {
            if (a.C == b.C && a.I == b.I) return;
            var ch = P;
            if (ch == null) return;
            var inv = ch.Inventory;
            var qs = ch.Quickslots;

            // A skill dragged from the bar into the bag is simply taken off the bar, because
            // skills never enter Inventory.
            if (a.C == Cont.Quick && b.C == Cont.Grid)
            {
                var o = qs[a.I];
                if (!o.IsEmpty && o.Key.StartsWith("skill:"))
                {
                    qs[a.I] = QuickItem.None;
                    Changed();
                    Refresh(true);
                    return;
                }
            }
            // Only the order entries swap; Inventory counts stay the same, so swapping with an
            // empty cell just moves the item.
            if (a.C == Cont.Grid && b.C == Cont.Grid)
            {
                string t = _invOrder[a.I];
                _invOrder[a.I] = _invOrder[b.I];
                _invOrder[b.I] = t;
            }
            else if (a.C == Cont.Quick && b.C == Cont.Quick)
            {
                var tmp = qs[a.I];
                qs[a.I] = qs[b.I];
                qs[b.I] = tmp;
            }
            else if (a.C == Cont.Grid)
            {
                // Bag to quick: the whole stack moves, never a split; equipment is refused with a
                // message and nothing changes.
                string key = _invOrder[a.I];
                if (string.IsNullOrEmpty(key)) return;
                if (IsEquipKey(key))
                {
                    Announce.Say("장비는 퀵슬롯에 넣을 수 없어요 — 캐릭터창에서 장착하세요");
                    return;
                }
                inv.TryGetValue(key, out int cnt);
                var o = qs[b.I];
                // Merge example: 5 wood in the bag and 3 wood in the slot gives 8 in the slot,
                // with the inventory entry removed and the bag cell emptied.
                if (!o.IsEmpty && o.Key == key)
                {
                    qs[b.I] = new QuickItem(key, cnt + o.Count);
                    inv.Remove(key);
                    _invOrder[a.I] = null;
                }
                else
                {
                    // The displaced slot item, if it is not a skill, goes back into Inventory,
                    // adding to any existing count, and takes the bag cell just vacated; a
                    // displaced skill is simply dropped from the bar.
                    qs[b.I] = new QuickItem(key, cnt);
                    inv.Remove(key);
                    _invOrder[a.I] = null;
                    if (!o.IsEmpty && !o.Key.StartsWith("skill:"))
                    {
                        inv.TryGetValue(o.Key, out int oc);
                        inv[o.Key] = oc + o.Count;
                        _invOrder[a.I] = o.Key;
                    }
                }
            }
            else
            {
                // Quick to bag: the whole slot stack goes back into Inventory, adding to any count
                // of that key already there.
                var it = qs[a.I];
                if (it.IsEmpty) return;
                string bkey = _invOrder[b.I];
                // Dropping onto a cell that already shows the same key just adds the counts and
                // empties the slot.
                if (!string.IsNullOrEmpty(bkey) && bkey == it.Key)
                {
                    inv.TryGetValue(bkey, out int c2);
                    inv[bkey] = c2 + it.Count;
                    qs[a.I] = QuickItem.None;
                }
                else
                {
                    // Otherwise the key takes cell b, and any different key that was in cell b
                    // moves as a whole stack into the vacated quick slot and leaves Inventory.
                    inv.TryGetValue(it.Key, out int c3);
                    inv[it.Key] = c3 + it.Count;
                    _invOrder[b.I] = it.Key;
                    if (!string.IsNullOrEmpty(bkey))
                    {
                        inv.TryGetValue(bkey, out int c4);
                        qs[a.I] = new QuickItem(bkey, c4);
                        inv.Remove(bkey);
                    }
                    else qs[a.I] = QuickItem.None;
                }
            }
            // Runs for every path that reaches the end, since the active slot's contents may have
            // changed.
            ApplyEquip();
            Changed();
            Refresh(true);
        }

        /// <summary>
        /// Removes a whole stack: skills are only cleared from the bar and never reach the world,
        /// while other items go to the world through DropToWorld and are removed from their slot or
        /// cell.
        /// </summary>
        void Discard(Loc loc)
        {
            var item = ItemAt(loc);
            if (item == null) return;
            var ch = P;
            string key = item.Value.Key;
            // A skill shown in a bag cell is not cleared here; only a quick-slot entry is.
            if (key.StartsWith("skill:"))
            {
                if (loc.C == Cont.Quick) ch.Quickslots[loc.I] = QuickItem.None;
                Changed();
                Refresh(true);
                return;
            }
            // The world drop happens before local removal, and the full count is dropped.
            _sim.DropToWorld(key, item.Value.Count);
            if (loc.C == Cont.Quick) ch.Quickslots[loc.I] = QuickItem.None;
            else
            {
                ch.Inventory.Remove(key);
                _invOrder[loc.I] = null;
            }
            ApplyEquip();
            Changed();
            Refresh(true);
        }

        /// <summary>
        /// Right-click action, chosen in order: a quick-bar skill is removed through the sim;
        /// equipment in the bag is equipped; a blueprint toggles riding or enters placement mode.
        /// Anything else moves between the quick bar and the bag.
        /// </summary>
        void UseItem(Loc loc)
        {
            var item = ItemAt(loc);
            if (item == null) return;
            var ch = P;
            string key = item.Value.Key;
            // A skill in a bag cell skips this branch and falls through to the final move.
            if (loc.C == Cont.Quick && key.StartsWith("skill:"))
            {
                _sim.RemoveSkillFromBar(key.Substring("skill:".Length));
                Changed();
                Refresh(true);
                return;
            }
            // SlotForKey decides whether a bag key can be equipped; a failed equip leaves
            // everything unchanged and shows no message.
            if (loc.C == Cont.Grid && _sim.SlotForKey(key) != null)
            {
                if (_sim.EquipFromInventory(key))
                {
                    Announce.Say(ItemMeta.Of(key).N + " 장착");
                    SyncAfterChange();
                }
                return;
            }
            // Blueprint keys are "bp_<id>"; the id after the prefix is looked up in SkinRegistry.
            if (key.StartsWith("bp_"))
            {
                var bp = SkinRegistry.GetBlueprint(key.Substring("bp_".Length));
                if (bp == null)
                {
                    Announce.Say("설계도를 찾을 수 없어요");
                    return;
                }
                BlueprintKinds.Map.TryGetValue(bp.Kind, out var def);
                // Riding the blueprint that is already ridden dismounts; any other rideable
                // blueprint is mounted.
                if (def.Rideable)
                {
                    if (ch.RideBp != null && ch.RideBp.Id == bp.Id) _sim.UnrideBlueprint();
                    else _sim.RideBlueprint(bp);
                    Changed();
                    return;
                }
                // Placement closes the dashboard through Toggle so the next click reaches the
                // ground.
                if (def.Placeable)
                {
                    _sim.SetPlaceBlueprint(bp.Id);
                    Announce.Say(bp.Name + " — 지면을 클릭해 배치");
                    if (_open) Toggle();
                    return;
                }
            }
            // Reached for ordinary items and for blueprints that are neither rideable nor
            // placeable.
            if (loc.C == Cont.Quick) ReturnToInv(loc.I);
            else ToQuickslot(key);
        }

        /// <summary>
        /// Consumes one unit at a location. Saplings are planted at the player's position and
        /// decremented here, while food and water go through the sim, which receives the quick-slot
        /// index or null for the bag. The message and refresh happen only if the sim call succeeds.
        /// </summary>
        void Consume(Loc loc, string key)
        {
            var ch = P;
            if (key == "sapling" || key == "fruit_sapling")
            {
                if (!_sim.PlantSapling(ch.X, ch.Y, key == "fruit_sapling"))
                {
                    Announce.Say("여기엔 심을 수 없어요");
                    return;
                }
                if (loc.C == Cont.Quick)
                {
                    var q = ch.Quickslots[loc.I];
                    q.Count -= 1;
                    ch.Quickslots[loc.I] = q.Count <= 0 ? QuickItem.None : q;
                }
                else
                {
                    ch.Inventory.TryGetValue(key, out int cnt);
                    cnt -= 1;
                    if (cnt <= 0) ch.Inventory.Remove(key); else ch.Inventory[key] = cnt;
                }
                Announce.Say(key == "fruit_sapling" ? "과일나무 묘목을 심었어요" : "묘목을 심었어요");
                Changed();
                Refresh(true);
                return;
            }
            // The Food table supplies the icon, name and hunger value used in the message.
            if (Food.FOOD.TryGetValue(key, out var f))
            {
                if (!_sim.EatFood(key, loc.C == Cont.Quick ? (int?)loc.I : null)) return;
                Announce.Say($"{f.Icon} {f.Name}을(를) 먹었어요 (+{f.Hunger})");
                Changed();
                Refresh(true);
                return;
            }
            // A key that is neither a sapling, food nor water does nothing.
            if (key == "water")
            {
                if (!_sim.DrinkWater(loc.C == Cont.Quick ? (int?)loc.I : null)) return;
                Announce.Say("물을 마셨어요");
                Changed();
                Refresh(true);
            }
        }

        /// <summary>
        /// Moves a whole bag stack into the lowest-index empty quick slot; equipment is refused, a
        /// missing or zero count does nothing, and a full bar shows a message.
        /// </summary>
        void ToQuickslot(string key)
        {
            if (IsEquipKey(key))
            {
                Announce.Say("장비는 퀵슬롯에 넣을 수 없어요 — 캐릭터창에서 장착하세요");
                return;
            }
            var ch = P;
            ch.Inventory.TryGetValue(key, out int cnt);
            if (cnt <= 0) return;
            int empty = -1;
            // Example: slots 0 and 1 filled and slot 2 empty puts the stack in slot 2, which is
            // hotkey "3".
            for (int i = 0; i < ch.Quickslots.Length; i++) if (ch.Quickslots[i].IsEmpty) { empty = i; break; }
            if (empty < 0) { Announce.Say("퀵슬롯이 가득 찼어요"); return; }
            ch.Quickslots[empty] = new QuickItem(key, cnt);
            ch.Inventory.Remove(key);
            // Only the first cell showing the key is cleared; SyncOrder clears any other cell
            // later because the key no longer has a count.
            for (int i = 0; i < _invOrder.Length; i++)
                if (_invOrder[i] == key) { _invOrder[i] = null; break; }
            ApplyEquip();
            Changed();
            Refresh(true);
        }

        /// <summary>
        /// Returns a whole quick-slot stack to Inventory; no bag cell is assigned here, and
        /// SyncOrder places the key in the first free cell on the next bag refresh.
        /// </summary>
        void ReturnToInv(int slot)
        {
            var ch = P;
            var it = ch.Quickslots[slot];
            if (it.IsEmpty) return;
            ch.Inventory.TryGetValue(it.Key, out int cnt);
            ch.Inventory[it.Key] = cnt + it.Count;
            ch.Quickslots[slot] = QuickItem.None;
            ApplyEquip();
            Changed();
            Refresh(true);
        }

        /// <summary>
        /// Reconciles `_invOrder` with Inventory in two passes: first it empties cells whose key
        /// has a count of 0 or less or is a placeable blueprint, then it fills empty cells, lowest
        /// index first, with keys that are not yet shown.
        /// </summary>
        void SyncOrder()
        {
            var ch = P;
            if (ch == null) return;
            var inv = ch.Inventory;
            // Keys that already have a cell keep it, so the player's arrangement survives count
            // changes.
            for (int i = 0; i < _invOrder.Length; i++)
            {
                var key = _invOrder[i];
                if (string.IsNullOrEmpty(key)) continue;
                inv.TryGetValue(key, out int cnt);
                if (cnt <= 0 || IsPlaceableBlueprintKey(key)) _invOrder[i] = null;
            }
            // Reused list that collects keys with a positive count and no cell, in dictionary
            // enumeration order.
            _orderScratch.Clear();
            foreach (var kv in inv)
            {
                if (kv.Value <= 0 || IsPlaceableBlueprintKey(kv.Key)) continue;
                bool placed = false;
                for (int i = 0; i < _invOrder.Length; i++)
                    if (_invOrder[i] == kv.Key) { placed = true; break; }
                if (!placed) _orderScratch.Add(kv.Key);
            }
            // When all 50 cells are taken, the remaining keys get no cell and stay hidden until
            // one frees up.
            for (int n = 0; n < _orderScratch.Count; n++)
            {
                for (int i = 0; i < _invOrder.Length; i++)
                    if (string.IsNullOrEmpty(_invOrder[i])) { _invOrder[i] = _orderScratch[n]; break; }
            }
        }

        /// <summary>
        /// Preallocated for 64 keys so that SyncOrder does not allocate on each refresh.
        /// </summary>
        readonly List<string> _orderScratch = new List<string>(64);

        /// <summary>
        /// Called every frame; it stores the Sim for all other methods, then runs the bar fade and
        /// the two throttled updates.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            // The fade receives "open or dragging" as its flag, so the bar's fade state follows
            // the dashboard and any drag in progress.
            _barFade.Apply(_barWrap, _open || _drag != null, dt);
            _accRefresh += dt;
            // Non-forced refresh: elements are only rewritten where the cached key or count
            // differs.
            if (_accRefresh >= 0.4f) { _accRefresh = 0f; Refresh(false); }
            _accCd += dt;
            if (_accCd >= 0.1f) { _accCd = 0f; UpdateBarCooldowns(); }
        }

        /// <summary>
        /// Redraws the weight bar, the quick bar and, while open and not dragging, the bag. With
        /// force false, only changed values are written; with force true, everything is written.
        /// </summary>
        void Refresh(bool force)
        {
            var ch = P;
            if (ch == null) return;

            // Skipped when capacity is 0 or less, which also avoids dividing by zero.
            if (_weightFill != null && ch.CarryCap > 0)
            {
                // Example: 42.5 kg of a 50 kg capacity gives 85 %; the value is clamped to 0..100
                // so an overload still draws a full bar.
                int pct = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(ch.CarryKg / ch.CarryCap * 100f), 0, 100);
                bool over = Sim.Sim.IsOverloaded(ch);
                // A change in the overload state alone also triggers a rewrite, since it changes
                // colour and text without changing the percentage.
                if (pct != _lastWeightPct || over != _lastOver || force)
                {
                    _lastWeightPct = pct;
                    _lastOver = over;
                    _weightFill.style.width = Length.Percent(pct);
                    // Warn colour when overloaded, accent colour from 85 % up, neutral text colour
                    // below.
                    _weightFill.style.backgroundColor = over ? Theme.Warn : (pct >= 85 ? Theme.Accent : Theme.Text2);
                    _weightTxt.text = $"{ch.CarryKg:0.0} / {ch.CarryCap:0} kg" + (over ? " · 과적" : "");
                    _weightTxt.style.color = over ? Theme.Warn : Theme.Text2;
                }
            }

            // The border is recomputed every pass because the active slot can change without any
            // key change.
            for (int i = 0; i < SLOTS; i++)
            {
                var ui = _slots[i];
                var q = ch.Quickslots[i];
                bool isSkill = !q.IsEmpty && q.Key.StartsWith("skill:");
                string key = q.IsEmpty ? "" : q.Key;
                int cnt = q.IsEmpty ? 0 : q.Count;
                if (force || key != ui.Key)
                {
                    ui.Key = key;
                    ItemIconCatalog.Apply(ui.Icon, key);
                    Theme.BorderColor(ui.E, i == ch.ActiveSlot ? Theme.Accent : (isSkill ? Theme.Info : Theme.Frame));
                }
                else Theme.BorderColor(ui.E, i == ch.ActiveSlot ? Theme.Accent : (isSkill ? Theme.Info : Theme.Frame));
                if (force || cnt != ui.Count)
                {
                    ui.Count = cnt;
                    // Quick slots show the count even for a single item, unlike bag cells; skills
                    // show no count.
                    ui.Cnt.text = (!q.IsEmpty && !isSkill) ? cnt.ToString() : "";
                }
                // Non-skill slots clear any leftover cooldown mask, text and cost from a skill
                // that was there before.
                if (!isSkill)
                {
                    ui.CdMask.style.height = Length.Percent(0);
                    ui.CdTxt.text = "";
                    ui.Cost.text = "";
                }
            }
            UpdateBarCooldowns();

            // The bag is left alone while closed or dragging, so cells do not change under the
            // ghost; the forced refresh after the drop catches up.
            if (!_open || _drag != null) return;
            // Runs before the cell loop so `_invOrder` matches Inventory for this redraw.
            SyncOrder();
            for (int i = 0; i < CELLS; i++)
            {
                var ui = _cells[i];
                string key = _invOrder[i];
                int cnt = 0;
                if (!string.IsNullOrEmpty(key)) ch.Inventory.TryGetValue(key, out cnt);
                bool has = !string.IsNullOrEmpty(key) && cnt > 0;
                // A gold border marks keys listed in CraftFlags.NewItemKeys; the list is cleared
                // on close, and the border is only recomputed when a cell's key changes or the
                // refresh is forced.
                if (force || key != ui.Key)
                {
                    ui.Key = key;
                    ItemIconCatalog.Apply(ui.Icon, has ? key : "");
                    bool isNew = has && CraftFlags.NewItemKeys.Contains(key);
                    Theme.BorderColor(ui.E, isNew ? Theme.Gold : Theme.Line);
                }
                if (force || cnt != ui.Count)
                {
                    ui.Count = cnt;
                    // Bag counts show only from 2 up, so a single item has no number.
                    ui.Cnt.text = (has && cnt > 1) ? cnt.ToString() : "";
                }
            }
        }

        /// <summary>
        /// Updates only skill slots: the mask height shows the larger of the skill cooldown and the
        /// global cooldown, the number shows whole seconds left, and the cost shows in the
        /// resource's colour. It is skipped during a drag.
        /// </summary>
        void UpdateBarCooldowns()
        {
            if (_drag != null) return;
            var ch = P;
            if (ch == null || _sim == null) return;
            var gcd = _sim.GcdStateOf();
            // Global cooldown as a 0..1 fraction, with 0 when its maximum is not positive.
            float gcdFrac = gcd.Max > 0f ? gcd.T / gcd.Max : 0f;
            for (int i = 0; i < SLOTS; i++)
            {
                var ui = _slots[i];
                var q = ch.Quickslots[i];
                if (q.IsEmpty || !q.Key.StartsWith("skill:"))
                {
                    ui.CdMask.style.height = Length.Percent(0);
                    ui.CdTxt.text = "";
                    ui.Cost.text = "";
                    continue;
                }
                string id = q.Key.Substring("skill:".Length);
                var cd = _sim.SkillBarCd(id);
                // The 0.05 s margin hides the number in the last moments of a cooldown.
                bool onCd = cd.Cd > 0.05f && cd.CdMax > 0f;
                // Example: a cooldown of 3 of 10 s gives 0.3 and a global cooldown of 0.5 of 1 s
                // gives 0.5, so the mask covers 50 %.
                float frac = UnityEngine.Mathf.Max(cd.CdMax > 0f ? cd.Cd / cd.CdMax : 0f, gcdFrac);
                ui.CdMask.style.height = Length.Percent(frac > 0.001f ? UnityEngine.Mathf.Min(100f, frac * 100f) : 0f);
                // Rounded up, so 2.3 s left shows "3".
                ui.CdTxt.text = onCd ? UnityEngine.Mathf.CeilToInt(cd.Cd).ToString() : "";
                var cost = _sim.SkillBarCostOf(id);
                // Icons dim to 0.45 opacity when the sim reports the cost cannot be paid.
                ui.Icon.style.opacity = cost.Ok ? 1f : 0.45f;
                if (cost.Cost > 0f)
                {
                    ui.Cost.text = UnityEngine.Mathf.RoundToInt(cost.Cost).ToString();
                    // Resources without an entry in RESOURCE_COLOR use the fallback hex string;
                    // HexColor then falls back to Theme.Gold if a string fails to parse.
                    ui.Cost.style.color = HexColor(SkillGraphData.RESOURCE_COLOR.TryGetValue(cost.Res, out var hex) ? hex : "#ffd479");
                }
                else ui.Cost.text = "";
            }
        }

        /// <summary>
        /// Parses an HTML colour string, returning Theme.Gold when parsing fails.
        /// </summary>
        static Color HexColor(string s) => ColorUtility.TryParseHtmlString(s, out var c) ? c : Theme.Gold;

        /// <summary>
        /// Rebuilds the equipment and character cards from scratch with current sim data; it runs
        /// on open, on SetCharMeta and after equipment changes, not on the timed refresh.
        /// </summary>
        void RenderCharSide()
        {
            var ch = P;
            if (ch == null) return;
            // Hover is cleared first because the hovered element may be an equipment row that is
            // about to be removed.
            ClearItemHover();

            _equipCol.Clear();
            _detailCol.Clear();

            AddCardHeader(_equipCol, "장착 장비", "우클릭 해제");
            foreach (var it in _sim.EquipDisplay())
            {
                bool filled = !string.IsNullOrEmpty(it.Key);
                var row = Widgets.Row(false);
                // The EquipRef lets a drag from the bag equip into this exact slot and gives the
                // hover tooltip its data; empty rows keep an empty key, so they show no tip.
                row.userData = new EquipRef { Id = it.Id, Key = it.Key, Count = it.Count };
                row.style.minHeight = 45;
                row.style.marginTop = 0;
                row.style.marginBottom = 5;
                row.style.backgroundColor = Theme.WithA(Theme.CellBg, filled ? 0.78f : 0.42f);
                Theme.BorderColor(row, filled ? Theme.Line2 : Theme.Line);
                AttachItemHover(row);
                var iconWrap = new VisualElement();
                iconWrap.style.width = 32; iconWrap.style.height = 32;
                iconWrap.style.alignItems = Align.Center;
                iconWrap.style.justifyContent = Justify.Center;
                iconWrap.style.marginRight = 9;
                iconWrap.pickingMode = PickingMode.Ignore;
                Theme.Solid(iconWrap, Theme.CellBg, 6f);
                var icon = ItemIconCatalog.Create(30f);
                ItemIconCatalog.Apply(icon, filled ? it.Key : "");
                iconWrap.Add(icon);
                row.Add(iconWrap);
                var textCol = new VisualElement();
                textCol.pickingMode = PickingMode.Ignore;
                string slotLabel = string.IsNullOrEmpty(it.Sub) ? it.Label : it.Label + "·" + it.Sub;
                textCol.Add(Widgets.Text(slotLabel, 10, Theme.Muted, true));
                Color nameColor = filled ? Theme.Rarity(ItemMeta.Of(it.Key).R) : Theme.Muted2;
                textCol.Add(Widgets.Text(filled ? ItemMeta.Of(it.Key).N : "비어 있음", 13, nameColor, filled));
                row.Add(textCol);
                // Only filled rows get the right-click unequip handler; left presses are ignored
                // here.
                if (filled)
                {
                    var id = it.Id;
                    row.RegisterCallback<PointerDownEvent>(e =>
                    {
                        if (e.button != 1) return;
                        _sim.UnequipSlot(id);
                        Announce.Say("장비 해제");
                        SyncAfterChange();
                        e.StopPropagation();
                    });
                }
                _equipCol.Add(row);
            }
            var hintEq = Widgets.Text("가방의 장비를 이 슬롯으로 드래그", 10, Theme.Muted);
            hintEq.style.whiteSpace = WhiteSpace.Normal;
            hintEq.style.marginTop = 6;
            _equipCol.Add(hintEq);

            // The resolved title is shown both as the card's meta text and as the job value.
            string title = Progression.ResolveTitle(ch.Mastery);
            int days = _getDays();
            // Example: an attack interval of 1.25 s gives 0.80 swings per second; the 0.01 floor
            // avoids dividing by zero.
            float swingsPerSec = 1f / UnityEngine.Mathf.Max(0.01f, ch.AttackInterval);

            AddCardHeader(_detailCol, "캐릭터", title);
            // The nickname row opens CharInfoPanel, passing the sim, nickname and current day
            // count; "-" stands in for an empty nickname.
            var nameRow = KV("닉네임",
                string.IsNullOrEmpty(_nickname) ? "-" : _nickname, Theme.Text, hover: true);
            nameRow.Add(Widgets.Text("▸", 11, Theme.AccentDim, true));
            nameRow.RegisterCallback<PointerDownEvent>(e =>
            {
                UIRoot.I?.Get<CharInfoPanel>()?.Open(_sim, _nickname, _getDays());
                e.StopPropagation();
            });
            _detailCol.Add(nameRow);
            _detailCol.Add(KV("직업", title, Theme.Green));
            _detailCol.Add(KV("생존 / 처치 / 사망", $"{days} · {ch.Kills} · {ch.Deaths}", Theme.Text));
            Widgets.SectionRow(_detailCol, "전투 능력치");
            _detailCol.Add(KV("체력", $"{UnityEngine.Mathf.CeilToInt(UnityEngine.Mathf.Max(0f, ch.Hp))} / {ch.MaxHp:0}", Theme.Text));
            _detailCol.Add(KV("공격 / 방어", $"{ch.Atk:0} / {ch.Def:0}", Theme.Gold));
            _detailCol.Add(KV("사거리 / 공속", $"{ch.Range:0} · {swingsPerSec:0.00}/s", Theme.Text));
            _detailCol.Add(KV("STR / VIT / AGI / INT", $"{ch.Stats.STR:0} / {ch.Stats.VIT:0} / {ch.Stats.AGI:0} / {ch.Stats.INT:0}", Theme.Gold));
            Widgets.SectionRow(_detailCol, "플레이 성향");
            _detailCol.Add(ActionSummary(ch.ActionStats));

            Widgets.SectionRow(_detailCol, "무기 숙련");
            var masteryRow = new VisualElement();
            masteryRow.style.flexDirection = FlexDirection.Row;
            // Four weapon lines are shown in equal-width cells, with level values above 1 drawn in
            // gold.
            var lines = new[] { WeaponLine.Sword, WeaponLine.Bow, WeaponLine.Magic, WeaponLine.Cross };
            for (int i = 0; i < lines.Length; i++)
            {
                int lv = Progression.MasteryLevel(ch.Mastery[lines[i]]);
                var cell = new VisualElement();
                cell.style.flexGrow = 1;
                cell.style.alignItems = Align.Center;
                cell.style.backgroundColor = Theme.WithA(Theme.CellBg, 0.62f);
                Theme.Padding(cell, 5f, 2f);
                if (i > 0) cell.style.marginLeft = 4;
                cell.Add(Widgets.Text(ItemMeta.LINE_KO[(int)lines[i]], 11, Theme.Muted));
                var val = Widgets.Text("Lv" + lv, 11, lv > 1 ? Theme.Gold : Theme.Text, true);
                val.style.marginTop = 1;
                cell.Add(val);
                masteryRow.Add(cell);
            }
            _detailCol.Add(masteryRow);

            Widgets.SectionRow(_detailCol, "단련");
            var ptRow = Widgets.Row(true);
            ptRow.style.marginTop = 0;
            Theme.BorderColor(ptRow, Theme.Line2);
            ptRow.Add(Widgets.Key("단련 포인트"));
            ptRow.Add(Widgets.Value(ch.SkillPoints.ToString(), Theme.Gold));
            // The button text changes when unspent points exist, but the whole row opens the
            // passive tree either way.
            var openBtn = Widgets.Text(ch.SkillPoints > 0 ? "새 단련 ▸" : "단련 보기 ▸", 12, Theme.Orange, true);
            openBtn.style.marginLeft = 10;
            ptRow.Add(openBtn);
            ptRow.RegisterCallback<PointerDownEvent>(e => { OnOpenPassiveTree?.Invoke(); e.StopPropagation(); });
            _detailCol.Add(ptRow);
        }

        /// <summary>
        /// Key/value row used throughout the character card; only rows built with hover true get a
        /// highlight.
        /// </summary>
        static VisualElement KV(string k, string v, Color col, bool hover = false)
        {
            var r = new VisualElement();
            r.style.minHeight = 30;
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            Theme.Padding(r, 4f, 2f);
            r.style.borderBottomWidth = 1;
            r.style.borderBottomColor = Theme.Line;
            r.Add(Widgets.Key(k));
            r.Add(Widgets.Value(v, col));
            if (hover) Widgets.AttachHover(r, Theme.WithA(Theme.RowBgHover, 0.72f));
            return r;
        }

        /// <summary>
        /// Six action stats laid out three per row: cells 1, 2, 4 and 5 get a left gap and cells 3
        /// to 5 get a top gap. Values are rounded and floored at 0, with zero or negative values
        /// drawn muted.
        /// </summary>
        static VisualElement ActionSummary(ActionStats stats)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            string[] labels = { "전투", "채집", "제작", "건설", "탐험", "생활" };
            float[] values = { stats.Combat, stats.Gather, stats.Craft, stats.Build, stats.Explore, stats.Life };
            for (int i = 0; i < labels.Length; i++)
            {
                var cell = new VisualElement();
                cell.style.width = 80;
                cell.style.height = 27;
                cell.style.flexDirection = FlexDirection.Row;
                cell.style.alignItems = Align.Center;
                Theme.Padding(cell, 3f, 5f);
                cell.style.backgroundColor = Theme.WithA(Theme.CellBg, 0.54f);
                if (i % 3 > 0) cell.style.marginLeft = 4;
                if (i >= 3) cell.style.marginTop = 4;
                cell.Add(Widgets.Text(labels[i], 10, Theme.Muted));
                var value = Widgets.Text(UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(values[i])).ToString(), 10, values[i] > 0f ? Theme.Text2 : Theme.Muted2, true);
                value.style.marginLeft = StyleKeyword.Auto;
                cell.Add(value);
                row.Add(cell);
            }
            return row;
        }

        /// <summary>
        /// Builds the item tooltip: skill keys are sent to ShowSkillTip, and other keys get name,
        /// rarity, category and slot, then weapon or armour stats, description, owned count, weight
        /// and sale price. Nothing is shown when no Tip instance exists.
        /// </summary>
        void ShowItemTip(string key, int cnt, Vector2 pos)
        {
            if (Tip.I == null) return;
            if (key.StartsWith("skill:"))
            {
                ShowSkillTip(key.Substring("skill:".Length), pos);
                return;
            }
            var m = ItemMeta.Of(key);
            Color col = Theme.Rarity(m.R);
            WeaponItems.WEAPON_ITEMS.TryGetValue(key, out var w);
            Blueprint bp = key.StartsWith("bp_") ? SkinRegistry.GetBlueprint(key.Substring("bp_".Length)) : null;
            ArmorStats ar = bp != null && bp.Kind == BlueprintKind.Armor ? BlueprintStats.ArmorStatsOf(bp) : null;
            Tip.I.ShowRich(box =>
            {
                Tooltip.Line(box, m.N, col, 13, true);
                Tooltip.Line(box, Theme.RarityName(m.R), col, 11);
                if (w != null || ar != null)
                    Tooltip.Line(box, "획득 시 귀속", Theme.Muted, 11);
                // Gathering tools are weapons with a pickaxe, axe, sickle or fishing role; they
                // show flat attack instead of a damage range.
                bool gatherTool = w != null && w.Role.HasValue &&
                    (w.Role == ToolRole.Pickaxe || w.Role == ToolRole.Axe || w.Role == ToolRole.Sickle || w.Role == ToolRole.Fishing);
                bool weapon = w != null && !gatherTool;
                string cat = ar != null ? "방어구" : gatherTool ? "채집 도구" : w != null ? "한손 장비" : m.Cat;
                string slot = w != null ? ItemMeta.LINE_KO[(int)w.Line] :
                    (!string.IsNullOrEmpty(m.Slot) && ItemMeta.SLOT_KO.TryGetValue(m.Slot, out var slotKo) ? slotKo : "");
                Tooltip.Split(box, cat, slot, Theme.Text2);
                if (weapon)
                {
                    // Example: attack 20 gives 17.2 and 22.8, shown as 17 ~ 23 after rounding with
                    // MathJs.RoundI; the minimum never drops below 1.
                    int minAtk = UnityEngine.Mathf.Max(1, MathJs.RoundI(w.Atk * 0.86f));
                    int maxAtk = MathJs.RoundI(w.Atk * 1.14f);
                    // A missing weight counts as 1, giving a 1.40 s interval; attack 20 then shows
                    // 14.3 damage per second.
                    float interval = 0.9f + (w.Weight ?? 1f) * 0.5f;
                    Tooltip.Split(box, $"공격력 {minAtk} ~ {maxAtk}", $"속도 {interval:0.00}", Theme.Text);
                    // Damage per second uses the base attack, not the middle of the range.
                    Tooltip.Line(box, $"(초당 공격력 {w.Atk / interval:0.0})", Theme.Muted, 11);
                }
                else if (w != null) Tooltip.Line(box, $"공격력 {w.Atk:0}", Theme.Text);
                if (ar != null) Tooltip.Line(box, $"방어도 {ar.Def}", Theme.Text);
                if (ar != null && ar.Hp > 0) Tooltip.Line(box, $"체력 +{ar.Hp}", Color.white);
                if (ar != null && ar.Resists != null)
                    foreach (var kv in ar.Resists)
                    {
                        if (kv.Value <= 0f || !Materials.AttrDefs.TryGetValue(kv.Key, out var rdef)) continue;
                        Tooltip.Line(box, $"{rdef.Icon} {rdef.Name} 내성 +{MathJs.RoundI(kv.Value * 100f)}%", Theme.Green);
                    }
                if (w != null && w.Attr.HasValue && w.AttrPow.HasValue && Materials.AttrDefs.TryGetValue(w.Attr.Value, out var wdef))
                    Tooltip.Line(box, $"{wdef.Icon} {wdef.Name} 피해 +{w.AttrPow.Value:0}", Theme.Green);
                if (w != null && w.DurMax.HasValue && w.DurMax.Value > 0)
                    Tooltip.Line(box, $"내구도 {w.DurMax.Value} / {w.DurMax.Value}", Theme.Muted, 11);
                if (!string.IsNullOrEmpty(m.Desc)) Tooltip.Line(box, m.Desc, Theme.Gold);
                Tooltip.Line(box, $"보유 {cnt}개", Theme.Muted, 11);
                float kg = ItemWeights.WeightOf(key);
                // Example: 0.5 kg and 4 owned shows "0.5kg × 4 = 2.0kg"; a single item shows only
                // the unit weight.
                Tooltip.Line(box, cnt > 1 ? $"무게 {kg:0.0}kg × {cnt} = {kg * cnt:0.0}kg" : $"무게 {kg:0.0}kg",
                    Theme.Muted, 11);
                int val = Prices.ItemValue(key);
                if (val > 0) Tooltip.Line(box, $"판매 가격: {val}", Theme.Gold, 11);
            }, pos, col);
        }

        /// <summary>
        /// Skill tooltip built from PROC_SKILL_BY_ID; an unknown id hides the tip. The mastery
        /// requirement turns warning-coloured when the player's level on that line is too low, and
        /// unowned skills get an extra note and a muted border.
        /// </summary>
        void ShowSkillTip(string id, Vector2 pos)
        {
            if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var sk))
            {
                Tip.Hide();
                return;
            }
            var ch = P;
            bool owned = ch.OwnedFragments != null && ch.OwnedFragments.Contains(id);
            // Bow and crossbow lines are labelled with a 30 metre range; every other line is
            // labelled melee.
            string rangeTxt = sk.Line == WeaponLine.Bow || sk.Line == WeaponLine.Cross ? "30 미터 사정거리" : "근접 사정거리";
            int masteryReq = sk.ReqLevel;
            int myLv = Progression.MasteryLevel(ch.Mastery[sk.Line]);
            bool reqMet = myLv >= masteryReq;
            string lineKo = ItemMeta.LINE_KO[(int)sk.Line];
            Tip.I.ShowRich(box =>
            {
                Tooltip.Line(box, sk.Name, Theme.Accent, 13, true);
                Tooltip.Split(box, "즉시", rangeTxt, Theme.Text2);
                Tooltip.Line(box, sk.Cooldown > 0f ? $"{sk.Cooldown:0}초 재사용 대기시간" : "재사용 대기시간 없음",
                    Theme.Muted, 11);
                Tooltip.Line(box, $"{lineKo} 숙련 {masteryReq} 필요",
                    reqMet ? Theme.Text2 : Theme.Warn, 11);
                Tooltip.Line(box, $"{lineKo} 무기 필요", Theme.Text2, 11);
                // The star count is the skill grade clamped to 0..6.
                Tooltip.Line(box, new string('★', UnityEngine.Mathf.Clamp(sk.Grade, 0, 6)) + " " + lineKo + " 스킬. 가장 가까운 적에게 즉시 발동합니다.", Theme.Gold);
                if (!string.IsNullOrEmpty(sk.Desc)) Tooltip.Line(box, sk.Desc, Theme.Text2);
                if (!owned) Tooltip.Line(box, "미장착 — 제작대에서 무기에 박고 그 무기를 들어야 쓴다", Theme.Warn, 11);
            }, pos, owned ? Theme.Accent : Theme.Muted2);
        }
    }
}
