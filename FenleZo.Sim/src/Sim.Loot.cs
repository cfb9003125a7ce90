/*
 * Turns monster deaths into scattered item drops and runs the combat side of buildings.
 * UpdateBuildingWeaponsParts inspects a blueprint's parts: a building with a linked motor either
 * becomes a turret, when it holds feeders, or sweeps foes around each spinning motor group, with
 * bomb parts adding splash and lightning orbs feeding a tesla. UpdateTurret derives the same aim
 * inputs from voxel blueprints, and both turret paths end in TurretAimAndFire. Player orders set
 * command, target and selection fields on Player, and Respawn restores the player at the nearest
 * base. Scratch lists such as _cmbSnap, _cmbGrp and _cmbTesla, plus the sort origin
 * _cmbSortX/_cmbSortY, are shared fields that are refilled right before the code that reads them.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using Unity.Mathematics;
using UnityEngine;
using static FenleZo.Sim.SimDefs;

namespace FenleZo.Sim
{
    // Death drops, building weapons (sweep/tesla/turret), respawn, player attack orders and target cycling.
    public partial class Sim
    {
        /// <summary>
        /// Rolls every drop for one dead monster and queues each item through SpawnLoot. The order
        /// of Random01 draws follows the order of the checks, and a draw is only taken when its
        /// condition is reached.
        /// </summary>
        private void DropLoot(Monster m)
        {
            // Rank bonus to the bone/hide count: Boss +3, Elite +1, Normal 0.
            int tierN = m.Rank == MonsterRank.Boss ? 3 : m.Rank == MonsterRank.Elite ? 1 : 0;
            // Floor(r*2) adds 0 or 1, so a Normal monster drops 1–2 bone/hide, an Elite 2–3 and a
            // Boss 4–5. For example, r=0.7 on a Boss gives 1+1+3 = 5.
            int bones = 1 + (int)Math.Floor(Random01() * 2) + tierN;
            for (int i = 0; i < bones; i++)
            {
                // Each bone/hide slot is a separate coin flip, so one batch can mix both items.
                SpawnLoot(m, Random01() < 0.5f ? "bone" : "hide");
            }
            // Elites and Bosses share the higher 0.85 fragment chance; only Normal rank uses 0.4.
            if (Random01() < (m.Rank == MonsterRank.Normal ? 0.4f : 0.85f))
            {
                SpawnLoot(m, "fragment");
            }
            // The Slime test comes first, so other kinds consume no random draw here.
            if (m.Kind == MonsterKind.Slime && Random01() < 0.45f)
            {
                SpawnLoot(m, "jelly");
            }

            // ── 마도서 소환 재료 — 마법 몬스터 처치 시 확률 드롭 ──
            if (m.Kind == MonsterKind.OrcMage || m.Kind == MonsterKind.SkeletonArcher
                || m.Kind == MonsterKind.SkeletonShaman)
            {
                // A single roll covers all three caster kinds; any rank above Normal gets 0.9.
                if (Random01() < (m.Rank == MonsterRank.Normal ? 0.5f : 0.9f))
                {
                    SpawnLoot(m, "magic_powder");
                }
            }

            // Each orb-dropping kind maps to exactly one orb item. Every other kind gets null,
            // which skips the orb roll below without drawing.
            string orbDrop = m.Kind == MonsterKind.OrcMage ? "fire_orb"
                             : m.Kind == MonsterKind.SkeletonArcher ? "lightning_orb"
                             : m.Kind == MonsterKind.SkeletonShaman ? "arcane_orb"
                             : m.Kind == MonsterKind.Troll ? "frost_orb" : null;
            if (orbDrop != null
                && Random01() < (m.Rank == MonsterRank.Normal ? 0.3f : 0.75f))
            {
                SpawnLoot(m, orbDrop);
            }

            // Independent of the kind-based orb above, so an elite OrcMage can drop two orbs.
            if (m.Rank == MonsterRank.Elite || m.Rank == MonsterRank.Boss)
            {
                if (Random01() < 0.6f)
                {
                    // Floor(r*4) picks one of the first four entries of CMB_ORB_POOL with equal
                    // odds.
                    SpawnLoot(m, CMB_ORB_POOL[(int)Math.Floor(Random01() * 4)]);
                }
            }

            if (m.Kind == MonsterKind.Troll)
            {
                // Trolls always drop a stone, on top of their normal bone/hide rolls.
                SpawnLoot(m, "stone");
                if (Random01() < 0.6f)
                {
                    SpawnLoot(m, "hide");
                }
            }
            // Elite and Boss extras are exclusive branches; each also sets CraftMsg, so the last
            // elite or boss killed decides the message.
            if (m.Rank == MonsterRank.Elite)
            {
                SpawnLoot(m, PickEssence());
                SpawnLoot(m, Random01() < 0.5f ? "iron_plate" : "stone_plate");
                if (Random01() < 0.35f)
                {
                    SpawnLoot(m, "crit_wedge");
                }
                if (Random01() < 0.25f)
                {
                    SpawnLoot(m, "shock_ampoule");
                }
                if (Random01() < 0.2f)
                {
                    SpawnLoot(m, "ricochet");
                }
                CraftMsg = "정예 처치! 정수·재료 드롭";
            }
            else if (m.Rank == MonsterRank.Boss)
            {
                // A Boss gets 2 or 3 essences, each picked independently, so duplicates are
                // possible.
                int n = 2 + (int)Math.Floor(Random01() * 2);
                for (int i = 0; i < n; i++)
                {
                    SpawnLoot(m, PickEssence());
                }
                // Two iron plates are guaranteed for a Boss, whereas an Elite gets one plate of
                // either kind.
                SpawnLoot(m, "iron_plate");
                SpawnLoot(m, "iron_plate");
                if (Random01() < 0.5f)
                {
                    SpawnLoot(m, "crit_wedge");
                }
                if (Random01() < 0.4f)
                {
                    SpawnLoot(m, "vampiric_oath");
                }
                if (Random01() < 0.5f)
                {
                    // Floor(r*3) picks one of the first three CMB_BOSS_LEGEND entries.
                    SpawnLoot(m, CMB_BOSS_LEGEND[(int)Math.Floor(Random01() * 3)]);
                }
                CraftMsg = "보스 처치! 정수·재료·전설 옵션 드롭";
            }

            // 스킬 조각 드롭 — 일반 2% · 정예 7% · 보스 13% · 소환사/오크 마법사 5%.
            float fragChance = m.Rank == MonsterRank.Boss ? 0.13f
                : m.Rank == MonsterRank.Elite ? 0.07f
                : Entities.IsSummoner(m.Kind) || m.Kind == MonsterKind.OrcMage ? 0.05f : 0.02f;
            // This check runs for every monster after all item drops. Only a successful roll calls
            // TryGrantSkillFragment.
            if (Random01() < fragChance)
            {
                TryGrantSkillFragment(m);
            }
        }

        /// <summary>
        /// Every drop starts at the monster's position with a random horizontal direction at speed
        /// 0.4 to 0.9, plus an upward Vz of 4.5 to 6.1, so a batch of drops
        /// scatters instead of stacking. NodeId -1 marks it as not tied to a node.
        /// </summary>
        private void SpawnLoot(Monster m, string item)
        {
            float ang = Random01() * (float)Math.PI * 2;
            float v = 0.4f + Random01() * 0.5f;
            Drops.Add(new Drop
            {
                X = m.X,
                Y = m.Y,
                Vx = MathF.Cos(ang) * v,
                Vy = MathF.Sin(ang) * v,
                Vz = 4.5f + Random01() * 1.6f,
                Z = 0,
                Item = item,
                NodeId = -1,
            });
        }

        /// <summary>
        /// Picks uniformly from the whole essence pool: Floor(r*Length) indexes 0..Length-1 for a
        /// draw below 1.
        /// </summary>
        private string PickEssence()
        {
            return CMB_ESSENCE_POOL[(int)Math.Floor(Random01() * CMB_ESSENCE_POOL.Length)];
        }

        // ═══════════════════════════════════════════════════════
        // 건설 시스템 — 회전 사이클론 스윕으로 주변 적 타격

        private void MixerSweepHit(Building b, float pwx, float pwy, float outerR, float speed,
                                   float groupAtk, float bombPow)
        {
            // The reach is compared squared to avoid a square root per monster. The 0.6 pads the
            // group's outer radius so bodies touching the edge still count.
            float reach2 = (outerR + 0.6f) * (outerR + 0.6f);
            // Faster spin hits harder up to a cap. Speed 3 gives 3/2+0.35 = 1.85, and the 2.5 cap
            // is reached at |speed| 4.3.
            float gain = MathF.Min(2.5f, MathF.Abs(speed) / 2f + 0.35f);
            // Example: groupAtk 10 at gain 1.85 gives (2+6)*1.85 = 14.8 before RollDamage; no hit
            // base drops below 2.
            float hitDmg = MathF.Max(2f, (2f + groupAtk * 0.6f) * gain);
            List<Monster> hits = _cmbSnap;
            hits.Clear();
            hits.AddRange(Monsters);  // queue safety
            for (int wi = 0; wi < hits.Count; wi++)
            {
                Monster w = hits[wi];
                // MixerCd gives each monster its own cooldown, so a fast sweep can't strike the
                // same monster every tick. Monsters killed earlier in this pass, including by
                // splash, are skipped through Hp.
                if (w.Hp <= 0 || w.MixerCd > 0) continue;
                float dx = w.X - pwx;
                float dy = w.Y - pwy;
                if (dx * dx + dy * dy > reach2) continue;
                FixedDamage r = RollDamage(hitDmg, w.Def, 0.15f, 1.6f);
                float dmg = r.Dmg;
                bool crit = r.Crit;
                w.Hp -= dmg;
                w.HitFlash = 0.12f;
                w.MixerCd = MIXER_HIT_CD;
                w.Aggro = true;
                float d = BaseDefs.Hyp(dx, dy);
                // A monster exactly on the pivot would divide by zero; with d forced to 1, dx and
                // dy are both 0, so the knockback is zero.
                if (d == 0) d = 1;
                // Knockback points away from the pivot, and crits push further.
                float kb = crit ? 5f : 3.5f;
                w.Kbx = dx / d * kb;
                w.Kby = dy / d * kb;
                w.HitStun = Math.Max(w.HitStun, 0.12f);
                SpawnHit(w.X, w.Y, w.Color ?? 0xff8a3c, crit ? 7 : 4);
                SpawnFloat(w.X, w.Y, dmg.ToString(), crit ? FloatKind.Crit : FloatKind.Dmg, crit ? 0xff5a3c : 0xffce6a);
                // KillMonster gets the monster's index in the live Monsters list, not in the
                // snapshot.
                if (w.Hp <= 0) KillMonster(w, Monsters.IndexOf(w));
                // 배터리 — 스윕 타격마다 발동, 가압 전력 필요
                if (bombPow > 0 && b.BombCd <= 0)
                {
                    b.BombCd = STRUCT_BOMB_CD;
                    // Splash equals the group's bomb power rounded, with a floor of 2. It skips
                    // RollDamage and defence entirely.
                    float splash = Math.Max(2f, Core.MathJs.Round(bombPow * 1.0f));
                    int fire = Materials.AttrDefs[AttrKind.Fire].Color;
                    // A second snapshot is taken because the outer loop is still walking _cmbSnap
                    // while splash kills change Monsters.
                    var bombAll = _cmbSnap2;
                    bombAll.Clear();
                    bombAll.AddRange(Monsters);
                    for (int oi = 0; oi < bombAll.Count; oi++)
                    {
                        Monster o = bombAll[oi];
                        if (o.Hp <= 0) continue;
                        // The blast centres on the monster just struck, not the pivot, and
                        // includes that monster if it is still alive.
                        if (BaseDefs.Hyp(o.X - w.X, o.Y - w.Y) > 1.9f) continue;
                        o.Hp -= splash;
                        o.HitFlash = 0.1f;
                        o.Aggro = true;
                        SpawnFloat(o.X, o.Y, splash.ToString(), FloatKind.Dmg, fire, "");
                        if (o.Hp <= 0) KillMonster(o, Monsters.IndexOf(o));
                    }
                    SpawnHit(w.X, w.Y, fire, 12);
                    VfxEvent fxHit = new VfxEvent { Name = "boom", X = w.X, Y = w.Y, Scale = 2f };
                    Events.Emit(ref fxHit);
                }
            }
        }

        /// <summary>
        /// Fires every TESLA_CD seconds while the building has power.
        /// </summary>
        private void StructTeslaTick(Building b, float teslaPow, float dt)
        {
            // Losing power clears the cooldown, so the first powered tick afterwards fires at once
            // because TeslaCd goes negative.
            if (!Base.ConsumerPowered(b)) { b.TeslaCd = 0; return; }
            b.TeslaCd -= dt;
            if (b.TeslaCd > 0) return;
            b.TeslaCd = TESLA_CD;
            int lightningCol = Materials.AttrDefs[AttrKind.Lightning].Color;
            var list = _cmbTesla;
            list.Clear();
            for (int mi = 0; mi < Monsters.Count; mi++)
            {
                Monster m = Monsters[mi];
                if (m.Hp > 0 && BaseDefs.Hyp(m.X - b.Gx, m.Y - b.Gy) <= TESLA_RANGE)
                {
                    list.Add(m);
                }
            }
            // Only the three nearest targets are struck.
            _cmbSortX = b.Gx;
            _cmbSortY = b.Gy;
            // The method-group delegate is created on first use and reused by later sorts.
            if (_cmbByDist == null) _cmbByDist = CmbByDist;
            list.Sort(_cmbByDist);
            if (list.Count > TESLA_MAX_TARGETS) list.RemoveRange(TESLA_MAX_TARGETS, list.Count - TESLA_MAX_TARGETS);
            for (int si = 0; si < list.Count; si++)
            {
                Monster q = list[si];
                // Each target takes the same damage, with teslaPow scaled by 1.5. For example,
                // teslaPow 5 gives 7.5 before rounding, and the result never drops below 2.
                float dmg = Math.Max(2f, Core.MathJs.Round(teslaPow * (96f / 64f)));
                q.Hp -= dmg;
                q.HitFlash = 0.12f;
                q.Aggro = true;
                // A short-lived Bolt projectile from the building to the target, lasting 0.12 s.
                Projectiles.Add(new Projectile { X0 = b.Gx, Y0 = b.Gy, Tx = q.X, Ty = q.Y, Age = 0f, Life = 0.12f, Kind = ProjKind.Bolt });
                SpawnFloat(q.X, q.Y, dmg.ToString(), FloatKind.Skill, lightningCol, "");
                SpawnHit(q.X, q.Y, q.Color ?? lightningCol, 5);
                VfxEvent fx = new VfxEvent { Name = "lightning", X = q.X, Y = q.Y, Scale = 1.4f };
                Events.Emit(ref fx);
                if (q.Hp <= 0) KillMonster(q, Monsters.IndexOf(q));
            }
        }

        /// <summary>
        /// Voxel-blueprint turret: uses the first motor that has a non-empty group, derives the
        /// pivot's world position and the group's resting direction, then hands off to
        /// TurretAimAndFire. A blueprint with no such motor does nothing.
        /// </summary>
        private void UpdateTurret(Building b, Blueprint bp, float dt)
        {
            // 첫 동력원(모터/엔진)·돌림판 그룹 찾기.
            Motor motor = null;
            for (int mi = 0; mi < bp.Motors.Count; mi++)
            {
                if (bp.Motors[mi].Group != null && bp.Motors[mi].Group.Count > 0) { motor = bp.Motors[mi]; break; }
            }
            if (motor == null) return;
            float cell = VoxelScale.VoxelCellWorld(bp.Vscale);
            // The blueprint is centred on the building. With the default grid of 12, half is 5.5,
            // so a pivot at x=8 sits 2.5 cells east of Gx.
            float half = ((bp.Grid ?? 12) - 1) / 2f;
            float pwx = b.Gx + (motor.Pivot.x - half) * cell;
            float pwy = b.Gy + (motor.Pivot.y - half) * cell;
            float cx = 0, cy = 0;
            for (int gi = 0; gi < motor.Group.Count; gi++) { cx += motor.Group[gi].x; cy += motor.Group[gi].y; }
            cx /= motor.Group.Count;
            cy /= motor.Group.Count;
            // fwd is the angle from the pivot to the group's centroid in grid space, and serves as
            // the turret's zero-aim direction.
            float fwd = MathF.Atan2(cy - motor.Pivot.y, cx - motor.Pivot.x);

            // 그룹 복셀 집합 + 공격 합산/급이기 카운트.
            var gset = _cmbGset;
            gset.Clear();
            for (int gi = 0; gi < motor.Group.Count; gi++)
            {
                float3 pt = motor.Group[gi];
                // Packs a voxel coordinate into one int, e.g. (3,4,5) gives 300405. Keys stay
                // distinct while y is below 1000 and z below 100.
                gset.Add((int)pt.x * 100000 + (int)pt.y * 100 + (int)pt.z);
            }
            float groupAtk = 0;
            int feeders = 0;
            for (int vi = 0; vi < bp.Voxels.Count; vi++)
            {
                Voxel v = bp.Voxels[vi];
                // Feeders are counted anywhere in the blueprint. Only voxels inside the motor
                // group add their material Atk.
                if (v.Mat == "feeder") feeders++;
                else if (gset.Contains(v.X * 100000 + v.Y * 100 + v.Z))
                    groupAtk += Materials.MatStatOf(v.Mat).Atk;
            }
            TurretAimAndFire(b, pwx, pwy, fwd, groupAtk, feeders, dt);
        }

        /// <summary>
        /// Shared by both turret paths. It turns b.Aim toward the nearest live monster and fires an
        /// arrow whenever TurretCd has run out.
        /// </summary>
        private void TurretAimAndFire(Building b, float pwx, float pwy, float fwd,
                                      float groupAtk, float feeders, float dt)
        {
            if (b.TurretCd > 0) b.TurretCd -= dt;
            Monster foe = null;
            // best starts at 9², so only monsters within 9 units of the pivot can be targeted.
            float best = 9 * 9;
            for (int mi = 0; mi < Monsters.Count; mi++)
            {
                Monster m = Monsters[mi];
                if (m.Hp <= 0) continue;
                float ddx = m.X - pwx;
                float ddy = m.Y - pwy;
                float dd = ddx * ddx + ddy * ddy;
                if (dd < best) { best = dd; foe = m; }
            }
            if (foe == null) return;
            float want = MathF.Atan2(foe.Y - pwy, foe.X - pwx);
            // The aim is stored relative to the group's resting direction fwd, not as a world
            // angle.
            float tgt = 1f * (want - fwd);                                  // gearRatio 1
            // A null Aim snaps straight to the target angle on the first tick.
            float cur = b.Aim ?? tgt;
            // The difference is wrapped into [-π, π] so the turret turns the short way round.
            float d = tgt - cur;
            while (d > MathF.PI) d -= MathF.PI * 2;
            while (d < -MathF.PI) d += MathF.PI * 2;
            // Turn rate is limited to 7 rad/s, e.g. at dt 0.1 the aim moves at most 0.7 rad per
            // tick.
            float maxStep = 7f * dt;
            b.Aim = cur + Math.Max(-maxStep, Math.Min(maxStep, d));
            // Firing does not wait for the aim to line up. The arrow is sent straight at the foe's
            // current position.
            if (b.TurretCd <= 0)
            {
                float dist = MathF.Sqrt(best);
                // Flight time is distance over arrow speed, clamped to
                // PROJ_LIFE_MIN..PROJ_LIFE_MAX. ScheduleHit gets the same life value.
                float life = MathF.Min(PROJ_LIFE_MAX, MathF.Max(PROJ_LIFE_MIN, dist / ARROW_FLY_SPEED));
                Projectiles.Add(new Projectile
                {
                    X0 = pwx,
                    Y0 = pwy,
                    Tx = foe.X,
                    Ty = foe.Y,
                    Age = 0f,
                    Life = life,
                    Kind = ProjKind.Arrow,
                    FlySpeed = ARROW_FLY_SPEED,
                });
                float dmg = Math.Max(3f, 3f + groupAtk * 0.9f);
                ScheduleHit(foe, dmg, life);
                foe.Aggro = true;
                // Each feeder beyond the first speeds up fire. 1 feeder gives 1 s, 5 feeders give
                // 1/2 = 0.5 s, and fractional counts below 1 also give 1 s.
                b.TurretCd = 1f / (1f + Math.Max(0f, feeders - 1) * 0.25f);
            }
        }

        // ── Parts: motor link groups sweep nearby foes (bomb parts add splash),
        //   lightning orbs power a tesla, and feeders turn the group into a turret.

        private static double PartVoxelUnits(Part pt) =>
            Parts.PartVolume(pt) * Parts.PARTS_GEAR_STAT_UNIT;

        /// <summary>
        /// Rotates a part's local lateral (x) and forward (z) offsets by cosF/sinF and adds the
        /// building origin. At Facing 0, the position is (Gx+x, Gy+z); at Facing π/2, it is (Gx+z,
        /// Gy−x).
        /// </summary>
        private static void PartWorldXY(Building b, in double3 p, float cosF, float sinF, out float wx, out float wy)
        {
            float px = (float)p.x; // lateral
            float pz = (float)p.z; // forward (building +Y)
            wx = b.Gx + (px * cosF + pz * sinF);
            wy = b.Gy + (-px * sinF + pz * cosF);
        }

        /// <summary>
        /// Fills the shared _cmbGrp with the motor part and every part reachable through motor
        /// links. The result is overwritten by the next call, so callers read it before collecting
        /// another group.
        /// </summary>
        private void CollectMotorGroup(Blueprint bp, Part motorPart)
        {
            var parts = bp.Parts;
            var gids = _cmbGrpIds;
            gids.Clear();
            var grp = _cmbGrp;
            grp.Clear();
            grp.Add(motorPart);
            if (motorPart.Id.HasValue) gids.Add(motorPart.Id.Value);
            // grp grows while iterating — breadth-first over motor links.
            for (int qi = 0; qi < grp.Count; qi++)
            {
                PartMotor pm = grp[qi].Motor;
                if (pm == null || pm.Links == null) continue;
                for (int li = 0; li < pm.Links.Count; li++)
                {
                    int nid = pm.Links[li];
                    // HashSet.Add returns false for an id already seen, which stops cycles and
                    // duplicates. Ids with no matching part are recorded but add nothing.
                    if (!gids.Add(nid)) continue;
                    for (int ni = 0; ni < parts.Count; ni++)
                    {
                        if (parts[ni].Id.HasValue && parts[ni].Id.Value == nid)
                        {
                            grp.Add(parts[ni]);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the farthest extent of any non-mount part from the pivot in the x/z plane,
        /// adding half of each part's size. Example: a part 2 units along x with size 1×1 gives rx
        /// 2.5, rz 0.5, d ≈ 2.55.
        /// </summary>
        private static float GroupSweepRadius(List<Part> grp, double pivotX, double pivotZ)
        {
            double outer = 0;
            for (int gi = 0; gi < grp.Count; gi++)
            {
                Part p = grp[gi];
                if (p.Mat == "mount") continue;
                double rx = Math.Abs(p.P.x - pivotX) + Math.Abs(p.S.x) * 0.5;
                double rz = Math.Abs(p.P.z - pivotZ) + Math.Abs(p.S.z) * 0.5;
                double d = Math.Sqrt(rx * rx + rz * rz);
                if (d > outer) outer = d;
            }
            return (float)outer;
        }

        /// <summary>
        /// Sums material Atk weighted by each part's volume units. Only "bomb" parts contribute
        /// AttrPow to bombPow, and mounts count for neither.
        /// </summary>
        private static void GroupPower(List<Part> grp, out float groupAtk, out float bombPow)
        {
            double atk = 0, bomb = 0;
            for (int gi = 0; gi < grp.Count; gi++)
            {
                Part p = grp[gi];
                if (p.Mat == "mount") continue;
                double u = PartVoxelUnits(p);
                MatStat ms = Materials.MatStatOf(p.Mat);
                atk += ms.Atk * u;
                if (p.Mat == "bomb") bomb += (ms.AttrPow ?? 0) * u;
            }
            groupAtk = (float)atk;
            bombPow = (float)bomb;
        }

        /// <summary>
        /// First pass: finds whether any motor has links, totals feeder units and totals lightning
        /// orb power. Without a linked motor, the building has no weapon at all.
        /// </summary>
        private void UpdateBuildingWeaponsParts(Building b, Blueprint bp, float dt)
        {
            var parts = bp.Parts;
            bool hasFeeder = false;
            bool hasPowerPart = false;
            double feedUnits = 0;
            double orbPow = 0;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part p = parts[pi];
                if (p.Motor != null && p.Motor.Links != null && p.Motor.Links.Count > 0) hasPowerPart = true;
                if (p.Mat == "feeder")
                {
                    hasFeeder = true;
                    feedUnits += PartVoxelUnits(p);
                }
                else if (p.Mat == "lightning_orb")
                {
                    orbPow += (Materials.MatStatOf(p.Mat).AttrPow ?? 0) * PartVoxelUnits(p);
                }
            }
            if (!hasPowerPart) return;
            // Feeders switch the whole building to turret mode and return early, so a turret never
            // sweeps or runs a tesla.
            if (hasFeeder)
            {
                UpdateTurretParts(b, bp, (float)feedUnits, dt);
                return;
            }
            float cosF = MathF.Cos(b.Facing);
            float sinF = MathF.Sin(b.Facing);
            // Ticked once here, before the sweeps, so the bomb cooldown advances once per update
            // however many motors there are.
            if (b.BombCd > 0) b.BombCd -= dt;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part p = parts[pi];
                PartMotor pm = p.Motor;
                if (pm == null || pm.Links == null || pm.Links.Count == 0) continue;
                float speed = (float)pm.Speed;
                // Near-stationary motors (|speed| below 0.05) neither collect a group nor sweep.
                if (MathF.Abs(speed) < 0.05f) continue;
                CollectMotorGroup(bp, p);
                var grp = _cmbGrp;
                float outer = GroupSweepRadius(grp, p.P.x, p.P.z);
                // Groups that reach less than 0.5 from the pivot are too small to sweep.
                if (outer < 0.5f) continue;
                GroupPower(grp, out float groupAtk, out float bombPow);
                PartWorldXY(b, p.P, cosF, sinF, out float pwx, out float pwy);
                MixerSweepHit(b, pwx, pwy, outer, speed, groupAtk, bombPow);
            }
            // The tesla runs after all sweeps and only when lightning orbs are present. It still
            // needs a linked motor to get this far.
            if (orbPow > 0)
            {
                StructTeslaTick(b, (float)orbPow, dt);
            }
        }

        /// <summary>
        /// Parts-based turret: uses the first linked motor as the pivot and the centroid of its
        /// group, excluding the motor itself and mounts, as the resting direction.
        /// </summary>
        private void UpdateTurretParts(Building b, Blueprint bp, float feedUnits, float dt)
        {
            var parts = bp.Parts;
            Part motorPart = null;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                PartMotor pm = parts[pi].Motor;
                if (pm != null && pm.Links != null && pm.Links.Count > 0) { motorPart = parts[pi]; break; }
            }
            if (motorPart == null) return;
            CollectMotorGroup(bp, motorPart);
            var grp = _cmbGrp;
            float cosF = MathF.Cos(b.Facing);
            float sinF = MathF.Sin(b.Facing);
            PartWorldXY(b, motorPart.P, cosF, sinF, out float pwx, out float pwy);
            double sx = 0, sz = 0;
            int count = 0;
            for (int gi = 0; gi < grp.Count; gi++)
            {
                Part p = grp[gi];
                if (p == motorPart || p.Mat == "mount") continue;
                sx += p.P.x;
                sz += p.P.z;
                count++;
            }
            float T = 0;
            if (count > 0)
            {
                sx /= count;
                sz /= count;
                // T is the centroid direction minus the building's Facing. With no other parts in
                // the group, it stays 0.
                T = 1f * (MathF.Atan2((float)(sz - motorPart.P.z), (float)(sx - motorPart.P.x)) - b.Facing);
            }
            GroupPower(grp, out float groupAtk, out _);
            // Feeder units are capped at 8, so the shortest fire interval is 1/(1+7*0.25) ≈ 0.36
            // s.
            float feeders = MathF.Min(8f, feedUnits);
            TurretAimAndFire(b, pwx, pwy, T, groupAtk, feeders, dt);
        }

        // ═══════════════════════════════════════════════════════
        // 타겟 순환(탭 단일 타겟)

        private int CmbByDist(Monster a, Monster b)
        {
            // Orders by straight-line distance from (_cmbSortX, _cmbSortY), nearest first, which
            // the caller sets before sorting.
            float da = BaseDefs.Hyp(a.X - _cmbSortX, a.Y - _cmbSortY);
            float db = BaseDefs.Hyp(b.X - _cmbSortX, b.Y - _cmbSortY);
            if (da < db) return -1;
            if (da > db) return 1;
            return 0;
        }

        private int CmbByProj(Monster a, Monster b)
        {
            // Orders by signed distance along the direction (_cmbLineUx, _cmbLineUy) from the sort
            // origin. For example, with the line along +x, a monster 3 units behind the origin
            // sorts before one 2 units ahead.
            float pa = (a.X - _cmbSortX) * _cmbLineUx + (a.Y - _cmbSortY) * _cmbLineUy;
            float pb = (b.X - _cmbSortX) * _cmbLineUx + (b.Y - _cmbSortY) * _cmbLineUy;
            if (pa < pb) return -1;
            if (pa > pb) return 1;
            return 0;
        }

        /// <summary>
        /// Entries hold a wall-clock expiry in Unix milliseconds. An expired entry is removed when
        /// it is next looked up and reports false.
        /// </summary>
        private bool IsUnreachMon(int id)
        {
            if (!_unreachMonsters.TryGetValue(id, out long until)) return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now >= until) _unreachMonsters.Remove(id);
            return now < until;
        }

        /// <summary>
        /// Moves the player to the nearest base's spawn point and resets position, movement, dash,
        /// health and death state.
        /// </summary>
        private void Respawn()
        {
            Character p = Player;
            Base spawn = Base.NearestBase(p.X, p.Y);
            Vec2 sp = BaseSpawnPoint(spawn);
            p.X = sp.X;
            p.Y = sp.Y;
            // Px/Py are set to the new position as well, so no movement is carried over from the
            // death spot.
            p.Px = p.X;
            p.Py = p.Y;
            p.StepX = p.StepY = null;
            p.Underground = false;
            p.CaveCd = 0;
            p.Dash = null;
            p.Hp = p.MaxHp;
            p.Dead = false;
            p.AttackCd = 0;
            p.UndyingReady = true;
            p.NemesisStacks = 0;
            LogAction("", Base.Bases.Count > 0 ? spawn.Name + " 거점에서 부활" : "출발지에서 부활");
            p.WeakenTimer = 60;
            p.InvulnTimer = 5.0f;
            // Every monster drops aggro and waits at least 1 s before attacking, giving the player
            // room to recover.
            for (int mi = 0; mi < Monsters.Count; mi++)
            {
                Monster m = Monsters[mi];
                m.Aggro = false;
                m.AttackCd = Math.Max(m.AttackCd, 1.0f);
            }
            Notice = "부활 — 5초간 무적!";
            // Survival stats are only raised to a minimum, never lowered if already higher.
            p.Hunger = Math.Max(p.Hunger, 40f);
            p.Warmth = Math.Max(p.Warmth, 60);
            p.Thirst = Math.Max(p.Thirst, 40f);
        }

        /// <summary>
        /// Ignored while dead. Replaces any queued commands and stores a rounded destination.
        /// </summary>
        public void OrderAttackMove(float x, float y)
        {
            Character p = Player;
            if (p.Dead) return;
            p.Cmd = CmdType.AttackMove;
            p.CmdX = Core.MathJs.Round(x);
            p.CmdY = Core.MathJs.Round(y);
            p.StepX = p.StepY = null;
            ClearCmdQueue();
            // MovePath holds a tile path from the player's rounded position to the target, with
            // age 0 and life 3.
            MovePath = new MovePath { Tiles = ComputeTilePath(Core.MathJs.RoundI(p.X), Core.MathJs.RoundI(p.Y), (int)p.CmdX, (int)p.CmdY), Age = 0f, Life = 3f };
        }

        // ⑥ Plain right-click on a monster: approach it and attack continuously until dead.
        public void OrderAttackMonster(int monsterId)
        {
            Character p = Player;
            // Needs a weapon and a living monster with this id; otherwise the current command is
            // left unchanged.
            if (p.Dead || !p.HasWeapon) return;
            Monster tgt = null;
            for (int i = 0; i < Monsters.Count; i++)
            {
                if (Monsters[i].Id == monsterId) { tgt = Monsters[i]; break; }
            }
            if (tgt == null || tgt.Hp <= 0) return;
            p.Cmd = CmdType.AttackMon;
            p.CmdMonsterId = monsterId;
            p.StepX = p.StepY = null;
        }

        /// <summary>
        /// Null clears the target and any monster selection. An unknown or dead id clears the
        /// target and sets Selected to null whatever its kind.
        /// </summary>
        public void SetPlayerTarget(int? monsterId)
        {
            Character p = Player;
            if (monsterId == null)
            {
                p.TargetId = null;
                if (Selected != null && Selected.Kind == SelKind.Monster) Selected = null;
                return;
            }
            Monster tgt = null;
            for (int i = 0; i < Monsters.Count; i++)
            {
                if (Monsters[i].Id == monsterId.Value && Monsters[i].Hp > 0) { tgt = Monsters[i]; break; }
            }
            p.TargetId = tgt != null ? monsterId : null;
            // Choosing a monster target drops any siege rival.
            if (tgt != null) p.SiegeRivalId = null;
            Selected = tgt != null ? new SelectedTarget { Kind = SelKind.Monster, Id = monsterId.Value } : null;
        }

        /// <summary>
        /// Advances to the next live monster within max(Sight, 14), ordered nearest first, and
        /// wraps at the end.
        /// </summary>
        public void CyclePlayerTarget()
        {
            Character p = Player;
            var cands = _cmbCands;
            cands.Clear();
            float maxRange = Math.Max(p.Sight, 14f);
            for (int i = 0; i < Monsters.Count; i++)
            {
                Monster m = Monsters[i];
                if (m.Hp <= 0) continue;
                if (BaseDefs.Hyp(m.X - p.X, m.Y - p.Y) > maxRange) continue;
                cands.Add(m);
            }
            _cmbSortX = p.X;
            _cmbSortY = p.Y;
            if (_cmbByDist == null) _cmbByDist = CmbByDist;
            cands.Sort(_cmbByDist);
            if (cands.Count == 0)
            {
                p.TargetId = null;
                if (Selected != null && Selected.Kind == SelKind.Monster) Selected = null;
                return;
            }
            // If the current target is not among the candidates, cur stays −1, so the next pick is
            // the nearest.
            int cur = -1;
            for (int i = 0; i < cands.Count; i++)
            {
                if (p.TargetId.HasValue && cands[i].Id == p.TargetId.Value) { cur = i; break; }
            }
            // Example: with 3 candidates and the current target at index 2, next is (2+1)%3 = 0.
            int next = (cur + 1) % cands.Count;
            p.TargetId = cands[next].Id;
            Selected = new SelectedTarget { Kind = SelKind.Monster, Id = p.TargetId.Value };
        }
    }
}
