/*
 * Returns a fixed expected forage level per biome by indexing a table with the biome's numeric
 * value.
 */
using FenleZo.Core;

namespace FenleZo.Sim
{
    // B2 フェーズ3 配置ポリシー。局所バイオームから期待採食資源量（1.0=基準）を引く表。
    public static class ForageDefs
    {
        static readonly float[] BASE = { 1.0f, 0.75f, 0.08f, 0.22f, 0f, 0.6f, 0.3f, 0f }; // BiomeType の値順

        // 参照口（ベース値への書き込みは禁止）
        public static float Of(BiomeType b) { return BASE[(int)b]; }
    }
}
