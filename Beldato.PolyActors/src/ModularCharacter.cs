/*
 * Builds and edits a skinned character from modular parts, in edit mode as well as play mode.
 * Awake indexes every transform under the root bone by name, adds item sockets from the items rig
 * and instantiates the default body. Body and outfit renderers are re-pointed at the shared bone
 * transforms in BoneLookup and sorted into body, head, hair and clothes lists, which take their
 * materials from the three slots of FinalSMR. Bones that outfits add are reference-counted so
 * RemoveOutfit can destroy them once unused. ApplyBlendshapes turns gender, weight and shape
 * inputs into named blend shape weights on all tracked renderers and shifts equipped items to
 * match, while ResolveLayers hides outfit parts under higher layers and body parts that outfits
 * cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace Beldato.PolyActors
{
    // Used to change player appearance in editor and runtime
    [ExecuteInEditMode]
    public class ModularCharacter : MonoBehaviour
    {
        /// <summary>
        /// Blend shape name to the last weight written by SetBlendshapeAll, on Unity's 0..100
        /// scale; entries are overwritten, never removed.
        /// </summary>
        public readonly Dictionary<string, float> BlendShapesValues = new Dictionary<string, float>();
        /// <summary>
        /// Bone name to shared bone; since names are the key, the first transform found with a
        /// given name wins. Base bones come from RootBone in Awake, and others are added by
        /// AddBones.
        /// </summary>
        public readonly Dictionary<string, BoneReference> BoneLookup = new Dictionary<string, BoneReference>();
        /// <summary>
        /// Sockets built by AddItemSockets for items-rig transforms whose names are not already
        /// bones.
        /// </summary>
        public readonly Dictionary<string, Transform> ItemSocketLookup = new Dictionary<string, Transform>();
        /// <summary>
        /// For each renderer, the BoneReference behind each entry of its bones array, in the same
        /// order; outfit renderers record null for empty bone slots.
        /// </summary>
        public readonly Dictionary<SkinnedMeshRenderer, List<BoneReference>> BoneIndexLookup = new Dictionary<SkinnedMeshRenderer, List<BoneReference>>();
        public Transform Outfits;
        public GameObject FinalCharacter;
        /// <summary>
        /// Receives grip values, arm layer weight and override socket matrices from this component.
        /// </summary>
        public FinalizedModularCharacter FinalScript;
        public Transform Rig;
        public Transform RootBone;
        /// <summary>
        /// Its sharedMaterials serve as the material palette: slot 0 clothes, slot 1 body and head,
        /// slot 2 hair, so it needs at least three slots.
        /// </summary>
        public SkinnedMeshRenderer FinalSMR;
        public Animator Animator;
        
        #region Private Fields

        /// <summary>
        /// Categories are compared by reference in ReplaceOutfit and RemoveOutfit to route
        /// renderers to the hair list and to drive the UV swap between head and hair.
        /// </summary>
        [SerializeField] private PartCategory HeadCategory;
        [SerializeField] private PartCategory HairCategory;
        [SerializeField] private PartCategory FacialHairCategory;
        [SerializeField] private PartCategory BrowsCategory;

        /// <summary>
        /// Its first child is the root that AddItemSockets walks in Awake.
        /// </summary>
        [SerializeField]
        private GameObject ItemsRig;

        public ModularPart DefaultBody;

        /// <summary>
        /// One GameObject per body part slot; ResolveLayers deactivates an entry when an active
        /// outfit covers that slot. Outfits with an SMRReference register here too.
        /// </summary>
        private readonly Dictionary<Parts, GameObject> bodyParts = new Dictionary<Parts, GameObject>();

        /// <summary>
        /// Renderers of the current body; they use FinalSMR slot 1 and are destroyed by the next
        /// ChangeBody.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> bodySMRs = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Outfit renderers that replace a body part, sharing the base material.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> headSMRs = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Hair, brows and facial hair renderers, sharing FinalSMR slot 2.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> hairSMRs = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// All other outfit renderers, sharing FinalSMR slot 0.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> clothesSMRs = new List<SkinnedMeshRenderer>();
        
        /// <summary>
        /// Starting at -7 lets the seven-second check in ReplaceOutfit pass as soon as Time.time is
        /// above zero, since 0.1 - (-7) = 7.1 &gt; 7.
        /// </summary>
        private float lastAnimationTime = -7;
        #endregion

        /// <summary>
        /// Blend shape name to the ExtraBlendShape entries of equipped outfits; ApplyBlendshapes
        /// writes the largest Value per name, or 0 once the set is empty.
        /// </summary>
        private readonly Dictionary<string, HashSet<ExtraBlendShape>> extraBlendShapes = new Dictionary<string, HashSet<ExtraBlendShape>>();

        /// <summary>
        /// Links the group object destroyed on removal, the outfit asset and the instantiated
        /// MeshPart that owns its renderers.
        /// </summary>
        private class EquippedOutfit
        {
            public GameObject group;
            public ModularPart part;
            public MeshPart meshPart;
        }

        /// <summary>
        /// Pairs a renderer with the body part slot it fills; ChangeBody and ReplaceOutfit register
        /// the renderer's GameObject in bodyParts under that slot.
        /// </summary>
        [Serializable]
        public class PartReference
        {
            public SkinnedMeshRenderer SMRReference;
            public Parts BodyPart;
        }

        /// <summary>
        /// Shared bone entry. Base bones are never counted or destroyed; UseCount counts references
        /// to added bones, BaseTransform holds the local pose to restore, and BoneIndex and
        /// BindPose are set by FinalizeBones.
        /// </summary>
        [Serializable]
        public class BoneReference
        {
            public Transform BoneTransform;
            public Matrix4x4 BindPose;
            public Matrix4x4 BaseTransform;
            public bool IsBaseBone;
            public int UseCount;
            public int BoneIndex;
        }

        /// <summary>
        /// At most one outfit per category; ReplaceOutfit removes the old one first.
        /// </summary>
        private readonly Dictionary<PartCategory, EquippedOutfit> equippedOutfits =
            new Dictionary<PartCategory, EquippedOutfit>();

        /// <summary>
        /// Item asset plus its instantiated object, one per category.
        /// </summary>
        private readonly Dictionary<ItemCategory, (EquippableItem, GameObject)> equippedItems =
            new Dictionary<ItemCategory, (EquippableItem, GameObject)>();

        /// <summary>
        /// Blend shape names looked up by name on each mesh; meshes without a given shape are
        /// skipped by SetBlendshapeOnRenderer.
        /// </summary>
        public const string MALE_KEY = "man";
        public const string STRONG_M_KEY = "MAN STRONG";
        public const string SLIM_M_KEY = "MAN SLIM";
        public const string SLIM_STRONG_M_KEY = "MAN SLIM STRONG";
        public const string FAT_M_KEY = "MAN FAT";
        public const string FAT_STRONG_M_KEY = "MAN FAT STRONG";

        public const string FEMALE_KEY = "woman";
        public const string STRONG_F_KEY = "WOMAN STRONG";
        public const string SLIM_F_KEY = "WOMAN SLIM";
        public const string SLIM_STRONG_F_KEY = "WOMAN SLIM STRONG";
        public const string FAT_F_KEY = "WOMAN FAT";
        public const string FAT_STRONG_F_KEY = "WOMAN FAT STRONG";

        /// <summary>
        /// Current selections, kept only so GetCharacterData can save their IDs.
        /// </summary>
        private ModularPart currentBody;

        private CharacterMaterial currentBaseMaterial;
        private CharacterMaterial currentHairMaterial;
        private CharacterMaterial currentClothesMaterial;

        #region Unity Methods

        /// <summary>
        /// Setup is skipped when the GameObject's name equals its scene's name, leaving BoneLookup
        /// and the body untouched.
        /// </summary>
        private void Awake()
        {
            if (gameObject.scene.name == name)
                return;

            BoneLookup.Clear();
            // Without a root bone nothing is built, including item sockets and the default body.
            if (RootBone == null)
                return;

            // Includes RootBone itself and inactive children; a later transform with an already
            // used name is ignored.
            foreach (Transform boneTransform in RootBone.GetComponentsInChildren<Transform>(true))
            {
                if (BoneLookup.ContainsKey(boneTransform.name))
                    continue;

                // BaseTransform stores the local pose so FinalizeBones can restore it after
                // outfits with ControlsSockets have moved the bone.
                BoneReference boneReference = new BoneReference
                {
                    BoneTransform = boneTransform,
                    IsBaseBone = true,
                    BaseTransform = Matrix4x4.TRS(boneTransform.localPosition, boneTransform.localRotation,
                        boneTransform.localScale)
                };

                BoneLookup.Add(boneReference.BoneTransform.name, boneReference);
            }

            // Runs after the bone index is filled because it matches items-rig names against
            // BoneLookup; ItemsRig must have at least one child.
            AddItemSockets(RootBone, ItemsRig.transform.GetChild(0));

            // ChangeBody looks up every body bone name in BoneLookup, so the index must be
            // complete before this call.
            ChangeBody(DefaultBody);
        }

        /// <summary>
        /// Weight, gender and shape are the caller's inputs to the last ApplyBlendshapes call,
        /// before it clamps or reassigns shape internally.
        /// </summary>
        public CharacterData GetCharacterData()
        {
            var data = new CharacterData();
            data.Weight = currentWeight;
            data.Gender = currentGender;
            data.Shape = currentShape;
            
            // Unity null checks: unset selections keep the CharacterData defaults.
            if(currentBody)
                data.Body = currentBody.SaveID;
            if(currentClothesMaterial)
                data.ClothesMaterial = currentClothesMaterial.SaveID;
            if(currentBaseMaterial)
                data.BaseMaterial = currentBaseMaterial.SaveID;
            if(currentHairMaterial)
                data.HairMaterial = currentHairMaterial.SaveID;

            // One entry per equipped category, in dictionary enumeration order.
            foreach (var outfit in equippedOutfits)
            {
                data.CharacterParts.Add(new CharacterData.Data()
                {
                    Category = outfit.Key.SaveID,
                    Item = outfit.Value.part.SaveID
                });
            }

            foreach (var item in equippedItems)
            {
                data.CharacterItems.Add(new CharacterData.Data()
                {
                    Category = item.Key.SaveID,
                    Item = item.Value.Item1.SaveID
                });
            }

            return data;
        }

        /// <summary>
        /// Applies to body and head renderers and to FinalSMR slot 1. The sharedMaterials getter
        /// returns a copy, so the array is edited and assigned back.
        /// </summary>
        public void SetBaseMaterial(CharacterMaterial characterMaterial)
        {
            currentBaseMaterial = characterMaterial;
            foreach (var smr in bodySMRs)
                smr.sharedMaterial = characterMaterial.Material;

            foreach (var smr in headSMRs)
                smr.sharedMaterial = characterMaterial.Material;

            var mats = FinalSMR.sharedMaterials;
            mats[1] = characterMaterial.Material;
            FinalSMR.sharedMaterials = mats;
        }

        /// <summary>
        /// Applies to hair, brows and facial hair renderers and to FinalSMR slot 2.
        /// </summary>
        public void SetHairMaterial(CharacterMaterial characterMaterial)
        {
            currentHairMaterial = characterMaterial;
            foreach (var smr in hairSMRs)
                smr.sharedMaterial = characterMaterial.Material;

            var mats = FinalSMR.sharedMaterials;
            mats[2] = characterMaterial.Material;
            FinalSMR.sharedMaterials = mats;
        }

        /// <summary>
        /// Applies to clothes renderers and to FinalSMR slot 0.
        /// </summary>
        public void SetClothesMaterial(CharacterMaterial characterMaterial)
        {
            currentClothesMaterial = characterMaterial;
            foreach (var smr in clothesSMRs)
                smr.sharedMaterial = characterMaterial.Material;

            var mats = FinalSMR.sharedMaterials;
            mats[0] = characterMaterial.Material;
            FinalSMR.sharedMaterials = mats;
        }

        #endregion

        /// <summary>
        /// Walks the items rig alongside the bone tree: a child whose name is already a bone
        /// descends under that bone; otherwise an empty transform with the same local pose and
        /// scale is created under the current parent and registered as a socket. A socket name
        /// appearing twice makes Add throw.
        /// </summary>
        private void AddItemSockets(Transform parent, Transform newPartBone)
        {
            foreach (Transform incomingTransform in newPartBone)
            {
                if (BoneLookup.TryGetValue(incomingTransform.name, out BoneReference bone))
                {
                    AddItemSockets(bone.BoneTransform, incomingTransform);
                    continue;
                }

                Transform newBone = new GameObject(incomingTransform.name).transform;
                newBone.parent = parent;
                newBone.SetLocalPositionAndRotation(incomingTransform.localPosition, incomingTransform.localRotation);
                newBone.localScale = incomingTransform.localScale;
                ItemSocketLookup.Add(incomingTransform.name, newBone);
                AddItemSockets(newBone, incomingTransform);
            }
        }

        /// <summary>
        /// Replaces whatever item sits in this category; passing null only unequips.
        /// DestroyImmediate is used so this also works in edit mode.
        /// </summary>
        public void EquipItem(ItemCategory category, EquippableItem equippableItem)
        {
            if (equippedItems.TryGetValue(category, out var oldItem))
            {
                DestroyImmediate(oldItem.Item2);
                equippedItems.Remove(category);
                // The count is decremented whenever the old target socket names a bone, and the
                // matching grip parameter is reset to -1.
                if (BoneLookup.TryGetValue(oldItem.Item1.TargetSocket, out var bone))
                {
                    bone.UseCount--;
                }

                switch(oldItem.Item1.GripType)
                {
                    case Grip.Right:
                        Animator.SetInteger("RightGrip", -1);
                        break;
                    case Grip.Left:
                        Animator.SetInteger("LeftGrip", -1);
                        break;
                }
            }


            if (equippableItem == null)
                return;

            // Item sockets are searched before bones. If neither has the name, nothing is
            // instantiated and the category stays empty, since the old item is already gone.
            if (!ItemSocketLookup.TryGetValue(equippableItem.TargetSocket, out Transform socket))
            {
                if (!BoneLookup.TryGetValue(equippableItem.TargetSocket, out var bone))
                    return;

                bone.UseCount++;
                socket = bone.BoneTransform;
            }
            
            // The prefab is parented to the socket and given the item's base offset;
            // ApplyBlendshapes later adjusts items that have CustomOffsets.
            GameObject newItem = Instantiate(equippableItem.Prefab, socket);
            newItem.transform.SetLocalPositionAndRotation(equippableItem.PositionOffset,
                Quaternion.Euler(equippableItem.RotationOffset));
            newItem.transform.localScale = equippableItem.LocalScale;
            // GripSize drives the animator's grip pose for that hand; other grip types leave both
            // parameters untouched.
            switch (equippableItem.GripType)
            {
                case Grip.Right:
                    Animator.SetInteger("RightGrip", equippableItem.GripSize);
                    break;
                case Grip.Left:
                    Animator.SetInteger("LeftGrip", equippableItem.GripSize);
                    break;
            }
            
            equippedItems.Add(category, (equippableItem, newItem));
        }


        /// <summary>
        /// Copies the animator's current grip integers onto FinalScript.
        /// </summary>
        public void SaveGrip()
        {
            FinalScript.RightGrip = Animator.GetInteger("RightGrip");
            FinalScript.LeftGrip = Animator.GetInteger("LeftGrip");
        }

        public void FinalizeBones()
        {
            // Clean up empty sockets.
            foreach (var socket in ItemSocketLookup.Values)
            {
                // A socket without children has no item attached, so it is destroyed.
                if (socket.childCount == 0)
                {
                    DestroyImmediate(socket.gameObject);
                }
            }
            var boneCounter = 0;
            foreach (var bone in BoneLookup.Values)
            {
                // Indices run 0..n-1 in dictionary enumeration order. Each bone is reset to its
                // base position and rotation with unit scale, then its worldToLocalMatrix is
                // stored as the bind pose.
                bone.BoneIndex = boneCounter ++;
                bone.BoneTransform.SetLocalPositionAndRotation(bone.BaseTransform.GetPosition(), bone.BaseTransform.rotation);
                bone.BoneTransform.localScale = Vector3.one;
                bone.BindPose = bone.BoneTransform.worldToLocalMatrix;
            }
        }

        /// <summary>
        /// True only when the same ModularPart asset is recorded for the category; null arguments
        /// give false.
        /// </summary>
        public bool IsOutfitEquipped(PartCategory category, ModularPart outfit)
        {
            if (outfit == null || category == null)
                return false;

            if (!equippedOutfits.TryGetValue(category, out var equippedOutfit) || equippedOutfit == null)
                return false;

            if (equippedOutfit.part == outfit)
                return true;

            return false;
        }

        /// <summary>
        /// Also false when the item's instance has been destroyed, which Unity's null check
        /// catches.
        /// </summary>
        public bool IsItemEquipped(ItemCategory category, EquippableItem item)
        {
            if (item == null || category == null)
                return false;

            if (!equippedItems.TryGetValue(category, out var equippedItem) || equippedItem.Item2 == null)
                return false;

            if (equippedItem.Item1 == item)
                return true;

            return false;
        }

        #region BlendShapes

        /// <summary>
        /// Applies the different blend shapes to the current player.
        /// </summary>
        /// <param name="gender"> value relative to male (-1) or female(+1) values</param>
        /// <param name="weight"> value relative to slim (-1) or fat(+1) shape values</param>
        /// <param name="shape"> value relative to power (-1) or muscular(+1) shape values </param>
        public void ApplyBlendshapes(float gender, float weight, float shape)
        {
            // Stored before shape is reassigned below, so saved data keeps the caller's values;
            // EvaluateArmsSpread reads currentWeight, so this must happen first. Example: gender
            // 0, weight 0.5, shape 0.2 gives femaleValue and maleValue 0.5, then the fat branch
            // gives maleBlend and femaleBlend 0 and shape 0, so fat = 0.5 and both fat keys get
            // 0.25 (25 weight).
            currentWeight = weight;
            currentGender = gender;
            currentShape = shape;
            var femaleValue = Mathf.Clamp01((gender + 1) * .5f);
            var maleValue = 1 - femaleValue;

            EvaluateArmsSpread();
            
            // Items with custom offsets are reset to their base pose because EvaluateItemsOffset
            // adds per-shape deltas on top of the current transform; without the reset, repeated
            // calls would stack.
            foreach (var item in equippedItems)
            {
                var equippableItem = item.Value.Item1;
                var go = item.Value.Item2;
                if (equippableItem.CustomOffsets.Count == 0)
                    continue;
                var newTransform = go.transform;
                newTransform.SetLocalPositionAndRotation(equippableItem.PositionOffset,
                    Quaternion.Euler(equippableItem.RotationOffset));
                newTransform.localScale = equippableItem.LocalScale;
            }

            #region Gender and Mass

            float maleBlend;
            float femaleBlend;
            // Weight 0 takes the slim branch, where adding weight changes nothing. With all inputs
            // 0 both gender blends are 0.5 and shape stays 0.
            if (weight > 0) // Fat
            {
                maleBlend = Mathf.Clamp01((gender + 1) * .5f - shape - weight);
                femaleBlend = Mathf.Clamp01((-gender + 1) * .5f - shape - weight);
                shape = Mathf.Clamp01(shape - weight); //Strong                
            }
            else //Slim
            {
                maleBlend = Mathf.Clamp01((gender + 1) * .5f - shape + weight);
                femaleBlend = Mathf.Clamp01((-gender + 1) * .5f - shape + weight);
                shape = Mathf.Clamp01(shape + weight); //Strong
            }

            SetBlendshapeAll(MALE_KEY, maleBlend);
            SetBlendshapeAll(FEMALE_KEY, femaleBlend);

            #endregion

            #region Weight

            // Uses shape as reassigned above, so weight has already reduced the strong amount. For
            // example, weight 0.5 and shape 0.2 give shape 0, fat 0.5 and fat_strong 0.
            var fat = Mathf.Clamp01(weight - shape);
            var slim = Mathf.Clamp01(-weight - shape);
            var fat_strong = Mathf.Clamp01(weight * shape);
            var slim_strong = Mathf.Clamp01(-weight * shape);

            SetBlendshapeAll(SLIM_M_KEY, slim * maleValue); // male flat
            SetBlendshapeAll(SLIM_F_KEY, slim * femaleValue); // female flat

            SetBlendshapeAll(FAT_M_KEY, fat * maleValue); // male fat
            SetBlendshapeAll(FAT_F_KEY, fat * femaleValue); // female fat

            SetBlendshapeAll(STRONG_M_KEY, shape * maleValue); // male strong
            SetBlendshapeAll(STRONG_F_KEY, shape * femaleValue); // female strong

            SetBlendshapeAll(FAT_STRONG_M_KEY, fat_strong * maleValue); // male fat strong
            SetBlendshapeAll(FAT_STRONG_F_KEY, fat_strong * femaleValue); // female fat strong

            SetBlendshapeAll(SLIM_STRONG_M_KEY, slim_strong * maleValue); // male flat strong
            SetBlendshapeAll(SLIM_STRONG_F_KEY, slim_strong * femaleValue); // female flat strong

            #endregion

            // Outfits sharing a blend shape name contribute their largest Value, passed as a 0..1
            // fraction; a name whose set was emptied by RemoveOutfit is written as 0.
            foreach (var extraBlendShapesList in extraBlendShapes)
            {
                float bValue = 0;
                foreach (var extraBlendShape in extraBlendShapesList.Value)
                {
                    bValue = Mathf.Max(bValue, extraBlendShape.Value);
                }
                SetBlendshapeAll(extraBlendShapesList.Key, bValue);
            }
        }


        private float currentWeight;
        private float currentGender;
        private float currentShape;

        /// <summary>
        /// Converts the 0..1 value to Unity's 0..100 blend shape weight. Item offsets use the
        /// unscaled value, and the weight goes to every tracked renderer list.
        /// </summary>
        private void SetBlendshapeAll(string shapeName, float normalized01)
        {
            var weight = normalized01 * 100;
            
            //CHECK EQUIPPED ITEMS
            EvaluateItemsOffset(shapeName, normalized01);
            
            //FORWARD BLEND SHAPES VALUES
            BlendShapesValues[shapeName] = weight;
                
            //BODY
            foreach (var smr in bodySMRs)
                SetBlendshapeOnRenderer(smr, shapeName, weight);

            //HEAD
            foreach (var smr in headSMRs)
                SetBlendshapeOnRenderer(smr, shapeName, weight);
            
            //HAIR
            foreach (var smr in hairSMRs)
                SetBlendshapeOnRenderer(smr, shapeName, weight);

            //CLOTHES
            foreach (var smr in clothesSMRs)
                SetBlendshapeOnRenderer(smr, shapeName, weight);
            
            
        }

        private void SetBlendshapeOnRenderer(SkinnedMeshRenderer smr, string shapeName, float weight)
        {

            // Destroyed renderers and renderers without a mesh are skipped; GetBlendShapeIndex
            // returns -1 for a name the mesh lacks, which is ignored.
            if(smr == null || smr.sharedMesh == null)
                return;
            var index = smr.sharedMesh.GetBlendShapeIndex(shapeName);
            if (index >= 0)
                smr.SetBlendShapeWeight(index, weight);
        }

        /// <summary>
        /// All zero inputs: the male and female keys get 50 each and every body-type key gets 0.
        /// </summary>
        public void ApplyDefaultShape()
        {
            ApplyBlendshapes(0, 0, 0);
        }

        /// <summary>
        /// The largest HandsAdjustment among equipped outfits, shown or hidden, plus 0.7 of the
        /// weight, clamped to 0..1. For example, 0.3 and weight 0.5 give 0.65, and weight -1 with
        /// no outfits gives 0. The animator needs a layer at index 1.
        /// </summary>
        private void EvaluateArmsSpread()
        {
            float targetWeight = 0;
            
            foreach (var outfit in equippedOutfits.Values)
            {
                targetWeight = Mathf.Max(targetWeight, outfit.part.HandsAdjustment);
            }

            targetWeight = Mathf.Clamp01(targetWeight + currentWeight * .7f);
            
            Animator.SetLayerWeight(1, targetWeight);
            FinalScript.ArmsWeight = targetWeight;
        }

        /// <summary>
        /// For items with custom offsets, adds the difference between the base offset and the
        /// shape's target, interpolated by value. For example, base y 0 and target y 0.1 at value
        /// 0.5 add 0.05. The rotation difference is applied as Euler angles in local space.
        /// </summary>
        private void EvaluateItemsOffset(string shapeName, float value)
        {
            foreach (var item in equippedItems)
            {
                var equippableItem = item.Value.Item1;
                var readOnlyTransform = item.Value.Item2.transform;
                if (equippableItem.CustomOffsets.Count == 0)
                    continue;
                var locationDiff = Vector3.Lerp(equippableItem.PositionOffset, equippableItem.GetBlendShapePosition(shapeName), value) - equippableItem.PositionOffset;
                var rotationDiff = Vector3.Lerp(equippableItem.RotationOffset, equippableItem.GetBlendShapeRotation(shapeName), value) - equippableItem.RotationOffset;
                var scaleDiff = Vector3.Lerp(equippableItem.LocalScale, equippableItem.GetBlendShapeScale(shapeName), value) - equippableItem.LocalScale;
                readOnlyTransform.localPosition += locationDiff;
                readOnlyTransform.Rotate(rotationDiff);
                readOnlyTransform.localScale += scaleDiff;
            }
        }

        #endregion

        #region Parts

        /// <summary>
        /// Destroys the previous body renderers, instantiates the new model, moves each MeshPart's
        /// renderer under this transform and maps its bones by name onto shared bones. A bone name
        /// missing from BoneLookup makes the indexer throw.
        /// </summary>
        public void ChangeBody(ModularPart body)
        {
            foreach (var bodySMR in bodySMRs)
            {
                BoneIndexLookup.Remove(bodySMR);
                DestroyImmediate(bodySMR.gameObject);
            }

            bodySMRs.Clear();
            GameObject newBody = Instantiate(body.Model, transform);
            foreach (var child in newBody.GetComponentsInChildren<MeshPart>())
            {
                // The slot keeps only the newest renderer object; an object already registered
                // there is destroyed.
                if (bodyParts.TryGetValue(child.PartReference.BodyPart, out var previousObject))
                {
                    DestroyImmediate(previousObject);
                    bodyParts[child.PartReference.BodyPart] = child.PartReference.SMRReference.gameObject;
                }
                else
                {
                    bodyParts.Add(child.PartReference.BodyPart, child.PartReference.SMRReference.gameObject);
                }
                

                child.PartReference.SMRReference.transform.SetParent(transform);
                var childSmr = child.PartReference.SMRReference;
                childSmr.rootBone = RootBone;
                bodySMRs.Add(childSmr);
                List<BoneReference> referencedBones = new List<BoneReference>();

                // All body mesh renderers will share the main material
                childSmr.sharedMaterial = FinalSMR.sharedMaterials[1];
                var newBones = new Transform[childSmr.bones.Length];
                int index = 0;
                foreach (var bone in childSmr.bones)
                {
                    referencedBones.Add(BoneLookup[bone.name]);
                    newBones[index++] = BoneLookup[bone.name].BoneTransform;
                }


                childSmr.bones = newBones;
                BoneIndexLookup.Add(childSmr, referencedBones);
            }


            // The renderers were reparented out of the instance above, so destroying it removes
            // only the leftover hierarchy.
            DestroyImmediate(newBody);

            // Re-evaluated so outfits that cover body parts hide the new body's matching pieces.
            ResolveLayers();
            currentBody = body;
        }

        public void ReplaceOutfit(PartCategory category, ModularPart part, bool resolve = true)
        {
            if (part == null || category == null)
            {
                Debug.LogWarning("CharacterManager.ReplaceOutfit: character or prefab or category is null.");
                return;
            }

            // Skip if current already has the same outfit at this category
            if (equippedOutfits.TryGetValue(category, out var current) && current.part == part)
                return;

            // Remove existing outfit in this category
            RemoveOutfit(category, false);

            // Instantiated at scene root and reparented under a new group below; the prefab must
            // carry a MeshPart on its root.
            var model = Instantiate(part.Model);
            var meshPart = model.GetComponent<MeshPart>();

            // Nothing to instantiate
            if (meshPart.Parts == null || meshPart.Parts.Count == 0)
            {
                Debug.LogWarning($"Outfit '{part.Model.name}' has no SkinnedMeshRenderer components.");
                model.transform.SetParent(Outfits, false);

                // no renderers added, but still update layers for this category
                ResolveLayers();
                return;
            }

            // An outfit that fills a body part slot is registered like a body piece; Add throws if
            // that slot already has an entry.
            if (meshPart.PartReference.SMRReference != null)
            {
                bodyParts.Add(meshPart.PartReference.BodyPart, meshPart.PartReference.SMRReference.gameObject);
            }

            // A group named after the category holds the model, so RemoveOutfit can destroy it in
            // one call.
            var newOutfit = new GameObject(category.CategoryName);
            newOutfit.transform.SetParent(Outfits, false);
            model.transform.SetParent(newOutfit.transform, false);

            var equippedOutfit = new EquippedOutfit
            {
                group = newOutfit,
                part = part,
                meshPart = meshPart
            };

            // Routing decides the material slot and must match the routing in RemoveOutfit:
            // hair-like categories use slot 2, body-part outfits slot 1, everything else slot 0.
            foreach (var child in meshPart.Parts)
            {
                var childSMR = child.MeshRenderer;
                if (category == HairCategory || category == BrowsCategory || category == FacialHairCategory)
                {
                    hairSMRs.Add(childSMR);
                    childSMR.sharedMaterial = FinalSMR.sharedMaterials[2];
                }
                else if (meshPart.PartReference.SMRReference != null)
                {
                    headSMRs.Add(childSMR);
                    childSMR.sharedMaterial = FinalSMR.sharedMaterials[1];
                }
                else
                {
                    clothesSMRs.Add(childSMR);
                    childSMR.sharedMaterial = FinalSMR.sharedMaterials[0];
                }

                // The outfit's bone hierarchy is merged into the rig before remapping, so its bone
                // names resolve in BoneLookup.
                AddBones(RootBone, childSMR.rootBone, part);
                List<BoneReference> referencedBones = new List<BoneReference>();
                var newBones = new Transform[childSMR.bones.Length];
                // The new array keeps the original length, and null bone slots are recorded as
                // null so referencedBones stays aligned with the renderer's bones.
                for (var i = 0; i < childSMR.bones.Length; i++)
                {
                    var bone = childSMR.bones[i];
                    if (bone == null)
                    {
                        referencedBones.Add(null);
                        continue;
                    }

                    if (BoneLookup.TryGetValue(bone.name, out var boneReference))
                    {
                        newBones[i] = boneReference.BoneTransform;
                        referencedBones.Add(boneReference);
                    }
                }

                BoneIndexLookup.Add(childSMR,referencedBones);
                // Equipping hair over an equipped head, or a head while hair is equipped, sets the
                // head mesh to the hair layout; a head without hair gets the scalp-hair layout.
                if (category == HairCategory)
                {
                    if (equippedOutfits.TryGetValue(HeadCategory, out var head))
                    {
                        SetUVs(head.meshPart.PartReference.SMRReference.sharedMesh, false);
                    }
                }
                else if (category == HeadCategory)
                {
                    if (equippedOutfits.TryGetValue(HairCategory, out var hair))
                    {
                        SetUVs(childSMR.sharedMesh, false);
                    }
                    else
                    {
                        SetUVs(childSMR.sharedMesh, true);
                    }
                }

                // Bones and root are assigned after the loop above has remapped them to shared rig
                // transforms.
                childSMR.bones = newBones;
                childSMR.rootBone = RootBone;
            }

            equippedOutfits[category] = equippedOutfit;

            // Outfits with a named extra blend shape add it to that name's set; the set ignores an
            // entry equal to one already present.
            if (!string.IsNullOrEmpty(part.ExtraBlendShape.Name))
            {
                if (extraBlendShapes.TryGetValue(part.ExtraBlendShape.Name, out var extraBlendList))
                {
                    extraBlendList.Add(part.ExtraBlendShape);
                }
                else
                {
                    extraBlendShapes.Add(part.ExtraBlendShape.Name, new HashSet<ExtraBlendShape> { part.ExtraBlendShape});
                }
            }
            if (resolve)
                ResolveLayers();

            // Animator work happens only in play mode and only when resolving.
            if (Application.isPlaying && resolve)
            {
                if (meshPart.PartReference.SMRReference != null)
                {
                    // Body-part outfits change the skinned hierarchy, so the animator is rebound
                    // while RebindAnimator keeps its current states.
                    RebindAnimator();
                }

                // At most one showcase trigger per seven seconds of game time. Category names are
                // matched by substring, and the first match wins in the order Gloves, Torso, then
                // Pants or Shoes.
                if (Time.time - lastAnimationTime > 7)
                {
                    if (category.CategoryName.Contains("Gloves"))
                    {
                        lastAnimationTime = Time.time;
                        Animator.SetTrigger("Hands");
                    }
                    else if (category.CategoryName.Contains("Torso"))
                    {
                        lastAnimationTime = Time.time;
                        Animator.SetTrigger("Torso");
                    }
                    else if (category.CategoryName.Contains("Pants") || category.CategoryName.Contains("Shoes"))
                    {
                        lastAnimationTime = Time.time;
                        Animator.SetTrigger("Legs");
                    }
                }
            }
        }


        //Hair uses UV2 while Hood uses UV0, some effectors use UV1
        //So before showing the hair UV0 is being copied to UV2
        //And back to UV0 when Hair is gone.
        //To do this, we swap 0 and 2
        //Hair should not show on face, but hood and hat.
        private void SetUVs(Mesh mesh, bool scalpHair)
        {
            // Unity's uv, uv2 and uv3 are channels 0, 1 and 2. An empty channel 2 marks the swap
            // as already done, so repeated calls do nothing. Because the shared mesh is edited,
            // every renderer using that mesh sees the change.
            if (scalpHair)
            {
                if (mesh.uv3.Length == 0)
                    return;
                mesh.uv2 = mesh.uv;
                mesh.uv = mesh.uv3;
                mesh.uv3 = new Vector2[0];
            }
            else
            {
                if (mesh.uv3.Length != 0)
                    return;
                // Restore old UV setup
                mesh.uv3 = mesh.uv;
                mesh.uv = mesh.uv2;
            }
        }

        /// <summary>
        /// Rebind resets the animator, so each layer's full path hash and normalized time, and both
        /// grip integers, are captured first and restored afterwards.
        /// </summary>
        public void RebindAnimator()
        {
            // Capture current state for each layer
            var layers = Animator.layerCount;
            var shortStateHashes = new int[layers];
            var normalizedTimes = new float[layers];

            var grip = Animator.GetInteger("RightGrip");
            var gripLeft = Animator.GetInteger("LeftGrip");
            for (int i = 0; i < layers; i++)
            {
                var info = Animator.GetCurrentAnimatorStateInfo(i);
                shortStateHashes[i] = info.fullPathHash;
                normalizedTimes[i] = info.normalizedTime;
            }


            // Restores the grip parameters captured above, then replays each layer at its saved
            // state and normalized time.
            Animator.Rebind();
            Animator.SetInteger("RightGrip", grip);
            Animator.SetInteger("LeftGrip", gripLeft);

            // Restore per-layer states
            for (int i = 0; i < layers; i++)
            {
                Animator.Play(shortStateHashes[i], i, normalizedTimes[i]);
            }
        }

        /// <summary>
        /// Mirrors AddItemSockets for outfit bones. Known names reuse the shared bone and raise the
        /// count of non-base bones; unknown names get a new transform under the current parent with
        /// count 1. A second renderer or outfit carrying the same hierarchy raises each added bone
        /// to 2.
        /// </summary>
        private void AddBones(Transform parent, Transform newPartBone, ModularPart part)
        {
            foreach (Transform incomingTransform in newPartBone)
            {
                if (BoneLookup.TryGetValue(incomingTransform.name, out BoneReference bone))
                {
                    if (!bone.IsBaseBone)
                        bone.UseCount++;

                    // An outfit with ControlsSockets moves the shared bone to its own pose and
                    // makes that the new base pose, so FinalizeBones restores the outfit's pose
                    // rather than the original.
                    if (part.ControlsSockets)
                    {
                        bone.BoneTransform.SetLocalPositionAndRotation(incomingTransform.localPosition,
                            incomingTransform.localRotation);
                        bone.BoneTransform.localScale = incomingTransform.localScale;
                        bone.BaseTransform = Matrix4x4.TRS(incomingTransform.localPosition, incomingTransform.localRotation,
                            incomingTransform.localScale);

                        // Override socket names send the bone's base matrix to FinalScript; the
                        // indexer overwrites any earlier entry for the same bone.
                        if (part.OverrideSocketNames.Contains(incomingTransform.name))
                        {
                            FinalScript.socketLookup[bone.BoneTransform] = bone.BaseTransform;
                        }
                    }

                    AddBones(bone.BoneTransform, incomingTransform, part);
                }
                else
                {
                    Transform newBone = new GameObject(incomingTransform.name).transform;
                    newBone.parent = parent;
                    newBone.SetLocalPositionAndRotation(incomingTransform.localPosition, incomingTransform.localRotation);
                    newBone.localScale = incomingTransform.localScale;
                    var newBoneMatrix = Matrix4x4.TRS(newBone.localPosition, newBone.localRotation, newBone.localScale);
                    BoneLookup.Add(incomingTransform.name, new BoneReference()
                    {
                        BoneTransform = newBone,
                        IsBaseBone = false,
                        UseCount = 1,
                        BaseTransform = newBoneMatrix
                    });

                    if (part.OverrideSocketNames.Contains(incomingTransform.name))
                    {
                        // Add cannot collide here because the transform was just created.
                        FinalScript.socketLookup.Add(newBone, newBoneMatrix);
                    }

                    AddBones(newBone, incomingTransform, part);
                }
            }
        }

        /// <summary>
        /// Lowers the count of each non-base bone named in the renderer's bones array; null slots
        /// and base bones are skipped. It must run before RemoveUnusedBones for that pass to see
        /// the new counts.
        /// </summary>
        private void RemoveBones(SkinnedMeshRenderer smr)
        {
            foreach (var bone in smr.bones)
            {
                if(bone == null)
                    continue;
                if (BoneLookup.TryGetValue(bone.name, out BoneReference checkedBone))
                {
                    if(checkedBone.IsBaseBone)
                        continue;
                    checkedBone.UseCount--;
                }
            }
        }

        /// <summary>
        /// Keys are collected and removed afterwards because a Dictionary cannot be changed while
        /// it is enumerated.
        /// </summary>
        private void RemoveUnusedBones()
        {
            var emptyKeys = new List<string>();
            foreach (var (boneName, boneReference) in BoneLookup)
            {
                // Non-base bones with a count of zero or less are destroyed with their GameObject
                // and dropped from FinalScript's socket lookup.
                if (boneReference.IsBaseBone || boneReference.UseCount > 0)
                    continue;

                emptyKeys.Add(boneName);
                if (boneReference.BoneTransform) 
                    DestroyImmediate(boneReference.BoneTransform.gameObject);
                FinalScript.socketLookup.Remove(boneReference.BoneTransform);
            }

            // Destroying a bone also destroys its child bones, so a second pass collects entries
            // whose transform Unity now reports as destroyed. A key listed twice is harmless
            // because Remove just returns false.
            foreach (var (boneName, boneRef) in BoneLookup)
            {
                if (!boneRef.BoneTransform)
                    emptyKeys.Add(boneName);
            }

            foreach (string boneKey in emptyKeys)
            {
                BoneLookup.Remove(boneKey);
            }
        }

        /// <summary>
        /// Undoes ReplaceOutfit for one category: slot registration, UV layout, renderer lists,
        /// bone counts and extra blend shapes, then destroys the group. An empty or unknown
        /// category is ignored.
        /// </summary>
        public void RemoveOutfit(PartCategory category, bool resolve = true)
        {
            if (!equippedOutfits.TryGetValue(category, out var existing) || existing == null)
                return;

            var meshPart = existing.meshPart;
            if (meshPart && meshPart.PartReference.SMRReference != null)
            {
                bodyParts.Remove(meshPart.PartReference.BodyPart);
            }

            // Removing hair while a head is equipped returns the head mesh to the scalp-hair UV
            // layout.
            if (category == HairCategory)
            {
                if (equippedOutfits.TryGetValue(HeadCategory, out var head))
                {
                    SetUVs(head.meshPart.PartReference.SMRReference.sharedMesh, true);
                }
            }

            // Uses the same routing as ReplaceOutfit so each renderer leaves the list it was added
            // to.
            foreach (var child in meshPart.Parts)
            {
                var childSmr = child.MeshRenderer;
                if (category == HairCategory || category == BrowsCategory || category == FacialHairCategory)
                {
                    hairSMRs.Remove(childSmr);
                }
                else if (meshPart.PartReference.SMRReference != null)
                {
                    headSMRs.Remove(childSmr);
                }
                else
                {
                    clothesSMRs.Remove(childSmr);
                }

                BoneIndexLookup.Remove(childSmr);
                RemoveBones(childSmr);
            }

            // Runs once after every renderer's counts have been lowered, so bones still used by
            // other outfits survive.
            RemoveUnusedBones();

            if (!string.IsNullOrEmpty(existing.part.ExtraBlendShape.Name) && extraBlendShapes.TryGetValue(existing.part.ExtraBlendShape.Name, out HashSet<ExtraBlendShape> extraBlendList))
            {
                // The outfit's extra blend shape stays in the dictionary with a smaller set; the
                // next ApplyBlendshapes writes the new maximum, or 0.
                extraBlendList.Remove(existing.part.ExtraBlendShape);
            }

            if (existing.group != null)
                DestroyImmediate(existing.group);
            equippedOutfits.Remove(category);

            if (resolve)
                ResolveLayers();
        }


        /// <summary>
        /// Try to resolve conflict between multiple layers
        /// </summary>
        public void ResolveLayers()
        {
            // Every body part slot starts uncovered, so removing a covering outfit shows the body
            // part again on the next call.
            var coveringResult = new Dictionary<Parts, bool>();
            foreach (Parts part in Enum.GetValues(typeof(Parts)))
            {
                coveringResult[part] = false;
            }

            // Outfit layers are resolved first because an outfit whose first renderer was just
            // hidden is not allowed to cover body parts.
            ResolveOutfits();

            foreach (var outfit in equippedOutfits)
            {
                var eOutfit = outfit.Value;
                // Skipped when the outfit covers no parts or its first renderer is inactive; the
                // outfit must have at least one part.
                if (eOutfit == null || eOutfit.part == null || eOutfit.part.CoveringParts == 0 ||
                    eOutfit.meshPart.Parts[0].MeshRenderer.gameObject.activeSelf == false)
                    continue;
                foreach (Parts part in Enum.GetValues(typeof(Parts)))
                {
                    if(eOutfit.part.CoveringParts.HasFlag(part) && coveringResult.ContainsKey(part))
                        coveringResult[part] = true;
                }
            }
            
            foreach (var part in bodyParts)
            {
                var body = part.Value;
                if (body == null)
                    continue;

                // coveringResult holds every Parts value, so the indexer cannot miss for a
                // registered slot.
                body.SetActive(!coveringResult[part.Key]);
            }
        }

        /// <summary>
        /// PartType is used as flags. The first pass finds the highest layer for each flag among
        /// equipped parts, and the second hides any part with a lower layer than that maximum for
        /// any of its flags. For example, a Torso shirt on layer 1 under a Torso jacket on layer 2
        /// is hidden, while equal layers both stay visible. Parts typed NONE are never toggled.
        /// </summary>
        private void ResolveOutfits()
        {
            Dictionary<PartType, int> partsLayers = new Dictionary<PartType, int>();
            foreach (PartType partType in Enum.GetValues(typeof(PartType)))
            {
                partsLayers[partType] = -1;
            }

            foreach (var outfit in equippedOutfits)
            {
                var eOutfit = outfit.Value;
                if (eOutfit == null || eOutfit.meshPart == null)
                    continue;
                foreach (var part in eOutfit.meshPart.Parts)
                {
                    if(part.Type == PartType.NONE)
                        continue;
                    
                    var layer = part.Layer;
                    foreach (PartType pType in Enum.GetValues(typeof(PartType)))
                    {
                        if (part.Type.HasFlag(pType) && layer > partsLayers[pType])
                        {
                            partsLayers[pType] = layer;
                        }
                    }
                }
            }

            foreach (var outfit in equippedOutfits)
            {
                var eOutfit = outfit.Value;
                if (eOutfit == null || eOutfit.meshPart == null)
                    continue;
                foreach (var part in eOutfit.meshPart.Parts)
                {
                    if (part.Type == PartType.NONE)
                        continue;
                    
                    var layer = part.Layer;
                    var isActive = true;
                    foreach (PartType pType in Enum.GetValues(typeof(PartType)))
                    {
                        if (part.Type.HasFlag(pType) && layer < partsLayers[pType])
                        {
                            isActive = false;
                            break;
                        }
                    }

                    part.MeshRenderer.gameObject.SetActive(isActive);
                }
            }

            // Arm spread is recomputed after visibility changes; it needs both Animator and
            // FinalScript to be assigned.
            EvaluateArmsSpread();
        }

        #endregion
    }
}
