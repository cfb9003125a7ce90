using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>칠한 밭 한 칸 — 심은 작물과 심은 날(DayFloat). 비어 있으면 Seed = null.</summary>
    public class FarmPlot
    {
        public string Seed;
        public float? SeededAt;
    }
}
