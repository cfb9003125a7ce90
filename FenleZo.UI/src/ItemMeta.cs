/*
 * Resolves a string item key to display metadata (name, icon, rarity, category, description) for
 * the UI. Two dictionaries are built together on the first call to Of. One holds hand-written
 * entries plus food and biome specialty entries, and the other holds catalog weapons and armours.
 * Keys not found in either are matched in order against skill, skill-fragment, blueprint and
 * material keys. Those later results are created fresh on every call. IconOf builds on Of and
 * falls back to a one-character category glyph when the entry has no icon.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.UI
{
    /// <summary>전체 아이템 메타 조회(. 이름·아이콘·희귀도·설명·카테고리). 실행 시 1회 구축.
    /// 설명서(UNIFIED)는 읽지 않고 데이터(*Catalog/*Registry)만 쓰는 read-only.</summary>
    public static class ItemMeta
    {
        /// <summary>
        /// Indexed by the integer value of a weapon or skill Line, so entries 0 to 3 must follow
        /// that enum's order.
        /// </summary>
        public static readonly string[] LINE_KO = new[] { "근접", "원거리", "암살", "마법" };
        private static readonly string[] LINE_FRAG_KO = new[] { "근접", "원거리", "암살", "마법" };
        public static readonly Dictionary<string, string> SLOT_KO = new Dictionary<string, string>
        {
            { "helmet", "투구" }, { "armor", "갑옷" }, { "vest", "조끼" }, { "belt", "벨트" }, { "boots", "장화" },
            { "gloves", "장갑" }, { "pauldrons", "견갑" }, { "shield", "방패" }, { "cape", "망토" }, { "back", "등" },
            { "mask", "가면" }, { "glasses", "안경" }, { "earrings", "귀걸이" },
        };

        /// <summary>
        /// Lazy caches filled together in Of; only _item is tested for null, so _cat is assumed to
        /// be built whenever _item is.
        /// </summary>
        private static Dictionary<string, Meta> _item;
        private static Dictionary<string, Meta> _cat;

        /// <summary>
        /// Indexed by (int)BiomeType; a value outside 0 to 6 gets an empty name (see
        /// BuildItemMeta).
        /// </summary>
        private static readonly string[] BIOME_KO = new[] { "초원", "숲", "사막", "설원", "화산", "늪지", "고대 유적" };

        /// <summary>
        /// Fixed entries come first, then Food entries for keys not yet present, then biome
        /// specialties, which overwrite any existing key.
        /// </summary>
        private static Dictionary<string, Meta> BuildItemMeta()
        {
            var m = new Dictionary<string, Meta>(256);
            // Assigns by indexer, so a later call with the same key replaces the earlier entry
            // instead of throwing.
            void H(string k, string n, string i, int r, string cat, string desc, string line = null, float atk = 0f)
                => m[k] = new Meta(n, i, r, cat, desc) { Line = line, Atk = atk };

            H("rusty_sword", "녹슨 검", "", 0, "무기", "낡고 녹슨 한손검.", "근접", 8); H("old_bow", "오래된 활", "", 0, "무기", "세월에 닳은 활.", "원거리", 7);
            H("rusty_dagger", "녹슨 단검", "", 0, "무기", "무뎌진 단검.", "암살", 6); H("bent_wand", "꺾인 마법봉", "", 0, "무기", "금이 간 마법봉.", "마법", 7);
            H("wood", "나무", "", 0, "재료", "기본 건축·제작 재료.");
            H("charcoal", "숯", "", 0, "재료", "불에 탄 나무에서 얻는 숯. 연료·제작 재료.");
            H("stone", "돌", "", 0, "재료", "제작·건축용 석재.");
            H("plank", "판자", "", 1, "가공재", "작업대에서 가공한 목재.");
            H("flint", "부싯돌", "", 0, "재료", "모닥불 제작에 쓰인다.");
            H("bone", "뼈", "", 0, "전리품", "몬스터의 뼈. 제작 재료.");
            H("hide", "가죽", "", 0, "전리품", "가죽. 방어구 재료.");
            H("fragment", "스킬 조각", "", 2, "특수", "스킬을 해금하는 조각.");
            H("jelly", "슬라임 젤리", "", 0, "음식", "먹으면 허기를 회복한다.");
            H("sapling", "묘목", "", 1, "씨앗", "우클릭으로 발밑에 심는다. 5일 뒤 성체 나무로 자란다.");
            H("fruit_sapling", "과일나무 묘목", "", 1, "씨앗", "퀵슬롯에 넣고 눌러 조준 후 원하는 자리에 심는다. 5일 뒤 열매가 열리는 과일나무로 자란다.");
            string[] tier = { "구리", "철", "은", "미스릴", "백금" };
            // Ore rarity is t - 1, so ore_T1 is 0 and ore_T5 is 4; the Math.Min cap of 5 is never
            // reached for t up to 5.
            for (int t = 1; t <= 5; t++) { string k = t.ToString(); H("ore_T" + k, tier[t - 1] + " 광석", "", Math.Min(5, t - 1), "광물", t == 1 ? "제련소에서 주괴로." : t == 2 ? "튼튼한 도구·무기 재료." : t == 3 ? "상위 장비 재료." : t == 4 ? "희귀 금속." : "최상급 금속."); }
            // Ingots sit one rarity above their ore: ingot_T1 is 1 and ingot_T5 is 5.
            for (int t = 1; t <= 5; t++) { string k = t.ToString(); H("ingot_T" + k, tier[t - 1] + " 주괴", "", Math.Min(5, t), "주괴", "제련된 " + tier[t - 1] + "."); }
            // 알루미늄/금→상위 광석/보석 가공/아다만티움 (+고기·원유·모터 부품)
            H("ore_T6", "알루미늄 광석", "", 2, "광물", "가볍고 단단한 금속 광석.");
            H("ore_T7", "금 광석", "", 3, "광물", "귀한 금 광석. 제련해 금 주괴로.");
            H("ore_T8", "사파이어 원석", "", 4, "보석", "푸른 보석 원석. 가공해 사파이어로.");
            H("ore_T9", "에메랄드 원석", "", 4, "보석", "초록 보석 원석. 가공해 에메랄드로.");
            H("ore_T10", "다이아몬드 원석", "", 5, "보석", "최경도 보석 원석. 가공해 다이아몬드로.");
            H("ore_T11", "아다마이트 광석", "", 5, "광물", "철의 상위호환. 제련해 아다만티움 주괴로.");
            H("ingot_T6", "알루미늄 주괴", "", 2, "주괴", "제련된 알루미늄.");
            H("ingot_T7", "금 주괴", "", 3, "주괴", "제련된 금.");
            H("ingot_T11", "아다만티움 주괴", "", 6, "주괴", "철을 능가하는 최상급 합금.");
            H("sapphire", "사파이어", "", 4, "보석", "가공된 푸른 보석. 고급 장비 재료.");
            H("emerald", "에메랄드", "", 4, "보석", "가공된 초록 보석. 고급 장비 재료.");
            H("diamond", "다이아몬드", "", 5, "보석", "가공된 최경도 보석. 최상급 장비 재료.");
            H("meat", "고기", "", 0, "식재료", "가축·야생동물을 사냥해 얻은 날고기. 조리 재료.");
            H("crude_oil", "원유", "", 1, "연료", "시추기로 뽑은 기름. 발전기·엔진 연료. 1개로 발전기 5일(엔진 4일). 연달아 붙이면 소비·공간 배증.");
            H("magnet", "자석", "", 1, "부품", "철광석에서 가끔 나온다. 모터 제작 재료.");
            H("copper_wire", "구리선", "", 1, "부품", "구리 주괴를 뽑아 만든 전선. 모터 재료.");
            H("iron_plate", "철판", "", 1, "부품", "철광석을 눌러 만든 판. 모터·기계 재료.");
            H("motor", "모터", "", 2, "부품", "구리선·자석·철판으로 만든 회전 동력. 복셀 빌더의 회전 부품.");
            // 능력치 편집기 재료 — 종이(나무+물, 종이 공방)·마법가루(오크/해골 마법사 드랍)·물(물가)
            H("paper", "종이", "", 1, "재료", "종이 공방에서 나무(+물)를 가공해 만든다. 능력 편집기 재료.");
            H("magic_powder", "마법가루", "", 2, "전리품", "오크/해골 마법사가 떨군다. 능력 편집기 재료.");
            H("water", "물", "", 0, "재료", "바닷가/호숫가에서 길어온 물. 종이 가공 등에 쓰인다.");
            H("stick", "막대", "", 0, "가공재", "나무를 다듬은 막대. 손잡이 재료.");
            H("plywood", "합판", "", 1, "가공재", "판자를 겹쳐 만든 합판.");
            H("torch", "횃불", "", 1, "도구", "어둠을 밝히는 횃불.");
            H("rope", "밧줄", "", 0, "가공재", "가죽을 꼬아 만든 밧줄.");
            H("cloth", "천", "", 0, "가공재", "가죽을 무두질한 천.");
            H("whetstone", "숫돌", "", 1, "도구", "무기를 가는 숫돌.");
            H("pick_wood", "나무 곡괭이", "", 0, "도구", "판자와 막대로 만든 곡괭이. 기본 채광이 가능하다.");
            H("axe_wood", "나무 도끼", "", 0, "도구", "판자와 막대로 만든 도끼. 나무 채집 효율이 오른다.");
            H("pick_stone", "돌 곡괭이", "", 1, "도구", "돌과 막대로 만든 단단한 곡괭이. 높은 티어 광맥 채굴에 유리하다.");
            H("axe_stone", "돌 도끼", "", 1, "도구", "돌과 막대로 만든 단단한 도끼. 나무 채집 속도가 크게 향상된다.");
            H("anvil", "대장간", "", 1, "설치물", "무기·방어구·도구를 제작·수리하는 대장간. 배치 모드로 설치해 사용.");
            H("copper_sword", "구리 검", "", 1, "무기", "제련한 구리로 벼린 한손검.", "근접", 15); H("copper_bow", "구리 활", "", 1, "무기", "구리로 보강한 활.", "원거리", 13);
            H("copper_dagger", "구리 단검", "", 1, "무기", "날카로운 구리 단검.", "암살", 12); H("copper_wand", "구리 마법봉", "", 1, "무기", "구리 장식 마법봉.", "마법", 13);
            H("leather_armor", "가죽 갑옷", "", 1, "방어구", "천과 밧줄로 엮은 가죽 갑옷. (DEF+4)");
            H("copper_armor", "구리 갑옷", "", 1, "방어구", "구리판을 덧댄 갑옷. (DEF+8)");

            // Skipping existing keys keeps the hand-written entries above when Food uses the same
            // key.
            foreach (var f in Food.FOOD) if (!m.ContainsKey(f.Key))
                m[f.Key] = new Meta(f.Value.Name, f.Value.Icon, 0, "음식", "먹으면 허기 +" + f.Value.Hunger + " 회복. (" + f.Value.Src + ")");

            // Only these seven biomes are scanned; a biome without a specialty, or with an empty
            // key, adds nothing.
            BiomeType[] bs = { BiomeType.Plains, BiomeType.Forest, BiomeType.Desert, BiomeType.Tundra, BiomeType.Volcanic, BiomeType.Swamp, BiomeType.AncientRuins };
            foreach (var b in bs)
                if (Biomes.SPECIALTY.TryGetValue(b, out var sp) && !string.IsNullOrEmpty(sp.Key))
                {
                    // For example, BiomeType.Desert with value 2 would read BIOME_KO[2], assuming
                    // the enum values match this array's order.
                    int bi = (int)b; string bn = bi >= 0 && bi < BIOME_KO.Length ? BIOME_KO[bi] : "";
                    m[sp.Key] = new Meta(sp.Name, sp.Icon, 2, "특산품", bn + " 지역의 특산품 — 그곳에서 채집하면 가끔 나온다. " + bn + " 거점도 생산하며, 교역에 쓰인다.");
                }
            return m;
        }

        /// <summary>
        /// Catalog weapons and armours get generated descriptions. Of checks _item first, so a
        /// catalog id that also appears in the hand-written table is never returned from here.
        /// </summary>
        private static Dictionary<string, Meta> BuildCatMeta()
        {
            var m = new Dictionary<string, Meta>(256);
            foreach (var w in ItemCatalog.CATALOG_WEAPONS)
            {
                string line = LINE_KO[(int)w.Line];
                m[w.Id] = new Meta(ItemNameKo.KoItemName(w.Name), "", w.Rarity, "무기", line + " 무기 (ATK " + w.Atk + ")") { Line = line, Atk = w.Atk };
            }
            foreach (var d in ItemCatalog.CATALOG_ARMORS)
            {
                // An armour slot missing from SLOT_KO shows its raw slot string instead.
                string slot = SLOT_KO.TryGetValue(d.Slot, out var s) ? s : d.Slot;
                m[d.Id] = new Meta(ItemNameKo.KoItemName(d.Name), "", d.Rarity, "방어구", slot + " 방어구 (DEF +" + d.Def + ")") { Def = d.Def, Slot = d.Slot };
            }
            return m;
        }

        /// <summary>
        /// One shared instance is returned for every null or empty key. Its empty name makes IconOf
        /// return "?".
        /// </summary>
        private static readonly Meta Fallback = new Meta("", "", 0, "기타", "");

        /// <summary>
        /// Lookup order: cached item table, catalog table, "skill:" keys, skill-fragment keys,
        /// "bp_" blueprints, material blocks, then a generic entry named after the key itself.
        /// </summary>
        public static Meta Of(string key)
        {
            if (string.IsNullOrEmpty(key)) return Fallback;
            if (_item == null) { _item = BuildItemMeta(); _cat = BuildCatMeta(); }
            if (_item.TryGetValue(key, out var m)) return m;
            if (_cat.TryGetValue(key, out m)) return m;
            // A "skill:" key never falls through. For an unknown id such as "skill:xyz", the
            // lookup of "xyz" (Substring(6)) fails and a generic skill entry is returned.
            if (key.StartsWith("skill:"))
                if (SkillNodes.PROC_SKILL_BY_ID.TryGetValue(key.Substring(6), out var sm))
                { string line = LINE_KO[(int)sm.Line]; return new Meta(sm.Name, sm.Icon, Math.Min(5, sm.Grade), "스킬", line + " 스킬 · 쿨 " + sm.Cooldown + "s. 액션바에서 눌러 시전(우클릭으로 해제).") { Line = line }; }
                else return new Meta("스킬", "", 2, "스킬", "액션바 스킬.");
            // Any key that SkillNodes maps to a skill id is treated as a fragment, even when that
            // id has no proc-skill data (next branch but one).
            string sid = SkillNodes.SkillIdFromItemKey(key);
            if (!string.IsNullOrEmpty(sid) && SkillNodes.PROC_SKILL_BY_ID.TryGetValue(sid, out var pm))
            {
                // Grade is capped at 5 for rarity, but the description shows the uncapped grade.
                string line = LINE_FRAG_KO[(int)pm.Line]; int r = Math.Min(5, pm.Grade);
                return new Meta("조각: " + pm.Name + " " + pm.Icon, pm.Icon, r, "스킬 조각", pm.Grade + "등급 스킬 조각. " + line + " 무기를 만들 때 박으면 그 무기를 들었을 때 " + "액션바에서 눌러 쓸 수 있다.") { Line = line };
            }
            // An unknown fragment id still gets a fragment entry showing the raw id, so it does
            // not reach the blueprint or material checks.
            if (!string.IsNullOrEmpty(sid)) return new Meta("스킬 조각: " + sid, "", 2, "스킬 조각", "무기를 만들 때 박는 스킬 조각. 그 무기를 들면 액션바에서 눌러 쓴다.");
            if (key.StartsWith("bp_"))
            {
                // For example, "bp_boat" looks up "boat"; a null result falls through to the
                // material check.
                var bp = SkinRegistry.GetBlueprint(key.Substring(3));
                if (bp != null)
                {
                    // Rideable only when the blueprint kind is registered in BlueprintKinds.Map
                    // and flagged Rideable there.
                    bool ride = BlueprintKinds.Map.TryGetValue(bp.Kind, out var pk) && pk.Rideable;
                    string icon = bp.Kind == BlueprintKind.Mount ? "" : bp.Kind == BlueprintKind.Vehicle ? "" : bp.Kind == BlueprintKind.Weapon ? "" : bp.Kind == BlueprintKind.Armor ? "" : "";
                    string cat = bp.Kind == BlueprintKind.Weapon ? "무기" : bp.Kind == BlueprintKind.Armor ? "방어구" : "설계도";
                    // Rideable takes priority over weapon, so a rideable weapon kind would show
                    // the riding text.
                    string desc = ride ? "클릭하면 탑승/하차. 배는 바다를 클릭해 항해." : bp.Kind == BlueprintKind.Weapon ? "퀵슬롯에 넣어 장착." : "클릭 후 지면을 클릭해 배치.";
                    return new Meta(bp.Name, icon, 2, cat, desc);
                }
            }
            // Block rarity is 2 for essence or attribute blocks and 0 for plain ones.
            if (Materials.MatByKey.TryGetValue(key, out var md))
            {
                var st = Materials.MatStatOf(key);
                string desc;
                // Essence is checked before Attr, so a block with both flags gets the essence
                // text.
                if (st.Essence) desc = "정수 블럭 — 무기/장비에 박으면 능력치를 부여한다.";
                else if (st.Attr.HasValue && Materials.AttrDefs.TryGetValue(st.Attr.Value, out var ad)) desc = ad.Icon + " " + ad.Name + " 속성 블럭 — 무기에 넣으면 " + ad.Name + " 공격이 붙는다(불순물이라 내구↓).";
                else desc = "복셀 빌더 재료 블럭. 무기·건물 제작에 쓰인다.";
                return new Meta(md.Name, md.Icon, (st.Essence || st.Attr.HasValue) ? 2 : 0, "블럭", desc);
            }
            // The name is the key itself, so IconOf later shows the key's first character.
            return new Meta(key, "", 0, "기타", "");
        }

        /// <summary>
        /// Returns the stored icon when one is set. Otherwise it returns "?" for an entry with an
        /// empty name, and in any other case a glyph chosen from category, line or key.
        /// </summary>
        public static string IconOf(string key)
        {
            var m = Of(key);
            if (!string.IsNullOrEmpty(m.I)) return m.I;
            if (string.IsNullOrEmpty(m.N)) return "?";
            switch (m.Cat)
            {
                // Melee weapons, and weapons with no line, fall to the last branch.
                case "무기": return m.Line == "원거리" ? "활" : m.Line == "암살" ? "단" : m.Line == "마법" ? "마" : "검";
                case "방어구": return "갑";
                // "pick" is tested before "axe", so a key containing both gets the pick glyph.
                case "도구": return (key != null && key.Contains("pick")) ? "곡" : (key != null && key.Contains("axe")) ? "도" : "구";
                case "광물": return "광";
                case "주괴": return "괴";
                case "보석": return "보";
                case "음식": case "식재료": return "식";
                case "씨앗": return "묘";
                case "스킬": return "술";
                case "스킬 조각": return "조";
                case "설계도": return "설";
                case "블럭": return "블";
                // The check above guarantees a non-empty name, so Substring(0, 1) cannot throw
                // here.
                default: return m.N.Substring(0, 1);
            }
        }
    }
}
