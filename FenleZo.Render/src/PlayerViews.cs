using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    public sealed class PlayerViews
    {
        private const string KEY  = "player";
        private const float JUMP_XFADE = 0.08f;   // s to blend jump-start into takeoff
        private const float HEIGHT_WORLD = 1.7f;
        private const float RADIUS_WORLD = 0.3f;
        /// <summary>How long the death one-shot holds.</summary>
        private const float DEATH_HOLD = 8f;

        private readonly CharPool _chars;
        private readonly ViewPool _capsules;
        private readonly Transform _parent;
        private static readonly Color LOCAL_COLOR  = new Color(0.30f, 0.65f, 1.00f);
        private static readonly Color REMOTE_COLOR = new Color(1.00f, 0.65f, 0.25f);
        /// <summary>
        /// Static and shared by every PlayerViews instance; it is rebuilt each Sync, so readers see
        /// only the latest frame.
        /// </summary>
        private static readonly List<Renderer> _localRends = new List<Renderer>(8);

        /// <summary>The local player's renderers this frame (rig, capsule fallback and held weapon).</summary>
        public static IReadOnlyList<UnityEngine.Renderer> LocalRenderers => _localRends;

        /// <summary>Refill the local renderer list from `e` — cleared first.</summary>
        private static void CollectLocal(Entry e)
        {
            _localRends.Clear();
            // An entry without a rig or capsule renderer leaves the list empty.
            if (e == null) return;   // no entry → list stays empty
            if (e.Rig != null && e.Rig.Rends != null)
                for (int i = 0; i < e.Rig.Rends.Length; i++)
                    if (e.Rig.Rends[i] != null) _localRends.Add(e.Rig.Rends[i]);
            if (e.CapsuleR != null) _localRends.Add(e.CapsuleR);
            var w = e.Weapon?.Rend;
            // A disabled weapon renderer is left out, so only visible weapon parts are listed.
            if (w != null && w.enabled) _localRends.Add(w);
        }
        private readonly Dictionary<Character, Entry> _live = new Dictionary<Character, Entry>();
        private readonly HashSet<Character> _seen = new HashSet<Character>();
        private readonly List<Character> _stale = new List<Character>();

        private sealed class Entry
        {
            public CharRig Rig;                 // human body (pooled), or null
            public GameObject PolyActor;        // BeldaTo rig, or null
            public PolyActorLoco PolyLoco;      // loco + jump driver for the BeldaTo rig
            public float LastHitFlash;          // sim HitFlash last frame → edge-detect a new hit
            public bool WasDead;                // edge-detect dead/alive transitions
            public GameObject Capsule;          // primitive fallback
            public Renderer CapsuleR;
            public float Spd;                   // smoothed speed for loco params
            public float LastFacing;            // last frame's facing (→ turn rate)
            public float TurnRate;              // smoothed facing-delta rate (→ leaning)
            public int LastProcSeq;             // edge-detect skill/ultimate proc
            public float LandT;                 // >0 while the landing bounce plays
            public bool Airborne;
            public float JumpFade;
            public bool Local;
            public PlayerWeaponView Weapon;    // live equipped mesh in hand
        }

        public PlayerViews(Transform parent)
        {
            _parent = parent;
            _chars = new CharPool(parent);
            var mat = ViewMaterials.GetShared("player_capsule");
            _capsules = new ViewPool(parent, () => ViewPrimitives.Create(PrimitiveType.Capsule, "PlayerView", mat));
        }

        /// <summary>
        /// Dead players that already have a view keep it for the death clip while they stay
        /// listed; dead players without a view are skipped.
        /// </summary>
        public void Sync(Sim.Sim sim, float alpha, int seed)
        {
            float dt = Time.deltaTime;
            _seen.Clear();
            // Cleared up front so the list stays empty when there is no local player this frame.
            _localRends.Clear();
            var players = sim.Players;
            for (int i = 0; i < players.Count; i++)
            {
                var c = players[i];
                if (c.Dead && !_live.ContainsKey(c)) continue;
                _seen.Add(c);
                if (!_live.TryGetValue(c, out var e))
                {
                    e = Spawn(i == sim.LocalIndex);
                    _live[c] = e;
                }
                if (e.Local) CollectLocal(e);
                float wx = Mathf.Lerp(c.Px, c.X, alpha), wy = Mathf.Lerp(c.Py, c.Y, alpha);
                double rgh = WorldGen.RenderHeightAt(seed, wx, wy);
                var pos = RenderConst.TileToWorld(wx, wy, (float)rgh);
                // On a ride deck the body sits on the deck surface; elsewhere it keeps the
                // terrain wade/swim offset.
                if (RideView.TryDeckY(sim, c, alpha, seed, out float deckRideY)) pos.y = deckRideY;
                else pos.y = SwimFloat.Apply(pos.y, c.InWater, c.DiveDepth, Time.time);   // wade/swim/dive-dig
                // The jump height is added after the deck or swim height, so jumps work from
                // either surface.
                pos.y += c.JumpZ;
                if (e.Rig != null) DriveRig(sim, c, e, pos, dt);
                else
                {
                    // Primitive fallback.
                    pos.y += 0.85f;
                    e.Capsule.transform.SetPositionAndRotation(pos, RenderConst.FacingToRot(c.Facing));
                    ViewMaterials.SetColor(e.CapsuleR, i == sim.LocalIndex ? LOCAL_COLOR : REMOTE_COLOR);
                }
            }
            Sweep();
        }

        private Entry Spawn(bool local)
        {
            var e = new Entry { Local = local };
            // Local avatar = a BeldaTo rig in the session's look; if it can't be created,
            // fall back to the pooled people rig, then to a capsule.
            if (local && PolyActorService.Available)
            {
                // A BeldaTo rig is created directly rather than drawn from the pool, so Sweep
                // hands it back to the service instead of the pool.
                var go = PolyActorService.Create(PolyActorSession.Look, _parent, 0f);
                if (go != null)
                {
                    e.Rig = new CharRig();
                    e.Rig.Bind(go, "polyactor", 1f);
                    e.PolyActor = go;
                    e.PolyLoco = go.GetComponent<PolyActorLoco>();
                }
            }
            var cat = ArtCatalog.Instance;
            if (e.Rig == null && cat != null && cat.TryGetPeople(KEY, out var pe))
                e.Rig = _chars.Acquire(KEY, pe);
            if (e.Rig == null)
            {
                e.Capsule = _capsules.Acquire();
                e.CapsuleR = e.Capsule.GetComponent<Renderer>();
                DecalLayers.MarkCharacter(e.CapsuleR);
                e.Capsule.transform.localScale = new Vector3(0.6f, 0.85f, 0.6f);
            }
            // Equipped gear, live in hand (sim↔render seam, ADR 0007+0008).
            if (e.Rig != null) { e.Weapon = PlayerWeaponView.Create(_parent); e.Weapon.BindRig(e.Rig); }
            return e;
        }

        /// <summary>Drives BOTH rig kinds: voxel CharRig (states/events) and BeldaTo PolyActorLoco
        /// (speed + triggers). An active jump suppresses swing and locomotion on both.</summary>
        private void DriveRig(Sim.Sim sim, Character c, Entry e, Vector3 pos, float dt)
        {
            var rig = e.Rig;
            rig.Tr.SetPositionAndRotation(pos, RenderConst.FacingToRot(c.Facing));
            if (e.Weapon != null) e.Weapon.Sync(sim, c, dt);    // live gear in hand; unchanged key = no-op, not a rebuild
            // Off a ride, the locomotion rate is doubled.
            float mountBoost = c.RideBp == null ? 2f : 1f;
            float sx = c.X - c.Px, sy = c.Y - c.Py;
            // Speed in tiles per second, doubled off a ride and capped at 12; e.g. 0.1 tiles per
            // tick on foot gives min(12, 0.1 * 30 * 2) = 6.
            float spdTarget = Mathf.Min(12f, Mathf.Sqrt(sx * sx + sy * sy) * FixedLoop.TICK_HZ * mountBoost);
            // Eases 30% of the way to the target each frame to smooth out per-tick jitter.
            e.Spd += (spdTarget - e.Spd) * 0.3f;
            float strafe = 0f;
            // Strafe is the angle between the move direction and facing, and is not wrapped into a
            // single turn.
            if (sx * sx + sy * sy > 1e-8f) strafe = -(Mathf.Atan2(sy, sx) - c.Facing);
            // Turn rate from smoothed facing delta.
            float o = Mathf.Max(0.001f, dt);
            float dFac = c.Facing - e.LastFacing;
            while (dFac >  Mathf.PI) dFac -= 2f * Mathf.PI;
            while (dFac < -Mathf.PI) dFac += 2f * Mathf.PI;
            // Larger jumps of more than 0.35 rad in one frame are treated as teleports or snaps
            // and add no turn rate.
            if (Mathf.Abs(dFac) > 0.35f) dFac = 0f;                  // snap guard
            // Dividing by a floor of 1 ms avoids a blow-up when dt is zero.
            e.TurnRate = Mathf.Lerp(e.TurnRate, dFac / o, Mathf.Min(1f, o * 10f));
            e.LastFacing = c.Facing;
            var line = WeaponLine.Sword;
            bool ready = !string.IsNullOrEmpty(c.EquippedWeapon);
            if (ready && WeaponItems.WEAPON_ITEMS.TryGetValue(c.EquippedWeapon, out var w)) line = w.Line;
            bool twoHanded = WeaponItems.IsTwoHandedKey(c.EquippedWeapon);
            bool swingCombo = line == WeaponLine.Sword || line == WeaponLine.Axe;
            var poly = e.PolyLoco;
            bool hasPoly = poly != null;
            if (!hasPoly)
                rig.SetStance(line == WeaponLine.Bow ? CharAnim.Stance.Magic
                    : ready && swingCombo ? (twoHanded ? CharAnim.Stance.Heavy : CharAnim.Stance.Light)
                    : CharAnim.Stance.Unarmed);

            // Only changes between alive and dead trigger anything, so the death clip starts once
            // and is not restarted every frame.
            if (c.Dead && !e.WasDead) { if (hasPoly) poly.SetDead(); else if (rig.HasState(CharAnim.H_DEATH)) rig.PlayOneShot(CharAnim.H_DEATH, DEATH_HOLD); }
            else if (!c.Dead && e.WasDead) { if (hasPoly) poly.SetAlive(); else rig.ClearOneShot(); }
            e.WasDead = c.Dead;
            if (c.Dead) return;    // held on the death clip; Entry sweeps when sim culls it

            // The small epsilon means only a real rise in HitFlash counts as a new hit, not float
            // noise.
            if (c.HitFlash > e.LastHitFlash + 0.0001f)
            {
                if (hasPoly) poly.Hit(CharAnim.HIT_REACT_DUR); else if (rig.HasState(CharAnim.H_HIT)) rig.PlayOneShot(CharAnim.H_HIT, CharAnim.HIT_REACT_DUR);
            }
            e.LastHitFlash = c.HitFlash;
            // Jump (an active jump suppresses swing and locomotion this frame).
            if (!DriveJump(c, e, rig, dt))
            {
                float st = c.SwingTimer;
                bool gather = c.GatherTool != GatherTool.None;
                // A swing starts only on the frame SwingTimer turns positive after being zero or
                // below.
                if (st > 0f && rig.LastSwing <= 0f)
                {
                    // Swing edge: BeldaTo attack, or cast/bow one-shots, else the stance combo
                    // (heavy while gathering or two-handed).
                    if (hasPoly) poly.Attack(line == WeaponLine.Magic ? CharAnim.MAGIC_DUR : line == WeaponLine.Bow ? 0.7f : twoHanded ? CharAnim.SLASH2H_DUR : 0.5f);
                    else if (line == WeaponLine.Magic) rig.PlayOneShot(CharAnim.H_CAST, CharAnim.MAGIC_DUR);
                    else if (line == WeaponLine.Bow) rig.PlayOneShot(CharAnim.H_BOW, 0.7f);
                    else
                    {
                        // A held tool forces the light combo even on two-handed weapons; any other
                        // gathering is always heavy.
                        bool heavy = gather || (twoHanded && c.GatherTool == GatherTool.None);
                        rig.PlayCombo(heavy, heavy ? 0.62f : 0.5f);
                    }
                }
                rig.LastSwing = st;

                // Trigger acquired skill/ultimate (2H ult→finisher only; reuses Cast).
                int ps = c.SkillProcSeq;
                if (twoHanded && ps > e.LastProcSeq)
                {
                    if (hasPoly) poly.Attack(CharAnim.CAST2H_DUR); else rig.PlayOneShot(CharAnim.H_CAST, CharAnim.CAST2H_DUR);
                }
                // The proc counter is stored even for one-handed weapons, so switching to a
                // two-handed weapon does not replay old procs.
                e.LastProcSeq = ps;

                if (hasPoly) poly.SetSpeed(e.Spd);
                else rig.DriveLoco(e.Spd, strafe, e.TurnRate, dt);
            }
        }

        /// <returns>true if the jump branch is active (caller suppresses swing this frame)</returns>
        private static bool DriveJump(Character c, Entry e, CharRig rig, float dt)
        {
            // Needs an Animator; a BeldaTo rig without a jump clip skips the jump branch.
            if (rig.An == null) return false;
            // Both checks run before any jump state changes, so Airborne and LandT stay untouched
            // for rigs that cannot jump.
            if (e.PolyLoco != null && !e.PolyLoco.HasJump) return false;
            float wind = c.JumpWind;
            // JumpVel is tested too, so takeoff registers on the frame before any height is
            // gained.
            bool fresh = c.JumpZ > 0.001f || c.JumpVel != 0f;
            if (wind > 0f || fresh)
            {
                // Normalized jump time: the wind-up loads the crouch toward 0.34, then the
                // vertical velocity sweeps 0.34 → 0.6 through rise, crest and fall.
                float np;
                if (wind > 0f)   // wind-up
                    np = CharAnim.JUMP_CLIP_LIFTOFF * Mathf.Clamp01(1f - wind / 0.13f);
                else             // airborne: by vertical velocity
                {
                    // Maps vertical velocity +6 (takeoff) to 0 and -6 (falling) to 1, so a crest
                    // at 0 gives 0.47.
                    float tNorm = Mathf.Clamp01((6f - c.JumpVel) / 12f);
                    np = CharAnim.JUMP_CLIP_LIFTOFF + (CharAnim.JUMP_CLIP_TOUCHDOWN - CharAnim.JUMP_CLIP_LIFTOFF) * tNorm;
                }
                if (e.PolyLoco != null) e.PolyLoco.ScrubJump(np, dt);
                else if (!e.Airborne) { e.JumpFade = JUMP_XFADE; rig.An.CrossFadeInFixedTime(CharAnim.H_JUMP, JUMP_XFADE, 0, np); }   // takeoff entry
                else if (e.JumpFade > 0f) { e.JumpFade -= dt; }    // let the crossfade finish
                else { rig.An.Play(CharAnim.H_JUMP, 0, np); }      // scrub the jump clip
                e.Airborne = true;
                // The landing timer is re-armed on every airborne frame, so the full 0.22 s
                // landing plays only after touchdown.
                e.LandT = CharAnim.JUMP_LAND_DUR;
                return true;
            }
            if (e.Airborne) e.Airborne = false;
            // Landing: sweep 0.6 → 0.9 over 0.22 s, then hand back to locomotion.
            if (e.LandT > 0f)
            {
                e.LandT -= dt;
                // Clamping LandT at 0 ends the sweep exactly at 0.9 even when dt overshoots.
                float t = 1f - Mathf.Max(0f, e.LandT) / CharAnim.JUMP_LAND_DUR;
                float np = CharAnim.JUMP_CLIP_TOUCHDOWN + (CharAnim.JUMP_CLIP_END - CharAnim.JUMP_CLIP_TOUCHDOWN) * t;
                if (e.PolyLoco != null) e.PolyLoco.ScrubJump(np, dt);
                else rig.An.Play(CharAnim.H_JUMP, 0, np);
                if (e.LandT > 0f) return true;     // still settling
                if (e.PolyLoco != null) e.PolyLoco.EndJump();
                else rig.ClearOneShot();           // back to normal locomotion
            }
            return false;
        }

        private void Sweep()
        {
            _stale.Clear();
            foreach (var kv in _live) if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                var e = _live[_stale[i]];
                if (e.Weapon != null) { e.Weapon.Dispose(); e.Weapon = null; }
                // PolyActor rigs go back to the service rather than the CharPool, and Rig is
                // cleared so the pool never receives them.
                if (e.PolyActor != null) { PolyActorService.Release(e.PolyActor); e.PolyActor = null; e.PolyLoco = null; e.Rig = null; }
                else if (e.Rig != null) _chars.Release(e.Rig);
                if (e.Capsule != null) _capsules.Release(e.Capsule);
                _live.Remove(_stale[i]);
            }
        }
    }
}
