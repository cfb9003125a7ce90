/*
 * Catalogs the three directives, nine foci and three hunt policies with the names and descriptions
 * the UI shows, and converts between these enums, their string keys and traits. Each Info lookup
 * returns a fallback instead of failing on a value it lacks: Survive for directives, Safe for hunt
 * policies, and a placeholder entry for foci. Of and ToTrait pair each directive with the same
 * trait its ALL entry records, so converting one way and back returns the starting value.
 */
using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>성향(진단) 카탈로그.</summary>
    public static class Dispositions
    {
        /// <summary>한 진단 — 상한·행동·추천 집중.</summary>
        public readonly struct DirectiveInfo
        {
            public readonly Directive Directive;
            public readonly Trait Trait;
            /// <summary>사용자에게 보이는 이름.</summary>
            public readonly string Name;
            /// <summary>행동 설명 — UI에 그대로 보여 줘 사용자가 무엇을 고르는지 안다.</summary>
            public readonly string Desc;
            /// <summary>이 진단에서 고를 수 있는 집중들.</summary>
            public readonly Focus[] Foci;
            public DirectiveInfo(Directive d, Trait t, string name, string desc, Focus[] foci)
            {
                Directive = d; Trait = t; Name = name; Desc = desc; Foci = foci;
            }
        }

        /// <summary>한 집중 — 이름과 행동.</summary>
        public readonly struct FocusInfo
        {
            public readonly Focus Focus;
            public readonly string Name;
            public readonly string Desc;
            public FocusInfo(Focus f, string name, string desc) { Focus = f; Name = name; Desc = desc; }
        }

        /// <summary>한 사냥 정책 — 이름과 행동.</summary>
        public readonly struct HuntInfo
        {
            public readonly HuntPolicy Policy;
            public readonly string Name;
            public readonly string Desc;
            public HuntInfo(HuntPolicy p, string name, string desc) { Policy = p; Name = name; Desc = desc; }
        }

        /// <summary>진단 카탈로그 — 순서가 UI 순서다.</summary>
        public static readonly DirectiveInfo[] ALL = {
            new DirectiveInfo(Directive.Survive, Trait.Counter, "생존 우선",
                "먼저 싸움을 걸지 않는다. 맞으면 응전하고, 위태로우면 거점으로 물러난다.",
                new[] { Focus.Hold, Focus.Chase, Focus.Relentless }),
            new DirectiveInfo(Directive.Farm, Trait.Peace, "파밍 우선",
                "전투를 피하고 자원을 모은다. 적을 보면 거점 쪽으로 피한다.",
                new[] { Focus.Gather, Focus.Farm, Focus.Ranch }),
            new DirectiveInfo(Directive.Fight, Trait.Aggro, "전투 우선",
                "몬스터를 먼저 찾아 토벌한다. 하위 선택이 토벌 범위를 정한다.",
                new[] { Focus.Defend, Focus.Sweep, Focus.WideHunt }),
        };

        /// <summary>
        /// Private and read only through Info(Focus), which copies these entries into _focusMap
        /// keyed by Focus; if a Focus were listed twice, the later entry would win in the map.
        /// </summary>
        static readonly FocusInfo[] FOCI = {
            new FocusInfo(Focus.Hold, "안전 최우선", "붙은 적만 떼어내고 추격하지 않는다. 행동반경이 가장 좁다."),
            new FocusInfo(Focus.Chase, "적당히 대응", "행동반경 안에서는 가해자를 쫓아가 갚아준다."),
            new FocusInfo(Focus.Relentless, "물러서지 않음", "때린 상대는 거점에서 멀어져도 끝까지 쫓는다."),
            new FocusInfo(Focus.Gather, "채집 중심", "나무·돌·광물을 우선한다."),
            new FocusInfo(Focus.Farm, "농사 중심", "밭을 돌보고 수확 후 다시 심는다."),
            new FocusInfo(Focus.Ranch, "목축 중심", "동물을 잡아 우리에 넣고 기른다."),
            new FocusInfo(Focus.Defend, "거점 방어", "거점 근처의 적만 정리한다."),
            new FocusInfo(Focus.Sweep, "주변 토벌", "행동반경 안을 훑는다."),
            new FocusInfo(Focus.WideHunt, "광역 사냥", "거점에서 멀리까지 나가 사냥한다. 위험이 가장 크다."),
        };
        /// <summary>
        /// Stays null until the first Info(Focus) call fills it, then is reused for every later
        /// call.
        /// </summary>
        static Dictionary<Focus, FocusInfo> _focusMap;

        /// <summary>사냥 정책 카탈로그 — 순서가 UI 순서다.</summary>
        public static readonly HuntInfo[] HUNT_POLICIES = {
            new HuntInfo(HuntPolicy.Off, "사냥 안 함",
                "고기를 얻으려고 먼저 짐승을 쫓지 않는다. 맞으면 응전은 한다."),
            new HuntInfo(HuntPolicy.Safe, "안전한 사냥만",
                "따라잡을 수 있는 초식동물만 노린다. 맹수와 발 빠른 짐승은 건드리지 않는다."),
            new HuntInfo(HuntPolicy.All, "가리지 않음",
                "곰·호랑이까지 노린다. 놓치거나 크게 다칠 수 있다."),
        };

        /// <summary>
        /// Linear scan over the three entries; a policy not in the catalog returns index 1, the
        /// Safe entry, which matches the fallback of ToKey and ParseHunt.
        /// </summary>
        public static HuntInfo Info(HuntPolicy p)
        {
            for (var i = 0; i < HUNT_POLICIES.Length; i++)
                if (HUNT_POLICIES[i].Policy == p) return HUNT_POLICIES[i];
            return HUNT_POLICIES[1];
        }

        /// <summary>
        /// Any policy other than Off and All serializes as "safe", including out-of-range enum
        /// values, so every catalog value round-trips through ParseHunt, e.g. Off → "off" → Off.
        /// </summary>
        public static string ToKey(HuntPolicy p) => p switch
        {
            HuntPolicy.Off => "off",
            HuntPolicy.All => "all",
            _ => "safe",
        };

        /// <summary>
        /// Matching is exact and case-sensitive, so null, empty or unrecognised keys such as "OFF"
        /// all parse to Safe.
        /// </summary>
        public static HuntPolicy ParseHunt(string key) => key switch
        {
            "off" => HuntPolicy.Off,
            "all" => HuntPolicy.All,
            _ => HuntPolicy.Safe,
        };

        /// <summary>
        /// The first call fills the map with the nine FOCI entries. A focus missing from FOCI gets
        /// a new FocusInfo whose name is its FocusUtil key and whose description is empty, so the
        /// UI still has a label to show.
        /// </summary>
        public static FocusInfo Info(Focus f)
        {
            if (_focusMap == null)
            {
                _focusMap = new Dictionary<Focus, FocusInfo>(FOCI.Length);
                for (var i = 0; i < FOCI.Length; i++) _focusMap[FOCI[i].Focus] = FOCI[i];
            }
            return _focusMap.TryGetValue(f, out var info) ? info : new FocusInfo(f, FocusUtil.ToKey(f), "");
        }

        /// <summary>
        /// A directive not found in ALL falls back to the first catalog entry, Survive.
        /// </summary>
        public static DirectiveInfo Info(Directive d)
        {
            for (var i = 0; i < ALL.Length; i++) if (ALL[i].Directive == d) return ALL[i];
            return ALL[0];
        }

        /// <summary>행동 근본 → 진단.</summary>
        public static Directive Of(Trait t) => t switch
        {
            Trait.Peace => Directive.Farm,
            Trait.Aggro => Directive.Fight,
            _ => Directive.Survive,
        };

        /// <summary>진단 → 행동 근본.</summary>
        public static Trait ToTrait(Directive d) => d switch
        {
            Directive.Farm => Trait.Peace,
            Directive.Fight => Trait.Aggro,
            _ => Trait.Counter,
        };
    }
}
