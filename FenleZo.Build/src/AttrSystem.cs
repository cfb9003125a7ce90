using FenleZo.Core;

namespace FenleZo.Build
{
    /// <summary>
    /// Members have no explicit values, so each is numbered by position from zero; inserting or
    /// reordering one shifts every later number.
    /// </summary>
    public enum AttrKind
    {
        Poison,
        Bomb,
        Fire,
        Lightning,
        Ice,
        Arcane,
        Bleed,
        Corrode,
        Shock,
        // Sim's names for the same attributes (by their effect in Sim.ApplyWeaponAttr).
        Heat = Fire, Flame = Fire, Wind = Ice, Aura = Lightning, Thunder = Lightning, Force = Bomb, Earth = Bomb,
        Toxic = Bleed, Dark = Arcane,
    }

    /// <summary>
    /// As a struct, a default AttrDef has null Name and Icon and Color zero.
    /// </summary>
    public struct AttrDef
    {
        public string Name;
        public string Icon;
        public int    Color;
    }
}
