/*
 * Shared tuning constants, lookup tables and small helpers for the simulation, all held in static
 * state. Two bounded caches, keyed by a packed tile coordinate and tied to one world seed, memoize
 * WorldGen biome and height lookups. HeightPassable reads through those caches. The movement
 * helpers depend on static hooks, chiefly NavCtxRef and RoadTileRef, that other code assigns;
 * while NavCtxRef is null, MoveToward only measures distance and ComputeTilePath falls back to
 * straight stepping. One shared Mulberry32 generator feeds Random01 and RollDamage, and SeedRandom
 * can replace it.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.World;

namespace FenleZo.Sim
{
    /// <summary>
    /// A stroke made of a point list plus a kind and an erase flag.
    /// </summary>
    public sealed class PathStroke
    {
        public PathKind Kind;
        public float R;
        public bool Erase;
        /// <summary>
        /// Initialized to an empty list, so a new stroke never has null Pts and points can be
        /// appended straight away.
        /// </summary>
        public List<Vec2> Pts = new List<Vec2>();
    }

    public static class SimDefs
    {
        /// <summary>
        /// Both this array and DIFFICULTY_KO have three entries, so an index valid for one is valid
        /// for the other.
        /// </summary>
        public static readonly float[] DIFF_GROWTH = { 1.05f, 1.08f, 1.12f };
        public static readonly string[] DIFFICULTY_KO = { "완만", "보통", "가파름" };

        /// <summary>
        /// Pools are indexed by tier, and PickKind clamps the tier to 3, so every tier above 3
        /// draws from the last pool. A repeated entry raises that kind's odds: Slime fills 2 of the
        /// 4 slots in pool 0, so it is picked half the time.
        /// </summary>
        public static readonly MonsterKind[][] KIND_POOLS = {
            new[] { MonsterKind.Slime, MonsterKind.Slime, MonsterKind.Skeleton, MonsterKind.SplitSlime },
            new[] { MonsterKind.Skeleton, MonsterKind.SkeletonArcher, MonsterKind.Slime, MonsterKind.SplitSlime },
            new[] { MonsterKind.Orc, MonsterKind.OrcArcher, MonsterKind.SkeletonArcher, MonsterKind.Troll },
            new[] { MonsterKind.Orc, MonsterKind.OrcArcher, MonsterKind.OrcMage, MonsterKind.SkeletonShaman, MonsterKind.Troll },
        };

        /// <summary>
        /// Keys follow the item key strings that ItemKey produces for wood, stone and ore, plus a
        /// few others; any key not listed has no icon.
        /// </summary>
        public static readonly Dictionary<string, string> COST_ICON = new Dictionary<string, string>
        {
            ["wood"] = "🪵", ["stone"] = "🪨", ["flint"] = "🔥", ["ingot_T1"] = "🧱", ["ore_T2"] = "🔩",
        };
        /// <summary>
        /// ItemKey maps ore tiers 0 to 4 to "ore_T1" to "ore_T5", and each of those keys has an
        /// entry here.
        /// </summary>
        public static readonly Dictionary<string, string> UP_ICON = new Dictionary<string, string>
        {
            ["wood"] = "🪵", ["stone"] = "🪨", ["ore_T1"] = "🥉", ["ore_T2"] = "🥈", ["ore_T3"] = "🥇",
            ["ore_T4"] = "💠", ["ore_T5"] = "💎",
        };

        private const int BIOME_CACHE_MAX = 512;
        private static readonly Dictionary<int, BiomeType> _biomeCache = new Dictionary<int, BiomeType>(BIOME_CACHE_MAX);
        private static readonly Queue<int> _biomeCacheOrder = new Queue<int>(BIOME_CACHE_MAX);
        /// <summary>
        /// A key is (tx + 16384) * 32768 + (ty + 16384). It is one-to-one only while both
        /// coordinates stay within [-16384, 16383]; at the top corner it reaches 2^30 - 1, which
        /// still fits in an int. Tile (0, 0) packs to 536887296.
        /// </summary>
        private const int _TILE_KEY_OFFSET = 16384;
        private const int _TILE_KEY_STRIDE = 32768;
        /// <summary>
        /// Starts at 0, so the first call with seed 0 clears nothing, which is harmless because
        /// both caches start empty.
        /// </summary>
        private static int _worldCacheSeed;
        private const int HEIGHT_CACHE_MAX = 512;

        /// <summary>시드가 바뀔 때만 캐시를 무효화.</summary>
        private static void EnsureWorldCacheSeed(int seed)
        {
            // Both caches share this single seed field, so a call to either cache with a new seed
            // empties both. Callers that alternate between two seeds rebuild the caches on every
            // switch.
            if (_worldCacheSeed == seed) return;
            _worldCacheSeed = seed;
            _biomeCache.Clear();
            _biomeCacheOrder.Clear();
            _heightCache.Clear();
            _heightCacheOrder.Clear();
        }

        /// <summary>
        /// On a miss it asks WorldGen and stores the result. Eviction is first-in-first-out, not
        /// least-recently-used: a hit does not refresh a key's place in the queue. A key is
        /// enqueued only on a miss, so the queue and the dictionary always hold the same keys.
        /// </summary>
        public static BiomeType CachedBiomeAt(int seed, int tx, int ty)
        {
            EnsureWorldCacheSeed(seed);
            int key = (tx + _TILE_KEY_OFFSET) * _TILE_KEY_STRIDE + (ty + _TILE_KEY_OFFSET);
            if (_biomeCache.TryGetValue(key, out var v)) return v;
            v = WorldGen.BiomeAt(seed, tx, ty);
            // Once 512 entries are stored, the oldest inserted key is removed before the new one
            // goes in, so the count never goes above BIOME_CACHE_MAX.
            if (_biomeCache.Count >= BIOME_CACHE_MAX)
                _biomeCache.Remove(_biomeCacheOrder.Dequeue());
            _biomeCache[key] = v;
            _biomeCacheOrder.Enqueue(key);
            return v;
        }

        private static readonly Dictionary<int, float> _heightCache = new Dictionary<int, float>(HEIGHT_CACHE_MAX);
        private static readonly Queue<int> _heightCacheOrder = new Queue<int>(HEIGHT_CACHE_MAX);

        /// <summary>
        /// Works the same way as CachedBiomeAt, with its own dictionary and queue, and narrows
        /// WorldGen's height to float before storing it.
        /// </summary>
        public static float CachedHeightAt(int seed, int tx, int ty)
        {
            EnsureWorldCacheSeed(seed);
            int key = (tx + _TILE_KEY_OFFSET) * _TILE_KEY_STRIDE + (ty + _TILE_KEY_OFFSET);
            if (_heightCache.TryGetValue(key, out var h)) return h;
            h = (float)WorldGen.HeightAt(seed, tx, ty);
            if (_heightCache.Count >= HEIGHT_CACHE_MAX)
                _heightCache.Remove(_heightCacheOrder.Dequeue());
            _heightCache[key] = h;
            _heightCacheOrder.Enqueue(key);
            return h;
        }

        /// <summary>한 칸 오를 수 있는 고도 차.</summary>
        public const float MAX_HEIGHT_DIFF = 9f;
        public const float WADE_MIN_HEIGHT = 1f;
        public const float PLAYER_HEIGHT_M = 1f;
        public const float LAYER_M = 0.125f;
        public const float SWIM_SUBMERGE_FRAC = 0.5f;
        public const float DIVE_SPEED = 1.15f;
        public const float DIVE_RISE_SPEED = 0.55f;
        public const float DIVE_FLOOR_CLEAR = 0.18f;
        public const float RENDER_SUBMERGE_FRAC = 0.62f;
        public const float SWIM_MIN_HEIGHT = -1f;
        /// <summary>
        /// These mutable static flags are global to the simulation; any code that sets them changes
        /// behaviour for every caller.
        /// </summary>
        public static bool SwimAllowed;
        public static bool RideShipMode;
        public static bool RideLandMode;

        /// <summary>
        /// ComputeTilePath forces this on for the length of its own search and then restores the
        /// previous value.
        /// </summary>
        public static bool BfsEnabled;
        /// <summary>
        /// While null, MoveToward moves nothing, and ComputeTilePath skips the Nav search and uses
        /// straight stepping.
        /// </summary>
        public static INavCtx NavCtxRef;
        /// <summary>
        /// Called with the mover's position rounded to whole tiles.
        /// </summary>
        public static Func<int, int, bool> RoadTileRef;
        public static Func<int, int, bool> MoveBlocked;
        public static int HeightCheckSeed;
        public static bool NavUnderground;

        /// <summary>
        /// Applied in MoveToward when the mover stands on a road tile; for example, a speed of 2
        /// becomes 3.
        /// </summary>
        public const float ROAD_SPEED_MUL = 1.5f;

        /// <summary>
        /// The four orthogonal steps come first, then the four diagonals.
        /// </summary>
        public static readonly Int2[] DIRS8 = {
            new Int2(0, 1), new Int2(1, 0), new Int2(0, -1), new Int2(-1, 0),
            new Int2(1, 1), new Int2(1, -1), new Int2(-1, 1), new Int2(-1, -1),
        };


        public static readonly AptitudeMeta[] APTITUDE_META =
        {
            new AptitudeMeta("🔨", "건축", "공사장에 먼저 달려가 건물을 빠르게 짓는다"),
            new AptitudeMeta("⚔️", "전투", "몬스터를 멀리서도 찾아 적극 토벌하고 잘 싸운다"),
            new AptitudeMeta("⛏", "채집", "나무·돌·광석을 더 빠르고 많이 캔다"),
            new AptitudeMeta("🌾", "농사", "농지에 씨를 뿌리고 길러 수확하며, 과일도 딴다"),
            new AptitudeMeta("🏠", "생활", "거점에 머물며 살림을 돌보고 주변의 사기를 북돋운다"),
        };

        /// <summary>
        /// Weighted by repetition across nine slots. A uniform index pick gives Gather 3/9, Build
        /// and Farm 2/9 each, and Combat and Life 1/9 each.
        /// </summary>
        public static readonly Aptitude[] APTITUDE_POOL =
        {
            Aptitude.Gather, Aptitude.Gather, Aptitude.Gather,
            Aptitude.Build, Aptitude.Build,
            Aptitude.Farm, Aptitude.Farm,
            Aptitude.Combat, Aptitude.Life,
        };

        /// <summary>
        /// Five entries, matched by index to the five keys in VILLAGER_PERS_KEYS; for example, the
        /// first entry belongs to Cheerful. In every entry, Emotes, Idle and Lines each have four
        /// items, and some items are empty strings.
        /// </summary>
        public static readonly PersParam[] VILLAGER_PERS = new[]
        {
            new PersParam
            {
                Spd = 2.0f, WanderR = 9.0f, PauseMin = 0.6f, PauseMax = 1.8f, Social = 1.60f,
                ChatDurMin = 2.5f, ChatDurMax = 4.0f, EmoteEvery = 1.00f,
                Emotes = new[] { "🙂", "✨", "💭", "✨" },
                Idle = new[] { "Standing_Dancing", "Standing_Singing", "Wave", "" },
                Lines = new[] { "안녕! 오늘 기분 최고야!", "같이 놀자~", "헤헤 반가워!", "날씨 좋다!" },
            },
            new PersParam
            {
                Spd = 1.2f, WanderR = 4.0f, PauseMin = 1.6f, PauseMax = 3.6f, Social = 0.4f,
                ChatDurMin = 1.4f, ChatDurMax = 2.6f, EmoteEvery = 1.9f,
                Emotes = new[] { "💕", "💕", "😳", "…" },
                Idle = new[] { "Standing_Texting", "", "", "" },
                Lines = new[] { "아, 안녕...", "으응...", "(수줍게 웃는다)", "나… 나중에 봐" },
            },
            new PersParam
            {
                Spd = 1.7f, WanderR = 8.0f, PauseMin = 0.6f, PauseMax = 1.8f, Social = 2.0f,
                ChatDurMin = 3.0f, ChatDurMax = 5.0f, EmoteEvery = 0.9f,
                Emotes = new[] { "🤝", "🤝", "🤝", "" },
                Idle = new[] { "Wave", "Thumbs_Up_Gesture", "Standing_Talking", "" },
                Lines = new[] { "어서 와! 잘 지냈어?", "오랜만이야~", "뭐 도와줄 거 없어?", "밥은 먹었어?" },
            },
            new PersParam
            {
                Spd = 1.5f, WanderR = 6.0f, PauseMin = 1.2f, PauseMax = 2.8f, Social = 0.6f,
                ChatDurMin = 1.4f, ChatDurMax = 2.6f, EmoteEvery = 1.6f,
                Emotes = new[] { "😠", "😠", "흥", "⋯" },
                Idle = new[] { "Standing_Shouting", "Idle_Cleaning_Sweeping", "", "" },
                Lines = new[] { "흥, 뭐야.", "바쁘니까 짧게.", "…그래.", "쯧, 시끄럽네." },
            },
            new PersParam
            {
                Spd = 1.8f, WanderR = 11.0f, PauseMin = 0.4f, PauseMax = 1.2f, Social = 1.1f,
                ChatDurMin = 2.0f, ChatDurMax = 3.6f, EmoteEvery = 1.2f,
                Emotes = new[] { "❓", "❓", "❓", "" },
                Idle = new[] { "Standing_Texting", "Make_Ok_Gesture", "", "" },
                Lines = new[] { "그거 뭐야? 신기하다", "어디 갔다 왔어?", "오~ 궁금한데?", "저쪽에 뭐 있을까?" },
            },
        };

        /// <summary>
        /// Order must match VILLAGER_PERS, because the two arrays are paired by index.
        /// </summary>
        public static readonly Personality[] VILLAGER_PERS_KEYS =
        {
            Personality.Cheerful, Personality.Shy, Personality.Friendly, Personality.Grumpy, Personality.Curious,
        };

        public const float FRIEND_THRESHOLD = 45f;

        public const float PLAYER_MOVE_SPEED_MUL = 0.5f;

        public const float PLAYER_LOCO_ANIM_COMP = 2f;

        public const float MONSTER_SPEED_VS_PLAYER_RUN = 0.92f;

        /// <summary>
        /// Five rows, the same count as WEATHER_SIGHT_MUL, so both can be indexed by the same
        /// weather index.
        /// </summary>
        public static readonly WeatherMod[] WEATHER_MODS =
        {
            new WeatherMod(1.0f, 1.0f, 0f),
            new WeatherMod(0.85f, 1.0f, 0.10f),
            new WeatherMod(1.0f, 0.90f, 0f),
            new WeatherMod(0.70f, 1.0f, 0f),
            new WeatherMod(0.85f, 0.88f, 0.10f),
        };

        public static readonly float[] WEATHER_SIGHT_MUL = { 1.0f, 0.9f, 0.85f, 0.6f, 0.75f };

        public const float GROW_DAYS = 5f;
        /// <summary>
        /// With GROW_DAYS, growth lasts 5 × 232 = 1160 seconds of simulation time.
        /// </summary>
        public const float DAY_SECS = 232f;

        public const float TAME_SIGHT = 7f;

        /// <summary>
        /// Only three species have bait entries; any other species has no key here.
        /// </summary>
        public static readonly Dictionary<AnimalSpecies, string[]> TAME_BAIT = new Dictionary<AnimalSpecies, string[]>
        {
            [AnimalSpecies.Wolf] = new[] { "bone" },
            [AnimalSpecies.Cat] = new[] { "meat" },
            [AnimalSpecies.Fox] = new[] { "meat" },
        };

        public const float BAIT_HUNGER = 0.45f;

        public const float PRED_LEASH = 13f;
        public const float PRED_HUNT_SIGHT = 14f;

        public const float PET_MON_SIGHT = 7f;
        public const float PET_STARVE_DAYS = 4f;
        public const float PET_EAT_HUNGER = 0.8f;

        public const string FISHING_ROD = "equipment_meleeweapon1h_basic_wand_fishingrod";
        public const float OIL_DRILL_SECS = 30f;

        public const float GRAVE_SECS = 5f;

        public const int CAUGHT_MAX = 8;
        public const float CAUGHT_SECS = 60f;

        public const float TREE_BREED_INTERVAL = 8f;
        public const int TREE_BREED_SAMPLE = 6;
        public const int TREE_NEIGHBOR_MIN = 2;
        public const int TREE_NEIGHBOR_RANGE = 2;
        public const float TREE_SPROUT_PROB = 0.35f;
        public const int TREE_AREA_CAP = 12;
        public const int TREE_AREA_RADIUS = 3;

        public struct TreeColor { public int Trunk, Leaf; public TreeColor(int trunk, int leaf) { Trunk = trunk; Leaf = leaf; } }
        /// <summary>
        /// Same pair as the first (and the last) entry of GATHER_TREE_COLORS.
        /// </summary>
        public static readonly TreeColor GATHER_TREE_DEFAULT = new TreeColor(0x7A4C28, 0x48B460);
        public static readonly TreeColor[] GATHER_TREE_COLORS =
        {
            new TreeColor(0x7A4C28, 0x48B460), new TreeColor(0x6A3A18, 0x38A048),
            new TreeColor(0x8A6030, 0xBCA050), new TreeColor(0x6A5040, 0x90B8C0),
            new TreeColor(0x5A3418, 0x4C6E42), new TreeColor(0x3C2E10, 0x386C38),
            new TreeColor(0x6A5840, 0x5E7E4C), new TreeColor(0x7A4C28, 0x48B460),
        };

        public static readonly int[] GATHER_ORE_COLORS = { 0xF0C090, 0xC0CAD0, 0xF0F0FF, 0x88AAFF, 0xFFF0A0, 0xE0E8F0, 0xFFE070, 0x5A8CFF, 0x5CF0A8, 0xE6FFFF, 0xFF6A82 };
        public static readonly int[] ROCK_DUST_COLORS = { 0xB8BCC2, 0x8C9098, 0xA89E80, 0x8D9A86 };

        public const int PEN_MIN_TILES = 12;
        public const int PEN_MAX_TILES = 260;

        /// <summary>
        /// Seven entries, one for each kind that FloatKindUtil handles, read by the enum's integer
        /// value.
        /// </summary>
        public static readonly float[] FLOAT_LIFE = { 2.0f, 2.1f, 2.1f, 1.6f, 1.1f, 1.1f, 0.95f };

        /// <summary>
        /// Indexes the array by the enum's integer value, so a value outside 0 to 6 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static float FloatLife(FloatKind k) => FLOAT_LIFE[(int)k];

        /// <summary>
        /// RollDamage scales attack by 1 - def / (def + 24), so a defense of 24 halves damage and a
        /// defense of 72 leaves a quarter.
        /// </summary>
        public const float DEF_K = 24f;
        public const float MELEE_HIT_DELAY = 0.13f;

        public const float GATHER_RANGE = 1.2f;

        /// <summary>
        /// Tree, Rock and OilDrill have fixed values and ignore tier. Every other type gets 20 +
        /// tier × 8; for example, tier 2 gives 36.
        /// </summary>
        public static float NodeMaxHp(ResourceNodeType type, int tier)
        {
            if (type == ResourceNodeType.Tree) return 10;
            if (type == ResourceNodeType.Rock) return 30f;
            if (type == ResourceNodeType.OilDrill) return 9999;
            return 20 + tier * 8;
        }
        /// <summary>
        /// The tier is zero-based for ore, so tier 0 yields "ore_T1". The first three types ignore
        /// tier.
        /// </summary>
        public static string ItemKey(ResourceNodeType t, int tier)
        {
            if (t == ResourceNodeType.Tree) return "wood";
            if (t == ResourceNodeType.Rock) return "stone";
            if (t == ResourceNodeType.OilDrill) return "crude_oil";
            return "ore_T" + (tier + 1);
        }

        public const float ARROW_FLY_SPEED = 14f;
        public const float BOLT_FLY_SPEED = 16f;
        public const float PROJ_LIFE_MIN = 0.20f;
        public const float PROJ_LIFE_MAX = 0.90f;
        public const float BOW_DRAW_TIME = 0.34f;
        public const float MAGIC_CAST_TIME = 0.85f;
        public const float MON_BOW_DRAW = 0.5f;
        public const float MON_MAGIC_CAST = 1.0f;
        public const float MON_MELEE_WINDUP = 0.42f;
        public const float MON_WINDUP_HALF_ANGLE = 55f;
        public const float CAVE_DISCOVER_R = 26f;
        public const float MELEE_WHIFF_TOLERANCE = 0.55f;
        public const float GATHER_SWING = 0.9f;
        public const float BARE_TREE_DMG = 0.7f;
        public const float BARE_HAND_ATK = 3f;

        public const float CARRY_BASE_KG = 35f;
        public const float CARRY_PER_STR = 3f;
        public const float OVERLOAD_SLOW = 0.6f;
        public const float OVERLOAD_SLOW_HARD = 0.35f;
        public const float OVERLOAD_HARD_RATIO = 1.5f;

        public const float SPECIALTY_DROP_CHANCE = 0.14f;
        public const float THIRST_DRAIN = 0.7f;
        public const float THIRST_HP_DRAIN = 2.5f;
        public const float DRINK_RECOVER = 35f;

        public const float DODGE_DIST = 2.6f;
        public const float DODGE_DUR = 0.28f;
        public const float DODGE_IFRAME = 0.34f;
        public const float DODGE_CD = 0.9f;
        public const float DODGE_STAMINA = 25f;

        public const float FIRE_BURN_TIME = 9f;
        public const float FIRE_SPREAD_R = 2.6f;
        public const float FIRE_SPREAD_CHANCE = 0.32f;

        public const float RESPAWN_TIME = 3f;
        public const float LOW_HP = 0.28f;
        public const float ENGAGE_NEAR = 5f;

        public const bool SKILL_FRAGMENT_DROP = true;

        public const float MIXER_HIT_CD = 0.45f;
        public const float MIXER_VIEW_R = 24f;

        public const float STRUCT_BOMB_CD = 0.6f;
        public const float TESLA_RANGE = 5f; public const float TESLA_CD = 1.1f; public const int TESLA_MAX_TARGETS = 3;
        public const float TURRET_RANGE = 9f; public const float TURRET_FIRE_BASE = 1.0f;
        public const float TURRET_TURN_SPEED = 7f; public const float TURRET_AIM_SIGN = 1f;

        public const float JUMP_WINDUP = 0.13f;
        public const float JUMP_V0 = 6f, JUMP_GRAV = 22f;
        public const float RUN_SPEED_MUL = 1.75f;
        public const float WALK_SPEED_MUL = 0.62f;

        /// <summary>
        /// Seeded from Environment.TickCount cast to uint, so a negative tick count wraps to a
        /// large unsigned seed.
        /// </summary>
        static Mulberry32 _rand = Rng.Mulberry((uint)Environment.TickCount);

        /// <summary>
        /// The tier is clamped only from above, so a negative tier indexes outside KIND_POOLS and
        /// throws. The generator is passed by ref, so the caller's state advances. Example:
        /// NextDouble 0.6 with a four-kind pool gives floor(2.4) = 2, the third kind.
        /// </summary>
        public static MonsterKind PickKind(int tier, ref Mulberry32 rng)
        {
            MonsterKind[] a = KIND_POOLS[Math.Min(tier, 3)];
            return a[(int)Math.Floor(rng.NextDouble() * a.Length)];
        }

        public static float DiveHeadUnder => 0.38f;

        /// <summary>
        /// A move is always passable when either end is a Sea tile. Otherwise only the climb is
        /// limited: going from height 2 to 12 (a rise of 10, more than 9) is blocked, while going
        /// from 12 to 2 (a difference of -10) passes.
        /// </summary>
        public static bool HeightPassable(int seed, int fromX, int fromY, int toX, int toY)
        {
            if (CachedBiomeAt(seed, toX, toY) == BiomeType.Sea) return true;
            if (CachedBiomeAt(seed, fromX, fromY) == BiomeType.Sea) return true;
            float hc = CachedHeightAt(seed, fromX, fromY);
            return CachedHeightAt(seed, toX, toY) - hc <= MAX_HEIGHT_DIFF;
        }

        /// <summary>
        /// Rounds the direction's angle to the nearest multiple of 45° and returns that unit
        /// vector. Example: (1, 0.5) has an angle of about 0.464 rad, or 0.59 eighths of a
        /// half-turn, which rounds to 1, giving (0.707, 0.707). A zero vector gives atan2 = 0, so
        /// the result is (1, 0).
        /// </summary>
        public static void Snap8(float dx, float dy, out float ox, out float oy)
        {
            double a = MathJs.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            ox = (float)Math.Cos(a);
            oy = (float)Math.Sin(a);
        }

        /// <summary>
        /// Without NavCtxRef it returns the straight-line distance to the goal and leaves the mover
        /// where it is. Otherwise it adds the road bonus, judged at the mover's current rounded
        /// tile, and returns whatever Nav.NavMove returns.
        /// </summary>
        public static float MoveToward(INavMover b, float gx, float gy, float speed, float dt)
        {
            if (NavCtxRef == null) return UnityEngine.Mathf.Sqrt((gx - b.X) * (gx - b.X) + (gy - b.Y) * (gy - b.Y));
            float effSpeed = speed;
            if (RoadTileRef != null && RoadTileRef(MathJs.RoundI(b.X), MathJs.RoundI(b.Y)))
                effSpeed *= ROAD_SPEED_MUL;
            return Nav.NavMove(b, gx, gy, effSpeed, dt, NavCtxRef);
        }

        /// <summary>
        /// When a Nav search runs and finds a path, the start tile is put first, followed by the
        /// search result. If the start equals the destination, NavCtxRef is null, or the search
        /// returns nothing, it steps each axis one tile toward the target per step, moving
        /// diagonally until one axis lines up and then straight. Example: from (0,0) to (3,1) it
        /// gives (0,0), (1,1), (2,1), (3,1). Stepping stops after 256 steps, so a farther target
        /// yields a path that ends short.
        /// </summary>
        public static List<Int2> ComputeTilePath(int sx, int sy, int dx, int dy)
        {
            if (NavCtxRef != null && (sx != dx || sy != dy))
            {
                bool prev = BfsEnabled;
                BfsEnabled = true;
                var r = Nav.FindPath(sx, sy, dx, dy, NavCtxRef);
                BfsEnabled = prev;
                if (r != null && r.Count > 0)
                {
                    var p0 = new List<Int2>(r.Count + 1);
                    p0.Add(new Int2(sx, sy));
                    p0.AddRange(r);
                    return p0;
                }
            }
            var path = new List<Int2> { new Int2(sx, sy) };
            int tx = sx, ty = sy, g = 0;
            while ((tx != dx || ty != dy) && g++ < 256)
            {
                tx += (int)MathJs.Sign(dx - tx);
                ty += (int)MathJs.Sign(dy - ty);
                path.Add(new Int2(tx, ty));
            }
            return path;
        }

        /// <summary>
        /// Returns null for any kind not listed.
        /// </summary>
        public static string MKindName(MonsterKind k)
        {
            switch (k)
            {
                case MonsterKind.Slime: return "슬라임";
                case MonsterKind.Skeleton: return "해골";
                case MonsterKind.Orc: return "오크";
                case MonsterKind.SkeletonArcher: return "해골 궁수";
                case MonsterKind.OrcArcher: return "오크 궁수";
                case MonsterKind.OrcMage: return "오크 마법사";
                case MonsterKind.Troll: return "트롤";
                case MonsterKind.SplitSlime: return "분열 슬라임";
                case MonsterKind.SkeletonShaman: return "해골 소환사";
                default: return null;
            }
        }

        /// <summary>
        /// Only four kinds have an element; every other kind returns null.
        /// </summary>
        public static AttrKind? MKindElement(MonsterKind k)
        {
            switch (k)
            {
                case MonsterKind.OrcMage: return AttrKind.Fire;
                case MonsterKind.SkeletonArcher: return AttrKind.Thunder;
                case MonsterKind.SkeletonShaman: return AttrKind.Dark;
                case MonsterKind.Troll: return AttrKind.Earth;
                default: return null;
            }
        }

        /// <summary>
        /// Example: attack 30 and defense 24 give 30 × (1 - 24/48) = 15, and a critical hit at ×1.6
        /// gives 24. The result is rounded and never drops below 1. Each call draws from the shared
        /// generator, so it advances the Random01 sequence.
        /// </summary>
        public static FixedDamage RollDamage(float atk, float def, float critChance = 0.15f, float critMul = 1.6f)
        {
            double n = atk * (1d - def / (def + (double)DEF_K));
            bool crit = Random01() < critChance;
            if (crit) n *= critMul;
            return new FixedDamage(Math.Max(1f, (float)MathJs.Round(n)), crit);
        }

        public static float Random01() => _rand.NextFloat();
        /// <summary>
        /// Replaces the shared generator used by both Random01 and RollDamage.
        /// </summary>
        public static void SeedRandom(uint seed) => _rand = Rng.Mulberry(seed);
    }

    internal struct WEntry { public WeatherKind K; public float W; public WEntry(WeatherKind k, float w) { K = k; W = w; } }

    /// <summary>
    /// ToKey and Parse map the same seven kinds in opposite directions. An unlisted enum value
    /// becomes "dmg", and an unknown string, including null, parses to Dmg.
    /// </summary>
    public static class FloatKindUtil
    {
        public static string ToKey(FloatKind k)
        {
            switch (k)
            {
                case FloatKind.Dmg: return "dmg";
                case FloatKind.Crit: return "crit";
                case FloatKind.Skill: return "skill";
                case FloatKind.Xp: return "xp";
                case FloatKind.Heal: return "heal";
                case FloatKind.Buff: return "buff";
                case FloatKind.Dot: return "dot";
                default: return "dmg";
            }
        }

        public static FloatKind Parse(string s)
        {
            switch (s)
            {
                case "crit": return FloatKind.Crit;
                case "skill": return FloatKind.Skill;
                case "xp": return FloatKind.Xp;
                case "heal": return FloatKind.Heal;
                case "buff": return FloatKind.Buff;
                case "dot": return FloatKind.Dot;
                default: return FloatKind.Dmg;
            }
        }
    }

    /// <summary>
    /// Immutable pair of an icon string and a color packed into an int.
    /// </summary>
    public readonly struct SkillVisual
    {
        public readonly string Icon;
        public readonly int Color;
        public SkillVisual(string icon, int color)
        {
            Icon = icon;
            Color = color;
        }
    }
}
