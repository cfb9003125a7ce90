/*
 * Builds the character editor's UI from the serialized lists and the reference data, and forwards
 * every choice to CharacterManager.Instance.ModularCharacter. Start creates one UI row for each
 * category, outfit set, body and material. It records each category's or material's row in a
 * dictionary, so set buttons and the randomizers can move the highlight to match what they apply,
 * and it spawns the character last. In each swatch group and in the body list, a click hides the
 * previously highlighted row's border and shows its own. Update rotates and zooms the edited
 * character from two input actions. The randomizers change parts, items and materials, then
 * resolve layers, rebind the animator and reapply blend shapes from the three sliders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace Beldato.PolyActors {
    public class CharacterCreationController : MonoBehaviour {
        
        /// <summary>
        /// The three slider values are always read together, in gender, weight, strength order,
        /// whenever blend shapes are applied, so moving any one slider reapplies all three.
        /// </summary>
        [SerializeField] private Slider genderSlider;
        [SerializeField] private Slider weightSlider;
        [SerializeField] private Slider strenghtSlider;
        [SerializeField] private GameObject categoryPrefab;
        [SerializeField] private GameObject itemCategoryPrefab;
        [SerializeField] private GameObject materialPrefab;
        [SerializeField] private GameObject partPrefab;
        [SerializeField] private Transform materialsBox;
        [SerializeField] private Transform skinColorBox;
        [SerializeField] private Transform hairColorBox;
        [SerializeField] private Transform clothesBox;
        [SerializeField] private Transform bodiesBox;
        [SerializeField] private Transform bodyPartsBox;
        [SerializeField] private Transform setsBox;
        [SerializeField] private InputField characterName;
        [SerializeField] private Dropdown bodyDropdown;
        [SerializeField] private Dropdown faceDropdown;
        [SerializeField] private CharacterReferences references;
        [SerializeField] private List<ItemCategory> itemCategories;
        [SerializeField] private List<PartCategory> clothCategories;
        [SerializeField] private List<PartCategory> bodyCategories;
        [SerializeField] private List<ModularPart> Bodies;
        [SerializeField] private List<OutfitSet> Sets;
        
        /// <summary>
        /// Both actions are read as single float values and are enabled in Start.
        /// </summary>
        [SerializeField] private InputAction rotateAction;
        [SerializeField] private InputAction zoomAction;

        /// <summary>
        /// Holds both cloth and body categories, so a PartCategory listed in both lists makes the
        /// second Add throw.
        /// </summary>
        private readonly Dictionary<PartCategory, CategoryRigger> categoryLookup = new Dictionary<PartCategory, CategoryRigger>();
        private readonly Dictionary<ItemCategory, ItemCategoryRigger> itemCategoryLookup = new Dictionary<ItemCategory, ItemCategoryRigger>();
        /// <summary>
        /// Lets the randomizers find the swatch for a randomly picked material so they can
        /// highlight it; a material listed twice in the same references list makes Add throw.
        /// </summary>
        private readonly Dictionary<CharacterMaterial, ColorRigger> baseMaterialLookup = new Dictionary<CharacterMaterial, ColorRigger>();
        private readonly Dictionary<CharacterMaterial, ColorRigger> hairMaterialLookup = new Dictionary<CharacterMaterial, ColorRigger>();
        private readonly Dictionary<CharacterMaterial, ColorRigger> clothesMaterialLookup = new Dictionary<CharacterMaterial, ColorRigger>();
        /// <summary>
        /// These hold the highlighted row in each swatch group and in the body list. They stay null
        /// until a default is found, which is why each click handler checks before hiding the old
        /// border.
        /// </summary>
        private ColorRigger selectedBaseColor;
        private ColorRigger selectedHairColor;
        private ColorRigger selectedClothesColor;
        private PartRigger selectedBody;
        
        private Vector3 lastMousePos;
        private void Start() {
            rotateAction.Enable();
            zoomAction.Enable();
            
            // The slider passes its new value, but UpdateBlendShape ignores it and rereads all
            // three sliders.
            genderSlider.onValueChanged.AddListener(UpdateBlendShape);
            weightSlider.onValueChanged.AddListener(UpdateBlendShape);
            strenghtSlider.onValueChanged.AddListener(UpdateBlendShape);
            
            // Null entries are skipped, and each remaining category gets a rigger whose callback
            // is SelectPart.
            foreach (PartCategory category in clothCategories) {
                if (category) {
                    CategoryRigger rigger = Instantiate(categoryPrefab, clothesBox).GetComponent<CategoryRigger>();
                    rigger.Rig(category, SelectPart);
                    categoryLookup.Add(category, rigger);
                }
            }
            foreach (PartCategory partCategory in bodyCategories) {
                if (partCategory) {
                    CategoryRigger rigger = Instantiate(categoryPrefab, bodyPartsBox).GetComponent<CategoryRigger>();
                    rigger.Rig(partCategory, SelectPart);
                    categoryLookup.Add(partCategory, rigger);
                }
            }
            // Item category rows are placed in the same clothesBox container as the cloth
            // categories, and their callback is EquipItem.
            foreach (ItemCategory category in itemCategories) {
                if (category) {
                    ItemCategoryRigger rigger = Instantiate(itemCategoryPrefab, clothesBox).GetComponent<ItemCategoryRigger>();
                    rigger.Rig(category, EquipItem);
                    itemCategoryLookup.Add(category, rigger);
                }
            }
            
            foreach (OutfitSet set in Sets) {
                if (set) {
                    // Init is called before the click handler reads the set's Outfits and Items.
                    set.Init();
                    PartRigger rigger = Instantiate(partPrefab, setsBox).GetComponent<PartRigger>();
                    rigger.PartName.text = set.Name;
                    rigger.PartImage.sprite = set.Icon;
                    
                    // Applying a set touches every cloth and item category: slots that the set
                    // does not define are cleared rather than left as they were, and each
                    // category's row is updated to match.
                    rigger.Button.onClick.AddListener(() => {
                        foreach (PartCategory category in clothCategories) {
                            CategoryRigger catrigger = categoryLookup[category];
                            if (set.Outfits.TryGetValue(category, out ModularPart part)) {
                                CharacterManager.Instance.ModularCharacter.ReplaceOutfit(category, part);
                                catrigger.SelectPart(part);
                            }
                            else {
                                CharacterManager.Instance.ModularCharacter.RemoveOutfit(category);
                                catrigger.SelectPart(null);
                            }
                        }

                        foreach (ItemCategory category in itemCategories) {
                            ItemCategoryRigger catrigger = itemCategoryLookup[category];
                            if (set.Items.TryGetValue(category, out EquippableItem item)) {
                                CharacterManager.Instance.ModularCharacter.EquipItem(category, item);
                                catrigger.SelectPart(item);
                            }
                            else {
                                CharacterManager.Instance.ModularCharacter.EquipItem(category, null);
                                catrigger.SelectPart(null);
                            }
                        }

                        // The mesh has changed, so blend shapes are reapplied; the 0 is ignored.
                        UpdateBlendShape(0);
                    });
                }
            }
            
            foreach (ModularPart part in Bodies) {
                Sprite icon = part.Icon;
                    
                PartRigger rigger = Instantiate(partPrefab, bodiesBox).GetComponent<PartRigger>();
                rigger.PartName.text = part.PartName;
                // The row whose name contains "Default" starts highlighted. If several names
                // match, the last one becomes selectedBody.
                if (part.PartName.Contains("Default")) {
                    selectedBody = rigger;
                    rigger.Border.SetActive(true);
                }
                rigger.PartImage.sprite = icon;
                rigger.Button.onClick.AddListener(() => {
                    if (selectedBody) selectedBody.Border.SetActive(false);
                    selectedBody = rigger;
                    rigger.Border.SetActive(true);
                    // Blend shapes are reapplied after the body swap.
                    CharacterManager.Instance.ModularCharacter.ChangeBody(part);
                    UpdateBlendShape(0);
                });
            }
            
            int i = 0;
            foreach (CharacterMaterial materialType in references.BaseMaterials) {
                ColorRigger materialRigger = Instantiate(materialPrefab, skinColorBox).GetComponent<ColorRigger>();
                materialRigger.ColorImage.color = materialType.UIColor;
                // Because i is post-incremented, the first swatch is compared with 0; with
                // DefaultMaterialIndex 2, the third swatch is highlighted. This only sets the
                // highlight and does not apply the material.
                if (references.DefaultMaterialIndex == i++)
                {
                    selectedBaseColor = materialRigger;
                    selectedBaseColor.Border.SetActive(true);
                }
                materialRigger.Button.onClick.AddListener(() => {
                    if (selectedBaseColor) selectedBaseColor.Border.SetActive(false);
                    selectedBaseColor = materialRigger;
                    selectedBaseColor.Border.SetActive(true);
                    SelectBaseMaterial(materialType);
                });
                baseMaterialLookup.Add(materialType, materialRigger);
            }
            i = 0;
            foreach (CharacterMaterial materialType in references.HairMaterials) {
                ColorRigger materialRigger = Instantiate(materialPrefab, hairColorBox).GetComponent<ColorRigger>();
                materialRigger.ColorImage.color = materialType.UIColor;
                // The first hair swatch starts highlighted; the same pattern follows for clothes
                // swatches.
                if (i++ == 0)
                {
                    selectedHairColor = materialRigger;
                    selectedHairColor.Border.SetActive(true);
                }
                materialRigger.Button.onClick.AddListener(() => {
                    if (selectedHairColor) selectedHairColor.Border.SetActive(false);
                    selectedHairColor = materialRigger;
                    selectedHairColor.Border.SetActive(true);
                    SelectHairMaterial(materialType);
                });
                hairMaterialLookup.Add(materialType, materialRigger);
            }
            i = 0;
            foreach (CharacterMaterial materialType in references.ClothesMaterials) {
                ColorRigger materialRigger = Instantiate(materialPrefab, materialsBox).GetComponent<ColorRigger>();
                materialRigger.ColorImage.color = materialType.UIColor;
                if (i++ == 0)
                {
                    selectedClothesColor = materialRigger;
                    selectedClothesColor.Border.SetActive(true);
                }
                materialRigger.Button.onClick.AddListener(() => {
                    if (selectedClothesColor) selectedClothesColor.Border.SetActive(false);
                    selectedClothesColor = materialRigger;
                    selectedClothesColor.Border.SetActive(true);
                    SelectClothesMaterial(materialType);
                });
                clothesMaterialLookup.Add(materialType, materialRigger);
            }
            
            
            bodyDropdown.ClearOptions();
            // The options are animation state names, and their text is later passed straight to
            // Animator.Play.
            bodyDropdown.AddOptions(references.BodyAnimationStates);
            
            faceDropdown.ClearOptions();
            faceDropdown.AddOptions(references.FaceAnimationStates);
            // "Neutral" is preselected if present. The listeners are attached only after this, so
            // setting the value plays nothing before the character exists.
            int index = references.FaceAnimationStates.IndexOf("Neutral");
            if (index >= 0 && index < faceDropdown.options.Count)
                faceDropdown.value = index;

            bodyDropdown.onValueChanged.AddListener(BodyAnimationChanged);
            faceDropdown.onValueChanged.AddListener(FaceAnimationChanged);
            
            // The character is spawned only after all rows and lookups are built.
            CharacterManager.SpawnCharacter();
        }

        private void BodyAnimationChanged(int index)
        {
            // Plays the selected state on animator layer 0.
            CharacterManager.Instance.ModularCharacter.Animator.Play((bodyDropdown.options[index].text), 0);
        }

        private void FaceAnimationChanged(int index)
        {
            // Face states are played on animator layer 4.
            CharacterManager.Instance.ModularCharacter.Animator.Play((faceDropdown.options[index].text), 4);
        }

        private void Update()
        {
            // Update does nothing unless a character is being edited.
            if (CharacterManager.Instance == null || !CharacterManager.Instance.EditingCharacter) {
                return;
            }
            
            // While the pointer is over UI, rotation and zoom are skipped, so using sliders and
            // lists does not move the model.
            if (EventSystem.current.IsPointerOverGameObject()) return;
            // Rotates by the action's value in degrees each frame, without scaling by frame time.
            CharacterManager.Instance.EditingCharacter.transform.Rotate(0, -rotateAction.ReadValue<float>(), 0);

            var position = CharacterManager.Instance.EditingCharacter.transform.position;
            
            // Zoom moves z by 0.1 per unit of input and clamps it to the range -1 to 1. For
            // example, z of 0.95 with input 1 gives 1.05, which is clamped to 1.
            float scroll = Mathf.Clamp(position.z + (zoomAction.ReadValue<float>() * 0.1f), -1
                , 1f);

            position.Set(position.x, position.y, scroll);
            
            CharacterManager.Instance.EditingCharacter.transform.position = position;
        }

        /// <summary>
        /// Material selection is ignored when no character is being edited or the material is null.
        /// </summary>
        private void SelectClothesMaterial(CharacterMaterial material) {
            if (CharacterManager.Instance == null || !CharacterManager.Instance.EditingCharacter) {
                return;
            }
            if (material == null) {
                return;
            }
            CharacterManager.Instance.ModularCharacter.SetClothesMaterial(material);
        }
        
        private void SelectBaseMaterial(CharacterMaterial material) {
            if (CharacterManager.Instance == null || !CharacterManager.Instance.EditingCharacter) {
                return;
            }
            if (material == null) {
                return;
            }
            CharacterManager.Instance.ModularCharacter.SetBaseMaterial(material);
        }
        
        private void SelectHairMaterial(CharacterMaterial material) {
            if (CharacterManager.Instance == null || !CharacterManager.Instance.EditingCharacter) {
                return;
            }
            if (material == null) {
                return;
            }
            CharacterManager.Instance.ModularCharacter.SetHairMaterial(material);
        }

        /// <summary>
        /// Called by item category rows; it reapplies blend shapes after the item changes.
        /// </summary>
        private void EquipItem(ItemCategory category, EquippableItem item) {
            if (CharacterManager.Instance == null) {
                return;
            }
            
            CharacterManager.Instance.ModularCharacter.EquipItem(category, item);
            
            UpdateBlendShape(0);
        }

        /// <summary>
        /// Called by category rows: a null part removes the slot's outfit, otherwise it is
        /// replaced. Both calls pass true, whereas the randomizers pass false.
        /// </summary>
        private void SelectPart(PartCategory category, ModularPart part) {
            if (CharacterManager.Instance == null) {
                return;
            }
            if (part == null)
                CharacterManager.Instance.ModularCharacter.RemoveOutfit(category, true);
            else
                CharacterManager.Instance.ModularCharacter.ReplaceOutfit(category, part, true);
            
            UpdateBlendShape(0);
        }

        private void OnDestroy() {
            genderSlider.onValueChanged.RemoveAllListeners();
            weightSlider.onValueChanged.RemoveAllListeners();
            strenghtSlider.onValueChanged.RemoveAllListeners();
        }

        public void RandomizeBody() {
            // Gender is drawn once and used both for the facial hair decision and for the gender
            // slider.
            float gender = Random.Range(-1f, 1f);
            foreach (PartCategory bodyCategory in bodyCategories) {
                if (bodyCategory.CategoryName == "Facial Hair") {
                    //Decide wether or not the character will have facial hair
                    if (gender < 0f) {
                        CharacterManager.Instance.ModularCharacter.RemoveOutfit(bodyCategory, false);
                        if (categoryLookup.TryGetValue(bodyCategory, out CategoryRigger rigger)) {
                            rigger.SelectPart(null);
                        }
                        continue;
                    }
                    //Add the beard if the index is >= 0, else remove it
                    int v = Random.Range(-1, bodyCategory.Parts.Count);
                    if (v == -1) {
                        if (categoryLookup.TryGetValue(bodyCategory, out CategoryRigger rigger)) {
                            rigger.SelectPart(null);
                        }
                        CharacterManager.Instance.ModularCharacter.RemoveOutfit(bodyCategory, false);
                    }
                    else 
                    {
                        if (categoryLookup.TryGetValue(bodyCategory, out CategoryRigger rigger)) {
                            rigger.SelectPart(bodyCategory.Parts[v]);
                        }
                        CharacterManager.Instance.ModularCharacter.ReplaceOutfit(bodyCategory, bodyCategory.Parts[v], false);
                    }
                }
                else {
                    // Every other body category always gets a part, so its Parts list must not be
                    // empty.
                    int i = Random.Range(0, bodyCategory.Parts.Count);
                    if (categoryLookup.TryGetValue(bodyCategory, out CategoryRigger rigger)) {
                        rigger.SelectPart(bodyCategory.Parts[i]);
                    }
                    CharacterManager.Instance.ModularCharacter.ReplaceOutfit(bodyCategory, bodyCategory.Parts[i], false);
                }

                //randomize body shape
                genderSlider.value = gender;
                // Each assignment raises the slider's listener, which reapplies blend shapes.
                // These assignments run once per body category, so only the values from the last
                // pass remain.
                weightSlider.value = Random.Range(-1f, 1f);
                strenghtSlider.value = Random.Range(0f, 1f);
            }

            // Layers are resolved once, after every body part has been replaced.
            CharacterManager.Instance.ModularCharacter.ResolveLayers();
            
            //randomize skin/hair tone
            CharacterMaterial baseMat = references.BaseMaterials[Random.Range(0, references.BaseMaterials.Count)];
            // The old highlight is hidden first, so a material missing from the lookup leaves no
            // swatch highlighted, although the material is still applied.
            if (selectedBaseColor) selectedBaseColor.Border.SetActive(false);
            if (baseMaterialLookup.TryGetValue(baseMat, out ColorRigger rigger1)) {
                selectedBaseColor = rigger1;
                selectedBaseColor.Border.SetActive(true);
            }
            SelectBaseMaterial(baseMat);
            
            CharacterMaterial hairMat = references.HairMaterials[Random.Range(0, references.HairMaterials.Count)];
            if (selectedHairColor) selectedHairColor.Border.SetActive(false);
            if (hairMaterialLookup.TryGetValue(hairMat, out ColorRigger rigger2)) {
                selectedHairColor = rigger2;
                selectedHairColor.Border.SetActive(true);
            }
            SelectHairMaterial(hairMat);
            // The animator is rebound and blend shapes are reapplied after parts and materials
            // have all changed.
            CharacterManager.Instance.ModularCharacter.RebindAnimator();
            CharacterManager.Instance.ModularCharacter.ApplyBlendshapes(genderSlider.value,weightSlider.value, strenghtSlider.value);
        }

        /// <summary>
        /// Underwear categories are skipped and keep their current part.
        /// </summary>
        public void RandomizeOutfit() {
            //randomize outfit
            foreach (PartCategory clothCategory in clothCategories) {
                //ignore underwear
                if (clothCategory.CategoryName.Contains("Underwear")) continue;
                
                // As with facial hair, -1 clears the slot and any other value picks that part, so
                // an empty slot is always one of the possible outcomes.
                int i = Random.Range(-1, clothCategory.Parts.Count);
                if (i == -1) {
                    if (categoryLookup.TryGetValue(clothCategory, out CategoryRigger rigger)) {
                        rigger.SelectPart(null);
                    }
                    CharacterManager.Instance.ModularCharacter.RemoveOutfit(clothCategory, false);
                }
                else {
                    if (categoryLookup.TryGetValue(clothCategory, out CategoryRigger rigger)) {
                        rigger.SelectPart(clothCategory.Parts[i]);
                    }
                    CharacterManager.Instance.ModularCharacter.ReplaceOutfit(clothCategory, clothCategory.Parts[i], false);
                }
            }
            
            foreach (ItemCategory itemCategory in itemCategories) {
                // Items use the same draw, where -1 unequips by passing null.
                int i = Random.Range(-1, itemCategory.Items.Count);
                if (i == -1) {
                    if (itemCategoryLookup.TryGetValue(itemCategory, out ItemCategoryRigger rigger)) {
                        rigger.SelectPart(null);
                    }
                    CharacterManager.Instance.ModularCharacter.EquipItem(itemCategory, null);
                }
                else {
                    if (itemCategoryLookup.TryGetValue(itemCategory, out ItemCategoryRigger rigger)) {
                        rigger.SelectPart(itemCategory.Items[i]);
                    }
                    CharacterManager.Instance.ModularCharacter.EquipItem(itemCategory, itemCategory.Items[i]);
                }
            }

            // Layers are resolved once, after every slot is set.
            CharacterManager.Instance.ModularCharacter.ResolveLayers();

            //randomize clothes color
            CharacterMaterial clothesMat =
                references.ClothesMaterials[Random.Range(0, references.ClothesMaterials.Count)];
            // As with skin, the old highlight is hidden before the lookup, so an unknown material
            // leaves none highlighted.
            if (selectedClothesColor) selectedClothesColor.Border.SetActive(false);
            if (clothesMaterialLookup.TryGetValue(clothesMat, out ColorRigger rigger1)) {
                selectedClothesColor = rigger1;
                selectedClothesColor.Border.SetActive(true);
            }

            SelectClothesMaterial(clothesMat);
            
            CharacterManager.Instance.ModularCharacter.RebindAnimator();
            
            CharacterManager.Instance.ModularCharacter.ApplyBlendshapes(genderSlider.value,weightSlider.value, strenghtSlider.value);
        }

        /// <summary>
        /// The float parameter matches the slider listener's signature and is not used.
        /// </summary>
        private void UpdateBlendShape(float x) {
            if (CharacterManager.Instance == null) {
                return;
            }
            CharacterManager.Instance.ModularCharacter.ApplyBlendshapes(genderSlider.value,weightSlider.value, strenghtSlider.value);
        }

        public void StartEditing() {
            // Asks CharacterManager to spawn a character for editing.
            CharacterManager.SpawnCharacter();
        }

        public void FinalizeCharacter() {
            if (CharacterManager.Instance == null) {
                return;
            }
            // Passes the typed name with false; Save passes true and then spawns a new character.
            CharacterManager.Instance.FinalizeCharacter(characterName.text, false);
        }

        public void Save() {
            if (CharacterManager.Instance == null) {
                return;
            }
            CharacterManager.Instance.FinalizeCharacter(characterName.text,true);
            CharacterManager.SpawnCharacter();
        }
    }
}
