using UnityEngine;
using System.Collections.Generic;
using FenleZo.Render.Authored;

namespace FenleZo.Render.Vfx
{
    /// <summary>
    /// Pooled particle VFX from the weapon pack: lightning strikes, storm strikes,
    /// explosions and melee slash arcs. If the pack library failed to load,
    /// Ready stays false and every call site is a no-op.
    ///
    /// At most MAX_ACTIVE effects are live at once; the oldest is recycled first.
    /// Each prefab's lifetime is measured once from its particle systems (looping
    /// ones capped at LOOP_CAP), and instances return to their pool when it runs out.
    /// </summary>
    public sealed class PackVfx
    {
        const int MAX_ACTIVE = 20;
        const float LOOP_CAP = 4f;   // looping prefabs only
        const float LIFE_MARGIN = 0.25f;
        const float ARC_LIFE = 0.55f;     // visible electrical flicker around every strike
        const float ARC_LIFT = 1.1f;
        const float SLASH_BASE_1H = 0.30f;
        const float SLASH_BASE_2H = 0.42f;
        const float STAB_BASE = 0.40f;

        public enum SlashKind { OneHand, TwoHand, Stab, Cut = OneHand, Cleave = TwoHand, Crush = TwoHand }

        // Slash sizes are tuned for a character of this height; the base size is
        // multiplied by the player's target height relative to it.
        const float SLASH_CALIBRATED_HEIGHT = 1.7f;
        static float _charScale = -1f;
        static float CharScale()
        {
            // Cached after the first successful lookup; a missing catalog or player entry returns
            // 1 without caching, so the lookup is retried on the next slash.
            if (_charScale >= 0f) return _charScale;
            var cat = ArtCatalog.Instance;
            if (cat == null || !cat.TryGetPeople("player", out var pc) || pc.TargetH <= 0.05f) return 1f;
            // For example a 1.87 target height gives 1.87 / 1.7 = 1.1.
            return _charScale = pc.TargetH / SLASH_CALIBRATED_HEIGHT;
        }

        public bool Ready => _lib != null;

        sealed class Inst
        {
            public GameObject Go;
            public Transform Tr;
            public ParticleSystem[] Ps;    // everything (for Clear on re-Play)
            public ParticleSystem[] Roots; // hierarchy roots only (for Play)
        }
        sealed class Pool
        {
            public GameObject Prefab;
            public float Life = -1f;
            public readonly Stack<Inst> Free = new Stack<Inst>(4);
        }
        struct Live { public Inst I; public Pool P; public float T, Life; }

        readonly Transform _root;
        readonly VfxPackLibrary _lib;
        readonly Dictionary<GameObject, Pool> _pools = new Dictionary<GameObject, Pool>(8);
        readonly List<Live> _live = new List<Live>(MAX_ACTIVE);
        readonly List<ParticleSystem> _scratchPs = new List<ParticleSystem>(24);

        public PackVfx(Transform root)
        {
            _root = root;
            _lib = VfxPackLibrary.Load();
        }

        // ── call sites ──

        public void Lightning(Vector3 pos, float scale = 1f)
        {
            if (_lib == null) return;
            var pre = scale >= 2.6f ? _lib.StrikeBig : scale >= 1.3f ? _lib.StrikeMedium : _lib.StrikeSmall;
            // Dividing by the tier's lower bound times two keeps a tier's size continuous with its
            // prefab, e.g. scale 2.6 gives 2.6 / 3.2 = 0.81 on the big strike, and scale 1.3 gives
            // 1.3 / 1.6 = 0.81 on the medium one.
            float ps = scale >= 2.6f ? scale / 3.2f : scale >= 1.3f ? scale / 1.6f : Mathf.Max(0.5f, scale);
            Spawn(pre, pos, Mathf.Clamp(ps, 0.5f, 2.5f));
            // Layer StatusArcs above every strike so the lightning reads as electrical.
            if (_lib.StatusArcs != null)
                Spawn(_lib.StatusArcs, pos + new Vector3(0, ARC_LIFT, 0),
                      Mathf.Clamp(scale * 0.9f, 0.7f, 1.8f), ARC_LIFE);
        }

        /// The trio storm's landing: one strike on the ground plus arcs around it.
        public void StormStrike(Vector3 groundPos, float scale = 1f)
        {
            if (_lib == null) return;
            // The storm prefab is optional and falls back to the big strike.
            Spawn(_lib.StrikeStorm != null ? _lib.StrikeStorm : _lib.StrikeBig,
                  groundPos, Mathf.Clamp(scale, 0.6f, 3f));
            // Companion arcs around the impact.
            if (_lib.StatusArcs != null)
                Spawn(_lib.StatusArcs, groundPos + new Vector3(0, 1.5f, 0),
                      Mathf.Clamp(scale * 0.8f, 0.7f, 2f), ARC_LIFE);
        }

        /// Picks the small, medium or large blast by scale.
        public void Explosion(Vector3 pos, float scale = 1f)
        {
            if (_lib == null) return;
            var pre = scale >= 2.2f ? _lib.BoomLarge : scale >= 1.1f ? _lib.BoomMedium : _lib.BoomSmall;
            // Same continuity rule as Lightning: scale 2.2 gives 2.2 / 2.6 = 0.85 and scale 1.1
            // gives 1.1 / 1.4 = 0.79.
            float ps = scale >= 2.2f ? scale / 2.6f : scale >= 1.1f ? scale / 1.4f : Mathf.Max(0.5f, scale);
            Spawn(pre, pos, Mathf.Clamp(ps, 0.5f, 2.5f));
        }

        /// Melee slash arcs in front of the striker. Falls back to the one-hand
        /// arc when the requested prefab is missing.
        public void Slash(Vector3 pos, Quaternion rot, SlashKind kind, float scale = 1f)
        {
            if (_lib == null) return;
            GameObject prefab;
            float baseSize;
            switch (kind)
            {
                case SlashKind.TwoHand:
                    prefab = _lib.Slash2H;
                    baseSize = SLASH_BASE_2H;
                    break;
                case SlashKind.Stab:
                    prefab = _lib.Stab;
                    baseSize = STAB_BASE;
                    break;
                default:
                    prefab = _lib.Slash1H;
                    baseSize = SLASH_BASE_1H;
                    break;
            }
            // The fallback also resets the base size, so a missing two-hand or stab prefab never
            // draws the one-hand arc at the larger size.
            if (prefab == null) { prefab = _lib.Slash1H; baseSize = SLASH_BASE_1H; }
            Spawn(prefab, pos, rot, baseSize * CharScale() * Mathf.Clamp(scale, 0.5f, 1.8f));
        }

        public void Spawn(GameObject prefab, Vector3 pos, float scale, float lifeOverride = 0f)
            => Spawn(prefab, pos, Quaternion.identity, scale, lifeOverride);

        public void Spawn(GameObject prefab, Vector3 pos, Quaternion rot, float scale, float lifeOverride = 0f)
        {
            if (prefab == null) return;
            if (!_pools.TryGetValue(prefab, out var pool))
            {
                pool = new Pool { Prefab = prefab };
                _pools.Add(prefab, pool);
            }
            // The live list is in spawn order because new entries are appended, so index 0 is the
            // oldest effect.
            if (_live.Count >= MAX_ACTIVE) Recycle(0); // oldest first
            var inst = pool.Free.Count > 0 ? pool.Free.Pop() : Create(pool);
            // Create may return null, in which case the spawn is dropped after the oldest effect
            // was already recycled.
            if (inst == null) return;

            inst.Tr.SetPositionAndRotation(pos, rot);
            inst.Tr.localScale = new Vector3(scale, scale, scale);
            inst.Go.SetActive(true);
            // Clear first so a reused instance starts from an empty state.
            for (int i = 0; i < inst.Ps.Length; i++) if (inst.Ps[i] != null) inst.Ps[i].Clear(false);
            for (int i = 0; i < inst.Roots.Length; i++) if (inst.Roots[i] != null) inst.Roots[i].Play(true);
            // A positive lifeOverride replaces the measured pool life; zero or less keeps the pool
            // life.
            _live.Add(new Live { I = inst, P = pool, T = 0, Life = lifeOverride > 0 ? lifeOverride : pool.Life });
        }

        Inst Create(Pool pool)
        {
            var go = GameObject.Instantiate(pool.Prefab, _root);
            go.name = pool.Prefab.name;
            // Strip every MonoBehaviour, Rigidbody and Collider: the pooled copy is
            // purely visual.
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) if (b != null) Object.Destroy(b);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rb);
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            // Lights are kept but cast no shadows.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.shadows = LightShadows.None;
            _scratchPs.Clear();
            go.GetComponentsInChildren(true, _scratchPs);
            var all = new ParticleSystem[_scratchPs.Count];
            var roots = new List<ParticleSystem>(4);
            for (int i = 0; i < _scratchPs.Count; i++)
            {
                all[i] = _scratchPs[i];
                var m = all[i].main;
                // Turned off so that the SetActive(true) in Spawn does not start systems before
                // they are cleared and played explicitly.
                m.playOnAwake = false;
                var p = all[i].transform.parent;
                // A system is a root when nothing above it carries a ParticleSystem; Play(true) on
                // a root already plays its children, so playing only roots avoids restarting a
                // child twice.
                if (p == null || p.GetComponentInParent<ParticleSystem>(true) == null) roots.Add(all[i]);
            }
            // Life is measured from the first instance only and shared by every later instance of
            // the same prefab.
            if (pool.Life < 0f) pool.Life = MeasureLife(all);
            // New instances start inactive so they look the same as instances coming back from the
            // free stack.
            go.SetActive(false);
            return new Inst { Go = go, Tr = go.transform, Ps = all, Roots = roots.ToArray() };
        }

        /// Longest (duration + lifetime + delay) / speed over all systems, since a
        /// child effect can outlive its parent. Looping prefabs are capped.
        static float MeasureLife(ParticleSystem[] ps)
        {
            float life = 0f; bool looping = false;
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] == null) continue;
                var m = ps[i].main;
                if (m.loop) looping = true;
                // Guard against a zero or near-zero simulation speed.
                float speed = m.simulationSpeed > 0.01f ? m.simulationSpeed : 1f;
                // constantMax takes the upper bound of a curve or random range, so the measured
                // life errs long rather than cutting an effect off early.
                float l = (m.duration + m.startLifetime.constantMax + m.startDelay.constantMax) / speed;
                if (l > life) life = l;
            }
            // A prefab with no particle systems, or only zero timings, falls back to one second.
            if (life <= 0f) life = 1f;
            if (looping) life = Mathf.Min(life, LOOP_CAP);
            return life + LIFE_MARGIN;
        }

        void Recycle(int idx)
        {
            var e = _live[idx];
            _live.RemoveAt(idx);
            // The entry is already out of the live list, so an instance whose object was destroyed
            // is dropped rather than returned to the pool.
            if (e.I == null || e.I.Go == null) return;
            // Stop and clear every particle system in the hierarchy, not just the roots.
            for (int i = 0; i < e.I.Ps.Length; i++)
            {
                var ps = e.I.Ps[i];
                if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            e.I.Go.SetActive(false);
            e.P.Free.Push(e.I);
        }

        public void Update(float dt)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var e = _live[i];
                e.T += dt;
                // A recycled entry is removed here, which is why the loop walks backwards; the
                // updated copy is written back only for entries that stay, since Live is a struct.
                if (e.T >= e.Life) { Recycle(i); continue; }
                _live[i] = e;
            }
        }

        /// Owner tears this down (arena rebuild, game reset). Idempotent: it only
        /// drops the live list and the pools.
        public void Dispose()
        {
            // Only the lists are cleared; instantiated objects stay under the root and are not
            // destroyed here.
            _live.Clear();
            _pools.Clear();
        }
    }
}
