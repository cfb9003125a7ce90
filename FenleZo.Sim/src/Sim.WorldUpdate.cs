/*
 * Runs the per-frame world steps of the simulation: survivor recruitment offers, villager social
 * AI, rival shelters, the endgame check, fruit growth on trees, construction progress, raid end
 * detection, weather, ground wetness and snow, fire and lightning, factory job queues, and world
 * events. Each step takes the frame's dt, and several throttle themselves, either with countdown
 * fields (_recruitCd, _endgameCd, _fruitCd, _fireAcc, rival RoamAcc) or with day thresholds
 * (_rivalDay, _weatherNextDay, _worldEventNextDay). Weather is the state shared most widely:
 * UpdateGroundWetness and UpdateFire both read its Kind and Intensity. Most steps write to
 * Base.Storage or Base.Version and report through Notice, LogAction, SpawnFloat and Events.Emit.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;
using Unity.Mathematics;
using UnityEngine;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        // ---------- 생존자 합류 -----------------------------------

        private void UpdateSurvivorRecruit(float dt)
        {
            // The return comes before the cooldown is decremented, so the recruit timer is frozen
            // while an offer is still pending.
            if (PendingOffer != null) return;             // 한 번에 하나씩
            // The call that brings the timer to zero or below still returns; the checks run on the
            // next call.
            if (_recruitCd > 0f) { _recruitCd -= dt; return; }
            // The timer is reset before the gating checks below, so a failed check still waits a
            // full 6 seconds before trying again.
            _recruitCd = 6f;                              // 영입은 드물다

            ValidateHomes();
            if (Base.Bases.Count == 0) return;
            // Free shelter slots, counting every current worker.
            int cap = ShelterCapacity() - Workers.Count;  // 수용 여유
            if (cap <= 0) return;
            // A second, separate limit on settlers; the offer size must fit under both this and
            // cap.
            int needSettlers = MaxWorkers - SettlerCount; // 정착민 한계 여유
            if (needSettlers <= 0) return;
            // 식량 여유가 없으면 영입을 미룬다 — 먹일 수 없는 사람을 받지 않음.
            if (ShelterFood() < Workers.Count + 3) return;

            // The roll gives a group size of 1 below 0.6 (60%), 2 from 0.6 to 0.9 (30%), and 3
            // otherwise (10%).
            float roll = SimDefs.Random01();
            int n = roll < 0.6f ? 1 : (roll < 0.9f ? 2 : 3);
            // Clamps to the tighter of the two limits. Both are positive here, so the result is at
            // least 1. Example: a roll of 3 with cap 2 and needSettlers 5 gives 2.
            n = Math.Max(1, Math.Min(n, Math.Min(cap, needSettlers)));
            MakeSurvivorOffer(n);
        }

        // ---------- 마을 사람들 AI ---------------------------------
        // NPC는 성격(VILLAGER_PERS)대로 배회·정지·대화(말풍선)한다.
        private void UpdateVillagers(float dt)
        {
            SpawnVillagersIfNeeded();
            var vs = Villagers;
            for (int i = 0; i < vs.Count; i++)
            {
                var v = vs[i];
                // Saves the position before this tick's movement, so the renderer can interpolate
                // from Px/Py to X/Y.
                v.Px = v.X; v.Py = v.Y;          // 이동 보간용 (상태 갱신 직전 위치)
                // The thought bubble expires when its timer runs out.
                if (v.ThoughtT > 0f)
                {
                    v.ThoughtT -= dt;
                    if (v.ThoughtT <= 0f) v.Thought = null;
                }
                if (v.ChatCd > 0f) v.ChatCd -= dt;
                // The personality table is indexed by the enum's integer value.
                var pers = SimDefs.VILLAGER_PERS[(int)v.Personality];
                if (v.State == SocState.Chat)
                {
                    VillagerNpc partner = null;
                    // Finds the partner by Id with a linear scan of the villager list.
                    for (int k = 0; k < vs.Count; k++) if (v.PartnerId == vs[k].Id) { partner = vs[k]; break; }
                    // The chat ends on this side alone if the partner is gone, is no longer
                    // chatting, or is paired with someone else.
                    if (partner == null || partner.State != SocState.Chat || partner.PartnerId != v.Id)
                    {
                        // 파트너가 사라짐(또는 어긋남) — 잠시 멈춘다. 이렇게 바꾼 사람은 ChatCd를 갱신해
                        // 즉시 다시 잡히지 않게 한다(친한 사이면 짧게).
                        float br = v.Relations.TryGetValue(v.PartnerId ?? -1, out var brv) ? brv : 0f;
                        // A relation of 45 is the bond threshold, used in this method for shorter
                        // cooldowns and longer chats.
                        bool bond = br >= 45f;
                        v.State = SocState.Pause; v.StateT = 0.6f; v.PartnerId = null; v.Activity = null;
                        // Cooldown is 7–15 divided by Social, halved for a bond. Example: a raw 12
                        // with Social 1.5 gives 8, or 4 when bonded.
                        v.ChatCd = (7f + SimDefs.Random01() * 8f) / pers.Social * (bond ? 0.5f : 1f);
                    }
                    else
                    {
                        // Re-aims at the partner every tick, so both keep facing each other as
                        // positions settle.
                        v.FaceTarget = Mathf.Atan2(partner.Y - v.Y, partner.X - v.X);
                        v.Activity = "Standing_Talking";
                        // StateT and EmoteT only tick down while the pairing is still valid.
                        v.StateT -= dt; v.EmoteT -= dt;
                        if (v.EmoteT <= 0f)
                        {
                            // After speaking, the next line comes after 0.7–1.4 × EmoteEvery.
                            VillagerSpeak(v, partner);
                            v.EmoteT = pers.EmoteEvery * (0.7f + SimDefs.Random01() * 0.7f);
                        }
                        // Both partners start with the same StateT. The one earlier in the list
                        // ends here first; the later one then sees a non-chatting partner and
                        // takes the 0.6 s pause path above instead.
                        if (v.StateT <= 0f)
                        {
                            float rel2 = v.Relations.TryGetValue(partner.Id, out var rv2) ? rv2 : 0f;
                            bool bond2 = rel2 >= 45f;
                            v.State = SocState.Wander; v.PartnerId = null; v.Activity = null;
                            v.ChatCd = (7f + SimDefs.Random01() * 8f) / pers.Social * (bond2 ? 0.5f : 1f);
                            PickVillagerGoal(v, pers.WanderR);
                        }
                    }
                }
                else if (v.State == SocState.Pause)
                {
                    v.StateT -= dt;
                    // When the pause ends, the villager goes back to wandering toward a fresh
                    // goal.
                    if (v.StateT <= 0f) { v.State = SocState.Wander; v.Activity = null; PickVillagerGoal(v, pers.WanderR); }
                }
                else
                {
                    // Wandering has no idle animation, so any activity left over from a pause or
                    // chat is cleared.
                    v.Activity = null;
                    float dx = v.GoalX - v.X, dy = v.GoalY - v.Y;
                    float d = BaseDefs.Hyp(dx, dy);
                    // Within 0.35 of the goal counts as arrival. The villager pauses for
                    // PauseMin–PauseMax, with a random idle animation; an empty entry means none.
                    if (d < 0.35f)
                    {
                        v.State = SocState.Pause;
                        v.StateT = pers.PauseMin + SimDefs.Random01() * (pers.PauseMax - pers.PauseMin);
                        string act = pers.Idle[(int)Mathf.Floor(SimDefs.Random01() * pers.Idle.Length)];
                        v.Activity = string.IsNullOrEmpty(act) ? null : act;
                    }
                    else
                    {
                        // The step is capped at the remaining distance, so the villager never
                        // overshoots the goal.
                        float step = Mathf.Min(d, pers.Spd * dt);
                        float nx = v.X + dx / d * step, ny = v.Y + dy / d * step;
                        // If the next spot is not walkable, the villager does not move this tick
                        // and only re-targets.
                        if (VillagerWalkable(nx, ny)) { v.X = nx; v.Y = ny; v.FaceTarget = Mathf.Atan2(dy, dx); }
                        else PickVillagerGoal(v, pers.WanderR);      // 막히면 새 목적지
                    }
                    // This also runs for a villager that the arrival check just switched to Pause,
                    // so an arriving villager can go straight into a chat.
                    if (v.ChatCd <= 0f)
                    {
                        for (int k = 0; k < vs.Count; k++)
                        {
                            var o = vs[k];
                            // Candidates may be wandering or pausing, but must not be chatting and
                            // must have their own cooldown expired.
                            if (o.Id == v.Id || o.State == SocState.Chat || o.ChatCd > 0f) continue;
                            float ex = o.X - v.X, ey = o.Y - v.Y;
                            // 2.89 is 1.7 squared, so only villagers within 1.7 units can start a
                            // chat.
                            if (ex * ex + ey * ey >= 2.89f) continue;
                            // Each chat raises the relation by 9 on both sides, capped at 100.
                            // Five chats (5 × 9 = 45) reach the bond threshold.
                            v.Relations[o.Id] = Mathf.Min(100f, (v.Relations.TryGetValue(o.Id, out var rv) ? rv : 0f) + 9f);
                            o.Relations[v.Id] = Mathf.Min(100f, (o.Relations.TryGetValue(v.Id, out var rv2) ? rv2 : 0f) + 9f);
                            bool bond = v.Relations[o.Id] >= 45f;
                            // A random duration from ChatDurMin to ChatDurMax, stretched by 1.4
                            // for a bonded pair.
                            float dur = (pers.ChatDurMin + SimDefs.Random01() * (pers.ChatDurMax - pers.ChatDurMin)) * (bond ? 1.4f : 1f);
                            v.State = SocState.Chat; o.State = SocState.Chat;
                            v.PartnerId = o.Id; o.PartnerId = v.Id;
                            // Both sides share one duration, so they normally time out together.
                            v.StateT = o.StateT = dur;
                            // The initiator speaks after 0.2 s and the other after 0.5–1.0 s, so
                            // the two lines do not overlap.
                            v.EmoteT = 0.2f; o.EmoteT = 0.5f + SimDefs.Random01() * 0.5f;
                            // 말풍선은 '엿들었을 때만' 의미가 있으니 첫 발화는 즉시 하지 않는다.
                            v.Activity = o.Activity = "Standing_Talking";
                            v.FaceTarget = Mathf.Atan2(o.Y - v.Y, o.X - v.X);
                            o.FaceTarget = Mathf.Atan2(v.Y - o.Y, v.X - o.X);
                            // A bonded pair gets a text-less float at their midpoint, raised by
                            // 0.4.
                            if (bond) SpawnFloat((v.X + o.X) / 2f, (v.Y + o.Y) / 2f + 0.4f, "", FloatKind.Buff, 0xFF9AB0);
                            // A villager starts at most one chat per tick.
                            break;
                        }
                    }
                }
                // The angle difference is wrapped into [-π, π] so turning takes the short way.
                // Example: a raw 3π/2 becomes -π/2.
                float df = v.FaceTarget - v.Facing;
                while (df > Mathf.PI) df -= 2f * Mathf.PI;
                while (df < -Mathf.PI) df += 2f * Mathf.PI;
                // Eases the facing at 8 per second. With dt of 0.125 or more the factor caps at 1
                // and the facing snaps to the target.
                v.Facing += df * Mathf.Min(1f, dt * 8f);
            }
        }

        // ---------- 라이벌 쉘터 -----------------------------------
        // 가까이 가면 모습을 드러내고(발견), 멀리 있는 쉘터는 0.5초마다만 움직인다.
        private void UpdateRivalShelters(float dt)
        {
            EnsureRivalShelters();
            if (RivalShelters.Count == 0) return;
            // Restock and gifts run once each time the whole day number changes.
            float day = Mathf.Floor(Time.DayFloat);
            if (day != _rivalDay)
            {
                _rivalDay = day;
                // 교역가 재고 보충 — 쉘터 Tier × 2개(종목당 최대 Tier × 5개)
                for (int i = 0; i < RivalShelters.Count; i++)
                {
                    var rv = RivalShelters[i];
                    var sp = RivalSpecialty(rv.Id);
                    if (sp != null)
                    {
                        rv.TradeStock.TryGetValue(sp.Key, out int st);
                        // Example: at Tier 2 the stock gains 4 a day up to 10, so a stock of 8
                        // becomes 10.
                        rv.TradeStock[sp.Key] = Math.Min(rv.Tier * 5, st + rv.Tier * 2);
                    }
                    // 우호 쉘터 → Storage에 Tier개씩 특산물 유입
                    if (rv.Disposition == RivalDisposition.Friendly && sp != null)
                    {
                        // A friendly shelter adds Tier units of its specialty to base storage each
                        // day. With several friendly shelters, Notice keeps only the last message.
                        int amt = rv.Tier;
                        Base.Storage.TryGetValue(sp.Key, out int cur);
                        Base.Storage[sp.Key] = cur + amt;
                        Notice = $"동맹 {rv.Name}가 {sp.Icon}{sp.Name} {amt}개를 보내왔습니다";
                        LogAction("", $"{rv.Name}(동맹) 선물 {sp.Name}×{amt}");
                    }
                }
            }
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                var rv = RivalShelters[i];
                bool cell = false;
                for (int k = 0; k < Players.Count; k++)
                {
                    var p = Players[k];
                    float ex = p.X - rv.X, ey = p.Y - rv.Y;
                    // 2704 is 52 squared. Any living or dead player within 52 units marks the
                    // shelter as near, and near shelters update every frame.
                    if (ex * ex + ey * ey < 2704f) { cell = true; break; }
                }
                if (!rv.Discovered)
                {
                    // Only the main Player can discover a shelter, and only while alive.
                    var pl = Player;
                    if (!pl.Dead)
                    {
                        float ex = pl.X - rv.X, ey = pl.Y - rv.Y;
                        // 900 is 30 squared, so discovery happens within 30 units.
                        if (ex * ex + ey * ey < 900f)
                        {
                            rv.Discovered = true;
                            // The discovery is stored under a key built from the shelter's rounded
                            // coordinates.
                            DiscoveredRivals.Add(RivKey(MathJs.RoundI(rv.X), MathJs.RoundI(rv.Y)));
                            Notice = $"다른 쉘터 발견: {rv.Name}";
                            LogAction("", $"{rv.Name} 발견");
                        }
                    }
                }
                // A far shelter saves up dt and moves only once 0.5 s has built up. It is passed
                // the whole saved time, so the distance covered still matches elapsed time.
                float dtUsed = dt;
                if (!cell)
                {
                    rv.RoamAcc += dt;
                    if (rv.RoamAcc < 0.5f) continue;     // 멀면 0.5초마다만 이동
                    dtUsed = rv.RoamAcc;
                    rv.RoamAcc = 0f;
                }
                // The leader moves first, then each member, all with the same time step.
                RoamRivalPerson(rv, rv.Leader, dtUsed);
                for (int m = 0; m < rv.Members.Count; m++) RoamRivalPerson(rv, rv.Members[m], dtUsed);
                if (rv.HarvestPenT > 0f) rv.HarvestPenT -= dt;
                // Gathering within R+1 of a nearby non-hostile shelter costs 3 trust. HarvestPenT
                // then blocks further penalties for 5 seconds.
                if (cell && rv.Disposition != RivalDisposition.Hostile && rv.HarvestPenT <= 0f)
                {
                    var pl = Player;
                    if (!pl.Dead && pl.Cmd == CmdType.Gather)
                    {
                        float ex = pl.X - rv.X, ey = pl.Y - rv.Y;
                        if (ex * ex + ey * ey < (rv.R + 1f) * (rv.R + 1f))
                        {
                            BumpTrust(rv, -3f);
                            rv.HarvestPenT = 5f;
                            Notice = $"{rv.Name}의 영역에서 자원을 채취해 신뢰가 떨어졌습니다";
                        }
                    }
                }
            }
            // These follow-up rival systems run on every call, after roaming.
            UpdateRivalAggression(dt);
            UpdateRivalAlliance(dt);
            UpdateRivalHostility(dt);
            UpdateRivalRaid(dt);
            UpdateAllyDefense(dt);
        }

        // ---------- 엔드게임 -------------------------------------
        // 종료 조건 (도달 즉시 알림):
        //   ① 티어3 거점 가동 ② 정착민 8명 이상 ③ 보스 1회 이상 처치
        //   ④ 광맥 동굴 3곳 이상 발견 ⑤ 파벌 정리 완료
        private void CheckEndgame(float dt)
        {
            // Once reached, the endgame is never checked again.
            if (EndgameReached) return;                    // 한 번만
            _endgameCd -= dt;
            if (_endgameCd > 0f) return;
            // The five conditions are re-evaluated every 4 seconds, not every frame.
            _endgameCd = 4f;                               // 주기 점검
            // The tier condition also requires at least one base to exist.
            bool tier3 = Base.Bases.Count > 0 && Base.MaxTier >= 3;
            bool recruits = SettlerCount >= 8;
            bool boss = BossKills >= 1;
            bool caves = DiscoveredCaves.Count >= 3;
            bool faction = FactionsResolved().Done;
            // All five conditions must hold at the same check.
            if (tier3 && recruits && boss && caves && faction)
            {
                EndgameReached = true;
                Notice = "번영의 쉘터 달성! 당신의 쉘터가 이 땅의 중심이 되었습니다";
                LogAction("", "번영의 쉘터 — 최종 목표 달성");
                // Reaching the endgame is marked with a camera shake event of strength 0.5.
                var shake = new CameraShake { Amount = 0.5f };
                Events.Emit(ref shake);
            }
        }

        // ---------- 과일나무·덤불 수확물 성장 ----------------------
        // 살아 있는 맺히는 노드에 과일 하나가 달릴 여지가 생기면 만든다.
        private void UpdateFruitTrees(float dt)
        {
            _fruitCd -= dt;
            if (_fruitCd > 0f) return;
            // Fruit is updated every 1.2 seconds.
            _fruitCd = 1.2f;
            var player = Player;                          // 멀리 사는 노드는 건드리지 않는다
            float day = Time.DayFloat;
            for (int i = 0; i < Nodes.Count; i++)
            {
                var node = Nodes[i];
                if (node.Type != ResourceNodeType.Tree) continue;               // 나무만
                // 2116 is 46 squared, so only trees within 46 units of the player are touched.
                if ((node.X - player.X) * (node.X - player.X) + (node.Y - player.Y) * (node.Y - player.Y)
                    > 2116f) continue;  // 로딩 구역 밖 노드는 건드리지 않는다
                // A null FruitKind means the tree has not been rolled yet; an empty string means
                // it was rolled and bears nothing.
                if (node.FruitKind == null)
                {
                    // 갓 만난 노드: 좌표 해시로 결정한다. 저장하지 않아도 다시 만나면 같은 모양이다.
                    int ix = unchecked((int)((int)node.X * 73856093L + 1L)), iy = unchecked((int)((int)node.Y * 19349663L + 1L));
                    uint roll = unchecked((uint)(ix * -1640531535 ^ iy * 40503));
                    // A tree bears fruit only if roll % 100 is below 18, roughly 18% of trees. A
                    // charred tree never does.
                    if (node.Charred || roll % 100 >= 18u)     // 불탄 나무는 맺지 않는다
                    {
                        node.FruitKind = "";              // 열매 없는 나무 — 다시 점치지 않는다
                        continue;
                    }
                    var kinds = FruitKindsFor(SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(node.X), MathJs.RoundI(node.Y)));
                    // The same roll also picks the fruit kind from the biome's list.
                    node.FruitKind = kinds[roll % kinds.Length];
                    // A tree starts with 2–4 fruit.
                    node.Fruit = 2 + (int)(roll % 3u);  // 처음부터 제법 달린 모습
                    node.FruitDay = day;
                    continue;
                }
                if (node.FruitKind.Length == 0) continue; // 열매 없는 나무
                // Five fruit is the cap.
                if (node.Fruit.GetValueOrDefault() >= 5) continue;
                // One fruit grows per 0.35 day. Example: FruitDay 3.0 and day 3.4 differ by 0.4,
                // so a fruit is added and FruitDay becomes 3.4.
                if (day - (node.FruitDay ?? day) < 0.35f) continue;
                node.Fruit = node.Fruit.GetValueOrDefault() + 1;
                node.FruitDay = day;
            }
        }

        // ---------- 건설 ----------------------------------------
        private void TickConstruction(float dt)
        {
            var player = Player;
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                // Only buildings still under construction are processed: Cprog set and below 1.
                if (b.Cprog == null || b.Cprog >= 1f) continue;
                // 길은 칸마다 가까움을 본다
                var path = b.Path != null && b.Path.Count > 1 ? b.Path : null;
                // For a path with more than one point, nearness means being close to any point on
                // it; otherwise it is measured from Gx/Gy.
                bool Near(float x, float y, float rr2)
                {
                    if (path == null) { float dx = x - b.Gx, dy = y - b.Gy; return dx * dx + dy * dy < rr2; }
                    for (int k = 0; k < path.Count; k++)
                    {
                        float dx = x - path[k].X, dy = y - path[k].Y;
                        if (dx * dx + dy * dy < rr2) return true;
                    }
                    return false;
                }
                // The work radius is the footprint (0.6 if unset) plus 2.2. Example: a footprint
                // of 1 gives 3.2, so r2 is 10.24.
                float rr = (b.Footprint ?? 0.6f) + 2.2f;
                float r2 = rr * rr;
                // Construction advances at 0.5 even with nobody nearby.
                float rate = 0.5f;
                for (int w = 0; w < Workers.Count; w++)
                {
                    var wo = Workers[w];
                    if (wo.State == WorkerState.Down || !Near(wo.X, wo.Y, r2)) continue;
                    // Downed workers do not help; a Build-aptitude worker adds 1.8 and any other
                    // worker adds 1.
                    rate += wo.Apt == Aptitude.Build ? 1.8f : 1f;
                }
                // The living player gets 0.6 extra reach and adds 1.5.
                if (!player.Dead && Near(player.X, player.Y, (rr + 0.6f) * (rr + 0.6f))) rate += 1.5f;
                // Ctot is the total work, defaulting to 8 when it is null or 0. Example: base plus
                // one builder gives 2.3, so an 8-unit build takes about 3.5 s of dt.
                b.Cprog = Mathf.Min(1f, (b.Cprog ?? 0f) + rate * dt / (b.Ctot != null && b.Ctot != 0 ? b.Ctot.Value : 8f));
                if (b.Cprog >= 1f)
                {
                    b.Cprog = 1f;
                    var done = BaseDefs.Def(b.Type);
                    // Power is recomputed only when the finished building produces or consumes
                    // power.
                    if (done != null && (done.Power != 0 || done.Consumer)) Base.RecomputePower();
                    Base.Version++;
                    SpawnFloat(b.Gx, b.Gy - 0.4f, "완공!", FloatKind.Buff, 0x7CFF8A);
                    var sfx = new SfxEvent { Type = SfxType.Place, Kind = "wood" };
                    Events.Emit(ref sfx);
                }
            }
        }

        // ---------- 습격 -----------------------------------------
        private void UpdateRaid(float dt)
        {
            if (!RaidActive) return;
            bool any = false;
            // The raid counts as over once no monster tagged with ChunkKey "raid" remains. This is
            // checked on every call while a raid is active.
            for (int i = 0; i < Monsters.Count; i++) if (Monsters[i].ChunkKey == "raid") { any = true; break; }
            if (!any)
            {
                RaidActive = false;
                Notice = "습격 격퇴! 거점을 지켰습니다";
                LogAction("", "습격 격퇴");
            }
        }

        // ---------- 날씨 ----------------------------------------
        // Weather changes: every so often the sky picks a new kind from this
        // biome's pool (filtered by the season's affinity multipliers).
        private void UpdateWeather(float dt)
        {
            float day = Time.DayFloat;
            // 기후는 '지금 있는 곳'의 바이옴을 본다 — 한 나라 전체가 한 기후가 아니다.
            var here = SimDefs.CachedBiomeAt(WorldSeed, FenleZo.Core.MathJs.RoundI(Player.X), FenleZo.Core.MathJs.RoundI(Player.Y));
            var pool = WeatherPoolFor(here);
            var curPhase = ClimatePhase(Weather.Kind, here, Weather.Intensity);
            // The current weather is forced into the climate phase on every call, not only when
            // new weather is picked.
            if (curPhase != Weather.Kind) Weather.Kind = curPhase;    // 기후 위상에 맞지 않는 날씨는 머물지 않는다
            // Clear always counts as valid; any other kind must appear in the local pool.
            bool inPool = Weather.Kind == WeatherKind.Clear;
            if (!inPool) foreach (var e in pool) { if (e.K == Weather.Kind) { inPool = true; break; } }
            // The current weather is kept until its end day, unless it is no longer valid for the
            // local biome's pool, in which case it is re-rolled at once.
            if (Time.DayFloat < _weatherNextDay && inPool) return;
            float total = 0f; var season = Climate.SeasonAt(day);
            for (int i = 0; i < pool.Length; i++) total += FilteredWeight(pool[i], here, season);
            // A weighted roulette. Example: weights 3 and 1 with r = 3.5 leave 0.5 after the first
            // and -0.5 after the second, so the second is picked. An empty pool yields Clear.
            float r = SimDefs.Random01() * total; var picked = WeatherKind.Clear;
            for (int i = 0; i < pool.Length; i++)
            {
                float wv = FilteredWeight(pool[i], here, season);
                r -= wv;
                if (r <= 0f) { picked = pool[i].K; break; }
            }
            // The newly picked kind is also passed through the climate phase, using intensity 0.6.
            picked = ClimatePhase(picked, here, 0.6f);   // 다시 뽑은 종류도 기후 위상을 따른다
            // Storm intensity is 0.93–1.0 (40% of the time) or 0.72–0.88; Rain is 0.25–0.75; other
            // non-clear kinds are 0.35–0.8; Clear is 0.
            float intensity;
            // 번개 폭풍은 '가벼운 폭풍'보다 강하게 온다 — 휙 지나가는 소나기가 아니라 몰아치는 저기압.
            if (picked == WeatherKind.Storm)
                intensity = SimDefs.Random01() < 0.4f ? 0.93f + SimDefs.Random01() * 0.07f : 0.72f + SimDefs.Random01() * 0.16f;
            else if (picked == WeatherKind.Clear) intensity = 0f;
            else if (picked == WeatherKind.Rain) intensity = 0.25f + SimDefs.Random01() * 0.5f;
            else intensity = 0.35f + SimDefs.Random01() * 0.45f;
            // 바이옴마다 맑은 날이 머무는 길이가 다르다.
            float stay = here == FenleZo.Core.BiomeType.Coast ? 0.9f
                       : here == FenleZo.Core.BiomeType.Forest || here == FenleZo.Core.BiomeType.Taiga ? 1.6f
                       : here == FenleZo.Core.BiomeType.Desert ? 1.15f
                       : here == FenleZo.Core.BiomeType.Grassland ? 1.25f : 1f;
            // Durations are in days. Clear lasts 4–8 times the biome's stay factor (6.4–12.8 in
            // forest); any other kind lasts 0.8–2.4.
            float dur = picked == WeatherKind.Clear ? (4f + SimDefs.Random01() * 4f) * stay : 0.8f + SimDefs.Random01() * 1.6f;
            var oldk = Weather.Kind;
            // The whole weather state is replaced, with Remaining set to the new duration.
            Weather = new WeatherState { Kind = picked, Intensity = intensity, Remaining = dur };
            _weatherNextDay = day + dur;
            // Weather changes are worth a log line.
            if (oldk != picked)
                LogAction(_wthIcons[(int)picked], $"날씨: {_wthNames[(int)picked]}");
        }

        // Ground wetness — rain/storm wets the ground and it fades in dry
        // weather, accumulating across repeated rains.
        private void UpdateGroundWetness(float dt)
        {
            var w = Weather;
            // Snow is dry precipitation: it settles (SnowDepth) instead of
            // wetting the ground; it melts later.
            bool snow = IsSnowingNow();
            // Only rain or storm that is not currently snow counts as wetting.
            bool wet = (w.Kind == WeatherKind.Storm || w.Kind == WeatherKind.Rain) && !snow;
            // 지금 젖고 있으면 마지막으로 비가 온 때를 기록한다.
            if (wet) LastRainDayFloat = Time.DayFloat;
            // Wetness moves toward the target at 0.05/s while rising and 0.02/s while falling,
            // without overshooting. Example: from 0.5 toward 0.6 with dt 1 gives 0.55.
            float target = wet ? w.Intensity : 0f;           // how wet the ground should be
            float delta = target - GroundWetness, rate = delta > 0f ? 0.05f : 0.02f;
            GroundWetness += MathJs.Sign(delta) * Mathf.Min(Mathf.Abs(delta), rate * dt);
            // Water table — the deeper reservoir behind GroundWetness. Rain and
            // snowmelt charge it; it only drains by evaporation.
            if (wet) WaterTable = Mathf.Min(1f, WaterTable + w.Intensity * WATER_FILL_RATE * dt);
            else if (WaterTable > 0f)                        // 증발 — 햇빛과 날씨에 따라
            {
                float sun = Mathf.Clamp01(Time.Ambient);
                float heat = w.Kind == WeatherKind.Clear ? 1f : 0.6f;
                // Evaporation is scaled by 0.6–1.5 with Ambient light, and by a further 0.6 when
                // the sky is not clear.
                float rateE = WATER_DRY_RATE * (0.6f + 0.9f * sun) * heat;
                WaterTable = Mathf.Max(0f, WaterTable - rateE * dt);
            }
            // Snow builds at max(0.15, intensity) × 0.006 per second, capped at 1. Example:
            // intensity 0.5 gives 0.003/s.
            if (snow)
                SnowDepth = Mathf.Min(1f, SnowDepth + Mathf.Max(0.15f, w.Intensity) * 0.006f * dt);
            else if (SnowDepth > 0f)
            {
                float temp = TemperatureC;
                if (temp > -1f)        // -1°C 위에서 녹는다 — 기온이 높을수록 빠르다
                {
                    float sun = Mathf.Clamp01(Time.Ambient);
                    // Example: at 9°C with no sun the melt rate is 0.0007 + 10 × 0.00012 =
                    // 0.0019/s. Temperatures above 34°C add no more.
                    float rateM = 0.0007f + Mathf.Clamp(temp + 1f, 0f, 35f) * 0.00012f + sun * 0.0008f;
                    float before = SnowDepth;
                    SnowDepth = Mathf.Max(0f, SnowDepth - rateM * dt);
                    // Melted snow adds 0.75× its amount to the water table and 1.5× to surface
                    // wetness, both capped at 1.
                    float melt = before - SnowDepth;                         // 녹은 만큼 물이 된다
                    if (melt > 0f)
                    {
                        WaterTable = Mathf.Min(1f, WaterTable + melt * 0.75f);
                        GroundWetness = Mathf.Min(1f, GroundWetness + melt * 1.5f);
                    }
                }
            }
        }

        // ---------- 불 ------------------------------------------
        private void UpdateFire(float dt)
        {
            // 번개 — 강한 폭풍/비에 가끔 떨어진다.
            if ((Weather.Kind == WeatherKind.Rain || Weather.Kind == WeatherKind.Storm) && Weather.Intensity >= 0.55f)
            {
                _lightningCd -= dt;
                if (_lightningCd <= 0f)
                {
                    // The base gap shrinks from 28 to 11 as intensity rises from 0.55 to 1.
                    // Example: 0.775 gives 19.5, then jittered to 11.7–27.3.
                    float gap = Mathf.Lerp(28f, 11f, (Weather.Intensity - 0.55f) / 0.45f);
                    _lightningCd = gap * (0.6f + SimDefs.Random01() * 0.8f);
                    // A new lightning cooldown is set before StrikeLightning is called.
                    StrikeLightning();
                }
            }
            else _lightningCd = 3f;

            // Fire logic runs in 0.25 s batches and processes the whole saved time at once.
            _fireAcc += dt;
            if (_fireAcc < 0.25f) return;                    // ~4Hz tick
            float elapsed = _fireAcc; _fireAcc = 0f;
            // Rain and storm intensity damp both fire growth and spread below.
            float wetF = Weather.Kind == WeatherKind.Rain || Weather.Kind == WeatherKind.Storm ? Weather.Intensity : 0f;
            var player = Player;
            // The ember lists are rebuilt every batch and hold only trees burning above 0.22 in
            // this batch.
            _emberX.Clear(); _emberY.Clear();                 // 불씨 자리 — 이번 틱에 타는 것만
            for (int i = 0; i < Nodes.Count; i++)
            {
                var node = Nodes[i];
                // A null Burning means the tree is not on fire.
                if (node.Type != ResourceNodeType.Tree || node.Burning == null) continue;
                int cx = MathJs.RoundI(node.X), cy = MathJs.RoundI(node.Y);
                // LightningHold keeps a freshly struck tree from being put out by wet ground until
                // the hold runs out.
                if (node.LightningHold > 0f) node.LightningHold -= elapsed;
                if (node.LightningHold <= 0f && IsWetAt(cx, cy))
                {
                    // Dousing is faster the harder it rains; wet ground with no rain uses 0.7.
                    node.Burning -= (wetF > 0f ? 0.3f + wetF * 0.6f : 0.7f) * elapsed;
                    // A fire put out this way gives steam and a hiss float, and bumps NodeVersion.
                    if (node.Burning <= 0f) { node.Burning = null; var steam = new VfxEvent { Name = "steam", X = node.X, Y = node.Y, Scale = 0.7f }; Events.Emit(ref steam); SpawnFloat(node.X, node.Y - 0.3f, "치익…", FloatKind.Skill, 0xAACCFF, ""); NodeVersion++; }
                    // A wet tree skips growth, damage and spreading for this batch.
                    continue;
                }
                // Growth is elapsed / FIRE_BURN_TIME, cut by up to 70% in rain. Example: wetF 0.5
                // scales it by 0.65.
                node.Burning += elapsed / SimDefs.FIRE_BURN_TIME * (1f - wetF * 0.7f);  // 젖지 않았거나 번개 직후면 불길이 자란다
                // Flame effects appear only within 30 units of the player, and only in 40% of
                // batches.
                if ((node.X - player.X) * (node.X - player.X) + (node.Y - player.Y) * (node.Y - player.Y) < 900f
                    && SimDefs.Random01() < 0.4f)
                {
                    var flame = new VfxEvent { Name = "fire", X = node.X, Y = node.Y, Scale = 2f };
                    Events.Emit(ref flame);
                }
                FireBurnEntities(node.X, node.Y, elapsed);     // 주변에 화상
                if (node.Burning > 0.22f)                          // 불길이 성하면 불씨가 튄다
                {
                    _emberX.Add(node.X); _emberY.Add(node.Y);
                    // The chance to spread is 0.32 × (1 − wetF) per batch, reaching within 2.6
                    // units.
                    if (SimDefs.Random01() < 0.32f * (1f - wetF))      // 이웃으로 옮겨 붙는다
                        SpreadFireFrom(node, 2.6f);
                }
                // A tree burnt through is left charred, which also keeps it from ever bearing
                // fruit.
                if (node.Burning >= 1)                         // 다 탄 나무는 그을린다
                {
                    node.Burning = null; node.Charred = true;
                    var boom = new VfxEvent { Name = "boom", X = node.X, Y = node.Y, Scale = 1f };
                    Events.Emit(ref boom);
                    var sfx = new SfxEvent { Type = SfxType.Burn, X = node.X, Y = node.Y, Kind = "wood", HasPos = true };
                    Events.Emit(ref sfx);
                    NodeVersion++;
                }
            }
            UpdateStructureFire(elapsed, wetF);
        }

        // ---------- 가공 시설 ---------------------------------------
        private void TickProc(float dt)
        {
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                // Only finished factories process jobs.
                if (b.Type != "factory" || !BaseDefs.IsBuilt(b)) continue;
                var jobs = b.ProcJobs; if (jobs == null || jobs.Count == 0) continue;
                // Only the first job in the queue counts down, so jobs finish one at a time in
                // order.
                var job = jobs[0]; job.T -= dt;
                if (job.T > 0f) continue;
                // A "gold" output goes straight to the first player's Gold instead of storage.
                if (job.Out == "gold") { Players[0].Gold = Players[0].Gold + job.N; LogAction("", $"골드 환전 +{job.N}"); }
                else { Base.Storage.TryGetValue(job.Out, out int cur); Base.Storage[job.Out] = cur + job.N; LogAction("", $"{job.Name} ×{job.N} 가공 완료"); }
                // The finished job is removed; the next one starts counting down on the next call.
                Base.Version++; jobs.RemoveAt(0);
            }
        }

        // ---------- 월드 이벤트 ------------------------------------
        private void UpdateWorldEvents(float dt)
        {
            // Ongoing-event countdown — drop the event once its EndDay has passed.
            if (_worldEventActive != WorldEventKind.None && Time.DayFloat >= _worldEventEndDay)
            {
                // Ending an event only clears the flags and posts a notice; nothing it granted or
                // spawned is undone here.
                var endedKind = _worldEventActive;
                _worldEventActive = WorldEventKind.None; ActiveWorldEvent = null;
                if (endedKind == WorldEventKind.HarvestFestival) { Notice = "풍년 이벤트 종료"; LogAction("", "풍년 이벤트 종료"); }
                else if (endedKind == WorldEventKind.MonsterHorde) { Notice = "몬스터 무리 해산"; LogAction("", "몬스터 무리 해산"); }
            }

            if (Time.DayFloat < _worldEventNextDay) return;
            // A new event never starts while another is still running.
            if (_worldEventActive != WorldEventKind.None) return;  // still running — hold off
            // Each event is a 50/50 choice between a harvest festival and a monster horde.
            var kind = SimDefs.Random01() < 0.5f ? WorldEventKind.HarvestFestival : WorldEventKind.MonsterHorde;
            _worldEventActive = kind;

            if (kind == WorldEventKind.HarvestFestival)
            {
                // 풍년 — a 2d window; items are granted alongside Notice, not by the countdown.
                _worldEventEndDay = Time.DayFloat + 2f;
                ActiveWorldEvent = new WorldEvent { Kind = kind, EndDay = _worldEventEndDay };
                var itemKey = HARVEST_ITEMS[(int)Mathf.Floor(SimDefs.Random01() * HARVEST_ITEMS.Length)];
                // The festival grants 10–20 units of one random harvest item.
                int qty = 10 + (int)Mathf.Floor(SimDefs.Random01() * 11f);  // 자재 10–20개
                // The items go to base storage if the base has any, otherwise into the player's
                // inventory.
                if (Base.HasStorage())
                {
                    Base.Storage.TryGetValue(itemKey, out int cur); Base.Storage[itemKey] = cur + qty;
                    Base.Version++;
                }
                else
                {
                    var p = Player; p.Inventory.TryGetValue(itemKey, out int cur2); p.Inventory[itemKey] = cur2 + qty;
                }
                // The next event is due 7–11 days after this one starts, which is 5–9 days after
                // it ends.
                _worldEventNextDay = Time.DayFloat + 2f + 5f + SimDefs.Random01() * 4f;
                Notice = $"풍년 이벤트! {qty}개 {itemKey} 추가 수확 (2일간)";
                LogAction("", $"풍년 이벤트 — {itemKey} ×{qty}");
                SpawnFloat(Player.X, Player.Y, "+" + qty, FloatKind.Buff, 0xFFD479, "");
            }
            else
            {
                // 몬스터 무리 — 6–10마리 applied immediately, then runs down the countdown.
                _worldEventEndDay = Time.DayFloat + 1.5f;
                ActiveWorldEvent = new WorldEvent { Kind = kind, EndDay = _worldEventEndDay };
                var bse = Base.MainBase;
                // Without a main base, this returns with the event marked active but with no
                // monsters spawned, and the next-event day is left unchanged.
                if (bse == null) return;
                int bsex = MathJs.RoundI(bse.X);
                int bsey = MathJs.RoundI(bse.Y);
                // The horde has 6–10 monsters.
                int count = 6 + (int)Mathf.Floor(SimDefs.Random01() * 5f);  // 6–10마리
                // The tier rises by one for every three raids, clamped to 0–3. Example: RaidCount
                // 7 gives tier 2.
                var hordeTier = (MonsterTier)Math.Min(3, Math.Max(0, (int)Math.Floor(RaidCount / 3.0)));
                // All horde members share one pack id.
                int pack = _nextPackId++;
                for (int j = 0; j < count; j++)
                {
                    // The monsters are spread evenly on a ring around the base, each angle
                    // jittered by up to 0.5 rad, at a radius of 18–24.
                    float ang = (float)j / count * Mathf.PI * 2f + SimDefs.Random01() * 0.5f;
                    float d = 18f + SimDefs.Random01() * 6f;
                    int x = MathJs.RoundI(bsex + Mathf.Cos(ang) * d);
                    int y = MathJs.RoundI(bsey + Mathf.Sin(ang) * d);
                    var kind2 = PickKindRandom((int)hordeTier);
                    var m = Entities.MakeMonster(x, y, hordeTier, "horde", kind2, pack);
                    m.Hp *= 1.3f; m.MaxHp *= 1.3f; m.Atk *= 1.3f;  // +30% stat boost
                    // Each member starts hostile, with its home set to the base centre.
                    m.Aggro = true; m.Hx = bsex; m.Hy = bsey;        // 호드는 처음부터 적대 — 거점을 중심으로 움직인다
                    Monsters.Add(m);
                }
                // The next event is due 6.5–10.5 days after the horde appears.
                _worldEventNextDay = Time.DayFloat + 1.5f + 5f + SimDefs.Random01() * 4f;
                Notice = $"몬스터 무리 출현! {count}마리가 거점으로 몰려옵니다 ({1.5f}일간 강화 무리)";
                LogAction("", $"몬스터 무리 출현 ({count}마리, 강화 +30%)");
            }
        }
    }
}
