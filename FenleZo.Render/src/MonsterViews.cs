/*
 * Keeps one view for each simulation monster within the cull radius, rebuilding the set on every
 * Sync call. Sync blends each monster between its previous and current tick positions and derives
 * a rig key from its kind, or from its kind and id. When that key is new or has changed, Spawn
 * builds a view: a catalog rig if one exists, else a slime blob for slime kinds, else a pooled
 * capsule. After the loop, monsters not visited this frame lose their views, with a death dissolve
 * if their tick position is still inside the cull radius. _live, _seen and _stale persist across
 * calls as shared scratch state.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>Species + id → rig key. Creatures carry def keys; people are deterministic by id.</summary>
    public sealed class MonsterViews
    {
        private const float RADIUS_WORLD = 0.32f;
        private const float HEIGHT_WORLD = 1.6f;

        private readonly CharPool _chars;
        private readonly ViewPool _capsules;
        private readonly Dictionary<Monster, Entry> _live = new Dictionary<Monster, Entry>();
        /// <summary>
        /// Cleared at the start of each Sync and filled with every in-range monster, then compared
        /// against _live to find the views to drop.
        /// </summary>
        private readonly HashSet<Monster> _seen = new HashSet<Monster>();
        /// <summary>
        /// The stale keys are collected first and removed afterwards, so _live is never changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<Monster> _stale = new List<Monster>();

        public MonsterViews(Transform parent)
        {
            _chars = new CharPool(parent);
            var mat = ViewMaterials.GetShared("monster_capsule");
            _capsules = new ViewPool(parent, () => ViewPrimitives.Create(PrimitiveType.Capsule, "MonsterView", mat));
            // Slime blobs get their own child root under parent, which Spawn passes to
            // SlimeBlob.Create.
            var go = new GameObject("SlimeBlobs"); go.transform.SetParent(parent, false);
            _blobRoot = go.transform;
        }

        /// <summary>Slime body height: a share of the player's target height.</summary>
        private static float SlimeHeight(MonsterKind k)
        {
            ArtCatalog.CharEntry targ;
            // A missing player entry or a non-positive target height falls back to 1. For example,
            // a target of 2 gives 1.4 for Normal and 1.05 for PrismaticSlime.
            float hh = (CharCatalog.TryGetPeople("player", out targ) && targ.TargetH > 0f)
                ? targ.TargetH : 1f;

            float H = hh * 0.7f;
            // Prismatic slimes sit flatter.
            return k == MonsterKind.PrismaticSlime ? H * 0.75f : H;
        }

        /// <summary>The slime-blob family: Normal and PrismaticSlime.</summary>
        private static bool IsSlime(MonsterKind k) =>
            k == MonsterKind.Normal || k == MonsterKind.PrismaticSlime;

        /// <summary>Public accessor for a live monster's human-rig root (null for slimes/capsules or if gone).</summary>
        public GameObject RigGo(Monster m) =>
            m != null && _live.TryGetValue(m, out var e) && e.Rig != null ? e.Rig.Go : null;
        private readonly Transform _blobRoot;

        private sealed class Entry
        {
            /// <summary>
            /// After Spawn, exactly one of Rig, Blob or Capsule is set. Key is kept so Sync can
            /// spot a key change, and LastPos with HasLastPos feed the blob's per-frame speed.
            /// </summary>
            public CharRig Rig;
            public GameObject Capsule;
            public Renderer CapsuleR;
            public FenleZo.Render.SlimeBlob Blob;   // slug/slime fallback
            public string Key;
            public float LastFacing;
            public Vector3 LastPos;
            public bool HasLastPos;
        }

        /// <summary>
        /// alpha blends the previous tile position (Px, Py) toward the current one (X, Y).
        /// Distances to cullCenterTile are taken in tile units, and the squared cull, shadow and
        /// freeze radii gate visibility, shadow casting, and animation and facing updates.
        /// </summary>
        public void Sync(Sim.Sim sim, float alpha, int seed, Vector2 cullCenterTile, float viewR)
        {
            float cullR2 = ViewCulling.CullR2(viewR);
            float shadowR2 = ViewCulling.ShadowR2(viewR);
            float freezeR2 = ViewCulling.FreezeR2(viewR);
            float dt = Time.deltaTime;
            _seen.Clear();
            var mons = sim.Monsters;
            for (int i = 0; i < mons.Count; i++)
            {
                var m = mons[i];
                float rx = Mathf.Lerp(m.Px, m.X, alpha), ry = Mathf.Lerp(m.Py, m.Y, alpha);
                float ddx = rx - cullCenterTile.x, ddy = ry - cullCenterTile.y;
                float d2 = ddx * ddx + ddy * ddy;
                // A skipped monster is not added to _seen, so any view it still holds is released
                // in the sweep below.
                if (d2 > cullR2) continue;
                _seen.Add(m);

                string creatureKey = CharMap.CreatureKey(m.Kind);
                // When CreatureKey gives null, the human key built from kind and id is used, and
                // Spawn then looks in the people catalog instead of the creature one.
                string key = creatureKey ?? CharMap.HumanMonsterKey(m.Kind, m.Id);
                // A missing entry spawns a view. A changed key first releases the old view without
                // dissolving it, then spawns a fresh one.
                if (!_live.TryGetValue(m, out var e) || e.Key != key)
                {
                    if (e != null) ReleaseEntry(e);
                    e = Spawn(key, creatureKey != null, m.Kind, m.Id);
                    _live[m] = e;
                }
                // A non-positive Scale counts as 1, and the per-kind extra scale multiplies it.
                // For example, Scale 1.5 with an extra of 1.2 gives 1.8.
                float pop = (m.Scale > 0f ? m.Scale : 1f) * CharMap.CreatureExtraScale(m.Kind);
                double rgh = WorldGen.RenderHeightAt(seed, rx, ry);
                Vector3 pos = RenderConst.TileToWorld(rx, ry, (float)rgh);
                // Idle/slow monsters still 'face' their last nonzero move direction.
                float mdx = m.X - m.Px, mdy = m.Y - m.Py;             // per-tick displacement
                float moveSq = mdx * mdx + mdy * mdy;
                // Facing updates only inside the freeze radius and only when the tick displacement
                // is above a tiny threshold. Otherwise the stored angle stays.
                if (d2 <= freezeR2 && moveSq > 1e-8f) e.LastFacing = Mathf.Atan2(mdy, mdx);
                var rot = RenderConst.FacingToRot(e.LastFacing);
                if (e.Rig != null)
                {
                    e.Rig.Tr.SetPositionAndRotation(pos, rot);
                    float hs = e.Rig.BaseScale * pop;
                    e.Rig.Tr.localScale = new Vector3(hs, hs, hs);
                    e.Rig.SetShadow(d2 <= shadowR2);
                    // Rank tint: elite red / miniboss gold / normal white (no change).
                    e.Rig.SetTint(RankTint(m.Rank));
                    // Skeleton freeze (ADR 0008): pause every monster beyond the freeze radius.
                    bool active = d2 <= freezeR2;
                    e.Rig.SetAnimEnabled(active);
                    // A one-shot fires when a sim counter has risen since the last stored value,
                    // and only while that stored value is non-negative. When both counters rise,
                    // the attack check wins.
                    if (active)
                    {
                        // Attack/hit triggers (monsters carry AtkAnim/HitAnim, not events).
                        if (e.Rig.LastAtkAnim >= 0 && m.AtkAnim > e.Rig.LastAtkAnim
                            && e.Rig.HasState(CharAnim.H_ATTACK))
                            e.Rig.PlayOneShot(CharAnim.H_ATTACK, CharAnim.ATTACK_DUR);
                        else if (e.Rig.LastHitAnim >= 0 && m.HitAnim > e.Rig.LastHitAnim
                            && e.Rig.HasState(CharAnim.H_HIT))
                            e.Rig.PlayOneShot(CharAnim.H_HIT, CharAnim.HIT_REACT_DUR);
                        // The counters are stored only while active, so a rise that happened while
                        // the monster was frozen plays once when it comes back within range.
                        e.Rig.LastAtkAnim = m.AtkAnim;
                        e.Rig.LastHitAnim = m.HitAnim;
                        // Speed = live displacement, so a monster that stalls on terrain
                        // (water/drop it can't walk) stops playing a run it isn't doing.
                        float spd = Mathf.Sqrt(moveSq) * FixedLoop.TICK_HZ;
                        e.Rig.DriveLoco(spd, 0f, 0f, dt);
                    }
                }
                else if (e.Blob != null)
                {
                    // This is world distance moved since the last frame, not a per-second rate. It
                    // is 0 on the first frame after spawn.
                    float speed = e.HasLastPos ? Vector3.Distance(pos, e.LastPos) : 0f;
                    e.LastPos = pos; e.HasLastPos = true;
                    e.Blob.Update(pos, rot, SlimeHeight(m.Kind) * pop, speed, MonsterColor(m), dt);
                }
                else
                {
                    // Unity's capsule primitive is 2 units tall with radius 0.5, so at pop 1 this
                    // gives 1.6 tall and radius 0.32. The 0.8 lift then stands its base on the
                    // terrain.
                    e.Capsule.transform.localScale = new Vector3(0.64f * pop, 0.8f * pop, 0.64f * pop);
                    var cp = pos; cp.y += 0.8f * pop;
                    e.Capsule.transform.SetPositionAndRotation(cp, rot);
                    e.CapsuleR.shadowCastingMode = d2 > shadowR2 ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                    ViewMaterials.SetColor(e.CapsuleR, MonsterColor(m));
                }
            }

            _stale.Clear();
            foreach (var kv in _live) if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                var m = _stale[i];
                // The current tick position, not the blended one, decides the dissolve. A monster
                // gone while still in range dissolves; one that left range is simply released.
                float dx = m.X - cullCenterTile.x, dy = m.Y - cullCenterTile.y;
                ReleaseEntry(_live[m], dissolve: dx * dx + dy * dy <= cullR2);
                _live.Remove(m);
            }
        }

        /// <summary>
        /// The fallback order is catalog rig, then slime blob (only for slime kinds and only if
        /// shared blob resources are ready), then capsule.
        /// </summary>
        private Entry Spawn(string key, bool creature, MonsterKind kind, int id)
        {
            var e = new Entry { Key = key };
            var cat = ArtCatalog.Instance;
            if (key != null && cat != null)
            {
                ArtCatalog.CharEntry ce;
                bool found = creature ? cat.TryGetCreature(key, out ce) : cat.TryGetPeople(key, out ce);
                if (found) e.Rig = _chars.Acquire(key, ce);
            }
            // If EnsureShared fails, a slime falls through to the capsule branch.
            if (e.Rig == null && IsSlime(kind) && SlimeBlob.EnsureShared())
            {
                e.Blob = new SlimeBlob();
                e.Blob.Create(_blobRoot, id);
            }
            else if (e.Rig == null)
            {
                e.Capsule = _capsules.Acquire();
                e.CapsuleR = e.Capsule.GetComponent<Renderer>();
            }
            return e;
        }

        /// <summary>Return a rig/capsule to its pool — dissolving it first when it vanishes inside the view.</summary>
        private void ReleaseEntry(Entry e, bool dissolve = false)
        {
            // Each view kind is handled separately. Rigs and capsules go back to their pools,
            // while blobs are destroyed and never dissolve.
            if (e.Rig != null)
            {
                if (dissolve) DissolveFx.ReleaseWithDissolve(_chars, e.Rig, DissolveStyle.Death);
                else _chars.Release(e.Rig);
                e.Rig = null;
            }
            if (e.Capsule != null)
            {
                if (dissolve) DissolveFx.ReleaseWithDissolve(_capsules, e.Capsule, DissolveStyle.Death);
                else _capsules.Release(e.Capsule);
                e.Capsule = null; e.CapsuleR = null;
            }
            if (e.Blob != null) { e.Blob.Destroy(); e.Blob = null; }
        }

        /// <summary>Rank accent on the model: elite ≈ red, miniboss ≈ gold, normal = white (no tint).</summary>
        private static int RankTint(MonsterRank r) =>
            r == MonsterRank.Elite ? 0xE09090 : r == MonsterRank.Miniboss ? 0xF0D890 : 0xFFFFFF;

        /// <summary>
        /// Applies only to blobs and capsules; rigs use RankTint. Unlisted kinds get gray. Rank
        /// then blends toward red or gold, so an elite Normal becomes about (0.57, 0.51, 0.29).
        /// </summary>
        private static Color MonsterColor(Monster m)
        {
            Color c;
            switch (m.Kind)
            {
                case MonsterKind.Normal: c = new Color(0.3f, 0.85f, 0.45f); break;   // green
                case MonsterKind.BouncingSkull: c = new Color(0.85f, 0.85f, 0.8f); break;
                case MonsterKind.Zombie: c = new Color(0.35f, 0.55f, 0.25f); break;
                case MonsterKind.Skeleton: c = new Color(0.75f, 0.8f, 0.7f); break;
                case MonsterKind.Slime: c = new Color(0.45f, 0.6f, 0.3f); break;
                case MonsterKind.Ghost: c = new Color(0.4f, 0.3f, 0.65f); break;
                case MonsterKind.Goblin: c = new Color(0.45f, 0.35f, 0.25f); break;
                // Prismatic: bright pink
                case MonsterKind.PrismaticSlime: c = new Color(0.85f, 0.5f, 0.95f); break;
                case MonsterKind.IceSlug: c = new Color(0.55f, 0.75f, 0.85f); break;
                case MonsterKind.BlackDog: c = new Color(0.6f, 0.2f, 0.2f); break;
                case MonsterKind.Scarecrow: c = new Color(0.4f, 0.35f, 0.3f); break;
                case MonsterKind.FireElemental: c = new Color(0.7f, 0.45f, 0.15f); break;
                case MonsterKind.GoblinShaman: c = new Color(0.55f, 0.4f, 0.3f); break;
                default: c = Color.gray; break;
            }

            if (m.Rank == MonsterRank.Elite) c = Color.Lerp(c, new Color(0.9f, 0.1f, 0.1f), 0.45f);
            else if (m.Rank == MonsterRank.Miniboss) c = Color.Lerp(c, new Color(1f, 0.85f, 0.2f), 0.35f);
            return c;
        }
    }
}
