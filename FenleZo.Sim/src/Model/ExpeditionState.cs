using System;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>A snapshot of the cave expedition for the panel.</summary>
    public class ExpeditionState
    {
        public bool Active;
        /// <summary>Seconds left and total seconds.</summary>
        public float Left, Total;
        /// <summary>Settlers away.</summary>
        public int Count;
        public Int2 Cave;
        /// <summary>0..1 share of the trip done.</summary>
        public float Progress => Total > 0f ? Math.Clamp(1f - Left / Total, 0f, 1f) : 0f;
    }
}
