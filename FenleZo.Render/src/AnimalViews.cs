/*
 * Keeps one view per simulated animal that lies inside the cull radius. The view is a kit rig
 * tinted to the animal's coat, or a coloured capsule when there is no kit, no catalog, or the
 * animal is an egg. Each Sync reads sim.Animals and interpolates each animal's position between
 * its previous and current tick. It rebuilds a view whenever the kit key changes, then poses and
 * animates it more fully the closer it is to the cull centre. Views of animals not reached this
 * call go back to their pools, and those still in range dissolve.
 */
using System.Collections.Generic;
using FenleZo.Net;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
    public sealed class AnimalViews
    {
        // === 캡슐 폴백 치수 ===
        private const float RADIUS_WORLD = 0.2f;
        private const float HEIGHT_WORLD = 0.9f;

        /// <summary>
        /// Spawn fills either Rig or the Capsule/CapsuleR pair. Key records the kit requested, so
        /// Sync can tell when a stage change needs a different look. Anim is passed by ref to the
        /// behaviour driver, so its timing survives between frames.
        /// </summary>
        private sealed class Entry
        {
            public CharRig Rig;
            public GameObject Capsule;
            public Renderer CapsuleR;
            public string Key;                           // 킷 키(종/성별), 알이면 null
            public AnimalAnimState Anim;                 // 킷 드라이버 타이밍
        }

        private readonly CharPool _chars;
        private readonly ViewPool _capsules;
        /// <summary>
        /// Keyed by the Animal instance itself, so a view follows its animal object and not a list
        /// index.
        /// </summary>
        private readonly Dictionary<Animal, Entry> _live = new Dictionary<Animal, Entry>();
        /// <summary>
        /// _seen and _stale are cleared and refilled on every Sync and are reused across calls.
        /// _stale exists because _live cannot be changed while it is being enumerated.
        /// </summary>
        private readonly HashSet<Animal> _seen = new HashSet<Animal>();
        private readonly List<Animal> _stale = new List<Animal>();

        public AnimalViews(Transform parent)
        {
            _chars = new CharPool(parent);
            Material mat = ViewMaterials.GetShared("animal_capsule");
            _capsules = new ViewPool(parent, () =>
                ViewPrimitives.Create(PrimitiveType.Capsule, "AnimalView", mat));
        }

        /// 킷 리그의 게임오브젝트 — 리그가 없으면(캡슐 폴백 포함) null.
        public GameObject RigGo(Animal a) =>
            a != null && _live.TryGetValue(a, out var e) && e.Rig != null ? e.Rig.Go : null;

        /// 킷이 있으면 리그 + 코트 틴트, 없으면 캡슐 폴백.
        public void Sync(Sim.Sim sim, float alpha, int seed, Vector2 cullCenterTile, float viewR)
        {
            // All three radii come back squared and are compared with squared tile distances, so
            // no square root is taken per animal.
            float r2 = ViewCulling.CullR2(viewR);
            float shadowR2 = ViewCulling.ShadowR2(viewR);
            float freezeR2 = ViewCulling.AnimalFreezeR2(viewR);
            float dt = Time.deltaTime;
            float hour = sim.Time.Hour;
            _seen.Clear();
            List<Animal> list = sim.Animals;
            for (int i = 0; i < list.Count; i++)
            {
                Animal a = list[i];
                // alpha blends the previous tick position (Px, Py) toward the current one (X, Y).
                // At alpha 0.5 an animal moving from x 10 to 11 is drawn at 10.5.
                float wx = Mathf.Lerp(a.Px, a.X, alpha);
                float wy = Mathf.Lerp(a.Py, a.Y, alpha);
                float ddx = wx - cullCenterTile.x;
                float ddy = wy - cullCenterTile.y;
                float d2 = ddx * ddx + ddy * ddy;
                // Culled animals are left out of _seen, so the stale pass below releases their
                // views.
                if (d2 > r2) continue;
                _seen.Add(a);

                // 알은 캡슐, 암탉(hen)의 새끼는 병아리 킷을 입는다.
                string key = a.Stage == AnimalStage.Egg ? null : CharMap.AnimalKey(a.Species, a.Sex);
                bool chick = key == "hen" && a.Stage == AnimalStage.Child;
                if (chick) key = "chick";
                // When the animal is not yet in _live, e is null and only Spawn runs. An existing
                // entry is replaced whenever its key differs, for example when an egg becomes a
                // hen chick or a chick grows into a hen.
                if (!_live.TryGetValue(a, out Entry e) || e.Key != key)
                {
                    if (e != null) ReleaseEntry(e);
                    e = Spawn(key);
                    _live[a] = e;
                }
                AnimalDef def = Animals.ANIMAL_DEFS[a.Species];
                // Eggs are drawn at 0.35 of adult size and children at 0.55.
                float growFrac = a.Stage == AnimalStage.Adult ? 1f
                    : a.Stage == AnimalStage.Child ? 0.55f : 0.35f;
                double groundH = WorldGen.RenderHeightAt(seed, wx, wy);
                Vector3 basePos = RenderConst.TileToWorld(wx, wy, (float)groundH);
                if (e.Rig != null)
                {
                    // 병아리는 성체 축척이 아니라 킷 원래 스케일로 둔다.
                    float s = chick ? e.Rig.BaseScale : e.Rig.BaseScale * growFrac;
                    e.Rig.Tr.localScale = new Vector3(s, s, s);
                    Quaternion flat = RenderConst.FacingToRot(a.Facing);
                    // Only animals inside the freeze radius tilt to the terrain normal. Farther
                    // ones keep the flat facing rotation.
                    Quaternion rot = d2 <= freezeR2 ? e.Rig.SlopeRot(CharTerrain.Normal(seed, wx, wy, 0.55f), flat) : flat;
                    e.Rig.Tr.SetPositionAndRotation(basePos, rot);
                    e.Rig.SetTint(CharMap.CoatTint(a.Species, a.Coat));
                    e.Rig.SetShadow(d2 <= shadowR2);
                    bool light = d2 <= freezeR2;
                    e.Rig.SetAnimEnabled(light);
                    if (light)
                    {
                        // Speed is the distance moved in one tick times the tick rate, giving
                        // distance per second. With a tick rate of 20, a 0.05-tile step gives 1
                        // tile per second.
                        float speed = Mathf.Sqrt((a.X - a.Px) * (a.X - a.Px) + (a.Y - a.Py) * (a.Y - a.Py)) * FixedLoop.TICK_HZ;
                        AnimalBehaviorAnim.Drive(e.Rig, a, def, ref e.Anim, speed, hour);
                        e.Rig.DriveLoco(speed, 0f, 0f, dt);
                    }
                }
                else
                {
                    // The size is floored at RADIUS_WORLD. An egg of a species with Size 0.4 gives
                    // 0.14, which is raised to 0.2.
                    float scale = Mathf.Max(RADIUS_WORLD, def.Size * growFrac);
                    // Unity's capsule primitive is 1 wide and 2 tall. With these factors it
                    // becomes 0.4·scale wide and 0.9·scale tall.
                    e.Capsule.transform.localScale = new Vector3(0.4f * scale, 0.45f * scale, 0.4f * scale);
                    Vector3 cpos = basePos;
                    // Lifting by half the scaled height puts the bottom of the capsule on the
                    // ground.
                    cpos.y += 0.45f * scale;
                    // Outside the freeze radius the capsule keeps whatever rotation it already
                    // had.
                    Quaternion crot = d2 <= freezeR2 ? RenderConst.FacingToRot(a.Facing) : e.Capsule.transform.rotation;
                    e.Capsule.transform.SetPositionAndRotation(cpos, crot);
                    e.CapsuleR.shadowCastingMode = d2 > shadowR2 ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    bool young = a.Stage == AnimalStage.Child || a.Stage == AnimalStage.Egg;
                    ViewMaterials.SetColor(e.CapsuleR, ViewMaterials.FromHex(young ? def.BabyColor : def.Color));
                }
            }
            _stale.Clear();
            foreach (KeyValuePair<Animal, Entry> kv in _live)
                if (!_seen.Contains(kv.Key)) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                Animal a = _stale[i];
                float ddx = a.X - cullCenterTile.x;
                float ddy = a.Y - cullCenterTile.y;
                // The test uses the current position and not the interpolated one. A view whose
                // animal is still within range, which usually means it left sim.Animals,
                // dissolves. A view whose animal went out of range is released at once.
                ReleaseEntry(_live[a], ddx * ddx + ddy * ddy <= r2);
                _live.Remove(a);
            }
        }

        // 킷이 없거나 얻지 못하면 캡슐 폴백으로 떨어진다.
        private Entry Spawn(string key)
        {
            Entry e = new Entry { Key = key };
            ArtCatalog cat = ArtCatalog.Instance;
            if (key != null && cat != null && cat.TryGetAnimal(key, out ArtCatalog.CharEntry ce))
                e.Rig = _chars.Acquire(key, ce);
            if (e.Rig == null)
            {
                e.Capsule = _capsules.Acquire();
                e.CapsuleR = e.Capsule.GetComponent<Renderer>();
            }
            return e;
        }

        /// <summary>
        /// Returns the rig or capsule to its owning pool and nulls the fields, so a released entry
        /// holds no pooled object. With dissolve set, DissolveFx takes the pooled object and the
        /// pool to hand it back to.
        /// </summary>
        private void ReleaseEntry(Entry e, bool dissolve = false)
        {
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
        }
    }
}
