using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>
    /// A quest-giver NPC. The native sim does not run the server's quest-NPC system (Sim.SaveLoad.cs saves
    /// an empty list), so it holds no state yet.
    /// </summary>
    public class QuestNpc { }
}
