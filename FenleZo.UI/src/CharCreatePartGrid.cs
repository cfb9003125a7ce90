/*
 * Shows a category's options as a wrapping grid of clickable cells, each with an icon and name or
 * the name alone. The cells and their ids are held in parallel arrays indexed the same way. When
 * the category allows none, index 0 is an extra cell with id 0. Pointer handlers on each cell
 * track hover and call SetSelectedIndex, which updates _sel and repaints only the cells that
 * changed. The pick callback runs only on a real change, or from SetSelected when asked to notify.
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
    /// Renders every option of a category as a centred icon-over-name cell in a
    /// wrapping flex row, in a single selectable pick-group (with an extra "없음"
    /// cell first when the category allows none).
    ///
    /// Pick + hover + tooltip is manual: one PointerDownEvent (stops propagation)
    /// and one hover state.
    /// </summary>
    public sealed class CharCreatePartGrid
    {
        public const float CELL = 74f;
        const float GAP = 6f;
        const float ICON = 44f;

        public readonly string Key;
        public readonly VisualElement Root;
        readonly VisualElement[] _cells;
        /// <summary>
        /// Parallel to _cells. With a none cell, _ids[0] is 0 and the option ids follow one place
        /// later.
        /// </summary>
        readonly ulong[] _ids;
        readonly Action<string, ulong> _onPick;

        /// <summary>
        /// Returns 0 both when nothing is selected and when the none cell is selected.
        /// </summary>
        public ulong Selected => _sel < 0 ? 0UL : _ids[_sel];
        /// <summary>
        /// -1 means no selection; _hover uses the same convention for no hovered cell.
        /// </summary>
        int _sel = -1;
        int _hover = -1;

        public CharCreatePartGrid(CharCreateCategory cat, Action<string, ulong> onPick)
        {
            Key     = cat.Key;
            _onPick = onPick;

            var opts = cat.Options ?? Array.Empty<CharCreateOption>();
            int noneCell = cat.AllowNone ? 1 : 0;
            // Example: 3 options with AllowNone gives n = 4, with cell 0 as the none cell and cell
            // i mapped to opts[i - 1].
            int n        = opts.Length + noneCell;

            Root = new VisualElement();
            Root.Add(Widgets.Section(string.IsNullOrEmpty(cat.Label) ? cat.Key : cat.Label));

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap      = Wrap.Wrap;
            row.style.marginBottom  = 4;
            Root.Add(row);

            _cells = new VisualElement[n];
            _ids   = new ulong[n];

            for (int i = 0; i < n; i++)
            {
                bool isNone = cat.AllowNone && i == 0;
                // o is null only for the none cell, so every later use of o is guarded by isNone.
                var  o      = isNone ? null : opts[i - noneCell];

                _ids[i] = isNone ? 0UL : o.Id;

                var cell = new VisualElement();
                cell.style.width         = CELL;
                cell.style.height        = CELL;
                cell.style.marginRight   = GAP;
                cell.style.marginBottom  = GAP;
                cell.style.alignItems    = Align.Center;
                cell.style.justifyContent = Justify.Center;
                cell.style.overflow      = Overflow.Hidden;
                Theme.Solid(cell, Theme.CellBg, 8f);

                // An option with a null or empty name is labelled "?".
                string name = isNone ? "없음" : (string.IsNullOrEmpty(o.Name) ? "?" : o.Name);

                if (!isNone && (o.Icon != null || o.IconTexture != null))
                {
                    var img = new Image();
                    // A sprite is used when present; the texture is used only when the sprite is
                    // null.
                    if (o.Icon != null) img.sprite  = o.Icon;
                    else                img.image   = o.IconTexture;
                    img.scaleMode = ScaleMode.ScaleToFit;
                    img.style.width  = ICON;
                    img.style.height = ICON;
                    // Icon and label ignore picking, so pointer events are handled by the cell's
                    // own callbacks.
                    img.pickingMode  = PickingMode.Ignore;
                    cell.Add(img);

                    var lab = Widgets.Text(name, 10, Col.Muted);
                    lab.style.marginTop     = 3;
                    lab.style.maxWidth      = CELL - 8;
                    lab.style.overflow      = Overflow.Hidden;
                    lab.style.unityTextAlign = TextAnchor.MiddleCenter;
                    lab.pickingMode         = PickingMode.Ignore;
                    cell.Add(lab);
                }
                else
                {
                    // No icon (or the 없음 cell): the name alone, centred.
                    var lab = Widgets.Text(name, 11, isNone ? Col.Muted : Col.Text2, bold: true);
                    lab.style.whiteSpace      = WhiteSpace.Normal;
                    lab.style.unityTextAlign  = TextAnchor.MiddleCenter;
                    Theme.Padding(lab, 2, 4);
                    lab.pickingMode = PickingMode.Ignore;
                    cell.Add(lab);
                }

                // Copies the loop variable so each closure keeps its own cell index.
                int idx = i;
                cell.RegisterCallback<PointerEnterEvent>(e =>
                {
                    _hover = idx;
                    Paint(idx);
                    Tip.Show(name, e.position);
                });
                cell.RegisterCallback<PointerMoveEvent>(e =>
                {
                    if (Tip.I != null && Tip.I.Visible) Tip.I.Move(e.position);
                });
                cell.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    // Clears hover only if it still points at this cell, so a leave arriving after
                    // another cell's enter does not wipe that cell's hover.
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
                    // The callback runs only when the selection changes, so clicking the already
                    // selected cell does nothing.
                    if (SetSelectedIndex(idx)) _onPick?.Invoke(Key, _ids[idx]);
                });

                _cells[i] = cell;
                row.Add(cell);
                Paint(i);
            }
        }

        /// <summary>Select by id. notify false = just sync the visuals, no callback.</summary>
        public bool SetSelected(ulong id, bool notify)
        {
            // The first matching id wins if ids repeat. Passing 0 selects the none cell when there
            // is one.
            for (int i = 0; i < _ids.Length; i++)
            {
                if (_ids[i] != id) continue;
                bool changed = SetSelectedIndex(i);
                if (changed && notify) _onPick?.Invoke(Key, id);
                // Returns true whenever the id exists, even if it was already selected and nothing
                // changed.
                return true;
            }
            return false;
        }

        /// <summary>Fallback: select the first cell without notifying.</summary>
        public void SelectFirstSilently()
        {
            // Never calls back; on an empty grid it does nothing, and with AllowNone the first
            // cell is the none cell.
            if (_cells.Length > 0) SetSelectedIndex(0);
        }

        bool SetSelectedIndex(int i)
        {
            // Rejects indexes out of range and reselection, which makes the caller's notify step a
            // no-op in those cases.
            if (i < 0 || i >= _cells.Length || _sel == i) return false;
            int old = _sel;
            _sel = i;
            // Repaints the previous cell so its selected look is removed.
            if (old >= 0) Paint(old);
            Paint(i);
            return true;
        }

        void Paint(int i)
        {
            var c = _cells[i];
            bool sel   = _sel == i;
            bool hover = _hover == i;

            c.style.backgroundColor = sel ? RoguePalette.Rgb(0xFFD479, 0.16f)
                : Theme.CellBg;
            Theme.BorderWidth(c, (hover || sel) ? 1f : 1f);
            // Hover takes precedence over selection for the border colour; the background still
            // reflects selection.
            Theme.BorderColor(c, hover ? Theme.White : sel ? Theme.Gold : Theme.Line);
            // Lifts the hovered cell by one unit; every other cell is reset to no offset.
            c.style.translate = hover ? new Translate(0, -1) : new Translate(0, 0);
        }
    }
}
