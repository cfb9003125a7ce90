/*
 * A column of up to eight slots listing the sim's caught animals. Each slot shows an icon, a
 * countdown in seconds and a bar measuring time left against a 60-second scale. Build creates
 * every slot once. Tick shows or hides slots only when the visible count changes, and rewrites a
 * slot's icon or time only when its cached species or whole second differs. Clicking a slot asks
 * the sim to release the animal at that slot's index, raises OnChange on success and resets the
 * cached count so the next tick redoes the layout.
 */
using System;
using System.Collections.Generic;
using FenleZo.Sim;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    public sealed class CaughtTrayPanel : UIPanel
    {
        /// <summary>
        /// Only the first MAX caught animals are shown; with more than that, the header reads
        /// MAX/MAX.
        /// </summary>
        const int MAX = 8;
        const float HOLD_SEC = 60f;

        public Action OnChange;

        Label _head;
        /// <summary>
        /// Count shown at the last layout; -1 forces the next tick to lay out again.
        /// </summary>
        int _lastCount = -1;

        sealed class Slot
        {
            public VisualElement E;
            public VisualElement Bar;
            public Label Emoji;
            public Label Time;
            /// <summary>
            /// Index into sim.Caught that this slot releases, or -1 while the slot is hidden, so
            /// clicks do nothing.
            /// </summary>
            public int Index = -1;
            /// <summary>
            /// Cached values let Tick skip rewriting unchanged text. LastSec starts below any
            /// possible second, so the first tick always writes the time.
            /// </summary>
            public AnimalSpecies LastSp = (AnimalSpecies)(-1);
            public int LastSec = int.MinValue;
        }

        readonly List<Slot> _slots = new List<Slot>(MAX);

        public override int Z => 41;

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "caught-tray" };
            Theme.Abs(Root, 10f, 64f, float.NaN, float.NaN);
            Root.style.flexDirection = FlexDirection.Column;
            Root.style.display = DisplayStyle.None;

            _head = Widgets.Text("", 11, Theme.Accent, true);
            _head.style.marginBottom = 6f;
            Root.Add(_head);

            for (int i = 0; i < MAX; i++)
            {
                Slot s = new Slot();
                s.E = new VisualElement();
                s.E.style.width = 44f;
                s.E.style.height = 44f;
                s.E.style.marginBottom = 6f;
                s.E.style.alignItems = Align.Center;
                s.E.style.justifyContent = Justify.Center;
                s.E.style.overflow = Overflow.Hidden;
                Theme.Solid(s.E, Theme.CellBg);
                Widgets.AccentEdge(s.E, null);
                Widgets.AttachHover(s.E, null);

                s.Bar = new VisualElement();
                s.Bar.style.position = Position.Absolute;
                s.Bar.style.top = 0f;
                s.Bar.style.left = 0f;
                s.Bar.style.height = 3f;
                s.Bar.style.backgroundColor = Theme.Accent;
                s.Bar.pickingMode = PickingMode.Ignore;
                s.E.Add(s.Bar);

                s.Emoji = Widgets.Text("", 22, Theme.Text);
                s.Emoji.pickingMode = PickingMode.Ignore;
                s.E.Add(s.Emoji);

                s.Time = Widgets.Text("", 10, Theme.White, true);
                s.Time.style.position = Position.Absolute;
                s.Time.style.left = 0f;
                s.Time.style.right = 0f;
                s.Time.style.bottom = 0f;
                s.Time.style.unityTextAlign = TextAnchor.MiddleCenter;
                s.Time.style.backgroundColor = Theme.Rgba(0, 0, 0, 0.55f);
                s.Time.pickingMode = PickingMode.Ignore;
                s.E.Add(s.Time);

                Slot cap = s;
                s.E.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Only the primary button acts, and only on a slot that is currently bound to
                    // an index.
                    if (e.button != 0 || cap.Index < 0) return;
                    AudioService.PlayUi(UiSfx.Click);
                    var sim = SimBridge.Sim;
                    if (sim != null && sim.ReleaseCaught(cap.Index))
                        OnChange?.Invoke();
                    // This is reset even when the release fails, so the header and slot indices
                    // are rebuilt from the list on the next tick.
                    _lastCount = -1;
                    e.StopPropagation();
                });
                s.E.style.display = DisplayStyle.None;
                Root.Add(s.E);
                _slots.Add(s);
            }

            parent.Add(Root);
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (sim == null) return;
            List<CaughtAnimal> c = sim.Caught;
            int n = Mathf.Min(c.Count, MAX);

            // With nothing caught, the tray hides once and every slot is unbound; later empty
            // ticks do nothing.
            if (n == 0)
            {
                if (_lastCount != 0)
                {
                    _lastCount = 0;
                    Root.style.display = DisplayStyle.None;
                    for (int i = 0; i < _slots.Count; i++)
                    {
                        _slots[i].E.style.display = DisplayStyle.None;
                        _slots[i].Index = -1;
                    }
                }
                return;
            }
            // Layout runs only when the count changes, and slot i binds to list index i.
            if (_lastCount != n)
            {
                _lastCount = n;
                Root.style.display = DisplayStyle.Flex;
                _head.text = "포획 " + NumStr.Of(n) + "/" + MAX;
                for (int s = 0; s < _slots.Count; s++)
                {
                    bool have = s < n;
                    _slots[s].E.style.display = have ? DisplayStyle.Flex : DisplayStyle.None;
                    _slots[s].Index = have ? s : -1;
                }
            }

            for (int s = 0; s < n; s++)
            {
                Slot slot = _slots[s];
                CaughtAnimal a = c[s];
                // Slots are bound by position, so when the list shifts, a slot's species can
                // change, and its icon and tooltip are refreshed here.
                if (slot.LastSp != a.Species)
                {
                    slot.LastSp = a.Species;
                    slot.Emoji.text = SpeciesEmoji.MAP.TryGetValue(a.Species, out string em) ? em : "";
                    slot.E.tooltip = (Animals.ANIMAL_DEFS.TryGetValue(a.Species, out AnimalDef d) ? d.Name : "동물") + " · 클릭=꺼내기(방출)";
                }
                // T is rounded up to whole seconds, and the bar is T as a percentage of HOLD_SEC,
                // clamped to 0..100. Both refresh only when the second changes. Example: T 12.3
                // shows 13s with a 20.5% bar, T 90 gives a full bar, and a negative T shows 0s
                // with an empty bar.
                int sec = Mathf.CeilToInt(Mathf.Max(0f, a.T));
                if (slot.LastSec != sec)
                {
                    slot.LastSec = sec;
                    slot.Time.text = NumStr.Of(sec) + "s";
                    float pct = Mathf.Max(0f, Mathf.Min(100f, a.T / HOLD_SEC * 100f));
                    slot.Bar.style.width = Length.Percent(pct);
                }
            }
        }
    }
}
