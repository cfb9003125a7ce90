using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>거점(모닥불) 하나 — 위치·단계·생물군계와 요리 대기열.</summary>
    public class Base : ICraftHost
    {
        public int Id;
        public string Name;
        public float X, Y;
        public int? Tier;                     // null = 1단계
        public int? Biome;                    // BiomeType 값
        public bool Main;                     // 본진
        public float? Hp, MaxHp;
        public float? BornAt;
        public bool? Lit;                     // null = 켜짐
        public List<CraftJob> Jobs { get; set; }
        public Dictionary<string, int> Output { get; set; }
    }
}
