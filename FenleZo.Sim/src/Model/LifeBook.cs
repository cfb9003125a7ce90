using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>Icons of the action log (Sim.LogAction's first argument) for gathered materials.</summary>
    public static class LifeBook
    {
        public const string Wood = "🪵";
        public const string Stone = "🪨";
        public const string Ore = "⛏";
    }
}
