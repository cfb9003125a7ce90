/*
 * Checks the foundation layers: loading and saving settings with clamping and change events, stats
 * from blueprints, seeded building generation, item names and weights, the passive tree and skill
 * graph, and packing tile keys. Settings is one global, so only the settings tests share a
 * collection that never runs in parallel. Each of them gets its own temp directory, created in the
 * constructor and deleted in Dispose. Most other tests call static helpers and catalogues and
 * check expected numbers that are worked out inside the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using Unity.Mathematics;
using Xunit;

namespace FenleZo.Tests
{
    // Settings is one global; every test that calls Settings.Init sits in this collection so
    // none of them run at the same time.
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public sealed class SettingsCollection { }

    /// <summary>
    /// xUnit builds a new instance for each Fact, so every settings test starts with an empty
    /// directory of its own.
    /// </summary>
    [Collection("Settings")]
    public class FoundationSettingsTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" form makes the folder name unique, so two instances never share a
        /// settings.json.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "fz-found-" + Guid.NewGuid().ToString("N"));

        public FoundationSettingsTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// A directory that can't be deleted because of an IOException is left behind and does not
        /// fail the test. Any other exception still propagates.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public void Settings_HandEditedOutOfRangeValues_AreClampedOnLoad()
        {
            // Every value lies outside its allowed range, so each one has to be corrected while
            // loading. A single missed clamp fails one of the assertions below.
            File.WriteAllText(Path.Combine(_dir, "settings.json"),
                "{\"SfxVol\":5,\"BgmVol\":-1,\"FpsLimit\":1000,\"BgFpsLimit\":0,\"MouseSens\":0,\"RenderScale\":0.1,\"ViewDistance\":9}");

            // Init reads this file back through the storage object, so the clamping happens during
            // loading and not in a setter.
            Settings.Init(new FileSettingsStorage(_dir));

            var s = Settings.Current;
            // 5 clamps down to the ceiling of 1, -1 up to the floor of 0, and 1000 down to 360.
            Assert.Equal(1f, s.SfxVol);
            Assert.Equal(0f, s.BgmVol);
            Assert.Equal(360, s.FpsLimit);
            Assert.Equal(1, s.BgFpsLimit);      // background limit can never be unlimited
            Assert.Equal(1f, s.MouseSens);      // 0 is outside (0.2..3] and gives the fallback
            // 0.1 rises to the 0.5 floor, and 9 falls to the 1.6 ceiling of ViewDistance.
            Assert.Equal(0.5f, s.RenderScale);
            Assert.Equal(1.6f, s.ViewDistance);
        }

        [Fact]
        public void Settings_CorruptFile_FallsBackToDefaults()
        {
            // The text is not valid JSON, so Init has to absorb the parse failure instead of
            // throwing.
            File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");

            Settings.Init(new FileSettingsStorage(_dir));

            // The test compares against a fresh SettingsData instead of literal numbers, so it
            // keeps passing if the defaults change.
            Assert.Equal(new SettingsData().SfxVol, Settings.Current.SfxVol);
            Assert.Equal(new SettingsData().FpsLimit, Settings.Current.FpsLimit);
        }

        [Fact]
        public void Settings_Setters_EmitOnlyOnRealChange_AndAfterSaving()
        {
            // The directory has no settings.json yet. The file read inside the handler exists only
            // because the setters wrote it.
            Settings.Init(new FileSettingsStorage(_dir));
            var keys = new List<string>();
            string savedWhenEmitted = null;
            // The handler snapshots the file while the event is being raised. If the event fired
            // before the save, the snapshot would still show the old value.
            Action<SettingsChanged> h = e =>
            {
                keys.Add(e.Key);
                savedWhenEmitted = File.ReadAllText(Path.Combine(_dir, "settings.json"));
            };
            // Events is static, so the handler is removed in finally. Otherwise it would keep
            // firing in later tests.
            Events.On(h);
            try
            {
                Settings.SetFpsLimit(3);      // raised to 5
                Settings.SetFpsLimit(5);      // unchanged: no event
                Settings.SetFpsLimit(-1);     // 0 = unlimited
            }
            finally { Events.Off(h); }

            // Only two events arrive: 3 raised to 5, then 5 to 0. The repeated 5 leaves the value
            // unchanged and emits nothing.
            Assert.Equal(new[] { "FpsLimit", "FpsLimit" }, keys);
            Assert.Equal(0, Settings.Current.FpsLimit);
            // savedWhenEmitted holds the snapshot from the last event, so the file already
            // contained 0 when that event was raised.
            Assert.Contains("\"FpsLimit\":0", savedWhenEmitted);
        }

        [Fact]
        public void Settings_ScreenSizeAndWindowMode_ComeBackAfterARestart()
        {
            Settings.Init(new FileSettingsStorage(_dir));
            Settings.SetResolution(1920, 1080);   // the size the window already has, so no other test sees it change
            Settings.SetFullscreen(false);

            // A second Init on the same directory acts as a restart, so these values can only come
            // from the file the setters wrote.
            Settings.Init(new FileSettingsStorage(_dir));

            Assert.Equal(1920, Settings.Current.ScreenW);
            Assert.Equal(1080, Settings.Current.ScreenH);
            Assert.False(Settings.Current.Fullscreen);
        }
    }

    /// <summary>
    /// These tests have no collection attribute, so xUnit may run them alongside tests from other
    /// classes.
    /// </summary>
    public class FoundationTests
    {
        // ---- Build: blueprint stats ----

        static Part Box(string mat, double sx, double sy, double sz)
            => new Part { Kind = "box", Mat = mat, P = new double3(0, 0, 0), S = new double3(sx, sy, sz) };

        /// <summary>
        /// A 0.1995 m cube is one gear unit, so the single plank part counts as volume 1 and one
        /// voxel.
        /// </summary>
        [Fact]
        public void BlueprintStats_WeaponFromParts_FollowsMaterialsAndVolume()
        {
            // One plank box of one gear unit (0.1995 m cube) -> volume 1.
            var bp = new Blueprint
            {
                Kind = BlueprintKind.Weapon, WeaponLine = WeaponLineKind.Sword,
                Parts = new List<Part> { Box("plank", 0.1995, 0.1995, 0.1995) },
                Voxels = new List<Voxel>(),
            };

            var s = BlueprintStats.WeaponStatsOf(bp);

            double w = Materials.MatWeight("plank");
            // The float literals 3.6f and 0.12f are promoted to double, which reproduces their
            // float rounding. floor(x*10+0.5)/10 rounds half up to one decimal, for example 2.36
            // becomes 24.1, then 24, then 2.4.
            double expectAtk = Math.Floor(0.25 * 3.6f * (1 + w * 0.12f) * 10 + 0.5) / 10;
            // The comparison uses three decimal places, so float noise in Atk below 0.0005 is
            // tolerated.
            Assert.Equal(expectAtk, s.Atk, 3);
            Assert.Equal(12, s.DurMax);                    // Dur 6 x 2
            Assert.Equal(1.5f, s.Range);                   // sword line range, size 1 adds none
            Assert.Equal(1, s.Voxels);
            // The bill of materials counts one entry per part, keyed by material.
            Assert.Equal(new Dictionary<string, int> { ["plank"] = 1 }, BlueprintStats.BomOf(bp));
        }

        [Fact]
        public void BlueprintStats_ImpurePartsCutDurability_AndStrongestAttributeWins()
        {
            // The three parts are equal one-unit cubes, so only the materials differ: iron_plate
            // is pure, while fire_orb and poison are the two impure parts.
            var parts = new List<Part>
            {
                Box("iron_plate", 0.1995, 0.1995, 0.1995),
                Box("fire_orb", 0.1995, 0.1995, 0.1995),
                Box("poison", 0.1995, 0.1995, 0.1995),
            };
            var bp = new Blueprint { Kind = BlueprintKind.Weapon, WeaponLine = WeaponLineKind.Sword, Parts = parts, Voxels = new List<Voxel>() };

            var s = BlueprintStats.WeaponStatsOf(bp);

            // dur = 40 + 4 + 2 = 46; 2 of 3 impure -> x(1 - 0.667*0.7) -> x2 = 49.
            Assert.Equal(49, s.DurMax);
            Assert.Equal(AttrKind.Fire, s.Attr);           // fire 6 beats poison 3
            // AttrPow is the winning attribute's own strength of 6, not the fire and poison total
            // of 9.
            Assert.Equal(6f, s.AttrPow, 3);
        }

        [Fact]
        public void BlueprintStats_BowVoxels_WithMotorAndFeeder_ReloadAutomatically()
        {
            // The voxels are stacked along y. The bow uses voxels only and has no Parts list.
            var bp = new Blueprint
            {
                Kind = BlueprintKind.Weapon, WeaponLine = WeaponLineKind.Bow,
                Voxels = new List<Voxel> { new Voxel(0, 0, 0, "plank"), new Voxel(0, 1, 0, "motor"), new Voxel(0, 2, 0, "feeder") },
            };
            var noFeeder = new Blueprint
            {
                Kind = BlueprintKind.Weapon, WeaponLine = WeaponLineKind.Bow,
                Voxels = new List<Voxel> { new Voxel(0, 0, 0, "plank"), new Voxel(0, 1, 0, "motor") },
            };

            var s = BlueprintStats.WeaponStatsOf(bp);

            // The motor and feeder together switch on automatic reload and set the attack speed to
            // 0.55.
            Assert.True(s.Auto);
            Assert.Equal(0.55f, s.AtkSpd, 3);
            // Removing only the feeder turns Auto off, so the motor alone is not enough.
            Assert.False(BlueprintStats.WeaponStatsOf(noFeeder).Auto);
            Assert.Equal(5f, s.Range);                     // bow line base range
        }

        [Fact]
        public void BlueprintStats_ArmorAndBuilding_HaveFloorOfOne()
        {
            var empty = new Blueprint { Kind = BlueprintKind.Armor, Voxels = new List<Voxel>() };
            // An empty voxel list and a null blueprint both give Def 1, and the null case must not
            // throw.
            Assert.Equal(1, BlueprintStats.ArmorStatsOf(empty).Def);
            Assert.Equal(1, BlueprintStats.ArmorStatsOf(null).Def);

            // Cement with iron is reinforced: (1 + 2*0.5) * 2 = 4.
            var wall = new Blueprint { Kind = BlueprintKind.Building, Voxels = new List<Voxel> { new Voxel(0, 0, 0, "cement"), new Voxel(1, 0, 0, "iron_plate") } };
            // The two voxels are side by side, cement next to iron_plate, which is the reinforced
            // combination the comment above works out to 4.
            Assert.Equal(4, BlueprintStats.BuildingDurabilityOf(wall));
        }

        // ---- Build: seeded building generation ----

        [Fact]
        public void BuildingGen_SameSeed_GivesTheSameBuilding()
        {
            // Variant 2 is used here, and variant 0 is checked against the seeded building below.
            var a = BuildingGen.GenerateBuildingParts("house_m", 2);
            var seeded = SeedBuildings.All.First(b => b.Id == "seed_house_m").Parts;   // clones of variant 0
            var v0 = BuildingGen.GenerateBuildingParts("house_m", 0);

            // The seeded house is equal part for part to variant 0. NotSame shows that the list is
            // a separate object, so editing it cannot change the generator's output.
            Assert.Equal(Describe(v0), Describe(seeded));
            Assert.NotSame(v0, seeded);
            // Generating variant 2 a second time gives the same description, so the output depends
            // only on the type and the variant.
            Assert.Equal(Describe(a), Describe(BuildingGen.GenerateBuildingParts("house_m", 2)));

            // Two HashRnd objects with the same seed give the same sequence for 20 draws, and
            // every draw stays below 1.
            var r1 = new HashRnd(1198.9);
            var r2 = new HashRnd(1198.9);
            for (int i = 0; i < 20; i++)
            {
                double x = r1.Next();
                Assert.Equal(x, r2.Next());
                Assert.InRange(x, 0.0, 0.9999999999);
            }
        }

        /// <summary>
        /// Each part becomes one string with kind, material, position, size and y rotation at six
        /// decimals. Rotation about x and z is not compared.
        /// </summary>
        static List<string> Describe(List<Part> parts)
            => parts.Select(p => $"{p.Kind}|{p.Mat}|{p.P.x:F6},{p.P.y:F6},{p.P.z:F6}|{p.S.x:F6},{p.S.y:F6},{p.S.z:F6}|{p.Rot.y:F6}").ToList();

        [Fact]
        public void BuildingGen_UnknownType_IsNull_AndVariantStaysInRange()
        {
            // The one-argument call relies on the method's default variant. An unknown type gives
            // null instead of throwing.
            Assert.Null(BuildingGen.GenerateBuildingParts("no_such_building"));
            // The sample points include negative, very large and fractional coordinates, and the
            // variant must still land in 0..2.
            foreach (var (x, y) in new[] { (0.0, 0.0), (-5.4, -7.6), (1e6, -3e6), (12.5, 3.49) })
                Assert.InRange(BuildingGen.BuildingVariant(x, y), 0, 2);
            // The same coordinates always give the same variant.
            Assert.Equal(BuildingGen.BuildingVariant(-5.4, -7.6), BuildingGen.BuildingVariant(-5.4, -7.6));
        }

        // ---- Data: items ----

        [Fact]
        public void ItemCatalog_Armor_HasKoreanName_AndSlotWeight()
        {
            // The armor is found by its catalogue key, which is not its display name.
            var armor = ItemCatalog.CATALOG_ARMORS_BY_KEY["equipment_helmet_basic_thiefhelm-paint"];

            Assert.Equal("Thief Helm (투구)", armor.Name);
            // Only the name before the parentheses is translated, and the "(투구)" suffix is carried
            // over unchanged.
            Assert.Equal("도적 투구 (투구)", ItemNameKo.KoItemName(armor.Name));
            Assert.Equal(2.5f, ItemWeights.WeightOf(armor.Id));
            // A count of 3 multiplies the 2.5 unit weight: 3 × 2.5 = 7.5.
            Assert.Equal(7.5f, ItemWeights.WeightOf(armor.Id, 3));
        }

        [Fact]
        public void ItemCatalog_Weapon_LooksUpByKey_WithKoreanNameAndWeight()
        {
            // The catalogue puts the battle bow on the Ranged line, and the lookup is by key.
            var bow = ItemCatalog.CATALOG_WEAPONS_BY_KEY["equipment_bow_basic_battlebow"];

            Assert.Equal("Battle Bow", bow.Name);
            Assert.Equal(WeaponLine.Ranged, bow.Line);
            Assert.Equal("전투 활", ItemNameKo.KoItemName(bow.Name));
            Assert.Equal(1.0f, ItemWeights.WeightOf("old_bow"));
            // The built-in old_bow entry already stores a Korean name, with no translation call.
            Assert.Equal("오래된 활", WeaponItems.WEAPON_ITEMS["old_bow"].Name);
        }

        [Fact]
        public void ItemNameKo_KeepsSuffixAndLastNumber()
        {
            // The trailing 12 and the parenthesised suffix survive translation.
            Assert.Equal("철 검 12 (Tier 2)", ItemNameKo.KoItemName("Iron Sword 12 (Tier 2)"));
            // The trailing 1 is removed from the translated name.
            Assert.Equal("철 검", ItemNameKo.KoItemName("Iron Sword 1"));
            // The skf: prefix and the ore_T1 id both turn into fixed Korean names, not into
            // word-by-word translations.
            Assert.Equal("스킬 조각", ItemNameKo.KoItemName("skf:sk_m_fireball"));
            Assert.Equal("구리 광석", ItemNameKo.KoItemName("ore_T1"));
        }

        [Fact]
        public void ItemWeights_PrefixRules_AndEdgeCases()
        {
            // Prefix rules for ore and ingot ids decide the weight.
            Assert.Equal(4f, ItemWeights.WeightOf("ore_T1"));
            // ore_T10 starts with "ore_T1" as text but still gets 0.4, so the tier rule must not
            // match on that prefix alone.
            Assert.Equal(0.4f, ItemWeights.WeightOf("ore_T10"));    // gem ore, not the 4 kg rule
            Assert.Equal(5f, ItemWeights.WeightOf("ingot_T3"));
            // An unknown id falls back to DEFAULT.
            Assert.Equal(ItemWeights.DEFAULT, ItemWeights.WeightOf("unheard_of_item"));
            // An empty id weighs 0, and a negative count gives 0 instead of a negative weight.
            Assert.Equal(0f, ItemWeights.WeightOf(""));
            Assert.Equal(0f, ItemWeights.WeightOf("wood", -2));
        }

        [Fact]
        public void WeaponItems_LinesDecideStatAndTwoHands()
        {
            // Each weapon line maps to one scaling stat: Melee to STR, MeleeWand to INT and Bow to
            // DEX.
            Assert.Equal(StatType.STR, WeaponItems.LineStat(WeaponLine.Melee));
            Assert.Equal(StatType.INT, WeaponItems.LineStat(WeaponLine.MeleeWand));    // catalogue wands are magic
            Assert.Equal(StatType.DEX, WeaponItems.LineStat(WeaponLine.Bow));
            // For melee, a weight of exactly 3 is two-handed and 2.9 is not. A Ranged weapon is
            // never two-handed, even at weight 5.
            Assert.True(WeaponItems.IsTwoHanded(new WeaponItem { Line = WeaponLine.Melee, Weight = 3f }));
            Assert.False(WeaponItems.IsTwoHanded(new WeaponItem { Line = WeaponLine.Melee, Weight = 2.9f }));
            Assert.False(WeaponItems.IsTwoHanded(new WeaponItem { Line = WeaponLine.Ranged, Weight = 5f }));
            // A null key answers false instead of throwing.
            Assert.False(WeaponItems.IsTwoHandedKey(null));
        }

        [Fact]
        public void WeaponItems_BuilderBow_RegistersAsRangedTool()
        {
            // The Guid in the id keeps this key apart from any other blueprint registered into the
            // shared WEAPON_ITEMS table.
            var bp = new Blueprint
            {
                Id = "t_bow_" + Guid.NewGuid().ToString("N"), Name = "시험 활", Kind = BlueprintKind.Weapon,
                WeaponLine = WeaponLineKind.Bow, WeaponRole = WeaponRole.Chop,
                Voxels = new List<Voxel> { new Voxel(0, 0, 0, "plank") },
            };

            // Registration returns the key under which the weapon was added to WEAPON_ITEMS.
            string key = WeaponItems.RegisterWeaponBlueprint(bp);

            Assert.NotNull(key);
            Assert.True(WeaponItems.IsVoxelWeapon(key));
            // The blueprint's Bow line becomes the item's Ranged line, and WeaponRole.Chop carries
            // over as ToolRole.Chop.
            Assert.Equal(WeaponLine.Ranged, WeaponItems.WEAPON_ITEMS[key].Line);
            Assert.Equal(ToolRole.Chop, WeaponItems.WEAPON_ITEMS[key].Role);
            // A Building blueprint is refused with null, so only weapon kinds register.
            Assert.Null(WeaponItems.RegisterWeaponBlueprint(new Blueprint { Kind = BlueprintKind.Building, Voxels = new List<Voxel>() }));
        }

        // ---- Data: passive tree and skill graph ----

        [Fact]
        public void PassiveTree_AndSkillGraph_ResolveTheirNodes()
        {
            // The start node has to exist, and every link of every node has to resolve, so the
            // tree holds no dangling edges.
            Assert.True(PassiveTreeData.PASSIVE_BY_ID.ContainsKey(PassiveTreeData.PASSIVE_START));
            foreach (var n in PassiveTreeData.PASSIVE_NODES)
                foreach (var l in n.Links)
                    Assert.True(PassiveTreeData.PASSIVE_BY_ID.ContainsKey(l), n.Id + " links to missing " + l);

            // NODE_BY_TYPE returns the very same node instance for every node type, not a copy.
            foreach (var n in SkillNodes.SKILL_NODES)
                Assert.Same(n, SkillNodes.NODE_BY_TYPE[n.Type]);
            // The fireball is a Magic skill with a 1.0 second cast, and its node's effect deals
            // damage.
            var fireball = SkillNodes.PROC_SKILL_BY_ID["sk_m_fireball"];
            Assert.Equal(WeaponLine.Magic, fireball.Line);
            Assert.Equal(1.0f, fireball.CastTime);
            Assert.Equal(EffectOp.Kind.Damage, SkillNodes.NODE_BY_TYPE["sk_m_fireball"].Effect.Op);
            Assert.Equal(WeaponLine.Ranged, SkillNodes.PROC_SKILL_BY_ID["sk_h_aimedshot"].Line);
            // sk_w_cruelty never appears among the proc skills.
            Assert.DoesNotContain(SkillNodes.PROC_SKILLS, s => s.Id == "sk_w_cruelty");   // passives never proc
        }

        [Fact]
        public void PassiveTree_AllocateAndRefund_KeepTheTreeConnected()
        {
            // Beyond accepts a link that is neither the start nor one of its neighbours, so it is
            // at least two steps out. first is a start neighbour that has such a link.
            var start = PassiveTreeData.PASSIVE_BY_ID[PassiveTreeData.PASSIVE_START];
            bool Beyond(string l) => l != PassiveTreeData.PASSIVE_START && !start.Links.Contains(l);
            string first = start.Links.First(f => PassiveTreeData.PASSIVE_BY_ID[f].Links.Any(Beyond));
            var owned = new HashSet<string>();

            // With nothing owned, the start itself can't be allocated, but a direct neighbour of
            // it can.
            Assert.False(PassiveTreeData.CanAllocate(PassiveTreeData.PASSIVE_START, owned));
            Assert.True(PassiveTreeData.CanAllocate(first, owned));

            // A node two steps out needs its neighbour first.
            var second = PassiveTreeData.PASSIVE_BY_ID[first].Links.First(Beyond);
            // second touches first but not the start, so it becomes available only after first is
            // owned.
            Assert.False(PassiveTreeData.CanAllocate(second, owned));
            owned.Add(first);
            Assert.True(PassiveTreeData.CanAllocate(second, owned));
            owned.Add(second);

            // Refunding first would cut second off from the start, while refunding the outer node
            // leaves the tree connected.
            Assert.False(PassiveTreeData.CanRefund(first, owned));   // would strand the second
            Assert.True(PassiveTreeData.CanRefund(second, owned));
        }

        [Fact]
        public void PassiveAuras_Sum_ButExecuteTakesTheLargest()
        {
            // Nodes with an execute aura are found by data, so the test does not rely on a fixed
            // node id.
            var withExec = PassiveTreeData.PASSIVE_NODES.Where(n => (n.Aura?.ExecHpPct ?? 0) > 0).Select(n => n.Id).ToList();
            Assert.NotEmpty(withExec);
            float one = PassiveTreeData.PASSIVE_BY_ID[withExec[0]].Aura.ExecHpPct.Value;

            // The list repeats one execute node and includes the unknown id "nope", which must be
            // skipped without failing.
            var s = PassiveTreeData.SumPassiveAuras(new[] { withExec[0], withExec[0], "core_hp1", "core_hp2", "nope" });

            // Even with the node counted twice, execute comes out as one node's value, the largest
            // and not the sum.
            Assert.Equal(one, s.ExecHpPct);
            // MaxHpPct sums to 12 from core_hp1 and core_hp2. None of the listed nodes adds any
            // attack.
            Assert.Equal(12f, s.MaxHpPct);
            Assert.Equal(0f, s.AtkPct);
        }

        [Fact]
        public void SkillGraphData_CostAndResources()
        {
            // An empty graph costs 0. With two nodes and one edge the cost is 2.
            var g = SkillGraphData.EmptyGraph();
            Assert.Equal(0, SkillGraphData.GraphCost(g));
            g.Nodes.Add(new SkillGraphNode { Id = "a", Type = "sk_w_heroic" });
            g.Nodes.Add(new SkillGraphNode { Id = "b", Type = "add_bleed" });
            g.Edges.Add(new SkillGraphEdge { From = "a", FromPin = "hit", To = "b", ToPin = "in" });
            Assert.Equal(2, SkillGraphData.GraphCost(g));

            var spec = new Dictionary<SkillClass, float>
            {
                [SkillClass.Warrior] = 5, [SkillClass.Paladin] = 1, [SkillClass.Rogue] = 0,
                [SkillClass.Hunter] = 4, [SkillClass.Mage] = 2,
            };
            // The class weights are 5, 1, 0, 4 and 2. With them, Rage comes out at 75, Energy at
            // 100 and Mana at 80.
            var max = SkillGraphData.DeriveMaxResources(spec);
            Assert.Equal(75f, max[ResourceType.Rage]);
            Assert.Equal(100f, max[ResourceType.Energy]);
            Assert.Equal(80f, max[ResourceType.Mana]);     // highest of paladin/mage/hunter, not the sum
        }

        // ---- Core: tile keys ----

        [Fact]
        public void Vec_Key2_RoundTripsNegativeCoordinates()
        {
            // The samples include the int extremes and mixed signs, so packing and unpacking must
            // keep all 32 bits of each half.
            foreach (var (x, y) in new[] { (0, 0), (-1, -1), (int.MinValue, int.MaxValue), (123, -456) })
            {
                Vec.UnKey2(Vec.Key2(x, y), out int ux, out int uy);
                Assert.Equal((x, y), (ux, uy));
            }
            // -1L has all 64 bits set, so negative halves keep their raw two's-complement bits and
            // no offset is added.
            Assert.Equal(-1L, Vec.Key2(-1, -1));
        }
    }
}
