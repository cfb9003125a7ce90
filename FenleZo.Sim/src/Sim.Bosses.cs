/*
 * Drives several per-tick simulation rules. It grants a one-time starter campfire kit and places,
 * walks and voices villagers around the worker home. It scales raid monsters and runs boss
 * behaviour: UpdateBoss applies passive skills, runs a charge started by CastBossSkill, and fires
 * up to two active skills on separate cooldowns; summons, barrages and fence attacks go through
 * shared helpers. Weather choice, wetness, temperature, drought, mud and puddle values are derived
 * from the Weather, Time, WaterTable and LastRainDayFloat state together with cached per-tile
 * height and biome lookups. Monsters hit nearby workers on their own cooldown, and workers harvest
 * or plant farms, putting produce in base storage or the player's inventory.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.World;
using FenleZo.Data;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>
    /// Core simulation container. Holds the authoritative game state and the systems
    /// that mutate it. Cross-layer effects are emitted as FenleZo.Core.Events.*.
    /// </summary>
    public partial class Sim
    {
        /// <summary>Hint shown for a manual recipe that is not unlocked yet.</summary>
        public string ManualUnlockHint(string manualDefType) { return "새로운 재료를 발견하면 열려요"; }

        /// <summary>Hands the player the materials for a first campfire once, if no base exists yet.</summary>
        public void GrantStarterCampfireKitIfNeeded()
        {
            // The flag is set before the base check, so the kit is offered at most once per game,
            // even when a base already exists on the first call.
            if (StarterCampfireKitGranted) return;
            StarterCampfireKitGranted = true;
            if (Base.Bases.Count > 0) return;
            var def = BaseDefs.Def("campfire");
            // Without a campfire definition or a non-empty cost there is nothing to hand out, but
            // the flag stays set.
            if (def == null || def.Cost == null || def.Cost.Count == 0) return;
            var c = LocalPlayer;
            foreach (var kv in def.Cost)
            {
                if (kv.Value <= 0) continue;
                // TryGetValue leaves cur at 0 for a missing item, so the cost amount is added on
                // top of whatever the player already holds: for example, holding 2 of an item
                // whose cost is 3 leaves 5.
                c.Inventory.TryGetValue(kv.Key, out var cur);
                c.Inventory[kv.Key] = cur + kv.Value;
            }
            Notice = "모닥불 재료를 챙겼다 — 마음에 드는 곳에 첫 거점을 지어 보세요";
            LogAction("", "시작 모닥불 재료 지급");
        }

        // ── villagers: personable residents ────────────────────────────────
        private int VillagerTargetCount() { return 0; }
        /// <summary>Port of Sim.makeVillager — random spot around the worker home, name cycled by id.</summary>
        VillagerNpc MakeVillager()
        {
            var h = WorkerHome();
            // Spawn point lies on a random ring around the worker home, between 1.5 and 5.5 tiles
            // out.
            float ang = SimDefs.Random01() * (float)(Math.PI * 2.0), rr = 1.5f + SimDefs.Random01() * 4f;
            float x = h.X + Mathf.Cos(ang) * rr, y = h.Y + Mathf.Sin(ang) * rr;
            // Ids only grow, so names cycle through VILLAGER_NAMES in order: id 7 with 5 names
            // gets the name at index 2.
            int id = _villagerId++;
            Personality p = SimDefs.VILLAGER_PERS_KEYS[(int)Mathf.Floor(SimDefs.Random01() * SimDefs.VILLAGER_PERS_KEYS.Length)];
            // Px/Py start at the spawn point so the first interpolated frame does not slide in
            // from the origin, and the goal is the spawn point so the villager starts out standing
            // still.
            return new VillagerNpc
            {
                Id = id, Name = VILLAGER_NAMES[id % VILLAGER_NAMES.Length], ModelIdx = (int)(id * 7 + Mathf.Floor(SimDefs.Random01() * 100f)),
                X = x, Y = y, Px = x, Py = y, HomeX = h.X, HomeY = h.Y, Facing = ang, FaceTarget = ang,
                Personality = p, State = SocState.Wander, GoalX = x, GoalY = y, StateT = 0f,
                ChatCd = 2f + SimDefs.Random01() * 6f, EmoteT = 0f, ThoughtT = 0f,
            };
        }
        /// <summary>Port of Sim.spawnVillagersIfNeeded — incremental spawn up to the target,
        /// surplus culling from the tail.</summary>
        private void SpawnVillagersIfNeeded()
        {
            int target = VillagerTargetCount();
            // A non-positive target removes every existing villager; VillagerTargetCount currently
            // returns 0, so this path is taken.
            if (target <= 0) { if (Villagers.Count > 0) Villagers.Clear(); return; }
            while (Villagers.Count < target) Villagers.Add(MakeVillager());
            while (Villagers.Count > target) Villagers.RemoveAt(Villagers.Count - 1);
        }
        /// <summary>
        /// A point is walkable only inside base territory, and only if its rounded tile holds
        /// neither a solid building nor a blocking barrier.
        /// </summary>
        private bool VillagerWalkable(float x, float y) { if (!Base.InTerritory(x, y)) return false; int fx = MathJs.RoundI(x), fy = MathJs.RoundI(y); return !Base.IsSolidBlocked(fx, fy) && !Base.IsBarrierBlocking(fx, fy); }
        /// <summary>Port of Sim.pickVillagerGoal — ring of radius r around the villager's home, 8 tries,
        /// falls back to standing in place.</summary>
        private void PickVillagerGoal(VillagerNpc v, float radius)
        {
            // Up to 8 random points are tried, each 1 to 1+radius tiles from the villager's home;
            // the first walkable one becomes the goal.
            for (int tries = 0; tries < 8; tries++)
            {
                float ang = SimDefs.Random01() * (float)(Math.PI * 2.0), rr = 1f + SimDefs.Random01() * radius;
                float x = v.HomeX + Mathf.Cos(ang) * rr, y = v.HomeY + Mathf.Sin(ang) * rr;
                if (VillagerWalkable(x, y)) { v.GoalX = x; v.GoalY = y; return; }
            }
            // When all 8 tries land on blocked or outside tiles, the goal becomes the current
            // position, so the villager idles this round.
            v.GoalX = v.X; v.GoalY = v.Y;
        }
        private void VillagerSpeak(VillagerNpc v, VillagerNpc partner)
        {
            PersParam p = SimDefs.VILLAGER_PERS[(int)v.Personality];
            // A relation of 45 or more toward this partner counts as chatty; a partner with no
            // relation entry counts as 0.
            bool chatty = (v.Relations.TryGetValue(partner.Id, out float rel) ? rel : 0f) >= 45f;
            float roll = SimDefs.Random01();
            // Half the time the villager shows an emote as a thought bubble for 1.6 seconds;
            // otherwise it speaks a line slightly above itself.
            if (roll < 0.5f)
            {
                // A chatty villager shows an empty emote 40% of the time; otherwise one emote is
                // picked at random from its personality's set.
                string txt = chatty && SimDefs.Random01() < 0.4f ? "" : p.Emotes[(int)Mathf.Floor(SimDefs.Random01() * p.Emotes.Length)];
                v.Thought = txt; v.ThoughtT = 1.6f;
                SpawnFloat(v.X, v.Y, txt, FloatKind.Buff, new int?(0xFFE08A), null);
                return;
            }
            // A chatty villager uses a greeting built from the partner's name half the time;
            // otherwise it speaks a random line from its personality.
            string line = chatty && SimDefs.Random01() < 0.5f ? partner.Name + ", 반가워!" : p.Lines[(int)Mathf.Floor(SimDefs.Random01() * p.Lines.Length)];
            SpawnFloat(v.X, v.Y + 0.25f, line, FloatKind.Buff, new int?(0xFFF0C0), null);
        }

        /// <summary>Minimal port of Sim.baseSiegeState — read for the base siege HUD banner.</summary>
        public BaseSiegeInfo? BaseSiegeState()
        {
            Base b = BaseHurtRef;
            // The banner shows only while the hurt timer is running and the hurt base has a known,
            // positive HP; any other case returns null.
            if (BaseHurtT <= 0f || b == null || b.Hp == null || b.MaxHp == null || b.Hp <= 0f) return null;
            return new BaseSiegeInfo { Hp = b.Hp.Value, MaxHp = b.MaxHp.Value, Name = b.Name };
        }

        // ── raid wave scaling & growing-threat bosses ─
        /// <summary>Port of Sim.raidPower — the wave-scaling exponential for raid n.</summary>
        public float RaidPower(int n) { return Mathf.Pow(SimDefs.DIFF_GROWTH[(int)Difficulty], Mathf.Max(0, n - 1)); }
        /// <summary>Port of Sim.scaleMonster.</summary>
        private void ScaleMonster(Monster m, float power)
        {
            // Hp, MaxHp and Atk scale fully, while Def takes only 40% of the increase: power 2
            // doubles Hp and Atk but gives Def ×1.4.
            m.Hp *= power; m.MaxHp *= power; m.Atk *= power; m.Def *= 1 + (power - 1) * 0.4f;
        }
        /// <summary>Port of Sim.assignBossKit — random boss kind at spawn.</summary>
        private void AssignBossKit(Monster m, ref Mulberry32 rng)
        {
            // The kind is drawn from the caller's seeded rng rather than SimDefs.Random01, so it
            // follows that rng's sequence.
            BossKind kind = Entities.BOSS_KINDS[(int)Math.Floor(rng.NextDouble() * Entities.BOSS_KINDS.Length)];
            BossDef def = Entities.BOSS_DEFS[kind];
            m.BossType = kind; m.BossSkills = def.Skills; m.Color = def.Color; m.Ranged = def.Ranged;
            // Staggered initial cooldowns (3–5 s and 6–9 s) keep the two skill slots from firing
            // together on the first cycle.
            m.SkillCd = 3f + (float)rng.NextDouble() * 2f; m.Skill2Cd = 6f + (float)rng.NextDouble() * 3f;
        }
        /// <summary>Port of Sim.updateBoss. Returns true if the boss acted this tick (charge).</summary>
        private bool UpdateBoss(Monster m, float dt, float dToP, float wspdMul)
        {
            // A boss without a skill array is treated as having none, so only regen and a running
            // charge still apply.
            Character c = Player; BossSkill[] skills = m.BossSkills ?? Array.Empty<BossSkill>();
            // Regen is per second and never pushes Hp above MaxHp.
            if (m.Regen != 0) m.Hp = Mathf.Min(m.MaxHp, m.Hp + m.Regen * dt);
            // Enrage fires once, the first tick Hp falls below half: Atk ×1.6, attack interval
            // ×0.6, and regen grows by 1.2% of MaxHp per second.
            if (BossSkillsInclude(skills, BossSkill.Enrage) && !m.Enraged && m.Hp < m.MaxHp * 0.5f)
            {
                m.Enraged = true; m.Atk *= 1.6f; m.AttackInterval *= 0.6f; m.Regen += m.MaxHp * 0.012f;
                SpawnFloat(m.X, m.Y, "격노!", FloatKind.Dmg, new int?(0xFF5A3C), ""); SpawnHit(m.X, m.Y, 0xFF5A3C, 12, 0, 0, (float)(Math.PI * 2));
            }
            if (BossSkillsInclude(skills, BossSkill.SplitSwarm))
            {
                // Phase 1 begins below 66% HP and phase 2 below 33%: Hp 60 of 100 gives 1, Hp 30
                // gives 2.
                int ph = m.Hp < m.MaxHp * 0.33f ? 2 : m.Hp < m.MaxHp * 0.66f ? 1 : 0;
                // SplitPhase only rises, so each threshold summons 3 slimes once; a single hit
                // taking Hp from 70 to 20 jumps straight to phase 2 and summons only one group.
                if (ph > m.SplitPhase)
                {
                    m.SplitPhase = ph;
                    BossSummon(m, MonsterKind.Slime, 3);
                    SpawnFloat(m.X, m.Y, "분열!", FloatKind.Buff, new int?(0x44FF88), "");
                }
            }
            // A charge started by FrenzyCharge moves the boss at 3.2× speed toward the player; the
            // first hit in reach deals 1.5× Atk and ends the charge.
            if (m.ChargeT > 0)
            {
                m.ChargeT -= dt;
                SimDefs.MoveToward(m, c.X, c.Y, m.Speed * 3.2f * wspdMul, dt);
                if (dToP <= m.Range + 0.7f && m.AttackCd <= 0)
                {
                    HitPlayer(m.Atk * 1.5f, SimDefs.MKindElement(m.Kind), m.X, m.Y, m); m.AttackCd = m.AttackInterval; m.ChargeT = 0;
                }
                // Returning true tells the caller the boss already moved this tick, and no skill
                // cooldowns advance during a charge.
                return true;
            }
            // The shared _waveBossActive list is reused each call to avoid allocation; passives
            // are filtered out, so the first two remaining skills drive slots 1 and 2 and any
            // further skills never cast.
            List<BossSkill> active = _waveBossActive; active.Clear();
            for (int i = 0; i < skills.Length; i++) if (skills[i] != BossSkill.Enrage && skills[i] != BossSkill.SplitSwarm) active.Add(skills[i]);
            // Active skills count down only while the boss is aggroed, within SIEGE_GUARD_R of the
            // player and the player is alive.
            if (m.Aggro && dToP < SIEGE_GUARD_R && !c.Dead)
            {
                // The cooldown resets only when the cast succeeds; a refused cast, such as a
                // charge out of range, leaves it at or below 0, so it retries every tick.
                if (active.Count > 0) { m.SkillCd -= dt; if (m.SkillCd <= 0 && CastBossSkill(m, active[0], dToP)) m.SkillCd = BossSkillCd(active[0]); }
                if (active.Count > 1) { m.Skill2Cd -= dt; if (m.Skill2Cd <= 0 && CastBossSkill(m, active[1], dToP)) m.Skill2Cd = BossSkillCd(active[1]); }
            }
            return false;
        }
        private static bool BossSkillsInclude(BossSkill[] skills, BossSkill s) { for (int i = 0; i < skills.Length; i++) if (skills[i] == s) return true; return false; }
        /// <summary>
        /// Seconds between casts of each active skill; any skill not listed waits 8 seconds.
        /// </summary>
        private float BossSkillCd(BossSkill skill) { switch (skill) { case BossSkill.AcidPool: return 5.5f; case BossSkill.SummonDead: return 9f; case BossSkill.BoneStorm: return 6f; case BossSkill.FrenzyCharge: return 7f; case BossSkill.WarCry: return 11f; case BossSkill.ArcaneBarrage: return 3.5f; case BossSkill.NecroShield: return 13f; case BossSkill.EarthSlam: return 5f; default: return 8f; } }
        /// <summary>Port of Sim.castBossSkill. Returns true if the skill actually fired.</summary>
        private bool CastBossSkill(Monster m, BossSkill skill, float dToP)
        {
            Character c = Player;
            AttrKind? bossEl = SimDefs.MKindElement(m.Kind);
            switch (skill)
            {
                // The pool lands on the player's current spot: radius 2.4, slow 0.45, lasting 6.4
                // s, with damage per second of at least 4 or half the boss's Atk.
                case BossSkill.AcidPool:
                    Hazards.Add(new Hazard { X = c.X, Y = c.Y, R = 2.4f, Dps = Mathf.Max(4f, m.Atk * 0.5f), Slow = 0.45f, T = 1.6f * 4f, MaxT = 1.6f * 4f, Color = 0x6ef5a2 });
                    SpawnFloat(c.X, c.Y, "산성 장판!", FloatKind.Dmg, new int?(0x6ef5a2), ""); return true;
                case BossSkill.SummonDead:
                    BossSummon(m, SimDefs.Random01() < 0.5f ? MonsterKind.Skeleton : MonsterKind.Ghost, 3);
                    SpawnFloat(m.X, m.Y, "사령 소환!", FloatKind.Skill, new int?(0xcfb5ff), ""); return true;
                case BossSkill.BoneStorm:
                    // BoneStorm fires 14 arrows evenly around a full circle and hits the player
                    // for 0.6× Atk if within about 7 tiles.
                    BossBarrage(m, 14, (float)(Math.PI * 2), ProjKind.Arrow, m.Atk * 0.6f, 6.5f);
                    SpawnFloat(m.X, m.Y, "뼈 폭풍!", FloatKind.Skill, new int?(0xE8E0FF), ""); return true;
                case BossSkill.FrenzyCharge:
                    // Charging is refused when the player is closer than 4 or farther than 13
                    // tiles; UpdateBoss then retries next tick.
                    if (dToP < 4f || dToP > 13f) return false;
                    // ChargeT is consumed by UpdateBoss on the following ticks, which handles
                    // movement and the hit.
                    m.ChargeT = 0.7f;
                    SpawnFloat(m.X, m.Y, "광폭 돌진!", FloatKind.Dmg, new int?(0xFF8C5A), ""); return true;
                case BossSkill.WarCry:
                    int allies = 0;
                    for (int i = 0; i < Monsters.Count; i++)
                    {
                        // Only living, non-boss monsters within 11 tiles are rallied.
                        Monster ally = Monsters[i]; if (ally == m || ally.Hp <= 0 || ally.BossType != null || BaseDefs.Hyp(ally.X - m.X, ally.Y - m.Y) >= 11f) continue;
                        // Each rallied ally gets a 1.4× buff for 6 seconds and turns aggressive.
                        ally.BuffMul = 1.4f; ally.BuffT = 1.6f * 3.75f; ally.Aggro = true; allies++;
                    }
                    // With no ally in range the cry is refused, so its cooldown retries rather
                    // than being spent.
                    if (allies == 0) return false;
                    SpawnFloat(m.X, m.Y, "전투 함성!", FloatKind.Buff, new int?(0xFFDD88), ""); return true;
                case BossSkill.ArcaneBarrage:
                    // ArcaneBarrage fires 5 bolts in a 120° fan aimed at the player.
                    BossBarrage(m, 5, (float)(Math.PI * 2) / 3, ProjKind.Bolt, m.Atk * 0.7f, 7f);
                    SpawnFloat(m.X, m.Y, "마법 탄막!", FloatKind.Skill, new int?(0xc0a0ff), ""); return true;
                case BossSkill.NecroShield:
                    // The shield adds 30% of MaxHp on each cast, and regen grows by 0.4% of MaxHp
                    // per second; both stack over repeated casts.
                    m.Shield += m.MaxHp * 0.3f; m.Regen += m.MaxHp * 0.004f;
                    SpawnFloat(m.X, m.Y, "사령 보호막", FloatKind.Skill, new int?(0xc0a0ff), ""); return true;
                case BossSkill.EarthSlam:
                    // Beyond 7 tiles the slam is refused; inside 7 tiles the effects always play.
                    if (dToP > 7f) return false;
                    SpawnFloat(m.X, m.Y, "대지 강타!", FloatKind.Dmg, new int?(0xd6a040), ""); SpawnHit(m.X, m.Y, 0xd6a040, 24, 0, 0, (float)(Math.PI * 2));
                    { VfxEvent ev0 = default; ev0.Name = "shock"; ev0.X = c.X; ev0.Y = c.Y; ev0.Scale = 4.5f; Events.Emit(ref ev0); }
                    { CameraShake sh = default; sh.Amount = 0.9f; Events.Emit(ref sh); }
                    // Only a player within 4.5 tiles takes 1.3× Atk and is knocked down.
                    if (dToP <= 4.5f) { HitPlayer(m.Atk * 1.3f, bossEl, m.X, m.Y, m); KnockdownPlayer(m.X, m.Y, 1.6f, true); }
                    return true;
                default: return false;
            }
        }
        /// <summary>Port of Sim.bossSummon — plain minions, always aggroed, home = boss worksite.</summary>
        private void BossSummon(Monster m, MonsterKind kind, int count)
        {
            // The cap is checked once before the loop, so a call at 89 monsters still adds the
            // whole group; minions get 60% of the current raid power but never less than 1.
            if (Monsters.Count >= 90) return; float power = RaidPower(RaidCount) * 0.6f;
            for (int i = 0; i < count; i++)
            {
                float ang = SimDefs.Random01() * (float)(Math.PI * 2);
                // Minions appear on a 2.5-tile ring around the boss, rounded to whole tiles.
                int sx = MathJs.RoundI(m.X + Mathf.Cos(ang) * 2.5f), sy = MathJs.RoundI(m.Y + Mathf.Sin(ang) * 2.5f);
                Monster minion = Entities.MakeMonster(sx, sy, m.Tier, "raid", kind, m.PackId);
                ScaleMonster(minion, Mathf.Max(1f, power));
                minion.Aggro = true;
                // Inherit the boss's strongpoint — a worksite defender's minion is still a defender.
                minion.Hx = m.Hx; minion.Hy = m.Hy;
                Monsters.Add(minion);
            }
        }
        /// <summary>Port of Sim.bossBarrage — ring of slow foe projectiles + one hit if close.</summary>
        private void BossBarrage(Monster m, int count, float arc, ProjKind kind, float dmg, float hitR)
        {
            Character c = Player;
            float center = Mathf.Atan2(c.Y - m.Y, c.X - m.X);
            for (int i = 0; i < count; i++)
            {
                // A full-circle arc spaces shots evenly; otherwise shots fan across the arc
                // centred on the player: 5 shots over 120° go to −60°, −30°, 0°, +30° and +60°,
                // and a single shot flies straight at the player.
                float ang = arc >= (float)(Math.PI * 2) ? (float)i / count * (float)(Math.PI * 2) : center + ((count > 1 ? i / (float)(count - 1) : 0.5f) - 0.5f) * arc;
                // Projectiles travel hitR tiles outward in 0.4 s; they are marked as foe shots.
                Projectiles.Add(new Projectile { X0 = m.X, Y0 = m.Y, Tx = m.X + Mathf.Cos(ang) * hitR, Ty = m.Y + Mathf.Sin(ang) * hitR, Age = 0f, Life = 0.4f, Kind = kind, Foe = true });
            }
            // Damage is applied once, directly, when the player is within hitR + 0.5 tiles,
            // whatever the shot directions.
            if (BaseDefs.Hyp(c.X - m.X, c.Y - m.Y) <= hitR + 0.5f) HitPlayer(dmg, SimDefs.MKindElement(m.Kind), m.X, m.Y, m);
        }
        /// <summary>Port of Sim.attackBlockingFence.</summary>
        private void AttackBlockingFence(Monster m, float tx, float ty)
        {
            // A zero-length offset is replaced by 1 so the unit vector below never divides by
            // zero.
            float dxP = tx - m.X, dyP = ty - m.Y; float lP = BaseDefs.Hyp(dxP, dyP); if (lP == 0) lP = 1;
            float ux = dxP / lP, uy = dyP / lP;
            SimDefs.Snap8(dxP, dyP, out float sdx, out float sdy);
            int fx = MathJs.RoundI(m.X), fy = MathJs.RoundI(m.Y);
            // First choice is the fence on the tile in the snapped 8-way direction toward the
            // target.
            Building b = Base.FenceAt(fx + MathJs.RoundI(sdx), fy + MathJs.RoundI(sdy));
            if (b == null)
            {
                // Fallback scans all 8 neighbours for the fence best lined up with the target
                // direction; a cosine above 0.25 means within about 75.5°.
                float bestAlign = 0.25f;
                for (int i = 0; i < SimDefs.DIRS8.Length; i++)
                {
                    int ddx = SimDefs.DIRS8[i].X, ddy = SimDefs.DIRS8[i].Y;
                    Building cand = Base.FenceAt(fx + ddx, fy + ddy); if (cand == null) continue;
                    float cL = BaseDefs.Hyp(ddx, ddy); if (cL == 0) cL = 1;
                    float align = (ddx / cL) * ux + (ddy / cL) * uy;
                    if (align > bestAlign) { bestAlign = align; b = cand; }
                }
            }
            if (b == null) return;
            // Hitting a fence uses up the attack cooldown and raises the worker alert for 12
            // seconds.
            m.AttackCd = m.AttackInterval; WorkerAlertT = 12f;
            // Each hit deals 1 damage to the fence; a broken fence shows a larger burst.
            bool broken = Base.DamageBuilding(b, 1f);
            SpawnHit(MathJs.Round(b.Gx), MathJs.Round(b.Gy), 0xFFCE6A, broken ? 8 : 4, 0, 0, (float)(Math.PI * 2));
            SpawnFloat(MathJs.Round(b.Gx), MathJs.Round(b.Gy), "1", FloatKind.Dmg, new int?(0xFFCE6A), null);
        }
        /// <summary>Port of Sim.spawnTornado — a no-op in the native sim.</summary>
        public void SpawnTornado(float? x = null, float? y = null) { }
        /// <summary>Port of Sim.alertAllies.</summary>
        private void AlertAllies(Monster src)
        {
            for (int i = 0; i < Monsters.Count; i++)
            {
                // Already-aggroed monsters and the source itself are skipped.
                Monster o = Monsters[i]; if (o == src || o.Aggro) continue;
                // Pack members are alerted at any distance, as long as the source belongs to a
                // pack (PackId 0 or more).
                if (src.PackId >= 0 && o.PackId == src.PackId) { o.Aggro = true; continue; }
                // Other monsters are alerted only within 5 tiles (25 squared).
                float dx = o.X - src.X, dy = o.Y - src.Y; if (dx * dx + dy * dy < 25f) o.Aggro = true;
            }
        }
        /// <summary>Port of Sim.pickKind at the default strength (=1) — random WHAT within POOLS[clampedTier].</summary>
        static MonsterKind PickKindRandom(int tier) { MonsterKind[] pool = SimDefs.KIND_POOLS[Math.Min(tier, 3)]; return pool[(int)Math.Floor(SimDefs.Random01() * pool.Length)]; }

        // ── weather choice (see Weather.cs) ────────────────────────────────
        /// <summary>Port of Sim.isSnowingNow — snow actually landing on the player's tile
        /// right now (kind/intensity aren't enough once cold spreads by altitude/latitude).</summary>
        public bool IsSnowingNow()
        {
            WeatherState w = Weather;
            // Only rain, storm and snow can produce snow; whether it lands is decided by the biome
            // and temperature on the player's tile.
            if (w.Kind != WeatherKind.Snow && w.Kind != WeatherKind.Rain && w.Kind != WeatherKind.Storm) return false;
            int px = MathJs.RoundI(Player.X), py = MathJs.RoundI(Player.Y);
            return Climate.SnowsHere(SimDefs.CachedBiomeAt(WorldSeed, px, py), TemperatureAt(px, py));
        }
        /// <summary>Port of Sim.weatherPoolFor — per-biome weather pool.</summary>
        private static WEntry[] WeatherPoolFor(BiomeType biome)
        {
            switch (biome)
            {
                case BiomeType.Tundra: return _wthPoolTundra;
                case BiomeType.Desert: return _wthPoolDesert;
                case BiomeType.Volcanic: return _wthPoolVolcanic;
                case BiomeType.Swamp: return _wthPoolSwamp;
                case BiomeType.Forest: return _wthPoolForest;
                case BiomeType.Grass: return _wthPoolGrass;
                default: return _wthPoolDefault;
            }
        }
        /// <summary>Port of Sim.filteredWeight.</summary>
        private float FilteredWeight(WEntry e, BiomeType biome, Season season)
        {
            // The current weather, unless clear, keeps only 30% of its weight so a change is
            // favoured: rain weight 10 while raining becomes 3, and in winter 2.64.
            float w = e.K == Weather.Kind && e.K != WeatherKind.Clear ? e.W * 0.3f : e.W;
            // Seasonless biomes use the weight without seasonal scaling.
            if (Climate.Of(biome).Seasonless) return w;
            bool isRain = e.K == WeatherKind.Rain, isStorm = e.K == WeatherKind.Storm, isSnow = e.K == WeatherKind.Snow, isFog = e.K == WeatherKind.Fog;
            switch (season)
            {
                case Season.Spring: if (isRain) w *= 1.25f; if (isFog) w *= 1.15f; break;
                case Season.Summer: if (isRain) w *= 0.82f; if (isStorm) w *= 1.3f; break;
                case Season.Autumn: if (isRain) w *= 1.08f; if (isFog) w *= 1.35f; break;
                case Season.Winter: if (isRain || isStorm) w *= 0.88f; if (isSnow) w *= 1.55f; if (isFog) w *= 1.15f; break;
            }
            return w;
        }
        /// <summary>Port of Sim.isWetAt — the full wetness ladder (ground + stream water + local puddle),
        /// not bare tile altitude.</summary>
        private bool IsWetAt(int tx, int ty)
        {
            WeatherState w = Weather;
            bool raining = w.Kind == WeatherKind.Rain || w.Kind == WeatherKind.Storm;
            // The checks run from broadest to most local: active rain on ground wetter than 0.35,
            // then stream water, then a puddle.
            if (raining && GroundWetness > 0.35f) return true;
            if (WorldGen.IsStreamWater(WorldSeed, tx, ty)) return true;
            // Puddle depth counts only as far as the ground is wet: wetness 0.8 with puddle 0.75
            // gives 0.6, which counts as wet.
            if (GroundWetness * PuddleLevelAt(tx, ty) > 0.5f) return true;
            return false;
        }

        // ── climate & season (see Climate.cs) ──────────────
        /// <summary>Port of Sim.season — the current calendar season.</summary>
        public Season Season { get { return Climate.SeasonAt(Time.DayFloat); } }
        public string SeasonName { get { return SeasonKo.ToKorean(Season); } }
        /// <summary>
        /// Combines biome, time of day and year, ambient light, weather and tile height into one
        /// temperature.
        /// </summary>
        public float TemperatureAt(int tx, int ty) { return Climate.Temperature(SimDefs.CachedBiomeAt(WorldSeed, tx, ty), Time.DayFloat, Time.Ambient, Weather.Kind, Weather.Intensity, SimDefs.CachedHeightAt(WorldSeed, tx, ty)); }
        /// <summary>Temperature on the player's tile; 15 when there is no player.</summary>
        public float TemperatureC { get { return Player != null ? TemperatureAt(MathJs.RoundI(Player.X), MathJs.RoundI(Player.Y)) : 15f; } }
        /// <summary>Biome on the player's tile; null-guarded (mid-rebuild snapshot window).</summary>
        public BiomeType PlayerBiome { get { return Player != null ? SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(Player.X), MathJs.RoundI(Player.Y)) : BiomeType.Grass; } }
        /// <summary>Port of Sim.climatePhase — snow only survives where the biome allows snow and
        /// it's cold enough; otherwise it turns to rain. Everything else passes through unchanged.</summary>
        private WeatherKind ClimatePhase(WeatherKind chosen, BiomeType biome, float intensity)
        {
            // Only precipitation kinds are checked; every other kind is returned unchanged.
            if (chosen != WeatherKind.Rain && chosen != WeatherKind.Storm && chosen != WeatherKind.Snow) return chosen;
            // Temperature uses the chosen weather and the player's tile height together with the
            // given biome.
            float t = Climate.Temperature(biome, Time.DayFloat, Time.Ambient, chosen, intensity, SimDefs.CachedHeightAt(WorldSeed, MathJs.RoundI(Player.X), MathJs.RoundI(Player.Y)));
            BiomeClimate cl = Climate.Of(biome);
            // Snow holds only where the biome allows snow and the temperature is at most 1.5;
            // otherwise it falls as rain. Rain and storm pass through unchanged.
            if (chosen == WeatherKind.Snow) return cl.AllowSnow && t <= 1.5f ? chosen : WeatherKind.Rain;
            return chosen;
        }

        // ── water & drought — mud & growth pressure (see Weather.cs) ───────
        /// <summary>Port of the sim.js droughtDays getter.</summary>
        public float DroughtDays
        {
            get
            {
                // A LastRainDayFloat below −900 means no rain has been recorded, which counts as a
                // full 5-day drought.
                if (LastRainDayFloat < -900f) return 5f;
                // Floored at 0 so a rain time ahead of the clock never gives negative days.
                return Mathf.Max(0, Time.DayFloat - LastRainDayFloat);
            }
        }
        /// <summary>Port of sim.droughtT — ramps from 0 at 2 dry days to 1 at 5 dry days.</summary>
        public float DroughtT { get { return Mathf.Clamp01((DroughtDays - 2f) / Mathf.Max(0.01f, 5f - 2f)); } }
        /// <summary>Port of sim.mud — derived from WaterTable.</summary>
        public float Mud { get { return Mathf.Clamp01(WaterTable * (2 - WaterTable)); } }
        /// <summary>Port of sim.mudSpeedMul — walking-speed scale while standing on wet ground.</summary>
        public float MudSpeedMul { get { return 1f - 0.18f * Mud; } }
        /// <summary>Port of sim.growthRateMul — rain surge, otherwise slowed by drought.</summary>
        public float GrowthRateMul
        {
            get
            {
                // Rain or storm triples growth whatever the drought.
                if (Weather.Kind == WeatherKind.Rain || Weather.Kind == WeatherKind.Storm) return 3f;
                // Growth drops from 1× to 0.2× across the drought ramp: DroughtT 0.5 gives 0.6.
                return Mathf.Lerp(1f, 0.2f, DroughtT);
            }
        }
        /// <summary>Port of sim.thirstRateMul — the thirst bar calls for a drink sooner in a drought.</summary>
        public float ThirstRateMul { get { return Mathf.Lerp(1f, 1.7f, DroughtT); } }
        /// <summary>Port of sim.morningMist — a light fog at dawn shortly after rain,
        /// burning off as the sun climbs.</summary>
        public float MorningMist
        {
            get
            {
                if (Time.CurrentPhase != Phase.Dawn) return 0f;
                float elapsedDays = Time.DayFloat - LastRainDayFloat;
                // Mist forms only during dawn and within 0.7 days after the last rain.
                if (elapsedDays < 0 || elapsedDays > 0.7f) return 0f;
                float dayProgress = 1f - elapsedDays / 0.7f;
                // Ambient is mapped from 0.15..1 onto 0..1, clamped, and run through a sine, so
                // mist peaks at mid-brightness and fades at either end.
                float ambient01 = (Time.Ambient - 0.15f) / 0.85f;
                float sunAngle = Mathf.Sin(Mathf.Max(0, Mathf.Min(1f, ambient01)) * (float)Math.PI);
                // Worked example: 0.35 days since rain gives 0.5; ambient 0.575 maps to 0.5 and
                // sin(π/2) is 1, so the mist is 0.5.
                return dayProgress * sunAngle;
            }
        }
        /// <summary>Port of sim.js puddleLevelAt: 0..1 standing water on a low-lying tile.
        /// A LOCAL depression test rather than a flood fill.</summary>
        public float PuddleLevelAt(int tx, int ty)
        {
            float h = SimDefs.CachedHeightAt(WorldSeed, tx, ty);
            // Tiles with non-positive height and beach tiles never hold puddles.
            if (h <= 0) return 0f;
            if (SimDefs.CachedBiomeAt(WorldSeed, tx, ty) == BiomeType.Beach) return 0f;
            float hN = SimDefs.CachedHeightAt(WorldSeed, tx, ty - 1), hS = SimDefs.CachedHeightAt(WorldSeed, tx, ty + 1);
            float hE = SimDefs.CachedHeightAt(WorldSeed, tx + 1, ty), hW = SimDefs.CachedHeightAt(WorldSeed, tx - 1, ty);
            float lowest = Mathf.Min(Mathf.Min(hN, hS), Mathf.Min(hE, hW));
            float highest = Mathf.Max(Mathf.Max(hN, hS), Mathf.Max(hE, hW));
            // The tile coordinates and the world seed are hashed into a stable 0..0.999 value, so
            // the same tile always gives the same result.
            uint w = unchecked((uint)(tx * 374761393 ^ ty * 668265263 ^ WorldSeed * 1274126177));
            float n01 = ((w ^ (w >> 13)) % 1000U) / 1000f;
            // Only a local low point holds water: the tile must be no higher than its lowest
            // neighbour.
            if (h > lowest) return 0f;
            // Lower tiles hold deeper water: height 2 or less gives 1, 4 or less 0.75, 7 or less
            // 0.5, and anything higher 0.3.
            float depth = h <= 2 ? 1f : h <= 4 ? 0.75f : h <= 7 ? 0.5f : 0.3f;
            float surround = highest - h;
            float fill;
            // A rim 2 or more above the tile fills the hollow fully and a rim of 1 fills it 0.65;
            // a flatter rim gives a shallow 0.3 puddle on about 40% of tiles. Example: height 3
            // with neighbours 3, 4, 5 and 6 gives depth 0.75 × fill 1 = 0.75.
            if (surround >= 2f) fill = 1f;
            else if (surround >= 1f) fill = 0.65f;
            else fill = n01 < 0.4f ? 0.3f : 0f;
            return Mathf.Min(1f, fill * depth);
        }

        /// <summary>
        /// Monsters hit the nearest worker in melee reach on their own SurvCd cooldown, separate
        /// from their attacks on the player.
        /// </summary>
        void MonstersAttackSurvivors(float dt)
        {
            if (Workers.Count == 0 || Monsters.Count == 0) return;
            for (int mi = 0; mi < Monsters.Count; mi++)
            {
                Monster m = Monsters[mi];
                // A monster whose cooldown reaches 0 this tick still waits until the next tick to
                // strike.
                if (m.SurvCd > 0) { m.SurvCd = Mathf.Max(0, m.SurvCd - dt); continue; }
                // Knocked-down, stunned, hit-stunned or winding-up monsters cannot strike.
                if (m.DownT > 0 || m.Stun > 0 || m.HitStun > 0 || m.Windup > 0) continue;
                // Only aggroed monsters, or any monster during a raid or inside base territory, go
                // after workers.
                if (!(m.Aggro || RaidActive || Base.InTerritory(m.X, m.Y))) continue;
                float reach = m.Range + 0.7f, reach2 = reach * reach;
                // Starting bestD at reach squared keeps only workers strictly inside Range + 0.7.
                WorkerNpc best = null; float bestD = reach2;
                for (int wi = 0; wi < Workers.Count; wi++)
                {
                    WorkerNpc w = Workers[wi];
                    if (w.Hp <= 0 || w.State == WorkerState.Down) continue;
                    float d = (w.X - m.X) * (w.X - m.X) + (w.Y - m.Y) * (w.Y - m.Y);
                    if (d < bestD) { bestD = d; best = w; }
                }
                if (best == null) continue;
                // Damage is 60% of Atk, rounded, with a floor of 2; Atk 0 falls back to 5. Atk 10
                // deals 6, Atk 2 deals 2.
                float dmg = Mathf.Max(2, MathJs.Round((m.Atk != 0 ? m.Atk : 5f) * 0.6f));
                best.Hp -= dmg;
                m.SurvCd = m.AttackInterval;
                // Keeps any longer alert already running and ensures at least 3 seconds.
                WorkerAlertT = Mathf.Max(WorkerAlertT, 3f);
                SpawnHit(best.X, best.Y, 0xFF5A5A, (int)dmg, best.X - m.X, best.Y - m.Y, 1.2f);
                BumpSatisfaction(best, -1.0f);
                best.Thought = "";
            }
        }

        /// <summary>Port of Sim.workerTendFarm. Returns true if the worker took farm work this tick.</summary>
        private bool WorkerTendFarm(WorkerNpc w, float dt, float sMul, float wMul)
        {
            // The shared _wkFarms list is reused to avoid allocation and is rebuilt from the
            // buildings on every call.
            List<Building> farms = _wkFarms; farms.Clear();
            for (int i = 0; i < Base.Buildings.Count; i++) { Building b = Base.Buildings[i]; if (b.Type == "farm") farms.Add(b); }
            if (farms.Count == 0) return false;
            Building target = null;
            // A ready farm anywhere takes priority over an unplanted one; within each group the
            // first in building order wins.
            for (int i = 0; i < farms.Count; i++) if (Base.FarmReady(farms[i])) { target = farms[i]; break; }
            if (target == null) { for (int i = 0; i < farms.Count; i++) if (string.IsNullOrEmpty(farms[i].Seed)) { target = farms[i]; break; } }
            if (target == null) return false;
            float fdx = target.Gx - w.X, fdy = target.Gy - w.Y, fd = BaseDefs.Hyp(fdx, fdy);
            w.FaceTarget = Mathf.Atan2(fdy, fdx);
            // Beyond 1.3 tiles the worker walks toward the farm at 2.6 × its speed multiplier,
            // which still counts as farm work.
            if (fd > 1.3f) { w.State = WorkerState.ToNode; _workerThink(w, "move", dt); SimDefs.MoveToward(w, target.Gx, target.Gy, 2.6f * sMul, dt); return true; }
            w.State = WorkerState.Gather; w.Swing = 0.36f;
            // Inside reach the worker stays in the gather pose; the actual harvest or plant waits
            // until GatherCd expires.
            if (w.GatherCd > 0) return true;
            w.GatherCd = 1.0f * wMul;
            _workerThink(w, "gather", dt);
            // Produce goes to base storage when the base has storage, otherwise straight into the
            // player's inventory.
            Dictionary<string, int> inv = Base.HasStorage() ? Base.Storage : Player.Inventory;
            if (Base.FarmReady(target)) Base.HarvestFarm(target, inv);
            else if (string.IsNullOrEmpty(target.Seed)) Base.PlantSeed(target, CROP_IDS[(w.Id + _tick) % CROP_IDS.Length]);
            return true;
        }
    }
}
