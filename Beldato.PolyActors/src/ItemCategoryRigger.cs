/*
 * Builds one category's selection row in a Unity UI: Rig spawns a button per item plus a trailing
 * empty-choice button, and wires each click to move the highlight border and report the choice
 * through selectAction. SelectPart moves the same highlight from outside without calling
 * selectAction. The two share selectedPart, so at most one border is turned on by this code. Rig
 * must run before SelectPart, since SelectPart relies on emptyPart and lookup being filled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Beldato.PolyActors
{
    public class ItemCategoryRigger : MonoBehaviour
    {
        public Text CategoryText;

        public Transform PartsContainer;

        public GameObject partPrefab;

        public GameObject EmptyPrefab;

        /// <summary>
        /// Maps each item to its spawned row; Dictionary.Add throws if the same item appears twice
        /// in category.Items.
        /// </summary>
        Dictionary<EquippableItem, PartRigger> lookup = new Dictionary<EquippableItem, PartRigger>();

        private PartRigger selectedPart;
        private PartRigger emptyPart;

        /// <summary>
        /// A null item selects the empty row, and an item not found in lookup leaves the current
        /// highlight unchanged.
        /// </summary>
        public void SelectPart(EquippableItem part)
        {
            if(part == null)
            {
                if(selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = emptyPart;
                selectedPart.Border.SetActive(true);
                return;
            }
            
            if (lookup.TryGetValue(part, out var parts))
            {
                if(selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = parts;
                selectedPart.Border.SetActive(true);
            }
        }
        
        
        
        public void Rig(ItemCategory category, Action<ItemCategory, EquippableItem> selectAction)
        {
            CategoryText.text = category.CategoryName;

            foreach (var part in category.Items)
            {
                // Unity's overloaded bool check skips both null and destroyed item entries.
                if (!part)
                    continue;
                var icon = part.Icon;
                PartRigger newPart = Instantiate(partPrefab, PartsContainer).GetComponent<PartRigger>();
                newPart.PartName.text = part.ItemName;

                newPart.PartImage.sprite = icon;

                if (category.DefaultItem == part)
                {
                    
                    selectedPart = newPart;
                    selectedPart.Border.SetActive(true);
                }
                
                lookup.Add(part, newPart);

                // Each iteration captures its own newPart and part, so every button reports its
                // own item.
                newPart.Button.onClick.AddListener(() =>
                {
                    
                    if(selectedPart)
                        selectedPart.Border.SetActive(false);
                    selectedPart = newPart;
                    selectedPart.Border.SetActive(true);
                    selectAction(category, part);
                    
                });
            }


            emptyPart = Instantiate(EmptyPrefab, PartsContainer).GetComponent<PartRigger>();

            // Without a default item, the empty row starts highlighted.
            if (category.DefaultItem == null)
            {
                 selectedPart = emptyPart;
                 selectedPart.Border.SetActive(true);
            }
                
            
            emptyPart.Button.onClick.AddListener(() =>
            {
                
                if(selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = emptyPart;
                selectedPart.Border.SetActive(true);
                selectAction(category, null);
            });
            
        }
    }
}
