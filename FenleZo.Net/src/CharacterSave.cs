/*
 * Holds one character's progress, equipment, skills, holdings and world state as the character
 * part of a save. Almost every value is nullable or a reference, so a key missing from the JSON
 * stays null instead of becoming zero. Under NetJson's settings, field names become camelCase keys
 * (PlayerX is written as playerX), and null members are left out when written.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using Unity.Mathematics;

namespace FenleZo.Net
{
    /// <summary>서버 character JSON 이 담는 진행 + 인벤토리 + 월드 상태 묶음.</summary>
    public sealed class CharacterSave
    {
        // ── 외형 ──
        public string Look;

        // ── 레벨·숙련 ──
        public int? Level;
        public float? MasteryXp;
        /// <summary>
        /// These two members have near-identical names: the float MasteryXp above is written as
        /// masteryXp, while this member of type MasteryXp is written as mastery.
        /// </summary>
        public MasteryXp? Mastery;

        // ── 능력치 ──
        public PrimaryStats? Stats;

        // ── 장비 ──
        public int? WeaponPlus;
        public float? AxePower;
        public float? PickPower;
        public int? PickTier;
        public float? EquipAtk, EquipDef, EquipHp;
        public string EquippedArmor;        // name
        /// <summary>
        /// Dictionary keys are written exactly as stored, because the naming strategy leaves
        /// dictionary keys uncamelized.
        /// </summary>
        public Dictionary<string, float> EquipResist;
        public string EquipName;
        public string EquippedWeapon;
        public float? WeaponDur, WeaponDurMax; public string WeaponDurKey;

        // ── 장비창 / 장착 무기 / 스킬 트리 ──
        public QuickItem[] EquipSlots;
        public List<string> SkillUnlocked;
        public string[] SkillBinds;
        public int? SkillPoints;
        public List<string> OwnedFragments;
        public string[] SkillLoadout;
        public List<string> PassiveNodes;
        public SpecLevels? Spec;
        public SkillClass? ActiveClass;

        // ── 자원 ──
        public ResourcePool? Resources;

        // ── 퀵슬롯·행동 ──
        public QuickItem[] Quickslots;
        /// <summary>
        /// Nullable so that slot 0 still gets written: with DefaultValueHandling.Ignore a plain int
        /// 0 would be omitted, but the default of int? is null, so only an unset slot drops out.
        /// </summary>
        public int? ActiveSlot;
        public ActionStats? ActionStats;

        // ── 골드·건설 ──
        public int? Gold;
        public List<Base> Bases;
        public List<Building> Buildings;
        public List<PathStroke> PathStrokes;
        public List<FarmPlotSave> Farmland;
        public List<WireSave> Wires;

        // ── 창고·거래 목록 ──
        public Dictionary<string, int> Storage;
        public List<TradeEntry> SellList, BuyList;

        // ── 적대 왕국·습격 ──
        public List<string> DiscoveredRivals;
        public List<Int2> DiscoveredCaves;
        public RivalsSave Rivals;
        public float? TraderNextDay;
        public float? RaidNextDay;
        public int? RaidCount;
        public bool? TutorialRaidDone;


        // ── 월드 ──
        public string Difficulty;

        public int? WorldChunkRadius;

        public List<TradeLogEntry> TradeLog;

        public long? LastSeenTradeTs;

        public bool? BaseChosen;

        public List<string> DiscoveredMats;

        public float? ExpLeft;
        public float? ExpTotal;
        public int? ExpCx, ExpCy;
        public float? PlayerX, PlayerY;
        public float? PlayerHp, PlayerHunger, PlayerWarmth, PlayerThirst;
        /// <summary>
        /// The day counter and the in-day time are separate nullable members, so either one may be
        /// absent on its own.
        /// </summary>
        public int? TimeDay; public float? TimeT;
        public float? GroundWetness, WaterTable, SnowDepth, LastRainDay;

        public List<PlayerGraveSave> PlayerGraves;

        // ── 동물·퀘스트·일꾼 ──
        public bool? StarterCampfireKitGranted;
        public List<AnimalSave> Animals;
        public List<PenMarkerSave> PenMarkers;
        public List<CaughtSave> Caught;
        public List<HarvestedSave> Harvested;
        public Quest ActiveQuest;
        public string Trait; public string LifeFocus; public string HuntPolicy;
        public List<WorkerSave> Workers;
        public List<VillagerSave> Villagers;
        public List<FallenWorker> FallenWorkers;

        // ── 아이템 스킨 ──
        public Dictionary<string, ItemSkin> ItemSkins;
    }
}
