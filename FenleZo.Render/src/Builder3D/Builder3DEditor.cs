/*
 * Runs a 3D blueprint editor frame by frame. Tick updates the 3D panel pose, reads mouse and
 * keyboard, eases the orbit target and zoom, keeps the camera above a floor height, draws sky and
 * environment, advances the motor preview and mirroring, then refreshes the gizmo and panel
 * readouts. A left press goes through a fixed priority chain: gizmo handle, tube drawing,
 * motor-link pick, wire-point edit, paste, detail cut, part pick, then marquee, and the move and
 * release handlers follow the same modes. Orbit, pan, WASD moves, zoom and FrameAll all share the
 * camera transform, the orbit target and goal, and the distance goal, so each one resyncs the
 * fields it changes. Picking first culls each active part by renderer bounds, then ray-tests its
 * CPU triangle buffer in the part's local space; ground hits intersect the plane y = 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;

namespace FenleZo.Render.Builder3D
{
    /// <summary>3D blueprint-building editor:
    ///   * orbit + pan (MMB / Space+LMB) + soft zoom + gizmo + WASD
    ///   * RMB: hold = orbit around surface hit point</summary>
    public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
    {
        /// <summary>
        /// Frames left in which Tick eases the orbit target 6% toward _orbitGoal each frame;
        /// FrameAll zeroes it so a framing jump is not pulled back.
        /// </summary>
        private int _pivotFrames;

        /// <summary>
        /// Each scroll notch multiplies the distance goal by (1 + 0.14)^-notch, clamped to
        /// 0.25..60; e.g. one notch in from 10 gives 10 / 1.14 ≈ 8.77.
        /// </summary>
        const float ZOOM_MIN = 0.25f, ZOOM_MAX = 60f, ZOOM_STEP = 0.14f;
        /// <summary>
        /// World point captured on RMB press; every orbit step of that hold rotates around it.
        /// </summary>
        private Vector3 _rotPivot;
        /// <summary>
        /// _rmbDown lasts from RMB press to release; _rmbPivoted turns true once the accumulated
        /// motion passes the dead zone and then stays true for that hold.
        /// </summary>
        private bool _rmbDown, _rmbPivoted;
        /// <summary>
        /// Sum of |dx| + |dy| mouse deltas since the RMB press, compared against 4 to tell a click
        /// from an orbit drag.
        /// </summary>
        private float _rmbAcc;
        private bool _spacePan;
        /// <summary>
        /// True while a pan drag is latched; _panLast holds the previous frame's cursor so each
        /// frame pans by the difference only.
        /// </summary>
        private bool _panning;
        private Vector2 _panLast;
        /// <summary>
        /// Marquee press position; null when no marquee is pending. _marqActive turns true only
        /// after 5 px of motion, and _marqShift keeps the shift state from the press.
        /// </summary>
        private Vector2? _marqStart;
        private bool _marqActive, _marqShift;
        /// <summary>
        /// Pending or active object drag; null when none. It holds the press ground point and each
        /// moved part's starting position.
        /// </summary>
        private ObjDrag? _objDrag;
        private Builder3DRunner _runner;
        /// <summary>
        /// Cursor position saved just before locking; a no-drag right click is reported here on
        /// release instead of at the current position.
        /// </summary>
        private Vector2 _lockOrigin;
        private Light _sun;
        private Material _lineMat;
        private AmbientMode _prevAmbientMode;
        private Color _prevAmbient;
        private bool _ambientSaved;
        private const float GROUND_R = 26f, GROUND_Y = -0.006f, SKY_R = 60f;
        private Matrix4x4[] _envGrass;
        private int _envGrassCount;
        private Mesh _envGrassMesh;
        private RenderParams _envGrassRp;
        private bool _envGrassOk;
        private Mesh[] _envTreeMesh;
        private InstBatch<TreeInstance>[] _envTreeBatch;
        private Material _envLeafMat;
        private RenderParams _envTreeRp;
        private bool _envTreeOk;
        private const float PAD_R = 6.5f;

        // ---- mesh clipboard ----
        private List<ClipEntry> _clip;
        private Transform _pasteGhost;
        private bool _pasteActive;

        // ---- tube drawing ----
        private bool _wireDraw;
        private bool _wireActive;
        private Transform _wirePreview;
        private PartView _wireEdit;

        // ---- motor test-run ----
        private bool _motorPreview, _motorLinkPick;
        private double _previewT;

        // ---- mesh detail ----
        private PartView _detail;
        private int _cutAxis;
        private float _cutT;
        private Transform _cutLine;

        private int _activeDocId;
        private int _bpSeq;

        private string _dragPayload;

        private static Builder3DEditor _inst;

        // ---------------- scene refs ---------------------------------
        private readonly Transform _root, _modelRoot, _jointRoot;
        private readonly Camera _cam;
        private Material _matOpaque, _matGlass, _matJoint, _matSky, _matGround;
        private Transform _skyTr;
        private Volume _volume;
        private VolumeProfile _volProfile;
        private DepthOfField _dof;
        /// <summary>
        /// Shader property IDs are resolved once so per-frame material writes skip string lookups.
        /// </summary>
        private static readonly int ID_BASE = Shader.PropertyToID("_BaseColor");
        private static readonly int ID_EMIS = Shader.PropertyToID("_EmissionColor");
        private static readonly int ID_EMISI = Shader.PropertyToID("_EmissionIntensity");
        private static readonly int ID_STYLE = Shader.PropertyToID("_Style");
        private static readonly int ID_SKY_TOP = Shader.PropertyToID("_Top");
        private static readonly int ID_SKY_HOR = Shader.PropertyToID("_Horizon");
        private static readonly int ID_SKY_BEL = Shader.PropertyToID("_Bottom");
        private static readonly int ID_SKY_FALL = Shader.PropertyToID("_Falloff");

        // ============================================================
        private readonly TinyGizmo _gizmo;

        /// <summary>
        /// Primary selected part; ComputePivot orbits around it, and single-part resize writes to
        /// it.
        /// </summary>
        private PartView _sel;
        private Vector3 _groupCentroid;
        private Dictionary<PartView, GroupBase> _groupBase;
        /// <summary>
        /// Group size at drag start; OnResize divides the new size by it to get a scale ratio, and
        /// does nothing while it is null.
        /// </summary>
        private Vector3? _groupSize0;
        private Vector3 _cascAnchor;
        private Quaternion _cascAnchorQ;
        private List<CascKid> _cascKids;
        private BlueprintKind _docKind = BlueprintKind.Part;
        private WeaponLineKind _docLine = WeaponLineKind.None;
        private WeaponRole _docRole = WeaponRole.None;
        private bool _mirror;
        private int _addCount;

        // ---------------- layout & panel ------------------------------
        private int _jointUsed;

        private readonly System.Action _onSaved;
        private readonly Func<Blueprint, CraftResult> _onCraft;
        private readonly Action<Dictionary<string, ItemSkin>> _saveItemSkins;
        private readonly Func<string, int> _heldOf;
        private readonly bool _isAdmin;

        private Builder3DPanel _panel;
        private BuilderPanel3DHost _panel3D;

        private Action<string> _flashHook;

        private Action _unregWindow;

        private static HashSet<string> _partOnlySet;
        private static readonly HashSet<string> SWAP_BLOCKED = new HashSet<string>
        {
            StatKeys.MoveSpeed, StatKeys.Accel, StatKeys.Grav,
            CarDeck.Comfort, CarDeck.Stability, CarDeck.Power,
        };

        // ---------------- camera -------------------------------------
        private void SetupCamera()
        {
            // Fixed starting pose; the distance goal is then set to the real distance so ApplyZoom
            // does not move the camera on the first frame.
            _cam.transform.position = new Vector3(4.2f, 3.6f, 4.2f);
            _cam.transform.LookAt(_orbitTarget);
            _cam.fieldOfView = 45; _cam.nearClipPlane = 0.05f; _cam.farClipPlane = 200;
            _camDistGoal = Vector3.Distance(_cam.transform.position, _orbitTarget);
            // Attaches a Builder3DRunner to the root object and points its Owner back at this
            // editor.
            _runner = _root.gameObject.AddComponent<Builder3DRunner>();
            _runner.Owner = this;
        }

        // ---------------- gizmo events -------------------------------
        private void WireGizmo()
        {
            // At drag start any motor preview is stopped. Alt duplicates first, so the copy is
            // what gets captured, and then either the group or the cascade is captured depending
            // on mode.
            _gizmo.OnStart = () =>
            {
                StopMotorPreview();
                if (_gizmo.AltDown) DupForDrag();   // alt-drag = duplicate
                if (_gizmo.Mode == GizmoMode.Group) CaptureGroup();
                else if (_wpSel < 0) CaptureCascade();      // a joint moves its whole branch
            };
            // Each drag step goes to exactly one path: group move, selected wire point, or cascade
            // move followed by a joint rebuild.
            _gizmo.OnChange = op =>
            {
                if (_gizmo.Mode == GizmoMode.Group) { ApplyGroupMove(); return; }
                if (_wpSel >= 0) { OnWirePointDrag(); return; }
                ApplyCascade(op);
                RebuildJoints();
            };
            // Clearing the captured group and cascade forces the next drag to recapture; every
            // finished drag pushes one history entry, so it undoes as one step.
            _gizmo.OnEnd = _ =>
            {
                _cascKids = null; _groupBase = null;
                if (_wpSel < 0) RebuildJoints();
                PushHistory();
            };
            _gizmo.OnResize = size =>
            {
                // group resize: Y alone = uniform along Y; otherwise scale by X
                if (_gizmo.Mode == GizmoMode.Group)
                {
                    if (!_groupSize0.HasValue) return;
                    Vector3 g0 = _groupSize0.Value;
                    // Example: with a start group size of 2×1×2, a new size of 2×3×2 leaves x and
                    // z unchanged, so ApplyGroupScaleY(3) runs; 4×1×2 gives ApplyGroupScale(2)
                    // from the x ratio. The 1e-6 checks avoid dividing by a near-zero size.
                    if (Mathf.Abs(size.x - g0.x) < 1e-6f && Mathf.Abs(size.z - g0.z) < 1e-6f && g0.y > 1e-6f)
                        ApplyGroupScaleY(size.y / g0.y);
                    else if (g0.x > 1e-6f) ApplyGroupScale(size.x / g0.x);
                    return;
                }
                // Single-part resize ignores fixed parts; the new size is stored as double3, and
                // then mesh, material, bill of materials and joints are rebuilt from it.
                if (_sel == null || IsFixed(_sel)) return;
                _sel.Size = new Unity.Mathematics.double3(size.x, size.y, size.z);
                RebuildPartMesh(_sel); ApplyPartMaterial(_sel, true); RefreshBom(); RebuildJoints();
            };
        }

        // ===============================================================
        //  Tick
        // ===============================================================
        internal void Tick(float dt)
        {
            _panel3D?.UpdatePose();              // panel must track before input reads layout
            HandleMouse();
            HandleKeyboard();
            // Pivot easing is a fixed fraction per frame, not scaled by dt, so it runs for exactly
            // _pivotFrames frames.
            if (_pivotFrames > 0)
            {
                _orbitTarget = Vector3.Lerp(_orbitTarget, _orbitGoal, 0.06f);
                _pivotFrames--;
            }
            ApplyCamMove();
            ApplyZoom();
            // The camera height is floored at -3 after all moves and zoom, and before LookAt, so
            // the final orientation matches the clamped position.
            var cp0 = _cam.transform.position;
            if (cp0.y < -3f) { cp0.y = -3f; _cam.transform.position = cp0; }
            // LookAt runs after every position change this frame, so the camera always ends up
            // facing the current orbit target.
            _cam.transform.LookAt(_orbitTarget);
            _panel3D?.UpdatePose();              // + zoom → settle same frame
            UpdateSkyDome();
            DrawGameEnv();
            if (_motorPreview)
            {
                // Preview time advances only while the preview runs, so ApplyMotorPreview sees
                // time spent in preview rather than wall time.
                _previewT += dt;
                ApplyMotorPreview();
            }
            if (_mirror) SyncMirrors();
            // The gizmo updates after mirrors and drags have moved parts, so its handles follow
            // the final transforms.
            _gizmo.Update();
            _panel?.RefreshXform();
            _panel?.RefreshZoom();
        }

        // ---------------- modern-input mouse -------------------------
        private void HandleMouse()
        {
            // With no mouse device the whole mouse path, including zoom and hover, is skipped.
            var mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 scr = mouse.position.ReadValue();
            // Modifiers read as false when there is no keyboard.
            bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            bool alt = Keyboard.current != null && Keyboard.current.altKey.isPressed;

            // ---- soft zoom ---
            float scrY = mouse.scroll.ReadValue().y;
            // UI over the viewport is a zoom barrier.
            bool overUi = _panel != null && _panel.IsPointerOverUi(scr);
            if (!overUi && Mathf.Abs(scrY) > 0.01f)
            {
                // If the goal has drifted from the real distance by more than twice that distance,
                // it restarts from the real distance; e.g. distance 5 and goal 20 gives |15| > 10,
                // so the goal becomes 5 before the notch applies.
                float camDist = Vector3.Distance(_cam.transform.position, _orbitTarget);
                if (Mathf.Abs(_camDistGoal - camDist) > camDist * 2f)
                    _camDistGoal = camDist;
                // Scroll values above 20 are treated as 120-per-notch wheel units (120 → 1, 240 →
                // 2); smaller values are used as they are, and the result is limited to ±4
                // notches.
                float st = Mathf.Abs(scrY) > 20f ? scrY / 120f : scrY;
                st = Mathf.Clamp(st, -4f, 4f);
                // The exponent is negated, so a positive scroll shrinks the distance and zooms in.
                _camDistGoal = Mathf.Clamp(_camDistGoal * Mathf.Pow(1f + ZOOM_STEP, -st), ZOOM_MIN, ZOOM_MAX);
            }

            // ---- RMB hold: only press/release matters; never zooms ---
            if (mouse.rightButton.wasPressedThisFrame && !_spacePan)
            {
                // A press while space-panning is ignored. Otherwise the state is reset and the
                // pivot is computed at the cursor before the pointer is locked.
                _rmbDown = true; _rmbPivoted = false; _rmbAcc = 0f;
                _rotPivot = ComputePivot(scr);
                LockPointer();
            }

            // ---- RMB drag: after a small dead zone → orbit around _rotPivot ----
            if (_rmbDown)
            {
                // Deltas are read every held frame; until the 4-unit dead zone is passed they only
                // accumulate, and after it each delta orbits, with y inverted.
                Vector2 md = mouse.delta.ReadValue();
                if (!_rmbPivoted)
                {
                    _rmbAcc += Mathf.Abs(md.x) + Mathf.Abs(md.y);
                    if (_rmbAcc >= 4f) _rmbPivoted = true;
                }
                if (_rmbPivoted) OrbitAroundPivot(md.x, -md.y);
            }

            // On release the pointer is unlocked; if the hold never passed the dead zone, it
            // counts as a right click at the saved press position.
            if (mouse.rightButton.wasReleasedThisFrame)
            {
                ReleasePointerLock();
                bool dragged = _rmbPivoted;
                _rmbDown = false;
                if (!dragged && !_spacePan) RightClickNoDrag(_lockOrigin);
            }

            // ---- pan: MMB, or Space+LMB (single drag-start) ----
            bool panHeld = mouse.middleButton.isPressed || (_spacePan && mouse.leftButton.isPressed);
            // Latching records the cursor on the first pan frame, so the first delta is zero and
            // the view does not jump.
            if (panHeld && !_panning) { _panning = true; _panLast = scr; }
            else if (!panHeld && _panning) { _panning = false; }
            if (_panning)
            {
                PanCamera(scr - _panLast);
                _panLast = scr;
            }

            // ---- LMB ----
            var lmbDown = mouse.leftButton.wasPressedThisFrame;
            // A held left button, outside space-pan, feeds OnLeftMove; otherwise gizmo hover
            // updates only when no gizmo drag or RMB hold is in progress.
            var lmbHeld = mouse.leftButton.isPressed;
            if (lmbDown && !_spacePan) OnLeftDown(scr, shift, alt);
            if (lmbHeld && !_spacePan) OnLeftMove(scr, shift);
            else if (!_gizmo.Dragging && !_rmbDown) _gizmo.UpdateHover(scr);
            if (mouse.leftButton.wasReleasedThisFrame) OnLeftUp(scr);

            // Detail hover follows the cursor only while the left button is up.
            if (_detail != null && !lmbHeld) OnDetailMove(scr);

            // paste ghost sticks to ground at cursor
            if (_pasteActive && _pasteGhost != null && GroundPoint(scr, out var gp))
                _pasteGhost.position = new Vector3(gp.x, _pasteGhost.position.y, gp.z);
        }

        /// <summary>
        /// Each branch consumes the click and returns, so only the first matching mode acts; the
        /// order below sets the priority.
        /// </summary>
        private void OnLeftDown(Vector2 pos, bool shift, bool alt)
        {
            // try gizmo first (axis or resize handle)
            if (_gizmo.PointerDown(pos, alt)) return;

            // If the press misses the ground, the stroke starts with an empty point list and
            // OnLeftMove adds the first point.
            if (_wireDraw)                    // tube anchor drawing
            {
                _wireActive = true;
                _wirePts.Clear();
                if (GroundPoint(pos, out var g0)) _wirePts.Add(g0);
                return;
            }

            // A motor-link click always ends here, even on empty space or on the selected part
            // itself. Links are stored by part Id without duplicates, and each new link is pushed
            // as an undoable edit.
            if (_motorLinkPick && _sel != null)
            {
                var target = PickMeshAt(pos);
                if (target != null && target != _sel)
                {
                    var pm = PartMotorOf(_sel);
                    // The link list is created on first use.
                    pm.Links ??= new List<int>();
                    if (!pm.Links.Contains(target.Id))
                    {
                        pm.Links.Add(target.Id);
                        _panel?.RefreshMotor();
                        PushHistory();              // link = an edit: undo/save
                    }
                }
                return;
            }

            // wire-point selection (handles near the selected tube)
            if (_wireEdit != null)
            {
                // While a tube is being edited, a handle pick wins over inserting a point on the
                // tube; a miss on both clears the wire-point selection, and the click never
                // reaches part selection.
                int h = PickWireHandle(pos);
                if (h >= 0) { SelectWirePoint(h); return; }
                // click ON the tube = ADD a point there
                if (RaycastPart(_wireEdit, pos, out var hit)) { InsertWirePoint(hit); return; }
                SelectWirePoint(-1);
                return;
            }

            // While a paste is pending, the click places it and nothing else happens.
            if (_pasteActive) { PlacePaste(pos); return; }

            if (_detail != null)
            {
                // only a click ON the detailed mesh cuts — clicking anything else
                // (another part, the floor) must reach the selection pick so you
                // can leave detail mode with a click
                if (_cutLine != null && PickMeshAt(pos) == _detail) { CutDetail(); return; }
            }

            // Example: with three parts selected, a plain click on one of them keeps all three
            // selected and drags them together; with shift it toggles through Select and no drag
            // starts.
            PartView hitPart = PickMeshAt(pos);
            if (hitPart != null)
            {
                // plain left-click on an already-selected part keeps the
                // multi-selection for a move drag
                if (!_selSet.Contains(hitPart) || _selSet.Count <= 1 || shift)
                    Select(hitPart, shift);
                if (!shift) BeginObjDrag(pos);
            }
            else
            {
                // An empty-space press only arms a marquee; it becomes visible after 5 px of
                // motion, and otherwise the release deselects.
                _marqStart = pos;
                _marqShift = shift;
                _marqActive = false;
            }
        }

        private void OnLeftMove(Vector2 pos, bool shift)
        {
            // An active gizmo drag takes all pointer motion, with shift passed on to it.
            if (_gizmo.Dragging) { _gizmo.PointerMove(pos, shift); return; }

            if (_wireDraw && _wireActive)
            {
                // Points are sampled on the ground plane; a frame whose ray misses the ground adds
                // nothing.
                if (GroundPoint(pos, out var gp))
                {
                    // keep sampled ground points, min 8 cm spacing so a
                    // still hand doesn't pile up duplicates
                    if (_wirePts.Count == 0 ||
                        Vector3.Distance(gp, _wirePts[_wirePts.Count - 1]) > 0.08f)
                    {
                        _wirePts.Add(gp);
                        UpdateWirePreview();
                    }
                }
                return;
            }

            // Positions come from the captured base plus the ground offset since the press, not
            // per-frame increments, so motion does not drift. Example: press ground (1,0,1) and
            // cursor ground (3,0,0) give dx = 2 and dz = -1, applied to every captured part; y
            // stays unchanged.
            if (_objDrag.HasValue)
            {
                var od = _objDrag.Value;
                Vector2 dv = pos - od.S;
                if (!od.Active && dv.magnitude < 5f) return;   // dead zone (like marquee)
                // A frame whose ray misses the ground is skipped without marking the drag active.
                if (!GroundPoint(pos, out var gp)) return;
                od.Active = true;
                _objDrag = od;
                float dx = gp.x - od.G0.x, dz = gp.z - od.G0.z;
                foreach (var kv in od.Base)
                    kv.Key.Tr.position = new Vector3(kv.Value.x + dx, kv.Value.y, kv.Value.z + dz);
                RebuildJoints();
                _panel?.RefreshXform();
                _gizmo.Update();
                return;
            }

            // Marquee shows only after 5 px of motion; below that the press still counts as a
            // click.
            if (!_marqStart.HasValue) return;
            Vector2 d = pos - _marqStart.Value;
            if (!_marqActive && d.magnitude < 5f) return;  // dead zone (~5px)
            _marqActive = true;
            _panel?.SetMarquee(_marqStart, pos);
        }

        private void OnLeftUp(Vector2 pos)
        {
            // A gizmo drag ends through the gizmo, which fires OnEnd.
            if (_gizmo.Dragging) { _gizmo.PointerUp(); return; }

            // Releasing finishes the tube and leaves draw mode, so each activation draws one
            // stroke.
            if (_wireDraw && _wireActive)
            {
                _wireActive = false;
                FinishWire();
                _wireDraw = false;
                return;
            }

            // Joints are rebuilt and history is pushed only when the drag passed its dead zone; a
            // plain click on a part records nothing.
            if (_objDrag.HasValue)
            {
                bool moved = _objDrag.Value.Active;
                _objDrag = null;
                if (moved) { RebuildJoints(); PushHistory(); }
                return;
            }

            // Marquee state is copied and cleared before selection runs, so the overlay is removed
            // even when nothing is hit.
            if (!_marqStart.HasValue) return;
            bool marqDone = _marqActive;
            var marqStartV = _marqStart.Value;
            bool shift = _marqShift;
            _marqStart = null;
            _marqActive = false;
            _panel?.SetMarquee(null, null);
            if (!marqDone)
            {
                if (!shift) Select(null, false);       // single click on empty → deselect
                return;
            }

            // The rectangle is normalized so dragging in any direction works. A part counts when
            // its transform origin projects inside it and lies in front of the camera (z > 0);
            // inactive parts are skipped.
            float minX = Mathf.Min(pos.x, marqStartV.x), maxX = Mathf.Max(pos.x, marqStartV.x);
            float minY = Mathf.Min(pos.y, marqStartV.y), maxY = Mathf.Max(pos.y, marqStartV.y);
            var hits = new List<PartView>();
            for (int i = 0; i < _meshes.Count; i++)
            {
                var pv = _meshes[i];
                if (!pv.Go.activeSelf) continue;
                Vector3 sp = _cam.WorldToScreenPoint(pv.Tr.position);
                if (sp.z > 0f && sp.x >= minX && sp.x <= maxX && sp.y >= minY && sp.y <= maxY)
                    hits.Add(pv);
            }
            // An empty marquee clears the selection unless shift was held at the press.
            if (hits.Count > 0) SelectMany(hits, shift);
            else if (!shift) Select(null, false);
        }

        /// <summary>
        /// The drag needs a ground hit at the press. Each selected part and all of its descendants
        /// go into one set, so a part that is both selected and a child of another selected part
        /// moves once.
        /// </summary>
        private void BeginObjDrag(Vector2 pos)
        {
            if (!GroundPoint(pos, out var g0)) return;
            var set = new HashSet<PartView>();
            foreach (var s in _selSet)
            {
                set.Add(s);
                var kids = Descendants(s);
                for (int i = 0; i < kids.Count; i++) set.Add(kids[i]);
            }
            if (set.Count == 0) return;
            var b = new Dictionary<PartView, Vector3>(set.Count);
            foreach (var pv in set) b[pv] = pv.Tr.position;
            _objDrag = new ObjDrag { G0 = g0, Base = b, Active = false, S = pos };
        }

        // ---------------- helpers ------------------------------------
        private bool GroundPoint(Vector2 screen, out Vector3 hit)
        {
            // Intersects the camera ray with the plane y = 0; rays parallel to the plane, or
            // hitting it behind the camera, fail. Example: origin y = 4 and direction y = -0.5
            // give t = 8.
            var r = _cam.ScreenPointToRay(screen);
            if (Mathf.Abs(r.direction.y) < 1e-6f) { hit = default; return false; }
            float tt = (0f - r.origin.y) / r.direction.y;
            if (tt < 0f) { hit = default; return false; }
            hit = r.origin + r.direction * tt;
            return true;
        }

        private PartView PickMeshAt(Vector2 screen)
        {
            // true triangle picking: each mesh is ray-tested against its own
            // CPU triangle buffer, nearest hit wins.
            var ray = _cam.ScreenPointToRay(screen);
            // Inactive parts are skipped, and the cheap bounds test runs before the per-triangle
            // test; the part with the smallest returned t wins, and null means nothing was hit.
            PartView best = null; float bt = float.MaxValue;
            for (int i = 0; i < _meshes.Count; i++)
            {
                var pv = _meshes[i];
                if (!pv.Go.activeSelf) continue;
                if (!pv.Mr.bounds.IntersectRay(ray)) continue;   // cheap cull first
                if (RaycastBuf(pv, in ray, out var tt) && tt < bt) { bt = tt; best = pv; }
            }
            return best;
        }

        private bool RaycastPart(PartView pv, Vector2 screen, out Vector3 point)
        {
            var ray = _cam.ScreenPointToRay(screen);
            // The world point is rebuilt from t along the world ray.
            if (RaycastBuf(pv, in ray, out var t)) { point = ray.origin + ray.direction * t; return true; }
            point = default; return false;
        }

        /// <summary>Ray in WORLD space vs the part's mesh triangles, tested in
        /// the part's local space. Optionally returns the hit triangle's normal.</summary>
        private bool RaycastBuf(PartView pv, in Ray worldRay, out float t, bool wantNormal = false, Vector3[] normalOut = null)
        {
            // Fewer than three indices means there are no triangles, so the test fails. The ray is
            // moved into the part's local space, so vertex data is tested without transforming it.
            t = float.MaxValue;
            var buf = pv.Buf;
            if (buf == null || buf.I.Count < 3) return false;
            Vector3 org = pv.Tr.InverseTransformPoint(worldRay.origin);
            Vector3 dir = pv.Tr.InverseTransformDirection(worldRay.direction);
            bool hit = false;
            var verts = buf.V; var idx = buf.I;
            // All whole triangles are tested and the smallest t is kept; leftover indices that do
            // not make a full triangle are ignored.
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                var a = verts[idx[i]]; var b = verts[idx[i + 1]]; var c = verts[idx[i + 2]];
                if (RayTri(in org, in dir, in a, in b, in c, out var tt) && tt < t)
                {
                    t = tt; hit = true;
                    // The normal, when asked for, belongs to the nearest triangle so far. It is in
                    // local space, and its sign follows the triangle's winding.
                    if (wantNormal && normalOut != null) normalOut[0] = Vector3.Cross(b - a, c - a).normalized;
                }
            }
            return hit;
        }

        /// <summary>
        /// Möller–Trumbore ray/triangle test: it solves for barycentric u, v and distance t, and
        /// accepts both faces because it checks |det|.
        /// </summary>
        private static bool RayTri(in Vector3 o, in Vector3 d, in Vector3 a, in Vector3 b, in Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            // A near-zero determinant means the ray is parallel to the triangle plane.
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, h) * inv;
            // A 1e-5 tolerance on u and v lets rays hitting a shared edge still register on one of
            // its triangles.
            if (u < -1e-5f || u > 1f + 1e-5f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < -1e-5f || u + v > 1f + 1e-5f) return false;
            t = Vector3.Dot(e2, q) * inv;
            // Hits at or behind the ray origin are rejected.
            return t > 1e-5f;
        }

        /// <summary>
        /// Pivot order: the selected part's origin, then the surface hit under the cursor, then the
        /// ground point, and finally a point along the ray at the current orbit distance.
        /// </summary>
        private Vector3 ComputePivot(Vector2 screen)
        {
            // a selected part is the pivot
            if (_sel != null) return _sel.Tr.position;
            {
                PartView hit = PickMeshAt(screen);
                if (hit != null)
                {
                    var ray = _cam.ScreenPointToRay(screen);
                    if (RaycastBuf(hit, in ray, out float tt))
                        return ray.origin + ray.direction * tt;
                }
            }
            if (GroundPoint(screen, out var gp)) return gp;
            var r = _cam.ScreenPointToRay(screen);
            return _cam.transform.position + r.direction * Vector3.Distance(_cam.transform.position, _orbitTarget);
        }

        /// <summary>Orbit around pivot world-space: yaw Y + pitch along cam-right.</summary>
        private void OrbitAroundPivot(float dx, float dy)
        {
            Vector3 P = _rotPivot;
            Vector3 camPos = _cam.transform.position;
            Vector3 tgt = _orbitTarget;

            // 0.006 rad per pixel; e.g. a 100 px sideways drag yaws about 34°.
            float yawR = dx * 0.006f;      // ↔ world Y
            float pitR = -dy * 0.006f;     // ↕ around right

            Vector3 up = Vector3.up;
            Quaternion qy = Quaternion.AngleAxis(yawR * Mathf.Rad2Deg, up);
            Vector3 fwd = (tgt - camPos).normalized;
            // right = fwd × up; when looking straight up or down this is near zero, so world right
            // is used instead.
            Vector3 right = Vector3.Cross(fwd, up);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.right; else right.Normalize();
            Quaternion qp = Quaternion.AngleAxis(pitR * Mathf.Rad2Deg, right);
            Quaternion q = qy * qp;   // apply pitch first, then yaw

            // Camera and target rotate together about the pivot, so the view keeps its relative
            // framing while swinging around the pivot.
            Vector3 newCamPos = q * (camPos - P) + P;
            Vector3 newTarget = q * (tgt - P) + P;

            // clamp extreme elevation (~80° from horizon)
            Vector3 f = (newTarget - newCamPos).normalized;
            // If the combined rotation would tilt the view more than about 80° from the horizon,
            // the pitch is dropped for this step and only yaw is applied.
            if (Mathf.Abs(f.normalized.y) > 0.985f)
            {
                newCamPos = qy * (camPos - P) + P;
                newTarget = qy * (tgt - P) + P;
            }

            _cam.transform.position = newCamPos;
            _orbitTarget = newTarget;
            // Goal and distance goal are synced to the new pose, so pivot easing and ApplyZoom do
            // not pull the camera back.
            _orbitGoal = newTarget;
            _camDistGoal = Vector3.Distance(newCamPos, newTarget);
        }

        /// <summary>Pan world-space so the object follows the cursor.</summary>
        private void PanCamera(Vector2 deltaPx)
        {
            if (deltaPx.sqrMagnitude < 1e-6f) return;
            float camDist = Vector3.Distance(_cam.transform.position, _orbitTarget);
            float fov = _cam.fieldOfView;
            // h is the world size of one pixel at the target distance. Example: distance 10 and
            // FOV 45 give 2·10·tan 22.5° ≈ 8.28, which over an 828 px tall view is about 0.01 per
            // pixel, then scaled by 2.2.
            float h = 2f * camDist * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, _cam.pixelHeight);
            // The offset is opposite the cursor motion, and camera and target move together, so
            // the scene appears to follow the cursor.
            Vector3 done = (-_cam.transform.right * deltaPx.x - _cam.transform.up * deltaPx.y) * h * 2.2f;
            _cam.transform.position += done;
            _orbitTarget += done;
            _orbitGoal = _orbitTarget;
        }

        private void ApplyCamMove()
        {
            if (_camKeys.Count == 0) return;
            // Movement stays horizontal: forward is flattened, and falls back to world forward
            // when looking straight down.
            Vector3 fwd = _cam.transform.forward; fwd.y = 0f;
            fwd = fwd.sqrMagnitude < 1e-6f ? Vector3.forward : fwd.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 delta = Vector3.zero;
            if (_camKeys.Contains('w')) delta += fwd;
            if (_camKeys.Contains('s')) delta -= fwd;
            if (_camKeys.Contains('d')) delta += right;
            if (_camKeys.Contains('a')) delta -= right;
            if (delta.sqrMagnitude < 1e-6f) return;
            // Normalizing keeps diagonal moves from being faster than straight ones.
            delta.Normalize();
            float dist = Vector3.Distance(_cam.transform.position, _orbitTarget);
            // Step per frame is 3% of the orbit distance, at least 0.08; e.g. distance 10 gives
            // 0.3.
            delta *= Mathf.Max(0.08f, dist * 0.03f);
            _cam.transform.position += delta;
            _orbitTarget += delta;
            _orbitGoal = _orbitTarget;
        }

        /// <summary>Smooth zoom along camera→target.</summary>
        private void ApplyZoom()
        {
            Vector3 toCam = _cam.transform.position - _orbitTarget;
            float curDist = toCam.magnitude;
            if (curDist < 1e-4f) return;
            float goalDist = _camDistGoal;
            // Each frame closes 18% of the remaining gap, keeping direction; e.g. going from 10
            // toward 5 gives 9.1, then about 8.36. Changes under 1e-4 stop the motion.
            float newDist = curDist + (goalDist - curDist) * 0.18f;
            if (Mathf.Abs(newDist - curDist) < 1e-4f) return;
            _cam.transform.position = _orbitTarget + toCam * (newDist / curDist);
        }

        public void FrameAll()
        {
            if (_meshes.Count == 0) return;
            // Framing uses the union of every part's renderer bounds.
            var b = _meshes[0].Mr.bounds;
            for (int i = 1; i < _meshes.Count; i++) b.Encapsulate(_meshes[i].Mr.bounds);
            Vector3 c = b.center; Vector3 s = b.size;
            _orbitTarget = c; _orbitGoal = c; _pivotFrames = 0;
            // Distance is 1.9 times the largest extent, at least 2.5; e.g. a 4-unit-wide model
            // gives 7.6.
            float need = Mathf.Max(2.5f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)) * 1.9f);
            var dir = (_cam.transform.position - c).normalized;
            // The current viewing direction is kept; if the camera sits on the center, a fixed
            // diagonal direction is used instead.
            if (dir.sqrMagnitude < 1e-4f) dir = new Vector3(1f, 0.8f, 1f).normalized;
            _cam.transform.position = c + dir * need;
            _camDistGoal = need;
        }

        private void LockPointer()
        {
            var m = Mouse.current;
            // The press position is saved before locking; the release handler uses it for the
            // no-drag right click.
            _lockOrigin = m != null ? m.position.ReadValue() : Vector2.zero;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void ReleasePointerLock()
        {
            // Does nothing when the cursor is already free and visible.
            if (Cursor.lockState == CursorLockMode.None && Cursor.visible) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
