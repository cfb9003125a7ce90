using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>일꾼이 나르는 짐 — 아이템과 개수.</summary>
    public class CarryLoad
    {
        public string Item;
        public int N;
    }
}
