/*
 * Lookup tables that map simulation enums to Korean labels, icons and tooltips for the survivor
 * window. Each accessor casts the enum to an int and indexes an array, falling back to a fixed
 * value when the index is out of range. Arrays that share a prefix are parallel, so index i in one
 * belongs with index i in the others.
 */
using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>
    /// 생존자 창 표시 정의 — BaseFlow.WORKER_JOB/WORKER_TRAIT과 약식명·아이콘을
    /// UI 쪽에 둔다(표시 문구는 UI 소유).
    /// </summary>
    public static class SurvivorDefs
    {
        /// <summary>
        /// The index is the enum's underlying value, so SPEC_NAME order must follow WorkerSpec
        /// numbering; any other value gives "일꾼".
        /// </summary>
        public static string SpecName(WorkerSpec s)
        {
            int i = (int)s;
            return i >= 0 && i < SPEC_NAME.Length ? SPEC_NAME[i] : "일꾼";
        }
        public static string SpecIcon(WorkerSpec s)
        {
            int i = (int)s;
            return i >= 0 && i < SPEC_ICON.Length ? SPEC_ICON[i] : "";
        }

        public static readonly string[] SPEC_NAME = { "벌목", "채광", "채석" };

        public static readonly string[] SPEC_ICON = { "벌", "채", "석" };

        /// <summary>
        /// A personality outside the table is shown as "평범", and PersFace shows "·" for it.
        /// </summary>
        public static string PersName(Personality p)
        {
            int i = (int)p;
            return i >= 0 && i < PERS_NAME.Length ? PERS_NAME[i] : "평범";
        }
        public static string PersFace(Personality p)
        {
            int i = (int)p;
            return i >= 0 && i < PERS_FACE.Length ? PERS_FACE[i] : "·";
        }

        public static readonly string[] PERS_NAME = { "쾌활", "수줍음", "친근", "괴팍", "호기심" };
        public static readonly string[] PERS_FACE = { "😊", "🫣", "🙂", "😤", "🧐" };

        // ── 특화(메인 분배) — BaseFlow.WORKER_JOB({wood,stone,ore}) ──
        public static readonly WorkerJob[] JOB_IDS = { WorkerJob.Auto, WorkerJob.Wood, WorkerJob.Stone, WorkerJob.Ore };
        public static readonly string[] JOB_LABEL = { "자동", "나무", "돌", "광석" };

        // ── 성향·하위 선택 — BaseFlow.WORKER_TRAIT/WORKER_FOCUS 동급 ──
        public static readonly Trait[] TRAIT_IDS = { Trait.Peaceful, Trait.Aggressive, Trait.Monster };
        public static readonly string[] TRAIT_LABEL = { "평화", "반격", "호전" };
        public static readonly string[] TRAIT_TIP =
        {
            "전투를 피하고 몬스터가 가까우면 거점으로 도망",
            "거점 영역/습격 시 응전(추적 범위는 하위 선택)",
            "주변 몬스터를 먼저 찾아 토벌(범위는 하위 선택)",
        };

        // 성향마다 고를 수 있는 하위 선택.
        static readonly Focus[][] FOCUS_IDS =
        {
            new[] { Focus.Gather, Focus.Farm, Focus.Livestock },
            new[] { Focus.Passive, Focus.Nearby, Focus.Far },
            new[] { Focus.Guard, Focus.Around, Focus.Global },
        };
        static readonly string[][] FOCUS_LABEL =
        {
            new[] { "채집", "농사", "가축" },
            new[] { "추적중지", "보통 추적", "끝까지" },
            new[] { "거점 방어", "주변 토벌", "광역 사냥" },
        };
        public static Focus[] FocusIds(Trait t)
        {
            int i = (int)t;
            // An out-of-range trait falls back to row 1, so a value of 7 yields Passive, Nearby
            // and Far.
            return i >= 0 && i < FOCUS_IDS.Length ? FOCUS_IDS[i] : FOCUS_IDS[1];
        }
        public static string[] FocusLabels(Trait t)
        {
            int i = (int)t;
            return i >= 0 && i < FOCUS_LABEL.Length ? FOCUS_LABEL[i] : FOCUS_LABEL[1];
        }

        // ── 명령 버튼(worker_base_command) — 집합/복귀/휴식/작업 ──
        public static readonly WorkerCommand[] CMD_IDS =
        {
            WorkerCommand.Collect, WorkerCommand.Return, WorkerCommand.Rest, WorkerCommand.None,
        };
        public static readonly string[] CMD_LABEL = { "집합", "복귀", "휴식", "▶ 작업" };
    }
}
