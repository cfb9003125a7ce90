/*
 * Builds a labelled row with two buttons that act as a binary choice, keeping the pick as 0 or 1
 * in a float. A click goes through Pick, which stores the value, repaints both buttons and then
 * calls the change callback. Set reuses Pick with the mute flag raised, so a sync from outside
 * repaints the buttons without calling back.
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
    /// A two-up toggle: the left option is 0, the right option is 1.
    /// </summary>
    public sealed class CharCreateChoiceRow
    {
        readonly Button _a;
        readonly Button _b;
        readonly Action<float> _onChange;
        /// <summary>
        /// Starts at 0, so the left button shows as chosen until something is picked.
        /// </summary>
        float _v;
        bool  _mute;

        public readonly VisualElement Root;
        public float Value01 => _v;

        public CharCreateChoiceRow(string label, string left, string right, Action<float> onChange)
        {
            _onChange = onChange;

            Root = Widgets.Pill();
            Theme.Padding(Root, 6, 12);
            Root.style.marginBottom = 5;

            var l = Widgets.Text(label, 12, Col.Text, bold: true);
            l.style.width      = 46;
            l.pickingMode      = PickingMode.Ignore;
            Root.Add(l);

            _a = Make(left,  0f);
            _b = Make(right, 1f);
            Root.Add(_a);
            Root.Add(_b);
            // Paints once at construction so the starting state is visible: with _v still 0 the
            // left button is lit.
            Paint();
        }

        Button Make(string text, float v)
        {
            var b = Widgets.Button(text, () => Pick(v));
            Theme.Padding(b, 5, 14);
            b.style.fontSize     = 12;
            b.style.marginRight   = 6;
            b.style.flexGrow       = 1f;
            return b;
        }

        void Pick(float v)
        {
            _v = v;
            Paint();
            // Fires even when the same button is clicked again, since Pick does not compare with
            // the old value.
            if (!_mute) _onChange?.Invoke(_v);
        }

        void Paint()
        {
            // Values at or above 0.5 light the right button, e.g. 0.7 gives right and 0.49 gives
            // left.
            bool bIsB = _v >= 0.5f;
            Tint(_a, !bIsB);
            Tint(_b, bIsB);
        }

        static void Tint(Button b, bool on)
        {
            b.style.color = on ? Theme.Gold : Theme.Muted;
            Theme.BorderColor(b, on ? Theme.Gold : Theme.Line);
            b.style.backgroundColor = on ? Theme.RowBgHover : Theme.RowBg;
        }

        public void Set(float v01)
        {
            _mute = true;
            // Snaps any input to an end value, e.g. 0.3 becomes 0 and 0.5 becomes 1, and the mute
            // flag keeps Pick from invoking the callback.
            Pick(v01 >= 0.5f ? 1f : 0f);
            _mute = false;
        }
    }
}
