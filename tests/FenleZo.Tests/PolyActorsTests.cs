using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Beldato.PolyActors;
using UnityEngine;
using Xunit;

namespace FenleZo.Tests
{
    // The kit works on live GameObjects (one global scene), so its tests run alone.
    [CollectionDefinition("PolyActors", DisableParallelization = true)]
    public sealed class PolyActorsCollection { }

    /// <summary>
    /// Blank stand-ins for the kit's art, built the way the prefabs and assets are laid out:
    /// a Base_Human prefab (rig, final renderer with clothes/skin/hair slots, items rig),
    /// a default body of two pieces, and outfit parts that each bring their own bones.
    /// Templates sit under an inactive holder, as prefab assets do, so only copies wake.
    /// </summary>
    sealed class PolyKit : IDisposable
    {
        public readonly GameObject Holder = new GameObject("PolyKit_Prefabs");
        public readonly GameObject BasePrefab;
        public readonly PartCategory Head, Hair, Torso, Underwear;
        public readonly ItemCategory RightHand;
        public readonly ModularPart Body, HeadA, HairA, HairB, Shirt, Undershirt;
        public readonly EquippableItem Sword;
        public readonly CharacterMaterial Skin, HairBrown, ClothesRed, ClothesBlue;
        public readonly Material BlankClothes, BlankSkin, BlankHair;
        readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        ulong nextId = 1000;

        static readonly string[] Bones = { "Root", "Hips", "Spine", "Head", "Hand_R" };

        public PolyKit()
        {
            Holder.SetActive(false);
            BlankClothes = new Material(Shader.Find("Blank")) { name = "BlankClothes" };
            BlankSkin = new Material(Shader.Find("Blank")) { name = "BlankSkin" };
            BlankHair = new Material(Shader.Find("Blank")) { name = "BlankHair" };

            Skin = Mat("Skin");
            HairBrown = Mat("HairBrown");
            ClothesRed = Mat("ClothesRed");
            ClothesBlue = Mat("ClothesBlue");

            Head = Category("Head");
            Hair = Category("Hair");
            Torso = Category("Torso");
            Underwear = Category("Underwear Top");

            Body = Part("Default Body", BodyModel(), 0);
            HeadA = Part("Head A", PieceModel("HeadA", MaterialType.Skin, PartType.Head | PartType.Face, 0, Parts.Head), 0);
            HairA = Part("Hair A", PieceModel("HairA", MaterialType.Hair, PartType.Hair, 0, null), 0);
            HairB = Part("Hair B", PieceModel("HairB", MaterialType.Hair, PartType.Hair, 0, null), 0);
            Shirt = Part("Shirt", PieceModel("Shirt", MaterialType.Clothes, PartType.Chest | PartType.Belly, 1, null), Parts.Torso_Chest | Parts.Torso_Midriff);
            Undershirt = Part("Undershirt", PieceModel("Undershirt", MaterialType.Clothes, PartType.Chest, 0, null), 0);
            Head.Parts.Add(HeadA);
            Hair.Parts.AddRange(new[] { HairA, HairB });
            Torso.Parts.Add(Shirt);
            Underwear.Parts.Add(Undershirt);

            RightHand = Asset<ItemCategory>();
            RightHand.CategoryName = "Right Hand";
            RightHand.Items = new List<EquippableItem>();
            Sword = Asset<EquippableItem>();
            Sword.ItemName = "Sword";
            Sword.TargetSocket = "Socket_Hand_R";
            Sword.GripType = Grip.Right;
            Sword.GripSize = 2;
            Sword.CustomOffsets = new List<ItemShapeOffset>();
            Sword.Prefab = new GameObject("Sword");
            Sword.Prefab.transform.SetParent(Holder.transform, false);
            RightHand.Items.Add(Sword);

            BasePrefab = BuildBase();
        }

        T Asset<T>() where T : ScriptableObject
        {
            var a = ScriptableObject.CreateInstance<T>();
            // The id an asset carries in its serialized data.
            if (a is SavableObject)
                typeof(SavableObject).GetField("saveID", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(a, nextId++);
            assets.Add(a);
            return a;
        }

        CharacterMaterial Mat(string n)
        {
            var m = Asset<CharacterMaterial>();
            m.name = n;
            m.Material = new Material(Shader.Find("Blank")) { name = n };
            return m;
        }

        PartCategory Category(string n)
        {
            var c = Asset<PartCategory>();
            c.CategoryName = n;
            c.Parts = new List<ModularPart>();
            return c;
        }

        ModularPart Part(string n, GameObject model, Parts covering)
        {
            var p = Asset<ModularPart>();
            p.PartName = n;
            p.Model = model;
            p.CoveringParts = covering;
            p.OverrideSocketNames = "";
            p.ExtraBlendShape = new ExtraBlendShape { Name = "" };
            return p;
        }

        Dictionary<string, Transform> Armature(Transform parent)
        {
            var bones = new Dictionary<string, Transform>();
            Transform root = new GameObject("Root").transform;
            root.SetParent(parent, false);
            bones["Root"] = root;
            Transform hips = Child(root, "Hips", bones);
            Transform spine = Child(hips, "Spine", bones);
            Child(spine, "Head", bones);
            Child(spine, "Hand_R", bones);
            return bones;
        }

        static Transform Child(Transform parent, string n, Dictionary<string, Transform> bones)
        {
            Transform t = new GameObject(n).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, 0.3f, 0f);
            bones[n] = t;
            return t;
        }

        static Mesh Triangle(string n)
        {
            var m = new Mesh { name = n };
            m.vertices = new[] { Vector3.zero, Vector3.up, Vector3.right };
            m.triangles = new[] { 0, 1, 2 };
            m.boneWeights = new[] { new BoneWeight { weight0 = 1f }, new BoneWeight { weight0 = 1f }, new BoneWeight { weight0 = 1f } };
            return m;
        }

        static SkinnedMeshRenderer Skinned(GameObject go, Dictionary<string, Transform> bones, params string[] used)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Triangle(go.name);
            smr.rootBone = bones["Root"];
            smr.bones = Array.ConvertAll(used, b => bones[b]);
            return smr;
        }

        /// <summary>A body of two pieces, each filling a body slot with its own renderer.</summary>
        GameObject BodyModel()
        {
            var body = new GameObject("Body_Default");
            body.transform.SetParent(Holder.transform, false);
            var bones = Armature(body.transform);
            BodyPiece(body, bones, "Body_Torso", Parts.Torso_Chest, PartType.Chest, "Hips", "Spine");
            BodyPiece(body, bones, "Body_Midriff", Parts.Torso_Midriff, PartType.Belly, "Hips");
            BodyPiece(body, bones, "Body_Feet", Parts.Foot_L, PartType.Foot_Left, "Hips");
            return body;
        }

        static void BodyPiece(GameObject body, Dictionary<string, Transform> bones, string n, Parts slot, PartType type, params string[] used)
        {
            var go = new GameObject(n);
            go.transform.SetParent(body.transform, false);
            var smr = Skinned(go, bones, used);
            var mp = go.AddComponent<MeshPart>();
            mp.Type = MaterialType.Skin;
            mp.Parts = new List<ModelPart> { new ModelPart { Type = type, Layer = 0, MeshRenderer = smr } };
            mp.PartReference = new ModularCharacter.PartReference { SMRReference = smr, BodyPart = slot };
        }

        /// <summary>An outfit model: MeshPart on its root, one skinned piece and its own copy of the bones.</summary>
        GameObject PieceModel(string n, MaterialType type, PartType covers, int layer, Parts? bodySlot)
        {
            var model = new GameObject(n);
            model.transform.SetParent(Holder.transform, false);
            var bones = Armature(model.transform);
            var meshGo = new GameObject(n + "_Mesh");
            meshGo.transform.SetParent(model.transform, false);
            var smr = Skinned(meshGo, bones, "Hips", "Spine", "Head");
            var mp = model.AddComponent<MeshPart>();
            mp.Type = type;
            mp.Parts = new List<ModelPart> { new ModelPart { Type = covers, Layer = layer, MeshRenderer = smr } };
            mp.PartReference = new ModularCharacter.PartReference();
            if (bodySlot.HasValue)
            {
                mp.PartReference.SMRReference = smr;
                mp.PartReference.BodyPart = bodySlot.Value;
            }
            return model;
        }

        GameObject BuildBase()
        {
            var root = new GameObject("Base_Human_Prefab");
            root.transform.SetParent(Holder.transform, false);

            var final = new GameObject("Final");
            final.transform.SetParent(root.transform, false);
            var animator = final.AddComponent<Animator>();
            var finalScript = final.AddComponent<FinalizedModularCharacter>();
            var rig = new GameObject("Rig");
            rig.transform.SetParent(final.transform, false);
            var bones = Armature(rig.transform);
            var finalMesh = new GameObject("FinalMesh");
            finalMesh.transform.SetParent(final.transform, false);
            var finalSmr = finalMesh.AddComponent<SkinnedMeshRenderer>();
            finalSmr.sharedMaterials = new[] { BlankClothes, BlankSkin, BlankHair };
            finalMesh.SetActive(false);
            finalScript.SMR = finalSmr;
            finalScript.FinalAnimator = animator;

            var outfits = new GameObject("Outfits");
            outfits.transform.SetParent(root.transform, false);

            // The items rig mirrors the bones and adds one socket under the right hand.
            var itemsRig = new GameObject("ItemsRig");
            itemsRig.transform.SetParent(root.transform, false);
            var itemBones = Armature(itemsRig.transform);
            var socket = new GameObject("Socket_Hand_R");
            socket.transform.SetParent(itemBones["Hand_R"], false);
            itemsRig.SetActive(false);

            var mc = root.AddComponent<ModularCharacter>();
            mc.Outfits = outfits.transform;
            mc.FinalCharacter = final;
            mc.FinalScript = finalScript;
            mc.Rig = rig.transform;
            mc.RootBone = bones["Root"];
            mc.FinalSMR = finalSmr;
            mc.Animator = animator;
            mc.DefaultBody = Body;
            // Serialized private references of the prefab.
            Set(mc, "ItemsRig", itemsRig);
            Set(mc, "HeadCategory", Head);
            Set(mc, "HairCategory", Hair);
            return root;
        }

        static void Set(ModularCharacter mc, string field, object value)
        {
            typeof(ModularCharacter).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mc, value);
        }

        /// <summary>A live character from the prefab: Awake builds the bone lookup and puts on the default body.</summary>
        public ModularCharacter Spawn()
        {
            var go = UnityEngine.Object.Instantiate(BasePrefab);
            go.name = "Base_Human";
            return go.GetComponent<ModularCharacter>();
        }

        public static SkinnedMeshRenderer Renderer(ModularCharacter mc, string meshName)
        {
            foreach (var smr in mc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == meshName) return smr;
            return null;
        }

        public void Dispose()
        {
            foreach (var mc in UnityEngine.Object.FindObjectsByType<ModularCharacter>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (mc.transform.root != Holder.transform)
                    UnityEngine.Object.DestroyImmediate(mc.transform.root.gameObject);
            UnityEngine.Object.DestroyImmediate(Holder);
        }
    }

    [Collection("PolyActors")]
    public class PolyActorsTests : IDisposable
    {
        readonly PolyKit kit = new PolyKit();
        readonly string dir = Path.Combine(Path.GetTempPath(), "fz-poly-" + Guid.NewGuid().ToString("N"));

        public PolyActorsTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            kit.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void Character_BuiltFromChosenParts_HasThosePartsActive()
        {
            var mc = kit.Spawn();
            mc.ReplaceOutfit(kit.Head, kit.HeadA);
            mc.ReplaceOutfit(kit.Hair, kit.HairA);
            mc.ReplaceOutfit(kit.Hair, kit.HairB);   // a second pick replaces the first
            mc.ReplaceOutfit(kit.Torso, kit.Shirt);

            Assert.True(mc.IsOutfitEquipped(kit.Head, kit.HeadA));
            Assert.True(mc.IsOutfitEquipped(kit.Hair, kit.HairB));
            Assert.False(mc.IsOutfitEquipped(kit.Hair, kit.HairA));
            Assert.True(mc.IsOutfitEquipped(kit.Torso, kit.Shirt));

            // The chosen pieces are live copies under the character, and active.
            var shirt = PolyKit.Renderer(mc, "Shirt_Mesh");
            var hair = PolyKit.Renderer(mc, "HairB_Mesh");
            var head = PolyKit.Renderer(mc, "HeadA_Mesh");
            Assert.NotNull(shirt);
            Assert.NotNull(hair);
            Assert.NotNull(head);
            Assert.True(shirt.gameObject.activeSelf);
            Assert.True(hair.gameObject.activeSelf);
            Assert.True(head.gameObject.activeSelf);
            Assert.Null(PolyKit.Renderer(mc, "HairA_Mesh"));
            // The pieces are skinned to the character's own bones, not to the model's copies.
            Assert.Same(mc.RootBone, shirt.rootBone);
            Assert.All(shirt.bones, b => Assert.Same(mc.BoneLookup[b.name].BoneTransform, b));

            // The shirt covers chest and midriff, so those body pieces hide; the feet stay.
            Assert.False(PolyKit.Renderer(mc, "Body_Torso").gameObject.activeSelf);
            Assert.False(PolyKit.Renderer(mc, "Body_Midriff").gameObject.activeSelf);
            Assert.True(PolyKit.Renderer(mc, "Body_Feet").gameObject.activeSelf);

            mc.RemoveOutfit(kit.Torso);
            Assert.False(mc.IsOutfitEquipped(kit.Torso, kit.Shirt));
            Assert.Null(PolyKit.Renderer(mc, "Shirt_Mesh"));
            Assert.True(PolyKit.Renderer(mc, "Body_Torso").gameObject.activeSelf);
        }

        [Fact]
        public void Outfits_OnAHigherLayer_HideLowerLayersOfTheSameSlot()
        {
            var mc = kit.Spawn();
            mc.ReplaceOutfit(kit.Underwear, kit.Undershirt);
            Assert.True(PolyKit.Renderer(mc, "Undershirt_Mesh").gameObject.activeSelf);

            mc.ReplaceOutfit(kit.Torso, kit.Shirt);   // layer 1 over the undershirt's layer 0 on Chest
            Assert.False(PolyKit.Renderer(mc, "Undershirt_Mesh").gameObject.activeSelf);
            Assert.True(PolyKit.Renderer(mc, "Shirt_Mesh").gameObject.activeSelf);

            mc.RemoveOutfit(kit.Torso);
            Assert.True(PolyKit.Renderer(mc, "Undershirt_Mesh").gameObject.activeSelf);
        }

        [Fact]
        public void ChangingAColour_ReachesItsMaterial()
        {
            var mc = kit.Spawn();
            mc.ReplaceOutfit(kit.Hair, kit.HairA);
            mc.ReplaceOutfit(kit.Torso, kit.Shirt);

            mc.SetClothesMaterial(kit.ClothesRed);
            mc.SetHairMaterial(kit.HairBrown);
            mc.SetBaseMaterial(kit.Skin);

            Assert.Same(kit.ClothesRed.Material, PolyKit.Renderer(mc, "Shirt_Mesh").sharedMaterial);
            Assert.Same(kit.HairBrown.Material, PolyKit.Renderer(mc, "HairA_Mesh").sharedMaterial);
            Assert.Same(kit.Skin.Material, PolyKit.Renderer(mc, "Body_Feet").sharedMaterial);
            // The baked renderer's slots follow: 0 clothes, 1 skin, 2 hair.
            var slots = mc.FinalSMR.sharedMaterials;
            Assert.Same(kit.ClothesRed.Material, slots[0]);
            Assert.Same(kit.Skin.Material, slots[1]);
            Assert.Same(kit.HairBrown.Material, slots[2]);

            // A piece put on later wears the colour already chosen for its kind.
            mc.ReplaceOutfit(kit.Underwear, kit.Undershirt);
            Assert.Same(kit.ClothesRed.Material, PolyKit.Renderer(mc, "Undershirt_Mesh").sharedMaterial);
            mc.SetClothesMaterial(kit.ClothesBlue);
            Assert.Same(kit.ClothesBlue.Material, PolyKit.Renderer(mc, "Undershirt_Mesh").sharedMaterial);
            Assert.Same(kit.ClothesBlue.Material, PolyKit.Renderer(mc, "Shirt_Mesh").sharedMaterial);
        }

        [Fact]
        public void SaveSystem_SavesACharacter_AndLoadsTheSameChoicesBack()
        {
            var mc = kit.Spawn();
            mc.ReplaceOutfit(kit.Hair, kit.HairB);
            mc.ReplaceOutfit(kit.Torso, kit.Shirt);
            mc.EquipItem(kit.RightHand, kit.Sword);
            mc.SetClothesMaterial(kit.ClothesBlue);
            mc.SetHairMaterial(kit.HairBrown);
            mc.SetBaseMaterial(kit.Skin);
            mc.ApplyBlendshapes(0.5f, -0.25f, 0.75f);

            var save = new GameObject("Save").AddComponent<SaveSystem>();
            string path = Path.Combine(dir, "Character.polyactor");
            save.SaveCharacter(mc.GetCharacterData(), path);
            CharacterData loaded = save.LoadCharacter(path);

            Assert.NotNull(loaded);
            Assert.Equal(0.5f, loaded.Gender);
            Assert.Equal(-0.25f, loaded.Weight);
            Assert.Equal(0.75f, loaded.Shape);
            Assert.Equal(kit.Body.SaveID, loaded.Body);
            Assert.Equal(kit.ClothesBlue.SaveID, loaded.ClothesMaterial);
            Assert.Equal(kit.HairBrown.SaveID, loaded.HairMaterial);
            Assert.Equal(kit.Skin.SaveID, loaded.BaseMaterial);
            var parts = new Dictionary<ulong, ulong>();
            foreach (var d in loaded.CharacterParts) parts.Add(d.Category, d.Item);
            Assert.Equal(2, parts.Count);
            Assert.Equal(kit.HairB.SaveID, parts[kit.Hair.SaveID]);
            Assert.Equal(kit.Shirt.SaveID, parts[kit.Torso.SaveID]);
            var item = Assert.Single(loaded.CharacterItems);
            Assert.Equal(kit.RightHand.SaveID, item.Category);
            Assert.Equal(kit.Sword.SaveID, item.Item);

            UnityEngine.Object.DestroyImmediate(save.gameObject);
        }

        [Fact]
        public void SaveSystem_LoadingAMissingFile_GivesNull()
        {
            var save = new GameObject("Save").AddComponent<SaveSystem>();
            Assert.Null(save.LoadCharacter(Path.Combine(dir, "none.polyactor")));
            UnityEngine.Object.DestroyImmediate(save.gameObject);
        }

        [Fact]
        public void EquippedItem_SitsInItsSocket_AndSetsTheGrip_UntilTakenOff()
        {
            var mc = kit.Spawn();
            mc.EquipItem(kit.RightHand, kit.Sword);

            Assert.True(mc.IsItemEquipped(kit.RightHand, kit.Sword));
            Transform socket = mc.ItemSocketLookup["Socket_Hand_R"];
            Assert.Same(mc.BoneLookup["Hand_R"].BoneTransform, socket.parent);
            Assert.Equal(1, socket.childCount);
            Assert.Equal(2, mc.Animator.GetInteger("RightGrip"));

            mc.EquipItem(kit.RightHand, null);
            Assert.False(mc.IsItemEquipped(kit.RightHand, kit.Sword));
            Assert.Equal(0, socket.childCount);
            Assert.Equal(-1, mc.Animator.GetInteger("RightGrip"));
        }
    }
}
