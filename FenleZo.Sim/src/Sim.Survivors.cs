/*
 * Manages the settlement's survivor workers: how they are created, the offer–accept–decline cycle
 * that brings them in, their housing and rest, their idle social life, tidying decorations off
 * roads, and borrowing tools from forges. Buildings are identified throughout by the position key
 * from HouseKey, which is used for houses, decorations and anvils alike. The per-tick updates read
 * and write the shared Workers list and Base.Buildings. They reuse scratch collections (_wkIdle,
 * _wkShops, _wkValidHomes) that are cleared at each use. Occupancy is counted from Workers, so a
 * worker must receive its home before the next one is assigned if the counts are to include it.
 */
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Sim {
    public partial class Sim {
        /// <summary>
        /// Counts only workers whose Ally flag is false, so allies in Workers are excluded from the
        /// settler total.
        /// </summary>
        public int SettlerCount { get { int n = 0; for (int i = 0; i < Workers.Count; i++) if (!Workers[i].Ally) n++; return n; } }
        /// <summary>
        /// Picks the anchor point for spawning and wandering: the first base flagged Main,
        /// otherwise the first base in the list, otherwise the fixed Base.HomeX/HomeY point when no
        /// bases exist.
        /// </summary>
        private Vec2 WorkerHome() {
            Base mainB = null;
            for (int i = 0; i < Base.Bases.Count; i++) if (Base.Bases[i].Main) { mainB = Base.Bases[i]; break; }
            if (mainB == null && Base.Bases.Count > 0) mainB = Base.Bases[0];
            if (mainB == null) return new Vec2(Base.HomeX, Base.HomeY);
            return new Vec2(mainB.X, mainB.Y);
        }
        /// <summary>일꾼은 더 이상 무료로 생성되지 않는다.</summary>
        private void SpawnWorkersIfNeeded() { }
        /// <summary>
        /// Builds a fresh worker but does not add it to Workers; callers decide when it joins. Each
        /// call consumes one _workerId even if the worker is later thrown away. When apt is null a
        /// random aptitude is drawn from APTITUDE_POOL, and the aptitude then fixes the trait
        /// (Life→Steadfast, Combat→Brave, else Diligent), the life focus, and whether it helps
        /// build.
        /// </summary>
        public WorkerNpc MakeWorker(WorkerSpec spec, bool hired, int salary = 0, float days = 0f, Aptitude? apt = null) {
            var h = WorkerHome();
            // Spawn point lies on a ring around the home base, 2 to 2 + 1.5 units out,
            // at a random angle that also becomes the initial facing.
            float fa = SimDefs.Random01() * Mathf.PI * 2, R = 2 + SimDefs.Random01() * 1.5f;
            float px = h.X + Mathf.Cos(fa) * R, py = h.Y + Mathf.Sin(fa) * R;
            // Personality comes from a random index into VILLAGER_PERS_KEYS. It is stored as a
            // value whose int cast later indexes VILLAGER_PERS, so the two tables must stay
            // aligned.
            int id = _workerId++; var pers = SimDefs.VILLAGER_PERS_KEYS[(int)System.Math.Floor(SimDefs.Random01() * SimDefs.VILLAGER_PERS_KEYS.Length)];
            Aptitude a = apt ?? SimDefs.APTITUDE_POOL[(int)(SimDefs.Random01() * SimDefs.APTITUDE_POOL.Length)];
            Trait t = a == Aptitude.Life ? Trait.Steadfast : (a == Aptitude.Combat ? Trait.Brave : Trait.Diligent);
            Focus? lf = a == Aptitude.Farm ? Focus.Farm : (a == Aptitude.Gather ? Focus.Gather : null);
            // The name is not random: it depends on the id plus the length of the spec's key. For
            // example, id 5 with a 4-character key and 20 names gives index 9.
            int nameIx = (id + WorkerSpecUtil.ToKey(spec).Length) % WORKER_NAMES.Length;
            return new WorkerNpc {
                Id = id, Name = WORKER_NAMES[nameIx], X = px, Y = py, Px = px, Py = py, HomeX = h.X, HomeY = h.Y,
                Facing = fa, FaceTarget = fa, Spec = spec, Apt = a, Job = WorkerJob.Auto, Trait = t, LifeFocus = lf,
                HelpBuild = a == Aptitude.Build, State = WorkerState.Idle,
                GatherCd = 0f, Swing = 0, Carry = 0, Hp = 40f, MaxHp = 40f,
                Hunger = 100, Fatigue = 0, AttackCd = 0,
                Hired = hired, ContractDays = days, Salary = salary,
                Satisfaction = 70f,
                FeedT = 0f,
                R = 0.34f,
                Age = 16 + (int)System.Math.Floor(SimDefs.Random01() * 40f),
                Gender = SimDefs.Random01() < 0.5f ? Gender.Male : Gender.Female,
                Personality = pers,
                ModelIdx = (int)(id * 7 + System.Math.Floor(SimDefs.Random01() * 100)),
                Soc = SocState.Wander,
                SocGoalX = px, SocGoalY = py, SocT = 0,
                SocChatCd = 2 + SimDefs.Random01() * 6,
                SocEmoteT = 0,
                Relations = new Dictionary<int, float>(),
            };
        }
        /// <summary>건물 위치를 정규화한 int 키 — 배치가 오가지 않으니 좌표로 안정 식별한다.</summary>
        private int HouseKey(Building b) {
            // Scales grid coordinates by 16 so positions on a 1/16 step map to distinct integers.
            // Shifting by 32768 makes negative values non-negative before packing. For example,
            // Gx=-1, Gy=0 gives gx=-16, gy=0 and a key of (32752 * 65536) + 32768. Two buildings
            // share a key only if both coordinates fall on the same 1/16 step.
            int gx = MathJs.RoundI(b.Gx * 16), gy = MathJs.RoundI(b.Gy * 16);
            const int OFF = 32768, STRIDE = 65536;
            return (gx + OFF) * STRIDE + (gy + OFF);
        }
        /// <summary>판 위 완공 집 전체의 잠자리 수 합 = 생존자 숙소 수.</summary>
        public int ShelterCapacity() {
            int c = 0;
            // Only houses that pass IsBuilt contribute their beds; unfinished houses add nothing
            // to capacity.
            for (int i = 0; i < Base.Buildings.Count; i++) { var b = Base.Buildings[i]; if (BaseDefs.IsHouse(b.Type) && BaseDefs.IsBuilt(b)) c += BaseDefs.BuildingBeds(b); }
            return c;
        }
        /// <summary>판 위 완공 집(보금자리)의 개수. 잠자리(bed) 채움과 관계 없다.</summary>
        public int HouseCount() {
            int c = 0;
            for (int i = 0; i < Base.Buildings.Count; i++) { var b = Base.Buildings[i]; if (BaseDefs.IsHouse(b.Type) && BaseDefs.IsBuilt(b)) c++; }
            return c;
        }
        /// <summary>그 집(HouseKey)의 지금 잠자리 채움.</summary>
        public int HouseOccupancy(int key) {
            int n = 0;
            // Counts every worker in Workers, allies included, that points at this key. Offer
            // members not yet added to Workers are invisible here.
            for (int i = 0; i < Workers.Count; i++) if (Workers[i].HomeBuildingId == key) n++;
            return n;
        }
        public int ShelterFood() {
            // Sums every food key found in both base storage and the player's inventory; keys
            // missing from either dictionary count as zero.
            int f = 0; var boxF = Base.Storage; var invF = Player.Inventory;
            foreach (var fd in Food.FOOD) f += (boxF.TryGetValue(fd.Key, out int a) ? a : 0) + (invF.TryGetValue(fd.Key, out int c) ? c : 0);
            return f;
        }
        /// <summary>생존자에게 빈 잠자리가 가장 많은 완공 집을 정해 준다. 자리가 없으면 null.</summary>
        private void AssignHome(WorkerNpc w) {
            // bestFree starts at 0 and the comparison is strict, so a house is chosen only with at
            // least one free bed, and ties keep the earlier house in Base.Buildings. Example:
            // house A with 4 beds and 3 occupants (1 free) and house B with 2 beds and none (2
            // free) gives B. With no free bed anywhere the worker is left unhoused.
            int? best = null; int bestFree = 0;
            for (int i = 0; i < Base.Buildings.Count; i++) {
                var b = Base.Buildings[i];
                if (!BaseDefs.IsHouse(b.Type) || !BaseDefs.IsBuilt(b)) continue;
                int key = HouseKey(b);
                int free = BaseDefs.BuildingBeds(b) - HouseOccupancy(key);
                if (free > bestFree) { bestFree = free; best = key; }
            }
            w.HomeBuildingId = bestFree > 0 ? best : null;
        }
        /// <summary>숙소의 집 ID가 완공된 집을 가리키는지 확인한다.</summary>
        private void ValidateHomes() {
            // Rebuilds the set of keys for built houses on each call, so a house that was removed,
            // or is not yet built, no longer counts as a home.
            _wkValidHomes.Clear();
            for (int i = 0; i < Base.Buildings.Count; i++) {
                var b = Base.Buildings[i];
                if (BaseDefs.IsHouse(b.Type) && BaseDefs.IsBuilt(b)) _wkValidHomes.Add(HouseKey(b));
            }
            // Workers are processed in list order, and each reassignment changes HouseOccupancy
            // for the workers after it. Workers who were already unhoused are retried on every
            // call.
            for (int i = 0; i < Workers.Count; i++) {
                var w = Workers[i];
                if (w.HomeBuildingId.HasValue && !_wkValidHomes.Contains(w.HomeBuildingId.Value)) w.HomeBuildingId = null;
                if (w.HomeBuildingId == null) AssignHome(w);   // 숙소를 잃은 사람은 자리를 찾아 준다
            }
        }
        /// <summary>
        /// group must be at least 1, because members[0] becomes the speaker. The members stay only
        /// in PendingOffer until accepted, and exist nowhere else.
        /// </summary>
        private void MakeSurvivorOffer(int group) {
            var members = new List<WorkerNpc>();
            // Every member is created unhired with zero salary and zero contract days; the spec is
            // drawn at random from OFFER_SPECS.
            for (int i = 0; i < group; i++) members.Add(MakeWorker(OFFER_SPECS[(int)(SimDefs.Random01() * OFFER_SPECS.Length)], false, 0, 0f));
            PendingOffer = new SurvivorOffer { Members = members, Speaker = members[0], Plea = SurvivorPleas.PickSurvivorPlea(ref _wkRng) };
            LogAction("", "생존자 " + (group > 1 ? group + "명" : members[0].Name) + "이(가) 문 앞에 도착");
        }
        /// <summary>
        /// PendingOffer is cleared before the loop, so a repeated call does nothing once the offer
        /// is consumed.
        /// </summary>
        public void AcceptSurvivorOffer() {
            var offer = PendingOffer;
            if (offer == null) return;
            PendingOffer = null;
            var h = WorkerHome();
            for (int i = 0; i < offer.Members.Count; i++) {
                var w = offer.Members[i];
                float ang = SimDefs.Random01() * Mathf.PI * 2;
                // The search walks inward from 16 in steps of 2 down to 3, along one
                // random angle. If no step lands in territory, the worker keeps the spot chosen in
                // MakeWorker.
                for (float r = 16f; r >= 3f; r -= 2f) {
                    // Each step tests a point r units out along the chosen angle. The first step
                    // inside territory moves the worker's position, previous position and social
                    // goal together, so it does not start by walking back.
                    float px = h.X + Mathf.Cos(ang) * r, py = h.Y + Mathf.Sin(ang) * r;
                    if (Base.InTerritory(px, py)) { w.X = w.Px = w.SocGoalX = px; w.Y = w.Py = w.SocGoalY = py; break; }
                }
                // The home is assigned before the worker is added to Workers, so the worker is not
                // counted against itself. Later members in the same offer do see earlier ones as
                // occupants.
                AssignHome(w);
                Workers.Add(w);
                SurvivorsJoined++;
                SpawnFloat(w.X, w.Y, "합류!", FloatKind.Buff, 0x7CFF8A);
            }
            int n = offer.Members.Count;
            Notice = n > 1 ? "생존자 " + n + "명이 합류했어요 — 총 " + Workers.Count + "명" : "새 생존자 " + offer.Speaker.Name + "(" + offer.Speaker.Age + "세)이(가) 합류했어요 — 총 " + Workers.Count + "명";
            LogAction("", "생존자 " + (n > 1 ? n + "명" : offer.Speaker.Name) + " 합류 (총 " + Workers.Count + "명)");
            // Accepting sets the recruit cooldown to 20–40 seconds; declining sets it to 30–60.
            _recruitCd = 20 + SimDefs.Random01() * 20;
        }
        public void DeclineSurvivorOffer() {
            var offer = PendingOffer;
            if (offer == null) return;
            PendingOffer = null;
            LogAction("", "생존자 " + (offer.Members.Count > 1 ? offer.Members.Count + "명" : offer.Speaker.Name) + "이(가) 발길을 돌렸어요");
            // The declined members are simply dropped with the offer; their ids stay consumed.
            _recruitCd = 30 + SimDefs.Random01() * 30;
        }
        public void DebugSurvivorVisit(int group = 1) {
            // Does nothing while an offer is pending. The group size is clamped to at least 1,
            // which meets MakeSurvivorOffer's precondition.
            if (PendingOffer != null) return;
            MakeSurvivorOffer(System.Math.Max(1, group));
        }
        public string SurvivorWant(WorkerNpc w) {
            // The checks run in priority order, so a homeless, hungry worker reports only
            // homelessness. Hunger below 30 is tested before fatigue above 80, then satisfaction
            // below 30.
            if (!w.HomeBuildingId.HasValue) return "집이 없어요";
            if (w.Hunger < 30) return "배고파요";
            if (w.Fatigue > 80) return "쉬고 싶어요";
            if (w.Satisfaction < 30) return "불만이 많아요";
            return "만족스러워요";
        }
        /// <summary>지친 생존자는 제 집으로 가서 쉰다 — 쉬는 중이거나 집으로 가는 중이면 true.</summary>
        private bool WorkerRestInDwelling(WorkerNpc w, float dt, float sMul) {
            // The rest cooldown ticks down on every call, whether or not the worker rests.
            if (w.RestCd > 0) w.RestCd -= dt;
            if (w.Resting) {
                w.RestT -= dt;
                // Fatigue recovers at 12 per second. From 80 it reaches 6 after about 6.2 seconds,
                // so the fatigue exit usually comes before the 16-second minimum rest timer.
                w.Fatigue = Mathf.Max(0f, w.Fatigue - 12f * dt);
                w.State = WorkerState.Idle; w.TargetId = null;
                _workerThink(w, "rest", dt);
                // Rest ends when its timer runs out or when fatigue reaches 6, whichever comes
                // first. The worker is then placed 0.9 off the house on Y, so it does
                // not stay on the house spot.
                if (w.RestT <= 0 || w.Fatigue <= 6f) {
                    w.Resting = false; w.RestT = 0;
                    // After resting, the worker cannot start another rest for 40–80 seconds.
                    w.RestCd = 40f + SimDefs.Random01() * 40f;
                    var hp = SurvivorHomePos(w);
                    w.X = hp.X; w.Y = hp.Y + 0.9f; w.Px = w.X; w.Py = w.Y;
                }
                return true;
            }
            // A rest starts only with fatigue of at least 78, an assigned home and an expired
            // cooldown. Returning false means this call changed nothing beyond the cooldown tick.
            if (w.Fatigue < 78f || !w.HomeBuildingId.HasValue || w.RestCd > 0) return false;
            var home = SurvivorHomePos(w);
            float dx = home.X - w.X, dy = home.Y - w.Y;
            // The worker walks until it is within 0.9 of home, then snaps onto the
            // house position and starts a rest of 16 plus up to 14
            // seconds.
            if (BaseDefs.Hyp(dx, dy) > 0.9f) {
                w.FaceTarget = Mathf.Atan2(dy, dx);
                w.State = WorkerState.ToHome; w.TargetId = null;
                _workerThink(w, "rest", dt);
                // Walking speed toward home is 3 scaled by sMul, the multiplier the caller passes
                // in.
                SimDefs.MoveToward(w, home.X, home.Y, 3f * sMul, dt);
            } else {
                w.Resting = true;
                w.RestT = 16f + SimDefs.Random01() * 14f;
                w.X = home.X; w.Y = home.Y; w.Px = w.X; w.Py = w.Y;
                w.State = WorkerState.Idle;
            }
            return true;
        }
        /// <summary>
        /// Finds the house by key without checking IsBuilt. With no home, or when no house matches,
        /// it falls back to the settlement anchor from WorkerHome.
        /// </summary>
        private Vec2 SurvivorHomePos(WorkerNpc w) {
            if (w.HomeBuildingId.HasValue) {
                for (int i = 0; i < Base.Buildings.Count; i++) {
                    var b = Base.Buildings[i];
                    if (BaseDefs.IsHouse(b.Type) && HouseKey(b) == w.HomeBuildingId.Value) return new Vec2(b.Gx, b.Gy);
                }
            }
            return WorkerHome();
        }
        /// <summary>영역 안 길 위에 놓인 장식(voxel_building)을 가장 가까운 유휴 생존자에게 치우게 맡긴다.</summary>
        private void AssignTidyJob(float dt, List<WorkerNpc> idle) {
            // The timer resets to 14–30 seconds whether or not a job is handed out, so a failed
            // search waits the full interval.
            if (_tidyCd > 0) { _tidyCd -= dt; return; }
            _tidyCd = 14f + SimDefs.Random01() * 16f;
            if (idle.Count == 0) return;
            // Only one tidy job runs at a time among idle workers: if any already holds a TidyKey,
            // no new job is assigned.
            for (int i = 0; i < idle.Count; i++) if (idle[i].TidyKey.HasValue) return;
            Building target = null;
            for (int i = 0; i < Base.Buildings.Count; i++) {
                var b = Base.Buildings[i];
                // Takes the first decoration in building order that is built, inside territory,
                // and on a road cell at its rounded position.
                if (b.Type == "voxel_building" && BaseDefs.IsBuilt(b) && Base.InTerritory(b.Gx, b.Gy) && Base.IsRoadAt(MathJs.RoundI(b.Gx), MathJs.RoundI(b.Gy))) { target = b; break; }
            }
            // A job is handed out only if a free non-road neighbour exists at assignment time;
            // DoTidy checks this again on arrival.
            if (target == null || !FreeAdjacentNonRoad(target, out _)) return;
            WorkerNpc best = null; float bestD = float.PositiveInfinity;
            for (int i = 0; i < idle.Count; i++) {
                var w = idle[i];
                // Squared distance is enough to rank candidates, so no square root is taken.
                float d = (w.X - target.Gx) * (w.X - target.Gx) + (w.Y - target.Gy) * (w.Y - target.Gy);
                if (d < bestD) { bestD = d; best = w; }
            }
            // The job is stored as the decoration's position key, and the worker's thought is
            // cleared.
            if (best != null) { best.TidyKey = HouseKey(target); best.Thought = ""; }
        }
        private bool DoTidy(WorkerNpc w, float dt) {
            Building target = null;
            for (int i = 0; i < Base.Buildings.Count; i++) {
                var b = Base.Buildings[i];
                if (b.Type == "voxel_building" && HouseKey(b) == w.TidyKey) { target = b; break; }
            }
            // The job is dropped if the decoration no longer exists at that key or no longer sits
            // on a road, for example after someone else moved it.
            if (target == null || !Base.IsRoadAt(MathJs.RoundI(target.Gx), MathJs.RoundI(target.Gy))) {
                w.TidyKey = null; w.Thought = null; return false;
            }
            float dx = target.Gx - w.X, dy = target.Gy - w.Y, dist = BaseDefs.Hyp(dx, dy);
            w.FaceTarget = Mathf.Atan2(dy, dx);
            var dd = w.FaceTarget - w.Facing;
            // Wraps the turn angle into the range −π to π so the worker turns the short way. It
            // then closes a fraction min(1, dt·8) of the gap; at dt = 0.05 that is 40% of the
            // remaining angle per tick.
            for (; dd > Mathf.PI; dd -= Mathf.PI * 2); for (; dd < -Mathf.PI; dd += Mathf.PI * 2);
            w.Facing += dd * Mathf.Min(1f, dt * 8f);
            if (dist > 1.15f) {
                // Moves at 1.1 times the personality speed, capped at the remaining distance so it
                // never overshoots. One blocked step cancels the job rather than trying to route
                // around.
                float st = Mathf.Min(dist, SimDefs.VILLAGER_PERS[(int)w.Personality].Spd * 1.1f * dt);
                float tnx = w.X + dx / dist * st, tny = w.Y + dy / dist * st;
                if (VillagerWalkable(tnx, tny)) { w.X = tnx; w.Y = tny; return true; }
                w.TidyKey = null; w.Thought = null; return false;
            }
            if (FreeAdjacentNonRoad(target, out Int2 spot)) {
                // Moving the decoration changes its Gx/Gy and therefore its HouseKey, so a stale
                // key no longer finds it.
                target.Gx = spot.X; target.Gy = spot.Y;
                w.Swing = 0.4f;
                SpawnFloat(w.X, w.Y + 0.3f, "길을 치웠어요", FloatKind.Buff, 0x9BE3FF);
                LogAction("", w.Name + "이(가) 길 위 장식품을 옆으로 옮겼다");
            }
            // The job ends whether or not a spot was found. Returning true still tells the social
            // loop that this tick was spent.
            w.TidyKey = null; w.Thought = null;
            return true;
        }
        private bool FreeAdjacentNonRoad(Building b, out Int2 spot) {
            int bx = MathJs.RoundI(b.Gx), by = MathJs.RoundI(b.Gy);
            // TIDY_RING offsets are tried in array order, and the first acceptable cell wins. A
            // cell is rejected if it is road, outside territory, solid-blocked, or holds another
            // building at that rounded position; the building being moved does not block itself.
            for (int i = 0; i < TIDY_RING.Length; i++) {
                int x = bx + TIDY_RING[i].X, y = by + TIDY_RING[i].Y;
                if (Base.IsRoadAt(x, y) || !Base.InTerritory(x, y) || Base.IsSolidBlocked(x, y)) continue;
                bool taken = false;
                for (int j = 0; j < Base.Buildings.Count; j++) {
                    var o = Base.Buildings[j];
                    if (!ReferenceEquals(o, b) && MathJs.RoundI(o.Gx) == x && MathJs.RoundI(o.Gy) == y) { taken = true; break; }
                }
                if (!taken) { spot = new Int2(x, y); return true; }
            }
            spot = default(Int2);
            return false;
        }
        private void UpdateSurvivorSocial(float dt) {
            var idle = _wkIdle;   // 유휴 + 명령 없음
            idle.Clear();
            // A worker counts as idle only if it is in the Idle state, has no command, has
            // positive HP and has hunger above zero. The list is rebuilt on every call into the
            // reused _wkIdle buffer.
            for (int i = 0; i < Workers.Count; i++) { var w = Workers[i]; if (w.State == WorkerState.Idle && w.Command == WorkerCommand.None && w.Hp > 0 && w.Hunger > 0) idle.Add(w); }
            bool night = Time.IsNight;
            // Tidy assignment runs before the per-worker loop, so a newly chosen worker starts
            // walking in this same tick.
            AssignTidyJob(dt, idle);
            for (int i = 0; i < idle.Count; i++) {
                // Resetting Px/Py to the current spot before any movement makes the previous
                // position for this tick equal the starting point.
                var w = idle[i]; w.Px = w.X; w.Py = w.Y;
                if (w.SocChatCd > 0) w.SocChatCd -= dt;
                var pers = SimDefs.VILLAGER_PERS[(int)w.Personality];
                // A worker with a tidy job skips social behaviour, including night homing, for as
                // long as DoTidy returns true.
                if (w.TidyKey.HasValue && DoTidy(w, dt)) { continue; }
                if (night) {
                    // 밤 — 사는 집 자리로 돌아간다
                    w.SocPartner = null; w.Soc = SocState.Wander; var hp = SurvivorHomePos(w);
                    float nx = hp.X - w.X, ny = hp.Y - w.Y, nd = BaseDefs.Hyp(nx, ny);
                    // Night walking uses 0.9 times the personality speed and stops within 0.6 of
                    // home. A homeless worker heads to the WorkerHome anchor and, once there,
                    // plays the texting animation instead of resting.
                    if (nd > 0.6f) {
                        w.Activity = null;
                        float nst = Mathf.Min(nd, pers.Spd * 0.9f * dt);
                        float tnx = w.X + (nx / nd) * nst, tny = w.Y + (ny / nd) * nst;
                        if (VillagerWalkable(tnx, tny)) { w.X = tnx; w.Y = tny; w.FaceTarget = Mathf.Atan2(ny, nx); }
                    } else {
                        w.Activity = w.HomeBuildingId.HasValue ? null : "Standing_Texting";
                    }
                    var ndd = w.FaceTarget - w.Facing;
                    for (; ndd > Mathf.PI; ndd -= Mathf.PI * 2); for (; ndd < -Mathf.PI; ndd += Mathf.PI * 2);
                    w.Facing += ndd * Mathf.Min(1f, dt * 8f);
                    continue;
                }
                if (w.Soc == SocState.Chat) {
                    WorkerNpc partner = null;
                    for (int j = 0; j < idle.Count; j++) if (idle[j].Id == w.SocPartner) { partner = idle[j]; break; }
                    // A chat is valid only while the partner is still idle, still chatting, and
                    // pointing back at this worker. Otherwise the worker pauses for 0.6 seconds
                    // and gets a chat cooldown of 7–15 seconds divided by its Social value.
                    if (partner == null || partner.Soc != SocState.Chat || partner.SocPartner != w.Id) {
                        w.Soc = SocState.Pause; w.SocT = 0.6f; w.SocPartner = null; w.Activity = null;
                        w.SocChatCd = (7 + SimDefs.Random01() * 8) / pers.Social;
                    } else {
                        w.FaceTarget = Mathf.Atan2(partner.Y - w.Y, partner.X - w.X);
                        w.Activity = "Standing_Talking";
                        w.SocT -= dt; w.SocEmoteT -= dt;
                        // Emotes repeat every EmoteEvery scaled by 0.7 to 1.4, so the two partners
                        // drift out of step.
                        if (w.SocEmoteT <= 0) { SurvivorSpeak(w, partner); w.SocEmoteT = pers.EmoteEvery * (0.7f + SimDefs.Random01() * 0.7f); }
                        if (w.SocT <= 0) {           // 친한 사이(45 이상)는 다시 말을 거는 주기가 절반으로 짧아진다
                            bool ok = (w.Relations.TryGetValue(partner.Id, out float rl) ? rl : 0f) >= 45f;
                            w.Soc = SocState.Wander; w.SocPartner = null; w.Activity = null;
                            w.SocChatCd = (7 + SimDefs.Random01() * 8) / pers.Social * (ok ? 0.5f : 1f);
                            PickSurvivorGoal(w, pers.WanderR);
                        }
                    }
                    var dd1 = w.FaceTarget - w.Facing;
                    for (; dd1 > Mathf.PI; dd1 -= Mathf.PI * 2); for (; dd1 < -Mathf.PI; dd1 += Mathf.PI * 2);
                    w.Facing += dd1 * Mathf.Min(1f, dt * 8f);
                    continue;
                }
                if (w.Soc == SocState.Pause) {
                    // A pause ends with a new wander goal, so a worker never resumes walking
                    // toward its old goal.
                    w.SocT -= dt; if (w.SocT <= 0) { w.Soc = SocState.Wander; w.Activity = null; PickSurvivorGoal(w, pers.WanderR); }
                } else {
                    w.Activity = null;
                    float gx = w.SocGoalX - w.X, gy = w.SocGoalY - w.Y, dl = BaseDefs.Hyp(gx, gy);
                    // Arriving within 0.35 of the goal starts a pause of PauseMin to PauseMax
                    // seconds with a random idle animation. An empty animation entry means no
                    // animation.
                    if (dl < 0.35f) {
                        w.Soc = SocState.Pause; w.SocT = pers.PauseMin + SimDefs.Random01() * (pers.PauseMax - pers.PauseMin);
                        string img = pers.Idle[(int)System.Math.Floor(SimDefs.Random01() * pers.Idle.Length)]; w.Activity = string.IsNullOrEmpty(img) ? null : img;
                    } else {
                        float st = Mathf.Min(dl, pers.Spd * dt), tnx = w.X + (gx / dl) * st, tny = w.Y + (gy / dl) * st;
                        // A blocked step immediately picks a new goal instead of waiting.
                        if (VillagerWalkable(tnx, tny)) { w.X = tnx; w.Y = tny; w.FaceTarget = Mathf.Atan2(gy, gx); } else PickSurvivorGoal(w, pers.WanderR);
                    }
                    if (w.SocChatCd <= 0 && w.Soc == SocState.Wander) {
                        for (int j = 0; j < idle.Count; j++) {
                            var o = idle[j]; if (o.Id == w.Id || o.Soc != SocState.Wander || o.SocChatCd > 0) continue;
                            // 4.84 is 2.2 squared, so only workers closer than 2.2 units are
                            // considered for a chat.
                            float ox = o.X - w.X, oy = o.Y - w.Y; if (ox * ox + oy * oy >= 4.84f) continue;
                            float fac = Mathf.Atan2(oy, ox);
                            var pso = SimDefs.VILLAGER_PERS[(int)o.Personality];
                            // da1 is how far the direction to o lies from w's facing, and db1 is
                            // how far the reverse direction lies from o's facing, each wrapped to
                            // 0..π. Both must be under 0.6π (108°), so the two must roughly face
                            // each other.
                            float da1 = Mathf.Abs(((fac - w.Facing + Mathf.PI * 3) % (Mathf.PI * 2)) - Mathf.PI);
                            float db1 = Mathf.Abs((((fac + Mathf.PI) - o.Facing + Mathf.PI * 3) % (Mathf.PI * 2)) - Mathf.PI);
                            if (da1 < Mathf.PI * 0.6f && db1 < Mathf.PI * 0.6f) {
                                // Each side agrees with probability Social × 0.42, capped at 0.85.
                                // For example, Social 1 gives 0.42, while Social 2.5 or more hits
                                // the cap. If either refuses, only the initiator gets a 2–5 second
                                // cooldown, and the search stops for this tick.
                                bool wOk = SimDefs.Random01() < Mathf.Min(0.85f, pers.Social * 0.42f);
                                bool oOk = SimDefs.Random01() < Mathf.Min(0.85f, pso.Social * 0.42f);
                                if (!wOk || !oOk) { w.SocChatCd = 2 + SimDefs.Random01() * 3; break; }
                                // Each chat raises the bond by 9 in both directions, capped at
                                // 100. Starting from zero, the 45 "close" threshold is reached on
                                // the fifth chat, and close pairs chat 1.4 times longer.
                                w.Relations[o.Id] = Mathf.Min(100f, (w.Relations.TryGetValue(o.Id, out float rw) ? rw : 0) + 9);
                                o.Relations[w.Id] = Mathf.Min(100f, (o.Relations.TryGetValue(w.Id, out float ro) ? ro : 0) + 9);
                                bool besties = (w.Relations.TryGetValue(o.Id, out float rww) ? rww : 0f) >= 45f;
                                float dur = (pers.ChatDurMin + SimDefs.Random01() * (pers.ChatDurMax - pers.ChatDurMin)) * (besties ? 1.4f : 1f);
                                // Setting o to Chat here means that when o's own turn comes in
                                // this loop, it takes the chat branch and finds w as a valid
                                // partner.
                                w.Soc = o.Soc = SocState.Chat; w.SocPartner = o.Id; o.SocPartner = w.Id;
                                // The initiator's first emote fires after 0.2 s. The
                                // partner's first comes after 0.5–1 s, so they do not speak
                                // together.
                                w.SocT = o.SocT = dur; w.SocEmoteT = 0.2f; o.SocEmoteT = 0.5f + SimDefs.Random01() * 0.5f;
                                w.Activity = o.Activity = "Standing_Talking";
                                w.FaceTarget = fac; o.FaceTarget = fac + Mathf.PI;
                                SpawnFloat((w.X + o.X) / 2, (w.Y + o.Y) / 2 + 0.4f, besties ? "💛" : "", FloatKind.Buff, besties ? 0xFF9AB0 : 0xBFE3FF);
                                break;
                            }
                        }
                    }
                }
                var dd2 = w.FaceTarget - w.Facing;
                for (; dd2 > Mathf.PI; dd2 -= Mathf.PI * 2); for (; dd2 < -Mathf.PI; dd2 += Mathf.PI * 2);
                w.Facing += dd2 * Mathf.Min(1f, dt * 8f);
            }
        }
        /// <summary>
        /// Goals are drawn around the worker's stored HomeX/HomeY from creation, not its assigned
        /// house. The distance is 1 to 1 + radius. After 8 unwalkable tries the goal becomes the
        /// current spot, which makes the next tick count as an arrival and start a pause.
        /// </summary>
        private void PickSurvivorGoal(WorkerNpc w, float radius) {
            for (int t = 0; t < 8; t++) {
                float ang = SimDefs.Random01() * Mathf.PI * 2, rr = 1 + SimDefs.Random01() * radius;
                float gx = w.HomeX + Mathf.Cos(ang) * rr, gy = w.HomeY + Mathf.Sin(ang) * rr;
                if (VillagerWalkable(gx, gy)) { w.SocGoalX = gx; w.SocGoalY = gy; return; }
            }
            w.SocGoalX = w.X; w.SocGoalY = w.Y;
        }
        private void SurvivorSpeak(WorkerNpc w, WorkerNpc partner) {
            var pers = SimDefs.VILLAGER_PERS[(int)w.Personality];
            bool ok = (w.Relations.TryGetValue(partner.Id, out float rl) ? rl : 0f) >= 45f;
            // Half of all turns show an emote and half a spoken line. With a close partner, 40% of
            // the emotes use the empty text, and 50% of the lines become a greeting by the
            // partner's name.
            if (SimDefs.Random01() < 0.5f) {
                string t = ok && SimDefs.Random01() < 0.4f ? "" : pers.Emotes[(int)System.Math.Floor(SimDefs.Random01() * pers.Emotes.Length)];
                SpawnFloat(w.X, w.Y, t, FloatKind.Buff, 0xFFE08A);
            } else {
                string t = ok && SimDefs.Random01() < 0.5f ? partner.Name + ", 반가워!" : pers.Lines[(int)System.Math.Floor(SimDefs.Random01() * pers.Lines.Length)];
                SpawnFloat(w.X, w.Y + 0.25f, t, FloatKind.Buff, 0xFFF0C0);
            }
        }
        private void UpdateSurvivorTools(float dt) {
            var shops = _wkShops; shops.Clear();
            // Only built anvils act as tool lenders; they are collected into the reused _wkShops
            // buffer each tick.
            for (int i = 0; i < Base.Buildings.Count; i++) { var b = Base.Buildings[i]; if (b.Type == "anvil" && BaseDefs.IsBuilt(b)) shops.Add(b); }
            for (int i = 0; i < Workers.Count; i++) {
                var w = Workers[i]; if (w.Hp <= 0) continue;
                // Walking to a resource node counts as working, so a tool is borrowed before
                // gathering begins and returned as soon as the worker does anything else.
                bool working = w.State == WorkerState.Gather || w.State == WorkerState.ToNode;
                if (working && w.Tool == null) {
                    Building best = null; float bestD = float.PositiveInfinity;
                    // Forges with no usable tool in their pool are skipped. The nearest stocked
                    // forge lends a tool.
                    for (int j = 0; j < shops.Count; j++) { var s = shops[j]; if (s.ToolPool == null || UsableToolIndex(s.ToolPool) < 0) continue; float d = (s.Gx - w.X) * (s.Gx - w.X) + (s.Gy - w.Y) * (s.Gy - w.Y); if (d < bestD) { bestD = d; best = s; } }
                    int ti = best != null && best.ToolPool != null ? UsableToolIndex(best.ToolPool) : -1;
                    if (ti >= 0) {
                        // Tools are lent from the end of the pool, so the most recently returned
                        // usable tool goes out first.
                        var tt = best.ToolPool[ti]; best.ToolPool.RemoveAt(ti);
                        // The loan copies key and durability from the pool item. ToolHomeKey
                        // records the lending anvil's position key so the tool can be returned
                        // there.
                        w.Tool = new ToolLoan { Key = tt.Key, Dur = tt.Dur, DurMax = tt.DurMax }; w.ToolHomeKey = HouseKey(best);
                    }
                } else if (!working && w.Tool != null) ReturnSurvivorTool(w);
                if (w.Tool != null && w.State == WorkerState.Gather) {
                    // Durability drains at 1.5 per second only while actually
                    // gathering. At zero it is clamped and the tool is returned at 0 durability.
                    w.Tool.Dur -= dt * 1.5f; if (w.Tool.Dur <= 0) { w.Tool.Dur = 0; SpawnFloat(w.X, w.Y, "도구 파손", FloatKind.Dmg, 0xFF8A5A); ReturnSurvivorTool(w); }
                }
            }
        }
        /// <summary>
        /// Scans from the end and returns the last item with durability above zero, or −1 when
        /// every item is spent or the pool is empty.
        /// </summary>
        private static int UsableToolIndex(List<ToolItem> pool) {
            for (int i = pool.Count - 1; i >= 0; i--) if (pool[i].Dur > 0) return i;
            return -1;
        }
        private void ReturnSurvivorTool(WorkerNpc w) {
            if (w.Tool == null) return;
            Building dest = null;
            // Tries the lending anvil first, matched by its position key and still built.
            // Otherwise it falls back to the first built anvil in building order.
            for (int i = 0; i < Base.Buildings.Count; i++) { var b = Base.Buildings[i]; if (b.Type == "anvil" && BaseDefs.IsBuilt(b) && HouseKey(b) == w.ToolHomeKey) { dest = b; break; } }
            if (dest == null) {
                for (int i = 0; i < Base.Buildings.Count; i++) { var b = Base.Buildings[i]; if (b.Type == "anvil" && BaseDefs.IsBuilt(b)) { dest = b; break; } }
            }
            // The pool is created on first return. A tool returned at 0 durability stays in the
            // pool, but UsableToolIndex never lends it again. With no built anvil at all, the loan
            // is cleared and the tool is not stored anywhere.
            if (dest != null) { dest.ToolPool ??= new List<ToolItem>(); dest.ToolPool.Add(new ToolItem(w.Tool.Key, w.Tool.Dur, w.Tool.DurMax)); }
            w.Tool = null; w.ToolHomeKey = null;
        }
    }
}
