using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>A group of survivors at the gate asking to join; Speaker voices the Plea.</summary>
    public class SurvivorOffer
    {
        public List<WorkerNpc> Members = new List<WorkerNpc>();
        public WorkerNpc Speaker;
        public string Plea;
    }
}
