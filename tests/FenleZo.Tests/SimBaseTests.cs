/*
 * Covers base building, crafting, base upgrades and power, each test on a new Sim. SimWithBase
 * fills the player's inventory from a bag, then places a campfire at (10,10) to found a base, so
 * every later cost check subtracts the campfire's cost first. Placement always runs in one order:
 * set PlaceType or PlaceBlueprintId, then SetPlaceHover, then PlaceBuilding. The follow-up
 * buildings sit a few tiles from the campfire, or at (200,200) for the refused case.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Sim;
using Xunit;

namespace FenleZo.Tests
{
    // Sim points a few static hooks (SimDefs.MoveBlocked, ...) at the newest instance, so tests
    // that build a Sim do not run side by side.
    [CollectionDefinition("Sim", DisableParallelization = true)]
    public sealed class SimCollection { }

    /// <summary>
    /// Shares the "Sim" collection with SimTests, which also builds Sim instances, so the two
    /// classes never run at the same time.
    /// </summary>
    [Collection("Sim")]
    public class SimBaseTests
    {
        /// <summary>
        /// A missing key reads as 0. This lets the checks compare against stacks that were spent
        /// down and removed, and against costs that do not list that item.
        /// </summary>
        static int Count(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;

        /// <summary>A campfire (a new base) and then a workbench inside its territory.</summary>
        static Sim.Sim SimWithBase(Dictionary<string, int> bag)
        {
            var sim = new Sim.Sim(1234);
            foreach (var kv in bag) sim.Player.Inventory[kv.Key] = kv.Value;
            // The campfire founds the base that the later buildings must fall inside.
            sim.PlaceType = "campfire";
            sim.SetPlaceHover(10f, 10f);
            // Asserted here so that each test can rely on the campfire's cost already being taken
            // from the bag.
            Assert.True(sim.PlaceBuilding());
            return sim;
        }

        [Fact]
        public void PlaceBuilding_OnTheBase_SpendsItsMaterials()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 20, ["stone"] = 10 });
            Assert.Single(sim.Base.Bases);

            sim.PlaceType = "workbench";
            sim.SetPlaceHover(13f, 10f);
            // (13,10) is three tiles east of the campfire, inside its territory.
            Assert.True(sim.PlaceBuilding());

            var inv = sim.Player.Inventory;
            var camp = BaseDefs.Def("campfire").Cost;
            var bench = BaseDefs.Def("workbench").Cost;
            // With 20 wood, a campfire costing c wood and a workbench costing w wood, 20 − c − w
            // must remain. Count turns a cost without wood into 0.
            Assert.Equal(20 - Count(camp, "wood") - Count(bench, "wood"), Count(inv, "wood"));
            Assert.Equal(10 - Count(camp, "stone") - Count(bench, "stone"), Count(inv, "stone"));
            var b = Assert.Single(sim.Base.Buildings);
            Assert.Equal("workbench", b.Type);
            Assert.False(BaseDefs.IsBuilt(b));          // a workbench starts as a construction site
        }

        [Fact]
        public void PlaceBuilding_WithoutEnoughMaterials_TakesNothing()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 7, ["stone"] = 2 });
            int woodLeft = Count(sim.Player.Inventory, "wood");
            // Checks the premise first: the campfire left less wood than the workbench needs.
            // Since (13,10) is accepted in the test above, the refusal here comes from the cost.
            Assert.True(woodLeft < Count(BaseDefs.Def("workbench").Cost, "wood"));

            sim.PlaceType = "workbench";
            sim.SetPlaceHover(13f, 10f);
            // PlaceValid, read after the hover, already reports the refusal before anything is
            // spent.
            Assert.False(sim.PlaceValid);
            Assert.False(sim.PlaceBuilding());
            Assert.Equal(woodLeft, Count(sim.Player.Inventory, "wood"));
            Assert.Empty(sim.Base.Buildings);
        }

        [Fact]
        public void PlaceBuilding_OutsideTheTerritory_IsRefused()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 40, ["stone"] = 10 });
            int wood = Count(sim.Player.Inventory, "wood");
            sim.PlaceType = "workbench";
            // (200,200) lies far from the campfire at (10,10), outside its territory. The wood
            // count must be unchanged.
            sim.SetPlaceHover(200f, 200f);
            Assert.False(sim.PlaceBuilding());
            Assert.Equal(wood, Count(sim.Player.Inventory, "wood"));
        }

        [Fact]
        public void RaisedFence_KeepsItsHeightAndThickness_WhenTheSaveLoads()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 40, ["stone"] = 10 });
            var inv = sim.Player.Inventory;
            // The fence chain starts at (12,10) and is extended to (15,10), paid from the
            // inventory and the base storage.
            var fence = sim.Base.StartFenceChain(12f, 10f, inv, "fence_wood", sim.Base.Storage);
            Assert.True(sim.Base.AppendFenceChain(fence, 15f, 10f, inv, sim.Base.Storage));
            // The fence is selected before the height and thickness adjustments are made.
            sim.SelectBuilding(fence);
            Assert.True(sim.AdjustFenceHeight(0.5f));
            Assert.True(sim.AdjustFenceThickness(0.5f));

            // A second Sim with the same seed receives only the building list, as a save would
            // hand it over. Single shows the whole chain loads as one building with Hmul and Tmul
            // at 1.5.
            var again = new Sim.Sim(1234);
            again.Base.LoadBuildings(sim.Base.Buildings);
            var back = Assert.Single(again.Base.Buildings);
            Assert.Equal(1.5f, back.Hmul);
            Assert.Equal(1.5f, back.Tmul);
        }

        /// <summary>
        /// Each craft takes 4 planks and 1 rope. The two craft tests give 6 planks and 1 rope
        /// (enough), then 3 planks and no rope (short).
        /// </summary>
        static Blueprint TestBlueprint() => new Blueprint
        {
            Id = "simbase_crate", Name = "상자", Kind = BlueprintKind.Building,
            Bom = new Dictionary<string, int> { ["plank"] = 4, ["rope"] = 1 },
        };

        [Fact]
        public void CraftBlueprintItem_TurnsInputsIntoAnOutput()
        {
            var sim = new Sim.Sim(77);
            var inv = sim.Player.Inventory;
            inv["plank"] = 6; inv["rope"] = 1;
            var bp = TestBlueprint();

            // 6 − 4 leaves 2 planks and 1 − 1 leaves no rope. The output lands under the key
            // BlueprintItemKey builds from the blueprint Id.
            var r = sim.CraftBlueprintItem(bp);

            Assert.True(r.Ok);
            Assert.Equal(2, Count(inv, "plank"));
            Assert.False(inv.ContainsKey("rope"));      // empty stacks are removed
            Assert.Equal(1, Count(inv, SkinRegistry.BlueprintItemKey(bp.Id)));
        }

        [Fact]
        public void CraftBlueprintItem_ShortOfMaterials_ReportsMissingAndKeepsTheBag()
        {
            var sim = new Sim.Sim(77);
            var inv = sim.Player.Inventory;
            inv["plank"] = 3;
            var bp = TestBlueprint();

            // Missing holds the shortfall for each input: 4 − 3 = 1 plank and 1 − 0 = 1 rope. The
            // bag keeps all 3 planks.
            var r = sim.CraftBlueprintItem(bp);

            Assert.False(r.Ok);
            Assert.Equal(1, r.Missing["plank"]);
            Assert.Equal(1, r.Missing["rope"]);
            Assert.Equal(3, Count(inv, "plank"));
            Assert.False(inv.ContainsKey(SkinRegistry.BlueprintItemKey(bp.Id)));
        }

        [Fact]
        public void SeedHouse_PaidFromStorage_GivesTwoBedsAndASurvivorOffer()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 4, ["stone"] = 2 });
            var bp = SeedBuildings.All.Find(b => b.Id == "seed_house_s");   // 오두막
            SkinRegistry.AddBlueprint(bp);                                 // as GameRoot registers the seed blueprints
            // Storage is filled with exactly the bill of materials. After placing, every Bom key
            // must be gone from storage.
            foreach (var kv in bp.Bom) sim.Base.Storage[kv.Key] = kv.Value;
            sim.Base.Storage["berry"] = 10;                                // food enough to take people in

            sim.PlaceBlueprintId = bp.Id;
            sim.SetPlaceHover(13f, 10f);
            // sim.Notice serves as the failure message, so a refusal shows the Sim's own reason.
            Assert.True(sim.PlaceBlueprintBuilding(), sim.Notice);
            foreach (var k in bp.Bom.Keys) Assert.False(sim.Base.Storage.ContainsKey(k), k);

            var house = sim.Base.Buildings[sim.Base.Buildings.Count - 1];
            // Up to 3000 steps of 0.1 s, that is 300 s of sim time, stopping as soon as the house
            // counts as built.
            for (int i = 0; i < 3000 && !BaseDefs.IsBuilt(house); i++) sim.Update(0.1f);
            Assert.Equal(2, sim.ShelterCapacity());
            // Then up to 10 s more for a survivor offer to appear.
            for (int i = 0; i < 100 && sim.PendingOffer == null; i++) sim.Update(0.1f);
            Assert.NotNull(sim.PendingOffer);
        }

        [Fact]
        public void CampfireCooking_QueuesTicksAndCollects()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 4, ["stone"] = 2, ["meat"] = 3 });
            var baseHost = sim.Base.Bases[0];
            // href names the base's campfire as the crafting host for the queue and collect calls
            // below.
            var href = sim.CraftHostRefOf(baseHost, "campfire");

            // Queuing 2 cooked_meat takes one meat per job at once: 3 − 2 = 1 meat left, with two
            // jobs on the base.
            Assert.Equal(2, sim.QueueCraftAt(href, "cooked_meat", 2));
            Assert.Equal(1, Count(sim.Player.Inventory, "meat"));
            Assert.Equal(2, baseHost.Jobs.Count);

            // Only the front job runs; each cooks in its recipe time.
            float t = Recipes.RecipeTime(Crafting.JobRecipe("campfire", "cooked_meat"));
            // Ticking 0.01 s past one recipe time finishes the front job only, leaving one job
            // queued.
            Crafting.TickCraft(baseHost, "campfire", t + 0.01f);
            Assert.Single(baseHost.Jobs);
            Assert.True(sim.CollectCraftAt(href));
            Assert.Equal(1, Count(sim.Player.Inventory, "cooked_meat"));
            Assert.False(sim.CollectCraftAt(href));   // nothing left to collect
        }

        [Fact]
        public void BaseUpgrade_NeedsTheBiomeSpecialty_AndRaisesTheTier()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 100, ["stone"] = 100 });
            var b = sim.Base.Bases[0];
            var inv = sim.Player.Inventory;
            var spec = sim.Base.SpecialtyOf(b);
            var cost = sim.Base.GetUpgradeCost(b);

            Assert.False(sim.Base.CanUpgrade(b, inv));   // no specialty yet
            // Exactly cost.Spec of the specialty is given, so the upgrade uses all of it and the
            // key disappears.
            inv[spec.Key] = cost.Spec;
            Assert.True(sim.Base.Upgrade(b, inv));
            Assert.Equal(2, b.Tier);
            Assert.False(inv.ContainsKey(spec.Key));
            // Wood left is 100, minus the campfire's wood, minus the upgrade's wood in cost.Res,
            // all taken from the same inventory.
            Assert.Equal(100 - Count(BaseDefs.Def("campfire").Cost, "wood") - Count(cost.Res, "wood"), Count(inv, "wood"));
        }

        [Fact]
        public void DiagonalWireLine_CarriesGeneratorPowerToALamp()
        {
            var sim = SimWithBase(new Dictionary<string, int> { ["wood"] = 40, ["stone"] = 40, ["ingot_T1"] = 20 });
            sim.Base.Bases[0].Tier = 2;                  // generators unlock at tier 2
            var inv = sim.Player.Inventory;
            // Workbench, generator and lamp are placed in this order. The type is the failure
            // message for whichever one is refused.
            foreach (var (type, x, y) in new[] { ("workbench", 13f, 10f), ("generator", 10f, 14f), ("lamp", 14f, 16f) })
            {
                sim.PlaceType = type;
                sim.SetPlaceHover(x, y);
                Assert.True(sim.PlaceBuilding(), type);
            }
            // Power flows only between wires that share an edge, so a diagonal drag must lay a
            // stair of wires: (11,14) to (13,16) is 5 tiles, 4 steps from the generator's side.
            Assert.Equal(5, sim.Base.PlaceWireLine(11f, 14f, 13f, 16f, inv, sim.Base.Storage));
            sim.Base.Update(0.1f, inv);                  // the generator has fuel debt below 1 → on

            var lamp = sim.Base.Buildings.Find(b => b.Type == "lamp");
            Assert.True(sim.Base.GenFueled);
            // The lamp's tile (13,16) is the last tile of the wire stair, and it must read power
            // 1.
            Assert.Equal(1, sim.Base.PowerAt(13f, 16f));
            Assert.True(sim.Base.LampLit(lamp));
        }
    }
}
