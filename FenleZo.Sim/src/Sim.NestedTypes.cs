/*
 * Holds helper types for the simulation and string keys for animal data. The nested Sim types
 * adapt Sim state to outside interfaces. SimNavCtx answers pathfinding questions: which tiles are
 * blocked, which height steps can be climbed, which movers are nearby, and which corner rule
 * applies. It draws on the base, a set of blocked resource tiles, world generation and SimDefs
 * flags. SimSkillCtx lets skill code damage monsters, spawn effects and floating text, and set the
 * player's thought, by forwarding each call to Sim. The static Util classes map animal enums to
 * lowercase keys and back, and unknown input falls back to a default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using FenleZo.World;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        /// <summary>
        /// Shows a gain as buff-type floating text with a "+" prefix, so n = 3 displays "+3"; the
        /// colour is fixed and only the icon varies.
        /// </summary>
        private void SpawnGainFloat(float x, float y, string icon, int n) => SpawnFloat(x, y, "+" + n, FloatKind.Buff, 0xffd479, icon);

        /// <summary>
        /// When Path is null, route tests use only Target's grid position instead of the path
        /// points.
        /// </summary>
        private struct RouteProbe { public List<Vec2> Path; public Building Target; }

        /// <summary>
        /// Compares squared distances, so rr2 must be the squared radius. For radius 2 (rr2 = 4), a
        /// point offset by (1, 1) gives 2 &lt; 4 and counts as near. The test is strict, so a point
        /// exactly on the radius is not near.
        /// </summary>
        private static bool IsNearRoute(float x, float y, float rr2, ref RouteProbe probe)
        {
            // With no path, only the target building's grid position is tested.
            if (probe.Path == null) { float dx = x - probe.Target.Gx, dy = y - probe.Target.Gy; return dx * dx + dy * dy < rr2; }
            // Returns on the first path point within range; a route with an empty path list is
            // never near.
            for (int i = 0; i < probe.Path.Count; i++) { float dx = x - probe.Path[i].X, dy = y - probe.Path[i].Y;
                if (dx * dx + dy * dy < rr2) return true; }
            return false;
        }
        /// <summary>
        /// Only probe.RoamR is read; the result is whether the point lies within that distance of
        /// the base.
        /// </summary>
        private bool WithinRoam(float x, float y, ref RoamProbe probe)
        {
            return this.Base.DistToBase(x, y) <= probe.RoamR;
        }

        private struct RoamProbe { public Sim Owner; public float RoamR; }

        private sealed class SimNavCtx : INavCtx
        {
            private readonly Sim _s;
            public SimNavCtx(Sim s) { _s = s; }

            /// <summary>
            /// Checks run in a fixed order and the first match decides the result. The order is
            /// solid tiles, blocked resource tiles, barriers, cave walls, and then the water rules.
            /// </summary>
            public bool Blocked(int tx, int ty)
            {
                if (_s.Base.IsSolidBlocked(tx, ty)) return true;
                // Packs the tile into one int by offsetting each axis by 4096. For example, (1, 2)
                // becomes 4097 * 8192 + 4098 = 33,566,722. Keys stay distinct only while each
                // coordinate is within -4096..4095.
                if (_s._resBlocked.Contains((tx + 4096) * 8192 + (ty + 4096))) return true;
                // Barriers block movement here only when BFS is disabled.
                if (!SimDefs.BfsEnabled && _s.Base.IsBarrierBlocking(tx, ty)) return true;
                if (SimDefs.NavUnderground) {
                    // In underground navigation, cave tiles block unless they are tunnel tiles.
                    if (FenleZo.World.WorldGen.CaveSystemAt(_s.WorldSeed, tx, ty) != null
                        && !FenleZo.World.WorldGen.IsTunnelAt(_s.WorldSeed, tx, ty)) return true;
                }
                bool isTerrainWater = SimDefs.CachedBiomeAt(_s.WorldSeed, tx, ty) == BiomeType.Ocean;
                // Ship riding inverts the usual rule: only ocean tiles are open and all land is
                // blocked.
                if (SimDefs.RideShipMode) return !isTerrainWater;
                // Land riding blocks every ocean tile, skipping the stream, height and swim
                // exceptions below.
                if (SimDefs.RideLandMode) return isTerrainWater;
                if (isTerrainWater) {
                    bool isStreamWater = FenleZo.World.WorldGen.IsStreamWater(_s.WorldSeed, tx, ty);
                    // Stream water inside an ocean biome tile stays walkable.
                    if (isStreamWater) return false;
                    // Ocean tiles with a height of 1.0 or more are treated as walkable ground.
                    if (FenleZo.World.WorldGen.HeightAt(_s.WorldSeed, tx, ty) >= 1.0) return false;
                    // Any other ocean tile blocks unless swimming is allowed.
                    return !SimDefs.SwimAllowed;
                }
                return false;
            }

            public bool Passable(int fx, int fy, int tx, int ty)
            {
                // A HeightCheckSeed of zero or less turns the height-step test off, so every step
                // passes.
                int seed = SimDefs.HeightCheckSeed;
                if (seed <= 0) return true;
                return SimDefs.HeightPassable(seed, fx, fy, tx, ty);
            }

            public void QueryMovers(float x, float y, float r, List<INavMover> outList)
            {
                // Fills the caller's list from the shared nav grid.
                _s._navGrid.Query(x, y, r, outList);
            }

            /// <summary>
            /// Strict corner handling applies exactly when BFS is disabled, which is also when
            /// barriers block in Blocked.
            /// </summary>
            public bool StrictCorner() { return !SimDefs.BfsEnabled; }
        }

        private sealed class PenScan { public int Cx, Cy, Tiles; public HashSet<int> Set; }

        private sealed class SimSkillCtx : ISkillCtx
        {
            private readonly Sim _s;
            private readonly Character _p;
            public SimSkillCtx(Sim s, Character p)
            {
                _s = s; _p = p;
                // Vfx and Ignite are assigned once here as delegates, because the interface
                // exposes them as get-only properties.
                Vfx = EmitVfx;
                Ignite = (x,y,r) => _s.IgniteTreesNear(x, y, r);
            }
            private static void EmitVfx(string name, float x, float y, float? scale)
            {
                // A null scale becomes 0 through GetValueOrDefault.
                var ev = new FenleZo.Core.VfxEvent { Name = name, X = x, Y = y, Scale = scale.GetValueOrDefault() };
                FenleZo.Core.Events.Emit(ref ev);
            }
            public Character Player { get { return _p; } }
            public List<Monster> Monsters { get { return _s.Monsters; } }
            public void DealToMonster(Monster m, float rawAtk, SkillVisual? skill = null) => _s.DealToMonster(m, rawAtk, skill);
            public bool SkillProjectile(Monster target, float rawAtk, SkillVisual skill, ProjKind kind = ProjKind.Bolt) => _s.SkillProjectile(target, rawAtk, skill, kind);
            public void AoeAnimals(float cx, float cy, float radius, float rawAtk) => _s.AoeAnimals(cx, cy, radius, rawAtk);
            public void PushFx(float x, float y, float r, float life) => _s.Fx.Add(new FxRing { X = x, Y = y, R = r, Age = 0f, Life = life });
            public void PushFloat(float x, float y, string text, FloatKind kind, int? color = null, string icon = null) => _s.SpawnFloat(x, y, text, kind, color, icon);
            /// <summary>
            /// Sets the player's thought and holds it for 1.2.
            /// </summary>
            public void Say(string msg) { _p.Thought = msg; _p.ThoughtHold = 1.2f; }
            public Action<string, float, float, float?> Vfx { get; }
            public Action<float, float, float> Ignite { get; }
        }

        private struct GrazeCell { public float Eaten; public float Stamp; }
    }

    public static class AnimalSpeciesUtil
    {
        /// <summary>
        /// Any enum value without a case maps to "chicken".
        /// </summary>
        public static string ToKey(AnimalSpecies s) => s switch
        {
            AnimalSpecies.Chicken => "chicken",
            AnimalSpecies.Duck    => "duck",
            AnimalSpecies.Pig     => "pig",
            AnimalSpecies.Cow     => "cow",
            AnimalSpecies.Wolf    => "wolf",
            AnimalSpecies.Cat     => "cat",
            AnimalSpecies.Deer    => "deer",
            AnimalSpecies.Boar    => "boar",
            AnimalSpecies.Fox     => "fox",
            AnimalSpecies.Bear    => "bear",
            AnimalSpecies.Tiger   => "tiger",
            AnimalSpecies.Lion    => "lion",
            _ => "chicken",
        };
        /// <summary>
        /// Unknown or null strings parse as Chicken, so "chicken" needs no case of its own and
        /// still round-trips.
        /// </summary>
        public static AnimalSpecies Parse(string s) => s switch
        {
            "duck"    => AnimalSpecies.Duck,
            "pig"     => AnimalSpecies.Pig,
            "cow"     => AnimalSpecies.Cow,
            "wolf"    => AnimalSpecies.Wolf,
            "cat"     => AnimalSpecies.Cat,
            "deer"    => AnimalSpecies.Deer,
            "boar"    => AnimalSpecies.Boar,
            "fox"     => AnimalSpecies.Fox,
            "bear"    => AnimalSpecies.Bear,
            "tiger"   => AnimalSpecies.Tiger,
            "lion"    => AnimalSpecies.Lion,
            _ => AnimalSpecies.Chicken,
        };
    }

    public static class SpeciesEmoji
    {
        /// <summary>
        /// Keyed by species; a species missing from this table makes an indexer lookup throw.
        /// </summary>
        public static readonly Dictionary<AnimalSpecies, string> MAP =
            new Dictionary<AnimalSpecies, string>
            {
                { AnimalSpecies.Chicken, "\ud83d\udc14" },
                { AnimalSpecies.Duck,    "\ud83e\udd86" },
                { AnimalSpecies.Pig,     "\ud83d\udc37" },
                { AnimalSpecies.Cow,     "\ud83d\udc2e" },
                { AnimalSpecies.Wolf,    "\ud83d\udc3a" },
                { AnimalSpecies.Cat,     "\ud83d\udc31" },
                { AnimalSpecies.Deer,    "\ud83e\udd8c" },
                { AnimalSpecies.Boar,    "\ud83d\udc17" },
                { AnimalSpecies.Fox,     "\ud83e\udd8a" },
                { AnimalSpecies.Bear,    "\ud83d\udc09" },
                { AnimalSpecies.Tiger,   "\ud83d\udc2f" },
                { AnimalSpecies.Lion,    "\ud83e\udd81" },
            };
    }

    /// <summary>개체 성별 — "m" / "f" 키 round-trip.</summary>
    public static class AnimalSexUtil
    {
        /// <summary>
        /// Only F gives "f"; every other value is written as "m".
        /// </summary>
        public static string ToKey(AnimalSex s) => s == AnimalSex.F ? "f" : "m";
        /// <summary>
        /// Any string other than exactly "f", including null or "F", parses as M.
        /// </summary>
        public static AnimalSex Parse(string s) => s == "f" ? AnimalSex.F : AnimalSex.M;
    }

    /// <summary>생애 단계 — "egg" / "baby" / "adult" 키 round-trip.</summary>
    public static class AnimalStageUtil
    {
        /// <summary>
        /// Unlisted values are written as "adult".
        /// </summary>
        public static string ToKey(AnimalStage s) => s switch
        {
            AnimalStage.Egg   => "egg",
            AnimalStage.Baby  => "baby",
            AnimalStage.Adult => "adult",
            _ => "adult",
        };
        /// <summary>
        /// Unknown strings parse as Adult, matching the ToKey fallback.
        /// </summary>
        public static AnimalStage Parse(string s) => s switch
        {
            "egg"  => AnimalStage.Egg,
            "baby" => AnimalStage.Baby,
            _ => AnimalStage.Adult,
        };
    }

    /// <summary>AI 상위상태 키 round-trip.</summary>
    public static class AnimalStateUtil
    {
        /// <summary>
        /// Unlisted states are written as "idle".
        /// </summary>
        public static string ToKey(AnimalState s) => s switch
        {
            AnimalState.Idle      => "idle",
            AnimalState.Wander    => "wander",
            AnimalState.Flee      => "flee",
            AnimalState.Pregnant  => "pregnant",
            AnimalState.Hunt      => "hunt",
            AnimalState.Courting  => "courting",
            _ => "idle",
        };
        /// <summary>
        /// Unknown strings, and "idle" itself, parse as Idle.
        /// </summary>
        public static AnimalState Parse(string s) => s switch
        {
            "wander"    => AnimalState.Wander,
            "flee"      => AnimalState.Flee,
            "pregnant"  => AnimalState.Pregnant,
            "hunt"      => AnimalState.Hunt,
            "courting"  => AnimalState.Courting,
            _ => AnimalState.Idle,
        };
    }

    /// <summary>식성 — "herbivore" / "carnivore" 키 round-trip.</summary>
    public static class AnimalDietUtil
    {
        /// <summary>
        /// Every value other than Carnivore is written as "herbivore".
        /// </summary>
        public static string ToKey(AnimalDiet d) => d == AnimalDiet.Carnivore ? "carnivore" : "herbivore";
        /// <summary>
        /// Only the exact string "carnivore" parses as Carnivore; all other input parses as
        /// Herbivore.
        /// </summary>
        public static AnimalDiet Parse(string s) => s == "carnivore" ? AnimalDiet.Carnivore : AnimalDiet.Herbivore;
    }

    /// <summary>동물 정의 테이블 레코드.</summary>
    public sealed class AnimalDef
    {
        /// <summary>
        /// Plain data with no logic or defaults; every field is left for the loader or caller to
        /// fill.
        /// </summary>
        public string Name;
        public string BabyName;
        public AnimalDiet Diet;
        public float MaxHp;
        public float Speed;
        public float FleeSpeed;
        public float WanderR;
        public float StepMax;
        public float FleeDetect;
        public float SpaceR;
        public float BreedMax;
        public float HerdCap;
        public float BreedCdDays;
        public float Gestation;
        public float Growth;
        public float Lifespan;
        public bool LayEgg;
        public float HatchDays;
        public float Atk;
        public float Sight;
        public float AttackR;
        public float StarveDays;
        public float HuntThresh;
        public int Color;
        public int BabyColor;
        public float Size;
        public float Meat;
    }
}
