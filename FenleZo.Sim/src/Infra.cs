/*
 * Provides string-key converters for the simulation's enums and the mutable state types for every
 * moving creature. Each ToKey/Parse pair falls back to one default for unrecognised input, so a
 * bad key becomes a valid enum value rather than an error; for equipment slots, IsValidKey tells
 * such a fallback apart from a real key. Body holds positions, Mover adds navigation state that it
 * exposes through INavMover, and Character layers combat, equipment, skill, command and survival
 * state on top. The small structs expose their named fields by enum index and send any value they
 * don't list to their last field.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    /// <summary>행동 근본.</summary>
    public static class TraitUtil
    {
        /// <summary>
        /// Trait values outside the three listed arms serialize as "peace", the same default Parse
        /// uses, so a bad value settles on Peace after one round trip.
        /// </summary>
        public static string ToKey(Trait t) => t switch
        {
            Trait.Peace => "peace",
            Trait.Counter => "counter",
            Trait.Aggro => "aggro",
            _ => "peace",
        };
        /// <summary>
        /// The match is exact and case-sensitive; null or unrecognised strings give Peace, which
        /// Dispositions.Of maps to the Farm directive.
        /// </summary>
        public static Trait Parse(string s) => s switch { "counter" => Trait.Counter, "aggro" => Trait.Aggro, _ => Trait.Peace };
    }

    /// <summary>AI 범위 축.</summary>
    public static class FocusUtil
    {
        /// <summary>
        /// Gather is both the fallback key and the fallback parse result, so a focus value outside
        /// this list reads back as Gather.
        /// </summary>
        public static string ToKey(Focus f) => f switch
        {
            Focus.Gather => "gather",
            Focus.Farm => "farm",
            Focus.Ranch => "ranch",
            Focus.Hold => "hold",
            Focus.Chase => "chase",
            Focus.Relentless => "relentless",
            Focus.Defend => "defend",
            Focus.Sweep => "sweep",
            Focus.WideHunt => "widehunt",
            _ => "gather",
        };
        /// <summary>
        /// "gather" has no arm of its own and is handled by the discard, together with null and
        /// every unrecognised string, so all of them give Focus.Gather.
        /// </summary>
        public static Focus Parse(string s) => s switch
        {
            "farm" => Focus.Farm,
            "ranch" => Focus.Ranch,
            "hold" => Focus.Hold,
            "chase" => Focus.Chase,
            "relentless" => Focus.Relentless,
            "defend" => Focus.Defend,
            "sweep" => Focus.Sweep,
            "widehunt" => Focus.WideHunt,
            _ => Focus.Gather,
        };
    }

    /// <summary>주 스탯 키 <-> 문자열 키.</summary>
    public static class StatKeyUtil
    {
        /// <summary>
        /// Keys are the uppercase enum names; any stat outside the four serializes as "STR".
        /// </summary>
        public static string ToKey(StatType k) => k switch
        {
            StatType.STR => "STR",
            StatType.VIT => "VIT",
            StatType.INT => "INT",
            StatType.AGI => "AGI",
            _ => "STR",
        };
        /// <summary>
        /// Case-sensitive, so "vit" does not match VIT and falls through to STR, as do null and
        /// unrecognised strings.
        /// </summary>
        public static StatType Parse(string s) => s switch
        {
            "VIT" => StatType.VIT,
            "INT" => StatType.INT,
            "AGI" => StatType.AGI,
            _ => StatType.STR,
        };
    }

    /// <summary>EquipSlotId <-> 문자열 키.</summary>
    public static class EquipSlotIdUtil
    {
        /// <summary>
        /// Size of the Character.EquipSlots array, which GetEquip, SetEquip and ClearEquip index by
        /// the slot's integer value; it equals the six keys handled below, so a new slot needs an
        /// arm in ToKey, Parse and IsValidKey as well as this count.
        /// </summary>
        public const int COUNT = 6;
        /// <summary>
        /// A slot value outside the six arms serializes as "mainhand".
        /// </summary>
        public static string ToKey(EquipSlotId s) => s switch
        {
            EquipSlotId.MainHand => "mainhand",
            EquipSlotId.OffHand => "offhand",
            EquipSlotId.Axe => "axe",
            EquipSlotId.Pick => "pick",
            EquipSlotId.Shovel => "shovel",
            EquipSlotId.Armor => "armor",
            _ => "mainhand",
        };
        /// <summary>
        /// Unrecognised strings fall back to MainHand, so the result alone cannot tell "mainhand"
        /// from a typo; IsValidKey below makes that distinction.
        /// </summary>
        public static EquipSlotId Parse(string s) => s switch
        {
            "offhand" => EquipSlotId.OffHand,
            "axe" => EquipSlotId.Axe,
            "pick" => EquipSlotId.Pick,
            "shovel" => EquipSlotId.Shovel,
            "armor" => EquipSlotId.Armor,
            _ => EquipSlotId.MainHand,
        };
        /// <summary>
        /// True only for the six exact lowercase keys that Parse recognises, including "mainhand",
        /// which Parse reaches through its fallback; "MainHand", "" and null return false.
        /// </summary>
        public static bool IsValidKey(string s) =>
            s == "mainhand" || s == "offhand" || s == "axe"
            || s == "pick" || s == "shovel" || s == "armor";
    }

    /// <summary>GatherTool <-> 문자열 키.</summary>
    public static class GatherToolUtil
    {
        /// <summary>
        /// None and any value other than Axe or Pick serialize as null, not as a key string.
        /// </summary>
        public static string ToKey(GatherTool t) => t switch
        {
            GatherTool.Axe => "axe",
            GatherTool.Pick => "pick",
            _ => null,
        };
        /// <summary>
        /// A null key from ToKey matches no constant and takes the discard arm, so None → null →
        /// None round-trips.
        /// </summary>
        public static GatherTool Parse(string s) => s switch
        {
            "axe" => GatherTool.Axe,
            "pick" => GatherTool.Pick,
            _ => GatherTool.None,
        };
    }

    /// <summary>CmdType <-> 키.</summary>
    public static class CmdTypeUtil
    {
        /// <summary>
        /// Two-word commands use camelCase keys, e.g. AttackMon → "attackMon"; commands without an
        /// arm serialize as "auto".
        /// </summary>
        public static string ToKey(CmdType c) => c switch
        {
            CmdType.Auto => "auto",
            CmdType.Move => "move",
            CmdType.Wait => "wait",
            CmdType.Gather => "gather",
            CmdType.Attack => "attack",
            CmdType.AttackMon => "attackMon",
            CmdType.Collect => "collect",
            CmdType.Capture => "capture",
            CmdType.Plant => "plant",
            CmdType.AttackMove => "attackMove",
            CmdType.Build => "build",
            _ => "auto",
        };
        /// <summary>
        /// Parsing is case-sensitive, so "attackmon" gives Auto rather than AttackMon; null and
        /// unrecognised keys also give Auto.
        /// </summary>
        public static CmdType Parse(string s) => s switch
        {
            "move" => CmdType.Move,
            "wait" => CmdType.Wait,
            "gather" => CmdType.Gather,
            "attack" => CmdType.Attack,
            "attackMon" => CmdType.AttackMon,
            "collect" => CmdType.Collect,
            "capture" => CmdType.Capture,
            "plant" => CmdType.Plant,
            "attackMove" => CmdType.AttackMove,
            "build" => CmdType.Build,
            _ => CmdType.Auto,
        };
    }

    /// <summary>QueuedCmd <-> 키.</summary>
    public static class QueuedCmdTypeUtil
    {
        /// <summary>
        /// Several keys coincide with CmdTypeUtil's, but "recall", "caveExit" and "fish" exist only
        /// for queued commands; values without an arm serialize as "move".
        /// </summary>
        public static string ToKey(QueuedCmdType t) => t switch
        {
            QueuedCmdType.Move => "move",
            QueuedCmdType.Gather => "gather",
            QueuedCmdType.Attack => "attack",
            QueuedCmdType.AttackMon => "attackMon",
            QueuedCmdType.Collect => "collect",
            QueuedCmdType.Recall => "recall",
            QueuedCmdType.CaveExit => "caveExit",
            QueuedCmdType.Fish => "fish",
            _ => "move",
        };
        /// <summary>
        /// Null and unrecognised keys give Move, the same default ToKey uses, so the two stay
        /// consistent.
        /// </summary>
        public static QueuedCmdType Parse(string s) => s switch
        {
            "gather" => QueuedCmdType.Gather,
            "attack" => QueuedCmdType.Attack,
            "attackMon" => QueuedCmdType.AttackMon,
            "collect" => QueuedCmdType.Collect,
            "recall" => QueuedCmdType.Recall,
            "caveExit" => QueuedCmdType.CaveExit,
            "fish" => QueuedCmdType.Fish,
            _ => QueuedCmdType.Move,
        };
    }

    /// <summary>모든 생명체의 공통 몸체. 위치·그림 잔상.</summary>
    public class Body
    {
        public float X;
        public float Y;
        // 직전 고정틱의 X/Y.
        public float Px;
        public float Py;
        // 렌더 잔상용 — 이번 고정틱 시작...끝 사이를 선형보간해 그린다.
        public float? StepX;
        public float? StepY;
    }

    /// <summary>움직임 클래스.</summary>
    public class Mover : Body, INavMover
    {
        public float? R;               // 분리(위치 정리) 반지름 오버라이드 — null=종별
        // 노드 길막 회피 — A* 경로.
        public List<Int2> NavPath;     // A* 경로(성긴 2×2 격자)
        public int? NavGoalKey;        // 경로를 짠 목표 셀키
        public float? NavRepathCd;     // 다시 짜기 쿨다운
        // true면 몸 분리에서 서로 밀지 않는다(유닛끼리 붙음). 충돌은 그대로.
        public bool NoSep;

        /// <summary>
        /// These explicit interface members forward straight to the public fields, so navigation
        /// code that works through INavMover reads and writes the same state the rest of the
        /// simulation sees on this Mover.
        /// </summary>
        float INavMover.X { get => X; set => X = value; }
        float INavMover.Y { get => Y; set => Y = value; }
        float? INavMover.R { get => R; set => R = value; }
        List<Int2> INavMover.NavPath { get => NavPath; set => NavPath = value; }
        int? INavMover.NavGoalKey { get => NavGoalKey; set => NavGoalKey = value; }
        float? INavMover.NavRepathCd { get => NavRepathCd; set => NavRepathCd = value; }
        bool INavMover.NoSep { get => NoSep; set => NoSep = value; }
    }

    /// <summary>퀵슬롯.</summary>
    public struct QuickItem
    {
        /// <summary>
        /// default leaves Key null and Count 0, so None.IsEmpty is true.
        /// </summary>
        public static readonly QuickItem None = default;
        public string Key;
        public int Count;
        public QuickItem(string key, int count) { Key = key; Count = count; }
        /// <summary>
        /// Emptiness depends only on Key: a null or empty key counts as empty whatever Count holds,
        /// and a named key with Count 0 does not.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Key);
    }

    /// <summary>주 스탯 묶음 — StatType 인덱스로 STR/AGI/VIT/INT(+진행도) 접근.</summary>
    public struct PrimaryStats
    {
        public float STR, VIT, INT, AGI;
        public float ProgressSTR, ProgressVIT, ProgressINT, ProgressAGI;
        /// <summary>
        /// STR, VIT and INT have their own arms and every other StatType reads and writes AGI.
        /// Because this is a struct, an indexer write only takes effect on a variable or field such
        /// as Character.Stats, not on a copy returned from a property or method.
        /// </summary>
        public float this[StatType k]
        {
            get => k switch { StatType.STR => STR, StatType.VIT => VIT, StatType.INT => INT, _ => AGI };
            set
            {
                switch (k)
                {
                    case StatType.STR: STR = value; break;
                    case StatType.VIT: VIT = value; break;
                    case StatType.INT: INT = value; break;
                    default: AGI = value; break;
                }
            }
        }
        /// <summary>
        /// Uses the same routing as the indexer: any stat other than STR, VIT or INT reads
        /// ProgressAGI.
        /// </summary>
        public float GetProgress(StatType k) => k switch
        {
            StatType.STR => ProgressSTR, StatType.VIT => ProgressVIT,
            StatType.INT => ProgressINT, _ => ProgressAGI,
        };
        /// <summary>
        /// Overwrites the stored progress, whereas AddProgress below adds to it; both route
        /// unlisted stats to AGI.
        /// </summary>
        public void SetProgress(StatType k, float v)
        {
            switch (k)
            {
                case StatType.STR: ProgressSTR = v; break;
                case StatType.VIT: ProgressVIT = v; break;
                case StatType.INT: ProgressINT = v; break;
                default: ProgressAGI = v; break;
            }
        }
        /// <summary>
        /// Accumulates, e.g. ProgressVIT at 1.5 plus AddProgress(StatType.VIT, 0.5) leaves 2.0; as
        /// a struct method, it changes only the instance it is called on.
        /// </summary>
        public void AddProgress(StatType k, float v)
        {
            switch (k)
            {
                case StatType.STR: ProgressSTR += v; break;
                case StatType.VIT: ProgressVIT += v; break;
                case StatType.INT: ProgressINT += v; break;
                default: ProgressAGI += v; break;
            }
        }
    }

    /// <summary>무기 숙련 경험치 묶음 — 4계열(WeaponLine 인덱스) 접근.</summary>
    public struct MasteryXp
    {
        public float Melee, Ranged, Assassin, Magic;
        /// <summary>
        /// Melee, Ranged and Assassin have their own arms; any other WeaponLine reads and writes
        /// Magic.
        /// </summary>
        public float this[WeaponLine l]
        {
            get => l switch
            {
                WeaponLine.Melee => Melee,
                WeaponLine.Ranged => Ranged,
                WeaponLine.Assassin => Assassin,
                _ => Magic,
            };
            set
            {
                switch (l)
                {
                    case WeaponLine.Melee: Melee = value; break;
                    case WeaponLine.Ranged: Ranged = value; break;
                    case WeaponLine.Assassin: Assassin = value; break;
                    default: Magic = value; break;
                }
            }
        }
    }

    /// <summary>자원(분노·기력·마나) 한 묶음 — ResourceType 인덱스로 접근.</summary>
    public struct ResourcePool
    {
        public float Rage, Energy, Mana;
        /// <summary>
        /// Rage and Energy have their own arms; any other ResourceType reads and writes Mana.
        /// </summary>
        public float this[ResourceType r]
        {
            get => r switch
            {
                ResourceType.Rage => Rage,
                ResourceType.Energy => Energy,
                _ => Mana,
            };
            set
            {
                switch (r)
                {
                    case ResourceType.Rage: Rage = value; break;
                    case ResourceType.Energy: Energy = value; break;
                    default: Mana = value; break;
                }
            }
        }
    }

    /// <summary>전문화 성장 수치 묶음(5직 — TS의 Record<SkillClass,number>와 동치).</summary>
    public struct SpecLevels
    {
        public float Warrior, Paladin, Rogue, Hunter, Mage;
        /// <summary>
        /// Four classes have their own arms; any other SkillClass reads and writes Mage.
        /// </summary>
        public float this[SkillClass c]
        {
            get => c switch
            {
                SkillClass.Warrior => Warrior,
                SkillClass.Paladin => Paladin,
                SkillClass.Rogue => Rogue,
                SkillClass.Hunter => Hunter,
                _ => Mage,
            };
            set
            {
                switch (c)
                {
                    case SkillClass.Warrior: Warrior = value; break;
                    case SkillClass.Paladin: Paladin = value; break;
                    case SkillClass.Rogue: Rogue = value; break;
                    case SkillClass.Hunter: Hunter = value; break;
                    default: Mage = value; break;
                }
            }
        }
        /// <summary>스냅샷(UiView)으로 내보낼 때 — 값 복사된 heap Dictionary 생성.</summary>
        public Dictionary<SkillClass, float> ToDictionary() => new Dictionary<SkillClass, float>(5)
        {
            [SkillClass.Warrior] = Warrior,
            [SkillClass.Paladin] = Paladin,
            [SkillClass.Rogue] = Rogue,
            [SkillClass.Hunter] = Hunter,
            [SkillClass.Mage] = Mage,
        };
    }

    /// <summary>돌진 대상 추적 데이터.</summary>
    public sealed class DashCharge
    {
        public int TargetId;
        public DashCharge(int targetId) { TargetId = targetId; }
    }

    /// <summary>대시 진행 데이터 — T:0~1.</summary>
    public sealed class Dash
    {
        public float Fx, Fy;           // from
        public float Tx, Ty;           // to
        public float T;                // 0~1
        public float Dur;
        public DashCharge Charge;
        public bool KeepFacing;
    }

    /// <summary>시전 진행 데이터.</summary>
    public sealed class SkillCast
    {
        public string Id;
        public int TargetId;
        public float T;
        public float Max;
        public int? Slot;
        public int? Push;
    }

    /// <summary>캐릭터 공통 — 플레이어/NPC가 같이 쓰는 전투·상태 모델. TS `class Character extends Mover`.</summary>
    public class Character : Mover
    {
        // 전투
        public float Hp, MaxHp, Atk, Def, Range, Speed, Sight;
        public float AttackCd;
        public float AttackInterval;
        public bool HasWeapon;
        public bool Dead;
        public float RespawnTimer;
        // 피격 번쩍 —
        public float HitFlash;
        // 물·잠영 —
        public bool InWater, Swimming;
        public float InMZ;                 // 이동의 수직 성분 속력(깊이 변화율)
        public float DiveDepth;            // 잠수 깊이
        public bool Underwater;            // 물 속 시선 전환
        public Blueprint RideBp;               // 올라탄 탈것 청사진. null=보행
        // 말풍선
        public string Thought;
        public float ThoughtHold;
        // 에임/휘두르기
        public float Facing;
        public float SwingTimer;
        public float SpinTimer;
        // 주문 캐스팅
        public float CastTimer;
        public float CastMax;
        public float CastTick;
        public bool CastMagic;
        public string CastAttr;
        public float RecallCast;
        public float RecallCd;
        // 낚시
        public float Fishing;
        public float FishWait;
        public float? FishX;
        public float? FishY;
        // 대시 / 돌진 / 닷지
          public Dash Dash;
        public float ChargeCd;
        public float DodgeCd;
        public float DodgeT;
        // 채집
        public GatherTool GatherTool;
        public float AxePower;
        public float PickPower;
        public int PickTier;
        public float GatherCd;
        // 무기 강화(+N)
        public int WeaponPlus;
        // 슬롯 장착 보너스
        public float EquipAtk;
        public float EquipDef;
        public float EquipHp;
        public string EquippedArmor;
        public Dictionary<string, float> EquipResist;
        public string EquipName;
        public string EquippedWeapon;
        // 장비 내구도
        public float WeaponDur;
        public float WeaponDurMax;
        public string WeaponDurKey;
        // 슬롯식 장비
        public QuickItem[] EquipSlots;   // EquipSlotIdUtil.COUNT
        // 스킬 시전 — 해금 + 쿨 + 슬롯 바인딩(1·2·3)
        public List<string> SkillUnlocked;
        public Dictionary<string, float> SkillCd;
        public string[] SkillBinds;
        public float WeaponSkillCd;
        public float WeaponGlow;
        public int SkillProcSeq;
        public int? WeaponGlowColor;
        // 전문화/전투 성장
        public ResourcePool Resources;      // 자원(분노·기력·마나)
        /// <summary>
        /// Uses the same Rage/Energy/Mana layout and ResourceType indexing as Resources, so one
        /// ResourceType addresses the matching field in both pools.
        /// </summary>
        public ResourcePool MaxResources;
        public int SkillPoints;             // 사용 가능한 스킬 포인트
        public List<string> OwnedFragments; // 획득한 스킬 파편(스킬 id). SkillLoadout(장착 id)와 별개
        public string[] SkillLoadout;       // 장착 스킬 3슬롯
        public float[] LoadoutCd;           // 슬롯별 쿨다운 잔량
        public Dictionary<string, SkillGraph> Graphs; // 전문화별 성장 그래프
        public SpecLevels Spec;             // 전문화 성장 수치
        public SkillClass ActiveClass;      // 현재 전문화
        public List<string> PassiveNodes;   // 보유 패시브 노드 id
        public float ProcPowerBonus;
        public float LifestealBonus;
        public float CritDmgBonus;
        public float DodgeBonus;
        public float ThornsBonus;
        public float ExecHpThreshold;
        public float Shield;
        public float ShieldTimer;
        public float Stun;
        public float CritBonus;
        public float WeaponCritDmg;
        public float WeaponLifesteal;
        public float WeaponExecHp;
        public bool HasUndying;
        public bool UndyingReady;
        public bool HasNemesis;
        public float NemesisStacks;
        // 넉백 잔여 변위
        public float Kbx;
        public float Kby;
        // 은신
        public bool Stealthed;
        public float StealthTimer;
        // 전투 직후 회복 유예
        public float CombatT;
        public QuickItem[] Quickslots;     // Inventory.SlotCount
        public int ActiveSlot;
        // 행동별 숙련 통계
        public ActionStats ActionStats;
        // 같은 개체의 방어 성향과 거점 안 판단 방식.
        public Trait Trait;
        public Focus LifeFocus;
        // 마지막 공격자 & AI 추적
        public int? LastAttacker;
        public float AggroT;         // 추격 지속 타이머 — 대상 잃어도 잠시 따라감
        public int? CombatTargetId;
        public int? TargetId;
        public int? SiegeRivalId;
        public float GcdTimer;         // 글로벌 쿨다운 잔여 — >0이면 행동 보류
        public float CombatStallT;
        public float? CombatApproachD;
        public float LungeT;           // 도약 잔량(초)
        public float LungeDX, LungeDY; // 도약 시작 방향
        public float DownT;
        // 상승 낚아채기
        public float LaunchT, LaunchDur;
        // 동굴 & 기둥 낙하
        public bool Underground;
        public float CaveCd;
        public float CaveExitCast;
        public float InMX;           // 이동의 수평 성분(px/s)
        public float InMY;           // 이동의 수평 성분(px/s)
        // 점프
        public float JumpZ;            // 공중 높이(px, ≥0)
        public float JumpVel;          // 상승 초기 속도
        public float JumpWind;         // 착지 경직
        public bool Walking;           // 걷기(도보)
        // 시전 진행 — null=시전 없음.
        public SkillCast SkillCast;
        // 명령
        public CmdType Cmd;   // 행동 종류
        public float CmdX, CmdY;      // 목적지
        public float CmdWait;
        public int CmdNodeId;
        public int CmdAnimalId;    // 포획 대상
        public int CmdMonsterId;   // 공격할 몬스터 id
        /// <summary>
        /// Pending commands, whose types serialize through QueuedCmdTypeUtil keys; Cmd above holds
        /// the current one and uses CmdTypeUtil keys instead.
        /// </summary>
        public List<QueuedCmd> CmdQueue;
        // 길들이기
        public float CaptureT;
        public float CaptureMax;   // 이번 포획의 총 초
        // 생존 욕구
        public float Hunger;    // 배고픔
        public float Stamina;   // 피로
        public float Warmth;    // 온도
        public float CarryKg;   // 소지 무게
        public float CarryCap;  // 최대 소지량
        public float Thirst;    // 갈증
        public float WeakenTimer;
        public float InvulnTimer;
        /// <summary>주 스탯 4종.</summary>
        public PrimaryStats Stats;

        /// <summary>무기 숙련 xp 4계열 — 계열별 누적 xp(WeaponLine 인덱스).</summary>
        public MasteryXp Mastery;
        // 처치 카운터(스냅샷 `kills`/`deaths`)
        public int Kills;
        public int Deaths;
        public Dictionary<string, int> Inventory; // 소유 아이템 수량
        public int Gold;          // 골드
        /// <summary>
        /// Starts at Safe, the same policy that ParseHunt and Dispositions.Info(HuntPolicy) fall
        /// back to.
        /// </summary>
        public HuntPolicy Hunting = HuntPolicy.Safe; // 하위 사냥 정책

        /// <summary>
        /// Indexes EquipSlots by the slot's integer value, so the array must be allocated, with
        /// EquipSlotIdUtil.COUNT entries per its field comment, before any equipment call; with a
        /// null array or an out-of-range slot the call throws.
        /// </summary>
        public QuickItem GetEquip(EquipSlotId slot) => EquipSlots[(int)slot];

        /// <summary>
        /// Overwrites the slot in place without returning the item it held, so a caller that needs
        /// the old item must read it with GetEquip first.
        /// </summary>
        public void SetEquip(EquipSlotId slot, QuickItem item) { EquipSlots[(int)slot] = item; }

        /// <summary>
        /// Writes QuickItem.None, whose null key makes IsEmpty true for that slot afterwards.
        /// </summary>
        public void ClearEquip(EquipSlotId slot) { EquipSlots[(int)slot] = QuickItem.None; }
    }
}
