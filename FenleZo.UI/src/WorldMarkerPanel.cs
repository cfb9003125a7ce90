/*
 * Renders world-space marker cards into a 2048-pixel square UI atlas so another renderer can
 * texture them onto the scene. Each id gets a vertical strip of 512×128 cells in a 4×16 grid,
 * sized by its kind. Callers must call Set for every id they want visible, and may call SetDist,
 * before each Tick. Tick shows and refreshes touched items and frees every item that was not
 * touched since the previous Tick. CollectActive then reports each visible card's UV rectangle and
 * pixel size, and WorldMarkers.Panel is the shared handle that Build sets and Dispose clears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using FenleZo.Sim;
namespace FenleZo.UI
{
    public sealed class WorldMarkerPanel : UIPanel
    {
        public override int Z { get { return 38; } }
        /// <summary>
        /// The atlas is square, and COLS×CELL_W and ROWS×CELL_H both equal ATLAS (4×512 = 16×128 =
        /// 2048). UvOf hardcodes a UV width of 0.25 (512/2048), so changing any of these values
        /// means updating that as well.
        /// </summary>
        public const int ATLAS = 2048;
        public const int CELL_W = 512;
        public const int CELL_H = 128;
        public const int COLS = 4;
        public const int ROWS = 16;
        public const int CELLS = COLS * ROWS;
        /// <summary>
        /// Spans count stacked cells in one column. A marker uses 3 (384 px tall), a ground callout
        /// 2 (256 px), and nameplates and prompts 1 (128 px).
        /// </summary>
        const int MARKER_SPAN = 3;
        const int CALLOUT_SPAN = 2;
        /// <summary>
        /// The callout ring is 210 px across, which fits inside the 256 px tall callout strip.
        /// RING_D below (300 px) fits inside the 384 px marker strip.
        /// </summary>
        const float CALLOUT_RING_D = 210f;
        const int FS_NAME = 68;
        const int FS_STATUS = 38;
        const int FS_PCT = 58;
        const int FS_SUB = 36;
        const int FS_ICON = 44;
        const int FS_PLATE = 46;
        const int FS_DIST = 32;
        const int FS_KEY = 44;
        const int FS_ACTION = 46;
        const float RING_D = 300f;
        /// <summary>
        /// Markers whose distance is at or below this value show their icon and sub line. Farther
        /// markers show only the title, status and percentage.
        /// </summary>
        const float EXPAND_DIST = 13f;
        const int FS_CALLOUT_NAME = 52;
        const int FS_CALLOUT_STATUS = 26;
        const int FS_CALLOUT_PCT = 30;
        const int FS_CALLOUT_SUB = 26;
        /// <summary>
        /// Per-id card state: the allocated cells, the built elements, the latest data, and the
        /// last text written to each label.
        /// </summary>
        class Item
        {
            public VisualElement Root;
            public WorldUiKind Kind;
            /// <summary>
            /// -1 means no cells are held, either before allocation or after Free.
            /// </summary>
            public int Cell = -1;
            public int Span = 1;
            public WorldMarkerData D;
            /// <summary>
            /// Set turns this on and Tick turns it off. Tick frees an item that reaches it still
            /// off.
            /// </summary>
            public bool Touched;
            public VisualElement RingBox;
            public RadialRing Ring;
            public Label Icon;
            public Label Title;
            public Label Status;
            public Label Pct;
            public Label Sub;
            public Label Dist2;
            public Label Key;
            public VisualElement AccentTrack;
            public VisualElement AccentFill;
            /// <summary>
            /// Defaults to 1, so a marker counts as expanded until SetDist gives it a real
            /// distance.
            /// </summary>
            public float Dist = 1f;
            /// <summary>
            /// Starts true to match the marker ring box, which is built visible. BuildGroundCallout
            /// sets it false because its ring box starts hidden.
            /// </summary>
            public bool RingOn = true;
            /// <summary>
            /// The Last* fields cache the last string written to each label, so unchanged text is
            /// not reassigned every frame.
            /// </summary>
            public string LastIcon;
            public string LastTitle;
            public string LastSub;
            public string LastStatus;
            public string LastPct;
            public string LastDist;
            public string LastKey;
        }
        /// <summary>
        /// Keyed by the caller's id. Each entry owns its cells in _cellUsed until Free releases
        /// them.
        /// </summary>
        readonly Dictionary<string, Item> _items = new Dictionary<string, Item>(12);
        /// <summary>
        /// Reused every Tick to collect ids for removal after enumeration ends.
        /// </summary>
        readonly List<string> _dead = new List<string>(4);
        /// <summary>
        /// Limits the atlas-full warning to one log per run of failed allocations. A successful
        /// allocation clears it.
        /// </summary>
        bool _warnedFull;
        /// <summary>
        /// Occupancy per cell, indexed as row * COLS + col.
        /// </summary>
        readonly bool[] _cellUsed = new bool[CELLS];
        /// <summary>
        /// Creates the atlas-sized root that every card element is placed in, and publishes this
        /// panel through WorldMarkers.Panel.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "world-markers" };
            Root.style.position = Position.Absolute;
            Root.style.left = 0;
            Root.style.top = 0;
            Root.style.width = ATLAS;
            Root.style.height = ATLAS;
            // Ignoring picking keeps the 2048 px layer from catching pointer events.
            Root.pickingMode = PickingMode.Ignore;
            parent.Add(Root);
            WorldMarkers.Panel = this;
        }
        public override void Dispose()
        {
            // Clears the shared handle only when it still points here, so a newer panel that
            // registered itself is not unset.
            if (WorldMarkers.Panel == this) WorldMarkers.Panel = null;
        }
        /// <summary>
        /// Records the data for an id and marks it for display in the next Tick. Calls before
        /// Build, and calls with a null or empty id, are ignored.
        /// </summary>
        internal void Set(string id, in WorldMarkerData d)
        {
            if (string.IsNullOrEmpty(id) || Root == null) return;
            Item it;
            // A new id, or an existing id whose kind changed, needs fresh cells and elements
            // because each kind builds a different layout and span.
            if (!_items.TryGetValue(id, out it) || it.Kind != d.Kind)
            {
                if (it != null) Free(it);
                int span = d.Kind == WorldUiKind.Marker ? MARKER_SPAN
                         : d.Kind == WorldUiKind.GroundCallout ? CALLOUT_SPAN : 1;
                int cell = TakeCells(span);
                // No free strip is left. The card is not created and the data is dropped for this
                // call.
                if (cell < 0)
                {
                    if (!_warnedFull)
                    {
                        _warnedFull = true;
                        Debug.LogWarning(
                            $"[WorldMarker] 아틀라스 칸이 없다 — id='{id}' span={span} 카드를 못 만든다. " +
                            $"({COLS}열×{ROWS}행={CELLS}칸, ATLAS={ATLAS}) " +
                            "동시 표시 마커가 늘었거나 어떤 갈래의 span 이 커졌다. ATLAS 를 키우거나 갈래별 span 을 줄일 것.");
                    }
                    return;
                }
                _warnedFull = false;
                it = NewItem(d.Kind, cell, span);
                _items[id] = it;
            }
            // D holds a copy of the latest data, which is read only during Tick.
            it.D = d;
            it.Touched = true;
        }
        /// <summary>
        /// Hides the card at once. Because Touched is now false, the next Tick also frees its cells
        /// and removes the id, unless Set is called again first.
        /// </summary>
        internal void Clear(string id)
        {
            Item it;
            if (!_items.TryGetValue(id, out it)) return;
            it.Touched = false;
            Hide(it);
        }
        /// <summary>
        /// Unknown ids are ignored. The value drives marker expansion and nameplate distance text.
        /// </summary>
        public void SetDist(string id, float dist)
        {
            Item it;
            if (_items.TryGetValue(id, out it)) it.Dist = dist;
        }
        /// <summary>
        /// Replaces outList's contents with every card that holds cells and is displayed. A card
        /// created by Set stays hidden, and is left out here, until a Tick has shown it.
        /// </summary>
        public void CollectActive(List<ActiveMarker> outList)
        {
            outList.Clear();
            foreach (var kv in _items)
            {
                var it = kv.Value;
                if (it.Cell < 0) continue;
                if (it.Root.style.display.value == DisplayStyle.None) continue;
                outList.Add(new ActiveMarker
                {
                    Id = kv.Key,
                    Uv = UvOf(it.Cell, it.Span),
                    SizePx = new Vector2(CELL_W, CELL_H * it.Span),
                    D = it.D
                });
            }
        }
        /// <summary>
        /// Measures how far a card's visible labels spill outside its cell, in pixels. It returns
        /// (-1, -1) for an unknown id or an item without cells. The x value comes from no-wrap
        /// labels whose natural text width exceeds the cell width. The y value comes from label
        /// bounds that reach above or below the cell.
        /// </summary>
        public Vector2 ContentOverflowPx(string id)
        {
            Item it;
            if (!_items.TryGetValue(id, out it) || it.Cell < 0 || it.Root == null)
                return new Vector2(-1f, -1f);
            var cellBound = it.Root.worldBound;
            // Before layout has run the bound can be empty, so the nominal cell width stands in.
            float cellW = cellBound.width > 1f ? cellBound.width : CELL_W;
            float ox = 0f;
            float minY = cellBound.yMin;
            float maxY = cellBound.yMax;
            it.Root.Query<Label>().ForEach(l =>
            {
                if (l.resolvedStyle.display == DisplayStyle.None) return;
                if (string.IsNullOrEmpty(l.text)) return;
                if (l.resolvedStyle.whiteSpace == WhiteSpace.NoWrap)
                {
                    Vector2 wanted = l.MeasureTextSize(l.text, 0f,
                        VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
                    // Example: a no-wrap title measuring 600 px in a 512 px cell gives ox = 88.
                    ox = Mathf.Max(ox, wanted.x - cellW);
                }
                var wb = l.worldBound;
                // Labels with no laid-out height are skipped so they don't pull minY or maxY.
                if (wb.height <= 0f) return;
                minY = Mathf.Min(minY, wb.yMin);
                maxY = Mathf.Max(maxY, wb.yMax);
            });
            // Example: with the cell spanning y 100 to 228 and a label reaching 240, oy = 12. The
            // 0 keeps oy from going negative.
            float oy = Mathf.Max(cellBound.yMin - minY, maxY - cellBound.yMax, 0f);
            return new Vector2(Mathf.Max(ox, 0f), oy);
        }
        /// <summary>
        /// Converts a top-left cell index and span into a UV rect whose origin is at the bottom
        /// left, so the V axis is flipped. Example: cell 5 with span 3 gives col 1 and row 1. That
        /// makes x = 0.25, yTop = 0.0625 and h = 0.1875, so the rect is (0.25, 0.75, 0.25, 0.1875).
        /// </summary>
        static Rect UvOf(int cell, int span)
        {
            int col = cell % COLS;
            int rowFromTop = cell / COLS;
            float x = (col * CELL_W) / (float)ATLAS;
            float yTop = (rowFromTop * CELL_H) / (float)ATLAS;
            float h = (CELL_H * span) / (float)ATLAS;
            return new Rect(x, 1f - yTop - h, 0.25f, h);
        }
        /// <summary>
        /// First-fit search that walks columns left to right and, inside each, rows top to bottom
        /// for span consecutive free cells. It marks them used and returns the top cell's index, or
        /// -1 when none fit. Example: on an empty grid span 3 takes cells 0, 4 and 8 and returns 0,
        /// and a following span 2 takes 12 and 16 and returns 12.
        /// </summary>
        int TakeCells(int span)
        {
            for (int col = 0; col < COLS; col++)
                for (int row = 0; row + span <= ROWS; row++)
                {
                    bool free = true;
                    for (int s = 0; s < span; s++)
                        if (_cellUsed[(row + s) * COLS + col]) { free = false; break; }
                    if (!free) continue;
                    for (int s = 0; s < span; s++)
                        _cellUsed[(row + s) * COLS + col] = true;
                    return row * COLS + col;
                }
            return -1;
        }
        /// <summary>
        /// Releases the item's cells, detaches its elements and marks it unallocated. It does not
        /// remove the id from _items, which callers handle themselves.
        /// </summary>
        void Free(Item it)
        {
            if (it.Cell >= 0)
            {
                int col = it.Cell % COLS;
                int row = it.Cell / COLS;
                for (int s = 0; s < it.Span; s++)
                    _cellUsed[(row + s) * COLS + col] = false;
            }
            it.Root?.RemoveFromHierarchy();
            it.Cell = -1;
        }
        /// <summary>
        /// Builds a card's root at the pixel position of its cell, so the pixels it draws land
        /// where UvOf says. The kind-specific builder fills in its labels.
        /// </summary>
        Item NewItem(WorldUiKind kind, int cell, int span)
        {
            var it = new Item { Kind = kind, Cell = cell, Span = span };
            var root = new VisualElement { name = "marker-board" };
            root.style.position = Position.Absolute;
            root.style.left = (cell % COLS) * CELL_W;
            root.style.top = (cell / COLS) * CELL_H;
            root.style.width = CELL_W;
            root.style.height = CELL_H * span;
            root.style.alignItems = Align.Center;
            root.style.justifyContent = Justify.Center;
            root.pickingMode = PickingMode.Ignore;
            // Starts hidden so the card appears only once Tick has applied its data.
            root.style.display = DisplayStyle.None;
            switch (kind)
            {
                case WorldUiKind.Marker: BuildMarker(it, root); break;
                case WorldUiKind.Nameplate: BuildNameplate(it, root); break;
                case WorldUiKind.Prompt: BuildPrompt(it, root); break;
                case WorldUiKind.GroundCallout: BuildGroundCallout(it, root); break;
            }
            it.Root = root;
            Root.Add(root);
            return it;
        }
        /// <summary>
        /// Marker layout: a progress ring centred behind a column of icon, title, status,
        /// percentage and sub lines.
        /// </summary>
        void BuildMarker(Item it, VisualElement root)
        {
            var ringBox = new VisualElement();
            ringBox.style.position = Position.Absolute;
            ringBox.style.left = Length.Percent(50);
            ringBox.style.top = Length.Percent(50);
            // Left and top of 50% followed by a -50% translate centre the ring in the card
            // whatever its size.
            ringBox.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            ringBox.style.width = RING_D;
            ringBox.style.height = RING_D;
            ringBox.pickingMode = PickingMode.Ignore;
            root.Add(ringBox);
            it.RingBox = ringBox;
            it.Ring = new RadialRing();
            Theme.Fill(it.Ring);
            it.Ring.pickingMode = PickingMode.Ignore;
            ringBox.Add(it.Ring);
            var body = new VisualElement();
            body.style.width = Length.Percent(100);
            body.style.alignItems = Align.Center;
            body.pickingMode = PickingMode.Ignore;
            root.Add(body);
            it.Icon = Line(body, FS_ICON, Theme.Text, 0.4f);
            // The title and sub lines wrap, while the other lines stay single-line.
            it.Title = Wrap(Line(body, FS_NAME, Theme.White, 3f));
            it.Status = Line(body, FS_STATUS, Theme.Text, 2f);
            it.Pct = Line(body, FS_PCT, Theme.White, 2f);
            it.Sub = Wrap(Line(body, FS_SUB, Theme.Accent, 0.4f));
        }
        /// <summary>
        /// Nameplate layout: one row holding a square icon with a tinted left border, a bold
        /// no-wrap title and a tinted distance label.
        /// </summary>
        void BuildNameplate(Item it, VisualElement root)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.pickingMode = PickingMode.Ignore;
            root.Add(row);
            it.Icon = new Label();
            it.Icon.style.fontSize = FS_PLATE;
            it.Icon.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            it.Icon.style.color = Theme.White;
            it.Icon.style.width = 68;
            it.Icon.style.height = 68;
            it.Icon.style.marginRight = 14;
            it.Icon.style.borderLeftWidth = 4;
            it.Icon.style.borderLeftColor = Theme.Accent;
            it.Icon.style.textShadow = Shadow();
            it.Icon.pickingMode = PickingMode.Ignore;
            row.Add(it.Icon);
            it.Title = new Label();
            it.Title.style.fontSize = FS_PLATE;
            it.Title.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Title.style.color = Theme.White;
            it.Title.style.letterSpacing = 2;
            it.Title.style.whiteSpace = WhiteSpace.NoWrap;
            it.Title.style.textShadow = Shadow();
            it.Title.pickingMode = PickingMode.Ignore;
            row.Add(it.Title);
            it.Dist2 = new Label();
            it.Dist2.style.fontSize = FS_DIST;
            it.Dist2.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Dist2.style.color = Theme.Accent;
            it.Dist2.style.marginLeft = 16;
            it.Dist2.style.whiteSpace = WhiteSpace.NoWrap;
            it.Dist2.style.textShadow = Shadow();
            it.Dist2.pickingMode = PickingMode.Ignore;
            row.Add(it.Dist2);
        }
        /// <summary>
        /// Prompt layout: one row holding a bordered square key label followed by a no-wrap action
        /// title.
        /// </summary>
        void BuildPrompt(Item it, VisualElement root)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.pickingMode = PickingMode.Ignore;
            root.Add(row);
            it.Key = new Label();
            it.Key.style.fontSize = FS_KEY;
            it.Key.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Key.style.color = Theme.White;
            it.Key.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            it.Key.style.width = 66;
            it.Key.style.height = 66;
            it.Key.style.marginRight = 16;
            Theme.Border(it.Key, Theme.Accent, 3f);
            it.Key.style.textShadow = Shadow();
            it.Key.pickingMode = PickingMode.Ignore;
            row.Add(it.Key);
            it.Title = new Label();
            it.Title.style.fontSize = FS_ACTION;
            it.Title.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Title.style.color = Theme.White;
            it.Title.style.letterSpacing = 2;
            it.Title.style.whiteSpace = WhiteSpace.NoWrap;
            it.Title.style.textShadow = Shadow();
            it.Title.pickingMode = PickingMode.Ignore;
            row.Add(it.Title);
        }
        /// <summary>
        /// Ground-callout layout: a ring that starts hidden, a row with a tinted icon block and a
        /// wrapping title, then status, percentage and sub lines, and a thin accent bar.
        /// </summary>
        void BuildGroundCallout(Item it, VisualElement root)
        {
            var ringBox = new VisualElement();
            ringBox.style.position = Position.Absolute;
            ringBox.style.left = Length.Percent(50);
            ringBox.style.top = Length.Percent(50);
            ringBox.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            ringBox.style.width = CALLOUT_RING_D;
            ringBox.style.height = CALLOUT_RING_D;
            ringBox.style.display = DisplayStyle.None;
            ringBox.pickingMode = PickingMode.Ignore;
            root.Add(ringBox);
            it.RingBox = ringBox;
            it.RingOn = false;
            it.Ring = new RadialRing();
            Theme.Fill(it.Ring);
            it.Ring.pickingMode = PickingMode.Ignore;
            ringBox.Add(it.Ring);
            var body = new VisualElement();
            body.style.width = Length.Percent(100);
            body.style.alignItems = Align.Center;
            body.style.justifyContent = Justify.Center;
            body.pickingMode = PickingMode.Ignore;
            root.Add(body);
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            row.pickingMode = PickingMode.Ignore;
            body.Add(row);
            it.Icon = new Label();
            it.Icon.style.width = 58;
            it.Icon.style.height = 58;
            it.Icon.style.marginRight = 12;
            it.Icon.style.fontSize = 34;
            it.Icon.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Icon.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            it.Icon.style.color = Theme.White;
            it.Icon.style.backgroundColor = Theme.Accent;
            it.Icon.style.textShadow = Shadow();
            it.Icon.pickingMode = PickingMode.Ignore;
            row.Add(it.Icon);
            it.Title = new Label();
            it.Title.style.fontSize = FS_CALLOUT_NAME;
            it.Title.style.unityFontStyleAndWeight = FontStyle.Bold;
            it.Title.style.color = Theme.White;
            it.Title.style.letterSpacing = 2;
            it.Title.style.whiteSpace = WhiteSpace.Normal;
            // flexShrink lets the wrapping title give up width so the row fits inside the card
            // next to the icon.
            it.Title.style.flexShrink = 1f;
            it.Title.style.textShadow = Shadow();
            it.Title.pickingMode = PickingMode.Ignore;
            row.Add(it.Title);
            it.Status = Line(body, FS_CALLOUT_STATUS, Theme.Text, 0.4f);
            it.Pct = Line(body, FS_CALLOUT_PCT, Theme.White, 2f);
            it.Sub = Wrap(Line(body, FS_CALLOUT_SUB, Theme.Accent, 0.4f));
            var track = new VisualElement();
            track.name = "callout-accent-track";
            track.style.width = 220;
            track.style.height = 6;
            track.style.marginTop = 7;
            track.style.backgroundColor = new Color(0f, 0f, 0f, 0.52f);
            track.pickingMode = PickingMode.Ignore;
            body.Add(track);
            var fill = new VisualElement();
            fill.name = "callout-accent-fill";
            fill.style.position = Position.Absolute;
            fill.style.left = 0;
            fill.style.top = 0;
            fill.style.height = Length.Percent(100);
            // The fill starts at full width, and its colour follows the tint in Tick.
            fill.style.width = Length.Percent(100);
            fill.style.backgroundColor = Theme.Accent;
            fill.pickingMode = PickingMode.Ignore;
            track.Add(fill);
            it.AccentTrack = track;
            it.AccentFill = fill;
        }
        /// <summary>
        /// Switches a label built by Line to normal wrapping, for lines that may run long.
        /// </summary>
        static Label Wrap(Label l)
        {
            l.style.whiteSpace = WhiteSpace.Normal;
            return l;
        }
        /// <summary>
        /// Adds a bold, centred, full-width, single-line label with the shared drop shadow to
        /// parent. The last argument sets the letter spacing.
        /// </summary>
        static Label Line(VisualElement parent, int size, Color col, float ls)
        {
            var l = new Label();
            l.style.fontSize = size;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = col;
            l.style.letterSpacing = ls;
            l.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            l.style.width = Length.Percent(100);
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.textShadow = Shadow();
            l.pickingMode = PickingMode.Ignore;
            parent.Add(l);
            return l;
        }
        /// <summary>
        /// Returns a new shadow value on every call, used by every label in the panel.
        /// </summary>
        static TextShadow Shadow()
        {
            return new TextShadow
            {
                offset = new Vector2(0f, 3f),
                blurRadius = 7f,
                color = new Color(0f, 0f, 0f, 0.72f)
            };
        }
        /// <summary>
        /// Runs once per frame. It shows and refreshes every item that Set touched since the last
        /// Tick, then clears the flag so each item needs a fresh Set to survive the next frame.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            if (Root == null) return;
            _dead.Clear();
            foreach (var kv in _items)
            {
                var it = kv.Value;
                if (!it.Touched)
                {
                    // Untouched items are hidden now and freed after the loop, because removing
                    // from _items while enumerating it would throw.
                    Hide(it);
                    _dead.Add(kv.Key);
                    continue;
                }
                it.Touched = false;
                it.Root.style.display = DisplayStyle.Flex;
                var tintOpt = it.D.Tint;
                // With no tint in the data, the theme accent colour is used.
                Color tint = tintOpt.HasValue ? tintOpt.Value : Theme.Accent;
                switch (it.Kind)
                {
                    case WorldUiKind.Marker: TickMarker(it, tint); break;
                    case WorldUiKind.Nameplate: TickNameplate(it, tint); break;
                    case WorldUiKind.Prompt: TickPrompt(it, tint); break;
                    case WorldUiKind.GroundCallout: TickGroundCallout(it, tint); break;
                }
            }
            for (int i = 0; i < _dead.Count; i++)
            {
                Item it;
                if (_items.TryGetValue(_dead[i], out it))
                {
                    Free(it);
                    _items.Remove(_dead[i]);
                }
            }
        }
        /// <summary>
        /// Updates a marker from its data. Example: Progress 0.456 shows "46%" and turns the ring
        /// on, and any negative Progress hides the ring and the percentage. Values above 1 show
        /// "100%".
        /// </summary>
        void TickMarker(Item it, Color tint)
        {
            bool expanded = it.Dist <= EXPAND_DIST;
            bool hasRing = it.D.Progress >= 0f;
            it.Ring.Set(it.D.Progress, tint);
            // The ring box's display is written only when ring visibility actually changes.
            if (hasRing != it.RingOn)
            {
                it.RingOn = hasRing;
                it.RingBox.style.display = hasRing ? DisplayStyle.Flex : DisplayStyle.None;
            }
            string icon = expanded ? (it.D.Icon ?? "") : "";
            string sub = expanded ? (it.D.Sub ?? "") : "";
            string pct = hasRing ? Mathf.RoundToInt(Mathf.Clamp01(it.D.Progress) * 100f) + "%" : "";
            string status = it.D.Status ?? "";
            if (icon != it.LastIcon) { it.LastIcon = icon; SetLine(it.Icon, icon); }
            // The raw title, which may be null, is compared with the cache, and null is written to
            // the label as empty text.
            if (it.D.Title != it.LastTitle)
            {
                it.LastTitle = it.D.Title;
                SetLine(it.Title, it.D.Title ?? "");
            }
            if (status != it.LastStatus)
            {
                it.LastStatus = status;
                SetLine(it.Status, status);
            }
            if (pct != it.LastPct) { it.LastPct = pct; SetLine(it.Pct, pct); }
            if (sub != it.LastSub) { it.LastSub = sub; SetLine(it.Sub, sub); }
            // Style colours are written only when they differ, to avoid needless restyling each
            // frame.
            if (it.Sub.style.color != tint) it.Sub.style.color = tint;
            if (it.AccentFill != null)
            {
                float fillFrac = hasRing ? Mathf.Clamp01(it.D.Progress) : 1f;
                it.AccentFill.style.width = Length.Percent(fillFrac * 100f);
                if (it.AccentFill.style.backgroundColor != tint)
                    it.AccentFill.style.backgroundColor = tint;
            }
        }
        /// <summary>
        /// Updates a nameplate's icon, title and distance text and tints its border and distance
        /// label. The distance text appears only when the data's ShowDist is set.
        /// </summary>
        void TickNameplate(Item it, Color tint)
        {
            string icon = it.D.Icon ?? "";
            if (icon != it.LastIcon) { it.LastIcon = icon; SetLine(it.Icon, icon); }
            if (it.D.Title != it.LastTitle)
            {
                it.LastTitle = it.D.Title;
                SetLine(it.Title, it.D.Title ?? "");
            }
            string dist = it.D.ShowDist ? DistText(it.Dist) : "";
            if (dist != it.LastDist) { it.LastDist = dist; SetLine(it.Dist2, dist); }
            if (it.Icon.style.borderLeftColor != tint) it.Icon.style.borderLeftColor = tint;
            if (it.Dist2.style.color != tint) it.Dist2.style.color = tint;
        }
        /// <summary>
        /// Updates a prompt's key and action text. It compares the left border colour and sets the
        /// border colour through Theme when the tint changes.
        /// </summary>
        void TickPrompt(Item it, Color tint)
        {
            string key = it.D.Key ?? "";
            if (key != it.LastKey) { it.LastKey = key; SetLine(it.Key, key); }
            if (it.D.Title != it.LastTitle)
            {
                it.LastTitle = it.D.Title;
                SetLine(it.Title, it.D.Title ?? "");
            }
            if (it.Key.style.borderLeftColor != tint)
                Theme.BorderColor(it.Key, tint);
        }
        /// <summary>
        /// Updates a ground callout. An empty icon falls back to a fixed glyph, so the icon block
        /// always shows.
        /// </summary>
        void TickGroundCallout(Item it, Color tint)
        {
            bool hasRing = it.D.Progress >= 0f;
            string icon = string.IsNullOrEmpty(it.D.Icon) ? "◆" : it.D.Icon;
            string pct = hasRing ? Mathf.RoundToInt(Mathf.Clamp01(it.D.Progress) * 100f) + "%" : "";
            string status = it.D.Status ?? "";
            string sub = it.D.Sub ?? "";
            if (icon != it.LastIcon) { it.LastIcon = icon; SetLine(it.Icon, icon); }
            if (it.D.Title != it.LastTitle) { it.LastTitle = it.D.Title; SetLine(it.Title, it.D.Title ?? ""); }
            if (status != it.LastStatus) { it.LastStatus = status; SetLine(it.Status, status); }
            if (pct != it.LastPct) { it.LastPct = pct; SetLine(it.Pct, pct); }
            if (sub != it.LastSub) { it.LastSub = sub; SetLine(it.Sub, sub); }
            if (it.Sub.style.color != tint) it.Sub.style.color = tint;
            if (it.Icon.style.backgroundColor != tint) it.Icon.style.backgroundColor = tint;
            if (it.RingBox != null)
            {
                if (hasRing != it.RingOn)
                {
                    it.RingOn = hasRing;
                    it.RingBox.style.display = hasRing ? DisplayStyle.Flex : DisplayStyle.None;
                }
                if (hasRing)
                    it.Ring.Set(1f - Mathf.Clamp01(it.D.Progress), tint);
            }
        }
        /// <summary>
        /// Formats a distance in whole metres, padded to at least two digits. Examples: 7.4 gives
        /// "07 m", 123.6 gives "124 m", and a negative value gives "00 m".
        /// </summary>
        static string DistText(float m)
        {
            int r = Mathf.Max(0, Mathf.RoundToInt(m));
            return (r < 10 ? "0" + r : r.ToString()) + " m";
        }
        /// <summary>
        /// Sets a label's text and hides the label when the text is empty, so it takes no layout
        /// space. A null label is ignored.
        /// </summary>
        static void SetLine(Label l, string s)
        {
            if (l == null) return;
            l.text = s;
            var want = string.IsNullOrEmpty(s) ? DisplayStyle.None : DisplayStyle.Flex;
            if (l.style.display.value != want) l.style.display = want;
        }
        /// <summary>
        /// Writes display only when the card isn't already hidden.
        /// </summary>
        static void Hide(Item it)
        {
            if (it.Root != null && it.Root.style.display.value != DisplayStyle.None)
                it.Root.style.display = DisplayStyle.None;
        }
    }
}
