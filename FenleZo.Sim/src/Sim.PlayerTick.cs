/*
 * Runs one simulation frame for the active player and the helpers that frame calls: spawning oil
 * and tree nodes, smoke, leaf and shard effects, floating texts, and resolving a player hit on a
 * monster. UpdatePlayerTick first counts down timers, then returns early for each blocking state
 * in turn (dead, recalling, fishing, leaving a cave, downed), and only after those does it run
 * survival, skills, AI and auto-attack. ApplyMonsterDamage takes one hit through damage roll,
 * shield, summoner share, lifesteal, execution, stun, feedback events, growth, and finally kill or
 * weapon-skill proc. The effect helpers add to shared lists (Feathers, Particles, FloatTexts) and
 * check a size cap before adding. Trails and hazards read the same player, worker and animal state
 * each tick.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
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
        /// For every base with no oil node within 12 tiles, tries to place exactly one. Squared
        /// distance is compared with 144 to avoid a square root; a node offset by (8, 9) gives 64 +
        /// 81 = 145 and does not count.
        /// </summary>
        private void EnsureBaseOil()
        {
            for (int bi = 0; bi < Base.Bases.Count; bi++)
            {
                Base b = Base.Bases[bi];
                bool has = false;
                for (int k = 0; k < Nodes.Count; k++)
                { ResourceNode n = Nodes[k]; if (n.Type == ResourceNodeType.Oil && (n.X - b.X) * (n.X - b.X) + (n.Y - b.Y) * (n.Y - b.Y) <= 12 * 12) { has = true; break; } }
                if (has) continue;
                // The seed comes only from the world seed and the base's rounded position, so the
                // same base in the same world gets the same candidate spots whatever order bases
                // are processed in.
                _baseOilSeed = (uint)(WorldSeed ^ (MathJs.RoundI(b.X) * 73856093) ^ (MathJs.RoundI(b.Y) * 19349663));
                int spawned = 0, tries = 0;
                // Stops after the first successful placement or after 80 attempts. The
                // post-increment lets tries values 0 through 79 pass, so a base can end up with no
                // oil.
                while (spawned < 1 && tries++ < 80)
                {
                    // Picks a random heading on the full circle and a distance of 4 to 10 tiles; a
                    // draw of 0.5 gives 7 tiles.
                    double ang = BaseOilRnd() * Math.PI * 2, dist = 4 + BaseOilRnd() * 6;
                    int tx = MathJs.RoundI(b.X + Math.Cos(ang) * dist), ty = MathJs.RoundI(b.Y + Math.Sin(ang) * dist);
                    // A rejected Cave2 tile still uses up one of the 80 tries.
                    if (SimDefs.CachedBiomeAt(WorldSeed, tx, ty) == BiomeType.Cave2) continue;
                    bool clash = false;
                    // Compares rounded node positions so a tile that already holds any node is not
                    // reused.
                    for (int k2 = 0; k2 < Nodes.Count; k2++) { ResourceNode n = Nodes[k2]; if (MathJs.RoundI(n.X) == tx && MathJs.RoundI(n.Y) == ty) { clash = true; break; } }
                    if (clash) continue;
                    Nodes.Add(new ResourceNode { Id = _nextNodeId++, X = tx, Y = ty, Px = tx, Py = ty, Type = ResourceNodeType.Oil, Tier = 0, Hp = 9999, MaxHp = 9999, Shake = 0, Popped = 0, ChunkKey = "base" });
                    spawned++;
                }
                // NodeVersion rises only when this base actually received a node.
                if (spawned != 0) NodeVersion++;
            }
        }
        private void SpawnSmoke(float x, float y, float scale)
        {
            // The check is "more than 200", so at exactly 200 one more smoke puff is still added.
            if (Feathers.Count > 200) return;
            // Smoke is a Feather flagged Smoke that starts at height scale with ±0.1 jitter, rises
            // at 0.8 to 1.3, and lives 1.4 to 2.2 seconds.
            Feathers.Add(new Feather
            {
                X = x + (SimDefs.Random01() * 0.2f - 0.1f), Y = y + (SimDefs.Random01() * 0.2f - 0.1f),
                Z = scale, Vx = SimDefs.Random01() * 0.2f - 0.1f, Vy = SimDefs.Random01() * 0.2f - 0.1f,
                Vz = 0.8f + SimDefs.Random01() * 0.5f, Rot = SimDefs.Random01() * Mathf.PI * 2, Vr = (SimDefs.Random01() * 2 - 1) * 0.5f,
                Sway = SimDefs.Random01() * Mathf.PI * 2, Age = 0, Life = 1.4f + SimDefs.Random01() * 0.8f, Color = 0x26262B, Smoke = true,
            });
        }
        /// <summary>
        /// Plants a tier-0 tree unless a node sits on exactly the same float coordinates, the
        /// rounded tile is blocked, or a base shares the exact position.
        /// </summary>
        private void SpawnTree(float x, float y, bool fruit)
        {
            for (int i = 0; i < Nodes.Count; i++) { ResourceNode n = Nodes[i]; if (n.X == x && n.Y == y) return; }
            if (Base.IsBlocked(MathJs.RoundI(x), MathJs.RoundI(y))) return;
            for (int b = 0; b < Base.Bases.Count; b++) { Base bs = Base.Bases[b]; if (bs.X == x && bs.Y == y) return; }
            // Hp and MaxHp both start at the tier-0 tree maximum, so a planted tree begins at full
            // health.
            float mw = SimDefs.NodeMaxHp(ResourceNodeType.Tree, 0);
            var tree = new ResourceNode
            {
                Id = _nextNodeId++, X = x, Y = y, Px = x, Py = y, Type = ResourceNodeType.Tree,
                Tier = 0, Hp = mw, MaxHp = mw, Shake = 0, Popped = 0, ChunkKey = "planted",
            };
            if (fruit)
            {
                string[] kinds = FruitKindsFor(SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(x), MathJs.RoundI(y)));
                // Chooses the fruit kind from the position. For x = 2, y = 3 and three kinds, 14 +
                // 39 = 53 and 53 mod 3 = 2 gives kinds[2]. Non-integer coordinates make ph
                // fractional, and an empty kinds array makes it NaN; in both cases the equality
                // fails and FruitKind is null.
                float ph = Mathf.Abs(x * 7 + y * 13) % kinds.Length;
                tree.FruitKind = ph == Mathf.Floor(ph) ? kinds[(int)ph] : null;
                // A fruit tree starts holding 2 fruit, stamped with the current fractional day.
                tree.Fruit = 2; tree.FruitDay = Time.DayFloat;
            }
            Nodes.Add(tree);
            NodeVersion++;
            SpawnFloat(x, y, fruit ? "" : "", FloatKind.Buff, 0x6FE08A);
        }
        private void SpawnLeaves(float x, float y, int n)
        {
            // The cap is checked once before the loop, so a call made at 150 still adds all n
            // leaves.
            if (Feathers.Count > 150) return;
            for (int i = 0; i < n; i++)
            {
                // A random heading and a speed of 0.3 to 0.9, halved below for horizontal drift.
                float a = SimDefs.Random01() * Mathf.PI * 2, s = 0.3f + SimDefs.Random01() * 0.6f;
                Feathers.Add(new Feather
                {
                    X = x + (SimDefs.Random01() * 0.6f - 0.3f), Y = y + (SimDefs.Random01() * 0.6f - 0.3f),
                    Z = 1.6f + SimDefs.Random01() * 1.1f,
                    Vx = Mathf.Cos(a) * s * 0.5f, Vy = Mathf.Sin(a) * s * 0.5f,
                    Vz = 0.4f + SimDefs.Random01() * 1.2f, Rot = SimDefs.Random01() * Mathf.PI * 2,
                    Vr = (SimDefs.Random01() * 2 - 1) * 4, Sway = SimDefs.Random01() * Mathf.PI * 2,
                    Age = 0, Life = 1.5f + SimDefs.Random01() * 1.2f,
                    Color = _fxLeafColors[(int)(SimDefs.Random01() * _fxLeafColors.Length)], Leaf = true,
                });
            }
        }
        private void SpawnBodyShatter(Corpse c)
        {
            // A GrowScale of 0 is treated as 1, so unscaled corpses still shatter at normal size.
            float gScale = c.GrowScale != 0 ? c.GrowScale : 1;
            // Shard count grows with scale: g = 1 gives round(28) = 28 shards, and g = 2 would
            // give 40 but is capped at 34.
            int want = Math.Min(34, MathJs.RoundI(16f + 12 * gScale));
            // Limits this call so Particles does not pass 220; with 210 already alive, only 10
            // shards spawn.
            int room = Math.Max(0, 220 - Particles.Count);
            int count = Math.Min(want, room);
            int fc = c.Color ?? 0x9A9A9A;
            for (int i = 0; i < count; i++)
            {
                float a = SimDefs.Random01() * Mathf.PI * 2, sp = 1.8f + SimDefs.Random01() * 4.6f;
                // About 40% of shards are darkened to 72% of the corpse colour, so the burst is
                // not one flat colour.
                float fade = SimDefs.Random01() < 0.4f ? 0.72f : 1;
                int col = fade < 1 ? ShadeColor(fc, fade) : fc;
                Particles.Add(new HitParticle
                {
                    X = c.X, Y = c.Y, Vx = Mathf.Cos(a) * sp, Vy = Mathf.Sin(a) * sp,
                    Vz = 0.2f + SimDefs.Random01() * 1.3f, Z = 0.08f + SimDefs.Random01() * (0.28f * gScale),
                    Age = 0, Life = 1.1f + SimDefs.Random01() * 1f, Color = col,
                    Size = (2.2f + SimDefs.Random01() * 3.4f) * (0.7f + 0.55f * gScale),
                    Rx = SimDefs.Random01() * 6.28f, Ry = SimDefs.Random01() * 6.28f, Rz = SimDefs.Random01() * 6.28f,
                    Vrx = (SimDefs.Random01() * 2 - 1) * 8, Vry = (SimDefs.Random01() * 2 - 1) * 8, Vrz = (SimDefs.Random01() * 2 - 1) * 8,
                    Settled = false,
                });
            }
        }
        private void ApplyMonsterDamage(Monster m, float rawAtk, SkillVisual? skill = null, FixedDamage? fixedDmg = null)
        {
            Character pl = Player;
            // A weakened player hits at 80% of raw attack.
            float weak = pl.WeakenTimer > 0 ? 0.8f : 1;
            // A supplied fixedDmg skips the roll. Otherwise crit chance is 0.15 plus CritBonus,
            // and the crit multiplier is 1.6 plus both crit-damage bonuses.
            FixedDamage t = fixedDmg ?? SimDefs.RollDamage(rawAtk * weak, m.Def, 0.15f + pl.CritBonus, 1.6f + pl.CritDmgBonus + pl.WeaponCritDmg);
            float dmg = t.Dmg; bool crit = t.Crit;
            // Corroded monsters take 25% more, rounded; 40 becomes 50.
            if (m.CorrodeT > 0) dmg = MathJs.Round(dmg * 1.25f);
            if (m.Shield > 0 && dmg > 0) // shield absorbs first
            {
                // The shield soaks damage first: shield 30 against 50 damage leaves shield 0 and
                // 20 damage going through, and the break text appears.
                float absorbed = Mathf.Min(m.Shield, dmg);
                m.Shield -= absorbed; dmg -= absorbed;
                if (m.Shield <= 0) { m.Shield = 0; SpawnFloat(m.X, m.Y, "보호막 파괴", FloatKind.Skill, 0xC08BFF, ""); }
            }
            // Hp may go below zero here; the kill check comes at the end, after every other
            // effect.
            m.Hp -= dmg;
            m.HitFlash = 0.18f; m.HitPunch = 1; m.HitAnim = m.HitAnim + 1;
            // For the floating number, a skill hit takes priority over a crit, and a crit over a
            // plain hit.
            if (dmg > 0) SpawnFloat(m.X, m.Y, dmg.ToString(), skill != null ? FloatKind.Skill : crit ? FloatKind.Crit : FloatKind.Dmg, skill != null ? skill.Value.Color : crit ? 0xFFD479 : 0xFFFFFF, skill != null ? skill.Value.Icon : null);
            if (dmg > 0) PlayerHitSeq++;
            // summoner links share their damage
            if (m.SummonerId != null && dmg > 0)
            {
                Monster owner = null;
                // Linear search for a living monster whose Id matches the summoner link.
                for (int oi = 0; oi < Monsters.Count; oi++) if (Monsters[oi].Id == m.SummonerId && Monsters[oi].Hp > 0) { owner = Monsters[oi]; break; }
                if (owner != null && owner != m)
                {
                    // Shifts 35% of the damage, rounded, from the minion to its summoner: 20
                    // damage moves 7, so the minion loses a net 13 and the owner 7. An owner
                    // killed by the share is removed with index -1.
                    float share = MathJs.Round(dmg * 0.35f);
                    if (share > 0) { m.Hp += share; owner.Hp -= share; owner.HitFlash = 0.12f; SpawnFloat(owner.X, owner.Y, share.ToString(), FloatKind.Skill, 0xB06CFF, ""); if (owner.Hp <= 0) KillMonster(owner, -1); }
                }
                else if (owner == null) m.SummonerId = null;
            }
            // Lifesteal heals at least 1 hp per damaging hit, capped at MaxHp; 50 damage at 0.04
            // heals 2. It is skipped at full health.
            float leech = pl.LifestealBonus + pl.WeaponLifesteal;
            if (leech > 0 && dmg > 0 && pl.Hp < pl.MaxHp) pl.Hp = Mathf.Min(pl.MaxHp, pl.Hp + Mathf.Max(1, MathJs.Round(dmg * leech)));
            // Takes the larger of the fractional threshold and the weapon's percent; 0.1 against
            // 15 gives 0.15.
            float exec = Mathf.Max(pl.ExecHpThreshold, pl.WeaponExecHp / 100f);
            // Only plain, non-skill hits on non-boss monsters execute. With the 0.15 threshold, a
            // 200-MaxHp monster at 30 hp or less is set to 0.
            if (skill == null && exec > 0 && m.Hp > 0 && m.Rank != MonsterRank.Boss && m.Hp <= m.MaxHp * exec) { m.Hp = 0; SpawnFloat(m.X, m.Y, "처형", FloatKind.Crit, 0xFF4D6A, ""); }
            // Bosses get a quarter of the stun and elites 55%.
            float knFactor = m.Rank == MonsterRank.Boss ? 0.25f : m.Rank == MonsterRank.Elite ? 0.55f : 1;
            float kx = m.X - pl.X, ky = m.Y - pl.Y, kd = BaseDefs.Hyp(kx, ky);
            // If the monster stands exactly on the player, the divisor is set to 1 so the
            // direction becomes (0, 0) instead of dividing by zero.
            if (kd == 0) kd = 1;
            kx /= kd; ky /= kd;
            // Max keeps any longer stun already running; an elite crit gives 0.5 × 0.55 = 0.275
            // seconds.
            m.HitStun = Mathf.Max(m.HitStun, (crit ? 0.5f : 0.14f) * knFactor);
            WeaponLine hitLine = Progression.WeaponLineOf(pl);
            // The shake strength passed to SpawnHit depends on weapon line: 0.7 for Magic, 0.5 for
            // Heavy or Defense, and 1.9 for the rest.
            float hitShake = (hitLine == WeaponLine.Magic) ? 0.7f : (hitLine == WeaponLine.Heavy || hitLine == WeaponLine.Defense) ? 0.5f : 1.9f;
            SpawnHit(m.X, m.Y, m.Color ?? 0x9A9A9A, crit ? 16 : 10, kx, ky, hitShake);
            var shake = new CameraShake { Amount = crit ? 0.16f : 0.05f };
            Events.Emit(ref shake);
            // Only the local player's hits raise PlayerHitLanded. Kill reflects hp after shield,
            // share and execution.
            if (ReferenceEquals(pl, LocalPlayer)) { var landed = new PlayerHitLanded { Kill = m.Hp <= 0f, Crit = crit }; Events.Emit(ref landed); }
            m.Aggro = true; AlertAllies(m);
            // Each hit costs 6 stamina, floored at 0.
            pl.Stamina = Mathf.Max(0, pl.Stamina - 6);
            // passive growth per hit: weapon line stat + mastery
            WeaponLine line = Progression.WeaponLineOf(pl);
            // Growth and mastery advance on every call, including hits fully absorbed by a shield.
            Progression.GrowStat(ref pl.Stats, WeaponItems.LineStat(line), 0.05f);
            pl.Mastery[line] = pl.Mastery[line] + 1;
            ApplyGrowth();
            ApplyWeaponAttr(m);
            // The kill is resolved last, so every effect above still applies to the killing hit.
            // Weapon-skill procs only fire on non-skill hits that leave the monster alive.
            if (m.Hp <= 0) KillMonster(m, Monsters.IndexOf(m));
            else if (skill == null) TryWeaponSkillProc(m);
        }
        // keep an in-flight gather quest in step with gathered items
        public void UpdateGatherQuest(string itemKey, int qty)
        {
            Quest q = ActiveQuest;
            if (q == null || q.Kind != QuestGoalKind.Gather || q.Done || q.Target != itemKey) return;
            // Progress is clamped to Required: 8 of 10 plus 5 gives 10.
            q.Progress = System.Math.Min(q.Required, q.Progress + qty);
        }
        private void SpawnFloat(float x, float y, string text, FloatKind kind,
                                int? color = null, string icon = null)
        {
            // At 60 texts the oldest, at index 0, is dropped before the new one is added.
            if (FloatTexts.Count >= 60) FloatTexts.RemoveAt(0);
            int col = color ?? 0xFFFFFF;
            int stack = 0;
            // Counts texts younger than 0.5 seconds within 1.6 tiles on both axes. The stored
            // Stack is capped at 5.
            for (int i = 0; i < FloatTexts.Count; i++)
            {
                FloatText f2 = FloatTexts[i];
                if (f2.Age < 0.5f && Mathf.Abs(f2.X - x) < 1.6f && Mathf.Abs(f2.Y - y) < 1.6f) stack++;
            }
            // Dot texts drift 0.6 to 1.2 to a random side, damage-type texts spread ±0.55, and all
            // others ±0.125.
            FloatTexts.Add(new FloatText
            {
                Id = _nextFloatId++, X = x, Y = y, Text = text, Kind = kind, Color = col, Icon = icon,
                Age = 0, Life = SimDefs.FloatLife(kind), Stack = Mathf.Min(stack, 5),
                Seed = SimDefs.Random01() * 6.283f,
                Vx = kind == FloatKind.Dot ? (SimDefs.Random01() < 0.5f ? -1 : 1) * (0.6f + SimDefs.Random01() * 0.6f)
                   : (kind == FloatKind.Dmg || kind == FloatKind.Crit || kind == FloatKind.Skill) ? (SimDefs.Random01() - 0.5f) * 1.1f
                   : (SimDefs.Random01() - 0.5f) * 0.25f,
            });
        }
        /// <summary>
        /// On the authority only, records movement from last tick's position (Px, Py) to the
        /// current one into the trail grid, weighted by mover type.
        /// </summary>
        private void UpdateTrails(float dt)
        {
            if (!TrailsEnabled) return;
            if (!IsAuthority) return;
            for (int i = 0; i < Players.Count; i++)
            {
                Character p = Players[i];
                // Dead, swimming or underground players leave no trail.
                if (p.Dead || p.InWater || p.Underground) continue;
                _trails.Walk(p.Px, p.Py, p.X, p.Y, TRAIL_W_PLAYER);
            }
            for (int i2 = 0; i2 < Workers.Count; i2++)
            {
                WorkerNpc w = Workers[i2];
                if (w.Resting) continue;
                _trails.Walk(w.Px, w.Py, w.X, w.Y, TRAIL_W_WORKER);
            }
            if (TrailAnimalWeight > 0) for (int i3 = 0; i3 < Animals.Count; i3++) { Animal an = Animals[i3]; _trails.Walk(an.Px, an.Py, an.X, an.Y, TrailAnimalWeight); }
            _trailSweepAcc += dt;
            // Decay runs in 2-second batches using the full accumulated time.
            if (_trailSweepAcc >= 2) { _trails.Sweep(_trailSweepAcc); _trailSweepAcc = 0; }
            _trailRebuildAcc += dt;
            // Strokes rebuild at most once every 20 seconds. The timer is not reset while the grid
            // is clean or a placement is active, so the rebuild happens on the first later tick
            // when both allow it.
            if (_trailRebuildAcc < 20) return;
            if (!_trails.Dirty) return;
            if (Placing) { return; }
            _trailRebuildAcc = 0;
            RebuildTrailStrokes();
        }
        private void UpdateHazards(float dt)
        {
            // The slow is reset every tick, so leaving all hazards restores full speed next frame.
            PlayerSlowMul = 1;
            Character pl = Player;
            // Iterates backwards so RemoveAt does not skip the next hazard.
            for (int i = Hazards.Count - 1; i >= 0; i--)
            {
                Hazard hz = Hazards[i];
                hz.T -= dt;
                if (hz.T <= 0) { Hazards.RemoveAt(i); continue; }
                // Expired hazards are removed even while the player is dead or out of range.
                if (pl.Dead || BaseDefs.Hyp(pl.X - hz.X, pl.Y - hz.Y) > hz.R) continue;
                // Invulnerability or a DodgeBonus of 1 or more blocks the damage but not the slow
                // below.
                if (pl.InvulnTimer <= 0 && pl.DodgeBonus < 1)
                {
                    // Damage scales with frame time: 10 dps at dt 0.05 deals 0.5.
                    pl.Hp -= hz.Dps * dt;
                    if (pl.Hp <= 0) PlayerDie();
                }
                // Overlapping hazards do not stack; the strongest wins, so slows of 0.3 and 0.5
                // leave a multiplier of 0.5.
                if (1 - hz.Slow < PlayerSlowMul) PlayerSlowMul = 1 - hz.Slow;
            }
        }
        private void UpdateTornado(float dt)
        {
            // Clears Tornado on every call.
            Tornado = null;
        }
        private void UpdatePlayerTick(float dt)
        {
            Character pl = Player;
            // Last position is captured before any movement, and UpdateTrails walks from it to the
            // new position.
            pl.Px = pl.X; pl.Py = pl.Y;
            UpdateJump(pl, dt);
            UpdateSkillCast(pl, dt);
            if (pl.AttackCd > 0) pl.AttackCd -= dt;
            if (pl.GatherCd > 0) pl.GatherCd -= dt;
            if (pl.HitFlash > 0) pl.HitFlash -= dt;
            // The last attacker is forgotten once the aggro timer runs out.
            if (pl.AggroT > 0) { pl.AggroT -= dt; if (pl.AggroT <= 0) pl.LastAttacker = null; }
            if (pl.CombatT > 0) pl.CombatT -= dt;
            if (pl.Stealthed && pl.StealthTimer > 0) { pl.StealthTimer -= dt; if (pl.StealthTimer <= 0) { pl.Stealthed = false; SpawnFloat(pl.X, pl.Y, "은신 해제", FloatKind.Buff, 0x9AA3B2, ""); } }
            // A channel whose CastTick is more than one tick old is treated as abandoned and
            // cleared.
            if (pl.CastTimer > 0 && _tick - pl.CastTick > 1) { pl.CastTimer = 0; pl.CastMax = 0; } // stale-channel failsafe
            if (pl.SwingTimer > 0) pl.SwingTimer -= dt;
            if (pl.SpinTimer > 0) pl.SpinTimer -= dt;
            if (pl.LungeT > 0) pl.LungeT = Mathf.Max(0, pl.LungeT - dt);
            if (pl.ChargeCd > 0) pl.ChargeCd -= dt;
            if (pl.DodgeCd > 0) pl.DodgeCd -= dt;
            if (pl.DodgeT > 0) pl.DodgeT -= dt;
            if (_dodgeWarnCd > 0) _dodgeWarnCd -= dt;
            if (_overWarnCd > 0) _overWarnCd -= dt;
            // Bubble timers only advance for the local player or when no player is active;
            // otherwise only ThoughtHold counts down.
            if (ReferenceEquals(_active, LocalPlayer) || _active == null)
            {
                if (pl.ThoughtHold > 0)
                {
                    pl.ThoughtHold -= dt;
                    // After a held thought ends, the next bubble waits 2.5 to 5.5 seconds; after a
                    // timed bubble the wait is 2.5 to 6.
                    if (pl.ThoughtHold <= 0) { pl.Thought = ""; _bubbleCat = ""; _bubbleGap = 2.5f + SimDefs.Random01() * 3; }
                }
                else if (_bubbleTimer > 0)
                {
                    _bubbleTimer -= dt;
                    if (_bubbleTimer <= 0) { pl.Thought = ""; _bubbleCat = ""; _bubbleGap = 2.5f + SimDefs.Random01() * 3.5f; }
                }
                else if (_bubbleGap > 0) _bubbleGap -= dt;
            }
            else if (pl.ThoughtHold > 0) { pl.ThoughtHold -= dt; if (pl.ThoughtHold <= 0) pl.Thought = ""; }
            // A dead player only counts down to respawn; nothing below runs.
            if (pl.Dead)
            {
                pl.RespawnTimer -= dt;
                if (pl.RespawnTimer <= 0) Respawn();
                return;
            }
            if (pl.RecallCd > 0) pl.RecallCd = Mathf.Max(0, pl.RecallCd - dt);
            // While recalling, the player stays frozen and the rest of the tick is skipped until
            // the channel completes.
            if (pl.RecallCast > 0)
            {
                pl.RecallCast -= dt;
                if (pl.RecallCast <= 0)
                {
                    pl.RecallCast = 0; pl.RecallCd = RECALL_CD;
                    Base nb = Base.NearestBase(pl.X, pl.Y);
                    // Teleports to the nearest base's spawn point and sets previous and step
                    // positions too, so no trail or step is recorded from the old spot.
                    Vec2 sp = BaseSpawnPoint(nb);
                    pl.X = sp.X; pl.Y = sp.Y; pl.Px = sp.X; pl.Py = sp.Y;
                    pl.StepX = sp.X; pl.StepY = sp.Y;
                    pl.Cmd = CmdType.Auto;
                    // CaveCd is cleared here, unlike at a cave exit, because the player lands at a
                    // base rather than on an entrance.
                    pl.Underground = false; pl.CaveCd = 0;
                    if (ReferenceEquals(_active, LocalPlayer) || _active == null) { MovePath = null; Notice = "거점으로 귀환했습니다"; }
                }
                else
                {
                    pl.Px = pl.X; pl.Py = pl.Y;
                    pl.Thought = ""; pl.ThoughtHold = Mathf.Max(pl.ThoughtHold, 0.3f);
                    return;
                }
            }
            if (pl.Fishing > 0)
            {
                _fishingTick = true;
                pl.Fishing -= dt;
                if (pl.Fishing <= 0) { pl.Fishing = 0; CatchFish(); }
                else
                {
                    pl.Px = pl.X; pl.Py = pl.Y;
                    // During the last 0.6 seconds of fishing, the thought is cleared and held at
                    // least 0.3 seconds.
                    if (pl.Fishing <= 0.6f) { pl.Thought = ""; pl.ThoughtHold = Mathf.Max(pl.ThoughtHold, 0.3f); }
                    return;
                }
            }
            if (pl.CaveExitCast > 0)
            {
                pl.CaveExitCast -= dt;
                if (pl.CaveExitCast <= 0)
                {
                    pl.CaveExitCast = 0;
                    // If no entrance tile is found, the channel ends and the player stays where
                    // they were.
                    Int2? ent = WorldGen.CaveEntranceTile(WorldSeed, MathJs.RoundI(pl.X), MathJs.RoundI(pl.Y));
                    if (ent != null)
                    {
                        pl.X = ent.Value.X; pl.Y = ent.Value.Y; pl.Px = ent.Value.X; pl.Py = ent.Value.Y;
                        pl.StepX = ent.Value.X; pl.StepY = ent.Value.Y;
                        pl.Cmd = CmdType.Auto;
                        // CaveCd 1 stops the entrance tile the player lands on from toggling
                        // Underground again on the next check.
                        pl.Underground = false; pl.CaveCd = 1;
                        if (ReferenceEquals(_active, LocalPlayer) || _active == null) { MovePath = null; Notice = "동굴 입구로 빠져나왔습니다"; }
                    }
                }
                else
                {
                    pl.Px = pl.X; pl.Py = pl.Y;
                    pl.Thought = ""; pl.ThoughtHold = Mathf.Max(pl.ThoughtHold, 0.3f);
                    // The navigation layer is synced before the early return so pathing matches
                    // the current layer during the channel.
                    SimDefs.NavUnderground = pl.Underground;
                    return;
                }
            }
            NoteCaveDiscovery(MathJs.RoundI(pl.X), MathJs.RoundI(pl.Y));
            // Standing on an entrance flips the layer once; CaveCd blocks further flips until the
            // player steps off, which resets it below.
            if (!double.IsNaN(WorldGen.CaveEntranceCarveAt(WorldSeed, MathJs.RoundI(pl.X), MathJs.RoundI(pl.Y))))
            {
                if (pl.CaveCd == 0)
                {
                    pl.Underground = !pl.Underground;
                    pl.CaveCd = 1;
                }
            }
            else
            {
                pl.CaveCd = 0;
                // Outside every cave system, the player is forced back to the surface.
                if (WorldGen.CaveSystemAt(WorldSeed, MathJs.RoundI(pl.X), MathJs.RoundI(pl.Y)) == null) pl.Underground = false;
            }
            SimDefs.NavUnderground = pl.Underground;
            // While downed, only knockback drift runs, decaying by 0.82 per tick (5 becomes 4.1,
            // then about 3.36) until both axes fall below 0.05.
            if (pl.DownT > 0)
            {
                pl.DownT -= dt;
                if (pl.LaunchT > 0) pl.LaunchT -= dt;
                if (pl.Kbx != 0 || pl.Kby != 0)
                {
                    pl.X += pl.Kbx * dt; pl.Y += pl.Kby * dt;
                    pl.Kbx *= 0.82f; pl.Kby *= 0.82f;
                    if (Mathf.Abs(pl.Kbx) < 0.05f && Mathf.Abs(pl.Kby) < 0.05f) { pl.Kbx = 0; pl.Kby = 0; }
                }
                Say(pl.LaunchT > 0 ? "" : "");
                return;
            }
            // This normal path runs only when no earlier state returned, in the order survival,
            // skills, AI, auto-attack, knockback.
            UpdateSurvival(dt);
            Skills.Update(dt);
            UpdatePlayerAI(dt);
            // Auto-attack runs only for the local player or when no player is active.
            if (ReferenceEquals(_active, LocalPlayer) || _active == null) UpdatePlayerAutoAttack(dt);
            if (pl.Kbx != 0 || pl.Kby != 0)
            {
                pl.X += pl.Kbx * dt; pl.Y += pl.Kby * dt;
                // Standing knockback decays faster than the downed version, by 0.8 per tick.
                pl.Kbx *= 0.8f; pl.Kby *= 0.8f;
                if (Mathf.Abs(pl.Kbx) < 0.05f && Mathf.Abs(pl.Kby) < 0.05f) { pl.Kbx = 0; pl.Kby = 0; }
            }
        }
    }
}
