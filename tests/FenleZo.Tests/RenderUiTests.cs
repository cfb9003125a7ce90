using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Render;
using FenleZo.Render.Builder3D;
using FenleZo.Sim;
using FenleZo.UI;
using FenleZo.UI.Menus;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    // GameRoot, UIRoot, the bootstrapped roots and the player loop are statics, so these tests run alone.
    [CollectionDefinition("RenderUi", DisableParallelization = true)]
    public sealed class RenderUiCollection : ICollectionFixture<RenderUiBoot> { }

    /// <summary>
    /// Starts the game scene once, as the player host does: 10_Game (GameRoot), then the Render and UI
    /// parts' AfterSceneLoad bootstraps (cameras, placement, wiring, hotkeys, UIRoot). Those roots
    /// outlive scenes; at the end they go, so later tests make their own.
    /// </summary>
    public sealed class RenderUiBoot : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "fz-renderui-" + Guid.NewGuid().ToString("N"));
        readonly string _oldData = Environment.GetEnvironmentVariable("FENLEZO_DATA");
        readonly HashSet<GameObject> _had = Roots();

        public RenderUiBoot()
        {
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _data);
            MenuHandoff.Clear();
            SceneManager.RegisterBuildScene("10_Game", s => new GameObject("GameRoot").AddComponent<GameRoot>());
            LoadGame();
            foreach (Type anchor in new[] { typeof(UIRoot), typeof(GameRoot) })
                foreach (MethodInfo m in anchor.Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && a.loadType == RuntimeInitializeLoadType.AfterSceneLoad && m.GetParameters().Length == 0) m.Invoke(null, null);
                }
        }

        /// <summary>A fresh game scene: the old GameRoot (and its Sim) goes with the scene.</summary>
        public static void LoadGame()
        {
            Scene game = SceneManager.BeginLoad("10_Game");
            SceneManager.FinishLoad(game);
        }

        public void Dispose()
        {
            DestroyNew(_had);
            SimBridge.Reset();
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _oldData);
            try { Directory.Delete(_data, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The game scene with the world UI: keys and the mouse go through the stand-in's Keyboard and
    /// Mouse, clicks through UIElements. Each test starts a new game scene (a new Sim).
    /// </summary>
    [Collection("RenderUi")]
    public class RenderUiTests : IDisposable
    {
        readonly List<string> _errors = new List<string>();
        readonly Sim.Sim _sim;

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) lock (_errors) _errors.Add(condition + "\n" + stackTrace);
        }

        public RenderUiTests(RenderUiBoot boot)
        {
            if (GameRoot.I == null) RenderUiBoot.LoadGame();
            Application.logMessageReceivedThreaded += OnLog;
            RunFrames(() => GameRoot.I != null && GameRoot.I.Ready && UIRoot.I != null
                && UIRoot.I.Get<CraftMenuPanel>()?.OnOpenBuilder != null, "game ready and the world UI wired");
            _sim = GameRoot.I.Sim;
            // Enough for a campfire (4 wood, 2 stone) several times over.
            _sim.Player.Inventory["wood"] = 20;
            _sim.Player.Inventory["stone"] = 20;
            Frames(2);
            NoErrors();
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            var kb = Keyboard.current;
            foreach (var k in kb.allKeys) kb.SetKey(k.keyCode, false);
            for (int b = 0; b < 3; b++) Mouse.current.SetButton(b, false);
            if (Builder3DLauncher.IsOpen) Builder3DLauncher.CloseBuilder();
            if (GameRoot.I != null) { GameRoot.I.Sim.Placing = false; UnityEngine.Object.Destroy(GameRoot.I.gameObject); }
            PlayerLoop.RunFrame();
            while (WindowStack.CloseTop()) { }
            PlayerLoop.RunFrame();
        }

        // ---------- driving ----------

        void Click(string text)
        {
            Drive.Click(text);
            NoErrors();
        }

        void NoErrors()
        {
            lock (_errors) Assert.True(_errors.Count == 0, string.Join("\n", _errors));
        }

        /// <summary>Left click at a screen point, one frame down and one up, as the host does.</summary>
        internal static void ClickAt(Vector2 screen)
        {
            Mouse.current.SetPosition(screen);
            PlayerLoop.RunFrame();
            Mouse.current.SetButton(0, true);
            PlayerLoop.RunFrame();
            Mouse.current.SetButton(0, false);
            PlayerLoop.RunFrame();
        }

        // ---------- jobs ----------

        /// <summary>Screen point of a tile's ground under the placement camera.</summary>
        internal static Vector2 ScreenOfTile(float tx, float ty)
        {
            var cam = FollowCamera.I.Cam;
            Vector3 wp = RenderConst.TileToWorld(tx, ty);
            wp.y = PlacementPick.GroundY(GameRoot.I.WorldSeed, tx, ty, false);
            Vector3 sp = cam.WorldToScreenPoint(wp);
            Assert.True(sp.z > 0f, "the tile is behind the placement camera");
            return new Vector2(sp.x, sp.y);
        }

        static T Nearest<T>(IEnumerable<T> items, Func<T, Vector2> at, float tx, float ty)
            => items.OrderBy(b => (at(b) - new Vector2(tx, ty)).sqrMagnitude).First();

        [Fact]
        public void Placement_ClicksOnTheGround_PlaceACampAndThenABlueprintBuildingInIt()
        {
            int bases = _sim.Base.Bases.Count;
            Press(Key.B);
            Click("모닥불");
            Assert.Equal("campfire", _sim.PlaceType);
            // The camera eases into the placement view; let it settle before aiming.
            Frames(60);

            var p = _sim.Player;
            float cx = Mathf.Round(p.X) + 2f, cy = Mathf.Round(p.Y);
            ClickAt(ScreenOfTile(cx, cy));
            NoErrors();
            Assert.Equal(bases + 1, _sim.Base.Bases.Count);
            var camp = Nearest(_sim.Base.Bases, b => new Vector2(b.X, b.Y), cx, cy);
            Assert.InRange(camp.X, cx - 1f, cx + 1f);
            Assert.InRange(camp.Y, cy - 1f, cy + 1f);
            Assert.Equal(20 - 4, _sim.Player.Inventory["wood"]);
            Assert.True(_sim.Placing);

            // The storage is a seed blueprint: its bill of materials goes into the bag first.
            var bp = SkinRegistry.GetBlueprint("seed_storage");
            Assert.NotNull(bp);
            var bom = bp.Bom != null && bp.Bom.Count > 0 ? bp.Bom : BlueprintStats.BomOf(bp);
            foreach (var kv in bom) _sim.Player.Inventory[kv.Key] = kv.Value;
            Click(bp.Name);
            Assert.Equal("seed_storage", _sim.PlaceBlueprintId);
            // A spot inside the camp that is on screen and clear of the build dock.
            float sx = 0f, sy = 0f;
            Vector2 at = default;
            bool found = false;
            foreach (var o in new[] { new Vector2(0, 4), new Vector2(0, -4), new Vector2(4, 0), new Vector2(-4, 0), new Vector2(3, 3), new Vector2(-3, 3), new Vector2(3, -3), new Vector2(-3, -3) })
            {
                sx = cx + o.x; sy = cy + o.y;
                at = ScreenOfTile(sx, sy);
                if (at.x > 0 && at.y > 0 && at.x < Screen.width && at.y < Screen.height && !UIRoot.PointerOverUI(at)) { found = true; break; }
            }
            Assert.True(found, "no clear spot for the storage on screen");
            ClickAt(at);
            NoErrors();

            var built = _sim.Base.Buildings.Where(b => b.BlueprintId == "seed_storage").ToList();
            Assert.True(built.Count == 1, "no storage was built: " + _sim.Notice);
            Assert.InRange(built[0].Gx, sx - 1f, sx + 1f);
            Assert.InRange(built[0].Gy, sy - 1f, sy + 1f);
            // The bag held exactly the bill, so every entry of it is used up.
            foreach (var kv in bom) Assert.False(_sim.Player.Inventory.TryGetValue(kv.Key, out int left) && left > 0, kv.Key + " was not used");
            // A blueprint placement ends the mode.
            Assert.False(_sim.Placing);
        }

        [Fact]
        public void Placement_AClickThatDragsPansInsteadOfPlacing()
        {
            int bases = _sim.Base.Bases.Count;
            Press(Key.B);
            Click("모닥불");
            Frames(60);
            // From the spot where a click places the camp (the test above).
            Vector2 at = ScreenOfTile(Mathf.Round(_sim.Player.X) + 2f, Mathf.Round(_sim.Player.Y));
            var cam = FollowCamera.I;
            Vector2 look = new Vector2(cam.FreeTx, cam.FreeTz);
            MouseDrag(at, at + new Vector2(40f, 0f));
            NoErrors();
            Assert.Equal(bases, _sim.Base.Bases.Count);
            Assert.Equal(20, _sim.Player.Inventory["wood"]);
            float moved = (new Vector2(cam.FreeTx, cam.FreeTz) - look).magnitude;
            Assert.True(moved > 0.5f, "the camera panned " + moved + " tiles");
            Assert.True(_sim.Placing);
        }

        [Fact]
        public void CtrlF_WithTheMouseOnAnAnimal_OrdersTheCharacterToHuntIt()
        {
            var p = _sim.Player;
            // No gather node in reach, so F is not taken by a node's prompt.
            _sim.Nodes.RemoveAll(n => (n.X - p.X) * (n.X - p.X) + (n.Y - p.Y) * (n.Y - p.Y) < 9f);
            // A tile beside the player that the mouse aims at with nothing else on it (no building).
            float tx = 0f, ty = 0f;
            bool clear = false;
            foreach (var o in new[] { new Vector2(3, 0), new Vector2(-3, 0), new Vector2(0, 3), new Vector2(0, -3) })
            {
                tx = Mathf.Round(p.X) + o.x; ty = Mathf.Round(p.Y) + o.y;
                MouseTo(ScreenOfTile(tx, ty));
                InteractTarget aim = InteractPrompt.I.Aim;
                if (aim.Kind == InteractKind.None && Mathf.Round(aim.Gx) == tx && Mathf.Round(aim.Gy) == ty) { clear = true; break; }
            }
            Assert.True(clear, "no clear tile beside the player");
            var rng = Rng.Mulberry(7);
            Animal deer = Animals.MakeAnimal(ref rng, AnimalSpecies.Deer, tx, ty, "wild");
            _sim.Animals.Add(deer);
            Press(Key.F);
            Assert.NotEqual(CmdType.Attack, p.Cmd);
            // Ctrl is held while F goes down and up, as a hand lets go of F first.
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Press(Key.F);
            Keyboard.current.SetKey(Key.LeftCtrl, false);
            NoErrors();
            Assert.Equal(CmdType.Attack, p.Cmd);
            Assert.Equal(deer.Id, p.CmdAnimalId);
        }

        [Fact]
        public void FenceBrush_ADragAroundTheCamp_DrawsAClosedLoop()
        {
            Press(Key.B);
            Click("모닥불");
            Frames(60);
            var p = _sim.Player;
            float cx = Mathf.Round(p.X) + 2f, cy = Mathf.Round(p.Y);
            ClickAt(ScreenOfTile(cx, cy));
            Click("🪵 울타리");
            Click("나무 울타리");
            Vector2 a = ScreenOfTile(cx - 2f, cy - 2f);
            MouseDrag(a, ScreenOfTile(cx + 2f, cy - 2f), ScreenOfTile(cx + 2f, cy + 2f), ScreenOfTile(cx - 2f, cy + 2f), a);
            NoErrors();

            var fence = _sim.Base.Buildings.Single(b => b.Type == "fence_wood");
            Assert.True(fence.Path.Count >= 5, "only " + fence.Path.Count + " points: " + _sim.Notice);
            Assert.Equal(fence.Path[0].X, fence.Path[fence.Path.Count - 1].X);
            Assert.Equal(fence.Path[0].Y, fence.Path[fence.Path.Count - 1].Y);
            // The dock keeps its last tab; the camp tab goes back for the tests after this one.
            Click("🏕 거점");
        }

        /// <summary>The first shown line of the tooltip: the item's name.</summary>
        static string TipTitle()
        {
            return Tip.I != null && Tip.I.Visible
                ? Tip.I.Root.Query<TextElement>().ToList().Where(UIElementsHost.IsShown).Select(t => t.text).FirstOrDefault(t => !string.IsNullOrEmpty(t))
                : null;
        }

        [Fact]
        public void Bag_ThroughTheMouse_HoverNamesItems_DragEquips_RightClickQuickSlots()
        {
            var p = _sim.Player;
            string axe = p.GetEquip(EquipSlotId.Axe).Key;
            Assert.False(string.IsNullOrEmpty(axe));
            Press(Key.I);
            Frames(2);
            Assert.True(UIRoot.I.Get<InventoryPanel>().IsOpen);

            // A right click on the axe's row takes it off, into the bag.
            PointerClick(1, At(ItemMeta.Of(axe).N));
            Assert.True(p.GetEquip(EquipSlotId.Axe).IsEmpty);

            // Hovering a bag cell names its item.
            string CellOf(string key)
            {
                for (int i = 0; i < p.Inventory.Count; i++)
                {
                    MouseTo(At("#inventory-cell-" + i));
                    if (TipTitle() == ItemMeta.Of(key).N) return "#inventory-cell-" + i;
                }
                return null;
            }
            string axeCell = CellOf(axe);
            Assert.True(axeCell != null, "no bag cell's tooltip names the axe\n" + Tree());

            // Dragged onto its equipment row, it is worn again.
            MouseDrag(At(axeCell), At("도끼·나무 베기"));
            Assert.Equal(axe, p.GetEquip(EquipSlotId.Axe).Key);

            // A right click on the wood's cell puts the wood on the quick bar.
            Assert.DoesNotContain(p.Quickslots, q => q.Key == "wood");
            PointerClick(1, At(CellOf("wood")));
            Assert.Contains(p.Quickslots, q => q.Key == "wood");
            NoErrors();
        }

        [Fact]
        public void Builder3D_OpensFromTheSystemMenu_AndSavesABlueprint()
        {
            Press(Key.Escape);
            Click("제작 (3D 빌더)");
            Assert.True(Builder3DLauncher.IsOpen, "the builder did not open\n" + Tree());
            var ed = Builder3DEditor.Instance;
            Assert.NotNull(ed);

            ed.DocName = "시험 오두막";
            Click(" 판자");
            Assert.Equal(1, ed.PartCount);
            Click("저장");

            var bp = SkinRegistry.AllBlueprints().SingleOrDefault(b => b.Name == "시험 오두막");
            Assert.True(bp != null, "no blueprint was saved\n" + Tree());
            Assert.Equal(BlueprintKind.Building, bp.Kind);
            Assert.Single(bp.Parts);
            Assert.Equal("plank", bp.Parts[0].Mat);
            Assert.True(bp.Bom.Count > 0);

            // Closing through the editor takes the launcher's host and camera with it.
            Click("×");
            Frames(2);
            Assert.False(Builder3DLauncher.IsOpen);
            Assert.Null(GameObject.Find("Builder3DHost"));
            NoErrors();
        }

        /// <summary>Opens the builder with one plank mass selected and lets its camera settle.</summary>
        static (Builder3DEditor ed, Camera cam) BuilderWithOneMass()
        {
            Assert.True(Builder3DLauncher.OpenBuilder());
            var ed = Builder3DEditor.Instance;
            ed.AddMass("plank");
            Frames(90);
            Assert.True(ed.Xform.HasSelection);
            return (ed, GameObject.Find("Builder3DCamera").GetComponent<Camera>());
        }

        /// <summary>Left drag in the builder from a world point, straight up the screen by dy pixels.</summary>
        static void DragFrom(Camera cam, Vector3 world, float dy)
        {
            Vector3 s = cam.WorldToScreenPoint(world);
            Assert.True(s.z > 0f);
            var a = new Vector2(s.x, s.y);
            Mouse.current.SetPosition(a);
            PlayerLoop.RunFrame();
            Mouse.current.SetButton(0, true);
            PlayerLoop.RunFrame();
            for (int i = 1; i <= 6; i++)
            {
                Mouse.current.SetPosition(a + new Vector2(0f, dy * i / 6f));
                PlayerLoop.RunFrame();
            }
            Mouse.current.SetButton(0, false);
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void Builder3D_GizmoLiftArrow_RaisesTheSelectedPart_AndUndoPutsItBack()
        {
            var (ed, cam) = BuilderWithOneMass();
            var x0 = ed.Xform;
            // The lift arrow stands 0.45 above the top face.
            DragFrom(cam, new Vector3(x0.Px, x0.Py + x0.Sy * 0.5f + 0.45f, x0.Pz), 80f);
            NoErrors();

            var x1 = ed.Xform;
            Assert.True(x1.Py > x0.Py + 0.05f, $"not lifted: {x0.Py} -> {x1.Py}");
            Assert.Equal(x0.Px, x1.Px, 3);
            Assert.Equal(x0.Pz, x1.Pz, 3);
            Assert.Equal(x0.Sy, x1.Sy, 3);

            ed.Undo();
            Assert.Equal(x0.Py, ed.Xform.Py, 3);
        }

        [Fact]
        public void Builder3D_GizmoTopFace_GrowsThePart_KeepingTheBottomFaceInPlace()
        {
            var (ed, cam) = BuilderWithOneMass();
            var x0 = ed.Xform;
            float bottom0 = x0.Py - x0.Sy * 0.5f;
            DragFrom(cam, new Vector3(x0.Px, x0.Py + x0.Sy * 0.5f, x0.Pz), 60f);
            NoErrors();

            var x1 = ed.Xform;
            Assert.True(x1.Sy > x0.Sy + 0.05f, $"not grown: {x0.Sy} -> {x1.Sy}");
            Assert.Equal(x0.Sx, x1.Sx, 3);
            Assert.Equal(x0.Sz, x1.Sz, 3);
            Assert.Equal(bottom0, x1.Py - x1.Sy * 0.5f, 3);
        }

        [Fact]
        public void PlayerDeath_KeepsTheDeadPlayerOnScreen()
        {
            var p = _sim.LocalPlayer;
            Assert.NotEmpty(PlayerViews.LocalRenderers);
            _sim.Hazards.Add(new FenleZo.World.Hazard { X = p.X, Y = p.Y, R = 2f, Dps = 100000f, T = 10f, MaxT = 10f });
            RunFrames(() => p.Dead, "the player died");
            Frames(2);
            Assert.True(p.Dead);
            // The body stays for the death clip until the respawn.
            Assert.NotEmpty(PlayerViews.LocalRenderers);
            NoErrors();
        }

        [Fact]
        public void Rides_TwoPlayersOnBlueprintsSharingAnId_BothKeepTheirModel()
        {
            Blueprint Cart() => new Blueprint { Id = "cart", Name = "수레", Kind = BlueprintKind.Vehicle,
                Voxels = new List<Voxel> { new Voxel(5, 5, 0, "plank"), new Voxel(6, 5, 0, "plank") } };
            var other = Entities.MakeCharacter();
            other.X = other.Px = _sim.LocalPlayer.X + 2f;
            other.Y = other.Py = _sim.LocalPlayer.Y;
            _sim.Players.Add(other);
            _sim.LocalPlayer.RideBp = Cart();
            other.RideBp = Cart();
            Frames(3);
            Assert.True(RideView.DebugState(out int verts, out bool shown, out _), "the local player has no ride view");
            Assert.True(shown);
            Assert.True(verts > 0, "the local ride's mesh is gone");
            NoErrors();
        }

        [Fact]
        public void Rain_StreakTexture_KeepsItsColourAlphaInsideTheEllipse()
        {
            // Near the streak's centre the colour's own alpha is about 0.84; only the rim fades.
            Color c = FenleZo.Render.Weather.WeatherTextures.Rain.GetPixel(32, 36);
            Assert.True(c.a > 0.8f, "alpha " + c.a);
        }

        [Fact]
        public void Builder3D_SaveWithNoPartsStoresNothing()
        {
            Assert.True(Builder3DLauncher.OpenBuilder());
            int before = SkinRegistry.AllBlueprints().Count;
            string flash = null;
            Builder3DEditor.Instance.FlashHook = m => flash = m;
            Builder3DEditor.Instance.Save();
            Assert.Equal(before, SkinRegistry.AllBlueprints().Count);
            Assert.NotNull(flash);
            Builder3DLauncher.CloseBuilder();
            Assert.False(Builder3DLauncher.IsOpen);
            NoErrors();
        }
    }
}
