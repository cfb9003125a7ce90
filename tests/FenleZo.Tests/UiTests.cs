using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    // UIRoot, SimBridge, the window stack and the player loop are statics, so these tests run alone.
    [CollectionDefinition("UI", DisableParallelization = true)]
    public sealed class UiCollection { }

    /// <summary>
    /// A UIRoot as the game makes it, bound to a real Sim through SimBridge.Bind, driven by the
    /// stand-in's player loop; clicks, keys and hovers go through the UIElements stand-in.
    /// </summary>
    [Collection("UI")]
    public class UiTests : IDisposable
    {
        const int SEED = 1234;
        const float DT = 0.1f;

        sealed class MemStorage : ISettingsStorage
        {
            public string Json;
            public string Read() => Json;
            public void Write(string json) { Json = json; }
        }

        readonly MemStorage _settings = new MemStorage();
        readonly Sim.Sim _sim;
        readonly GameObject _go;
        readonly UIRoot _ui;
        readonly List<string> _errors = new List<string>();

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error) lock (_errors) _errors.Add(condition + "\n" + stackTrace);
        }

        public UiTests()
        {
            // A UIRoot left by an earlier test (Render's bootstraps make one) goes first.
            if (UIRoot.I != null) { UnityEngine.Object.Destroy(UIRoot.I.gameObject); PlayerLoop.RunFrame(); }
            SimBridge.Reset();
            Application.logMessageReceivedThreaded += OnLog;
            Settings.Init(_settings);
            SimDefs.SeedRandom(SEED);
            _sim = new Sim.Sim(SEED);
            _sim.Update(DT);
            _go = new GameObject("FenleZoUI");
            _ui = _go.AddComponent<UIRoot>();
            SimBridge.Bind(_sim, () => true);
            Frames(3);
            Assert.Same(_ui, UIRoot.I);
            // Every registered panel is built, without an error on the way.
            Assert.True(_errors.Count == 0, string.Join("\n", _errors));
            Assert.NotNull(_ui.Get<HudBarPanel>());
            Assert.NotNull(_ui.Get<SystemMenuPanel>());
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            var kb = Keyboard.current;
            foreach (var k in kb.allKeys) kb.SetKey(k.keyCode, false);
            UnityEngine.Object.Destroy(_go);
            PlayerLoop.RunFrame();
            SimBridge.Reset();
            Settings.Init(null);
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

        /// <summary>Moves the pointer onto an element (PointerEnterEvent), as hovering does.</summary>
        static void Hover(VisualElement e)
        {
            var ev = new UnityEngine.Event { type = EventType.MouseMove, mousePosition = e.worldBound.center };
            using (var enter = PointerEnterEvent.GetPooled(ev)) { enter.target = e; e.SendEvent(enter); }
        }

        static string TipText()
        {
            var tip = Tip.I;
            if (tip == null || !tip.Visible) return "";
            return string.Join(" ", tip.Root.Query<TextElement>().ToList().Where(UIElementsHost.IsShown).Select(t => t.text));
        }

        static List<string> ShownTexts(VisualElement root)
        {
            return root.Query<TextElement>().ToList().Where(UIElementsHost.IsShown)
                .Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).ToList();
        }

        static int Count(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;

        /// <summary>A campfire (the first base) at 10,10, as SimBaseTests builds one.</summary>
        void PlaceCampfire()
        {
            _sim.PlaceType = "campfire";
            _sim.SetPlaceHover(10f, 10f);
            Assert.True(_sim.PlaceBuilding());
            _sim.PlaceType = "";
        }

        // ---------- jobs ----------

        [Fact]
        public void InventoryKey_OpensTheBag_ListingThePlayersItems()
        {
            _sim.Player.Inventory["wood"] = 7;
            _sim.Player.Inventory["stone"] = 3;
            var inv = _ui.Get<InventoryPanel>();
            Assert.False(inv.IsOpen);

            Press(Key.I);

            Assert.True(inv.IsOpen, Tree());
            var cells = inv.WindowRoot.Query<VisualElement>().ToList()
                .Where(e => e.name != null && e.name.StartsWith("inventory-cell-") && UIElementsHost.IsShown(e)).ToList();
            Assert.NotEmpty(cells);
            VisualElement woodCell = cells.FirstOrDefault(c => ShownTexts(c).Contains("7"));
            Assert.True(woodCell != null, "no bag cell shows 7 wood\n" + Tree());
            Assert.Contains(ItemMeta.IconOf("wood"), ShownTexts(woodCell));
            Assert.Contains(cells, c => ShownTexts(c).Contains("3") && ShownTexts(c).Contains(ItemMeta.IconOf("stone")));

            // Hovering the cell names the item.
            Hover(woodCell);
            Assert.Contains(ItemMeta.Of("wood").N, TipText());

            Press(Key.I);
            Assert.False(inv.IsOpen);
        }

        [Fact]
        public void BuildMenu_ListsWhatCanBeBuilt_AndChoosingOneStartsPlacement()
        {
            _sim.Player.Inventory["wood"] = 40;
            _sim.Player.Inventory["stone"] = 40;
            PlaceCampfire();
            var build = _ui.Get<BuildMenuPanel>();

            Click("건설");

            Assert.True(_sim.Placing);
            Assert.True(build.IsOpen);
            // The first tab (base) lists the campfire with its cost; storage and anvil are placed
            // from their seed blueprints instead.
            string campfire = ControlDefs.PLACE_LABEL["campfire"];
            VisualElement entry = UIElementsHost.FindClickable(campfire);
            Assert.True(entry != null, Tree());
            Assert.Contains(ControlDefs.ResIcon("wood") + "4", ShownTexts(entry));

            Click(campfire);

            Assert.Equal("campfire", _sim.PlaceType);
            Assert.Null(_sim.PlaceBlueprintId);
            Assert.True(_sim.Placing);

            // Escape closes placement (the build menu is the top window).
            Press(Key.Escape);
            Assert.False(_sim.Placing);
        }

        [Fact]
        public void CraftMenu_OnAnAnvil_CraftsARecipe()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 40; inv["stone"] = 40; inv["ingot_T1"] = 4; inv["plank"] = 6; inv["stick"] = 2;
            PlaceCampfire();
            _sim.PlaceType = "workbench"; _sim.SetPlaceHover(12f, 10f);
            Assert.True(_sim.PlaceBuilding());
            _sim.PlaceType = "anvil"; _sim.SetPlaceHover(10f, 12f);
            Assert.True(_sim.PlaceBuilding());
            _sim.PlaceType = "";
            Building anvil = _sim.Base.Buildings.Single(b => b.Type == "anvil");
            for (int i = 0; i < 400 && !BaseDefs.IsBuilt(anvil); i++) _sim.Update(DT);
            Assert.True(BaseDefs.IsBuilt(anvil), "the anvil was never finished");
            int plank0 = Count(inv, "plank"), axes0 = Count(inv, "axe_wood");

            // Clicking a building in the world opens its craft menu (WorldInteract calls Open).
            var craft = _ui.Get<CraftMenuPanel>();
            craft.Open(anvil);
            Frames(2);
            Assert.True(craft.IsOpen);

            // The recipe pills show icons and counts; hovering one names its recipe.
            VisualElement axe = null;
            foreach (var e in craft.Root.Query<VisualElement>().ToList().Where(UIElementsHost.IsShown))
            {
                Hover(e);
                if (TipText().StartsWith("나무 도끼")) { axe = e; break; }
            }
            Assert.True(axe != null, "no recipe names 나무 도끼\n" + Tree());
            Assert.True(UIElementsHost.Click(axe));
            Frames(1);

            Assert.Equal(plank0 - 3, Count(inv, "plank"));
            Assert.Single(anvil.Jobs);

            // The job runs on the Sim's clock; the finished axe is collected from the menu.
            float t = Recipes.RecipeTime(Crafting.JobRecipe("anvil", "axe_wood"));
            for (float s = 0f; s < t + 1f; s += DT) _sim.Update(DT);
            Frames(40);
            Assert.Equal(axes0, Count(inv, "axe_wood"));
            Click("받기 (1)");
            Assert.Equal(axes0 + 1, Count(inv, "axe_wood"));
        }

        [Fact]
        public void SettingsPanel_ChangesAValue_ThatSettingsKeeps()
        {
            Assert.NotEqual(144, Settings.Current.FpsLimit);
            Press(Key.Escape);                 // no window open: Escape opens the system menu
            Assert.True(_ui.Get<SystemMenuPanel>().IsOpen, Tree());
            Click("설정");
            Assert.True(_ui.Get<SettingsPanel>().IsOpen);
            Assert.False(_ui.Get<SystemMenuPanel>().IsOpen);

            Click("144");

            Assert.Equal(144, Settings.Current.FpsLimit);
            // Kept in the store: a fresh load reads it back.
            Settings.Init(_settings);
            Assert.Equal(144, Settings.Current.FpsLimit);
        }

        [Fact]
        public void SystemMenu_LeavingForTheMenu_AsksForASave()
        {
            int saves = 0;
            var menu = _ui.Get<SystemMenuPanel>();
            menu.OnQuitToMenu = () => saves++;   // the mount's handler saves, then leaves

            Press(Key.Escape);
            Assert.True(menu.IsOpen);
            Click("메인 메뉴로");
            Assert.True(ModalDialog.AnyOpen);
            Assert.Contains("진행 상황은 자동 저장됩니다.", Tree());

            Click(DecisionShortcuts.YesLabel("확인"));

            Assert.Equal(1, saves);
            Assert.False(menu.IsOpen);
            Assert.False(ModalDialog.AnyOpen);
        }

        [Fact]
        public void SystemMenu_CancellingTheLeave_DoesNotSave_AndStaysOpen()
        {
            int saves = 0;
            var menu = _ui.Get<SystemMenuPanel>();
            menu.OnQuitToMenu = () => saves++;
            Press(Key.Escape);
            Click("메인 메뉴로");

            Press(Key.N);                       // the dialog's No shortcut

            Assert.Equal(0, saves);
            Assert.False(ModalDialog.AnyOpen);
            Assert.True(menu.IsOpen);
        }

        [Fact]
        public void WorkerPanel_ShowsAHiredWorker()
        {
            _sim.Player.Gold = Sim.Sim.HIRE_COST + 10;
            Assert.True(_sim.HireWorker(WorkerSpec.Logging, viaTrader: false));
            var w = Assert.Single(_sim.Workers);
            var panel = _ui.Get<WorkerManagePanel>();

            panel.Open(_sim);
            Frames(3);

            Assert.True(panel.IsOpen);
            var texts = ShownTexts(panel.Root);
            Assert.Contains(texts, t => t.Contains(w.Name));
        }

        [Fact]
        public void EveryWindow_OpensOnTheLiveSim_WhileTheWorldRuns()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 60; inv["stone"] = 40; inv["meat"] = 2;
            PlaceCampfire();
            _sim.PlaceType = "workbench"; _sim.SetPlaceHover(12f, 10f);
            Assert.True(_sim.PlaceBuilding());
            _sim.PlaceType = "";
            _sim.Player.Gold = Sim.Sim.HIRE_COST + 10;
            Assert.True(_sim.HireWorker(WorkerSpec.Logging, viaTrader: false));
            Sim.Base camp = _sim.Base.Bases[0];
            int worker = _sim.Workers[0].Id;

            var opens = new (string, Action, Func<bool>)[]
            {
                ("inventory", () => _ui.Get<InventoryPanel>().Open(), () => _ui.Get<InventoryPanel>().IsOpen),
                ("character", () => _ui.Get<CharInfoPanel>().Open(_sim, "tester", 1), () => _ui.Get<CharInfoPanel>().IsOpen),
                ("codex", () => _ui.Get<CodexPanel>().Open(_sim), () => _ui.Get<CodexPanel>().IsOpen),
                ("goals", () => _ui.Get<GoalsPanel>().Open(_sim), () => _ui.Get<GoalsPanel>().IsOpen),
                ("quests", () => _ui.Get<QuestLogPanel>().Open(_sim), () => _ui.Get<QuestLogPanel>().IsOpen),
                ("directives", () => _ui.Get<DirectivePanel>().Open(_sim), () => _ui.Get<DirectivePanel>().IsOpen),
                ("expedition", () => _ui.Get<ExpeditionPanel>().Open(_sim), () => _ui.Get<ExpeditionPanel>().IsOpen),
                ("passive tree", () => _ui.Get<PassiveTreePanel>().Open(_sim), () => _ui.Get<PassiveTreePanel>().IsOpen),
                ("diplomacy", () => _ui.Get<RivalDiplomacyPanel>().Open(_sim), () => _ui.Get<RivalDiplomacyPanel>().IsOpen),
                ("storage", () => _ui.Get<StoragePanel>().Open(_sim), () => _ui.Get<StoragePanel>().IsOpen),
                ("trade", () => _ui.Get<TradePanel>().Open(_sim), () => _ui.Get<TradePanel>().IsOpen),
                ("base", () => _ui.Get<BasePanel>().Open(_sim, camp), () => _ui.Get<BasePanel>().IsOpen),
                ("campfire controls", () => _ui.Get<BuildingControlPanel>().Open(_sim, camp), () => _ui.Get<BuildingControlPanel>().IsOpen),
                ("workers", () => _ui.Get<WorkerManagePanel>().Open(_sim), () => _ui.Get<WorkerManagePanel>().IsOpen),
                ("worker", () => _ui.Get<WorkerInfoPanel>().Open(_sim, worker), () => _ui.Get<WorkerInfoPanel>().IsOpen),
                ("character creation", () => _ui.Get<CharacterCreatePanel>().Open("tester"), () => _ui.Get<CharacterCreatePanel>().IsOpen),
                ("settings", () => _ui.Get<SettingsPanel>().Open(), () => _ui.Get<SettingsPanel>().IsOpen),
                ("system menu", () => _ui.Get<SystemMenuPanel>().Open(), () => _ui.Get<SystemMenuPanel>().IsOpen),
            };
            foreach (var (name, open, isOpen) in opens)
            {
                open();
                for (int i = 0; i < 20; i++) { _sim.Update(DT); PlayerLoop.RunFrame(); }
                lock (_errors) Assert.True(_errors.Count == 0, name + ":\n" + string.Join("\n", _errors));
                Assert.True(isOpen(), name + " did not open");
                // Escape closes it again (every one is on the window stack).
                while (WindowStack.AnyOpen()) WindowStack.CloseTop();
                PlayerLoop.RunFrame();
                Assert.False(isOpen(), name + " did not close");
            }
        }

        [Fact]
        public void QuestLog_J_ShowsAnOffer_AndAcceptingMakesItTheActiveQuest()
        {
            _sim.PendingQuest = new Quest { Kind = QuestGoalKind.Kill, Target = "monster", Required = 3, Reward = new QuestReward { Gold = 24 } };
            int changes = 0;
            var log = _ui.Get<QuestLogPanel>();
            log.OnChange = () => changes++;

            Press(Key.J);

            Assert.True(log.IsOpen);
            Assert.Contains("몬스터 3마리 처치", Tree());
            Click("수락");
            Assert.NotNull(_sim.ActiveQuest);
            Assert.Null(_sim.QuestOffer());
            Assert.Equal(1, changes);
            Frames(30);
            Assert.Contains("0 / 3", ShownTexts(log.Root));
            // The HUD tracker follows the active quest.
            Assert.Contains("0/3", ShownTexts(_ui.Get<QuestPanel>().Root));
        }
    }
}
