/*
 * Runs a popup for a farm plot building. When the plot is empty it shows a seed picker, and when
 * it is seeded it shows a growth bar with harvest and removal buttons. Open stores the sim and the
 * anchor building, RefreshBody picks which section is visible, and PositionMenu places the window
 * near the building through the ScreenPosOf callback. While open, Tick repeats both every REFRESH
 * seconds. Each action goes through Sim.Base, then fires OnChange, shows a toast and redraws. A
 * non-null _anchor is the open state, and Build must run before Open because Open writes to labels
 * and Root that Build creates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    public sealed class FarmMenuPanel : UIPanel, IUIWindow
    {
        public override int Z => 47;
        public int Priority => 47;
        /// <summary>
        /// Open state depends only on _anchor, which Open sets and CloseMenu clears.
        /// </summary>
        public bool IsOpen => _anchor != null;
        public void Close() { CloseMenu(); }

        private const float REFRESH = 0.3f;
        private Sim.Sim _sim;
        private Building _anchor;
        /// <summary>
        /// Countdown in seconds to the next Tick refresh. It starts at zero, so the first Tick
        /// after opening refreshes at once.
        /// </summary>
        private float _cd;
        /// <summary>
        /// int.MinValue means nothing has been drawn yet. RefreshGrowth clamps pct to 0..100, so it
        /// can never match this value and always redraws after Open resets it.
        /// </summary>
        private int _lastPct = int.MinValue;
        private bool _lastSeeded;
        private bool _lastReady;
        private VisualElement _scrim;
        private VisualElement _menu;
        private VisualElement _seedGrid;
        private VisualElement _growBox;
        private VisualElement _progFill;
        private Label _titleLbl;
        private Label _seedHint;
        private Label _growLbl;
        private Button _harvestBtn;
        private Button _removeBtn;
        /// <summary>
        /// One card per entry of Crops.CROP_LIST, created once in Build and never rebuilt.
        /// </summary>
        private readonly List<SeedCard> _seeds = new List<SeedCard>(8);
        /// <summary>
        /// Shared buffer for the harvest toast and the growth label, cleared before each use.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(64);
        /// <summary>
        /// Maps the anchor's grid coordinates to a screen position. When it is null the menu is
        /// centred horizontally instead.
        /// </summary>
        public Func<float, float, Vector2> ScreenPosOf;
        /// <summary>
        /// Raised after a successful plant, after every harvest call whatever its result, and after
        /// a removal.
        /// </summary>
        public Action OnChange;

        private sealed class SeedCard
        {
            public VisualElement Wrap, Pill;
            public Label Ic, Nm;
            public string Id;
        }

        public override void Build(VisualElement parent)
        {
            VisualElement root = new VisualElement { name = "farm-menu-root" };
            Theme.Fill(root);
            root.pickingMode = PickingMode.Ignore;
            // The root stays hidden until Open. Its picking is ignored, so only the scrim and the
            // menu take pointer events.
            root.style.display = DisplayStyle.None;

            _scrim = new VisualElement();
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.55f);
            // The full-screen scrim takes pointer events over the whole area behind the menu.
            _scrim.pickingMode = PickingMode.Position;
            root.Add(_scrim);

            _menu = new VisualElement { name = "farm-menu" };
            _menu.style.position = Position.Absolute;
            _menu.style.flexDirection = FlexDirection.Column;
            Theme.Padding(_menu, 6f, 6f);
            Widgets.Window(_menu, true);
            root.Add(_menu);

            VisualElement header = Widgets.HeaderBar(_menu, "", out _titleLbl);
            header.style.marginBottom = 8f;
            Button closeBtn = Widgets.Button("×", CloseMenu);
            closeBtn.style.width = 24f;
            closeBtn.style.height = 24f;
            Theme.Padding(closeBtn, 0f, 0f);
            closeBtn.style.fontSize = 17f;
            header.Add(closeBtn);

            _seedHint = Widgets.Text("뿌릴 씨앗 선택", 12, Theme.Text2);
            Theme.Margin(_seedHint, 2f, 8f, 4f, 8f);
            _menu.Add(_seedHint);

            _seedGrid = new VisualElement();
            _seedGrid.style.flexDirection = FlexDirection.Row;
            _seedGrid.style.flexWrap = Wrap.Wrap;
            _menu.Add(_seedGrid);
            CropDef[] crops = Crops.CROP_LIST;
            // Cards are built in CROP_LIST order, and the seed grid wraps them two per row because
            // each is 50% wide.
            for (int i = 0; i < crops.Length; i++) _seeds.Add(NewSeed(crops[i]));

            _growBox = new VisualElement();
            // Starts hidden. RefreshBody swaps it with the seed hint and grid once a seed is set.
            _growBox.style.display = DisplayStyle.None;
            _menu.Add(_growBox);
            _growLbl = Widgets.Text("", 13, Theme.Text);
            Theme.Margin(_growLbl, 4f, 8f, 4f, 8f);
            _growBox.Add(_growLbl);
            VisualElement track = new VisualElement();
            track.style.height = 8f;
            track.style.overflow = Overflow.Hidden;
            Theme.Margin(track, 0f, 8f, 8f, 8f);
            Theme.Solid(track, Theme.CellBg, 0f);
            _growBox.Add(track);
            _progFill = new VisualElement();
            _progFill.style.height = Length.Percent(100f);
            _progFill.style.width = Length.Percent(0f);
            _progFill.style.backgroundColor = Theme.Rgb(0xEF8B21);
            track.Add(_progFill);
            // Label left empty here. RefreshGrowth fills it according to the ready state.
            _harvestBtn = Widgets.Button("", OnHarvest);
            _harvestBtn.style.alignSelf = Align.Center;
            Theme.Padding(_harvestBtn, 5f, 14f);
            _harvestBtn.style.marginBottom = 9f;
            _harvestBtn.style.fontSize = 11f;
            _harvestBtn.style.backgroundColor = Theme.Rgba(46, 106, 58, 0.9f);
            Theme.BorderColor(_harvestBtn, Theme.WithA(Theme.Accent, 0.4f));
            _harvestBtn.style.color = Theme.Rgb(0xEAFFF0);
            _growBox.Add(_harvestBtn);
            _removeBtn = Widgets.Button("밭 철거 · 재료 40% 환급", OnRemove);
            _removeBtn.style.alignSelf = Align.Center;
            Theme.Padding(_removeBtn, 5f, 14f);
            _removeBtn.style.marginTop = 4f;
            _removeBtn.style.fontSize = 11f;
            _removeBtn.style.backgroundColor = Theme.Rgba(60, 24, 24, 0.85f);
            Theme.BorderColor(_removeBtn, Theme.Rgb(0xA85A5A));
            _removeBtn.style.color = Theme.Rgb(0xFFB0B0);
            _menu.Add(_removeBtn);

            // Root is assigned before registering, so WindowStack sees a fully built panel.
            Root = root;
            parent.Add(root);
            WindowStack.Register(this);
        }

        private SeedCard NewSeed(CropDef c)
        {
            SeedCard card = new SeedCard { Id = c.Id };
            card.Wrap = new VisualElement();
            card.Wrap.style.width = Length.Percent(50f);
            card.Wrap.style.paddingRight = 2.5f;
            card.Wrap.style.paddingLeft = 2.5f;
            card.Wrap.style.marginBottom = 5f;
            card.Pill = Widgets.Pill(null);
            card.Pill.style.minHeight = 38f;
            Theme.Padding(card.Pill, 5f, 14f);
            Widgets.AttachHover(card.Pill, Theme.RowBgHover);
            card.Wrap.Add(card.Pill);
            card.Ic = Widgets.Text(c.Icon, 23, Theme.Text);
            card.Ic.style.width = 28f;
            card.Ic.style.unityTextAlign = TextAnchor.MiddleCenter;
            card.Ic.pickingMode = PickingMode.Ignore;
            card.Pill.Add(card.Ic);
            card.Nm = Widgets.Text(c.Name, 13, Theme.Text, true);
            card.Nm.style.marginLeft = 8f;
            card.Nm.pickingMode = PickingMode.Ignore;
            card.Pill.Add(card.Nm);
            // The id is copied into a local so the pointer callback plants this card's crop.
            string seedId = c.Id;
            card.Pill.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button plants. The event is then stopped so it travels no
                // further.
                if (e.button != 0) return;
                OnPlant(seedId);
                e.StopPropagation();
            });
            // The tooltip is attached only if Tip exists when Build runs. The grow time is rounded
            // to whole seconds, so 37.6 would show as 38.
            if (Tip.I != null)
            {
                string tipText = c.Name + " 심기 · 약 " + NumStr.Of(MathJs.RoundI(c.GrowSecs)) + "초 성장";
                Tip.I.Attach(card.Pill, tipText);
            }
            _seedGrid.Add(card.Wrap);
            return card;
        }

        public void Open(Sim.Sim sim, Building bd)
        {
            // A null sim or building is ignored and leaves any current anchor unchanged.
            if (sim == null || bd == null) return;
            _sim = sim;
            _anchor = bd;
            // The reset forces RefreshBody to reapply section visibility and RefreshGrowth to
            // redraw, even for the same building.
            _lastPct = int.MinValue;
            _titleLbl.text = bd.Name;
            RefreshBody();
            Root.style.display = DisplayStyle.Flex;
            // Positioning runs after the root is shown. PositionMenu falls back to a 300 px width
            // when the layout has not resolved yet.
            PositionMenu();
        }

        public void CloseMenu()
        {
            _anchor = null;
            if (Root != null) Root.style.display = DisplayStyle.None;
        }

        private void OnPlant(string cropId)
        {
            if (_sim == null || _anchor == null) return;
            // A true from GuestBlocked, or a failed PlantSeed, stops here with no OnChange, toast
            // or redraw.
            if (_sim.GuestBlocked("파종")) return;
            if (!_sim.Base.PlantSeed(_anchor, cropId)) return;
            if (OnChange != null) OnChange();
            CropDef plantedNamedCrop;
            if (Crops.CROPS.TryGetValue(cropId, out plantedNamedCrop)) CraftToast.Show(plantedNamedCrop.Name + " 씨앗을 심었어요", 1.5f, false);
            RefreshBody();
        }

        private void OnHarvest()
        {
            if (_sim == null || _anchor == null) return;
            if (_sim.GuestBlocked("수확")) return;
            string nm = null;
            CropDef c;
            // The crop name is read before HarvestFarm, so it is still available even if the call
            // clears the seed. If the seed is unknown, nm stays null and Append adds nothing.
            if (!string.IsNullOrEmpty(_anchor.Seed) && Crops.CROPS.TryGetValue(_anchor.Seed, out c)) nm = c.Name;
            HarvestResult? r = _sim.Base.HarvestFarm(_anchor, _sim.Player.Inventory);
            if (OnChange != null) OnChange();
            // A null result shows a fixed recovery message instead of a count.
            if (r.HasValue)
            {
                _sb.Clear();
                _sb.Append(nm).Append(' ').Append(r.Value.N).Append("개 수확");
                CraftToast.Show(_sb.ToString(), 1.5f, false);
            }
            else CraftToast.Show("회수 완료", 1.5f, false);
            RefreshBody();
        }

        private void OnRemove()
        {
            if (_sim == null || _anchor == null) return;
            // The building is captured now so the confirmation callback acts on the plot that was
            // clicked.
            Building bd = _anchor;
            ModalDialog dlg = ModalDialog.I;
            // Without a ModalDialog the removal runs at once with no confirmation.
            if (dlg == null) { DoRemove(bd); return; }
            dlg.Confirm("밭을 철거할까요?", "재료 40%를 돌려받습니다.", (bool ok) =>
            {
                if (ok) DoRemove(bd);
            });
        }

        private void DoRemove(Building bd)
        {
            // If the menu was closed or reopened on another building before confirming, _anchor no
            // longer equals bd and nothing happens.
            if (_sim == null || _anchor != bd) return;
            if (_sim.GuestBlocked("밭 철거")) return;
            _sim.Base.RecoverBuilding(bd, _sim.Player.Inventory);
            // The menu closes before OnChange fires, so listeners already see the panel closed.
            CloseMenu();
            if (OnChange != null) OnChange();
            CraftToast.Show("밭 철거", 1.5f, false);
        }

        private void RefreshBody()
        {
            if (_anchor == null) return;
            bool seeded = !string.IsNullOrEmpty(_anchor.Seed);
            // Visibility is reapplied only when the seeded state flips or right after Open.
            if (_lastSeeded != seeded || _lastPct == int.MinValue)
            {
                _lastSeeded = seeded;
                _seedHint.style.display = seeded ? DisplayStyle.None : DisplayStyle.Flex;
                _seedGrid.style.display = seeded ? DisplayStyle.None : DisplayStyle.Flex;
                _growBox.style.display = seeded ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (seeded) RefreshGrowth();
        }

        private void RefreshGrowth()
        {
            if (_sim == null || _anchor == null || string.IsNullOrEmpty(_anchor.Seed)) return;
            // The progress fraction becomes a rounded percentage clamped to 0..100. For example,
            // 1.02 gives 102, which is clamped to 100.
            int pct = MathJs.RoundI(_sim.Base.FarmProgress(_anchor) * 100f);
            if (pct < 0) pct = 0;
            else if (pct > 100) pct = 100;
            bool ready = _sim.Base.FarmReady(_anchor);
            // Ready is read before this early return, and the label redraws when either the rounded
            // percentage or the ready state changes.
            if (_lastPct == pct && _lastReady == ready) return;
            _lastPct = pct;
            _lastReady = ready;
            CropDef c;
            // c may stay null for an unknown seed. The label then leaves out the icon and name.
            Crops.CROPS.TryGetValue(_anchor.Seed, out c);
            _sb.Clear();
            if (c != null) _sb.Append(c.Icon).Append(' ').Append(c.Name).Append(" · ");
            _sb.Append(ready ? "수확 가능" : "자라는 중 " + NumStr.Of(pct) + "%");
            _growLbl.text = _sb.ToString();
            _growLbl.style.color = ready ? Theme.Green : Theme.Text;
            // The bar width follows pct directly, and the bar colour switches from orange to green
            // when the crop is ready.
            _progFill.style.width = Length.Percent(pct);
            _progFill.style.backgroundColor = ready ? Theme.Rgb(0x7CD14A) : Theme.Rgb(0xEF8B21);
            // The button text reflects whether this is a full harvest or an early recovery. Both
            // empty the plot.
            _harvestBtn.text = ready ? "수확 · 빈 밭으로" : "조기 회수 · 빈 밭으로";
        }

        private void PositionMenu()
        {
            float w = ScreenW(), h = ScreenH();
            // Width is 300 px, or 96% of the screen if that is smaller. A 250 px screen gives 240.
            _menu.style.width = Mathf.Min(300f, w * 0.96f);
            _menu.style.maxHeight = h * 0.92f;
            float mw = _menu.resolvedStyle.width;
            // A width of 1 px or less means layout has not run yet, so 300 is assumed.
            if (mw <= 1f) mw = 300f;
            if (ScreenPosOf == null || _anchor == null)
            {
                _menu.style.left = (w - mw) * 0.5f;
                _menu.style.top = StyleKeyword.Auto;
                _menu.style.bottom = Length.Percent(20f);
                return;
            }
            Vector2 sp = ScreenPosOf(_anchor.Gx, _anchor.Gy);
            _menu.style.top = StyleKeyword.Auto;
            // The menu's bottom sits 18 px above the anchor's screen y, and never less than 40.
            // With h=800 and sp.y=500, bottom is 318.
            float bottom = Mathf.Max(40f, h - sp.y + 18f);
            float mh = _menu.resolvedStyle.height;
            // If the menu's top would come within 8 px of the screen top, it is pushed down. With
            // h=800, mh=500 and bottom=318, the top gap is -18, so bottom becomes 292.
            if (mh > 1f && h - bottom - mh < 8f) bottom = h - mh - 8f;
            _menu.style.bottom = bottom;
            // The menu centre is clamped to [half+6, w-half-6]. With w=1000 and mw=300 the range
            // is 156..844, so sp.x=900 gives left=694. If the screen is too narrow for that range,
            // the menu is centred instead.
            float half = mw * 0.5f, loP = half + 6f, hiP = w - half - 6f;
            float px = loP > hiP ? w * 0.5f : Mathf.Max(loP, Mathf.Min(hiP, sp.x));
            _menu.style.left = px - half;
        }

        private static float ScreenW()
        {
            // The UIRoot screen element's resolved size is preferred. Screen pixels are used while
            // it is missing or unresolved.
            float w = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.resolvedStyle.width : 0f;
            return w > 1f ? w : Screen.width;
        }

        private static float ScreenH()
        {
            float h = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.resolvedStyle.height : 0f;
            return h > 1f ? h : Screen.height;
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (_anchor == null) return;
            // Refreshing and repositioning are throttled to once per REFRESH interval while the
            // menu is open.
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            RefreshBody();
            PositionMenu();
        }
    }
}
