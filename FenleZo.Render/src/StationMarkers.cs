using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.UI;
using FenleZo.Render.Builder3D;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Name + progress bubbles for nearby working stations, driven from sim state each
    /// frame. A station floats its name with a status line: a craft job's progress
    /// (CraftJob.T / Ttot), a processing job's (ProcJob.T / Ttot), or "ready to collect"
    /// when its output buffer holds finished product. Only the few closest stations
    /// within <see cref="SHOW_R"/> show, so a base full of workbenches never dissolves
    /// into a wall of panels. The aimed station adds an [F] hint.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class StationMarkers : MonoBehaviour
    {
        /// <summary>Working-station cluster radius.</summary>
        public const float SHOW_R = 15f;
        /// <summary>
        /// Must equal the ID_POOL length; Scan indexes ID_POOL up to MAX_SHOWN - 1.
        /// </summary>
        private const int MAX_SHOWN = 5;
        /// <summary>
        /// Rescan every 12 frames; between scans the same buildings show, while their progress is
        /// still read every frame.
        /// </summary>
        private const int SCAN_FRAMES = 12;
        // Badge hover height above the station.
        private const float ELEV = 1.45f;

        /// <summary>
        /// Single live instance; cleared only by the instance it points to.
        /// </summary>
        public static StationMarkers I { get; private set; }

        private readonly List<Building> _near  = new List<Building>(MAX_SHOWN);
        private readonly List<string>   _ids   = new List<string>(MAX_SHOWN);
        private int _scanFrame = -1;
        /// <summary>
        /// Scratch sorted ascending by distance²; only the first count entries are valid during a
        /// scan.
        /// </summary>
        private readonly Building[] _buf = new Building[MAX_SHOWN];
        private readonly float[]    _bufD2 = new float[MAX_SHOWN];

        /// <summary>
        /// Sim building types that run a work queue.
        /// </summary>
        static readonly HashSet<string> STATIONS = new HashSet<string>
        {
            "workbench", "anvil", "campfire", "storage", "sawmill", "smelter",
            "factory", "crusher", "paper_mill", "drill", "generator", "ability_editor",
        };

        // Fixed pool of ids so we only ever write the few shown and Clear the rest.
        static readonly string[] ID_POOL = { "station0", "station1", "station2", "station3", "station4" };

        // ---------------------------------------------------------- bootstrap

        /// <summary>Runs after the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() { Ensure(); }

        public static StationMarkers Ensure()
        {
            if (I != null) return I;
            var existing = FindAnyObjectByType<StationMarkers>();
            if (existing != null) { I = existing; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<StationMarkers>();
            return I;
        }

        private void Awake()
        {
            // Removes only this component; the shared camera object stays.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I != this) return;
            ClearAll();
            I = null;
        }

        // ------------------------------------------------------ crafting bubbles

        /// <summary>True when <paramref name="b"/> is a finished station building.</summary>
        public static bool IsStation(Building b)
        {
            // A null Cprog counts as finished; otherwise construction must be at least 1.
            return b != null && b.Type != null && STATIONS.Contains(b.Type) && (!b.Cprog.HasValue || b.Cprog.Value >= 1f);
        }

        /// <summary>
        /// True while <paramref name="b"/> is a station within <see cref="SHOW_R"/> of the
        /// living player, so its own bubble already labels it.
        /// </summary>
        public static bool Covers(FenleZo.Sim.Sim sim, Building b)
        {
            // Uses the same radius as the bubble filter, but not the MAX_SHOWN cut, so a sixth
            // station in range still counts as covered.
            if (!IsStation(b) || sim == null) return false;
            var p = sim.Player;
            if (p == null || p.Dead) return false;
            float dx = b.Gx - p.X, dy = b.Gy - p.Y;
            return dx * dx + dy * dy <= SHOW_R * SHOW_R;
        }

        private void LateUpdate()
        {
            var root = GameRoot.I;
            // ClearAll resets the scan frame so the next valid frame rescans immediately.
            if (root == null || !root.Ready || root.Sim == null) { ClearAll(); return; }
            // Same exclusion as InteractPrompt: the item-editor world is a separate surface
            // and in-world labels there would compete visually.
            if (Builder3DEditor.IsOpen) { ClearAll(); return; }

            var sim = root.Sim;
            var player = sim.Player;
            if (player == null || player.Dead || sim.Placing || sim.AimSapling) { ClearAll(); return; }

            if (_scanFrame < 0 || Time.frameCount - _scanFrame >= SCAN_FRAMES)
            {
                _scanFrame = Time.frameCount;
                Scan(sim, player);
            }

            // Aim from InteractPrompt is one frame behind only if that runs later; its lower
            // execution order puts it first.
            Building aimed = null;
            var ip = InteractPrompt.I;
            if (ip != null)
            {
                var aim = ip.Aim;
                if ((aim.Kind == InteractKind.Building || aim.Kind == InteractKind.Storage)
                    && aim.HasPrompt)
                    aimed = aim.Bd;
            }

            for (int i = 0; i < _near.Count; i++)
            {
                var b = _near[i];
                Color tint = Theme.Accent;
                // Tint starts as Accent and only Progress can change it.
                Progress(b, out string status, out float prog, ref tint);
                // _ids and _near are filled in step, so the index matches.
                string id = _ids[i];
                // Aimed station: [F] becomes the tell (open the bench); otherwise no hint.
                WorldUi.Label(id, b.Gx, b.Gy, ELEV,
                    WorldInteract.BuildingName(b), status, prog,
                    b == aimed ? "[F] 열기" : null,
                    b.Facing * Mathf.Rad2Deg,
                    (b.Footprint ?? 0.6f) + 0.25f, tint);
            }
        }

        private void Scan(Sim.Sim sim, Character p)
        {
            // Old ids are cleared before reuse so a station that dropped out leaves no stale
            // label.
            for (int i = 0; i < _ids.Count; i++) WorldMarkers.Clear(_ids[i]);
            _near.Clear(); _ids.Clear();
            var ba = sim.Base;
            if (ba == null) return;
            var bs = ba.Buildings;
            int count = 0;
            for (int i = 0; i < bs.Count; i++)
            {
                var b = bs[i];
                if (!IsStation(b)) continue;
                float dx = b.Gx - p.X, dy = b.Gy - p.Y;
                float d2 = dx * dx + dy * dy;   // distance² - no sqrt needed for ordering
                if (d2 > SHOW_R * SHOW_R) continue;
                // A full buffer drops anything not strictly closer than the current fifth.
                if (count == MAX_SHOWN && d2 >= _bufD2[count - 1]) continue;  // not closer than the cut
                // When full, the insert starts at the last slot, overwriting the farthest entry.
                int at = count < MAX_SHOWN ? count : MAX_SHOWN - 1;
                // Insertion sort: entries move down one slot until the gap fits, e.g. distances²
                // 4, 9, 25 with a new 16 yield 4, 9, 16, 25.
                while (at > 0 && _bufD2[at - 1] > d2) { _buf[at] = _buf[at - 1]; _bufD2[at] = _bufD2[at - 1]; at--; }
                _buf[at] = b; _bufD2[at] = d2;
                if (count < MAX_SHOWN) count++;
            }
            for (int i = 0; i < count; i++) { _near.Add(_buf[i]); _ids.Add(ID_POOL[i]); }
        }

        /// <summary>
        /// Payload for <see cref="WorldUi.Label"/>. No active job AND no finished output
        /// -> null status, the label's quiet floating name plate. Compact one-line signals
        /// so the label reads as a caption, not a HUD block.
        /// </summary>
        private static void Progress(Building b, out string status, out float prog, ref Color tint)
        {
            if (b.Jobs != null && b.Jobs.Count > 0)
            {
                CraftJob j = b.Jobs[0];
                status = "제작중";   // "crafting"
                // T counts down: T 3 of Ttot 10 shows 0.7. The 0.01 floor keeps a zero Ttot from
                // dividing by zero.
                prog = Mathf.Clamp01(1f - j.T / Mathf.Max(0.01f, j.Ttot));
                return;
            }
            if (b.ProcJobs != null && b.ProcJobs.Count > 0)
            {
                ProcJob j = b.ProcJobs[0];
                status = "가공중";   // "processing"
                prog = Mathf.Clamp01(1f - j.T / Mathf.Max(0.01f, j.Ttot));
                return;
            }
            if (b.Output != null && b.Output.Count > 0)
            {
                status = "완성품 대기";   // "ready to collect"
                prog = -1f;
                tint = Theme.Green;
                return;
            }
            // Null status with -1 progress shows only the name plate.
            status = null; prog = -1f;
        }

        private void ClearAll()
        {
            // Nothing shown: skips the clears and keeps the scan timer.
            if (_ids.Count == 0) return;
            for (int i = 0; i < _ids.Count; i++) WorldMarkers.Clear(_ids[i]);
            _ids.Clear(); _near.Clear();
            _scanFrame = -1;
        }
    }
}
