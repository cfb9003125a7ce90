/*
 * Declares the simulation's shared enums, small value structs and interfaces, none of which has
 * behavior. The structs are plain field bundles, so a default instance has zeroed numbers, false
 * flags and null references. INavCtx, INavMover, ICraftHost, ISkillCtx and IRidePhysicsProvider
 * declare only member signatures. Many enums give extra names to existing values, so aliased names
 * compare equal and cannot be told apart once stored.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    public enum AcceptQuestResult { Ok, Busy, None }
    public enum ActionStatKey { Combat, Gather, Craft, Build, Explore, Life }

    /// <summary>
    /// Has one float field for each ActionStatKey member, declared in the same order.
    /// </summary>
    public struct ActionStats
    {
        public float Combat;
        public float Gather;
        public float Craft;
        public float Build;
        public float Explore;
        public float Life;
    }

    public enum AnimalDiet { Herbivore, Carnivore }
    public enum AnimalSex { M, F, Male = M, Female = F }
    /// <summary>
    /// BabyGoat equals Goat and BabyRabbit equals Rabbit. Rooster and Hen both equal Chicken, and
    /// Goose equals Duck, so a stored species never records age or sex.
    /// </summary>
    public enum AnimalSpecies { Chicken, Duck, Pig, Cow, Wolf, Cat, Deer, Boar, Fox, Bear, Tiger, Lion, Goat, Rabbit, Alpaca, Llama, BabyGoat = Goat, BabyRabbit = Rabbit, Rooster = Chicken, Hen = Chicken, Goose = Duck }
    /// <summary>
    /// Hatchling and Child both equal Baby (1), and Dead is 3, after Adult.
    /// </summary>
    public enum AnimalStage { Egg, Baby, Adult, Dead, Hatchling = Baby, Child = Baby }
    /// <summary>
    /// Attack equals Hunt (4), so a switch on AnimalState sees a single case for both names.
    /// </summary>
    public enum AnimalState { Idle, Wander, Flee, Pregnant, Hunt, Courting, Attack = Hunt }
    public enum Aptitude { Build, Combat, Gather, Farm, Life }

    public struct BaseSiegeInfo
    {
        public float Hp;
        public float MaxHp;
        public string Name;
    }

    public struct BiomeClimate
    {
        public float MinC;
        public float MaxC;
        public float SeasonAmp;
        public bool AllowSnow;
        public bool Seasonless;
    }


    public struct CaveExitState
    {
        public float Casting;
        public float CastMax;
    }

    public enum CmdType { Auto, Move, Wait, Gather, Attack, AttackMon, Collect, Capture, Plant, AttackMove, Build }

    public struct CraftBpResult
    {
        public bool Ok;
        /// <summary>
        /// Missing is a reference field, so default(CraftBpResult) has Ok false and Missing null.
        /// </summary>
        public Dictionary<string, int> Missing;
    }

    public enum CraftHostKind { Base, Building }

    public struct CraftHostRef
    {
        public CraftHostKind Kind;
        public int Id;
        public float Gx;
        public float Gy;
    }

    public struct CreepBlob
    {
        public float X;
        public float Y;
        public float R;
        public float Grow;
    }

    public struct CreepSource
    {
        public float X;
        public float Y;
        public float R;
        public float BornAt;
    }

    public enum Difficulty { Gentle, Normal, Steep }
    public enum Directive { Survive, Farm, Fight }

    public struct DungeonDebugInfo
    {
        public Int2 Ent;
        public float Angle;
        public Int2 RampStart;
    }

    public struct EquipDisplayItem
    {
        public EquipSlotId Id;
        public string Label;
        public string Sub;
        public string Key;
        public int Count;
    }

    /// <summary>
    /// Weapon, ToolAxe, ToolPick and ToolHoe are aliases; ToolHoe maps to Shovel (4), not to a slot
    /// of its own.
    /// </summary>
    public enum EquipSlotId { MainHand, OffHand, Axe, Pick, Shovel, Armor, Weapon = MainHand, ToolAxe = Axe, ToolPick = Pick, ToolHoe = Shovel }

    public struct FactionsProgress
    {
        public int Cur;
        public int Total;
        public bool Done;
    }

    /// <summary>
    /// Dirt is an alias of Clear (2), not a separate paint mode.
    /// </summary>
    public enum FarmPaint { None, Till, Clear, Dirt = Clear }

    public struct FarmPlotSave
    {
        public int X;
        public int Y;
        public string S;
        /// <summary>
        /// T is nullable, so a saved plot can omit it entirely, which differs from storing 0.
        /// </summary>
        public float? T;
    }

    public struct FenceGhostInfo
    {
        public float Ax;
        public float Ay;
        public float Bx;
        public float By;
        public string Kind;
    }

    public struct FishingCastState
    {
        public float Casting;
        public float Max;
        public float X;
        public float Y;
    }

    public enum FloatKind { Dmg, Crit, Skill, Xp, Heal, Buff, Dot }
    /// <summary>
    /// There are eleven distinct values, Gather 0 to Rest 10, and every later name is an alias.
    /// Guard and AggressiveGuard both equal Defend (6).
    /// </summary>
    public enum Focus { Gather, Farm, Ranch, Hold, Chase, Relentless, Defend, Sweep, WideHunt, Survive, Rest, Forage = Gather, Livestock = Ranch, Passive = Hold, Nearby = Chase, Far = Relentless, Guard = Defend, Around = Sweep, Global = WideHunt, AggressiveGuard = Defend }

    public struct Footprint
    {
        public float Gx;
        public float Gy;
        public float Fp;
    }

    public enum GatherTool { None, Axe, Pick }

    public struct GcdState
    {
        public float T;
        public float Max;
    }

    /// <summary>
    /// Same layout as AnimalSex but a distinct type, so converting between the two needs a cast.
    /// </summary>
    public enum Gender { M, F, Male = M, Female = F }

    public struct GoalStatusItem
    {
        public string Id;
        public string Icon;
        public string Title;
        public float Cur;
        public float Target;
        public bool Done;
    }

    public struct HarvestResult
    {
        public string Item;
        public int N;
    }

    public struct HarvestedSave
    {
        public int K;
        public long Ts;
        public int T;
    }

    /// <summary>
    /// Auto equals Off (0), so a zeroed HuntPolicy reads as both.
    /// </summary>
    public enum HuntPolicy { Off, Safe, All, Auto = Off }

    public interface ICraftHost
    {
        /// <summary>
        /// Both members have setters, so a caller can replace the job list or the output map
        /// outright, not only edit them.
        /// </summary>
        List<CraftJob> Jobs { get; set; }
        Dictionary<string, int> Output { get; set; }
    }

    public interface INavCtx
    {
        bool Blocked(int tx, int ty);
        bool Passable(int fx, int fy, int tx, int ty);
        /// <summary>
        /// Writes results into a list the caller supplies, so one buffer can be reused across
        /// queries.
        /// </summary>
        void QueryMovers(float x, float y, float r, List<INavMover> outList);
        bool StrictCorner();
    }

    public interface INavMover
    {
        float X { get; set; }
        float Y { get; set; }
        /// <summary>
        /// R, NavGoalKey and NavRepathCd are nullable, so a mover can leave them without a value.
        /// NavPath holds its steps as Int2 tiles.
        /// </summary>
        float? R { get; set; }
        List<Int2> NavPath { get; set; }
        int? NavGoalKey { get; set; }
        float? NavRepathCd { get; set; }
        bool NoSep { get; set; }
    }

    public interface IRidePhysicsProvider
    {
        bool Prepare(FenleZo.Build.Blueprint bp, float x, float y, float heading, Vec2 foot, VehicleSpec spec);
        /// <summary>
        /// The body is passed by ref, so position, velocity, heading and Omega are written back
        /// into the caller's PhysBody.
        /// </summary>
        bool Step(ref PhysBody b, VehicleSpec spec, float tx, float ty, float throttle, float dt);
        void Release();
    }

    public interface ISkillCtx
    {
        Character Player { get; }
        List<Monster> Monsters { get; }
        /// <summary>
        /// The skill, color and icon parameters are optional, so callers may omit them.
        /// </summary>
        void DealToMonster(Monster m, float rawAtk, SkillVisual? skill = null);
        bool SkillProjectile(Monster target, float rawAtk, SkillVisual skill, ProjKind kind = ProjKind.Bolt);
        void AoeAnimals(float cx, float cy, float radius, float rawAtk);
        void PushFx(float x, float y, float r, float life);
        void PushFloat(float x, float y, string text, FloatKind kind, int? color = null, string icon = null);
        void Say(string msg);
        /// <summary>
        /// Vfx and Ignite are exposed as delegate-typed properties rather than methods, so callers
        /// first fetch the delegate and then invoke it.
        /// </summary>
        Action<string, float, float, float?> Vfx { get; }
        Action<float, float, float> Ignite { get; }
    }

    public struct LoadoutSlotState
    {
        public string Id;
        public string Name;
        public string Icon;
        public float Cd;
        public float CdMax;
    }

    public struct MasteryProgressInfo
    {
        public int Level;
        public float Cur;
        public float Need;
        public float Frac;
    }

    public enum NetActionKind { StoreTake, StoreTakeAll, StorePut, Place, FenceEnd, CraftBp, CraftJob, CollectJob, ProcQueue, InvArrange, Equip, Unequip, Eat, Drink, LootGrave }
    public enum NetRole { Solo, Host, Guest }

    public struct OwnedSkillInfo
    {
        public string Id;
        public string Name;
        public string Icon;
        public float Cd;
    }

    /// <summary>
    /// TrailWear emits its strokes with Trail (3).
    /// </summary>
    public enum PathKind { Dirt, Stone, Gravel, Trail }
    /// <summary>
    /// PathPaint starts with None at 0, so PathPaint.Dirt is 1 while PathKind.Dirt is 0. Casting
    /// between the two enums therefore shifts every name by one.
    /// </summary>
    public enum PathPaint { None, Dirt, Stone, Gravel }

    public enum Personality { Cheerful, Shy, Friendly, Grumpy, Curious }

    public struct PhysBody
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float Heading;
        public float Omega;
    }

    internal struct PickAgg
    {
        public int N;
        public float X;
        public float Y;
    }

    public enum PlaceActionMode { Manual, Blueprint, Line }
    /// <summary>
    /// Sapling and Fruit alias Tree and FruitTree, leaving only two distinct values.
    /// </summary>
    public enum PlantingKind { Tree, FruitTree, Sapling = Tree, Fruit = FruitTree }
    public enum ProjKind { Arrow, Bolt, Lightning, Axe, Grenade }

    /// <summary>
    /// Every target field is nullable, so default(QueuedCmd) is a Move (0) with no position and no
    /// ids set.
    /// </summary>
    public struct QueuedCmd
    {
        public QueuedCmdType Type;
        public float? X;
        public float? Y;
        public int? NodeId;
        public int? AnimalId;
        public int? MonsterId;
    }

    /// <summary>
    /// Shares names with CmdType but not values: Gather is 1 here and 3 in CmdType, so casting one
    /// enum to the other changes the name.
    /// </summary>
    public enum QueuedCmdType { Move, Gather, Attack, AttackMon, Collect, Recall, CaveExit, Fish }

    public struct RecallState
    {
        public float Casting;
        public float CastMax;
        public float Cd;
        public float CdMax;
    }

    public struct ResolvedCraftHost
    {
        public ICraftHost Host;
        public string Type;
    }

    public struct RivalBuyItem
    {
        public string Key;
        public string Name;
        public string Icon;
        public int Price;
    }

    public enum RivalDisposition { Neutral, Friendly, Hostile, Allied = Friendly }
    public enum RivalPersonState { Wander, Pause }
    /// <summary>
    /// Friendly here equals Ally (1), whereas in RivalDisposition it is Allied that aliases
    /// Friendly.
    /// </summary>
    public enum RivalRelation { Neutral, Ally, War, Friendly = Ally }

    public struct RivalRelationEntry
    {
        public int Id;
        public string Name;
        public RivalRelation Relation;
    }

    public struct RivalSellItem
    {
        public string Key;
        public string Name;
        public string Icon;
        public int Price;
        public int Stock;
    }

    public struct SaleProposal
    {
        public bool Ok;
        public bool Accepted;
        public int Fair;
        public string Msg;
    }

    public enum Season { Spring, Summer, Autumn, Winter }
    public enum SelKind { Monster, Animal, Node }

    public struct SiegeTarget
    {
        public float X;
        public float Y;
        public Building Building;
        /// <summary>
        /// Both references are null in a default SiegeTarget.
        /// </summary>
        public Base Base;
    }

    public struct SkillBarCost
    {
        public float Cost;
        public FenleZo.Data.ResourceType Res;
        public string ResKo;
        public float Have;
        public bool Ok;
    }

    public struct SkillCastState
    {
        public float Casting;
        public float Max;
        public string Icon;
    }

    public struct SkillCdState
    {
        public float Cd;
        public float CdMax;
    }

    public struct SkillTargetPick
    {
        public Monster Target;
        public bool TooFar;
    }

    public enum SocState { Wander, Pause, Chat }
    /// <summary>
    /// Arriving and Departing alias Incoming and Leaving, leaving three distinct states.
    /// </summary>
    public enum TraderState { Incoming, Trading, Leaving, Arriving = Incoming, Departing = Leaving }
    /// <summary>
    /// Only three distinct values exist and every other name aliases one of them. For example,
    /// Aggressive equals Counter (1), while Brave, Monster and Builder equal Aggro (2).
    /// </summary>
    public enum Trait { Peace, Counter, Aggro, Passive = Peace, Farmer = Peace, Pet = Peace, Diligent = Peace, Steadfast = Counter, Steady = Counter, Brave = Aggro, Peaceful = Peace, Aggressive = Counter, Monster = Aggro, Builder = Aggro }
    public enum UpgradeId { Weapon, Pick, Axe }
    /// <summary>
    /// Success equals Ok and Dropped equals Drop, leaving five distinct results.
    /// </summary>
    public enum UpgradeResult { Ok, Fail, Drop, Max, No, Success = Ok, Dropped = Drop }

    public struct VehicleSpec
    {
        public float Accel;
        public float MaxSpeed;
        public float LinDrag;
        public float TurnRate;
        public float AngDrag;
    }

    public enum WeatherKind { Clear, Rain, Snow, Fog, Storm, Hail, Overcast, Cloudy, FairPressure }
    /// <summary>
    /// Collect equals Rally (1) and Return equals Home (2).
    /// </summary>
    public enum WorkerCommand { None, Rally, Home, Rest, Collect = Rally, Return = Home }
    public enum WorkerJob { Auto, Wood, Stone, Ore, All = Auto }
    public enum WorkerSpec { Logging, Mining, Quarry, Woodcutting = Logging }
    public enum WorkerState { Idle, ToNode, Gather, ToHome, Down, Fleeing }
    /// <summary>
    /// Calm equals None (0), so a zeroed WorldEventKind reads as Calm.
    /// </summary>
    public enum WorldEventKind { None, HarvestFestival, MonsterHorde, Calm = None }
}
