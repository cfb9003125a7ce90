/*
 * Drives the build-placement camera and input while the simulation reports that placement is
 * active. Each frame, Update detects entering or leaving placement. On entry it switches the
 * shared follow camera into a flat, free-panning view, and on exit it restores the previous view;
 * while placing, it reads the keyboard, mouse buttons and wheel. Left clicks and drags become
 * placement, demolition or brush strokes for roads, fences, paths and farmland, while drags
 * without a brush and middle drags pan the camera. Hover picking uses PlacementPick with a column
 * list cached for a few frames, feeding both the simulation's hover tile and the depth-of-field
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.Data;
using FenleZo.UI;
using FenleZo.World;
using FenleZo.Net;

namespace FenleZo.Render
{
    /// <summary>
    /// An execution order of 150 makes this Update run after scripts with the default order of zero
    /// in the same frame.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class PlacementMode : MonoBehaviour
    {
        /// <summary>
        /// Single live instance, set by Awake or Ensure and cleared in OnDestroy.
        /// </summary>
        public static PlacementMode I { get; private set; }
        /// <summary>
        /// Mirrors the simulation's placing flag as of this component's last Update, so other code
        /// can read it without a simulation reference.
        /// </summary>
        public static bool IsPlacing { get; private set; }
        public static bool DeclutterSuppressed => IsPlacing;

        /// <summary>
        /// Returns the cached instance if there is one, else adopts an instance already in the
        /// scene, else adds one to the follow camera's GameObject, so repeated calls do not add a
        /// second component.
        /// </summary>
        public static PlacementMode Ensure()
        {
            if (I != null) return I;
            PlacementMode existing = FindAnyObjectByType<PlacementMode>();
            if (existing != null) { I = existing; return I; }
            FollowCamera cam = FollowCamera.Ensure();
            I = cam.gameObject.AddComponent<PlacementMode>();
            return I;
        }

        /// <summary>
        /// Runs after the scene loads, so the component exists without being placed in a scene by
        /// hand.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() => Ensure();

        /// <summary>
        /// Camera elevation and zoom captured on entering placement and restored on leaving it.
        /// </summary>
        private float _savedElev = 48f;
        private float _savedZoom = FenleZo.Render.FollowCamera.CHAR_ZOOM;
        private bool _wasPlacing;

        /// <summary>
        /// Pickable columns shared by hover and demolish picking; _colFrame is the frame they were
        /// last collected, and -1 forces a collect on first use.
        /// </summary>
        private readonly List<PlacementPick.Column> _columns = new List<PlacementPick.Column>(256);
        private int _colFrame = -1;

        /// <summary>
        /// Pixel distance a held button must travel from its press point before the hold counts as
        /// a drag.
        /// </summary>
        private const float DRAG_THRESHOLD = 3f;
        private const float ZOOM_FACTOR = 1.12f;
        /// <summary>
        /// Ten degrees in radians, about 0.1745, used by Q and E for fine rotation.
        /// </summary>
        private const float ROT_STEP_SMALL = 10f * (MathF.PI / 180f);

        /// <summary>
        /// When true, hover picking and new left-button actions are skipped; this class only reads
        /// it.
        /// </summary>
        public static bool PointerOverUi;

        /// <summary>
        /// Per-button press state: start and last positions drive drag detection and incremental
        /// panning, and the brush flags record which stroke the current left press started, so
        /// release knows which one to end.
        /// </summary>
        private bool _lmbDown, _lmbDragged;
        private Vector2 _lmbStart, _lmbLast;
        private bool _mmbDown, _mmbDragged;
        private Vector2 _mmbStart, _mmbLast;
        private bool _rmbDown, _rmbPivotSnapped;
        private Vector2 _rmbStart;
        private bool _roadBrush, _farmBrush;
        private bool _pathBrush;
        private bool _fenceBrush;

        private PlacementDof _dof;
        private PlacementGhost _ghost;

        private void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        private void OnDestroy()
        {
            // Clears the placing flag too, so readers don't see placement as active after the
            // component is gone.
            if (I == this) { I = null; IsPlacing = false; }
        }

        private void Update()
        {
            GameRoot gr = GameRoot.I;
            FollowCamera fc = FollowCamera.I;
            // Skips the frame until the game root, simulation and camera are all available; a
            // transition is still caught on the first ready frame because _wasPlacing keeps the
            // old state.
            if (gr == null || !gr.Ready || gr.Sim == null || fc == null || fc.Cam == null) return;

            Sim.Sim sim = gr.Sim;
            bool placing = sim.Placing;

            // Enter and exit run only on the frame the simulation's flag changes, compared against
            // the previous frame's value.
            if (placing && !_wasPlacing) _Enter(sim, fc);
            else if (!placing && _wasPlacing) _Exit(fc);
            _wasPlacing = placing;
            IsPlacing = placing;
            if (!placing) return;

            // Helpers are ensured on every placing frame because hover handling calls into the
            // depth-of-field helper without a null check.
            _EnsureHelpers();
            // Keeps the camera in free mode, pinning it at its current centre if it was switched
            // back to following.
            if (!fc.FreeMode) fc.SetFreeTarget(fc.CenterX, fc.CenterZ);

            _UpdateWasdPan(fc);
            _UpdateMouse(sim, fc, gr.WorldSeed);
            _UpdateWheel(sim, fc);
            _UpdateRotateKeys(sim);
        }

        private void _EnsureHelpers()
        {
            if (_dof == null) _dof = PlacementDof.Ensure();
            if (_ghost == null) _ghost = PlacementGhost.Ensure();
        }

        private void _Enter(Sim.Sim sim, FollowCamera cam)
        {
            // Saves the current view so _Exit can restore it, then centres the free camera on the
            // player or, with no player, on the current centre.
            _savedElev = cam.Elevation;
            _savedZoom = cam.Zoom;
            Sim.Character p = sim.Player;
            cam.SetFreeTarget(p != null ? p.X : cam.CenterX, p != null ? p.Y : cam.CenterZ);
            cam.SetCamDistMin(0.3f);
            cam.SetFlatCam(true);
            cam.SetElevation(54f);
            cam.SetZoom(1f);
            // Button and brush state is reset so a press held from before placement doesn't count
            // as a drag or end a stroke.
            _lmbDown = _lmbDragged = _mmbDown = _mmbDragged = _rmbDown = _rmbPivotSnapped = false;
            _roadBrush = _farmBrush = _fenceBrush = _pathBrush = false;
            _EnsureHelpers();
        }

        private void _Exit(FollowCamera cam)
        {
            cam.SetElevation(_savedElev);
            // Restores a fixed minimum distance of 4 along with the saved elevation and zoom, then
            // hands the camera back to following.
            cam.SetCamDistMin(4f);
            cam.SetFlatCam(false);
            cam.SetZoom(_savedZoom);
            cam.ReturnToFollow();
            // Clears hover focus and the ghost and resets input state so nothing carries into the
            // next placement session.
            if (_dof != null) _dof.ClearHover();
            if (_ghost != null) _ghost.Hide();
            _lmbDown = _lmbDragged = _mmbDown = _mmbDragged = _rmbDown = _rmbPivotSnapped = false;
            _roadBrush = _farmBrush = _fenceBrush = _pathBrush = false;
        }

        private void _UpdateWasdPan(FollowCamera cam)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // W/S and A/D form a screen-space direction that is converted to tile space and
            // normalised, so diagonals move no faster than a single key.
            float sx = 0f, sy = 0f;
            if (kb[Key.W].isPressed) sy++;
            if (kb[Key.S].isPressed) sy--;
            if (kb[Key.A].isPressed) sx++;
            if (kb[Key.D].isPressed) sx--;
            if (sx == 0f && sy == 0f) return;

            Vector2 d = cam.PixelToTileDelta(sx, sy);
            float len = d.magnitude;
            if (len <= 1e-6f) return;
            // Scaled by frame time: at 60 fps each frame moves 0.24 units, which is 14.4 units a
            // second at any frame rate.
            float step = 0.24f * Time.deltaTime * 60f;
            cam.PanFreeBy(d.x / len * step, d.y / len * step);
        }

        private void _UpdateMouse(Sim.Sim sim, FollowCamera cam, int seed)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;

            Vector2 pos = mouse.position.ReadValue();
            bool left = mouse.leftButton.isPressed;
            bool mid = mouse.middleButton.isPressed;
            bool right = mouse.rightButton.isPressed;

            // The right button only re-pins the free target to the current centre, once per press,
            // after moving 3 pixels; it does not pan here.
            if (right && !_rmbDown) { _rmbDown = true; _rmbPivotSnapped = false; _rmbStart = pos; }
            if (!right && _rmbDown) { _rmbDown = false; _rmbPivotSnapped = false; }
            if (_rmbDown && !_rmbPivotSnapped)
            {
                Vector2 d = pos - _rmbStart;
                if (d.magnitude >= DRAG_THRESHOLD) { _rmbPivotSnapped = true; cam.SetFreeTarget(cam.CenterX, cam.CenterZ); }
            }

            // A middle drag pans by the per-frame pointer delta only after the 3-pixel threshold,
            // so small jitter on press doesn't shift the view.
            if (mid && !_mmbDown) { _mmbDown = true; _mmbDragged = false; _mmbLast = _mmbStart = pos; }
            if (!mid && _mmbDown) { _mmbDown = false; _mmbDragged = false; }
            if (_mmbDown)
            {
                if (!_mmbDragged)
                {
                    Vector2 d = pos - _mmbStart;
                    if (d.magnitude >= DRAG_THRESHOLD) _mmbDragged = true;
                }
                if (_mmbDragged) _PanByPointer(cam, pos - _mmbLast);
                _mmbLast = pos;
            }

            // A left press fires _OnLmbDown once; each held frame then extends the active brush
            // or, with no brush, pans. Release is handled afterwards so it sees the final drag
            // flag.
            if (left && !_lmbDown) { _lmbDown = true; _lmbDragged = false; _lmbLast = _lmbStart = pos; _OnLmbDown(sim, cam, pos, seed); }
            if (_lmbDown && left)
            {
                if (!_lmbDragged)
                {
                    Vector2 d = pos - _lmbStart;
                    if (d.magnitude >= DRAG_THRESHOLD) _lmbDragged = true;
                }
                if (_lmbDragged)
                {
                    if (_roadBrush || _farmBrush || _fenceBrush || _pathBrush) _OnBrushDrag(sim, cam, pos, seed);
                    else _PanByPointer(cam, pos - _lmbLast);
                }
                _lmbLast = pos;
            }
            if (!left && _lmbDown)
            {
                _lmbDown = false;
                // The drag flag is passed before being cleared, so a release after a drag skips
                // the click-to-place path.
                _OnLmbUp(sim, cam, pos, seed, _lmbDragged);
                _lmbDragged = false;
            }

            // Hover is refreshed only while no button is held and the pointer is inside the window
            // and off the UI; otherwise depth-of-field hover is cleared.
            bool anyDown = _lmbDown || _mmbDown || _rmbDown;
            bool inBounds = pos.x >= 0f && pos.y >= 0f && pos.x < Screen.width && pos.y < Screen.height;
            if (!anyDown && inBounds && !PointerOverUi)
            {
                Vector2 t = PlacementPick.ScreenToTile(cam.Cam, pos, seed, cam.Underground, cam.CenterX, cam.CenterZ);
                sim.SetPlaceHover(t.x, t.y);
                if (sim.PlaceDemolish)
                {
                    Building hb = _PickBuilding(sim, cam, pos, seed);
                    // In demolish mode the picked building is copied into a hover record for
                    // highlighting, or cleared when nothing is under the pointer.
                    sim.HoverBuilding = hb == null ? null : new HoverBuilding { Gx = hb.Gx, Gy = hb.Gy, Type = hb.Type, Name = hb.Name };
                }
                _RebuildColumnsIfStale(sim);
                // A hit on a column focuses depth of field at 55% of its height above its tile; a
                // miss focuses on the screen point alone.
                if (PlacementPick.PickTallTile(cam.Cam, pos, _columns, seed, cam.Underground, out PlacementPick.Column pickHit))
                {
                    _dof.SetHover(pos, pickHit.X, pickHit.Y, pickHit.H * 0.55f);
                }
                else
                {
                    _dof.SetHover(pos);
                }
            }
            else _dof.ClearHover();
        }

        private void _PanByPointer(FollowCamera cam, Vector2 deltaScreen)
        {
            // Zero deltas are skipped, and the screen y delta is negated before conversion to tile
            // space.
            if (deltaScreen.sqrMagnitude <= 0f) return;
            Vector2 d = cam.PixelToTileDelta(deltaScreen.x, -deltaScreen.y);
            cam.PanFreeBy(d.x, d.y);
        }

        private void _OnLmbDown(Sim.Sim sim, FollowCamera cam, Vector2 pos, int seed)
        {
            // Nothing starts over the UI or without a selection; otherwise the mode is checked in
            // order: path paint, then farm paint, then free fence types.
            if (PointerOverUi || !sim.HasPlaceSelection()) return;
            Vector2 t0 = PlacementPick.ScreenToTile(cam.Cam, pos, seed, cam.Underground, cam.CenterX, cam.CenterZ);
            if (sim.IsPathPaintMode())
            {
                _pathBrush = true;
                sim.SetPlaceHover(t0.x, t0.y);
                // Path strokes collect raw tile points in PathMask and are committed on release by
                // EndStroke.
                PathMask.BeginStroke(sim.PlacePaintKind(), sim.PathBrushR);
                PathMask.AddPoint(t0.x, t0.y);
                return;
            }
            if (sim.IsFarmPaintMode())
            {
                _farmBrush = true;
                sim.SetPlaceHover(t0.x, t0.y);
                _PaintFarmAt(sim, t0.x, t0.y);
                return;
            }
            if (sim.IsFreeFenceType())
            {
                sim.SetPlaceHover(t0.x, t0.y);
                // Within free fence types, road brushes start a road stroke; fence brushes start a
                // fence stroke if the simulation accepts it and otherwise fall back to setting a
                // line anchor, as the other free fence types do.
                if (sim.IsRoadBrushType()) { _roadBrush = true; sim.BeginRoadBrush(sim.PlaceX, sim.PlaceY); return; }
                if (sim.IsFenceBrushType())
                {
                    _fenceBrush = sim.BeginFenceBrush(sim.PlaceX, sim.PlaceY);
                    if (!_fenceBrush) { sim.LineAnchor = new Vec2 { X = sim.PlaceX, Y = sim.PlaceY }; }
                }
                else { sim.LineAnchor = new Vec2 { X = sim.PlaceX, Y = sim.PlaceY }; }
            }
        }

        /// <summary>
        /// Road and fence points use the simulation's PlaceX/PlaceY after SetPlaceHover, paths and
        /// farmland use the raw tile position, and Shift state is forwarded with each fence point.
        /// </summary>
        private void _OnBrushDrag(Sim.Sim sim, FollowCamera cam, Vector2 pos, int seed)
        {
            Vector2 t = PlacementPick.ScreenToTile(cam.Cam, pos, seed, cam.Underground, cam.CenterX, cam.CenterZ);
            sim.SetPlaceHover(t.x, t.y);
            if (_pathBrush) PathMask.AddPoint(t.x, t.y);
            else if (_roadBrush) sim.AddRoadBrushPoint(sim.PlaceX, sim.PlaceY);
            else if (_fenceBrush) sim.AddFenceBrushPoint(sim.PlaceX, sim.PlaceY, ShiftHeld);
            else if (_farmBrush) _PaintFarmAt(sim, t.x, t.y);
        }

        /// <summary>
        /// True when either Shift key is down; false when there is no keyboard.
        /// </summary>
        private static bool ShiftHeld
        {
            get
            {
                Keyboard kb = Keyboard.current;
                return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            }
        }

        /// <summary>
        /// Release ends whichever brush was active and returns, so a stroke never also places or
        /// demolishes; only an undragged click off the UI reaches demolish or placement.
        /// </summary>
        private void _OnLmbUp(Sim.Sim sim, FollowCamera cam, Vector2 pos, int seed, bool wasDragged)
        {
            if (_roadBrush) { sim.EndRoadBrush(); _roadBrush = false; return; }
            if (_fenceBrush) { sim.EndFenceBrush(); _fenceBrush = false; return; }
            if (_pathBrush) { _pathBrush = false; PathMask.EndStroke(sim); return; }
            if (_farmBrush) { _farmBrush = false; return; }

            if (wasDragged) return;
            if (PointerOverUi) return;
            if (sim.PlaceDemolish) { _TryDemolishAt(sim, cam, pos, seed); return; }
            if (!sim.HasPlaceSelection()) return;

            Vector2 t = PlacementPick.ScreenToTile(cam.Cam, pos, seed, cam.Underground, cam.CenterX, cam.CenterZ);
            sim.SetPlaceHover(t.x, t.y);
            // Blueprint placement is chosen whenever a blueprint id is set; otherwise plain
            // building placement is used.
            if (!string.IsNullOrEmpty(sim.PlaceBlueprintId)) sim.PlaceBlueprintBuilding();
            else sim.PlaceBuilding();
        }

        private void _TryDemolishAt(Sim.Sim sim, FollowCamera cam, Vector2 pos, int seed)
        {
            Building bd = _PickBuilding(sim, cam, pos, seed);
            if (bd == null) return;
            // Starter buildings are refused with a toast; others ask for confirmation.
            if (bd.Starter) { CraftToast.Show("기본 제공 건물은 회수할 수 없습니다", 1.5f); return; }
            string name = bd.Name;
            // With no dialog instance nothing happens.
            ModalDialog.I?.Confirm("'" + name + "'을(를) 회수할까요?", "재료 40%를 돌려받고 철거합니다.", ok =>
            {
                if (!ok) return;
                // The confirm callback runs later, so it rechecks that the base exists and still
                // contains the building before recovering it into the player's inventory.
                if (sim.Base == null || !sim.Base.Buildings.Contains(bd)) return;
                Dictionary<string, int> refund = sim.Base.RecoverBuilding(bd, sim.Player.Inventory);
                CraftToast.Show(_RefundText(name, refund), 1.5f);
            });
        }

        /// <summary>
        /// Tests the ray against column boxes first, so a click on a tall building's body selects
        /// it, then falls back to the ground tile under the pointer.
        /// </summary>
        private Building _PickBuilding(Sim.Sim sim, FollowCamera cam, Vector2 pos, int seed)
        {
            _RebuildColumnsIfStale(sim);
            if (PlacementPick.PickTallTile(cam.Cam, pos, _columns, seed, cam.Underground, out PlacementPick.Column hit))
            {
                Building b = WorldInteract.FindBuildingAt(sim, hit.X, hit.Y);
                if (b != null) return b;
            }
            Vector2 t = PlacementPick.ScreenToTile(cam.Cam, pos, seed, cam.Underground, cam.CenterX, cam.CenterZ);
            return WorldInteract.FindBuildingAt(sim, t.x, t.y);
        }

        private static string _RefundText(string name, Dictionary<string, int> refund)
        {
            // With no refund, or only non-positive amounts, the result is just the name and
            // suffix; otherwise positive items are listed space-separated as localized name×count,
            // so entries worth 3 and 0 list only the first as name×3.
            if (refund == null || refund.Count == 0) return name + " 회수";
            StringBuilder sb = new StringBuilder("");
            sb.Append(name).Append(" 회수 (");
            bool first = true;
            foreach (KeyValuePair<string, int> kv in refund)
            {
                if (kv.Value <= 0) continue;
                if (!first) sb.Append(' ');
                sb.Append(ItemNameKo.KoItemName(kv.Key)).Append('×').Append(kv.Value);
                first = false;
            }
            sb.Append(')');
            return first ? name + " 회수" : sb.ToString();
        }

        private void _PaintFarmAt(Sim.Sim sim, float tx, float ty)
        {
            bool asDirt = sim.FarmPaintMode() == FarmPaint.Dirt;
            sim.PaintFarmland(tx, ty, asDirt);
        }

        private void _RebuildColumnsIfStale(Sim.Sim sim)
        {
            // Columns are recollected at most every 4 frames: if collected at frame 100, frames
            // 101 to 103 reuse the list and frame 104 rebuilds it.
            if (_colFrame >= 0 && Time.frameCount - _colFrame < 4) return;
            _colFrame = Time.frameCount;
            PlacementPick.CollectColumns(sim, _columns);
        }

        private void _UpdateWheel(Sim.Sim sim, FollowCamera cam)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            float dy = mouse.scroll.ReadValue().y;
            if (dy == 0f) return;

            // Zoom steps around the screen centre rather than the pointer and is clamped by the
            // camera; one notch up from 1.0 gives 1.12, and one notch down gives about 0.893.
            float mult = dy > 0f ? ZOOM_FACTOR : (1f / ZOOM_FACTOR);
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            cam.ZoomAtScreen(center, cam.ClampZoom(cam.Zoom * mult));
        }

        private void _UpdateRotateKeys(Sim.Sim sim)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // Q/E rotate the placement facing by 10 degrees and Z/X by 90, once per key press.
            if (kb[Key.Q].wasPressedThisFrame) sim.RotatePlaceFacing(-ROT_STEP_SMALL);
            if (kb[Key.E].wasPressedThisFrame) sim.RotatePlaceFacing(ROT_STEP_SMALL);
            if (kb[Key.Z].wasPressedThisFrame) sim.RotatePlaceFacing(-90f * (MathF.PI / 180f));
            if (kb[Key.X].wasPressedThisFrame) sim.RotatePlaceFacing(90f * (MathF.PI / 180f));
        }
    }
}
