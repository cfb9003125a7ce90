/*
 * Builds the recipe table each facility type offers, keyed by host type string. Hand-written
 * recipes use R, which makes the result item equal to the recipe id; the anvil list also appends
 * every item-catalog recipe. Crafting reads RecipesFor, which returns a facility's list, and
 * RecipeTime, which returns a recipe's duration, when it queues and finishes jobs.
 */
using System.Collections.Generic;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>시설 레시피 — 재료 목록 → 결과물, 제작 시간(초, 0이면 재료 수로 계산).</summary>
    public class Recipe
    {
        public string Id;
        public string Name;
        public CatalogRecipeResult Result;
        public List<CatalogRecipeInput> Inputs = new List<CatalogRecipeInput>();
        /// <summary>
        /// Seconds per run; 0 or less means RecipeTime derives the time from the total input count.
        /// </summary>
        public float Time;
    }

    /// <summary>시설 종류별 레시피표. 모닥불=요리, 작업대=빵, 종이 공방=종이, 대장간=도구·장비(아이템 카탈로그 포함).</summary>
    public static class Recipes
    {
        /// <summary>
        /// Inputs come as alternating item key and count; a trailing odd element is ignored and
        /// every input icon is left null.
        /// </summary>
        static Recipe R(string id, string name, int qty, float time, params object[] inputs)
        {
            var r = new Recipe { Id = id, Name = name, Result = new CatalogRecipeResult(id, qty), Time = time };
            for (int i = 0; i + 1 < inputs.Length; i += 2) r.Inputs.Add(new CatalogRecipeInput((string)inputs[i], (int)inputs[i + 1], null));
            return r;
        }

        static List<Recipe> Anvil()
        {
            // axe_starter and axe_wood both yield axe_wood. The starter version takes only raw
            // wood, so a first axe needs no plank or stick.
            var list = new List<Recipe>
            {
                // 첫 도끼(CraftMenuPanel 안내) — 나무 6개로 나무 도끼
                new Recipe { Id = "axe_starter", Name = "간이 도끼", Result = new CatalogRecipeResult("axe_wood", 1), Time = 5f, Inputs = { new CatalogRecipeInput("wood", 6, null) } },
                R("axe_wood", "나무 도끼", 1, 6f, "plank", 3, "stick", 1),
                R("pick_wood", "나무 곡괭이", 1, 6f, "plank", 3, "stick", 1),
                R("axe_stone", "돌 도끼", 1, 8f, "stick", 2, "stone", 4),
                R("pick_stone", "돌 곡괭이", 1, 8f, "stick", 2, "stone", 4),
                R("leather_armor", "가죽 갑옷", 1, 12f, "cloth", 4, "rope", 1),
                R("copper_armor", "구리 갑옷", 1, 16f, "ingot_T1", 6, "hide", 2),
            };
            foreach (var cr in ItemCatalog.CATALOG_RECIPES)
            {
                // A catalog recipe with no Result yields one of the item named by its id. Time is
                // left at 0, so these recipes get their duration from RecipeTime.
                var r = new Recipe { Id = cr.Id, Name = cr.Name, Result = cr.Result != null ? new CatalogRecipeResult(cr.Result.Item, cr.Result.Qty) : new CatalogRecipeResult(cr.Id, 1) };
                // Each input is rebuilt as a new CatalogRecipeInput that keeps the catalog icon.
                if (cr.Inputs != null) foreach (var inp in cr.Inputs) r.Inputs.Add(new CatalogRecipeInput(inp.Item, inp.Qty, inp.Icon));
                list.Add(r);
            }
            return list;
        }

        /// <summary>시설 종류 → 레시피 목록.</summary>
        public static readonly Dictionary<string, List<Recipe>> BUILDING_RECIPES = new Dictionary<string, List<Recipe>>
        {
            ["campfire"] = new List<Recipe>
            {
                R("cooked_meat", "구운 고기", 1, 5f, "meat", 1),
                R("fried_egg", "달걀 프라이", 1, 4f, "egg", 1),
                R("jam", "베리잼", 1, 6f, "berry", 3),
                R("stew", "야채 스튜", 1, 8f, "food_crop", 3),
                R("fruit_pie", "과일 파이", 1, 8f, "fruit", 2, "crop_wheat", 2),
                R("fruit_salad", "과일 샐러드", 1, 6f, "fruit", 2, "crop_cabbage", 2),
                R("rice_ball", "주먹밥", 1, 6f, "crop_rice", 2),
            },
            ["workbench"] = new List<Recipe> { R("bread", "빵", 1, 6f, "food_crop", 3) },
            ["paper_mill"] = new List<Recipe> { R("paper", "종이", 2, 6f, "wood", 1, "water", 1) },
            ["anvil"] = Anvil(),
        };

        /// <summary>
        /// One shared empty list, returned for every null or unknown host type.
        /// </summary>
        static readonly List<Recipe> NONE = new List<Recipe>();

        /// <summary>이 시설의 레시피(없으면 빈 목록).</summary>
        public static List<Recipe> RecipesFor(string hostType)
        {
            if (hostType != null && BUILDING_RECIPES.TryGetValue(hostType, out var l)) return l;
            return NONE;
        }

        /// <summary>제작 시간(초) — 지정 없으면 4초 + 재료 1개당 1.5초.</summary>
        public static float RecipeTime(Recipe rc)
        {
            if (rc == null) return 0f;
            if (rc.Time > 0f) return rc.Time;
            // Example: a recipe with Time 0 and inputs of 2 and 3 gives q = 5, so 4 + 5 × 1.5 =
            // 11.5 seconds.
            int q = 0;
            for (int i = 0; i < rc.Inputs.Count; i++) q += rc.Inputs[i].Qty;
            return 4f + q * 1.5f;
        }

        /// <summary>설계도 제작 화면(Builder)을 여는 시설인가 — 설계도 공용 제작처.</summary>
        public static bool IsBuilderHost(string type) => type == FenleZo.Build.BlueprintKinds.CRAFT_HOST;
    }
}
