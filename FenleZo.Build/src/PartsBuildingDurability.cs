/*
 * Data record holding an integer Hp and a Reinforced flag.
 */
namespace FenleZo.Build
{
    public struct PartsBuildingDurability
    {
        public int  Hp;
        public bool Reinforced;
    }
}
