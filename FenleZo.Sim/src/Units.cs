/*
 * Converts the monster kind, rank and boss kind enums to snake_case string keys and back. Each
 * converter falls back to one default, Slime, Normal or SlimeKing, for input it does not list, in
 * both directions, so a mismatched key yields a valid enum value instead of an error. Round trips
 * hold only while ToKey and Parse list the same values.
 */
using Unity.Mathematics;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>MonsterKind <-> 키.</summary>
    public static class MonsterKindUtil
    {
        /// <summary>
        /// Must match the number of MonsterKind keys handled below, currently fourteen; add a kind
        /// to ToKey, Parse and this count together.
        /// </summary>
        public const int COUNT = 14;

        /// <summary>
        /// Two-word kinds join with an underscore, e.g. SkeletonArcher → "skeleton_archer"; any
        /// kind without an arm serializes as "slime".
        /// </summary>
        public static string ToKey(MonsterKind k) => k switch
        {
            MonsterKind.Slime => "slime",
            MonsterKind.Skeleton => "skeleton",
            MonsterKind.Orc => "orc",
            MonsterKind.SkeletonArcher => "skeleton_archer",
            MonsterKind.OrcArcher => "orc_archer",
            MonsterKind.OrcMage => "orc_mage",
            MonsterKind.Troll => "troll",
            MonsterKind.SplitSlime => "split_slime",
            MonsterKind.SkeletonShaman => "skeleton_shaman",
            MonsterKind.Bug => "bug",
            MonsterKind.Rat => "rat",
            MonsterKind.Scorpion => "scorpion",
            MonsterKind.Raider => "raider",
            MonsterKind.Ghost => "ghost",
            _ => "slime",
        };

        /// <summary>
        /// "slime" has no arm of its own and is handled by the discard together with null and
        /// unrecognised strings, so "Slime" or "split-slime" also parse to Slime.
        /// </summary>
        public static MonsterKind Parse(string s) => s switch
        {
            "skeleton" => MonsterKind.Skeleton,
            "orc" => MonsterKind.Orc,
            "skeleton_archer" => MonsterKind.SkeletonArcher,
            "orc_archer" => MonsterKind.OrcArcher,
            "orc_mage" => MonsterKind.OrcMage,
            "troll" => MonsterKind.Troll,
            "split_slime" => MonsterKind.SplitSlime,
            "skeleton_shaman" => MonsterKind.SkeletonShaman,
            "bug" => MonsterKind.Bug,
            "rat" => MonsterKind.Rat,
            "scorpion" => MonsterKind.Scorpion,
            "raider" => MonsterKind.Raider,
            "ghost" => MonsterKind.Ghost,
            _ => MonsterKind.Slime,
        };
    }

    /// <summary>MonsterRank <-> 키.</summary>
    public static class MonsterRankUtil
    {
        /// <summary>
        /// Normal and any rank without an arm serialize as "normal".
        /// </summary>
        public static string ToKey(MonsterRank r) => r switch
        {
            MonsterRank.Elite => "elite",
            MonsterRank.Boss => "boss",
            _ => "normal",
        };
        /// <summary>
        /// Null and unrecognised keys give Normal, the same default ToKey uses.
        /// </summary>
        public static MonsterRank Parse(string s) => s switch
        {
            "elite" => MonsterRank.Elite,
            "boss" => MonsterRank.Boss,
            _ => MonsterRank.Normal,
        };
    }

    /// <summary>BossKind <-> 키.</summary>
    public static class BossKindUtil
    {
        /// <summary>
        /// Any boss value without an arm serializes as "slime_king".
        /// </summary>
        public static string ToKey(BossKind b) => b switch
        {
            BossKind.SlimeKing => "slime_king",
            BossKind.BoneLord => "bone_lord",
            BossKind.OrcWarlord => "orc_warlord",
            BossKind.Lich => "lich",
            BossKind.AncientGiant => "ancient_giant",
            _ => "slime_king",
        };
        /// <summary>
        /// "slime_king" is handled by the discard arm, together with null and unrecognised keys, so
        /// all of them give SlimeKing.
        /// </summary>
        public static BossKind Parse(string s) => s switch
        {
            "bone_lord" => BossKind.BoneLord,
            "orc_warlord" => BossKind.OrcWarlord,
            "lich" => BossKind.Lich,
            "ancient_giant" => BossKind.AncientGiant,
            _ => BossKind.SlimeKing,
        };
    }
}
