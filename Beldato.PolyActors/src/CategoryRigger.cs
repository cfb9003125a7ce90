using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Beldato.PolyActors
{
    /// <summary>
    /// Builds one labelled row of part tiles for a part category plus a trailing "empty" tile, and
    /// keeps exactly one tile's border lit as the current pick (the part twin of ItemCategoryRigger).
    /// </summary>
    public class CategoryRigger : MonoBehaviour
    {
        public Text CategoryText;

        public Transform PartsContainer;

        public GameObject partPrefab;

        public GameObject EmptyPrefab;

        Dictionary<ModularPart, PartRigger> lookup = new Dictionary<ModularPart, PartRigger>();

        private PartRigger selectedPart;
        private PartRigger emptyPart;

        /// <summary>
        /// Highlights the tile for a part without invoking the selection callback; null picks the
        /// empty tile, and a part not in this row leaves the current highlight unchanged.
        /// </summary>
        public void SelectPart(ModularPart part)
        {
            if (part == null)
            {
                if (selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = emptyPart;
                selectedPart.Border.SetActive(true);
                return;
            }

            if (lookup.TryGetValue(part, out var tile))
            {
                if (selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = tile;
                selectedPart.Border.SetActive(true);
            }
        }

        public void Rig(PartCategory category, Action<PartCategory, ModularPart> selectAction)
        {
            CategoryText.text = category.CategoryName;

            foreach (var part in category.Parts)
            {
                // Null entries get no tile, so they can never be selected.
                if (!part)
                    continue;
                PartRigger newPart = Instantiate(partPrefab, PartsContainer).GetComponent<PartRigger>();
                newPart.PartName.text = part.PartName;
                newPart.PartImage.sprite = part.Icon;

                if (category.DefaultPart == part)
                {
                    selectedPart = newPart;
                    selectedPart.Border.SetActive(true);
                }

                lookup.Add(part, newPart);

                newPart.Button.onClick.AddListener(() =>
                {
                    if (selectedPart)
                        selectedPart.Border.SetActive(false);
                    selectedPart = newPart;
                    selectedPart.Border.SetActive(true);
                    selectAction(category, part);
                });
            }

            // Created after the loop so the empty tile always sits last in the container.
            emptyPart = Instantiate(EmptyPrefab, PartsContainer).GetComponent<PartRigger>();

            if (category.DefaultPart == null)
            {
                selectedPart = emptyPart;
                selectedPart.Border.SetActive(true);
            }

            emptyPart.Button.onClick.AddListener(() =>
            {
                if (selectedPart)
                    selectedPart.Border.SetActive(false);
                selectedPart = emptyPart;
                selectedPart.Border.SetActive(true);
                selectAction(category, null);
            });
        }
    }
}
