/*
 * Turns pointer input into edits of one IGizmoTarget. Attach sets the target and box size,
 * UpdateHover and PointerDown pick the nearest handle in screen space, PointerMove applies the
 * drag and PointerUp ends it. Each drag is measured against state frozen at PointerDown (start
 * position, rotation, size and hit point), so every step is an offset from the start rather than a
 * sum of per-frame deltas. Moves, lifts and rotations write the target and raise OnChange, while
 * resizes change the box size and raise OnResize. Update must run after each state change to
 * place, scale and show or hide the handle objects, which Dispose destroys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render.Builder3D
{
    /// <summary>
    /// The builder's transform gizmo. It holds one target (a part, the group proxy or a wire
    /// point) and a box size, draws small handles around it, picks them in screen space and turns
    /// pointer drags into moves, lifts, Y rotations and resizes:
    ///   * faces: Resize (Shift = symmetric), top corner: ResizeUni
    ///   * arrow above: Lift, X/Z arrows: MoveAxis, base square: MovePlane, ring: Rotate
    ///   * point mode: centre = Move on the horizontal plane, arrow above = Lift.
    /// Shift snaps moves to 0.1 and rotation to 15 degrees.
    /// </summary>
    public sealed class TinyGizmo : IDisposable
    {
        /// <summary>
        /// PICK_PX and RING_PX are pick radii in screen pixels, MIN_SIZE is the smallest box edge a
        /// resize allows, and the snap steps apply only while Shift is held.
        /// </summary>
        const float PICK_PX = 14f, RING_PX = 8f, MIN_SIZE = 0.02f, SNAP_MOVE = 0.1f, SNAP_DEG = 15f;
        const int RING_SEG = 32;

        enum H { None, FaceXp, FaceXn, FaceYp, FaceYn, FaceZp, FaceZn, Corner, Lift, AxisX, AxisZ, Plane, Ring, Center }

        readonly Camera _cam;
        readonly Transform _root;
        readonly Material _mat;
        /// <summary>
        /// One scene object per handle other than None, built once in the constructor and
        /// afterwards only shown, moved and scaled.
        /// </summary>
        readonly Dictionary<H, Transform> _vis = new Dictionary<H, Transform>();

        IGizmoTarget _target;
        Vector3 _size = Vector3.one;
        /// <summary>
        /// _hover enlarges the handle under the pointer; _grab is the handle being dragged, None
        /// when idle.
        /// </summary>
        H _hover, _grab;
        GizmoOp _op;

        // drag start state
        Vector3 _p0, _size0, _hit0, _axis0;
        Quaternion _r0;
        /// <summary>
        /// _t0 is the pointer's parameter along the grabbed line at drag start and _ang0 its start
        /// angle on the horizontal plane; moves subtract these so the target does not jump on the
        /// first step.
        /// </summary>
        float _t0, _ang0;

        /// <summary>
        /// OnStart runs before the start state is captured, OnChange after each move, lift or
        /// rotation step, OnEnd with the finished operation, and OnResize with each new box size.
        /// </summary>
        public Action OnStart;
        public Action<GizmoOp> OnChange;
        public Action<GizmoOp> OnEnd;
        public Action<Vector3> OnResize;

        public bool Enabled { get; set; } = true;
        public bool AltDown { get; private set; }
        public GizmoMode Mode { get; private set; } = GizmoMode.Object;
        public bool Dragging => _op != GizmoOp.None;

        public TinyGizmo(Camera cam, Transform root)
        {
            _cam = cam;
            _root = root;
            _mat = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "b3-gizmo", hideFlags = HideFlags.DontSave };
            foreach (H h in Enum.GetValues(typeof(H)))
            {
                if (h == H.None) continue;
                var go = new GameObject("gizmo-" + h);
                go.transform.SetParent(root, false);
                // The lift arrow gets its own arrow mesh; every other handle, the ring included,
                // uses the hex handle mesh.
                go.AddComponent<MeshFilter>().sharedMesh = h == H.Lift ? GizmoGeo.HeightArrow : GizmoGeo.HexHandle;
                go.AddComponent<MeshRenderer>().sharedMaterial = _mat;
                go.SetActive(false);
                _vis[h] = go.transform;
            }
        }

        public void SetMode(GizmoMode m) => Mode = m;

        /// <summary>Point mode is the wire-point gizmo; leaving it returns to object mode.</summary>
        public void SetPointMode(bool on) => Mode = on ? GizmoMode.Point : GizmoMode.Object;

        public void Attach(IGizmoTarget target, Vector3 size)
        {
            _target = target;
            _size = size;
            Update();
        }

        public void Detach()
        {
            // Ends a running drag first so OnEnd still fires while the target is attached.
            if (Dragging) PointerUp();
            _target = null;
            _hover = H.None;
            Update();
        }

        public Vector3 GetSize() => _size;

        public void SetSize(Vector3 size) { _size = size; Update(); }

        // ---------------- handle layout -----------------------------------

        IEnumerable<H> Handles()
        {
            // Point mode offers only the centre and the lift arrow; the ring is never listed here,
            // because Pick and Update treat it separately.
            if (Mode == GizmoMode.Point) { yield return H.Center; yield return H.Lift; yield break; }
            yield return H.FaceXp; yield return H.FaceXn; yield return H.FaceYp; yield return H.FaceYn;
            yield return H.FaceZp; yield return H.FaceZn; yield return H.Corner; yield return H.Lift;
            yield return H.AxisX; yield return H.AxisZ; yield return H.Plane;
        }

        Vector3 HandlePos(H h)
        {
            // Handles sit in the target's rotated frame, except Lift, which always points straight
            // up.
            Vector3 p = _target.Position;
            Quaternion r = _target.Rotation;
            Vector3 e = _size * 0.5f;
            switch (h)
            {
                case H.FaceXp: return p + r * new Vector3(e.x, 0, 0);
                case H.FaceXn: return p + r * new Vector3(-e.x, 0, 0);
                case H.FaceYp: return p + r * new Vector3(0, e.y, 0);
                case H.FaceYn: return p + r * new Vector3(0, -e.y, 0);
                case H.FaceZp: return p + r * new Vector3(0, 0, e.z);
                case H.FaceZn: return p + r * new Vector3(0, 0, -e.z);
                case H.Corner: return p + r * new Vector3(e.x, e.y, e.z);
                // Sits 0.45 above the top face, or 0.45 above the point itself in point mode.
                case H.Lift: return p + Vector3.up * ((Mode == GizmoMode.Point ? 0f : e.y) + 0.45f);
                case H.AxisX: return p + r * new Vector3(e.x + 0.45f, -e.y, 0);
                case H.AxisZ: return p + r * new Vector3(0, -e.y, e.z + 0.45f);
                case H.Plane: return p + r * new Vector3(e.x + 0.3f, -e.y, e.z + 0.3f);
                default: return p;
            }
        }

        /// <summary>
        /// Clears the wider horizontal extent by 0.35; for a size of (2, 1, 4) that is 4 * 0.5 +
        /// 0.35 = 2.35.
        /// </summary>
        float RingRadius => Mathf.Max(_size.x, _size.z) * 0.5f + 0.35f;

        Vector3 RingPoint(int i)
        {
            // The ring lies in the world horizontal plane at the box bottom and ignores the
            // target's rotation; angle 0 is +Z and grows toward +X.
            float a = i * (Mathf.PI * 2f / RING_SEG);
            float r = RingRadius;
            return _target.Position + new Vector3(Mathf.Sin(a) * r, -_size.y * 0.5f, Mathf.Cos(a) * r);
        }

        /// <summary>Places the handle objects on the target; hidden when detached or disabled.</summary>
        public void Update()
        {
            bool show = _target != null && Enabled;
            var live = new HashSet<H>();
            if (show) foreach (var h in Handles()) live.Add(h);
            foreach (var kv in _vis)
            {
                // The ring shows whenever the gizmo shows outside point mode, even though Handles
                // omits it.
                bool on = live.Contains(kv.Key) || (show && kv.Key == H.Ring && Mode != GizmoMode.Point);
                if (kv.Value.gameObject.activeSelf != on) kv.Value.gameObject.SetActive(on);
                if (!on) continue;
                if (kv.Key == H.Ring)
                {
                    kv.Value.position = _target.Position - Vector3.up * (_size.y * 0.5f);
                    float d = RingRadius * 2f;
                    kv.Value.localScale = new Vector3(d, 0.02f, d);
                    continue;
                }
                kv.Value.position = HandlePos(kv.Key);
                // Hovered or grabbed handles grow from 0.16 to 0.22; the lift arrow keeps its
                // mesh's own unit scale.
                float s = kv.Key == _hover || kv.Key == _grab ? 0.22f : 0.16f;
                kv.Value.localScale = kv.Key == H.Lift ? Vector3.one : new Vector3(s, s, s);
            }
        }

        // ---------------- picking -----------------------------------------

        H Pick(Vector2 screen)
        {
            if (_target == null || !Enabled || _cam == null) return H.None;
            H best = H.None;
            // Only handles nearer than PICK_PX pixels count, and the nearest wins; handles behind
            // the camera are skipped.
            float bestD = PICK_PX;
            foreach (var h in Handles())
            {
                Vector3 sp = _cam.WorldToScreenPoint(HandlePos(h));
                if (sp.z <= 0f) continue;
                float d = Vector2.Distance(screen, new Vector2(sp.x, sp.y));
                if (d < bestD) { bestD = d; best = h; }
            }
            // Box handles take priority over the ring, which is tested only when none is in range
            // and never in point mode.
            if (best != H.None || Mode == GizmoMode.Point) return best;
            // The ring is a polyline: a hit is within RING_PX of any segment.
            Vector3 prev = _cam.WorldToScreenPoint(RingPoint(0));
            for (int i = 1; i <= RING_SEG; i++)
            {
                // Index RING_SEG wraps to 0 so the last segment closes the loop; a segment is
                // skipped if either end is behind the camera.
                Vector3 cur = _cam.WorldToScreenPoint(RingPoint(i % RING_SEG));
                if (prev.z > 0f && cur.z > 0f && SegDist(screen, prev, cur) < RING_PX) return H.Ring;
                prev = cur;
            }
            return H.None;
        }

        static float SegDist(Vector2 p, Vector3 a3, Vector3 b3)
        {
            Vector2 a = new Vector2(a3.x, a3.y), b = new Vector2(b3.x, b3.y), ab = b - a;
            float l2 = ab.sqrMagnitude;
            float t = l2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
            return Vector2.Distance(p, a + ab * t);
        }

        public void UpdateHover(Vector2 screen)
        {
            var h = Pick(screen);
            if (h == _hover) return;
            _hover = h;
            Update();
        }

        // ---------------- dragging ----------------------------------------

        /// <summary>Starts a drag when a handle is under the pointer; true means the click is taken.</summary>
        public bool PointerDown(Vector2 screen, bool alt)
        {
            var h = Pick(screen);
            if (h == H.None) return false;
            _grab = h;
            AltDown = alt;
            // The starting operation ignores Shift; Resize later chooses Resize or ResizeSym from
            // the Shift state of each move.
            _op = OpOf(h, false);
            OnStart?.Invoke();
            // Captured after OnStart: an alt-drag duplicate may have replaced the target's state.
            _p0 = _target.Position;
            _r0 = _target.Rotation;
            _size0 = _size;
            Ray ray = _cam.ScreenPointToRay(screen);
            switch (h)
            {
                case H.Plane:
                case H.Center:
                case H.Ring:
                    // Plane, centre and ring drags measure against the horizontal plane at the
                    // target's start height; the hit's start angle around the centre anchors
                    // rotation.
                    HorizontalHit(ray, _p0.y, out _hit0);
                    _ang0 = Mathf.Atan2(_hit0.x - _p0.x, _hit0.z - _p0.z);
                    break;
                default:
                    // Faces, corner and arrows measure along their axis: the parameter of the
                    // pointer ray's closest point on the line through the handle.
                    _axis0 = AxisOf(h);
                    _t0 = LineParam(ray, HandlePos(h), _axis0);
                    break;
            }
            Update();
            return true;
        }

        public void PointerMove(Vector2 screen, bool shift)
        {
            if (!Dragging || _target == null) return;
            Ray ray = _cam.ScreenPointToRay(screen);
            switch (_grab)
            {
                case H.Plane:
                case H.Center:
                {
                    // If the ray misses the plane (parallel or pointing away) the target stays put
                    // and no OnChange fires.
                    if (!HorizontalHit(ray, _p0.y, out var hit)) return;
                    Vector3 d = hit - _hit0;
                    // Snapping applies to the offset from the start, not the absolute position: a
                    // 0.27 drag becomes 0.3.
                    if (shift) { d.x = Snap(d.x, SNAP_MOVE); d.z = Snap(d.z, SNAP_MOVE); }
                    _target.Position = new Vector3(_p0.x + d.x, _p0.y, _p0.z + d.z);
                    break;
                }
                case H.Ring:
                {
                    if (!HorizontalHit(ray, _p0.y, out var hit)) return;
                    // Angle swept since drag start; with Shift, 22 degrees snaps to 15 and 23 to
                    // 30.
                    float deg = (Mathf.Atan2(hit.x - _p0.x, hit.z - _p0.z) - _ang0) * Mathf.Rad2Deg;
                    if (shift) deg = Snap(deg, SNAP_DEG);
                    // The sweep is applied in world space on top of the start rotation, so the
                    // target turns about the world up axis.
                    _target.Rotation = Quaternion.AngleAxis(deg, Vector3.up) * _r0;
                    break;
                }
                case H.Lift:
                case H.AxisX:
                case H.AxisZ:
                {
                    // Measured along the line through the handle's start position, so moving the
                    // target during the drag does not shift the reference.
                    float d = LineParam(ray, HandleBase(), _axis0) - _t0;
                    if (shift) d = Snap(d, SNAP_MOVE);
                    _target.Position = _p0 + _axis0 * d;
                    break;
                }
                default:
                    // Resize returns here and reports through OnResize rather than OnChange.
                    Resize(ray, shift);
                    Update();
                    return;
            }
            OnChange?.Invoke(_op);
            Update();
        }

        public void PointerUp()
        {
            if (!Dragging) return;
            var op = _op;
            _op = GizmoOp.None;
            _grab = H.None;
            AltDown = false;
            OnEnd?.Invoke(op);
            Update();
        }

        void Resize(Ray ray, bool shift)
        {
            float d = LineParam(ray, HandleBase(), _axis0) - _t0;
            Vector3 size = _size0;
            bool group = Mode == GizmoMode.Group;
            // Corner drags, and in group mode every handle except the Y faces, scale uniformly.
            if (_grab == H.Corner || (group && _grab != H.FaceYp && _grab != H.FaceYn))
            {
                // Uniform: the handle's travel along the half-diagonal scales all three axes.
                float half = Mathf.Max(1e-4f, (_size0 * 0.5f).magnitude);
                // The factor never shrinks the smallest side below MIN_SIZE: for a start size of
                // (2, 2, 2), half is about 1.732, a drag of 0.866 gives f = 1.5 and size (3, 3,
                // 3), while the floor is 0.02 / 2 = 0.01.
                float f = Mathf.Max(MIN_SIZE / Mathf.Max(1e-4f, Mathf.Min(_size0.x, Mathf.Min(_size0.y, _size0.z))), 1f + d / half);
                size = _size0 * f;
                _op = GizmoOp.ResizeUni;
            }
            else
            {
                int ax = _grab == H.FaceXp || _grab == H.FaceXn ? 0 : _grab == H.FaceYp || _grab == H.FaceYn ? 1 : 2;
                bool sym = shift || group;
                // Symmetric drags grow both sides, so the size changes by twice the travel: X = 2
                // with d = 0.5 becomes 3 symmetric or 2.5 one-sided.
                float v = Mathf.Max(MIN_SIZE, _size0[ax] + (sym ? 2f * d : d));
                size[ax] = v;
                _op = sym ? GizmoOp.ResizeSym : GizmoOp.Resize;
                // One-sided: the opposite face stays put, so the centre follows half the growth.
                if (!sym) _target.Position = _p0 + _axis0 * ((v - _size0[ax]) * 0.5f);
                else _target.Position = _p0;
            }
            _size = size;
            OnResize?.Invoke(size);
        }

        /// <summary>Where the grabbed handle's line passes at drag start (faces and arrows move along it).</summary>
        Vector3 HandleBase()
        {
            // Temporarily writes the drag-start position, rotation and size back, reads the handle
            // position and restores the current values, so the target's setters run twice per
            // call.
            Vector3 keep = _target.Position;
            Quaternion keepR = _target.Rotation;
            Vector3 keepS = _size;
            _target.Position = _p0; _target.Rotation = _r0; _size = _size0;
            Vector3 b = HandlePos(_grab);
            _target.Position = keep; _target.Rotation = keepR; _size = keepS;
            return b;
        }

        Vector3 AxisOf(H h)
        {
            Quaternion r = _target.Rotation;
            switch (h)
            {
                case H.FaceXp: case H.AxisX: return r * Vector3.right;
                case H.FaceXn: return r * Vector3.left;
                case H.FaceYp: return r * Vector3.up;
                case H.FaceYn: return r * Vector3.down;
                case H.FaceZp: case H.AxisZ: return r * Vector3.forward;
                case H.FaceZn: return r * Vector3.back;
                // Direction from the centre to the top corner, matching where HandlePos places
                // that handle.
                case H.Corner: return (r * new Vector3(_size.x, _size.y, _size.z)).normalized;
                default: return Vector3.up;
            }
        }

        /// <summary>
        /// Maps a handle to its starting operation; its one caller, PointerDown, passes shift as
        /// false.
        /// </summary>
        static GizmoOp OpOf(H h, bool shift)
        {
            switch (h)
            {
                case H.Lift: return GizmoOp.Lift;
                case H.AxisX: case H.AxisZ: return GizmoOp.MoveAxis;
                case H.Plane: return GizmoOp.MovePlane;
                case H.Center: return GizmoOp.Move;
                case H.Ring: return GizmoOp.Rotate;
                case H.Corner: return GizmoOp.ResizeUni;
                default: return shift ? GizmoOp.ResizeSym : GizmoOp.Resize;
            }
        }

        /// <summary>Parameter along the line (origin o, unit dir a) of its closest point to the ray.</summary>
        static float LineParam(Ray ray, Vector3 o, Vector3 a)
        {
            // Closest approach between the line o + s a and the ray, with a and the ray direction
            // both unit length, solved for s.
            Vector3 b = ray.direction, w = o - ray.origin;
            float ab = Vector3.Dot(a, b), aw = Vector3.Dot(a, w), bw = Vector3.Dot(b, w);
            float den = 1f - ab * ab;
            // A line seen head-on has no stable closest point; the drag holds still.
            if (Mathf.Abs(den) < 1e-5f) return 0f;
            return (ab * bw - aw) / den;
        }

        static bool HorizontalHit(Ray ray, float y, out Vector3 hit)
        {
            hit = default;
            if (Mathf.Abs(ray.direction.y) < 1e-6f) return false;
            float t = (y - ray.origin.y) / ray.direction.y;
            if (t < 0f) return false;
            hit = ray.origin + ray.direction * t;
            return true;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step: Snap(0.27, 0.1) is 0.3.
        /// </summary>
        static float Snap(float v, float step) => Mathf.Round(v / step) * step;

        public void Dispose()
        {
            // Skips handle objects Unity has already destroyed.
            foreach (var kv in _vis)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            _vis.Clear();
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            _target = null;
        }
    }
}
