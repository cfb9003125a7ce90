using FenleZo.Core;

namespace FenleZo.Build
{
    /// <summary>
    /// Building is zero and therefore the default kind.
    /// </summary>
    public enum BlueprintKind
    {
        Building,
        Ship,
        Vehicle,
        Weapon,
        Armor,
        Boat = Ship, Mount = Vehicle,
        // Builder3D's names: a loose part doc starts as a building; adding a grip makes it a weapon.
        Part = Building, Grip = Weapon,
    }

    /// <summary>
    /// WaterOnly and LandOnly are separate bools, and a default value has both false.
    /// </summary>
    public struct BlueprintKindDef
    {
        public BlueprintKind Key;
        public string        Name;
        public string        Icon;
        public string        CraftHost;
        public bool          Placeable;
        public bool          Rideable;
        public bool          WaterOnly;
        public bool          LandOnly;
    }

    public struct BlueprintRecipeInput
    {
        public string Item;
        public int    Qty;
        public string Icon;
    }
}
