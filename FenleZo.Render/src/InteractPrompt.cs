using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.UI;
using FenleZo.Render.Builder3D;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenleZo.Render
{
    /// <summary>
    /// Readable in-scene interaction prompt: reticle state tint + hit-confirm, an
    /// elevated label that names the aimed thing with its [F] action, and hold
    /// progress while you work it. A resource node within reach and near the screen
    /// centre takes precedence; otherwise the raycast aim (what the crosshair is
    /// actually on) is resolved.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class InteractPrompt : MonoBehaviour
    {
        /// <summary>Player reach within which a resource node can become the prompt subject.</summary>
        public const float GATHER_PROMPT_R = 2.6f;
        /// <summary>Elevation of the resource-node ground callout.</summary>
        public const float BADGE_ELEV = 1.3f;
        /// <summary>Screen-space acceptance radius (viewport units) around the screen centre for node aim.</summary>
        public const float AIM_SCREEN_R = 0.24f;
        /// <summary>Raycast-column cache refresh interval (the prompt needs resolution, not per-frame fidelity).</summary>
        private const int   COL_REFRESH = 4;

        /// <summary>
        /// Single live instance; set by Ensure or Awake, cleared only by the instance it points to
        /// in OnDestroy.
        /// </summary>
        public static InteractPrompt I { get; private set; }

        private InteractTarget _aim;      // valid when the label is shown
        private bool           _holding;  // F is being held on the target
        private int            _targetId = -1;

        const string MARKER_ID = "interact";

        // ---------------------------------------------------------- bootstrap

        /// <summary>Runs after the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() { Ensure(); }

        public static InteractPrompt Ensure()
        {
            // Idempotent: repeated calls, including the bootstrap, never add a second component.
            if (I != null) return I;
            var existing = FindAnyObjectByType<InteractPrompt>();
            if (existing != null) { I = existing; return I; }
            // Rides on the camera object so it lives and dies with the camera rig.
            I = FollowCamera.Ensure().gameObject.AddComponent<InteractPrompt>();
            return I;
        }

        private void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        /// <summary>
        /// Hit-confirm pulse on the reticle for every landed <see cref="PlayerHitLanded"/>.
        /// </summary>
        private void OnEnable()
        {
            Events.On<PlayerHitLanded>(_OnHitLanded);
        }

        private void OnDisable()
        {
            Events.Off<PlayerHitLanded>(_OnHitLanded);
        }

        private void _OnHitLanded(PlayerHitLanded e)
        {
            Crosshair.Hit(e.Kill);
        }

        private void OnDestroy()
        {
            // A rejected duplicate must not clear the live instance's reference or its marker.
            if (I != this) return;
            I = null;
            WorldMarkers.Clear(MARKER_ID);
        }

        // ------------------------------------------------------ read by sibling systems

        /// <summary>
        /// The resource node currently aimed, else -1.
        /// </summary>
        public int TargetNodeId => _targetId;

        /// <summary>True while a gatherable node is the prompt subject.</summary>
        public bool HasTarget => _targetId >= 0;

        /// <summary>The full resolved aim for polish (kind + info payload), default when nothing aimed.</summary>
        public InteractTarget Aim => _aim;

        private void LateUpdate()
        {
            var root = GameRoot.I;
            // Every early exit goes through Clear so a stale prompt, tint or hold state never
            // survives a frame without a sim.
            if (root == null || !root.Ready || root.Sim == null) { Clear(); return; }
            // The item-editor world builder is a workshop surface, not an adventure HUD:
            // interaction prompts would float over it and intercept [F] while editing.
            if (Builder3DEditor.IsOpen) { Clear(); return; }

            var sim = root.Sim;
            var player = sim.Player;
            // Placement and sapling aiming own the cursor; the prompt yields to them entirely.
            if (player == null || player.Dead || sim.Placing || sim.AimSapling) { Clear(); return; }

            var near = FindNode(sim, player);
            // Set before the branch so TriggerGather and HasTarget see the same subject the
            // callout shows.
            _targetId = near != null ? near.Id : -1;

            // Node precedence: a nearby node near screen centre wins over whatever the raycast
            // hits.
            if (near != null)
            {
                // A node under the reticle is still a world interaction: raycast combat
                // aim must not retain a previous monster.
                _aim = default;
                Crosshair.SetState(CrosshairState.Interactable);
                bool isTree   = near.Type == ResourceNodeType.Tree;
                bool isOre    = near.Type == ResourceNodeType.Ore;
                // Three-way pick by type; any type other than Tree or Ore falls into the last
                // choice.
                string nl = isTree ? "벌목" : isOre ? "채광" : "채석";
                WorldUi.GroundCallout(MARKER_ID, near.X, near.Y, BADGE_ELEV,
                    isTree ? "나무" : isOre ? "광맥" : "바위",
                    _holding ? (isTree ? "벌목 중" : isOre ? "채광 중" : "채석 중") : null,
                    _holding ? HoldProgress : -1f,
                    _holding ? null : $"F 길게 · {nl}",
                    isTree ? 1.25f : isOre ? 1.55f : 1.45f,
                    null,
                    isTree ? "♣" : isOre ? "◇" : "◆",
                    0.52f);
                // Returning here skips ResolveAim, so a node target costs no raycast this frame.
                return;
            }

            // Otherwise resolve what the crosshair is on and mirror it on the reticle.
            _aim = ResolveAim(root, sim);
            // Copied so the checks below read one snapshot of the resolved aim.
            var target = _aim;
            // Hostile tints the reticle even without a prompt; otherwise a prompt means
            // Interactable and no prompt means None.
            Crosshair.SetState(target.Kind == InteractKind.Hostile
                ? CrosshairState.Hostile
                : target.HasPrompt ? CrosshairState.Interactable : CrosshairState.None);

            if (!target.HasPrompt)
            {
                // Reticle tint is already set above, so a hostile with no prompt still shows its
                // tint with no label.
                WorldMarkers.Clear(MARKER_ID);
                return;
            }
            // Stations already float their own panel (name/progress/output), so the
            // aim prompt steps aside to avoid a doubled bubble while looking at one.
            if (StationMarkers.Covers(sim, target.Bd))
            {
                // Covers is checked against the distance rule of StationMarkers, so this hides the
                // prompt exactly when that panel is shown.
                WorldMarkers.Clear(MARKER_ID);
                return;
            }
            // An empty Name falls back to the bare action label rather than a leading space.
            WorldUi.Prompt(MARKER_ID, target.Gx, target.Gy, ElevFor(target.Kind),
                "F", string.IsNullOrEmpty(target.Name) ? target.Label : target.Name + " " + target.Label);
        }

        /// <summary>
        /// Resets all per-target state, including hold progress, so the next target starts from
        /// zero.
        /// </summary>
        private void Clear()
        {
            _targetId = -1;
            _aim = default;
            _holding = false;
            HoldProgress = 0f;
            WorldMarkers.Clear(MARKER_ID);
            Crosshair.SetState(CrosshairState.None);
        }

        /// <summary>Per-kind badge elevation (readable above small props; people pitch above the head).</summary>
        private static float ElevFor(InteractKind k)
        {
            // Unlisted kinds fall back to 1.2.
            switch (k)
            {
                case InteractKind.Fish:                 return 0.45f;  // water surface
                case InteractKind.Water:                return 0.45f;  // water surface
                case InteractKind.Grave:                return 0.9f;
                case InteractKind.Survivor:
                case InteractKind.Pet:                  return 1.7f;   // above the person's head
                case InteractKind.Rival:                return 2.2f;
                case InteractKind.BaseCore:             return 1.4f;
                default:                                return 1.2f;
            }
        }

        // ------------------------------------------------------ aim resolution

        // Column cache for the tall-tile pick (rebuilt every COL_REFRESH frames).
        private readonly List<PlacementPick.Column> _cols = new List<PlacementPick.Column>(256);
        /// <summary>
        /// -1 forces a column collection on the first resolve.
        /// </summary>
        private int _colFrame = -1;

        /// <summary>
        /// What the crosshair is actually on, as a structured resolution
        /// (<see cref="InteractTarget"/> via <see cref="WorldInteract.Resolve"/>).
        /// The tall-column raycast picks first; when it misses, the flat screen-to-tile
        /// pick stands in. Free view and a pointer over UI resolve to nothing.
        /// </summary>
        private InteractTarget ResolveAim(GameRoot root, Sim.Sim sim)
        {
            var player = sim.Player;
            // FollowCamera's camera is preferred; Camera.main only when the rig or its camera is
            // absent.
            var cam = FollowCamera.I != null && FollowCamera.I.Cam != null ? FollowCamera.I.Cam : Camera.main;
            var mouse = Mouse.current;
            if (cam == null || mouse == null)
                return default;
            if (FollowCamera.I != null && FollowCamera.I.FreeMode)
                return default;
            // UI under the pointer owns the cursor: a prompt here would target
            // objects hidden behind it.
            if (PlacementMode.PointerOverUi)
                return default;

            // With COL_REFRESH 4 the columns rebuild on frames f, f+4, f+8; in between, picks use
            // columns up to three frames old.
            if (_colFrame < 0 || Time.frameCount - _colFrame >= COL_REFRESH)
            {
                _colFrame = Time.frameCount;
                PlacementPick.CollectColumns(sim, _cols);
            }

            var screenPos = mouse.position.ReadValue();
            float wx, wy;
            // NaN marks a miss so the flat pick below can fill in the hit tile.
            if (PlacementPick.PickTallTile(cam, screenPos, _cols, root.WorldSeed,
                CamDeclutter.Underground, out var hitCol))
            { wx = hitCol.X; wy = hitCol.Y; }
            else
            { wx = float.NaN; wy = float.NaN; }

            // Always computed: the flat ground pick is passed as the mouse position even when a
            // tall column was hit.
            var mouseWorld = PlacementPick.ScreenToTile(cam, screenPos, root.WorldSeed, CamDeclutter.Underground,
                player.X, player.Y);

            // No tall column hit: the flat ground pick is the hit tile too.
            if (float.IsNaN(wx)) { wx = mouseWorld.x; wy = mouseWorld.y; }
            return WorldInteract.Resolve(sim, root.WorldSeed,
                mouseWorld.x, mouseWorld.y, wx, wy);
        }

        /// <summary>
        /// Gatherable node within <see cref="GATHER_PROMPT_R"/> of the player whose torso
        /// point projects closest to the screen centre (within <see cref="AIM_SCREEN_R"/>);
        /// without a camera, the node nearest the player.
        /// </summary>
        private ResourceNode FindNode(Sim.Sim sim, Character p)
        {
            var cam = Camera.main;
            // Squared radii let every comparison skip the square root; 2.6 reach gives 6.76.
            const float reach2 = GATHER_PROMPT_R * GATHER_PROMPT_R;
            const float screenR2 = AIM_SCREEN_R * AIM_SCREEN_R;

            ResourceNode best = null;
            // Holds world distance² without a camera and viewport distance² with one; the two are
            // never mixed within a call.
            float bestD = float.MaxValue;
            var nodes = sim.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // Rock nodes are never prompt subjects here.
                if (n.Type == ResourceNodeType.Rock) continue;
                float dx = n.X - p.X, dy = n.Y - p.Y;
                float d2 = dx * dx + dy * dy;
                if (d2 > reach2) continue;
                // No camera: nearest node by world distance within reach.
                if (cam == null) { if (d2 < bestD) { bestD = d2; best = n; } continue; }

                var w = RenderConst.TileToWorld(n.X, n.Y, 0f);
                w.y = PlacementPick.GroundY(GameRoot.I.WorldSeed, n.X, n.Y, CamDeclutter.Underground)
                      + 0.65f;   // ~torso of a bush/pole; trunk-ish for a tree
                var vp = cam.WorldToViewportPoint(w);
                // Points behind the camera still project inside the viewport, so they must be
                // rejected by depth.
                if (vp.z <= 0f) continue;                            // behind the camera
                // Offset from the viewport centre (0.5, 0.5); AIM_SCREEN_R 0.24 accepts r² up to
                // 0.0576.
                float sx = vp.x - 0.5f, sy = vp.y - 0.5f;
                float r2 = sx * sx + sy * sy;
                if (r2 > screenR2) continue;
                // Strictly closer only, so on a tie the earlier node in the list keeps the target.
                if (r2 >= bestD) continue;
                bestD = r2;
                best = n;
            }
            return best;
        }

        /// <summary>
        /// Issues the gather order for the prompt target.
        /// </summary>
        public bool TriggerGather()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready || root.Sim == null) return false;
            var sim = root.Sim;
            // Uses the target resolved in the last LateUpdate; -1 means no order is issued.
            if (_targetId < 0 || sim.Player == null || sim.Player.Dead || sim.Placing) return false;
            sim.OrderGather(_targetId);
            return true;
        }

        // ------------------------------------------------------ hold-ring contract

        /// <summary>F is being held for gather work.</summary>
        public bool Holding => _holding;

        /// <summary>
        /// 0..1 progress for the hold-ring.
        /// </summary>
        public float HoldProgress { get; private set; }

        /// <summary>
        /// WorldHotkeys reports F every frame. Holding counts only on a node target; progress is
        /// the share of the node's HP already worked off.
        /// </summary>
        public void SetHold(bool held)
        {
            _holding = held && _targetId >= 0;
            var root = GameRoot.I;
            var node = _holding && root != null && root.Sim != null ? root.Sim.NodeById(_targetId) : null;
            HoldProgress = node != null && node.MaxHp > 0f ? Mathf.Clamp01(1f - node.Hp / node.MaxHp) : 0f;
        }
    }
}
