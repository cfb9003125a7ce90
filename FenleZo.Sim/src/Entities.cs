/*
 * Defines the live state of resource nodes and monsters, plus the static tables and factory
 * functions that create monsters and the player character. MakeMonster reads a kind row from
 * MONSTER_KINDS and a factor from TIER_MULT, both indexed by the enum's integer value, and takes a
 * fresh Id from the shared MonsterIdCounter. PromoteMonster can then raise an existing monster to
 * elite or boss strength. MonsterDisplayName resolves names from BOSS_DEFS first, then
 * MONSTER_KIND_KO, then the kind key. MakeCharacter gives every character field a default, then
 * lets Progression.DeriveStats recompute derived values before topping up health.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>
    /// Runtime record of one resource node in the world, extending Body with durability, hit
    /// feedback, fire, lightning and fruit state.
    /// </summary>
    public class ResourceNode : Body
    {
        public int Id;
        public ResourceNodeType Type;
        public int Tier;
        public float Hp;
        public float MaxHp;
        public float Shake;
        public float HitFlash;                 // 자원 타격 흰 번쩍(플레이어 손맛 피드백)
        public int Popped;
        public string ChunkKey;
        public float? Burning;                 // 불에 타는 중 → 남은 시간(s). null = 비점화
        public bool Charred;                   // 불탄 곳
        public float LightningHold;            // 번개 채굴기 — 남은 전격 시간(s)
        public string? FruitKind;              // 잎 노드가 맺은 열매 종류. null = 비었음
        public int? Fruit;
        public float? FruitDay;                // 열매가 맺어진 월드 날
    }

    /// <summary>
    /// Runtime record of one monster on top of Mover. MakeMonster fills the base stats and
    /// PromoteMonster rescales them. Timers, cooldowns and nullable fields that MakeMonster does
    /// not set start at their default zero or null.
    /// </summary>
    public class Monster : Mover
    {
        /// <summary>
        /// Assigned from Entities.MonsterIdCounter in MakeMonster, so each monster made there gets
        /// the next number.
        /// </summary>
        public int Id;
        /// <summary>
        /// MakeMonster sets Hp and MaxHp to the same value, and PromoteMonster multiplies both by
        /// the same factor, so the current-to-max ratio is kept.
        /// </summary>
        public float Hp;
        public float MaxHp;
        public float Atk;
        public float Def;
        /// <summary>
        /// Base kind speed plus 0.2 per tier step, set in MakeMonster; boss promotion scales it by
        /// 0.95.
        /// </summary>
        public float Speed;
        public MonsterTier Tier;
        public MonsterKind Kind;
        public bool Ranged;                    // 발사체를 쏘는 종족(궁수)
        public MonsterRank Rank;               // 일반/정예/보스
        public float Scale;                    // 그리기 배율
        public int? Color;                     // 스프라이트 tint
        public int AiTick;
        /// <summary>
        /// Starts at the kind's Aggro value plus 0.5 per tier step; promotion adds 2 for elite or 4
        /// for boss.
        /// </summary>
        public float AggroRadius;
        public float Range;                 // attackRange
        public float AttackCd;
        /// <summary>
        /// Taken unchanged from the kind row at creation, while AttackCd starts at 0; promotion
        /// shortens the interval by 5% for elite or 10% for boss.
        /// </summary>
        public float AttackInterval;
        public bool Aggro;                  // 어그로(한번 잡히면 추적)
        public float Hx, Hy;                // 마지막 인지한 플레이어 위치
        public float HitFlash;              // 몬스터 피격 흰 번쩍(플레이어 손맛 피드백)
        public string ChunkKey;
        /// <summary>
        /// Set to the spawn point by MakeMonster, the same as Hx, Hy.
        /// </summary>
        public float Wx, Wy;
        /// <summary>
        /// MakeMonster leaves this at -1 when no pack is given.
        /// </summary>
        public int PackId;                  // 무리 ID
        public float Stun;                  // 기절 — 이동·공격·시전 정지
        public float Slow;                  // 둔화 남은 시간
        public float SlowMul;               // 둔화 배율
        public float CorrodeT;              // 부식 노출 시간
        public Bleed Bleed;                 // 출혈 — 매초 틱 피해
        /// <summary>
        /// Computed rather than stored: true exactly while CastTimer is positive, and false once
        /// CastTimer is zero or below.
        /// </summary>
        public bool Interruptible => CastTimer > 0;
        public float PoisonPuffT;           // 독·출혈 중 발 자국 퍼프 타이밍
        public float HitStun;               // 맞는 모션
        public int AtkAnim;                 // 휘두름 모션 프레임
        public int HitAnim;                 // 맞는 모션 프레임
        public float CastTimer;             // 광역 시전 진행 — >0이면 시전 중
        public float CastMax;               // 시전 총 시간 — 시전바 폭 비율
        public float CastLockT;             // 광역 시전 잠김 — >0이면 광역기 재시전 금지
        public float Windup;                // 돌진 예비동작 — 방향 예고 → 돌진
        public float WindupMax;
        public float WindupDir;             // 라디안
        public float Kbx, Kby;              // 넉백 유속
        public int? EatId;                  // 먹을 비동물 대상 — 자원/건물
        public float EatT;                  // 먹기 누적
        public float ChargeCd;              // 트롤 돌진 쿨
        public float ChargeT;               // >0: 돌진 이동 중
        public float SummonCd;              // 해골 주술사 소환 쿨
        public int? SummonerId;             // 소환한 몬스터
        public float SurvCd;                // 생존 반응 재판단 쿨
        public float HitPunch;
        public float DownT;
        /// <summary>
        /// When set, MonsterDisplayName uses it as a key into BOSS_DEFS, which has entries for all
        /// five kinds listed in BOSS_KINDS.
        /// </summary>
        public BossKind? BossType;          // 보스 종류 — null = 일반 몬스터
        public BossSkill[] BossSkills;      // 보스 스킬
        public float Shield;                // 보스 보호막
        public float SkillCd;               // 보스 스킬1 쿨
        public float Skill2Cd;              // 보스 스킬2 쿨
        public bool Enraged;                // 광폭화
        public float Regen;                 // 재생
        public float BuffMul;               // 전투구령 공격버프
        public float BuffT;
        public float SplitPhase;            // 슬라임 킹 페이즈
        public float MixerCd;               // 리치 소환 쿨
    }

    /// <summary>
    /// Tables here are indexed by casting enums to int, so the enum order must match the row order;
    /// MONSTER_KINDS and MONSTER_KIND_KO both have fourteen entries.
    /// </summary>
    public static class Entities
    {
        // 티어별 능력치 배율
        public static readonly float[] TIER_MULT = { 1f, 1.5f, 2.1f, 3f };
        // 몬스터 종류별 표시명
        public static readonly string[] MONSTER_KIND_KO = { "슬라임", "해골 전사", "오크 전사", "해골 궁수", "오크 궁수", "오크 마법사", "트롤", "분열 슬라임", "해골 주술사", "동굴 벌레", "동굴 쥐", "전갈", "습격자", "유령" };
        // 종족별 기본값 — HP/공격/방어/속도/사거리/어그로 거리/공격 간격
        public static readonly KindStat[] MONSTER_KINDS =
        {
            new KindStat { Hp = 28, Atk = 6, Def = 2, Speed = 3.4f, Range = 1.10f, Aggro = 6.0f, Interval = 1.10f, Ranged = false },
            new KindStat { Hp = 24, Atk = 7, Def = 2, Speed = 3.8f, Range = 1.2f, Aggro = 6.5f, Interval = 1.00f, Ranged = false },
            new KindStat { Hp = 46, Atk = 9, Def = 4, Speed = 2.5f, Range = 1.35f, Aggro = 6.0f, Interval = 1.30f, Ranged = false },
            new KindStat { Hp = 20, Atk = 6, Def = 1, Speed = 3.2f, Range = 6.0f, Aggro = 8.5f, Interval = 1.50f, Ranged = true  },
            new KindStat { Hp = 32, Atk = 8, Def = 3, Speed = 2.5f, Range = 6.5f, Aggro = 9.0f, Interval = 1.60f, Ranged = true  },
            new KindStat { Hp = 30, Atk = 12, Def = 2, Speed = 2.4f, Range = 5.5f, Aggro = 9.0f, Interval = 1.90f, Ranged = true },
            new KindStat { Hp = 80, Atk = 14, Def = 7, Speed = 1.8f, Range = 1.5f, Aggro = 5.5f, Interval = 1.80f, Ranged = false },
            new KindStat { Hp = 44, Atk = 7, Def = 3, Speed = 2.9f, Range = 1.10f, Aggro = 6.5f, Interval = 1.00f, Ranged = false },
            new KindStat { Hp = 55, Atk = 10, Def = 1, Speed = 2.5f, Range = 6.5f, Aggro = 9.5f, Interval = 2.20f, Ranged = true },
            new KindStat { Hp = 14, Atk = 4, Def = 0, Speed = 4.2f, Range = 0.9f, Aggro = 7.0f, Interval = 0.80f, Ranged = false },
            new KindStat { Hp = 18, Atk = 5, Def = 1, Speed = 4.6f, Range = 0.9f, Aggro = 7.5f, Interval = 0.90f, Ranged = false },
            new KindStat { Hp = 30, Atk = 9, Def = 3, Speed = 3.4f, Range = 1.10f, Aggro = 6.5f, Interval = 1.10f, Ranged = false },
            new KindStat { Hp = 34, Atk = 10, Def = 4, Speed = 3.2f, Range = 1.25f, Aggro = 7.0f, Interval = 1.2f, Ranged = false },
            new KindStat { Hp = 22, Atk = 8, Def = 0, Speed = 3.9f, Range = 1.10f, Aggro = 7.5f, Interval = 1.00f, Ranged = false },   // 유령 (리치가 부른다)
        };
        /// <summary>
        /// The same five boss kinds that key BOSS_DEFS below.
        /// </summary>
        public static readonly BossKind[] BOSS_KINDS = { BossKind.SlimeKing, BossKind.BoneLord, BossKind.OrcWarlord, BossKind.Lich, BossKind.AncientGiant };
        // 보스 정의 — 종류별 이름·기반 종족·배율·색·스킬
        public static readonly Dictionary<BossKind, BossDef> BOSS_DEFS = new(5)
        {
            [BossKind.SlimeKing] = new BossDef { Name = "슬라임 킹", Family = MonsterKind.Slime, Scale = 2.8f, HpMul = 9f, AtkMul = 2.2f, Color = 0x57E08A, Ranged = false, Skills = new[] { BossSkill.SplitSwarm, BossSkill.AcidPool } },
            [BossKind.BoneLord] = new BossDef { Name = "본 로드", Family = MonsterKind.Skeleton, Scale = 2.6f, HpMul = 8f, AtkMul = 2f, Color = 0xE6ECF6, Ranged = false, Skills = new[] { BossSkill.SummonDead, BossSkill.BoneStorm } },
            [BossKind.OrcWarlord] = new BossDef { Name = "오크 워로드", Family = MonsterKind.Orc, Scale = 2.9f, HpMul = 11f, AtkMul = 2.4f, Color = 0x9AB85E, Ranged = false, Skills = new[] { BossSkill.FrenzyCharge, BossSkill.WarCry } },
            [BossKind.Lich] = new BossDef { Name = "리치", Family = MonsterKind.OrcMage, Scale = 2.4f, HpMul = 7f, AtkMul = 2.6f, Color = 0xC08BFF, Ranged = true, Skills = new[] { BossSkill.ArcaneBarrage, BossSkill.NecroShield } },
            [BossKind.AncientGiant] = new BossDef { Name = "고대 거인", Family = MonsterKind.Troll, Scale = 3.3f, HpMul = 15f, AtkMul = 2.2f, Color = 0xD6A46A, Ranged = false, Skills = new[] { BossSkill.EarthSlam, BossSkill.Enrage } },
        };
        public const float MONSTER_EAT_TIME = 2.5f;     // 먹기 소요 시간
        public const float MONSTER_EAT_RANGE = 1.2f;    // 먹기 거리
        public const float MONSTER_EAT_SEEK = 7.0f;     // 먹이 탐색 거리

        /// <summary>
        /// Shared, settable counter. MakeMonster post-increments it, so starting from 1 the first
        /// monster gets Id 1 and the counter becomes 2.
        /// </summary>
        public static int MonsterIdCounter { get; set; } = 1;

        /// <summary>
        /// Starting primary stats are 5 for STR, VIT and AGI and 3 for INT, with all progress at
        /// zero.
        /// </summary>
        public static PrimaryStats MakeStats() => new() { STR = 5.0f, VIT = 5.0f, INT = 3.0f, AGI = 5.0f, ProgressSTR = 0f, ProgressVIT = 0f, ProgressINT = 0f, ProgressAGI = 0f };

        /// <summary>
        /// All four mastery tracks start at zero XP.
        /// </summary>
        public static MasteryXp MakeMastery() => new() { Melee = 0f, Ranged = 0f, Assassin = 0f, Magic = 0f };

        /// <summary>
        /// Builds a fresh character at the origin with hunger, stamina, warmth and thirst at 100,
        /// empty collections and inventory, and resource maxima from SkillGraphData. Rage starts
        /// empty while Energy and Mana start at their base maximum.
        /// </summary>
        public static Character MakeCharacter()
        {
            // Fixed-length arrays are created here: six equip slots, four skill binds, six loadout
            // entries with six matching cooldowns, and ten quickslots.
            var c = new Character
            {
                X = 0, Y = 0, Px = 0, Py = 0,
                Hp = 100, MaxHp = 100, Atk = 16, Def = 4, Range = 1.5f, Speed = 5.92f,
                Sight = 9f,
                AttackCd = 0, AttackInterval = 0.7f, HasWeapon = true,
                Dead = false, RespawnTimer = 0, HitFlash = 0,
                Thought = "", ThoughtHold = 0, Facing = 0.6f,
                SwingTimer = 0f, SpinTimer = 0f, CastTimer = 0f, CastMax = 0f, CastTick = -9f,
                RecallCast = 0f, RecallCd = 0f, Dash = null, GatherTool = GatherTool.None,
                AxePower = 10f, PickPower = 9f, PickTier = 0, GatherCd = 0,
                WeaponPlus = 0, EquipAtk = 0, EquipDef = 0, EquipHp = 0, EquippedArmor = "", EquipResist = new(), EquipName = "",
                EquippedWeapon = null,
                WeaponDur = 0, WeaponDurMax = 0, WeaponDurKey = "",
                EquipSlots = new QuickItem[]{default,default,default,default,default,default},
                SkillUnlocked = new(), SkillCd = new(),
                SkillBinds = new string?[4],
                WeaponSkillCd = 0, WeaponGlow = 0,
                // 스킬 자원 — 기본 최대치 기준
                Resources = new() { Rage = 0f, Energy = SkillGraphData.RESOURCE_MAX_BASE[ResourceType.Energy], Mana = SkillGraphData.RESOURCE_MAX_BASE[ResourceType.Mana] },
                MaxResources = new() { Rage = SkillGraphData.RESOURCE_MAX_BASE[ResourceType.Rage], Energy = SkillGraphData.RESOURCE_MAX_BASE[ResourceType.Energy], Mana = SkillGraphData.RESOURCE_MAX_BASE[ResourceType.Mana] },
                SkillPoints = 0,
                OwnedFragments = new(),
                Graphs = new(),
                SkillLoadout = new string?[6],
                LoadoutCd = new float[6],
                Spec = new() { Warrior = 0f, Paladin = 0f, Rogue = 0f, Hunter = 0f, Mage = 0f },
                ActiveClass = SkillClass.Warrior,
                PassiveNodes = new(), ProcPowerBonus = 0, LifestealBonus = 0, CritDmgBonus = 0, DodgeBonus = 0,
                ThornsBonus = 0, ExecHpThreshold = 0, Shield = 0, ShieldTimer = 0, Stun = 0,
                CritBonus = 0, WeaponCritDmg = 0, WeaponLifesteal = 0, WeaponExecHp = 0,
                HasUndying = false, UndyingReady = true, HasNemesis = false, NemesisStacks = 0,
                Quickslots = new QuickItem[10],
                ActiveSlot = 0,
                Trait = Trait.Aggro,
                LifeFocus = Focus.Sweep,
                ActionStats = new() { Combat = 0f, Gather = 0f, Craft = 0f, Build = 0f, Explore = 0f, Life = 0f },
                LastAttacker = null,
                AggroT = 0f,
                CombatTargetId = null,
                NoSep = true,
                Cmd = CmdType.Auto, CmdX = 0, CmdY = 0, CmdWait = 0, CmdNodeId = 0, CmdAnimalId = 0, CmdMonsterId = 0,
                CmdQueue = new(),                  // 명령 큐
                CaptureT = 0f, CaptureMax = 0f,
                Hunger = 100f, Stamina = 100f, Warmth = 100f, Thirst = 100f,
                WeakenTimer = 0f, InvulnTimer = 0f, Stats = MakeStats(), Mastery = MakeMastery(), Kills = 0, Deaths = 0,
                Inventory = new(), Gold = 0,
            };
            // 파생 능력치를 다시 계산한 뒤 체력을 가득 채운다.
            Progression.DeriveStats(c);
            // MaxHp at this point is whatever DeriveStats produced, which need not be the 100 in
            // the initializer.
            c.Hp = c.MaxHp;
            return c;
        }

        /// <summary>
        /// Returns null instead of throwing when the kind's integer value falls outside the
        /// fourteen names, such as a negative cast or a value of 14 or more.
        /// </summary>
        public static string? MonsterKindKo(MonsterKind kind)
        {
            int index = (int)kind;
            return index >= 0 && index < MONSTER_KIND_KO.Length ? MONSTER_KIND_KO[index] : null;
        }

        /// <summary>
        /// A boss name is returned as is, with no rank prefix. Otherwise the Korean kind name, or
        /// MonsterKindUtil.ToKey when there is none, gets a prefix from Rank. For example, an elite
        /// of kind value 0 reads "정예 슬라임".
        /// </summary>
        public static string MonsterDisplayName(Monster m)
        {
            // The dictionary indexer throws if BossType is not a key of BOSS_DEFS.
            if (m.BossType is { } _bt) return BOSS_DEFS[_bt].Name;
            string? ko = MonsterKindKo(m.Kind);
            string baseName = ko ?? MonsterKindUtil.ToKey(m.Kind);
            return m.Rank == MonsterRank.Elite ? "정예 " + baseName : m.Rank == MonsterRank.Boss ? "보스 " + baseName : baseName;
        }

        // 정예/보스 강화
        public static void PromoteMonster(Monster m, MonsterRank rank)
        {
            // Rank is set first, then the monster's current stats are rescaled in place. The boost
            // therefore stacks on top of tier scaling, and a second call would multiply again.
            m.Rank = rank;
            // Only Elite takes the lighter branch; every other rank, Normal included, gets the
            // boss multipliers.
            if (rank == MonsterRank.Elite)
            {
                // Example: a tier-0 monster from the first row with 28 Hp, 6 Atk and 2 Def becomes
                // 56 Hp, 8.4 Atk and 2.6 Def, and its 1.10 s interval shortens to 1.045 s. Scale
                // is assigned, not multiplied.
                m.Scale = 1.4f; m.Hp *= 2f; m.MaxHp *= 2f; m.Atk *= 1.4f; m.Def *= 1.3f;
                m.AggroRadius += 2; m.AttackInterval *= 0.95f;
            }
            else
            {
                // The same first-row monster as a boss becomes 112 Hp, 12 Atk and 3.2 Def, with a
                // 0.99 s interval, and its speed of 3.4 drops to 3.23.
                m.Scale = 2f; m.Hp *= 4f; m.MaxHp *= 4f; m.Atk *= 2f; m.Def *= 1.6f;
                m.AggroRadius += 4; m.AttackInterval *= 0.9f; m.Speed *= 0.95f;
            }
        }

        /// <summary>
        /// Creates a normal-rank monster from its kind row scaled by tier. Hp, Atk and Def are
        /// multiplied, speed and aggro radius grow linearly with the tier value, and range and
        /// interval are copied unchanged. X/Y, Px/Py, Hx/Hy and Wx/Wy all start at (x, y).
        /// </summary>
        public static Monster MakeMonster(float x, float y, MonsterTier tier, string chunkKey, MonsterKind kind = MonsterKind.Slime, int packId = -1)
        {
            // The tier's integer value must be 0 to 3, within the length of TIER_MULT, or the
            // lookup throws.
            float mult = TIER_MULT[(int)tier];
            // Worked example: the third row (Hp 46, Atk 9, Def 4, Speed 2.5, Aggro 6.0) at tier
            // value 2 (multiplier 2.1) gives Hp 96.6, Atk 18.9, Def 8.4, Speed 2.9 and an aggro
            // radius of 7.0.
            var stat = MONSTER_KINDS[(int)kind];
            // Id takes the counter's current value before the counter advances, so the order in
            // which monsters are made decides their Ids.
            return new Monster
            {
                Id = MonsterIdCounter++, X = x, Y = y, Px = x, Py = y,
                Hp = stat.Hp * mult, MaxHp = stat.Hp * mult,
                Atk = stat.Atk * mult, Def = stat.Def * mult, Speed = stat.Speed + (int)tier * 0.2f,
                Tier = tier, Kind = kind, Ranged = stat.Ranged, Rank = MonsterRank.Normal, Scale = 1f,
                AggroRadius = stat.Aggro + (int)tier * 0.5f,
                Range = stat.Range, AttackCd = 0f, AttackInterval = stat.Interval,
                Aggro = false,
                Hx = x, Hy = y, HitFlash = 0, ChunkKey = chunkKey,
                Wx = x, Wy = y,
                PackId = packId,
            };
        }

        // 자원/건물을 먹는 종족 — 해골·오크 계열과 해골 주술사는 먹지 않는다
        public static bool MonsterEats(MonsterKind kind)
            => kind is not (MonsterKind.Skeleton or MonsterKind.Orc or MonsterKind.SkeletonArcher or MonsterKind.OrcArcher or MonsterKind.OrcMage or MonsterKind.SkeletonShaman);

        // 분열 슬라임 — 죽으면 작은 슬라임으로 갈라짐
        public static bool IsSplitSlime(MonsterKind kind) => kind == MonsterKind.SplitSlime;
        // 해골 주술사 — 주변에 해골 소환
        public static bool IsSummoner(MonsterKind kind) => kind == MonsterKind.SkeletonShaman;
        // 트롤 — 돌진
        public static bool IsCharger(MonsterKind kind) => kind == MonsterKind.Troll;
    }
}
