/*
 * Handles player skill casting, the weapon skill bar and the stat and resource rebuilds that
 * follow growth or passive changes. CastLoadoutSkill, which keeps cooldowns in LoadoutCd by slot,
 * and CastSkillId, which keeps them in the SkillCd dictionary by id, run the same checks: one cast
 * at a time, global cooldown, weapon, target pick, facing and interrupt validity. Each then either
 * fires at once through Skills.ProcSkill or stores a SkillCast that UpdateSkillCast counts down
 * and resolves, sometimes as a bolt whose effect waits in _pendingProcs. Skill bar entries are
 * prefixed keys in the first six quickslots, and any item they displace goes back to Inventory.
 * SyncWeaponSkills rebuilds OwnedFragments, the bar and the loadout from the equipped weapon,
 * while ApplyPassiveTree and ApplyGrowth re-derive stats, apply cached passive auras and clamp
 * resources.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using FenleZo.Core;
using FenleZo.Data;

using Enemy = FenleZo.Sim.Monster;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Returns true when the skill in loadout slot 0..5 fired or started casting. A failed
        /// guard returns false and spends nothing here. Stealth is handled before target selection
        /// because it takes no target, and only that branch sets GcdTimer.
        /// </summary>
        public bool CastLoadoutSkill(int slot)
        {
            var p = Player;
            // Runs before any read of SkillLoadout or LoadoutCd.
            EnsureLoadout(p);
            if (slot < 0 || slot >= 6) return false;
            var id = p.SkillLoadout[slot];
            if (string.IsNullOrEmpty(id)) return false;
            if (p.LoadoutCd[slot] > 0f) return false;
            if (p.GcdTimer > 0f) return false;
            if (!p.HasWeapon) { Notice = "무기가 없어요"; return false; }
            // The meta entry supplies Cooldown, CastTime and Icon for everything below, so ids
            // missing from PROC_SKILL_BY_ID can never be cast.
            if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var meta)) return false;
            // A pending SkillCast blocks every new skill until it completes or is cancelled in
            // UpdateSkillCast.
            if (p.SkillCast != null) return false;

            // Stealth skips the target, range and facing checks. A Cooldown of 0 is replaced by 1
            // second.
            if (id == "sk_r_stealth")
            {
                if (!TryCastStealth()) return false;
                p.LoadoutCd[slot] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
                p.GcdTimer = GCD;
                return true;
            }

            // Prefers the current live target within 11 units and otherwise falls back to the
            // nearest monster within 11.
            var pick = _skillTarget();
            if (pick.TooFar) { WarnNotice = "대상이 너무 멀리 있습니다."; return false; }
            var target = pick.Target;
            if (target == null) { WarnNotice = "대상이 없습니다."; return false; }
            // Facing is required. See InFrontOf for the half-plane test.
            if (!InFrontOf(p, target.X, target.Y)) { WarnNotFacing(); return false; }
            if (_interruptTargetInvalid(id, target)) return false;

            // For cast-time skills energy is only checked here. UpdateSkillCast deducts it when
            // the cast completes, after checking it again. Slot is recorded so that completion
            // writes LoadoutCd rather than SkillCd.
            if (meta.CastTime > 0f)
            {
                const ResourceType res0 = ResourceType.Energy;
                // For example, with 10 energy and a cost of 15 the cast is refused with a warning.
                if (p.Resources[res0] < _skillCost(meta, p))
                {
                    WarnNotice = _sklResKo(res0) + "이 부족합니다";
                    return false;
                }
                if (!_commitSkillCost(p, meta, false)) return false;
                SetPlayerTarget(target.Id);
                TrackAction(ActionStatKey.Combat, 1f);
                p.SkillCast = new SkillCast
                {
                    Id = id,
                    TargetId = target.Id,
                    T = meta.CastTime,
                    Max = meta.CastTime,
                    Slot = slot,
                };
                return true;
            }
            // The instant path sets the swing timer to 0.3 and procs at power 1 + ProcPowerBonus,
            // so a bonus of 0.25 gives 1.25.
            if (!_commitSkillCost(p, meta, true)) return false;
            SetPlayerTarget(target.Id);
            TrackAction(ActionStatKey.Combat, 1f);
            p.SwingTimer = 0.3f;
            Skills.ProcSkill(id, target, 1f + p.ProcPowerBonus, false);
            // _interruptTargetInvalid has already ensured the target is casting, so reaching this
            // point counts as a successful interrupt. MKindName falling back to null yields the
            // generic name.
            if (_isInterruptSkill(id))
                LogAction(meta.Icon, "인터럽트 성공 — " + (SimDefs.MKindName(target.Kind) ?? "몬스터"));
            p.LoadoutCd[slot] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
            return true;
        }

        /// <summary>
        /// Returns true when the target is within 0.3 units (0.09 is 0.3 squared), where the
        /// direction would be meaningless. Otherwise it checks that the offset's dot product with
        /// the facing unit vector (cos f, sin f) is positive. For example, with facing 0, dx = 2
        /// and dy = 5 give 2 (true), dx = -1 gives -1 (false), and a target exactly at 90 degrees
        /// gives 0 (false).
        /// </summary>
        private bool InFrontOf(Character p, float tx, float ty)
        {
            float dx = tx - p.X, dy = ty - p.Y;
            if (dx * dx + dy * dy < 0.09f) return true;
            float f = p.Facing;
            return UnityEngine.Mathf.Cos(f) * dx + UnityEngine.Mathf.Sin(f) * dy > 0f;
        }
        /// <summary>
        /// Shows the warning only when _faceWarnCd is not positive (NaN also passes the negated
        /// test), then sets it to 0.8. Further failures stay silent until the value drops to zero
        /// or below again.
        /// </summary>
        private void WarnNotFacing()
        {
            if (!(_faceWarnCd > 0f)) { _faceWarnCd = 0.8f; WarnNotice = "대상이 정면에 있어야 합니다."; }
        }
        /// <summary>
        /// An id counts as an interrupt skill only if its node exists, has an Effect, and that
        /// Effect's Op is Interrupt.
        /// </summary>
        private static bool _isInterruptSkill(string id)
            => FenleZo.Data.SkillNodes.NODE_BY_TYPE.TryGetValue(id, out var n) && n.Effect != null
               && n.Effect.Op == FenleZo.Data.EffectOp.Kind.Interrupt;
        /// <summary>
        /// Returns true to block only when an interrupt skill targets a monster whose CastTimer is
        /// not positive. Non-interrupt skills are never blocked here.
        /// </summary>
        private bool _interruptTargetInvalid(string id, Enemy target)
        {
            if (!_isInterruptSkill(id)) return false;
            if (target.CastTimer > 0f) return false;
            WarnNotice = "대상이 시전 중이 아닙니다.";
            return true;
        }

        /// <summary>
        /// If the player has a TargetId whose monster is alive, that monster is used when within 11
        /// units by BaseDefs.Hyp. When it is farther away, TooFar is returned with no fallback to
        /// another monster. A missing or dead target falls back to NearestMonster within 11.
        /// </summary>
        private SkillTargetPick _skillTarget()
        {
            var p = Player;
            if (p.TargetId.HasValue)
            {
                Enemy found = null;
                for (int i = 0; i < Monsters.Count; i++)
                {
                    var m = Monsters[i];
                    if (m.Id == p.TargetId.Value && m.Hp > 0f) { found = m; break; }
                }
                if (found != null)
                {
                    float dx = found.X - p.X, dy = found.Y - p.Y;
                    if (BaseDefs.Hyp(dx, dy) > 11f) return new SkillTargetPick { Target = null, TooFar = true };
                    return new SkillTargetPick { Target = found, TooFar = false };
                }
            }
            return new SkillTargetPick { Target = NearestMonster(p.X, p.Y, 11f, false), TooFar = false };
        }

        // -- Skill bar: weapon-skill icons share the six quick-use slots (displacing items in
        //    them into the inventory).
        public List<string> SkillBarIds()
        {
            // Scans every quickslot, not just the first six, and returns skill ids in slot order
            // with the prefix stripped.
            var ids = new List<string>();
            foreach (var s in Player.Quickslots)
                if (!s.IsEmpty && s.Key.StartsWith(SKILL_KEY_PREFIX))
                    ids.Add(s.Key.Substring(SKILL_KEY_PREFIX.Length));
            return ids;
        }
        public bool IsSkillOnBar(string id) => SkillBarIds().Contains(id);
        /// <summary>
        /// Requires a known proc skill that the player owns, and returns true without changes if
        /// the skill is already on the bar. It first fills the earliest empty slot among the first
        /// min(6, length) slots, then displaces the earliest non-skill slot. If all of those hold
        /// skills it sets a notice and fails.
        /// </summary>
        public bool AssignSkillToBar(string id)
        {
            var p = Player;
            if (!SkillNodes.PROC_SKILL_BY_ID.ContainsKey(id) || p.OwnedFragments == null || !p.OwnedFragments.Contains(id)) return false;
            if (IsSkillOnBar(id)) return true;
            int cap = UnityEngine.Mathf.Min(6, p.Quickslots.Length);
            for (int i = 0; i < cap; i++) if (p.Quickslots[i].IsEmpty) { p.Quickslots[i] = new QuickItem(SKILL_KEY_PREFIX + id, 0); return true; }
            for (int i = 0; i < cap; i++)
            {
                var s = p.Quickslots[i];
                if (s.Key == null || !s.Key.StartsWith(SKILL_KEY_PREFIX))
                {
                    // TryGetValue leaves cur at 0 when the key is absent, so counts add up. A slot
                    // with 3 items and an inventory holding 2 of them gives 5.
                    p.Inventory.TryGetValue(s.Key, out var cur);
                    p.Inventory[s.Key] = cur + s.Count;
                    p.Quickslots[i] = new QuickItem(SKILL_KEY_PREFIX + id, 0);
                    return true;
                }
            }
            Notice = "스킬은 " + 6 + "개까지 등록할 수 있어요";
            return false;
        }
        public int SkillBarCount()
        {
            // Counts skill entries in the first six slots of LocalPlayer, whereas the assignment
            // methods act on Player.
            var p = LocalPlayer; int cap = UnityEngine.Mathf.Min(6, p.Quickslots.Length), c = 0;
            for (int i = 0; i < cap; i++) if (!p.Quickslots[i].IsEmpty && p.Quickslots[i].Key.StartsWith(SKILL_KEY_PREFIX)) c++;
            return c;
        }
        public string SkillBarSlotId(int i)
        {
            var p = LocalPlayer;
            // Returns null when the index is outside both six and the quickslot length, or when
            // the slot is empty or holds an item.
            if (i < 0 || i >= 6 || i >= p.Quickslots.Length) return null;
            var s = p.Quickslots[i];
            if (s.IsEmpty || !s.Key.StartsWith(SKILL_KEY_PREFIX)) return null;
            return s.Key.Substring(SKILL_KEY_PREFIX.Length);
        }
        /// <summary>
        /// First removes the id from every quickslot so it appears once, then returns a displaced
        /// item to Inventory and writes the skill. Another skill already in the target slot is
        /// overwritten, not moved elsewhere.
        /// </summary>
        public bool AssignSkillToBarAt(int slot, string id)
        {
            var p = Player;
            if (!SkillNodes.PROC_SKILL_BY_ID.ContainsKey(id) || p.OwnedFragments == null || !p.OwnedFragments.Contains(id)) return false;
            if (slot < 0 || slot >= 6 || slot >= p.Quickslots.Length) return false;
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                var s = p.Quickslots[i];
                if (!s.IsEmpty && s.Key == SKILL_KEY_PREFIX + id) p.Quickslots[i] = QuickItem.None;
            }
            var existing = p.Quickslots[slot];
            if (!existing.IsEmpty && !existing.Key.StartsWith(SKILL_KEY_PREFIX))
            {
                p.Inventory.TryGetValue(existing.Key, out var cur); p.Inventory[existing.Key] = cur + existing.Count;
            }
            p.Quickslots[slot] = new QuickItem(SKILL_KEY_PREFIX + id, 0);
            return true;
        }
        /// <summary>
        /// Clears every copy of the skill. Inventory is untouched because skill entries are stored
        /// with count 0.
        /// </summary>
        public void RemoveSkillFromBar(string id)
        {
            var p = Player;
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                var s = p.Quickslots[i];
                if (!s.IsEmpty && s.Key == SKILL_KEY_PREFIX + id) p.Quickslots[i] = QuickItem.None;
            }
        }
        /// <summary>
        /// Remaining time comes only from the SkillCd dictionary (0 when absent), not from
        /// LoadoutCd. CdMax is the raw meta Cooldown, so it stays 0 where casting would substitute
        /// 1.
        /// </summary>
        public SkillCdState SkillBarCd(string id)
        {
            SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var meta);
            float cd = 0f;
            if (LocalPlayer.SkillCd != null) LocalPlayer.SkillCd.TryGetValue(id, out cd);
            return new SkillCdState { Cd = cd, CdMax = meta != null ? meta.Cooldown : 0f };
        }

        public GcdState GcdStateOf() => new GcdState { T = LocalPlayer.GcdTimer, Max = GCD };
        /// <summary>
        /// Cost is 0 for stealth and unknown ids. Ok holds when cost is 0 or less or when have is
        /// at least cost, so cost 20 with 15 energy gives Ok false. ResKo is an empty string when
        /// RESOURCE_KO has no entry.
        /// </summary>
        public SkillBarCost SkillBarCostOf(string id)
        {
            var p = LocalPlayer; SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var meta);
            const ResourceType res = ResourceType.Energy;
            float cost = (meta == null || id == "sk_r_stealth") ? 0f : _skillCost(meta, p);
            float have = p.Resources[res];
            bool hasKo = SkillGraphData.RESOURCE_KO.TryGetValue(res, out var ko);
            return new SkillBarCost { Cost = cost, Res = res, ResKo = hasKo ? ko : "", Have = have, Ok = cost <= 0f || have >= cost };
        }

        // -- Core skills ---

        private bool TryCastStealth()
        {
            var p = Player;
            if (p.CombatT > 0f) { WarnNotice = "전투 중에는 은신할 수 없습니다."; return false; }
            if (p.Stealthed) { WarnNotice = "이미 은신 중입니다."; return false; }
            Skills.ProcSkill("sk_r_stealth", null, 1f, false);
            TrackAction(ActionStatKey.Combat, 1f);
            return true;
        }

        /// <summary>
        /// When stealthed, it ends stealth, clears StealthTimer, shows float text and a camera
        /// shake, and returns a 2x multiplier. Because it consumes stealth, a second call right
        /// after returns 1.
        /// </summary>
        private float StealthStrikeMul()
        {
            var p = Player;
            if (!p.Stealthed) return 1f;
            p.Stealthed = false;
            p.StealthTimer = 0f;
            SpawnFloat(p.X, p.Y, "기습!", FloatKind.Crit, 0xFFD479, "");
            FenleZo.Core.Events.Emit(new CameraShake { Amount = 0.2f });
            return 2f;
        }
        /// <summary>
        /// Same flow as CastLoadoutSkill but keyed by id. It also requires ownership in
        /// OwnedFragments, checks the weapon through the EquippedWeapon string rather than
        /// HasWeapon, and keeps cooldowns in the lazily created SkillCd dictionary.
        /// </summary>
        public bool CastSkillId(string id)
        {
            var p = Player;
            if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out var meta)) return false;
            if (p.OwnedFragments == null || !p.OwnedFragments.Contains(id)) return false;
            if (p.SkillCd == null) p.SkillCd = new Dictionary<string, float>();
            if (p.SkillCd.TryGetValue(id, out var cd0) && cd0 > 0f) return false;
            if (p.GcdTimer > 0f) return false;
            if (string.IsNullOrEmpty(p.EquippedWeapon)) { Notice = "무기를 장착해야 스킬을 쓸 수 있어요"; return false; }
            if (p.SkillCast != null) return false; // 시전 중에는 다른 스킬을 못 건다

            if (id == "sk_r_stealth")
            {
                if (!TryCastStealth()) return false;
                if (p.SkillCd == null) p.SkillCd = new Dictionary<string, float>();
                p.SkillCd[id] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
                p.GcdTimer = GCD;
                return true;
            }

            var pick = _skillTarget();
            if (pick.TooFar) { WarnNotice = "대상이 너무 멀리 있습니다."; return false; }
            var target = pick.Target;
            if (target == null) { WarnNotice = "대상이 없습니다."; return false; }
            if (!InFrontOf(p, target.X, target.Y)) { WarnNotFacing(); return false; }
            if (_interruptTargetInvalid(id, target)) return false;

            if (meta.CastTime > 0f)
            {
                const ResourceType res = ResourceType.Energy;
                if (p.Resources[res] < _skillCost(meta, p))
                {
                    WarnNotice = _sklResKo(res) + "이 부족합니다";
                    return false;
                }
                if (!_commitSkillCost(p, meta, false)) return false;
                SetPlayerTarget(target.Id);
                TrackAction(ActionStatKey.Combat, 1f);
                // No Slot is set, so UpdateSkillCast writes this skill's cooldown into SkillCd on
                // completion.
                p.SkillCast = new SkillCast
                {
                    Id = id,
                    TargetId = target.Id,
                    T = meta.CastTime,
                    Max = meta.CastTime,
                };
                return true;
            }
            if (!_commitSkillCost(p, meta, true)) return false;
            SetPlayerTarget(target.Id);
            TrackAction(ActionStatKey.Combat, 1f);
            p.SwingTimer = 0.3f;
            Skills.ProcSkill(id, target, 1f + p.ProcPowerBonus, false);
            if (_isInterruptSkill(id))
                LogAction(meta.Icon, "인터럽트 성공 — " + (SimDefs.MKindName(target.Kind) ?? "몬스터"));
            p.SkillCd[id] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
            return true;
        }

        // -- Skill cast bar ---

        private void UpdateSkillCast(Character p, float dt)
        {
            var sc = p.SkillCast;
            if (sc == null) return;
            // Any nonzero movement input on either axis counts as moving.
            if (p.Dead || p.InMX != 0f || p.InMY != 0f || p.Stun > 0f || p.DownT > 0f)
            {
                p.SkillCast = null;
                Say("");
                return;
            }
            sc.T -= dt;
            Say("");
            if (sc.T > 0f) return;
            p.SkillCast = null;
            if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(sc.Id, out var meta)) return;
            Enemy target = null;
            for (int i = 0; i < Monsters.Count; i++)
            {
                var m = Monsters[i];
                if (m.Id == sc.TargetId && m.Hp > 0f) { target = m; break; }
            }
            if (target == null) { WarnNotice = "대상이 죽었거나 사라졌습니다."; return; }
            // Allows 12.5 units here against 11 at cast start, so a target drifting slightly away
            // still gets hit.
            if (BaseDefs.Hyp(target.X - p.X, target.Y - p.Y) > 12.5f) { WarnNotice = "대상이 너무 멀리 있습니다."; return; }
            if (!InFrontOf(p, target.X, target.Y)) { WarnNotFacing(); return; }

            const ResourceType res0 = ResourceType.Energy;
            float cost = _skillCost(meta, p);
            if (p.Resources[res0] < cost)
            {
                WarnNotice = _sklResKo(res0) + "이 부족합니다";
                return;
            }
            // Clamps at 0 even though energy was just checked against cost.
            p.Resources[res0] = UnityEngine.Mathf.Max(0f, p.Resources[res0] - cost);
            p.SwingTimer = 0.3f;
            // Cooldown goes back to wherever the cast came from: the loadout slot when Slot is
            // set, otherwise the per-id dictionary. A Cooldown of 0 becomes 1.
            if (sc.Slot.HasValue)
            {
                EnsureLoadout(p);
                p.LoadoutCd[sc.Slot.Value] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
            }
            else
            {
                if (p.SkillCd == null) p.SkillCd = new Dictionary<string, float>();
                p.SkillCd[sc.Id] = meta.Cooldown != 0 ? meta.Cooldown : 1f;
            }

            // 시전 완료 — 일부 스킬은 투사체로 전달해 착탄 시 효과를 발동한다.
            float pow = 1f + p.ProcPowerBonus;
            SkillNodes.NODE_BY_TYPE.TryGetValue(sc.Id, out var node);
            FenleZo.Data.EffectOp.Kind? op = node != null && node.Effect != null ? node.Effect.Op : null;
            // Skills with BurnField, Freeze, Ignite or Dazzle effects travel as a bolt and apply
            // on arrival. All other skills apply at once.
            if (op == FenleZo.Data.EffectOp.Kind.BurnField || op == FenleZo.Data.EffectOp.Kind.Freeze
                || op == FenleZo.Data.EffectOp.Kind.Ignite || op == FenleZo.Data.EffectOp.Kind.Dazzle)
                LaunchSkillBolt(sc.Id, target, pow);
            else Skills.ProcSkill(sc.Id, target, pow, false);
        }

        /// <summary>
        /// Returns null when not casting. Casting is the remaining time, so T 0.5 with Max 2 means
        /// three quarters have elapsed.
        /// </summary>
        public SkillCastState? SkillCastStateOf()
        {
            var sc = LocalPlayer.SkillCast;
            if (sc == null) return null;
            string icon = SkillNodes.PROC_SKILL_BY_ID.TryGetValue(sc.Id, out var m) ? m.Icon : "";
            return new SkillCastState { Casting = sc.T, Max = sc.Max, Icon = icon };
        }

        /// <summary>
        /// Acts only when the bar holds no skills. It prefers loadout ids and falls back to owned
        /// fragments only if the loadout gives none. Ids pass through AssignSkillToBar, which
        /// rejects unowned ones and stops at six. The reused buffer is cleared afterwards.
        /// </summary>
        public void EnsureSkillBar()
        {
            var p = Player;
            if (SkillBarIds().Count > 0) return;
            var owned = _sklOwnedIdBuf; owned.Clear();
            if (p.SkillLoadout != null)
                for (int i = 0; i < p.SkillLoadout.Length; i++)
                {
                    var id = p.SkillLoadout[i];
                    if (!string.IsNullOrEmpty(id) && SkillNodes.PROC_SKILL_BY_ID.ContainsKey(id)) owned.Add(id);
                }
            if (owned.Count == 0 && p.OwnedFragments != null)
                for (int i = 0; i < p.OwnedFragments.Count; i++)
                {
                    var id = p.OwnedFragments[i];
                    if (SkillNodes.PROC_SKILL_BY_ID.ContainsKey(id)) owned.Add(id);
                }
            for (int i = 0; i < owned.Count; i++) AssignSkillToBar(owned[i]);
            owned.Clear();
        }

        private void TryWeaponSkillProc(Monster _m) { }

        /// <summary>
        /// Marks combat for 5 and computes flight time as distance divided by BOLT_FLY_SPEED,
        /// clamped to [PROJ_LIFE_MIN, PROJ_LIFE_MAX]. The projectile aims at the target's position
        /// at launch. The effect is queued by TargetId with a Delay equal to that flight time.
        /// </summary>
        private void LaunchSkillBolt(string id, Monster target, float pow)
        {
            var p = Player; p.CombatT = 5f;
            float dist = BaseDefs.Hyp(target.X - p.X, target.Y - p.Y);
            float t = UnityEngine.Mathf.Min(SimDefs.PROJ_LIFE_MAX, UnityEngine.Mathf.Max(SimDefs.PROJ_LIFE_MIN, dist / SimDefs.BOLT_FLY_SPEED));
            Projectiles.Add(new Projectile
            {
                X0 = p.X,
                Y0 = p.Y,
                Tx = target.X,
                Ty = target.Y,
                Age = 0,
                Life = t,
                Kind = ProjKind.Bolt,
                FlySpeed = SimDefs.BOLT_FLY_SPEED,
            });
            _pendingProcs.Add(new PendingProc
            {
                TargetId = target.Id,
                Id = id,
                Pow = pow,
                Delay = t,
            });
            target.Aggro = true;
        }

        private void TryGrantSkillFragment(Monster m)
        {
            // Sets the grade cap: boss 4, elite 3, otherwise min(3, 1 + Tier). Tier 0 gives 1 and
            // tier 4 gives 3.
            int g = m.Rank == MonsterRank.Boss ? 4 : m.Rank == MonsterRank.Elite ? 3 : Math.Min(3, 1 + (int)m.Tier);
            var valid = _sklFragPool; valid.Clear();
            for (int gi = 0; gi < SkillNodes.PROC_SKILLS.Length; gi++)
                if (SkillNodes.PROC_SKILLS[gi].Grade <= g) valid.Add(SkillNodes.PROC_SKILLS[gi]);
            // Picks uniformly among skills with Grade at or below the cap. If none qualify it
            // picks among all proc skills, and it drops nothing when the list is empty.
            SkillNodes.SkillFragmentMeta picked = valid.Count > 0
                ? valid[(int)Math.Floor(SimDefs.Random01() * valid.Count)]
                : (SkillNodes.PROC_SKILLS.Length > 0
                    ? SkillNodes.PROC_SKILLS[(int)Math.Floor(SimDefs.Random01() * SkillNodes.PROC_SKILLS.Length)]
                    : null);
            valid.Clear();
            if (picked == null) return;
            var key = SkillNodes.SkfItemKey(picked.Id);
            SpawnLoot(m, key);
        }

        // -- Leveling ---

        private int TotalMasteryLevel()
        {
            // Sums the mastery levels of the four weapon lines.
            var mx = Player.Mastery;
            return Progression.MasteryLevel(mx[WeaponLine.Sword])
                 + Progression.MasteryLevel(mx[WeaponLine.Axe])
                 + Progression.MasteryLevel(mx[WeaponLine.Mace])
                 + Progression.MasteryLevel(mx[WeaponLine.Bow]);
        }
        /// <summary>
        /// The first call, while _lastTotalLevel is negative, only records a baseline. Afterwards
        /// each rise grants the difference, so baseline 7 and total 9 give +2. A drop lowers the
        /// baseline, so regaining those levels grants points again. Feedback is shown only for the
        /// local or no active player.
        /// </summary>
        private void GrantSkillPoints()
        {
            var p = Player;
            int tot = TotalMasteryLevel();
            if (_lastTotalLevel < 0) { _lastTotalLevel = tot; return; }
            if (tot > _lastTotalLevel)
            {
                int gain = tot - _lastTotalLevel;
                p.SkillPoints += gain;
                _lastTotalLevel = tot;
                if (ReferenceEquals(_active, LocalPlayer) || _active == null)
                {
                    CraftMsg = "숙련이 올랐다! 단련 포인트 +" + gain + " (인벤토리 → 단련)";
                    SpawnFloat(p.X, p.Y, "레벨 업!", FloatKind.Crit, 0xFFD479, "");
                    FenleZo.Core.Events.Emit(new VfxEvent { Name = "levelup", X = p.X, Y = p.Y, Scale = 2.8f });
                    FenleZo.Core.Events.Emit(new CameraShake { Amount = 0.35f });
                }
            }
            else if (tot < _lastTotalLevel) _lastTotalLevel = tot;
        }
        /// <summary>
        /// Passives must follow DeriveStats because ApplyPassives multiplies the current stats and
        /// would compound if run twice. A raised MaxHp heals by the increase: max 100 to 120 with
        /// hp 50 gives 70.
        /// </summary>
        private void ApplyGrowth()
        {
            var p = Player;
            float prevMax = p.MaxHp;
            Progression.DeriveStats(p);
            ApplyPassives();
            if (p.MaxHp > prevMax && !p.Dead) p.Hp = UnityEngine.Mathf.Min(p.MaxHp, p.Hp + (p.MaxHp - prevMax));
            RecomputeResources();
            GrantSkillPoints();
        }

        /// <summary>
        /// The aura cache changes only here. CollectAuras returns it, so ApplyGrowth uses the auras
        /// from the last ApplyPassiveTree.
        /// </summary>
        private void RecalcAuraCache() => _cachedAuras = PassiveTreeData.SumPassiveAuras(Player.PassiveNodes);
        private PassiveAura CollectAuras() => _cachedAuras;

        /// <summary>
        /// Aura percentages are divided by 100, and missing values count as 0. Atk, Def, Speed and
        /// MaxHp (rounded) are multiplied, and CritBonus is added to. The remaining bonuses are
        /// overwritten each call, and dodge is capped at 0.6.
        /// </summary>
        private void ApplyPassives()
        {
            var p = Player;
            PassiveAura auras = CollectAuras();
            p.Atk *= 1f + (auras.AtkPct ?? 0f) / 100f;
            p.Def *= 1f + (auras.DefPct ?? 0f) / 100f;
            p.MaxHp = MathJs.Round(p.MaxHp * (1f + (auras.MaxHpPct ?? 0f) / 100f));
            p.Speed *= 1f + (auras.SpeedPct ?? 0f) / 100f;
            p.CritBonus += (auras.CritPct ?? 0f) / 100f;
            // Divides the interval by the speed factor with a floor of 0.12: an interval of 1.0
            // with 25% gives 0.8.
            if ((auras.AtkSpdPct ?? 0f) != 0f) p.AttackInterval = UnityEngine.Mathf.Max(0.12f, p.AttackInterval / (1f + (auras.AtkSpdPct ?? 0f) / 100f));
            p.ProcPowerBonus = (auras.ProcPowerPct ?? 0f) / 100f;
            p.LifestealBonus = (auras.LifestealPct ?? 0f) / 100f;
            p.CritDmgBonus = (auras.CritDmgPct ?? 0f) / 100f;
            p.DodgeBonus = UnityEngine.Mathf.Min(0.6f, (auras.DodgePct ?? 0f) / 100f);
            p.ThornsBonus = (auras.ThornsPct ?? 0f) / 100f;
            p.ExecHpThreshold = (auras.ExecHpPct ?? 0f) / 100f;
        }
        /// <summary>
        /// Copies the five Spec classes into the reused dictionary, derives maximums and scales
        /// Energy by MaxResPct, rounded: 100 at 15% gives 115. Current values are clamped down to
        /// the new maximums and are never raised.
        /// </summary>
        public void RecomputeResources()
        {
            var p = Player;
            PassiveAura auras = CollectAuras();
            var spec = _sklSpecDict;
            spec[SkillClass.Conn] = p.Spec[SkillClass.Conn];
            spec[SkillClass.Str] = p.Spec[SkillClass.Str];
            spec[SkillClass.Agi] = p.Spec[SkillClass.Agi];
            spec[SkillClass.Magic] = p.Spec[SkillClass.Magic];
            spec[SkillClass.Vital] = p.Spec[SkillClass.Vital];
            var derived = SkillGraphData.DeriveMaxResources(spec);
            derived[ResourceType.Energy] = MathJs.Round(derived[ResourceType.Energy] * (1f + (auras.MaxResPct ?? 0f) / 100f));
            var maxs = default(ResourcePool);
            for (int i = 0; i < SkillGraphData.RESOURCES.Length; i++)
            {
                var t = SkillGraphData.RESOURCES[i];
                maxs[t] = derived[t];
            }
            p.MaxResources = maxs;
            for (int i = 0; i < SkillGraphData.RESOURCES.Length; i++)
            {
                var t = SkillGraphData.RESOURCES[i];
                p.Resources[t] = UnityEngine.Mathf.Min(p.Resources[t], p.MaxResources[t]);
            }
        }
        /// <summary>
        /// Refreshes the aura cache and re-syncs weapon skills before deriving stats. Unlike
        /// ApplyGrowth it also clamps Hp down when MaxHp fell, and it grants no skill points.
        /// </summary>
        public void ApplyPassiveTree()
        {
            var p = Player;
            float prevMax = p.MaxHp;
            RecalcAuraCache();
            // Reconcile the ability bar with the active weapon before
            // deriving stats.
            SyncWeaponSkills();
            Progression.DeriveStats(p);
            ApplyPassives();
            if (p.MaxHp > prevMax && !p.Dead) p.Hp = UnityEngine.Mathf.Min(p.MaxHp, p.Hp + (p.MaxHp - prevMax));
            if (p.Hp > p.MaxHp) p.Hp = p.MaxHp;
            RecomputeResources();
        }

        /// <summary>
        /// Rebuilds skillLoadout / ownedFragments / the six weapon-skill
        /// quick slots from the active weapon.
        /// </summary>
        private void SyncWeaponSkills()
        {
            var p = Player;
            var learned = _sklLearned; learned.Clear();
            _sklOrbs.Clear();
            for (int i = 0; i < 6; i++) _sklOrbs.Add(null);

            if (!string.IsNullOrEmpty(p.EquippedWeapon) && WeaponItems.WEAPON_ITEMS.TryGetValue(p.EquippedWeapon, out var item)
                && item != null && item.SkillIds != null)
            {
                var ids = item.SkillIds;
                for (int si = 0; si < ids.Count && si < 6; si++)
                {
                    var sid = ids[si];
                    if (string.IsNullOrEmpty(sid) || learned.Contains(sid)) continue;
                    if (!SkillNodes.PROC_SKILL_BY_ID.ContainsKey(sid)) continue;
                    learned.Add(sid);
                    _sklOrbs[si] = sid;
                }
            }

            // OwnedFragments is replaced with exactly the non-null orbs in slot order.
            if (p.OwnedFragments == null) p.OwnedFragments = new List<string>(); else p.OwnedFragments.Clear();
            for (int i = 0; i < _sklOrbs.Count; i++)
                if (_sklOrbs[i] != null) p.OwnedFragments.Add(_sklOrbs[i]);

            int cap = UnityEngine.Mathf.Min(6, p.Quickslots.Length);
            for (int i = 0; i < cap; i++)
            {
                if (i < _sklOrbs.Count && _sklOrbs[i] != null)
                {
                    p.Quickslots[i] = new QuickItem(SKILL_KEY_PREFIX + _sklOrbs[i], 0);
                }
                else
                {
                    // No skill for this slot: clear it, returning any item to the inventory.
                    var s = p.Quickslots[i];
                    if (!s.IsEmpty)
                    {
                        if (!s.Key.StartsWith(SKILL_KEY_PREFIX))
                        {
                            p.Inventory.TryGetValue(s.Key, out var cur);
                            p.Inventory[s.Key] = cur + s.Count;
                        }
                        p.Quickslots[i] = QuickItem.None;
                    }
                }
            }
            // Slots past the sixth never keep skill entries, although items there stay.
            for (int i = cap; i < p.Quickslots.Length; i++)
            {
                var s = p.Quickslots[i];
                if (!s.IsEmpty && s.Key.StartsWith(SKILL_KEY_PREFIX)) p.Quickslots[i] = QuickItem.None;
            }

            // Unequip loadout skills the weapon no longer carries (later
            // slots keep their position).
            if (p.SkillLoadout != null)
                for (int i = 0; i < p.SkillLoadout.Length; i++)
                {
                    var id = p.SkillLoadout[i];
                    if (!string.IsNullOrEmpty(id) && !learned.Contains(id)) p.SkillLoadout[i] = null;
                }
        }

        /// <summary>Public re-sync.</summary>
        public void RefreshWeaponSkills() => SyncWeaponSkills();

        /// <summary>
        /// Drops passive-tree ids that no longer exist and refunds the
        /// skill points they cost.
        /// </summary>
        private void RefundRemovedSkillNodes()
        {
            var p = Player;
            if (p.PassiveNodes == null || p.PassiveNodes.Count == 0) return;
            int refund = 0, removed = 0;
            for (int i = p.PassiveNodes.Count - 1; i >= 0; i--)
            {
                var id = p.PassiveNodes[i];
                if (PassiveTreeData.PASSIVE_BY_ID.ContainsKey(id)) continue;
                int sp = 1;
                if (id != null && id.StartsWith("sn_")
                    && SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id.Substring(3), out var sfm))
                    sp = UnityEngine.Mathf.Max(1, sfm.Grade);
                refund += sp;
                removed++;
                p.PassiveNodes.RemoveAt(i);
            }
            if (removed == 0) return;
            p.SkillPoints += refund;
            Notice = $"스킬은 이제 무기의 구슬로 씁니다 — 트리 스킬 {removed}개 해제, 포인트 {refund} 반환";
        }

        /// <summary>
        /// Returns true once any building of type "anvil" is built. HaulCap then uses HANDCART_CAP
        /// instead of 6.
        /// </summary>
        public bool HasHandcart()
        {
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                if (b.Type == "anvil" && BaseDefs.IsBuilt(b)) return true;
            }
            return false;
        }
        private int HaulCap() => HasHandcart() ? HANDCART_CAP : 6;
        /// <summary>
        /// Twice the value BaseDefs.Or1 returns for MaxTier, plus 3.
        /// </summary>
        public int MaxWorkers => BaseDefs.Or1(Base.MaxTier) * 2 + 3;
    }
}
