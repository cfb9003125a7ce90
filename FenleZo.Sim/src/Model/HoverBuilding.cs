using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>포인터가 올라간 건물의 사본 — 칸 좌표·타입·이름.</summary>
    public class HoverBuilding
    {
        public float Gx, Gy;
        public string Type;
        public string Name;
    }
}
