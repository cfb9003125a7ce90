/*
 * Holds static lookup tables shared by the build and crafting lists. These map resource keys to
 * icons and placeable type ids to display labels and descriptions. They also group placeables into
 * browsing categories and classify recipe item ids by substring tests. PLACE_CATS reads the same
 * type ids that key PLACE_LABEL and PLACE_DESC. RecipeCat and RecipeCatOrder both walk RECIPE_CATS
 * in array order, so that order sets both matching priority and sort rank.
 */
using System;
using System.Collections.Generic;

namespace FenleZo.UI
{
    /// <summary>건설·제작 목록이 함께 쓰는 라벨·설명·분류 정의.</summary>
    public static class ControlDefs
    {
        /// <summary>
        /// Resource key to icon map for the five listed resources.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> RES_ICON =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "wood", "🪵" }, { "stone", "🪨" }, { "flint", "🔪" }, { "ingot_T1", "🟧" }, { "ore_T2", "⛏" },
            };
        public static string ResIcon(string key)
        {
            string v;
            // Unknown keys give an empty string instead of throwing, so callers can concatenate
            // the result directly.
            return RES_ICON.TryGetValue(key, out v) ? v : "";
        }

        /// <summary>
        /// Display names keyed by placeable type id. Every id in PLACE_CATS has an entry here.
        /// workbench, door and the road_ ids appear here but belong to no category. A duplicate key
        /// in this initializer would throw when the class first initializes.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> PLACE_LABEL =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "workbench", "제작대" }, { "campfire", "모닥불" }, { "anvil", "대장간" },
                { "house_s", "오두막" }, { "house_m", "통나무집" }, { "house_l", "저택" },
                { "fence_wood", "나무 울타리" }, { "road_dirt", "흙길" }, { "fence_stone", "돌 울타리" }, { "fence_copper", "구리 울타리" }, { "fence_iron", "철 울타리" },
                { "door", "문" }, { "road_stone", "돌길" }, { "road_wood", "나무길" }, { "path_dirt", "흙길 그리기" }, { "path_stone", "돌길 그리기" }, { "path_gravel", "자갈길 그리기" }, { "path_erase", "길 지우개" }, { "farm_till", "농지 그리기" }, { "farm_clear", "농지 지우개" }, { "farm", "밭 파기" },
                { "sawmill", "제재소" }, { "smelter", "제련소" }, { "storage", "저장고" },
                { "drill", "시추기" }, { "wire", "전선" }, { "generator", "발전기" }, { "lamp", "전등" },
                { "paper_mill", "종이 공방" }, { "factory", "가공소" }, { "crusher", "분쇄기" },
                { "ability_editor", "능력 편집기" },
            };

        /// <summary>
        /// Descriptions keyed by the same 32 type ids as PLACE_LABEL; an id added to one table
        /// needs an entry in the other.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> PLACE_DESC =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "workbench", "모든 시설 제작의 기반 — 파괴되면 다시 설치 필요" },
                { "campfire", "거점 영역 확장 및 온기 제공" },
                { "anvil", "금속 재료로 고급 장비·도구 제작 및 수리" },
                { "house_s", "생존자 2명이 사는 작은 집 — 빈 침상이 있어야 새 생존자가 합류" },
                { "house_m", "생존자 4명이 사는 집 — 인구 상한을 늘린다" },
                { "house_l", "생존자 6명이 사는 큰 집 (거점 2단계 필요)" },
                { "fence_wood", "가축·몬스터를 막는 나무 방벽" },
                { "road_dirt", "잔디를 지운 맨땅 길 — 브러쉬로 그리듯(무료)" },
                { "fence_stone", "가축·몬스터를 막는 돌 방벽" }, { "fence_copper", "가축·몬스터를 막는 구리 방벽" }, { "fence_iron", "가축·몬스터를 막는 철 방벽" },
                { "door", "울타리에 설치하는 개폐 가능 통로" },
                { "road_stone", "브러쉬로 그리는 곡선 도로 — 일꾼이 시공, 완공된 길 위는 이동 속도↑" },
                { "road_wood", "브러쉬로 그리는 곡선 나무 널판지 길 — 일꾼이 시공, 완공된 길 위는 이동 속도↑" },
                { "path_dirt", "브러쉬로 지형에 칠하는 흙길 — 무료, 길가에 자갈·풀·꽃이 자동 생성" },
                { "path_stone", "브러쉬로 지형에 칠하는 돌길 — 무료, 길가에 자갈·풀·꽃이 자동 생성" },
                { "path_gravel", "브러쉬로 지형에 칠하는 자갈길 — 무료, 길가에 자갈·풀·꽃이 자동 생성" },
                { "path_erase", "칠한 길을 지우는 브러쉬 — 드래그해서 흙/돌/자갈 길을 제거" },
                { "farm_till", "브러쉬로 밭을 그리면 농사 특성 생존자가 와서 씨를 뿌리고 길러 수확합니다 — 무료, 거점 영역 안" },
                { "farm_clear", "그려둔 농지를 지우는 브러쉬 — 드래그해서 밭을 없앰" },
                { "farm", "삽으로 땅을 파서 만든 밭 (삽 필요) · 작물 자동 재배" },
                { "sawmill", "나무를 판자로 자동 가공" },
                { "smelter", "광석을 주괴로 자동 제련" },
                { "storage", "자원을 보관하고 타 거점과 거래" },
                { "drill", "유전 블럭 위에 설치해 원유 추출" },
                { "wire", "발전기 전력을 다른 건물로 전달" },
                { "generator", "연료를 소비해 전력을 공급" },
                { "lamp", "전력을 소비하는 조명" },
                { "paper_mill", "나무(+물)를 가공해 종이를 만든다" },
                { "factory", "재료를 다른 재료로 가공(재료변환)하는 곳" },
                { "crusher", "제작품(무기·도구·가공재)을 분쇄해 재료 일부 회수 (무기 특수블럭은 전량)" },
                { "ability_editor", "능력을 바꿀 수 있다고요?" },
            };

        /// <summary>건설 가능 항목을 "훑기 쉽게" 분류.</summary>
        public static readonly PlaceCat[] PLACE_CATS =
        {
            new PlaceCat("core", "거점", "🏕", new[] { "campfire", "anvil", "storage" }),
            new PlaceCat("home", "주거", "🏠", new[] { "house_s", "house_m", "house_l" }),
            new PlaceCat("prod", "생산", "🏭", new[]{ "sawmill", "smelter", "drill", "paper_mill", "factory", "crusher", "farm", "ability_editor" }),
            new PlaceCat("power", "전기", "⚡", new[] { "generator", "wire", "lamp" }),
            new PlaceCat("fence", "울타리", "🪵", new[] { "fence_wood", "fence_stone", "fence_copper", "fence_iron" }),
            new PlaceCat("path", "땅 그리기", "🟫", new[] { "path_dirt", "path_stone", "path_gravel", "path_erase", "farm_till", "farm_clear" }),
            new PlaceCat("deco", "설계 건물", "🏛", new string[] { }, blueprints: true),
        };

        /// <summary>제작표 아이템 분류 — id 패턴으로 훑기 쉬운 카테고리로 나눈다. 키는 영단어 유지.</summary>
        public static readonly RecipeCatDef[] RECIPE_CATS =
        {
            new RecipeCatDef("sword", "검",    id => id.Contains("_sword_")),
            new RecipeCatDef("axe", "도끼",   id => id.Contains("_axe_")),
            new RecipeCatDef("hammer", "둔기", id => id.Contains("_hammer_")),
            new RecipeCatDef("spear", "창",    id => id.Contains("_spear_")),
            new RecipeCatDef("dagger", "단검",  id => id.Contains("_dagger_")),
            new RecipeCatDef("bow", "활",     id => id.StartsWith("equipment_bow_")),
            new RecipeCatDef("wand", "지팡이", id => id.Contains("_wand_") || id.Contains("_staff_")),
            new RecipeCatDef("helmet", "투구", id => id.Contains("_helmet_")),
            new RecipeCatDef("armor", "갑옷",  id => id.Contains("_armor_")),
            new RecipeCatDef("vest", "조끼",  id => id.Contains("_vest_")),
            new RecipeCatDef("shield", "방패", id => id.Contains("_shield_")),
            new RecipeCatDef("pauldrons", "견갑", id => id.Contains("_pauldrons_")),
            new RecipeCatDef("cape", "망토",  id => id.Contains("_cape_") || id.Contains("_back_")),
            new RecipeCatDef("acc", "장신구",  id => id.Contains("_belt_") || id.Contains("_boots_") || id.Contains("_gloves_") || id.Contains("_mask_") || id.Contains("_glasses_") || id.Contains("_earrings_")),
        };
        /// <summary>
        /// Fallback key for ids that match no RECIPE_CATS entry. It is not in that array, so
        /// RecipeCatOrder returns -1 for it.
        /// </summary>
        public const string ETC_KEY = "etc";
        public const string ETC_LABEL = "기타";

        /// <summary>
        /// Returns the first category whose predicate accepts id, testing in array order. An id
        /// containing both "_sword_" and "_shield_" lands in sword because sword is tested first.
        /// "equipment_bow_01" is a bow, while "iron_bow_01" falls to etc because the bow test
        /// requires that prefix. A null id throws on the first Contains call.
        /// </summary>
        public static void RecipeCat(string id, out string key, out string label)
        {
            for (int i = 0; i < RECIPE_CATS.Length; i++)
            {
                if (RECIPE_CATS[i].Match(id)) { key = RECIPE_CATS[i].Key; label = RECIPE_CATS[i].Label; return; }
            }
            key = ETC_KEY; label = ETC_LABEL;
        }

        /// <summary>
        /// Returns the category's index in RECIPE_CATS as its sort rank, comparing keys with
        /// ordinal string equality. It returns -1 for etc or any unknown key.
        /// </summary>
        public static int RecipeCatOrder(string key)
        {
            for (int i = 0; i < RECIPE_CATS.Length; i++) if (RECIPE_CATS[i].Key == key) return i;
            return -1;
        }

        /// <summary>
        /// One build-menu tab with a key, a display name, an icon and the type ids it lists.
        /// </summary>
        public sealed class PlaceCat
        {
            public string Key;
            public string Name;
            public string Icon;
            public string[] Types;
            /// <summary>
            /// Set only by the deco tab, whose Types array is empty.
            /// </summary>
            public bool Blueprints;

            public PlaceCat(string key, string name, string icon, string[] types, bool blueprints = false)
            {
                Key = key;
                Name = name;
                Icon = icon;
                Types = types;
                Blueprints = blueprints;
            }
        }

        /// <summary>
        /// One recipe category with its key, its display label and the predicate that tests item
        /// ids.
        /// </summary>
        public sealed class RecipeCatDef
        {
            public string Key;
            public string Label;
            /// <summary>
            /// Receives the raw item id; every shown predicate calls string methods on it, so it
            /// must be non-null.
            /// </summary>
            public Func<string, bool> Match;

            public RecipeCatDef(string key, string label, Func<string, bool> match)
            {
                Key = key;
                Label = label;
                Match = match;
            }
        }
    }
}
