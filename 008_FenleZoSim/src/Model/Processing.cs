using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>가공소 대기열 한 칸 — 결과물·개수·이름과 남은/총 시간.</summary>
    public class ProcJob
    {
        public string Out;
        public int N;
        public string Name;
        public float T;
        public float Ttot;

        public ProcJob() { }
        public ProcJob(string outItem, int n, string name, float t, float ttot) { Out = outItem; N = n; Name = name; T = t; Ttot = ttot; }
    }

    /// <summary>가공 레시피 — 분류(Cat)·입력 {재료:개수} → 결과물 N개.</summary>
    public class MatCraft
    {
        public string Cat;
        public string Out;
        public int N;
        public string Name;
        public Dictionary<string, int> In;

        public MatCraft(string cat, string outItem, int n, string name, Dictionary<string, int> inputs) { Cat = cat; Out = outItem; N = n; Name = name; In = inputs; }
    }

    /// <summary>가공 분류 탭.</summary>
    public class ProcCat
    {
        public string Key;
        public string Label;

        public ProcCat(string key, string label) { Key = key; Label = label; }
    }

    /// <summary>가공소 재료 가공표와 아이콘.</summary>
    public static class Processing
    {
        static Dictionary<string, int> I(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        public static readonly ProcCat[] PROC_CATS =
        {
            new ProcCat("wood", "목재"),
            new ProcCat("stone", "석재"),
            new ProcCat("metal", "금속"),
            new ProcCat("fabric", "섬유"),
            new ProcCat("trade", "환전"),
        };

        public static readonly MatCraft[] MATERIAL_CRAFTS =
        {
            new MatCraft("wood", "plank", 2, "판자", I("wood", 2)),
            new MatCraft("wood", "stick", 4, "막대", I("wood", 1)),
            new MatCraft("wood", "paper", 2, "종이", I("plank", 1)),
            new MatCraft("stone", "stone_plate", 1, "석판", I("stone", 3)),
            new MatCraft("stone", "brick", 2, "벽돌", I("stone", 2, "clay", 1)),
            new MatCraft("stone", "cement", 2, "시멘트", I("stone", 2, "sand", 1)),
            new MatCraft("metal", "ingot_T1", 1, "구리 주괴", I("ore_T1", 2)),
            new MatCraft("metal", "ingot_T2", 1, "철 주괴", I("ore_T2", 2)),
            new MatCraft("metal", "iron_plate", 1, "철판", I("ingot_T2", 2)),
            new MatCraft("metal", "copper_wire", 2, "구리선", I("ingot_T1", 1)),
            new MatCraft("metal", "motor", 1, "모터", I("iron_plate", 2, "copper_wire", 3)),
            new MatCraft("fabric", "rope", 1, "밧줄", I("fiber", 3)),
            new MatCraft("fabric", "cloth", 1, "천", I("fiber", 4)),
            new MatCraft("fabric", "leather", 1, "가죽", I("hide", 2)),
            new MatCraft("trade", "gold", 5, "골드", I("ingot_T1", 1)),
        };

        static readonly Dictionary<string, string> ICON = new Dictionary<string, string>
        {
            ["wood"] = "🪵", ["plank"] = "🟫", ["stick"] = "🥢", ["paper"] = "📜", ["stone"] = "🪨",
            ["stone_plate"] = "⬜", ["brick"] = "🧱", ["cement"] = "🩶", ["clay"] = "🟤", ["sand"] = "🏖️",
            ["ore_T1"] = "🥉", ["ore_T2"] = "🥈", ["ingot_T1"] = "🟧", ["ingot_T2"] = "⬛", ["iron_plate"] = "🔲",
            ["copper_wire"] = "🧵", ["motor"] = "⚙️", ["fiber"] = "🌾", ["rope"] = "🪢", ["cloth"] = "🧶",
            ["hide"] = "🦴", ["leather"] = "👜", ["gold"] = "🪙",
        };

        /// <summary>재료 아이콘(모르면 📦).</summary>
        public static string ProcIcon(string key) => key != null && ICON.TryGetValue(key, out var s) ? s : "📦";
    }
}
