/*
 * Runs short-lived rigidbody props (falling trees, corpses, rolling rocks and small drops), each
 * keyed by a caller-supplied object and capped at 24 live at once. Every spawn takes a body from a
 * pool, sizes its box collider, sets mass, damping and starting velocities, and places a ground
 * pad collider under it from a sampled terrain plane. Pivoted props get a joint locked at their
 * base so they only rotate. PreStep runs before a physics step and moves pads after
 * ground-following bodies drift. PostStep runs after the step, ages props, puts slow ones to sleep
 * and shatters corpses once they land or tip over. Remove, SweepDead and Clear hand every pooled
 * actor back.
 */
using System.Collections.Generic;
using UnityEngine;

using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Render
{
    public sealed class FallPhysics
    {
        /// <summary>
        /// Per-key record holding the moving body, its ground pad, up to MAX_BLOCKERS neighbour
        /// colliders, and the once-only Settled and Impacted flags.
        /// </summary>
        private sealed class Prop
        {
            public object Key;
            public PropKind Kind;
            public PhysActor Body;
            /// <summary>
            /// Sheet collider kept under the body. It is acquired lazily by PlacePad and set to
            /// null on release.
            /// </summary>
            public PhysActor Pad;
            public readonly PhysActor[] Blockers = new PhysActor[MAX_BLOCKERS];
            public int BlockerCount;
            /// <summary>
            /// Records which pool Body came from; ReleaseProp uses it to return the body to that
            /// same pool.
            /// </summary>
            public bool Pivoted;
            /// <summary>
            /// When set, PreStep re-places the pad as the body travels; pivoted props keep the pad
            /// laid at spawn.
            /// </summary>
            public bool FollowGround;
            public float PadHalf;
            /// <summary>
            /// Added to the sampled ground height when placing the pad; negative values sink the
            /// pad below the surface.
            /// </summary>
            public float GroundOffset;
            /// <summary>
            /// Where the pad was last placed; only x and z are set and compared, y stays 0.
            /// </summary>
            public Vector3 PadAt;
            public float Age;
            public bool Settled;
            public bool Impacted;
        }

        /// <summary>
        /// Also sizes the Blockers array, so SpawnTree keeps at most this many neighbours.
        /// </summary>
        private const int MAX_BLOCKERS = 6;
        private const float PAD_THICK = 0.75f;
        private const float PAD_HALF_BIG = 4f;
        private const float PAD_HALF_SMALL = 1.5f;
        /// <summary>
        /// Horizontal distance a ground-following body may move from PadAt before its pad is moved.
        /// </summary>
        private const float PAD_DRIFT = 1f;
        private const float SETTLE_AGE = 0.6f;
        private const float SETTLE_V = 0.2f;
        /// <summary>
        /// Radians, compared against Tilt: 1.15 rad is roughly 66 degrees from upright.
        /// </summary>
        private const float CORPSE_IMPACT_TILT = 1.15f;
        private const float CORPSE_IMPACT_MIN_AGE = 0.3f;

        private readonly Transform _root;
        private readonly PhysPool _pivotPool;
        private readonly PhysPool _freePool;
        private readonly PhysPool _padPool;
        private readonly PhysPool _blockerPool;
        /// <summary>
        /// _live gives lookup by key, while _order gives stable iteration. Every spawn adds to both
        /// and every removal takes from both.
        /// </summary>
        private readonly Dictionary<object, Prop> _live = new Dictionary<object, Prop>(32);
        private readonly List<Prop> _order = new List<Prop>(32);
        /// <summary>
        /// Scratch list for SweepDead, so keys can be collected before Remove changes _order.
        /// </summary>
        private readonly List<object> _dead = new List<object>(16);

        public FallPhysics(Transform parent)
        {
            // Parent object for all four pools; passing false to SetParent keeps its local
            // transform rather than its world pose.
            _root = new GameObject("FallPhysics").transform;
            _root.SetParent(parent, false);
            var mat = ViewMaterials.GetShared("phys_prop");
            _pivotPool    = new PhysPool(_root, "PhysPivot",    PhysLayers.Prop,   false, true,  mat, true);
            _freePool     = new PhysPool(_root, "PhysFree",     PhysLayers.Prop,   false, true,  mat, false);
            _padPool      = new PhysPool(_root, "PhysPad",      PhysLayers.Ground, true,  false, null, false);
            _blockerPool  = new PhysPool(_root, "PhysBlocker",  PhysLayers.Ground, true,  false, null, false);
        }

        /// <summary>Props physically in motion.</summary>
        public int ActiveCount
        {
            // Counts only bodies the physics engine has not put to sleep; settled props are slept
            // in PostStep and drop out of this count.
            get
            {
                int n = 0;
                for (int i = 0; i < _order.Count; i++) if (!_order[i].Body.Rb.IsSleeping()) n++;
                return n;
            }
        }
        public int Count => _order.Count;
        public bool Has(object key) => key != null && _live.ContainsKey(key);

        /// <summary>
        /// Topples a trunk about its base. It returns false for a null or duplicate key or when 24
        /// props are live. The angular velocity tips the top toward (cos dir, sin dir): dir = 0
        /// spins about -z, so the top falls toward +x.
        /// </summary>
        public bool SpawnTree(object key, Vector3 basePos, float length, float radius, float dir,
            List<FallNeighbor> neighbors, Color color)
        {
            if (key == null || _live.ContainsKey(key)) return false;
            if (_order.Count >= 24) return false;

            // Floors tiny inputs, e.g. a length of 0.3 becomes 0.6 and a radius of 0.05 becomes
            // 0.1.
            float L = Mathf.Max(0.6f, length);
            float r = Mathf.Max(0.1f, radius);

            var prop = NewProp(key, PropKind.Tree, true);
            var b = prop.Body;
            b.Tr.SetPositionAndRotation(basePos, Quaternion.identity);
            b.Rb.position = basePos;
            b.Rb.rotation = Quaternion.identity;
            // The body origin is the trunk base, so the box is raised by half its length to stand
            // on the pivot.
            b.Box.center = new Vector3(0f, L * 0.5f, 0f);
            b.Box.size = new Vector3(r * 2f, L, r * 2f);
            b.Rb.mass = 80f;
            b.Rb.linearDamping = 0.05f;
            b.Rb.angularDamping = 0.03f;
            // Anchors the joint at the base, so the trunk can only rotate about that point.
            ConfigurePivot(b, basePos);
            b.Rb.angularVelocity = new Vector3(Mathf.Sin(dir) * 0.6f, 0f, -Mathf.Cos(dir) * 0.6f);
            SetProxyCylinder(b, L, r, color);
            // The tree's proxy mesh stays hidden even when SetProxyCylinder has just turned it on.
            if (b.ProxyMr != null) b.ProxyMr.enabled = false;

            prop.PadHalf = PAD_HALF_BIG;
            // Sinks the pad by one trunk radius below the sampled ground.
            prop.GroundOffset = -r;
            PlacePad(prop, basePos);

            if (neighbors != null)
            {
                // Neighbours past the sixth are ignored.
                int count = Mathf.Min(neighbors.Count, MAX_BLOCKERS);
                for (int i = 0; i < count; i++)
                {
                    var nb = neighbors[i];
                    // The height is floored at 0.5. The centre sits half that above BaseY, so the
                    // blocker's bottom rests on BaseY.
                    float h = Mathf.Max(0.5f, nb.Height);
                    var blocker = _blockerPool.Acquire();
                    var bp = new Vector3(nb.Wx, nb.BaseY + h * 0.5f, nb.Wz);
                    blocker.Tr.SetPositionAndRotation(bp, Quaternion.identity);
                    blocker.Rb.position = bp;
                    blocker.Rb.rotation = Quaternion.identity;
                    blocker.Box.center = Vector3.zero;
                    blocker.Box.size = new Vector3(nb.Radius * 2f, h, nb.Radius * 2f);
                    prop.Blockers[prop.BlockerCount++] = blocker;
                }
            }
            return true;
        }

        public bool SpawnCorpse(object key, Vector3 basePos, float hx, float hy, float hz,
            float dir, float push, float kbX, float kbZ, Color color)
        {
            if (key == null || _live.ContainsKey(key)) return false;
            if (_order.Count >= 24) return false;

            hx = Mathf.Max(0.08f, hx);
            hy = Mathf.Max(0.08f, hy);
            hz = Mathf.Max(0.08f, hz);

            // Horizontal knockback magnitude. Above 0.001 the corpse is launched as a free body,
            // otherwise it tips on a pivot. E.g. kbX = 3 and kbZ = 4 give kb = 5 and an upward
            // speed of 1.6 + 5 × 0.35 = 3.35.
            float kb = Mathf.Sqrt(kbX * kbX + kbZ * kbZ);
            bool launched = kb > 0.001f;

            var prop = NewProp(key, PropKind.Corpse, !launched);
            var b = prop.Body;
            if (launched)
            {
                // The launched box is centred on its origin, so it is lifted by hy plus 0.05 to
                // start just clear of the base height.
                var pos = new Vector3(basePos.x, basePos.y + hy + 0.05f, basePos.z);
                b.Tr.SetPositionAndRotation(pos, Quaternion.identity);
                b.Rb.position = pos;
                b.Rb.rotation = Quaternion.identity;
                b.Box.center = Vector3.zero;
                b.Box.size = new Vector3(hx * 2f, hy * 2f, hz * 2f);
                b.Rb.mass = 10f;
                b.Rb.linearDamping = 0.12f;
                b.Rb.angularDamping = 0.28f;
                b.Rb.linearVelocity = new Vector3(kbX, 1.6f + kb * 0.35f, kbZ);
                // Seeded from key and position, so the same corpse at the same spot gets the same
                // tumble.
                var rngL = Rng2(key, basePos);
                b.Rb.angularVelocity = new Vector3(
                    rngL.Range(-6f, 6f), rngL.Range(-2.4f, 2.4f), rngL.Range(-6f, 6f));
                SetProxyBox(b, Vector3.zero, hx, hy, hz, color);
                prop.FollowGround = true;
                prop.PadHalf = PAD_HALF_SMALL;
                prop.GroundOffset = 0f;
                PlacePad(prop, pos);
            }
            else
            {
                b.Tr.SetPositionAndRotation(basePos, Quaternion.identity);
                b.Rb.position = basePos;
                b.Rb.rotation = Quaternion.identity;
                b.Box.center = new Vector3(0f, hy, 0f);
                b.Box.size = new Vector3(hx * 2f, hy * 2f, hz * 2f);
                b.Rb.mass = 12f;
                b.Rb.linearDamping = 0.1f;
                b.Rb.angularDamping = 0.25f;
                ConfigurePivot(b, basePos);
                // A push of zero or less falls back to a tip rate of 1.6.
                float f = push > 0f ? push : 1.6f;
                b.Rb.angularVelocity = new Vector3(Mathf.Sin(dir) * f, 0f, -Mathf.Cos(dir) * f);
                SetProxyBox(b, new Vector3(0f, hy, 0f), hx, hy, hz, color);
                prop.PadHalf = PAD_HALF_SMALL;
                // E.g. hx = 0.3 and hz = 0.5 sink the pad by 0.18.
                prop.GroundOffset = -Mathf.Min(hx, hz) * 0.6f;
                PlacePad(prop, basePos);
            }
            // A separate corpse flag can hide the proxy even when the general proxy visuals are
            // on.
            if (!PhysWorld.CorpseProxyVisuals && b.ProxyMr != null) b.ProxyMr.enabled = false;
            return true;
        }

        public bool SpawnRollingRock(object key, Vector3 basePos, float size, float dir, Color color)
        {
            if (key == null || _live.ContainsKey(key)) return false;
            if (_order.Count >= 24) return false;

            // Raised by s so the cube's bottom face starts at basePos.y.
            float s = Mathf.Max(0.12f, size);
            var prop = NewProp(key, PropKind.Rock, false);
            var b = prop.Body;
            var pos = new Vector3(basePos.x, basePos.y + s, basePos.z);
            b.Tr.SetPositionAndRotation(pos, Quaternion.identity);
            b.Rb.position = pos;
            b.Rb.rotation = Quaternion.identity;
            b.Box.center = Vector3.zero;
            b.Box.size = new Vector3(s * 2f, s * 2f, s * 2f);
            b.Rb.mass = 10f;
            b.Rb.linearDamping = 0.15f;
            b.Rb.angularDamping = 0.25f;
            // Moves at 2.4 toward (cos dir, sin dir), with a spin about the matching horizontal
            // axis so the box rolls in that direction.
            b.Rb.linearVelocity = new Vector3(Mathf.Cos(dir) * 2.4f, 0f, Mathf.Sin(dir) * 2.4f);
            b.Rb.angularVelocity = new Vector3(Mathf.Sin(dir) * 5f, 0f, -Mathf.Cos(dir) * 5f);
            SetProxyBox(b, Vector3.zero, s, s, s, color);
            prop.FollowGround = true;
            prop.PadHalf = PAD_HALF_BIG;
            prop.GroundOffset = -s * 0.4f;
            PlacePad(prop, pos);
            return true;
        }

        public bool SpawnDrop(object key, Vector3 pos, Vector3 vel, float size, Color color)
        {
            if (key == null || _live.ContainsKey(key)) return false;
            if (_order.Count >= 24) return false;

            float s = Mathf.Max(0.05f, size);
            var prop = NewProp(key, PropKind.Drop, false);
            var b = prop.Body;
            b.Tr.SetPositionAndRotation(pos, Quaternion.identity);
            b.Rb.position = pos;
            b.Rb.rotation = Quaternion.identity;
            b.Box.center = Vector3.zero;
            b.Box.size = new Vector3(s * 2f, s * 2f, s * 2f);
            b.Rb.mass = 0.4f;
            b.Rb.linearDamping = 0.05f;
            b.Rb.angularDamping = 0.35f;
            b.Rb.linearVelocity = vel;
            var rngD = Rng2(key, pos);
            b.Rb.angularVelocity = new Vector3(rngD.Range(-8f, 8f), rngD.Range(-8f, 8f), rngD.Range(-8f, 8f));
            // Drops alone use speculative continuous detection. NewProp resets every body to
            // Discrete, so this does not carry over to other props that reuse the pooled body.
            b.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            SetProxyBox(b, Vector3.zero, s, s, s, color);
            // A separate drop flag can hide the proxy even when the general proxy visuals are on.
            if (!PhysWorld.DropProxyVisuals && b.ProxyMr != null) b.ProxyMr.enabled = false;
            prop.FollowGround = true;
            prop.PadHalf = PAD_HALF_SMALL;
            prop.GroundOffset = 0f;
            PlacePad(prop, pos);
            return true;
        }

        /// <summary>
        /// Skips sleeping and non-following props. E.g. a move of (0.6, 0.8) from PadAt gives a
        /// squared distance of 1.0, which reaches PAD_DRIFT squared and re-places the pad using the
        /// given seed.
        /// </summary>
        public void PreStep(int seed, float dt)
        {
            for (int i = 0; i < _order.Count; i++)
            {
                var p = _order[i];
                if (!p.FollowGround) continue;
                var rb = p.Body.Rb;
                if (rb.IsSleeping()) continue;
                var pos = rb.position;
                float dx = pos.x - p.PadAt.x, dz = pos.z - p.PadAt.z;
                if (dx * dx + dz * dz >= PAD_DRIFT * PAD_DRIFT) PlacePad(p, pos, seed);
            }
        }

        /// <summary>
        /// A prop settles once it is older than 0.6 s with both linear and angular speed under 0.2.
        /// It is then forced to sleep and is never rechecked.
        /// </summary>
        public void PostStep(Sim.Sim sim, float dt)
        {
            for (int i = 0; i < _order.Count; i++)
            {
                var p = _order[i];
                p.Age += dt;
                var rb = p.Body.Rb;

                if (!p.Settled && p.Age > SETTLE_AGE
                    && rb.angularVelocity.sqrMagnitude < SETTLE_V * SETTLE_V
                    && rb.linearVelocity.sqrMagnitude < SETTLE_V * SETTLE_V)
                {
                    p.Settled = true;
                    rb.Sleep();
                }

                // Fires at most once per corpse, after 0.3 s, when it has settled or tilted past
                // about 66 degrees. Impacted is set even when sim is null or the key is not a
                // Corpse, so no shatter is retried later.
                if (p.Kind == PropKind.Corpse && !p.Impacted && p.Age > CORPSE_IMPACT_MIN_AGE
                    && (p.Settled || Tilt(p) > CORPSE_IMPACT_TILT))
                {
                    p.Impacted = true;
                    if (sim != null && p.Key is Corpse corpse) sim.ShatterCorpse(corpse);
                }
            }
        }

        /// <summary>
        /// Reads the rigidbody pose. On a miss it returns false with a zero position and identity
        /// rotation.
        /// </summary>
        public bool TryGetPose(object key, out Vector3 pos, out Quaternion rot)
        {
            if (key != null && _live.TryGetValue(key, out var p))
            {
                var rb = p.Body.Rb;
                pos = rb.position;
                rot = rb.rotation;
                return true;
            }
            pos = default;
            rot = Quaternion.identity;
            return false;
        }

        public bool IsSettled(object key) => key != null && _live.TryGetValue(key, out var p) && p.Settled;

        public float TiltAngle(object key)
        {
            if (key == null || !_live.TryGetValue(key, out var p)) return 0f;
            return Tilt(p);
        }

        /// <summary>
        /// Angle between the body's local up and world up, from 0 to π radians. The clamp keeps
        /// Acos defined when rounding pushes up.y slightly past ±1.
        /// </summary>
        private static float Tilt(Prop p)
        {
            var up = p.Body.Rb.rotation * Vector3.up;
            return Mathf.Acos(Mathf.Clamp(up.y, -1f, 1f));
        }

        /// <summary>
        /// Unknown or null keys are ignored, so calling Remove twice is harmless.
        /// </summary>
        public void Remove(object key)
        {
            if (key == null || !_live.TryGetValue(key, out var p)) return;
            _live.Remove(key);
            _order.Remove(p);
            ReleaseProp(p);
        }

        /// <summary>
        /// Keys are gathered first because Remove edits _order, which the first loop is still
        /// indexing.
        /// </summary>
        public void SweepDead(System.Func<object, bool> alive)
        {
            _dead.Clear();
            for (int i = 0; i < _order.Count; i++)
                if (!alive(_order[i].Key)) _dead.Add(_order[i].Key);
            for (int i = 0; i < _dead.Count; i++) Remove(_dead[i]);
        }

        public void Clear()
        {
            // Releases every prop before emptying both collections.
            for (int i = 0; i < _order.Count; i++) ReleaseProp(_order[i]);
            _order.Clear();
            _live.Clear();
        }

        /// <summary>
        /// Returns body, pad and blockers to their pools and nulls the references, so the discarded
        /// Prop holds no pooled actor.
        /// </summary>
        private void ReleaseProp(Prop p)
        {
            (p.Pivoted ? _pivotPool : _freePool).Release(p.Body);
            if (p.Pad != null) { _padPool.Release(p.Pad); p.Pad = null; }
            for (int i = 0; i < p.BlockerCount; i++)
            {
                _blockerPool.Release(p.Blockers[i]);
                p.Blockers[i] = null;
            }
            p.BlockerCount = 0;
            p.Body = null;
            p.Key = null;
        }

        /// <summary>
        /// Registers the new prop in both collections. Callers have already rejected null and
        /// duplicate keys.
        /// </summary>
        private Prop NewProp(object key, PropKind kind, bool pivoted)
        {
            var p = new Prop
            {
                Key = key,
                Kind = kind,
                Pivoted = pivoted,
                Body = (pivoted ? _pivotPool : _freePool).Acquire(),
                Age = 0f,
                Settled = false,
                Impacted = false,
                BlockerCount = 0,
                FollowGround = false,
            };
            // Clears any continuous mode left on a reused body by an earlier drop.
            p.Body.Rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            _live[key] = p;
            _order.Add(p);
            return p;
        }

        /// <summary>
        /// With connectedBody null, connectedAnchor is a world point. All three linear motions are
        /// locked and all three angular ones are free, giving a ball joint at worldPivot. Infinite
        /// break limits mean the joint never breaks. A body without a joint is left unconfigured.
        /// </summary>
        private static void ConfigurePivot(PhysActor b, Vector3 worldPivot)
        {
            var j = b.Joint;
            if (j == null) return;
            j.autoConfigureConnectedAnchor = false;
            j.connectedBody = null;
            j.anchor = Vector3.zero;
            j.connectedAnchor = worldPivot;
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
            j.projectionMode = JointProjectionMode.PositionAndRotation;
            j.projectionDistance = 0.02f;
            j.projectionAngle = 5f;
            j.breakForce = float.PositiveInfinity;
            j.breakTorque = float.PositiveInfinity;
        }

        /// <summary>
        /// int.MinValue means no seed was passed; the world seed is used then, or 0 without a
        /// GameRoot.
        /// </summary>
        private void PlacePad(Prop p, Vector3 near, int seed = int.MinValue)
        {
            if (seed == int.MinValue) seed = GameRoot.I != null ? GameRoot.I.WorldSeed : 0;
            if (p.Pad == null)
            {
                p.Pad = _padPool.Acquire();
                p.Pad.Box.center = Vector3.zero;
            }
            PhysGround.Plane(seed, near.x, near.z, out float h, out Vector3 n);
            var rot = Quaternion.FromToRotation(Vector3.up, n);
            // The box is PAD_THICK × 2 thick, so moving its centre PAD_THICK down along the ground
            // normal puts its top face at h + GroundOffset, tilted to match the slope.
            var c = new Vector3(near.x, h + p.GroundOffset, near.z) - n * PAD_THICK;
            p.Pad.Box.size = new Vector3(p.PadHalf * 2f, PAD_THICK * 2f, p.PadHalf * 2f);
            p.Pad.Tr.SetPositionAndRotation(c, rot);
            p.Pad.Rb.position = c;
            p.Pad.Rb.rotation = rot;
            p.PadAt = new Vector3(near.x, 0f, near.z);
        }

        /// <summary>
        /// Returns early when the body has no proxy mesh. It is driven by the global ProxyVisuals
        /// flag, and the mesh is centred at half the length, matching the box collider's centre.
        /// </summary>
        private static void SetProxyCylinder(PhysActor b, float length, float radius, Color color)
        {
            if (b.ProxyMf == null) return;
            bool on = PhysWorld.ProxyVisuals;
            b.ProxyMr.enabled = on;
            if (!on) return;
            b.ProxyMf.sharedMesh = PhysMeshes.Cylinder;
            b.ProxyTr.localPosition = new Vector3(0f, length * 0.5f, 0f);
            b.ProxyTr.localRotation = Quaternion.identity;
            b.ProxyTr.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f);
            ViewMaterials.SetColor(b.ProxyMr, color);
        }

        private static void SetProxyBox(PhysActor b, Vector3 center, float hx, float hy, float hz, Color color)
        {
            if (b.ProxyMf == null) return;
            bool on = PhysWorld.ProxyVisuals;
            b.ProxyMr.enabled = on;
            if (!on) return;
            b.ProxyMf.sharedMesh = PhysMeshes.Cube;
            b.ProxyTr.localPosition = center;
            b.ProxyTr.localRotation = Quaternion.identity;
            b.ProxyTr.localScale = new Vector3(hx * 2f, hy * 2f, hz * 2f);
            ViewMaterials.SetColor(b.ProxyMr, color);
        }

        /// <summary>
        /// Combines the key's hash with x and z quantised to 1/64 unit (x = 1.5 gives 96). Nearby
        /// spawns of one key within that step share a seed.
        /// </summary>
        private static Mulberry32 Rng2(object key, Vector3 pos)
        {
            uint h = unchecked((uint)(((((key != null ? key.GetHashCode() : 0) * 397) ^ Mathf.RoundToInt(pos.x * 64f)) * 397) ^ Mathf.RoundToInt(pos.z * 64f)));
            return Rng.Mulberry(h);
        }
    }
}
