/*
 * Describes a planted tree or fruit tree by its target point and its planting and maturity days,
 * with string-key conversion for its kind.
 */
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    public static class PlantingKindUtil
    {
        public static string ToKey(PlantingKind k)
        {
            return k == PlantingKind.FruitTree ? "fruit_tree" : "tree";
        }

        /// <summary>
        /// Only the exact string "fruit_tree" gives FruitTree; anything else, null included, gives
        /// Tree, so ToKey and Parse round-trip both kinds.
        /// </summary>
        public static PlantingKind Parse(string s)
        {
            return s == "fruit_tree" ? PlantingKind.FruitTree : PlantingKind.Tree;
        }
    }

    public sealed class Planting
    {
        public int Id;
        public float X, Y;             // 목표 지점
        public PlantingKind Kind;
        public float PlantedDay;       // 심은 날
        public float MatureDay;

    }
}
