/*
 * Builds the styled UI Toolkit pieces that the menu screens are assembled from, with colors taken
 * from the shared Theme. Static factory methods return ready-styled labels, text fields, scroll
 * lists and borderless text buttons, and small helper methods attach behavior such as the click
 * sound, a busy state and Enter-to-submit. Four small classes each own a root element plus any
 * state it needs: a segmented picker that repaints its buttons from a selected key, a slider row
 * that reports a 0–1 value, a save-world card with a separate delete button, and a spinner whose
 * rotation runs on the element's scheduler between Start and Stop. Callers add each returned
 * element or Root to their own tree.
 */
using System;
using FenleZo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    // ------------------------------------------------------------------ //
    //  MENU_SCREENS.md / MENU_THEME.md 의 재사용 부품.
    // ------------------------------------------------------------------ //
    public static class MenuStyle
    {
        /// <summary>
        /// Chooses the size and color pair that Item applies: Go and Normal both use 26px text with
        /// different colors, and Sub uses 17px text.
        /// </summary>
        public enum ItemKind { Normal, Go, Sub }

        public const float COL_W = 360f;
        /// <summary>
        /// Used as the top, left and right inset of BigTitle, so the title sits that far in from
        /// the parent's edges.
        /// </summary>
        public const float PAD = 56;

        // ---------- 타이포 ----------
        public static readonly Color TitleCol = Theme.Rgb(0xEEF3F8);
        public static readonly Color ItemCol = Theme.Rgb(0xDBE3EC, 0.86f);
        // hover 는 순백.
        public static readonly Color ItemHover = Color.white;
        public static readonly Color SubCol = Theme.Rgb(0x9AA6B4, 0.78f);
        public static readonly Color SubHover = Theme.Rgb(0xE6ECF2);
        public static readonly Color GoCol = Theme.Accent;
        public static readonly Color GoHover = Theme.Rgb(0xFFB463);
        public static readonly Color ErrCol = Theme.Warn;

        // ---------- 배경 / 카드 ----------
        public static readonly Color Scrim = Theme.Rgba(4, 7, 11, 0.42f);
        public static readonly Color CardBg = Theme.PanelBg;
        public static readonly Color FieldBg = Theme.CellBg;
        public static readonly Color VerCol = Theme.Rgb(0xCFD6E4, 0.5f);

        /// <summary>
        /// Absolutely positioned and right-aligned, so it overlays the screen's top edge without
        /// taking part in the flex layout. PickingMode.Ignore lets pointer events pass through to
        /// whatever lies underneath.
        /// </summary>
        public static Label BigTitle(string text) => new Label(text)
        {
            style =
            {
                position = Position.Absolute,
                top = PAD, left = PAD, right = PAD,
                unityTextAlign = TextAnchor.UpperRight,
                fontSize = 74,
                letterSpacing = 2,
                color = TitleCol
            },
            pickingMode = PickingMode.Ignore
        };

        public static Label Head(string text) => new Label(text)
        {
            style =
            {
                fontSize = 32, unityFontStyleAndWeight = FontStyle.Bold,
                letterSpacing = 1, color = Color.white, marginBottom = 14
            },
            pickingMode = PickingMode.Ignore
        };

        public static Label FieldLabel(string text) => new Label(text)
        {
            style =
            {
                fontSize = 13, unityFontStyleAndWeight = FontStyle.Bold,
                color = Theme.Text2, marginTop = 12, marginBottom = 6, letterSpacing = 0.5f
            },
            pickingMode = PickingMode.Ignore
        };

        public static Label Hint(string text) => new Label(text)
        {
            style =
            {
                fontSize = 11, color = Theme.Muted,
                whiteSpace = WhiteSpace.Normal, marginBottom = 6
            },
            pickingMode = PickingMode.Ignore
        };

        /// <summary>
        /// minHeight 18 keeps the line's height even when the text is empty, so filling in an error
        /// later does not push the elements below it down.
        /// </summary>
        public static Label Err(string text = "") => new Label(text)
        {
            style =
            {
                fontSize = 13, color = ErrCol,
                minHeight = 18, whiteSpace = WhiteSpace.Normal,
                marginTop = 2, marginBottom = 2
            },
            pickingMode = PickingMode.Ignore
        };

        public static Label Note(string text) => new Label(text)
        {
            style =
            {
                fontSize = 17, unityFontStyleAndWeight = FontStyle.Bold,
                color = Theme.Rgb(0xDBE3EC, 0.7f), whiteSpace = WhiteSpace.Normal,
                marginTop = 4, marginBottom = 4
            },
            pickingMode = PickingMode.Ignore
        };

        // 테두리·배경이 없는 단순 글자 버튼.
        public static Button Item(string text, ItemKind kind, Action onClick)
        {
            // Any Action that is added here plays the click sound first and then runs the caller's
            // handler. With a null onClick, nothing is added, so the button is silent.
            var b = new Button { text = text };
            if (onClick != null) b.clicked += () => { Click(); onClick(); };

            // Clearing the background, border, radius and margin removes the default button look,
            // so only the colored text is left.
            b.style.backgroundColor = Color.clear;
            b.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            Theme.BorderWidth(b, 0f);
            Theme.Radius(b, 0f);
            Theme.Margin(b, 0, 0, 0, 0);
            Theme.Padding(b, 5, 2);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            // FlexStart keeps the button only as wide as its text, so the hover area and the
            // sideways nudge stay limited to the label.
            b.style.alignSelf = Align.FlexStart;
            b.style.letterSpacing = 1;
            b.style.unityFontStyleAndWeight = FontStyle.Bold;

            Color idle, hover;
            switch (kind)
            {
                case ItemKind.Go:
                    b.style.fontSize = 26;
                    idle = GoCol; hover = GoHover;
                    break;
                case ItemKind.Sub:
                    b.style.fontSize = 17;
                    idle = SubCol; hover = SubHover;
                    break;
                default:
                    b.style.fontSize = 26;
                    idle = ItemCol; hover = ItemHover;
                    break;
            }
            b.style.color = idle;

            b.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Checks only the button's own enabled flag. A button disabled through SetBusy
                // gets no hover color or shift, but a button under a disabled ancestor still does.
                if (!b.enabledSelf) return;
                b.style.color = hover;
                // Moves the text 6px to the right on hover. The leave handler below resets both
                // color and offset without checking the enabled flag, so a button never stays
                // shifted.
                b.style.translate = new Translate(6, 0);
            });
            b.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                b.style.color = idle;
                b.style.translate = new Translate(0, 0);
            });

            return b;
        }

        public static void Click() => Audio.AudioService.PlayUi(Audio.UiSfx.Click);

        /// <summary>
        /// Dims an element to half opacity and disables it while busy, then restores full opacity
        /// and enables it. A null element is ignored, so callers can pass optional elements.
        /// </summary>
        public static void SetBusy(VisualElement e, bool busy)
        {
            if (e == null) return;
            e.SetEnabled(!busy);
            e.style.opacity = busy ? 0.5f : 1f;
        }

        // ---------- 입력칸 ----------
        public static TextField Field(string placeholder, bool password = false, int maxLength = -1)
        {
            var f = new TextField();
            // Values of zero or less leave the field's default maximum length in place.
            if (maxLength > 0) f.maxLength = maxLength;
            if (password) { f.isPasswordField = true; f.maskChar = '*'; }

            f.style.width = Length.Percent(100);
            Theme.Margin(f, 4, 0, 4, 0);

            // The inner text-input child carries the visible box. If the lookup finds nothing, the
            // styling and the focus-color handlers below do nothing.
            var input = f.Q(TextField.textInputUssName);
            if (input != null)
            {
                input.style.backgroundColor = FieldBg;
                Theme.Radius(input, 0f);
                Theme.Border(input, Theme.Line2, 1f);
                Theme.Padding(input, 11, 12);
                input.style.color = Theme.Text;
                input.style.fontSize = 15;
                input.style.unityTextAlign = TextAnchor.MiddleLeft;
            }
            // The focus handlers sit on the TextField itself and recolor the inner input's border:
            // green while focused, back to Line2 on blur.
            f.RegisterCallback<FocusInEvent>(_ => { if (input != null) Theme.BorderColor(input, Theme.Green); });
            f.RegisterCallback<FocusOutEvent>(_ => { if (input != null) Theme.BorderColor(input, Theme.Line2); });

            // 빈 칸에 보이는 자리표시 글씨(포커스 중에도 유지)
            if (!string.IsNullOrEmpty(placeholder))
            {
                f.textEdition.placeholder = placeholder;
                f.textEdition.hidePlaceholderOnFocus = false;
            }
            return f;
        }

        // 폼은 Enter=확인 이 자연스러우므로 입력칸마다 같은 코드를 쓰지 않고 한 곳에서 건다.
        public static void OnEnter(VisualElement e, Action act)
        {
            if (e == null || act == null) return;
            e.RegisterCallback<KeyDownEvent>(ev =>
            {
                // Both the main Return key and the keypad Enter key trigger the action. Stopping
                // propagation keeps parent elements from handling the same key press as well.
                if (ev.keyCode != KeyCode.Return && ev.keyCode != KeyCode.KeypadEnter) return;
                ev.StopPropagation();
                act();
            });
        }

        /// <summary>
        /// Restyles the slider's tracker, dragger and dragger border, which are looked up by their
        /// USS element names. Any part that is not found is skipped.
        /// </summary>
        private static void StyleSlider(Slider s)
        {
            var track = s.Q("unity-tracker");
            if (track != null)
            {
                track.style.backgroundColor = Theme.Rgba(6, 8, 11, 0.9f);
                Theme.BorderWidth(track, 0f);
                Theme.Radius(track, 3f);
                track.style.height = 6;
            }
            var dragger = s.Q("unity-dragger");
            if (dragger != null)
            {
                dragger.style.backgroundColor = Theme.ScrollThumb;
                Theme.BorderWidth(dragger, 0f);
                Theme.Radius(dragger, 7f);
                dragger.style.width = 14;
                dragger.style.height = 14;
            }
            var border = s.Q("unity-dragger-border");
            // Hiding the dragger border leaves only the 14px round dragger visible.
            if (border != null) border.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// flexShrink 1 lets the list give up height when its parent column is short. The given
        /// maxHeight caps how tall it can grow.
        /// </summary>
        public static ScrollView List(float maxHeight)
        {
            var sv = ScrollStyle.Vertical(maxHeight);
            sv.style.width = Length.Percent(100);
            sv.style.flexShrink = 1;
            sv.style.marginBottom = 14;
            return sv;
        }

        // ---------- 세그먼트 선택기 ----------
        public readonly struct SegOption
        {
            public readonly string Key;
            public readonly string Label;
            public readonly string Sub;
            public SegOption(string key, string label, string sub) { Key = key; Label = label; Sub = sub; }
        }

        public static readonly Color SegBg = Theme.Rgba(12, 16, 21, 0.78f);

        /// <summary>
        /// Holds one key per option, with Value as the selected key. Select updates Value,
        /// repaints, and then calls OnChange. Setting the value through the constructor only
        /// paints, so the initial value never fires OnChange.
        /// </summary>
        public sealed class Segmented
        {
            public readonly VisualElement Root;
            public string Value { get; private set; }
            /// <summary>
            /// A public field that is assigned after construction. It is invoked only when Select
            /// changes Value.
            /// </summary>
            public Action<string> OnChange;
            private readonly SegOption[] _opts;
            private readonly Button[] _btns;

            public Segmented(SegOption[] opts, string value)
            {
                _opts = opts;
                Value = value;
                Root = new VisualElement();
                Root.style.flexDirection = FlexDirection.Row;
                Root.style.width = Length.Percent(100);

                _btns = new Button[opts.Length];
                for (var i = 0; i < opts.Length; i++)
                {
                    // Copies the loop index so that each click handler reads its own option's key
                    // instead of the final loop value.
                    var idx = i;
                    // The button's own text stays empty because the main and sub labels are added
                    // as children.
                    var b = new Button { text = string.Empty };
                    b.clicked += () => Select(_opts[idx].Key);
                    b.style.flexGrow = 1;
                    // flexGrow 1 with flexBasis 0 splits the row evenly. For example, three
                    // options each get about a third of the width minus the 6px gaps.
                    b.style.flexBasis = 0;
                    b.style.backgroundColor = SegBg;
                    b.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                    Theme.Border(b, Theme.Line, 1f);
                    Theme.Radius(b, 0f);
                    Theme.Padding(b, 9, 4);
                    Theme.Margin(b, 0, i == opts.Length - 1 ? 0 : 6, 0, 0); // 마지막 항목에 남는 오른쪽 거터 제거
                    b.style.flexDirection = FlexDirection.Column;
                    b.style.alignItems = Align.Center;
                    var mainLabel = new Label(opts[i].Label);
                    mainLabel.style.fontSize = 13;
                    mainLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                    mainLabel.pickingMode = PickingMode.Ignore;
                    b.Add(mainLabel);
                    var subLabel = new Label(opts[i].Sub);
                    subLabel.style.fontSize = 10;
                    subLabel.pickingMode = PickingMode.Ignore;
                    b.Add(subLabel);
                    _btns[i] = b;
                    Widgets.AttachHover(b);
                    Root.Add(b);
                }
                Paint();
            }

            public void Select(string key)
            {
                // Selecting the current key does nothing, so repeated clicks on the active option
                // do not fire OnChange.
                if (Value == key) return;
                Value = key;
                Paint();
                OnChange?.Invoke(key);
            }

            /// <summary>
            /// Highlights every button whose key equals Value. If Value matches no key, every
            /// button is drawn in its unselected colors.
            /// </summary>
            private void Paint()
            {
                for (var i = 0; i < _btns.Length; i++)
                {
                    var on = _opts[i].Key == Value;
                    var b = _btns[i];
                    Theme.BorderColor(b, on ? Theme.Accent : Theme.Line);
                    // Relies on the constructor's child order: child 0 is the main label and child
                    // 1 is the sub label.
                    if (b.childCount >= 1 && b[0] is Label l)
                        l.style.color = on ? Theme.Gold : Theme.Text2;
                    if (b.childCount >= 2 && b[1] is Label s)
                        s.style.color = on ? Theme.Gold : Theme.Muted2;
                }
            }
        }

        // ---------- 값 조절(라벨 + 슬라이더 + 퍼센트) ----------
        public sealed class SliderRow
        {
            public readonly VisualElement Root;
            private readonly Slider _slider;
            private readonly Label _val;

            /// <summary>
            /// value01 is expected in 0–1 and is shown as a 0–100 slider.
            /// </summary>
            public SliderRow(string key, float value01, Action<float> onChange)
            {
                Root = new VisualElement();
                Root.style.flexDirection = FlexDirection.Row;
                Root.style.alignItems = Align.Center;
                Root.style.width = Length.Percent(100);
                Theme.Margin(Root, 4, 0, 4, 0);

                var k = new Label(key);
                k.style.fontSize = 13; k.style.color = Theme.Text2;
                k.style.width = 66; k.style.flexShrink = 0;
                k.pickingMode = PickingMode.Ignore;
                Root.Add(k);

                // The starting value is rounded with MathJs.RoundI. Because the change callback is
                // registered after this assignment, the starting value does not call onChange.
                _slider = new Slider(0f, 100f) { value = MathJs.RoundI(value01 * 100f) };
                _slider.style.flexGrow = 1;
                Theme.Margin(_slider, 0, 8, 0, 0);
                StyleSlider(_slider);
                _slider.RegisterValueChangedCallback(ev =>
                {
                    // Converts the slider back to 0–1 and clamps it. For example, a slider at 73
                    // gives p = 0.73, the label shows "73%", and onChange receives 0.73.
                    var p = Mathf.Clamp01(ev.newValue / 100f);
                    // _val is assigned later in the constructor, and this handler only runs on
                    // later value changes, by which point _val exists.
                    _val.text = MathJs.RoundI(p * 100f) + "%";
                    onChange?.Invoke(p);
                });
                Root.Add(_slider);

                // The starting percentage uses the same rounding as the slider, so the label and
                // the slider agree from the start.
                _val = new Label(MathJs.RoundI(value01 * 100f) + "%");
                _val.style.fontSize = 12; _val.style.color = Theme.Gold;
                _val.style.width = 42; _val.style.flexShrink = 0;
                _val.style.unityTextAlign = TextAnchor.MiddleRight;
                _val.pickingMode = PickingMode.Ignore;
                Root.Add(_val);
            }
        }

        // ---------- 목록 카드 ----------
        public sealed class WorldCard
        {
            public readonly VisualElement Root;
            public readonly Button Delete;

            /// <summary>
            /// Builds a card with a top row (optional tag, name, days survived) and a bottom row
            /// (level, gold). An absolutely positioned delete button sits on the right.
            /// </summary>
            public WorldCard(string name, int level, int days, long gold, string tag,
                             Action onClick, Action onDelete)
            {
                Root = new VisualElement();
                Root.style.backgroundColor = CardBg;
                Theme.Border(Root, Theme.Line, 1f);
                Theme.Radius(Root, 0f);
                // 오른쪽 34px 은 삭제 버튼 자리다. 버튼과 글자가 겹치지 않도록 예약한다.
                Theme.Padding(Root, 9, 34, 9, 12);
                Root.style.marginBottom = 8;
                Root.style.flexShrink = 0;
                // The card reacts to clicks and gets the hover effect only when onClick is given.
                // The labels inside ignore picking, so clicks on them land on the card.
                if (onClick != null)
                {
                    Root.RegisterCallback<ClickEvent>(_ => onClick());
                    Widgets.AttachHover(Root);
                }

                var top = new VisualElement();
                top.style.flexDirection = FlexDirection.Row;
                top.style.alignItems = Align.FlexEnd;
                top.pickingMode = PickingMode.Ignore;
                Root.Add(top);

                // An empty or null tag adds no label, so the name moves to the start of the top
                // row.
                if (!string.IsNullOrEmpty(tag))
                {
                    var t = new Label(tag);
                    t.style.fontSize = 11; t.style.color = Theme.Green;
                    t.style.unityFontStyleAndWeight = FontStyle.Bold;
                    t.style.marginRight = 8;
                    t.pickingMode = PickingMode.Ignore;
                    top.Add(t);
                }

                var n = new Label(name);
                n.style.fontSize = 15; n.style.unityFontStyleAndWeight = FontStyle.Bold;
                n.style.color = Theme.Text;
                n.pickingMode = PickingMode.Ignore;
                top.Add(n);

                var lv = new Label($"생존 {days}일");
                lv.style.fontSize = 12; lv.style.color = Theme.Muted;
                lv.style.marginLeft = 10;
                lv.pickingMode = PickingMode.Ignore;
                top.Add(lv);

                var bottom = new VisualElement();
                bottom.style.flexDirection = FlexDirection.Row;
                bottom.style.alignItems = Align.Center;
                bottom.pickingMode = PickingMode.Ignore;
                Root.Add(bottom);

                var d = new Label($"Lv {level}");
                d.style.fontSize = 12; d.style.color = Theme.Gold;
                d.style.unityFontStyleAndWeight = FontStyle.Bold;
                d.pickingMode = PickingMode.Ignore;
                bottom.Add(d);

                var l = new Label($"·{gold}");
                l.style.fontSize = 12; l.style.color = Theme.Muted;
                l.style.marginLeft = 6;
                l.pickingMode = PickingMode.Ignore;
                bottom.Add(l);

                Delete = new Button { text = "✕" };
                Delete.tooltip = "삭제";
                // 카드 세로 가운데에 둔다.
                Delete.style.position = Position.Absolute;
                Delete.style.right = 6;
                Delete.style.top = Length.Percent(50);
                // Shifting up by 13px, half of the 26px height, puts the button's center at 50% of
                // the card's height.
                Delete.style.translate = new Translate(0, -13);
                Delete.style.width = 26; Delete.style.height = 26;
                Delete.style.backgroundColor = Color.clear;
                Delete.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                Theme.BorderWidth(Delete, 0f); Theme.Radius(Delete, 0f);
                Theme.Padding(Delete, 0, 0); Theme.Margin(Delete, 0, 0, 0, 0);
                Delete.style.color = Theme.Muted; Delete.style.fontSize = 14;
                // PointerDown 까지 멈춘다 — 카드 쪽으로 눌림이 번지지 않게 한다.
                if (onDelete != null)
                {
                    Delete.RegisterCallback<ClickEvent>(ev => ev.StopPropagation());
                    Delete.RegisterCallback<PointerDownEvent>(ev => ev.StopPropagation());
                    Delete.clicked += onDelete;
                }
                Delete.RegisterCallback<PointerEnterEvent>(_ =>
                {
                    // The hover highlight is added whether or not a delete handler exists.
                    Delete.style.backgroundColor = Theme.WithA(Theme.Warn, 0.22f);
                    Delete.style.color = Theme.WarnText;
                });
                Delete.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    Delete.style.backgroundColor = Color.clear;
                    Delete.style.color = Theme.Muted;
                });
                Root.Add(Delete);
            }
        }

        // ---------- 회전 스피너 ----------
        public sealed class Spinner
        {
            public readonly VisualElement Root;
            private IVisualElementScheduledItem _job;
            /// <summary>
            /// Kept across Stop and Start, so a restarted spinner continues from its last angle
            /// instead of snapping back to zero.
            /// </summary>
            private float _angle;

            public Spinner(float size = 46)
            {
                Root = new VisualElement();
                Root.style.width = size;
                Root.style.height = size;
                Root.pickingMode = PickingMode.Ignore;
                Root.generateVisualContent += Paint;
            }

            // 흰 반투명 원 위에 제목색 호(100도)를 그린다 — MENU_SCREENS.md
            private static void Paint(MeshGenerationContext ctx)
            {
                var r = ctx.visualElement.contentRect;
                // Skips drawing while the element is too small to hold a ring, for example before
                // layout has given it a size.
                if (r.width < 4 || r.height < 4) return;
                var c = new Vector2(r.width * 0.5f, r.height * 0.5f);
                // The 2px inset keeps the 3px stroke inside the bounds. For the default 46px size,
                // the radius is 23 - 2 = 21.
                var rad = Mathf.Min(r.width, r.height) * 0.5f - 2f;
                var p = ctx.painter2D;
                p.lineWidth = 3f;
                p.lineCap = LineCap.Round;

                p.strokeColor = new Color(1f, 1f, 1f, 0.16f);
                p.BeginPath();
                p.Arc(c, rad, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();

                p.strokeColor = TitleCol;
                p.BeginPath();
                // The arc runs from -90° to 10°, which is a 100° arc.
                p.Arc(c, rad, Angle.Degrees(-90f), Angle.Degrees(-90f + 100f));
                p.Stroke();
            }

            /// <summary>
            /// Calling Start again while the spinner is running does nothing, so only one job runs
            /// at a time. Each tick adds 12° every 16 ms, so one full turn takes 30 ticks, about
            /// 480 ms if the scheduler keeps that rate.
            /// </summary>
            public void Start()
            {
                if (_job != null) return;
                _job = Root.schedule.Execute(() =>
                {
                    // The modulo keeps the angle in 0–360. For example, 348 + 12 = 360 wraps to 0.
                    _angle = (_angle + 12f) % 360f;
                    Root.style.rotate = new Rotate(new Angle(_angle, AngleUnit.Degree));
                }).Every(16);
            }

            /// <summary>
            /// Pauses the scheduled job and drops it, so the next Start schedules a fresh job.
            /// Calling Stop while the spinner is not running does nothing.
            /// </summary>
            public void Stop()
            {
                if (_job == null) return;
                _job.Pause();
                _job = null;
            }
        }
    }
}
