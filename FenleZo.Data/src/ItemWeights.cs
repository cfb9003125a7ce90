using System;
using System.Collections.Generic;

namespace FenleZo.Data
{
    /// @brief 아이템별 장비 무게(kg) — JS ITEM_WEIGHTS/weightOf 포팅. 짐 무게를 이 수치로 합산해
    /// 이동속도에 반영(JS 캐러밴식). 무기·방어구 무게는 WEAPON_ITEMS/CATALOG_ARMORS_BY_KEY에서
    /// 가져오고, 새 아이템을 추가할 때 여기를 빠뜨려도 0kg로 새지 않도록 규칙 기본값을 둔다.
    /// </summary>
    public static class ItemWeights
    {
        /// <summary>@brief 소비/부품: 씨앗·화살·힐팩·이벤트 아이템 등 전부 미목록 — JS 기본값 0.5.</summary>
        public const float DEFAULT = 0.5f;

        private const float FOOD_KG = 0.4f;   // 음식 키(Food.FOOD)의 무게.

        /// @brief 방어구 부위별 무게 — 개별 방어구마다 등록하지 않고 부위 기본 무게로 파생한다.
        private static readonly Dictionary<string, float> ARMOR_KG = new Dictionary<string, float>
        {
            ["helmet"] = 2.5f, ["armor"] = 8f, ["vest"] = 3f, ["belt"] = 1f, ["boots"] = 2f,
            ["gloves"] = 0.8f, ["pauldrons"] = 3f, ["shield"] = 4.5f, ["cape"] = 0.7f, ["back"] = 1f,
            ["mask"] = 0.5f, ["glasses"] = 0.1f, ["earrings"] = 0.05f,
        };

        /// @brief 기본 테이블 — js 동명 항목 복사.
        private static readonly Dictionary<string, float> TABLE = new Dictionary<string, float>
        {
            ["wood"] = 2f, ["stone"] = 3f, ["charcoal"] = 0.8f, ["flint"] = 0.3f, ["bone"] = 0.6f, ["hide"] = 1f,
            ["water"] = 1f, ["plank"] = 1.2f, ["plywood"] = 2f, ["stick"] = 0.3f,
            ["rope"] = 0.5f, ["cloth"] = 0.4f, ["paper"] = 0.1f, ["whetstone"] = 1.5f, ["torch"] = 0.8f,
            ["magnet"] = 0.4f, ["copper_wire"] = 0.5f, ["iron_plate"] = 2.5f, ["motor"] = 5f,
            ["crude_oil"] = 3f, ["magic_powder"] = 0.2f,
            ["pick_wood"] = 2f, ["axe_wood"] = 2f, ["pick_stone"] = 3f, ["axe_stone"] = 3f,
            ["anvil"] = 25f,
            ["sapling"] = 0.5f, ["fruit_sapling"] = 0.5f, ["fragment"] = 0.1f,
            ["sapphire"] = 0.1f, ["emerald"] = 0.1f, ["diamond"] = 0.1f,
        };

        /// <summary>아이템 key → 1개 무게(kg). 무기 무게 → 방어구 부위 → TABLE → 접두사 규칙 → 음식 → 기본값 순.</summary>
        public static float WeightOf(string key)
        {
            // A null or empty key weighs nothing rather than DEFAULT.
            if (string.IsNullOrEmpty(key)) return 0f;
            // A weapon with a missing, zero or negative weight falls through to the later rules
            // instead of weighing 0.
            if (WeaponItems.WEAPON_ITEMS.TryGetValue(key, out WeaponItem w) && w != null && w.Weight is float wf && wf > 0f) return wf;
            if (ItemCatalog.CATALOG_ARMORS_BY_KEY.TryGetValue(key, out CatalogArmor a) && a != null
                && a.Slot is string sl && ARMOR_KG.TryGetValue(sl, out float ak)) return ak;
            // Explicit table entries win over the prefix rules below, so adding "ingot_T1" here
            // would override the 5 kg ingot weight.
            if (TABLE.TryGetValue(key, out float t)) return t;
            if (key.StartsWith("ingot_")) return 5f;
            // This must come before the general "ore_" rule. The "ore_T1" prefix also matches
            // "ore_T10" and "ore_T11", which is why T10 is checked by name here.
            if (key.StartsWith("ore_T8") || key.StartsWith("ore_T9") || key.StartsWith("ore_T10")) return 0.4f;  // 사파이어·에메랄드·다이아몬드 원석은 가벼운 편.
            if (key.StartsWith("ore_")) return 4f;
            if (key.StartsWith("spec_")) return 0.5f;
            if (key.StartsWith("crop_")) return 0.3f;
            // Food is checked after every prefix rule, so a food key starting with "crop_" weighs
            // 0.3, not FOOD_KG.
            if (Food.FOOD.ContainsKey(key)) return FOOD_KG;
            return DEFAULT;
        }

        /// @brief N개 무게(kg).
        public static float WeightOf(string key, int n)
        {
            // A zero or negative count returns 0 instead of a negative weight.
            return n > 0 ? WeightOf(key) * n : 0f;
        }
    }
}
