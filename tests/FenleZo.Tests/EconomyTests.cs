using System;
using System.Collections.Generic;
using System.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Render;
using FenleZo.Sim;
using FenleZo.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    /// <summary>What the build menu, the seed blueprints and the builder ask for can be had from the world.</summary>
    [Collection("Sim")]
    public class EconomyTables
    {
        /// <summary>
        /// What the world hands out with no building: gathering (trees, rocks and ore veins of the
        /// tiers WorldGen places, the extras a break rolls in Sim.Gathering.cs, each biome's specialty), drops
        /// (Sim.Loot's bone and hide, slime jelly, hunted meat), eggs, fruit, the farm's crops and
        /// water fetched at the shore.
        /// </summary>
        static HashSet<string> WorldGives()
        {
            var w = new HashSet<string> { SimDefs.ItemKey(ResourceNodeType.Tree, 0), SimDefs.ItemKey(ResourceNodeType.Rock, 0) };
            for (int tier = 0; tier <= 4; tier++) w.Add(SimDefs.ItemKey(ResourceNodeType.OreVein, tier));
            w.UnionWith(new[] { "flint", "charcoal", "berry", "sapling", "magnet", "bone", "hide", "jelly", "meat", "egg", "fruit", "food_crop", "water" });
            foreach (var sp in Biomes.SPECIALTY.Values) if (sp.Key != "") w.Add(sp.Key);
            foreach (var id in Crops.CROPS.Keys) w.Add(Crops.CropItem(id));
            return w;
        }

        static bool Payable(HashSet<string> have, IEnumerable<string> bill) => bill.All(have.Contains);

        /// <summary>
        /// Walks the tables to a fixed point: a building's recipes count once the building can be
        /// had — the new game's starters, or a build-menu cost or seed blueprint bill that is payable.
        /// </summary>
        static HashSet<string> Reachable()
        {
            var have = WorldGives();
            var start = new BaseSystem();
            start.SeedStarterBuildings(0f, 0f);
            var hosts = new HashSet<string>(start.Buildings.Select(b => b.Type));
            for (bool grew = true; grew;)
            {
                int n = have.Count + hosts.Count;
                foreach (var kv in BaseDefs.MANUAL_DEFS)
                    if ((!kv.Value.NeedWorkbench || hosts.Contains("workbench")) && Payable(have, kv.Value.Cost.Keys)) hosts.Add(kv.Key);
                foreach (var bp in SeedBuildings.All)
                    if (Payable(have, BlueprintStats.BomOf(bp).Keys)) hosts.Add(bp.BuildingRole);
                if (hosts.Contains("factory"))
                    foreach (var c in Processing.MATERIAL_CRAFTS) if (Payable(have, c.In.Keys)) have.Add(c.Out);
                foreach (var kv in Recipes.BUILDING_RECIPES)
                    if (hosts.Contains(kv.Key))
                        foreach (var r in kv.Value) if (Payable(have, r.Inputs.Select(i => i.Item))) have.Add(r.Result.Item);
                foreach (var kv in BaseSystem.AUTO_PROCESS)
                    if (hosts.Contains(kv.Key) && have.Contains(kv.Value.In)) have.Add(kv.Value.Out);
                grew = have.Count + hosts.Count > n;
            }
            return have;
        }

        [Fact]
        public void EveryBill_OfTheBuildMenuSeedBlueprintsAndBuilder_CanBeHadInPlay()
        {
            var have = Reachable();
            var missing = new List<string>();
            void Need(string what, IEnumerable<string> bill) { foreach (var k in bill) if (!have.Contains(k)) missing.Add(what + ": " + k); }

            foreach (var cat in ControlDefs.PLACE_CATS)
                foreach (var t in cat.Types) Need(t, BaseDefs.Def(t).Cost.Keys);
            foreach (var bp in SeedBuildings.All) Need(bp.Id, BlueprintStats.BomOf(bp).Keys);
            foreach (var u in BaseDefs.UPGRADE_COST) Need("거점 단계", u.Res.Keys);
            // The builder knows its seed materials from the start, and its 집 tool walls a house in plaster.
            Need("builder", Sim.Sim.SEED_BUILDER_MATS.Append("plaster"));

            Assert.True(missing.Count == 0, string.Join("\n", missing));
        }

        [Fact]
        public void Tables_NameOnlyItemsTheGameKnows()
        {
            var keys = new List<(string table, string key)>();
            foreach (var kv in BaseDefs.MANUAL_DEFS) keys.AddRange(kv.Value.Cost.Keys.Select(k => ("MANUAL_DEFS " + kv.Key, k)));
            foreach (var u in BaseDefs.UPGRADE_COST) keys.AddRange(u.Res.Keys.Select(k => ("UPGRADE_COST", k)));
            foreach (var c in Processing.MATERIAL_CRAFTS)
            {
                keys.AddRange(c.In.Keys.Select(k => ("MATERIAL_CRAFTS " + c.Out, k)));
                if (c.Out != "gold") keys.Add(("MATERIAL_CRAFTS", c.Out));    // gold is paid as coin (Sim.TickProc)
            }
            foreach (var kv in Recipes.BUILDING_RECIPES)
                foreach (var r in kv.Value)
                {
                    keys.Add(("BUILDING_RECIPES " + kv.Key, r.Result.Item));
                    keys.AddRange(r.Inputs.Select(i => ("BUILDING_RECIPES " + kv.Key + " " + r.Id, i.Item)));
                }
            keys.AddRange(Prices.TRADER_OFFER_POOL.Select(k => ("TRADER_OFFER_POOL", k)));

            // ItemMeta files an unknown key under 기타 with the raw key as its name.
            var unknown = keys.Where(e => ItemMeta.Of(e.key).Cat == "기타").Select(e => e.table + ": " + e.key).Distinct().ToList();
            Assert.True(unknown.Count == 0, string.Join("\n", unknown));
        }

        [Fact]
        public void StarterBuildings_StandOnce_AndKeepTheFirstCampfirePlaceable()
        {
            var sim = new Sim.Sim(1234);
            sim.Base.SeedStarterBuildings(10f, 10f);
            sim.Base.SeedStarterBuildings(10f, 10f);
            Assert.Equal(new[] { "factory", "workbench" }, sim.Base.Buildings.Select(b => b.Type).OrderBy(t => t));
            Assert.All(sim.Base.Buildings, b => Assert.True(b.Starter && BaseDefs.IsBuilt(b)));
            Assert.True(sim.Base.HasWorkbench());

            // The campfire is no zoned building, so the pioneer rule lost to the starters does not bind it.
            foreach (var kv in BaseDefs.Def("campfire").Cost) sim.Player.Inventory[kv.Key] = kv.Value;
            sim.PlaceType = "campfire";
            sim.SetPlaceHover(60f, 60f);
            Assert.True(sim.PlaceBuilding());
            Assert.Single(sim.Base.Bases);
        }
    }

    /// <summary>A new world from the player's start: the starters stand there and the factory processes.</summary>
    [Collection("RenderUi")]
    public class EconomyNewGame : IDisposable
    {
        readonly Sim.Sim _sim;

        public EconomyNewGame(RenderUiBoot boot)
        {
            if (GameRoot.I == null) RenderUiBoot.LoadGame();
            RunFrames(() => GameRoot.I != null && GameRoot.I.Ready && UIRoot.I != null
                && UIRoot.I.Get<CraftMenuPanel>()?.OnOpenProcessing != null, "game ready and the world UI wired");
            _sim = GameRoot.I.Sim;
        }

        public void Dispose()
        {
            foreach (var k in Keyboard.current.allKeys) Keyboard.current.SetKey(k.keyCode, false);
            UIRoot.I?.Get<ProcessingPanel>()?.Close();
            if (GameRoot.I != null) UnityEngine.Object.Destroy(GameRoot.I.gameObject);
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void NewGame_StartersStandAtTheStart_AndFOnTheFactoryProcessesIntoStorage()
        {
            var b = _sim.Base;
            Assert.True(b.HasWorkbench());
            Building factory = b.Buildings.Single(x => x.Type == "factory");
            Assert.True(factory.Starter);
            Assert.InRange(BaseDefs.Hyp(factory.Gx - b.HomeX, factory.Gy - b.HomeY), 0f, 2f);

            // F with the pointer on the factory opens the processing panel.
            var cam = FollowCamera.I.Cam;
            Vector3 wp = RenderConst.TileToWorld(factory.Gx, factory.Gy);
            wp.y = PlacementPick.GroundY(GameRoot.I.WorldSeed, factory.Gx, factory.Gy, false) + 0.5f;
            Vector3 sp = cam.WorldToScreenPoint(wp);
            Mouse.current.SetPosition(new Vector2(sp.x, sp.y));
            Frames(5);
            Press(Key.F);
            var proc = UIRoot.I.Get<ProcessingPanel>();
            Assert.True(proc.IsOpen, "F did not open the processing panel\n" + Tree());

            _sim.Player.Inventory["wood"] = 2;
            b.Storage.TryGetValue("plank", out int planks);
            Click("판자");
            Assert.Single(factory.ProcJobs);
            Assert.False(_sim.Player.Inventory.ContainsKey("wood"));
            RunFrames(() => factory.ProcJobs.Count == 0, "the plank job finished");
            Assert.Equal(planks + 2, b.Storage["plank"]);
        }
    }
}
