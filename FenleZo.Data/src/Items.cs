/*
 * Declares the plain catalog records for weapons, armor and crafting recipes. A recipe pairs one
 * result item and quantity with an array of input items and quantities. Each constructor only
 * copies its arguments into public mutable fields. No quantities, rarities or strings are
 * validated.
 */
#nullable enable
using FenleZo.Core;

namespace FenleZo.Data
{
    /// <summary>
    /// Weapon catalog entry.
    /// </summary>
    public sealed class CatalogWeapon
    {
        public string Id;
        public string Name;
        public string Icon;
        public WeaponLine Line;
        public float Atk;
        public float Range;
        public int Rarity;

        public CatalogWeapon(string id, string name, string icon, WeaponLine line,
                             float atk, float range, int rarity)
        {
            Id = id;
            Name = name;
            Icon = icon;
            Line = line;
            Atk = atk;
            Range = range;
            Rarity = rarity;
        }
    }

    /// <summary>Armor catalog entry.</summary>
    public sealed class CatalogArmor
    {
        public string Id;
        public string Name;
        public string Icon;
        /// <summary>
        /// Slot is a plain string rather than an enum, so any value is accepted.
        /// </summary>
        public string Slot;
        public float Def;
        public int Rarity;

        public CatalogArmor(string id, string name, string icon, string slot, float def, int rarity)
        {
            Id = id;
            Name = name;
            Icon = icon;
            Slot = slot;
            Def = def;
            Rarity = rarity;
        }
    }

    public sealed class CatalogRecipeResult
    {
        public string Item;
        /// <summary>
        /// Qty is stored as given, so zero or negative counts are kept unchanged.
        /// </summary>
        public int Qty;

        public CatalogRecipeResult(string item, int qty)
        {
            Item = item;
            Qty = qty;
        }
    }

    public sealed class CatalogRecipeInput
    {
        public string Item;
        public int Qty;
        /// <summary>
        /// Icon is an empty string when the constructor argument is omitted.
        /// </summary>
        public string Icon;

        public CatalogRecipeInput(string item, int qty, string icon = "")
        {
            Item = item;
            Qty = qty;
            Icon = icon;
        }
    }

    public sealed class CatalogRecipe
    {
        public string Id;
        public string Name;
        public string Ricon;
        public CatalogRecipeResult Result;
        public CatalogRecipeInput[] Inputs;

        public CatalogRecipe(string id, string name, string ricon,
                             CatalogRecipeResult result, CatalogRecipeInput[] inputs)
        {
            Id = id;
            Name = name;
            Ricon = ricon;
            Result = result;
            // The inputs array is stored by reference, so later changes to the caller's array show
            // up in the recipe.
            Inputs = inputs;
        }
    }
}
