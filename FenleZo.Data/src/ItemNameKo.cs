using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenleZo.Data
{
    /// @brief 아이템 한글명 변환기 — itemdata.js `koItemName` 포팅. UI/HUD/인벤토리에서 지역화
    /// key_display 대신 사람이 읽을 한글명을 보여 주기 위해 쓴다.
    ///
    /// 규칙:
    ///  1) 자원 alias — plank→판자, torch→횃불 등 (RESOURCE_KO 참조)
    ///  2) 끝 꼬리표 "(…)" — 떼어 두었다가 결과 끝에 다시 붙인다
    ///  3) key_display 문구(PHRASES) 치환
    ///  4) 단어사전(WORD) 기계 치환
    ///  5) 숫자 삭제 — 마지막 숫자가 1이 아니면 결과 뒤에 붙인다
    /// </summary>
    public static class ItemNameKo
    {
        /// @brief 결과 캐시 — UI명은 고유 아이템 대상 소량이라 상한 없이 Dictionary로 둔다.
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        /// @brief key_display 문구 치환(단어 아님). 영문 발음 그대로 바꾸면 이상해지는 고유명은 의미로 번역.
        private static readonly (string From, string To)[] PHRASES =
        {
            ("Fishing Rod", "낚싯대"),
            ("Two Handed", "양손"),
            ("Path Finder", "길잡이"),
            ("Free Folk", "자유민"),
            ("Horse Lord", "기마군주"),
            ("Iron Islands", "강철군도"),
            ("Witch Hunter", "마녀사냥꾼"),
            ("Storm Bringer", "폭풍인도자"),
            ("North Warden", "북부수호자"),
        };

        /// @brief 영문 한 단어 → 한글. 합성 레시피명·key_display 영문 단어를 직역/음역해 둔 사전.
        private static readonly Dictionary<string, string> WORD = new Dictionary<string, string>
        {
            ["A"] = "A", ["B"] = "B", ["C"] = "C", ["Type"] = "타입",
            ["Adept"] = "숙련자", ["Advanced"] = "고급", ["Archer"] = "궁수", ["Ariel"] = "아리엘",
            ["Armor"] = "갑옷", ["Arrow"] = "화살", ["Aspen"] = "백양목", ["Assassin"] = "암살자",
            ["Axe"] = "도끼", ["Backpack"] = "배낭", ["Balanced"] = "균형", ["Banan"] = "바난",
            ["Bandit"] = "산적", ["Baseball"] = "야구", ["Bat"] = "방망이", ["Battle"] = "전투",
            ["Berserk"] = "광폭", ["Bilbo"] = "빌보", ["Bishop"] = "주교", ["Black"] = "검은",
            ["Blacksmith"] = "대장장이", ["Bone"] = "뼈", ["Bow"] = "활", ["Brass"] = "황동",
            ["Bringer"] = "인도자", ["Broad"] = "브로드", ["Bronze"] = "청동", ["Cape"] = "망토",
            ["Cardinal"] = "추기경", ["Cataphract"] = "중기병", ["Cleaver"] = "큰칼",
            ["Cleric"] = "성직자", ["Cloth"] = "천", ["Club"] = "곤봉", ["Cook"] = "요리사",
            ["Copper"] = "구리", ["Cottton"] = "면", ["Crusher"] = "분쇄기", ["Cursed"] = "저주받은",
            ["Dagger"] = "단검", ["Dark"] = "암흑", ["Deserter"] = "탈영병", ["Destroyer"] = "파괴자",
            ["Dipper"] = "디퍼", ["Dragon"] = "드래곤", ["Dread"] = "공포", ["Dress"] = "드레스",
            ["Drowned"] = "익사한", ["Druid"] = "드루이드", ["Dweller"] = "거주자",
            ["Earring"] = "귀걸이", ["Elder"] = "장로", ["Elite"] = "정예", ["Family"] = "가문",
            ["Finder"] = "탐색자", ["Fire"] = "화염", ["Fishing"] = "낚시", ["Folk"] = "민족",
            ["Free"] = "자유", ["Gate"] = "관문", ["Gladiator"] = "검투사", ["Glasses"] = "안경",
            ["Goblin"] = "고블린", ["Gold"] = "황금", ["Golden"] = "황금", ["Guard"] = "근위",
            ["Halberd"] = "미늘창", ["Hammer"] = "망치", ["Hand"] = "손", ["Handed"] = "손",
            ["Hardwood"] = "경목", ["Harpoon"] = "작살", ["Hat"] = "모자", ["Healer"] = "치유사",
            ["Heavy"] = "대형", ["Helm"] = "투구", ["Helper"] = "도우미", ["Hermit"] = "은둔자",
            ["Heroic"] = "영웅의", ["Horn"] = "뿔", ["Horse"] = "기마", ["Hunter"] = "사냥꾼",
            ["Ice"] = "얼음", ["Inquisitor"] = "심문관", ["Iron"] = "철", ["Islands"] = "제도",
            ["Katana"] = "카타나", ["Knife"] = "나이프", ["Knight"] = "기사", ["Kunai"] = "쿠나이",
            ["Leather"] = "가죽", ["Librarian"] = "사서", ["Lion"] = "사자", ["Little"] = "작은",
            ["Long"] = "장", ["Lord"] = "군주", ["Mace"] = "철퇴", ["Machete"] = "마체테",
            ["Mage"] = "마법사", ["Magic"] = "마법", ["Malformed"] = "뒤틀린",
            ["Manticore"] = "만티코어", ["Marauder"] = "약탈자", ["Mask"] = "가면",
            ["Medieval"] = "중세", ["Mercenary"] = "용병", ["Militiaman"] = "민병",
            ["Morgana"] = "모르가나", ["Morgenstern"] = "모르겐슈테른", ["Mountain"] = "산",
            ["Ninja"] = "닌자", ["Ninjato"] = "닌자토", ["North"] = "북부", ["Old"] = "낡은",
            ["Orc"] = "오크", ["Paladin"] = "성기사", ["Path"] = "길", ["Pickaxe"] = "곡괭이",
            ["Poleaxe"] = "폴액스", ["Pyromancer"] = "화염술사", ["Quiver"] = "화살통",
            ["Ranger"] = "레인저", ["Rod"] = "낚싯대", ["Rough"] = "거친", ["Royal"] = "왕실",
            ["Runic"] = "룬", ["Rusted"] = "녹슨", ["Rusty"] = "녹슨", ["Sai"] = "사이",
            ["Samurai"] = "사무라이", ["Sand"] = "사막", ["Santa"] = "산타", ["Scout"] = "정찰병",
            ["Scythe"] = "낫", ["Shadow"] = "그림자", ["Shaman"] = "주술사", ["Shield"] = "방패",
            ["Shooter"] = "사수", ["Short"] = "단", ["Sickle"] = "낫", ["Siege"] = "공성",
            ["Slave"] = "노예", ["Small"] = "소형", ["Smallsword"] = "소검", ["Sniper"] = "저격",
            ["Spear"] = "창", ["Spiked"] = "가시", ["Staff"] = "지팡이", ["Stake"] = "말뚝",
            ["Steampunk"] = "스팀펑크", ["Steel"] = "강철", ["Stoccata"] = "스토카타",
            ["Stone"] = "돌", ["Storm"] = "폭풍", ["Sunrise"] = "일출", ["Swamp"] = "늪",
            ["Sword"] = "검", ["Thief"] = "도적", ["Titan"] = "거신", ["Training"] = "훈련용",
            ["Travaller"] = "여행자", ["Two"] = "양", ["Vampire"] = "뱀파이어", ["Viking"] = "바이킹",
            ["Wand"] = "완드", ["War"] = "전쟁", ["Warden"] = "수호자", ["Warlock"] = "흑마법사",
            ["Warrior"] = "전사", ["Water"] = "물", ["Witch"] = "마녀", ["Wizard"] = "마법사",
            ["Wolf"] = "늑대", ["Woodcutter"] = "나무꾼", ["Wooden"] = "나무", ["Worm"] = "벌레",
            ["Zweihander"] = "츠바이핸더",
        };

        /// @brief 자원·key_display의 root 뿌리. eco.js RESOURCES 이름과 맞춘다.
        private static readonly Dictionary<string, string> RESOURCE_KO = new Dictionary<string, string>
        {
            ["wood"] = "나무", ["stone"] = "돌", ["plank"] = "판자", ["plywood"] = "합판",
            ["stick"] = "막대", ["flint"] = "부싯돌", ["bone"] = "뼈", ["hide"] = "가죽",
            ["rope"] = "밧줄", ["cloth"] = "천", ["water"] = "물", ["paper"] = "종이",
            ["whetstone"] = "숫돌", ["torch"] = "횃불", ["fragment"] = "스킬 조각",
            ["jelly"] = "슬라임 젤리", ["sapling"] = "묘목", ["meat"] = "고기",
            ["crude_oil"] = "원유", ["magnet"] = "자석", ["copper_wire"] = "구리선",
            ["iron_plate"] = "철판", ["motor"] = "모터", ["magic_powder"] = "마법가루",
            ["ore_T1"] = "구리 광석", ["ore_T2"] = "철 광석", ["ore_T3"] = "은 광석",
            ["ore_T4"] = "미스릴 광석", ["ore_T5"] = "백금 광석", ["ore_T6"] = "알루미늄 광석",
            ["ore_T7"] = "금 광석", ["ore_T8"] = "사파이어 원석", ["ore_T9"] = "에메랄드 원석",
            ["ore_T10"] = "다이아몬드 원석", ["ore_T11"] = "아다마이트 광석",
            ["ingot_T1"] = "구리 주괴", ["ingot_T2"] = "철 주괴", ["ingot_T3"] = "은 주괴",
            ["ingot_T4"] = "미스릴 주괴", ["ingot_T5"] = "백금 주괴", ["ingot_T6"] = "알루미늄 주괴",
            ["ingot_T7"] = "금 주괴", ["ingot_T11"] = "아다만티움 주괴",
            ["sapphire"] = "사파이어", ["emerald"] = "에메랄드", ["diamond"] = "다이아몬드",
            ["pick_wood"] = "나무 곡괭이", ["axe_wood"] = "나무 도끼",
            ["pick_stone"] = "돌 곡괭이", ["axe_stone"] = "돌 도끼",
        };

        // ------------------------------- 정규식 (js 원본 그대로) -------------------------------

        /// <summary>" (Tier X)" / " (Tool #N)" 등 끝 꼬리표 — 번역 대상에서 빼 두었다가 결과 끝에 다시 붙인다.</summary>
        private static readonly Regex SuffixRe = new Regex(@"\s*\(([^)]*)\)\s*$");
        /// <summary>제작 레시피명의 마지막 숫자(판 번호). 판번호는 한글화 대상 아님.</summary>
        private static readonly Regex LastNumRe = new Regex(@"(\d+)(?!.*\d)");
        /// <summary>
        /// Strips every remaining digit run, not just the last one, so words like "Sword2" split
        /// into "Sword" and a blank. The last number was already saved in rSuffix, so nothing is
        /// lost here.
        /// </summary>
        private static readonly Regex DigitsRe = new Regex(@"\d+");
        /// <summary>
        /// Splits on any whitespace run, so the double spaces left by DigitsRe collapse into single
        /// word breaks.
        /// </summary>
        private static readonly Regex WsRe = new Regex(@"\s+");

        /// <summary>아이템 내부 key/명을 한글 UI명으로 바꾼다. 한 번 만든 결과는 캐시된다.</summary>
        public static string KoItemName(string name)
        {
            // A null name throws here, because Dictionary keys cannot be null. Callers must pass a
            // non-null key.
            if (_cache.TryGetValue(name, out string hit)) return hit;

            // 단일 자원 라벨 (UI용 alias)
            if (RESOURCE_KO.TryGetValue(name, out string res))
            {
                // Resource aliases are matched against the whole raw key before any suffix or
                // digit handling. This is why "ore_T3" maps straight to its table label instead of
                // having its tier number stripped.
                _cache[name] = res;
                return res;
            }
            // 스킬 조각 key는 모두 같은 라벨
            if (name.StartsWith("skf:"))
            {
                // Every key with this prefix shares one label, so different skill fragments look
                // identical in the UI.
                _cache[name] = "스킬 조각";
                return "스킬 조각";
            }

            // 1) 끝 꼬리표 분리
            string core = name;
            // The suffix stays empty when there is no trailing parenthesis, so plain names get
            // nothing appended.
            string suffix = "";
            // Only a parenthesised group at the very end is removed. "Sword (Tier 2)" gives core
            // "Sword" and suffix " (Tier 2)", and the suffix text is never translated.
            var mSuffix = SuffixRe.Match(core);
            if (mSuffix.Success)
            {
                // The suffix is rebuilt with exactly one leading space, whatever spacing the input
                // had.
                suffix = " (" + mSuffix.Groups[1].Value + ")";
                // Trim drops the whitespace that sat between the core and the parenthesis.
                core = core.Substring(0, mSuffix.Index).Trim();
            }

            // 2) key_display 문구 치환 (단어사전보다 먼저/길게)
            foreach (var (from, to) in PHRASES) core = core.Replace(from, to);

            // 3) 제작 레시피명의 마지막 판 번호는 한글화 전에 따로 보관
            string rSuffix = "";
            // The match runs after PHRASES replacement, so the phrases must contain no digits or
            // the wrong number could be picked. "Iron Sword 12" gives 12, while "Iron Sword 1"
            // gives no number suffix.
            var mN = LastNumRe.Match(core);
            // A number of exactly "1" is dropped, so the first variant shows no number. "01" is
            // not equal to "1" and is kept.
            if (mN.Success && mN.Groups[1].Value != "1") rSuffix = " " + mN.Groups[1].Value;

            // 4) 영문 단어에 박힌 숫자 덩어리도 정리
            core = DigitsRe.Replace(core, " ");

            // Empty tokens are filtered out because Split returns empty strings at leading or
            // trailing whitespace.
            var words = WsRe.Split(core).Where(t => t.Length > 0);
            // A word missing from WORD passes through untranslated in English. Lookup is
            // case-sensitive, so "sword" stays as it is.
            string baseKo = string.Join(" ", words.Select(t => WORD.TryGetValue(t, out string w) ? w : t))
                          + rSuffix + suffix;
            // Trim handles a core that became empty, for example a name made only of digits, so
            // the result does not start with a stray space.
            string trimmed = baseKo.Trim();
            // The result is cached under the original input, including its suffix. The cache has
            // no locking and no upper size limit.
            _cache[name] = trimmed;
            return trimmed;
        }
    }
}
