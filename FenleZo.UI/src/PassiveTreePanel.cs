/*
 * Shows a pannable, zoomable passive skill tree for a simulation's player, letting clicks spend or
 * refund skill points on nodes and manage which learned active skills sit on the quickslot bar.
 * Build lays out every node and edge once from PassiveTreeData in pixel space, and Open attaches a
 * Sim and calls Refresh. Refresh rebuilds the owned sets from the player and restyles nodes, edges
 * and the learned-skill chip strip to match. Pointer handlers on the canvas tell drags from
 * clicks, and node clicks change the player's node list and points before calling
 * ApplyPassiveTree, OnSave and Refresh in that order. A shield overlay and a short settle timer
 * ticked by Tick block node hover while the view is moving.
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
    /// <summary>
    /// A full-screen window registered with WindowStack; it is hidden until Open is called with a
    /// non-null Sim.
    /// </summary>
    public sealed class PassiveTreePanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Pixels per tree grid unit: a node at X = 3 is placed 168 px right of the view origin.
        /// </summary>
        private const float GAP = 56f;
        /// <summary>
        /// Multiplied by PassiveTreeData.KIND_RADIUS for the node's kind to get the circle radius
        /// in pixels.
        /// </summary>
        private const float NODE_PX = 30f;
        private const float ZOOM_MIN = 0.45f;
        private const float ZOOM_MAX = 2.6f;
        private const float ZOOM_STEP = 1.12f;
        /// <summary>
        /// Total pointer travel, summed as |dx| + |dy| in pixels, below which a press and release
        /// counts as a click and not a drag.
        /// </summary>
        private const float DRAG_TH = 5f;
        /// <summary>
        /// Seconds after the last pan or zoom step before the hover shield is lifted again.
        /// </summary>
        private const float SETTLE = 0.22f;

        private bool _open;
        private Sim.Sim _sim;
        private readonly List<NodeUI> _nodes = new List<NodeUI>(256);
        private readonly Dictionary<string, NodeUI> _byId = new Dictionary<string, NodeUI>(256);
        private readonly List<Edge> _edgeList = new List<Edge>(512);
        private readonly List<Chip> _chips = new List<Chip>(12);
        /// <summary>
        /// Owned node ids plus "start"; used for drawing, node state and CanAllocate. _ownedNoStart
        /// holds the same ids without "start" and is what CanRefund is given.
        /// </summary>
        private readonly HashSet<string> _owned = new HashSet<string>();
        private readonly HashSet<string> _ownedNoStart = new HashSet<string>();
        /// <summary>
        /// Skill ids currently on the quickslot bar, refilled from Sim.SkillBarIds on each Refresh.
        /// </summary>
        private readonly HashSet<string> _onBar = new HashSet<string>();
        private readonly StringBuilder _sb = new StringBuilder(96);

        /// <summary>
        /// View transform: the tree origin sits at (_panX, _panY) in canvas pixels and each tree
        /// pixel is drawn _zoom pixels wide.
        /// </summary>
        private float _panX, _panY, _zoom = 1f;
        private bool _dragging;
        /// <summary>
        /// Pointer travel accumulated since the current press, compared against DRAG_TH.
        /// </summary>
        private float _moved;
        private Vector2 _last;
        private float _settle;
        private bool _interacting;
        private bool _centered;

        private VisualElement _root;
        private VisualElement _canvas, _view, _edges, _learned, _shield;
        private Label _spLbl;
        private Label _chipEmpty;
        /// <summary>
        /// _pendingNode is set by a node circle's pointer-down handler; the canvas handler, which
        /// runs after it as the event bubbles up, moves it into _downNode for the matching
        /// pointer-up.
        /// </summary>
        private NodeUI _pendingNode, _downNode;
        /// <summary>
        /// Shift added to edge coordinates so the edge layer's own coordinates stay non-negative;
        /// see BuildGraph.
        /// </summary>
        private float _edgeOx, _edgeOy;
        /// <summary>
        /// Invoked after every change to the tree or the quickslot bar so the caller can persist
        /// the player.
        /// </summary>
        public Action OnSave;

        /// <summary>
        /// Per-node visuals. State is -1 until the first Refresh, then 0 locked, 1 allocatable or 2
        /// owned; OnBar caches the ring's last bar status so restyling only happens on change.
        /// </summary>
        private sealed class NodeUI
        {
            public PassiveNode N;
            public VisualElement Wrap, Circle, Ring;
            public Label Icon, Name;
            public int State = -1;
            public bool OnBar;
        }

        /// <summary>
        /// A pooled button in the learned-skill strip. Slot starts at int.MinValue, a value SlotOf
        /// never returns, so the first comparison in RefreshLearned always differs.
        /// </summary>
        private sealed class Chip
        {
            public Button B;
            public string Id;
            public bool On;
            public int Slot = int.MinValue;
        }

        public override int Z => 72;
        public int Priority => 50;
        public bool IsOpen => _open;
        public void Close() => Hide();

        /// <summary>
        /// Child order matters: header, then canvas with view, shield and learned strip, so the
        /// strip is added after the shield and stays clickable while the shield is up.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _root = new VisualElement { name = "passive-tree" };
            Theme.Fill(_root);
            _root.style.backgroundColor = Theme.WithA(Theme.PanelBg, 1f);
            _root.style.flexDirection = FlexDirection.Column;
            _root.style.display = DisplayStyle.None;
            _root.pickingMode = PickingMode.Position;
            BuildHead();
            BuildCanvas();
            BuildGraph();
            BuildLearnedStrip();
            Root = _root;
            parent.Add(_root);
            WindowStack.Register(this);
        }

        private void BuildHead()
        {
            var head = Widgets.HeaderBar(_root, "단련", out _);
            var pill = Widgets.Pill();
            Theme.Padding(pill, 8, 16);
            pill.style.marginLeft = 10;
            pill.Add(Widgets.Text("단련 포인트", 13, Theme.Text, true));
            _spLbl = Widgets.Text("0", 15, Theme.Text, true);
            _spLbl.style.marginLeft = 6;
            pill.Add(_spLbl);
            head.Add(pill);

            var hint = Widgets.Text("드래그=이동 · 휠=확대 · 클릭=배치/환불 · 마름모=액티브 스킬(배우면 퀵슬롯 등록)", 12, Theme.Muted, false);
            hint.style.marginLeft = 10;
            hint.style.flexShrink = 1;
            hint.style.overflow = Overflow.Hidden;
            head.Add(hint);

            var close = Widgets.Button("닫기", Hide);
            close.style.marginLeft = StyleKeyword.Auto;
            Theme.Padding(close, 8, 18);
            head.Add(close);
        }

        /// <summary>
        /// _view is a zero-size absolute element whose transform origin is its top-left, so
        /// translate and scale in ApplyView act about the tree origin. The shield is added after
        /// _view so it covers the nodes when shown.
        /// </summary>
        private void BuildCanvas()
        {
            _canvas = new VisualElement();
            _canvas.style.flexGrow = 1;
            _canvas.style.overflow = Overflow.Hidden;
            _canvas.pickingMode = PickingMode.Position;
            _root.Add(_canvas);

            _view = new VisualElement();
            _view.style.position = Position.Absolute;
            _view.style.left = 0; _view.style.top = 0;
            _view.style.width = 0; _view.style.height = 0;
            _view.style.transformOrigin = new TransformOrigin(0, 0);
            _canvas.Add(_view);

            _shield = new VisualElement();
            Theme.Fill(_shield);
            _shield.pickingMode = PickingMode.Position;
            _shield.style.display = DisplayStyle.None;
            _canvas.Add(_shield);

            _canvas.RegisterCallback<PointerDownEvent>(OnCanvasDown);
            _canvas.RegisterCallback<PointerMoveEvent>(OnCanvasMove);
            _canvas.RegisterCallback<PointerUpEvent>(OnCanvasUp);
            // Losing pointer capture ends the drag without a click being processed, since
            // OnCanvasUp then returns early.
            _canvas.RegisterCallback<PointerCaptureOutEvent>(_ => _dragging = false);
            _canvas.RegisterCallback<WheelEvent>(OnWheel);
        }

        /// <summary>
        /// Gathers one edge per unordered pair of linked nodes and the pixel bounds of all nodes,
        /// then sizes the edge layer to those bounds plus an 80 px margin on every side.
        /// </summary>
        private void BuildGraph()
        {
            var list = PassiveTreeData.PASSIVE_NODES;
            var drawn = new HashSet<string>();
            // Bounds start at 0, so the box always contains the tree origin even if every node
            // lies on one side of it.
            float minX = 0, minY = 0, maxX = 0, maxY = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var n = list[i];
                float cx = n.X * GAP, cy = n.Y * GAP;
                if (cx < minX) minX = cx;
                if (cx > maxX) maxX = cx;
                if (cy < minY) minY = cy;
                if (cy > maxY) maxY = cy;
                for (int k = 0; k < n.Links.Count; k++)
                {
                    string lid = n.Links[k];
                    // The key puts the ordinally smaller id first, so a link listed from both ends
                    // ("a" to "b" and "b" to "a") produces the same key and is drawn once.
                    string ek = string.CompareOrdinal(n.Id, lid) < 0 ? n.Id + "|" + lid : lid + "|" + n.Id;
                    if (!drawn.Add(ek)) continue;
                    // A link to an id missing from PASSIVE_BY_ID is dropped, but its key is
                    // already in drawn.
                    if (!PassiveTreeData.PASSIVE_BY_ID.TryGetValue(lid, out var o)) continue;
                    _edgeList.Add(new Edge { Ax = cx, Ay = cy, Bx = o.X * GAP, By = o.Y * GAP, A = n.Id, B = lid });
                }
            }
            // Example: with minX = -224 the shift is 304 and the layer's left is -304, so a point
            // at x = -224 is drawn at local 80, which lands back at view x = -224.
            _edgeOx = -minX + 80f; _edgeOy = -minY + 80f;
            _edges = new VisualElement
            {
                style = { position = Position.Absolute, left = -_edgeOx, top = -_edgeOy,
                    width = maxX - minX + 160f, height = maxY - minY + 160f },
                pickingMode = PickingMode.Ignore
            };
            _edges.generateVisualContent += DrawEdges;
            _view.Add(_edges);

            // Nodes are created after the edge layer is added to _view, so they draw above the
            // lines.
            for (int i = 0; i < list.Count; i++) _nodes.Add(NewNode(list[i]));
        }

        /// <summary>
        /// Builds a node's visuals inside a zero-size wrapper placed at the node's center, so every
        /// child is offset by its own half-size to center on that point.
        /// </summary>
        private NodeUI NewNode(PassiveNode n)
        {
            var u = new NodeUI { N = n };
            float r = PassiveTreeData.KIND_RADIUS[n.Kind] * NODE_PX;
            u.Wrap = new VisualElement
            {
                style = { position = Position.Absolute, left = n.X * GAP, top = n.Y * GAP, width = 0, height = 0 },
                pickingMode = PickingMode.Ignore
            };
            _view.Add(u.Wrap);
            if (n.Kind == PassiveKind.Skill)
            {
                // A square of side d rotated 45 degrees has half-diagonal d / sqrt(2) = r + 5, so
                // the diamond's corners sit 5 px outside the circle.
                float d = (r + 5f) * 1.4142135f;
                u.Ring = new VisualElement
                {
                    style =
                    {
                        position = Position.Absolute, left = -d * 0.5f, top = -d * 0.5f,
                        width = d, height = d, rotate = new Rotate(45f)
                    }
                };
                Theme.Border(u.Ring, Theme.Orange, 2f);
                u.Ring.pickingMode = PickingMode.Ignore;
                u.Wrap.Add(u.Ring);
            }
            u.Circle = new VisualElement
            {
                style =
                {
                    position = Position.Absolute, left = -r, top = -r, width = r * 2f, height = r * 2f,
                    alignItems = Align.Center, justifyContent = Justify.Center
                }
            };
            Theme.Circle(u.Circle, r * 2f);
            Theme.Border(u.Circle, Theme.Rgba(150, 160, 175, 0.4f), 2.5f);
            // Only the circle takes pointer events; wrapper, ring, icon and label ignore them so
            // presses elsewhere reach the canvas.
            u.Circle.pickingMode = PickingMode.Position;
            u.Wrap.Add(u.Circle);
            u.Icon = Widgets.Text(string.Empty, Mathf.RoundToInt(r * 1.1f), Theme.Text2, false);
            u.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
            u.Icon.pickingMode = PickingMode.Ignore;
            u.Circle.Add(u.Icon);
            if (n.Kind != PassiveKind.Start)
            {
                // Label size steps by kind: 9 for Keystone, 8 for Notable, 7 for the rest; Start
                // nodes get no label.
                int fs = n.Kind == PassiveKind.Keystone ? 9 : n.Kind == PassiveKind.Notable ? 8 : 7;
                u.Name = Widgets.Text(n.Name, fs, Theme.Rgb(0xC4CCD8), true);
                u.Name.style.position = Position.Absolute;
                u.Name.style.top = r + 9f;
                u.Name.style.left = -60f;
                u.Name.style.width = 120f;
                u.Name.style.unityTextAlign = TextAnchor.UpperCenter;
                u.Name.pickingMode = PickingMode.Ignore;
                u.Wrap.Add(u.Name);
            }
            var cap = u;
            // Only records the node; the click itself is decided on pointer-up in OnCanvasUp by
            // how far the pointer moved.
            u.Circle.RegisterCallback<PointerDownEvent>(e => { if (e.button == 0) _pendingNode = cap; });
            u.Circle.RegisterCallback<PointerEnterEvent>(e => ShowTip(cap, e.position));
            u.Circle.RegisterCallback<PointerMoveEvent>(e => { if (Tip.I != null && Tip.I.Visible) Tip.I.Move(e.position); });
            u.Circle.RegisterCallback<PointerLeaveEvent>(_ => Tip.Hide());
            _byId[n.Id] = u;
            return u;
        }

        private void BuildLearnedStrip()
        {
            _learned = new VisualElement();
            _learned.style.position = Position.Absolute;
            _learned.style.left = 12;
            _learned.style.right = 12;
            _learned.style.bottom = 12;
            _learned.style.flexDirection = FlexDirection.Row;
            _learned.style.flexWrap = Wrap.Wrap;
            _learned.style.alignItems = Align.Center;
            Theme.Solid(_learned, Theme.Rgba(18, 20, 26, 0.82f), 9f);
            Theme.Padding(_learned, 8, 10);
            _canvas.Add(_learned);
            var a = Widgets.Text("배운 스킬", 11, Theme.Accent, true);
            a.style.marginRight = 4;
            _learned.Add(a);
            _chipEmpty = Widgets.Text("스킬트리에서 액티브 스킬(마름모)을 배우면 여기서 퀵슬롯에 등록할 수 있어요.", 12, Theme.Muted, false);
            _learned.Add(_chipEmpty);
        }

        /// <summary>
        /// Strokes every edge in two passes: first the edges that do not have both ends owned, in a
        /// thin faint color, then the fully owned edges in a thicker gold so they draw on top.
        /// </summary>
        private void DrawEdges(MeshGenerationContext mgc)
        {
            Painter2D p = mgc.painter2D;
            p.lineWidth = 3f;
            p.strokeColor = Theme.Rgba(150, 160, 175, 0.18f);
            p.BeginPath();
            for (int i = 0; i < _edgeList.Count; i++)
            {
                var e = _edgeList[i];
                bool both = _owned.Contains(e.A) && _owned.Contains(e.B);
                if (both) continue;
                // Edge coordinates are in view pixels and are shifted by the layer offset set in
                // BuildGraph.
                p.MoveTo(new Vector2(e.Ax + _edgeOx, e.Ay + _edgeOy));
                p.LineTo(new Vector2(e.Bx + _edgeOx, e.By + _edgeOy));
            }
            p.Stroke();
            p.lineWidth = 4f;
            p.strokeColor = Theme.WithA(Theme.Gold, 0.85f);
            p.BeginPath();
            for (int i = 0; i < _edgeList.Count; i++)
            {
                var e = _edgeList[i];
                bool both = _owned.Contains(e.A) && _owned.Contains(e.B);
                if (!both) continue;
                p.MoveTo(new Vector2(e.Ax + _edgeOx, e.Ay + _edgeOy));
                p.LineTo(new Vector2(e.Bx + _edgeOx, e.By + _edgeOy));
            }
            p.Stroke();
        }

        /// <summary>
        /// Centers the view only on the first open, keeping the user's pan and zoom on later opens.
        /// </summary>
        public void Open(Sim.Sim sim)
        {
            if (sim == null) return;
            _sim = sim;
            _open = true;
            _root.style.display = DisplayStyle.Flex;
            if (!_centered)
            {
                _centered = true;
                CenterView();
            }
            Refresh();
        }

        public void Hide()
        {
            _open = false;
            _root.style.display = DisplayStyle.None;
            Tip.Hide();
        }

        /// <summary>
        /// The !(x &gt; 1) test also catches NaN, which resolvedStyle can report before the first
        /// layout pass, and falls back to half the screen size.
        /// </summary>
        private void CenterView()
        {
            _panX = _canvas.resolvedStyle.width * 0.5f;
            _panY = _canvas.resolvedStyle.height * 0.5f;
            if (!(_panX > 1f)) _panX = Screen.width * 0.5f;
            if (!(_panY > 1f)) _panY = Screen.height * 0.5f;
            _zoom = 1f;
            ApplyView();
        }

        /// <summary>
        /// Reloads the owned sets from the player, then restyles only what changed since the
        /// previous call, requests an edge repaint and rebuilds the chip strip.
        /// </summary>
        private void Refresh()
        {
            if (_sim == null) return;
            var p = _sim.Player;
            _owned.Clear(); _ownedNoStart.Clear();
            if (p.PassiveNodes != null)
            {
                for (int i = 0; i < p.PassiveNodes.Count; i++)
                {
                    _owned.Add(p.PassiveNodes[i]);
                    _ownedNoStart.Add(p.PassiveNodes[i]);
                }
            }
            // "start" is always treated as owned so its neighbours can be allocated even with an
            // empty node list.
            _owned.Add("start");
            _spLbl.text = NumStr.Of(p.SkillPoints);
            _onBar.Clear();
            var bar = _sim.SkillBarIds();
            for (int i = 0; i < bar.Count; i++) _onBar.Add(bar[i]);
            for (int i = 0; i < _nodes.Count; i++)
            {
                var u = _nodes[i];
                var n = u.N;
                // Start nodes and owned nodes are state 2, nodes CanAllocate accepts are 1, all
                // others 0.
                int state = n.Kind == PassiveKind.Start || _owned.Contains(n.Id) ? 2
                    : (PassiveTreeData.CanAllocate(n.Id, _owned) ? 1 : 0);
                bool onBar = n.Kind == PassiveKind.Skill && !string.IsNullOrEmpty(n.SkillId) && _onBar.Contains(n.SkillId);
                bool change = u.State != state;
                if (change)
                {
                    u.State = state;
                    u.Wrap.style.opacity = state == 0 ? 0.42f : 1f;
                    Theme.BorderColor(u.Circle, state == 2 ? Theme.Gold : state == 1 ? Theme.Rgb(0x66D2FF) : Theme.Rgba(150, 160, 175, 0.4f));
                    u.Circle.style.backgroundColor = state == 2
                        ? HexColor(PassiveTreeData.BRANCH_COLOR[n.Branch])
                        : state == 1 ? Theme.Rgba(30, 40, 48, 0.92f) : Theme.Rgba(30, 32, 38, 0.9f);
                    u.Icon.style.color = state == 2 ? Theme.Rgb(0x15171C) : Theme.Text2;
                    if (u.Name != null)
                        u.Name.style.color = state == 2 ? Theme.Rgb(0xFFE6A6) : state == 0 ? Theme.Rgb(0x8A93A3) : Theme.Rgb(0xC4CCD8);
                }
                // The diamond ring is restyled when the node state or its bar membership changes;
                // it shows the green border when the node is owned or its skill is on the bar, and
                // a thicker one only when on the bar.
                if (u.Ring != null && (change || u.OnBar != onBar))
                {
                    u.OnBar = onBar;
                    bool alloc = state == 2;
                    Theme.BorderColor(u.Ring, alloc || onBar ? Theme.Green : Theme.Orange);
                    Theme.BorderWidth(u.Ring, onBar ? 3f : 2f);
                    u.Ring.style.opacity = onBar || alloc ? 1f : (state == 0 ? 0.2f : 0.55f);
                }
            }
            _edges.MarkDirtyRepaint();
            RefreshLearned();
        }

        /// <summary>
        /// Parses hex digits after an optional leading '#' into an int, stopping at the first
        /// non-hex character: "#FF8800" gives 0xFF8800. A null or empty string yields Theme.Text2.
        /// </summary>
        private static Color HexColor(string s)
        {
            if (string.IsNullOrEmpty(s)) return Theme.Text2;
            int val = 0;
            for (int i = s[0] == '#' ? 1 : 0; i < s.Length; i++)
            {
                char c = s[i];
                int d;
                if (c >= '0' && c <= '9') d = c - '0';
                else if (c >= 'a' && c <= 'f') d = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') d = c - 'A' + 10;
                else break;
                val = (val << 4) | d;
            }
            return Theme.Rgb(val);
        }

        /// <summary>
        /// Fills pooled chips in order with the player's owned fragments that are known procedural
        /// skills; unknown ids are skipped without taking a chip. A chip's text and colors are
        /// rebuilt only when its id, bar status or slot changed.
        /// </summary>
        private void RefreshLearned()
        {
            var p = _sim.Player;
            int used = 0;
            if (p.OwnedFragments != null)
            {
                for (int i = 0; i < p.OwnedFragments.Count; i++)
                {
                    string id = p.OwnedFragments[i];
                    if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var m)) continue;
                    var ch = ChipAt(used++);
                    bool on = _onBar.Contains(id);
                    int slot = on ? SlotOf(id) : -1;
                    if (ch.Id != id || ch.On != on || ch.Slot != slot)
                    {
                        ch.Id = id; ch.On = on; ch.Slot = slot;
                        _sb.Length = 0;
                        _sb.Append(m.Icon).Append(' ').Append(m.Name).Append(' ');
                        // The shown number is the slot index plus one, except index 9, which is
                        // shown as 0: slot 0 shows 1, slot 9 shows 0.
                        if (on) _sb.Append(slot == 9 ? 0 : slot + 1).Append('번');
                        else _sb.Append("등록");
                        ch.B.text = _sb.ToString();
                        Theme.BorderColor(ch.B, on ? Theme.Green : Theme.Line);
                        ch.B.style.backgroundColor = on ? Theme.Rgb(0x1F2A1A) : Theme.Rgba(30, 32, 38, 0.85f);
                        ch.B.style.color = on ? Theme.Rgb(0x9EFF8A) : Theme.Text2;
                    }
                    ch.B.style.display = DisplayStyle.Flex;
                }
            }
            // Surplus chips are hidden and their Id cleared, so OnChipClick ignores them.
            for (int i = used; i < _chips.Count; i++)
            {
                _chips[i].B.style.display = DisplayStyle.None;
                _chips[i].Id = null;
            }
            _chipEmpty.style.display = used == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Returns the index of the first non-empty quickslot whose key is exactly "skill:"
        /// followed by the id, or -1. The length check plus an ordinal compare from offset 6 avoids
        /// building the key string.
        /// </summary>
        private int SlotOf(string id)
        {
            var qs = _sim.Player.Quickslots;
            for (int i = 0; i < qs.Length; i++)
            {
                if (qs[i].IsEmpty) continue;
                string k = qs[i].Key;
                if (k.Length == 6 + id.Length && k.StartsWith("skill:") && string.CompareOrdinal(k, 6, id, 0, id.Length) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Grows the chip pool until index i exists; chips are never removed, only hidden.
        /// </summary>
        private Chip ChipAt(int i)
        {
            while (_chips.Count <= i)
            {
                var c = new Chip();
                c.B = Widgets.Button(string.Empty, null);
                Theme.Padding(c.B, 5, 9);
                c.B.style.fontSize = 12;
                c.B.style.marginRight = 6;
                c.B.style.marginBottom = 3;
                var cap = c;
                c.B.clicked += () => OnChipClick(cap);
                _learned.Add(c.B);
                _chips.Add(c);
            }
            return _chips[i];
        }

        /// <summary>
        /// Toggles the chip's skill on the bar, reports the result in a toast, then saves and
        /// refreshes so the chip shows its new slot.
        /// </summary>
        private void OnChipClick(Chip ch)
        {
            if (_sim == null || ch.Id == null) return;
            if (_sim.IsSkillOnBar(ch.Id))
            {
                _sim.RemoveSkillFromBar(ch.Id);
                CraftToast.Show("퀵슬롯에서 해제");
            }
            else if (_sim.AssignSkillToBar(ch.Id))
                CraftToast.Show("퀵슬롯에 등록");
            else
                CraftToast.Show("퀵슬롯이 가득 찼어요");
            OnSave?.Invoke();
            Refresh();
        }

        /// <summary>
        /// Refunds an owned node or allocates an unowned one, using the owned sets from the last
        /// Refresh, which are the player's current state because every change path ends in Refresh.
        /// </summary>
        private void OnNodeClick(NodeUI u)
        {
            if (_sim == null) return;
            var n = u.N;
            if (n.Kind == PassiveKind.Start) return;
            var p = _sim.Player;
            // The cost is rounded once and the same value is added on refund and subtracted on
            // allocation, so points balance across a round trip.
            int cost = MathJs.RoundI(n.Cost);
            bool add;
            if (_owned.Contains(n.Id))
            {
                // Refund checks run against the set without "start"; allocation checks below use
                // the set that includes it.
                if (!PassiveTreeData.CanRefund(n.Id, _ownedNoStart))
                {
                    CraftToast.Show("이 노드를 빼면 상위 노드가 끊깁니다");
                    return;
                }
                p.PassiveNodes.Remove(n.Id);
                p.SkillPoints += cost;
                add = false;
            }
            else
            {
                if (!PassiveTreeData.CanAllocate(n.Id, _owned))
                {
                    CraftToast.Show("연결된 노드를 먼저 배치하세요");
                    return;
                }
                if (p.SkillPoints < cost)
                {
                    CraftToast.Show("단련 포인트가 부족합니다");
                    return;
                }
                p.PassiveNodes.Add(n.Id);
                p.SkillPoints -= cost;
                add = true;
            }
            // Player data is changed first, then the simulation is told to reapply the tree before
            // the quickslot bar is touched.
            _sim.ApplyPassiveTree();
            if (!string.IsNullOrEmpty(n.SkillId))
            {
                // Learning a skill node tries to place it on the bar; if the bar is full the toast
                // directs the player to the strip below. Refunding removes it from the bar.
                if (add)
                {
                    _sb.Length = 0;
                    _sb.Append(n.Name);
                    if (_sim.AssignSkillToBar(n.SkillId))
                        CraftToast.Show(_sb + " 배움 · 퀵슬롯 등록");
                    else
                        CraftToast.Show(_sb + " 배움 · 퀵슬롯이 가득 참(아래에서 등록)");
                }
                else
                {
                    _sim.RemoveSkillFromBar(n.SkillId);
                    CraftToast.Show(n.Name + " 학습 해제");
                }
            }
            OnSave?.Invoke();
            Refresh();
        }

        /// <summary>
        /// Suppressed while a press or drag is active; the builder runs with the node captured when
        /// the tooltip is built.
        /// </summary>
        private void ShowTip(NodeUI u, Vector2 cursor)
        {
            if (_sim == null || Tip.I == null || _dragging) return;
            var cap = u;
            Tip.I.ShowRich(box => BuildTip(box, cap.N), cursor, HexColor(PassiveTreeData.BRANCH_COLOR[u.N.Branch]));
        }

        /// <summary>
        /// Builds the tooltip lines: title in the branch color, info text, then either skill
        /// cooldown and cast time or the aura description, and for non-start nodes the cost and
        /// whether a click would refund, allocate or is blocked.
        /// </summary>
        private void BuildTip(VisualElement box, PassiveNode n)
        {
            var p = _sim.Player;
            bool owned = n.Kind == PassiveKind.Start || _owned.Contains(n.Id);
            Tooltip.Line(box, n.Name, HexColor(PassiveTreeData.BRANCH_COLOR[n.Branch]), 13, true);
            if (!string.IsNullOrEmpty(n.Info)) Tooltip.Line(box, n.Info, Theme.Text2, 12);
            if (n.Kind == PassiveKind.Skill && !string.IsNullOrEmpty(n.SkillId))
            {
                if (SkillNodes.PROC_SKILL_BY_ID.TryGetValue(n.SkillId, out var m))
                {
                    _sb.Length = 0;
                    // Cooldown and cast time are rounded to whole seconds; a cast time of zero or
                    // less is labeled as instant.
                    _sb.Append("액티브 스킬 · 쿨 ").Append(MathJs.RoundI(m.Cooldown)).Append('s');
                    if (m.CastTime > 0f) _sb.Append(" · 시전 ").Append(MathJs.RoundI(m.CastTime)).Append('s');
                    else _sb.Append(" · 즉시");
                    Tooltip.Line(box, _sb.ToString(), Theme.Green, 12);
                }
                if (owned)
                    Tooltip.Line(box, _sim.IsSkillOnBar(n.SkillId) ? "퀵슬롯 등록됨(아래 스트립에서 해제)" : "아래 \"배운 스킬\"에서 퀵슬롯 등록",
                        Theme.Rgb(0x66D2FF));
            }
            else
                Tooltip.Line(box, PassiveTreeData.AuraDesc(n.Aura), Theme.Green);
            if (n.Kind != PassiveKind.Start)
            {
                _sb.Length = 0;
                _sb.Append(PassiveTreeData.BRANCH_KO[n.Branch]).Append(" · ").Append(KindKo(n.Kind)).Append(" · ").Append(MathJs.RoundI(n.Cost)).Append(" SP");
                Tooltip.Line(box, _sb.ToString(), Theme.Gold);
                if (owned)
                {
                    if (PassiveTreeData.CanRefund(n.Id, _ownedNoStart))
                        Tooltip.Line(box, "클릭하여 환불 (+" + MathJs.RoundI(n.Cost) + " SP)", Theme.Rgb(0x66D2FF));
                    else
                        Tooltip.Line(box, "환불 불가 (경로 유지 필요)", Theme.Rgb(0xFF7A6A));
                }
                else if (PassiveTreeData.CanAllocate(n.Id, _owned))
                {
                    if (p.SkillPoints >= MathJs.RoundI(n.Cost))
                        Tooltip.Line(box, "클릭하여 배치 (-" + MathJs.RoundI(n.Cost) + " SP)", Theme.Rgb(0x66D2FF));
                    else
                        Tooltip.Line(box, "단련 포인트 부족", Theme.Rgb(0xFF7A6A));
                }
                else
                    Tooltip.Line(box, "연결된 노드를 먼저 배치", Theme.Rgb(0xFF7A6A));
            }
        }

        /// <summary>
        /// Skill, Keystone and Notable get their own labels; every other kind falls through to the
        /// small-node label.
        /// </summary>
        private static string KindKo(PassiveKind k)
        {
            switch (k)
            {
                case PassiveKind.Skill: return "액티브";
                case PassiveKind.Keystone: return "핵심";
                case PassiveKind.Notable: return "강화";
            }
            return "소형";
        }

        /// <summary>
        /// With origin (0, 0), a view point v appears at (_panX + v.x * _zoom, _panY + v.y * _zoom)
        /// in the canvas.
        /// </summary>
        private void ApplyView()
        {
            _view.style.translate = new Translate(_panX, _panY);
            _view.style.scale = new Scale(new Vector2(_zoom, _zoom));
        }

        /// <summary>
        /// Every call restarts the settle countdown; only the first call of a burst shows the
        /// shield and hides the tooltip.
        /// </summary>
        private void BeginInteract()
        {
            _settle = SETTLE;
            if (_interacting) return;
            _interacting = true;
            _shield.style.display = DisplayStyle.Flex;
            Tip.Hide();
        }

        private void EndInteract()
        {
            if (!_interacting) return;
            _interacting = false;
            _shield.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Any left press on the canvas starts a potential drag and captures the pointer, whether
        /// or not it landed on a node.
        /// </summary>
        private void OnCanvasDown(PointerDownEvent e)
        {
            if (e.button != 0) return;
            _downNode = _pendingNode;
            _pendingNode = null;
            _dragging = true;
            _moved = 0f;
            _last = e.position;
            _canvas.CapturePointer(e.pointerId);
            Tip.Hide();
        }

        private void OnCanvasMove(PointerMoveEvent e)
        {
            if (!_dragging) return;
            var pos = e.position;
            float dx = pos.x - _last.x, dy = pos.y - _last.y;
            _last = pos;
            // Movement is summed before it is applied, so the first few pixels are not panned:
            // with steps of 2, 2 and 3 px, only the third step, which takes the total to 7, moves
            // the view by its 3 px.
            _moved += Mathf.Abs(dx) + Mathf.Abs(dy);
            if (_moved < DRAG_TH) return;
            BeginInteract();
            _panX += dx; _panY += dy;
            ApplyView();
        }

        private void OnCanvasUp(PointerUpEvent e)
        {
            if (!_dragging) return;
            _dragging = false;
            if (_canvas.HasPointerCapture(e.pointerId)) _canvas.ReleasePointer(e.pointerId);
            // A click fires only when total travel stayed under DRAG_TH and the press started on a
            // node; where the release happened is not checked.
            if (_moved < DRAG_TH && _downNode != null) OnNodeClick(_downNode);
            _downNode = null;
        }

        /// <summary>
        /// Zooms by one step per wheel event, up for a negative delta, clamped to [ZOOM_MIN,
        /// ZOOM_MAX], and keeps the tree point under the cursor fixed.
        /// </summary>
        private void OnWheel(WheelEvent e)
        {
            e.StopPropagation();
            var mp = _canvas.WorldToLocal(e.mousePosition);
            float prev = _zoom;
            float factor = e.delta.y < 0f ? ZOOM_STEP : 1f / ZOOM_STEP;
            _zoom = Mathf.Max(ZOOM_MIN, Mathf.Min(ZOOM_MAX, _zoom * factor));
            // At either clamp limit the zoom does not change, so nothing is panned and no
            // interaction starts.
            if (Mathf.Approximately(_zoom, prev)) return;
            // Example: zoom 1 to 1.12 with the cursor at x = 500 and _panX = 300 gives 500 - 200 *
            // 1.12 = 276, and the tree point under the cursor stays (500 - 276) / 1.12 = 200.
            _panX = mp.x - (mp.x - _panX) * (_zoom / prev);
            _panY = mp.y - (mp.y - _panY) * (_zoom / prev);
            BeginInteract();
            ApplyView();
        }

        /// <summary>
        /// Counts the settle timer down only while open and ends the interaction when it reaches
        /// zero; while closed the countdown pauses.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open) return;
            if (_settle <= 0f) return;
            _settle -= dt;
            if (_settle <= 0f) EndInteract();
        }

        /// <summary>
        /// End positions are in view pixels; A and B are the node ids used to decide whether the
        /// edge is drawn as owned.
        /// </summary>
        private struct Edge { public float Ax, Ay, Bx, By; public string A, B; }
    }
}
