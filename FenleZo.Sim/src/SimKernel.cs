/*
 * Declares enums for quest goals, quest NPCs, actor acts and monster kinds. None of them carries
 * logic.
 */
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    public enum QuestGoalKind { Kill, Gather, Craft }
    public enum QuestNpcKind { Hunter, Gatherer }
    public enum QuestNpcState { Idle, Stroll, Observe }
    public enum ActType { None, Gather, Pickup, Explore, Hunt, Deposit, PenPut, Fish, Harvest = Gather, Fetch = Pickup, Store = Deposit, PenCorral = PenPut }

    public enum MonsterKind { Slime, Skeleton, Orc, SkeletonArcher, OrcArcher, OrcMage, Troll, SplitSlime, SkeletonShaman, Bug, Rat, Scorpion, Raider, Ghost,
        // Render's names: aliases where a Sim kind fits, new kinds (never spawned yet) after Ghost.
        PrismaticSlime = SplitSlime, OrcAxe = OrcArcher, Boss = Troll, BossOgre = Troll, Kiter = OrcMage,
        Goblin = Orc, GoblinShaman = OrcMage,
        /// <summary>
        /// Ghost + 1 is 14, so BouncingSkull through Normal take the values 14 to 22. That places
        /// them past every alias above, which reuse values 2 to 7.
        /// </summary>
        BouncingSkull = Ghost + 1, Zombie, IceSlug, BlackDog, Scarecrow, FireElemental, Player, Militia, Normal }
}
