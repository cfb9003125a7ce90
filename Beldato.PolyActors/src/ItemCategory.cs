/*
 * Groups equippable items under a name with a default item; CharacterManager.Init indexes its
 * Items by SaveID.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    [CreateAssetMenu(fileName = "ItemCategory", menuName = "Beldato/PolyActors/Item Category")]
    public class ItemCategory : SavableObject
    {
        public string CategoryName;
        public EquippableItem DefaultItem;
        public List<EquippableItem> Items;
    }
}
