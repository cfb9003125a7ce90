/*
 * Allocates the simulation's collections and starting timers, points the static hooks in SimDefs
 * at this instance, and advances the whole simulation by one frame. The constructor sets WorldSeed
 * before installing the hooks, because the movement check and the height seed read it. Update
 * first ticks the clock, timers and short-lived effects, then resolves delayed hits, delayed skill
 * procs and drop pickups. It then rebuilds the navigation grid and calls the subsystems in a fixed
 * order. The _active field is the shared "current player": WithPlayer, the drop pickup and the
 * per-player tick each swap it and restore it in a finally block.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>결정론적 시뮬레이션 — 코어 상태 초기화, 이동 가능 판정, 스킬 런타임, 프레임 갱신.</summary>
    public partial class Sim
    {
        /// <summary>
        /// Some starting timers add SimDefs.Random01 to a base value. If that call returns values
        /// in 0..1, the first trader visit lands between day 4 and 8. Because the SimDefs hooks at
        /// the end are static assignments, constructing another Sim replaces them.
        /// </summary>
        public Sim(int worldSeed)
        {
            _graze = new Dictionary<int, GrazeCell>(256);
            _grazeRegen = FORAGE_REGEN_PER_SEC;
            _petFires = new List<Vec2>(32);
            _wildPredators = new List<Animal>(16);
            _wildFires = new List<Vec2>(32);
            _huntStallId = -1;
            _huntGiveUp = new Dictionary<int, float>(16);
            _huntKeys = new List<int>(16);
            _fenceSegCost = new Dictionary<string, int>(4);
            _cmbSnap = new List<Monster>(96);
            _cmbSnap2 = new List<Monster>(96);
            _cmbTesla = new List<Monster>(16);
            _cmbGset = new HashSet<int>();
            _cmbGrp = new List<Part>(16);
            _cmbGrpIds = new HashSet<int>();
            _cmbCands = new List<Monster>(32);
            _cmbNearAlive = new List<Monster>(8);
            _cmbLine = new List<Monster>(8);
            // Players starts with exactly one character, and Update reads Players[0] as the main
            // player, so the list must not be emptied.
            Players = new List<Character> { Entities.MakeCharacter() };
            Monsters = new List<Monster>();
            Nodes = new List<ResourceNode>();
            _nodeIx = new Dictionary<int, int>(256);
            Harvested = new Dictionary<int, HarvestedNode>();
            Fx = new List<FxRing>();
            Particles = new List<HitParticle>();
            Feathers = new List<Feather>();
            FallingTrees = new List<FallingTree>();
            Corpses = new List<Corpse>();
            RolledRocks = new List<RolledRock>();
            WindX = 1f;
            _oilEnsureCd = 1f;
            _rideFoot = new Vec2(0.4f, 0.4f);
            _rideBpId = "";
            AbsorbFx = new List<AbsorbFx>();
            TraderNextDay = 4f + SimDefs.Random01() * 4f;
            QuestNpcs = new List<QuestNpc>();
            QuestOfferCd = 25f + SimDefs.Random01() * 20f;
            Workers = new List<WorkerNpc>();
            _workerId = 1;
            Farmland = new Dictionary<long, FarmPlot>();
            _recruitCd = 12f;
            _tidyCd = 16f;
            Villagers = new List<VillagerNpc>();
            _villagerId = 1;
            RivalShelters = new List<RivalShelter>();
            _rivalId = 1;
            DiscoveredRivals = new HashSet<string>();
            _endgameCd = 3f;
            _rivalState = new Dictionary<string, RivalSaveState>();
            _rivalWarCd = 40f;
            _rivalAllyCd = 55f;
            FallenWorkers = new List<FallenWorker>();
            // The first regular raid falls between day 10 and 11, while the tutorial raid falls
            // between day 3 and 3.5, so the tutorial raid comes first.
            RaidNextDay = 10f + SimDefs.Random01() * 1f;
            TutorialRaidDay = 3f + SimDefs.Random01() * 0.5f;
            Difficulty = Difficulty.Normal;
            Hazards = new List<Hazard>();
            _tornadoCd = 90f;
            PlayerSlowMul = 1f;
            VisitedBiomes = new HashSet<BiomeType>();
            Weather = new WeatherState { Kind = WeatherKind.Clear, Intensity = 0f, Remaining = 0f };
            LastRainDayFloat = -999f;
            KillerName = "";
            ProcQueue = new List<ProcQueueItem>();
            _weatherNextDay = 1.3f + SimDefs.Random01() * 0.8f;
            _worldEventNextDay = 5f + SimDefs.Random01() * 3f;
            TradeLog = new List<TradeLogEntry>();
            ActionLog = new List<ActionLogEntry>();
            FloatTexts = new List<FloatText>();
            _nextFloatId = 1;
            _notifiedItems = new HashSet<string>();
            Plantings = new List<Planting>();
            _nextPlantId = 1;
            _treeBreedCd = 8f;
            Animals = new List<Animal>();
            Caught = new List<CaughtAnimal>();
            DiscoveredMats = new HashSet<string>();
            _animalBreedCd = 2f;
            _penCache = new List<PenRegion>();
            PenMarkers = new List<PenMarker>();
            _penMarkerVer = -2;
            _penMarkerId = 1;
            Drops = new List<Drop>();
            Projectiles = new List<Projectile>();
            _pendingHits = new List<PendingHit>();
            _pendingProcs = new List<PendingProc>();
            _nextNodeId = 1;
            Base = new BaseSystem();
            _toolDurCache = new Dictionary<string, float>();
            _navGrid = new MoverGrid();
            _resBlocked = new HashSet<int>();
            // Starting at -1 makes the first RebuildNav fill _resBlocked, unless NodeVersion
            // happens to be -1 as well.
            _resBlockedVer = -1;
            Time = new TimeOfDay();
            AnimalGraves = new List<AnimalGrave>();
            PlaceType = "workbench";
            PathStrokes = new List<PathStroke>();
            PathBrushR = 1.12f;
            EditHandle = -1;
            // The starting heading is a random angle in radians within one full turn (0 to 2π).
            _heading = SimDefs.Random01() * Mathf.PI * 2f;
            _recentGatherTypes = new List<ResourceNodeType>();
            _gatherLastD = float.PositiveInfinity;
            _unreachNodes = new Dictionary<int, long>();
            _unreachMonsters = new Dictionary<int, long>();
            _bubbleCat = "";
            _nextPackId = 1;
            CraftMsg = "";
            Notice = "";
            WarnNotice = "";
            _skills = new Dictionary<Character, SkillRuntime>();
            _lastTotalLevel = -1;
            // Summing an empty list of passive ids gives the baseline aura totals before any
            // passives are owned.
            _cachedAuras = PassiveTreeData.SumPassiveAuras(new string[0]);
            _netFence = new Dictionary<int, Building>();
            _snapBaseVer = -1;
            _snapInvSig = new List<string>();
            _rivalDay = -1f;
            DiscoveredCaves = new List<Int2>();
            _workerDay = -1f;
            _lightningCd = 8f;
            _penListVer = -1;
            _penList = new List<PenRegion>();
            _playerColor = 0x6C8FB0;
            _pickedThisFrame = new Dictionary<string, PickAgg>();
            _pickedKeys = new List<string>(8);
            _crfKeyBuf = new List<string>();
            _crfStores = new List<Building>();
            PlayerGraves = new List<PlayerGrave>();
            _nextGraveId = 1;
            _eqpVictims = new List<Monster>(8);
            _expPick = new List<WorkerNpc>(16);
            _emberX = new List<float>(32);
            _emberY = new List<float>(32);
            _fireExcl = new HashSet<Monster>();
            _fishSpot = new FishingSpot();
            _gatherTrees = new List<ResourceNode>();
            _gatherCands = new List<Int2>();
            _gatherExpired = new List<int>();
            _gatherRecentCounts = new int[4];
            _gatherExtras = new List<string>(4);
            _netWant = new Dictionary<string, int>();
            _netHave = new Dictionary<string, int>();
            _netKeys = new List<string>();
            _petPenScan = new List<PenScan>();
            _petFloodStack = new List<Int2>();
            _petFloodTiles = new List<Int2>();
            _petKeepMarkers = new List<PenMarker>();
            _petSpeciesCounts = new int[16];
            _aiSkillCdKeys = new List<string>(8);
            _rivCands = new List<RivalShelter>();
            _savHarvestExpired = new List<int>();
            _savSb = new System.Text.StringBuilder(256);
            _savById = new Dictionary<int, Monster>();
            _savNextMonsters = new List<Monster>();
            _sklLearned = new HashSet<string>();
            _sklSpecDict = new Dictionary<SkillClass, float>(5);
            _sklOwnedIdBuf = new List<string>();
            _sklFragPool = new List<SkillNodes.SkillFragmentMeta>();
            _sklOrbs = new List<string>(6);
            // This RNG is seeded from the system tick count XORed with a fixed constant, so its
            // sequence depends on when the Sim is created, not on worldSeed; the same applies to
            // _wsGlobalRng below.
            _wkRng = Rng.Mulberry((uint)(System.Environment.TickCount ^ unchecked((int)0x9E3779B9)));
            _wkIdle = new List<WorkerNpc>();
            _wkShops = new List<Building>();
            _wkLeave = new List<int>();
            _wkValidHomes = new HashSet<int>();
            TrailsEnabled = true;
            _trails = new TrailWear();
            _trailRebuildBuf = new List<PathStroke>(64);
            _waveBossActive = new List<BossSkill>(4);
            _wkClaimed = new HashSet<int>();
            _wkBuildSites = new List<Building>();
            _wkAvail = new List<WorkerNpc>();
            _wkAssignedBuild = new Dictionary<int, Building>();
            _wkCovered = new HashSet<Building>();
            _wkFarms = new List<Building>();
            _wsGlobalRng = Rng.Mulberry((uint)(System.Environment.TickCount ^ unchecked((int)0x9E3779B9)));
            // WorldSeed must be assigned before the hook lines below: HeightCheckSeed copies it,
            // and MoveBlockedImpl reads it on every call.
            WorldSeed = worldSeed;
            // 특수 생산물 산출 시 떠오르는 "+n" 표시(BaseSystem 이 호출).
            _onSpecProduced = (x, y, icon, n) => SpawnFloat(x, y, "+" + n, FloatKind.Buff, 0xFFD479, icon);
            // These delegates let code that only sees SimDefs ask this instance about blocking,
            // road tiles and navigation.
            SimDefs.MoveBlocked = MoveBlockedImpl;
            SimDefs.HeightCheckSeed = WorldSeed;
            SimDefs.RoadTileRef = RoadTileImpl;    // 길 타일 판정은 Base 소유
            SimDefs.NavCtxRef = new SimNavCtx(this);
        }

        /// <summary>타일 이동 차단 판정 — 건물(문은 BFS 시 통과), 그다음 물 바이옴과 탑승/수영 모드.</summary>
        private bool MoveBlockedImpl(int tx, int ty)
        {
            // Buildings are checked first, so a wall on a water tile blocks even ship travel. A
            // door tile counts as open only while SimDefs.BfsEnabled is set.
            if (Base.IsBlocked(tx, ty))
            {
                if (SimDefs.BfsEnabled && Base.DoorAt(tx, ty) != null) return false;    // 문은 BFS 이동이 통과
                return true;
            }
            // Once buildings are ruled out, the mode flags decide in order: ship mode blocks land,
            // land-riding blocks water, and otherwise water blocks unless swimming is allowed. For
            // example, a water tile in ship mode returns false and is passable.
            bool isW = SimDefs.CachedBiomeAt(WorldSeed, tx, ty) == BiomeType.Water;
            if (SimDefs.RideShipMode) return !isW;
            if (SimDefs.RideLandMode) return isW;
            return isW && !SimDefs.SwimAllowed;
        }

        /// <summary>길 타일 판정 훅 — Base 에 위임.</summary>
        private bool RoadTileImpl(int tx, int ty) => Base.IsRoadTile(tx, ty);

        // ---------------- 스킬 런타임 ----------------
        public T WithPlayer<T>(Character p, System.Func<T> fn)
        {
            // The previous _active is saved and restored in finally, so nested calls and
            // exceptions thrown by fn still leave the outer active player in place.
            Character saved = _active; _active = p;
            try { return fn(); }
            finally { _active = saved; }
        }

        public void WithPlayer(Character p, System.Action fn)
        {
            Character saved = _active; _active = p;
            try { fn(); }
            finally { _active = saved; }
        }

        /// <summary>
        /// Runtimes are created lazily and cached per Character reference, each with its own
        /// SimSkillCtx. Nothing here removes an entry, so a runtime stays in _skills for as long as
        /// its character does.
        /// </summary>
        public SkillRuntime SkillsFor(Character p)
        {
            if (!_skills.TryGetValue(p, out SkillRuntime sr))
            {
                sr = new SkillRuntime(new SimSkillCtx(this, p));
                _skills[p] = sr;
            }
            return sr;
        }

        /// <summary>현재 Player 의 스킬 런타임.</summary>
        public SkillRuntime Skills => SkillsFor(Player);

        private void RebuildNav()
        {
            // The resource-blocked tile set is rebuilt only when NodeVersion has changed since the
            // last rebuild. Tall grass nodes are left out, so they never block movement.
            if (_resBlockedVer != NodeVersion)
            {
                _resBlockedVer = NodeVersion;
                _resBlocked.Clear();
                // The key matches TileKey: a node at (10, -3) gives 4106 * 8192 + 4093 =
                // 33,640,445. Coordinates from -4096 to 4095 map to distinct keys, and the largest
                // key (67,108,863) fits in an int.
                for (int k = 0; k < Nodes.Count; k++) { var n = Nodes[k]; if (n.Type != ResourceNodeType.TallGrass) _resBlocked.Add((MathJs.RoundI(n.X) + 4096) * 8192 + (MathJs.RoundI(n.Y) + 4096)); }
            }
            // The mover grid is cleared and refilled on every call. A dead player is left out, but
            // monsters are inserted without any hp check.
            var g = _navGrid;
            g.Clear();
            if (!Player.Dead) g.Insert(Player);
            for (int i = 0; i < Monsters.Count; i++) g.Insert(Monsters[i]);
            for (int i = 0; i < Animals.Count; i++) g.Insert(Animals[i]);
            if (Trader != null) g.Insert(Trader);
            for (int i = 0; i < Workers.Count; i++) g.Insert(Workers[i]);
        }

        private static int TileKey(int x, int y) => (x + 4096) * 8192 + (y + 4096);

        // update(dt) — 시간/FX/입자/깃털/낙하 나무/시신/파편/경로/선택/피해숫자/투사체/보류 피해/드롭 + 하위 시스템
        public void Update(float dt)
        {
            // The order below matters: lifetimes and delayed effects run before RebuildNav, and
            // RebuildNav runs before the subsystems, so those subsystems see current positions.
            _tick++;
            Time.Update(dt);
            // 베이스 피격 표시 타이머
            if (BaseHurtT > 0f) { BaseHurtT = Mathf.Max(0f, BaseHurtT - dt); if (BaseHurtT == 0f) BaseHurtRef = null; }
            // 작업자 피격 경보 타이머
            if (WorkerAlertT > 0f) WorkerAlertT = Mathf.Max(0f, WorkerAlertT - dt);
            // 5초마다 베이스 기름 확보
            _oilEnsureCd -= dt;
            // The cooldown is reset to 5 rather than having 5 added, so one long frame triggers
            // EnsureBaseOil at most once.
            if (_oilEnsureCd <= 0f) { _oilEnsureCd = 5f; EnsureBaseOil(); }
            // 가동 중인 발전기/엔진 블록 연기 — 0.35초 간격
            _smokeCd -= dt;
            if (_smokeCd <= 0f)
            {
                _smokeCd = 0.35f;
                var bs = Base.Buildings;
                for (int bi = 0; bi < bs.Count; bi++)
                {
                    var b = bs[bi];
                    // A building smokes if it is a fueled generator or if its blueprint contains
                    // at least one voxel made of "engine". The break only leaves the voxel loop.
                    bool eng = b.Type == "generator" && Base.GenFueled;
                    if (!eng && b.BlueprintId != null) {
                        var bp = SkinRegistry.GetBlueprint(b.BlueprintId);
                        if (bp != null) for (int vi = 0; vi < bp.Voxels.Count; vi++) if (bp.Voxels[vi].Mat == "engine") { eng = true; break; }
                    }
                    if (eng) SpawnSmoke(b.Gx, b.Gy, 0.6f);
                }
            }
            float curDayF = Time.DayFloat;
            // _lastGrowDay is updated on every frame, even with no plantings, so growth never
            // catches up on time that passed while the list was empty. Max keeps a backward clock
            // jump from counting as negative growth.
            float growDayDt = Mathf.Max(0f, curDayF - _lastGrowDay); _lastGrowDay = curDayF;
            if (Plantings.Count > 0)
            {
                if (growDayDt > 0f)
                {
                    // A rate above 1 pulls maturity earlier and a rate below 1 pushes it later.
                    // For example, a multiplier of 1.5 over 0.2 elapsed days moves MatureDay 0.1
                    // days earlier.
                    float extra = (GrowthRateMul - 1f) * growDayDt;
                    if (extra != 0f) for (int gi = 0; gi < Plantings.Count; gi++) Plantings[gi].MatureDay -= extra;
                }
                // 성숙한 식재 → 나무 스폰
                for (int pi = Plantings.Count - 1; pi >= 0; pi--)
                {
                    // The loop runs backward so that RemoveAt does not skip the next planting. A
                    // fruit-tree planting spawns a fruit-bearing tree.
                    if (curDayF < Plantings[pi].MatureDay) continue;
                    var pl = Plantings[pi]; Plantings.RemoveAt(pi);
                    SpawnTree(pl.X, pl.Y, pl.Kind == PlantingKind.FruitTree);
                }
            }
            // Players[0] is the player whose facing is updated at the end of the frame.
            Character player = Players[0];

            // FX 수명
            for (int i = Fx.Count - 1; i >= 0; i--) { Fx[i].Age += dt; if (Fx[i].Age >= Fx[i].Life) Fx.RemoveAt(i); }
            for (int i = AbsorbFx.Count - 1; i >= 0; i--) { AbsorbFx[i].Age += dt; if (AbsorbFx[i].Age >= AbsorbFx[i].Life) AbsorbFx.RemoveAt(i); }
            // 타격 입자(포물선 비행 → 착지 시 튕김/굴림/정지)
            for (int i = Particles.Count - 1; i >= 0; i--)
            {
                var p = Particles[i];
                p.Age += dt;
                if (!p.Settled)
                {
                    // Gravity pulls particles down at 26 units/s² while they are airborne.
                    p.X += p.Vx * dt; p.Y += p.Vy * dt; p.Z += p.Vz * dt; p.Vz -= 26f * dt;
                    p.Rx += p.Vrx * dt; p.Ry += p.Vry * dt; p.Rz += p.Vrz * dt;
                    // On touching the ground, a fast fall bounces with 42% of its speed. A slow
                    // landing rolls instead, with rotation derived from horizontal speed, and
                    // settles for good once that speed drops below 0.06.
                    if (p.Z <= 0f)
                    {
                        p.Z = 0f;
                        if (p.Vz < -1.2f) { p.Vz = -p.Vz * 0.42f; p.Vx *= 0.72f; p.Vy *= 0.72f; p.Vrx *= 0.6f; p.Vry *= 0.6f; p.Vrz *= 0.6f; }
                        else
                        {
                            p.Vz = 0f; p.Vx *= (1f - 6f * dt); p.Vy *= (1f - 6f * dt);
                            // Rolling spin is taken from ground velocity, so a settled particle
                            // stops turning once its velocity is zeroed.
                            p.Vrx = p.Vy * 6f; p.Vrz = -p.Vx * 6f; p.Vry *= (1f - 4f * dt);
                            p.Rx += p.Vrx * dt; p.Ry += p.Vry * dt; p.Rz += p.Vrz * dt;
                            if (Mathf.Sqrt(p.Vx * p.Vx + p.Vy * p.Vy) < 0.06f) { p.Vx = p.Vy = p.Vrx = p.Vry = p.Vrz = 0f; p.Settled = true; }
                        }
                    }
                }
                // Particles are removed by age alone, whether or not they have settled.
                if (p.Age >= p.Life) Particles.RemoveAt(i);
            }
            // 깃털(옆으로 흔들리며 떨어짐)
            for (int i = Feathers.Count - 1; i >= 0; i--)
            {
                var f = Feathers[i];
                f.Age += dt; f.Sway += dt * 2.4f;
                // Smoke drifts sideways with a small wobble, and its vertical speed decays by
                // about 40% per second instead of being pulled down by gravity.
                if (f.Smoke) { f.X += (f.Vx + Mathf.Sin(f.Sway) * 0.12f) * dt; f.Y += f.Vy * dt; f.Z += f.Vz * dt; f.Vz *= Mathf.Max(0f, 1f - 0.4f * dt); f.Rot += f.Vr * dt; }
                else
                {
                    // Wind push on leaves grows with height and is capped at 1.5: at Z = 0.5 the
                    // factor is 0.4 + 0.3 = 0.7 times WindStr. Non-leaf feathers get no wind.
                    float sway = f.Leaf ? WindStr * Mathf.Min(1.5f, 0.4f + f.Z * 0.6f) : 0f;
                    f.X += (f.Vx + Mathf.Sin(f.Sway) * 0.3f + WindX * sway * 1.3f) * dt;          // 잎은 바람에 밀림
                    f.Y += (f.Vy + Mathf.Cos(f.Sway * 0.8f) * 0.2f + WindZ * sway * 1.3f) * dt;
                    f.Z += f.Vz * dt;
                    // Leaves fall gently with a sinusoidal flutter, and their descent speed is
                    // clamped at -2.
                    if (f.Leaf) { f.Vz -= 0.85f * dt; f.Vz += Mathf.Sin(f.Sway * 1.7f) * 0.7f * dt; f.Vz = Mathf.Max(f.Vz, -2f); }
                    else f.Vz -= 3f * dt;
                    if (f.Z < 0f) { f.Z = 0f; f.Vz = 0f; f.Vx *= 0.9f; f.Vy *= 0.9f; }
                    f.Rot += f.Vr * dt; f.Vr *= 0.99f;
                }
                if (f.Age >= f.Life) Feathers.RemoveAt(i);
            }

            // 쓰러지는 나무 — 넘어갈 때 잎 파티클
            for (int i = FallingTrees.Count - 1; i >= 0; i--)
            {
                var ft = FallingTrees[i];
                float before = ft.T;
                ft.T += dt;
                // Leaves spawn exactly once, in the frame that crosses 80% of the fall duration.
                // The tree itself stays in the list for 2.5 seconds after the fall ends.
                if (before < ft.Dur * 0.8f && ft.T >= ft.Dur * 0.8f) SpawnLeaves(ft.X, ft.Y, 6);
                if (ft.T >= ft.Dur + 2.5f) FallingTrees.RemoveAt(i);
            }
            // 몬스터 시신 진행(시간이 다 되면 파편)
            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                var c = Corpses[i];
                c.T += dt;
                // A corpse already shattered elsewhere is simply dropped; the others shatter once
                // their duration runs out.
                if (c.Shattered) Corpses.RemoveAt(i);
                else if (c.T >= c.Dur) { SpawnBodyShatter(c); Corpses.RemoveAt(i); }
            }
            // 굴러가는 돌 파편 수명
            for (int i = RolledRocks.Count - 1; i >= 0; i--)
            {
                var rr = RolledRocks[i];
                rr.T += dt;
                if (rr.T >= rr.Dur) RolledRocks.RemoveAt(i);
            }
            // 이동 경로 선 수명
            if (MovePath != null) { MovePath.Age += dt; if (MovePath.Age >= MovePath.Life) MovePath = null; }
            // 선택 표식 수명
            if (Sel != null) { Sel.Age += dt; if (Sel.Age >= Sel.Life) Sel = null; }
            // 피해숫자 수명
            for (int i = FloatTexts.Count - 1; i >= 0; i--) { FloatTexts[i].Age += dt; if (FloatTexts[i].Age >= FloatTexts[i].Life) FloatTexts.RemoveAt(i); }
            // 투사체 수명
            for (int i = Projectiles.Count - 1; i >= 0; i--) { Projectiles[i].Age += dt; if (Projectiles[i].Age >= Projectiles[i].Life) Projectiles.RemoveAt(i); }
            // 지연된 피해 — 대상이 살아 있으면 적용
            for (int i = _pendingHits.Count - 1; i >= 0; i--)
            {
                var ph = _pendingHits[i];
                ph.Delay -= dt;
                if (ph.Delay <= 0f)
                {
                    // IndexOf confirms the target is still in Monsters, because a removed monster
                    // could still have hp left. A target that has died or left the list causes the
                    // hit to be discarded rather than retried.
                    if (Monsters.IndexOf(ph.Target) >= 0 && ph.Target.Hp > 0f) ApplyMonsterDamage(ph.Target, ph.RawAtk, ph.Skill, ph.Fixed);
                    _pendingHits.RemoveAt(i);
                }
            }

            // 지연된 스킬 발동 — 대상 id 로 살아 있는 몬스터를 찾아 발동
            for (int i = _pendingProcs.Count - 1; i >= 0; i--)
            {
                var pp = _pendingProcs[i];
                pp.Delay -= dt;
                if (pp.Delay <= 0f)
                {
                    // The entry is removed before the proc fires. Anything ProcSkill appends goes
                    // past index i, and because the loop runs downward, those new entries wait
                    // until the next frame.
                    _pendingProcs.RemoveAt(i);
                    Monster pt = null;
                    // The target is found by Id and must have hp left; if none is found, the proc
                    // is dropped.
                    for (int k = 0; k < Monsters.Count; k++) { if (Monsters[k].Id == pp.TargetId && Monsters[k].Hp > 0f) { pt = Monsters[k]; break; } }
                    if (pt != null) Skills.ProcSkill(pp.Id, pt, pp.Pow, true);
                }
            }

            // 드롭 낙하·끌어당김·줍기 — 한 프레임에 주운 아이템은 종류별로 합쳐 표시
            _pickedThisFrame.Clear(); _pickedKeys.Clear();
            for (int i = Drops.Count - 1; i >= 0; i--)
            {
                Drop d = Drops[i];
                // An airborne drop falls under gravity of 14 and skips pickup for that frame; it
                // becomes Landed once Z reaches 0. A drop that is not Landed but already has Z at
                // or below 0 and Vz at or below 0 goes straight to pickup.
                if (!d.Landed) { if (d.Z > 0f || d.Vz > 0f) { d.Z += d.Vz * dt; d.Vz -= 14f * dt; d.X += d.Vx * dt; d.Y += d.Vy * dt; if (d.Z <= 0f) { d.Z = 0f; d.Vz = 0f; d.Vx = 0f; d.Vy = 0f; d.Landed = true; } continue; } }
                if (d.Discarded)
                {
                    d.Age = (d.Age ?? 0f) + dt;
                    // A discarded drop is deleted one full day after BornDay. During its first 5
                    // seconds of age it cannot be attracted.
                    if (d.BornDay.HasValue && (Time.DayFloat - d.BornDay.Value) >= 1f) { Drops.RemoveAt(i); continue; }
                    if (d.Age < 5f) continue;
                }
                Character near = NearestPlayerTo(d.X, d.Y);
                if (near.Dead) { if (d.Z > 0f) d.Z = Mathf.Max(0f, d.Z - 0.9f * dt); continue; }
                float dx = near.X - d.X, dy = near.Y - d.Y, dist2 = dx * dx + dy * dy;
                // 20.25 is 4.5 squared, so only drops within 4.5 units of the nearest player are
                // pulled in. Drops farther away sink back toward the ground.
                if (dist2 > 20.25f) { if (d.Z > 0f) d.Z = Mathf.Max(0f, d.Z - 0.9f * dt); continue; }
                UpdateCarryWeight(near);
                if (IsOverloaded(near)) { if (d.Z > 0f) d.Z = Mathf.Max(0f, d.Z - 0.9f * dt); if (near == LocalPlayer) WarnOverloaded(); continue; }   // 과적이면 줍기 거부
                float dist = Mathf.Sqrt(dist2);
                // The minimum distance keeps the dx / dist and dy / dist division below from
                // dividing by zero.
                if (dist == 0f) dist = 0.0001f;
                if (dist < 0.6f)
                {
                    int cnt; near.Inventory.TryGetValue(d.Item, out cnt); near.Inventory[d.Item] = cnt + 1;
                    // The position of the first pickup of each item kind is kept for the float
                    // text, and later pickups in the same frame only raise N.
                    if (_pickedThisFrame.TryGetValue(d.Item, out PickAgg pa)) { pa.N += 1; _pickedThisFrame[d.Item] = pa; }
                    else { _pickedThisFrame[d.Item] = new PickAgg { N = 1, X = d.X, Y = d.Y }; _pickedKeys.Add(d.Item); }
                    // The "new item" notice appears only for the local player, once per item id
                    // for the life of this Sim.
                    if (Settings.Current.ItemNotify && near == LocalPlayer && !_notifiedItems.Contains(d.Item)) { _notifiedItems.Add(d.Item); Notice = "새 아이템 획득: " + ItemNameKo.KoItemName(d.Item); }
                    // 채집 퀘스트는 주운 플레이어를 활성 플레이어로 두고 갱신
                    Character savedActive = _active; _active = near;
                    try { UpdateGatherQuest(d.Item, 1); }
                    finally { _active = savedActive; }
                    Drops.RemoveAt(i);
                    continue;
                }
                // Closer drops move faster, and the step is capped at the remaining distance so a
                // drop never overshoots the player.
                float spd = Mathf.Min((6f + (PICK_ATTRACT - dist) * 12f) * dt, dist);
                d.X += (dx / dist) * spd; d.Y += (dy / dist) * spd;
                // Attracted drops lift toward a height of 0.22 while they fly in.
                d.Z = Mathf.Min(0.22f, d.Z + 0.7f * dt);
            }
            // One float text is shown per item kind, in order of first pickup, instead of one per
            // drop.
            for (int i = 0; i < _pickedKeys.Count; i++) { string key = _pickedKeys[i]; PickAgg pa = _pickedThisFrame[key]; SpawnFloat(pa.X, pa.Y, "+" + pa.N + " " + ItemNameKo.KoItemName(key), FloatKind.Buff, 0xFFD479, null); }

            RebuildNav();
            UpdateHazards(dt);
            UpdateTornado(dt);
            // Each player's tick runs with that player as _active, and the previous value is
            // restored afterward.
            for (int pi = 0; pi < Players.Count; pi++)
            {
                Character savedActive = _active; _active = Players[pi];
                try { UpdatePlayerTick(dt); }
                finally { _active = savedActive; }
            }
            UpdateMonsters(dt);
            UpdateBuildingWeapons(dt);
            bool alive = false;
            for (int pi = 0; pi < Players.Count; pi++) if (!Players[pi].Dead) { alive = true; break; }
            // Production, base updates and drills pause while every player is dead, and all their
            // output goes to Players[0]'s inventory.
            if (alive) { var inv = Players[0].Inventory; TickProduction(dt); Base.Update(dt, inv, _onSpecProduced); UpdateDrills(dt, inv); }  // 생존 플레이어가 있을 때만 생산 진행
            UpdateAnimals(dt);
            UpdatePenMarkers();
            UpdateCaught(dt);
            UpdateTreeBreeding(dt);
            UpdateTrader(dt);
            UpdateQuests(dt);
            UpdateWorkers(dt);
            UpdateSurvivorRecruit(dt);
            TickHuntGiveUp(dt);
            UpdateExpedition(dt);
            UpdateVillagers(dt);
            UpdateRivalShelters(dt);
            CheckEndgame(dt);
            UpdateFruitTrees(dt);
            TickConstruction(dt);
            UpdateRaid(dt);
            UpdateWeather(dt);
            UpdateGroundWetness(dt);
            UpdateFire(dt);
            TickProc(dt);
            UpdateWorldEvents(dt);
            UpdateIslandArrival(dt);
            UpdateGraves(dt);
            UpdateDiscovery(dt);
            UpdateTrails(dt);

            // 방향: 조준 보류값 우선, 그다음 이동 델타
            if (_aimFacing != null) { player.Facing = _aimFacing.Value; _aimFacing = null; }
            else if (player.InMX == 0f && player.InMY == 0f && player.DodgeT <= 0f)
            {
                // 미세한 위치 차이로 방향이 요동치지 않도록 임계값 이상일 때만 갱신
                float dx = player.X - player.Px, dy = player.Y - player.Py;
                // 1e-7 is a squared distance, so movements shorter than about 0.0003 units leave
                // the facing unchanged.
                if (dx * dx + dy * dy > 1e-7f) player.Facing = Mathf.Atan2(dy, dx);
            }

            // The _gatheringTick and _fishingTick flags tell whether gathering or fishing ran this
            // frame; once one stops, the weapon it swapped in is put back.
            if (!_gatheringTick && _gatherSwapOrig != null) RestoreGatherWeapon();   // 채집 중단 시 원래 무기 복원
            if (!_fishingTick && _fishSwapOrig != null) RestoreFishWeapon();

            // 자원 노드 히트 플래시/셰이크 감소
            bool anyShaking = false;
            for (int i = 0; i < Nodes.Count; i++)
            {
                var n = Nodes[i];
                if (n.HitFlash > 0f) n.HitFlash -= dt;
                // AnyNodeShaking is true only if at least one node still has a positive Shake
                // after this frame's decrement.
                if (n.Shake > 0f) { n.Shake -= dt; if (n.Shake < 0f) n.Shake = 0f; else anyShaking = true; }
            }
            AnyNodeShaking = anyShaking;
        }
    }
}
