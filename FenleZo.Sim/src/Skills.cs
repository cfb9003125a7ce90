/*
 * Converts boss skills to and from snake_case string keys, and declares the per-boss definition
 * record that Entities.BOSS_DEFS fills for each boss kind.
 */
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    // ===== 보스 스킬 키 변환 =====
    // 저장/표시용 문자열 키와 BossSkill 사이를 오간다. 모르는 값은 split_swarm으로 떨어진다.
    public static class BossSkillUtil
    {
        /// <summary>
        /// Each of the ten named skills maps to its own key, so Parse(ToKey(s)) returns s for all
        /// of them.
        /// </summary>
        public static string ToKey(BossSkill s) => s switch
        {
            BossSkill.SplitSwarm => "split_swarm",
            BossSkill.AcidPool => "acid_pool",
            BossSkill.SummonDead => "summon_dead",
            BossSkill.BoneStorm => "bone_storm",
            BossSkill.FrenzyCharge => "frenzy_charge",
            BossSkill.WarCry => "war_cry",
            BossSkill.ArcaneBarrage => "arcane_barrage",
            BossSkill.NecroShield => "necro_shield",
            BossSkill.EarthSlam => "earth_slam",
            BossSkill.Enrage => "enrage",
            _ => "split_swarm",
        };

        /// <summary>
        /// Matching is exact and case-sensitive. Any other text, including null and "split_swarm"
        /// itself, lands on the default arm and yields SplitSwarm.
        /// </summary>
        public static BossSkill Parse(string s) => s switch
        {
            "acid_pool" => BossSkill.AcidPool,
            "summon_dead" => BossSkill.SummonDead,
            "bone_storm" => BossSkill.BoneStorm,
            "frenzy_charge" => BossSkill.FrenzyCharge,
            "war_cry" => BossSkill.WarCry,
            "arcane_barrage" => BossSkill.ArcaneBarrage,
            "necro_shield" => BossSkill.NecroShield,
            "earth_slam" => BossSkill.EarthSlam,
            "enrage" => BossSkill.Enrage,
            _ => BossSkill.SplitSwarm,
        };
    }

    // 보스 정의 — 기반 종족, 그리기 배율, 능력치 배율, 색, 스킬 두 개
    public sealed class BossDef
    {
        /// <summary>
        /// Shown by MonsterDisplayName for a boss in place of any kind name or rank prefix.
        /// </summary>
        public string Name;
        public MonsterKind Family;
        public float Scale;
        public float HpMul;
        public float AtkMul;
        public int Color;
        public bool Ranged;
        /// <summary>
        /// Each entry in BOSS_DEFS supplies exactly two skills.
        /// </summary>
        public BossSkill[] Skills;
    }
}
