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
    }

    public struct WeaponRoleDef
    {
        public WeaponRole Key;
        public string     Name;
        public string     Icon;
    }
}
