/*
 * Wraps a horizontal Unity slider running 0..100 as a labelled row with end captions and a percent
 * readout. Callers read and write 0..1: Value01 divides by 100 and Set multiplies by 100 after
 * clamping. Dragging raises the slider's value-changed callback, which refreshes the readout and
 * passes the new value on. Set updates slider and readout without invoking the callback.
 */
using System;
using RoguePalette = FenleZo.UI.Theme;
using UnityEngine;
using UnityEngine.UIElements;
using Col = FenleZo.UI.Theme;
using Rf = FenleZo.UI.Theme;
using Widgets = FenleZo.UI.Widgets;

namespace FenleZo.UI
{
    /// <summary>
    /// A shape slot — a single slider.
    /// Value is 0..1 outside; the UI shows 0..100 (a slider with range 0..100).
    /// </summary>
    public sealed class CharCreateShapeRow
    {
        readonly Slider _sl;
        readonly Label  _num;
        readonly Action<float> _onChange;
        bool _mute;
        /// <summary>
        /// Starts at int.MinValue so the first Num call always writes text. Until Set or a drag
        /// happens, the readout stays empty.
        /// </summary>
        int  _lastPct = int.MinValue;

        public readonly VisualElement Root;

        /// <summary>
        /// Example: a slider at 37 reads as 0.37.
        /// </summary>
        public float Value01 => _sl.value / 100f;

        public CharCreateShapeRow(string label, string left, string right, Action<float> onChange)
        {
            _onChange = onChange;

            Root = Widgets.Pill();
            Theme.Padding(Root, 6, 12);
            Root.style.marginBottom = 5;

            var l = Widgets.Text(label, 12, Col.Text, bold: true);
            l.style.width      = 46;
            l.pickingMode      = PickingMode.Ignore;
            Root.Add(l);

            var lL = Widgets.Text(left, 10, Col.Muted2, bold: false);
            lL.style.width = 34;
            lL.style.unityTextAlign = TextAnchor.MiddleRight;
            lL.pickingMode = PickingMode.Ignore;
            Root.Add(lL);

            // Range 0..100, starting at 0.
            _sl = new Slider(0f, 100f, SliderDirection.Horizontal, 0f);
            _sl.style.flexGrow    = 1f;
            _sl.style.marginLeft  = 8;
            _sl.style.marginRight = 8;
            _sl.style.marginTop    = 0;
            _sl.style.marginBottom = 0;
            StyleSlider(_sl);
            _sl.RegisterValueChangedCallback(e =>
            {
                // The readout is refreshed before the mute check. The callback gets the unrounded
                // value, e.g. 37.4 passes 0.374 while the readout shows 37%.
                Num(Mathf.RoundToInt(e.newValue));
                if (_mute) return;
                _onChange?.Invoke(e.newValue / 100f);
            });
            Root.Add(_sl);

            var lR = Widgets.Text(right, 10, Col.Muted2, bold: false);
            lR.style.width = 34;
            lR.pickingMode = PickingMode.Ignore;
            Root.Add(lR);

            _num = Widgets.Text("", 12, Col.Gold, bold: true);
            _num.style.width = 32;
            _num.style.unityTextAlign = TextAnchor.MiddleRight;
            _num.pickingMode = PickingMode.Ignore;
            Root.Add(_num);
        }

        public void Set(float v01)
        {
            // Example: 0.456 gives 45.6 and rounds to 46, and 1.3 clamps to 100. Mathf.RoundToInt
            // rounds halves to even, so 0.125 gives 12.
            int pct = Mathf.RoundToInt(Mathf.Clamp01(v01) * 100f);
            _mute = true;
            // SetValueWithoutNotify does not raise the value-changed callback, so the readout is
            // refreshed with an explicit Num call below.
            _sl.SetValueWithoutNotify(pct);
            _mute = false;
            Num(pct);
        }

        void Num(int pct)
        {
            // Skips rewriting the label when the rounded percent is unchanged, which is common
            // while dragging.
            if (_lastPct == pct) return;
            _lastPct = pct;
            _num.text = NumStr.Of(pct) + "%"; // 30 -> "30%"
        }

        // -- style the Unity slider -------------------------------------------

        public static void StyleSlider(Slider sl)
        {
            var tracker = sl.Q("unity-tracker");
            if (tracker != null)
            {
                tracker.style.height           = 4;
                tracker.style.backgroundColor  = RoguePalette.Rgba(255, 255, 255, 0.14f);
                Theme.BorderWidth(tracker, 0);
                Theme.Radius(tracker, 2);
            }
            var drag = sl.Q("unity-dragger");
            if (drag != null)
            {
                drag.style.width = 14;
                drag.style.height = 14;
                drag.style.backgroundColor = Theme.Orange;
                Theme.BorderWidth(drag, 0);
                Theme.Radius(drag, 7);
                // Pulls the 14-unit dragger up by half its height.
                drag.style.marginTop = -7;
            }
            var dragBorder = sl.Q("unity-dragger-border");
            if (dragBorder != null) dragBorder.style.display = DisplayStyle.None;
            var lab = sl.Q<Label>();
            // Hides the first Label inside the slider, since the row draws its own label.
            if (lab != null) lab.style.display = DisplayStyle.None;
        }
    }
}
