using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    // Close third-person follow rig: azimuth, elevation and zoom ease toward their targets; the pivot
    // trails the character; an obstacle scan pulls the camera in so terrain never buries the character.
    // Zoom dollies the camera: distance = CAM_DISTANCE / zoom, clamped at the detail limit.
    //
    // AIM POSE (hold aim / fire): lower elevation plus an over-shoulder lens shift.
    // INVENTORY POSE: closer, lower, turned by the player's facing, with a wider shoulder shift;
    // the previous zoom/angles/shift are restored on close. Everything eases between poses.
    //
    // Direct camera movement (`FreeMode`) aims the pivot at a free POINT until ReturnToFollow().
    // LookH is the pivot height above the ground, derived from the measured body height.
    [DefaultExecutionOrder(200)]
    public sealed class FollowCamera : MonoBehaviour
    {
        // ===== Tuning surface =====
        public const float TARGET_CHAR_SCREEN_FRAC = 0.1f;
        public const float AIM_CHAR_SCREEN_FRAC = 1.05f;
        public const float AIM_SHOULDER_FRAC = 0.24f;
        public const float AIM_ELEV_DEG = 8f;
        public const float INVENTORY_CHAR_SCREEN_FRAC = 1.05f;
        private static float _zoomBeforeInventory;
        private static float _elevBeforeInventory, _azimBeforeInventory, _shoulderBeforeInventory;
        public const float INVENTORY_SHOULDER_FRAC = 0.4f;
        public const float INVENTORY_ELEV_DEG = 16f;

        public const float CAM_FOV = 55f;
        public const float CAM_ELEV_DEG = 48f;
        public const float CAM_ELEV_MIN = 14f;
        public const float CAM_ELEV_MAX = 78f;
        public const float CAM_AZIMUTH_DEG = 45f;
        public const float CAM_DISTANCE = 17f;                     // reference distance at zoom 1
        public const float CAM_LOOK_H = 2.0f;
        private const float LOOK_H_TUNED_FOR_H = 1.7f;
        public const float LOOK_H_FRAC = 0.55f;                    // pivot height as a fraction of body height
        public const float SHOULDER_FRAC = 0f;                     // plain follow: no lens shift
        public const float CAM_GROUND_LERP = 0.18f;                // smooth follow
        public const float JUMP_GROUND_LERP = 0.55f;               // camera rises to keep a jump in frame
        public const float CAM_LERP_MOVE = 0.55f;                  // frame-rate-independent exponential easing
        public const float CAM_LERP_ZOOM = 0.18f;
        public const float CAM_LERP_ROT = 0.8f;
        public const float CAM_LERP_MOVE_PLACE = 0.2f;             // slightly slower for building
        public const float CAM_LERP_ROT_PLACE = 0.18f;
        public const float CAM_SHAKE_MAX = 0.38f;                  // tile jitter at full trauma
        public const float CAM_SHAKE_DECAY = 0.07f;
        public const float ZOOM_FACTOR = 1.12f;                    // multiplicative step per mouse-wheel notch
        public const float FOLLOW_ZOOM_MIN = 0.85f;
        public const float FOLLOW_CAM_MIN = 4.0f;                  // `_camDistMin` follow floor
        public const float PLACE_CAM_MIN = 0.3f;
        public const float PLACE_ZOOM = 1f;
        public const float PLACE_ELEV = 54f;
        public const float PLACE_PAN_SPEED = 0.24f;                // normalized direct pan speed
        public const float ZOOM_MIN = 0.5f;
        public const float ZOOM_MAX_PLACE = 60f;
        private const float PAN_GAIN = 1.6f;
        // =============================================================================

        // Follow state.
        private float _currentX, _currentZ, _targetX, _targetZ;
        private bool  _targetInit;
        private float _camGroundY;
        private bool  _camGroundReady;
        private bool  _flatCam;       // placement/ground-light cameras: don't dip with terrain relief
        private float _flatCamY;
        private bool  _underground;   // cave view: sample cave floor heights
        private bool  _freeMode;      // direct-navigation pivot: stays until ReturnToFollow()
        private float _freeTx, _freeTz;
        private float _shakeTrauma;   // 0..1, decays per LateUpdate — display only, sim never reads it
        private float _shoulderFrac;  // over-shoulder lens shift (aim / inventory pose)
        private float _obsDx, _obsDz; // observe offset (tiles): the cam looks at a shifted point while
                                      // the player keeps playing; cleared on recenter
        // ---- SMART FOLLOW (default on) ----
        // The camera is centered on a FOLLOW POINT that trails the player through a deadzone
        // (FOLLOW_DEADZONE_FRAC of the viewport's world height); the camera target then eases toward it,
        // so the player roams inside a framing window instead of being glued to dead-center.
        // Display-only: never touches the sim.
        public const float OBSERVE_MAX_TILES = 60f;                // observation shift cap
        public const float FOLLOW_DEADZONE_FRAC = 0.14f;           // deadzone radius as a fraction of the viewport height
        private bool  _follow = true;
        private float _anchorX, _anchorZ;   // free-anchor position captured at the instant follow turns off
        private bool  _anchorCapture;
        private float _followX, _followZ;   // current follow point (center of the deadzone window)
        private bool  _followInit;

        public static bool Aiming { get; private set; }

        // INVENTORY VIEW: remembers and restores the pre-inventory zoom/angles/shift on close.
        public static bool InventoryView { get; private set; }

        public static void SetAiming(bool on)
        {
            if (Aiming == on) return;
            var inst = I;
            if (inst != null)
            {
                // The pre-aim elevation is stored statically, so it survives even without an
                // instance. Releasing aim restores it, not the default.
                if (on) _elevBeforeAim = inst._targetElev;      // remember so release returns neatly
                inst._targetElev = on ? AIM_ELEV_DEG : _elevBeforeAim;
            }
            // Aiming is set before the zoom is computed because CHAR_ZOOM reads Aiming through
            // CharDistance to choose the screen fraction.
            Aiming = on;
            if (inst == null) return;
            // Zoom follows the character screen size of the current pose.
            inst._targetZoom = inst.ClampZoom(CHAR_ZOOM);
            inst._shoulderFrac = on ? AIM_SHOULDER_FRAC : SHOULDER_FRAC;
        }

        public static void SetInventoryView(bool on, float playerFacing = 0f)
        {
            if (InventoryView == on) return;
            var inst = I;
            if (inst == null) return;
            if (on)
            {
                // Entering inventory drops aim first, so the stored pre-inventory pose is the
                // non-aim one. Otherwise closing inventory would restore aim's elevation and
                // shift.
                if (Aiming) SetAiming(false);
                _zoomBeforeInventory = inst._targetZoom;
                _elevBeforeInventory = inst._targetElev;
                _azimBeforeInventory = inst._targetAzim;
                _shoulderBeforeInventory = inst._shoulderFrac;
                InventoryView = true;
                // Zoom derived from the measured player height, at a shallow elevation.
                float baseHalfH = 2.1f * Mathf.Tan(CAM_FOV * 0.5f * Mathf.Deg2Rad);
                // This frames the player against a fixed 2.1-unit band. For example, with FOV 55
                // the band's half-height tan is ≈0.521, so baseHalfH ≈ 1.093, charD ≈ 1.55 for a
                // 1.7 body, and zoom ≈ 17/1.55 ≈ 11 before clamping.
                float charD = baseHalfH > 0.0001f ? PlayerHeight / baseHalfH : 1.55f;
                inst._targetZoom = inst.ClampZoom(CAM_DISTANCE / Mathf.Max(0.05f, charD));
                inst._targetElev = INVENTORY_ELEV_DEG;
                // Azimuth from the player's facing. The ease starts from the current azimuth so
                // entering never whips around.
                float forwardCam = Mathf.Atan2(-Mathf.Cos(playerFacing), -Mathf.Sin(playerFacing)) * Mathf.Rad2Deg;
                inst._targetAzim = NearestAngle(forwardCam, inst._currentAzim);
                inst._shoulderFrac = INVENTORY_SHOULDER_FRAC;
                return;
            }
            InventoryView = false;
            // A stored zoom of 0 or less means none was captured, so the current pose's character
            // zoom is used instead.
            inst._targetZoom = inst.ClampZoom(_zoomBeforeInventory > 0 ? _zoomBeforeInventory : CHAR_ZOOM);
            // The restored elevation is clamped again because the stored value came from a target
            // that SetAiming could have set outside the pitch range.
            inst._targetElev = Mathf.Clamp(_elevBeforeInventory, CAM_ELEV_MIN, CAM_ELEV_MAX);
            inst._targetAzim = NearestAngle(_azimBeforeInventory, inst._currentAzim);
            // A stored shift of 0 is indistinguishable from "not captured". Either way it falls
            // back to SHOULDER_FRAC, which is also 0.
            inst._shoulderFrac = _shoulderBeforeInventory > 0f ? _shoulderBeforeInventory : SHOULDER_FRAC;
        }

        // An azimuth with the SAME view meaning as `angle` (differs by whole turns) that is closest
        // to `around` — eased angles must never travel the long way around.
        private static float NearestAngle(float angle, float around)
        {
            while (angle - around > 180f) angle -= 360f;
            while (angle - around < -180f) angle += 360f;
            return angle;
        }

        // The player's real height from the character catalog; falls back to the 1.7
        // reference until the player entry is resolvable.
        static float _playerH = -1f;
        public static float PlayerHeight
        {
            get
            {
                // The cache is only filled once. A catalog entry that resolves later will not
                // replace the 1.7 fallback once it has been stored.
                if (_playerH > 0f) return _playerH;
                _playerH = LOOK_H_TUNED_FOR_H;
                if (CharCatalog.TryGetPeople("player", out var p) && p.TargetH > 0f) _playerH = p.TargetH;
                return _playerH;
            }
        }

        // The pivot's height follows the player's size.
        static float _lookH = -1f;
        public static float LookH
        {
            get
            {
                // LookH caches its first value, so it keeps the height PlayerHeight had at first
                // read.
                if (_lookH > 0f) return _lookH;
                _lookH = PlayerHeight * LOOK_H_FRAC;
                return _lookH;
            }
        }

        // Distance at which the player appears at the target fraction of the screen height:
        //   targetDistance = playerHeight / (targetCharacterScreenHeightFraction * 2 * tan(vFOV / 2))
        //   targetZoom = defaultCameraDistance / targetDistance   (because distance = defaultCameraDistance / zoom)
        public static float CharDistance
        {
            get
            {
                float h = PlayerHeight;
                float charFrac = Aiming ? AIM_CHAR_SCREEN_FRAC : TARGET_CHAR_SCREEN_FRAC;
                float halfH = Mathf.Tan(CAM_FOV * 0.5f * Mathf.Deg2Rad);
                float worldHeightCharBand = charFrac * 2f * halfH;
                // For example, with frac 0.1 and FOV 55 the band is 0.1·2·0.521 ≈ 0.104, so a 1.7
                // body gives a distance ≈ 16.3 and CHAR_ZOOM ≈ 1.04.
                return worldHeightCharBand > 0.0001f ? h / worldHeightCharBand : 1.4f;
            }
        }
        public static float CHAR_ZOOM => CAM_DISTANCE / Mathf.Max(0.05f, CharDistance);
        public static float FOLLOW_ZOOM_MAX => FOLLOW_ZOOM_MIN * 5f;      // farthest follow magnification

        // Exponential easing that MATCHES the old `a += (t-a)*k` per-frame constants at 60fps
        // and stays refresh-rate-independent at other frame rates.
        static float FrameLerp(float k, float dt) => 1f - Mathf.Pow(1f - k, dt * 60f);

        public static FollowCamera I { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Bootstrap() => Ensure();

        public static FollowCamera Ensure()
        {
            if (I != null) return I;
            var existing = FindAnyObjectByType<FollowCamera>();
            if (existing != null) { I = existing; return I; }

            var go = new GameObject("CameraRig");
            DontDestroyOnLoad(go);
            I = go.AddComponent<FollowCamera>();
            go.AddComponent<PlayerInput>();
            return I;
        }

        public Camera Cam { get; private set; }
        // Foliage fade while the camera looks up from below the horizon; 0 otherwise.
        public float CamLookUpHide { get; private set; }

        public float Azimuth => _targetAzim;
        public float Elevation => _targetElev;
        public float CurrentAzimuth => _currentAzim;
        public float Zoom => _targetZoom;

        public void RotateBy(float deg) => _targetAzim += deg;
        public void PitchBy(float deg) => _targetElev = Mathf.Clamp(_targetElev + deg, CAM_ELEV_MIN, CAM_ELEV_MAX);
        public void SetElevation(float deg) => _targetElev = Mathf.Clamp(deg, CAM_ELEV_MIN, CAM_ELEV_MAX);
        public void ZoomBy(float factor) => _targetZoom = ClampZoom(_targetZoom * factor);
        public void SetZoom(float zoom) => _targetZoom = ClampZoom(zoom);
        // The ClampZoom rule shared with SetZoom, exposed pure so it is testable.
        public float ClampZoom(float zoom)
        {
            float min = _flatCam ? ZOOM_MIN : FOLLOW_ZOOM_MIN;
            float max = Mathf.Min(_flatCam ? ZOOM_MAX_PLACE : FOLLOW_ZOOM_MAX, MaxUsefulZoom);
            // If the useful-zoom cap falls below the mode minimum, the minimum wins, so the range
            // never inverts.
            return Mathf.Clamp(zoom, min, Mathf.Max(min, max));
        }
        // Zoom is DOLLY (distance / zoom) while _CamDistance clamps at _camDistMin: zoom above
        // CAM_DISTANCE / _camDistMin produces no visible change.
        public float MaxUsefulZoom => CAM_DISTANCE / _camDistMin;

        // Closest distance the rig may dolly to; never below 0.15.
        public void SetCamDistMin(float d) => _camDistMin = Mathf.Max(0.15f, d);

        // Placement / ground-light modes: the camera ground height never dips below its level at entry.
        public void SetFlatCam(bool on)
        {
            // The flat level is seeded only on the off→on transition. Calling this again while on
            // keeps the original entry level.
            if (on && !_flatCam) _flatCamY = _camGroundY; // seed at current ground: no ease transient
            _flatCam = on;
        }

        // Underground view: the camera floor rides the cave floor heights.
        public void SetUnderground(bool on) => _underground = on;

        public void SetShoulderFrac(float frac) => _shoulderFrac = frac;

        // Camera-shake — display only, never read by the deterministic sim. Stacks up to 1.
        public void AddShakeTrauma(float amount) => _shakeTrauma = Mathf.Clamp01(_shakeTrauma + amount);

        // ---- Observe ----
        public bool FreeMode => _freeMode;
        public bool FlatCam => _flatCam;
        public bool Underground => _underground;
        public float CenterX => _currentX;
        public float CenterZ => _currentZ;
        public float FreeTx => _freeTx;
        public float FreeTz => _freeTz;

        // Pan the look anchor to a free world point; the character may roam — the focus stays.
        public void SetFreeTarget(float tx, float tz) { _freeMode = true; _freeTx = tx; _freeTz = tz; }

        // Direct movement pan — shifts the focus point in place.
        public void PanFreeBy(float dtx, float dtz) { if (!_freeMode) return; _freeTx += dtx; _freeTz += dtz; }

        // Back to FOLLOW THE PLAYER.
        public void ReturnToFollow() => _freeMode = false;

        // ---- OBSERVE: drag-pan the view without disengaging follow. `_obsDx/_obsDz` is a TILE OFFSET from the
        // followed pivot; it is cleared on recenter. ----
        public bool Observing => _obsDx * _obsDx + _obsDz * _obsDz > 0.01f;
        public Vector2 ObserveOffset => new Vector2(_obsDx, _obsDz);
        public void PanObserveBy(float dtx, float dtz)
        {
            // With follow off, a drag moves the parked anchor without limit. The observe cap
            // applies only while following.
            if (!_follow) { _anchorX += dtx; _anchorZ += dtz; return; } // pan the free anchor directly
            // Dragging is cumulative, CAPPED at OBSERVE_MAX_TILES from the player.
            _obsDx += dtx; _obsDz += dtz;
            float mag = _obsDx * _obsDx + _obsDz * _obsDz;
            if (mag > OBSERVE_MAX_TILES * OBSERVE_MAX_TILES)
            {
                // This rescales the offset back onto the 60-tile circle and keeps its direction.
                // For example, an offset of (72, 0) becomes (60, 0).
                float s = OBSERVE_MAX_TILES / Mathf.Sqrt(mag);
                _obsDx *= s; _obsDz *= s;
            }
        }
        public void RecenterOnPlayer() { SetFollowPlayer(true); _obsDx = 0f; _obsDz = 0f; }

        // ===== SMART FOLLOW ===================================================================
        public bool FollowPlayer => _follow;

        // World-tile deadzone radius: the player roams inside this before the follow point moves.
        public float FollowDeadzoneTiles() =>
            ViewportWorldHeight() * FOLLOW_DEADZONE_FRAC;

        // Turning follow OFF keeps the current framing (the camera stops trailing); turning it ON
        // drops any observe peek and recenters over the next frames.
        public void SetFollowPlayer(bool on)
        {
            if (_follow == on) return;
            _follow = on;
            // Both branches clear the observe offset, so a peek never carries across a follow
            // toggle.
            if (on) { _obsDx = 0f; _obsDz = 0f; return; }
            _anchorCapture = true; // free mode: anchor the camera pivot at the point it is looking at
            _obsDx = 0f; _obsDz = 0f;
        }
        public bool ToggleFollowPlayer()
        {
            SetFollowPlayer(!_follow);
            return _follow;
        }

        // World height of the view at the pivot distance, from the same dolly distance
        // `_UpdateCameraPosition` renders from.
        public float ViewportWorldHeight()
        {
            return 2f * _CamDistance() * Mathf.Tan(CAM_FOV * 0.5f * Mathf.Deg2Rad);
        }

        // === Drag mapping ===
        // Screen-pixel drag delta -> world-tile delta mapped by the CURRENT camera
        // basis (screen right/up axes + elevation foreshortening), scaled by the dolly distance.
        public Vector2 PixelToTileDelta(float dxPx, float dyPx)
        {
            if (Cam == null) return Vector2.zero;
            float screenW = Mathf.Max(1, Screen.width);
            float screenH = Mathf.Max(1, Screen.height);
            float viewH = _CamDistance() * Mathf.Tan(CAM_FOV * 0.5f * Mathf.Deg2Rad);
            // Here the aspect ratio scales the view's half-height to its half-width. The screen
            // ratio is used when the camera reports no aspect.
            float hFov = Cam.aspect > 0f ? Cam.aspect : (screenW / screenH);
            float viewW = viewH * hFov;
            float unitsPerPxX = viewW * 2f / screenW;
            float unitsPerPxY = viewH * 2f / screenH;

            Transform ct = Cam.transform;
            Vector3 screenRight = ct.right;
            Vector3 screenUp = ct.up;

            // Vertical screen motion is foreshortened by 1 / sin(elevation).
            float elevRad = _currentElev * Mathf.Deg2Rad;
            // The sine is floored at 0.2 so that low or negative elevations cannot blow up the
            // vertical drag. This bounds the scale at 5×.
            float vertScale = 1f / Mathf.Max(0.2f, Mathf.Sin(elevRad));
            float worldDragX = dxPx * PAN_GAIN;
            // The result is negated so the ground moves with the finger rather than the pivot.
            float worldDragY = -dyPx * vertScale * PAN_GAIN; // finger-up -> world-away-from-camera
            float deltaTileX = -(screenRight.x * worldDragX * unitsPerPxX
                                + screenUp.x   * worldDragY * unitsPerPxY);
            float deltaTileY = -(screenRight.z * worldDragX * unitsPerPxX
                                + screenUp.z   * worldDragY * unitsPerPxY);
            return new Vector2(deltaTileX, deltaTileY);
        }

        // === Pinch zoom ===
        // Sets the zoom immediately, then shifts the pivot so the tile under the given screen
        // point stays under it (shift capped at 40 tiles).
        public void ZoomAtScreen(Vector2 unityScreenPos, float newZoom)
        {
            if (Cam == null || GameRoot.I == null) return;
            int seed = GameRoot.I.WorldSeed;
            Vector2 preTile = PlacementPick.ScreenToTile(Cam, unityScreenPos, seed,
                                                         _underground, _currentX, _currentZ);

            _currentZoom = newZoom;
            _targetZoom  = newZoom;
            // The camera is applied immediately so the second pick sees the new zoom before any
            // easing.
            ApplyCameraNow();

            Vector2 postTile = PlacementPick.ScreenToTile(Cam, unityScreenPos, seed,
                                                          _underground, _currentX, _currentZ);
            float dxTile = preTile.x - postTile.x;
            float dyTile = preTile.y - postTile.y;
            float shiftMag = Mathf.Sqrt(dxTile * dxTile + dyTile * dyTile);
            // The pivot shift is capped at 40 tiles, so a pick that misses terrain (for example
            // near the horizon) cannot fling the view.
            if (shiftMag > 40f) 
            {
                float clampScale = 40f / shiftMag;
                dxTile *= clampScale;
                dyTile *= clampScale;
            }

            // Apply the shift to the current camera state AND the eased targets, so easing
            // settles on the same pivot.
            if (_freeMode) { _freeTx += dxTile; _freeTz += dyTile; }
            // Both target and current are shifted. Shifting only one would let the ease drift the
            // pivot back.
            _targetX += dxTile;
            _targetZ += dyTile;
            _currentX += dxTile;
            _currentZ += dyTile;
            ApplyCameraNow();
        }

        // Reapplies the camera transform + frustum with the CURRENT pivot, zoom and
        // elevation immediately (no lerp update).
        public void ApplyCameraNow()
        {
            _EnsureCamera();
            _UpdateCameraPosition(_currentX, _currentZ);
            _UpdateCameraFrustum();
        }

        // SCREEN-RELATIVE movement: converts "forward/right on the screen" into a TILE-space move
        // vector using the CURRENT azimuth (forward = the ground direction the camera faces).
        public Vector2 ScreenMoveDir(float right, float fwd)
        {
            float a = _currentAzim * Mathf.Deg2Rad;
            // The ground forward direction is opposite the camera's orbit offset (sin, cos) from
            // the pivot, which is the direction the camera looks.
            Vector2 f = new Vector2(-Mathf.Sin(a), -Mathf.Cos(a));
            Vector2 r = new Vector2(f.y, -f.x);
            return f * fwd + r * right;
        }

        // Heading in the tile plane that corresponds to screen-forward at the current azimuth,
        // so turning the camera turns the forward direction with it.
        public float ForwardFacing() => Mathf.Atan2(-Mathf.Cos(_currentAzim * Mathf.Deg2Rad),
                                                    -Mathf.Sin(_currentAzim * Mathf.Deg2Rad));

        // ---------- MonoBehaviour ----------
        void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            _EnsureCamera();
        }

        void OnEnable() => Events.On<CameraShake>(_OnShake);
        void OnDisable() => Events.Off<CameraShake>(_OnShake);
        /// <summary>
        /// Shake events respect the player's setting and stack up to a trauma of 1.
        /// </summary>
        void _OnShake(CameraShake p) { if (Settings.Current.CamShake) _shakeTrauma = Mathf.Min(1f, _shakeTrauma + p.Amount); }

        void OnDestroy()
        {
            if (I != this) return;
            // Only the INSTANCE resets the statics — a non-instance rig's Destroy must not
            // clear a live pose.
            InventoryView = false;
            Aiming = false;
            I = null;
        }

        void _EnsureCamera()
        {
            if (Cam != null) return;
            Cam = Camera.main;
            if (Cam == null)
            {
                var camGo = new GameObject("Main Camera");
                camGo.tag = "MainCamera";
                Cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
                DontDestroyOnLoad(camGo);
            }
            Cam.fieldOfView = CAM_FOV;
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = 1000f;
            Cam.orthographic = false;

            // Post-processing: run the URP volume stack on the game camera.
            var cameraData = Cam.GetUniversalAdditionalCameraData();
            if (cameraData != null) cameraData.renderPostProcessing = true;
        }

        void LateUpdate()
        {
            _EnsureCamera();
            var root = GameRoot.I;
            if (root == null || !root.Ready) return;

            float dt = Time.deltaTime;
            // A zero or negative dt (for example while paused) skips the whole update, including
            // shake decay and the ground ease.
            if (dt <= 0f) return;

            if (_freeMode)
            {
                _targetX = _freeTx;
                _targetZ = _freeTz;
                if (!_targetInit) { _currentX = _targetX; _currentZ = _targetZ; _targetInit = true; }
                var pos = root.PlayerRenderPos;
                var pxz = RenderConst.WorldToTile(in pos);
                // The follow point keeps tracking the player while in free mode, so ReturnToFollow
                // resumes from his position without a jump.
                _followX = pxz.x; _followZ = pxz.y; // smart follow resumes FROM here (no jump)
                _followInit = true;
            }
            else
            {
                var pos = root.PlayerRenderPos;
                var pxz = RenderConst.WorldToTile(in pos);
                if (!_followInit) { _followX = pxz.x; _followZ = pxz.y; _followInit = true; }

                if (_follow)
                {
                    // SMART FOLLOW: the follow point moves only when the player leaves the
                    // deadzone, and then just far enough to put him back on its edge.
                    float dz = FollowDeadzoneTiles();
                    float dxz = pxz.x - _followX, dzz = pxz.y - _followZ;
                    float d2 = dxz * dxz + dzz * dzz;
                    if (d2 > dz * dz)
                    {
                        float d = Mathf.Sqrt(d2);
                        // This moves the follow point just enough to put the player back on the
                        // deadzone edge. For example, with d = 5 and dz = 3, k = 0.4 and the point
                        // moves 2 tiles toward him.
                        float k = (d - dz) / d;
                        _followX += dxz * k;
                        _followZ += dzz * k;
                    }
                    _targetX = _followX + _obsDx;
                    _targetZ = _followZ + _obsDz;
                }
                else
                {
                    if (_anchorCapture)
                    {
                        // The anchor is taken from the current eased target, so turning follow off
                        // keeps the framing. Before any target exists, the player's tile is used
                        // instead.
                        _anchorX = _targetInit ? _targetX : pxz.x;
                        _anchorZ = _targetInit ? _targetZ : pxz.y;
                        _anchorCapture = false;
                    }
                    // Follow off: the camera aims at the parked anchor; player motion does not
                    // pull it back. The follow point keeps tracking the player for the next ON.
                    _targetX = _anchorX;
                    _targetZ = _anchorZ;
                    _followX = pxz.x;
                    _followZ = pxz.y;
                }
                // The first target snaps the current pivot to it instead of easing in from the
                // origin.
                if (!_targetInit) { _currentX = _targetX; _currentZ = _targetZ; _targetInit = true; }
            }

            var sim = root.Sim;
            // The underground flag is recomputed every frame from the local player, which
            // overrides SetUnderground whenever a sim exists.
            if (sim != null) _underground = sim.LocalPlayer != null && sim.LocalPlayer.Underground;

            // Exponential ease-out, refresh-rate independent (== the legacy constants at 60fps).
            float lerpMove = FrameLerp(_flatCam ? CAM_LERP_MOVE_PLACE : CAM_LERP_MOVE, dt);
            float lerpRot = FrameLerp(_flatCam ? CAM_LERP_ROT_PLACE : CAM_LERP_ROT, dt);
            _currentX += (_targetX - _currentX) * lerpMove;
            _currentZ += (_targetZ - _currentZ) * lerpMove;
            // Zoom always eases at the zoom rate, whatever the mode. At 60fps that
            // is 18% of the remaining gap each frame.
            _currentZoom += (_targetZoom - _currentZoom) * FrameLerp(CAM_LERP_ZOOM, dt);
            _currentAzim += (_targetAzim - _currentAzim) * lerpRot;
            _currentElev += (_targetElev - _currentElev) * lerpRot;

            // Ground-height smoothing: the camera ground eases toward the sampled ground under the pivot.
            float terrainY = _SampleGroundY(_currentX, _currentZ);
            // Flat cameras never dip below their entry level. Outside them, when the player is above
            // the ground (jumping, climbing) the camera ground rises to him with a faster ease.
            float playerY = root.PlayerRenderPos.y;
            float targetGroundY = _flatCam ? Mathf.Max(_flatCamY, terrainY) : terrainY;
            float groundLerp = CAM_GROUND_LERP;
            // The 0.02 margin keeps small standing-height noise from switching to the faster jump
            // ease.
            if (!_flatCam && playerY > targetGroundY + 0.02f)
            {
                targetGroundY = playerY;
                groundLerp = JUMP_GROUND_LERP;
            }
            // The first frame snaps to the target ground instead of easing up from 0.
            if (!_camGroundReady) { _camGroundY = targetGroundY; _camGroundReady = true; }
            else _camGroundY += (targetGroundY - _camGroundY) * FrameLerp(groundLerp, dt);

            // Shake decays toward zero (dt-normalized to the 60fps rate).
            if (_shakeTrauma > 0f) _shakeTrauma = Mathf.Max(0f, _shakeTrauma - CAM_SHAKE_DECAY * dt * 60f);

            _UpdateCameraPosition(_currentX, _currentZ);
            _UpdateCameraFrustum();
        }

        // Ground height under (tx,tz) for the camera: the terrain height, or the cave floor
        // underground; in water it follows the player's swim surface/dive depth.
        float _SampleGroundY(float tx, float tz)
        {
            float terrainY = _SampleTerrainY(tx, tz);
            // Underground, the water float adjustment is skipped entirely.
            if (_underground) return terrainY; // cave floor
            return SwimFloat.FloorFor(terrainY, _PlayerInWater(), _PlayerDive());
        }

        static bool _PlayerInWater()
        {
            var root = GameRoot.I;
            return root != null && root.Ready && root.Sim?.LocalPlayer != null && root.Sim.LocalPlayer.InWater;
        }

        static float _PlayerDive()
        {
            var root = GameRoot.I;
            return (root != null && root.Ready && root.Sim?.LocalPlayer != null) ? root.Sim.LocalPlayer.DiveDepth : 0f;
        }

        // Floor under the camera's own position: the terrain height, never below the water
        // surface (0.355) unless underground or diving.
        float _SampleCamFloorY(float tx, float tz)
        {
            float terrainY = _SampleTerrainY(tx, tz);
            if (_underground) return terrainY;
            if (_PlayerDive() > 0.01f) return terrainY; // submerged: ride the swim depth
            // Above ground the camera floor never drops below the water surface, which keeps the
            // camera out of low terrain.
            return Mathf.Max(terrainY, WaterSurface.SURFACE_Y);
        }

        // Terrain height at (tx,tz): bilinear between integer tiles of the worldgen height field,
        // /8 into Unity units. 0 until a seed exists.
        float _SampleTerrainY(float tx, float tz)
        {
            int seed = GameRoot.I != null ? GameRoot.I.WorldSeed : 0;
            // Seed 0 is treated as "no world yet", and the height is flat 0.
            if (seed == 0) return 0f;
            int tileX = Mathf.FloorToInt(tx), tileZ = Mathf.FloorToInt(tz);
            float fx = tx - tileX, fz = tz - tileZ;
            double h00, h10, h01, h11;
            if (_underground)
            {
                h00 = WorldGen.GroundHeightAt(seed, tileX, tileZ);
                h10 = WorldGen.GroundHeightAt(seed, tileX + 1, tileZ);
                h01 = WorldGen.GroundHeightAt(seed, tileX, tileZ + 1);
                h11 = WorldGen.GroundHeightAt(seed, tileX + 1, tileZ + 1);
            }
            else
            {
                h00 = WorldGen.HeightAt(seed, tileX, tileZ);
                h10 = WorldGen.HeightAt(seed, tileX + 1, tileZ);
                h01 = WorldGen.HeightAt(seed, tileX, tileZ + 1);
                h11 = WorldGen.HeightAt(seed, tileX + 1, tileZ + 1);
            }
            double a = h00 + (h10 - h00) * fx;
            double b = h01 + (h11 - h01) * fx;
            // Heights are scaled by 1/8 into Unity units. For example, a blended height of 20
            // gives 2.5.
            return (float)(a + (b - a) * fz) * RenderConst.HEIGHT_UNIT;
        }

        // THE AZIMUTH ORBIT. The camera orbits the pivot at the current azimuth/elevation; the pivot
        // sits LookH above the eased ground height. An obstacle scan along the orbit ray pulls the
        // camera in so a hill between camera and player never buries the character in terrain, and
        // the camera never sinks below the floor at its own position.
        void _UpdateCameraPosition(float tx, float tz)
        {
            // Camera shake: random jitter of the focus point scaled by the current trauma.
            if (_shakeTrauma > 0.0001f)
            {
                float mag = _shakeTrauma * CAM_SHAKE_MAX;
                // The jitter uses a fixed-seed local RNG, so shake never consumes the sim's random
                // stream.
                tx += (_shakeRng.NextFloat() * 2f - 1f) * mag;
                tz += (_shakeRng.NextFloat() * 2f - 1f) * mag;
            }
            float elev = _currentElev * Mathf.Deg2Rad;
            float azim = _currentAzim * Mathf.Deg2Rad;
            float pivotH = _camGroundY + LookH; // ride the ground under the focus
            float dx = Mathf.Sin(azim) * Mathf.Cos(elev);
            float dy = Mathf.Sin(elev);
            float dz = Mathf.Cos(azim) * Mathf.Cos(elev);

            // Clearance above terrain for the obstacle scan.
            float occH = _flatCam ? 0.22f : PlayerHeight * PLACE_CAM_MIN;
            // Minimum height of the camera above the floor at its own position.
            float floorOff = _flatCam ? 0.22f : PlayerHeight * 0.8f;

            // Looking up from below the horizon pulls the camera in toward the character and
            // fades the foliage it looks up into.
            float lookUp = Mathf.Clamp01(-_currentElev / 58f);
            float closeDist = Mathf.Min(CharDistance * 0.5f, 1.4f);
            float camDist = _CamDistance();
            if (lookUp > 0f) camDist += (closeDist - camDist) * lookUp;
            CamLookUpHide = lookUp <= 0.3f ? 0f : Mathf.Min(1f, (lookUp - 0.3f) / 0.3f);

            // OCCLUSION scan: chooses HOW CLOSE the rig sits; it never moves the focus.
            float obstacleDist = camDist;
            // The scan only runs when the orbit ray climbs noticeably. With a flat or downward
            // ray, stepping along it against the terrain would pull the camera in all the time.
            if (dy > 0.12f)
            {
                const int faceSamples = 8;
                for (int f = 1; f <= faceSamples; f++)
                {
                    // Eight evenly spaced samples from camDist/8 out to camDist. For example, with
                    // camDist 17 the step is 2.125 tiles.
                    float fd = camDist * (f / (float)faceSamples);
                    float rayY = pivotH + dy * fd;
                    float groundY = _SampleTerrainY(tx + dx * fd, tz + dz * fd) + occH;
                    if (rayY < groundY)
                    {
                        // The camera backs off to the last clear sample before the hit. At the
                        // first sample that means distance 0, which the floor below then raises to
                        // the minimum.
                        obstacleDist = camDist * ((f - 1) / (float)faceSamples);
                        break;
                    }
                }
            }
            // The rig never sits closer than _camDistMin. While looking up, the floor blends
            // toward closeDist, so the look-up pull-in is not undone by the minimum.
            obstacleDist = Mathf.Max(_flatCam ? _camDistMin : _camDistMin + (closeDist - _camDistMin) * lookUp,
                                     obstacleDist);
            float px = tx + dx * obstacleDist;
            float py = pivotH + dy * obstacleDist;
            float pz = tz + dz * obstacleDist;
            // The camera's own floor check runs after the obstacle pull-in. The occlusion scan can
            // leave the camera below a ridge at its final position, and this lifts it back above
            // the floor.
            float camFloorY = _SampleCamFloorY(px, pz) + floorOff;
            if (py < camFloorY) py = camFloorY;

            var ct = Cam.transform;
            ct.position = new Vector3(px, py, pz);
            // Aim straight at the pivot.
            ct.rotation = Quaternion.LookRotation(
                new Vector3(tx - px, pivotH - py, tz - pz),
                Vector3.up);
        }

        // CAM_DISTANCE scaled by the CURRENT zoom — the orbit camera's world distance,
        // clamped between the detail limit (_camDistMin) and 42.
        float _CamDistance() => Mathf.Max(_camDistMin,
            Mathf.Min(42f, CAM_DISTANCE / Mathf.Max(0.0001f, _currentZoom)));

        // OVER-THE-SHOULDER FRUSTUM OFFSET: shifts the frustum horizontally by a fraction of the
        // visible width (`shoulderFrac * 2 * halfWidth`). `frac = 0` restores Unity's default
        // projection matrix. Re-applied only when the shift or the aspect changes.
        void _UpdateCameraFrustum()
        {
            float shoulderFrac = (_underground || _flatCam) ? 0f : _shoulderFrac;
            float aspect = Cam.aspect;
            // Comparing floats with == is intended here: the shift only takes a few exact
            // constants, and NaN in the cached fields forces the first call to apply the
            // projection.
            if (shoulderFrac == _lastShoulder && Mathf.Approximately(aspect, _lastAspect)) return;
            _lastShoulder = shoulderFrac;
            _lastAspect = aspect;

            if (shoulderFrac == 0f)
            {
                Cam.ResetProjectionMatrix();
                return;
            }
            float near = Cam.nearClipPlane, far = Cam.farClipPlane;
            float top = near * Mathf.Tan(CAM_FOV * 0.5f * Mathf.Deg2Rad);
            float bottom = -top;
            float right = top * aspect, left = -right;
            // The shift is a fraction of the full near-plane width. For example, 0.24 moves the
            // frustum by 48% of its half-width.
            float shift = shoulderFrac * (right - left);
            left += shift; right += shift;
            Cam.projectionMatrix = Matrix4x4.Frustum(left, right, bottom, top, near, far);
        }

        // Orbit state.
        float _targetAzim = CAM_AZIMUTH_DEG, _currentAzim = CAM_AZIMUTH_DEG;
        float _targetElev = CAM_ELEV_DEG, _currentElev = CAM_ELEV_DEG;
        /// <summary>
        /// Zoom starts from the non-aim CHAR_ZOOM, because the static fields initialise with Aiming
        /// false.
        /// </summary>
        float _targetZoom = CHAR_ZOOM, _currentZoom = CHAR_ZOOM;
        // Closest distance the rig may dolly to.
        float _camDistMin = FOLLOW_CAM_MIN;
        Mulberry32 _shakeRng = Rng.Mulberry(0x5EED1234u); // camera-local jitter (display only)
        float _lastShoulder = float.NaN, _lastAspect = float.NaN;
        /// <summary>
        /// This is declared static, so one remembered elevation is shared by all instances.
        /// </summary>
        private static float _elevBeforeAim = CAM_ELEV_DEG;
    }
}
