/*
 * Runs the per-tick world updates for monsters, building-mounted weapons, crafting jobs and oil
 * drills. UpdateMonsters walks the monster list and sets _active to the nearest player before each
 * monster's update. For each monster it ticks timers, knockback and bleed, then goes through one
 * AI branch: eating, boss logic, summoning, charging, ranged casting, melee wind-up, approach or
 * wandering. After the loop it calls MonstersAttackSurvivors and sets _active back to null. The
 * other three methods read Base buildings: blueprints near the local player deal damage, queued
 * jobs advance, and drills on oil add crude_oil every 30 s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Walks the list from the end, so monsters appended during the loop, such as summons, are
        /// not updated until the next tick.
        /// </summary>
        private void UpdateMonsters(float dt)
        {
            for (int i = Monsters.Count - 1; i >= 0; i--)
            {
                var m = Monsters[i];
                // The target is chosen again for each monster, so in multiplayer each monster acts
                // on whichever player is nearest to it.
                _active = NearestPlayerTo(m.X, m.Y);
                var player = Player;                       // per-player monster target
                // This is a global flag on SimDefs, so it must be set before any MoveToward call
                // for this monster; only Bug, Rat and Scorpion set it true.
                SimDefs.NavUnderground = m.Kind == MonsterKind.Bug
                    || m.Kind == MonsterKind.Rat || m.Kind == MonsterKind.Scorpion;
                m.Px = m.X;
                m.Py = m.Y; // last-tick position for arc lerp
                if (m.AttackCd > 0f) m.AttackCd -= dt;
                if (m.HitFlash > 0f) m.HitFlash -= dt;
                if (m.CastLockT > 0f) m.CastLockT -= dt;
                // Decays at 6 per second, so a punch of 0.3 is gone after 0.05 s.
                if (m.HitPunch > 0f) m.HitPunch = Mathf.Max(0f, m.HitPunch - dt * 6f);   // recoil decays
                if (m.DownT > 0f) m.DownT = Mathf.Max(0f, m.DownT - dt);                 // sweep-knockdown squash recovers

                // Knockback velocity is applied and then damped by 0.8 each tick. A start of 4
                // falls below 0.05 after about 20 ticks and is then snapped to zero.
                if (m.Kbx != 0 || m.Kby != 0)
                {
                    m.X += m.Kbx * dt;
                    m.Y += m.Kby * dt;
                    m.Kbx *= 0.8f;
                    m.Kby *= 0.8f;
                    if (Mathf.Abs(m.Kbx) < 0.05f && Mathf.Abs(m.Kby) < 0.05f)
                    {
                        m.Kbx = 0f;
                        m.Kby = 0f;
                    }
                }
                // Hit stun skips bleed, AI and movement, but the timers and knockback above still
                // run.
                if (m.HitStun > 0f) { m.HitStun -= dt; continue; }
                // Acc collects elapsed time, and each full Iv of it deals Dmg once. With Iv 0.5
                // and dt 0.3 the first hit lands on the second tick, leaving Acc at 0.1.
                if (m.Bleed != null && m.Bleed.T > 0f)
                {
                    var b = m.Bleed;
                    b.T -= dt; b.Acc += dt;
                    if (b.Acc >= b.Iv)
                    {
                        b.Acc -= b.Iv;
                        m.Hp -= b.Dmg;
                        m.HitFlash = 0.1f;
                        SpawnFloat(m.X, m.Y, b.Dmg.ToString(), FloatKind.Skill, b.Color ?? 0xFF4D6A, b.Icon ?? "");   // hit number; e.g. burn 🔥
                        if (b.Icon == "fire") FireVfx(m.X, m.Y, 1.4f);        // burning → fire sparks
                        // A bleed kill ends this monster's tick at once.
                        if (m.Hp <= 0) { KillMonster(m, i); continue; }
                    }
                    // Cleared only after the damage check, so a tick that both expires the bleed
                    // and crosses Iv still deals its hit.
                    if (b.T <= 0) m.Bleed = null;
                }
                if (m.CorrodeT > 0f) m.CorrodeT -= dt;              // corrode decay
                // A stunned monster still bleeds and its corrode timer still counts down, but it
                // does not move or attack.
                if (m.Stun > 0f) { m.Stun -= dt; continue; }        // recovering from a Shock
                // A SlowMul of 0 means the default half speed.
                float slow = 1f; if (m.Slow > 0f) { m.Slow -= dt; slow = m.SlowMul != 0 ? m.SlowMul : 0.5f; }   // Cold
                if (m.BuffT > 0f) m.BuffT -= dt;
                // A BuffMul of 0 while the buff is active counts as 1. The buff scales both damage
                // and movement.
                float buff = m.BuffT > 0f ? (m.BuffMul != 0f ? m.BuffMul : 1f) : 1f;   // AtkBuff around a Lieutenant chief
                float atk = m.Atk * buff;
                // A dead target gets infinite distance, so no range or aggro test can pass.
                float pd = player.Dead ? float.PositiveInfinity : BaseDefs.Hyp(player.X - m.X, player.Y - m.Y);
                var wm = SimDefs.WEATHER_MODS[(int)Weather.Kind];
                float aggroR = m.AggroRadius * wm.AggroMul;
                // Scale>1 monsters are tougher but also slightly slower.
                float sizeMul = 1f / Mathf.Pow(m.Scale != 0 ? m.Scale : 1f, 0.5f);
                float moveMul = slow * wm.SpeedMul * buff * sizeMul;
                // Cap every monster's speed against the target's own, so a hurt
                // one can still be outrun.
                float moveCap = MonsterSpeedCap(player) / Mathf.Max(0.01f, m.Speed);
                if (moveMul > moveCap) moveMul = moveCap;
                // Aggro is gained inside the weather-scaled radius and kept after the target
                // leaves it. Only stealth or the leash below clears it.
                if (player.Stealthed) m.Aggro = false;
                else if (pd <= aggroR) m.Aggro = true;
                if (m.Aggro && BaseDefs.Hyp(m.X - m.Hx, m.Y - m.Hy) > 22f)
                    m.Aggro = false; // leash to spawn
                // When the monster is idle, more than 55 from its target and more than 40 from any
                // base (or there are no bases), AiTick cycles 0 to 3 and only 0 continues. The
                // timers above still run on every tick.
                if (!m.Aggro && pd > 55f)
                {
                    if (Base.Bases.Count == 0 || Base.DistToBase(m.X, m.Y) > 40f)
                    {
                        m.AiTick = (m.AiTick + 1) & 3;
                        if (m.AiTick != 0) continue;       // far from everyone: full AI rate only every 4th tick
                    }
                    // idle/roaming but a base stands near — keep the full AI rate
                }

                // Hurt eaters (below 70% HP) break off to eat unless they are aggroed
                // and within a few tiles of their attack range.
                if (Entities.MonsterEats(m.Kind) && m.Hp < m.MaxHp * 0.7f
                    && (!m.Aggro || pd > m.Range + 3f) && TryMonsterEat(m, dt)) continue;
                // Not currently eating → drop a stale EatT and fall through to normal behavior.
                if (m.EatT != 0)
                {
                    m.EatT = 0f;
                    m.EatId = null;
                }

                // When UpdateBoss returns true, this monster's tick ends. When it returns false,
                // the shared behavior below runs.
                if (m.BossType != null && UpdateBoss(m, dt, pd, moveMul)) continue;

                // Summoner caster — periodic minion spawn, at most 3 live summons
                if (Entities.IsSummoner(m.Kind) && m.Aggro)
                {
                    // A SummonCd of 0 means no cast has happened yet, which gives the 2 s first
                    // cast. The count below scans every monster for live summons tied to this Id.
                    if (m.SummonCd == 0f) m.SummonCd = 2f;   // first cast comes quickly after aggro
                    m.SummonCd -= dt;
                    int summons = 0;
                    for (int si = 0; si < Monsters.Count; si++)
                    {
                        var sm = Monsters[si]; if (sm.SummonerId == m.Id && sm.Hp > 0) summons++;
                    }
                    // Spawns are limited to 3 live summons per summoner and 80 monsters in total.
                    // The next cooldown is 4 to 7 s.
                    if (m.SummonCd <= 0f && summons < 3 && Monsters.Count < 80)
                    {
                        m.SummonCd = 4f + SimDefs.Random01() * 3f;
                        float a2 = SimDefs.Random01() * Mathf.PI * 2f;
                        // The summon appears 1.6 units away at a random angle, rounded to whole
                        // grid cells.
                        int mx = MathJs.RoundI(m.X + Mathf.Cos(a2) * 1.6f);
                        int my = MathJs.RoundI(m.Y + Mathf.Sin(a2) * 1.6f);
                        var mon = Entities.MakeMonster(mx, my, m.Tier, m.ChunkKey, MonsterKind.Skeleton, m.PackId);
                        mon.SummonerId = m.Id;
                        mon.Scale = 0.7f;
                        // Summons get half HP (rounded, with MaxHp set to match), 60% attack and
                        // 0.7 scale. They start aggroed and share the summoner's home, so the
                        // leash measures from the summoner's spawn.
                        mon.Hp = MathJs.Round(mon.MaxHp * 0.5f); mon.MaxHp = mon.Hp;
                        mon.Atk = mon.Atk * 0.6f;
                        mon.Aggro = true; mon.Hx = m.Hx; mon.Hy = m.Hy;
                        Monsters.Add(mon);
                        SpawnFloat(mx, my, "", FloatKind.Skill, 0xB06CFF, "");
                    }
                }

                // Boss charge — telegraph, then a fast lunge if the target stays put
                if (Entities.IsCharger(m.Kind) && m.Aggro)
                {
                    m.ChargeCd -= dt;
                    // A charge lasts 0.6 s at 3.5× speed. A hit during it deals 1.6× attack,
                    // knocks the player down and ends the charge early.
                    if (m.ChargeT > 0f)                              // mid-charge
                    {
                        m.ChargeT -= dt;
                        SimDefs.MoveToward(m, player.X, player.Y, m.Speed * 3.5f, dt);
                        if (pd <= m.Range && m.AttackCd <= 0f)
                        { HitPlayer(atk * 1.6f, SimDefs.MKindElement(m.Kind), m.X, m.Y, m); KnockdownPlayer(m.X, m.Y, 0.7f, false); m.AttackCd = m.AttackInterval; m.ChargeT = 0f; }
                        continue;
                    }
                    // A charge starts only when the target is farther than Range but closer than
                    // 10. The tick that starts it only telegraphs and skips movement, and the
                    // lunge begins next tick. The cooldown is 7 to 11 s.
                    if (m.ChargeCd <= 0f && pd < 10f && pd > m.Range)
                    { m.ChargeCd = 7f + SimDefs.Random01() * 4f; m.ChargeT = 0.6f; SpawnFloat(m.X, m.Y, "", FloatKind.Dmg, 0xFF8844, null); continue; }
                }

                if (m.Aggro && !player.Dead)
                {
                    // Damage is dealt directly by HitPlayer when the cast ends. The projectile is
                    // added aimed at the player's position at that moment.
                    if (m.Ranged)
                    {
                        bool magic = m.Kind == MonsterKind.OrcMage || m.Kind == MonsterKind.SkeletonShaman;
                        if (m.CastTimer > 0f)
                        {
                            // Wind-up: cancels if player backs out (range > Range+2)
                            if (pd > m.Range + 2)
                            {
                                m.CastTimer = 0f; m.CastMax = 0f;
                            }
                            else
                            {
                                m.CastTimer -= dt;
                                if (m.CastTimer <= 0f)
                                {
                                    m.CastTimer = 0f; m.CastMax = 0f;
                                    HitPlayer(atk, SimDefs.MKindElement(m.Kind), m.X, m.Y, m);
                                    Projectiles.Add(new Projectile { X0 = m.X, Y0 = m.Y, Tx = player.X, Ty = player.Y, Age = 0, Life = 0.18f, Kind = magic ? ProjKind.Bolt : ProjKind.Arrow, Foe = true });
                                    m.AttackCd = m.AttackInterval;
                                }
                            }
                        }
                        else
                        {
                            // The monster closes in when beyond Range and backs away when closer
                            // than 0.42 × Range. With Range 10 it retreats under 4.2. Barely
                            // moving while the attack is ready triggers a fence attack.
                            float kiteR = m.Range * 0.7f;
                            if (pd > m.Range) {
                                float ox = m.X, oy = m.Y; SimDefs.MoveToward(m, player.X, player.Y, m.Speed * moveMul, dt);
                                if (BaseDefs.Hyp(m.X - ox, m.Y - oy) < m.Speed * dt * .25f && m.AttackCd <= 0f) AttackBlockingFence(m, player.X, player.Y);
                            }
                            else if (pd < kiteR * 0.6f) SimDefs.MoveToward(m, m.X + (m.X - player.X), m.Y + (m.Y - player.Y), m.Speed * moveMul, dt);
                            // Magic casts wind up for 1 s and others for 0.5 s. The cast starts on
                            // the same tick as any movement above.
                            if (pd <= m.Range && m.AttackCd <= 0f && m.CastLockT <= 0f) { m.CastMax = magic ? 1f : 0.5f; m.CastTimer = m.CastMax; }   // aggro cast / sweep lockout
                        }
                    }
                    else if (pd <= m.Range || m.Windup > 0f)
                    {
                        // An active wind-up keeps this branch running even after the player leaves
                        // Range, and the swing still resolves when the timer ends.
                        if (m.Windup > 0f)
                        {
                            m.Windup -= dt;
                            if (m.Windup <= 0f)
                            {
                                m.Windup = 0f;
                                float tdist = BaseDefs.Hyp(m.X - player.X, m.Y - player.Y);
                                // Final facing gate: the target must still be within ~55° of where
                                // the monster was winding up toward. A player that slips to the
                                // side during the 0.42 s swing takes nothing — the swing whiffs.
                                bool facingOk = tdist < 0.1f;   // point-blank, no facing gate
                                // DeltaAngle wraps the difference, so 170° against -170° counts as
                                // 20°.
                                if (!facingOk) {
                                    float nowDeg = Mathf.Atan2(player.Y - m.Y, player.X - m.X) * Mathf.Rad2Deg;
                                    facingOk = Mathf.Abs(Mathf.DeltaAngle(m.WindupDir * Mathf.Rad2Deg, nowDeg)) <= SimDefs.MON_WINDUP_HALF_ANGLE;
                                }
                                // The cooldown restarts whether the swing connects or whiffs.
                                if (tdist <= m.Range + SimDefs.MELEE_WHIFF_TOLERANCE && facingOk)
                                {
                                    HitPlayer(atk, SimDefs.MKindElement(m.Kind), m.X, m.Y, m);
                                    m.AtkAnim = m.AtkAnim + 1;     // attack-flip a swing that connects
                                }
                                m.AttackCd = m.AttackInterval;
                            }
                        }
                        else if (m.AttackCd <= 0f)
                        {
                            m.Windup = 0.42f;   // 0.42 s
                            m.WindupMax = 0.42f;
                            m.WindupDir = Mathf.Atan2(player.Y - m.Y, player.X - m.X);
                        }
                    }
                    else
                    {
                        // Each monster aims for its own point around the player, at least 0.7 away
                        // or 90% of Range. The angle steps about 137.5° per Id, so neighbouring
                        // ids spread out around the player.
                        float ox = m.X, oy = m.Y;
                        float standoff = Mathf.Max(0.7f, m.Range * 0.9f);
                        float ang = m.Id * 2.3999631f;
                        float targetX = player.X + Mathf.Cos(ang) * standoff;
                        float targetY = player.Y + Mathf.Sin(ang) * standoff;
                        SimDefs.MoveToward(m, targetX, targetY, m.Speed * moveMul, dt);
                        if (BaseDefs.Hyp(m.X - ox, m.Y - oy) < m.Speed * dt * .25f && m.AttackCd <= 0f) AttackBlockingFence(m, player.X, player.Y);
                    }
                }
                else
                {
                    // Abort any in-flight telegraph once the monster has lost its target —
                    // otherwise a stale cast or swing would finish later.
                    if (m.CastTimer != 0) { m.CastTimer = 0f; m.CastMax = 0f; }
                    if (m.Windup != 0)    m.Windup = 0f;
                    // A new waypoint is picked when within 0.4 of the current one. It lies within
                    // ±5 of home on each axis, rounded, and the monster walks to it at half speed.
                    if (BaseDefs.Hyp(m.Wx - m.X, m.Wy - m.Y) < .4f)
                    {
                        m.Wx = MathJs.Round(m.Hx + (SimDefs.Random01() * 2 - 1) * 5f);
                        m.Wy = MathJs.Round(m.Hy + (SimDefs.Random01() * 2 - 1) * 5f);
                    }
                    SimDefs.MoveToward(m, m.Wx, m.Wy, m.Speed * 0.5f * moveMul, dt);
                }
            }

            // Called while _active still holds the last monster's target; _active is cleared only
            // after it.
            MonstersAttackSurvivors(dt);
            _active = null;
        }

        // Built blueprints near the local player act as weapons: motor groups sweep,
        // feeders turn them into turrets, lightning orbs shock.
        private void UpdateBuildingWeapons(float dt)
        {
            var bl = Base.Buildings;
            if (bl.Count == 0 || Monsters.Count == 0) return;
            float bpx = Player.X, bpy = Player.Y;
            // Each monster's MixerCd counts down once per call, no matter how many buildings there
            // are.
            for (int i = 0; i < Monsters.Count; i++) { var cm = Monsters[i]; if (cm.MixerCd > 0f) cm.MixerCd -= dt; }
            for (int bi = 0; bi < bl.Count; bi++)
            {
                var b = bl[bi];
                if (b.BlueprintId == null || !BaseDefs.IsBuilt(b)) continue;
                // Uses a square box of ±24 on each axis around Player, not a circle.
                if (Mathf.Abs(b.Gx - bpx) > 24f || Mathf.Abs(b.Gy - bpy) > 24f) continue;   // only weaponize structures the local player is actually near
                var bp = SkinRegistry.GetBlueprint(b.BlueprintId); if (bp == null) continue;
                if (bp.IsPartsBlueprint()) { UpdateBuildingWeaponsParts(b, bp, dt); continue; }
                if (bp.Motors == null || bp.Motors.Count == 0) continue;
                bool alchemy = false;
                // Any feeder voxel turns the whole building into a turret, which skips its motor
                // sweeps and its tesla.
                for (int v = 0; v < bp.Voxels.Count; v++) if (bp.Voxels[v].Mat == "feeder") { alchemy = true; break; }
                if (alchemy) { UpdateTurret(b, bp, dt); continue; }   // Item Feeder → turret
                // s is the world size of one voxel cell. half is the grid centre, 5.5 when Grid is
                // unset and defaults to 12.
                float s = VoxelScale.VoxelCellWorld(bp.Vscale), half = ((bp.Grid ?? 12) - 1) * 0.5f;
                // Facing is normalized to 0–3 even when negative, so -1 becomes 3, which is 270°.
                float th = (b.Facing % 4 + 4) % 4 * UnityEngine.Mathf.PI / 2f, cosF = UnityEngine.Mathf.Cos(th), sinF = Mathf.Sin(th);
                if (b.BombCd > 0f) b.BombCd -= dt;
                for (int mi = 0; mi < bp.Motors.Count; mi++)
                {
                    var mo = bp.Motors[mi];
                    float spd = mo.Speed;
                    if (Mathf.Abs(spd) < 0.05f) continue;
                    if (mo.Group == null || mo.Group.Count == 0) continue;
                    float reach = 0f, dmg = 0f, splash = 0f;
                    var gset = _cmbGset; gset.Clear();
                    // Cells are packed as x·100000 + y·100 + z, which stays unique while y and z
                    // are below 100. The shared set is cleared for each motor.
                    for (int g = 0; g < mo.Group.Count; g++) { var gc = mo.Group[g]; gset.Add((int)gc.x * 100000 + (int)gc.y * 100 + (int)gc.z); }
                    for (int g = 0; g < mo.Group.Count; g++)
                    {
                        var gc = mo.Group[g];
                        // Reach is the farthest group cell from the pivot in x and y only. Groups
                        // with a reach under 0.5 are skipped.
                        float d = BaseDefs.Hyp((gc.x - mo.Pivot.x) * s, (gc.y - mo.Pivot.y) * s);
                        if (d > reach) reach = d;
                    }
                    for (int v = 0; v < bp.Voxels.Count; v++)
                    {
                        var vx = bp.Voxels[v];
                        if (!gset.Contains(vx.X * 100000 + vx.Y * 100 + vx.Z)) continue;
                        // Atk is summed over the group's voxels. Bomb voxels also add AttrPow to
                        // splash, with null counting as 0.
                        dmg += FenleZo.Build.Materials.MatStatOf(vx.Mat).Atk;
                        if (vx.Mat == "bomb") splash += FenleZo.Build.Materials.MatStatOf(vx.Mat).AttrPow ?? 0;
                    }
                    if (reach < 0.5f) continue;
                    // The pivot is offset from the grid centre, rotated by facing and added to the
                    // building's position. At Facing 1, lx = 1 and ly = 0 give (Gx, Gy + 1).
                    float lx = (mo.Pivot.x - half) * s, ly = (mo.Pivot.y - half) * s;
                    float ex = b.Gx + (lx * cosF - ly * sinF), ey = b.Gy + (lx * sinF + ly * cosF);
                    MixerSweepHit(b, ex, ey, reach, spd, dmg, splash);   // mixer DoT on one group's reach
                }
                // Lightning orb → tesla shocker (chain zaps nearby monsters).
                float tz = 0f;
                // Orb power is summed over the whole blueprint. This code is only reached for
                // blueprints that have motors and are neither parts blueprints nor feeder turrets.
                for (int v = 0; v < bp.Voxels.Count; v++) { var vx = bp.Voxels[v]; if (vx.Mat == "lightning_orb") tz += FenleZo.Build.Materials.MatStatOf(vx.Mat).AttrPow ?? 0; }
                if (tz > 0f) StructTeslaTick(b, tz, dt);
            }
        }

        // Auto-craft: advances every built workstation (and the campfire) that has recipe jobs,
        // independently of whoever is standing near.
        private void TickProduction(float dt)
        {
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                // Runs for every built building with jobs, with no proximity check. The building's
                // Type selects the station.
                if (BaseDefs.IsBuilt(b) && b.Jobs != null && b.Jobs.Count > 0) Crafting.TickCraft(b, b.Type, dt);
            }
            for (int i = 0; i < Base.Bases.Count; i++)
            {
                var pb = Base.Bases[i];
                // Base jobs are always ticked as the campfire station.
                if (pb.Jobs != null && pb.Jobs.Count > 0) Crafting.TickCraft(pb, "campfire", dt);
            }
        }

        // Drill: every 30s parked on an oil deposit → +1 crude_oil into storage (or the pack).
        private void UpdateDrills(float dt, Dictionary<string, int> inv)
        {
            // All drills share one cooldown, so they all pay out on the same tick every 30 s.
            _drillCd -= dt;
            if (_drillCd > 0f) return;
            _drillCd = 30f;
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                if (b.Type != "drill" || !BaseDefs.IsBuilt(b)) continue;
                // A drill counts as on oil only when an Oil node's rounded position matches the
                // drill's rounded cell exactly.
                int gx = MathJs.RoundI(b.Gx), gy = MathJs.RoundI(b.Gy);
                bool onOil = false;
                for (int ni = 0; ni < Nodes.Count; ni++)
                {
                    var n = Nodes[ni];
                    if (n.Type == ResourceNodeType.Oil && MathJs.RoundI(n.X) == gx && MathJs.RoundI(n.Y) == gy) { onOil = true; break; }
                }
                if (!onOil) continue;
                // Output goes to shared storage when the base has any. Otherwise it goes to the
                // inv passed in.
                var sink = Base.HasStorage() ? Base.Storage : inv;  // with no chests the drill feed lands in your pack
                // A missing crude_oil entry starts from 0.
                sink["crude_oil"] = (sink.TryGetValue("crude_oil", out var q) ? q : 0) + 1;
                SpawnFloat(b.Gx, b.Gy, "+1", FloatKind.Buff, 0x4A4A4A, "");
            }
        }
    }
}
