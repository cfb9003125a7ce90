/*
 * Drives one scenario per test through new Sim instances and repeated Update calls: moving,
 * gathering, hiring and assigning workers, combat, a skill, tool lending, world events and rival
 * shelters. It also covers the save round trips for workers, rivals and caught animals, and
 * offline catch-up. NewSim reseeds SimDefs with the same SEED the Sim is built from.
 * LoadChunksAroundPlayer feeds the Sim nodes from WorldGen for that seed. The waiting loops step
 * by DT and stop as soon as the awaited state appears, with an iteration cap that fails the test
 * if it never does.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;
using Xunit;

namespace FenleZo.Tests
{
    // The game's main jobs, each driven through new Sim(seed) and its own Update loop.
    [Collection("Sim")]
    public class SimTests
    {
        /// <summary>
        /// SEED goes to the Sim, to SimDefs.SeedRandom and to WorldGen.GenerateChunk, so the
        /// spawned chunks belong to the world the Sim was built with.
        /// </summary>
        const int SEED = 1234;
        /// <summary>
        /// Each Update advances 0.1 s, so a loop cap of 300 steps is 30 s of sim time.
        /// </summary>
        const float DT = 0.1f;

        static int Count(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;

        static Sim.Sim NewSim()
        {
            // Reseeded before each Sim, so a test's random draws start from SEED whatever ran
            // before it.
            SimDefs.SeedRandom(SEED);
            return new Sim.Sim(SEED);
        }

        static void Run(Sim.Sim sim, float seconds)
        {
            // Steps by DT until the elapsed time reaches seconds; 1 s is about ten steps.
            for (float t = 0f; t < seconds; t += DT) sim.Update(DT);
        }

        /// <summary>Spawns the chunks around the player the way Render's ChunkStreamer does.</summary>
        static void LoadChunksAroundPlayer(Sim.Sim sim)
        {
            // Covers the 3×3 chunks around the player's chunk, each generated from SEED. Only the
            // nodes of each chunk go to SpawnChunk.
            Int2 c = Coords.WorldToChunk(sim.Player.X, sim.Player.Y);
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    sim.SpawnChunk(c.X + dx, c.Y + dy, WorldGen.GenerateChunk(SEED, c.X + dx, c.Y + dy).Nodes);
        }

        // SetPlayerMove only records the stick input (InMX/InMY); nothing in Sim integrates it (the
        // player is AI-driven and the input layer always sends 0,0), so the player is moved here
        // through its move order, the path Sim has.
        [Fact]
        public void OrderMoveTo_MovesThePlayerToTheTile()
        {
            var sim = NewSim();
            sim.Update(DT);
            var p = sim.LocalPlayer;
            float x0 = p.X, y0 = p.Y;
            // The goal is the tile about 4 units east of the start, both coordinates rounded with
            // MathJs.Round.
            float gx = MathJs.Round(x0 + 4f), gy = MathJs.Round(y0);
            sim.SetPlayerMove(0f, 0f);
            sim.OrderMoveTo(gx, gy);
            Assert.NotNull(sim.MovePath);

            // Steps until within 0.5 units of the goal (squared distance 0.25), at most 200 steps
            // or 20 s.
            for (int i = 0; i < 200 && ((p.X - gx) * (p.X - gx) + (p.Y - gy) * (p.Y - gy)) > 0.25f; i++) sim.Update(DT);

            Assert.True(p.X > x0 + 2f, $"player at {p.X},{p.Y} from {x0},{y0}");
            // The final check allows squared distance 0.5, about 0.71 units, which is looser than
            // the loop's stop.
            Assert.True((p.X - gx) * (p.X - gx) + (p.Y - gy) * (p.Y - gy) <= 0.5f);
        }

        [Fact]
        public void OrderGather_OnATree_PutsItsItemInTheInventory()
        {
            var sim = NewSim();
            sim.Update(DT);
            LoadChunksAroundPlayer(sim);
            var p = sim.Player;
            ResourceNode tree = null; float best = float.MaxValue;
            foreach (var n in sim.Nodes)
            {
                // Picks the nearest tree by squared distance, skipping charred ones.
                if (n.Type != ResourceNodeType.Tree || n.Charred) continue;
                float d = (n.X - p.X) * (n.X - p.X) + (n.Y - p.Y) * (n.Y - p.Y);
                if (d < best) { best = d; tree = n; }
            }
            Assert.NotNull(tree);
            // The item key is built from the tree's type and tier, so the count below tracks that
            // one item.
            string item = SimDefs.ItemKey(tree.Type, tree.Tier);
            int before = Count(p.Inventory, item);

            sim.OrderGather(tree.Id);
            // Up to 600 steps, or 60 s, stopping as soon as the count rises.
            for (int i = 0; i < 600 && Count(p.Inventory, item) <= before; i++) sim.Update(DT);

            Assert.True(Count(p.Inventory, item) > before, $"no {item} after gathering tree {tree.Id}");
        }

        [Fact]
        public void HireWorker_ThenSetWorkerJob_SetsTheWorkerToThatWork()
        {
            var sim = NewSim();
            sim.Update(DT);
            LoadChunksAroundPlayer(sim);
            // Gold is the fee plus 50, so the check below shows exactly HIRE_COST was taken.
            sim.Player.Gold = Sim.Sim.HIRE_COST + 50;
            int gold0 = sim.Player.Gold;

            Assert.True(sim.HireWorker(WorkerSpec.Logging, viaTrader: false));
            Assert.Equal(gold0 - Sim.Sim.HIRE_COST, sim.Player.Gold);
            var w = Assert.Single(sim.Workers);
            Assert.True(w.Hired);

            sim.SetWorkerJob(w.Id, WorkerJob.Wood);
            Assert.Equal(WorkerJob.Wood, w.Job);
            Assert.Equal(WorkerState.Idle, w.State);

            // A wood job sends the worker to a tree and nothing else.
            bool working = false;
            for (int i = 0; i < 300 && !working; i++)
            {
                sim.Update(DT);
                // A target while in ToNode or Gather means the worker has picked work. The node it
                // found must be a tree, or the assert fails at once.
                if (w.TargetId.HasValue && (w.State == WorkerState.ToNode || w.State == WorkerState.Gather))
                {
                    var node = sim.Nodes.Find(n => n.Id == w.TargetId.Value);
                    if (node != null) { Assert.Equal(ResourceNodeType.Tree, node.Type); working = true; }
                }
            }
            Assert.True(working, $"worker stayed {w.State}");
        }

        [Fact]
        public void DebugSpawnMonster_BesideThePlayer_AttacksIt()
        {
            var sim = NewSim();
            sim.Update(DT);
            var p = sim.LocalPlayer;
            float hp0 = p.Hp, lowest = p.Hp;
            // DebugSpawnMonster returns an orc that is already listed in Monsters and aggressive.
            var m = sim.DebugSpawnMonster(MonsterKind.Orc, 1.5f);
            Assert.Contains(m, sim.Monsters);
            Assert.True(m.Aggro);

            // Keeps the lowest hp seen over up to 300 steps, so any single hit passes even if hp
            // later rises.
            for (int i = 0; i < 300 && lowest >= hp0; i++)
            {
                sim.Update(DT);
                if (p.Hp < lowest) lowest = p.Hp;
                // The player fights back; should it win first, the next one steps in.
                if (!sim.Monsters.Contains(m) || m.Hp <= 0f) m = sim.DebugSpawnMonster(MonsterKind.Orc, 1.5f);
            }
            Assert.True(lowest < hp0, $"hp stayed {hp0}");
        }

        [Fact]
        public void CastSkillId_Whirlwind_HitsTheMonstersAroundThePlayer()
        {
            var sim = NewSim();
            sim.Update(DT);
            var p = sim.LocalPlayer;
            p.Inventory["copper_sword"] = 1;
            sim.EquipWeaponKey("copper_sword");
            p.OwnedFragments.Add("sk_w_whirlwind");
            p.Resources = p.MaxResources;
            // (fx, fy) is the player's facing as a unit vector. The far orc is placed 6 units
            // ahead and the near one 1.5 units behind.
            float fx = Mathf.Cos(p.Facing), fy = Mathf.Sin(p.Facing);
            var far = sim.DebugSpawnMonster(MonsterKind.Orc, 1f);
            far.X = p.X + fx * 6f; far.Y = p.Y + fy * 6f;
            var near = sim.DebugSpawnMonster(MonsterKind.Orc, 1f);
            near.X = p.X - fx * 1.5f; near.Y = p.Y - fy * 1.5f;
            // The far orc is the target. The checks below show the whirlwind hits the orc beside
            // the player and leaves the target untouched.
            sim.SetPlayerTarget(far.Id);

            // WarnNotice followed by Notice is the failure message, giving the Sim's reason if the
            // cast is refused.
            Assert.True(sim.CastSkillId("sk_w_whirlwind"), sim.WarnNotice + sim.Notice);

            Assert.True(near.Hp < near.MaxHp, $"the monster beside the player kept {near.Hp}");
            Assert.Equal(far.MaxHp, far.Hp);
        }

        [Fact]
        public void LentTool_WornOut_IsNotLentAgainWhileTheWorkerGathers()
        {
            var sim = NewSim();
            sim.Update(DT);
            LoadChunksAroundPlayer(sim);
            sim.Player.Gold = Sim.Sim.HIRE_COST;
            Assert.True(sim.HireWorker(WorkerSpec.Logging, viaTrader: false));
            var w = sim.Workers[0];
            sim.SetWorkerJob(w.Id, WorkerJob.Wood);
            // The anvil is placed at the player's position and added straight to the building
            // list. Its ToolPool receives the deposited axe.
            var anvil = new Building { Type = "anvil", Name = "대장간", Gx = sim.Player.X, Gy = sim.Player.Y };
            sim.Base.Buildings.Add(anvil);
            sim.Player.Inventory["axe_wood"] = 1;
            Assert.True(sim.DepositTool(anvil, "axe_wood"));
            // Waits up to 30 s for the worker to take the axe from the anvil.
            for (int i = 0; i < 300 && w.Tool == null; i++) sim.Update(DT);
            Assert.NotNull(w.Tool);

            w.Tool.Dur = 0.05f;                         // about to wear out
            var breaks = new HashSet<int>();
            // 30 steps of 0.1 s. Breakage texts are collected by Id, so one message seen on
            // several steps counts once.
            for (int i = 0; i < 30; i++)
            {
                sim.Update(DT);
                foreach (var f in sim.FloatTexts) if (f.Text == "도구 파손") breaks.Add(f.Id);
            }
            // Exactly one breakage: the worn axe is not handed out and broken a second time.
            Assert.Single(breaks);
            Assert.Null(w.Tool);
            Assert.Equal(0f, Assert.Single(anvil.ToolPool).Dur);   // back in the pool, for repair
        }

        [Fact]
        public void WorldEvents_SometimesSendAMonsterHordeToTheBase()
        {
            var sim = NewSim();
            sim.Update(DT);
            sim.Base.AddBaseAt(MathJs.Round(sim.Player.X), MathJs.Round(sim.Player.Y));
            bool horde = false;
            for (int i = 0; i < 20 && !horde; i++)
            {
                sim.Time.DayCount += 12;                // past the running event and the next one's day
                sim.Update(DT);
                horde = sim.ActiveWorldEvent != null && sim.ActiveWorldEvent.Kind == WorldEventKind.MonsterHorde;
            }
            Assert.True(horde);
            // Horde monsters are told apart by the ChunkKey "horde".
            Assert.Contains(sim.Monsters, m => m.ChunkKey == "horde");
        }

        [Fact]
        public void RivalShelters_WestOfTheOrigin_HaveNames()
        {
            var sim = NewSim();
            sim.Base.AddBaseAt(-400f, 0f);              // every candidate spot lies at a negative x
            sim.Time.DayCount = 4;                      // two shelters from day 4
            sim.Update(DT);
            Assert.NotEmpty(sim.RivalShelters);
            foreach (var s in sim.RivalShelters) { Assert.True(s.X < 0f); Assert.False(string.IsNullOrEmpty(s.Name), $"shelter {s.Id} at {s.X}"); }
        }

        [Fact]
        public void HireWorker_WithoutTheFee_HiresNobodyAndKeepsTheGold()
        {
            var sim = NewSim();
            sim.Player.Gold = Sim.Sim.HIRE_COST - 1;
            // One gold short of the fee: the hire fails and no gold moves.
            Assert.False(sim.HireWorker(WorkerSpec.Mining, viaTrader: false));
            Assert.Empty(sim.Workers);
            Assert.Equal(Sim.Sim.HIRE_COST - 1, sim.Player.Gold);
            // The trader path also needs the trader to be in town.
            sim.Player.Gold = 1000;
            Assert.False(sim.HireWorker(WorkerSpec.Mining));
            Assert.Equal(1000, sim.Player.Gold);
        }

        [Fact]
        public void SerializeWorkers_LoadWorkers_KeepsEachSettlerButNotAllies()
        {
            var sim = NewSim();
            sim.Player.Gold = 1000;
            Assert.True(sim.HireWorker(WorkerSpec.Quarry, viaTrader: false));
            Assert.True(sim.HireWorker(WorkerSpec.Mining, viaTrader: false));
            WorkerNpc a = sim.Workers[0], b = sim.Workers[1];
            sim.SetWorkerJob(a.Id, WorkerJob.Stone);
            a.Apt = Aptitude.Farm; a.Trait = Trait.Aggro; a.LifeFocus = Focus.WideHunt; a.Gender = Gender.F;
            // Relations keyed by b's Id must survive the round trip, even though b itself is not
            // saved.
            a.Relations[b.Id] = 42f; a.HelpBuild = true; a.Hunger = 33f; a.ExpT = 12f;
            b.Ally = true;

            List<WorkerSave> saved = sim.SerializeWorkers();
            Assert.Single(saved);                       // allies are not saved

            // A second NewSim with the same seed loads the saved list.
            var again = NewSim();
            again.LoadWorkers(saved);
            var w = Assert.Single(again.Workers);
            Assert.Equal(a.Id, w.Id);
            Assert.Equal(a.Name, w.Name);
            Assert.Equal(WorkerSpec.Quarry, w.Spec);
            Assert.Equal(WorkerJob.Stone, w.Job);
            Assert.Equal(Aptitude.Farm, w.Apt);
            Assert.Equal(Trait.Aggro, w.Trait);
            Assert.Equal(Focus.WideHunt, w.LifeFocus);
            Assert.Equal(Gender.F, w.Gender);
            Assert.True(w.HelpBuild == true);
            Assert.True(w.Hired);
            // Salary and ContractDays are compared with a's values, since hiring sets them.
            Assert.Equal(a.Salary, w.Salary);
            Assert.Equal(a.ContractDays, w.ContractDays);
            Assert.Equal(33f, w.Hunger);
            Assert.Equal(12f, w.ExpT);
            Assert.Equal(42f, w.Relations[b.Id]);
        }

        [Fact]
        public void LoadRivals_SetsTheCounters_AndNeverUndoesTheEndgame()
        {
            // Endgame is stored as an int, and 1 must load as EndgameReached true.
            var d = new RivalsSave
            {
                Conquered = 2, Endgame = 1,
                List = new List<RivalShelterSave>
                {
                    new RivalShelterSave { X = 40.4f, Y = -12.6f, D = "hostile", T = 12f, P = 55f, H = 300f, Mh = 120f, Rc = 2 },
                },
            };
            var sim = NewSim();
            sim.LoadRivals(d);
            Assert.Equal(2, sim.RivalsConquered);
            Assert.True(sim.EndgameReached);

            RivalsSave back = sim.SerializeRivals();
            Assert.Equal(2, back.Conquered);
            Assert.Equal(1, back.Endgame);
            Assert.Empty(back.List);                    // nothing spawned yet

            // A later save without the endgame flag never switches it back off.
            sim.LoadRivals(new RivalsSave { Endgame = 0 });
            Assert.True(sim.EndgameReached);
            // The second save's Conquered is left at 0, yet the count stays 2.
            Assert.Equal(2, sim.RivalsConquered);
        }

        [Fact]
        public void OfflineCatchUp_StopsAtTheStepCap_AndSaysSo()
        {
            var sim = NewSim();
            sim.Update(DT);
            float day0 = sim.Time.DayFloat;
            // Asks for 500 s with a cap of 40 steps. 40 steps give 40 simulated seconds, 1 s per
            // step, and Clamped reports the cut.
            OfflineReport r = sim.OfflineCatchUp(500f, 40);
            Assert.Equal(40, r.Steps);
            Assert.Equal(40f, r.SimulatedSec);
            Assert.True(r.Clamped);
            Assert.True(sim.Time.DayFloat > day0);

            // Half a second, with the default cap, yields no step and nothing to report.
            OfflineReport none = sim.OfflineCatchUp(0.5f);
            Assert.Equal(0, none.Steps);
            Assert.False(none.Clamped);
            Assert.False(none.HasContent);
        }

        [Fact]
        public void LoadCaught_KeepsOnlyPenLivestock_AndClampsTheTimer()
        {
            var sim = NewSim();
            sim.LoadCaught(new List<CaughtSave>
            {
                new CaughtSave { Species = AnimalSpecies.Cow, Sex = AnimalSex.F, Stage = AnimalStage.Baby, Tamed = true, Coat = -1, T = 500 },
                new CaughtSave { Species = AnimalSpecies.Lion, Sex = AnimalSex.M, Stage = AnimalStage.Adult, T = 30 },
                null,
                new CaughtSave { Species = AnimalSpecies.Chicken, Sex = AnimalSex.M, Stage = AnimalStage.Dead, T = 0 },
            });
            // Of the four entries, the lion and the null are dropped. The cow and the hen remain,
            // in input order.
            Assert.Equal(2, sim.Caught.Count);
            CaughtAnimal cow = sim.Caught[0], hen = sim.Caught[1];
            Assert.Equal(AnimalSpecies.Cow, cow.Species);
            Assert.Equal(AnimalStage.Baby, cow.Stage);
            Assert.True(cow.Tamed);
            Assert.Equal(2, cow.Coat);                 // -1 wraps into 0..2
            // The cow's T of 500 loads as 60.
            Assert.Equal(60f, cow.T);
            Assert.Equal(AnimalStage.Adult, hen.Stage); // other stages load as adults
            // The hen's T of 0 loads as 1.
            Assert.Equal(1f, hen.T);
        }
    }
}
