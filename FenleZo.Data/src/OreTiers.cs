using System;

namespace FenleZo.Data
{
    /// @brief 광석/주괴 key 파서 — "ore_T#"/"ingot_T#" key에서 티어 번호를 읽는다.
    /// 유효한 티어는 CRYSTAL_COLORS 팔레트에 색이 있는 범위(T1~T11)다.
    /// </summary>
    public static class OreTiers
    {
        /// <summary>@brief Tier 판별 — prefix + 숫자만 티어다. 성공 시 tier는 0부터 시작하는 팔레트 인덱스.</summary>
        public static bool TryTier(string key, string prefix, out int tier)
        {
            // On failure tier stays 0, which is a valid palette index. Callers must check the
            // return value before using it.
            tier = 0;
            if (string.IsNullOrEmpty(key) || !key.StartsWith(prefix, StringComparison.Ordinal)) return false;
            // int.TryParse uses the current culture and allows a sign and surrounding whitespace.
            // "ore_T-1" parses but is then rejected by the range check.
            if (!int.TryParse(key.Substring(prefix.Length), out int n)) return false;
            // This converts the 1-based key number into a 0-based index, so "ore_T1" becomes 0 and
            // "ore_T11" becomes 10.
            tier = n - 1;
            // The valid range depends on the length of CRYSTAL_COLORS. Adding a colour extends the
            // accepted tiers automatically.
            return tier >= 0 && tier < CRYSTAL_COLORS.Length;
        }

        /// <summary>@brief 칸 틴트 RGB(0xRRGGBB). 광석과 주괴 모두 같은 티어 색(CRYSTAL_COLORS)을 쓴다.</summary>
        public static int TintOf(string key)
        {
            // The ore prefix is tried first, then ingot. A key with neither prefix returns -1.
            if (TryTier(key, "ore_T", out int tier) || TryTier(key, "ingot_T", out tier))
                return CRYSTAL_COLORS[tier];
            return -1; // -1 = 틴트 없음 → 렌더러는 Resource 원본 그대로.
        }

        /// <summary>
        /// @brief 크리스탈 팔레트(RRGGBB). 티어 순서 고정.
        /// </summary>
        public static readonly int[] CRYSTAL_COLORS =
        {
            0xF0C090, // T1 구리 빛
            0xC0CAD0, // T2 철 빛
            0xF0F0FF, // T3 은 빛
            0x88AAFF, // T4 미스릴 빛
            0xFFF0A0, // T5
            0xE0E8F0, // T6
            0xFFE070, // T7
            0x5A8CFF, // T8  사파이어
            0x5CF0A8, // T9  에메랄드
            0xE6FFFF, // T10 다이아몬드
            0xFF6A82, // T11 아다만티움
        };
    }
}
