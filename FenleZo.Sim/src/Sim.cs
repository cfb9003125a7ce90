/*
 * Runs a shared grazing model inside the partial Sim class, whose many fields carry state for
 * other parts of the simulation. Each animal sees a forage value: its biome's base forage, reduced
 * by an "eaten" fraction stored per 8x8-tile cell. That fraction regrows at a rate set by season
 * and snow depth. GrazeEaten works out regrowth lazily from each cell's time stamp, so _grazeClock
 * and _grazeRegen must be current before forage is read or eaten. TryGraze and FindGrazeSpot steer
 * hungry herbivores onto good cells, and TryRoamToPrey steers a predator toward the nearest
 * huntable adult. Both write the animal's SeekX/SeekCd fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RC = FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
namespace FenleZo.Sim {
public partial class Sim {
  int _snapBaseVer=-1; float _snapBaseHb; readonly List<string> _snapInvSig=new List<string>();
  RC.Vec2? _roadBrushLast; const float ROAD_BRUSH_STEP=1.1f;
  public const float AIM_CONE_HALF_DEG=55f, AIM_REACH_PAD=1.2f;
  // Grid-wide (shared by every player): once eaten, stays eaten ~2 in-game days.
  const int GRAZE_SHIFT=3; // 8x8 tiles per graze cell
  /// <summary>
  /// Holds only cells that still have something eaten, keyed by GrazeKey of the cell coordinates.
  /// GrazeEaten removes a cell once it has fully regrown, so the count stays near the grazed area
  /// rather than the whole map.
  /// </summary>
  readonly Dictionary<int,GrazeCell> _graze=new Dictionary<int,GrazeCell>();
  /// <summary>
  /// The clock that GrazeCell stamps are compared against. Regrowth is age multiplied by
  /// _grazeRegen, so this clock and the stamps must share one time base.
  /// </summary>
  float _grazeClock;
  float _grazeRegen;     // current forage regrow rate /s
  const float FORAGE_REGEN_DAYS=2.0f;
  /// <summary>
  /// At the full rate a fully eaten cell (Eaten = 1) regrows in exactly FORAGE_REGEN_DAYS days,
  /// since 1 / (1 / (2 * DAY_SECS)) = 2 * DAY_SECS seconds. Winter and snow only ever slow this
  /// down.
  /// </summary>
  const float FORAGE_REGEN_PER_SEC=1f/(FORAGE_REGEN_DAYS*SimDefs.DAY_SECS);
  public int PlayerHitSeq;
  float _dodgeWarnCd;
  /// <summary>
  /// WINTER_REGEN_MUL is the floor of the seasonal multiplier, reached at the coldest point.
  /// SNOW_REGEN_PENALTY removes up to 60% more when SnowDepth is 1 or deeper.
  /// </summary>
  const float WINTER_REGEN_MUL=0.25f, SNOW_REGEN_PENALTY=0.6f;
  public const float GRAZE_HUNGER=0.35f;
  /// <summary>
  /// FORAGE_MIN is the least forage worth eating or walking to. GRAZE_RATE scales how much hunger
  /// is lost per second per unit of forage, and BITE_PER_SIZE scales how much of the cell a body of
  /// a given size eats per second.
  /// </summary>
  const float FORAGE_MIN=0.06f, GRAZE_RATE=0.03f, BITE_PER_SIZE=0.009f, GRAZE_SEARCH_CD=2.0f;
  /// <summary>
  /// A radius of 3 cells scans a 7x7 block minus the animal's own cell: 48 candidates, reaching up
  /// to 24 tiles away on each axis.
  /// </summary>
  const int GRAZE_SEARCH_CELLS=3;
  const float TREE_FORAGE=0.55f;
  const float FORAGE_START_HUNGER=0.35f, FORAGE_RATE=0.10f, STARVE_DEATH_SECS=58f, NURSE_RATE=0.0064655175f, NURSE_R=12f;
  const float BREED_HUNGER=0.50f, BREED_FORAGE_MIN=0.25f, WILD_BREED_R=45f, WILD_BREED_PROB=0.05f, WILD_MATE_R=40f, MATE_KEEP_R=50f;
  const float COURT_TRAVEL_SECS=120.0f;
  const float PRED_ROAM_SIGHT=400f, PRED_ROAM_CD=2.5f;
  const float PACK_FEED_R=10f, PACK_SHARE=0.7f;
  const float WILDFIRE_FEAR_R=11f;
  readonly List<RC.Vec2> _petFires=new List<RC.Vec2>();
  readonly List<Animal> _wildPredators=new List<Animal>();
  readonly List<RC.Vec2> _wildFires=new List<RC.Vec2>();
  int _animalTick;
  public const float HUNT_SPRINT_MUL=1.35f, HUNT_CATCH_MARGIN=0.92f, HUNT_NOHIT_SEC=12f, HUNT_GIVEUP_SEC=45f, HUNT_LEASH_MUL=1.35f;
  public int HuntGiveUpStall, HuntGiveUpLeash;
  public int HuntStarts, HuntKills;
  float _huntNoHitT; int _huntStallId; readonly Dictionary<int,float> _huntGiveUp=new Dictionary<int,float>(); readonly List<int> _huntKeys=new List<int>();
  public NetRole Role; public List<Character> Players; public int LocalIndex;
  Character _active;
  public List<Monster> Monsters; public List<ResourceNode> Nodes; readonly Dictionary<int,int> _nodeIx=new Dictionary<int,int>(); public int NodeVersion;
  readonly List<Monster> _cmbSnap=new List<Monster>(), _cmbSnap2=new List<Monster>(), _cmbTesla=new List<Monster>();
  public Dictionary<int,HarvestedNode> Harvested; public bool AnyNodeShaking;
  public List<FxRing> Fx; public List<HitParticle> Particles; public List<Feather> Feathers; public List<FallingTree> FallingTrees; public List<Corpse> Corpses; public List<RolledRock> RolledRocks;
  public float WindX, WindZ, WindStr;
  float _drillCd; const float FENCE_BRUSH_STEP=0.9f; RC.Vec2? _fenceBrushLast; bool _fenceBrushStraight;
  float _oilEnsureCd, _smokeCd;
  PhysBody? _ridePhys; VehicleSpec? _rideSpec; RC.Vec2 _rideFoot; string _rideBpId;
  public MovePath MovePath;
  public List<AbsorbFx> AbsorbFx;
  public Trader Trader; public TradeOffer TradeOffer; public float TraderNextDay;
  public List<QuestNpc> QuestNpcs; 
  public Quest PendingQuest; public float QuestOfferCd;
  const float QUEST_OFFER_GAP=90f; const float QUEST_OFFER_TTL=9999f;
  public float PendingOfferTtl;
  public List<WorkerNpc> Workers; int _workerId;
  public Dictionary<long,FarmPlot> Farmland; public int FarmVersion;
  const float WORKER_WORK_R=28f, WORKER_WORK_R_FAR=70f;
  const int FARM_CARRY_CAP=6;
  float _recruitCd;
  const int HANDCART_CAP=18;
  public const float CONSTRUCTION_AUTO_RATE=0.5f; float _tidyCd;
  public int SurvivorsJoined; public SurvivorOffer PendingOffer;
  public List<VillagerNpc> Villagers; int _villagerId;
  public List<RivalShelter> RivalShelters; int _rivalId; bool _rivalSpawned;
  public HashSet<string> DiscoveredRivals; 
  public HashSet<RC.BiomeType> VisitedBiomes; public List<RC.Int2> DiscoveredCaves; float _islandCheckCd;
  static readonly string[] RIVAL_NAMES;
  public int RivalsConquered, RaidsRepelled, BossKills;
  public bool EndgameReached; float _endgameCd;
  readonly Dictionary<string,RivalSaveState> _rivalState=new Dictionary<string,RivalSaveState>();
  public PendingRivalWar PendingRivalWar; float _rivalWarCd;
  public PendingRivalAlliance PendingRivalAlliance; float _rivalAllyCd;
  public float WorkerAlertT;
  public List<FallenWorker> FallenWorkers;
  public Quest ActiveQuest; public float RaidNextDay; public int RaidCount; public bool RaidActive; public bool DebugNoRaid;
  public float TutorialRaidDay; public bool TutorialRaidDone;
  public bool TutorialActive;
  public Difficulty Difficulty;
  public List<Hazard> Hazards;
  public const bool TORNADO_DISABLED=true;
  public Tornado Tornado; float _tornadoCd; public float PlayerSlowMul;
  public WeatherState Weather; public float GroundWetness, WaterTable, SnowDepth;
  public float LastRainDayFloat;
  float _lastGrowDay;
  public bool Over; public string KillerName;
  public float BaseHurtT;
  public Base BaseHurtRef;
  public List<ProcQueueItem> ProcQueue; float _weatherNextDay;
  public WorldEvent ActiveWorldEvent; float _worldEventNextDay; WorldEventKind _worldEventActive=WorldEventKind.Calm; float _worldEventEndDay;
  public List<TradeLogEntry> TradeLog; public long LastSeenTradeTs;
  public List<ActionLogEntry> ActionLog;
  public List<FloatText> FloatTexts; int _nextFloatId; readonly HashSet<string> _notifiedItems=new HashSet<string>();
  public List<Planting> Plantings; int _nextPlantId;
  float _treeBreedCd; int _treeBreedIdx;
  public List<Animal> Animals;
  public List<CaughtAnimal> Caught; public HashSet<string> DiscoveredMats;
  public bool Mobile;
  float _animalBreedCd;
  List<PenRegion> _penCache;
  public List<PenMarker> PenMarkers; int _penMarkerVer;
  int _penMarkerId;
  public List<Drop> Drops; public List<Projectile> Projectiles;
  readonly List<PendingHit> _pendingHits=new List<PendingHit>(); readonly List<PendingProc> _pendingProcs=new List<PendingProc>();
  int _nextNodeId;
  public BaseSystem Base;
  float? _aimFacing; int _tick;
  WeaponSwap _gatherSwapOrig;
  readonly Dictionary<string,float> _toolDurCache;
  bool _gatheringTick;
  readonly MoverGrid _navGrid;
  readonly HashSet<int> _resBlocked; int _resBlockedVer;
  public TimeOfDay Time;
  public Tombstone Tombstone;
  public List<AnimalGrave> AnimalGraves;
  public bool Placing; public float PlaceX, PlaceY; public bool PlaceValid; public string PlaceType; public bool PlaceDemolish;
  public List<PathStroke> PathStrokes; public int PathVersion; public float PathBrushR=RC.RoadVisual.POLYLINE_DEFAULT_R;
  public RC.Vec2? LineAnchor;
  public Building ActiveFence;
  float _faceWarnCd;
  public string CraftMsg, Notice, WarnNotice;
  readonly Dictionary<Character,SkillRuntime> _skills=new Dictionary<Character,SkillRuntime>();
  int _lastTotalLevel=1;
  public Action<QueuedCmd,bool> NetCommandSink; public Action<NetAction> NetActionSink;
  readonly Dictionary<int,Building> _netFence=new Dictionary<int,Building>();
  public bool ManualCombat; public bool AimSapling; public float AimX, AimY; 
  public FenceDrag FenceDrag=new FenceDrag();
  public string PlaceBlueprintId;
  public float PlaceFacing;
  readonly Dictionary<string,int> _netWant,_netHave; readonly List<string> _netKeys;
  public const float STEP_SEC=1f, MAX_OFFLINE_SEC=28800f;
  const int WATER_STOCK=4, WATER_SEEK_R=24;
  const float WATER_FETCH_MAX=20f; bool _fetchingWater;
  float _waterSeekCd, _waterFetchT; RC.Vec2? _waterSpot;
  const int FOOD_STOCK=3; const float FOOD_FETCH_MAX=25f; bool _fetchingFood;
  float _foodSeekCd,_foodFetchT;
  public static IRidePhysicsProvider RideProvider;
  float _autoEatCd, _autoDrinkCd;
  int _hungerWarnLv, _warmthWarnLv, _thirstWarnLv; // edge-tracked warning stage, reset when a meter refills
  public const int LOADOUT_SLOTS=6;
  public const int SKILL_BAR_SLOTS=6;
  public const float GCD=1.1f, SKILL_CAST_RANGE=11f; public const string SKILL_KEY_PREFIX="skill:";
  readonly List<string> _sklOwnedIdBuf=new List<string>(); readonly List<SkillNodes.SkillFragmentMeta> _sklFragPool=new List<SkillNodes.SkillFragmentMeta>();
  readonly List<string> _sklOrbs=new List<string>();

  uint _baseOilSeed;
  readonly Dictionary<string,int> _fenceSegCost=new Dictionary<string,int>();
  static readonly Dictionary<RC.BiomeType,IslandRewardItem[]> _cavBiomeRewards;
  static readonly Dictionary<RC.BiomeType,string> _cavBiomeName;
  readonly HashSet<int> _cmbGset=new HashSet<int>();
  readonly List<FenleZo.Build.Part> _cmbGrp=new List<FenleZo.Build.Part>();
  readonly HashSet<int> _cmbGrpIds=new HashSet<int>();
  static readonly string[] CMB_ESSENCE_POOL, CMB_ORB_POOL, CMB_BOSS_LEGEND;
  const float PARTS_TURRET_FEED_MAX=8f;
  readonly List<Monster> _cmbCands=new List<Monster>(), _cmbNearAlive=new List<Monster>(), _cmbLine=new List<Monster>();
  float _cmbSortX, _cmbSortY, _cmbLineUx, _cmbLineUy;
  Comparison<Monster> _cmbByDist, _cmbByProj;
  public Building SelectedBuilding; public int EditHandle;
  public ResourceNode HoverNode; public Monster HoverMonster; public HoverBuilding HoverBuilding; public Animal HoverAnimal;
  public SelHighlight Sel; public SelectedTarget Selected;
  float _heading;
  ActType _actType; int _actNodeId, _actAnimalId; Drop _actDrop;
  RC.Vec2? _actFishStand, _actFishTarget; int _actFishGoal, _actFishCaught; bool _actFishCasting; float _actFishPause;
  float _fishCooldown; bool _fishingTick; WeaponSwap _fishSwapOrig;
  PenTask _penTask; float _penPutT;
  bool _coldRetreat;
  float _exploreTimer, _exploreTX, _exploreTY;
  float _thinking; bool _egenResting;
  readonly List<RC.ResourceNodeType> _recentGatherTypes=new List<RC.ResourceNodeType>();
  float _gatherStallT, _gatherLastD;
  readonly Dictionary<int,long> _unreachNodes=new Dictionary<int,long>(), _unreachMonsters=new Dictionary<int,long>();
  string _bubbleCat; float _bubbleTimer, _bubbleGap;
  int _nextPackId;
  FenleZo.Data.PassiveAura _cachedAuras;
  const float PICK_ATTRACT=4.5f, PICK_GET=0.6f;
  public const float PROC_TIME=3f, RECALL_CAST=10f, RECALL_CD=600f;
  const float CMD_HOLD=12f;
  public const float SAP_PLANT_RANGE=1.5f, SIEGE_GUARD_R=16f;
  static readonly Focus[] DEFAULT_FOCUS;
  float _waterCd;
  public const float COMBAT_LINGER=5f, FISHING_RANGE=5f, CAVE_EXIT_CAST=3f;
  public Vector3? HeightHandleWorld, MoveHandleWorld;
  public FenceMoveDrag FenceMoveDrag; public FenceHeightDrag FenceHeightDrag;
  static readonly HashSet<string> KEEP;
  public const float FARM_GROW_DAY_DIV=120f;
  public const float RIVAL_TRUST_DAY=5f;
  static readonly string[] WORKER_NAMES, VILLAGER_NAMES;
  float _rivalDay, _fruitCd;
  const int FRUIT_MAX=5; const float FRUIT_REGROW_DAYS=0.35f;
  float _workerDay;
  public const int WORKER_REVIVE_COST=30, HIRE_COST=80, HIRE_SALARY=12, HIRE_DAYS=7;
  float _fireAcc, _lightningCd;
  static readonly AnimalSpecies[] PEN_SPECIES;
  int _penListVer; List<PenRegion> _penList;
  bool _farmActive; float _farmTX, _farmTY;
  int _playerColor; object _playerColorRef;
  float _dustCd;
  readonly int WorldSeed;
  readonly Dictionary<string,PickAgg> _pickedThisFrame=new Dictionary<string,PickAgg>(); readonly List<string> _pickedKeys=new List<string>();
  Action<float,float,string,int> _onSpecProduced;
  static readonly Dictionary<AnimalSpecies,int> WILD_CAP;
  const int PREY_PER_PREDATOR=6; const double PRED_RELOCATE_MAX=400d;
  readonly List<string> _crfKeyBuf=new List<string>(); readonly List<Building> _crfStores=new List<Building>();
  public const float GRAVE_LIFETIME_DAYS=7f;
  public List<PlayerGrave> PlayerGraves; int _nextGraveId;
  const float GRAVE_LOOT_RANGE=2.2f;
  static readonly int[] _fxLeafColors, _fxWindLeafColors, _fxFallLeafColors;
  readonly List<Monster> _eqpVictims=new List<Monster>();
  public static readonly EquipSlotDef[] EQUIP_SLOTS;
  public const int EXPED_MIN_POP=4, EXPED_MIN_PARTY=2, EXPED_MAX_PARTY=4;
  public const float EXPED_MAX_FRACTION=0.6f, EXPED_BASE_SEC=240f, EXPED_SEC_PER_TILE=1.6f;
  public float ExpeditionLeft, ExpeditionTotal; public int ExpeditionCx, ExpeditionCy;
  readonly List<WorkerNpc> _expPick=new List<WorkerNpc>();
  static readonly Comparison<WorkerNpc> EXP_PICK_ORDER;
  const float STRUCT_BURN_TIME=18f, MIN_IGNITE=0.2f, STRUCT_TO_TREE_CHANCE=0.18f;
  public static readonly HashSet<string> FIRE_SOURCE_BUILDINGS;
  readonly List<float> _emberX=new List<float>(), _emberY=new List<float>();
  const float LIGHTNING_MIN_RAIN=0.55f, LIGHTNING_HIT_TREE=0.14f, LIGHTNING_SOAKED=0.78f, LIGHTNING_RANGE=90f, LIGHTNING_HOLD_SECS=14f;
  readonly HashSet<Monster> _fireExcl=new HashSet<Monster>();
  readonly FishingSpot _fishSpot;
  static readonly RC.Int2[] _fishAdj4;
  readonly List<ResourceNode> _gatherTrees=new List<ResourceNode>();
  readonly List<RC.Int2> _gatherCands=new List<RC.Int2>();
  readonly List<int> _gatherExpired=new List<int>();
  readonly int[] _gatherRecentCounts;
  readonly List<string> _gatherExtras=new List<string>();
  static readonly string[] FRUIT_KINDS_DESERT, FRUIT_KINDS_TUNDRA, FRUIT_KINDS_SWAMP, FRUIT_KINDS_FOREST, FRUIT_KINDS_DEFAULT;
  readonly List<PenScan> _petPenScan=new List<PenScan>();
  readonly List<RC.Int2> _petFloodStack=new List<RC.Int2>(), _petFloodTiles=new List<RC.Int2>();
  readonly List<PenMarker> _petKeepMarkers=new List<PenMarker>();
  readonly int[] _petSpeciesCounts;
  readonly List<string> _aiSkillCdKeys=new List<string>();
  bool _rideOnPhysX;
  float _overWarnCd;
  public const float AUTO_FEED_AT=55f; const float AUTO_FEED_CD=2.5f;
  static readonly string[][] _qstGatherPools;
  static readonly Dictionary<string,float> _qstGatherValue;
  static readonly MonsterKind[] RIVAL_RAID_KINDS;
  static readonly Dictionary<string,TradeLabel> TRADE_LABEL_M;
  static readonly string[] RIVAL_SELL_KEYS, RIVAL_BUY_KEYS;
  readonly List<RivalShelter> _rivCands=new List<RivalShelter>();
  readonly List<int> _savHarvestExpired=new List<int>();
  readonly System.Text.StringBuilder _savSb=new System.Text.StringBuilder();
  readonly Dictionary<int,Monster> _savById=new Dictionary<int,Monster>();
  readonly List<Monster> _savNextMonsters=new List<Monster>();
  static readonly System.Reflection.FieldInfo[] _savMonsterFields=typeof(Monster).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public);
  readonly HashSet<string> _sklLearned=new HashSet<string>();
  readonly Dictionary<FenleZo.Data.SkillClass,float> _sklSpecDict=new Dictionary<FenleZo.Data.SkillClass,float>();
  RC.Mulberry32 _wkRng;
  readonly List<WorkerNpc> _wkIdle=new List<WorkerNpc>();
  readonly List<Building> _wkShops=new List<Building>();
  readonly List<int> _wkLeave=new List<int>();
  static readonly WorkerSpec[] OFFER_SPECS;
  readonly HashSet<int> _wkValidHomes=new HashSet<int>();
  static readonly RC.Int2[] TIDY_RING;
  static readonly int[] AXE_RATES_PCT;
  static readonly float[] AXE_RATES;
  public bool TrailsEnabled;
  const float TRAIL_W_PLAYER=1f, TRAIL_W_WORKER=1f;
  public float TrailAnimalWeight;
  const float TRAIL_SWEEP_SEC=2f, TRAIL_REBUILD_SEC=20f;
  readonly TrailWear _trails;
  float _trailSweepAcc, _trailRebuildAcc;
  readonly List<PathStroke> _trailRebuildBuf=new List<PathStroke>();
  float _discoverCd;
  public static readonly string[] SEED_BUILDER_MATS;
  bool _seededBuilderMats;
  public bool StarterCampfireKitGranted;
  readonly List<BossSkill> _waveBossActive=new List<BossSkill>();
  static readonly WEntry[] _wthPoolTundra, _wthPoolDesert, _wthPoolVolcanic, _wthPoolSwamp, _wthPoolForest, _wthPoolGrass, _wthPoolDefault;
  static readonly string[] _wthIcons, _wthNames;
  const float WATER_FILL_RATE=0.01f, WATER_DRY_RATE=0.0022f;
  public const float DROUGHT_START_DAYS=2f, DROUGHT_FULL_DAYS=5f;
  static readonly string[] HARVEST_ITEMS;
  readonly HashSet<int> _wkClaimed=new HashSet<int>();
  readonly List<Building> _wkBuildSites=new List<Building>();
  readonly List<WorkerNpc> _wkAvail=new List<WorkerNpc>();
  readonly Dictionary<int,Building> _wkAssignedBuild=new Dictionary<int,Building>();
  readonly HashSet<Building> _wkCovered=new HashSet<Building>();
  readonly List<Building> _wkFarms=new List<Building>();
  static readonly string[] CROP_IDS;
  static readonly AnimalSpecies[] _wsMixForest, _wsMixGrass, _wsMixSwamp, _wsMixOther;
  static readonly MonsterKind[] _wsCaveShallow, _wsCaveDeep;
  RC.Mulberry32 _wsGlobalRng;

  /// <summary>
  /// Truncates to int and never goes below 6. For example HerdCap 5 gives 10, while HerdCap 2 gives
  /// max(6, 4) = 6.
  /// </summary>
  static int WildBreedNearMax(AnimalDef d){ return (int)UnityEngine.Mathf.Max(6f,d.HerdCap*2f); }
  /// <summary>
  /// The soft cap on animal count is lower on mobile: 90 against 200.
  /// </summary>
  int ANIMAL_SOFT_CAP=>Mobile?90:200;

  /// <summary>
  /// Keeps the low 16 bits of each cell coordinate, cx in the high half and cy in the low half.
  /// Negative coordinates wrap through the mask, so cx = -1 becomes 0xFFFF. Keys stay unique only
  /// while cell coordinates span fewer than 65536 values on each axis.
  /// </summary>
  static int GrazeKey(int cx,int cy){ return ((cx&0xFFFF)<<16)|(cy&0xFFFF); }
  /// <summary>
  /// Maps SeasonWarmth from -1..1 onto 0..1, blends from WINTER_REGEN_MUL up to 1, then applies the
  /// snow factor. Example: warm 0 gives season 0.25. Warm 1 with SnowDepth 0.5 gives 1 × (1 - 0.6 ×
  /// 0.5) = 0.7 of FORAGE_REGEN_PER_SEC.
  /// </summary>
  void UpdateForageRegen(float dayFloat){
    float warm=(Climate.SeasonWarmth(dayFloat)+1f)*0.5f;
    float season=WINTER_REGEN_MUL+(1f-WINTER_REGEN_MUL)*warm;
    float snow=1f-SNOW_REGEN_PENALTY*UnityEngine.Mathf.Clamp01(SnowDepth);
    _grazeRegen=FORAGE_REGEN_PER_SEC*season*snow;
  }
  /// <summary>
  /// Returns the eaten fraction of a cell right now, 0 for a cell never grazed or fully regrown. It
  /// takes the stored Eaten and subtracts the time since its Stamp multiplied by the current
  /// regrowth rate. Example: Eaten 0.8, age 100 s, regen 0.001/s gives 0.7.
  /// </summary>
  float GrazeEaten(int cx,int cy){
    int key=GrazeKey(cx,cy); GrazeCell cell;
    if(!_graze.TryGetValue(key,out cell)) return 0f;
    float age=_grazeClock-cell.Stamp;
    // An age of zero or less means the cell was stamped this tick (or the stamp is ahead of the
    // clock), so the stored value is returned unchanged.
    if(age<=0f) return cell.Eaten;
    float eaten=cell.Eaten-age*_grazeRegen;
    if(eaten<=0f){ _graze.Remove(key); return 0f; }
    // The whole age is multiplied by the current rate, so a season or snow change would otherwise
    // rewrite regrowth retroactively back to the stamp. Folding at least every half second limits
    // that to the time since the last fold, and also avoids a dictionary write on every read. The
    // updated cell is stored back under the same key.
    if(age>=0.5f){ cell.Eaten=eaten; cell.Stamp=_grazeClock; _graze[key]=cell; } // fold the regrowth back in now and then
    return eaten;
  }
  /// <summary>
  /// Rounds the point to a tile and takes that tile's biome forage. It raises that base to minBase
  /// if lower, then scales by the uneaten share of the tile's graze cell. Example: base 0.6 with
  /// the cell half eaten gives 0.3.
  /// </summary>
  float ForageAt(float x,float y,float minBase=0f){
    int tx=RC.MathJs.RoundI(x), ty=RC.MathJs.RoundI(y);
    var biome=SimDefs.CachedBiomeAt(WorldSeed,tx,ty);
    // Ocean returns 0 before minBase is applied, so a caller's floor can never make water
    // grazeable.
    if(biome==RC.BiomeType.Ocean) return 0f;
    float forage=ForageDefs.Of(biome);
    if(forage<minBase) forage=minBase;
    // A biome with no forage skips the graze lookup. This also keeps a zero base from reporting
    // forage just because the cell is uneaten.
    if(forage<=0f) return 0f;
    return forage*(1f-GrazeEaten(tx>>GRAZE_SHIFT,ty>>GRAZE_SHIFT));
  }
  /// <summary>
  /// Reads the regrown value first and then adds the bite, capped at 1. The cell is restamped to
  /// now, so regrowth restarts from the new level. Amounts of zero or less leave the map untouched
  /// and create no cell.
  /// </summary>
  void ConsumeForage(float x,float y,float amount){
    if(amount<=0f) return;
    int cx=RC.MathJs.RoundI(x)>>GRAZE_SHIFT, cy=RC.MathJs.RoundI(y)>>GRAZE_SHIFT;
    float eaten=GrazeEaten(cx,cy);
    _graze[GrazeKey(cx,cy)]=new GrazeCell{Eaten=UnityEngine.Mathf.Min(1f,eaten+amount),Stamp=_grazeClock};
  }
  public int GrazeCellCount=>_graze.Count;
  public float DebugForageAt(float x,float y){ return ForageAt(x,y); }

  /// <summary>
  /// Returns true when it has set this tick's movement target, either staying put to eat or heading
  /// to a sought cell. Grazing has hysteresis: it starts only once Hunger reaches GRAZE_HUNGER,
  /// then continues until hunger hits 0 or no cell within reach qualifies.
  /// </summary>
  bool TryGraze(Animal a,AnimalDef d,float dt){
    if(!a.Grazing){
      if(a.Hunger<GRAZE_HUNGER) return false;
      // Clearing the cooldown makes the first search happen on the same tick grazing begins, if
      // the current spot is poor.
      a.Grazing=true; a.SeekCd=0f;
    }
    float here=ForageAt(a.X,a.Y);
    if(here>=FORAGE_MIN){
      // Pins both the target and home to the current spot, so other movement logic keeps the
      // animal on the patch while it eats.
      a.Tx=a.X; a.Ty=a.Y; a.HomeX=a.X; a.HomeY=a.Y;
      // Example: forage 0.5 and dt 1 s lowers hunger by 1 × 0.03 × 0.5 = 0.015. The animal eats
      // faster on richer ground.
      a.Hunger=UnityEngine.Mathf.Max(0f,a.Hunger-dt*GRAZE_RATE*here);
      // Bigger animals deplete the cell faster. Size 2 over 1 s removes 2 × 0.009 = 0.018 of the
      // cell's forage.
      ConsumeForage(a.X,a.Y,dt*d.Size*BITE_PER_SIZE);
      // Kept at zero while eating, so the tick the patch drops below FORAGE_MIN triggers an
      // immediate search instead of waiting out GRAZE_SEARCH_CD.
      a.SeekCd=0f;
      // A full meal ends grazing and clears the seek target, so the next hungry spell starts a
      // fresh search. A heal-coloured float text marks the moment.
      if(a.Hunger<=0f){ a.Grazing=false; a.SeekX=float.NaN; SpawnFloat(a.X,a.Y-0.2f,"",FloatKind.Heal,0x9AD06A,null); }
      return true;
    }
    // Searches at most every GRAZE_SEARCH_CD seconds. Between searches the animal keeps walking to
    // the last chosen cell.
    a.SeekCd-=dt;
    if(a.SeekCd<=0f){
      a.SeekCd=GRAZE_SEARCH_CD;
      float gx,gy;
      // With no qualifying cell nearby the animal stops grazing altogether. It re-enters only
      // through the hunger check on a later tick.
      if(!FindGrazeSpot(a,out gx,out gy)){ a.Grazing=false; a.SeekX=float.NaN; return false; }
      a.SeekX=gx; a.SeekY=gy;
    }
    // NaN marks that no spot has been chosen yet, so the caller gets false and can pick other
    // behaviour.
    if(float.IsNaN(a.SeekX)) return false;
    a.Tx=a.SeekX; a.Ty=a.SeekY;
    return true;
  }
  /// <summary>
  /// Picks the neighbouring cell centre with the best forage-to-distance score. It returns false,
  /// with gx and gy left at 0, when no neighbour reaches FORAGE_MIN.
  /// </summary>
  bool FindGrazeSpot(Animal a,out float gx,out float gy){
    gx=gy=0f;
    int cx=RC.MathJs.RoundI(a.X)>>GRAZE_SHIFT, cy=RC.MathJs.RoundI(a.Y)>>GRAZE_SHIFT;
    float best=0f;
    for(int dx=-GRAZE_SEARCH_CELLS;dx<=GRAZE_SEARCH_CELLS;dx++)
      for(int dy=-GRAZE_SEARCH_CELLS;dy<=GRAZE_SEARCH_CELLS;dy++){
        // The animal's own cell is skipped. TryGraze only searches after finding that spot below
        // FORAGE_MIN, though the rest of that cell is not rechecked.
        if(dx==0&&dy==0) continue;
        // Shifting back by GRAZE_SHIFT gives the cell's first tile, and +4 (half of 8) gives its
        // centre.
        float px=((cx+dx)<<GRAZE_SHIFT)+4, py=((cy+dy)<<GRAZE_SHIFT)+4; // cell centre
        float f=ForageAt(px,py);
        if(f<FORAGE_MIN) continue;
        // Distance is discounted gently. Forage 0.6 at 16 tiles scores 0.6 / 17 ≈ 0.035, which
        // beats forage 0.3 at 8 tiles at 0.3 / 9 ≈ 0.033, so a richer patch can win despite being
        // twice as far.
        float score=f/(1f+BaseDefs.Hyp(px-a.X,py-a.Y));
        // Strictly-greater comparison means ties keep the first cell in scan order: dx ascending,
        // then dy ascending.
        if(score<=best) continue;
        best=score; gx=px; gy=py;
      }
    return best>0f;
  }
  /// <summary>
  /// Every PRED_ROAM_CD seconds, scans all animals for the nearest adult, non-pet, non-carnivore
  /// prey that this species can hunt, within PRED_ROAM_SIGHT. It shares SeekX and SeekCd with
  /// grazing, so one animal's grazing and roaming overwrite each other's seek state.
  /// </summary>
  bool TryRoamToPrey(Animal a,float dt){
    a.SeekCd-=dt;
    if(a.SeekCd<=0f){
      a.SeekCd=PRED_ROAM_CD;
      // Seeding the best distance with sight squared applies the range limit and lets all
      // comparisons use squared distances without a square root.
      var all=Animals; float bestD2=PRED_ROAM_SIGHT*PRED_ROAM_SIGHT, px=0f, py=0f; bool found=false;
      for(int i=0;i<all.Count;i++){
        var prey=all[i];
        if(prey==a||prey.Stage!=AnimalStage.Adult||prey.Pet) continue;
        if(FenleZo.Sim.Animals.ANIMAL_DEFS[prey.Species].Diet==AnimalDiet.Carnivore||!AnimalEthology.CanHunt(a.Species,prey.Species)) continue;
        float dx=prey.X-a.X, dy=prey.Y-a.Y, d2=dx*dx+dy*dy;
        if(d2<bestD2){ bestD2=d2; px=prey.X; py=prey.Y; found=true; }
      }
      // When nothing is in sight the previous SeekX is kept, so the predator finishes walking to
      // the last known prey position.
      if(found){ a.SeekX=px; a.SeekY=py; }
    }
    if(float.IsNaN(a.SeekX)) return false;
    // Within 2 tiles of the seek point the point is cleared and false is returned, so the caller's
    // own chase or idle logic takes over there.
    if(BaseDefs.Hyp(a.SeekX-a.X,a.SeekY-a.Y)<2f){ a.SeekX=float.NaN; return false; }
    a.Tx=a.SeekX; a.Ty=a.SeekY; a.HomeX=a.X; a.HomeY=a.Y;
    // Roaming counts as travel, not an active hunt. A predator still marked Hunt is dropped back
    // to its calm state while it closes distance.
    if(a.State==AnimalState.Hunt) a.State=CalmState(a);
    return true;
  }
  /// <summary>
  /// Gives the satiation from a kill as 0.9 times the prey-to-predator size ratio, clamped to
  /// 0.45..1. Prey size 1 for a size-2 predator gives 0.45, equal sizes give 0.9, and prey three
  /// times larger caps at 1. The 0.01 floor keeps a zero-size predator from dividing by zero.
  /// </summary>
  static float KillSatiation(AnimalDef pred,AnimalDef prey){
    return UnityEngine.Mathf.Clamp(prey.Size/UnityEngine.Mathf.Max(0.01f,pred.Size)*0.9f,0.45f,1f);
  }
}
}
