using System;
using System.Linq;
using System.Reflection;
using FenleZo.Audio;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Net;
using FenleZo.Net.Save;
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
    /// <summary>
    /// Slips of the first commit that play showed giving wrong results, each checked in the
    /// game scene the player host starts (see RenderUiBoot); the menu against a server stand-in.
    /// </summary>
    [Collection("RenderUi")]
    public class SlipsTests : IClassFixture<GameServerFixture>, IDisposable
    {
        readonly GameServerFixture _server;

        public SlipsTests(RenderUiBoot boot, GameServerFixture server)
        {
            _server = server;
            if (GameRoot.I == null) RenderUiBoot.LoadGame();
            RunFrames(() => GameRoot.I != null && GameRoot.I.Ready && UIRoot.I != null, "game ready");
        }

        public void Dispose()
        {
            if (Builder3DLauncher.IsOpen) Builder3DLauncher.CloseBuilder();
            foreach (var k in Keyboard.current.allKeys) Keyboard.current.SetKey(k.keyCode, false);
            for (int b = 0; b < 3; b++) Mouse.current.SetButton(b, false);
            if (GameRoot.I != null) { GameRoot.I.Sim.Placing = false; UnityEngine.Object.Destroy(GameRoot.I.gameObject); }
            PlayerLoop.RunFrame();
            while (WindowStack.CloseTop()) { }
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void HouseTool_Passives_EquipDuringGathering_AndOfflineAutosave()
        {
            // The builder's 집 tool makes a building design, offered under 설계 건물.
            Assert.True(Builder3DLauncher.OpenBuilder());
            var ed = Builder3DEditor.Instance;
            Click("집");
            ed.DocName = "네 벽 집";
            Click("저장");
            Builder3DLauncher.CloseBuilder();
            Blueprint house = SkinRegistry.AllBlueprints().Single(b => b.Name == "네 벽 집");
            Assert.Equal(BlueprintKind.Building, house.Kind);

            // Passives learned as the 단련 panel does stay through a tool swap and a re-derive of
            // the slots (what a load does).
            var sim = GameRoot.I.Sim;
            var p = sim.Player;
            string axe = p.GetEquip(EquipSlotId.Axe).Key;
            // The player gathers on its own; a move order puts the main weapon back in hand first.
            sim.OrderMoveTo(p.X + 3f, p.Y);
            RunFrames(() => p.EquippedWeapon == p.GetEquip(EquipSlotId.MainHand).Key, "the main weapon in hand");
            p.PassiveNodes.Add("core_hp1");
            p.PassiveNodes.Add("core_hp2");
            sim.ApplyPassiveTree();
            float learned = p.MaxHp;
            Assert.True(learned > 100f, "core_hp nodes gave no max HP: " + learned);

            var tree = sim.Nodes.Where(n => n.Type == ResourceNodeType.Tree)
                .OrderBy(n => (n.X - p.X) * (n.X - p.X) + (n.Y - p.Y) * (n.Y - p.Y)).First();
            sim.OrderGather(tree.Id);
            RunFrames(() => p.EquippedWeapon == axe, "the axe taken up to gather");
            Assert.Equal(learned, p.MaxHp);

            // A weapon equipped while the axe is borrowed stands when gathering stops.
            p.Inventory["copper_sword"] = 1;
            Assert.True(sim.EquipToSlot(EquipSlotId.MainHand, "copper_sword"));
            RunFrames(() => p.EquippedWeapon == axe, "gathering goes on with the axe");
            sim.OrderMoveTo(p.X + 3f, p.Y);
            RunFrames(() => p.EquippedWeapon != axe, "gathering stopped");
            Assert.Equal("copper_sword", p.EquippedWeapon);

            sim.SyncEquipFromSlots();
            Assert.Equal(learned, p.MaxHp);

            // Crafting armour (what collecting it from the anvil applies) keeps them too...
            sim.ApplyToolBonus("leather_armor");
            Assert.Equal(learned, p.MaxHp);
            // ...and so does crushing the last copy of the equipped weapon in the 분쇄기.
            p.Inventory[SimDefs.FISHING_ROD] = 1;
            Assert.True(sim.EquipToSlot(EquipSlotId.MainHand, SimDefs.FISHING_ROD));
            p.Inventory[SimDefs.FISHING_ROD] = 1;
            var crusher = UIRoot.I.Get<CrusherPanel>();
            crusher.Open(sim, null);
            Click("낚싯대");
            Click("분쇄");
            crusher.Close();
            Assert.NotEqual(SimDefs.FISHING_ROD, p.EquippedWeapon);
            Assert.Equal(learned, p.MaxHp);

            // Offline, with no runner yet (the menu made none), the autosave ticks.
            LocalStore.WipeForTests();
            NetMode.GoOffline();
            MeResult me = null;
            WorldRepo.CreateWorld("슬립", null, r => me = r, e => Assert.Fail(e.ToString()));
            RunFrames(() => me != null, "offline world");
            var runner = UnityEngine.Object.FindAnyObjectByType<ApiRunner>(FindObjectsInactive.Include);
            if (runner != null) UnityEngine.Object.DestroyImmediate(runner.gameObject);
            SaveService.Shutdown();
            try
            {
                SaveService.Ensure(sim, me.Save, me.Save.WorldSeed);
                p.Gold = 777;
                float start = Time.unscaledTime;
                RunFrames(() => Time.unscaledTime - start > SaveService.AUTOSAVE_SEC + 0.1f, "autosave timer");
                LocalStore.InvalidateCache();
                Assert.Equal(777, LocalStore.Load().Active.Character.Gold);
            }
            finally
            {
                SaveService.Shutdown();
                NetMode.ResetForTests();
                AuthSession.Clear();
            }
        }

        // "F 길게 · 벌목": F on the prompt's node orders the character to gather it.
        [Fact]
        public void F_OnAPromptTarget_OrdersTheGather()
        {
            RunFrames(() => InteractPrompt.I.HasTarget, "a node under the prompt", 120_000);
            int node = InteractPrompt.I.TargetNodeId;
            Press(Key.F);
            var p = GameRoot.I.Sim.Player;
            Assert.Equal(CmdType.Gather, p.Cmd);
            Assert.Equal(node, p.CmdNodeId);
        }

        // Zoomed in, world sounds are gated off, but placing stays audible: a campfire placed
        // through the build panel plays its build sound.
        [Fact]
        public void Placing_ABuildingIsHeard_WhenZoomedIn()
        {
            var sim = GameRoot.I.Sim;
            sim.Player.Inventory["wood"] = 20;
            sim.Player.Inventory["stone"] = 20;
            AudioService svc = AudioService.Ensure();
            RunFrames(() => svc.Diagnostics().ProcReady, "sounds baked", 120_000);
            Press(Key.B);
            Drive.Click("모닥불");
            Frames(60);
            FollowCamera.I.SetZoom(1f);
            Frames(2);
            Assert.True(svc.Diagnostics().Zoom01 < 0.5f, "the zoom gate is open");

            RenderUiTests.ClickAt(RenderUiTests.ScreenOfTile(Mathf.Round(sim.Player.X) + 2f, Mathf.Round(sim.Player.Y)));
            Assert.True(svc.GetComponentsInChildren<AudioSource>().Any(a => a.isPlaying && a.clip != null
                && a.clip.name.StartsWith("proc_Build", StringComparison.Ordinal)), "no build sound");
        }

        // A world made in 월드 생성 as 가파름 · 소형 is that world in the game and in its save.
        [Fact]
        public void NewWorld_DifficultyAndSize_ReachTheSimAndTheSave()
        {
            UnityEngine.Object.Destroy(GameRoot.I.gameObject);
            PlayerLoop.RunFrame();
            MenuHandoff.Set(new MenuEntry
            {
                Save = new SaveDto { WorldSeed = 4242 }.EnsureShape(),
                Nickname = "Steep",
                Difficulty = "steep",
                WorldChunkRadius = 1,
                FreshWorld = true,
            });
            try
            {
                RenderUiBoot.LoadGame();
                RunFrames(() => GameRoot.I != null && GameRoot.I.Ready, "game ready");
                Assert.Equal(Difficulty.Steep, GameRoot.I.Sim.Difficulty);
                SaveDto save = SaveSerializer.Capture(GameRoot.I.Sim, SaveService.Session, new SaveDto().EnsureShape());
                Assert.Equal("steep", save.Character.Difficulty);
                Assert.Equal(1, save.Character.WorldChunkRadius);
            }
            finally { SaveService.Session.WorldChunkRadius = 2; }
        }

        // Online: sign up, make the world, play (the save moves the days on), back to the menu:
        // 시작하기 lists the account's world as it is now, not the list fetched before the game.
        [Fact]
        public void Online_BackFromTheGame_시작하기_ListsTheWorldAsItIsNow()
        {
            SceneManager.RegisterBuildScene("00_Boot");
            SceneManager.RegisterBuildScene("01_MainMenu");
            SceneManager.RegisterBuildScene("10_Game");   // the menu's side only: no world boots
            NetConfig.Override(_server.Url);
            NetMode.ResetForTests();
            NetMode.GoOnline();
            MenuHandoff.Clear();
            MenuHandoff.CharacterCreateHook = null;   // the look editor is another job's (MenuTests)
            try
            {
                string email = "s" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
                string world = "W" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Call<AuthResult>((ok, e) => Api.Signup(email, "right-pw", ok, e), "signup");

                Scene boot = SceneManager.BeginLoad("00_Boot");
                foreach (MethodInfo m in typeof(MenuRoot).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad) m.Invoke(null, null);
                }
                SceneManager.FinishLoad(boot);
                RunFrames(() => MenuRoot.I?.Current is FrontScreen, "front screen");
                Drive.Click("시작하기");
                RunFrames(() => MenuRoot.I.Current is NewWorldScreen, "월드 생성");
                UIElementsHost.Type(MenuRoot.I.Column.Query<TextField>().ToList().Single(UIElementsHost.IsShown), world, submit: false);
                Drive.Click("다음");
                Drive.Click("다음");
                Drive.Click("월드 생성");
                RunFrames(() => SceneManager.GetActiveScene().name == "10_Game" && MenuRoot.I == null, "game scene");

                // In the game: the autosave carries the days on.
                SaveDto save = Call<MeResult>((ok, e) => Api.FetchMe(ok, e), "me").Save;
                save.Days = 5;
                Call<SaveResult>((ok, e) => Api.SaveProgress(save, ok, e), "save");

                // 메인 메뉴로: the menu scene loads and the menu comes up again.
                MenuHandoff.Clear();
                SceneManager.LoadScene("01_MainMenu");
                RunFrames(() => MenuRoot.I?.Current is FrontScreen, "front screen again");
                Drive.Click("시작하기");
                RunFrames(() => MenuRoot.I.Current is WorldSelectScreen || MenuRoot.I.Current is NewWorldScreen, "next screen");
                Assert.IsType<WorldSelectScreen>(MenuRoot.I.Current);
                RunFrames(() => MenuRoot.I.Column.Query<Label>().ToList().Any(l => l.text == world), "the world's card");
                Assert.Contains(MenuRoot.I.Column.Query<Label>().ToList(), l => l.text == "생존 5일");
            }
            finally
            {
                if (MenuRoot.I != null) UnityEngine.Object.Destroy(MenuRoot.I.gameObject);
                while (MenuModal.CloseTop()) { }
                PlayerLoop.RunFrame();
                AuthSession.Clear();
                CharListPrefetch.Invalidate();
                MenuHandoff.Clear();
                Api.ResumeSaves();
                NetConfig.Override(null);
                NetMode.ResetForTests();
                SceneManager.RegisterBuildScene("10_Game", s => new GameObject("GameRoot").AddComponent<GameRoot>());
            }
        }
    }
}
