/*
 * Supplies short worker speech lines grouped by activity label. It has three parts: a table of
 * string arrays, a picker that draws one entry using a random generator owned by the caller, and a
 * table mapping labels to speech-bubble emoji. The generator is passed by ref, so each pick
 * advances the caller's own stream, and the same seed gives the same sequence of lines. Any label
 * without its own array falls back to the "search" lines; this includes "build", which has an
 * emoji but no thought array. Static field initialisation finishes before the method can read the
 * table, even though the table is declared below the method.
 */
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Data
{
    /// <summary>행동별 일꾼 대사 뱅크 = roguelike.html `const WORKER_THOUGHTS`
    /// (평문 문자열 배열, 순서대로 1:1 이식) + WORKER_THOUGHT_EMOJI.</summary>
    public static class WorkerThoughts
    {
        /// <summary>JS `pickWorkerThought(cat)` 이식: 카테고리의 대사 하나를 rng로 고른다.
        /// 미등록 카테고리는 search 사용. 이 클래스에 상태 필드는 없다.</summary>
        public static string PickWorkerThought(string cat, ref Mulberry32 rng)
        {
            // The fallback depends on the "search" key being present in the table, which it is,
            // with 18 lines. A label such as "build" or a misspelled label therefore still yields
            // a line instead of throwing. Label matching uses the dictionary's default comparer,
            // so it is case-sensitive: "Wood" would get a search line, not a wood line.
            string[] arr = WORKER_THOUGHTS.TryGetValue(cat, out string[] found)
                ? found
                : WORKER_THOUGHTS["search"];
            // Indexing relies on NextInt returning a value from 0 up to, but not including, the
            // length passed to it. Every array in the table is non-empty, so that bound is at
            // least 1. For example, "rally" holds 6 lines, so valid indices run from 0 to 5. Each
            // call consumes exactly one draw from the generator, whichever label is used.
            return arr[rng.NextInt(arr.Length)];
        }

        /// <summary>roguelike.html `WORKER_THOUGHTS` 이식. 키: 활동 라벨.</summary>
        public static readonly Dictionary<string, string[]> WORKER_THOUGHTS = new Dictionary<string, string[]>
        {
            ["flee"]   = new[] { "으악, 몬스터다! 거점으로 피하자!", "난 싸움은 못 해… 도망!", "관리자님, 살려주세요!",
                                 "저런 건 나서지 말아야지.", "몸 사리는 게 최고야." },
            ["search"] = new[] { "음… 어디 좋은 나무 없으려나?", "오늘은 뭘 캐볼까.", "일감이 통 안 보이네.",
                                 "거점 근처에 자원이 다 떨어졌나?", "잠깐 쉬었다 갈까.", "관리자님은 어디 계시지?",
                                 "저 꽃밭은 참 예쁘구먼.", "날이 좋아서 일할 맛 나겠다.", "슬슬 몸 좀 풀어볼까.",
                                 "주변을 좀 둘러봐야겠어.", "어디서부터 손대지…", "한가하니 영 좀이 쑤시는군.",
                                 "저 멀리 뭔가 있는 것 같은데.", "오늘 할당량은 채울 수 있을까.", "도구 손질이나 해둘까.",
                                 "바람이 시원하네.", "새 일거리가 생기면 좋겠다.", "괜히 서성이게 되네." },
            ["move"]   = new[] { "저쪽으로 가보자.", "거의 다 왔다!", "발걸음을 서둘러야지.",
                                 "좋은 자리를 찾았어.", "빨리 가서 시작하자.", "저기 괜찮은 게 보인다.",
                                 "길이 좀 머네.", "도착하면 바로 시작해야지.", "이쪽 길이 빠르겠군.",
                                 "조금만 더 가면 돼.", "오늘은 부지런히 움직이자.", "저기까지만 가면 된다." },
            ["wood"]   = new[] { "이 나무 제법 단단한걸.", "쿵! 쿵! 잘 넘어가는군.", "도끼날이 잘 들어간다.",
                                 "나무 향이 좋구먼.", "한 그루 더 베고 쉬자.", "장작은 늘 모자라지.",
                                 "톱밥이 눈에 들어가네.", "이 정도면 금방 쓰러지겠어.", "팔에 힘이 들어간다.",
                                 "좋은 목재가 나오겠어.", "가지가 단단히 박혔네.", "거점에 목재를 채워야지.",
                                 "벌목은 역시 내 전문이지.", "한 방에 베어버리겠어!" },
            ["stone"]  = new[] { "이 바위 꽤 묵직하군.", "돌 깨는 소리가 경쾌하네.", "허리가 좀 뻐근하다.",
                                 "단단한 돌이 좋은 돌이지.", "돌가루가 풀풀 날린다.", "정으로 한 번 더 쳐볼까.",
                                 "이 돌은 건축에 딱이겠어.", "팔뚝이 돌처럼 단단해지는 기분.", "한 덩이만 더 캐자.",
                                 "석재는 늘 쓸모가 많지.", "쩍! 갈라지는 맛이 있네.", "오늘 돌은 유난히 단단해." },
            ["ore"]    = new[] { "반짝이는 게 보인다!", "이 광맥, 제법 깊은데.", "곡괭이질이 손에 익는군.",
                                 "광석 냄새가 난다.", "한 줄기 더 캐들어가 보자.", "좋은 광석이 나오려나.",
                                 "땅속은 늘 신비롭지.", "쇳소리가 들리는 것 같아.", "이건 값나가는 광석이겠어.",
                                 "곡괭이 끝이 무뎌졌네.", "광맥을 따라가 보자.", "캐면 캘수록 욕심이 나는군." },
            ["hungry"] = new[] { "아… 배고프다.", "고기 한 점만 먹었으면.", "저장고에 먹을 게 있으려나?",
                                 "꼬르륵… 소리가 부끄럽네.", "일하려니 힘이 안 나.", "관리자님, 밥 좀 주세요…",
                                 "뱃가죽이 등에 붙겠어.", "뭐라도 먹어야 일을 하지.", "점심은 언제 주나.",
                                 "허기가 져서 손이 떨려.", "고깃국 생각이 간절하다.", "배만 부르면 두 배로 일할 텐데.",
                                 "잠깐 요기라도 했으면.", "먹을 것 좀 채워주세요." },
            ["down"]   = new[] { "더는… 못 움직이겠어.", "눈앞이 핑 도는군.", "잠깐만… 쉬어야겠다.",
                                 "배가 고파 쓰러질 것 같아.", "누가 고기 좀 가져다주오…", "몸이 천근만근이다.",
                                 "미안해요, 더는 못 하겠어요.", "으윽… 일어날 수가 없네." },
            ["combat"] = new[] { "거점은 내가 지킨다!", "물러서라, 이놈!", "도끼맛 좀 봐라!",
                                 "감히 우리 거점을!", "관리자님은 내가 지킨다.", "겁먹지 마라, 한 방이면 돼!",
                                 "여기는 못 지나간다!", "동료들아, 함께 막자!", "이 정도쯤이야!",
                                 "꺼져라, 괴물!" },
            ["hunt"]   = new[] { "먹을 게 없으니 사냥이라도 나서야지.", "저 녀석을 잡아 고기를 챙기자.", "배가 고파 사냥을 나간다.",
                                 "오늘 저녁은 내가 잡아 온다!", "살금살금… 놓치지 말자.", "고기 확보가 먼저다.",
                                 "우리 안 가축은 손대면 안 되지.", "야생 놈으로 배를 채우자." },
            ["egg"]    = new[] { "알을 저장고에 넣어두자.", "갓 낳은 알이군, 챙겨야지.", "이 알이면 요기가 되겠어.",
                                 "닭장에 알이 있네, 수거!", "알은 좋은 먹거리지." },
            ["rest"]   = new[] { "아이고, 좀 쉬어야겠다.", "피곤해서 눈이 감기네.", "잠깐 눈 좀 붙이자.",
                                 "푹 쉬고 다시 힘내야지.", "이 정도 쉬면 개운하겠지.", "관리자님이 쉬라고 하셨으니 감사히.",
                                 "몸이 노곤하구먼." },
            ["rally"]  = new[] { "관리자님께 갑니다!", "부르셨습니까?", "바로 가겠습니다.", "명령을 기다립니다.", "곁을 지키겠습니다.", "어디로 모실까요?" },
            ["tired"]  = new[] { "팔이 후들거리네…", "슬슬 한계인가.", "조금만 더 버텨보자.",
                                 "허리가 뻐근하다.", "쉬고 싶은데 참자." },
        };

        /// <summary>JS `WORKER_THOUGHT_EMOJI` 이식(활동 라벨 → 말풍선 이모지).</summary>
        public static readonly Dictionary<string, string> WORKER_THOUGHT_EMOJI = new Dictionary<string, string>
        {
            ["search"] = "💭", ["move"] = "🚶", ["wood"] = "🪓", ["stone"] = "⛏️",
            ["ore"] = "⛏️", ["hungry"] = "🍖", ["down"] = "💤", ["combat"] = "⚔️",
            ["flee"] = "❗", ["build"] = "🔨", ["hunt"] = "🏹", ["egg"] = "🥚",
            ["rest"] = "😴", ["rally"] = "🚩", ["tired"] = "😮‍💨",
        };
    }
}
