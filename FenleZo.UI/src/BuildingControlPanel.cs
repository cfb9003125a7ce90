/*
 * A small popup that toggles one door, one lamp or one base fire, and stays anchored above that
 * object on screen. Open records the sim and the target, sets the header and calls Rebuild to lay
 * out the toggle rows. Each toggle flips the target's state, rebuilds the rows and then calls
 * Commit, which posts a notice, plays a click and raises OnChange. Tick re-anchors the menu every
 * frame through ScreenPosOf and closes it once the target has been cleared. Build must run before
 * Open, because Open writes to the header label that Build creates.
 */
using System;
using FenleZo.Sim;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    public sealed class BuildingControlPanel : UIPanel, IUIWindow
    {
        public Func<float, float, Vector2> ScreenPosOf;
        public Action OnChange;
        public Action<Sim.Base> OnOpenBase;
        Sim.Sim _sim;
        bool _open;
        VisualElement _menu;
        VisualElement _rows;
        Label _title;
        Building _bd;
        Sim.Base _base;

        public override int Z => 56;
        public int Priority => 56;

        public bool IsOpen => _open;

        public void Close()
        {
            SetOpen(false);
        }

        public override bool BlocksWorldInput => false;

        /// <summary>
        /// Door and lamp buildings get controls. A building whose Cprog is set and below 1 gets
        /// none, while a null Cprog does not block them.
        /// </summary>
        public static bool HasControls(Building bd)
        {
            if (bd == null) return false;
            if (bd.Cprog.HasValue && bd.Cprog.Value < 1f) return false;
            return bd.Type == "door" || IsLampLike(bd.Type);
        }

        public static bool HasControls(Sim.Base b)
        {
            return b != null;
        }

        static bool IsLampLike(string type)
        {
            return type == "lamp";
        }

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "bld-control" };
            Theme.Fill(Root);
            Root.pickingMode = PickingMode.Ignore;
            parent.Add(Root);

            _menu = new VisualElement { name = "bld-control-menu" };
            _menu.style.position = Position.Absolute;
            _menu.style.minWidth = 210f;
            _menu.style.display = DisplayStyle.None;
            Widgets.Window(_menu, true);
            Root.Add(_menu);

            Widgets.HeaderBar(_menu, "", out _title);

            _rows = new VisualElement();
            _rows.style.paddingLeft = 10f;
            _rows.style.paddingRight = 10f;
            _rows.style.paddingTop = 8f;
            _rows.style.paddingBottom = 10f;
            _menu.Add(_rows);

            WindowStack.Register(this);
        }

        /// <summary>
        /// Opening a building clears any base target, so Rebuild and PlaceMenu see one target. The
        /// title is the place label for the type, or the raw type string when no label is defined.
        /// </summary>
        public void Open(Sim.Sim sim, Building bd)
        {
            if (sim == null || !HasControls(bd)) return;
            _sim = sim;
            _bd = bd;
            _base = null;
            _title.text = ControlDefs.PLACE_LABEL.TryGetValue(bd.Type, out string pl) ? pl : bd.Type;
            Rebuild();
            SetOpen(true);
        }

        public void Open(Sim.Sim sim, Sim.Base b)
        {
            if (sim == null || !HasControls(b)) return;
            _sim = sim;
            _base = b;
            _bd = null;
            _title.text = string.IsNullOrEmpty(b.Name) ? "모닥불" : b.Name;
            Rebuild();
            SetOpen(true);
        }

        /// <summary>
        /// Closing clears both targets, and that is what Tick reads as empty. If Open is called
        /// while the panel is already open, this returns early, so the sound and positioning are
        /// skipped; Tick places the menu on the next frame.
        /// </summary>
        void SetOpen(bool on)
        {
            if (_open == on) return;
            _open = on;
            _menu.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
            {
                AudioService.PlayUi(UiSfx.Open);
                PlaceMenu();
            }
            else
            {
                _bd = null;
                _base = null;
            }
        }

        /// <summary>
        /// Rows are rebuilt from scratch on every toggle, so the labels, descriptions and accent
        /// edge match the new state. A base is checked before a building.
        /// </summary>
        void Rebuild()
        {
            _rows.Clear();
            if (_base != null)
            {
                // A null Lit is shown as burning, and the first toggle from null sets it to false.
                bool lit = _base.Lit ?? true;
                AddToggle("불", lit, lit ? "타는 중 — 온기와 회복을 준다" : "꺼짐 — 온기가 없다", () =>
                {
                    _base.Lit = !(_base.Lit ?? true);
                    Rebuild();
                    Commit(_base.Lit.Value ? "모닥불을 지폈습니다" : "모닥불을 껐습니다");
                });
                // This is copied because the handler calls SetOpen(false) first, which nulls _base
                // before OnOpenBase runs.
                Sim.Base target = _base;
                Button detail = Widgets.Button("거점 정보", () => { SetOpen(false); OnOpenBase?.Invoke(target); });
                detail.style.marginTop = 6f;
                _rows.Add(detail);
                return;
            }
            if (_bd == null) return;
            if (_bd.Type == "door")
            {
                AddToggle("문", _bd.Open, _bd.Open ? "열림 — 지나갈 수 있다" : "닫힘", () =>
                {
                    _bd.Open = !_bd.Open;
                    Rebuild();
                    Commit(_bd.Open ? "문을 열었습니다" : "문을 닫았습니다");
                });
            }
            else if (IsLampLike(_bd.Type))
            {
                // As with the fire, a null LampOn reads as on, and its first toggle turns the lamp
                // off.
                bool on = _bd.LampOn ?? true;
                AddToggle("조명", on, on ? "켜짐" : "꺼짐", () =>
                {
                    _bd.LampOn = !(_bd.LampOn ?? true);
                    Rebuild();
                    Commit(_bd.LampOn.Value ? "조명을 켰습니다" : "조명을 껐습니다");
                });
            }
        }

        /// <summary>
        /// The button is labelled with the opposite action, and rows that are on get the accent
        /// edge.
        /// </summary>
        void AddToggle(string name, bool on, string desc, Action onClick)
        {
            VisualElement row = Widgets.Row(true);
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingTop = 6f;
            row.style.paddingBottom = 6f;
            row.style.paddingLeft = 8f;
            row.style.paddingRight = 8f;
            VisualElement col = new VisualElement();
            col.style.flexGrow = 1f;
            col.Add(Widgets.Text(name, 13, Theme.Text, true));
            col.Add(Widgets.Text(desc, 13, Theme.Muted));
            row.Add(col);
            Button act = Widgets.Button(on ? "끄기" : "켜기", () => onClick?.Invoke());
            row.Add(act);
            if (on)
                Widgets.AccentEdge(row, null);
            _rows.Add(row);
        }

        /// <summary>
        /// The notice is written only when a sim has been recorded; the click sound and OnChange
        /// fire either way.
        /// </summary>
        void Commit(string notice)
        {
            if (_sim != null) _sim.Notice = notice;
            AudioService.PlayUi(UiSfx.Click);
            OnChange?.Invoke();
        }

        /// <summary>
        /// Before layout, the resolved sizes can be 1 or less. In that case the viewport falls back
        /// to the screen size and the menu width to its 210 minimum.
        /// </summary>
        void PlaceMenu()
        {
            float vw = Root.resolvedStyle.width;
            float vh = Root.resolvedStyle.height;
            if (vw <= 1f) vw = Screen.width;
            if (vh <= 1f) vh = Screen.height;
            float mw = _menu.resolvedStyle.width;
            if (mw <= 1f) mw = 210f;
            // Without a projection or a target, the menu is centred horizontally and sits 30
            // percent up from the bottom.
            if (ScreenPosOf == null || (_bd == null && _base == null))
            {
                _menu.style.left = (vw - mw) * 0.5f;
                _menu.style.top = StyleKeyword.Auto;
                _menu.style.bottom = new StyleLength(Length.Percent(30f));
                return;
            }
            float gx = _bd != null ? _bd.Gx : _base.X;
            float gy = _bd != null ? _bd.Gy : _base.Y;
            Vector2 p = ScreenPosOf(gx, gy);
            _menu.style.top = StyleKeyword.Auto;
            // The bottom edge goes 18 above the projected point, and at least 40 from the viewport
            // bottom. It is lowered if the top would come within 8 of the viewport top. Example:
            // with vh 1080, p.y 200 and height 300, bottom is 898, which leaves -118 above, so
            // bottom becomes 772.
            float bottom = Mathf.Max(40f, vh - p.y + 18f);
            float mh = _menu.resolvedStyle.height;
            if (mh > 1f && vh - bottom - mh < 8f)
                bottom = vh - mh - 8f;
            _menu.style.bottom = bottom;
            float half = mw * 0.5f;
            float minX = half + 6f;
            float maxX = vw - half - 6f;
            // The centre keeps the menu 6 from each side. With vw 1920 and width 210, the centre
            // is clamped to 111..1809, so p.x 50 gives left 6. A viewport narrower than 222 simply
            // centres the menu.
            float cx = minX > maxX ? vw * 0.5f : Mathf.Max(minX, Mathf.Min(maxX, p.x));
            _menu.style.left = cx - half;
        }

        /// <summary>
        /// The sim is recorded even while the panel is closed, so Commit always has one. While
        /// open, the menu follows the object's current screen position.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            if (!_open) return;
            if (_bd == null && _base == null)
            {
                SetOpen(false);
                return;
            }
            PlaceMenu();
        }

        public override void Dispose()
        {
            WindowStack.Unregister(this);
        }
    }
}
