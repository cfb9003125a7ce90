/*
 * Holds the static lookup tables for the skill graph: resource kinds with their Korean labels, hex
 * colors, base maximums and per-second regen, the specialization constants, each class's resource
 * and weapon line, and the slot labels. SlotKey combines the lowercase class key from ClassTsKey
 * with a slot string. GraphCost charges one point per node whose Type lacks the "sk_" prefix and
 * one per edge. DeriveMaxResources turns per-class specialization levels into a shrunken maximum
 * for each resource.
 */
using System.Collections.Generic;
using System.Linq;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Data
{
    /// 스킬 트리(비주얼 스킬 노드 에디터) 모델.
    /// 전사=분노·성기사=마나·도적=기력·사냥꾼/법사=마나.
    public static class SkillGraphData
    {
        public const ResourceType ACTIVE_RESOURCE = ResourceType.Energy;
        /// <summary>
        /// DeriveMaxResources iterates this array, so every entry here also needs a
        /// RESOURCE_MAX_BASE entry and an entry in its per-resource level map, or a
        /// KeyNotFoundException follows.
        /// </summary>
        public static readonly ResourceType[] RESOURCES = { ResourceType.Rage, ResourceType.Energy, ResourceType.Mana };
        public static readonly Dictionary<ResourceType, string> RESOURCE_KO = new Dictionary<ResourceType, string> { { ResourceType.Rage, "분노" }, { ResourceType.Energy, "기력" }, { ResourceType.Mana, "마나" } };
        public static readonly Dictionary<ResourceType, string> RESOURCE_COLOR = new Dictionary<ResourceType, string> { { ResourceType.Rage, "#e0584e" }, { ResourceType.Energy, "#e0c64e" }, { ResourceType.Mana, "#4e8fe0" } };
        /// 자원별 최대치 기본(스펙 0일 때)과 재생(초당).
        public static readonly Dictionary<ResourceType, float> RESOURCE_MAX_BASE = new Dictionary<ResourceType, float> { { ResourceType.Rage, 100 }, { ResourceType.Energy, 100 }, { ResourceType.Mana, 100 } };
        /// <summary>
        /// Rage's negative rate makes it decay by 4 per second, while Energy refills 12 and Mana 6
        /// per second.
        /// </summary>
        public static readonly Dictionary<ResourceType, float> RESOURCE_REGEN = new Dictionary<ResourceType, float> { { ResourceType.Rage, -4 }, { ResourceType.Energy, 12 }, { ResourceType.Mana, 6 } };
        public const int SPEC_MAX = 5;                     // 클래스당 특화 단계 상한
        public const float SPEC_COST_REDUCE = 0.06f;       // 특화 단계당 스킬 기본 비용 -6%(해당 클래스, 누적)
        public const float SPEC_MAXRES_REDUCE = 0.05f;     // 특화 단계당 해당 자원 최대치 -5%
        public const int SPEC_FRAG_COST = 8;               // 특화 단계 해금 비용
        public const int SPEC_LEVEL_PER_TIER = 6;          // 해당 클래스 레벨 N당 특화 수령
        public const int SKILL_POINTS_PER_LEVEL = 1;       // 레벨업당 획득 포인트

        public static readonly SkillClass[] CLASSES = { SkillClass.Warrior, SkillClass.Paladin, SkillClass.Rogue, SkillClass.Hunter, SkillClass.Mage };
        public static readonly Dictionary<SkillClass, string> CLASS_KO = new Dictionary<SkillClass, string> { { SkillClass.Warrior, "전사" }, { SkillClass.Paladin, "성기사" }, { SkillClass.Rogue, "도적" }, { SkillClass.Hunter, "사냥꾼" }, { SkillClass.Mage, "마법사" } };
        /// 직업의 무기 계열.
        public static readonly Dictionary<SkillClass, WeaponLine> CLASS_LINE = new Dictionary<SkillClass, WeaponLine> { { SkillClass.Warrior, WeaponLine.Sword }, { SkillClass.Paladin, WeaponLine.Sword }, { SkillClass.Rogue, WeaponLine.Dagger }, { SkillClass.Hunter, WeaponLine.Bow }, { SkillClass.Mage, WeaponLine.Staff } };
        /// <summary>
        /// Paladin, Hunter and Mage all map to Mana, which is why DeriveMaxResources takes the
        /// highest of their three spec levels for Mana instead of summing them.
        /// </summary>
        public static readonly Dictionary<SkillClass, ResourceType> CLASS_RESOURCE = new Dictionary<SkillClass, ResourceType> { { SkillClass.Warrior, ResourceType.Rage }, { SkillClass.Paladin, ResourceType.Mana }, { SkillClass.Rogue, ResourceType.Energy }, { SkillClass.Hunter, ResourceType.Mana }, { SkillClass.Mage, ResourceType.Mana } };
        /// <summary>
        /// SlotKey appends these strings as they stand, so SlotKey(SkillClass.Rogue, "fin") yields
        /// "rogue:fin".
        /// </summary>
        public static readonly string[] SLOTS = { "0", "1", "2", "3", "fin" };
        public static readonly Dictionary<string, string> SLOT_KO = new Dictionary<string, string> { { "0", "슬롯 1" }, { "1", "슬롯 2" }, { "2", "슬롯 3" }, { "3", "슬롯 4" }, { "fin", "마무리 일격" } };

        public static readonly Dictionary<NodeCategory, string> CATEGORY_KO = new Dictionary<NodeCategory, string>
        {
            { NodeCategory.Baseskill, "기본 스킬" },
            { NodeCategory.Addon, "추가 효과" },
            { NodeCategory.Condition, "조건" },
        };

        /// 슬롯별 기본 스킬 타입 키 (예: "warrior:0").
        public static string SlotKey(SkillClass cls, string slot) => ClassTsKey(cls) + ":" + slot;
        /// <summary>
        /// Returns lowercase class keys for SlotKey; any value outside the five listed classes
        /// falls through to "warrior".
        /// </summary>
        static string ClassTsKey(SkillClass cls)
        {
            switch (cls)
            {
                case SkillClass.Warrior: return "warrior";
                case SkillClass.Paladin: return "paladin";
                case SkillClass.Rogue: return "rogue";
                case SkillClass.Hunter: return "hunter";
                case SkillClass.Mage: return "mage";
                default: return "warrior";
            }
        }

        /// 빈 그래프
        public static SkillGraph EmptyGraph() => new SkillGraph();

        /// 그래프 총 비용 = "sk_"로 시작하지 않는 노드 수 + 연결 수
        public static int GraphCost(SkillGraph g) => g.Nodes.Sum(n => n.Type.StartsWith("sk_") ? 0 : 1) + g.Edges.Count;

        /// 클래스별 특화 단계(0~5) → 자원(분노/기력/마나)별 최대치. 전사=분노, 도적=기력, 성기사·사냥꾼·법사=마나(셋 중 가장 많이 투자한 단계가 마나 축소).
        public static Dictionary<ResourceType, float> DeriveMaxResources(Dictionary<SkillClass, float> spec)
        {
            // The spec map must hold all five classes, since the indexer throws on a missing key.
            // Mana takes the largest level among Paladin, Mage and Hunter, so Paladin 1, Mage 4
            // and Hunter 2 count as 4.
            var af = new Dictionary<ResourceType, float> { { ResourceType.Rage, spec[SkillClass.Warrior] }, { ResourceType.Energy, spec[SkillClass.Rogue] }, { ResourceType.Mana, Mathf.Max(spec[SkillClass.Paladin], Mathf.Max(spec[SkillClass.Mage], spec[SkillClass.Hunter])) } };
            var max = new Dictionary<ResourceType, float>();
            // Each maximum is base × (1 − 0.05 × level), rounded: Warrior level 5 gives 100 × 0.75
            // = 75 Rage, and level 3 gives 85. No clamp to SPEC_MAX is applied here, so level 20
            // yields 0 and higher levels go negative.
            foreach (var rt in RESOURCES) max[rt] = Mathf.Round(RESOURCE_MAX_BASE[rt] * (1 - SPEC_MAXRES_REDUCE * af[rt]));
            return max;
        }
    }
}
