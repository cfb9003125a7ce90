/*
 * Enumerates part kinds, from primitive shapes through building pieces and plants, plus a record
 * pairing a kind with a display name and icon.
 */
using FenleZo.Core;

namespace FenleZo.Build
{
    /// <summary>
    /// Members are numbered from zero in declaration order, so inserting one shifts the value of
    /// every later member.
    /// </summary>
    public enum PartKind
    {
        Box,
        Cylinder,
        Wedge,
        Arch,
        Sphere,
        Cone,
        Bevelbox,
        Stairs,
        Nail,
        Motor,
        Engine,
        Wiretube,
        Stoneplate,
        Plank,
        Brickwall,
        Dirtblock,
        Roof,
        Window,
        Door,
        Woodpost,
        Woodbeam,
        Vine,
        Bush,
    }

    public struct PartKindDef
    {
        public PartKind Kind;
        public string   Name;
        public string   Icon;
    }
}
