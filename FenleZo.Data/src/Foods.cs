/*
 * Builds the edible-item table FOOD once at static initialization from a fixed set of entries plus
 * one entry per crop in Crops.CROPS. IsFood is a key lookup in that table. FISH_KEYS names the
 * four fish entries it contains.
 */
#nullable enable
using System.Collections.Generic;

namespace FenleZo.Data
{
    public sealed class FoodDef
    {
        public string Name;
        public string Icon;
        public float Hunger;
        /// <summary>
        /// Src is a free-text description; crop entries get one composed from the crop's name.
        /// </summary>
        public string Src;

        public FoodDef(string name, string icon, float hunger, string src)
        {
            Name = name; Icon = icon; Hunger = hunger; Src = src;
        }
    }

    /// <summary>Edible item registry. Icons are cosmetic emojis shown as text.</summary>
    public static class Food
    {
        private static Dictionary<string, FoodDef> BuildFood()
        {
            var d = new Dictionary<string, FoodDef>
            {
                ["berry"]      = new FoodDef("산딸기",       "🫐", 16f, "나무 채집 중 가끔 획득"),
                ["jelly"]      = new FoodDef("슬라임 젤리",   "🟢", 26f, "슬라임 처치"),
                ["food_crop"]  = new FoodDef("밭작물",       "🌿", 24f, "밭(농장)에서 자동 생산"),
                ["meat"]       = new FoodDef("고기",         "🍖", 40f, "몬스터 처치"),
                ["bread"]      = new FoodDef("빵",          "🍞", 34f, "작업대 제작(밭작물 3)"),
                ["egg"]        = new FoodDef("달걀",         "🥚", 14f, "닭/오리 알을 우클릭으로 수집"),
                ["fruit"]      = new FoodDef("과일",         "🍎", 22f, "과일나무에서 열매를 따서 수확"),
                ["cooked_meat"]= new FoodDef("구운 고기",    "🥩", 55f, "모닥불 요리(고기)"),
                ["fried_egg"]  = new FoodDef("달걀 프라이",  "🍳", 30f, "모닥불 요리(달걀)"),
                ["jam"]        = new FoodDef("베리잼",       "🍯", 42f, "모닥불 요리(산딸기)"),
                ["stew"]       = new FoodDef("야채 스튜",    "🍲", 64f, "모닥불 요리(작물)"),
                ["fruit_pie"]  = new FoodDef("과일 파이",     "🥧", 58f, "모닥불 요리(과일+밀)"),
                ["fruit_salad"]= new FoodDef("과일 샐러드",   "🥗", 40f, "모닥불 요리(과일+배추)"),
                ["rice_ball"]  = new FoodDef("주먹밥",       "🍙", 38f, "모닥불 요리(벼)"),
                ["fish_small"] = new FoodDef("작은 물고기",   "🐟", 18f, "얕은 바다 낚시"),
                ["fish_medium"]= new FoodDef("물고기",       "🐟", 34f, "바다 낚시"),
                ["fish_large"] = new FoodDef("큰 물고기",    "🐟", 52f, "깊은 바다 낚시"),
                ["fish_huge"]  = new FoodDef("대어",         "🐟", 80f, "먼 바다 낚시(희귀)"),
            };
            // Each crop is added under "crop_<id>" with its own name, icon and hunger value. The
            // indexer overwrites an existing key instead of throwing.
            foreach (var c in Crops.CROPS.Values)
                d[Crops.CropItem(c.Id)] = new FoodDef(c.Name, c.Icon, c.Hunger,
                    "밭에 " + c.Name + " 씨앗을 심어 수확");
            return d;
        }

        /// <summary>
        /// A null key makes the Dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static bool IsFood(string key) => FOOD.ContainsKey(key);

        /// <summary>
        /// Reading Crops.CROPS inside BuildFood runs the Crops class's static initialization first
        /// if it has not already run.
        /// </summary>
        public static readonly Dictionary<string, FoodDef> FOOD = BuildFood();

        /// <summary>
        /// Every key listed here is a fixed entry in FOOD, so IsFood returns true for each one.
        /// </summary>
        public static readonly string[] FISH_KEYS = { "fish_small", "fish_medium", "fish_large", "fish_huge" };
    }
}
