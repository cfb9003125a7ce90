/*
 * Simulates a settlement: bases that grow in tier and territory, placed buildings (including
 * path-based fences and roads), wires that carry power from fueled generators, farms, and a shared
 * Storage inventory. Every mutating call bumps Version, and the per-type tile-set caches rebuild
 * lazily only when Version differs from their stamp. Time advances only in Update, and BornAt,
 * SeededAt and HitAt stamps are read against it for creep growth, farm ripeness and damage timing.
 * Costs are taken from the caller's bag first and then from a store dictionary. Loaders rebuild
 * fresh records and must run before Update so that RecomputePower and EnsureMainBase see the
 * loaded lists.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;

#pragma warning disable 0414, 0219, 0162, 0168, 0067, 0108, 0618, 0660, 0661, 0265, 0252, 0253, 1591
// 초기 병기 포팅의 레거시 표현은 의미 변경 없이 경고만 줄입니다.
#nullable disable
namespace FenleZo.Sim {

    /// <summary>
    /// Owns all settlement state for one world; callers pass the player's bag dictionary into each
    /// call rather than the class holding it.
    /// </summary>
    public sealed class BaseSystem {
        // 거점 — parity_mirror.js의 makeBaseSystem을 그대로 옮긴 이관 도메인 코드입니다.

        public List<Base> Bases = new List<Base>();                      // 쌓이는 거점들
        public float TerritoryRadius = 4f;


        /// <summary>
        /// Holds buildings, construction sites, fences and roads alike. Removal is by reference,
        /// through IndexOf in DamageBuilding and RecoverBuilding.
        /// </summary>
        public List<Building> Buildings = new List<Building>();
        /// <summary>
        /// Each wire's Power is derived state, rewritten by every RecomputePower call.
        /// </summary>
        public List<Wire> Wires = new List<Wire>();
        /// <summary>
        /// Item id to count. The spend helpers remove a key once its count reaches zero, so a
        /// missing key means zero.
        /// </summary>
        public Dictionary<string, int> Storage = new Dictionary<string, int>();
        public List<TradeEntry> SellList = new List<TradeEntry>();
        public List<TradeEntry> BuyList = new List<TradeEntry>();

        /// <summary>
        /// Starts false, so loaded or placed wires carry no generator power until the first Update
        /// with a generator present flips it and recomputes.
        /// </summary>
        public bool GenFueled;                 // 발전기 연료가 남아 전원이 켜져 있는가
        /// <summary>
        /// Grows by 1/580 per generator per second. For example, two generators running 290 s add
        /// 2*290/580 = 1.0, which burns one crude_oil.
        /// </summary>
        public float GenFuelDebt;              // 발전기가 쌓은 원유 소비량(1 이상이면 원유 1개 태움)
        /// <summary>
        /// The caches below compare against this counter. Their initial stamps of -1 and -2 differ
        /// from the starting 0, so the first query always rebuilds.
        /// </summary>
        public int Version;                    // 건물·거점·전선 변경 카운터(캐시 무효화)
        /// <summary>
        /// Simulation clock in seconds, advanced only by Update.
        /// </summary>
        public float Time;
        public float HomeX;
        public float HomeY;
        public int? HomeBiome;

        /// <summary>
        /// Status text for the last action; each action overwrites it.
        /// </summary>
        public string Msg = "";
        /// <summary>
        /// Starts at 1 because id 0 belongs to the home fallback. LoadBases resets it to the
        /// highest loaded id plus one.
        /// </summary>
        int _nextBaseId = 1;
        /// <summary>
        /// Compared with the Euclidean distance from Hyp, so a spot exactly 0.7 away is allowed.
        /// </summary>
        public const float MIN_GAP = 0.7f;   // 너무 붙지 않게 최소 간격 (건물·거점 어디와도)
        /// <summary>
        /// Returned by Campfire and NearestBase when no bases exist. It is never added to Bases,
        /// and SetHome keeps its position and biome current.
        /// </summary>
        readonly Base _homeFallback = new Base { Id = 0, Name = "출발지" };
        /// <summary>
        /// Every path-sampling call overwrites this shared buffer, so each caller finishes reading
        /// it before the next sample.
        /// </summary>
        readonly List<Vec2> _pathSample = new List<Vec2>();             // FenceSamplePathInto 출력(이벤트 핫패스)
        readonly List<Int2> _lineTiles = new List<Int2>();               // FenceLineTilesInto 출력
        readonly Dictionary<string, int> _scaledCost = new Dictionary<string, int>();   // 울타리 리사이즈 비용(프레임 재할당 방지)
        /// <summary>
        /// Sources returns this very list, and the next call clears it; CreepBlobs copies the
        /// values out for that reason.
        /// </summary>
        readonly List<CreepSource> _sources = new List<CreepSource>();   // Sources() 버퍼 — 비는 즉시 clear()되므로 안전
        readonly Dictionary<int, Wire> _wmap = new Dictionary<int, Wire>();   // RecomputePower 타일→전선
        readonly List<Wire> _powerOpen = new List<Wire>();                // RecomputePower 플러드 큐
        /// <summary>
        /// Initial countdowns for Update: automation fires after 3 s, specialty production after 8
        /// s, and the farm check after 6 s; after that the farm check repeats every 2 s.
        /// </summary>
        float _autoCd = 3f;
        float _specCd = 8f;
        float _farmCd = 6f;

        /// <summary>
        /// Packs a tile into one int by offsetting both axes by 4096 and using base 8192. For
        /// example, (1,-2) gives 4097*8192 + 4094 = 33566718. The decode in FenceTiles inverts this
        /// for coordinates from -4096 to 4095.
        /// </summary>
        internal static int TKey(int tx, int ty) => (tx + 4096) * 8192 + (ty + 4096);

        /// <summary>이 거점에 필요한 자원이 stock+store에 충분한가 (생산 레시피 기준).</summary>
        internal static bool HaveCost(Dictionary<string, int> inv, Dictionary<string, int> store,
                                      Dictionary<string, int> cost) {
            // Each cost line must be covered by bag plus store combined, and a null store counts
            // as zero. An empty cost is always affordable.
            foreach (var kv in cost) {
                int h = (inv.TryGetValue(kv.Key, out var a) ? a : 0)
                        + (store != null && store.TryGetValue(kv.Key, out var b) ? b : 0);
                if (h < kv.Value) return false;
            }
            return true;
        }
        /// <summary>거점 비용 차감 — 소지품에서 먼저, 모자라면 창고.</summary>
        internal static void PayCost(Dictionary<string, int> inv, Dictionary<string, int> store,
                                     Dictionary<string, int> cost) {
            // Callers run HaveCost first, so the bag-then-store split covers the full amount. For
            // example, with wood 5 due, bag 3 and store 10, the bag key is removed and the store
            // keeps 7.
            foreach (var kv in cost) {
                int left = kv.Value;
                int have = inv.TryGetValue(kv.Key, out var a) ? a : 0;
                int d = Math.Min(have, left);
                // Empties remove the key so absent keys keep meaning zero.
                if (d > 0) { int after = have - d; if (after <= 0) inv.Remove(kv.Key); else inv[kv.Key] = after; left -= d; }
                if (left > 0 && store != null) {
                    // The remainder comes out of the store, and a result at or below zero removes
                    // the store key.
                    int sv = (store.TryGetValue(kv.Key, out var sb) ? sb : 0) - left;
                    if (sv <= 0) store.Remove(kv.Key); else store[kv.Key] = sv;
                }
            }
        }

        // 본진 선택/관리. Main 플래그 1개 불변.
        /// <summary>본진 거점 (없으면 첫 거점).</summary>
        public Base MainBase {
            // Returns the first base flagged Main, or Bases[0] when none is flagged, or null when
            // the list is empty, unlike Campfire, which falls back to home.
            get {
                for (int i = 0; i < Bases.Count; i++) if (Bases[i].Main) return Bases[i];
                return Bases.Count > 0 ? Bases[0] : null;
            }
        }
        /// <summary>id로 본진을 지정 — 그 외 전부 끔.</summary>
        public void SetMainBase(int id) {
            // An id matching no base leaves every flag false; EnsureMainBase is not called here.
            for (int i = 0; i < Bases.Count; i++) Bases[i].Main = (Bases[i].Id == id);
            Version++;
        }
        /// <summary>본진 보장: 0개면 아무것도, 1개면 그대로, 그 외엔 첫 본진(없으면 첫 거점)만 본진으로 재설정.</summary>
        public void EnsureMainBase() {
            // Example: with flags on the second and third bases the count is 2, so all flags are
            // cleared and only the second base is set again. This method does not bump Version.
            if (Bases.Count == 0) return;
            int count = 0; Base first = null;
            for (int i = 0; i < Bases.Count; i++) if (Bases[i].Main) { count++; if (first == null) first = Bases[i]; }
            if (count == 1) return;
            for (int i = 0; i < Bases.Count; i++) Bases[i].Main = false;
            (first ?? Bases[0]).Main = true;
        }
        // 창고 건물 조회.
        public bool HasStorage() {
            // Decides where Update's specialty output and AutoGive deposit: into Storage if any
            // storage building exists, otherwise into the bag.
            for (int i = 0; i < Buildings.Count; i++) if (Buildings[i].Type == "storage") return true;
            return false;
        }
        /// <summary>주어진 좌표에 가장 가까운 창고 건물. 없으면 null.</summary>
        public Building NearestStorage(float x, float y) {
            // Compares squared distances. On a tie the earlier building in the list wins, and with
            // no storage building the result is null.
            Building best = null; float bi = float.PositiveInfinity;
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; if (b.Type != "storage") continue;
                float d = (b.Gx - x) * (b.Gx - x) + (b.Gy - y) * (b.Gy - y);
                if (d < bi) { bi = d; best = b; }
            }
            return best;
        }

        // 출발지↔거점 성장.

        /// <summary>거점이 없으면 출발지(홈)를 폴백으로. 첫 거점 = 출발지 모닥불.</summary>
        public Base Campfire => Bases.Count > 0 ? Bases[0] : _homeFallback;
        /// <summary>가장 발전한 거점의 단계.</summary>
        public int MaxTier {
            // Starts at 1, so an empty base list still reports tier 1. Or1 treats a missing tier
            // as 1. CanPlace and CanPlaceWire compare each def's MinTier against this value.
            get {
                int m = 1;
                for (int i = 0; i < Bases.Count; i++) { int t = BaseDefs.Or1(Bases[i].Tier); if (t > m) m = t; }
                return m;
            }
        }
        /// <summary>
        /// A base with no biome maps to biome value 0. Update skips such bases, but CanUpgrade and
        /// Upgrade still look up the specialty.
        /// </summary>
        public Specialty SpecialtyOf(Base b) => Biomes.SPECIALTY[(BiomeType)b.Biome.GetValueOrDefault()];
        /// <summary>
        /// Tier 1 gives 15, tier 2 gives 22.5 and tier 3 gives 33.75; lower tiers are clamped to
        /// the tier-1 radius.
        /// </summary>
        float CampRadius(int tier = 1) => 15f * UnityEngine.Mathf.Pow(1.5f, Math.Max(0, tier - 1));   // 단계마다 영역 ×1.5
        /// <summary>출발지 배치 — 첫 거점도 같은 위치·생물군계로 맞춘다.</summary>
        public void SetHome(float x, float y, int biome) {
            // The home fallback and the first real base are moved together, so Campfire reports
            // the same spot whether or not bases exist.
            HomeX = x; HomeY = y; HomeBiome = biome;
            _homeFallback.X = x; _homeFallback.Y = y; _homeFallback.Biome = biome;
            // Resetting BornAt to Time makes the first base's creep replay its 1.2 s growth in
            // CreepBlobs.
            if (Bases.Count > 0) { var hb = Bases[0]; hb.X = x; hb.Y = y; hb.Biome = biome; hb.Tier = BaseDefs.Or1(hb.Tier); hb.BornAt = Time; }
            Version++;
        }
        public UpgradeCost GetUpgradeCost(Base b) {                // 다음 단계 필요품
            // The table index is tier minus 1, clamped to the last row. Tier 1 reads row 0, and
            // any tier past the table keeps reusing the final row.
            return BaseDefs.UPGRADE_COST[Math.Min(BaseDefs.UPGRADE_COST.Length - 1, BaseDefs.Or1(b.Tier) - 1)];
        }
        /// <summary>
        /// Always adds the Storage field, unlike HaveCost, whose store argument may be null.
        /// </summary>
        int Have(Dictionary<string, int> inv, string k) => (inv.TryGetValue(k, out var a) ? a : 0) + (Storage.TryGetValue(k, out var b) ? b : 0);
        public bool CanUpgrade(Base b, Dictionary<string, int> inv) {
            // Both the specialty item amount (Spec) and each Res line must be covered by bag plus
            // Storage.
            var u = GetUpgradeCost(b); if (u == null) return false;
            var sp = SpecialtyOf(b);
            if (Have(inv, sp.Key) < u.Spec) return false;
            foreach (var kv in u.Res) if (Have(inv, kv.Key) < kv.Value) return false;
            return true;
        }
        public bool Upgrade(Base b, Dictionary<string, int> inv) {
            // Upgrade rechecks affordability itself, so it is safe to call without a prior
            // CanUpgrade.
            var u = GetUpgradeCost(b); if (u == null || !CanUpgrade(b, inv)) return false;
            // Res lines are spent first and then the specialty item, each bag-first through Spend.
            foreach (var kv in u.Res) Spend(inv, kv.Key, kv.Value);
            var sp = SpecialtyOf(b); Spend(inv, sp.Key, u.Spec);
            // The new tier enlarges CampRadius, and the BornAt reset restarts the creep growth so
            // the wider area expands visibly.
            b.Tier = BaseDefs.Or1(b.Tier) + 1; b.BornAt = Time;   // 새 단계 → 영역이 조금씩 넓어지며 생성
            Msg = "거점 단계 " + b.Tier + "로 성장! (건축 영역 +50%)";
            Version++;
            return true;
        }
        /// <summary>
        /// Same split as PayCost but always against Storage. For example, with v 4, bag 1 and
        /// Storage 9, the bag key is removed and Storage keeps 6.
        /// </summary>
        void Spend(Dictionary<string, int> inv, string k, int v) {             // 가방 우선, 모자라면 창고에서
            int a = inv.TryGetValue(k, out var t) ? t : 0;                     // (비워지면 키 삭제)
            int d = Math.Min(a, v);
            if (d > 0) { int left = a - d; if (left <= 0) inv.Remove(k); else inv[k] = left; }
            int d2 = v - d;
            if (d2 > 0) { int sv = (Storage.TryGetValue(k, out var t2) ? t2 : 0) - d2; if (sv <= 0) Storage.Remove(k); else Storage[k] = sv; }
        }

        // 수작업 건축 + 공사(점진 건설).
        /// <summary>작업대 보유 여부 — 고급 레시피/건축 해금.</summary>
        public bool HasWorkbench() {
            // CanPlace uses this to gate defs that set NeedWorkbench.
            for (int i = 0; i < Buildings.Count; i++) if (Buildings[i].Type == "workbench") return true;
            return false;
        }
        /// <summary>시작 건물 2개 — 출발지 옆 작업대·공장.
        /// gx는 cx-1·cx+1의 정수 라운드(출력 int).</summary>
        public void SeedStarterBuildings(float cx, float cy) {
            // Example: cx 10.4 and cy 5.6 round to 10 and 6, giving the workbench at (9,5) and the
            // factory at (11,5).
            SeedStarter("workbench", MathJs.RoundI(cx) - 1, MathJs.RoundI(cy) - 1);
            SeedStarter("factory",   MathJs.RoundI(cx) + 1, MathJs.RoundI(cy) - 1);
            // Bumped once even if SeedStarter skipped both buildings.
            Version++;   // 단일 SeedStarter는 bump 안 함
        }
        /// <summary>기본 건물 1개 배치 — 비용 없이 완성형으로.
        /// 같은 종류·같은 칸·거점 칸은 거부. Starter=true → 회수 불가.</summary>
        void SeedStarter(string type, int gx, int gy) {
            // Skips if this type already exists anywhere, if any building rounds to the target
            // tile, or if any base rounds to it.
            for (int i = 0; i < Buildings.Count; i++) if (Buildings[i].Type == type) return;
            for (int i = 0; i < Buildings.Count; i++)
                if (MathJs.RoundI(Buildings[i].Gx) == gx && MathJs.RoundI(Buildings[i].Gy) == gy) return;
            for (int i = 0; i < Bases.Count; i++)
                if (MathJs.RoundI(Bases[i].X) == gx && MathJs.RoundI(Bases[i].Y) == gy) return;
            // The name falls back to the type string when there is no def or its name is empty.
            // Starter=true makes RecoverBuilding refuse it.
            var def = BaseDefs.Def(type);
            Buildings.Add(new Building {
                Type = type, Name = (def != null && !String.IsNullOrEmpty(def.Name)) ? def.Name : type,
                Gx = gx, Gy = gy, BornAt = Time, Starter = true,
            });
        }
        /// <summary>
        /// A tile blocks if a non-road building whose def is not a path fence rounds onto it and is
        /// not an open door, or if the cached fence set contains it.
        /// </summary>
        public bool IsBlocked(int tx, int ty) {                    // 플레이어가 이 타일로 걸을 수 없는가
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d != null && d.Road) continue;                 // 도로는 그 위를 걸을 수 있음
                // Fences with a path are skipped here because their anchor tile alone does not
                // describe their extent; IsFenceBlocking checks every sampled tile.
                if (b.Path != null && d != null && d.Fence) continue;   // 경로 울타리는 아래 IsFenceBlocking이 판정
                if (MathJs.RoundI(b.Gx) != tx || MathJs.RoundI(b.Gy) != ty) continue;
                if (d != null && d.Door && b.Open) continue;
                return true;
            }
            return IsFenceBlocking(tx, ty);   // 경로 울타리
        }
        /// <summary>울타리(경로형)가 이 타일을 덮는가.</summary>
        public bool FenceCoversTile(Building b, int tx, int ty) {
            // Path fences are sampled at density 2 and each sample is rounded to a tile.
            // Single-tile buildings match only their rounded anchor.
            if (b.Path != null && b.Path.Count > 0) {
                BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 2f);
                for (int s = 0; s < _pathSample.Count; s++)
                    if (MathJs.RoundI(_pathSample[s].X) == tx && MathJs.RoundI(_pathSample[s].Y) == ty) return true;
                return false;
            }
            return MathJs.RoundI(b.Gx) == tx && MathJs.RoundI(b.Gy) == ty;
        }
        /// <summary>
        /// Returns the first building in list order that has an Hp value and covers the tile. A
        /// building whose Hp is still null is not found.
        /// </summary>
        public Building FenceAt(int tx, int ty) {                  // 이 타일을 덮는, 내구도가 있는 건물
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i];
                if (b.Hp.HasValue && FenceCoversTile(b, tx, ty)) return b;
            }
            return null;
        }
        /// <summary>
        /// Uses the same packing as TKey, so FenceTiles can decode it.
        /// </summary>
        static int FenceKey(int tx, int ty) => (tx + 4096) * 8192 + (ty + 4096);
        // 타일 집합 캐시 — Version이 바뀔 때만 재구축.
        readonly HashSet<int> _fenceTileSet = new HashSet<int>();
        /// <summary>
        /// Each cache stamps the Version it was built at. Any mutation that bumps Version makes the
        /// next lookup rebuild.
        /// </summary>
        int _fenceTileVer = -1;
        readonly HashSet<int> _roadTileSet = new HashSet<int>();
        int _roadTileVer = -1;
        readonly HashSet<int> _allRoadSet = new HashSet<int>();
        int _allRoadVer = -2;
        readonly HashSet<int> _allDirtRoadSet = new HashSet<int>();
        int _allDirtRoadVer = -2;

        /// <summary>막고 있는 울타리 타일 집합 — 열린 문은 제외. Version 캐시.</summary>
        HashSet<int> BlockingFenceTiles() {
            // The cache is rebuilt only when Version moved. ToggleDoor bumps Version, so opening a
            // fence-type door drops its tiles from the set.
            if (_fenceTileVer == Version) return _fenceTileSet;
            _fenceTileVer = Version;
            var s = _fenceTileSet; s.Clear();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d == null || !d.Fence) continue;
                // Open doors are left out, so an opened gate in a fence line lets movement
                // through.
                if (d.Door && b.Open) continue;
                if (b.Path != null && b.Path.Count > 0) {
                    BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 2f);
                    for (int p = 0; p < _pathSample.Count; p++)
                        s.Add(FenceKey(MathJs.RoundI(_pathSample[p].X), MathJs.RoundI(_pathSample[p].Y)));
                } else s.Add(FenceKey(MathJs.RoundI(b.Gx), MathJs.RoundI(b.Gy)));
            }
            return s;
        }
        /// <summary>울타리가 덮는 타일 — 적이 타겟으로 삼을 수 있는 구역.</summary>
        public List<Int2> FenceTiles() {
            var outList = new List<Int2>();
            var set = BlockingFenceTiles();
            // Decodes each key back to x = k/8192 - 4096 and y = k%8192 - 4096.
            foreach (var k in set) outList.Add(new Int2(k / 8192 - 4096, k % 8192 - 4096));
            return outList;
        }
        /// <summary>이 좌표의 울타리가 실제로 막히는가 — 경로형 울타리는 선분을 타일로 샘플해 검사.</summary>
        public bool IsFenceBlocking(int tx, int ty) => BlockingFenceTiles().Contains(FenceKey(tx, ty));
        /// <summary>완공된 경로형 도로 타일 집합. Version 캐시.</summary>
        HashSet<int> BuiltRoadTiles() {
            // Contains only finished road paths: a Cprog below 1 means still under construction.
            // Roads without a path are ignored.
            if (_roadTileVer == Version) return _roadTileSet;
            _roadTileVer = Version;
            var s = _roadTileSet; s.Clear();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d == null || !d.Road) continue;
                if (b.Cprog != null && b.Cprog.Value < 1f) continue;
                if (b.Path == null || b.Path.Count == 0) continue;
                BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 2f);
                for (int p = 0; p < _pathSample.Count; p++)
                    s.Add(FenceKey(MathJs.RoundI(_pathSample[p].X), MathJs.RoundI(_pathSample[p].Y)));
            }
            return s;
        }
        public bool IsRoadTile(int tx, int ty) => BuiltRoadTiles().Contains(FenceKey(tx, ty));   // 도로(워킹) 타일
        /// <summary>모든 도로 타일(공사 중 포함, 샘플점 4모서리). Version 캐시.</summary>
        public HashSet<int> AllRoadTiles() {
            // Includes roads still under construction. Each sample at density 4 marks the floor
            // and ceiling tiles on both axes, so a sample at (3.4, 7.0) marks (3,7) and (4,7), and
            // the duplicate corners collapse in the set.
            if (_allRoadVer == Version) return _allRoadSet;
            _allRoadVer = Version;
            var s = _allRoadSet; s.Clear();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d == null || !d.Road) continue;
                if (b.Path == null || b.Path.Count == 0) continue;
                BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 4f);
                for (int p = 0; p < _pathSample.Count; p++) {
                    float fx = _pathSample[p].X; float fy = _pathSample[p].Y;
                    int x0 = UnityEngine.Mathf.FloorToInt(fx), y0 = UnityEngine.Mathf.FloorToInt(fy);
                    int x1 = UnityEngine.Mathf.CeilToInt(fx), y1 = UnityEngine.Mathf.CeilToInt(fy);
                    s.Add(FenceKey(x0, y0)); s.Add(FenceKey(x1, y0));
                    s.Add(FenceKey(x0, y1)); s.Add(FenceKey(x1, y1));
                }
            }
            return s;
        }
        public bool IsRoadAt(int tx, int ty) => AllRoadTiles().Contains(FenceKey(tx, ty));   // 타일이 이동 보너스를 주는 도로인가
        /// <summary>비포장(dirt) 도로 타일. Version 캐시.</summary>
        public HashSet<int> DirtRoadTiles() {
            // Same corner marking as AllRoadTiles, restricted to defs that are both Road and Dirt.
            if (_allDirtRoadVer == Version) return _allDirtRoadSet;
            _allDirtRoadVer = Version;
            var s = _allDirtRoadSet; s.Clear();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d == null || !d.Road || !d.Dirt) continue;
                if (b.Path == null || b.Path.Count == 0) continue;
                BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 4f);
                for (int p = 0; p < _pathSample.Count; p++) {
                    float fx = _pathSample[p].X; float fy = _pathSample[p].Y;
                    int x0 = UnityEngine.Mathf.FloorToInt(fx), y0 = UnityEngine.Mathf.FloorToInt(fy);
                    int x1 = UnityEngine.Mathf.CeilToInt(fx), y1 = UnityEngine.Mathf.CeilToInt(fy);
                    s.Add(FenceKey(x0, y0)); s.Add(FenceKey(x1, y0));
                    s.Add(FenceKey(x0, y1)); s.Add(FenceKey(x1, y1));
                }
            }
            return s;
        }
        /// <summary>이 타일이 비포장 도로인가.</summary>
        public bool IsDirtRoadAt(int tx, int ty) => DirtRoadTiles().Contains(FenceKey(tx, ty));
        /// <summary>도로 타일을 중복 없는 격자 좌표 목록으로(샘플점 4모서리). 캐시 없이 매번 재구축.</summary>
        public List<Int2> RoadTileList() {
            // Builds a fresh list on every call. Tiles appear in the order they are first met
            // across buildings and samples.
            var outList = new List<Int2>();
            var seen = new HashSet<int>();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d == null || !d.Road) continue;
                if (b.Path == null || b.Path.Count == 0) continue;
                BaseDefs.FenceSamplePathInto(_pathSample, b.Type, b.Path, 4f);
                for (int p = 0; p < _pathSample.Count; p++) {
                    float fx = _pathSample[p].X; float fy = _pathSample[p].Y;
                    int x0 = UnityEngine.Mathf.FloorToInt(fx), y0 = UnityEngine.Mathf.FloorToInt(fy);
                    int x1 = UnityEngine.Mathf.CeilToInt(fx), y1 = UnityEngine.Mathf.CeilToInt(fy);
                    AddRoadTile(outList, seen, x0, y0);
                    AddRoadTile(outList, seen, x1, y0);
                    AddRoadTile(outList, seen, x0, y1);
                    AddRoadTile(outList, seen, x1, y1);
                }
            }
            return outList;
        }
        static void AddRoadTile(List<Int2> outList, HashSet<int> seen, int tx, int ty) {
            // HashSet.Add returns false for a tile already seen, which keeps the list free of
            // duplicates.
            if (seen.Add(FenceKey(tx, ty))) outList.Add(new Int2(tx, ty));
        }
        /// <summary>건물 본체 풋프린트 목록 — 도로·울타리·문·농지 제외.</summary>
        public List<Footprint> SolidFootprints() {
            // A building without its own Footprint gets a default half-extent of 0.5.
            var outList = new List<Footprint>();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if ((d != null && (d.Road || d.Fence || d.Door)) || b.Type == "farm") continue;   // 도로·울타리·문·두둑
                outList.Add(new Footprint { Gx = b.Gx, Gy = b.Gy, Fp = (b.Footprint != null) ? b.Footprint.Value : 0.5f });
            }
            return outList;
        }
        /// <summary>이동-게이트용 정밀 입장 테스트 — 건물별 풋프린트 범위 안이면 막힘.</summary>
        public bool IsSolidBlocked(int tx, int ty) {
            // The footprint is an inclusive square half-extent around the building's center. For
            // example, with Gx 5.2 and fp 0.5, tx 5 is blocked (0.2 away) while tx 6 is not (0.8
            // away).
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d != null && (d.Road || d.Fence || d.Door)) continue;
                if (b.Path != null && d != null && d.Fence) continue;
                if ((d != null && d.Fence) || (d != null && d.Door) || b.Type == "farm") continue;   // 울타리·문·두둑은 타일 판정이 소유, 풋프린트는 건물 본체 전용
                float fp = (b.Footprint != null) ? b.Footprint.Value : 0.5f;
                if (UnityEngine.Mathf.Abs(b.Gx - tx) <= fp && UnityEngine.Mathf.Abs(b.Gy - ty) <= fp) return true;
            }
            return false;
        }
        /// <summary>이동-게이트 장애물 — 울타리, 그다음 닫힌 문.</summary>
        public bool IsBarrierBlocking(int tx, int ty) {
            // Fence tiles come from the cached set. Doors are then matched by rounded anchor and
            // block only while closed.
            if (IsFenceBlocking(tx, ty)) return true;
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d != null && d.Door && MathJs.RoundI(b.Gx) == tx && MathJs.RoundI(b.Gy) == ty && !b.Open) return true;
            }
            return false;
        }
        /// <summary>이 칸에 문이 있나.</summary>
        public Building DoorAt(int tx, int ty) {
            // Returns the first door in list order whose rounded anchor is this tile, whether open
            // or closed.
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d != null && d.Door && MathJs.RoundI(b.Gx) == tx && MathJs.RoundI(b.Gy) == ty) return b;
            }
            return null;
        }
        /// <summary>문 열기/닫기 — Open 플래그 뒤집기.</summary>
        public void ToggleDoor(Building bd) {
            // Ignores non-door buildings. The Version bump invalidates the cached fence set so the
            // door's passability updates.
            var d = BaseDefs.Def(bd.Type);
            if (d == null || !d.Door) return;
            bd.Open = !bd.Open;
            Version++;
        }
        public bool DamageBuilding(Building bd, float dmg) {        // 건물이 공격 받음 — 무너지면 true
            // Hp is created on first hit: the def's Hp if set, else blueprint durability with a
            // floor of 40 (60 if the blueprint is not found), else 40.
            if (bd.Hp == null) {
                var d = BaseDefs.Def(bd.Type);
                float mh;
                if (d != null && d.Hp != null) mh = d.Hp.Value;
                else if (!String.IsNullOrEmpty(bd.BlueprintId)) {
                    var bp = SkinRegistry.GetBlueprint(bd.BlueprintId);
                    mh = bp != null ? Math.Max(40, BlueprintStats.BuildingDurabilityOf(bp)) : 60f;
                } else mh = 40f;
                bd.MaxHp = mh; bd.Hp = mh;
            }
            // Records the hit time on the building.
            bd.HitAt = Time;
            bd.Hp = bd.Hp.Value - dmg;
            // At zero or below the building is removed. Power is re-flooded only when it was a
            // generator or consumer, since other types do not affect wires.
            if (bd.Hp.Value <= 0f) {                             // 무너짐 — 목록에서 제거
                int ix = Buildings.IndexOf(bd);
                if (ix >= 0) Buildings.RemoveAt(ix);
                var def2 = BaseDefs.Def(bd.Type);
                if (def2 != null && (def2.Power != 0 || def2.Consumer)) RecomputePower();
                Version++;
                return true;
            }
            // Even a non-lethal hit bumps Version, which forces every tile cache to rebuild on its
            // next query.
            Version++;
            return false;
        }
        /// <summary>
        /// Compares squared distances; ties keep the earlier base.
        /// </summary>
        public Base NearestBase(float x, float y) {                // (x,y)에 가장 가까운 거점
            if (Bases.Count == 0) return _homeFallback;            // 거점이 없어도 출발지로 갈 곳 있음
            Base best = Bases[0]; float bi = float.PositiveInfinity;
            for (int i = 0; i < Bases.Count; i++) {
                var b = Bases[i];
                float d = (b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y);
                if (d < bi) { bi = d; best = b; }
            }
            return best;
        }
        public bool DamageBase(Base b, float dmg) {                 // 거점이 공격 받음 — 무너지면 true
            // Bases get 220 hit points on their first hit.
            if (b.Hp == null) { b.MaxHp = 220f; b.Hp = 220f; }
            b.Hp = b.Hp.Value - dmg;
            if (b.Hp.Value <= 0f) {                              // 무너짐 — 목록에서 제거
                int ix = Bases.IndexOf(b);
                if (ix >= 0) Bases.RemoveAt(ix);
                // Removing the main base would leave no flag, so EnsureMainBase promotes another.
                EnsureMainBase();
                Version++;
                return true;
            }
            Version++;
            return false;
        }
        // 적의 공성 대상 — 반경 안에서 가장 가까운 건물 또는 거점
        public SiegeTarget? NearestSiegeTarget(float x, float y, float radius) {
            // Only targets strictly within the radius qualify. Bases are scanned after buildings,
            // so a base wins only when strictly closer, and the result is null when nothing is in
            // range.
            SiegeTarget? st = null;
            float bestD = radius * radius;
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i];
                float d = (b.Gx - x) * (b.Gx - x) + (b.Gy - y) * (b.Gy - y);
                if (d < bestD) { bestD = d; st = new SiegeTarget { X = b.Gx, Y = b.Gy, Building = b }; }
            }
            for (int i = 0; i < Bases.Count; i++) {
                var s = Bases[i];
                float d = (s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y);
                if (d < bestD) { bestD = d; st = new SiegeTarget { X = s.X, Y = s.Y, Base = s }; }
            }
            return st;
        }
        /// <summary>
        /// Measures to the home fallback when no bases exist.
        /// </summary>
        public float DistToBase(float x, float y) {              // 가장 가까운 거점까지 거리
            var b = NearestBase(x, y);
            return BaseDefs.Hyp(b.X - x, b.Y - y);
        }
        /// <summary>
        /// Bases spread creep at CampRadius and other buildings at 10. A null BornAt becomes -1.2,
        /// so (0 - -1.2)/1.2 = 1 and growth counts as finished from Time 0.
        /// </summary>
        List<CreepSource> Sources() {                            // 오염 근원들(거점 + 점유 건물)
            var outList = _sources;
            outList.Clear();
            foreach (var b in Bases) {
                outList.Add(new CreepSource { X = b.X, Y = b.Y, R = CampRadius(b.Tier ?? 1), BornAt = b.BornAt ?? -1.2f });
            }
            foreach (var b in Buildings) {
                var d = BaseDefs.Def(b.Type);
                if (d != null && (d.Fence || d.Road)) continue;   // 울타리·도로는 오염 근원 아님
                outList.Add(new CreepSource { X = b.Gx, Y = b.Gy, R = 10f, BornAt = b.BornAt ?? -1.2f });
            }
            return outList;
        }
        // 건축 가능 영역 = 거점 원 + 지어진 건물 주변.
        public bool InTerritory(float x, float y) {
            // Inside any base's circle (boundary included) or within 10 units of any building
            // other than fences and roads. Wires live in a separate list and add no territory.
            foreach (var b in Bases) {
                float r = CampRadius(b.Tier ?? 1);
                if ((x - b.X) * (x - b.X) + (y - b.Y) * (y - b.Y) <= r * r) return true;
            }
            foreach (var b in Buildings) {
                var d = BaseDefs.Def(b.Type);
                if (d != null && (d.Fence || d.Road)) continue;
                if ((x - b.Gx) * (x - b.Gx) + (y - b.Gy) * (y - b.Gy) <= 100f) return true;   // 건물 주변 10m
            }
            return false;
        }
        // 오염 시각화용: 근원별 위치·반경·성장도(0~1).
        public List<CreepBlob> CreepBlobs() {
            // Values are copied into new blobs because the Sources buffer is cleared on the next
            // call. Grow is (Time - BornAt)/1.2 clamped to 0..1, so BornAt 10 at Time 10.6 gives
            // 0.5.
            var sources = Sources();
            var outList = new List<CreepBlob>(sources.Count);
            for (int i = 0; i < sources.Count; i++)
                outList.Add(new CreepBlob {
                    X = sources[i].X, Y = sources[i].Y, R = sources[i].R,
                    Grow = Math.Max(0f, Math.Min(1f, (Time - sources[i].BornAt) / 1.2f)),
                });
            return outList;
        }
        public bool CreepGrowing {                 // 오염이 아직 퍼지는 중인가
            get {
                var s = Sources();
                // True while any source is younger than the 1.2 s growth window.
                for (int i = 0; i < s.Count; i++) if (Time - s[i].BornAt < 1.2f) return true;
                return false;
            }
        }

        /// <summary>
        /// The name is cut to 16 UTF-16 chars, and a null or empty name keeps the old one. Version
        /// is bumped whenever the id matches, even if the name is unchanged.
        /// </summary>
        public void RenameBase(int id, string name) {                    // 거점 이름 바꾸기(16자로 자름)
            Base found = null;
            for (int i = 0; i < Bases.Count; i++) if (Bases[i].Id == id) { found = Bases[i]; break; }
            if (found != null) {
                string cut = (name != null && name.Length > 16) ? name.Substring(0, 16) : name;
                found.Name = !String.IsNullOrEmpty(cut) ? cut : found.Name;
                Version++;
            }
        }
        /// <summary>
        /// Builds fresh Building records from the saved ones, copying only the listed fields, and
        /// maps the saved type "wall" to "fence_wood".
        /// </summary>
        public void LoadBuildings(List<Building> buildings) {            // 저장→이어하기
            if (buildings == null) return;
            var outList = new List<Building>(buildings.Count);
            for (int i = 0; i < buildings.Count; i++) {
                var b = buildings[i]; if (b == null || b.Type == null) continue;
                string t = b.Type == "wall" ? "fence_wood" : b.Type;
                var d = BaseDefs.Def(t);
                var rec = new Building {
                    Type = t,
                    Name = (d != null && !String.IsNullOrEmpty(d.Name)) ? d.Name : (!String.IsNullOrEmpty(b.Name) ? b.Name : t),
                    Gx = b.Gx, Gy = b.Gy, Seed = b.Seed, Hmul = b.Hmul, Tmul = b.Tmul,
                    SeededAt = String.IsNullOrEmpty(b.Seed) ? null : 0f,
                };
                if (b.Starter) rec.Starter = true;
                if (b.Capacity != null) rec.Capacity = b.Capacity;
                var p = b.Path;
                if (p != null && p.Count > 0) {
                    rec.Path = new List<Vec2>(p.Count);
                    for (int k = 0; k < p.Count; k++) rec.Path.Add(new Vec2(p[k].X, p[k].Y));
                }
                // Only defs with a nonzero Hp restore health. Path fences keep their saved MaxHp
                // because segments added it up; other buildings clamp to the def value.
                if (d != null && d.Hp != null && d.Hp.Value != 0f) {
                    if (rec.Path != null) {                             // 경로 울타리는 저장된 최대 내구 유지
                        rec.MaxHp = b.MaxHp ?? d.Hp.Value;
                        rec.Hp = b.Hp != null ? UnityEngine.Mathf.Min(b.Hp.Value, rec.MaxHp.Value) : rec.MaxHp.Value;
                    } else {
                        rec.Hp = b.Hp != null ? UnityEngine.Mathf.Min(b.Hp.Value, d.Hp.Value) : d.Hp.Value;
                        rec.MaxHp = d.Hp.Value;
                    }
                }
                if (d != null && d.Door && b.Open) rec.Open = true;
                // Only an explicit false is kept, since a null LampOn already counts as on.
                if (d != null && d.Consumer && b.LampOn != null && !b.LampOn.Value) rec.LampOn = false;
                var jl = b.Jobs;
                if (jl != null && jl.Count > 0) {
                    rec.Jobs = new List<CraftJob>(jl.Count);
                    for (int k = 0; k < jl.Count; k++) rec.Jobs.Add(new CraftJob(jl[k].Recipe, jl[k].T, jl[k].Ttot));
                }
                if (b.ProcJobs != null && b.ProcJobs.Count > 0) {
                    rec.ProcJobs = new List<ProcJob>(b.ProcJobs.Count);
                    for (int k = 0; k < b.ProcJobs.Count; k++)
                        rec.ProcJobs.Add(new ProcJob(b.ProcJobs[k].Out, b.ProcJobs[k].N, b.ProcJobs[k].Name, b.ProcJobs[k].T, b.ProcJobs[k].Ttot));
                }
                if (b.Output != null) rec.Output = new Dictionary<string, int>(b.Output);
                if (!String.IsNullOrEmpty(b.BlueprintId)) { rec.BlueprintId = b.BlueprintId; rec.Facing = b.Facing; }
                if (b.Footprint != null) rec.Footprint = b.Footprint;
                // Finished buildings drop Cprog. Unfinished ones keep their progress, with Ctot
                // defaulting to 8.
                if (b.Cprog != null && b.Cprog.Value < 1f) { rec.Cprog = b.Cprog; rec.Ctot = b.Ctot ?? 8f; }   // 공사 중이면 진행도 유지
                outList.Add(rec);
            }
            // The list is replaced as a whole, then power is re-flooded for the new generators and
            // consumers.
            Buildings = outList;
            RecomputePower();
            Version++;
        }

        /// <summary>
        /// A null or empty list leaves the current bases untouched.
        /// </summary>
        public void LoadBases(List<Base> bases) {                        // 저장→이어하기 — 모든 거점
            if (bases == null || bases.Count == 0) return;
            var outList = new List<Base>(bases.Count);
            for (int i = 0; i < bases.Count; i++) {
                var b = bases[i];
                var rec = new Base {
                    Id = b.Id, Name = b.Name, X = b.X, Y = b.Y,
                    Tier = BaseDefs.Or1(b.Tier), Biome = b.Biome, Main = b.Main,   // tier 누락 = 1
                    Hp = b.Hp, MaxHp = b.MaxHp, BornAt = b.BornAt, Lit = b.Lit,
                };
                if (b.Jobs != null && b.Jobs.Count > 0) {
                    rec.Jobs = new List<CraftJob>(b.Jobs.Count);
                    for (int k = 0; k < b.Jobs.Count; k++) rec.Jobs.Add(new CraftJob(b.Jobs[k].Recipe, b.Jobs[k].T, b.Jobs[k].Ttot));
                }
                if (b.Output != null) rec.Output = new Dictionary<string, int>(b.Output);
                outList.Add(rec);
            }
            Bases = outList;
            // Continues ids after the largest loaded id so new bases never reuse one.
            int maxId = int.MinValue;
            for (int i = 0; i < Bases.Count; i++) if (Bases[i].Id > maxId) maxId = Bases[i].Id;
            _nextBaseId = maxId + 1;
            // Repairs saves with zero or several Main flags.
            EnsureMainBase();
            Version++;
        }
        /// <summary>
        /// 매 틱 — 발전기 연료(원유) 소비, 자동 가공(3s), 거점 특산품 자동 생산(8s),
        /// 익은 농지 작물 출력(2s). onSpec은 생산 위치·아이콘·개수를 알리는 콜백.
        /// </summary>
        public void Update(float dt, Dictionary<string, int> inv, Action<float, float, string, int> onSpec = null) {
            // Advances the clock, handles generator fuel, then runs the three cooldown jobs.
            Time += dt;
            int gensN = 0;
            // Counts every building whose def has nonzero Power, whatever its construction state.
            for (int i = 0; i < Buildings.Count; i++) { var d = BaseDefs.Def(Buildings[i].Type); if (d != null && d.Power != 0) gensN++; }
            if (gensN > 0) {   // 발전기 수만큼 연료 소비. 원유가 남아야만 켜짐
                GenFuelDebt += gensN * dt / 580f;
                while (GenFuelDebt >= 1f && BurnOil(inv)) GenFuelDebt -= 1f;
                // Power stays on while debt is below 1 or oil remains. Once debt reaches 1 with no
                // oil, on becomes false and the next recompute removes generator sources.
                bool on = !(GenFuelDebt >= 1f) || Count(inv, "crude_oil") >= 1 || Count(Storage, "crude_oil") >= 1;
                // The flood runs only when the fueled state changes, not on every tick.
                if (on != GenFueled) { GenFueled = on; RecomputePower(); }
            } else if (GenFuelDebt != 0f) GenFuelDebt = 0f;
            _autoCd -= dt;
            // The cooldown resets to a fixed value, so leftover time is discarded and a long dt
            // still triggers only once.
            if (_autoCd <= 0f) { _autoCd = 3f; Automate(inv); }
            _specCd -= dt;
            if (_specCd <= 0f) {   // 특산 자동생산
                _specCd = 8f;
                var sinv = HasStorage() ? Storage : inv;
                for (int i = 0; i < Bases.Count; i++) {
                    var b = Bases[i];
                    if (b.Biome == null) continue;
                    var sp = SpecialtyOf(b);
                    int tier = BaseDefs.Or1(b.Tier);
                    // Each base with a biome adds its tier in specialty items, so a tier-3 base
                    // yields 3 every 8 s.
                    sinv[sp.Key] = Count(sinv, sp.Key) + tier;
                    if (onSpec != null) onSpec(b.X, b.Y, sp.Icon, tier);
                }
            }
            _farmCd -= dt;
            // Only planted farms with a known crop and elapsed GrowSecs are considered. A null
            // SeededAt counts as 0.
            if (_farmCd <= 0f) {   // 익은 작물 자동 생산(출력이 없을 때만 채움)
                _farmCd = 2f;
                for (int i = 0; i < Buildings.Count; i++) {
                    var b = Buildings[i];
                    if (b.Type != "farm" || String.IsNullOrEmpty(b.Seed)) continue;
                    if (!Crops.CROPS.TryGetValue(b.Seed, out var crop)) continue;
                    if (Time - b.SeededAt.GetValueOrDefault() < crop.GrowSecs) continue;
                    var item = Crops.CropItem(crop.Id);
                    // Output is refilled to 4 only when that item has run out, so an unharvested
                    // farm never holds more than 4.
                    if (b.Output == null || Count(b.Output, item) <= 0) {
                        b.Output = new Dictionary<string, int> { { item, 4 } };
                        if (onSpec != null) onSpec(b.Gx, b.Gy, crop.Icon, 4);
                        Version++;
                    }
                }
            }
        }
        /// <summary>발전기 연료 1 소비 — 가방, 없으면 창고의 원유 차감. 둘 다 없으면 false.</summary>
        bool BurnOil(Dictionary<string, int> inv) {
            // Draws from the bag first, then from Storage, removing the key when it empties.
            if (Count(inv, "crude_oil") >= 1) { int left = inv["crude_oil"] - 1; if (left <= 0) inv.Remove("crude_oil"); else inv["crude_oil"] = left; return true; }
            if (Count(Storage, "crude_oil") >= 1) { int left = Storage["crude_oil"] - 1; if (left <= 0) Storage.Remove("crude_oil"); else Storage["crude_oil"] = left; return true; }
            return false;
        }
        /// <summary>
        /// Missing keys read as 0, and the dictionary is never modified.
        /// </summary>
        static int Count(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;   // 없으면 0

        // 농지 — 심으면 시간이 지나 자동 생산, 수확 시 가방으로
        /// <summary>농지 성장 진행도 0~1.</summary>
        public float FarmProgress(Building b) {
            // Returns 0 for an empty or unknown seed. For example, GrowSecs 60, seeded at 100, at
            // Time 130 gives 0.5.
            if (String.IsNullOrEmpty(b.Seed)) return 0f;
            if (!Crops.CROPS.TryGetValue(b.Seed, out var crop)) return 0f;
            return UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(1f, (Time - b.SeededAt.GetValueOrDefault()) / crop.GrowSecs));
        }
        /// <summary>농지 심기 — 성공 시 Version++.</summary>
        public bool PlantSeed(Building b, string cropId) {
            // Refuses non-farms, farms already planted, and crop ids missing from CROPS.
            if (b.Type != "farm" || !String.IsNullOrEmpty(b.Seed) || cropId == null || !Crops.CROPS.ContainsKey(cropId)) return false;
            b.Seed = cropId;
            b.SeededAt = Time;
            Version++;
            return true;
        }
        /// <summary>출력 묶음 중 하나라도 개수 > 0이면 수확 가능.</summary>
        public bool FarmReady(Building b) {
            // Depends only on Output, which Update fills once a crop ripens.
            if (b.Type != "farm" || b.Output == null) return false;
            foreach (var kv in b.Output) { if (kv.Value > 0) return true; }
            return false;
        }
        /// <summary>수확 — 출력을 가방에 넣고 씨앗·출력 초기화 + Version++. 결과(아이템/개수) 반환.</summary>
        public HarvestResult? HarvestFarm(Building b, Dictionary<string, int> inv) {
            // Every positive Output entry goes into the bag, and item ends up as the last such
            // key. With no output but a known crop the harvest still yields 1; an unknown crop
            // with no output yields 0 and still clears the farm.
            if (b.Type != "farm" || String.IsNullOrEmpty(b.Seed)) return null;
            Crops.CROPS.TryGetValue(b.Seed, out var crop);
            var item = (crop != null) ? Crops.CropItem(crop.Id) : "food_crop";
            int got = 0;
            if (b.Output != null) {
                foreach (var kv in b.Output) {
                    if (kv.Value <= 0) continue;
                    item = kv.Key; got += kv.Value;
                    inv[kv.Key] = Count(inv, kv.Key) + kv.Value;
                }
            }
            if (got == 0 && crop != null) { got = 1; inv[item] = Count(inv, item) + 1; }
            // Clearing seed, time and output returns the farm to the empty state that PlantSeed
            // accepts.
            b.Seed = null; b.SeededAt = null; b.Output = null;
            Version++;
            return new HarvestResult { Item = item, N = got };
        }

        /// <summary>
        /// Any building of the type counts, including one still under construction.
        /// </summary>
        bool Has(string type) {                       // 이미 그 건물을 가졌는가
            for (int i = 0; i < Buildings.Count; i++) if (Buildings[i].Type == type) return true;
            return false;
        }
        /// <summary>
        /// Checks run in order: a def exists, the spot is at least MIN_GAP from every building and
        /// base, the tier is unlocked, a workbench exists if needed, the territory rule holds, and
        /// bag plus store cover the cost.
        /// </summary>
        public bool CanPlace(float gx, float gy, Dictionary<string, int> inv, string type = "fence_wood", Dictionary<string, int> store = null) {
            var d = BaseDefs.Def(type); if (d == null) return false;
            for (int i = 0; i < Buildings.Count; i++) if (BaseDefs.Hyp(Buildings[i].Gx - gx, Buildings[i].Gy - gy) < MIN_GAP) return false;   // 건물끼리 최소 간격
            for (int i = 0; i < Bases.Count; i++) if (BaseDefs.Hyp(Bases[i].X - gx, Bases[i].Y - gy) < MIN_GAP) return false;
            // Only the very first placement in an empty world may ignore the territory rule.
            bool pioneer = Bases.Count == 0 && Buildings.Count == 0;
            if (BaseDefs.Or1(d.MinTier) > MaxTier) return false;              // 거점 성장에 따라 잠금 해제
            if (d.NeedWorkbench && !HasWorkbench()) return false;             // 작업대 도입 후 해금
            if (d.Zone && !InTerritory(gx, gy) && !pioneer) return false;     // 건축은 거점 영역 안
            return HaveCost(inv, store, d.Cost);
        }
        /// <summary>
        /// Rechecks CanPlace, so callers need not call it first.
        /// </summary>
        public bool PlaceManual(float gx, float gy, Dictionary<string, int> inv, string type = "fence_wood", Dictionary<string, int> store = null) {
            if (!CanPlace(gx, gy, inv, type, store)) return false;
            var d = BaseDefs.Def(type);
            PayCost(inv, store, d.Cost);
            // A campfire becomes a new Base entry, not a Building.
            if (type == "campfire") {                         // 모닥불은 건물이 아닌 거점 — 새 영역 생성
                Bases.Add(new Base { Id = _nextBaseId++, Name = "거점 " + (Bases.Count + 1), X = gx, Y = gy, BornAt = Time });
                EnsureMainBase();                             // 첫 거점 = 본진 보장
                Msg = "새 거점 설치 (+1)";
            } else {
                var b = new Building { Type = type, Name = d.Name, Gx = gx, Gy = gy, BornAt = Time };
                if (d.Hp != null && d.Hp.Value != 0) { b.Hp = d.Hp; b.MaxHp = d.Hp; }
                // Everything except fences, wires and farms starts as a construction site.
                bool construct = !d.Fence && !d.Wire && type != "farm";   // 벽·전선·농지는 즉시 (공사 대상 아님)
                if (construct) {
                    int qty = 0; foreach (var kv in d.Cost) qty += kv.Value;
                    // Build time is 4 + 1.5 per cost unit, with a minimum of 6. For example, wood
                    // 4 and stone 2 give qty 6 and 13 s, while a single unit gives 5.5, raised to
                    // 6.
                    b.Ctot = Math.Max(6f, 4f + qty * 1.5f);
                    b.Cprog = 0f;
                }
                Buildings.Add(b);
                Msg = construct ? d.Name + " 공사 시작 — 시간이 지나며 자동으로 지어집니다(도우면 빨라짐)" : d.Name + " 설치";
                // Power is re-flooded only for instantly built generators and consumers.
                if (d.Power != 0 || d.Consumer) { if (!construct) RecomputePower(); }
            }
            Version++;
            return true;
        }
        /// <summary>
        /// Adds a base with no cost, gap or territory check. EnsureMainBase makes it main when it
        /// is the first base.
        /// </summary>
        public void AddBaseAt(float gx, float gy, string name = null) {   // 새 거점 추가
            Bases.Add(new Base { Id = _nextBaseId++, Name = name ?? ("거점 " + (Bases.Count + 1)), X = gx, Y = gy, BornAt = Time });
            EnsureMainBase();
            Version++;
        }
        // 전선 시스템 — 전선·전력
        public Wire WireAt(float tx, float ty) {
            // Matches the wire's rounded position against the given coordinates and returns the
            // first match.
            for (int i = 0; i < Wires.Count; i++) if (MathJs.RoundI(Wires[i].Gx) == tx && MathJs.RoundI(Wires[i].Gy) == ty) return Wires[i];
            return null;
        }
        public bool HasWire(float tx, float ty) => WireAt(tx, ty) != null;
        /// <summary>
        /// Only a wire already on that tile blocks placement. The MIN_GAP and pioneer rules of
        /// CanPlace are not applied.
        /// </summary>
        public bool CanPlaceWire(float gx, float gy, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            if (HasWire(gx, gy)) return false;
            // The Dictionary indexer needs a "wire" entry in MANUAL_DEFS.
            var d = BaseDefs.MANUAL_DEFS["wire"];
            if (BaseDefs.Or1(d.MinTier) > MaxTier) return false;              // 거점 성장에 따라 잠금 해제
            if (d.Zone && !InTerritory(gx, gy)) return false;                 // 건축은 거점 영역
            return HaveCost(inv, store, d.Cost);
        }
        public bool PlaceWire(float gx, float gy, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            if (!CanPlaceWire(gx, gy, inv, store)) return false;
            PayCost(inv, store, BaseDefs.MANUAL_DEFS["wire"].Cost);
            Wires.Add(new Wire(gx, gy, 0));
            Msg = "전선 설치";
            // Every placed wire re-floods power at once, so PlaceWireLine floods once per tile.
            RecomputePower();
            Version++;
            return true;
        }
        /// <summary>두 칸 사이의 전선을 한 번에 깔기. 놓은 칸 수 반환.</summary>
        public int PlaceWireLine(float x0, float y0, float x1, float y1, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            // Each tile is checked and charged on its own, so once materials run out the remaining
            // tiles are skipped. The return value counts only the tiles placed.
            int placed = 0;
            BaseDefs.FenceLineTilesInto(_lineTiles, x0, y0, x1, y1);
            for (int i = 0; i < _lineTiles.Count; i++) if (PlaceWire(_lineTiles[i].X, _lineTiles[i].Y, inv, store)) placed++;
            if (placed > 0) Msg = "전선 ×" + placed + " 설치";
            return placed;
        }
        /// <summary>전선 제거 — 재료 50%를 가방에 환급. 반환 = 환급된 {id:amt}.</summary>
        public Dictionary<string, int> RemoveWireAt(float tx, float ty, Dictionary<string, int> inv) {
            // Returns an empty dictionary when no wire matches. The refund rounds down, so a cost
            // of 3 returns 1 and a cost of 1 returns nothing.
            int idx = -1;
            for (int i = 0; i < Wires.Count; i++) if (MathJs.RoundI(Wires[i].Gx) == tx && MathJs.RoundI(Wires[i].Gy) == ty) { idx = i; break; }
            if (idx < 0) return new Dictionary<string, int>();
            Wires.RemoveAt(idx);
            var refund = new Dictionary<string, int>();
            foreach (var kv in BaseDefs.MANUAL_DEFS["wire"].Cost) {
                int amt = UnityEngine.Mathf.FloorToInt(kv.Value * 0.5f);
                if (amt > 0) { inv[kv.Key] = Count(inv, kv.Key) + amt; refund[kv.Key] = amt; }
            }
            RecomputePower();
            Version++;
            return refund;
        }

        /// <summary>전선 전력 전파 — 발전기(power>0) 주변 전선에서 시작해 1씩 감소하며 플러드.</summary>
        public void RecomputePower() {
            // All wires start at 0. The map keys wires by rounded tile, and a later wire on the
            // same tile replaces an earlier one in the map.
            for (int i = 0; i < Wires.Count; i++) Wires[i].Power = 0;
            if (Wires.Count == 0) return;
            var m = _wmap; m.Clear();
            for (int i = 0; i < Wires.Count; i++) m[TKey(MathJs.RoundI(Wires[i].Gx), MathJs.RoundI(Wires[i].Gy))] = Wires[i];
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                int pw = d != null ? d.Power : 0;
                // Without fuel no generator seeds power, so every wire stays at 0.
                if (pw == 0 || !GenFueled) continue;           // 연료 떨어지면 전원 꺼짐
                int bx = MathJs.RoundI(b.Gx), by = MathJs.RoundI(b.Gy);
                // A generator feeds wires on its own tile and the four neighbors, and the highest
                // generator value wins.
                for (int k = 0; k < DIR5.Length; k++) { if (m.TryGetValue(TKey(bx + DIR5[k].X, by + DIR5[k].Y), out var wr) && pw > wr.Power) wr.Power = pw; }
            }
            var open = _powerOpen; open.Clear();
            for (int i = 0; i < Wires.Count; i++) if (Wires[i].Power > 0) open.Add(Wires[i]);
            int phd = 0;
            // The list serves as a queue read by a moving head index, so nothing is removed while
            // it grows.
            while (phd < open.Count) {
                var wr = open[phd++];
                // Each step loses 1. A wire seeded at 5 passes 4 to its neighbors, and the wire
                // five steps out holds 1 and passes nothing on.
                int pw = wr.Power - 1; if (pw <= 0) continue;
                int wx = MathJs.RoundI(wr.Gx), wy = MathJs.RoundI(wr.Gy);
                // A wire is requeued only when its value rises, and values are bounded by the
                // largest generator output, so the loop ends.
                for (int k = 0; k < DIR4.Length; k++) { if (m.TryGetValue(TKey(wx + DIR4[k].X, wy + DIR4[k].Y), out var wr2) && pw > wr2.Power) { wr2.Power = pw; open.Add(wr2); } }
            }
        }
        public int PowerAt(float tx, float ty) { var w = WireAt(tx, ty); return w != null ? w.Power : 0; }
        /// <summary>
        /// Checks the building's own tile and its four orthogonal neighbors.
        /// </summary>
        public bool ConsumerPowered(Building b) {    // 이 건물의 타일이나 4방향 인접 칸에 전력이 있는가
            int gx = MathJs.RoundI(b.Gx), gy = MathJs.RoundI(b.Gy);
            for (int k = 0; k < DIR5.Length; k++) if (PowerAt(gx + DIR5[k].X, gy + DIR5[k].Y) > 0) return true;
            return false;
        }
        /// <summary>
        /// A null LampOn counts as on, so only an explicit false turns a powered lamp dark.
        /// </summary>
        public bool LampLit(Building b) { return b.LampOn != false && ConsumerPowered(b); }
        /// <summary>
        /// Null or true becomes false, and false becomes true.
        /// </summary>
        public bool ToggleLamp(Building b) { b.LampOn = !(b.LampOn != false); Version++; return b.LampOn.Value; }   // 미설정(null)은 켜짐으로 보고 끔
        /// <summary>
        /// Lists the positions of consumer-type buildings that are powered and switched on.
        /// </summary>
        public List<Vec2> PoweredLamps() {               // 켜진 램프 목록
            var outList = new List<Vec2>();
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i]; var d = BaseDefs.Def(b.Type);
                if (d != null && d.Consumer && LampLit(b)) outList.Add(new Vec2(b.Gx, b.Gy));
            }
            return outList;
        }

        /// <summary>
        /// Power values in the save are ignored; they are rebuilt from positions, and null entries
        /// are dropped.
        /// </summary>
        public void LoadWires(List<Wire> wires) {                        // 저장→이어하기
            if (wires == null) return;
            var outList = new List<Wire>(wires.Count);
            for (int i = 0; i < wires.Count; i++) { var w = wires[i]; if (w != null) outList.Add(new Wire(w.Gx, w.Gy, 0)); }
            Wires = outList;
            RecomputePower();
            Version++;
        }

        /// <summary>
        /// Charges no cost and checks no tier or territory. Unless free is set, it only rejects
        /// tiles already occupied by a building or base anchor.
        /// </summary>
        public bool PlaceBlueprintBuilding(float gx, float gy, string bpId, float facing, string name, string role = null, bool free = false, float? footprint = null) {   // free = 칸 겹침 검사 생략
            if (!free) {
                for (int i = 0; i < Buildings.Count; i++) if (MathJs.RoundI(Buildings[i].Gx) == gx && MathJs.RoundI(Buildings[i].Gy) == gy) return false;
                for (int i = 0; i < Bases.Count; i++) if (MathJs.RoundI(Bases[i].X) == gx && MathJs.RoundI(Bases[i].Y) == gy) return false;
            }
            // 블루프린트는 역할을 건물 타입으로 쓴다 — 잠금 해제된 건물이 저장/로드에서 살아남게.
            string finalType = !String.IsNullOrEmpty(role) && role != "voxel_building" ? role : "voxel_building";
            // A role other than the generic one becomes the building type, so def lookups such as
            // Power, Door or Fence apply to blueprint buildings.
            var nb = new Building {
                Type = finalType, Name = name, Gx = gx, Gy = gy, BornAt = Time,
                BlueprintId = bpId, Facing = facing, Footprint = footprint,
            };
            // Houses take their capacity from the blueprint's parts, or 0 when the blueprint or
            // its parts are missing.
            if (finalType == "house") {
                var bp = SkinRegistry.GetBlueprint(bpId);
                nb.Capacity = (bp != null && bp.Parts != null) ? BlueprintStats.DwellingOfParts(bp.Parts).Capacity : 0;
            }
            // The building is added before the campfire check, so a blueprint campfire exists both
            // as a Building and, when far enough, as a Base.
            Buildings.Add(nb);
            if (finalType == "campfire") {
                bool tooClose = false;
                // A blueprint campfire within MIN_GAP of an existing base adds no new base and
                // falls through to the plain placement path.
                for (int i = 0; i < Bases.Count; i++) if (BaseDefs.Hyp(Bases[i].X - gx, Bases[i].Y - gy) < MIN_GAP) { tooClose = true; break; }   // 기존 거점과 붙어 있으면 새 거점은 만들지 않음
                if (!tooClose) {
                    Bases.Add(new Base { Id = _nextBaseId++, Name = "거점 " + (Bases.Count + 1), X = gx, Y = gy, BornAt = Time });
                    EnsureMainBase();
                    Msg = name + " — 새 거점 설치 (+1)";
                    Version++;
                    return true;
                }
            }
            var d = BaseDefs.Def(finalType);
            // Wire-type defs also trigger a re-flood here.
            if (d != null && (d.Power != 0 || d.Consumer || d.Wire)) RecomputePower();
            Msg = name + " 배치";
            Version++;
            return true;
        }
        /// <summary>이 좌표(0.75 반경)에 블루프린트 모닥불이 있는가.</summary>
        public bool HasBlueprintCampfireAt(float gx, float gy) {
            // Matches only blueprint campfires (those with a BlueprintId), within a strict 0.75
            // distance.
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i];
                if (b.Type != "campfire" || String.IsNullOrEmpty(b.BlueprintId)) continue;
                if (BaseDefs.Hyp(b.Gx - gx, b.Gy - gy) < 0.75f) return true;
            }
            return false;
        }
        /// <summary>두 칸 사이를 한 번에 깔기 — 놓은 칸 수 반환.</summary>
        public int PlaceLine(float x0, float y0, float x1, float y1, Dictionary<string, int> inv, string type, Dictionary<string, int> store = null) {
            // Each tile goes through CanPlace and then PlaceManual, which checks again, and tiles
            // already placed count for MIN_GAP against later ones. Campfires placed this way each
            // become bases.
            int placed = 0;
            BaseDefs.FenceLineTilesInto(_lineTiles, x0, y0, x1, y1);
            for (int i = 0; i < _lineTiles.Count; i++) {
                int tx = _lineTiles[i].X, ty = _lineTiles[i].Y;
                if (CanPlace(tx, ty, inv, type, store) && PlaceManual(tx, ty, inv, type, store)) placed++;
            }
            if (placed > 0) { var s = BaseDefs.Def(type); Msg = (s != null && !String.IsNullOrEmpty(s.Name) ? s.Name : type) + " ×" + placed + " 설치"; }
            return placed;
        }
        /// <summary>울타리/도로 체인을 시작할 재료와 단계가 되는가.</summary>
        public bool CanAffordFence(string type, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            // Accepts only fence or road defs, checks the unlocked tier and one unit of cost, and
            // does not check territory.
            var d = BaseDefs.Def(type);
            if (d == null || (!d.Fence && !d.Road)) return false;
            if (BaseDefs.Or1(d.MinTier) > MaxTier) return false;
            return HaveCost(inv, store, d.Cost);
        }
        /// <summary>
        /// Returns the closest path vertex of any fence or road strictly within maxD, or null if
        /// none is that close.
        /// </summary>
        public Vec2? NearestFencePost(float x, float y, float maxD) {
            Vec2? best = null;
            float bestD = maxD * maxD;
            for (int i = 0; i < Buildings.Count; i++) {
                var b = Buildings[i];
                var def = BaseDefs.Def(b.Type);
                if (def == null || (!def.Fence && !def.Road) || b.Path == null) continue;
                for (int k = 0; k < b.Path.Count; k++) {
                    var p = b.Path[k];
                    float dd = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
                    if (dd < bestD) { bestD = dd; best = new Vec2(p.X, p.Y); }
                }
            }
            return best;
        }
        /// <summary>새 울타리 체인을 (x,y)에서 시작.</summary>
        public Building StartFenceChain(float x, float y, Dictionary<string, int> inv, string type, Dictionary<string, int> store = null) {
            // Charges nothing and sets no Hp; cost and hit points both come per segment from
            // AppendFenceChain. CanAffordFence rejects a null def, so def.Name is reached only
            // with a def.
            var def = BaseDefs.Def(type);
            if (!CanAffordFence(type, inv, store)) { Msg = "재료가 부족합니다"; return null; }
            var b = new Building { Type = type, Name = def.Name, Gx = x, Gy = y, Path = new List<Vec2> { new Vec2(x, y) }, BornAt = Time };
            Buildings.Add(b);
            Msg = def.Name ?? "";
            Version++;
            return b;
        }
        /// <summary>체인에 새 점 추가 + 구간 길이만큼 비용 차감.</summary>
        public bool AppendFenceChain(Building b, float x, float y, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            // The segment length rounds to whole tiles with a minimum of 1. For example, from
            // (0,0) to (3,4) Hyp is 5, so a wood cost of 2 becomes 10.
            if (b.Path == null || b.Path.Count == 0) return false;
            var def = BaseDefs.Def(b.Type);
            var last = b.Path[b.Path.Count - 1];
            int d = Math.Max(1, MathJs.RoundI(BaseDefs.Hyp(x - last.X, y - last.Y)));
            var scaled = _scaledCost; scaled.Clear();
            foreach (var kv in def.Cost) scaled[kv.Key] = kv.Value * d;   // 간격 비례
            if (!HaveCost(inv, store, scaled)) { Msg = "재료가 부족합니다"; return false; }
            PayCost(inv, store, scaled);
            b.Path.Add(new Vec2(x, y));
            // Health grows by the def Hp times the segment length, so a def Hp of 30 on that
            // 5-tile segment adds 150 to both Hp and MaxHp.
            if (def.Hp != null && def.Hp.Value != 0) { b.MaxHp = (b.MaxHp ?? 0f) + def.Hp.Value * d; b.Hp = (b.Hp ?? 0f) + def.Hp.Value * d; }
            Version++;
            return true;
        }
        /// <summary>핸들 이동 시 인접 구간 길이 변화량(정수 칸).</summary>
        public int FenceResizeDelta(Building b, int idx, float nx, float ny) {
            // Compares the summed lengths of the segments on either side of the handle before and
            // after the move. For path (0,0),(3,0),(6,0), moving index 1 to (3,4) changes 3+3 into
            // 5+5, a delta of +4.
            if (b.Path == null || idx < 0 || idx >= b.Path.Count) return 0;
            var pts = b.Path;
            var cur = pts[idx]; float cx = cur.X, cy = cur.Y;
            int oldLen = 0, newLen = 0;
            if (idx > 0) { oldLen += Seg(pts[idx - 1].X, pts[idx - 1].Y, cx, cy); newLen += Seg(pts[idx - 1].X, pts[idx - 1].Y, nx, ny); }
            if (idx < pts.Count - 1) { oldLen += Seg(cx, cy, pts[idx + 1].X, pts[idx + 1].Y); newLen += Seg(nx, ny, pts[idx + 1].X, pts[idx + 1].Y); }
            return newLen - oldLen;
        }
        /// <summary>
        /// Rounds the segment length and never returns less than 1, so even a zero-length segment
        /// counts as one tile.
        /// </summary>
        static int Seg(float ax, float ay, float bx, float by) { return Math.Max(1, MathJs.RoundI(BaseDefs.Hyp(bx - ax, by - ay))); }
        /// <summary>핸들 이동 — path[idx]를 (nx,ny)로 옮기고 재료 증감. > 0이면 필요분 차감(부족 시 false), < 0이면 40% 환급.</summary>
        public bool ResizeFenceHandle(Building b, int idx, float nx, float ny, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            // Growth charges cost times delta; shrinking refunds floor(cost*|delta|*0.4) to the
            // bag only. For example, a cost of 2 with delta -3 refunds floor(2.4) = 2.
            if (b.Path == null || idx < 0 || idx >= b.Path.Count) return false;
            var def = BaseDefs.Def(b.Type);
            if (def == null) return false;
            int delta = FenceResizeDelta(b, idx, nx, ny);
            if (delta > 0) {
                var scaled = _scaledCost;
                scaled.Clear();
                foreach (var kv in def.Cost) scaled[kv.Key] = kv.Value * delta;
                if (!HaveCost(inv, store, scaled)) { Msg = "재료가 부족합니다"; return false; }
                PayCost(inv, store, scaled);
            } else if (delta < 0) {
                foreach (var kv in def.Cost) {
                    int amt = UnityEngine.Mathf.FloorToInt(kv.Value * -delta * 0.4f);
                    if (amt > 0) inv[kv.Key] = Count(inv, kv.Key) + amt;
                }
            }
            b.Path[idx] = new Vec2(nx, ny);
            // The first point doubles as the building's anchor, which the tile and distance
            // lookups read.
            if (idx == 0) { b.Gx = nx; b.Gy = ny; }     // 첫 점 이동 시 Gx/Gy 갱신
            if (def.Hp != null && def.Hp.Value != 0) {   // 구간 1개당 기본 내구
                float h = def.Hp.Value;
                // MaxHp never drops below one segment's worth, and Hp stays between 1 and MaxHp.
                // For example, with h 30, MaxHp 150 and delta -2, MaxHp becomes 90.
                b.MaxHp = Math.Max(h, (b.MaxHp ?? h) + h * delta);
                b.Hp = Math.Min(b.MaxHp.Value, Math.Max(1f, (b.Hp ?? h) + h * delta));
            }
            Version++;
            return true;
        }
        /// <summary>울타리/전선 높이를 배율로 조정 — 변경분 × 경로 길이만큼 비용 차감, 낮추면 40% 환급.</summary>
        public bool ResizeFenceHeight(Building b, float newMul, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            var def = BaseDefs.Def(b.Type);
            if (def == null) return false;
            float ch = b.Hmul ?? 1f;
            // The multiplier is clamped to 0.5..2.6, and changes under 0.001 return false without
            // charging anything.
            float h = UnityEngine.Mathf.Max(0.5f, UnityEngine.Mathf.Min(2.6f, newMul));
            float dlta = h - ch;
            if (Math.Abs(dlta) < 0.001f) return false;
            float len = 1f;
            // The length is the full polyline length, or 1 for a single point or no path.
            if (b.Path != null && b.Path.Count > 1) { len = 0f; for (int i = 1; i < b.Path.Count; i++) len += BaseDefs.Hyp(b.Path[i].X - b.Path[i - 1].X, b.Path[i].Y - b.Path[i - 1].Y); }
            if (dlta > 0f) {
                var s = _scaledCost; s.Clear();
                // Charges ceil(cost*len*change). For example, cost 2, length 5, from 1.0 to 1.5
                // gives 5; lowering back refunds floor(2*5*0.5*0.4) = 2.
                foreach (var kv in def.Cost) { int c = UnityEngine.Mathf.CeilToInt(kv.Value * len * dlta); if (c > 0) s[kv.Key] = c; }
                if (!HaveCost(inv, store, s)) { Msg = "재료가 부족합니다"; return false; }
                PayCost(inv, store, s);
            } else {
                foreach (var kv in def.Cost) {
                    int amt = UnityEngine.Mathf.FloorToInt(kv.Value * len * -dlta * 0.4f);
                    if (amt > 0) inv[kv.Key] = Count(inv, kv.Key) + amt;
                }
            }
            b.Hmul = h;
            Version++;
            return true;
        }
        /// <summary>울타리/전선 두께를 배율로 조정 — ResizeFenceHeight와 대칭, 비용·환급은 0.6배.</summary>
        public bool ResizeFenceThickness(Building b, float newMul, Dictionary<string, int> inv, Dictionary<string, int> store = null) {
            var def = BaseDefs.Def(b.Type);
            if (def == null) return false;
            float ct = b.Tmul ?? 1f;
            // Uses the same clamp and length rule as the height method.
            float t = UnityEngine.Mathf.Max(0.5f, UnityEngine.Mathf.Min(2.6f, newMul));
            float dlta = t - ct;
            if (Math.Abs(dlta) < 0.001f) return false;
            float len = 1f;
            if (b.Path != null && b.Path.Count > 1) { len = 0f; for (int i = 1; i < b.Path.Count; i++) len += BaseDefs.Hyp(b.Path[i].X - b.Path[i - 1].X, b.Path[i].Y - b.Path[i - 1].Y); }
            if (dlta > 0f) {
                var s = _scaledCost; s.Clear();
                // The 0.6 factor scales both directions. For example, cost 2, length 5, +0.5
                // charges ceil(3.0) = 3, while -0.5 refunds floor(1.2) = 1.
                foreach (var kv in def.Cost) { int c = UnityEngine.Mathf.CeilToInt(kv.Value * len * dlta * 0.6f); if (c > 0) s[kv.Key] = c; }
                if (!HaveCost(inv, store, s)) { Msg = "재료가 부족합니다"; return false; }
                PayCost(inv, store, s);
            } else {
                foreach (var kv in def.Cost) {
                    int amt = UnityEngine.Mathf.FloorToInt(kv.Value * len * -dlta * 0.4f * 0.6f);
                    if (amt > 0) inv[kv.Key] = Count(inv, kv.Key) + amt;
                }
            }
            b.Tmul = t;
            Version++;
            return true;
        }

        /// <summary>건물 회수 — 건물 제거 + 재료 40% 환급, 환급분 반환. 기본 제공 건물은 회수 불가.</summary>
        public Dictionary<string, int> RecoverBuilding(Building bd, Dictionary<string, int> inv) {
            // Starter buildings are refused, and a building not in the list returns an empty
            // refund.
            if (bd.Starter) { Msg = "기본 제공 건물은 회수할 수 없습니다"; return new Dictionary<string, int>(); }
            int idx = Buildings.IndexOf(bd);
            if (idx < 0) return new Dictionary<string, int>();
            Buildings.RemoveAt(idx);
            var def = BaseDefs.Def(bd.Type);
            var refund = new Dictionary<string, int>();
            if (def != null) {
                foreach (var kv in def.Cost) {
                    // Refunds floor(40%) of the def's cost, so a cost of 5 returns 2 and a cost of
                    // 2 returns nothing and is left out of the dictionary.
                    int amt = UnityEngine.Mathf.FloorToInt(kv.Value * 0.4f);
                    if (amt > 0) { inv[kv.Key] = Count(inv, kv.Key) + amt; refund[kv.Key] = amt; }
                }
            }
            Msg = (def != null && !String.IsNullOrEmpty(def.Name) ? def.Name : bd.Type) + " 회수";
            // Only generators and consumers change the wire flood, so only they trigger a
            // recompute.
            if (def != null && (def.Power != 0 || def.Consumer)) RecomputePower();
            Version++;
            return refund;
        }
        /// <summary>
        /// Runs once per 3 s cooldown and converts at most one batch per building type. For
        /// example, 7 wood with a sawmill becomes 4 wood and 1 plank.
        /// </summary>
        void Automate(Dictionary<string, int> inv) {   // 제련소·제재소 자동 가공
            if (Has("smelter") && AutoHave(inv, "ore_T1") >= 2) { AutoTake(inv, "ore_T1", 2); AutoGive(inv, "ingot_T1", 1); }
            if (Has("sawmill") && AutoHave(inv, "wood") >= 3) { AutoTake(inv, "wood", 3); AutoGive(inv, "plank", 1); }
        }
        /// <summary>
        /// Counts bag and Storage together, matching AutoTake's bag-then-Storage draw.
        /// </summary>
        int AutoHave(Dictionary<string, int> inv, string k) { return Count(inv, k) + Count(Storage, k); }
        void AutoTake(Dictionary<string, int> inv, string k, int n) {   // 가방 우선, 모자라면 창고에서
            int h = Count(inv, k); int d = Math.Min(h, n);
            if (d > 0) { int left = h - d; if (left <= 0) inv.Remove(k); else inv[k] = left; }
            int d2 = n - d;
            if (d2 > 0) { int sv = Count(Storage, k) - d2; if (sv <= 0) Storage.Remove(k); else Storage[k] = sv; }
        }
        /// <summary>
        /// Output goes to Storage whenever any storage building exists, otherwise into the bag.
        /// </summary>
        void AutoGive(Dictionary<string, int> inv, string k, int n) { var w = HasStorage() ? Storage : inv; w[k] = Count(w, k) + n; }
        /// <summary>
        /// Lists, per building type, the same input and output items and amounts that Automate
        /// applies.
        /// </summary>
        public static readonly Dictionary<string, AutoProcess> AUTO_PROCESS = new Dictionary<string, AutoProcess> {
            ["sawmill"] = new AutoProcess("wood", 3, "plank", 1),
            ["smelter"] = new AutoProcess("ore_T1", 2, "ingot_T1", 1),
        };

        /// <summary>
        /// The own tile plus its four orthogonal neighbors; used for generator seeding and for
        /// consumer checks.
        /// </summary>
        static readonly Int2[] DIR5 = new Int2[] { new Int2(0, 0), new Int2(1, 0), new Int2(-1, 0), new Int2(0, 1), new Int2(0, -1) };
        /// <summary>
        /// Orthogonal neighbors only, so power never passes diagonally between wires.
        /// </summary>
        static readonly Int2[] DIR4 = new Int2[] { new Int2(1, 0), new Int2(-1, 0), new Int2(0, 1), new Int2(0, -1) };
    }
}
#pragma warning restore 0414, 0219, 0162, 0168, 0067, 0108, 0618, 0660, 0661, 0265, 0252, 0253, 1591
