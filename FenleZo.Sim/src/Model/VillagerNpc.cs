/*
 * Holds one villager's state for the base simulation: home and goal points, facing, social state
 * with its timer and cooldowns, an optional chat partner, and relation values, which VillagerSave
 * stores alongside id, name and personality.
 */
using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>A villager who wanders, chats and emotes around the base (Sim.WorldUpdate.cs, Sim.Bosses.cs).</summary>
    public class VillagerNpc : Body
    {
        public int Id;
        public string Name;
        public int ModelIdx;
        public Personality Personality;
        public float HomeX, HomeY;
        public float GoalX, GoalY;
        public float Facing, FaceTarget;
        public SocState State;
        public float StateT;
        public float ChatCd;
        public float EmoteT;
        public int? PartnerId;
        public string Activity;
        public string Thought;
        public float ThoughtT;
        /// <summary>
        /// Starts empty; VillagerSave.Rel uses the same int-to-float shape.
        /// </summary>
        public Dictionary<int, float> Relations = new Dictionary<int, float>();
    }
}
