using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    // The data tables that Sim.cs declares as static readonly fields; the comment above each
    // names its user.
    public partial class Sim
    {
        static Sim()
        {
            // Sim.SpawnRivalShelter: a shelter's name, picked by (id + cx) % Length.
            RIVAL_NAMES = new[] { "붉은 늑대단", "잿빛 매", "강철 도끼", "푸른 돛", "검은 까마귀", "황야 방랑단", "은빛 창", "폭풍 일족" };

            // Sim.GrantIslandReward: the name shown for a first visit (keys of the island biomes).
            _cavBiomeName = new Dictionary<BiomeType, string>
            {
                [BiomeType.BreadLand] = "황금 들판", [BiomeType.Sapwood] = "수액 숲", [BiomeType.GlassDune] = "유리 사구",
                [BiomeType.IceRidge] = "빙정 능선", [BiomeType.Caldera] = "칼데라", [BiomeType.Fungalis] = "포자 숲",
                [BiomeType.Ruins] = "고대 유적",
            };
            // ...and what it grants there: gold and that land's specialty.
            _cavBiomeRewards = new Dictionary<BiomeType, IslandRewardItem[]>
            {
                [BiomeType.BreadLand] = new[] { new IslandRewardItem("gold", 40), new IslandRewardItem("spec_grain", 6) },
                [BiomeType.Sapwood] = new[] { new IslandRewardItem("gold", 40), new IslandRewardItem("spec_sap", 6) },
                [BiomeType.GlassDune] = new[] { new IslandRewardItem("gold", 50), new IslandRewardItem("spec_glass", 6) },
                [BiomeType.IceRidge] = new[] { new IslandRewardItem("gold", 60), new IslandRewardItem("spec_ice", 5) },
                [BiomeType.Caldera] = new[] { new IslandRewardItem("gold", 70), new IslandRewardItem("spec_obsidian", 5) },
                [BiomeType.Fungalis] = new[] { new IslandRewardItem("gold", 60), new IslandRewardItem("spec_spore", 5) },
                [BiomeType.Ruins] = new[] { new IslandRewardItem("gold", 80), new IslandRewardItem("spec_relic", 3) },
            };

            // Sim.EquipDisplay: the equipment window's slots, in EquipSlotId order.
            EQUIP_SLOTS = new[]
            {
                new EquipSlotDef(EquipSlotId.MainHand, "주무기", "검·활·단검·마법봉"),
                new EquipSlotDef(EquipSlotId.OffHand, "보조", "방패·횃불"),
                new EquipSlotDef(EquipSlotId.Axe, "도끼", "나무 베기"),
                new EquipSlotDef(EquipSlotId.Pick, "곡괭이", "바위·광석 캐기"),
                new EquipSlotDef(EquipSlotId.Shovel, "삽", "밭 파기"),
                new EquipSlotDef(EquipSlotId.Armor, "갑옷", "방어력"),
            };

            // Sim.Loot: essence blocks any elite may drop, the four orbs (Elite/Boss, index 0..3) and
            // the three boss legends (index 0..2); all are keys of FenleZo.Build.Materials.
            CMB_ESSENCE_POOL = new[] { "strength_stone", "bear_heart", "hawk_eye", "swift_feather", "iron_brace", "crit_wedge", "swift_buckle", "split_nozzle", "pierce_tip", "ricochet" };
            CMB_ORB_POOL = new[] { "fire_orb", "lightning_orb", "frost_orb", "arcane_orb" };
            CMB_BOSS_LEGEND = new[] { "shadow_execution", "undying_heart", "nemesis_core" };

            // Sim.Player.cs / Sim.Rivals.cs: the focus a trait starts with, indexed by (int)Trait (Peace, Counter,
            // Aggro; see Dispositions.ALL).
            DEFAULT_FOCUS = new[] { Focus.Gather, Focus.Chase, Focus.Sweep };

            // Sim.Depositable: what the auto-deposit leaves in the bag (water, saplings, food).
            KEEP = new HashSet<string> { "water", "sapling", "meat", "cooked_meat", "bread", "berry", "fruit", "jelly", "fried_egg", "jam", "stew", "rice_ball" };

            // Sim.MakeWorker / Sim.MakeRivalPerson and Sim.MakeVillager.
            WORKER_NAMES = new[] { "민준", "서연", "도윤", "하은", "지호", "수아", "예준", "지유", "시우", "서윤", "하준", "채원" };
            VILLAGER_NAMES = new[] { "복순", "말숙", "덕배", "순자", "철수", "영희", "만득", "꽃분", "춘식", "옥자" };

            // PenSystem: livestock that can claim a pen; on a tie the earlier one wins.
            PEN_SPECIES = new[] { AnimalSpecies.Chicken, AnimalSpecies.Duck, AnimalSpecies.Pig, AnimalSpecies.Cow };

            // Sim.Misc UnderWildCap: wild headcount caps of the predators and big game; others are uncapped.
            WILD_CAP = new Dictionary<AnimalSpecies, int>
            {
                [AnimalSpecies.Wolf] = 12, [AnimalSpecies.Fox] = 8, [AnimalSpecies.Bear] = 4,
                [AnimalSpecies.Tiger] = 3, [AnimalSpecies.Lion] = 5, [AnimalSpecies.Boar] = 14,
            };

            // Leaf chips: gathering (Sim.PlayerTick.cs), wind-blown (Sim.Crafting.cs) and falling-tree (Sim.Crafting.cs) colours.
            _fxLeafColors = new[] { 0x4F9E3A, 0x5DAF45, 0x3F8A32, 0x6FBF4E };
            _fxWindLeafColors = new[] { 0x5DAF45, 0x7CC25A, 0x9AC84A, 0xC8C050 };
            _fxFallLeafColors = new[] { 0x4F9E3A, 0x6FBF4E, 0xD8A040, 0xC86A30 };

            // Sim.SendExpedition: fighters first, then the healthiest, then by id.
            EXP_PICK_ORDER = (a, b) =>
            {
                int ca = a.Apt == Aptitude.Combat ? 0 : 1, cb = b.Apt == Aptitude.Combat ? 0 : 1;
                if (ca != cb) return ca.CompareTo(cb);
                float ha = a.MaxHp > 0f ? a.Hp / a.MaxHp : 0f, hb = b.MaxHp > 0f ? b.Hp / b.MaxHp : 0f;
                if (ha != hb) return hb.CompareTo(ha);
                return a.Id.CompareTo(b.Id);
            };

            // Sim.BuildingFlammability: buildings that hold a fire and so never catch fire.
            FIRE_SOURCE_BUILDINGS = new HashSet<string> { "campfire", "smelter" };

            // Sim.Fire.cs fishing-spot search: the four neighbours of a water tile.
            _fishAdj4 = new[] { new Int2(1, 0), new Int2(-1, 0), new Int2(0, 1), new Int2(0, -1) };

            // Sim.FruitKindsFor: the fruit a tree bears, by biome (PropsRoot colours these kinds).
            FRUIT_KINDS_DESERT = new[] { "lemon" };
            FRUIT_KINDS_TUNDRA = new[] { "berry" };
            FRUIT_KINDS_SWAMP = new[] { "berry", "lemon" };
            FRUIT_KINDS_FOREST = new[] { "apple", "berry", "peach" };
            FRUIT_KINDS_DEFAULT = new[] { "apple", "peach" };

            // Sim.GenerateQuest: what a gather quest asks for at stages 0..2, and the per-unit
            // value the reward is paid from (4 gold per value point).
            _qstGatherPools = new[]
            {
                new[] { "wood", "stone" },
                new[] { "wood", "stone", "flint", "ore_T1" },
                new[] { "plank", "ore_T1", "ore_T2" },
            };
            _qstGatherValue = new Dictionary<string, float>
            {
                ["wood"] = 2f, ["stone"] = 2f, ["flint"] = 3f, ["plank"] = 5f, ["ore_T1"] = 4f, ["ore_T2"] = 11f,
            };

            // Sim.Vehicles.cs rival raid: the raiding party, by member index.
            RIVAL_RAID_KINDS = new[] { MonsterKind.Raider, MonsterKind.Raider, MonsterKind.OrcArcher };

            // Sim.Rivals.cs rival trade: goods a rival shelter always sells and buys, and their labels.
            RIVAL_SELL_KEYS = new[] { "rope", "cloth", "iron_plate" };
            RIVAL_BUY_KEYS = new[] { "wood", "stone", "plank", "meat", "hide" };
            TRADE_LABEL_M = new Dictionary<string, TradeLabel>
            {
                ["wood"] = new TradeLabel("나무", "🪵"), ["stone"] = new TradeLabel("돌", "🪨"),
                ["plank"] = new TradeLabel("판자", "🪵"), ["meat"] = new TradeLabel("고기", "🍖"),
                ["hide"] = new TradeLabel("가죽", "🟫"), ["rope"] = new TradeLabel("밧줄", "🪢"),
                ["cloth"] = new TradeLabel("천", "🧵"),
                ["iron_plate"] = new TradeLabel("철판", "🔩"),
            };

            // Sim.Survivors.cs / Sim.Workers.cs: the specialties a new survivor or hire can have.
            OFFER_SPECS = new[] { WorkerSpec.Logging, WorkerSpec.Mining, WorkerSpec.Quarry };

            // Sim.FreeAdjacentNonRoad: spots beside a decoration, nearest first.
            TIDY_RING = new[]
            {
                new Int2(1, 0), new Int2(-1, 0), new Int2(0, 1), new Int2(0, -1),
                new Int2(1, 1), new Int2(-1, 1), new Int2(1, -1), new Int2(-1, -1),
            };

            // Sim.Workers.cs axe upgrade: success chance per step, shown (percent) and rolled (0..1).
            AXE_RATES_PCT = new[] { 100, 90, 75, 60, 45, 30 };
            AXE_RATES = new float[AXE_RATES_PCT.Length];
            for (int i = 0; i < AXE_RATES.Length; i++) AXE_RATES[i] = AXE_RATES_PCT[i] / 100f;

            // Sim.Misc UpdateDiscovery: builder materials known from the start (the basic ones).
            SEED_BUILDER_MATS = new[] { "wood", "plank", "stone_plate", "nail" };

            // Sim.WeatherPoolFor: weather weights by biome.
            _wthPoolTundra = W(4f, 0.5f, 4f, 1.5f, 0.5f);
            _wthPoolDesert = W(8f, 0.3f, 0f, 0.2f, 1f);
            _wthPoolVolcanic = W(5f, 1f, 0f, 2f, 1.5f);
            _wthPoolSwamp = W(3f, 3f, 0f, 3f, 1f);
            _wthPoolForest = W(5f, 3f, 0.5f, 1.5f, 1f);
            _wthPoolGrass = W(6f, 2.5f, 0.5f, 1f, 1f);
            _wthPoolDefault = W(6f, 2f, 0.5f, 1f, 1f);
            // Sim.WorldUpdate.cs: icon and name of each WeatherKind (Clear, Rain, Snow, Fog, Storm).
            _wthIcons = new[] { "☀️", "🌧️", "❄️", "🌫️", "⛈️" };
            _wthNames = new[] { "맑음", "비", "눈", "안개", "폭풍" };

            // Sim.WorldUpdate.cs harvest festival: the materials granted (10-20 of one).
            HARVEST_ITEMS = new[] { "wood", "stone", "plank", "food_crop" };

            // Sim.Bosses.cs / Sim.WorkerJobs.cs: crops workers sow (keys of FenleZo.Data.Crops.CROPS).
            CROP_IDS = new[] { "rice", "wheat", "corn", "carrot", "potato", "cabbage" };

            // Sim.Misc chunk spawns: mixed herds by biome, and cave monsters by depth.
            _wsMixForest = new[] { AnimalSpecies.Deer, AnimalSpecies.Boar, AnimalSpecies.Chicken };
            _wsMixGrass = new[] { AnimalSpecies.Cow, AnimalSpecies.Pig, AnimalSpecies.Chicken, AnimalSpecies.Duck };
            _wsMixSwamp = new[] { AnimalSpecies.Duck, AnimalSpecies.Pig, AnimalSpecies.Deer };
            _wsMixOther = new[] { AnimalSpecies.Deer, AnimalSpecies.Chicken, AnimalSpecies.Pig, AnimalSpecies.Duck };
            _wsCaveShallow = new[] { MonsterKind.Slime, MonsterKind.Bug, MonsterKind.Rat, MonsterKind.Skeleton, MonsterKind.Scorpion };
            _wsCaveDeep = new[] { MonsterKind.Skeleton, MonsterKind.SkeletonArcher, MonsterKind.Orc, MonsterKind.OrcArcher, MonsterKind.OrcMage, MonsterKind.Troll, MonsterKind.SkeletonShaman };
        }

        /// <summary>A weather pool from weights in WeatherKind order; zero weights are left out.</summary>
        static WEntry[] W(float clear, float rain, float snow, float fog, float storm)
        {
            var l = new List<WEntry>(5);
            if (clear > 0f) l.Add(new WEntry(WeatherKind.Clear, clear));
            if (rain > 0f) l.Add(new WEntry(WeatherKind.Rain, rain));
            if (snow > 0f) l.Add(new WEntry(WeatherKind.Snow, snow));
            if (fog > 0f) l.Add(new WEntry(WeatherKind.Fog, fog));
            if (storm > 0f) l.Add(new WEntry(WeatherKind.Storm, storm));
            return l.ToArray();
        }
    }
}
