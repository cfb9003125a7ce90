/*
 * Resolves a skill type to its node definition, shows its glow, effect and ignite visuals, then
 * applies the effect for its EffectOp kind. All world access goes through ISkillCtx: player and
 * monster state, damage, projectiles, effects and speech. ProcSkill is the entry point: it writes
 * the power multiplier and direct flag into instance fields, runs ApplyEffect, and then resets
 * them to 1 and false. ApplyEffect reads those fields, so it sees non-default values only during
 * that call. Update is a separate per-tick step that counts down the player's shield, stun,
 * weapon-skill cooldown and glow timers.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>
    /// 액티브 스킬 발동 + 그 효과 쓰기. 월드·카메라가
    /// 필요한 일은 ISkillCtx 콜백으로.
    /// </summary>
    public sealed class SkillRuntime
    {
        private readonly ISkillCtx _ctx;
        /// <summary>
        /// Per-proc state. It is set only by ProcSkill for the length of one ApplyEffect call and
        /// is false at all other times.
        /// </summary>
        private bool _procDirect;
        /// <summary>
        /// Damage multiplier for the current proc. It is 1 outside ProcSkill.
        /// </summary>
        private float _procPow = 1f;

        // AoE 스크래치 — SkillRuntime 인스턴스 필드로 둬 호출마다 재할당을 없앤다.
        private readonly List<Monster> _scratchAoe = new List<Monster>(64);

        public SkillRuntime(ISkillCtx ctx) { _ctx = ctx; }

        // --- 발동 / 시각 매핑 ---
        private static string SkillFxName(string icon)
        {
            // Unlisted icons fall back to "nova", including icons that SkillColor does color, such
            // as "🩸" or "✨".
            switch (icon)
            {
                case "🔥": return "fire";
                case "💥": return "boom";
                case "☄️": return "meteor";
                case "❄️": case "🥶": case "🌨️": return "ice";
                case "⚡": return "lightning";
                case "🪨": return "shock";
                case "🌪️": case "🌀": case "💨": return "tornado";
                case "🐍": return "poison";
                default: return "nova";
            }
        }

        /// <summary>
        /// Returns a 0xRRGGBB color. Icons that are not listed get the default warm yellow.
        /// </summary>
        private static int SkillColor(string icon)
        {
            switch (icon)
            {
                case "🔥": case "💥": case "☄️": return 0xff7a2a;
                case "❄️": case "🥶": case "🌨️": return 0x66d2ff;
                case "🩸": case "☠️": case "💢": return 0xff4d6a;
                case "😵": return 0xb06cff;
                case "✨": case "🔆": case "⚡": case "🌟": return 0xffe066;
                case "🪨": return 0xc9a36a;
                case "🌪️": case "🌀": case "💨": return 0xffae5a;
                default: return 0xffd479;
            }
        }

        /// <summary>틱당 스킬 쿨/버프 타이머.</summary>
        public void Update(float dt)
        {
            var pl = _ctx.Player;
            // The shield amount is cleared on the tick its timer crosses zero. For example, a
            // timer at 0.05 with dt 0.1 ends at -0.05 and sets Shield to 0.
            if (pl.ShieldTimer > 0) { pl.ShieldTimer -= dt; if (pl.ShieldTimer <= 0) pl.Shield = 0; }
            // The timers below can go slightly negative. They are only compared with > 0, so that
            // does no harm.
            if (pl.Stun > 0) pl.Stun -= dt;
            if (pl.WeaponSkillCd > 0) pl.WeaponSkillCd -= dt;
            if (pl.WeaponGlow > 0) pl.WeaponGlow -= dt;
        }

        /// <summary>
        /// 스킬 발동 — 시각 효과를 낸 뒤 효과를 적용한다.
        /// powMul: 데미지 보정(0 이하면 1).
        /// direct: true 면 활/지팡이 라인이라도 발사체 대신 직접 타격한다.
        /// </summary>
        public void ProcSkill(string skillType, Monster target, float powMul = 1f, bool direct = false)
        {
            NodeDef def;
            // An unknown type, or a node with no Effect, returns before any glow or visual is
            // produced.
            if (!SkillNodes.NODE_BY_TYPE.TryGetValue(skillType, out def) || def.Effect == null) return;
            var p = _ctx.Player;
            p.WeaponGlow = 1; // 무기가 발광
            p.WeaponGlowColor = SkillColor(def.Icon);
            var fx = SkillFxName(def.Icon);
            var cx = target != null ? target.X : p.X;
            var cy = target != null ? target.Y : p.Y;
            float? vfxR = null;
            // Whirlwind always centers on the player with radius 1.3, even when a target is given.
            if (skillType == "sk_w_whirlwind") { // 토네이도는 캐릭터 중심 원형 — 크기=범위(1.3)
                cx = p.X; cy = p.Y; vfxR = 1.3f;
            }
            _ctx.Vfx?.Invoke(fx, cx, cy, vfxR);
            // Fire and meteor also leave an ignite area at the effect center: radius 3.4 for
            // meteor and 2.6 for fire.
            if (fx == "fire" || fx == "meteor")
                _ctx.Ignite?.Invoke(cx, cy, fx == "meteor" ? 3.4f : 2.6f);
            // A non-positive multiplier becomes 1. For example, 0 gives 1 and 1.5 stays 1.5.
            _procPow = powMul > 0 ? powMul : 1;
            _procDirect = direct;
            ApplyEffect(skillType, target);
            // Reset so that later procs start from the defaults.
            _procPow = 1; _procDirect = false;
        }

        /// <summary>
        /// 스킬 효과 근간 — EffectOp 종류별로 해석.
        /// </summary>
        private void ApplyEffect(string skillType, Monster target)
        {
            // Uses the indexer without a check because ProcSkill has already confirmed that the
            // key exists.
            var def = SkillNodes.NODE_BY_TYPE[skillType];
            var op = def.Effect;
            if (op == null) return; // nexus 셸 → 영구 패시브, 발동 효과 없음

            var p = _ctx.Player;
            var m = target;
            var vis = new SkillVisual(def.Icon, SkillColor(def.Icon));
            var pow = _procPow;

            switch (op.Op)
            {
                case EffectOp.Kind.Damage: // swing / aoePulse / reap / verdict
                {
                    // Example: Atk 40, Pct 150 and pow 1.2 give 40 × 1.5 × 1.2 = 72.
                    var amt = p.Atk * (op.Pct / 100f) * pow;
                    if (op.ExecHp.HasValue) { // verdict — 표적 체력 임계 이하만 즉시
                        // Execute only below the threshold. With MaxHp 200 and ExecHp 25 it fires
                        // only when Hp ≤ 50. Otherwise the break also skips the shout.
                        if (m == null || m.Hp > m.MaxHp * (op.ExecHp.Value / 100f)) break;
                        p.SwingTimer = 0.3f;
                        _ctx.DealToMonster(m, amt, vis);
                        _ctx.PushFx(m.X, m.Y, 0.9f, 0.25f);
                    }
                    else if (op.Shape == DamageShape.Single)
                    {
                        if (m == null) break;
                        var line = Progression.WeaponLineOf(p); // 근접/직결 = 단일 타격
                        p.SwingTimer = 0.3f;
                        // Bow and wand lines hand the damage to a projectile unless the proc is
                        // direct. Every other line hits at once.
                        if (!_procDirect && (line == WeaponLine.Bow || line == WeaponLine.Wand))
                            _ctx.SkillProjectile(m, amt, vis, line == WeaponLine.Bow ? ProjKind.Arrow : ProjKind.Bolt);
                        else
                        {
                            _ctx.DealToMonster(m, amt, vis);
                            _ctx.PushFx(m.X, m.Y, 0.9f, 0.25f);
                        }
                    }
                    else // Radial | Cone | HpScale
                    {
                        // 표적 중심(표적이 없거나 회오리면 캐릭터 중심)
                        float cx = m != null && skillType != "sk_w_whirlwind" ? m.X : p.X;
                        // The area is centered on the target, but on the player when there is no
                        // target or the skill is whirlwind.
                        float cy = m != null && skillType != "sk_w_whirlwind" ? m.Y : p.Y;
                        if (op.Shape == DamageShape.HpScale) p.SpinTimer = 0.6f; // 360° 회전
                        else p.SwingTimer = 0.3f; // Radial=내려찍기, Cone=휘두르기
                        // Compares squared distances, so no square root is needed. A radius of 2
                        // includes monsters with dx² + dy² ≤ 4.
                        var aoeR2 = op.Radius * op.Radius;
                        _scratchAoe.Clear();
                        // The loop walks a snapshot, so any change DealToMonster makes to the
                        // monster collection does not disturb it. The list is reused to avoid
                        // allocating each time.
                        foreach (var mm in _ctx.Monsters) _scratchAoe.Add(mm);
                        foreach (var mm in _scratchAoe)
                        {
                            var ddx = mm.X - cx; var ddy = mm.Y - cy;
                            if (ddx * ddx + ddy * ddy <= aoeR2) _ctx.DealToMonster(mm, amt, vis);
                        }
                        // Animals in the same circle take the same amount.
                        _ctx.AoeAnimals(cx, cy, op.Radius, amt);
                        _ctx.PushFx(cx, cy, op.Radius, 0.35f);
                    }
                    // Every damage branch that reaches this point shouts the skill name. Early
                    // breaks skip it.
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Charge: // 대쉬 — 표적 방향으로 최대 Dist 이동 후 타격
                {
                    if (m == null) break;
                    var ddx = m.X - p.X; var ddy = m.Y - p.Y;
                    // If the player stands on the target, the length becomes 1 so the division
                    // below stays finite.
                    var len = HypotOr1(ddx, ddy);
                    // The dash stops at the target. With Dist 5 and the target 3 away, step is 3.
                    var step = Mathf.Min(op.Dist, len);
                    var nx = p.X + ddx / len * step;
                    var ny = p.Y + ddy / len * step;
                    // Only a dash record is stored here. Its duration is step/16 clamped to
                    // 0.12–0.32: step 3 gives 0.1875, step 1 gives 0.12 and step 8 gives 0.32.
                    p.Dash = new Dash
                    {
                        Fx = p.X, Fy = p.Y, Tx = nx, Ty = ny, T = 0,
                        Dur = Mathf.Min(0.32f, Mathf.Max(0.12f, step / 16f)),
                    };
                    p.SwingTimer = 0.3f;
                    _ctx.PushFx(nx, ny, 0.8f, 0.2f);
                    // Damage lands now and does not wait for the dash to finish.
                    _ctx.DealToMonster(m, p.Atk * (op.Pct / 100f) * pow, vis);
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Dot: // 출혈/맹독 — Pct×Atk 를 Dur동안 Tick초마다
                {
                    if (m == null) break;
                    // The per-tick damage is rounded and never below 1. For example, Atk 10 and
                    // Pct 4 give 0.4, which rounds to 0 and is raised to 1.
                    var per = Mathf.Max(1f, MathJs.Round(p.Atk * (op.Pct / 100f) * pow));
                    var isPoison = def.Icon == "🐍";
                    // Replaces any bleed or poison already on the monster instead of stacking with
                    // it.
                    m.Bleed = new Bleed
                    {
                        Dmg = per, T = op.Dur, Iv = op.Tick, Acc = 0,
                        // 출혈의 빨간 피 / 맹독의 초록 독 → 색·아이콘을 분리한다.
                        Color = isPoison ? 0x8ad04a : 0xff4d6a, Icon = def.Icon, Poison = isPoison,
                    };
                    _ctx.PushFx(m.X, m.Y, 0.5f, 0.25f);
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Heal: // 회복 — Pct% 최대 체력
                {
                    // The heal is not scaled by pow. The amount shown is the full h, even when the
                    // MaxHp cap clips it.
                    var h = MathJs.Round(p.MaxHp * (op.Pct / 100f));
                    p.Hp = Mathf.Min(p.MaxHp, p.Hp + h);
                    _ctx.PushFx(p.X, p.Y, 0.8f, 0.3f);
                    _ctx.PushFloat(p.X, p.Y, "+" + h, FloatKind.Heal, 0x7cff8a, "💚");
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Lifesteal: // 흡혈 — 공격력의 Pct% 만큼 회복
                {
                    // Unlike Heal, this scales with Atk and pow. It shows only a float and no
                    // shout.
                    var h = MathJs.Round(p.Atk * (op.Pct / 100f) * pow);
                    p.Hp = Mathf.Min(p.MaxHp, p.Hp + h);
                    _ctx.PushFloat(p.X, p.Y, "+" + h, FloatKind.Heal, 0x7cff8a, "🧛");
                    break;
                }
                case EffectOp.Kind.Shield: // 결계 — Pct% 최대 체력 보호막 Dur초(대체)
                {
                    // The new shield overwrites the old one and does not add to it. Update clears
                    // it when ShieldTimer runs out.
                    var sh = MathJs.Round(p.MaxHp * (op.Pct / 100f));
                    p.Shield = sh; p.ShieldTimer = op.Dur;
                    _ctx.PushFx(p.X, p.Y, 0.9f, 0.3f);
                    _ctx.PushFloat(p.X, p.Y, "+" + sh, FloatKind.Buff, 0x7aa2ff, "🛡️");
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Stealth: // 은신 — Dur초
                    p.Stealthed = true; p.StealthTimer = op.Dur;
                    _ctx.PushFx(p.X, p.Y, 0.9f, 0.35f);
                    _ctx.PushFloat(p.X, p.Y, "은신", FloatKind.Buff, 0x9aa3b2, "👻");
                    _ctx.Say(def.Name + "!");
                    break;
                case EffectOp.Kind.Stun:
                    if (m == null) break;
                    // Keeps the longer of the existing stun and the new one.
                    m.Stun = Mathf.Max(m.Stun, op.Dur);
                    _ctx.PushFx(m.X, m.Y, 0.6f, 0.3f);
                    _ctx.Say(def.Name + "!");
                    break;
                case EffectOp.Kind.Slow:
                    if (m == null) break;
                    // The duration keeps the longer value, but the slow multiplier is always
                    // overwritten by this skill's Mul.
                    m.Slow = Mathf.Max(m.Slow, op.Dur); m.SlowMul = op.Mul;
                    _ctx.DealToMonster(m, p.Atk * 1f * pow, vis); // 1타 + 둔화
                    _ctx.Say(def.Name + "!");
                    break;
                case EffectOp.Kind.Interrupt: // 시전 중단 + 재시전 잠금
                    if (m == null) break;
                    // Cancels any cast in progress and then blocks recasting for at least Dur.
                    m.CastTimer = 0; m.CastMax = 0;
                    m.CastLockT = Mathf.Max(m.CastLockT, op.Dur);
                    _ctx.PushFx(m.X, m.Y, 0.6f, 0.25f);
                    _ctx.PushFloat(m.X, m.Y, "차단!", FloatKind.Skill, 0xffe066, def.Icon);
                    _ctx.Say(def.Name + "!");
                    break;
                case EffectOp.Kind.Teleport: // 도약 급습 — Dist만큼 표적 방향(없으면 시선 거리 내에서 가장 가까운 몬스터)
                {
                    // Without a target, it picks the nearest monster within Sight. If none is
                    // found, the player stays put but the effect and shout still play.
                    var m2 = m ?? NearestEnemy(p.Sight);
                    if (m2 != null)
                    {
                        var dx = m2.X - p.X; var dy = m2.Y - p.Y;
                        var len = HypotOr1(dx, dy);
                        // Moves the full Dist instantly and can pass the target. With Dist 4 and
                        // the target 1 away, the player ends 3 beyond it.
                        p.X += dx / len * op.Dist; p.Y += dy / len * op.Dist;
                    }
                    _ctx.PushFx(p.X, p.Y, 0.7f, 0.2f);
                    _ctx.Say(def.Name + "!");
                    break;
                }
                case EffectOp.Kind.Nexus:
                case EffectOp.Kind.Trap:
                    // Nexus and trap kinds produce no visual feedback from this method and no
                    // shout.
                    break; // 셸/함정 — 효과 없음
            }
        }

        /// <summary>
        /// Returns the closest monster strictly inside maxR, or null. A monster exactly at maxR is
        /// not chosen.
        /// </summary>
        private Monster NearestEnemy(float maxR)
        {
            var p = _ctx.Player;
            Monster found = null; var d = maxR * maxR;
            foreach (var m in _ctx.Monsters)
            {
                var dx = m.X - p.X; var dy = m.Y - p.Y; var dd = dx * dx + dy * dy;
                if (dd < d) { d = dd; found = m; }
            }
            return found;
        }

        // 0 벡터 보호 — 길이가 0이면 1
        private static float HypotOr1(float dx, float dy)
        {
            var s = Mathf.Sqrt(dx * dx + dy * dy);
            // For a zero vector, the caller's dx/len and dy/len become 0, so no movement results.
            return s != 0 ? s : 1;
        }
    }
}
