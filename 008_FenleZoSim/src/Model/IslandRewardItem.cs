using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>섬 첫 탐험 보상 한 줄 — 아이템 키("gold"면 골드)와 개수.</summary>
    public struct IslandRewardItem
    {
        public string Key;
        public int Qty;

        public IslandRewardItem(string key, int qty) { Key = key; Qty = qty; }

        static IslandRewardItem[] R(params object[] kv)
        {
            var a = new IslandRewardItem[kv.Length / 2];
            for (int i = 0; i < a.Length; i++) a[i] = new IslandRewardItem((string)kv[i * 2], (int)kv[i * 2 + 1]);
            return a;
        }

        /// <summary>생물군계별 첫 탐험 보상(Sim._cavBiomeRewards) — 골드와 그 땅의 특산품.</summary>
        public static readonly Dictionary<BiomeType, IslandRewardItem[]> BIOME_REWARDS = new Dictionary<BiomeType, IslandRewardItem[]>
        {
            [BiomeType.BreadLand] = R("gold", 40, "spec_grain", 6),
            [BiomeType.Sapwood] = R("gold", 40, "spec_sap", 6),
            [BiomeType.GlassDune] = R("gold", 50, "spec_glass", 6),
            [BiomeType.IceRidge] = R("gold", 60, "spec_ice", 5),
            [BiomeType.Caldera] = R("gold", 70, "spec_obsidian", 5),
            [BiomeType.Fungalis] = R("gold", 60, "spec_spore", 5),
            [BiomeType.Ruins] = R("gold", 80, "spec_relic", 3),
        };
    }
}
