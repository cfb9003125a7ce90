using System.Collections.Generic;
using FenleZo.Sim;
using FenleZo.UI;
using FenleZo.Render.Builder3D;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// World floaters for the run's own breadcrumbs: drop pouches left by a death
    /// that still hold items get a waypoint badge hovering above them. Only the
    /// first <see cref="MAX_SHOWN"/> such pouches outside <see cref="NEAR_HIDE"/> are
    /// marked; badges behind emptied or nearby pouches are cleared on the next frame.
    /// </summary>
    [DefaultExecutionOrder(262)]
    public sealed class WaypointMarkers : MonoBehaviour
    {
        /// <summary>
        /// Squared in the check: a pouch within 3.5 units is skipped.
        /// </summary>
        private const float NEAR_HIDE = 3.5f;   // suppress the floater while the sprite is already on screen
        /// <summary>Number of pouches marked at once.</summary>
        private const int   MAX_SHOWN = 2;
        /// <summary>Hover height over the pouch anchor.</summary>
        private const float ELEV     = 1.3f;

        /// <summary>
        /// Single live instance on the camera object.
        /// </summary>
        public static WaypointMarkers I { get; private set; }

        /// <summary>Runs after the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() { Ensure(); }

        public static WaypointMarkers Ensure()
        {
            if (I != null) return I;
            var existing = FindAnyObjectByType<WaypointMarkers>();
            if (existing != null) { I = existing; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<WaypointMarkers>();
            return I;
        }

        private void Awake()
        {
            // Removes only this component, not the camera object.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I != this) return;
            ClearAll();
            I = null;
        }

        // ------------------------------------------------------ ground callouts

        private void LateUpdate()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready || root.Sim == null) { ClearAll(); return; }
            // A breadcrumb floater is a run-scene label: keep the item/world editor
            // uncluttered while it owns the full-screen editor surface.
            if (Builder3DEditor.IsOpen) { ClearAll(); return; }

            var sim = root.Sim;
            var player = sim.Player;
            // Unlike the other markers, a dead player still sees pouch badges.
            if (player == null || sim.Placing || sim.AimSapling) { ClearAll(); return; }

            int n = 0;
            var graves = sim.PlayerGraves;
            // First pouches in list order win, not the nearest; n stays below MAX_SHOWN, which
            // ID_POOL must match.
            for (int i = 0; i < graves.Count && n < MAX_SHOWN; i++)
            {
                var g = graves[i];

                var items = g.Items;
                if (items == null || items.Count == 0) continue;   // emptied: nothing to mark

                float dx = g.Gx - player.X, dy = g.Gy - player.Y;
                float d2 = dx * dx + dy * dy;
                if (d2 < NEAR_HIDE * NEAR_HIDE) continue;   // the ground sprite is already in view here

                string id = ID_POOL[n];
                WorldUi.Waypoint(id, g.Gx, g.Gy, "배낭", "", ELEV);
                // Ids fill in order, so slot n is new only when n equals the count.
                if (n >= _ids.Count)
                    _ids.Add(id);
                n++;
            }
            // Clear the badges behind pouches no longer shown.
            for (int i = n; i < _ids.Count; i++)
                WorldUi.Clear(_ids[i]);
            // Drops the cleared ids so they are cleared once, not every frame.
            if (_ids.Count > n) _ids.RemoveRange(n, _ids.Count - n);
        }

        private void ClearAll()
        {
            if (_ids.Count == 0) return;
            for (int i = 0; i < _ids.Count; i++) WorldUi.Clear(_ids[i]);
            _ids.Clear();
        }

        /// <summary>
        /// Slot i always holds ID_POOL[i].
        /// </summary>
        private readonly List<string> _ids  = new List<string>(MAX_SHOWN);

        // Fixed pool of ids so we only ever write the 2 shown and clear the rest.
        private static readonly string[] ID_POOL = { "wp0", "wp1" };
    }
}
