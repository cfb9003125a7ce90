using FenleZo.Core;

namespace FenleZo.Build
{
    /// <summary>
    /// Implicit numbering from zero means reordering changes the stored number of each line.
    /// </summary>
    public enum WeaponLineKind
    {
        Sword,
        Bow,
        Dagger,
        Staff,
        // Names the data side uses for the same four lines.
        Melee = Sword, Ranged = Bow, Assassin = Dagger, Magic = Staff,
        // Builder3D's names for the default line.
        None = Sword, SingleMelee = Sword,
    }

    public struct WeaponLineDef
    {
        public WeaponLineKind Key;
        public string         Name;
        public string         Icon;
        public float          Range;
    }

    /// <summary>
    /// Combat is zero, so it is also the default role.
    /// </summary>
    public enum WeaponRole
    {
        Combat,
        Chop,
        Mine,
        Dig,
        Wood = Chop,
        // Builder3D's names for the default (combat) role.
        None = Combat, Primary = Combat, AoeCleave = Combat,
    }

    public struct WeaponRoleDef
    {
        public WeaponRole Key;
        public string     Name;
        public string     Icon;
    }
}
