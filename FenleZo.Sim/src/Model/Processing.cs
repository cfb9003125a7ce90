/*
 * Holds the processing facility's data. PROC_CATS lists the category tabs, and MATERIAL_CRAFTS
 * maps input amounts to an output count, each tagged with one of those tab keys. ProcIcon gives
 * each material an icon, and ProcJob holds one queued run with its output, count, display name,
 * and remaining and total time. Several recipes feed later ones, so materials chain: ore becomes
 * ingots, and ingots become wire, nails or gold.
 */
using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>가공소 대기열 한 칸 — 결과물·개수·이름과 남은/총 시간.</summary>
    public class ProcJob
    {
        /// <summary>
        /// Output item key of the queued run; N is how many of that item the run yields.
        /// </summary>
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
        /// <summary>
        /// Reads the arguments as alternating item key and count. A trailing odd element is
        /// ignored, a later duplicate key overwrites the earlier one, and a non-string key or
        /// non-int count throws an InvalidCastException.
        /// </summary>
        static Dictionary<string, int> I(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        /// <summary>
        /// MatCraft.Cat refers to each tab's Key, and every entry in MATERIAL_CRAFTS uses one of
        /// these five.
        /// </summary>
        public static readonly ProcCat[] PROC_CATS =
        {
            new ProcCat("wood", "목재"),
            new ProcCat("stone", "석재"),
            new ProcCat("metal", "금속"),
            new ProcCat("fabric", "섬유"),
            new ProcCat("trade", "환전"),
        };

        /// <summary>
        /// Worked chain: 2 ore_T1 make 1 ingot_T1, which makes 2 copper_wire. The 3 wire a motor
        /// needs therefore take 2 ingots, or 4 ore_T1, with one wire left over. ore_T2 feeds two
        /// recipes, ingot_T2 and iron_plate.
        /// </summary>
        public static readonly MatCraft[] MATERIAL_CRAFTS =
        {
            new MatCraft("wood", "plank", 2, "판자", I("wood", 2)),
            new MatCraft("wood", "stick", 4, "막대", I("wood", 1)),
            new MatCraft("wood", "timber", 1, "목재 빔", I("wood", 2)),
            new MatCraft("stone", "stone_plate", 1, "돌판", I("stone", 3)),
            new MatCraft("stone", "brick", 2, "벽돌", I("stone", 2, "water", 1)),
            new MatCraft("stone", "cement", 2, "시멘트", I("stone", 3, "water", 1)),
            new MatCraft("stone", "plaster", 2, "회벽", I("stone", 1, "water", 1)),
            new MatCraft("stone", "glass", 2, "유리", I("spec_glass", 1)),
            new MatCraft("metal", "ingot_T1", 1, "구리 주괴", I("ore_T1", 2)),
            new MatCraft("metal", "ingot_T2", 1, "철 주괴", I("ore_T2", 2)),
            new MatCraft("metal", "iron_plate", 1, "철판", I("ore_T2", 2)),
            new MatCraft("metal", "copper_wire", 2, "구리선", I("ingot_T1", 1)),
            new MatCraft("metal", "nail", 4, "못", I("ingot_T2", 1)),
            new MatCraft("metal", "motor", 1, "모터", I("copper_wire", 3, "magnet", 1, "iron_plate", 2)),
            new MatCraft("fabric", "rope", 1, "밧줄", I("hide", 1)),
            new MatCraft("fabric", "cloth", 1, "천", I("hide", 1)),
            new MatCraft("trade", "gold", 5, "골드", I("ingot_T1", 1)),
        };

        /// <summary>
        /// Keyed by item key; timber reuses the wood icon.
        /// </summary>
        static readonly Dictionary<string, string> ICON = new Dictionary<string, string>
        {
            ["wood"] = "🪵", ["plank"] = "🟫", ["stick"] = "🥢", ["paper"] = "📜", ["stone"] = "🪨",
            ["stone_plate"] = "⬜", ["brick"] = "🧱", ["cement"] = "🩶", ["timber"] = "🪵", ["plaster"] = "🏠",
            ["glass"] = "🪟", ["spec_glass"] = "🏖️", ["water"] = "💧", ["nail"] = "📌", ["magnet"] = "🧲",
            ["ore_T1"] = "🥉", ["ore_T2"] = "🥈", ["ingot_T1"] = "🟧", ["ingot_T2"] = "⬛", ["iron_plate"] = "🔲",
            ["copper_wire"] = "🧵", ["motor"] = "⚙️", ["rope"] = "🪢", ["cloth"] = "🧶",
            ["hide"] = "🦴", ["gold"] = "🪙",
        };

        /// <summary>재료 아이콘(모르면 📦).</summary>
        public static string ProcIcon(string key) => key != null && ICON.TryGetValue(key, out var s) ? s : "📦";
    }
}
