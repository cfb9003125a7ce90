/*
 * Runs the player's side of combat each tick. It covers auto-attacks on a targeted monster or a
 * sieged rival shelter, the charge dash and its impact, knockdowns, incoming damage and death, and
 * the helpers that pick targets. Melee strikes never subtract HP directly; they are queued through
 * ScheduleHit into _pendingHits with a delay, while the ranged and laser lines count down a cast
 * timer that ends in FireProjectile. UpdatePlayerAutoAttack and AttackTarget share the same Player
 * fields (CastTimer, CastMax, CastTick, AttackCd, TargetId), so a cast started by one path is
 * carried on by whichever runs next. NearAlive and LineTargets hand back reused list instances, so
 * a result must be consumed before the same helper is called again.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using FenleZo.World;
using static FenleZo.Core.GameConstants;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        // ---------- 통상 평타 ----------
        private void UpdatePlayerAutoAttack(float dt)
        {
            var p = Player;
            // Dead or dashing players never auto-attack.
            if (p.Dead || p.Dash != null) return;
            // Gathering, planting, collecting or an active capture suppress auto-attacks for the
            // whole tick, including siege swings.
            if (p.Cmd == CmdType.Gather || p.Cmd == CmdType.Plant || p.Cmd == CmdType.Collect || p.CaptureT > 0f) return;
            // 공성: 라이벌 쉼터가 근접 사거리 안이면 바라보고 직접 타격.
            if (p.SiegeRivalId is int sid)
            {
                RivalShelter tg = null;
                // Linear search by Id. If the sieged shelter is no longer in RivalShelters, the
                // siege id is cleared and control falls through to monster targeting in this same
                // tick.
                for (int i = 0; i < RivalShelters.Count; i++) if (RivalShelters[i].Id == sid) { tg = RivalShelters[i]; break; }
                if (tg == null) p.SiegeRivalId = null;
                else
                {
                    float siegeD = BaseDefs.Hyp(tg.X - p.X, tg.Y - p.Y);
                    const float siegeMelee = 1.4f;
                    // Siege reach is the player's Range plus a fixed 1.4, e.g. Range 1.5 gives
                    // 2.9, independent of any monster scale.
                    float melee = p.Range + siegeMelee;
                    if (siegeD <= melee)
                    {
                        p.Facing = Mathf.Atan2(tg.Y - p.Y, tg.X - p.X);
                        _aimFacing = p.Facing;
                        if (p.AttackCd <= 0f)
                        {
                            p.SwingTimer = 0.3f; p.LungeT = 0.16f;
                            p.LungeDX = Mathf.Cos(p.Facing); p.LungeDY = Mathf.Sin(p.Facing);
                            // Shelter damage is applied immediately rather than through
                            // ScheduleHit, so no hit delay, stealth multiplier or CombatT refresh
                            // happens here. A broken weapon deals a quarter of Atk.
                            DamageRivalCore(tg, p.Atk * (WeaponBroken() ? 0.25f : 1f));
                            p.AttackCd = p.AttackInterval;
                            TrackAction(ActionStatKey.Combat, 1f);
                            // The second WearWeapon argument is true when the voxel weapon carries
                            // a tool role.
                            var rw = VoxelWeapon(); if (rw != null) WearWeapon(1f, rw.Role != ToolRole.None);
                        }
                        // Inside siege reach this returns whether or not the cooldown has ended,
                        // so the siege keeps priority over any monster target. Outside reach it
                        // falls through.
                        return;
                    }
                }
            }
            if (p.TargetId == null) return;
            Monster t = null;
            // Only a living monster with the matching Id counts; a dead one is treated as gone.
            for (int i = 0; i < Monsters.Count; i++) if (Monsters[i].Id == p.TargetId.Value && Monsters[i].Hp > 0f) { t = Monsters[i]; break; }
            // Any monster selection is dropped, not only the one matching this target.
            if (t == null) { p.TargetId = null; if (Selected != null && Selected.Kind == SelKind.Monster) Selected = null; return; }

            // The weapon line decides between the cast-and-fire branch below and the melee swing
            // further down.
            var line = Progression.WeaponLineOf(p);
            float d = BaseDefs.Hyp(t.X - p.X, t.Y - p.Y);
            // 원거리 = 바라보는 방향에 있어야 조준 캐스팅 시작·발사.
            bool icOk = InFrontOf(p, t.X, t.Y);

            if (line == WeaponLine.Ranged || line == WeaponLine.Laser)
            {
                if (p.SkillCast != null) return;            // 스킬 캐스팅 중이면 스킬이 우선
                // A cast already in progress continues even while AttackCd is running; CastTick is
                // stamped every tick the cast is alive.
                if (p.CastTimer > 0f)
                {
                    p.CastTick = _tick;
                    // Leash of Range + 2.5: with Range 8 the cast breaks once the target is past
                    // 10.5, and no shot is fired.
                    if (d > p.Range + 2.5f) { p.CastTimer = 0f; p.CastMax = 0f; return; }
                    p.CastTimer -= dt;
                    // 전방 아니면 발사 보류.
                    if (p.CastTimer <= 0f) { p.CastTimer = 0f; p.CastMax = 0f; if (!icOk) { WarnNotFacing(); return; } FireProjectile(t, line); TrackAction(ActionStatKey.Combat, 1f); }
                    return;
                }
                // 원거리 평타: 사거리 안이고 쿨이 끝났으면 한 발 시작.
                if (d <= p.Range && p.AttackCd <= 0f)
                {
                    if (!icOk) { WarnNotFacing(); return; }
                    // Laser casts use the magic cast time and the player's magic attribute; Ranged
                    // uses the bow draw time and no attribute.
                    p.CastMagic = line == WeaponLine.Laser;
                    p.CastAttr = p.CastMagic ? PlayerMagicAttr() : null;
                    p.CastMax = p.CastMagic ? SimDefs.MAGIC_CAST_TIME : SimDefs.BOW_DRAW_TIME;
                    p.CastTimer = p.CastMax;
                    p.CastTick = _tick;
                }
                return;
            }

            // Melee reach grows with target size, and a Scale of 0 counts as 1: Range 1.5 against
            // Scale 2 gives 1.5 + 0.9 = 2.4.
            float attackRange = p.Range + (t.Scale != 0f ? t.Scale : 1f) * 0.45f;
            // This path never moves the player; out of reach or on cooldown it simply waits.
            if (d > attackRange || p.AttackCd > 0f) return;
            // 전방 아니면 타격 보류.
            if (!icOk) { WarnNotFacing(); return; }
            // A zero distance is replaced by 1 to avoid dividing by zero; the lunge direction is
            // then (0, 0).
            float invD = d != 0f ? d : 1f;
            float nfX = (t.X - p.X) / invD, nfY = (t.Y - p.Y) / invD;
            p.SwingTimer = 0.3f; p.LungeT = 0.16f;
            p.LungeDX = nfX; p.LungeDY = nfY;
            float ar = p.Atk * (WeaponBroken() ? 0.25f : 1f);
            // The primary target is queued at full raw attack.
            ScheduleHit(t, ar);
            // 광역 정면 부채꼴 — 주 타겟 외 사거리내 전방 몹에 0.45×.
            for (int ai = 0; ai < Monsters.Count; ai++)
            {
                // Splash reach uses each monster's own scale, and the monster must also be in
                // front. With ar 40, each extra hit queues 18.
                var m = Monsters[ai]; if (m == t || m.Hp <= 0f) continue;
                if (BaseDefs.Hyp(m.X - p.X, m.Y - p.Y) <= p.Range + (m.Scale != 0f ? m.Scale : 1f) * 0.45f && InFrontOf(p, m.X, m.Y))
                    ScheduleHit(m, ar * 0.45f);
            }
            var pw = VoxelWeapon(); if (pw != null) WearWeapon(1f, pw.Role != ToolRole.None);
            TrackAction(ActionStatKey.Combat, 1f);
            // Below 15 stamina the cooldown stretches by half, e.g. an interval of 0.8 becomes
            // 1.2.
            p.AttackCd = p.AttackInterval * (p.Stamina < 15f ? 1.5f : 1f);
        }

        /// <summary>
        /// Every queued hit refreshes the player's 5-second combat window. The stealth multiplier
        /// is read at queue time, so it is baked into RawAtk before the delay runs out.
        /// </summary>
        private void ScheduleHit(Monster target, float rawAtk, float delay = SimDefs.MELEE_HIT_DELAY, SkillVisual? skill = null)
        { Player.CombatT = 5f; _pendingHits.Add(new PendingHit { Target = target, RawAtk = rawAtk * StealthStrikeMul(), Delay = delay, Skill = skill }); }

        // ---------- 돌진(차지) ----------
        private bool UpdateDash(float dt)
        {
            var p = Player;
            var dash = p.Dash;
            // Returns false only when no dash exists. It returns true for every dash tick,
            // including the one that finishes it.
            if (dash == null) return false;
            float prevX = p.X, prevY = p.Y;
            dash.T += dt;
            // u is progress clamped to 1. The ease makes motion front-loaded: at u = 0.5, e =
            // 0.75, so three quarters of the path is covered at half time.
            float u = Mathf.Min(1f, dash.T / dash.Dur);
            float e = 1f - (1f - u) * (1f - u); // easeOutQuad
            // Position is set absolutely from the start and end points rather than stepped, so it
            // lands exactly on (Tx, Ty) when u reaches 1.
            p.X = dash.Fx + (dash.Tx - dash.Fx) * e;
            p.Y = dash.Fy + (dash.Ty - dash.Fy) * e;
            // While a dodge is running, facing is left alone; otherwise it points along the dash.
            if (p.DodgeT <= 0f) p.Facing = Mathf.Atan2(dash.Ty - dash.Fy, dash.Tx - dash.Fx);
            if (dash.Charge != null)
            {
                _dustCd -= dt;
                // Only charge dashes leave dust, one puff every 0.025 s at the position from
                // before this tick's move.
                if (_dustCd <= 0f) { _dustCd = 0.025f; SpawnDust(prevX, prevY); }
                Say("");
            }
            else Say("");
            if (u >= 1f)
            {
                // The impact fires only once the charge dash completes; the dash is cleared after
                // it.
                if (dash.Charge != null) ChargeImpact(dash.Charge.TargetId);
                p.Dash = null;
            }
            return true;
        }

        // 돌진: 3~11 거리의 사냥감에게 쏘아간다.
        private bool TryCharge(Monster target, float d, float _dt)
        {
            var p = Player;
            if (p.Dash != null || p.ChargeCd > 0f) return false;
            // A charge only triggers between 3 and 11 units. Closer targets are swung at, and
            // farther ones are walked toward.
            if (d < 3f || d > 11f) return false;
            // The 18-second cooldown starts when the dash begins, not when it lands.
            p.ChargeCd = 18f;
            float invD = d != 0f ? d : 1f;
            float ux = (target.X - p.X) / invD, uy = (target.Y - p.Y) / invD;
            float attackRange = p.Range + (target.Scale != 0f ? target.Scale : 1f) * 0.45f;
            // The end point stops short of the target by 0.8 × attackRange: Range 1.5 and Scale 1
            // give attackRange 1.95, so the dash ends 1.56 before the target centre.
            float tx = target.X - ux * attackRange * 0.8f, ty = target.Y - uy * attackRange * 0.8f;
            // Duration scales with distance, with a floor: d = 10 gives 0.4 s, while d = 3 gives
            // 0.12, which is raised to 0.18.
            p.Dash = new Dash { Fx = p.X, Fy = p.Y, Tx = tx, Ty = ty, T = 0f, Dur = Mathf.Max(0.18f, d * 0.04f),
                Charge = new DashCharge(target.Id)
            };
            SpawnFloat(p.X, p.Y, "돌진!", FloatKind.Skill, 0xFFAE5A);
            return true;
        }
        // 돌진 도착 — 기절 + 충돌 피해.
        private void ChargeImpact(int targetId)
        {
            Monster t = null;
            // The target is looked up again by Id because it may have died during the dash; if no
            // living match remains, the impact does nothing.
            for (int i = 0; i < Monsters.Count; i++) if (Monsters[i].Id == targetId && Monsters[i].Hp > 0f) { t = Monsters[i]; break; }
            if (t == null) return;
            var pc = Player;
            float dx = t.X - pc.X, dy = t.Y - pc.Y, d = BaseDefs.Hyp(dx, dy);
            if (d == 0f) d = 1f;
            dx /= d; dy /= d;
            // Rank dampens the impact: n is 0.3 for bosses, 0.6 for elites and 1 otherwise. An
            // elite gets knockback 5.4 and 0.42 s of downtime.
            float n = t.Rank == MonsterRank.Boss ? 0.3f : t.Rank == MonsterRank.Elite ? 0.6f : 1f;
            t.Kbx = dx * 9f * n; t.Kby = dy * 9f * n;
            t.DownT = 0.7f * n;
            // Stun is only ever extended, never shortened, by the impact.
            t.Stun = Mathf.Max(t.Stun, t.DownT);
            float ar = pc.Atk * 1.5f * (WeaponBroken() ? 0.25f : 1f);
            // Impact damage is 1.5 × Atk (quartered if the weapon is broken), queued with a
            // near-instant 0.02 s delay instead of the melee default.
            ScheduleHit(t, ar, 0.02f);
            pc.SwingTimer = 0.3f;
            pc.WeaponGlow = 1f; pc.WeaponGlowColor = Col.A7;
            SpawnFloat(t.X, t.Y, "기절!", FloatKind.Skill, Col.Txt);
            SpawnHit(t.X, t.Y, t.Color ?? Col.M5, 10, dx, dy, 1.4f);
            Events.Emit(new VfxEvent { Name = "shock", X = t.X, Y = t.Y, Scale = 3f });
            Events.Emit(new CameraShake { Amount = 0.4f });
        }

        // 넘어짐 — 방향별 넉백 + 기절.
        // launch = 위로 띄움.
        private void KnockdownPlayer(float srcX, float srcY, float dur = PUSH_RING_T, bool launch = false)
        {
            var p = Player;
            // Dead or invulnerable players ignore knockdowns entirely.
            if (p.Dead || p.InvulnTimer > 0f) return;
            float dx = p.X - srcX, dy = p.Y - srcY, d = BaseDefs.Hyp(dx, dy);
            // A source exactly on the player gives d = 1 with zero offsets, so the push has no
            // direction.
            if (d == 0f) d = 1f;
            dx /= d; dy /= d;
            // Launches push sideways less hard (5 versus 8) than a plain knockdown.
            p.Kbx = dx * (launch ? 5f : 8f); p.Kby = dy * (launch ? 5f : 8f);
            // Downtime only grows; a shorter knockdown cannot cut an existing one.
            p.DownT = Mathf.Max(p.DownT, dur);
            if (launch) { p.LaunchDur = LAUNCH_DUR; p.LaunchT = LAUNCH_DUR; }
            SpawnFloat(p.X, p.Y, launch ? "공중!" : "넘어짐!", FloatKind.Skill, Col.A7, launch ? "⬆" : null);
            Events.Emit(new CameraShake { Amount = launch ? 0.7f : 0.5f });
        }

        private void HitPlayer(float atk, AttrKind? element = null, float? srcX = null, float? srcY = null, Monster attacker = null)
        {
            var p = Player;
            // The attacker's animation counter advances even when the hit is then ignored for a
            // dead or invulnerable player.
            if (attacker != null) attacker.AtkAnim++;  // 실제 타격 통지 — 클라 근접 스윙 싱크
            if (p.Dead || p.InvulnTimer > 0f) return;
            // 시전 중 피격 2회까지 방해 — 캐스트바가 0.5s씩 연장.
            if (p.SkillCast is SkillCast sc && (sc.Push ?? 0) < 2)
            {
                sc.Push = (sc.Push ?? 0) + 1;
                sc.T += 0.5f;
                if (sc.T > sc.Max) sc.Max = sc.T;
                Say("방해!");
            }
            // 민첩 회피 — 피해 0으로 빗나감.
            if (p.DodgeBonus > 0f && SimDefs.Random01() < p.DodgeBonus)
            {
                SpawnFloat(p.X, p.Y, "회피", FloatKind.Buff, 0x8FE3FF);
                return;
            }
            // Defense is applied by RollDamage before resistances and shields.
            var sr = SimDefs.RollDamage(atk, p.Def, 0.15f, 1.6f);
            float dmg = sr.Dmg;
            // 장비 속성 저항 감쇄 (PvE 피격)
            if (element != null)
            {
                // A missing resistance key leaves res at 0, so no reduction and no popup.
                p.EquipResist.TryGetValue(AttrKindUtil.ToKey(element.Value), out float res);
                if (res > 0f)
                {
                    // e.g. 40 damage against 0.25 resistance becomes 30.
                    dmg = Mathf.Max(0f, MathJs.Round(dmg * (1f - res)));
                    var ed = Materials.AttrDefs[element.Value];
                    SpawnFloat(p.X, p.Y, "내성", FloatKind.Skill, ed.Color, ed.Icon);
                }
            }
            if (p.Shield > 0f)
            {
                // The shield absorbs first: a 10 shield against 30 damage leaves 20 damage and
                // zeroes the shield timer.
                float ab = Mathf.Min(p.Shield, dmg);
                p.Shield -= ab;
                dmg -= ab;
                if (p.Shield <= 0f)
                {
                    // Shield used up — expire it immediately.
                    p.ShieldTimer = 0f;
                }
            }
            p.Hp -= dmg;
            p.HitFlash = 0.12f;
            p.CombatT = 5f;  // 자연 재생 억제 창
            // Stealth breaks on any hit that gets past the dodge, even one fully absorbed by the
            // shield.
            if (p.Stealthed)
            { p.Stealthed = false; p.StealthTimer = 0f; SpawnFloat(p.X, p.Y, "은신 해제", FloatKind.Buff, 0x9AA3B2); }
            if (element == AttrKind.Flame) FireVfx(p.X, p.Y, 1.5f); // 불 속성이면 플레이어도 화염
            if (p.RecallCast > 0f) CancelRecall("피격");
            if (p.CaveExitCast > 0f) CancelCaveExit("피격");
            if (p.Fishing > 0f) CancelFishing("피격");
            // 공격한 몹을 기억하고, 살아 있는 타겟이 없고 사정거리 안이면 그 몹을 타겟으로.
            if (attacker != null && attacker.Hp > 0f) { p.LastAttacker = attacker.Id; p.AggroT = 7f; }
            if (attacker != null && attacker.Hp > 0f && p.HasWeapon && !p.Dead)
            {
                Monster cur = null;
                if (p.TargetId != null)
                    for (int ti = 0; ti < Monsters.Count; ti++)
                        if (Monsters[ti].Id == p.TargetId.Value && Monsters[ti].Hp > 0f) { cur = Monsters[ti]; break; }
                // Retargeting only happens when no living target exists. Its reach uses the
                // attacker's full Scale plus AIM_REACH_PAD, wider than the 0.45 × Scale used for
                // swings.
                if (cur == null && BaseDefs.Hyp(attacker.X - p.X, attacker.Y - p.Y) <= p.Range + (attacker.Scale != 0f ? attacker.Scale : 1f) + AIM_REACH_PAD)
                {
                    p.TargetId = attacker.Id;
                    // The on-screen selection follows only for the local player.
                    if (p == LocalPlayer) Selected = new SelectedTarget { Kind = SelKind.Monster, Id = attacker.Id };
                }
            }
            // 가시갑옷 — 받은 피해 비례 반사
            if (p.ThornsBonus > 0f && dmg > 0f && attacker != null && attacker.Hp > 0f)
            {
                // Thorns reflect at least 1: 30 damage at 0.1 thorns reflects 3.
                float th = Mathf.Max(1f, MathJs.Round(dmg * p.ThornsBonus));
                attacker.Hp -= th; attacker.HitFlash = 0.12f;
                SpawnFloat(attacker.X, attacker.Y, th.ToString(), FloatKind.Skill, 0x8FE3A0);
                // A reflection can kill the attacker; KillMonster then gets its current list
                // index.
                if (attacker.Hp <= 0f) KillMonster(attacker, Monsters.IndexOf(attacker));
            }
            if (dmg > 0f)
            {
                // Without a source position the hit particles have no direction.
                float ux = 0f, uy = 0f;
                if (srcX != null && srcY != null)
                {
                    ux = p.X - srcX.Value; uy = p.Y - srcY.Value;
                    float d = BaseDefs.Hyp(ux, uy);
                    if (d == 0f) d = 1f;
                    ux /= d; uy /= d;
                }
                SpawnHit(p.X, p.Y, PlayerBodyColor(), 6, ux, uy, 1.7f);
            }
            // Nemesis stacks grow once per damaging hit, capped at 20, and reset on death.
            if (dmg > 0f && p.HasNemesis) p.NemesisStacks = Mathf.Min(20f, p.NemesisStacks + 1f);
            // Constitution grows on every hit that passes the dodge, even one reduced to zero
            // damage.
            Progression.GrowStat(ref p.Stats, StatType.Con, 0.07f);
            ApplyGrowth();
            // Death is checked last, after all effects of this hit are applied.
            if (p.Hp <= 0f) PlayerDie();
        }

        private void PlayerDie()
        {
            var p = Player;
            // Guards against a second death while already dead.
            if (p.Dead) return;
            // Undying works once until re-armed: it revives at 40% of MaxHp, rounded (250 gives
            // 100), with 3 s of invulnerability.
            if (p.HasUndying && p.UndyingReady)
            {
                p.UndyingReady = false;
                p.Hp = MathJs.Round(p.MaxHp * 0.4f);
                p.InvulnTimer = 3f;
                SpawnFloat(p.X, p.Y, "불사!", FloatKind.Buff, 0xFF6A8A);
                CraftMsg = "불사의 심장석 발동!";
                return;
            }
            p.Dead = true;
            p.Deaths++;
            p.NemesisStacks = 0f;
            LogAction("💫", "쓰러짐");
            p.RespawnTimer = 3f;
            p.Hp = 0f;
            // A grave is created at the player's position on a real death.
            CreateGraveAt(p); // 시체
        }

        // ---------- 전투 AI (팀) ----------
        private void AttackTarget(Monster target, float dt)
        {
            var p = Player;
            // Aim facing tracks the target on every call, whatever the outcome below.
            _aimFacing = Mathf.Atan2(target.Y - p.Y, target.X - p.X);
            var line = Progression.WeaponLineOf(p);
            string altName;
            // Only the lock message varies by weapon line.
            switch (line)
            {
                case WeaponLine.Laser:
                    altName = "주문";
                    break;
                case WeaponLine.Ranged:
                    altName = "투척";
                    break;
                default:
                    altName = "근접";
                    break;
            }
            string lockMsg = altName;
            float d = BaseDefs.Hyp(target.X - p.X, target.Y - p.Y);
            bool castable = line == WeaponLine.Ranged || line == WeaponLine.Laser;
            float attackRange = p.Range + (target.Scale != 0f ? target.Scale : 1f) * 0.45f;
            // Stall tracking runs only beyond attackRange plus 0.1. Inside that band the
            // timer and the best distance are reset.
            if (d > attackRange + 0.1f)
            {
                // 도달 못 하는 몬스터를 무한 추격하지 않게: 최소 거리가 줄지 않은 채
                // 2.5초가 지나면 4초간 그 몬스터를 포기.
                if (p.CombatApproachD == null || d < p.CombatApproachD.Value - 0.04f)
                { p.CombatApproachD = d; p.CombatStallT = 0f; }
                else
                {
                    p.CombatStallT += dt;
                    if (p.CombatStallT > 2.5f)
                    {
                        // The unreachable entry expires 4 seconds later on the wall clock, not on
                        // simulation time.
                        _unreachMonsters[target.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 4000;
                        // Clearing CombatTargetId drops the target so another can be chosen.
                        p.CombatStallT = 0f; p.CombatApproachD = null; p.CombatTargetId = null;
                        return;
                    }
                }
            }
            else { p.CombatStallT = 0f; p.CombatApproachD = null; }
            if (castable)
            {
                // ---- 주문 ----
                if (p.CastTimer > 0f)
                {
                    p.CastTick = _tick;
                    // The leash here is Range + 2, tighter than the auto-attack's 2.5. Breaking it
                    // cancels the cast and moves the player toward the target.
                    if (d > p.Range + 2f) { p.CastTimer = 0f; p.CastMax = 0f; Say(lockMsg); SimDefs.MoveToward(p, target.X, target.Y, p.Speed, dt); return; }
                    p.CastTimer -= dt;
                    Say(lockMsg);
                    // This path fires without any facing check.
                    if (p.CastTimer <= 0f) { p.CastTimer = 0f; p.CastMax = 0f; FireProjectile(target, line); }
                    return;
                }
                // Within Range a new cast starts only off cooldown. Beyond Range the player walks
                // straight toward the target centre.
                if (d <= p.Range)
                {
                    if (p.AttackCd <= 0f)
                    {
                        p.CastMagic = line == WeaponLine.Laser; p.CastAttr = p.CastMagic ? PlayerMagicAttr() : null;
                        p.CastMax = p.CastMagic ? SimDefs.MAGIC_CAST_TIME : SimDefs.BOW_DRAW_TIME; p.CastTimer = p.CastMax; p.CastTick = _tick;
                    }
                    Say(lockMsg);
                }
                else { Say(lockMsg); SimDefs.MoveToward(p, target.X, target.Y, p.Speed, dt); }
                return;
            }
            // ---- 근접 ----
            float invD = d != 0f ? d : 1f;
            float nfX = (target.X - p.X) / invD, nfY = (target.Y - p.Y) / invD;
            if (d <= attackRange)
            {
                if (p.AttackCd <= 0f)
                {
                    Say(lockMsg);
                    p.SwingTimer = 0.3f; p.LungeT = 0.16f;
                    p.LungeDX = nfX; p.LungeDY = nfY;
                    float ar = p.Atk * (WeaponBroken() ? 0.25f : 1f);
                    ScheduleHit(target, ar);
                    // Unlike the auto-attack, this splash ignores facing and hits every living
                    // monster in reach.
                    for (int ai = 0; ai < Monsters.Count; ai++)
                    {
                        var m = Monsters[ai]; if (m == target || m.Hp <= 0f) continue;
                        if (BaseDefs.Hyp(m.X - p.X, m.Y - p.Y) <= p.Range + (m.Scale != 0f ? m.Scale : 1f) * 0.45f)
                            ScheduleHit(m, ar * 0.45f);   // 표적 제외 광역 — 45%
                    }
                    var cw = VoxelWeapon(); if (cw != null) WearWeapon(1f, cw.Role != ToolRole.None);
                    p.AttackCd = p.AttackInterval * (p.Stamina < 15f ? 1.5f : 1f);
                    return;
                }
                Say(lockMsg);
                return;
            }
            // Out of melee reach, a charge is tried first; walking happens only when the charge is
            // refused.
            if (TryCharge(target, d, dt)) return;
            Say(lockMsg);
            // The approach point sits 0.9 × attackRange short of the target along the
            // line to it.
            SimDefs.MoveToward(p, target.X - nfX * attackRange * 0.9f, target.Y - nfY * attackRange * 0.9f, p.Speed, dt);
        }

        // Take every alive enemy within r of (x, y), sorted by distance to that point, at most n.
        private List<Monster> NearAlive(float x, float y, float r, HashSet<Monster> excl, int n)
        {
            // The returned list is the shared _cmbNearAlive, so the next call overwrites it.
            var list = _cmbNearAlive;
            list.Clear();
            // A non-positive n returns the emptied list without scanning.
            if (n <= 0) return list;
            for (int i = 0; i < Monsters.Count; i++)
            {
                var m = Monsters[i];
                if (excl.Contains(m) || m.Hp <= 0f || BaseDefs.Hyp(m.X - x, m.Y - y) > r) continue;
                list.Add(m);
            }
            // The comparer reads the sort origin from these fields, so they must be set before
            // Sort.
            _cmbSortX = x; _cmbSortY = y;
            _cmbByDist ??= CmbByDist; // 캐시된 델리게이트 — 틱당 인스턴스 할당 제거.
            list.Sort(_cmbByDist);
            // Truncation keeps the n nearest after sorting.
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        // 원점에서 목표 방향 직선 근처 — 가까운 순으로 최대 n마리(관통).
        private List<Monster> LineTargets(float px, float py, float tx, float ty, HashSet<Monster> excl, int n)
        {
            var list = _cmbLine;
            list.Clear();
            if (n <= 0) return list;
            // A zero-length line gives a zero direction, so every projection is 0 and every
            // monster is rejected.
            float dx = tx - px, dy = ty - py, ln = BaseDefs.Hyp(dx, dy);
            if (ln == 0f) ln = 1f;
            float ux = dx / ln, uy = dy / ln;
            for (int i = 0; i < Monsters.Count; i++)
            {
                var m = Monsters[i];
                if (excl.Contains(m) || m.Hp <= 0f) continue;
                float mx = m.X - px, my = m.Y - py;
                float pr = mx * ux + my * uy;
                // Only monsters ahead of the origin and at most 5 units past the target point
                // qualify.
                if (pr <= 0f || pr > ln + 5f) continue;
                // The cross product gives the distance to the line. With origin (0,0) and target
                // (10,0), a monster at (12,0.5) passes, while one at (16,0) fails on projection.
                float perp = Mathf.Abs(mx * uy - my * ux);
                if (perp > 1f) continue;
                list.Add(m);
            }
            // The projection comparer reads origin and direction from these fields.
            _cmbSortX = px; _cmbSortY = py; _cmbLineUx = ux; _cmbLineUy = uy;
            _cmbByProj ??= CmbByProj; // 캐시된 델리게이트 — 틱당 인스턴스 할당 제거.
            list.Sort(_cmbByProj);
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        // 반경 안에서 가장 가까운 살아 있는 몬스터 — 도달 불가 목록은 ignoreBlacklist 가 아니면 제외.
        private Monster NearestMonster(float x, float y, float radius, bool ignoreBlacklist = false)
        {
            Monster best = null;
            // Squared distances avoid a square root. The test is strict, so a monster exactly at
            // radius is excluded; with none inside, the result is null.
            float bestD2 = radius * radius;
            for (int i = 0; i < Monsters.Count; i++)
            {
                var m = Monsters[i];
                if (m.Hp <= 0f) continue;
                if (!ignoreBlacklist && IsUnreachMon(m.Id)) continue;
                float dx = m.X - x, dy = m.Y - y, d2 = dx * dx + dy * dy;
                if (d2 < bestD2) { bestD2 = d2; best = m; }
            }
            return best;
        }
        /// <summary>
        /// Every role except Guest has authority.
        /// </summary>
        public bool IsAuthority => Role != NetRole.Guest;
        /// <summary>
        /// Player is the active character when one is set; LocalPlayer is always the local slot.
        /// </summary>
        public Character Player => _active ?? Players[LocalIndex];
        public Character LocalPlayer => Players[LocalIndex];

        public ResourceNode NodeById(int id)
        {
            // The cached index is bounds-checked (the uint cast also rejects negatives) and its Id
            // verified before use.
            if (_nodeIx.TryGetValue(id, out int i) && (uint)i < (uint)Nodes.Count)
            { var k = Nodes[i]; if (k.Id == id) return k; }
            // On a cache miss a linear scan repairs the index entry.
            for (int k = 0; k < Nodes.Count; k++)
                if (Nodes[k].Id == id) { _nodeIx[id] = k; return Nodes[k]; }
            // An absent Id also removes any stale cache entry.
            _nodeIx.Remove(id);
            return null;
        }
        // 노드 재생 지연(ms) — 종류별 15분 / 10분 / 그 외 5분.
        static long RegrowMs(ResourceNodeType t)
        {
            switch (t)
            {
                case ResourceNodeType.Stone0:
                    return 900000L; // 900초 = 15분
                case ResourceNodeType.Grass0:
                    return 600000L; // 600초 = 10분
                default:
                    return 300000L; // 300초 = 5분
            }
        }
        /// <summary>
        /// Read-only view of the current act type.
        /// </summary>
        public ActType CurrentAct => _actType;
    }
}
