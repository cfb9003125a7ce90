/*
 * Three world-space card helpers that share a ground and column model through PlacementPick and
 * RenderConst. PanelSurfaceFit is a pure adjuster: it takes a panel pose by ref, lifts it over the
 * highest ground under its width and pushes it out of the tallest column it overlaps.
 * PlatedWindows3D moves the resolved plated window's UIToolkit root onto a camera-facing plate in
 * LateUpdate, and an overlay pass queued on the follow camera draws it. It also installs the
 * screen-pick hook. StatusPanel3D places a read-only status card beside the player each LateUpdate
 * and runs it through PanelSurfaceFit against columns it refreshes every few frames. Both
 * components bootstrap as persistent singletons before the first scene loads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using FenleZo.UI;

namespace FenleZo.Render
{
    /// <summary>Lifts a flat world-space panel clear of the ground and pushes it out of the tallest
    /// nearby column it would sink into, turning it to face away from that column.</summary>
    public static class PanelSurfaceFit
    {
        /// <summary>
        /// Gap between a pushed panel and the column's side: the centre ends 0.55 + 0.06 = 0.61
        /// from the column centre.
        /// </summary>
        const float SKIN = 0.06f;
        /// <summary>
        /// Minimum gap between the panel's bottom edge and the highest sampled ground.
        /// </summary>
        const float GROUND_CLEAR = 0.12f;

        /// <summary>
        /// halfW and halfH are half extents, and rot supplies the right axis used for ground
        /// sampling. With skipOwner set, columns within 0.6 tiles of the owner tile are ignored.
        /// StatusPanel3D passes false, so the player's own column counts.
        /// </summary>
        public static void Fit(List<PlacementPick.Column> cols, int seed, bool underground,
            ref Vector3 pos, ref Quaternion rot, float halfW, float halfH,
            float ownerGx, float ownerGy, bool skipOwner = true)
        {
            Vector3 rightW = rot * Vector3.right;
            float floor = float.NegativeInfinity;
            // Ground is sampled at the centre and at ±0.85·halfW along the panel's right axis, and
            // the maximum wins. With halfW 0.287 the offsets are ±0.244.
            for (int sx = -1; sx <= 1; sx++)
            {
                Vector3 sample = pos + rightW * (halfW * 0.85f * sx);
                Vector2 t = RenderConst.WorldToTile(in sample);
                float gy = PlacementPick.GroundY(seed, t.x, t.y, underground);
                if (gy > floor) floor = gy;
            }
            // Only raises the panel, never lowers it. With floor 1.0 and halfH 0.1435, a bottom
            // below 1.12 moves the centre to 1.2635.
            if (pos.y - halfH < floor + GROUND_CLEAR) pos.y = floor + GROUND_CLEAR + halfH;

            // With no columns, only the ground lift applies.
            if (cols == null || cols.Count == 0) return;
            Vector2 c = RenderConst.WorldToTile(in pos);
            const float surfaceLatMin = 0.55f;
            int best = -1; float bestH = 0f;
            for (int i = 0; i < cols.Count; i++)
            {
                var cc = cols[i];
                if (skipOwner && Mathf.Abs(cc.X - ownerGx) < 0.6f && Mathf.Abs(cc.Y - ownerGy) < 0.6f) continue;
                // Keeps only columns within 0.55 of the panel centre on both tile axes.
                if (Mathf.Abs(cc.X - c.x) > surfaceLatMin || Mathf.Abs(cc.Y - c.y) > surfaceLatMin) continue;
                float gy = PlacementPick.GroundY(seed, cc.X, cc.Y, underground);
                float columnTop = gy + cc.H;
                // A column whose top is below the panel's bottom edge is already cleared and is
                // skipped.
                if (pos.y - halfH > columnTop) continue;
                // Keeps the tallest qualifying column; on a tie the earlier one stays.
                if (best < 0 || columnTop > bestH)
                {
                    best = i;
                    bestH = columnTop;
                }
            }
            if (best < 0) return;

            var col = cols[best];
            Vector3 cell = RenderConst.TileToWorld(col.X, col.Y);
            float dx = pos.x - cell.x;
            float dz = pos.z - cell.z;
            // Overlap left on each axis inside the 0.55 half-width. For dx 0.2 and dz −0.4, the x
            // overlap is 0.35 and the z overlap is 0.15, so the z branch runs and pos.z becomes
            // cell.z − 0.61.
            float penetration = surfaceLatMin - Mathf.Abs(dx);
            float penZ = surfaceLatMin - Mathf.Abs(dz);
            float tilt;
            Vector3 axis;
            // Exits through the axis with the smaller overlap, the nearer face. Ties go to x.
            if (penetration <= penZ)
            {
                // An offset of exactly zero counts as the positive side.
                tilt = dx >= 0f ? 1f : -1f;
                axis = new Vector3(tilt, 0f, 0f);
                pos.x = cell.x + tilt * (surfaceLatMin + SKIN);
            }
            else
            {
                tilt = dz >= 0f ? 1f : -1f;
                axis = new Vector3(0f, 0f, tilt);
                pos.z = cell.z + tilt * (surfaceLatMin + SKIN);
            }
            // The forward axis points from the panel back toward the column with world up. This
            // replaces any tilt or roll the caller had in rot.
            rot = Quaternion.LookRotation(-axis, Vector3.up);
        }
    }

    /// <summary>
    /// In-world window card: the active plated window's UIToolkit root is moved onto a
    /// camera-aligned plate in front of the player, drawn by an overlay pass and picked through
    /// <see cref="WorldCardHost"/>.
    /// </summary>
    [DefaultExecutionOrder(268)]
    public sealed class PlatedWindows3D : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Ensure. There is no Awake check here, so a second instance does not replace
        /// this one.
        /// </summary>
        public static PlatedWindows3D I { get; private set; }

        static readonly Color PLATE_BG = new Color(10f / 255f, 13f / 255f, 17f / 255f, 0.88f);
        const float PLATE_SCREEN_X = 0.54f;  // slightly right of centre
        const float PLATE_SCREEN_Y = 0.50f;  // dead centre
        const float CHEST_FRAC = 0.62f;      // card centred at this fraction of avatar height
        const float YAW_DEG = 0f;            // card turn (world yaw)
        const float PITCH_DEG = 0f;          // card lean (world pitch)
        const float MAX_SCREEN_H = 0.86f;    // clamp so extreme user scale cannot fill the FOV.
        /// <summary>
        /// Distance ahead of the player along Facing, in the simulation's X/Y coordinates.
        /// </summary>
        const float FRONT_M = 1.35f;

        /// <summary>
        /// One slot per window seen. Its host and plate are created once in SlotOf and live until
        /// OnDestroy. ScreenParent records the screen-UI parent so Unmount can put the root back.
        /// </summary>
        sealed class Slot
        {
            public IPlatedWindow W;
            public WorldCardHost Host;
            public WorldCardHost.Plate Plate;
            public UnityEngine.UIElements.VisualElement ScreenParent;
            public bool Mounted;
        }

        /// <summary>
        /// Slots are only cleared in OnDestroy.
        /// </summary>
        readonly List<Slot> _slots = new List<Slot>(4);
        Slot _active;
        bool _hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap() => Ensure();

        /// <summary>
        /// Returns the existing instance, else one already in the scene, else a new object that
        /// survives scene loads.
        /// </summary>
        public static PlatedWindows3D Ensure()
        {
            if (I != null) return I;
            var found = Object.FindAnyObjectByType<PlatedWindows3D>();
            if (found != null) { I = found; return I; }
            var go = new GameObject("PlatedWindows3D");
            Object.DontDestroyOnLoad(go);
            I = go.AddComponent<PlatedWindows3D>();
            return I;
        }

        /// <summary>
        /// Mount sets forceRenderingOff, so an enabled renderer here means mounted state, not that
        /// the renderer draws itself.
        /// </summary>
        public bool Visible => _active != null && _active.Mounted && _active.Plate?.R != null
                               && _active.Plate.R.enabled;
        public Transform PlateTransform => _active?.Plate?.T;
        public RenderTexture Atlas => _active?.Host?.Rt;
        public IPlatedWindow Active => _active?.W;

        public Vector2 ActivePanelToScreen(Vector2 panelPoint)
        {
            var s = _active; var cam = Camera.main;
            // Returns WorldCardHost.InvalidPoint when there is no active host, plate or main
            // camera.
            if (s?.Host == null || s.Plate == null || cam == null) return WorldCardHost.InvalidPoint;
            return s.Host.PanelToScreenBottomLeft(s.Plate, cam, panelPoint);
        }
        public void PumpActiveInput() => _active?.Host?.PumpInput();
        /// <summary>
        /// −1 means there is no active host.
        /// </summary>
        public int ActiveInputDowns => _active?.Host?.InputDriverDowns ?? -1;
        public UnityEngine.UIElements.VisualElement PickActiveAtScreen(Vector2 screenBottomLeft)
        {
            var s = _active; var cam = Camera.main;
            if (s?.Host == null || s.Plate == null || cam == null) return null;
            var point = s.Host.ScreenBottomLeftToPanel(s.Plate, cam, screenBottomLeft);
            // A NaN x is treated as the point missing the plate.
            if (float.IsNaN(point.x)) return null;
            return s.Host.Root?.panel?.Pick(point);
        }

        /// <summary>
        /// The pick hook is reassigned on every enable. _hooked stops the camera callback from
        /// being subscribed twice.
        /// </summary>
        void OnEnable()
        {
            PlatedWindows.PickAtScreen = PickAtScreen;
            if (_hooked) return;
            RenderPipelineManager.beginCameraRendering += _OnBeginCamera;
            _hooked = true;
        }

        void OnDisable()
        {
            PlatedWindows.PickAtScreen = null;
            if (!_hooked) return;
            RenderPipelineManager.beginCameraRendering -= _OnBeginCamera;
            _hooked = false;
        }

        /// <summary>Queues the overlay pass that draws the active card. Only the follow camera,
        /// only while a card is mounted.</summary>
        void _OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            Slot s = _active;
            if (s == null || !s.Mounted || s.Host == null || s.Plate == null) return;
            var fc = FollowCamera.I;
            if (fc == null || cam != fc.Cam) return;
            var data = cam.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;
            // A single pass instance is reused; its fields are overwritten from the current plate
            // and camera before each enqueue.
            _overlay.Mesh = s.Host.Quad;
            _overlay.Mat = s.Host.Mat;
            _overlay.Mpb = s.Plate.B;
            _overlay.Model = s.Plate.T.localToWorldMatrix;
            _overlay.View = cam.worldToCameraMatrix;
            _overlay.Proj = cam.projectionMatrix;
            data.scriptableRenderer.EnqueuePass(_overlay);
        }


        void OnDestroy()
        {
            // Only the registered instance tears down. Each slot is unmounted before its host is
            // disposed, so window roots return to their screen parents first.
            if (I != this) return;
            PlatedWindows.PickAtScreen = null;
            for (int i = 0; i < _slots.Count; i++) { Unmount(_slots[i]); _slots[i].Host?.Dispose(); }
            _slots.Clear();
            I = null;
        }

        /// <summary>
        /// Queued after post-processing, so the camera's post effects do not touch the card.
        /// </summary>
        readonly WorldCardOverlayPass _overlay = new WorldCardOverlayPass { renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing };

        void LateUpdate()
        {
            var root = FenleZo.UI.UIRoot.I;
            var cam = Camera.main;
            var gr = GameRoot.I;
            bool playing = root != null && cam != null && gr != null && gr.Ready && gr.Sim?.Player != null;

            // Any change of wanted window, or leaving play, unmounts the old slot before a new one
            // is mounted.
            IPlatedWindow want = playing ? PlatedWindows.Resolve() : null;
            if (_active != null && (!playing || !ReferenceEquals(_active.W, want)))
            {
                Unmount(_active);
                _active = null;
            }
            if (want == null)
            {
                // With no window wanted, the follow camera leaves inventory view.
                if (FollowCamera.InventoryView) FollowCamera.SetInventoryView(false);
                return;
            }

            var slot = SlotOf(want);
            // A null slot means host creation failed; the next frame tries again.
            if (slot == null) return;
            // Mount runs once per activation, so the facing passed to the camera is the one at
            // opening time.
            if (!slot.Mounted) Mount(slot, gr.Sim.Player.Facing);
            _active = slot;

            Place(slot, cam, gr);
        }

        /// <summary>Places the card in front of the avatar at chest height, shifted to its screen
        /// anchor and sized to the view.</summary>
        void Place(Slot s, Camera cam, GameRoot gr)
        {
            Transform t = s.Plate.T;
            var camT = cam.transform;
            var p = gr.Sim.Player;
            // Facing is in radians; the card target is FRONT_M ahead of the player at 0.62 of the
            // avatar height above the ground there.
            float c = Mathf.Cos(p.Facing), si = Mathf.Sin(p.Facing);
            float fx = p.X + c * FRONT_M, fy = p.Y + si * FRONT_M;
            Vector3 worldPos = RenderConst.TileToWorld(fx, fy);
            worldPos.y = PlacementPick.GroundY(gr.WorldSeed, fx, fy, CamDeclutter.Underground) + FollowCamera.PlayerHeight * CHEST_FRAC;

            float depth = Vector3.Dot(worldPos - camT.position, camT.forward);
            // Too near or behind the camera: the plate keeps its last pose.
            if (depth < 0.2f) return;
            Vector3 corner = cam.ViewportToWorldPoint(new Vector3(0f, 0.5f, depth));
            Vector3 corner2 = cam.ViewportToWorldPoint(new Vector3(1f, 0.5f, depth));
            Vector3 corner3 = cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, depth));
            Vector3 corner4 = cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth));
            // Width and height of the view slice at that depth, in world units.
            float width = Vector3.Distance(corner, corner2);
            float height = Vector3.Distance(corner3, corner4);
            if (width < 0.01f || height < 0.01f) return;

            Vector3 vp = cam.WorldToViewportPoint(worldPos);
            // Shifts the card so its centre lands at viewport (0.54, 0.50). If vp.x is 0.50 and
            // width is 4, it moves 0.16 right.
            worldPos += camT.right * ((PLATE_SCREEN_X - vp.x) * width) + camT.up * ((PLATE_SCREEN_Y - vp.y) * height);
            float texW = Mathf.Max(1, s.W.PlateRtWidth), texH = Mathf.Max(1, s.W.PlateRtHeight);
            float screenFrac = Mathf.Clamp(s.W.PlateScreenFrac, 0.1f, 1.2f);
            // Fraction of the view height the card would fill. With screenFrac 1.2, a 16:9 slice
            // (width 4, height 2.25) and a square texture, the ratio is 2.13. screenFrac then
            // scales by 0.86/2.13 to 0.484, which gives a card of 1.937 × 1.937, exactly 0.86 of
            // the view height.
            float quadHeightRatio = (screenFrac * width / height) * (texH / texW);
            if (quadHeightRatio > MAX_SCREEN_H) screenFrac *= MAX_SCREEN_H / quadHeightRatio;
            float screenH = screenFrac * width;
            float screenHeight = screenH * texH / texW;

            // Copies the camera rotation, so the card faces the view squarely; both offsets are
            // zero.
            Quaternion rot = camT.rotation * Quaternion.Euler(PITCH_DEG, YAW_DEG, 0f);
            t.SetPositionAndRotation(worldPos, rot);
            t.localScale = new Vector3(screenH, screenHeight, 1f);
        }

        Slot SlotOf(IPlatedWindow w)
        {
            for (int i = 0; i < _slots.Count; i++) if (ReferenceEquals(_slots[i].W, w)) return _slots[i];
            // Texture size and UI scale are read only when the slot is first created. Place reads
            // the window's current size each frame for the aspect ratio.
            var host = WorldCardHost.Create(transform, "WindowCard", w.PlateRtWidth, w.PlateRtHeight);
            if (host == null) return null;
            host.SetBackdrop(PLATE_BG);
            host.SetHologram(new Color(0.92f, 0.97f, 1f), 0.18f);
            host.SetUiScale(w.PlateUiScale);
            var s = new Slot { W = w, Host = host };
            s.Plate = host.NewPlate("WindowPlate", transform);
            s.Plate.SetUv(new Rect(0f, 0f, 1f, 1f), 1f);
            _slots.Add(s);
            return s;
        }

        /// <summary>
        /// Moves the window root from the screen UI into the card host and stretches it to fill.
        /// Tooltips follow it there. The renderer stays enabled but forced off, so only the overlay
        /// pass draws it. Input resolves Camera.main on each call.
        /// </summary>
        void Mount(Slot s, float playerFacing)
        {
            var el = s.W.WindowRoot;
            if (el == null || s.Host == null) return;
            s.ScreenParent = el.parent;
            el.RemoveFromHierarchy();
            s.Host.Root.Add(el);
            el.style.position = UnityEngine.UIElements.Position.Absolute;
            el.style.left = el.style.top = el.style.right = el.style.bottom = 0f;
            FenleZo.UI.Tip.I?.SetHost(s.Host.Root, null);
            s.Plate.R.enabled = true;
            s.Plate.R.forceRenderingOff = true;
            s.Host.EnableInput(s.Plate, () => Camera.main);
            FollowCamera.SetInventoryView(true, playerFacing);
            s.Mounted = true;
        }

        void Unmount(Slot s)
        {
            // Mounted is cleared first, so a repeat call returns at once.
            if (s == null || !s.Mounted) return;
            s.Mounted = false;
            if (s.Plate != null) s.Plate.R.enabled = false;
            s.Host?.DisableInput();
            // Tooltips go back to the screen overlay, or to null when there is no UIRoot.
            FenleZo.UI.Tip.I?.SetHost(FenleZo.UI.UIRoot.I != null ? FenleZo.UI.UIRoot.I.Overlay : null,
                FenleZo.UI.UIRoot.I != null ? FenleZo.UI.UIRoot.I.Screen : null);
            var el = s.W?.WindowRoot;
            // If the root had no parent at mount time, it stays under the card host.
            if (el != null && s.ScreenParent != null) { el.RemoveFromHierarchy(); s.ScreenParent.Add(el); }
            s.ScreenParent = null;
        }

        /// <summary>
        /// Installed as PlatedWindows.PickAtScreen. Unlike PickActiveAtScreen, it returns null
        /// while the slot is unmounted.
        /// </summary>
        UnityEngine.UIElements.VisualElement PickAtScreen(Vector2 screenBottomLeft)
        {
            var s = _active; var cam = Camera.main;
            var panel = s?.Host?.Root?.panel;
            if (s == null || !s.Mounted || cam == null || panel == null) return null;
            Vector2 p = s.Host.ScreenBottomLeftToPanel(s.Plate, cam, screenBottomLeft);
            if (float.IsNaN(p.x) || float.IsNaN(p.y)) return null;
            return panel.Pick(p);
        }
    }

    /// <summary>
    /// World-space variant of <see cref="CombatHud3D"/>'s orbiting panel: the UIToolkit
    /// StatusCard, drawn beside the player and turned toward the camera. Read-only, no input.
    /// </summary>
    [DefaultExecutionOrder(266)]
    public sealed class StatusPanel3D : MonoBehaviour
    {
        public static StatusPanel3D I { get; private set; }

        // Height above the player, orbit radius, azimuth off the camera direction and roll.
        const float PANEL_Y = 1.08f, PANEL_R = 1.0f, PANEL_AZI = 88f, PANEL_ROLL = -3f;
        /// <summary>
        /// Yaw tilt in degrees, mirrored by side. It is static and writable from outside.
        /// </summary>
        public static float PANEL_TILT = -16f;
        public FenleZo.UI.StatusCard Card => _card;

        /// <summary>
        /// Width in world units before HudK scaling. Height is half of it, matching the 512×256
        /// texture.
        /// </summary>
        const float PANEL_W = 0.574f;

        WorldCardHost _host;
        FenleZo.UI.StatusCard _card;
        WorldCardHost.Plate _plate;
        bool _built;

        /// <summary>
        /// −1 forces a column collection on the first visible frame.
        /// </summary>
        int _colFrame = -1;
        // Columns are collected once every few frames and fed into the surface fit.
        const int COL_REFRESH = 6;
        readonly System.Collections.Generic.List<PlacementPick.Column> _cols =
            new System.Collections.Generic.List<PlacementPick.Column>(256);

        public bool Visible => _plate != null && _plate.R != null && _plate.R.enabled;
        public float Side => _sideLerp;
        public RenderTexture Atlas => _host?.Rt;
        float _side = -1f;       // -1 = to the player's left, +1 = to the right.
        float _sideLerp = -1f;   // eased side, so the HUD slides over instead of snapping.

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap() => Ensure();

        public static StatusPanel3D Ensure()
        {
            if (I != null) return I;
            var found = Object.FindAnyObjectByType<StatusPanel3D>();
            if (found != null) { I = found; return I; }
            var go = new GameObject("StatusPanel3D");
            Object.DontDestroyOnLoad(go);
            I = go.AddComponent<StatusPanel3D>();
            return I;
        }

        void Awake()
        {
            // A later duplicate destroys itself, so the first instance keeps I.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        void OnDestroy()
        {
            if (I != this) return;          // a losing duplicate must not tear down the winner
            I = null;
            _host?.Dispose();
        }

        /// <summary>
        /// Built lazily; if host creation fails, it retries on every LateUpdate.
        /// </summary>
        bool EnsureBuilt()
        {
            if (_built) return true;
            _host = WorldCardHost.Create(transform, "StatusCard", 512, 256);
            if (_host == null) return false;
            _card = new FenleZo.UI.StatusCard();
            _card.Build(_host.Root);
            _plate = _host.NewPlate("status-plate", transform);
            _built = true;
            return true;
        }

        void LateUpdate()
        {
            if (!EnsureBuilt()) return;
            var gr = GameRoot.I;
            var cam = Camera.main;
            var sim = gr != null && gr.Ready ? gr.Sim : null;
            bool suppressed = sim == null || cam == null || sim.Player == null || sim.Player.Dead ||
                              FenleZo.Render.Builder3D.Builder3DEditor.IsOpen ||
                              FenleZo.UI.PlatedWindows.AnyOpen();
            // Any suppression only hides the plate; it is shown again when conditions clear.
            if (suppressed) { _plate.R.enabled = false; return; }

            float dt = Time.deltaTime;
            var hud = CombatHud3D.I;
            // The card content updates before placement; HitK is 0 without a combat HUD.
            _card.Tick(sim, hud != null ? hud.HitK : 0f);

            Vector3 origin = gr.PlayerRenderPos;
            Vector3 toCam = cam.transform.position - origin;
            toCam.y = 0f;
            // Uses only the horizontal direction; a camera straight above the player hides the
            // panel.
            if (toCam.sqrMagnitude < 1e-6f) { _plate.R.enabled = false; return; }
            toCam.Normalize();

            float side = SideSign(cam, origin, dt);   // eased side sign
            var up = Vector3.up;
            // Swings the camera direction 88° about up toward the eased side. At side −1 the turn
            // is −88°; mid-ease values give smaller angles.
            Vector3 dir = Quaternion.AngleAxis(PANEL_AZI * side, up) * toCam;
            float f = CombatHud3D.HudK;
            Vector3 pos = origin + dir * (PANEL_R * f) + up * (PANEL_Y * f);
            Quaternion rot = Quaternion.LookRotation(-toCam, up) * Quaternion.Euler(0f, PANEL_TILT * side, PANEL_ROLL * side);

            // With HudK 1: w 0.574, h 0.287, so the fit gets half extents 0.287 and 0.1435.
            float w = PANEL_W * f, h = w * 256f / 512f;
            // Keep the panel above the ground and out of nearby columns.
            if (_colFrame < 0 || Time.frameCount - _colFrame >= COL_REFRESH) { _colFrame = Time.frameCount; PlacementPick.CollectColumns(sim, _cols); }
            // The player's own column is not skipped, so the panel is pushed out of it too.
            FenleZo.Render.PanelSurfaceFit.Fit(_cols, gr.WorldSeed, CamDeclutter.Underground, ref pos, ref rot, w * 0.5f, h * 0.5f, sim.Player.X, sim.Player.Y, false);
            _plate.T.SetPositionAndRotation(pos, rot);
            _plate.T.localScale = new Vector3(w, h, 1f);
            _plate.SetUv(new Rect(0f, 0f, 1f, 1f), 1f);
            _plate.R.enabled = true;
        }

        /// <summary>Pick the side by where the player stands on SCREEN right now, with a dead zone
        /// around the centre, and ease toward it.</summary>
        float SideSign(Camera cam, Vector3 origin, float dt)
        {
            // A point with vp.z ≤ 0 is behind the camera, and the side is left unchanged.
            Vector3 vp = cam.WorldToViewportPoint(origin);
            if (vp.z > 0f)
            {
                if (vp.x < 0.45f) _side = -1f;
                else if (vp.x > 0.55f) _side = 1f;
                // else: dead ahead - keep the current side.
            }
            // Frame-rate-independent smoothing of the side.
            _sideLerp = Mathf.Lerp(_sideLerp, _side, 1f - Mathf.Exp(-6f * dt));
            return _sideLerp;
        }
    }
}
