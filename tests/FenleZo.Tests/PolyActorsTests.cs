/*
 * Tests for the PolyActors character kit, run on live GameObjects against the placeholder art that
 * Art's static constructor installs. PolyActorsTests spawns characters from the kit's base prefab
 * and checks the results of equipping parts, colours and items, a save-and-load round trip, and
 * the catalog lookups. LookEditorTests boots the menu offline, drives the character editor through
 * to world creation, and bakes a character from the look the menu hands over. Each PolyActorsTests
 * instance owns a temp folder and a list of spawned objects, and Dispose clears both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Beldato.PolyActors;
using FenleZo.Net;
using FenleZo.Render;
using FenleZo.UI.Menus;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    // The kit works on live GameObjects (one global scene), so its tests run alone.
    [CollectionDefinition("PolyActors", DisableParallelization = true)]
    public sealed class PolyActorsCollection { }

    /// <summary>
    /// The kit's art as the player ships it (UnityPlayer's blank placeholders), found where the
    /// kit's code loads it from: Resources "References", "Categories/..." and "Materials/...".
    /// </summary>
    static class Art
    {
        /// <summary>
        /// The static constructor runs before the first use of any Art member, so every lookup
        /// below already sees the installed art.
        /// </summary>
        static Art() { PolyActorsArt.Install(); }

        public static CharacterReferences References => Resources.Load<CharacterReferences>("References");
        public static PartCategory Category(string name) => Resources.Load<PartCategory>("Categories/" + name);
        public static ItemCategory Items(string name) => Resources.Load<ItemCategory>("Categories/" + name);
        /// <summary>
        /// List.Find gives null when no part in the category has that name, so a renamed part shows
        /// up later as a null field rather than an error here.
        /// </summary>
        public static ModularPart Part(string category, string name) => Category(category).Parts.Find(p => p.PartName == name);
        public static CharacterMaterial Colour(string name) => Resources.Load<CharacterMaterial>("Materials/" + name);

        public static SkinnedMeshRenderer Renderer(ModularCharacter mc, string meshName)
        {
            // Inactive children are included, because the tests check that hidden body pieces such
            // as Body_Torso still exist but are switched off.
            foreach (var smr in mc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == meshName) return smr;
            return null;
        }
    }

    [Collection("PolyActors")]
    public class PolyActorsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives every test its own folder
        /// and save files never collide.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fz-poly-" + Guid.NewGuid().ToString("N"));
        readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// These field initialisers use Art, which triggers its static constructor before any test
        /// body runs.
        /// </summary>
        readonly PartCategory head = Art.Category("Head"), hair = Art.Category("Hair"), torso = Art.Category("Torso");
        readonly ModularPart headA = Art.Part("Head", "Head A"), hairA = Art.Part("Hair", "Hair A"), hairB = Art.Part("Hair", "Hair B"), shirt = Art.Part("Torso", "Shirt");
        readonly ItemCategory rightHand = Art.Items("Right Hand");
        readonly CharacterMaterial skin = Art.Colour("Skin"), hairBrown = Art.Colour("HairBrown"), clothesRed = Art.Colour("ClothesRed"), clothesBlue = Art.Colour("ClothesBlue");

        public PolyActorsTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            // DestroyImmediate removes the objects at once instead of at the end of a frame, so
            // the next test in the shared scene never finds them.
            foreach (GameObject go in spawned) UnityEngine.Object.DestroyImmediate(go);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>A live character from the prefab: Awake builds the bone lookup and puts on the default body.</summary>
        ModularCharacter Spawn()
        {
            // Instantiate names the copy with a "(Clone)" suffix, and the next line gives it back
            // the plain name.
            var go = UnityEngine.Object.Instantiate(Art.References.BasePrefab);
            go.name = "Base_Human";
            spawned.Add(go);
            return go.GetComponent<ModularCharacter>();
        }

        [Fact]
        public void Character_BuiltFromChosenParts_HasThosePartsActive()
        {
            var mc = Spawn();
            mc.ReplaceOutfit(head, headA);
            mc.ReplaceOutfit(hair, hairA);
            mc.ReplaceOutfit(hair, hairB);   // a second pick replaces the first
            mc.ReplaceOutfit(torso, shirt);

            Assert.True(mc.IsOutfitEquipped(head, headA));
            Assert.True(mc.IsOutfitEquipped(hair, hairB));
            Assert.False(mc.IsOutfitEquipped(hair, hairA));
            Assert.True(mc.IsOutfitEquipped(torso, shirt));

            // The chosen pieces are live copies under the character, and active.
            var shirtR = Art.Renderer(mc, "Shirt_Mesh");
            var hairR = Art.Renderer(mc, "HairB_Mesh");
            var headR = Art.Renderer(mc, "HeadA_Mesh");
            Assert.NotNull(shirtR);
            Assert.NotNull(hairR);
            Assert.NotNull(headR);
            Assert.True(shirtR.gameObject.activeSelf);
            Assert.True(hairR.gameObject.activeSelf);
            Assert.True(headR.gameObject.activeSelf);
            // Renderer also searches inactive children, so null here means the first hair copy was
            // removed, not merely hidden.
            Assert.Null(Art.Renderer(mc, "HairA_Mesh"));
            // The pieces are skinned to the character's own bones, not to the model's copies.
            Assert.Same(mc.RootBone, shirtR.rootBone);
            // Every bone the shirt is skinned to must be the exact transform that BoneLookup holds
            // under that bone's name.
            Assert.All(shirtR.bones, b => Assert.Same(mc.BoneLookup[b.name].BoneTransform, b));

            // The shirt covers chest and midriff, so those body pieces hide; the feet stay.
            Assert.False(Art.Renderer(mc, "Body_Torso").gameObject.activeSelf);
            Assert.False(Art.Renderer(mc, "Body_Midriff").gameObject.activeSelf);
            Assert.True(Art.Renderer(mc, "Body_Feet").gameObject.activeSelf);

            // Removing the torso part takes the shirt copy away and shows the chest piece it had
            // hidden.
            mc.RemoveOutfit(torso);
            Assert.False(mc.IsOutfitEquipped(torso, shirt));
            Assert.Null(Art.Renderer(mc, "Shirt_Mesh"));
            Assert.True(Art.Renderer(mc, "Body_Torso").gameObject.activeSelf);
        }

        [Fact]
        public void ChangingAColour_ReachesItsMaterial()
        {
            var mc = Spawn();
            mc.ReplaceOutfit(hair, hairA);

            mc.SetClothesMaterial(clothesRed);
            mc.SetHairMaterial(hairBrown);
            mc.SetBaseMaterial(skin);

            // Assert.Same checks identity, so the renderer must hold the chosen material asset
            // itself and not a copy of it.
            Assert.Same(hairBrown.Material, Art.Renderer(mc, "HairA_Mesh").sharedMaterial);
            Assert.Same(skin.Material, Art.Renderer(mc, "Body_Feet").sharedMaterial);
            // The baked renderer's slots follow: 0 clothes, 1 skin, 2 hair.
            var slots = mc.FinalSMR.sharedMaterials;
            Assert.Same(clothesRed.Material, slots[0]);
            Assert.Same(skin.Material, slots[1]);
            Assert.Same(hairBrown.Material, slots[2]);

            // A piece put on later wears the colour already chosen for its kind, and follows a change.
            mc.ReplaceOutfit(torso, shirt);
            Assert.Same(clothesRed.Material, Art.Renderer(mc, "Shirt_Mesh").sharedMaterial);
            mc.SetClothesMaterial(clothesBlue);
            Assert.Same(clothesBlue.Material, Art.Renderer(mc, "Shirt_Mesh").sharedMaterial);
        }

        [Fact]
        public void SaveSystem_SavesACharacter_AndLoadsTheSameChoicesBack()
        {
            var mc = Spawn();
            EquippableItem sword = rightHand.Items[0];
            mc.ReplaceOutfit(hair, hairB);
            mc.ReplaceOutfit(torso, shirt);
            mc.EquipItem(rightHand, sword);
            mc.SetClothesMaterial(clothesBlue);
            mc.SetHairMaterial(hairBrown);
            mc.SetBaseMaterial(skin);
            // The three values come back as Gender, Weight and Shape in that order; 0.5, -0.25 and
            // 0.75 are exact in binary, so the float comparisons can be exact.
            mc.ApplyBlendshapes(0.5f, -0.25f, 0.75f);

            var save = new GameObject("Save").AddComponent<SaveSystem>();
            string path = Path.Combine(dir, "Character.polyactor");
            save.SaveCharacter(mc.GetCharacterData(), path);
            CharacterData loaded = save.LoadCharacter(path);

            Assert.NotNull(loaded);
            Assert.Equal(0.5f, loaded.Gender);
            Assert.Equal(-0.25f, loaded.Weight);
            Assert.Equal(0.75f, loaded.Shape);
            // The test never picks a body, so the saved body is the default Bodies[0] that the
            // prefab's Awake puts on.
            Assert.Equal(Art.References.Bodies[0].SaveID, loaded.Body);
            Assert.Equal(clothesBlue.SaveID, loaded.ClothesMaterial);
            Assert.Equal(hairBrown.SaveID, loaded.HairMaterial);
            Assert.Equal(skin.SaveID, loaded.BaseMaterial);
            var parts = new Dictionary<ulong, ulong>();
            // Dictionary.Add throws on a repeated category, so this also checks that no category
            // was saved twice; only hair and torso were picked, hence a count of 2.
            foreach (var d in loaded.CharacterParts) parts.Add(d.Category, d.Item);
            Assert.Equal(2, parts.Count);
            Assert.Equal(hairB.SaveID, parts[hair.SaveID]);
            Assert.Equal(shirt.SaveID, parts[torso.SaveID]);
            var item = Assert.Single(loaded.CharacterItems);
            Assert.Equal(rightHand.SaveID, item.Category);
            Assert.Equal(sword.SaveID, item.Item);

            // The SaveSystem object is not in the spawned list, so the test destroys it here.
            UnityEngine.Object.DestroyImmediate(save.gameObject);
        }

        [Fact]
        public void SaveSystem_LoadingAMissingFile_GivesNull()
        {
            var save = new GameObject("Save").AddComponent<SaveSystem>();
            // The folder was created empty for this test, so nothing exists at this path.
            Assert.Null(save.LoadCharacter(Path.Combine(dir, "none.polyactor")));
            UnityEngine.Object.DestroyImmediate(save.gameObject);
        }

        [Fact]
        public void ACopiedColourKeepingItsId_IsSkipped_AndTheCatalogStillLoads()
        {
            // The registered copy carries the same SaveID as the skin asset, and the lookups below
            // must still hold the original assets.
            Resources.Add("Materials/Skin Copy", UnityEngine.Object.Instantiate(skin));
            try
            {
                CharacterManager.Init();
                Assert.Same(skin, CharacterManager.MaterialLookup[skin.SaveID]);
                Assert.Same(head, CharacterManager.PartCategoryLookup[head.SaveID]);
                Assert.Same(headA, CharacterManager.ModularPartLookup[headA.SaveID]);
                Assert.Same(rightHand, CharacterManager.ItemCategoryLookup[rightHand.SaveID]);
            }
            finally { Resources.Add("Materials/Skin Copy", null); CharacterManager.Init(); }
        }

        [Fact]
        public void EquippedItem_SitsInItsSocket_AndSetsTheGrip_UntilTakenOff()
        {
            var mc = Spawn();
            EquippableItem sword = rightHand.Items[0];
            mc.EquipItem(rightHand, sword);

            Assert.True(mc.IsItemEquipped(rightHand, sword));
            // The right-hand category's item goes into the socket named "Socket_Hand_R", which
            // hangs under the Hand_R bone.
            Transform socket = mc.ItemSocketLookup["Socket_Hand_R"];
            Assert.Same(mc.BoneLookup["Hand_R"].BoneTransform, socket.parent);
            Assert.Equal(1, socket.childCount);
            // Equipping sets the animator's RightGrip to 2 for this sword, and unequipping sets it
            // back to -1.
            Assert.Equal(2, mc.Animator.GetInteger("RightGrip"));

            // Passing null as the item takes off whatever the category holds.
            mc.EquipItem(rightHand, null);
            Assert.False(mc.IsItemEquipped(rightHand, sword));
            Assert.Equal(0, socket.childCount);
            Assert.Equal(-1, mc.Animator.GetInteger("RightGrip"));
        }
    }

    /// <summary>The look editor as a first world opens it from the menu, on the player's placeholder art.</summary>
    [Collection("Menus")]
    public class LookEditorTests : MenuTestBase
    {
        /// <summary>Offline, the menu up, and the look hook Render installs after the first scene loads (as the player calls it).</summary>
        static void BootWithTheEditor()
        {
            // The order matters: the art is installed and the service reset before the menu boots,
            // and the look hook goes in only after Boot.
            PolyActorsArt.Install();
            PolyActorService.Reset();
            NetMode.GoOffline();
            Boot();
            // Install is static, non-public and parameterless, so it is reached by reflection and
            // invoked with no target and no arguments; if the method cannot be found, GetMethod
            // returns null and the call throws.
            typeof(CharacterCreateWiring).GetMethod("Install", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        [Fact]
        public void FirstWorld_TheLookEditorOpens_AndTheChosenLookIsHandedToTheGame()
        {
            CharacterMaterial hairBrown = Art.Colour("HairBrown");
            BootWithTheEditor();

            Click("시작하기");
            Assert.Contains("캐릭터 생성", Tree());
            Click("Hair B");
            // The 머리색 row's swatch of that colour.
            VisualElement row = MenuRoot.I.ModalLayer.Query<Label>().ToList().Single(l => l.text == "머리색").parent;
            // The swatch is matched by comparing its background colour with the material's
            // UIColor, so exactly one swatch in the row must carry that colour.
            VisualElement swatch = row.Children().Single(c => c.style.backgroundColor.value == hairBrown.UIColor);
            Assert.True(UIElementsHost.Click(swatch));
            // Only one TextField in the modal layer may be shown at this point, or Single throws.
            TextField name = MenuRoot.I.ModalLayer.Query<TextField>().ToList().Single(UIElementsHost.IsShown);
            UIElementsHost.Type(name, "Tamsin", submit: true);   // Enter confirms
            // A frame is run so the submitted name is applied and the menu moves on to the
            // world-name step checked next.
            PlayerLoop.RunFrame();

            Assert.Contains("1/3 · 월드 이름", ColumnTexts());
            UIElementsHost.Type(Fields().Single(), "Tamsin", submit: true);
            PlayerLoop.RunFrame();
            Click("다음");
            Click("월드 생성");
            // Creating the world happens over frames, so the test waits until the handoff has a
            // pending world.
            RunFrames(() => MenuHandoff.Pending != null, "world handed over");

            // DeserializeOr falls back to null, so JSON that fails to parse makes ToData throw and
            // the test fail here.
            CharacterData look = NetJson.DeserializeOr<PolyActorLook>(MenuHandoff.Pending.LookJson, null).ToData();
            Assert.Equal(hairBrown.SaveID, look.HairMaterial);
            Assert.Contains(look.CharacterParts, p => p.Category == Art.Category("Hair").SaveID && p.Item == Art.Part("Hair", "Hair B").SaveID);
            // The game bakes its character from that look, the chosen hair colour in the hair slot.
            GameObject baked = PolyActorService.Create(look, null);
            Assert.NotNull(baked);
            // Slot 2 of the baked renderer is the hair slot, the same layout
            // ChangingAColour_ReachesItsMaterial checks.
            Assert.Same(hairBrown.Material, baked.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[2]);
            PolyActorService.Release(baked);
        }

        [Fact]
        public void AMenuBuiltAnew_OpensTheEditorInItself()
        {
            BootWithTheEditor();
            Click("시작하기");
            Click("← 뒤로");
            Assert.IsType<FrontScreen>(MenuRoot.I.Current);

            // The menu is built anew, as it is on coming back from a game.
            UnityEngine.Object.Destroy(MenuRoot.I.gameObject);
            PlayerLoop.RunFrame();
            Boot();
            Click("시작하기");
            Assert.Contains("캐릭터 생성", Tree());
            // Going back leaves the menu on its front screen, the same state the test had reached
            // before the rebuild.
            Click("← 뒤로");
        }
    }
}
