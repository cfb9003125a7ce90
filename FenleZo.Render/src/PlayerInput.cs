/*
 * Turns mouse and keyboard input into camera control each frame through an input action map built
 * in Awake. Update either enters interaction mode, releasing the cursor and stopping movement, or
 * runs drag rotation, WASD camera panning, zoom and jump recentering. Holding a mouse button and
 * moving it at least 3 pixels locks and hides the cursor and rotates the camera. Releasing the
 * button unlocks the cursor and, for drag locks, moves it back to where the drag began through
 * Win32 calls. Mouse delta around each lock change is dropped so the cursor jump doesn't spin the
 * camera.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using FenleZo.UI;
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Render
{
    /// <summary>
    /// Order 100 runs this Update after default-order scripts, so those scripts read the release
    /// flags set in the previous frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class PlayerInput : MonoBehaviour
    {
        // 좌/우클릭 후 3px 이상 드래그하면 커서를 잠그고 카메라를 회전한다.
        public const float DRAG_THRESHOLD = 3f;
        // 마우스 감도: 픽셀 delta 를 각도로 환산.
        public const float ROT_DEG_PER_PX = 0.4f;

        // 프레임당 회전 delta 상한(px).
        public const float MAX_ROT_DELTA_PX = 120f;

        /// <summary>
        /// Clamps one axis of a frame's delta to ±120 px: 300 becomes 120, while -50 stays -50.
        /// </summary>
        static float ClampRot(float d) =>
            d > MAX_ROT_DELTA_PX ? MAX_ROT_DELTA_PX : (d < -MAX_ROT_DELTA_PX ? -MAX_ROT_DELTA_PX : d);

        public bool ScreenRelativeMove;
        bool _wasLooking;
        /// <summary>
        /// Per button, Down tracks the held state, Accum sums delta length until the drag
        /// threshold, and Dragged marks that the threshold was passed.
        /// </summary>
        bool _lmbDown, _rmbDown;
        float _lmbAccum, _rmbAccum;
        bool _lmbDragged, _rmbDragged;
        enum RotKind { None, Lmb, Rmb }
        /// <summary>
        /// Records which button owns the current rotation; None means no rotation is applied.
        /// </summary>
        RotKind _rotKind;
        bool _cursorLocked;
        /// <summary>
        /// Set on the press frame when the pointer was over UI, so that button is ignored until
        /// released.
        /// </summary>
        bool _lmbFromUi, _rmbFromUi;
        /// <summary>
        /// Win32 POINT layout for ClientToScreen; it must stay two sequential ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X; public int Y; }
        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")]
        static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        public const string FreeCursorKeyName = "Alt";

        public static bool InteractionMode =>
            UiWindowOpen || _FreeCursorHeld();
        public static bool UiWindowOpen =>
            UIRoot.WorldInputBlocked || _WindowWantsCursor();
        /// <summary>
        /// True only in the frame a button is released after passing the drag threshold.
        /// </summary>
        public static bool RmbReleasedAsDrag { get; private set; }
        public static bool LmbReleasedAsDrag { get; private set; }

        static bool _FreeCursorHeld()
        {
            var kb = Keyboard.current;
            return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
        }
        static bool _WindowWantsCursor()
        {
            // With a window open, world input stays active only while the simulation is placing.
            if (!WindowStack.AnyOpen()) return false;
            var r = GameRoot.I;
            return r == null || r.Sim == null || !r.Sim.Placing;
        }
        static bool _PointerOverUi(Mouse mouse) =>
            mouse != null && UIRoot.PointerOverUI(mouse.position.ReadValue());

        InputActionMap _map;
        InputAction _move, _jump, _zoom, _look;
        InputAction _rotCam, _rotChar, _dodge;
        int _dropDeltaFrames;
        Vector2 _lockOrigin;
        const float WARP_WATCH_SEC = 0.5f;
        const float WARP_POS_JUMP_PX = 6f;
        Vector2 _lastMousePos;
        bool _lastMousePosValid;
        /// <summary>
        /// Until this unscaled time, a mouse jump of more than 6 px between frames counts as a
        /// cursor warp, and its delta is dropped.
        /// </summary>
        float _warpWatchUntil;
        bool _dragLockRequest;
        bool _lockFromDrag;
        static bool _warpFailLogged;
        /// <summary>
        /// Counts every restore attempt, whether or not the warp succeeds.
        /// </summary>
        public static int WarpCount { get; private set; }
        public static void ResetWarpCount() => WarpCount = 0;

        void Awake()
        {
            _map = new InputActionMap("FenleZo.Player");
            _move = _map.AddAction("Move");
            _move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            _jump = _map.AddAction("Jump", type: InputActionType.Button, binding: "<Keyboard>/space");
            _dodge = _map.AddAction("Dodge", type: InputActionType.Button, binding: "<Keyboard>/leftShift");
            _zoom = _map.AddAction("Zoom", binding: "<Mouse>/scroll/y");
            _look = _map.AddAction("Look", binding: "<Mouse>/delta");
            _rotCam = _map.AddAction("RotateCamera", type: InputActionType.Button, binding: "<Mouse>/leftButton");
            _rotChar = _map.AddAction("RotateCharacter", type: InputActionType.Button, binding: "<Mouse>/rightButton");
        }
        void OnEnable() => _map?.Enable();
        void OnDisable() { _map?.Disable(); _EndRotateLock(); _ClearMove(); }
        void OnDestroy() => _map?.Dispose();
        void OnApplicationFocus(bool focus)
        {
            // Losing focus drops button and drag state, unlocks the cursor and stops movement, so
            // no button stays held on return.
            if (focus) return;
            _lmbDown = _rmbDown = false;
            _lmbDragged = _rmbDragged = false;
            _lmbAccum = _rmbAccum = 0f;
            _EndRotateLock();
            _ClearMove();
        }
        void _ClearMove()
        {
            var r = GameRoot.I;
            if (r != null && r.Ready && r.Sim != null) r.Sim.SetPlayerMove(0f, 0f);
        }

        void Update()
        {
            // Cleared first, so the flags describe only releases detected in this frame.
            RmbReleasedAsDrag = false;
            LmbReleasedAsDrag = false;
            var root = GameRoot.I;
            var cam = FollowCamera.I;
            if (root == null || !root.Ready || root.Sim == null || cam == null) return;
            var sim = root.Sim;
            var mouse = Mouse.current;
            Vector2 delta = mouse != null ? _look.ReadValue<Vector2>() : Vector2.zero;

            if (InteractionMode)
            {
                Crosshair.SetVisible(false);
                FollowCamera.SetAiming(false);
                _wasLooking = false;
                if (_rotKind != RotKind.None) _EndRotateLock();
                if (_cursorLocked) _EndRotateLock();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _lmbDown = _rmbDown = false;
                _lmbDragged = _rmbDragged = false;
                _lmbAccum = _rmbAccum = 0f;
                _lmbFromUi = _rmbFromUi = false;
                sim.SetPlayerMove(0f, 0f);
                return;
            }
            _UpdateDrag(sim, cam, delta, mouse != null ? mouse.position.ReadValue() : (Vector2?)null);
            _UpdateWasd(sim, cam);
            if (!sim.Placing) _UpdateZoom(cam);
            if (_jump.triggered) cam.RecenterOnPlayer();
        }

        void _UpdateDrag(Sim.Sim sim, FollowCamera cam, Vector2 delta, Vector2? mousePos)
        {
            // If Unity has already released the lock, local lock state is brought back in line.
            if (_cursorLocked && Cursor.lockState != CursorLockMode.Locked) _EndRotateLock();
            Crosshair.SetVisible(false);
            Crosshair.SetAiming(false);
            if (FollowCamera.Aiming) FollowCamera.SetAiming(false);
            if (_wasLooking)
            {
                _wasLooking = false;
                if (_cursorLocked) _EndRotateLock();
            }
            // LMB rotation is ignored while placing; RMB rotation is not.
            bool lmbHeld = _rotCam.IsPressed() && !sim.Placing;
            bool rmbHeld = _rotChar.IsPressed();
            float dragLen = delta.magnitude;
            if (lmbHeld && !_lmbDown) _lmbFromUi = _PointerOverUi(Mouse.current);
            if (rmbHeld && !_rmbDown) _rmbFromUi = _PointerOverUi(Mouse.current);
            if (_lmbFromUi) lmbHeld = false;
            if (_rmbFromUi) rmbHeld = false;
            // Cleared on the raw button rather than lmbHeld, so a press that began over UI stays
            // suppressed even after the pointer leaves it.
            if (!_rotCam.IsPressed()) _lmbFromUi = false;
            if (!_rotChar.IsPressed()) _rmbFromUi = false;
            if (lmbHeld && !_lmbDown) { _lmbDown = true; _lmbAccum = 0f; _lmbDragged = false; }
            if (!lmbHeld && _lmbDown)
            {
                LmbReleasedAsDrag = _lmbDragged;
                _lmbDown = false; _lmbDragged = false; _lmbAccum = 0f;
                if (_rotKind == RotKind.Lmb) _EndRotateLock();
            }
            if (_lmbDown && !_lmbDragged)
            {
                _lmbAccum += dragLen;
                // Deltas of 1, 1.5 and 0.8 px add up to 3.3, so the third frame crosses the 3 px
                // threshold and starts rotation. Until then the press counts as a click.
                if (_lmbAccum >= DRAG_THRESHOLD) { _lmbDragged = true; _dragLockRequest = true; _BeginRotateLock(RotKind.Lmb); }
            }
            if (rmbHeld && !_rmbDown) { _rmbDown = true; _rmbAccum = 0f; _rmbDragged = false; }
            if (!rmbHeld && _rmbDown)
            {
                RmbReleasedAsDrag = _rmbDragged;
                _rmbDown = false; _rmbDragged = false; _rmbAccum = 0f;
                if (_rotKind == RotKind.Rmb) _EndRotateLock();
            }
            if (_rmbDown && !_rmbDragged)
            {
                _rmbAccum += dragLen;
                if (_rmbAccum >= DRAG_THRESHOLD) { _rmbDragged = true; _dragLockRequest = true; _BeginRotateLock(RotKind.Rmb); }
            }
            // The two frames after each lock change are dropped outright. Within the watch window,
            // any frame whose position moved more than 6 px (36 squared) is dropped too.
            bool dropDelta = _dropDeltaFrames > 0;
            if (dropDelta) _dropDeltaFrames--;
            if (Time.unscaledTime < _warpWatchUntil && _lastMousePosValid && mousePos != null &&
                (mousePos.Value - _lastMousePos).sqrMagnitude > WARP_POS_JUMP_PX * WARP_POS_JUMP_PX)
                dropDelta = true;
            // The position is stored every frame, rotating or not, so the jump test always
            // compares consecutive frames.
            if (mousePos != null) { _lastMousePos = mousePos.Value; _lastMousePosValid = true; }
            if (_rotKind == RotKind.None) return;
            if (dropDelta) return;
            // A frame delta above 15% of screen height (162 px at 1080) is skipped, not clamped.
            float worldBudget = Screen.height * 0.15f;
            if (dragLen > worldBudget) return;
            // Both buttons rotate the camera the same way here, and faceChar is false, so the
            // player's facing is left untouched.
            _ApplyCameraRot(sim, cam, ClampRot(delta.x), ClampRot(delta.y), faceChar: false);
        }

        void _ApplyCameraRot(Sim.Sim sim, FollowCamera cam, float dx, float dy, bool faceChar)
        {
            var s = Settings.Current;
            // Degrees per pixel are 0.4 times sensitivity, so sensitivity 1 and a 50 px drag give
            // 20°. Vertical delta is negated before PitchBy, and each Invert setting flips its
            // axis.
            float k = ROT_DEG_PER_PX * s.MouseSens;
            if (dx != 0f) cam.RotateBy(dx * k * (s.InvertX ? -1 : 1));
            if (dy != 0f) cam.PitchBy(-dy * k * (s.InvertY ? -1 : 1));
            if (faceChar && dx != 0f && !sim.Placing) sim.SetPlayerFaceDir(cam.ForwardFacing());
        }

        void _BeginRotateLock(RotKind kind)
        {
            // LMB can't take a rotation from RMB, but RMB can take one from LMB.
            if (_rotKind == RotKind.Rmb && kind == RotKind.Lmb) return;
            _rotKind = kind;
            // If already locked, only the owning button changes; the origin and drop window stay
            // from the first lock.
            if (_cursorLocked) return;
            _cursorLocked = true;
            _lockFromDrag = _dragLockRequest;
            // The origin must be read before locking, because a locked cursor is held at the
            // window centre.
            if (Mouse.current != null) _lockOrigin = Mouse.current.position.ReadValue();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            _dropDeltaFrames = 2;
            _warpWatchUntil = Time.unscaledTime + WARP_WATCH_SEC;
        }
        void _EndRotateLock()
        {
            // Ownership is cleared even when the cursor wasn't locked.
            _rotKind = RotKind.None;
            if (!_cursorLocked) return;
            _cursorLocked = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _dropDeltaFrames = 2;
            _warpWatchUntil = Time.unscaledTime + WARP_WATCH_SEC;
            // Only drag locks move the cursor back to where the drag began.
            if (_lockFromDrag) RestoreCursor(_lockOrigin);
            _lockFromDrag = false;
        }

        static void RestoreCursor(Vector2 screenPos)
        {
            WarpCount++;
            // Any exception from the Win32 path, such as user32.dll failing to load, is logged
            // once and otherwise ignored.
            try { WarpWin(screenPos); }
            catch (Exception e)
            {
                if (!_warpFailLogged)
                {
                    _warpFailLogged = true;
                    // UnityEngine.Debug 정적 사용.
                    Debug.LogWarning($"[PlayerInput] 커서 위치 복원 실패(무시하고 계속) — {e.GetType().Name}: {e.Message}");
                }
            }
        }
        static void WarpWin(Vector2 screenPos)
        {
            // Unity screen y counts from the bottom and Win32 client y from the top, so y is
            // flipped: height 1080 and y 200 give 880. Both coordinates are truncated to ints.
            var p = new POINT { X = (int)screenPos.x, Y = (int)(Screen.height - screenPos.y) };
            IntPtr hwnd = GetActiveWindow();
            // With no active window or a failed conversion, the cursor is not moved.
            if (hwnd != IntPtr.Zero && ClientToScreen(hwnd, ref p))
                SetCursorPos(p.X, p.Y);
        }

        void _UpdateWasd(Sim.Sim sim, FollowCamera cam)
        {
            Vector2 m = _move.ReadValue<Vector2>();
            // Player movement is zeroed every frame, because WASD here only pans the observe
            // camera.
            sim.SetPlayerMoveVertical(0f);
            sim.SetPlayerMove(0f, 0f);
            if (sim.Placing) return;
            if (m.x == 0f && m.y == 0f) return;
            Vector2 dir = cam.ScreenMoveDir(m.x, m.y);
            // Normalizing the direction keeps diagonal input from panning faster than straight
            // input.
            float dmag = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y);
            if (dmag <= 0.0001f) return;
            float worldH = cam.ViewportWorldHeight();
            // Pan speed is 0.9 view heights per second: a 20-unit view at 60 fps moves 0.9 × 20 /
            // 60 = 0.3 units per frame.
            float dist = OBSERVE_PAN_PER_SEC * worldH * Time.deltaTime;
            cam.PanObserveBy(dir.x / dmag * dist, dir.y / dmag * dist);
        }

        // 수중 수직 입력. 수영 중일 때(Character.Swimming)만 y 성분을 돌려준다.
        const float OBSERVE_PAN_PER_SEC = 0.9f;
        const float DIVE_START_PITCH = 52f;
        /// <summary>
        /// Returns 0 unless the local player is swimming; otherwise it passes camera elevation,
        /// dive depth and forward input to SwimVerticalFor.
        /// </summary>
        static float _SwimVertical(Sim.Sim sim, FollowCamera cam, float fwd)
        {
            var p = sim.LocalPlayer;
            if (!p.Swimming) return 0f;
            return SwimVerticalFor(cam.Elevation, p.DiveDepth, fwd);
        }

        // 수중 입력 순수 함수.
        public static float SwimVerticalFor(float pitchDeg, float diveDepth, float fwd)
        {
            if (fwd == 0f) return 0f;
            float baseV = -Mathf.Sin(pitchDeg * Mathf.Deg2Rad); // >0 = 상승, <0 = 하강.
            // Below the surface (depth above 0.01), vertical input follows pitch times forward
            // input: pitch 30° at full forward gives -sin 30° = -0.5.
            if (diveDepth > 0.01f) return baseV * fwd;
            if (fwd <= 0f) return 0f;
            // At the surface, only forward input with pitch past 52° starts a dive, scaled from 0
            // at 52° to full at 78°, so pitch 65° gives -0.5.
            if (pitchDeg <= DIVE_START_PITCH) return 0f;
            return -Mathf.InverseLerp(DIVE_START_PITCH, 78f, pitchDeg) * fwd;
        }
        void _UpdateZoom(FollowCamera cam)
        {
            float s = _zoom.ReadValue<float>();
            if (s == 0f) return;
            // Only the scroll sign matters: each step zooms by 1.12 or by its inverse, about
            // 0.893.
            cam.ZoomBy(s > 0f ? 1.12f : 1f / 1.12f);
        }
    }
}
