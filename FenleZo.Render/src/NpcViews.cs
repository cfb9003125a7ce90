/*
 * Each LateUpdate, once GameRoot is ready, matches pooled character rigs to the simulation's
 * workers, villagers, and the leaders and members of discovered rival shelters. Before the pass,
 * every live entry is marked unseen. Sync either marks an owner seen and updates its rig, or
 * returns early. Owners that stay unseen are released after the pass. Release dissolves the rig
 * when its last position is inside the cull radius and returns it to the pool plainly otherwise.
 * Three distance rings from the view centre decide visibility, shadows, and whether animation
 * runs.
 */
using System.Collections.Generic;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 작업자·정착자·발견된 라이벌 거처 인원의 캐릭 뷰. 시뮬 객체별로 풀링된 CharRig 를 붙이고
    /// 보간 위치·방향·그림자·애니(피격/공격/대기/이동)를 매 프레임 맞춘다.
    /// </summary>
    public sealed class NpcViews : MonoBehaviour
    {
        /// <summary>
        /// Bounds in seconds for the random wait before an idle-variation clip plays. The wait is
        /// re-rolled whenever the NPC moves or the clip starts.
        /// </summary>
        private const float IDLE_GAP_MIN = 6f;
        private const float IDLE_GAP_MAX = 16f;

        /// <summary>
        /// Per-owner view state. LastHp detects damage between frames. X and Y hold the last
        /// interpolated tile position, which the release sweep uses after the owner stops being
        /// synced.
        /// </summary>
        private sealed class Entry
        {
            public CharRig Rig;
            public string Key;
            public bool Seen;
            public float LastHp;
            public float X;
            public float Y;
            public float IdleCd;
        }

        private CharPool _pool;
        /// <summary>
        /// Keyed by the simulation object passed to Sync as owner.
        /// </summary>
        private readonly Dictionary<object, Entry> _live = new Dictionary<object, Entry>();
        /// <summary>
        /// Scratch list reused every frame. It gathers keys to remove, because _live cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<object> _stale = new List<object>();

        /// <summary>
        /// Runs once after the first scene loads. DontDestroyOnLoad keeps this view object alive
        /// across later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("NpcViews (FenleZo)");
            DontDestroyOnLoad(go);
            go.AddComponent<NpcViews>();
        }

        private void Awake()
        {
            _pool = new CharPool(transform);
        }

        private void LateUpdate()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready) return;
            var sim = root.Sim;
            float alpha = root.Alpha;
            int seed = root.WorldSeed;
            float dt = Time.deltaTime;
            float viewR = ViewCulling.ViewR(FollowCamera.I != null ? FollowCamera.I.Zoom : 1f);
            Vector2 center = ViewCulling.CullCenterTile(root);
            float cullR2 = ViewCulling.CullR2(viewR);
            float shadowR2 = ViewCulling.ShadowR2(viewR);
            float freezeR2 = ViewCulling.FreezeR2(viewR);

            // Clearing the flags first means anything Sync does not reach this frame, whether
            // skipped, culled or gone from the simulation, falls into the release sweep below.
            foreach (var kv in _live) kv.Value.Seen = false;

            var workers = sim.Workers;
            for (int i = 0; i < workers.Count; i++)
            {
                var w = workers[i];
                // Workers that are resting, or whose ExpT is positive, are not synced, so their
                // rigs are released this same frame.
                if (w.Resting || w.ExpT > 0f) continue;
                Sync(w, CharMap.VillagerKey(w.ModelIdx), w.Px, w.Py, w.X, w.Y, w.Facing, w.Swing, w.Hp,
                    alpha, seed, dt, center, cullR2, shadowR2, freezeR2);
            }

            var villagers = sim.Villagers;
            for (int i = 0; i < villagers.Count; i++)
            {
                var v = villagers[i];
                // Passing hp -1 skips the hit-reaction branch in Sync. Only workers supply a real
                // hp and swing value.
                Sync(v, CharMap.VillagerKey(v.ModelIdx), v.Px, v.Py, v.X, v.Y, v.Facing, 0f, -1f,
                    alpha, seed, dt, center, cullR2, shadowR2, freezeR2);
            }

            var shelters = sim.RivalShelters;
            for (int i = 0; i < shelters.Count; i++)
            {
                var sh = shelters[i];
                // Undiscovered shelters show nobody. Rigs from a shelter that was visible earlier
                // would be released by the sweep.
                if (!sh.Discovered) continue;
                if (sh.Leader != null)
                {
                    var ld = sh.Leader;
                    Sync(ld, CharMap.RIVAL_LEADER, ld.Px, ld.Py, ld.X, ld.Y, ld.Facing, 0f, -1f,
                        alpha, seed, dt, center, cullR2, shadowR2, freezeR2);
                }
                for (int m = 0; m < sh.Members.Count; m++)
                {
                    var p = sh.Members[m];
                    Sync(p, CharMap.VillagerKey(p.ModelIdx), p.Px, p.Py, p.X, p.Y, p.Facing, 0f, -1f,
                        alpha, seed, dt, center, cullR2, shadowR2, freezeR2);
                }
            }

            _stale.Clear();
            foreach (var kv in _live)
                if (!kv.Value.Seen) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                var e = _live[_stale[i]];
                float dx = e.X - center.x;
                float dy = e.Y - center.y;
                // Rigs that vanish within view play the death dissolve. Rigs that drop out beyond
                // the cull radius are returned to the pool directly.
                if (dx * dx + dy * dy <= cullR2)
                {
                    var style = DissolveStyle.Death;
                    DissolveFx.ReleaseWithDissolve(_pool, e.Rig, in style);
                }
                else
                {
                    _pool.Release(e.Rig);
                }
                _live.Remove(_stale[i]);
            }
        }

        private void Sync(object owner, string key, float px, float py, float x, float y, float facing, float swing, float hp,
            float alpha, int seed, float dt, Vector2 center, float cullR2, float shadowR2, float freezeR2)
        {
            // Blends the previous tick position (px, py) with the current one by alpha, so motion
            // is smooth between fixed ticks.
            float tx = Mathf.Lerp(px, x, alpha);
            float ty = Mathf.Lerp(py, y, alpha);
            float dx = tx - center.x;
            float dy = ty - center.y;
            float d2 = dx * dx + dy * dy;
            // Returning before Seen is set means an owner outside the cull radius has its rig
            // released in this frame's sweep.
            if (d2 > cullR2) return;

            // A changed key, such as a new model index, sends the old rig back to its own key's
            // stack before a new rig is acquired.
            if (!_live.TryGetValue(owner, out var e) || e.Key != key)
            {
                if (e != null)
                {
                    _pool.Release(e.Rig);
                    _live.Remove(owner);
                }
                var cat = ArtCatalog.Instance;
                // With no catalog entry, no entry is stored and nothing is drawn. The lookup is
                // tried again next frame.
                if (cat == null || !cat.TryGetPeople(key, out var entry)) return;
                var rig = _pool.Acquire(key, in entry);
                if (rig == null) return;
                e = new Entry { Rig = rig, Key = key };
                _live[owner] = e;
            }

            e.Seen = true;
            e.X = tx;
            e.Y = ty;
            double h = WorldGen.RenderHeightAt(seed, tx, ty);
            // The height comes from the render heightfield, so the rig stands on the terrain as
            // drawn.
            e.Rig.Tr.SetPositionAndRotation(RenderConst.TileToWorld(tx, ty, (float)h), RenderConst.FacingToRot(facing));
            e.Rig.SetShadow(d2 <= shadowR2);
            // Beyond the freeze radius the animator is turned off and the checks below are
            // skipped. Hp and swing changes during that time are not recorded.
            bool animate = d2 <= freezeR2;
            e.Rig.SetAnimEnabled(animate);
            if (!animate) return;

            if (hp >= 0f)
            {
                // LastHp starts at 0, so the first sample only records a value. After that, a drop
                // of more than 0.01 triggers a reaction. For example, LastHp 10 and hp 9.5 play
                // the hit clip.
                if (e.LastHp > 0f && hp < e.LastHp - 0.01f && e.Rig.HasState(CharAnim.H_HIT))
                    e.Rig.PlayOneShot(CharAnim.H_HIT, CharAnim.HIT_REACT_DUR);
                e.LastHp = hp;
            }
            // LastSwing is updated even when a one-shot is already playing, so a swing that rises
            // during another clip plays no attack.
            if (swing > e.Rig.LastSwing + 0.0001f && !e.Rig.Playing)
                e.Rig.PlayOneShot(CharAnim.H_ATTACK, CharAnim.ATTACK_DUR);
            e.Rig.LastSwing = swing;

            // Speed is one tick's displacement times the tick rate. For example, a 0.1-tile step
            // between ticks gives 0.1 × TICK_HZ tiles per second.
            float spd = Mathf.Sqrt((x - px) * (x - px) + (y - py) * (y - py)) * FixedLoop.TICK_HZ;
            if (spd >= CharAnim.MOVE_MIN)
            {
                // Any movement restarts the idle wait, so the idle variation plays only after the
                // NPC has stood still for the whole 6 to 16 seconds.
                e.IdleCd = Random.Range(IDLE_GAP_MIN, IDLE_GAP_MAX);
            }
            else if (!e.Rig.Playing)
            {
                e.IdleCd -= dt;
                if (e.IdleCd <= 0f)
                {
                    e.IdleCd = Random.Range(IDLE_GAP_MIN, IDLE_GAP_MAX);
                    // Only rigs whose controller has an H_IDLE2 state play it, for a random 2.5 to
                    // 4.5 seconds. Otherwise the countdown simply restarts.
                    if (e.Rig.HasState(CharAnim.H_IDLE2))
                        e.Rig.PlayOneShot(CharAnim.H_IDLE2, Random.Range(2.5f, 4.5f));
                }
            }
            e.Rig.DriveLoco(spd, 0f, 0f, dt);
        }
    }
}
