/*
 * Builds a labelled row of colour tiles for one material slot, where one tile at a time can be
 * selected. Each tile's background is its option's swatch colour, and ids sit in a parallel array
 * with the same indexes. Pointer handlers track hover, show a name tip and select on a primary
 * press. SetSelectedIndex updates _sel and repaints only the old and new tiles. The pick callback
 * runs only on a real change, or from SetSelected when asked to notify. Unlike the part grid,
 * there is no extra tile with id 0.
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
    /// A material slot: a flat row of colour swatches in a single pick-group.
    /// </summary>
    public sealed class CharCreateSwatchRow
    {
        const float SW = 24f;
        public readonly string Key;
        public readonly VisualElement Root;
        readonly VisualElement[] _cells;
        readonly ulong[] _ids;
        readonly Action<string, ulong> _onPick;

        /// <summary>
        /// Returns 0 while nothing is selected, which also happens if an option's own id is 0.
        /// </summary>
        public ulong Selected => _sel < 0 ? 0UL : _ids[_sel];
        int _sel = -1;
        int _hover = -1;

        public CharCreateSwatchRow(CharCreateMaterialSlot slot, Action<string, ulong> onPick)
        {
            Key     = slot.Key;
            _onPick = onPick;

            var opts = slot.Options ?? Array.Empty<CharCreateMaterialOption>();

            Root = Widgets.Pill();
            Theme.Padding(Root, 7, 12);
            Root.style.marginBottom = 5;

            // Falls back to the key only when the label is null; an empty label shows as empty
            // text.
            var label = Widgets.Text(slot.Label ?? slot.Key, 12, Col.Muted, bold: true);
            label.style.width      = 62;
            label.pickingMode      = PickingMode.Ignore;
            Root.Add(label);

            // With no options the row holds only its label, and selection calls leave _sel at -1.
            _cells = new VisualElement[opts.Length];
            _ids   = new ulong[opts.Length];

            for (int i = 0; i < opts.Length; i++)
            {
                var o = opts[i];
                _ids[i] = o.Id;

                var cell = new VisualElement();
                cell.style.width     = SW;
                cell.style.height    = SW;
                cell.style.marginLeft = 5;
                // The tile itself is the colour, with a border for picking.
                cell.style.backgroundColor = o.Swatch;
                Theme.Radius(cell, 6f);
                Theme.Border(cell, Rf.Line, 1);

                // Copies the loop variable so each closure keeps its own tile index.
                int idx = i;
                // Tooltip text falls back to the slot label and then the key when the option name
                // is null or empty.
                string nm = string.IsNullOrEmpty(o.Name) ? (slot.Label ?? slot.Key) : o.Name;
                cell.RegisterCallback<PointerEnterEvent>(e =>
                {
                    _hover = idx;
                    Paint(idx);
                    Tip.Show(nm, e.position);
                });
                cell.RegisterCallback<PointerMoveEvent>(e =>
                {
                    if (Tip.I != null && Tip.I.Visible) Tip.I.Move(e.position);
                });
                cell.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    // Clears hover only if it still points at this tile, so a late leave does not
                    // undo another tile's hover.
                    if (_hover == idx) _hover = -1;
                    Paint(idx);
                    Tip.Hide();
                });
                cell.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Only the primary button selects. Stopping propagation keeps ancestors from
                    // handling the same press.
                    if (e.button != 0) return;
                    e.StopPropagation();
                    // Clicking the already selected tile changes nothing, so no callback runs.
                    if (SetSelectedIndex(idx)) _onPick?.Invoke(Key, _ids[idx]);
                });

                _cells[i] = cell;
                Root.Add(cell);
                Paint(i);
            }
        }

        public bool SetSelected(ulong id, bool notify)
        {
            for (int i = 0; i < _ids.Length; i++)
            {
                if (_ids[i] != id) continue;
                bool changed = SetSelectedIndex(i);
                // Returns true whenever the id exists, even if it was already selected. With
                // duplicate ids the first one wins.
                if (changed && notify) _onPick?.Invoke(Key, id);
                return true;
            }
            return false;
        }

        public void SelectFirstSilently()
        {
            // Selects without calling back; it does nothing when the slot has no options.
            if (_cells.Length > 0) SetSelectedIndex(0);
        }

        bool SetSelectedIndex(int i)
        {
            // Rejects indexes out of range and reselection, so the callers' notify step is skipped
            // in those cases.
            if (i < 0 || i >= _cells.Length || _sel == i) return false;
            int old = _sel;
            _sel = i;
            if (old >= 0) Paint(old);
            Paint(i);
            return true;
        }

        /// <summary>
        /// Repaints only border and lift, since the background has to stay the swatch colour.
        /// </summary>
        void Paint(int i)
        {
            var   c    = _cells[i];
            bool  sel  = _sel == i;
            bool  hov  = _hover == i;

            Theme.BorderWidth(c, (hov || sel) ? 1f : 1f);
            // Hover takes precedence over selection for the border colour.
            Theme.BorderColor(c, hov ? Theme.White : sel ? Theme.Gold : Theme.Line);
            c.style.translate = hov ? new Translate(0, -1) : new Translate(0, 0);
        }
    }
}
