using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>전선 한 칸 — 격자 좌표와 전파된 전력(발전기에서 멀어질수록 1씩 감소).</summary>
    public class Wire
    {
        public float Gx, Gy;
        public int Power;

        public Wire() { }
        public Wire(float gx, float gy, int power) { Gx = gx; Gy = gy; Power = power; }
    }
}
