/*
 * Runs one simulation step for every animal: it expires graves, advances forage regrowth, and
 * rebuilds shared lists of wild predators and fire positions once per call. It then walks the
 * animal list backwards, and for each animal handles aging, hatching and growth, and then one
 * behaviour branch: pet, wild carnivore or wild herbivore. After that come hunger, fire, birth,
 * courting and breeding. Most branches only set a target (Tx, Ty) and a State, plus a shared
 * `acted` flag that later branches check. A single movement pass at the end moves the animal
 * toward its target and turns it to face where it moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Items;
using FenleZo.World;
using UnityEngine;
using static FenleZo.Core.MathJs;
using static FenleZo.Sim.Animals;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        private void UpdateAnimals(float dt)
        {
            // These shared SimDefs flags are set on every call, before any MoveToward call in the
            // loop. SwimAllowed is switched on and off per animal around each move further down.
            SimDefs.NavUnderground = false;
            SimDefs.BfsEnabled = false; // 동물 이동은 직진만
            if (AnimalGraves.Count > 0)
                for (int gi = AnimalGraves.Count - 1; gi >= 0; gi--)
                {
                    AnimalGrave g = AnimalGraves[gi];
                    g.T -= dt;
                    if (g.T <= 0f) AnimalGraves.RemoveAt(gi);
                }
            float dayNow = Time.DayFloat;
            // The graze clock and forage regrowth advance before the empty-list return below, so
            // pastures keep recovering even when no animals exist.
            _grazeClock += dt;
            UpdateForageRegen(dayNow);
            List<Animal> animalsArr = Animals;
            if (animalsArr.Count == 0) return;
            Character p = Player;
            // 포식동물 목록 (육식은 성체만 — 새끼는 도망) / 불 근원 좌표
            List<Animal> preds = _wildPredators;
            // Adult, untamed, non-pet carnivores are gathered once per call. Babies are left out,
            // so herbivores flee only from grown hunters in the threat scan further down.
            preds.Clear();
            for (int pi = 0; pi < animalsArr.Count; pi++)
            {
                Animal pa = animalsArr[pi];
                if (pa.Stage == AnimalStage.Adult && !pa.Pet && !pa.Tamed
                    && ANIMAL_DEFS[pa.Species].Diet == AnimalDiet.Carnivore) preds.Add(pa);
            }
            // petFires holds every base position plus every burning node and building, and drives
            // the contact-burn check. wildFires holds only the burning nodes and buildings, and
            // drives the long-range fear check. Both lists are reused fields, cleared and refilled
            // each call.
            List<Vec2> petFires = _petFires;
            petFires.Clear();
            List<Vec2> wildFires = _wildFires;
            wildFires.Clear();
            for (int pfi = 0; pfi < Base.Bases.Count; pfi++)
            {
                Base b = Base.Bases[pfi];
                petFires.Add(new Vec2(b.X, b.Y));
            }
            for (int fni = 0; fni < Nodes.Count; fni++)
            {
                ResourceNode fnode = Nodes[fni];
                if (fnode.Burning != null)
                {
                    petFires.Add(new Vec2(fnode.X, fnode.Y));
                    wildFires.Add(new Vec2(fnode.X, fnode.Y));
                }
            }
            for (int fbi = 0; fbi < Base.Buildings.Count; fbi++)
            {
                Building fb = Base.Buildings[fbi];
                if (fb.Burning != null)
                {
                    petFires.Add(new Vec2(fb.Gx, fb.Gy));
                    wildFires.Add(new Vec2(fb.Gx, fb.Gy));
                }
            }
            float hourNow = Time.Hour;
            // The breed timer refills to 2 seconds whenever it runs out. On those frames the pen
            // cache is cleared, and the breeding search further down runs only on those frames.
            bool doPenCache = (_animalBreedCd = _animalBreedCd - dt) <= 0f;
            if (doPenCache) { _animalBreedCd = 2f; _penCache.Clear(); }
            _animalTick++; // 스태거용 프레임
            // The loop runs backwards because animals can be removed at index ai. Offspring are
            // appended past the current index, so they are not visited until the next call.
            for (int ai = animalsArr.Count - 1; ai >= 0; ai--)
            {
                Animal a = animalsArr[ai];
                // An animal already stamped with this call's tick is skipped, so it is updated at
                // most once per call.
                if (a.TickStamp == _animalTick) continue;
                a.TickStamp = _animalTick;
                AnimalDef def = ANIMAL_DEFS[a.Species];
                EthoDef eth = AnimalEthology.Of(a.Species); // 행동 프로필
                // Pets and tamed animals always run at full activity. Wild animals get an
                // hour-dependent multiplier that later slows movement, lengthens rests and
                // triggers roosting.
                float actMul = a.Pet || a.Tamed ? 1f : AnimalEthology.Activity(a.Species, hourNow); // 일주기
                if (eth.DrinksPerDay > 0f && !a.Pet && !a.Tamed && a.Stage != AnimalStage.Egg)
                    a.Thirst = Mathf.Min(1f, a.Thirst + dt * eth.DrinksPerDay / SimDefs.DAY_SECS);
                // Px/Py keep the position from before this step's move. The attack and hit-flash
                // timers only count down while they are positive.
                a.Px = a.X; a.Py = a.Y; if (a.AtkCd > 0f) a.AtkCd -= dt; if (a.HitFlash > 0f) a.HitFlash -= dt;
                // 포획 구체/광선이 동물을 겨냥하는 동안은 멈칫
                if (p.Cmd == CmdType.Capture && a.Id == p.CmdAnimalId && p.CaptureT > 0f) continue;
                if (a.Frozen > 0f) { a.Frozen -= dt; continue; }
                // Old-age death is checked before hatching or growth, so even an egg past its
                // DieDay is removed.
                if (dayNow >= a.DieDay)
                {
                    SpawnGrave(a);
                    if (a.Species == AnimalSpecies.Chicken || a.Species == AnimalSpecies.Duck)
                        SpawnFeathers(a.X, a.Y, a.Species == AnimalSpecies.Duck ? 0xEFE3BC : 0xF4F4F4, 8);
                    SpawnFloat(a.X, a.Y, "✦", FloatKind.Buff, 0xCFD6E4);
                    LogAction("animal", def.Name + " 노화로 죽음");
                    animalsArr.RemoveAt(ai);
                    continue;
                }
                // Eggs do nothing but wait for DueDay. The hatchling starts at 40% of species HP,
                // rounded up: MaxHp 25 gives 10. Growth days are counted from the moment of
                // hatching.
                if (a.Stage == AnimalStage.Egg) { if (dayNow >= a.DueDay) { a.Stage = AnimalStage.Baby; a.AdultDay = dayNow + def.Growth; a.MaxHp = Mathf.Ceil(def.MaxHp * 0.4f); a.Hp = a.MaxHp; SpawnFloat(a.X, a.Y, "🐣", FloatKind.Buff, 0xFFF0A0); } continue; }
                // On growing up, HP is refilled to the species maximum and the collision radius is
                // set to 60% of Size.
                if (a.Stage == AnimalStage.Baby && dayNow >= a.AdultDay) { a.Stage = AnimalStage.Adult; a.MaxHp = def.MaxHp; a.Hp = def.MaxHp; a.R = def.Size * 0.6f; }
                // 울타리 위면 바깥으로 되돌림
                if (Base.IsFenceBlocking(RoundI(a.X), RoundI(a.Y))) UnstickAnimal(a);
                bool carn = def.Diet == AnimalDiet.Carnivore;
                bool acted = false;
                // Pet hunger climbs linearly to 1. Happiness eases toward a target picked from
                // hunger: above 0.75 the target is 0.1, above 0.45 it is 0.5, otherwise 0.9. Each
                // step closes dt×0.06 of the gap.
                if (a.Pet)
                {
                    // 친구: 굶주림 0→1 ≈ 928초
                    a.PetHunger = Mathf.Min(1f, (a.PetHunger ?? 0f) + dt / 928f);
                    float petTarget = a.PetHunger > 0.75f ? 0.1f : a.PetHunger > 0.45f ? 0.5f : 0.9f;
                    a.Happy = (a.Happy ?? 0.75f) + (petTarget - (a.Happy ?? 0.75f)) * Mathf.Min(1f, dt * 0.06f);
                    // chaseD is a squared distance, so 49 means 7 tiles. The loop keeps the
                    // nearest living monster inside that range.
                    Monster chased = null; float chaseD = 49f; // 7타일 추격 사거리
                    for (int mi = 0; mi < Monsters.Count; mi++)
                    {
                        Monster mm = Monsters[mi]; if (mm.Hp <= 0) continue;
                        float dd = (mm.X - a.X) * (mm.X - a.X) + (mm.Y - a.Y) * (mm.Y - a.Y);
                        if (dd < chaseD) { chaseD = dd; chased = mm; }
                    }
                    if (chased != null)
                    {
                        a.State = AnimalState.Hunt; acted = true;
                        float cdist = Mathf.Sqrt(chaseD);
                        // Within AttackR plus 0.3 the pet stops and strikes for 1.5× its Atk, at
                        // most once every 1.2 seconds. Otherwise it runs to the monster.
                        if (cdist <= def.AttackR + 0.3f)
                        {
                            if (a.AtkCd <= 0f) { ApplyMonsterDamage(chased, def.Atk * 1.5f); a.AtkCd = 1.2f; SpawnHit(chased.X, chased.Y, chased.Color ?? 0x9A9A9A, 4, chased.X - a.X, chased.Y - a.Y, 1.3f); }
                            a.Tx = a.X; a.Ty = a.Y;
                        }
                        else { a.Tx = chased.X; a.Ty = chased.Y; }
                    }
                    else if (a.PetHunger >= SimDefs.PET_EAT_HUNGER)
                    {
                        // 굶으면 가까운 성체 닭을 사냥
                        Animal prey = null; float preyD2 = 64f;
                        for (int li = 0; li < animalsArr.Count; li++)
                        {
                            Animal la = animalsArr[li];
                            if (la == a || la.Species != AnimalSpecies.Chicken || la.Stage != AnimalStage.Adult) continue;
                            float dd = (la.X - a.X) * (la.X - a.X) + (la.Y - a.Y) * (la.Y - a.Y);
                            if (dd < preyD2) { preyD2 = dd; prey = la; }
                        }
                        if (prey != null)
                        {
                            a.State = AnimalState.Hunt; acted = true;
                            if (Mathf.Sqrt(preyD2) <= def.AttackR + 0.3f)
                            {
                                // Each bite deals a flat 6 HP on a 1-second cooldown. A kill
                                // lowers pet hunger by 0.7, floored at 0.
                                if (a.AtkCd <= 0f) { prey.Hp -= 6f; prey.HitFlash = 0.12f; a.AtkCd = 1f;
                                    if (prey.Hp <= 0f) { KillAnimal(prey); a.PetHunger = Mathf.Max(0f, a.PetHunger.Value - 0.7f); SpawnFloat(a.X, a.Y - 0.2f, "🍗", FloatKind.Heal, 0xC05A4A); } }
                                a.Tx = a.X; a.Ty = a.Y;
                            }
                            else { a.Tx = prey.X; a.Ty = prey.Y; }
                        }
                    }
                    // Following is skipped if the pet already acted, sits in a pen, or the player
                    // is dead. The target lies 1.8 tiles short of the player on the line from the
                    // pet: with the player 5 tiles east, the pet heads 3.2 tiles east.
                    if (!acted && PenFor(a) == null && !p.Dead)
                    {
                        // 펫은 주인에게서 3.5타일 넘게 벌어지면 1.8 간격까지 따라붙음
                        float dx = p.X - a.X, dy = p.Y - a.Y, d = BaseDefs.Hyp(dx, dy);
                        // The zero-distance guard cannot be reached inside the d > 3.5 branch, but
                        // it keeps the division defined.
                        if (d > 3.5f) { float dn = d != 0 ? d : 1f; a.Tx = p.X - dx / dn * 1.8f; a.Ty = p.Y - dy / dn * 1.8f; a.State = AnimalState.Hunt; acted = true; }
                        else if (a.State == AnimalState.Hunt) a.State = AnimalState.Wander;
                    }
                    // 펫 말풍선 — 배고픔·기분에 따라
                    if ((a.PetBubbleCd = (a.PetBubbleCd ?? 2f + SimDefs.Random01() * 4f) - dt) <= 0f)
                    {
                        a.PetBubbleCd = 7f + SimDefs.Random01() * 9f;
                        // Hunger wins over mood: hunger of at least 0.6 shows the hungry text even
                        // if the pet is also unhappy.
                        string pb = a.PetHunger >= 0.6f ? "🍖 배고파요" : (a.Happy ?? 0.75f) < 0.35f ? "😤 시무룩..." : "🐔 꼬꼬댁~";
                        SpawnFloat(a.X, a.Y - 0.25f, pb, FloatKind.Buff, 0xFFF0A0);
                    }
                }
                else if (carn && !a.Tamed && a.Stage == AnimalStage.Adult && a.State != AnimalState.Courting)
                {
                    // ── [GTA식 야생 포식자] 영역성 + 선제 시야 + 거리 경계
                    float homeDist = BaseDefs.Hyp(a.X - a.HomeX, a.Y - a.HomeY);
                    float pdx = p.X - a.X, pdy = p.Y - a.Y, pDist = BaseDefs.Hyp(pdx, pdy);
                    // Returning is latched on. The animal ignores the player until it is within
                    // 1.5 tiles of home.
                    if (a.Returning)
                    {
                        // 경계에서의 복귀는 끝까지 — 도중에 다시 추적하지 않음
                        a.Tx = a.HomeX; a.Ty = a.HomeY; a.State = CalmState(a); acted = true;
                        if (homeDist < 1.5f) a.Returning = false;
                    }
                    else if (!p.Dead && pDist < def.Sight && homeDist < 13f)
                    {
                        a.State = AnimalState.Hunt; acted = true;
                        if (pDist <= def.AttackR + 0.3f)
                        {
                            // A hit on the player uses double Atk on a 1.5-second cooldown. The
                            // predator stands still while in reach.
                            if (a.AtkCd <= 0f) { HitPlayer(def.Atk * 2f, null, a.X, a.Y); a.AtkCd = 1.5f; SpawnHit(p.X, p.Y, PlayerBodyColor(), 5, p.X - a.X, p.Y - a.Y, 1.6f); }
                            a.Tx = a.X; a.Ty = a.Y;
                        }
                        else { a.Tx = p.X; a.Ty = p.Y; }
                    }
                    else if (homeDist >= 13f)
                    {
                        // 거리 경계 — 집으로 복귀
                        a.Returning = true; a.Tx = a.HomeX; a.Ty = a.HomeY; acted = true;
                    }
                    else if (a.Hunger >= HuntThreshNow(a, def, actMul) && TryPredatorHunt(a)) acted = true; // 사냥(가시권=시야)
                    else if (AnimalEthology.Omnivore(a.Species) && TryForage(a, dt)) acted = true; // 잡식 채식(사냥 실패·굶주림)
                    else if (a.Hunger >= SimDefs.BAIT_HUNGER && SimDefs.TAME_BAIT.TryGetValue(a.Species, out string[] tBait) && tBait != null)
                    {
                        // ── 길들이기: 배고플 때 미끼 식재료를 던져 주면 펫이 된다.
                        // 7타일 안의 드롭을 가까우면 먹고, 멀면 향해 이동.
                        float bd = 7f; int bi = -1;
                        for (int dix = 0; dix < Drops.Count; dix++)
                        {
                            Drop dr = Drops[dix]; if (!dr.Discarded || dr.Z > 0.06f || System.Array.IndexOf(tBait, dr.Item) < 0) continue;
                            float dd = BaseDefs.Hyp(dr.X - a.X, dr.Y - a.Y); if (dd < bd) { bd = dd; bi = dix; }
                        }
                        if (bi >= 0)
                        {
                            Drop bait = Drops[bi];
                            // Within 0.9 tiles the bait is consumed and the animal becomes both
                            // Pet and Tamed. Its home moves to where it stands and its hunger
                            // resets to 0.
                            if (BaseDefs.Hyp(bait.X - a.X, bait.Y - a.Y) <= 0.9f)
                            {
                                Drops.RemoveAt(bi);
                                a.Pet = true; a.Tamed = true; a.State = AnimalState.Wander; a.HomeX = a.X; a.HomeY = a.Y;
                                a.Hunger = 0f; a.PetHunger = 0.2f; a.Happy = 0.9f;
                                SpawnFloat(a.X, a.Y - 0.3f, "💖", FloatKind.Heal, 0xFF7AA8);
                                Notice = def.Name + "을(를) 길들였어요 — 펫이 되었습니다!"; LogAction("animal", def.Name + " 길들이기 — 펫 등록");
                            }
                            else { a.State = AnimalState.Hunt; a.Tx = bait.X; a.Ty = bait.Y; acted = true; }
                        }
                    }
                }
                // ── [GTA식 야생 먹이사슬] 배고픔이 차면 포식자가 약한 살아있는 것을 사냥 (성체만)
                if (!acted && carn && !a.Pet && !a.Tamed && a.Stage == AnimalStage.Adult && a.State != AnimalState.Courting
                    && a.Hunger >= HuntThreshNow(a, def, actMul) && TryRoamToPrey(a, dt)) acted = true;
                // ── [GTA식 영역성] 이번 틱에 사냥하지 않았으면 추적을 풀고 진정
                if (!acted && carn && !a.Pet && a.State == AnimalState.Hunt) a.State = CalmState(a);
                // 배고픔 축적 — 굶주림은 야생의 죽음 요인 (어미 곁의 육식 새끼는 젖을 먹어 배고픔이 줄어든다)
                if (!a.Pet && !a.Tamed)
                {
                    // A young carnivore near a nursing adult loses hunger at NURSE_RATE per
                    // second. Every other wild animal fills hunger from 0 to 1 over its
                    // StarveDays.
                    if (a.Stage != AnimalStage.Adult && carn && NursingAdultNear(a))
                        a.Hunger = Mathf.Max(0f, a.Hunger - dt * NURSE_RATE);
                    else a.Hunger = Mathf.Min(1f, a.Hunger + dt / (AnimalEthology.StarveDays(a.Species) * SimDefs.DAY_SECS));
                    if (a.Hunger >= 1f)
                    {
                        // At full hunger, HP drains so that a full bar empties in
                        // STARVE_DEATH_SECS. Death is logged and the rest of the step is skipped.
                        a.Hp -= a.MaxHp / STARVE_DEATH_SECS * dt;
                        if (a.Hp <= 0f) { LogAction("animal", def.Name + " 굶어 죽음"); KillAnimal(a); continue; }
                    }
                }
                // ── [GTA식 불·화재] 불 위를 걸으면 2초간 연소, 가까우면 도주, 화재 반경 밖으로
                if (!a.Pet && petFires.Count > 0)
                {
                    // A burning animal loses 1 HP per second. A fire effect plays each time the
                    // remaining burn time crosses a whole second.
                    if (a.BurnT > 0f) { float b0 = a.BurnT; a.BurnT -= dt; a.Hp -= dt; a.HitFlash = 0.12f;
                        if (Mathf.Floor(b0) != Mathf.Floor(a.BurnT)) FireVfx(a.X, a.Y, 1f);
                        if (a.Hp <= 0f) { KillAnimal(a); continue; } }
                    float inFx = 0f, inFy = 0f; bool fHit = false;
                    for (int fi = 0; fi < petFires.Count; fi++)
                    {
                        Vec2 fv = petFires[fi]; float fdx = a.X - fv.X, fdy = a.Y - fv.Y;
                        // The first fire found within 2.2 tiles is used, not the nearest one.
                        if (fdx * fdx + fdy * fdy < 2.2f * 2.2f) { inFx = fdx; inFy = fdy; fHit = true; break; }
                    }
                    if (fHit)
                    {
                        if (a.BurnT <= 0f) { a.BurnT = 2f; SpawnFloat(a.X, a.Y - 0.3f, "🔥", FloatKind.Dmg, 0xFF7A2A); }
                        a.State = AnimalState.Flee; acted = true;
                        float fl0 = BaseDefs.Hyp(inFx, inFy); if (fl0 == 0f) fl0 = 1f;
                        // The flee target is 7 tiles straight away from that fire. StateT only
                        // ever grows here, so a longer pending flee is kept.
                        a.Tx = a.X + inFx / fl0 * 7f; a.Ty = a.Y + inFy / fl0 * 7f;
                        a.StateT = Mathf.Max(a.StateT, 1.2f);
                    }
                    else if (a.BurnT > 0f) { a.State = AnimalState.Flee; acted = true; a.StateT = Mathf.Max(a.StateT, 0.4f); }
                    else if (_wildFires.Count > 0)
                    {
                        // 멀리서: 11타일 안의 가장 가까운 야생 화재에서 도주
                        float bestFD = WILDFIRE_FEAR_R * WILDFIRE_FEAR_R; float fFx = 0f, fFy = 0f; bool fFound = false;
                        // The nearest wildfire inside WILDFIRE_FEAR_R is picked by squared
                        // distance, starting from the squared radius.
                        for (int fi = 0; fi < _wildFires.Count; fi++)
                        {
                            Vec2 fv = _wildFires[fi]; float fdx = a.X - fv.X, fdy = a.Y - fv.Y;
                            float fd = fdx * fdx + fdy * fdy; if (fd >= bestFD) continue;
                            bestFD = fd; fFx = fdx; fFy = fdy; fFound = true;
                        }
                        if (fFound)
                        {
                            a.State = AnimalState.Flee; acted = true;
                            float fl0 = BaseDefs.Hyp(fFx, fFy); if (fl0 == 0f) fl0 = 1f;
                            // The closer the fire, the farther the flight. At half the radius,
                            // penetrate is 0.5, giving a 13-tile run and StateT of 1.75.
                            float penetrate = 1f - Mathf.Sqrt(bestFD) / WILDFIRE_FEAR_R; // 가까울수록 더 멀리
                            float far = 8f + penetrate * 10f;
                            a.Tx = a.X + fFx / fl0 * far; a.Ty = a.Y + fFy / fl0 * far;
                            a.StateT = Mathf.Max(a.StateT, 1f + penetrate * 1.5f);
                        }
                    }
                }
                // 펫·가축은 도망이 끝나면 진정
                if ((a.Pet || a.Tamed) && !acted && a.State == AnimalState.Flee && a.BurnT <= 0f)
                { a.StateT -= dt; if (a.StateT <= 0f) { a.State = CalmState(a); a.StateT = 0f; } }
                // ── [GTA식 위급=도망 / 방어본능] (야생 초식)
                if (!carn && !a.Tamed && !a.Pet && !acted)
                {
                    // The threat is the nearest of two sources: the player within FleeDetect, and
                    // any wild predator within the larger of FleeDetect and that predator's Sight.
                    // ttx/tty point from the threat toward this animal.
                    float threatD = float.PositiveInfinity; float ttx = 0f, tty = 0f;
                    if (!p.Dead) { float tdx = a.X - p.X, tdy = a.Y - p.Y, tDist = BaseDefs.Hyp(tdx, tdy);
                        if (tDist < def.FleeDetect && tDist < threatD) { threatD = tDist; ttx = tdx; tty = tdy; } }
                    for (int pi2 = 0; pi2 < preds.Count; pi2++)
                    {
                        Animal pr = preds[pi2]; float prR = Mathf.Max(def.FleeDetect, ANIMAL_DEFS[pr.Species].Sight);
                        float tdx = a.X - pr.X, tdy = a.Y - pr.Y, tDist = BaseDefs.Hyp(tdx, tdy);
                        if (tDist < prR && tDist < threatD) { threatD = tDist; ttx = tdx; tty = tdy; }
                    }
                    bool cornered = false;
                    // ① 방어 본능 — 새끼를 둔 성체가 가까이 온 위협에 맞선다
                    if (eth.DefendAtk > 0f && a.Stage == AnimalStage.Adult && threatD < 4f && HasYoungNear(a))
                    {
                        cornered = true;
                        a.State = AnimalState.Hunt; a.Tx = a.X - ttx; a.Ty = a.Y - tty; a.StateT = 1f; acted = true;
                        if (threatD <= 1.6f && a.AtkCd <= 0f)
                        { a.AtkCd = 1.6f; GoreThreat(a, eth.DefendAtk, a.X - ttx, a.Y - tty); } // 접촉 피해
                    }
                    // Otherwise a detected threat sends the animal 6 tiles directly away. StateT
                    // is reset to 0.6 every frame the threat remains, so fleeing ends 0.6 seconds
                    // after the threat leaves range.
                    if (!cornered && threatD < float.PositiveInfinity) // ② 위급 → 도망
                    {
                        a.State = AnimalState.Flee;
                        float fd0 = BaseDefs.Hyp(ttx, tty); if (fd0 == 0) fd0 = 1f;
                        a.Tx = a.X + ttx / fd0 * 6f; a.Ty = a.Y + tty / fd0 * 6f; a.StateT = 0.6f;
                    }
                    else if (a.State == AnimalState.Flee) { a.StateT -= dt; if (a.StateT <= 0f) a.State = CalmState(a); }
                }
                // Birth runs even if the animal died of nothing else this step. BreedCd restarts
                // whether or not the population cap lets the offspring spawn, and the birth icon
                // always shows.
                if (a.Pregnant && dayNow >= a.DueDay)
                {
                    a.Pregnant = false; a.State = AnimalState.Wander; a.BreedCd = def.BreedCdDays * SimDefs.DAY_SECS;
                    if (animalsArr.Count < (Mobile ? 72 : 160)) // ── 개체 수 상한
                    {
                        // The newborn lands within one tile on each axis. It is an egg for
                        // egg-laying species and a baby otherwise, and it is placed in the
                        // mother's chunk.
                        Animal baby = MakeAnimal(ref _wsGlobalRng, a.Species, a.X + SimDefs.Random01() * 2 - 1, a.Y + SimDefs.Random01() * 2 - 1, a.ChunkKey, def.LayEgg ? AnimalStage.Egg : AnimalStage.Baby, null, dayNow);
                        baby.Tamed = a.Tamed; // 길들임 상태를 물려받음
                        baby.Coat = a.Coat; // ── 부모에게서 털색을 물려받는다
                        // A marbled coat is set only when the father's coat differs from the
                        // mother's, with a random mix weight.
                        if (a.SireCoat != null && a.SireCoat.Value != a.Coat) { baby.MarbleCoat = a.SireCoat; baby.MarbleMix = SimDefs.Random01(); } // ── 마블 유전
                        animalsArr.Add(baby);
                    }
                    SpawnFloat(a.X, a.Y, def.LayEgg ? "🥚" : "👶", FloatKind.Buff, 0xFFF0A0);
                }
                if (a.BreedCd > 0f) a.BreedCd -= dt;
                if (a.State == AnimalState.Courting)
                { // ── [GTA식 번식] 짝을 향해 가까이 머물며 교감 (5초)
                    // The partner is found by Id with a linear scan. The pairing holds only if
                    // both are still courting each other and stay within the larger of SpaceR+4
                    // and MATE_KEEP_R.
                    Animal mate = null; for (int mi = 0; mi < animalsArr.Count; mi++) if (animalsArr[mi].Id == a.MateId) { mate = animalsArr[mi]; break; }
                    bool ok = mate != null && mate.State == AnimalState.Courting && mate.MateId == a.Id
                        && BaseDefs.Hyp(mate.X - a.X, mate.Y - a.Y) <= Mathf.Max(def.SpaceR + 4f, MATE_KEEP_R);
                    // StateT counts down only while the pairing holds. When either partner's
                    // 120-second limit runs out, both go back to calm.
                    if (ok && (a.StateT -= dt) <= 0f) { mate.State = CalmState(mate); mate.MateId = -1; ok = false; }
                    if (!ok) { a.State = CalmState(a); a.MateId = -1; }
                    else
                    {
                        a.Facing = Mathf.Atan2(mate.Y - a.Y, mate.X - a.X);
                        if (BaseDefs.Hyp(mate.X - a.X, mate.Y - a.Y) > 1.3f) { a.Tx = mate.X; a.Ty = mate.Y; }
                        else
                        {
                            a.Tx = a.X; a.Ty = a.Y; // 교감하며 머묾
                            // Only the female's CourtT is counted down. After 5 seconds within 1.3
                            // tiles she becomes pregnant and records the father's coat, and the
                            // father gets the breed cooldown.
                            if (a.Sex == AnimalSex.F && (a.CourtT -= dt) <= 0f)
                            {
                                SpawnFloat((a.X + mate.X) / 2f, (a.Y + mate.Y) / 2f - 0.3f, "💕", FloatKind.Buff, 0xFF7AA8);
                                a.Pregnant = true; a.State = AnimalState.Pregnant; a.DueDay = dayNow + def.Gestation; a.SireCoat = mate.Coat; a.MateId = -1; // 마블 유전: 수컷 털색
                                mate.State = AnimalState.Wander; mate.MateId = -1; mate.BreedCd = def.BreedCdDays * SimDefs.DAY_SECS;
                            }
                        }
                    }
                }
                // ── [GTA식 번식] 무리 밀도가 한도 아래면 번식 기회를 찾음
                if (doPenCache && a.Stage == AnimalStage.Adult && a.Sex == AnimalSex.F && !a.Pregnant && a.State == AnimalState.Wander && a.BreedCd <= 0f)
                {
                    int herd = AnimalDensity(a, def);
                    // Being tamed counts as penned, which skips the random chance and the wild
                    // crowding checks.
                    bool penned = PenFor(a) != null || a.Tamed;
                    float breedMax = def.BreedMax;
                    float herdCap = def.HerdCap;
                    // Wild breeding also requires low hunger. On top of that, the animal must
                    // either be a pure carnivore or stand on forage of at least BREED_FORAGE_MIN.
                    bool hungryDensePair = a.Hunger <= BREED_HUNGER
                        && (carn && !AnimalEthology.Omnivore(a.Species)
                            || ForageAt(a.X, a.Y, 0f) >= BREED_FORAGE_MIN);
                    int nearCount = 0;
                    for (int ni = 0; ni < animalsArr.Count; ni++)
                    {
                        Animal na = animalsArr[ni];
                        if (na.Species != a.Species || na.Tamed || na.Stage == AnimalStage.Egg) continue;
                        float dxp = na.X - a.X, dyp = na.Y - a.Y;
                        // 2025 is 45 squared. nearCount counts untamed, hatched members of the
                        // species within 45 tiles, including this animal itself when it is
                        // untamed.
                        if (dxp * dxp + dyp * dyp <= 2025f) nearCount++;
                    }
                    if (herd <= breedMax && herd < herdCap)
                    {
                        // ── 알 낳는 종(닭): 짝 없이 어미 근처에 알을 낳음
                        if (def.LayEgg)
                        {
                            // Egg layers need no mate. A penned hen lays again after 1.2 days, a
                            // wild one after 6 days, and the total stays under ANIMAL_SOFT_CAP.
                            if ((penned || (hungryDensePair && SimDefs.Random01() < WILD_BREED_PROB && nearCount < WildBreedNearMax(def)))
                                && animalsArr.Count < ANIMAL_SOFT_CAP)
                            {
                                Animal egg = MakeAnimal(ref _wsGlobalRng, a.Species, a.X + SimDefs.Random01() * 1.2f - 0.6f, a.Y + SimDefs.Random01() * 1.2f - 0.6f, a.ChunkKey, AnimalStage.Egg, null, dayNow);
                                egg.Tamed = a.Tamed;
                                animalsArr.Add(egg);
                                a.BreedCd = (penned ? 1.2f : 6f) * SimDefs.DAY_SECS;
                                SpawnFloat(a.X, a.Y, "🥚", FloatKind.Buff, 0xFFF0A0);
                            }
                        }
                        // ── 일반 종: 가까이의 성체 수컷을 찾아 5초 교감한 뒤 임신
                        else if (penned || (hungryDensePair && SimDefs.Random01() < WILD_BREED_PROB && nearCount < WildBreedNearMax(def)))
                        {
                            if (animalsArr.Count < ANIMAL_SOFT_CAP)
                            {
                            // Wild animals search a wider radius for a mate than penned ones: at
                            // least WILD_MATE_R instead of SpaceR+3.
                            float breedR = penned ? def.SpaceR + 3f : Mathf.Max(def.SpaceR + 3f, WILD_MATE_R);
                            Animal mate = null; float bestMD = breedR * breedR;
                            for (int mi = 0; mi < animalsArr.Count; mi++)
                            {
                                Animal m = animalsArr[mi]; if (m == a || m.Species != a.Species) continue;
                                float mdx = m.X - a.X, mdy = m.Y - a.Y, d = mdx * mdx + mdy * mdy;
                                // The nearest adult non-female that is wandering and not already
                                // paired (MateId below 0) becomes the partner.
                                if (m.Sex != AnimalSex.F && m.Stage == AnimalStage.Adult && m.State == AnimalState.Wander && m.MateId < 0 && d < bestMD) { bestMD = d; mate = m; }
                            }
                            if (mate != null)
                            { // ── Meet→Court→Mate: 만남 → 교감 구애 5초 → 임신
                                // Both partners stop in place, point at each other and start the
                                // 5-second bond. The 120-second StateT ends the courtship if they
                                // never get close.
                                a.State = AnimalState.Courting; a.CourtT = 5f; a.MateId = mate.Id; a.Tx = a.X; a.Ty = a.Y;
                                mate.State = AnimalState.Courting; mate.CourtT = 5f; mate.MateId = a.Id; mate.Tx = mate.X; mate.Ty = mate.Y;
                                a.StateT = 120f; mate.StateT = 120f; // 교감 제한 시간(120초)
                            }
                            }
                        }
                    }
                }
                // Idle behaviour runs for every state except Flee, Hunt and Courting. Pregnant
                // animals are not excluded, so they still roost, drink, graze and wander.
                if (a.State != AnimalState.Flee && a.State != AnimalState.Hunt && a.State != AnimalState.Courting)
                {
                    bool roostReturn = false;
                    // At low activity, roosting species head home once they are more than 1.5
                    // tiles away, and otherwise stay put for the night.
                    if (!a.Pet && !a.Tamed && actMul < 0.55f && AnimalEthology.RoostsAtHome(a.Species))
                    {
                        float rdx = a.HomeX - a.X, rdy = a.HomeY - a.Y;
                        if (rdx * rdx + rdy * rdy > 1.5f * 1.5f) { a.Tx = a.HomeX; a.Ty = a.HomeY; roostReturn = true; } // 해질녘 둥지로
                        else { a.Tx = a.X; a.Ty = a.Y; } // 둥지에서 밤을 보냄
                    }
                    // Roosting, drinking and grazing each block the steps after them in that
                    // order. Tamed herbivores may still graze, but pets do not.
                    bool drank = !roostReturn && eth.DrinksPerDay > 0f && !a.Pet && !a.Tamed && TryDrink(a, dt); // 물가 음수
                    bool grazed = !roostReturn && !drank && !carn && !a.Pet && TryGraze(a, def, dt); // 초식이 풀 위에서 뜯는 동안 정지
                    // A new wander target is chosen only after the animal reaches its current one
                    // (within 0.3 tiles) and its rest timer StateT has run out.
                    if (!roostReturn && !drank && !grazed && BaseDefs.Hyp(a.Tx - a.X, a.Ty - a.Y) < 0.3f)
                    {
                        a.Tx = a.X; a.Ty = a.Y; a.StateT -= dt;
                        if (a.StateT <= 0f)
                        {
                            // The heading stays within about ±0.9 radians of the current facing.
                            // The step is between 0.5 and 0.5+StepMax tiles.
                            float ang = a.Facing + (SimDefs.Random01() - 0.5f) * 1.8f, dist = 0.5f + SimDefs.Random01() * def.StepMax;
                            float nx = a.X + Mathf.Cos(ang) * dist, ny = a.Y + Mathf.Sin(ang) * dist;
                            // 물/영역 경계 밖이면 집 쪽으로 방향을 바꿈
                            if (SimDefs.CachedBiomeAt(WorldSeed, RoundI(nx), RoundI(ny)) == BiomeType.Ocean
                                || SimDefs.CachedBiomeAt(WorldSeed, RoundI(a.X), RoundI(a.Y)) == BiomeType.Ocean
                                || BaseDefs.Hyp(nx - a.HomeX, ny - a.HomeY) > def.WanderR)
                            { float toHome = Mathf.Atan2(a.HomeY - a.Y, a.HomeX - a.X); nx = a.X + Mathf.Cos(toHome) * dist; ny = a.Y + Mathf.Sin(toHome) * dist; }
                            // 무리 응집 — 같은 종 쪽으로 치우침
                            if (!a.Pet && !a.Tamed) HerdBias(a, eth.Cohesion, ref nx, ref ny);
                            a.Tx = nx; a.Ty = ny;
                            float restMul = 1f + SimDefs.Random01() * 3f;
                            // Rest time depends on the activity multiplier. Daytime rests last 1
                            // to 4 seconds, dusk (below 0.8) 3 to 7 seconds, and night (below 0.5)
                            // 6 to 16 seconds.
                            if (actMul < 0.5f) restMul = 6f + SimDefs.Random01() * 10f;   // 야간 — 오래 머묾(수면)
                            else if (actMul < 0.8f) restMul = 3f + SimDefs.Random01() * 4f; // 황혼 — 느긋함
                            a.StateT = restMul;
                        }
                    }
                }
                // Fleeing and hunting use FleeSpeed unchanged. Normal movement is cut to 70% for
                // babies and scaled by 0.55 to 1 with activity, so at activity 0 it drops to 55%.
                float spd = a.State == AnimalState.Flee || a.State == AnimalState.Hunt ? def.FleeSpeed : def.Speed * (a.Stage == AnimalStage.Baby ? 0.7f : 1f) * (0.55f + 0.45f * actMul); // 야간 둔화
                float dx2 = a.Tx - a.X, dy2 = a.Ty - a.Y;
                // Targets closer than 0.02 tiles count as reached, and no move or turn happens.
                if (BaseDefs.Hyp(dx2, dy2) > 0.02f)
                {
                    float mx0 = a.X, my0 = a.Y;
                    // 수영 허가: 현재 바이옴이 해양일 때
                    SimDefs.SwimAllowed = SimDefs.CachedBiomeAt(WorldSeed, RoundI(a.X), RoundI(a.Y)) == BiomeType.Ocean;
                    bool flees = a.State == AnimalState.Flee || a.State == AnimalState.Hunt;
                    SimDefs.MoveToward(a, a.Tx, a.Ty, spd, dt);
                    KeepAnimalOffFence(a);
                    // 실제 이동 방향으로 부드럽게 선회 — 이동이 없으면 목표 방향
                    float mx1 = a.X - mx0, my1 = a.Y - my0;
                    // Facing follows the actual displacement, which may be bent by fences or
                    // terrain. If the animal barely moved, the target direction is used instead.
                    // The wrap keeps the turn on the short side of the circle.
                    float desA = (mx1 * mx1 + my1 * my1 > 1e-6f ? Mathf.Atan2(my1, mx1) : Mathf.Atan2(dy2, dx2)) - a.Facing;
                    while (desA > Mathf.PI) desA -= 2 * Mathf.PI;
                    while (desA < -Mathf.PI) desA += 2 * Mathf.PI;
                    // The turn eases toward the new heading at 8 per second while fleeing or
                    // hunting and 3 per second otherwise, capped at a full snap.
                    a.Facing += desA * Mathf.Min(1f, dt * (flees ? 8f : 3f));
                    SimDefs.SwimAllowed = false;
                    // 거의 움직이지 못했으면 목표를 버리고 다시 고름
                    if (a.State != AnimalState.Flee && a.State != AnimalState.Hunt
                        && BaseDefs.Hyp(a.X - mx0, a.Y - my0) < spd * dt * 0.25f)
                    {
                        a.Tx = a.X; a.Ty = a.Y; a.StateT = 0f;
                    }
                }
            }
        }
    }
}
