using System;
using System.Collections.Generic;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>아이템 시세와 상인 매매가.</summary>
    public static class Prices
    {
        static readonly Dictionary<string, int> VALUE = new Dictionary<string, int>
        {
            ["wood"] = 2, ["stone"] = 2, ["stick"] = 1, ["plank"] = 5, ["paper"] = 4,
            ["rope"] = 6, ["cloth"] = 8, ["hide"] = 6, ["flint"] = 3, ["bone"] = 3,
            ["brick"] = 5, ["stone_plate"] = 7, ["cement"] = 6,
            ["iron_plate"] = 24, ["copper_wire"] = 9, ["motor"] = 70, ["crude_oil"] = 12,
            ["jelly"] = 4, ["food_crop"] = 3, ["egg"] = 3,
        };

        /// <summary>TRADER가 늘 한 가지씩 내놓는 희귀품 후보.</summary>
        public static readonly string[] TRADER_OFFER_POOL = { "ingot_T3", "ore_T4", "motor", "iron_plate", "copper_wire", "crude_oil", "fish_huge" };

        /// <summary>
        /// 기준 시세(정수, 모르면 0). 광석은 티어가 오를수록 비싸지고 주괴는 광석의 2.5배,
        /// 음식은 허기 회복량의 1/4.
        /// </summary>
        public static int ItemValue(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            if (VALUE.TryGetValue(key, out var v)) return v;
            if (OreTiers.TryTier(key, "ore_T", out int t)) return (int)Math.Round(4 * Math.Pow(t + 1, 1.5));
            if (OreTiers.TryTier(key, "ingot_T", out t)) return (int)Math.Round(10 * Math.Pow(t + 1, 1.5));
            if (Food.FOOD.TryGetValue(key, out var f)) return Math.Max(1, (int)Math.Round(f.Hunger / 4f));
            if (WeaponItems.WEAPON_ITEMS.TryGetValue(key, out var w)) return Math.Max(1, (int)Math.Round(w.Atk * 3f));
            return 0;
        }

        /// <summary>상인이 우리에게서 사 가는 기준가(=시세, 최소 1).</summary>
        public static int TraderBuyPrice(string key) => Math.Max(1, ItemValue(key));

        /// <summary>상인이 받아 주는 최고 판매 요청가(시세의 1.3배, 올림).</summary>
        public static int MaxAcceptPrice(string key) => Math.Max(1, (int)Math.Ceiling(ItemValue(key) * 1.3));

        /// <summary>상인이 우리에게 파는 값(시세의 1.5배, 올림).</summary>
        public static int TraderSellPrice(string key) => Math.Max(1, (int)Math.Ceiling(ItemValue(key) * 1.5));
    }
}
