/*
 * Decides, once per simulation tick, what the player character does. It first ticks down the
 * fishing, loadout, skill and global cooldowns, regenerates Focus, and lets an active dash take
 * the whole tick. Next it runs an explicit command (queued, move, attack-move, wait, plant,
 * gather, attack, build, collect, capture). Each command either returns early or drops back to
 * Auto and falls through to the autonomous logic in the same tick. Under Auto, trait and life
 * focus pick between retreating, fighting, fleeing, warming up, recovering a tombstone, resting,
 * or a multi-tick activity whose progress lives in the shared `_act*`, `_explore*` and `_actFish*`
 * fields.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim {
    public partial class Sim {
        // ---------------- player AI ----------------
        void UpdatePlayerAICore(float dt) {
            Character p = Player;
            // These per-tick flags are reset up front so that only a branch that actually gathers
            // or fishes this tick sets them again.
            p.GatherTool = GatherTool.None;
            _gatheringTick = false;
            _fishingTick = false;
            if (_fishCooldown > 0f) _fishCooldown -= dt;
            if (p.LoadoutCd != null) {
                for (int i = 0; i < p.LoadoutCd.Length; i++)
                    if (p.LoadoutCd[i] > 0f) p.LoadoutCd[i] -= dt;
            }
            // Removing entries from a Dictionary while enumerating it throws, so the keys are
            // first copied into the reused `_aiSkillCdKeys` list. An entry that reaches zero is
            // removed, so a missing key means the skill is ready. Example: 0.3 left and dt 0.5
            // gives -0.2, so the key is removed.
            if (p.SkillCd != null && p.SkillCd.Count > 0) {
                // 컬렉션 변형 안전 — 키 목록을 미리 만들어 두는 것 — _aiSkillCdKeys 재사용
                _aiSkillCdKeys.Clear();
                foreach (KeyValuePair<string, float> kv in p.SkillCd) _aiSkillCdKeys.Add(kv.Key);
                for (int i = 0; i < _aiSkillCdKeys.Count; i++) {
                    string k = _aiSkillCdKeys[i];
                    float v = p.SkillCd[k];
                    if (v > 0f) { v -= dt; if (v <= 0f) p.SkillCd.Remove(k); else p.SkillCd[k] = v; }
                }
            }
            // Unlike the loadout cooldowns above, which can go below zero, the global cooldown is
            // clamped at zero.
            if (p.GcdTimer > 0f) p.GcdTimer = Mathf.Max(0f, p.GcdTimer - dt);
            ResourceType ptp = ResourceType.Focus;
            float pprc;
            // Only Focus regenerates here. If RESOURCE_REGEN has no entry, the rate is 0 and the
            // update is skipped. The clamp keeps the value within 0 to MaxResources. Example: rate
            // 2/s, dt 0.5, 9 of max 10 gives 10.
            float pr = SkillGraphData.RESOURCE_REGEN.TryGetValue(ptp, out pprc) ? pprc : 0f;
            if (pr != 0f) p.Resources[ptp] = Mathf.Clamp(p.Resources[ptp] + pr * dt, 0f, p.MaxResources[ptp]);
            if (_faceWarnCd > 0f) _faceWarnCd -= dt;
            // A dash consumes the whole tick, but only after all the timers above have already
            // advanced.
            if (UpdateDash(dt)) return;

            if (p.CmdQueue == null) p.CmdQueue = new List<QueuedCmd>();
            // 자동 상태이고 예약된 명령이 있으면 다음 명령으로 바로 잇는다(큐 예약 D1).
            if (p.Cmd == CmdType.Auto && p.CmdQueue.Count > 0) {
                // Queued commands run first-in-first-out and are popped only while the player is
                // on Auto, so a queued command waits until the current one finishes.
                QueuedCmd qc = p.CmdQueue[0];
                p.CmdQueue.RemoveAt(0);
                RunQueuedCmd(qc);
            }
            if (p.Cmd == CmdType.Gather || p.Cmd == CmdType.Plant) {
                // Aggro interrupts gathering or planting only for an armed, non-Passive player.
                // The autonomous logic then handles the fight.
                if (p.AggroT > 0f && p.Trait != Trait.Passive && p.HasWeapon) p.Cmd = CmdType.Auto;
            }

            if (p.Cmd == CmdType.Move) {
                Say("");
                // The return value of MoveToward is used as the remaining distance; arrival is
                // within 0.5. With more commands queued, Auto lets the next tick pop one.
                // Otherwise the player waits 12 seconds.
                if (SimDefs.MoveToward(p, p.CmdX, p.CmdY, p.Speed, dt) < 0.5f) {
                    if (p.CmdQueue.Count > 0) p.Cmd = CmdType.Auto;
                    else { p.Cmd = CmdType.Wait; p.CmdWait = 12f; }
                }
                return;
            }
            if (p.Cmd == CmdType.AttackMove) {
                // Attack-move engages the nearest living monster within Sight, but only when
                // armed. Otherwise it keeps walking and waits 12 seconds on arrival.
                Monster ad = p.HasWeapon ? NearestMonster(p.X, p.Y, p.Sight, false) : null;
                if (ad != null && ad.Hp > 0f) { Say(""); AttackTarget(ad, dt); return; }
                Say("");
                if (SimDefs.MoveToward(p, p.CmdX, p.CmdY, p.Speed, dt) < 0.5f) { p.Cmd = CmdType.Wait; p.CmdWait = 12f; }
                return;
            }
            if (p.Cmd == CmdType.Wait) {
                Say("");
                p.CmdWait -= dt;
                if (p.CmdWait <= 0f) p.Cmd = CmdType.Auto;
                return;
            }
            if (p.Cmd == CmdType.Plant) {
                // Planting stays valid only while the active quickslot holds a sapling or fruit
                // sapling with a positive count. Otherwise the command is cancelled and the aim
                // mode is cleared.
                QuickItem qi = p.Quickslots[p.ActiveSlot];
                if (qi.IsEmpty || !(qi.Key == "sapling" || qi.Key == "fruit_sapling") || qi.Count <= 0) {
                    p.Cmd = CmdType.Auto; AimSapling = false; return;
                }
                Say("");
                // The stack is decremented only when PlantSapling succeeds, but the command ends
                // either way. An emptied slot becomes QuickItem.None.
                if (SimDefs.MoveToward(p, p.CmdX, p.CmdY, p.Speed, dt) < 1.2f) {
                    if (PlantSapling(p.CmdX, p.CmdY, qi.Key == "fruit_sapling")) {
                        p.Quickslots[p.ActiveSlot].Count--;
                        if (p.Quickslots[p.ActiveSlot].Count <= 0) { p.Quickslots[p.ActiveSlot] = QuickItem.None; AimSapling = false; }
                    }
                    p.Cmd = CmdType.Auto;
                }
                return;
            }

            if (p.Cmd == CmdType.Gather) {
                // When the node is gone or the tool gate fails, there is no return, so the Auto
                // logic below runs in this same tick.
                ResourceNode gsn = NodeById(p.CmdNodeId);
                if (gsn == null) p.Cmd = CmdType.Auto;
                // 수동 채광 도구 레벨 게이트
                else if (!CanGather(gsn)) {
                    Notice = gsn.Type == ResourceNodeType.IronRock
                        ? "더 좋은 곡괭이가 필요해요 (캐릭터 정보창 채집도구)"
                        : "곡괭이가 필요해요 (캐릭터 정보창 채집도구·채광)";
                    p.Cmd = CmdType.Auto;
                } else {
                    p.GatherTool = GatherToolFor(gsn); EquipGatherTool(gsn);
                    float gfx = gsn.X - p.X, gfy = gsn.Y - p.Y;
                    // Within GATHER_RANGE a swing happens only when GatherCd has expired, and it
                    // restarts GatherCd at GATHER_SWING. Out of range the player walks to the node
                    // instead.
                    if (Mathf.Sqrt(gfx * gfx + gfy * gfy) <= SimDefs.GATHER_RANGE) {
                        Say(gsn.Type == ResourceNodeType.Tree ? "" : gsn.Type == ResourceNodeType.IronRock ? "" : "");
                        if (p.GatherCd <= 0f) { SwingGather(gsn); p.GatherCd = SimDefs.GATHER_SWING; }
                    } else { Say(""); SimDefs.MoveToward(p, gsn.X, gsn.Y, p.Speed, dt); }
                    return;
                }
            }

            if (p.Cmd == CmdType.Attack) {
                Animal pa = null;
                // The target animal is found by id with a linear scan. It must still exist and be
                // Adult, and the player must be armed; otherwise control falls through to Auto.
                for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == p.CmdAnimalId) { pa = Animals[i]; break; }
                if (pa == null || !p.HasWeapon || pa.Stage != AnimalStage.Adult) p.Cmd = CmdType.Auto;
                else { AttackAnimal(pa, dt); return; }
            }
            if (p.Cmd == CmdType.AttackMon) {
                Monster pm = null;
                for (int i = 0; i < Monsters.Count; i++) if (Monsters[i].Id == p.CmdMonsterId) { pm = Monsters[i]; break; }
                if (pm == null || pm.Hp <= 0f || !p.HasWeapon) p.Cmd = CmdType.Auto;
                else { AttackTarget(pm, dt); return; }
            }
            if (p.Cmd == CmdType.Build) {
                Building wb = null;
                for (int i = 0; i < Base.Buildings.Count; i++) {
                    Building b = Base.Buildings[i];
                    // A building counts only when it sits exactly on the commanded grid cell and
                    // is still under construction, meaning Cprog has a value below 1.
                    if (b.Gx == p.CmdX && b.Gy == p.CmdY && b.Cprog.HasValue && b.Cprog < 1) { wb = b; break; }
                }
                if (wb == null) { p.Cmd = CmdType.Auto; Say(""); }
                else {
                    // 큰 건물은 중심 칸을 몸으로 못 채우니, 본체 타일 중 가장
                    // 가까운 칸으로 향하는 목표를 쓴다(aim_snap_fix 합의).
                    float bxx = wb.Gx, byy = wb.Gy;
                    // With a multi-tile Path, the aim point becomes the tile nearest the player,
                    // compared by squared distance. With zero or one entry, the aim stays at
                    // Gx,Gy.
                    if (wb.Path != null && wb.Path.Count > 1) {
                        float bBest = float.PositiveInfinity;
                        for (int ti = 0; ti < wb.Path.Count; ti++) {
                            float dx = wb.Path[ti].X, dy = wb.Path[ti].Y;
                            float d2 = (dx - p.X) * (dx - p.X) + (dy - p.Y) * (dy - p.Y);
                            if (d2 < bBest) { bBest = d2; bxx = dx; byy = dy; }
                        }
                    }
                    // The stop distance is footprint plus 1.4. With no footprint it is 0.6 + 1.4 =
                    // 2.0, so the player swings from up to 2.0 units away.
                    float bstop = (wb.Footprint ?? 0.6f) + 1.4f;
                    float bd = Mathf.Sqrt((bxx - p.X) * (bxx - p.X) + (byy - p.Y) * (byy - p.Y));
                    p.Facing = Mathf.Atan2(byy - p.Y, bxx - p.X);
                    if (bd > bstop) { Say(""); SimDefs.MoveToward(p, bxx, byy, p.Speed, dt); }
                    else {
                        Say("");
                        // Within reach, this branch only sets the swing timers and emits a Hit
                        // sound event, once every 0.55 seconds, with the building type's material
                        // kind.
                        if (p.GatherCd <= 0f) {
                            p.GatherCd = 0.55f; p.SwingTimer = 0.34f;
                            SfxEvent sfx = new SfxEvent { Type = SfxType.Hit, Kind = MatKindOf(wb.Type) };
                            FenleZo.Core.Events.Emit(ref sfx);
                        }
                    }
                    return;
                }
            }
            if (p.Cmd == CmdType.Collect) {
                Animal pc = null;
                for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == p.CmdAnimalId) { pc = Animals[i]; break; }
                // Only an Egg-stage animal can be collected. Within 1.3 units it is removed from
                // Animals and one egg is added to the inventory.
                if (pc == null || pc.Stage != AnimalStage.Egg) p.Cmd = CmdType.Auto;
                else {
                    float cdx2 = pc.X - p.X, cdy2 = pc.Y - p.Y;
                    if (UnityEngine.Mathf.Sqrt(cdx2 * cdx2 + cdy2 * cdy2) <= 1.3f) {
                        int ii = Animals.IndexOf(pc);
                        if (ii >= 0) Animals.RemoveAt(ii);
                        // TryGetValue leaves cur at 0 for a missing key, so the first egg stores
                        // 1.
                        int cur; p.Inventory.TryGetValue("egg", out cur); p.Inventory["egg"] = cur + 1;
                        SpawnFloat(pc.X, pc.Y, "+1", FloatKind.Buff, 0xFFF0A0, "");
                        p.Cmd = CmdType.Auto;
                    } else { Say(""); SimDefs.MoveToward(p, pc.X, pc.Y, p.Speed, dt); }
                    return;
                }
            }
            if (p.Cmd == CmdType.Capture) {
                Animal pc = null;
                for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == p.CmdAnimalId) { pc = Animals[i]; break; }
                // Capture is cancelled and its progress cleared when the animal is gone, is still
                // an egg, or Caught already holds 8 or more.
                if (pc == null || pc.Stage == AnimalStage.Egg || Caught.Count >= 8) { p.Cmd = CmdType.Auto; p.CaptureT = 0f; }
                else {
                    AnimalDef d = FenleZo.Sim.Animals.ANIMAL_DEFS[pc.Species];
                    bool carn = d.Diet == AnimalDiet.Carnivore;
                    float cdx = pc.X - p.X, cdy = pc.Y - p.Y;
                    // Leaving the 1.3-unit range resets CaptureT, so progress needs unbroken
                    // contact.
                    if (Mathf.Sqrt(cdx * cdx + cdy * cdy) > 1.3f) {
                        p.CaptureT = 0f;
                        Say("");
                        // 멀면 도주 속도 이상으로 따라붙는다.
                        float capSpd = Mathf.Max(p.Speed, d.FleeSpeed + 0.7f);
                        SimDefs.MoveToward(p, pc.X, pc.Y, capSpd, dt);
                        return;
                    }
                    p.Facing = Mathf.Atan2(pc.Y - p.Y, pc.X - p.X);
                    if (carn) {
                        // 맹수 포획 중 체력이 떨어지면 포기한다.
                        if (p.Hp < p.MaxHp * 0.2f) {
                            p.Cmd = CmdType.Auto; p.CaptureT = 0f;
                            SpawnFloat(p.X, p.Y, "포기!", FloatKind.Dmg, 0xFF9090, null);
                            return;
                        }
                        pc.Facing = Mathf.Atan2(p.Y - pc.Y, p.X - pc.X);
                        // 포획 중 맹수는 반격하지만 포획을 멈추지 않는다.
                        if (pc.AtkCd <= 0f) {
                            float hdm = d.Atk * 2.4f;
                            HitPlayer(hdm);
                            pc.AtkCd = 1.1f;
                            SpawnHit(p.X, p.Y, PlayerBodyColor(), 4, 0f, 0f, Mathf.PI * 2f);
                        }
                    }
                    p.CaptureT += dt;
                    Say("");
                    // Once CaptureT reaches CaptureMax, CaptureAnimal takes the commanded id and
                    // the player returns to Auto.
                    if (p.CaptureT >= p.CaptureMax) { CaptureAnimal(p.CmdAnimalId); p.CaptureT = 0f; p.Cmd = CmdType.Auto; }
                    return;
                }
            }

            // 명령이 없을 때의 자율 행동 — 성격(Trait)·생활 초점(Focus)에 따라 판단한다.
            Trait ptt = p.Trait;
            // `roamR` bounds autonomous activity by distance from base, and the InRoam local
            // function applies that same bound to any point.
            Focus pfo = p.LifeFocus;
            float pdh = Base.DistToBase(p.X, p.Y);
            float roamR = RoamFor(p);   // 생활 반경
            bool InRoam(float x, float y) { return Base.DistToBase(x, y) <= roamR; }
            Monster atkM = null;
            // If the last attacker has died or left the list, aggro is cleared. An unreachable
            // attacker is only ignored as a target, and the aggro timer keeps running.
            if (p.AggroT > 0f && p.LastAttacker.HasValue) {
                for (int i = 0; i < Monsters.Count; i++)
                    if (Monsters[i].Id == p.LastAttacker.Value && Monsters[i].Hp > 0f) { atkM = Monsters[i]; break; }
                // 공격자가 사라졌으면 어그로를 푼다
                if (atkM == null) { p.LastAttacker = null; p.AggroT = 0f; }
                else {
                    // 도달 불가 표적 스킵
                    if (IsUnreachMon(atkM.Id)) atkM = null;
                }
            }
            Monster plocalMon = NearestMonster(p.X, p.Y, p.Sight, false);
            // The attacker takes priority over the nearest monster. Example with Range 1.5:
            // pnearMon needs 2.2 or less and pmonClose needs 4.5 or less.
            Monster pmon = atkM != null ? atkM : plocalMon;
            float patkDist = atkM != null ? Mathf.Sqrt((atkM.X - p.X) * (atkM.X - p.X) + (atkM.Y - p.Y) * (atkM.Y - p.Y)) : float.PositiveInfinity;
            float pmonDist = pmon != null ? Mathf.Sqrt((pmon.X - p.X) * (pmon.X - p.X) + (pmon.Y - p.Y) * (pmon.Y - p.Y)) : float.PositiveInfinity;
            bool pnearMon = pmonDist <= Mathf.Max(p.Range, 2.2f);
            bool pmonClose = pmon != null && pmonDist <= Mathf.Max(p.Range, 3f) + 1.5f;
            // The low-HP retreat starts below 28% HP, and only with no latched target and no
            // reachable attacker. Within 1 unit of base, the player instead steps toward the point
            // mirrored away from the monster.
            if (pmon != null && p.Hp < p.MaxHp * 0.28f && !p.CombatTargetId.HasValue && atkM == null) {
                // 체력 낮은 영주 → 베이스로 철수
                Say("");
                Base pb = Base.NearestBase(p.X, p.Y);
                float pbd = Mathf.Sqrt((pb.X - p.X) * (pb.X - p.X) + (pb.Y - p.Y) * (pb.Y - p.Y));
                if (pbd > 1f) SimDefs.MoveToward(p, pb.X, pb.Y, p.Speed, dt);
                else SimDefs.MoveToward(p, p.X + (p.X - pmon.X), p.Y + (p.Y - pmon.Y), p.Speed, dt);
                return;
            }
            // The latched target is kept while alive and within Sight + 4. Otherwise the latch is
            // cleared and a new choice is made below.
            if (p.HasWeapon && ptt != Trait.Passive && p.CombatTargetId.HasValue) {
                Monster ld = null;
                for (int i = 0; i < Monsters.Count; i++) { if (Monsters[i].Id == p.CombatTargetId.Value && Monsters[i].Hp > 0f) { ld = Monsters[i]; break; } }
                // 영주 래치 유지 거리 = 시야+4m
                if (ld != null && Mathf.Sqrt((ld.X - p.X) * (ld.X - p.X) + (ld.Y - p.Y) * (ld.Y - p.Y)) <= p.Sight + 4f) { AttackTarget(ld, dt); return; }
                p.CombatTargetId = null;
            }
            // Resting, water and food runs are skipped whenever a monster is close.
            if (!pmonClose && UpdateEgenRest(dt)) return;
            Monster atkTarget = null;
            bool hasCombatWeapon = p.HasWeapon && ptt != Trait.Passive;
            // The pad-extended range uses the `true` flag of NearestMonster. When that finds
            // nothing, a 5-unit fallback search runs. A monster found in range is dropped from
            // `_unreachMonsters`.
            Monster combatNM = hasCombatWeapon ? NearestMonster(p.X, p.Y, p.Range + AIM_REACH_PAD, true) : null;
            Monster head = (combatNM == null && hasCombatWeapon) ? NearestMonster(p.X, p.Y, 5.0f, false) : null;
            if (combatNM != null) { _unreachMonsters.Remove(combatNM.Id); atkTarget = combatNM; }
            else if (head != null) atkTarget = head;
            else if (p.HasWeapon && pmon != null) {
                // For Aggro, WideHunt accepts any seen monster, Defend accepts those within 12 of
                // base, and every other focus accepts those within roamR of base.
                if (ptt == Trait.Aggro) {
                    float pbHead = Base.DistToBase(pmon.X, pmon.Y);
                    bool pbAccept = pfo == Focus.WideHunt ? true : pfo == Focus.Defend ? pbHead <= 12f : pbHead <= roamR;
                    if (pbAccept) atkTarget = pmon;
                } else if (ptt == Trait.Counter) {
                    // For Counter, Hold answers the attacker only within max(Range, 2.6),
                    // Relentless always answers, and other foci answer when the attacker is within
                    // roamR + 6 of base. With no attacker, a monster within pnearMon range is
                    // engaged.
                    if (atkM != null) {
                        if (pfo == Focus.Hold) { if (patkDist <= Mathf.Max(p.Range, 2.6f)) atkTarget = atkM; }
                        else if (pfo == Focus.Relentless) atkTarget = atkM;
                        else { if (Base.DistToBase(atkM.X, atkM.Y) <= roamR + 6f) atkTarget = atkM; }
                    } else if (pnearMon && plocalMon != null) atkTarget = plocalMon;
                }
            }
            if (atkTarget != null) {
                // Stall and approach records reset only when the target id changes, so keeping the
                // same target preserves them.
                if (!p.CombatTargetId.HasValue || p.CombatTargetId.Value != atkTarget.Id) {
                    p.CombatTargetId = atkTarget.Id;
                    p.CombatStallT = 0f; p.CombatApproachD = null;   // 새 표적 — 정체·접근 기록 초기화
                }
                AttackTarget(atkTarget, dt); return;
            }
            // The player backs off when Passive and either under attack or near a monster, or when
            // unarmed with any monster in view.
            bool passSkip = (ptt == Trait.Passive && (atkM != null || pnearMon)) || (!p.HasWeapon && pmon != null);
            if (passSkip) p.CombatTargetId = null;
            // 싸우지 않고 물러난다 — 베이스로 돌아가거나 몬스터 반대쪽으로 비킨다.
            if (passSkip) {
                Say("");
                Base hb = Base.NearestBase(p.X, p.Y);
                float dh = Mathf.Sqrt((hb.X - p.X) * (hb.X - p.X) + (hb.Y - p.Y) * (hb.Y - p.Y));
                if (dh > 1f) SimDefs.MoveToward(p, hb.X, hb.Y, p.Speed, dt);
                else if (pmon != null) SimDefs.MoveToward(p, p.X + (p.X - pmon.X), p.Y + (p.Y - pmon.Y), p.Speed, dt);
                return;
            }
            // These thresholds form a hysteresis band: the retreat starts below 20 warmth and ends
            // at 60. At 40 the flag keeps whatever value it already had.
            if (p.Warmth < 20f) _coldRetreat = true;
            else if (p.Warmth >= 60f) _coldRetreat = false;
            if (_coldRetreat && !pmonClose) {
                // The player walks to the base campfire until NearCampfire is true, then stays
                // put. A close monster suppresses this.
                if (!NearCampfire(p)) { Say(""); SimDefs.MoveToward(p, Base.Campfire.X, Base.Campfire.Y, p.Speed, dt); return; }
                Say(""); return;
            }
            // 무덤이 있으면 유품을 회수하러 간다.
            if (Tombstone != null) {
                // Stored item counts are added onto existing inventory counts, and the tombstone
                // is cleared once the player is within 1 unit.
                float left = SimDefs.MoveToward(p, Tombstone.X, Tombstone.Y, p.Speed, dt); Say("");
                if (left < 1f) {
                    foreach (KeyValuePair<string, int> kv in Tombstone.Items) { int have; p.Inventory.TryGetValue(kv.Key, out have); p.Inventory[kv.Key] = have + kv.Value; }
                    Tombstone = null; Say(""); LogAction("", "유품 회수");
                }
                return;
            }
            // While the thinking pause runs, no activity advances.
            if (_thinking > 0f) { _thinking -= dt; Say(""); return; }
            // Except during Pickup or PenPut, any drop in view interrupts the current activity. It
            // must lie beyond PICK_ATTRACT and be within Sight or within roamR of base; closer
            // drops never trigger this switch.
            if (_actType != ActType.Pickup && _actType != ActType.PenPut) {
                float mvis = Mathf.Max(p.Sight, roamR);
                Drop sDrop = NearestDrop(p.X, p.Y, mvis);
                if (sDrop != null) {
                    float dist = Mathf.Sqrt((sDrop.X - p.X) * (sDrop.X - p.X) + (sDrop.Y - p.Y) * (sDrop.Y - p.Y));
                    if (dist > PICK_ATTRACT && (dist <= p.Sight || Base.DistToBase(sDrop.X, sDrop.Y) <= roamR)) {
                        _actType = ActType.Pickup; _actDrop = sDrop; Say(""); SimDefs.MoveToward(p, sDrop.X, sDrop.Y, p.Speed, dt); return;
                    }
                }
            }
            // Each ongoing activity continues while its target stays valid. Otherwise
            // StartThinking ends it.
            if (_actType == ActType.Gather) {
                ResourceNode gn = NodeById(_actNodeId);
                if (gn != null && CanGather(gn)) { DoGather(gn, dt); return; }
                StartThinking();
            } else if (_actType == ActType.Pickup) {
                Drop pd = _actDrop;
                // IndexOf confirms the remembered drop object is still in Drops.
                if (pd != null && Drops.IndexOf(pd) >= 0) { Say(""); SimDefs.MoveToward(p, pd.X, pd.Y, p.Speed, dt); return; }
                StartThinking();
            } else if (_actType == ActType.Explore) {
                _exploreTimer -= dt;
                if (_exploreTimer > 0f) { Say(""); SimDefs.MoveToward(p, _exploreTX, _exploreTY, p.Speed, dt); return; }
                StartThinking();
            } else if (_actType == ActType.Hunt) {
                Animal tg = null;
                for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == _actAnimalId) { tg = Animals[i]; break; }
                // A hunt continues only on an adult, untamed animal that is outside the base chunk
                // and not in a pen, with the player armed and HuntAllows agreeing.
                if (tg != null && tg.Stage == AnimalStage.Adult && !tg.Tamed && tg.ChunkKey != "base"
                    && PenFor(tg) == null && p.HasWeapon && HuntAllows(tg)) {
                    AttackAnimal(tg, dt);
                    return;
                }
                StartThinking();
            } else if (_actType == ActType.Deposit) {
                Building sp = Base.NearestStorage(p.X, p.Y);
                if (sp == null) StartThinking();
                else {
                    float pdd = Mathf.Sqrt((sp.Gx - p.X) * (sp.Gx - p.X) + (sp.Gy - p.Y) * (sp.Gy - p.Y));
                    // Deposit happens within 1.4 units of the nearest storage, and then the
                    // activity ends.
                    if (pdd <= 1.4f) { DepositToStorage(sp.Gx, sp.Gy); StartThinking(); }
                    else { Say(""); SimDefs.MoveToward(p, sp.Gx, sp.Gy, p.Speed, dt); }
                }
            } else if (_actType == ActType.PenPut) {
                // When the pen task can no longer continue, it is discarded before rethinking.
                if (!ContinuePenPut(dt)) { _penTask = null; StartThinking(); }
            } else if (_actType == ActType.Fish) {
                // 낚시: 자리로 가서 낚싯대를 던지고, 목표 마리 수를 채우면 쉰다.
                Vec2? fStand = _actFishStand; Vec2? fTarget = _actFishTarget;
                // Fishing needs a stand, a target and a rod; losing any of them ends the activity.
                if (!fStand.HasValue || !fTarget.HasValue || !PlayerHasFishingRod()) { StartThinking(); return; }
                if (_actFishPause > 0f) {
                    // 잡은 뒤 잠깐 쉬는 동안에도 낚싯대를 들고 제자리를 지킨다.
                    _fishingTick = true; EquipFishingRod();
                    _actFishPause -= dt;
                    p.Px = p.X; p.Py = p.Y;
                    Say(""); return;
                }
                // A cast counts as finished when the casting flag is set and the Fishing timer has
                // run out. Reaching the goal sets a 120 to 300 second cooldown; otherwise the
                // player pauses 0.8 to 1.6 seconds before the next cast.
                if (_actFishCasting && p.Fishing <= 0f) {
                    _actFishCasting = false; _actFishCaught++;
                    if (_actFishCaught >= _actFishGoal) {
                        _fishCooldown = 120f + SimDefs.Random01() * 180f;
                        Say(""); StartThinking(); return;
                    }
                    _actFishPause = 0.8f + SimDefs.Random01() * 0.8f;
                    Say(""); return;
                }
                // The player walks back to the stand if more than 0.6 units away.
                if (Mathf.Sqrt((fStand.Value.X - p.X) * (fStand.Value.X - p.X) + (fStand.Value.Y - p.Y) * (fStand.Value.Y - p.Y)) > 0.6f) {
                    Say(""); SimDefs.MoveToward(p, fStand.Value.X, fStand.Value.Y, p.Speed, dt); return;
                }
                _fishingTick = true; EquipFishingRod();
                p.Facing = Mathf.Atan2(fTarget.Value.Y - p.Y, fTarget.Value.X - p.X);
                // A failed cast ends the activity instead of retrying.
                if (StartFishing(fTarget.Value.X, fTarget.Value.Y)) { _actFishCasting = true; Say(""); }
                else StartThinking();
            } else {
                // A new activity is picked in priority order: deposit, passive farming, passive
                // penning, drop pickup, an Aggro hunt (40% chance per tick), gathering, fishing,
                // then returning home or exploring.
                float pglim = Mathf.Max(p.Sight, roamR);
                if (ShouldDeposit()) { _actType = ActType.Deposit; _actDrop = null; Say(""); return; }
                if (ptt == Trait.Passive && pfo == Focus.Farm) { if (TryAutoPlant(dt, roamR)) return; }
                if (ptt == Trait.Passive) { if (pfo == Focus.Ranch || pfo == Focus.Survive) { if (TryPenning(dt, roamR)) return; } }
                Drop pdrop = NearestDrop(p.X, p.Y, pglim);
                if (pdrop != null && InRoam(pdrop.X, pdrop.Y)) { _actType = ActType.Pickup; _actDrop = pdrop; Say(""); SimDefs.MoveToward(p, pdrop.X, pdrop.Y, p.Speed, dt); return; }
                if (ptt == Trait.Aggro && p.HasWeapon && SimDefs.Random01() < 0.4f) {
                    Animal ph = NearestHuntable(p.X, p.Y, pglim);
                    if (ph != null && InRoam(ph.X, ph.Y)) { _actType = ActType.Hunt; _actAnimalId = ph.Id; _actDrop = null; AttackAnimal(ph, dt); return; }
                }
                ResourceNode node = NearestGatherableNode(p.X, p.Y, pglim);
                if (node != null && InRoam(node.X, node.Y)) {
                    // Switching to a different node resets the stall tracking and records the node
                    // type.
                    if (node.Id != _actNodeId) { _gatherStallT = 0f; _gatherLastD = float.PositiveInfinity; NoteGatherType(node.Type); }
                    _actType = ActType.Gather; _actNodeId = node.Id; _actDrop = null; DoGather(node, dt); return;
                }
                if (_fishCooldown <= 0f && PlayerHasFishingRod() && SimDefs.Random01() < 0.5f) {
                    FishingSpot sp = FindFishingSpot(roamR);
                    if (sp != null) {
                        _actType = ActType.Fish; _actDrop = null;
                        _actFishStand = sp.Stand; _actFishTarget = sp.Target;
                        // The goal is 2 plus floor(r × 3), which gives 2 to 4 catches while
                        // Random01 stays below 1.
                        _actFishGoal = 2 + (int)Math.Floor(SimDefs.Random01() * 3f);
                        _actFishCaught = 0; _actFishCasting = false;
                        _actFishPause = 0f;
                        Say(""); SimDefs.MoveToward(p, sp.Stand.X, sp.Stand.Y, p.Speed, dt); return;
                    }
                    // With no spot found, another search waits 20 to 40 seconds.
                    _fishCooldown = 20f + SimDefs.Random01() * 20f;
                }
                // Beyond the roam radius the player heads to the nearest base with no activity
                // set, so the choice repeats next tick.
                if (pdh > roamR) {
                    Base pb2 = Base.NearestBase(p.X, p.Y);
                    _actType = ActType.None;
                    _actDrop = null;
                    Say(""); SimDefs.MoveToward(p, pb2.X, pb2.Y, p.Speed, dt);
                } else {
                    _actType = ActType.Explore;
                    _actDrop = null;
                    // 생활 반경 바깥쪽이면 베이스 쪽으로 치우쳐 탐험한다
                    if (pdh > roamR * 0.7f) {
                        Base pb2 = Base.NearestBase(p.X, p.Y);
                        // Past the 0.7 fraction of the roam radius, the heading points
                        // toward base within plus or minus 45 degrees.
                        _heading = Mathf.Atan2(pb2.Y - p.Y, pb2.X - p.X) + (SimDefs.Random01() - 0.5f) * (Mathf.PI / 2f);
                    } else {
                        // Inside that fraction the heading is one of eight directions 45 degrees
                        // apart.
                        _heading = Mathf.Floor(SimDefs.Random01() * 8f) * (Mathf.PI / 4f);
                    }
                    // Each exploration leg lasts 1.2 to 3.2 seconds toward a point 6 units along
                    // the heading. When it expires, the Explore branch rethinks.
                    _exploreTimer = 1.2f + SimDefs.Random01() * 2f;
                    _exploreTX = p.X + Mathf.Cos(_heading) * 6f; _exploreTY = p.Y + Mathf.Sin(_heading) * 6f;
                    Say(""); SimDefs.MoveToward(p, _exploreTX, _exploreTY, p.Speed, dt);
                }
            }
        }

        /// <summary>
        /// Returns true when it has used the tick. Water runs take priority over food runs. Resting
        /// starts when hunger drops below 55 or warmth below 45, and ends once both reach 90 or no
        /// base exists. The player walks to the nearest base until NearCampfire holds, then hunger
        /// rises 7 per second, capped at 100.
        /// </summary>
        bool UpdateEgenRest(float dt) {
            Character ep = Player;
            if (TryFetchWater(dt)) return true;
            if (TryFetchFood(dt)) return true;
            if (!_egenResting && (ep.Hunger < 55f || ep.Warmth < 45f)) _egenResting = true;
            if (!_egenResting) return false;
            if (ep.Hunger >= 90f && ep.Warmth >= 90f) { _egenResting = false; return false; }
            if (Base.Bases.Count == 0) { _egenResting = false; return false; }
            Base eb = Base.NearestBase(ep.X, ep.Y);
            if (!NearCampfire(ep)) { Say(""); SimDefs.MoveToward(ep, eb.X, eb.Y, ep.Speed, dt); return true; }
            Say(ep.Warmth < 90f ? "" : "");
            ep.Hunger = Mathf.Min(100f, ep.Hunger + 7f * dt);
            return true;
        }

        // 물
        bool TryFetchWater(float dt) {
            // `wq` is read before any collection, so a gain from TryCollectWater counts only next
            // tick.
            Character wp = Player;
            if (_waterSeekCd > 0f) _waterSeekCd -= dt;
            wp.Inventory.TryGetValue("water", out int wq);
            if (!_fetchingWater) {
                // A run starts only when thirst is below 55 and no water is carried. Once running,
                // thirst is not rechecked.
                if (wp.Thirst >= 55f || wq > 0) return false;
                _fetchingWater = true; _waterSpot = null; _waterFetchT = 0f;
            }
            _waterFetchT += dt;
            // The run ends after 20 seconds with a 20-second seek cooldown, or earlier once 4
            // water are carried.
            if (_waterFetchT > 20f) { _fetchingWater = false; _waterSpot = null; _waterSeekCd = 20f; return false; }
            if (wq >= 4) { _fetchingWater = false; _waterSpot = null; return false; }
            // A remembered spot that no longer has water is dropped. A new search is skipped while
            // the seek cooldown runs, and a failed search sets a 10-second cooldown.
            if (_waterSpot != null && !HasWaterAt(_waterSpot.Value.X, _waterSpot.Value.Y)) _waterSpot = null;
            if (_waterSpot == null) {
                if (_waterSeekCd > 0f) { _fetchingWater = false; return false; }
                _waterSpot = FindWaterTile();
                if (_waterSpot == null) { _waterSeekCd = 10f; _fetchingWater = false; return false; }
            }
            Vec2 ws = _waterSpot.Value;
            // Water is collected within 2.9 units, and only when `_waterCd` has expired. The run
            // keeps returning true, so it holds the tick until an end condition above is met.
            if (BaseDefs.Hyp(ws.X - wp.X, ws.Y - wp.Y) > 2.9f) { Say(""); SimDefs.MoveToward(wp, ws.X, ws.Y, wp.Speed, dt); return true; }
            if (_waterCd <= 0f) TryCollectWater(ws.X, ws.Y);
            return true;
        }

        // ---- util ----
        bool HasAnyFood(Character p) {
            // Only keys listed in Food.FOOD count, so other inventory items are ignored. The loop
            // returns on the first positive count.
            foreach (KeyValuePair<string, FoodDef> kv in Food.FOOD) {
                int c; if (p.Inventory.TryGetValue(kv.Key, out c) && c > 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Sums the positive counts of Food.FOOD keys; an inventory with none of them yields 0.
        /// </summary>
        int FoodCount(Character p) {
            int n = 0;
            foreach (KeyValuePair<string, FoodDef> kv in Food.FOOD) {
                int c; if (p.Inventory.TryGetValue(kv.Key, out c) && c > 0) n += c;
            }
            return n;
        }
    }
}
