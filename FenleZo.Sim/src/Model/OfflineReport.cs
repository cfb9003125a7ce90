using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>What happened during the offline catch-up (Sim.OfflineCatchUp).</summary>
    public class OfflineReport
    {
        public float RequestedSec;
        public float SimulatedSec;
        public int Steps;
        /// <summary>True when the away time was cut to the step or time cap.</summary>
        public bool Clamped;
        /// <summary>Items that increased, with the amount gained.</summary>
        public Dictionary<string, int> Gained = new Dictionary<string, int>();
        public int SkillPointsGained;
        public int Kills;
        public int Deaths;
        /// <summary>True when there is anything to tell the player.</summary>
        public bool HasContent => Gained.Count > 0 || SkillPointsGained > 0 || Kills > 0 || Deaths > 0;
    }
}
