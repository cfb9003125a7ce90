/*
 * Copies the live simulation, its player character and the session's own values into a SaveDto,
 * and writes a SaveDto back into them. Capture reads the Sim, the player and a SaveSessionState
 * and fills the DTO's root and its Character record. Restore goes the other way, and a field that
 * is absent from the save usually keeps its current value. The SaveSessionState carries values
 * shared by both directions: the look, the world seed, best days, chunk radius, explored data and
 * whether a base was chosen. In Restore the order matters: stats are derived and the sim is synced
 * before HP is clamped against the player's MaxHp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.Net.Save
{
    // Copies the simulation's state into a save DTO and back.
    public static class SaveSerializer
    {
        /// <summary>
        /// Restore reads at most this many saved trade-log entries; Capture writes the log as it
        /// stands, whatever its length.
        /// </summary>
        private const int TRADE_LOG_MAX = 50;

        // ====================================================================
        // SNAPSHOT — state → save blob
        // ====================================================================
        public static SaveDto Capture(
            FenleZo.Sim.Sim sim,
            SaveSessionState st,
            SaveDto dto
        )
        {
            // Fills dto, or a new SaveDto when dto is null, and returns that same object; a null
            // sim or st throws before anything is written.
            if (sim == null)
                throw new System.ArgumentNullException("sim");
            if (st == null)
                throw new System.ArgumentNullException("st");
            SaveDto d = dto ?? new SaveDto();
            d.EnsureShape();
            Character z = sim.Player;
            CharacterSave c = d.Character;
            // An empty session look leaves whatever Look the DTO already carried rather than
            // blanking it.
            if (!string.IsNullOrEmpty(st.CharLook))
                c.Look = st.CharLook;
            // Level comes only from the Sword mastery value through Progression.MasteryLevel, and
            // Restore never reads it back.
            c.Level = Progression.MasteryLevel(z.Mastery[WeaponLine.Sword]);
            c.Mastery = z.Mastery;
            c.Stats = z.Stats;
            // MasteryXp is set to null on every capture, and Restore never reads it.
            c.MasteryXp = null;
            c.WeaponPlus = z.WeaponPlus;
            c.AxePower = z.AxePower;
            c.PickPower = z.PickPower;
            c.PickTier = z.PickTier;
            c.EquipAtk = z.EquipAtk;
            c.EquipDef = z.EquipDef;
            c.EquipHp = z.EquipHp;
            c.EquippedArmor = z.EquippedArmor;
            c.EquipResist = z.EquipResist;
            c.EquipName = z.EquipName;
            c.EquippedWeapon = z.EquippedWeapon;
            c.WeaponDur = z.WeaponDur;
            c.WeaponDurMax = z.WeaponDurMax;
            c.WeaponDurKey = z.WeaponDurKey;
            c.EquipSlots = z.EquipSlots;
            c.SkillUnlocked = z.SkillUnlocked;
            c.SkillBinds = z.SkillBinds;
            c.SkillPoints = z.SkillPoints;
            c.OwnedFragments = z.OwnedFragments;
            c.SkillLoadout = z.SkillLoadout;
            c.PassiveNodes = z.PassiveNodes;
            c.Spec = z.Spec;
            c.ActiveClass = z.ActiveClass;
            c.Resources = z.Resources;
            c.Quickslots = z.Quickslots;
            c.ActiveSlot = z.ActiveSlot;
            c.ActionStats = z.ActionStats;
            c.Gold = z.Gold;
            // Bases and buildings are written as they are; Restore loads them and then copies some
            // fields back by index through ReapplyBaseFields and ReapplyBuildingFields.
            c.Bases = sim.Base.Bases;
            c.Buildings = sim.Base.Buildings;
            c.PathStrokes = sim.PathStrokes;
            c.Farmland = sim.SerializeFarmland();
            c.Wires = CaptureWires(sim.Base.Wires);
            c.Storage = sim.Base.Storage;
            c.SellList = sim.Base.SellList;
            c.BuyList = sim.Base.BuyList;
            // Hash sets are stored as lists through ToList, and Restore rebuilds the sets from
            // them.
            c.DiscoveredRivals = ToList(sim.DiscoveredRivals);
            c.DiscoveredCaves = sim.DiscoveredCaves;
            c.Rivals = sim.SerializeRivals();
            c.TraderNextDay = sim.TraderNextDay;
            c.RaidNextDay = sim.RaidNextDay;
            c.RaidCount = sim.RaidCount;
            c.TutorialRaidDone = sim.TutorialRaidDone;
            // Difficulty is stored as a string key, and Restore turns it back with
            // DifficultyUtil.Parse.
            c.Difficulty = DifficultyUtil.ToKey(sim.Difficulty);
            c.WorldChunkRadius = st.WorldChunkRadius;
            c.TradeLog = sim.TradeLog;
            c.LastSeenTradeTs = sim.LastSeenTradeTs;
            c.BaseChosen = st.BaseChosen;
            c.DiscoveredMats = ToList(sim.DiscoveredMats);
            // Expedition fields become null when ExpeditionLeft is 0 or less. ExpCx and ExpCy are
            // also keyed on ExpeditionLeft, not on Total. Example: Left 0 and Total 120 store
            // ExpTotal 120 but a null ExpLeft, ExpCx and ExpCy. Restore reads each null back as 0.
            c.ExpLeft = (
                sim.ExpeditionLeft
                > 0.0 ? (sim.ExpeditionLeft) : null
            );
            c.ExpTotal = (
                sim.ExpeditionTotal
                > 0.0 ? (sim.ExpeditionTotal) : null
            );
            c.ExpCx = (
                sim.ExpeditionLeft
                > 0.0 ? (sim.ExpeditionCx) : null
            );
            c.ExpCy = (
                sim.ExpeditionLeft
                > 0.0 ? (sim.ExpeditionCy) : null
            );
            c.StarterCampfireKitGranted = (
                sim.StarterCampfireKitGranted
            );
            // Each grave's item dictionary is flattened into two parallel lists, keys and
            // quantities, that share an index. With no graves, c.PlayerGraves is left as the DTO
            // already had it.
            List<PlayerGrave> gs = sim.PlayerGraves;
            if (gs != null && gs.Count > 0)
            {
                c.PlayerGraves = new List<PlayerGraveSave>(gs.Count);
                for (int gi = 0; gi < gs.Count; gi++)
                {
                    PlayerGrave g = gs[gi];
                    int n = g.Items == null ? 0 : g.Items.Count;
                    PlayerGraveSave gs2 = new PlayerGraveSave()
                    {
                        Id = g.Id,
                        X = g.Gx,
                        Y = g.Gy,
                        Died = g.DiedAt,
                        Exp = g.ExpireAt,
                        Owner = g.OwnerName,
                        ItemKeys = new List<string>(n),
                        ItemQty = new List<int>(n)
                    };
                    if (g.Items != null)
                    {
                        // Key and quantity are added together in one step, so ItemKeys[i] always
                        // pairs with ItemQty[i].
                        foreach (System.Collections.Generic.KeyValuePair<string, int> kv in g.Items)
                        {
                            gs2.ItemKeys.Add(kv.Key);
                            gs2.ItemQty.Add(kv.Value);
                        }
                    }
                    c.PlayerGraves.Add(gs2);
                }
            }
            c.Animals = sim.SerializeAnimals();
            c.PenMarkers = sim.SerializePenMarkers();
            c.Caught = CaptureCaught(sim.Caught);
            c.Harvested = sim.SerializeHarvested();
            c.ActiveQuest = sim.ActiveQuest;
            c.Trait = TraitUtil.ToKey(z.Trait);
            c.LifeFocus = FocusUtil.ToKey(z.LifeFocus);
            c.HuntPolicy = Dispositions.ToKey(z.Hunting);
            c.Workers = sim.SerializeWorkers();
            c.Villagers = sim.SerializeVillagers();
            c.FallenWorkers = sim.FallenWorkers;
            // Item skins and blueprints come from the global SkinRegistry, not from the sim.
            c.ItemSkins = SkinRegistry.AllPersonalItemSkins();
            c.PlayerX = z.X;
            c.PlayerY = z.Y;
            c.PlayerHp = z.Hp;
            c.PlayerHunger = z.Hunger;
            c.PlayerWarmth = z.Warmth;
            c.PlayerThirst = z.Thirst;
            c.TimeDay = sim.Time.DayCount;
            c.TimeT = sim.Time.Tick;
            c.GroundWetness = sim.GroundWetness;
            c.WaterTable = sim.WaterTable;
            c.SnowDepth = sim.SnowDepth;
            c.LastRainDay = sim.LastRainDayFloat;
            // Kills, deaths and inventory go on the DTO root, not on the Character record, and
            // Restore reads them from there.
            d.Kills = z.Kills;
            d.Deaths = z.Deaths;
            d.Inventory = z.Inventory;
            // Days holds the session's best day count, which Restore only ever raises.
            d.Days = st.BestDays;
            d.WorldSeed = st.WorldSeed;
            d.SavedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            d.Blueprints = SkinRegistry.AllBlueprints();
            // The provider is optional. When it is absent or returns null, the last explored list
            // held in the session is saved again, so earlier explored data is not lost.
            List<int> Ex = st.ExploredProvider?.Invoke();
            if (Ex != null)
                st.LastExplored = Ex;
            d.Explored = st.LastExplored;
            return d;
        }

        /// <summary>
        /// Keeps only each wire's grid position; src must not be null.
        /// </summary>
        private static List<WireSave> CaptureWires(List<Wire> src)
        {
            List<WireSave> o = new List<WireSave>(src.Count);
            for (int i = 0; i < src.Count; i++)
                o.Add(new WireSave()
                {
                    Gx = src[i].Gx,
                    Gy = src[i].Gy
                });
            return o;
        }

        /// <summary>
        /// Each caught animal is copied field by field, and its T value is stored as an int.
        /// </summary>
        private static List<CaughtSave> CaptureCaught(List<CaughtAnimal> src)
        {
            List<CaughtSave> o = new List<CaughtSave>(src.Count);
            for (int i = 0; i < src.Count; i++)
            {
                CaughtAnimal c = src[i];
                o.Add(new CaughtSave()
                {
                    Species = c.Species,
                    Sex = c.Sex,
                    Stage = c.Stage,
                    Tamed = c.Tamed,
                    Coat = c.Coat,
                    T = (int)c.T
                });
            }
            return o;
        }

        /// <summary>
        /// Copies the set's items in its enumeration order; that order carries no meaning.
        /// </summary>
        private static List<string> ToList(HashSet<string> set)
        {
            List<string> o = new List<string>(set.Count);
            foreach (string s in set)
                o.Add(s);
            return o;
        }

        // ====================================================================
        // RESTORE — save blob → state
        // ====================================================================
        public static void Restore(
            FenleZo.Sim.Sim sim,
            SaveDto dto,
            SaveSessionState st
        )
        {
            // A null dto returns without changing anything, while a null sim or st throws. Most
            // fields below are applied only when present, so the current state shows through for
            // anything missing.
            if (sim == null)
                throw new System.ArgumentNullException("sim");
            if (dto == null)
                return;
            if (st == null)
                throw new System.ArgumentNullException("st");
            dto.EnsureShape();
            Character z = sim.Player;
            CharacterSave c = dto.Character;
            z.Kills = dto.Kills;
            z.Deaths = dto.Deaths;
            if (c.Mastery.HasValue)
                z.Mastery = c.Mastery.Value;
            if (c.Stats.HasValue)
                z.Stats = c.Stats.Value;
            if (c.WeaponPlus.HasValue)
                z.WeaponPlus = c.WeaponPlus.Value;
            if (c.AxePower.HasValue)
                z.AxePower = c.AxePower.Value;
            if (c.PickPower.HasValue)
                z.PickPower = c.PickPower.Value;
            if (c.PickTier.HasValue)
                z.PickTier = c.PickTier.Value;
            if (c.EquipAtk.HasValue)
                z.EquipAtk = c.EquipAtk.Value;
            if (c.EquipDef.HasValue)
                z.EquipDef = c.EquipDef.Value;
            if (c.EquipHp.HasValue)
                z.EquipHp = c.EquipHp.Value;
            if (!string.IsNullOrEmpty(c.EquippedArmor))
                z.EquippedArmor = c.EquippedArmor;
            // A new dictionary is built here, so later changes to the player's resist values do
            // not touch the DTO's dictionary.
            if (c.EquipResist != null)
                z.EquipResist = new Dictionary<string, float>(c.EquipResist);
            if (!string.IsNullOrEmpty(c.EquipName))
                z.EquipName = c.EquipName;
            if (c.EquippedWeapon != null)
                z.EquippedWeapon = c.EquippedWeapon;
            if (c.WeaponDur.HasValue)
                z.WeaponDur = c.WeaponDur.Value;
            if (c.WeaponDurMax.HasValue)
                z.WeaponDurMax = c.WeaponDurMax.Value;
            if (c.WeaponDurKey != null)
                z.WeaponDurKey = c.WeaponDurKey;
            // CopyFixed writes into the player's existing arrays, so their lengths stay the same:
            // extra saved slots are dropped.
            CopyFixed(c.EquipSlots, z.EquipSlots);
            if (c.SkillUnlocked != null)
                z.SkillUnlocked = new List<string>(c.SkillUnlocked);
            if (c.SkillPoints.HasValue)
                z.SkillPoints = c.SkillPoints.Value;
            if (c.OwnedFragments != null)
                z.OwnedFragments = new List<string>(c.OwnedFragments);
            CopyFixed(c.SkillLoadout, z.SkillLoadout);
            // Null entries are left out when the passive-node list is rebuilt.
            if (c.PassiveNodes != null)
            {
                List<string> pn = new List<string>(c.PassiveNodes.Count);
                for (int i = 0; i < c.PassiveNodes.Count; i++)
                    if (c.PassiveNodes[i] != null)
                        pn.Add(c.PassiveNodes[i]);
                z.PassiveNodes = pn;
            }
            if (c.Spec.HasValue)
                z.Spec = c.Spec.Value;
            if (c.ActiveClass.HasValue)
                z.ActiveClass = c.ActiveClass.Value;
            if (c.Resources.HasValue)
                z.Resources = c.Resources.Value;
            CopyFixed(c.SkillBinds, z.SkillBinds);
            CopyFixed(c.Quickslots, z.Quickslots);
            // ActiveSlot is clamped to a valid quickslot index. Example with 8 quickslots: a saved
            // 12 becomes 7, and -3 becomes 0.
            if (c.ActiveSlot.HasValue)
                z.ActiveSlot = Math.Max(
                    0,
                    Math.Min(z.Quickslots.Length - 1, c.ActiveSlot.Value)
                );
            if (c.ActionStats.HasValue)
                z.ActionStats = c.ActionStats.Value;
            if (c.Gold.HasValue)
                z.Gold = c.Gold.Value;
            if (c.ItemSkins != null)
                SkinRegistry.LoadPersonalItemSkins(c.ItemSkins);
            // HadSavedBase is true only for a non-empty base list, and it later forces BaseChosen
            // to true.
            st.HadSavedBase = c.Bases != null && c.Bases.Count > 0;
            if (c.Bases != null)
            {
                // Bases are loaded first, and then MaxHp and Hp are copied back from the saved
                // entries.
                sim.Base.LoadBases(c.Bases);
                ReapplyBaseFields(c.Bases, sim.Base.Bases);
            }
            if (c.Buildings != null)
            {
                sim.Base.LoadBuildings(c.Buildings);
                ReapplyBuildingFields(
                    c.Buildings,
                    sim.Base.Buildings
                );
            }
            if (c.Wires != null)
                sim.Base.LoadWires(RestoreWires(c.Wires));
            // Storage is replaced entirely, never merged, but only when the save has a storage
            // map.
            if (c.Storage != null)
            {
                sim.Base.Storage.Clear();
                foreach (KeyValuePair<string, int> kv in c.Storage)
                    sim.Base.Storage[kv.Key] = kv.Value;
            }
            // A missing sell or buy list leaves the current list untouched.
            RestoreTradeList(c.SellList, sim.Base.SellList);
            RestoreTradeList(c.BuyList, sim.Base.BuyList);
            if (c.TraderNextDay.HasValue)
                sim.TraderNextDay = c.TraderNextDay.Value;
            if (c.RaidNextDay.HasValue)
                sim.RaidNextDay = c.RaidNextDay.Value;
            if (c.RaidCount.HasValue)
                sim.RaidCount = c.RaidCount.Value;
            if (c.TutorialRaidDone.HasValue)
                sim.TutorialRaidDone = c.TutorialRaidDone.Value;
            if (c.Difficulty != null)
                sim.Difficulty = DifficultyUtil.Parse(c.Difficulty);
            // The first TRADE_LOG_MAX saved entries are read, and null entries or entries with a
            // null Msg are skipped inside that window. Example: 60 saved entries, with 2 nulls
            // among the first 50, keep 48.
            if (c.TradeLog != null)
            {
                sim.TradeLog.Clear();
                int tl = Math.Min(c.TradeLog.Count, TRADE_LOG_MAX);
                for (int i = 0; i < tl; i++)
                {
                    TradeLogEntry e = c.TradeLog[i];
                    if (e != null && e.Msg != null)
                        sim.TradeLog.Add(e);
                }
            }
            if (c.LastSeenTradeTs.HasValue)
                sim.LastSeenTradeTs = c.LastSeenTradeTs.Value;
            st.HadSavedAnimals = c.Animals != null && c.Animals.Count > 0;
            // A saved animal list, even an empty one, first removes current animals that are tamed
            // or sit in the "base" chunk; other animals stay. The loop runs backwards so RemoveAt
            // does not skip the next element.
            if (c.Animals != null)
            {
                for (int i = sim.Animals.Count - 1; i >= 0; i--)
                {
                    Animal a = sim.Animals[i];
                    if (a.ChunkKey == "base" || a.Tamed)
                        sim.Animals.RemoveAt(i);
                }
                sim.LoadAnimals(c.Animals);
            }
            if (c.PenMarkers != null)
                sim.LoadPenMarkers(c.PenMarkers);
            if (c.Caught != null)
                sim.LoadCaught(c.Caught);
            if (c.Harvested != null)
                sim.LoadHarvested(c.Harvested);
            // ActiveQuest is assigned even when it is null, which clears any current quest.
            sim.ActiveQuest = c.ActiveQuest;
            if (c.PathStrokes != null)
            {
                sim.PathStrokes = c.PathStrokes;
                // PathVersion is reset to 0 whenever new path strokes are installed.
                sim.PathVersion = 0;
            }
            if (c.Farmland != null)
                sim.LoadFarmland(c.Farmland);
            // The rival set is cleared and refilled, with null names skipped.
            if (c.DiscoveredRivals != null)
            {
                sim.DiscoveredRivals.Clear();
                for (int i = 0; i < c.DiscoveredRivals.Count; i++)
                    if (c.DiscoveredRivals[i] != null)
                        sim.DiscoveredRivals.Add(c.DiscoveredRivals[i]);
            }
            if (c.DiscoveredCaves != null)
            {
                sim.DiscoveredCaves.Clear();
                for (int i = 0; i < c.DiscoveredCaves.Count; i++)
                    sim.DiscoveredCaves.Add(c.DiscoveredCaves[i]);
            }
            if (c.Rivals != null)
                sim.LoadRivals(c.Rivals);
            // Discovered materials are added to the current set without clearing it first, and
            // nulls are skipped.
            if (c.DiscoveredMats != null)
                for (int i = 0; i < c.DiscoveredMats.Count; i++)
                    if (c.DiscoveredMats[i] != null)
                        sim.DiscoveredMats.Add(c.DiscoveredMats[i]);
            // Missing expedition values become 0, the same as the "no expedition" values Capture
            // writes as null.
            sim.ExpeditionLeft = c.ExpLeft ?? 0;
            sim.ExpeditionTotal = c.ExpTotal ?? 0;
            sim.ExpeditionCx = c.ExpCx ?? 0;
            sim.ExpeditionCy = c.ExpCy ?? 0;
            if (c.StarterCampfireKitGranted.HasValue)
                sim.StarterCampfireKitGranted = c.StarterCampfireKitGranted.Value;
            // Graves are cleared even when the save has none, so old graves never survive a load.
            sim.PlayerGraves.Clear();
            if (c.PlayerGraves != null)
            {
                for (int gi = 0; gi < c.PlayerGraves.Count; gi++)
                {
                    PlayerGraveSave gs = c.PlayerGraves[gi];
                    if (gs == null)
                        continue;
                    PlayerGrave g = new PlayerGrave()
                    {
                        Id = gs.Id,
                        Gx = gs.X,
                        Gy = gs.Y,
                        DiedAt = gs.Died,
                        ExpireAt = gs.Exp,
                        OwnerName = gs.Owner
                    };
                    if (gs.ItemKeys != null && gs.ItemQty != null)
                    {
                        int n = Math.Min(
                            gs.ItemKeys.Count,
                            gs.ItemQty.Count
                        );
                        for (int j = 0; j < n; j++)
                        {
                            // Pairs with an empty key or a quantity of 0 or less are skipped.
                            // Lists of different lengths are cut to the shorter one: 3 keys with 2
                            // quantities give at most 2 items.
                            if (string.IsNullOrEmpty(gs.ItemKeys[j]) || gs.ItemQty[j] <= 0)
                                continue;
                            g.Items[gs.ItemKeys[j]] = gs.ItemQty[j];
                        }
                    }
                    sim.PlayerGraves.Add(g);
                }
                // The grave id seed is synced only when a saved grave list was loaded.
                sim.SyncGraveIdSeed();
            }
            if (c.Workers != null)
                sim.LoadWorkers(c.Workers);
            if (c.Villagers != null)
                sim.LoadVillagers(c.Villagers);
            if (c.FallenWorkers != null)
            {
                sim.FallenWorkers.Clear();
                for (int i = 0; i < c.FallenWorkers.Count; i++)
                    if (c.FallenWorkers[i] != null)
                        sim.FallenWorkers.Add(c.FallenWorkers[i]);
            }
            // The disposition is applied when either the trait or the life focus is present.
            if (c.Trait != null || c.LifeFocus != null)
                sim.ApplyDisposition(c.Trait, c.LifeFocus);
            // The hunt policy is parsed even when HuntPolicy is null, so it is always overwritten.
            sim.LocalPlayer.Hunting = Dispositions.ParseHunt(c.HuntPolicy);
            st.WorldSeed = dto.WorldSeed;
            if (!string.IsNullOrEmpty(c.Look))
                st.CharLook = c.Look;
            // BestDays is only ever raised by a load, never lowered.
            if (dto.Days > st.BestDays)
                st.BestDays = dto.Days;
            // A missing or 0 radius keeps the session's value, and the result is clamped to 1..3.
            // Example: a saved 5 becomes 3.
            int savedR =
                c.WorldChunkRadius.HasValue
                    && c.WorldChunkRadius.Value != 0
                ? c.WorldChunkRadius.Value
                : st.WorldChunkRadius;
            st.WorldChunkRadius = Math.Max(
                1,
                Math.Min(3, savedR)
            );
            // BaseChosen is true if the save says so or if any bases were loaded.
            st.BaseChosen =
                c.BaseChosen == true || st.HadSavedBase;
            if (dto.Blueprints != null && dto.Blueprints.Count > 0)
                SkinRegistry.LoadBlueprints(dto.Blueprints);
            // A missing explored list becomes empty, and the sink, if set, receives that same
            // list.
            st.LastExplored = dto.Explored ?? new List<int>();
            st.ExploredSink?.Invoke(st.LastExplored);
            // The inventory is replaced entirely; a missing one becomes an empty dictionary.
            z.Inventory = dto.Inventory ?? new Dictionary<string, int>();
            // Stats are derived and the sim is synced before HP is set, because the HP clamp below
            // reads z.MaxHp.
            Progression.DeriveStats(z);
            sim.SyncAfterLoad();
            // HP that is missing or 0 or less restores to full MaxHp; otherwise it is capped.
            // Example: a saved 150 with MaxHp 120 gives 120.
            z.Hp = c.PlayerHp.HasValue && c.PlayerHp.Value > 0
                ? Math.Min(c.PlayerHp.Value, z.MaxHp)
                : z.MaxHp;
            // Missing vitals default to 100.
            z.Hunger = c.PlayerHunger ?? 100;
            z.Warmth = c.PlayerWarmth ?? 100;
            z.Thirst = c.PlayerThirst ?? 100;
            // Time is set only when a day is saved, and a missing tick defaults to 0.
            if (c.TimeDay.HasValue)
                sim.Time.SetTime(
                    c.TimeDay.Value,
                    c.TimeT ?? 0
                );
            // Ground-moisture values are clamped to [0, 1]; an older save
            // without them keeps the current values.
            if (c.GroundWetness.HasValue)
                sim.GroundWetness = Math.Max(
                    0,
                    Math.Min(1, c.GroundWetness.Value)
                );
            if (c.WaterTable.HasValue)
                sim.WaterTable = Math.Max(
                    0,
                    Math.Min(1, c.WaterTable.Value)
                );
            if (c.SnowDepth.HasValue)
                sim.SnowDepth = Math.Max(
                    0,
                    Math.Min(1, c.SnowDepth.Value)
                );
            if (c.LastRainDay.HasValue)
                sim.LastRainDayFloat = c.LastRainDay.Value;
            // The saved position goes into both X/Y and Px/Py, and only when both coordinates
            // exist.
            st.HadSavedPos = c.PlayerX.HasValue && c.PlayerY.HasValue;
            if (st.HadSavedPos)
            {
                z.X = z.Px = c.PlayerX.Value;
                z.Y = z.Py = c.PlayerY.Value;
            }
        }

        // Base.MaxHp / Base.Hp and Building.Capacity / Building.Facing are copied
        // back from the saved entries after the load.
        private static void ReapplyBaseFields(List<Base> saved, List<Base> loaded)
        {
            // Entries are paired by index, so a count mismatch skips the whole reapply.
            if (saved.Count != loaded.Count)
                return;
            for (int i = 0; i < saved.Count; i++)
            {
                Base s = saved[i];
                if (s == null)
                    continue;
                if (s.MaxHp.HasValue)
                    loaded[i].MaxHp = s.MaxHp;
                if (s.Hp.HasValue)
                    loaded[i].Hp = s.Hp;
            }
        }

        private static void ReapplyBuildingFields(
            List<Building> saved,
            List<Building> loaded
        )
        {
            // Two indices walk the lists: saved entries that are null or have no Type are skipped
            // without moving the loaded index. Example: saved [A, null, B] pairs A with loaded[0]
            // and B with loaded[1].
            for (int i = 0, li = 0; i < saved.Count && li < loaded.Count; i++)
            {
                Building s = saved[i];
                if (s == null || s.Type == null)
                    continue;
                Building r = loaded[li++];
                if (s.Capacity.HasValue)
                    r.Capacity = s.Capacity;
                // Facing is copied only for buildings with no BlueprintId and a non-zero facing.
                if (
                    string.IsNullOrEmpty(s.BlueprintId)
                    && s.Facing != 0.0f
                )
                    r.Facing = s.Facing;
            }
        }

        // The save entry carries only (gx, gy); the segment is restored as 0.
        private static List<Wire> RestoreWires(List<WireSave> src)
        {
            // Null saved entries are skipped.
            List<Wire> o = new List<Wire>(src.Count);
            for (int i = 0; i < src.Count; i++)
            {
                WireSave s = src[i];
                if (s == null)
                    continue;
                o.Add(new Wire(s.Gx, s.Gy, 0));
            }
            return o;
        }

        // Entries with no material key are dropped.
        private static void RestoreTradeList(
            List<TradeEntry> src,
            List<TradeEntry> dst
        )
        {
            // A null src leaves dst untouched; otherwise dst is cleared before it is refilled.
            if (src == null)
                return;
            dst.Clear();
            for (int i = 0; i < src.Count; i++)
            {
                TradeEntry e = src[i];
                if (e.Key != null)
                    dst.Add(e);
            }
        }

        // Copies src into the fixed-length dst; slots past the end of src get
        // the default value.
        private static void CopyFixed<T>(T[] src, T[] dst)
        {
            // Example: src of length 2 with dst of length 4 gives [src0, src1, default, default];
            // a longer src is cut to the length of dst.
            if (src == null || dst == null)
                return;
            for (int i = 0; i < dst.Length; i++)
                dst[i] = i < src.Length ? src[i] : default(T);
        }
    }
}
