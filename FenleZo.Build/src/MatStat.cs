/*
 * Converts between AttrKind values and lowercase string keys, and holds a material's runtime
 * stats, where an unset nullable field means the material lacks that stat.
 */
namespace FenleZo.Build
{
    public static class AttrKindUtil
    {
        /// <summary>
        /// Any value outside the nine named kinds maps to "poison".
        /// </summary>
        public static string ToKey(AttrKind k) => k switch
        {
            AttrKind.Poison => "poison", AttrKind.Bomb => "bomb", AttrKind.Fire => "fire",
            AttrKind.Lightning => "lightning", AttrKind.Ice => "ice", AttrKind.Arcane => "arcane",
            AttrKind.Bleed => "bleed", AttrKind.Corrode => "corrode", AttrKind.Shock => "shock", _ => "poison",
        };
        /// <summary>
        /// The match is exact and case-sensitive; any other string, null included, gives Poison, so
        /// the nine keys round-trip but "Fire" does not.
        /// </summary>
        public static AttrKind Parse(string s) => s switch
        {
            "bomb" => AttrKind.Bomb, "fire" => AttrKind.Fire, "lightning" => AttrKind.Lightning,
            "ice" => AttrKind.Ice, "arcane" => AttrKind.Arcane, "bleed" => AttrKind.Bleed,
            "corrode" => AttrKind.Corrode, "shock" => AttrKind.Shock, _ => AttrKind.Poison,
        };
    }

    // Runtime stats of a material; null/false values mean "none".
    public sealed class MatStat
    {
        /// <summary>
        /// These two are never null, unlike the nullable stats below.
        /// </summary>
        public float Atk, Dur;
        public float? Hp, Def, Crit, AtkSpd, CritDmg, Lifesteal, MoveSpd, Multishot, Pierce, Bounce, ExecHp;
        public bool Undying, Nemesis;
        public AttrKind? Attr;
        public float? AttrPow;
        public bool Impurity, Essence;
        public float? Light;
        /// <summary>
        /// Flammability is also non-nullable, so it defaults to 0.
        /// </summary>
        public float Flammability;
    }
}
