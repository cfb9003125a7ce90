/*
 * Stores an outfit preset as two serialized lists that pair a category with a part or an item.
 * Init turns those lists into dictionaries keyed by category, and Outfits and Items stay null
 * until Init runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    [CreateAssetMenu(fileName = "OutfitSet", menuName = "Beldato/PolyActors/Outfit Set")]
    public class OutfitSet : ScriptableObject
    {
        [Serializable]
        public class SetPart
        {
            public ModularPart Part;
            public PartCategory Category;
        }

        [Serializable]
        public class SetItem {
            public EquippableItem Item;
            public ItemCategory Category;
        }

        [SerializeField] List<SetPart> SetParts;
        [SerializeField] List<SetItem> SetItems;
        public Dictionary<PartCategory, ModularPart> Outfits;
        public Dictionary<ItemCategory, EquippableItem> Items;

        public Sprite Icon;
        public string Name;

        /// <summary>
        /// Each call replaces both dictionaries; Dictionary.Add throws ArgumentException on a
        /// repeated key, so a category may appear only once in each list.
        /// </summary>
        public void Init()
        {
            Outfits = new Dictionary<PartCategory, ModularPart>();
            Items = new Dictionary<ItemCategory, EquippableItem>();
            foreach( var part in SetParts)
            {
                Outfits.Add(part.Category, part.Part);
            }
            foreach (var item in SetItems)
            {
                Items.Add(item.Category, item.Item);
            }
        }
    }

}
