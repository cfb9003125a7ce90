/*
 * Builds and drives a modal settings window with three tab pages (graphics, controls, sound),
 * where each row writes straight into the static Settings and later re-reads Settings.Current to
 * redraw itself. Build creates a full-screen scrim holding the window, a tab strip and one page
 * per tab, and registers the panel with WindowStack. Open calls Sync before showing, so the
 * widgets mirror the stored values; after that, each change goes through the matching Settings
 * setter. Several callbacks then call Sync or SyncPresetOnly so that rows affected by the change
 * redraw. The nested row classes each own their visual elements and remember their last shown
 * value.
 */
using System;
using FenleZo.Core;
using UnityEngine;
using UnityEngine.UIElements;
using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>게임 설정 모달(그래픽/조작/소리 3탭). 값은 Settings 에 반영.
    /// 해상도 칸은 '게임 내 배율'이 아니라 OS 해상도 선택.</summary>
    public sealed class SettingsPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// True only between Open and Hide; BlocksWorldInput and Toggle read it.
        /// </summary>
        bool _open;
        VisualElement _scrim;
        Toggle3 _mute;
        VolRow _sfx;
        VolRow _bgm;
        CheckRow _itemNotify;
        CheckRow _camShake;
        ChoiceRow _fps;
        ChoiceRow _bgFps;
        ChoiceRow _res;
        CheckRow _fullscreen;
        /// <summary>
        /// Indexed by tab position: 0 graphics, 1 controls, 2 sound, matching the tab name order
        /// passed to CategoryTabs.
        /// </summary>
        VisualElement[] _pages;
        ChoiceRow _preset;
        ChoiceRow _shadows;
        SliderRow _renderScale;
        SliderRow _viewDist;
        SliderRow _grass;
        SliderRow _sens;
        SliderRow _dofAmt;
        CheckRow _invY;
        CheckRow _invX;
        CheckRow _dofOn;

        /// <summary>
        /// Each value is cast straight to GfxQuality in the preset callback, so the numbers must
        /// line up with that enum.
        /// </summary>
        static readonly (string, int)[] PRESET_CHOICES =
            { ("속도", 0), ("표준", 1), ("품질", 2), ("사용자", 3) };
        /// <summary>
        /// Values are cast to RFShadowQuality when picked and read back with an int cast in Sync.
        /// </summary>
        static readonly (string, int)[] SHADOW_CHOICES =
            { ("끔", 0), ("낮음", 1), ("높음", 2) };
        // 0=자동(기본 해상도 그대로) → Settings.RESOLUTIONS 인덱스.
        static readonly (string, int)[] RES_CHOICES = BuildResChoices();
        // 0=무제한.
        static readonly (string, int)[] FPS_CHOICES =
            { ("30", 30), ("60", 60), ("120", 120), ("144", 144), ("무제한", 0) };
        /// <summary>
        /// Passed as-is to Settings.SetBgFpsLimit; unlike FPS_CHOICES there is no unlimited entry.
        /// </summary>
        static readonly (string, int)[] BG_FPS_CHOICES =
            { ("5", 5), ("10", 10), ("30", 30), ("60", 60) };

        public override int Z => 74;
        public int Priority => 50;
        public bool IsOpen => _open;
        /// <summary>
        /// While the modal is open, world input is reported as blocked.
        /// </summary>
        public override bool BlocksWorldInput => _open;

        /// <summary>
        /// Closing through the window interface takes the same path as the X button and a scrim
        /// click.
        /// </summary>
        public void Close() => Hide();

        /// <summary>
        /// Pages start hidden and are stored at their slot in _pages, so _pages must be allocated
        /// before the first call.
        /// </summary>
        VisualElement Page(VisualElement parent, int idx)
        {
            var p = Widgets.Box(FlexDirection.Column, 6f);
            p.style.display = DisplayStyle.None;
            _pages[idx] = p;
            parent.Add(p);
            return p;
        }

        /// <summary>
        /// Shows only the page at idx and hides the rest; an out-of-range idx hides every page, and
        /// a call before Build does nothing.
        /// </summary>
        void ShowPage(int idx)
        {
            if (_pages == null) return;
            for (int i = 0; i < _pages.Length; i++)
                if (_pages[i] != null)
                    _pages[i].style.display = i == idx ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Widgets are only created here and not filled with values; the first Open runs Sync to
        /// paint them.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "set-panel" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // Only a press whose target is the scrim itself (the dimmed area outside the box)
            // closes the panel; presses inside the box target child elements and are ignored here.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); },
                TrickleDown.NoTrickleDown);

            var box = new VisualElement();
            box.style.width = 380;
            box.style.maxWidth = Length.Percent(92);
            Widgets.Window(box);
            _scrim.Add(box);

            // 헤더(필 + 우상단 X)
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.justifyContent = Justify.Center;
            head.style.marginBottom = 10;
            box.Add(head);
            var title = Widgets.Pill(null, 0f);
            Theme.Padding(title, 8, 18);
            title.Add(Widgets.Text("설정", 15, Theme.Text));
            head.Add(title);
            // Absolute positioning keeps the X at the right edge without pushing the centred title
            // pill off centre.
            var close = Widgets.Button("×", Hide);
            close.style.position = Position.Absolute;
            close.style.right = 0;
            close.style.width = 32;
            close.style.height = 32;
            Theme.Padding(close, 0, 0);
            close.style.fontSize = 18;
            head.Add(close);

            // Must come before the Page calls below, which write into this array.
            _pages = new VisualElement[3];
            // The tab strip reports a tab index that ShowPage uses directly as a page index.
            var tabs = new CategoryTabs(new[] { "그래픽", "조작", "소리" }, ShowPage);
            box.Add(tabs.Root);

            // ---- 그래픽 ----
            var gp = Page(box, 0);
            gp.Add(Widgets.Section("프리셋"));
            // A full Sync follows because every row may need to re-read what Settings holds after
            // the quality change.
            _preset = new ChoiceRow(gp, "", "품질", PRESET_CHOICES,
                v =>
                {
                    Settings.SetGfxQuality((GfxQuality)v);
                    Sync();
                });
            gp.Add(Widgets.Section("고급"));
            // Advanced sliders work in percent and divide by 100 before storing, e.g. a slider at
            // 75 stores 0.75. SyncPresetOnly then re-reads GfxQuality so the highlighted preset
            // follows whatever the setter left there.
            _renderScale = new SliderRow(gp, "", "렌더 해상도", 50, 100, "%",
                v => { Settings.SetRenderScale(v / 100f); SyncPresetOnly(); });
            _viewDist = new SliderRow(gp, "", "시야 범위", 60, 160, "%",
                v => { Settings.SetViewDistance(v / 100f); SyncPresetOnly(); });
            _grass = new SliderRow(gp, "", "잔디 밀도", 0, 140, "%",
                v => { Settings.SetGrassDensity(v / 100f); SyncPresetOnly(); });
            _shadows = new ChoiceRow(gp, "", "그림자", SHADOW_CHOICES,
                v => { Settings.SetShadows((RFShadowQuality)v); SyncPresetOnly(); });
            gp.Add(Widgets.Section("화면"));
            // The picked value is an index into Settings.RESOLUTIONS, not a pixel size; it is
            // clamped into range before the width and height are looked up.
            _res = new ChoiceRow(gp, "", "해상도", RES_CHOICES,
                v =>
                {
                    // v=인덱스 → 픽셀.
                    var (w, h) = Settings.RESOLUTIONS[Mathf.Clamp(v, 0, Settings.RESOLUTIONS.Length - 1)];
                    Settings.SetResolution(w, h);
                });
            // Check rows do not flip themselves when tapped; the Sync call is what redraws the
            // tick from the new stored value.
            _fullscreen = new CheckRow(gp, "전체화면", on =>
            {
                FenleZo.Core.Settings.SetFullscreen(on);
                Sync();
            });
            // Per FPS_CHOICES, 0 means unlimited; the value goes to the setter unchanged.
            _fps = new ChoiceRow(gp, "", "프레임 제한", FPS_CHOICES,
                v => Settings.SetFpsLimit(v));
            _bgFps = new ChoiceRow(gp, "", "백그라운드 프레임", BG_FPS_CHOICES,
                v => Settings.SetBgFpsLimit(v));

            // ---- 조작 ----
            var ik = Page(box, 1);
            ik.Add(Widgets.Section("마우스"));
            // Sensitivity runs 20–300%, stored as 0.2–3.0.
            _sens = new SliderRow(ik, "", "감도", 20, 300, "%",
                v => Settings.SetMouseSens(v / 100f));
            // Each toggle must call Sync, or its row would keep its old look after the tap.
            _invY = new CheckRow(ik, "↕ 세로 반전", on => { Settings.SetInvertY(on); Sync(); });
            _invX = new CheckRow(ik, "↔ 가로 반전", on => { Settings.SetInvertX(on); Sync(); });
            ik.Add(Widgets.Section("화면"));
            _camShake = new CheckRow(ik, "카메라 흔들림", on =>
            {
                Settings.SetCamShake(on);
                Sync();
            });
            _dofOn = new CheckRow(ik, "심도(배치모드 흐림) 사용", on =>
            {
                Settings.SetDofEnabled(on);
                Sync();
            });
            // Strength is stored as a fraction, so 200% becomes 2.0.
            _dofAmt = new SliderRow(ik, "", "심도 세기", 20, 200, "%",
                v => Settings.SetDofStrength(v / 100f));

            // ---- 소리 ----
            var sp = Page(box, 2);
            // Like the check rows, the switch waits for Sync to move its knob.
            _mute = new Toggle3(sp, "", "음소거", on => { Settings.SetMute(on); Sync(); });
            // Volume rows already pass a 0–1 value, so no division happens here.
            _sfx = new VolRow(sp, "", "효과음", v => Settings.SetSfxVol(v));
            _bgm = new VolRow(sp, "", "배경음", v => Settings.SetBgmVol(v));
            _itemNotify = new CheckRow(sp, "신규 획득 아이템 알려주기",
                on => { Settings.SetItemNotify(on); Sync(); });

            // The graphics page is visible by default until a tab is picked.
            ShowPage(0);
            Root = _scrim;
            parent.Add(_scrim);
            // Root and the parent hookup are set before registration so the window stack sees a
            // complete panel.
            WindowStack.Register(this);
        }

        /// <summary>
        /// Sync runs before the scrim is shown, so the first visible frame already shows current
        /// values.
        /// </summary>
        public void Open() { Sync(); _open = true; _scrim.style.display = DisplayStyle.Flex; }
        public void Hide() { _open = false; _scrim.style.display = DisplayStyle.None; }
        public void Toggle() { if (_open) Hide(); else Open(); }

        /// <summary>
        /// Linear search for an exact width and height match; any unlisted size, including a custom
        /// one, maps to index 0.
        /// </summary>
        static int ResIndex(SettingsData s)
        {
            for (int i = 0; i < Settings.RESOLUTIONS.Length; i++)
                if (Settings.RESOLUTIONS[i].Item1 == s.ScreenW
                    && Settings.RESOLUTIONS[i].Item2 == s.ScreenH) return i;
            return 0; // 자동(기본 해상도)
        }

        /// <summary>
        /// Pushes every stored value into its row. Fractions are turned back into percent, e.g.
        /// RenderScale 0.8 shows as 80. Enums are turned back into ints.
        /// </summary>
        void Sync()
        {
            var s = Settings.Current;
            _mute.Set(s.Mute);
            _sfx.Set(s.SfxVol);
            _bgm.Set(s.BgmVol);
            _itemNotify.Set(s.ItemNotify);
            _camShake.Set(s.CamShake);
            _fps.Set(s.FpsLimit);
            // The resolution row shows an index, so pixels are mapped back through ResIndex.
            _res.Set(ResIndex(s));
            _fullscreen.Set(s.Fullscreen);
            _bgFps.Set(s.BgFpsLimit);
            _preset.Set((int)s.GfxQuality);
            // Values are multiplied back to the percent scale the sliders were built with.
            _renderScale.Set(s.RenderScale * 100f);
            _viewDist.Set(s.ViewDistance * 100f);
            _grass.Set(s.GrassDensity * 100f);
            _shadows.Set((int)s.Shadows);
            _sens.Set(s.MouseSens * 100f);
            _invY.Set(s.InvertY);
            _invX.Set(s.InvertX);
            _dofOn.Set(s.DofEnabled);
            _dofAmt.Set(s.DofStrength * 100f);
        }

        // 프리셋 선택 표시만 다시 맞춘다.
        void SyncPresetOnly()
        {
            // Only the preset row is repainted, leaving the slider being dragged untouched.
            _preset.Set((int)Settings.Current.GfxQuality);
        }

        /// <summary>
        /// Values are refreshed only through Open and the row callbacks, not per frame.
        /// </summary>
        public override void Tick(FenleZo.Sim.Sim sim, float dt) { /* 설정은 수동 갱신 */ }

        /// <summary>
        /// Builds one choice per RESOLUTIONS entry with its own index as the value; entries with
        /// width 0 or less are labelled auto, the rest as width×height.
        /// </summary>
        static (string, int)[] BuildResChoices()
        {
            var r = new (string, int)[Settings.RESOLUTIONS.Length];
            for (int i = 0; i < r.Length; i++)
            {
                var (w, h) = Settings.RESOLUTIONS[i];
                r[i] = (w <= 0 ? "자동" : w.ToString() + "×" + h.ToString(), i);
            }
            return r;
        }

        /// <summary>
        /// Shared pill container used by ChoiceRow, Toggle3, VolRow and SliderRow; CheckRow builds
        /// its own.
        /// </summary>
        static VisualElement Row(VisualElement parent)
        {
            var row = Widgets.Pill(null, 0f);
            Theme.Padding(row, 12, 14);
            row.style.marginBottom = 10;
            parent.Add(row);
            return row;
        }

        /// <summary>
        /// Icon and label ignore picking so presses pass to the row's interactive parts.
        /// </summary>
        static void Label(VisualElement row, string icon, string text)
        {
            var ic = Widgets.Text(icon, 16, Theme.Text, false);
            ic.pickingMode = PickingMode.Ignore;
            row.Add(ic);
            var lbl = Widgets.Text(text, 13, Theme.Text, true);
            lbl.style.marginLeft = 7;
            lbl.pickingMode = PickingMode.Ignore;
            row.Add(lbl);
        }

        // ---------- 선택지(세그먼트) 행 ----------
        // 'ChoiceRow' — 값 목록(value)과 표시 문자열(label)을 나눔. 현재값 버튼 강조.
        sealed class ChoiceRow
        {
            /// <summary>
            /// _opts and _btns are parallel: button i stands for option i.
            /// </summary>
            readonly (string label, int value)[] _opts;
            readonly Button[] _btns;
            readonly Action<int> _onPick;
            /// <summary>
            /// Starts at int.MinValue so the first Set always repaints, since no real option uses
            /// that value.
            /// </summary>
            int _cur = int.MinValue;

            public ChoiceRow(VisualElement parent, string icon, string text,
                (string, int)[] opts, Action<int> onPick)
            {
                _opts = opts; _onPick = onPick;
                _btns = new Button[opts.Length];

                var row = Row(parent);
                Label(row, icon, text);
                var grow = new VisualElement();
                grow.style.flexGrow = 1;
                grow.pickingMode = PickingMode.Ignore;
                row.Add(grow);

                var seg = new VisualElement();
                seg.style.flexDirection = FlexDirection.Row;
                seg.pickingMode = PickingMode.Ignore;
                row.Add(seg);
                for (int i = 0; i < opts.Length; i++)
                {
                    // Copies the loop index so each button's closure keeps its own index instead
                    // of sharing the loop variable.
                    int idx = i;
                    var b = new Button(() => Pick(idx)) { text = opts[i].Item1 };
                    b.style.marginLeft = 5;
                    b.style.marginRight = 0; b.style.marginTop = 0; b.style.marginBottom = 0;
                    b.style.paddingLeft = 10; b.style.paddingRight = 10;
                    b.style.paddingTop = 4; b.style.paddingBottom = 4;
                    b.style.fontSize = 12;
                    b.style.minWidth = 0;
                    Theme.Radius(b, 7);
                    seg.Add(b);
                    _btns[i] = b;
                }
            }

            /// <summary>
            /// Runs the callback first, so a callback that calls Sync has already set the row; the
            /// following Set then returns early when the value matches.
            /// </summary>
            void Pick(int idx)
            {
                _onPick?.Invoke(_opts[idx].value);
                Set(_opts[idx].value);
            }

            /// <summary>
            /// Returns early when the value is unchanged. A value matching no option leaves every
            /// button unselected.
            /// </summary>
            public void Set(int value)
            {
                if (_cur == value) return;
                _cur = value;
                for (int i = 0; i < _btns.Length; i++)
                {
                    bool on = _opts[i].value == value;
                    var b = _btns[i];
                    Widgets.Select(b, on);
                    b.style.color = on ? Theme.Accent : Theme.Text2;
                }
            }
        }

        // ---------- 스위치(ON/OFF) 행 ----------
        // 'Toggle3' — 트랙(ON 강조) + 노브. 탭으로 전환.
        sealed class Toggle3
        {
            /// <summary>
            /// _v mirrors the last Set value; a tap sends its inverse to the callback.
            /// </summary>
            readonly VisualElement _sw, _knob;
            readonly Label _on, _off;
            bool _v;

            /// <summary>
            /// Only the track takes pointer input; labels and knob ignore picking so every press
            /// lands on the track.
            /// </summary>
            public Toggle3(VisualElement parent, string icon, string text, Action<bool> onChange)
            {
                var row = Row(parent);
                Label(row, icon, text);
                var grow = new VisualElement();
                grow.style.flexGrow = 1;
                grow.pickingMode = PickingMode.Ignore;
                row.Add(grow);

                _sw = new VisualElement();
                _sw.style.width = 52; _sw.style.height = 28;
                Theme.Solid(_sw, Theme.CellBg);
                Widgets.AttachHover(_sw, null, false);
                // Only the primary button toggles, and stopping propagation keeps the press from
                // reaching the scrim handler.
                _sw.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button == 0) { onChange?.Invoke(!_v); e.StopPropagation(); }
                }, TrickleDown.NoTrickleDown);
                row.Add(_sw);

                _on = Widgets.Text("ON", 9, Theme.Accent, true);
                _on.style.position = Position.Absolute;
                _on.style.left = 7;
                _on.style.top = 8;
                _on.pickingMode = PickingMode.Ignore;
                _sw.Add(_on);
                _off = Widgets.Text("OFF", 9, Theme.Muted, true);
                _off.style.position = Position.Absolute;
                _off.style.right = 7;
                _off.style.top = 8;
                _off.pickingMode = PickingMode.Ignore;
                _sw.Add(_off);
                _knob = new VisualElement();
                _knob.style.position = Position.Absolute;
                _knob.style.top = 3;
                _knob.style.width = 22; _knob.style.height = 20;
                Theme.Radius(_knob, 5);
                _knob.pickingMode = PickingMode.Ignore;
                _sw.Add(_knob);
            }

            /// <summary>
            /// Moves the knob and cross-fades the ON/OFF labels without animation.
            /// </summary>
            public void Set(bool on)
            {
                _v = on;
                _sw.style.backgroundColor = on ? Theme.AccentBg : Theme.CellBg;
                Theme.BorderColor(_sw, on ? Theme.Accent : Theme.Line);
                // 27 is the track width 52 minus the knob width 22 minus a 3px inset, mirroring
                // the 3px left inset when off.
                _knob.style.left = on ? 27 : 3;
                _knob.style.backgroundColor = on ? Theme.Accent : Theme.Muted;
                _on.style.opacity = on ? 1f : 0f;
                _off.style.opacity = on ? 0f : 1f;
            }
        }

        // ---------- 볼륨(0~100) 슬라이더 행 ----------
        sealed class VolRow
        {
            readonly Slider _sl;
            readonly Label _num;
            readonly Action<float> _onChange;
            /// <summary>
            /// Set raises this while writing to the slider, so the value callback does not send the
            /// value back to Settings.
            /// </summary>
            bool _muteEvents;
            /// <summary>
            /// Caches the shown percent so the label text is rebuilt only when it changes; -1
            /// forces the first write.
            /// </summary>
            int _lastPct = -1;

            public VolRow(VisualElement parent, string icon, string text, Action<float> onChange)
            {
                _onChange = onChange;
                var row = Row(parent);
                Label(row, icon, text);

                // The slider runs 0–100 internally while callers deal in 0–1.
                _sl = new Slider(0f, 100f, SliderDirection.Horizontal, 0f);
                _sl.style.flexGrow = 1;
                _sl.style.marginLeft = 10; _sl.style.marginRight = 10;
                _sl.style.marginTop = 0; _sl.style.marginBottom = 0;
                StyleSlider(_sl);
                // A drag to 50 sends 0.5 to the callback and shows the rounded 50%.
                _sl.RegisterValueChangedCallback(e =>
                {
                    if (_muteEvents) return;
                    onChange?.Invoke(e.newValue / 100f);
                    Num(MathJs.RoundI(e.newValue));
                });
                row.Add(_sl);

                _num = Widgets.Text("", 12, Theme.Accent, true);
                _num.style.width = 34;
                _num.style.unityTextAlign = TextAnchor.MiddleRight;
                _num.pickingMode = PickingMode.Ignore;
                row.Add(_num);
            }

            // v01: 0~1
            public void Set(float v01)
            {
                // Example: Set(0.5) gives pct 50, which both positions the slider and sets the
                // label.
                int pct = MathJs.RoundI(v01 * 100f);
                _muteEvents = true;
                _sl.SetValueWithoutNotify(pct);
                _muteEvents = false;
                Num(pct);
            }

            /// <summary>
            /// Skips work when the rounded percent matches the last shown one.
            /// </summary>
            void Num(int pct)
            {
                if (_lastPct == pct) return;
                _lastPct = pct;
                _num.text = NumStr.Of(pct) + "%";
            }

            // 기본 슬라이더 → 트랙 4px, 핸들은 원형 오렌지 노브.
            internal static void StyleSlider(Slider sl)
            {
                // Elements are looked up by Unity's built-in slider part names; each one that is
                // not found is skipped.
                var track = sl.Q("unity-tracker");
                if (track != null)
                {
                    track.style.height = 4;
                    track.style.backgroundColor = Theme.Line2;
                    Theme.BorderWidth(track, 0);
                    Theme.Radius(track, 2);
                }
                var fill = sl.Q("unity-dragger");
                if (fill != null)
                {
                    fill.style.width = 14; fill.style.height = 14;
                    fill.style.backgroundColor = Theme.Orange;
                    Theme.BorderWidth(fill, 0);
                    Theme.Radius(fill, 7);
                    // Half the 14px knob height, which centres the knob on the track.
                    fill.style.marginTop = -7; // 트랙 중앙
                }
                var border = sl.Q("unity-dragger-border");
                if (border != null) border.style.display = DisplayStyle.None;
                // 슬라이더 자체 라벨 숨김.
                var labels = sl.Q<Label>();
                // Hides only the first Label found, which is the slider's own label; rows draw
                // their own text.
                if (labels != null) labels.style.display = DisplayStyle.None;
            }
        }

        // 슬라이더 행 — 값에 따라 suffix 붙인 숫자 표시.
        sealed class SliderRow
        {
            /// <summary>
            /// Unlike VolRow, this row passes the raw slider value (in its min–max range) to the
            /// callback; callers do their own scaling.
            /// </summary>
            readonly Slider _sl;
            readonly Label _num;
            readonly string _suffix;
            readonly Action<float> _onChange;
            bool _mute;
            /// <summary>
            /// int.MinValue guarantees the first Num call writes the label.
            /// </summary>
            int _last = int.MinValue;

            public SliderRow(VisualElement parent, string icon, string text,
                float min, float max, string suffix, Action<float> onChange)
            {
                _suffix = suffix; _onChange = onChange;
                var row = Row(parent);
                Label(row, icon, text);
                // Min and max come from the caller, e.g. 50–100 for render scale.
                _sl = new Slider(min, max, SliderDirection.Horizontal, 0f);
                _sl.style.flexGrow = 1;
                _sl.style.marginLeft = 10; _sl.style.marginRight = 10;
                _sl.style.marginTop = 0; _sl.style.marginBottom = 0;
                VolRow.StyleSlider(_sl);
                // Same guard as VolRow: ignores changes made by Set.
                _sl.RegisterValueChangedCallback(e =>
                {
                    if (_mute) return;
                    onChange?.Invoke(e.newValue);
                    Num(MathJs.RoundI(e.newValue));
                });
                row.Add(_sl);
                _num = Widgets.Text("", 12, Theme.Accent, true);
                _num.style.width = 40;
                _num.style.unityTextAlign = TextAnchor.MiddleRight;
                _num.pickingMode = PickingMode.Ignore;
                row.Add(_num);
            }

            /// <summary>
            /// The slider keeps the exact value while the label shows it rounded, e.g. 80.4
            /// displays as 80 plus the suffix.
            /// </summary>
            public void Set(float v)
            {
                int n = MathJs.RoundI(v);
                _mute = true;
                _sl.SetValueWithoutNotify(v);
                _mute = false;
                Num(n);
            }

            /// <summary>
            /// Caches the shown integer so unchanged values don't rebuild the text.
            /// </summary>
            void Num(int n)
            {
                if (_last == n) return;
                _last = n;
                _num.text = NumStr.Of(n) + _suffix;
            }
        }

        // ---------- 체크 행(행 전체 탭 가능) ----------
        sealed class CheckRow
        {
            /// <summary>
            /// The whole pill row is the hit target; _v holds the last Set value so a tap can send
            /// its inverse.
            /// </summary>
            readonly VisualElement _box;
            readonly Label _mark;
            bool _v;

            public CheckRow(VisualElement parent, string text, Action<bool> onChange)
            {
                var row = Widgets.Pill(null, 0f);
                Theme.Padding(row, 11, 14);
                row.style.marginBottom = 10;
                Widgets.AttachHover(row, Theme.RowBgHover);
                // Primary-button presses only; propagation stops so the scrim does not see the
                // press.
                row.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button == 0) { onChange?.Invoke(!_v); e.StopPropagation(); }
                }, TrickleDown.NoTrickleDown);
                parent.Add(row);

                _box = new VisualElement();
                _box.style.width = 20; _box.style.height = 20;
                _box.style.alignItems = Align.Center;
                _box.style.justifyContent = Justify.Center;
                Theme.Solid(_box, Theme.CellBg);
                Theme.BorderColor(_box, Theme.Line2);
                // Box, mark and label ignore picking so presses anywhere in the row reach the
                // row's handler.
                _box.pickingMode = PickingMode.Ignore;
                row.Add(_box);
                _mark = Widgets.Text("", 13, Theme.Accent, true);
                _mark.pickingMode = PickingMode.Ignore;
                _box.Add(_mark);
                var lbl = Widgets.Text(text, 13, Theme.Text, true);
                lbl.style.marginLeft = 10;
                lbl.pickingMode = PickingMode.Ignore;
                row.Add(lbl);
            }

            /// <summary>
            /// Only redraws; the callback is not called here, so Sync can use it without loops.
            /// </summary>
            public void Set(bool on)
            {
                _v = on;
                _box.style.backgroundColor = on ? Theme.AccentBg : Theme.CellBg;
                Theme.BorderColor(_box, on ? Theme.Accent : Theme.Line2);
                _mark.text = on ? "✓" : "";
            }
        }
    }
}
