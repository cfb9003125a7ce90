/*
 * The partial Sim class moves game state between live objects and compact records. ApplySnapshot
 * overwrites local players, monsters, time and base data from a server snapshot. It keeps existing
 * monster instances where Ids match. The Serialize/Load pairs turn farmland, villagers, rivals,
 * workers, harvested nodes, biomes, animals and pen markers into save records and back, and the
 * Load side moves id counters past the highest loaded id. SyncAfterLoad recomputes derived stats
 * from the loaded state, and the loadout methods keep a six-slot active-skill bar with energy cost
 * and global cooldown. Scratch fields such as _savSb, _savById, _savNextMonsters and
 * _savHarvestExpired are shared and cleared on each use, so these calls must not overlap.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.World;
using SkillNodes = FenleZo.Data.SkillNodes;

namespace FenleZo.Sim {
    public partial class Sim {
        /// <summary>
        /// Builds one string from inventory, quickslots, active slot, gold, the three resources,
        /// equip slots and rounded hunger, with '|' between sections. Two calls give equal strings
        /// when those fields match and the inventory enumerates in the same order. For example,
        /// inventory {wood:3} with two empty quickslots starts "wood:3,|,,|". The StringBuilder is
        /// shared and cleared first; ToString returns a separate string, so reusing the builder
        /// later does not change earlier results.
        /// </summary>
        string _savInvSignature(Character p) {
            var sb = _savSb;
            sb.Clear();
            foreach (var kv in p.Inventory) {
                sb.Append(kv.Key); sb.Append(':'); sb.Append(kv.Value); sb.Append(',');
            }
            sb.Append('|');
            for (int i = 0; i < p.Quickslots.Length; i++) {
                var q = p.Quickslots[i];
                // An empty slot still writes its ',' so every slot keeps its position, and moving
                // an item to another slot changes the string.
                if (!q.IsEmpty) { sb.Append(q.Key); sb.Append(':'); sb.Append(q.Count); }
                sb.Append(',');
            }
            sb.Append('|'); sb.Append(p.ActiveSlot);
            sb.Append('|'); sb.Append(p.Gold);
            sb.Append('|');
            sb.Append(p.Resources.Rage); sb.Append(',');
            sb.Append(p.Resources.Energy); sb.Append(',');
            sb.Append(p.Resources.Mana);
            sb.Append('|');
            for (int i = 0; i < p.EquipSlots.Length; i++) {
                var eq = p.EquipSlots[i];
                if (!eq.IsEmpty) { sb.Append(eq.Key); sb.Append(':'); sb.Append(eq.Count); }
                sb.Append(',');
            }
            // Hunger is rounded to an integer, so fractional drift alone does not change the
            // signature.
            sb.Append('|'); sb.Append(MathJs.RoundI(p.Hunger));
            return sb.ToString();
        }

        // ── 서버 스냅샷 적용 (Colyseus 온라인 모드) ──
        public void ApplySnapshot(NetSnapshot snap) {
            // Tick and day clock are taken directly from the server, discarding any local advance.
            _tick = snap.Tick;
            Time.SetTime(snap.Day, snap.DayT);

            // 플레이어 동기화 (pid 순서 맞추기)
            while (Players.Count < snap.Players.Count) Players.Add(Entities.MakeCharacter());
            // The player list is resized to the snapshot count; new entries come from
            // MakeCharacter and are filled below, and surplus players at the end are dropped.
            if (Players.Count > snap.Players.Count) Players.RemoveRange(snap.Players.Count, Players.Count - snap.Players.Count);

            for (int i = 0; i < snap.Players.Count; i++) {
                var sp = snap.Players[i];
                // Players are indexed by Pid, not by position in the snapshot; an entry whose Pid
                // is outside the resized list is ignored.
                if (sp.Pid >= 0 && sp.Pid < Players.Count) {
                    var p = Players[sp.Pid];
                    // The old position moves into Px/Py before X/Y are overwritten, so the
                    // previous and new positions are both available.
                    p.Px = p.X; p.Py = p.Y; p.X = sp.X; p.Y = sp.Y; p.Hp = sp.Hp; p.MaxHp = sp.MaxHp;
                    p.Facing = sp.Facing; p.Cmd = CmdTypeUtil.Parse(sp.Cmd); p.Dead = sp.Dead;
                    // Null or missing snapshot fields mean "unchanged", so a partial snapshot
                    // updates only what it carries.
                    if (sp.Weapon != null) p.EquippedWeapon = sp.Weapon;
                    if (sp.Armor != null) p.EquippedArmor = sp.Armor;
                    if (sp.Inv != null) {
                        // A present inventory replaces the whole dictionary, so items absent from
                        // the snapshot are removed.
                        p.Inventory.Clear();
                        foreach (var kv in sp.Inv) p.Inventory[kv.Key] = kv.Value;
                    }
                    // Slots beyond the snapshot array are cleared. For example, 3 entries into 8
                    // quickslots set slots 0–2 and make 3–7 None.
                    if (sp.Quick != null) for (int j = 0; j < p.Quickslots.Length; j++) p.Quickslots[j] = j < sp.Quick.Length ? sp.Quick[j] : QuickItem.None;
                    if (sp.Slot.HasValue) p.ActiveSlot = sp.Slot.Value;
                    if (sp.Gold.HasValue) p.Gold = sp.Gold.Value;
                    if (sp.Res.HasValue) p.Resources = sp.Res.Value;
                    if (sp.Equip != null) for (int j = 0; j < p.EquipSlots.Length; j++) p.EquipSlots[j] = j < sp.Equip.Length ? sp.Equip[j] : QuickItem.None;
                    if (sp.Hunger.HasValue) p.Hunger = sp.Hunger.Value;
                    if (sp.Thirst.HasValue) p.Thirst = sp.Thirst.Value;
                }
            }

            // 몬스터 동기화 (참조 동일성 유지: 애니메이션 보간 끊김·포인터 유지 방지)
            var byId = _savById; byId.Clear();
            // Current monsters are indexed by Id so that snapshot entries can be matched to
            // existing instances.
            for (int i = 0; i < Monsters.Count; i++) byId[Monsters[i].Id] = Monsters[i];
            var nextMonsters = _savNextMonsters; nextMonsters.Clear();
            for (int i = 0; i < snap.Monsters.Count; i++) {
                var s = snap.Monsters[i];
                // When no monster has this Id, ex stays null and the snapshot object itself is
                // used.
                byId.TryGetValue(s.Id, out var ex);
                // An existing instance with the same Id is kept and takes the snapshot entry's
                // fields; a new Id adds the snapshot object, so the list ends up in snapshot order
                // with exactly the snapshot's monsters.
                if (ex != null && !ReferenceEquals(ex, s)) foreach (var f in _savMonsterFields) f.SetValue(ex, f.GetValue(s));
                nextMonsters.Add(ex ?? s);
            }
            // The list is refilled in place rather than replaced, so holders of the Monsters list
            // object see the new contents. Monsters missing from the snapshot are dropped here.
            Monsters.Clear();
            for (int i = 0; i < nextMonsters.Count; i++) Monsters.Add(nextMonsters[i]);
            // Both scratch collections are emptied so they keep no monster references between
            // calls.
            nextMonsters.Clear(); byId.Clear();

            // 기지 동기화
            if (snap.Storage != null) {
                // Storage is replaced wholesale when present; keys missing from the snapshot are
                // removed.
                Base.Storage.Clear();
                foreach (var kv in snap.Storage) Base.Storage[kv.Key] = kv.Value;
            }
            if (snap.Buildings != null) {
                Base.Buildings = snap.Buildings;
                // Without a server version, the local version still increases by one, so anything
                // comparing Base.Version sees the building change.
                Base.Version = snap.BaseVersion ?? Base.Version + 1; // TS: (Record 참조·버전, 구버전 폴백 +1)
            }
            if (snap.Bases != null) Base.Bases = snap.Bases;

            // 자원 노드 동기화 — 채집은 서버에서 확정, 클라는 시각만
            NodeVersion++;
        }

        // ── 세이브 연동 (Unity: 개인 파일 저장 — 서버 DB 없음) ──
        // Json 경계는 TS와 같은 필드 셰이프
        public List<FarmPlotSave> SerializeFarmland() {
            // Each plot key is split back into X/Y. A plot with no seed is saved with coordinates
            // only, and S/T are left unset.
            var outp = new List<FarmPlotSave>();
            foreach (var kv in Farmland) {
                Vec.UnKey2(kv.Key, out int x, out int y);
                var p = kv.Value;
                outp.Add(p.Seed != null
                    ? new FarmPlotSave { X = x, Y = y, S = p.Seed, T = p.SeededAt }
                    : new FarmPlotSave { X = x, Y = y });
            }
            return outp;
        }
        public void LoadFarmland(List<FarmPlotSave> list) {
            Farmland.Clear();
            // A null list still leaves farmland empty and bumps FarmVersion, so loading nothing
            // clears all plots.
            if (list == null) { FarmVersion++; return; }
            for (int i = 0; i < list.Count; i++) {
                var q = list[i];
                // A seeded plot with no saved T takes the current day as its sowing time.
                Farmland[Vec.Key2(q.X, q.Y)] = q.S == null
                    ? new FarmPlot()
                    : new FarmPlot { Seed = q.S, SeededAt = q.T ?? Time.DayFloat };
            }
            // FarmVersion increases after every load to mark the farmland as changed.
            FarmVersion++;
        }

        public List<VillagerSave> SerializeVillagers() {
            var outp = new List<VillagerSave>();
            for (int i = 0; i < Villagers.Count; i++) {
                var v = Villagers[i];
                // Relations and personality are stored as they are; position is saved, but home is
                // not.
                outp.Add(new VillagerSave { Id = v.Id, N = v.Name, M = v.ModelIdx, X = v.X, Y = v.Y, Ps = v.Personality, Rel = v.Relations });
            }
            return outp;
        }
        public void LoadVillagers(List<VillagerSave> list) {
            // A null list keeps the current villagers, unlike LoadFarmland, which clears.
            if (list == null) return;
            Villagers.Clear(); _villagerId = 1;
            // Home is computed once from WorkerHome and given to every loaded villager, because
            // the save carries no home.
            Vec2 homeV = WorkerHome();
            for (int i = 0; i < list.Count; i++) {
                var d = list[i];
                var v = MakeVillager();
                // Id 0 counts as missing and keeps the id MakeVillager assigned.
                v.Id = d.Id != 0 ? d.Id : v.Id;
                v.Name = d.N ?? v.Name;
                v.ModelIdx = d.M;
                // Position, previous position and goal are all set to the saved point, so a
                // villager starts at rest there.
                v.X = v.Px = v.GoalX = d.X; v.Y = v.Py = v.GoalY = d.Y;
                v.HomeX = homeV.X; v.HomeY = homeV.Y;
                // A saved personality outside VILLAGER_PERS_KEYS is ignored, and the MakeVillager
                // default stays.
                if (d.Ps.HasValue && Array.IndexOf(SimDefs.VILLAGER_PERS_KEYS, d.Ps.Value) >= 0) v.Personality = d.Ps.Value;
                if (d.Rel != null) v.Relations = d.Rel;
                // The counter ends one past the highest id seen. For example, ids 4 and 9 leave
                // _villagerId at 10.
                _villagerId = Math.Max(_villagerId, v.Id + 1);
                Villagers.Add(v);
            }
        }

        // ── 라이벌 세력 — 영속 ──
        // Json 경계는 TS와 같은 필드 셰이프
        public RivalsSave SerializeRivals() {
            // EndgameReached is stored as 1 or 0, and each shelter's disposition as its string
            // key.
            var outp = new RivalsSave
            {
                Conquered = RivalsConquered,
                Repelled = RaidsRepelled,
                Bosses = BossKills,
                Endgame = EndgameReached ? 1 : 0,
                List = new List<RivalShelterSave>(RivalShelters.Count)
            };
            for (int i = 0; i < RivalShelters.Count; i++) {
                var r = RivalShelters[i];
                outp.List.Add(new RivalShelterSave
                {
                    X = r.X, Y = r.Y, D = RivalDispositionUtil.ToKey(r.Disposition),
                    T = r.Trust, P = r.Power, H = r.Hp, Mh = r.MaxHp, St = r.TradeStock, Rc = r.RepelCount
                });
            }
            return outp;
        }
        public void LoadRivals(RivalsSave d) {
            // Staged rival state is cleared first, even when d is null, so no state from an
            // earlier load survives.
            _rivalState.Clear();
            if (d == null) return;
            if (d.Conquered.HasValue) RivalsConquered = d.Conquered.Value;
            if (d.Repelled.HasValue) RaidsRepelled = d.Repelled.Value;
            if (d.Bosses.HasValue) BossKills = d.Bosses.Value;
            // A saved 0 does not reset EndgameReached; only a non-zero value sets it.
            if (d.Endgame.HasValue && d.Endgame.Value != 0) EndgameReached = true;
            if (d.List == null) return;
            for (int i = 0; i < d.List.Count; i++) {
                var x = d.List[i];
                // 거점 식별자(x,y) 반올림 — 저장본 좌표가 스폰 위치와 정확히 일치하지 않아 생기는 키 불일치 방지
                string key = $"{MathJs.RoundI(x.X)},{MathJs.RoundI(x.Y)}";
                // Each missing field falls back to a default: neutral disposition, trust 50, power
                // 30, hp and max hp 100, empty stock and zero repels.
                var rs = new RivalSaveState
                {
                    D = x.D ?? "neutral", T = x.T ?? 50f, P = x.P ?? 30f,
                    H = x.H ?? 100f,
                    Mh = x.Mh ?? 100f,
                    St = x.St ?? new Dictionary<string, int>(),
                    Rc = x.Rc ?? 0,
                };
                // When two saved shelters round to the same key, the later one overwrites the
                // earlier.
                _rivalState[key] = rs;
            }
        }

        // ── 정착민 ──
        public List<WorkerSave> SerializeWorkers() {
            var outp = new List<WorkerSave>();
            for (int i = 0; i < Workers.Count; i++) {
                var w = Workers[i];
                if (w.Ally) continue; // 동맹 — 세이브 대상 아님
                // Enums are written as string keys. HelpBuild is 1 only when it is exactly true,
                // and ExpT is written as null unless positive.
                outp.Add(new WorkerSave {
                    Id = w.Id, N = w.Name, X = w.X, Y = w.Y, Hx = w.HomeX, Hy = w.HomeY,
                    Sp = w.Spec, Ap = AptitudeUtil.ToKey(w.Apt), Jb = WorkerJobUtil.ToKey(w.Job), Tr = TraitUtil.ToKey(w.Trait),
                    Fc = w.LifeFocus != null ? FocusUtil.ToKey(w.LifeFocus.Value) : null,
                    Hb = w.HelpBuild == true ? 1 : 0,
                    Hu = w.Hunger, Hp = w.Hp,
                    Hd = w.Hired, Cd = w.ContractDays, Sl = w.Salary,
                    St = w.Satisfaction, Ag = w.Age, Gd = GenderUtil.ToKey(w.Gender),
                    Ps = w.Personality, Mi = w.ModelIdx, Rel = w.Relations,
                    Ex = w.ExpT > 0f ? w.ExpT : null
                });
            }
            return outp;
        }
        public void LoadWorkers(List<WorkerSave> list) {
            if (list == null) return;
            // A null list keeps the current workers; otherwise the list and the id counter are
            // rebuilt.
            Workers.Clear(); _workerId = 1;
            for (int i = 0; i < list.Count; i++) {
                var d = list[i];
                var spec = d.Sp;
                // 기본 생성 후 저장된 필드로 덮어쓴다
                var w = MakeWorker(spec, d.Hd, d.Sl, d.Cd);
                w.Id = d.Id != 0 ? d.Id : w.Id;
                w.Name = !string.IsNullOrEmpty(d.N) ? d.N : w.Name; // 이전 명단 보존
                w.X = w.Px = d.X; w.Y = w.Py = d.Y; w.HomeX = d.Hx; w.HomeY = d.Hy;
                // A missing job loads as "auto".
                w.Job = WorkerJobUtil.Parse(d.Jb ?? "auto"); // 지시한 임무
                // Aptitude, trait and gender are parsed only for the listed keys; any other value
                // keeps the default from MakeWorker.
                if (d.Ap == "build" || d.Ap == "combat" || d.Ap == "gather" || d.Ap == "farm" || d.Ap == "life") w.Apt = AptitudeUtil.Parse(d.Ap);
                if (d.Tr == "peace" || d.Tr == "counter" || d.Tr == "aggro") w.Trait = TraitUtil.Parse(d.Tr);
                if (d.Fc != null) w.LifeFocus = FocusUtil.Parse(d.Fc);
                w.HelpBuild = d.Hb != 0;
                // Missing hunger becomes 100, and missing hp keeps the hp MakeWorker produced.
                w.Hunger = d.Hu ?? 100f; w.Hp = d.Hp ?? w.Hp;
                w.Satisfaction = d.St ?? 70f;
                if (d.Ag.HasValue) w.Age = d.Ag.Value;
                if (d.Gd == "m" || d.Gd == "f") w.Gender = GenderUtil.Parse(d.Gd);
                if (d.Ps.HasValue && Array.IndexOf(SimDefs.VILLAGER_PERS_KEYS, d.Ps.Value) >= 0) w.Personality = d.Ps.Value;
                if (d.Mi.HasValue) w.ModelIdx = d.Mi.Value;
                if (d.Rel != null) w.Relations = d.Rel;
                // A missing ExpT loads as 0, which matches the serializer writing null for
                // non-positive values.
                w.ExpT = d.Ex ?? 0f;
                // As with villagers, _workerId ends one past the highest loaded id.
                _workerId = Math.Max(_workerId, w.Id + 1);
                Workers.Add(w);
            }
        }

        // ── 퀘스트 의뢰인 NPC ──
        // Unity에는 서버측 퀘스트 NPC 시스템을 포팅하지 않았다.
        // 저장은 빈 목록, 불러오기는 비운다.
        public List<QuestNpc> SerializeQuestNpcs() { return new List<QuestNpc>(); }
        /// <summary>
        /// The argument is ignored; loading always just empties QuestNpcs.
        /// </summary>
        public void LoadQuestNpcs(List<QuestNpc> _list) { QuestNpcs.Clear(); }

        // 채집 노드 재생성 — 재생성 시각이 지난 항목은 저장하지 않는다
        public List<HarvestedSave> SerializeHarvested() {
            // Regrowth is measured against the real UTC clock in milliseconds, not game days, so
            // time also passes while the game is not running.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var outp = new List<HarvestedSave>();
            var expired = _savHarvestExpired; expired.Clear();
            foreach (var kv in Harvested) {
                var e = kv.Value;
                // For example, Ts 1000 with RegrowMs 60000 counts as expired from now = 61000
                // onward and is neither saved nor kept.
                if (now - e.Ts >= RegrowMs(e.T)) { expired.Add(kv.Key); continue; } // 지난 재생성 시각 — 저장에서 제거
                outp.Add(new HarvestedSave { K = kv.Key, Ts = e.Ts, T = (int)e.T });
            }
            // Expired keys are removed after the loop because removing from a dictionary while
            // enumerating it throws. Serializing therefore also prunes Harvested.
            for (int i = 0; i < expired.Count; i++) Harvested.Remove(expired[i]);
            expired.Clear();
            return outp;
        }
        public void LoadHarvested(List<HarvestedSave> list) {
            Harvested.Clear();
            if (list == null) return;
            // The node type is stored as an int and cast back to ResourceNodeType.
            for (int i = 0; i < list.Count; i++) { var g = list[i]; Harvested[g.K] = new HarvestedNode(g.Ts, (ResourceNodeType)g.T); }
        }

        // 발견한 바이옴 세이브
        public List<BiomeType> SerializeVisitedBiomes() {
            var outp = new List<BiomeType>();
            foreach (var b in VisitedBiomes) outp.Add(b);
            return outp;
        }
        public void LoadVisitedBiomes(List<int> list) {
            VisitedBiomes.Clear();
            if (list == null) return;
            // Only values from 0 to 7 are restored; anything else is skipped silently.
            for (int i = 0; i < list.Count; i++) { int b = list[i]; if (b >= 0 && b <= 7) VisitedBiomes.Add((BiomeType)b); }
        }
        public List<AnimalSave> SerializeAnimals() {
            // Timed fields are saved as offsets from the current day, so they are added back to
            // whatever day is current at load.
            float dayF = Time.DayFloat;
            var outp = new List<AnimalSave>();
            for (int i = 0; i < Animals.Count; i++) {
                var a = Animals[i];
                // 기지 동물과 길들인 동물만 세이브에 넣는다
                if (a.ChunkKey == "base" || a.Tamed) outp.Add(new AnimalSave {
                    Sp = a.Species, Sx = a.Sex, St = a.Stage,
                    X = MathJs.Round(a.X * 100f) / 100f, Y = MathJs.Round(a.Y * 100f) / 100f,
                    Hx = a.HomeX, Hy = a.HomeY,
                    Tamed = a.Tamed, Pet = a.Pet ? 1 : 0,
                    Ph = a.Pet ? MathJs.Round((a.PetHunger ?? 0) * 100f) / 100f : null,
                    Hpy = a.Pet ? MathJs.Round((a.Happy ?? 0.75f) * 100f) / 100f : null,
                    Ct = a.Coat, Mc = a.MarbleCoat, Mm = a.MarbleMix != null ? MathJs.Round(a.MarbleMix.Value * 100f) / 100f : null,
                    Rl = MathJs.Round((a.DieDay - dayF) * 100f) / 100f,
                    Hg = MathJs.Round(a.Hunger * 100f) / 100f, Th = MathJs.Round(a.Thirst * 100f) / 100f,
                    Pg = a.Pregnant,
                    Due = a.Pregnant || a.Stage == AnimalStage.Egg ? (float?)MathJs.Round((a.DueDay - dayF) * 100f) / 100f : null,
                    Ad = a.Stage != AnimalStage.Adult ? (float?)MathJs.Round((a.AdultDay - dayF) * 100f) / 100f : null,
                    Bc = MathJs.Round(a.BreedCd * 100f) / 100f
                });
            }
            return outp;
        }
        /// <summary>
        /// Loaded animals are appended to Animals without clearing it first.
        /// </summary>
        public void LoadAnimals(List<AnimalSave> list) {
            if (list == null) return;
            float dayF = Time.DayFloat;
            for (int i = 0; i < list.Count; i++) {
                var d = list[i];
                if (!FenleZo.Sim.Animals.ANIMAL_DEFS.ContainsKey(d.Sp)) continue; // 구버전 종 — 폐기
                // Every loaded animal is created with chunk key "base" from the shared global RNG,
                // then has its saved fields applied over the defaults.
                var a = FenleZo.Sim.Animals.MakeAnimal(ref _wsGlobalRng, d.Sp, d.X, d.Y, "base", d.St, d.Sx, dayF);
                a.HomeX = d.Hx != 0f ? d.Hx : a.X; a.HomeY = d.Hy != 0f ? d.Hy : a.Y; // 옛 세이브 — 현재 위치
                a.Tamed = d.Tamed;
                a.Pet = d.Pet != 0;
                // Pet hunger and happiness default to 0.3 and 0.75 when missing, and are set only
                // for pets.
                if (a.Pet) { a.PetHunger = d.Ph ?? 0.3f; a.Happy = d.Hpy ?? 0.75f; }
                // The coat index wraps into 0–5, including negative values: -1 gives ((-1 % 6) +
                // 6) % 6 = 5.
                a.Coat = ((d.Ct % 6) + 6) % 6;
                if (d.Mc.HasValue) { a.MarbleCoat = ((d.Mc.Value % 6) + 6) % 6; a.MarbleMix = d.Mm ?? 0.5f; }
                if (d.Rl != 0f) a.DieDay = dayF + d.Rl; // TS truthy — 0이면 기본값 유지
                // Hunger and thirst are clamped to 0–1, and breed cooldown is floored at 0.
                if (d.Hg.HasValue) a.Hunger = MathF.Max(0f, MathF.Min(1f, d.Hg.Value));
                if (d.Th.HasValue) a.Thirst = MathF.Max(0f, MathF.Min(1f, d.Th.Value));
                if (d.Bc.HasValue) a.BreedCd = MathF.Max(0f, d.Bc.Value);
                // Saved offsets become absolute days again by adding the current day.
                if (d.Ad.HasValue) a.AdultDay = dayF + d.Ad.Value;
                if (d.Due.HasValue) a.DueDay = dayF + d.Due.Value;
                // A pregnant flag also forces the Pregnant state, so the animal resumes pregnancy
                // behaviour.
                if (d.Pg) { a.Pregnant = true; a.State = AnimalState.Pregnant; }
                Animals.Add(a);
            }
        }
        public List<PenMarkerSave> SerializePenMarkers() {
            var outp = new List<PenMarkerSave>();
            for (int i = 0; i < PenMarkers.Count; i++) {
                var m = PenMarkers[i];
                outp.Add(new PenMarkerSave { Id = m.Id, X = m.X, Y = m.Y, Sp = m.Species, Nm = m.Name, T = m.Tiles });
            }
            return outp;
        }
        public void LoadPenMarkers(List<PenMarkerSave> list) {
            // A null list keeps the current markers.
            if (list == null) return;
            PenMarkers.Clear();
            for (int i = 0; i < list.Count; i++) {
                var d = list[i];
                // Id 0 takes the next counter value, and any explicit id moves the counter past
                // it. For example, with the counter at 1, ids 0 then 5 give markers 1 and 5 and
                // leave the counter at 6.
                int id = d.Id == 0 ? _penMarkerId++ : d.Id;
                PenMarkers.Add(new PenMarker { Id = id, X = d.X, Y = d.Y, Species = d.Sp, Name = d.Nm, Tiles = d.T });
                if (id >= _penMarkerId) _penMarkerId = id + 1;
            }
            // 우리 마커 캐시 무효화
            _penMarkerVer = -2;
        }

        // 잡은 동물 — 인벤토리에 담아 나간다
        public void LoadCaught(List<CaughtSave> list) {
            // Caught is emptied even when the list is null.
            Caught.Clear();
            if (list == null) return;
            // At most the first 8 entries are read; i is the limit and k the index. Null entries
            // are skipped.
            for (int i = System.Math.Min(list.Count, 8), k = 0; k < i; k++) {
                var d = list[k];
                if (d == null) continue;
                // 허용 종: 닭·오리·돼지·소·늑대
                if (d.Species != AnimalSpecies.Chicken && d.Species != AnimalSpecies.Duck && d.Species != AnimalSpecies.Pig && d.Species != AnimalSpecies.Cow && d.Species != AnimalSpecies.Wolf) continue;
                // Any stage other than Baby or Egg becomes Adult, any sex other than M becomes F,
                // the coat wraps into 0–2, and T is clamped to 1–60.
                var stg = d.Stage == AnimalStage.Baby || d.Stage == AnimalStage.Egg ? d.Stage : AnimalStage.Adult;
                Caught.Add(new CaughtAnimal
                {
                    Species = d.Species,
                    Sex = d.Sex == AnimalSex.M ? AnimalSex.M : AnimalSex.F,
                    Stage = stg,
                    Tamed = d.Tamed,
                    Coat = ((d.Coat % 3) + 3) % 3,
                    T = System.Math.Max(1, System.Math.Min(60, d.T))
                });
            }
        }

        // ── 활성 로드아웃 ──
        public sealed class LoadoutSlotState {
            public string Id;     // null/"" = 비움
            public string Name;
            public string Icon;
            public float Cd;      // 남은 쿨다운(초)
            public float CdMax;   // 0 = 없음(비움)
        }
        public sealed class OwnedSkillInfo {
            public string Id;
            public string Name;
            public string Icon;
            /// <summary>
            /// This is the fragment's full cooldown from its metadata, not remaining time as in
            /// LoadoutSlotState.Cd.
            /// </summary>
            public float Cd;
        }


        // 불러오기 이후 파생 스탯과 스킬 상태를 재계산한다.
        public void SyncAfterLoad() {
            // The cached total mastery level is reset from the loaded state before stats are
            // rebuilt.
            _lastTotalLevel = TotalMasteryLevel();
            RefundRemovedSkillNodes();
            RecalcAuraCache();
            SyncWeaponSkills();
            // Max HP is captured before stats are rederived, so any increase can be granted as
            // current HP. For example, oldMax 100, new max 120 and Hp 90 give Hp 110.
            float oldMax = Player.MaxHp;
            Progression.DeriveStats(Player);
            ApplyPassives();
            if (Player.MaxHp > oldMax) Player.Hp = MathF.Min(Player.MaxHp, Player.Hp + (Player.MaxHp - oldMax));
            // If the new max is lower, HP is clamped down to it.
            if (Player.Hp > Player.MaxHp) Player.Hp = Player.MaxHp;
            RecomputeResources();
            SeedTrailsFromStrokes();
        }

        // ── 활성 로드아웃 ──
        // 슬롯은 조각 id. 소유한 액티브 조각만 장착 가능.
        void EnsureLoadout(Character p) {
            // The loadout is normalised to six slots, keeping leading entries. A length-4 array
            // gains two null slots; a length-8 array loses its last two.
            if (p.SkillLoadout == null || p.SkillLoadout.Length != 6) {
                var old = p.SkillLoadout ?? Array.Empty<string>();
                p.SkillLoadout = new string[6];
                for (int i = 0; i < 6; i++) p.SkillLoadout[i] = i < old.Length ? old[i] : null;
            }
            // Cooldowns reset to zero whenever the array is missing or the wrong length.
            if (p.LoadoutCd == null || p.LoadoutCd.Length != 6) p.LoadoutCd = new float[6];
            bool empty = true;
            for (int i = 0; i < p.SkillLoadout.Length; i++) if (!string.IsNullOrEmpty(p.SkillLoadout[i])) { empty = false; break; }
            // An all-empty loadout is filled from owned fragments that are active skills, in
            // ownership order, up to six.
            if (empty) {
                var fr = p.OwnedFragments ?? new List<string>();
                int put = 0;
                for (int i = 0; i < fr.Count && put < 6; i++)
                    if (SkillNodes.PROC_SKILL_BY_ID.ContainsKey(fr[i])) p.SkillLoadout[put++] = fr[i];
            }
        }
        public List<LoadoutSlotState> LoadoutState() {
            var p = LocalPlayer;
            EnsureLoadout(p);
            var outp = new List<LoadoutSlotState>(6);
            for (int i = 0; i < p.SkillLoadout.Length; i++) {
                string id = p.SkillLoadout[i];
                SkillNodes.SkillFragmentMeta meta = null;
                // An id with no matching active-skill metadata still appears, with an empty name
                // and icon and a CdMax of 0.
                if (!string.IsNullOrEmpty(id)) SkillNodes.PROC_SKILL_BY_ID.TryGetValue(id, out meta);
                outp.Add(new LoadoutSlotState
                {
                    Id = id, Name = meta?.Name ?? "", Icon = meta?.Icon ?? "", Cd = p.LoadoutCd[i], CdMax = meta?.Cooldown ?? 0
                });
            }
            return outp;
        }
        public void SetLoadoutSlot(int slot, string skillId) {
            var p = LocalPlayer;
            EnsureLoadout(p);
            // The loadout is normalised before the range check, so even a rejected call can resize
            // it.
            if (slot < 0 || slot >= 6) return;
            // A null or empty id is always allowed and clears the slot; any other id must be among
            // the owned fragments.
            if (!string.IsNullOrEmpty(skillId) && (p.OwnedFragments == null || !p.OwnedFragments.Contains(skillId))) return; // 소유 조각만
            p.SkillLoadout[slot] = skillId;
            // Changing a slot resets its remaining cooldown.
            p.LoadoutCd[slot] = 0;
        }
        public List<OwnedSkillInfo> OwnedActiveSkills() {
            var pl = LocalPlayer;
            var outp = new List<OwnedSkillInfo>();
            var frags = pl.OwnedFragments;
            if (frags == null) return outp;
            // Owned fragments without active-skill metadata are left out.
            for (int i = 0; i < frags.Count; i++)
                if (SkillNodes.PROC_SKILL_BY_ID.TryGetValue(frags[i], out var meta))
                    outp.Add(new OwnedSkillInfo { Id = meta.Id, Name = meta.Name, Icon = meta.Icon, Cd = meta.Cooldown });
            return outp;
        }

        // ── 액티브 발동 허브 (서버 tickPlayer 포팅 — 직접·활성 로드아웃 슬롯 공용) ──
        // 자원 기반: 스킬은 자원·쿨다운만으로 발동(SP 없음). 비용 = MIN(최대자원×0.6, 15 + cooldown×5)
        float _skillCost(SkillNodes.SkillFragmentMeta meta, Character p) {
            // Cost is always paid in energy, and a max energy of 0 is treated as 100.
            var res = ResourceType.Energy;
            float max = p.MaxResources[res] != 0 ? p.MaxResources[res] : 100f;
            // For example, max 100 with cooldown 4 gives min(60, 35) = 35; cooldown 10 gives
            // min(60, 65) = 60; cooldown 0 counts as 1 and gives 20.
            return MathJs.Round(MathF.Min(max * 0.6f, 15f + (meta.Cooldown != 0 ? meta.Cooldown : 1f) * 5f));
        }
        bool _commitSkillCost(Character p, SkillNodes.SkillFragmentMeta meta, bool chargeResource) {
            if (p.GcdTimer > 0f) return false; // 전역 쿨다운 중에는 직접·슬롯 발동 모두 불가
            var res = ResourceType.Energy;
            float c = chargeResource ? _skillCost(meta, p) : 0f;
            // When energy is short, a warning is set and the call returns without charging or
            // starting the global cooldown.
            if (c > 0f && p.Resources[res] < c) { WarnNotice = _sklResKo(res) + "이 부족합니다"; return false; }
            if (c > 0f) p.Resources[res] = MathF.Max(0, p.Resources[res] - c);
            // The global cooldown starts on every successful commit, even when chargeResource is
            // false and nothing is charged.
            p.GcdTimer = GCD;
            return true;
        }
        /// <summary>
        /// A resource with no name entry falls back to a generic label.
        /// </summary>
        static string _sklResKo(ResourceType res) => SkillGraphData.RESOURCE_KO.TryGetValue(res, out string s) ? s : "자원";
    }
}
