// Stand-in for the character kit's art (PolyActors' Resources folder, which does not ship): blank placeholder assets.
using System;
using System.Collections.Generic;
using System.Reflection;
using Beldato.PolyActors;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>
    /// Blank placeholders for what the kit's code loads, laid out as its Resources folder is:
    /// "References" (CharacterReferences with the Base_Human prefab and the default body),
    /// "Categories/..." (part categories Head, Hair, Torso and the item category Right Hand) and
    /// "Materials/..." (one skin, one hair and two clothes colours). Meshes are one triangle each,
    /// materials carry no texture. Prefabs and models sit under an inactive holder kept across
    /// scene loads, as prefab assets are, so only their copies wake. The ids stand for the ids an
    /// asset carries in its serialized data, so a saved look loads the same parts in every run.
    /// </summary>
    public static class PolyActorsArt
    {
        static GameObject s_Holder;
        static ulong s_NextId;

        /// <summary>Puts every placeholder at its Resources path (once).</summary>
        public static void Install()
        {
            if (s_Holder != null) return;
            s_Holder = new GameObject("PolyActors_Art") { hideFlags = HideFlags.HideAndDontSave };
            s_Holder.SetActive(false);
            s_NextId = 7001;

            CharacterMaterial skin = Colour("Skin", new Color(0.87f, 0.72f, 0.6f));
            CharacterMaterial hairBrown = Colour("HairBrown", new Color(0.35f, 0.22f, 0.12f));
            CharacterMaterial clothesRed = Colour("ClothesRed", new Color(0.7f, 0.15f, 0.15f));
            CharacterMaterial clothesBlue = Colour("ClothesBlue", new Color(0.15f, 0.25f, 0.7f));

            PartCategory head = Category("Head",
                Part("Head A", Piece("HeadA", MaterialType.Skin, PartType.Head | PartType.Face, 0, Parts.Head, 1.45f, 1.7f), 0));
            PartCategory hair = Category("Hair",
                Part("Hair A", Piece("HairA", MaterialType.Hair, PartType.Hair, 0, null, 1.6f, 1.75f), 0),
                Part("Hair B", Piece("HairB", MaterialType.Hair, PartType.Hair, 0, null, 1.5f, 1.8f), 0));
            PartCategory torso = Category("Torso",
                Part("Shirt", Piece("Shirt", MaterialType.Clothes, PartType.Chest | PartType.Belly, 1, null, 0.9f, 1.45f), Parts.Torso_Chest | Parts.Torso_Midriff));

            EquippableItem sword = Asset<EquippableItem>("Sword", i =>
            {
                i.ItemName = "Sword";
                i.TargetSocket = "Socket_Hand_R";
                i.GripType = Grip.Right;
                i.GripSize = 2;
                i.CustomOffsets = new List<ItemShapeOffset>();
                i.Prefab = Template("Sword");
            });
            ItemCategory rightHand = Asset<ItemCategory>("Right Hand", c =>
            {
                c.CategoryName = "Right Hand";
                c.Items = new List<EquippableItem> { sword };
            });

            ModularPart body = Part("Default Body", Body(), 0);
            var refs = Asset<CharacterReferences>("References", r =>
            {
                r.BaseMaterials = new List<CharacterMaterial> { skin };
                r.HairMaterials = new List<CharacterMaterial> { hairBrown };
                r.ClothesMaterials = new List<CharacterMaterial> { clothesRed, clothesBlue };
                r.Bodies = new List<ModularPart> { body };
                r.BodyAnimationStates = new List<string>();
                r.FaceAnimationStates = new List<string>();
                r.BasePrefab = BaseHuman(body, head, hair, clothesRed.Material, skin.Material, hairBrown.Material);
            });

            Resources.Add("References", refs);
            foreach (PartCategory c in new[] { head, hair, torso }) Resources.Add("Categories/" + c.CategoryName, c);
            Resources.Add("Categories/" + rightHand.CategoryName, rightHand);
            foreach (CharacterMaterial m in new[] { skin, hairBrown, clothesRed, clothesBlue }) Resources.Add("Materials/" + m.name, m);
        }

        /// <summary>As an asset file loads: the object, then its serialized data (name, id, fields), then OnEnable.</summary>
        static T Asset<T>(string name, Action<T> data) where T : ScriptableObject
        {
            var a = (T)Activator.CreateInstance(typeof(T), true);
            a.name = name;
            if (a is SavableObject)
                typeof(SavableObject).GetField("saveID", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(a, s_NextId++);
            data(a);
            typeof(T).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(a, null);
            return a;
        }

        static CharacterMaterial Colour(string name, Color ui)
        {
            return Asset<CharacterMaterial>(name, m =>
            {
                m.Material = new Material(Shader.Find("Blank")) { name = name };
                m.UIColor = ui;
            });
        }

        static PartCategory Category(string name, params ModularPart[] parts)
        {
            return Asset<PartCategory>(name, c =>
            {
                c.CategoryName = name;
                c.Parts = new List<ModularPart>(parts);
                c.DefaultPart = parts[0];
            });
        }

        static ModularPart Part(string name, GameObject model, Parts covering)
        {
            return Asset<ModularPart>(name, p =>
            {
                p.PartName = name;
                p.Model = model;
                p.CoveringParts = covering;
                p.OverrideSocketNames = "";
                p.ExtraBlendShape = new ExtraBlendShape { Name = "" };
            });
        }

        static GameObject Template(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_Holder.transform, false);
            return go;
        }

        /// <summary>Root, Hips, Spine, Head and Hand_R under the parent.</summary>
        static Dictionary<string, Transform> Armature(Transform parent)
        {
            var bones = new Dictionary<string, Transform>();
            Transform root = new GameObject("Root").transform;
            root.SetParent(parent, false);
            bones["Root"] = root;
            Transform hips = Bone(root, "Hips", 0.9f, bones);
            Transform spine = Bone(hips, "Spine", 0.3f, bones);
            Bone(spine, "Head", 0.35f, bones);
            Bone(spine, "Hand_R", 0.2f, bones);
            return bones;
        }

        static Transform Bone(Transform parent, string name, float up, Dictionary<string, Transform> bones)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, up, 0f);
            bones[name] = t;
            return t;
        }

        /// <summary>A skinned renderer of one blank triangle from height y0 to y1, weighted to the first bone.</summary>
        static SkinnedMeshRenderer Skinned(GameObject go, Dictionary<string, Transform> bones, float y0, float y1, params string[] used)
        {
            var mesh = new Mesh { name = go.name };
            mesh.vertices = new[] { new Vector3(-0.1f, y0, 0f), new Vector3(0f, y1, 0f), new Vector3(0.1f, y0, 0f) };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.boneWeights = new[] { new BoneWeight { weight0 = 1f }, new BoneWeight { weight0 = 1f }, new BoneWeight { weight0 = 1f } };
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.rootBone = bones["Root"];
            smr.bones = Array.ConvertAll(used, b => bones[b]);
            return smr;
        }

        /// <summary>The default body: torso, midriff and feet, each filling a body slot with its own renderer.</summary>
        static GameObject Body()
        {
            GameObject body = Template("Body_Default");
            var bones = Armature(body.transform);
            BodyPiece(body, bones, "Body_Torso", Parts.Torso_Chest, PartType.Chest, 1.1f, 1.45f);
            BodyPiece(body, bones, "Body_Midriff", Parts.Torso_Midriff, PartType.Belly, 0.9f, 1.1f);
            BodyPiece(body, bones, "Body_Feet", Parts.Foot_L, PartType.Foot_Left, 0f, 0.9f);
            return body;
        }

        static void BodyPiece(GameObject body, Dictionary<string, Transform> bones, string name, Parts slot, PartType type, float y0, float y1)
        {
            var go = new GameObject(name);
            go.transform.SetParent(body.transform, false);
            SkinnedMeshRenderer smr = Skinned(go, bones, y0, y1, "Hips", "Spine");
            var mp = go.AddComponent<MeshPart>();
            mp.Type = MaterialType.Skin;
            mp.Parts = new List<ModelPart> { new ModelPart { Type = type, Layer = 0, MeshRenderer = smr } };
            mp.PartReference = new ModularCharacter.PartReference { SMRReference = smr, BodyPart = slot };
        }

        /// <summary>An outfit model: MeshPart on its root, one skinned piece and its own copy of the bones.</summary>
        static GameObject Piece(string name, MaterialType type, PartType covers, int layer, Parts? bodySlot, float y0, float y1)
        {
            GameObject model = Template(name);
            var bones = Armature(model.transform);
            var meshGo = new GameObject(name + "_Mesh");
            meshGo.transform.SetParent(model.transform, false);
            SkinnedMeshRenderer smr = Skinned(meshGo, bones, y0, y1, "Hips", "Spine", "Head");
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

        /// <summary>
        /// The Base_Human prefab: a Final child with the animator, rig and the baked renderer (slots
        /// clothes, skin, hair), an Outfits holder, and an items rig that mirrors the bones with one
        /// socket under the right hand.
        /// </summary>
        static GameObject BaseHuman(ModularPart body, PartCategory head, PartCategory hair, Material clothes, Material skin, Material hairMat)
        {
            GameObject root = Template("Base_Human_Prefab");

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
            finalSmr.sharedMaterials = new[] { clothes, skin, hairMat };
            finalMesh.SetActive(false);
            finalScript.SMR = finalSmr;
            finalScript.FinalAnimator = animator;

            var outfits = new GameObject("Outfits");
            outfits.transform.SetParent(root.transform, false);

            var itemsRig = new GameObject("ItemsRig");
            itemsRig.transform.SetParent(root.transform, false);
            var itemBones = Armature(itemsRig.transform);
            new GameObject("Socket_Hand_R").transform.SetParent(itemBones["Hand_R"], false);
            itemsRig.SetActive(false);

            var mc = root.AddComponent<ModularCharacter>();
            mc.Outfits = outfits.transform;
            mc.FinalCharacter = final;
            mc.FinalScript = finalScript;
            mc.Rig = rig.transform;
            mc.RootBone = bones["Root"];
            mc.FinalSMR = finalSmr;
            mc.Animator = animator;
            mc.DefaultBody = body;
            // The prefab's serialized private references.
            Set(mc, "ItemsRig", itemsRig);
            Set(mc, "HeadCategory", head);
            Set(mc, "HairCategory", hair);
            return root;
        }

        static void Set(ModularCharacter mc, string field, object value)
        {
            typeof(ModularCharacter).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mc, value);
        }
    }
}
