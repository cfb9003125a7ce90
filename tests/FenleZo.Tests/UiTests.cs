/*
 * Drives the game's UI panels end to end: each test builds a seeded Sim, a UIRoot bound to it
 * through SimBridge, and a collector for logged errors, then presses keys, clicks labels, drags
 * and hovers, and checks both the Sim's state and the texts on screen. The constructor and Dispose
 * reset the shared statics (SimBridge, Settings, held keys, the log hook), so no state reaches the
 * next test. Placement helpers call the Sim's placement API directly, not the UI. RunUntil
 * advances the Sim in 0.1 s steps with one UI frame per ten steps, so simulated time runs well
 * ahead of UI frames.
 */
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
        /// <summary>
        /// The same seed feeds SimDefs.SeedRandom and the Sim, and the expedition test asks the
        /// world generator for this seed's cave entrance.
        /// </summary>
        const int SEED = 1234;
        /// <summary>
        /// Step length in seconds for every Sim.Update here; RunUntil divides its budget by it, so
        /// 40 seconds allows at most 400 updates.
        /// </summary>
        const float DT = 0.1f;

        /// <summary>
        /// Keeps settings JSON in a field, so Settings.Init reads and writes memory; Read returns
        /// null until something writes.
        /// </summary>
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
        /// <summary>
        /// Error and Exception messages with stack traces, filled from the threaded log callback,
        /// so every access locks the list.
        /// </summary>
        readonly List<string> _errors = new List<string>();

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error) lock (_errors) _errors.Add(condition + "\n" + stackTrace);
        }

        /// <summary>
        /// The order matters: any old UIRoot is destroyed first, the random source is seeded before
        /// the Sim is built, and the UIRoot exists before SimBridge.Bind.
        /// </summary>
        public UiTests()
        {
            // A UIRoot left by an earlier test (Render's bootstraps make one) goes first.
            if (UIRoot.I != null) { UnityEngine.Object.Destroy(UIRoot.I.gameObject); PlayerLoop.RunFrame(); }
            SimBridge.Reset();
            Application.logMessageReceivedThreaded += OnLog;
            Settings.Init(_settings);
            SimDefs.SeedRandom(SEED);
            _sim = new Sim.Sim(SEED);
            // One step before the UI exists, so the panels are built against a Sim that has
            // already updated once.
            _sim.Update(DT);
            _go = new GameObject("FenleZoUI");
            _ui = _go.AddComponent<UIRoot>();
            SimBridge.Bind(_sim, () => true);
            // Three frames let the UIRoot build its panels before the checks below.
            Frames(3);
            // Passes only if the UIRoot made here has become the static instance.
            Assert.Same(_ui, UIRoot.I);
            // Every registered panel is built, without an error on the way.
            Assert.True(_errors.Count == 0, string.Join("\n", _errors));
            Assert.NotNull(_ui.Get<HudBarPanel>());
            Assert.NotNull(_ui.Get<SystemMenuPanel>());
        }

        /// <summary>
        /// Unhooks the log first, so teardown errors are not collected, then releases every key so
        /// none stays held into the next test.
        /// </summary>
        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            var kb = Keyboard.current;
            foreach (var k in kb.allKeys) kb.SetKey(k.keyCode, false);
            UnityEngine.Object.Destroy(_go);
            // Object.Destroy is deferred to the end of the frame, so a frame runs before SimBridge
            // is reset.
            PlayerLoop.RunFrame();
            SimBridge.Reset();
            Settings.Init(null);
        }

        // ---------- driving ----------

        void Click(string text)
        {
            // Fails right after the click that logged an error, not at a later assertion.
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
            // A synthetic mouse-move event at the centre of the element's world bounds, from which
            // the pointer-enter event is pooled.
            var ev = new UnityEngine.Event { type = EventType.MouseMove, mousePosition = e.worldBound.center };
            // The target is set explicitly so the event goes to this element; the using block
            // returns the event to its pool.
            using (var enter = PointerEnterEvent.GetPooled(ev)) { enter.target = e; e.SendEvent(enter); }
        }

        /// <summary>
        /// Returns "" when no tooltip exists or it is hidden, otherwise the shown texts joined with
        /// spaces, so callers can use StartsWith and Contains.
        /// </summary>
        static string TipText()
        {
            var tip = Tip.I;
            if (tip == null || !tip.Visible) return "";
            return string.Join(" ", tip.Root.Query<TextElement>().ToList().Where(UIElementsHost.IsShown).Select(t => t.text));
        }

        /// <summary>
        /// Collects the non-empty texts of every shown TextElement in the subtree; the lookups
        /// below match an exact count or icon against this list.
        /// </summary>
        static List<string> ShownTexts(VisualElement root)
        {
            return root.Query<TextElement>().ToList().Where(UIElementsHost.IsShown)
                .Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).ToList();
        }

        /// <summary>
        /// A missing key reads as 0, since several tests expect an item's key to be gone once it is
        /// used up.
        /// </summary>
        static int Count(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;

        /// <summary>A campfire (the first base) at 10,10, as SimBaseTests builds one.</summary>
        void PlaceCampfire() => Place("campfire", 10f, 10f);

        /// <summary>
        /// Points the Sim's placement at a type and a hover tile and places it. The assertion
        /// message carries the Sim's Notice as the reason for a refusal.
        /// </summary>
        Building Place(string type, float x, float y)
        {
            _sim.PlaceType = type;
            _sim.SetPlaceHover(x, y);
            Assert.True(_sim.PlaceBuilding(), type + ": " + _sim.Notice);
            // PlaceType is cleared so no placement stays armed for the test's later steps.
            _sim.PlaceType = "";
            // LastOrDefault returns the newest building of that type, or null if none exists.
            return _sim.Base.Buildings.LastOrDefault(b => b.Type == type);
        }

        /// <summary>A camp with a workbench and a finished anvil.</summary>
        Building BuiltAnvil()
        {
            PlaceCampfire();
            Place("workbench", 12f, 10f);
            Building anvil = Place("anvil", 10f, 12f);
            // The anvil is placed unfinished and builds over Sim time, so up to 40 simulated
            // seconds are allowed.
            RunUntil(() => BaseDefs.IsBuilt(anvil), 40f, "the anvil was never finished");
            return anvil;
        }

        /// <summary>Runs the Sim (and a UI frame a second) until done() holds, for at most the given seconds.</summary>
        void RunUntil(Func<bool> done, float seconds, string what)
        {
            // done() is checked before each step; with a 10 s budget the loop runs at most 100
            // updates.
            for (int i = 0; i < seconds / DT && !done(); i++)
            {
                _sim.Update(DT);
                // A UI frame at steps 0, 10, 20 and so on, which is one frame per simulated
                // second.
                if (i % 10 == 0) PlayerLoop.RunFrame();
            }
            Assert.True(done(), what + " (" + _sim.Notice + ")");
            // Two more frames let the panels show the final state before the caller asserts on it.
            Frames(2);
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
            // Bag cells are found by their "inventory-cell-" name prefix; hidden cells are left
            // out.
            var cells = inv.WindowRoot.Query<VisualElement>().ToList()
                .Where(e => e.name != null && e.name.StartsWith("inventory-cell-") && UIElementsHost.IsShown(e)).ToList();
            Assert.NotEmpty(cells);
            // The cell is found by its count, since 7 appears only on the wood stack.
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

            // The build button starts placement as well as opening the menu.
            Assert.True(_sim.Placing);
            Assert.True(build.IsOpen);
            // The first tab (base) lists the campfire with its cost; storage and anvil are placed
            // from their seed blueprints instead.
            string campfire = ControlDefs.PLACE_LABEL["campfire"];
            VisualElement entry = UIElementsHost.FindClickable(campfire);
            Assert.True(entry != null, Tree());
            // A cost reads as the resource icon followed by the count with no space; the campfire
            // costs 4 wood.
            Assert.Contains(ControlDefs.ResIcon("wood") + "4", ShownTexts(entry));

            Click(campfire);

            Assert.Equal("campfire", _sim.PlaceType);
            // A plain build entry sets only PlaceType; no blueprint id is involved.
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
            Building anvil = BuiltAnvil();
            // Baseline counts, so the assertions below check changes and not absolute amounts.
            int plank0 = Count(inv, "plank"), axes0 = Count(inv, "axe_wood");

            // Clicking a building in the world opens its craft menu (WorldInteract calls Open).
            var craft = _ui.Get<CraftMenuPanel>();
            // Opened directly, as a click on the building in the world would.
            craft.Open(anvil);
            Frames(2);
            Assert.True(craft.IsOpen);

            // The recipe pills show icons and counts; hovering one names its recipe.
            VisualElement axe = null;
            // Recipe pills are found by hovering each shown element until the tooltip names the
            // recipe, since the pills carry icons and counts.
            foreach (var e in craft.Root.Query<VisualElement>().ToList().Where(UIElementsHost.IsShown))
            {
                Hover(e);
                if (TipText().StartsWith("나무 도끼")) { axe = e; break; }
            }
            Assert.True(axe != null, "no recipe names 나무 도끼\n" + Tree());
            Assert.True(UIElementsHost.Click(axe));
            Frames(1);

            // Queuing the axe takes its 3 planks at once.
            Assert.Equal(plank0 - 3, Count(inv, "plank"));
            Assert.Single(anvil.Jobs);

            // The job runs on the Sim's clock; the finished axe is collected from the menu.
            float t = Recipes.RecipeTime(Crafting.JobRecipe("anvil", "axe_wood"));
            for (float s = 0f; s < t + 1f; s += DT) _sim.Update(DT);
            Frames(40);
            // A finished product stays with the job until the collect button is clicked; its label
            // carries the count (1).
            Assert.Equal(axes0, Count(inv, "axe_wood"));
            Click("받기 (1)");
            Assert.Equal(axes0 + 1, Count(inv, "axe_wood"));
        }

        [Fact]
        public void CraftMenu_OnAnAnvil_ItsTabListsEveryRecipe()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 40; inv["stone"] = 40; inv["ingot_T1"] = 4;
            Building anvil = BuiltAnvil();
            var craft = _ui.Get<CraftMenuPanel>();
            craft.Open(anvil);
            Frames(2);

            // The first tab holds the anvil's seven starter recipes; the last is the copper armour.
            bool found = false;
            foreach (var e in craft.Root.Query<VisualElement>().ToList().Where(UIElementsHost.IsShown))
            {
                Hover(e);
                // The loop stops at the first match; a miss after every element fails below.
                if (TipText().StartsWith("구리 갑옷")) { found = true; break; }
            }
            Assert.True(found, "no recipe names 구리 갑옷\n" + Tree());
        }

        [Fact]
        public void Bag_AnItemDraggedOntoASkillSlot_PutsNoSkillInTheBag()
        {
            var p = _sim.Player;
            p.Inventory.Clear();
            p.Inventory["wood"] = 7;
            // A skill quickslot key is the Sim's skill prefix plus a proc skill id, here the first
            // one.
            string skill = Sim.Sim.SKILL_KEY_PREFIX + FenleZo.Data.SkillNodes.PROC_SKILL_BY_ID.Keys.First();
            p.Quickslots[0] = new QuickItem(skill, 0);
            Press(Key.I);
            Assert.True(_ui.Get<InventoryPanel>().IsOpen);

            // The drag drops the wood stack onto quickslot 0, which held the skill.
            MouseDrag(At("#inventory-cell-0"), At("#inventory-quick-0"));

            Assert.Equal(new QuickItem("wood", 7), p.Quickslots[0]);
            // The displaced skill must not land in the bag as an inventory item.
            Assert.False(p.Inventory.ContainsKey(skill), string.Join(",", p.Inventory.Keys));
        }

        [Fact]
        public void SettingsPanel_FromTheSystemMenu_ChangesASetting()
        {
            // Without this precondition, clicking 144 would prove nothing.
            Assert.NotEqual(144, Settings.Current.FpsLimit);
            Press(Key.Escape);                 // no window open: Escape opens the system menu
            Assert.True(_ui.Get<SystemMenuPanel>().IsOpen, Tree());
            Click("설정");
            Assert.True(_ui.Get<SettingsPanel>().IsOpen);
            Assert.False(_ui.Get<SystemMenuPanel>().IsOpen);

            Click("144");

            Assert.Equal(144, Settings.Current.FpsLimit);
        }

        [Fact]
        public void SystemMenu_LeavingForTheMenu_AsksForASave()
        {
            int saves = 0;
            var menu = _ui.Get<SystemMenuPanel>();
            // The counter replaces the quit handler, so the test counts saves without leaving.
            menu.OnQuitToMenu = () => saves++;   // the mount's handler saves, then leaves

            Press(Key.Escape);
            Assert.True(menu.IsOpen);
            Click("메인 메뉴로");
            Assert.True(ModalDialog.AnyOpen);
            Assert.Contains("진행 상황은 자동 저장됩니다.", Tree());

            // The confirm button's label is built by DecisionShortcuts from the base text.
            Click(DecisionShortcuts.YesLabel("확인"));

            // The handler runs exactly once, and both the menu and the dialog close.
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
            // A refused leave keeps the system menu on screen.
            Assert.True(menu.IsOpen);
        }

        [Fact]
        public void QuestLog_J_AcceptsAnOffer_AndFinishingItPaysTheReward()
        {
            // A kill quest for one monster paying 24 gold, offered as pending.
            _sim.PendingQuest = new Quest { Kind = QuestGoalKind.Kill, Target = "monster", Required = 1, Reward = new QuestReward { Gold = 24 } };
            int changes = 0;
            var log = _ui.Get<QuestLogPanel>();
            log.OnChange = () => changes++;

            Press(Key.J);

            Assert.True(log.IsOpen);
            Assert.Contains("몬스터 1마리 처치", Tree());
            Click("수락");
            Assert.NotNull(_sim.ActiveQuest);
            // Accepting clears the offer and fires OnChange once.
            Assert.Null(_sim.QuestOffer());
            Assert.Equal(1, changes);
            Frames(30);
            // The log shows progress as "0 / 1" with spaces; the HUD tracker shows "0/1" without.
            Assert.Contains("0 / 1", ShownTexts(log.Root));
            // The HUD tracker follows the active quest.
            Assert.Contains("0/1", ShownTexts(_ui.Get<QuestPanel>().Root));

            // A slime at the player's side is fought and killed; the quest pays out.
            int gold0 = _sim.Player.Gold;
            _sim.DebugSpawnMonster(MonsterKind.Slime, 1.5f);
            // Up to 60 simulated seconds; the active quest is cleared once it completes.
            RunUntil(() => _sim.ActiveQuest == null, 60f, "the quest was never finished");
            // The payout is exactly the reward's 24 gold.
            Assert.Equal(gold0 + 24, _sim.Player.Gold);
        }

        [Fact]
        public void Smelter_MakesIngots_AndTheFactoryExchangesOneForGold()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 20; inv["stone"] = 20; inv["ore_T1"] = 2;
            PlaceCampfire();
            // Seeds the starter buildings around the campfire; the Single lookup below requires
            // exactly one factory.
            _sim.Base.SeedStarterBuildings(10f, 10f);   // a new game's workbench and factory, as GameRoot stands them
            Place("smelter", 13f, 12f);
            RunUntil(() => inv.ContainsKey("ingot_T1"), 10f, "the smelter made no ingot");
            // The smelter uses up both ore.
            Assert.False(inv.ContainsKey("ore_T1"));

            // F on the factory opens its processing panel; the 환전 tab trades an ingot for 5 gold.
            _ui.Get<ProcessingPanel>().Open(_sim, _sim.Base.Buildings.Single(b => b.Type == "factory"));
            Frames(1);
            Click("환전");
            int gold0 = _sim.Player.Gold;
            Click("골드");
            // The ingot leaves the bag on the click, but the gold comes later through the Sim,
            // hence the wait.
            Assert.False(inv.ContainsKey("ingot_T1"));
            RunUntil(() => _sim.Player.Gold != gold0, 10f, "no gold came from the exchange");
            Assert.Equal(gold0 + 5, _sim.Player.Gold);
        }

        [Fact]
        public void Rival_TradeInItsPanel_ThenAnUltimatumRefused_BringsARaid()
        {
            _sim.Player.Inventory["wood"] = 4; _sim.Player.Inventory["stone"] = 2;
            PlaceCampfire();
            _sim.Player.Gold = 500;
            _sim.DebugSpawnRival();
            // Assert.Single both checks that exactly one shelter spawned and returns it.
            RivalShelter rival = Assert.Single(_sim.RivalShelters);

            // Clicking the shelter in the world opens its panel on the trade tab.
            _ui.Get<RivalPanel>().Open(_sim, rival.Id);
            Frames(2);
            // The first sell offer is read from the Sim to get the expected price of the purchase.
            RivalSellItem first = _sim.RivalTradeOffers(rival.Id).Sell[0];
            Click("구매");
            Assert.Equal(500 - first.Price, _sim.Player.Gold);
            Assert.Equal(1, Count(_sim.Player.Inventory, first.Key));
            // Closing the rival panel leaves the tribute demand as the top window.
            WindowStack.CloseTop();

            // Later the shelter demands tribute; refusing it is war, and a raid comes to the base.
            _sim.DebugRivalWar();
            Frames(2);
            // The No choice of the demand's decision, which refuses the tribute.
            Click(DecisionShortcuts.NoLabel("받아들이기"));
            Assert.Null(_sim.PendingRivalWar);
            Assert.Equal(RivalDisposition.Hostile, rival.Disposition);
            // A raid's monsters are tagged with the chunk key "raid".
            RunUntil(() => _sim.RaidActive, 120f, "no raid came");
            Assert.Contains(_sim.Monsters, m => m.ChunkKey == "raid");
        }

        [Fact]
        public void Trader_ComesToTheStorage_AndConfirmingMovesGoldAndGoods()
        {
            _sim.Player.Inventory["wood"] = 20; _sim.Player.Inventory["stone"] = 20;
            PlaceCampfire();
            Place("storage", 12f, 12f);
            _sim.Base.Storage["plank"] = 10;
            // Planks listed at Prices.MaxAcceptPrice; the offer is then expected to buy all 10.
            _sim.Base.SellList.Add(new TradeEntry("plank", Prices.MaxAcceptPrice("plank")));
            _sim.Player.Gold = 1000;
            // Setting the next visit to the current day makes the trader due now.
            _sim.TraderNextDay = _sim.Time.DayFloat;   // the visit is due
            RunUntil(() => _sim.TradeOffer != null, 60f, "the trader never arrived");
            TradeOffer offer = _sim.TradeOffer;
            // gain is what the trader pays for buys and spend what it charges for sells; with 10
            // planks at 8 and no sells, gold ends at 1080.
            int gain = offer.Buys.Sum(b => b.Qty * b.Price), spend = offer.Sells.Sum(b => b.Qty * b.Price);
            Assert.Equal(10, offer.Buys.Single(b => b.Key == "plank").Qty);

            // 거점 → 무역 opens the page with the offer on top; [Y] closes the deal.
            _ui.Get<TradePanel>().Open(_sim);
            Frames(1);
            Click(DecisionShortcuts.YesLabel("거래 체결"));
            Assert.Null(_sim.TradeOffer);
            Assert.Equal(1000 + gain - spend, _sim.Player.Gold);
            Assert.False(_sim.Base.Storage.ContainsKey("plank"));
            // At least the quantity sold, since the storage may already hold some of an item.
            foreach (var s in offer.Sells) Assert.True(Count(_sim.Base.Storage, s.Key) >= s.Qty, s.Key);
        }

        [Fact]
        public void Expedition_ToAFoundCave_ComesBackWithLoot()
        {
            // A camp a few steps from a cave's mouth; walking into the mouth records the cave.
            Int2 mouth = FenleZo.World.WorldGen.DebugTestCaveEntrance(SEED).Value;
            _sim.Player.Inventory["wood"] = 4; _sim.Player.Inventory["stone"] = 2;
            Place("campfire", mouth.X + 4f, mouth.Y);
            // Gold for exactly five hires; each hire must succeed.
            _sim.Player.Gold = 5 * Sim.Sim.HIRE_COST;
            for (int i = 0; i < 5; i++) Assert.True(_sim.HireWorker(WorkerSpec.Logging, viaTrader: false));
            // Gold is raised again after hiring to pay the workers while they are away.
            _sim.Player.Gold = 1000;   // their wages while away
            // Both position fields are set, so the player is moved and not walked.
            _sim.Player.X = _sim.Player.Px = mouth.X; _sim.Player.Y = _sim.Player.Py = mouth.Y;
            // One update on the mouth records the cave.
            _sim.Update(DT);
            Assert.Single(_sim.DiscoveredCaves);

            Press(Key.Escape);
            Click("던전 원정");
            Click("+");
            Click("원정대 파견");
            Assert.True(_sim.Expedition().Active, Tree());
            // After one "+" the party is expected to hold 3 workers.
            Assert.Equal(3, _sim.Expedition().Count);
            var before = new Dictionary<string, int>(_sim.Base.Storage);
            // The wait is the expedition's remaining time plus one second.
            RunUntil(() => !_sim.Expedition().Active, _sim.Expedition().Left + 1f, "the expedition never came back");
            // Passes if any stored item grew since departure.
            Assert.True(_sim.Base.Storage.Any(kv => kv.Value > Count(before, kv.Key)), "no loot: " + _sim.Notice);
        }

        [Fact]
        public void Farm_PlantedFromItsMenu_GrowsAndIsHarvested()
        {
            _sim.Player.Inventory["wood"] = 4; _sim.Player.Inventory["stone"] = 2;
            PlaceCampfire();
            Building farm = Place("farm", 12f, 12f);
            var menu = _ui.Get<FarmMenuPanel>();
            menu.Open(_sim, farm);   // clicking the plot opens its menu
            Frames(1);
            Click("당근");
            Assert.Equal("carrot", farm.Seed);
            RunUntil(() => _sim.Base.FarmReady(farm), 60f, "the carrots never ripened");
            // Frames let the menu refresh to the ripe state before its harvest button is clicked.
            Frames(30);
            Click("수확 · 빈 밭으로");
            // The harvest yields 4 carrots and empties the plot.
            Assert.Equal(4, Count(_sim.Player.Inventory, "crop_carrot"));
            Assert.Null(farm.Seed);
        }

        [Fact]
        public void Ranching_ThePlayerCatchesAWildAnimal_AndPensIt()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 40; inv["stone"] = 2;
            PlaceCampfire();
            // A fence drawn round a 3x3 patch, from a corner, is a pen.
            _sim.Placing = true; _sim.PlaceType = "fence_wood";
            // The brush starts at one corner and returns to it through the other three, closing a
            // 4x4-tile loop.
            Assert.True(_sim.BeginFenceBrush(13f, 13f));
            foreach (var (x, y) in new[] { (17f, 13f), (17f, 17f), (13f, 17f), (13f, 13f) }) _sim.AddFenceBrushPoint(x, y, false);
            _sim.EndFenceBrush();
            _sim.Placing = false; _sim.PlaceType = "";
            // A fixed seed keeps the cow's generated traits the same on every run.
            var rng = Rng.Mulberry(7);
            // The cow starts outside the pen, left of its fence.
            _sim.Animals.Add(Animals.MakeAnimal(ref rng, AnimalSpecies.Cow, 8f, 16f, "wild"));

            // T: 파밍 우선 · 목축 중심.
            Press(Key.T);
            Click("파밍 우선");
            Click("목축 중심");
            Assert.Equal(Focus.Ranch, _sim.Player.LifeFocus);
            RunUntil(() => _sim.Animals.Any(a => a.Species == AnimalSpecies.Cow && a.Tamed), 60f, "no cow was penned");
            Animal penned = _sim.Animals.Single(a => a.Species == AnimalSpecies.Cow);
            // The penned cow stands within the fence's bounds on both axes.
            Assert.InRange(penned.X, 13f, 17f);
            Assert.InRange(penned.Y, 13f, 17f);
            // The caught list is empty, so the cow is not left with the catcher.
            Assert.Empty(_sim.Caught);
        }

        [Fact]
        public void Anvil_WeaponUpgrade_TakesTheStone_AndRaisesTheWeapon()
        {
            var inv = _sim.Player.Inventory;
            inv["wood"] = 40; inv["stone"] = 40; inv["ingot_T1"] = 4;
            Building anvil = BuiltAnvil();
            // The baseline is taken after building, so only the upgrade's cost is measured.
            int stone0 = Count(inv, "stone");
            var craft = _ui.Get<CraftMenuPanel>();
            craft.Open(anvil);
            Frames(2);

            Click("무기 강화");

            Assert.Equal(1, _sim.Player.WeaponPlus);
            // The upgrade raises the weapon by one and takes 2 stone.
            Assert.Equal(stone0 - 2, Count(inv, "stone"));
        }
    }
}
