/*
 * Builds a fixed catalogue of skill-graph node definitions and the lookup tables derived from it.
 * The catalogue holds per-class base skills (actives and passives), add-on effect nodes and
 * condition branch nodes. Helpers such as Act, Pas and Addon fill each NodeDef from shared pin and
 * parameter arrays, a per-class resource, and a fragment spec or unlock spec. Static field
 * initializers run top to bottom before the static constructor, so the shared arrays and RES_OF
 * already exist when the class arrays are built. The constructor then joins the arrays, indexes
 * them by Type and derives per-skill fragment metadata with cast times. It also converts skill ids
 * to and from "skf:"-prefixed item keys.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Data
{
    /// <summary>
    /// If any field initializer or the static constructor throws, for example on a class missing
    /// from RES_OF, the type fails to initialize and every later access to SkillNodes throws
    /// TypeInitializationException.
    /// </summary>
    public static class SkillNodes
    {
        /// <summary>
        /// Runs after every field initializer, so WARRIOR through CONDITIONS are filled by now. The
        /// statements below must keep their order, because each one reads fields assigned by the
        /// lines above it.
        /// </summary>
        static SkillNodes()
        {
            // The argument order fixes the array order: 16 warrior, 13 paladin, 14 rogue, 14
            // hunter and 14 mage entries, 71 in all.
            BASE_SKILLS = Concat(WARRIOR, PALADIN, ROGUE, HUNTER, MAGE);
            // Base skills come first, then the 11 add-ons, then the 5 conditions, 87 entries in
            // all.
            SKILL_NODES = Concat(BASE_SKILLS, ADDONS, CONDITIONS);
            // Must come after SKILL_NODES is assigned, since BuildNodeByType iterates it; run
            // earlier, it would loop over null and throw.
            NODE_BY_TYPE = BuildNodeByType();
            // Assigns the same array reference, not a copy, so a change to an element through
            // either field shows through the other.
            FRAGMENT_NODES = BASE_SKILLS;
            // Must be assigned before BuildProcSkills runs, because that method reads this table.
            // Only these six mage skills get a nonzero cast time; every other active gets 0.
            SKILL_CAST_TIME = new Dictionary<string, float>
            {
                ["sk_m_fireball"]     = 1.0f,
                ["sk_m_frostbolt"]    = 0.8f,
                ["sk_m_arcanemissiles"]=1.0f,
                ["sk_m_flamestrike"]  = 1.4f,
                ["sk_m_blizzard"]     = 1.6f,
                ["sk_m_pyroblast"]    = 2.2f,
            };
            // PROC_SKILLS is built from BASE_SKILLS and SKILL_CAST_TIME, and PROC_SKILL_BY_ID is
            // then built from PROC_SKILLS, so these two lines cannot swap.
            PROC_SKILLS = BuildProcSkills();
            PROC_SKILL_BY_ID = BuildProcSkillById();
        }

        public static readonly NodeDef[] BASE_SKILLS;

        public static readonly NodeDef[] SKILL_NODES;

        /// <summary>
        /// Maps a node Type string to its definition across base skills, add-ons and conditions.
        /// </summary>
        public static readonly Dictionary<string, NodeDef> NODE_BY_TYPE;

        public static readonly NodeDef[] FRAGMENT_NODES;

        /// <summary>
        /// Keys must match a node's Type exactly; a misspelled key is not an error and just leaves
        /// that skill's CastTime at 0.
        /// </summary>
        public static readonly Dictionary<string, float> SKILL_CAST_TIME;

        /// <summary>
        /// Holds one entry per active base skill, in BASE_SKILLS order.
        /// </summary>
        public static readonly SkillFragmentMeta[] PROC_SKILLS;
        public static readonly Dictionary<string, SkillFragmentMeta> PROC_SKILL_BY_ID;

        /// <summary>
        /// Shared by SkfItemKey and SkillIdFromItemKey. A key built with any other prefix returns
        /// null from SkillIdFromItemKey.
        /// </summary>
        public const string SKF_PREFIX = "skf:";
        /// <summary>
        /// Every out-pin array in this class is built through this helper, so all of them are Exec
        /// pins.
        /// </summary>
        private static PinDef Exec(string id, string name) { return new PinDef(id, name, PinType.Exec); }

        /// <summary>
        /// Act uses these pins when ev is null. sk_w_charge and sk_w_execute pass their own arrays
        /// instead.
        /// </summary>
        private static readonly PinDef[] EV_HIT  = new[] { Exec("hit", "적중 시"),  Exec("kill", "처치 시") };

        // 시전 시 이펙트 — 자기 중심/대상 행동에 가까운 기술(시전 완료 시 발동)은 적중 대신 이 핀으로 조립한다.
        private static readonly PinDef[] EV_CAST = new[] { Exec("cast", "시전 시") };

        /// <summary>
        /// One shared empty array stands in for every node that has no pins of a kind, so no node
        /// allocates its own.
        /// </summary>
        private static readonly PinDef[] NO_PINS   = Array.Empty<PinDef>();

        private static readonly ParamDef[] NO_PARAMS = Array.Empty<ParamDef>();

        /// <summary>
        /// Act and Pas read this map through the indexer. It must stay declared above the class
        /// arrays, since initializers run in textual order. Every SkillClass used below needs an
        /// entry, or the indexer throws KeyNotFoundException during type initialization.
        /// </summary>
        private static readonly Dictionary<SkillClass, ResourceType> RES_OF = new Dictionary<SkillClass, ResourceType>
        {
            [SkillClass.Warrior] = ResourceType.Rage,
            [SkillClass.Paladin] = ResourceType.Mana,
            [SkillClass.Rogue]   = ResourceType.Energy,
            [SkillClass.Hunter]  = ResourceType.Mana,
            [SkillClass.Mage]    = ResourceType.Mana,
        };

        /// <summary>
        /// Maps required level to fragment cost in four bands: 1–2 → 1, 3–6 → 2, 7–10 → 3, 11 and
        /// up → 4. A level of 0 or below also gives 1. Example: sk_w_execute has req 9, so its cost
        /// is 3. GradeOf repeats these thresholds separately.
        /// </summary>
        private static int FragCostFor(int req)
        {
            return req <= 2 ? 1 : (req <= 6 ? 2 : (req <= 10 ? 3 : 4));
        }

        /// <summary>
        /// ExecHp stays null unless given; sk_w_execute is the only caller here that passes it,
        /// with 30.
        /// </summary>
        private static EffectOp Dmg(float pct, DamageShape shape, float radius, float? execHp = null) { return new EffectOp { Op = EffectOp.Kind.Damage, Pct = pct, Shape = shape, Radius = radius, ExecHp = execHp }; }
        /// <summary>
        /// Stores pct, duration and tick interval as given; the class arrays pass 1 for tick in
        /// every DoT.
        /// </summary>
        private static EffectOp DotFx(float pct, float dur, float tick) { return new EffectOp { Op = EffectOp.Kind.Dot, Pct = pct, Dur = dur, Tick = tick }; }
        /// <summary>
        /// Mul is stored as given. The descriptions treat it as the speed left over, e.g. 0.4 is
        /// described as a 60% slow and 0.5 as 50%.
        /// </summary>
        private static EffectOp SlowFx(float dur, float mul) { return new EffectOp { Op = EffectOp.Kind.Slow, Dur = dur, Mul = mul }; }
        private static EffectOp StunFx(float dur) { return new EffectOp { Op = EffectOp.Kind.Stun, Dur = dur }; }
        private static EffectOp ChargeFx(float dist, float pct) { return new EffectOp { Op = EffectOp.Kind.Charge, Dist = dist, Pct = pct }; }
        private static EffectOp HealFx(float pct) { return new EffectOp { Op = EffectOp.Kind.Heal, Pct = pct }; }
        private static EffectOp ShieldFx(float pct, float dur) { return new EffectOp { Op = EffectOp.Kind.Shield, Pct = pct, Dur = dur }; }
        private static EffectOp TeleportFx(float dist) { return new EffectOp { Op = EffectOp.Kind.Teleport, Dist = dist }; }
        private static EffectOp ResourceFx(ResourceType res, float amount) { return new EffectOp { Op = EffectOp.Kind.Resource, Res = res, Amount = amount }; }
        private static EffectOp StealthFx(float dur) { return new EffectOp { Op = EffectOp.Kind.Stealth, Dur = dur }; }
        private static EffectOp LifestealFx(float pct) { return new EffectOp { Op = EffectOp.Kind.Lifesteal, Pct = pct }; }
        /// <summary>
        /// Carries only the kind and sets no numeric fields.
        /// </summary>
        private static EffectOp CdResetFx() { return new EffectOp { Op = EffectOp.Kind.CooldownReset }; }
        /// <summary>
        /// The re-cast lock length goes into Dur, the same field the other timed effects use.
        /// </summary>
        private static EffectOp InterruptFx(float lockDur) { return new EffectOp { Op = EffectOp.Kind.Interrupt, Dur = lockDur }; }

        /// <summary>
        /// Builds an active base skill that takes an exec input and fires ev, or EV_HIT if ev is
        /// null. It has no data pins or params. The FragmentSpec copies class, level, cost and
        /// cooldown, takes the resource from RES_OF and the fragment cost from FragCostFor.
        /// Example: sk_w_heroic, req 1, gets Rage and FragCost 1.
        /// </summary>
        private static NodeDef Act(string type, string name, string icon, SkillClass cls, int req, float cost, float cd, EffectOp effect, PinDef[] ev = null, string desc = null)
        {
            return new NodeDef
            {
                Type = type, Name = name, Category = NodeCategory.Baseskill, Icon = icon,
                InExec = true, OutExec = ev ?? EV_HIT,
                InData = NO_PINS, OutData = NO_PINS, Params = NO_PARAMS, Effect = effect,
                Desc = desc,
                Fragment = new FragmentSpec
                {
                    Cls = cls, ReqLevel = req, Resource = RES_OF[cls],
                    Cost = cost, Cooldown = cd, FragCost = FragCostFor(req),
                    Kind = SkillKind.Active,
                },
            };
        }

        /// <summary>
        /// Passives get no exec pins in or out, cost and cooldown fixed at 0, and no Effect
        /// assigned; stat bonuses live only in Passive. Because Kind is Passive, BuildProcSkills
        /// leaves them out.
        /// </summary>
        private static NodeDef Pas(string type, string name, string icon, SkillClass cls, int req, PassiveAura passive, string desc = null)
        {
            return new NodeDef
            {
                Type = type, Name = name, Category = NodeCategory.Baseskill, Icon = icon,
                InExec = false, OutExec = NO_PINS,
                InData = NO_PINS, OutData = NO_PINS, Params = NO_PARAMS, Passive = passive,
                Desc = desc,
                Fragment = new FragmentSpec
                {
                    Cls = cls, ReqLevel = req, Resource = RES_OF[cls],
                    Cost = 0f, Cooldown = 0f, FragCost = FragCostFor(req),
                    Kind = SkillKind.Passive,
                },
            };
        }

        /// <summary>
        /// Array order, not ReqLevel, decides the order in BASE_SKILLS and PROC_SKILLS. For
        /// example, sk_w_pummel at req 2 comes after sk_w_intercept at req 11.
        /// </summary>
        private static readonly NodeDef[] WARRIOR = new[]
        {
            Act("sk_w_heroic", "강타", "⚔️", SkillClass.Warrior, 1, 15, 3, Dmg(170, DamageShape.Single, 0), null, "대상을 강하게 내리쳐 무기 공격력의 170% 피해를 준다. 전사의 기본 근접 타격."),
            Act("sk_w_cleave", "회전 베기", "🌫️", SkillClass.Warrior, 2, 20, 3, Dmg(130, DamageShape.Arc, 2.2f), null, "무기를 크게 휘둘러 전방 부채꼴(반경 2.2) 안의 적 모두에게 130% 피해. 밀집한 적 상대에 강함."),
            Act("sk_w_charge", "돌진", "⚡", SkillClass.Warrior, 3, 10, 12, ChargeFx(4, 120), new[] { Exec("arrive", "도착 후"), Exec("kill", "처치 시") }, "최대 4칸 떨어진 적에게 빠르게 달려들어 120% 피해. 거리를 좁히는 진입기(쿨 12초)."),
            Act("sk_w_rend", "꿰뚫기", "🩸", SkillClass.Warrior, 4, 10, 6, DotFx(40, 6, 1), null, "적을 깊게 찔러 출혈시킨다. 6초 동안 1초마다 40% 지속 피해(도트)."),
            Act("sk_w_hamstring", "발목 절단", "🦵", SkillClass.Warrior, 5, 10, 4, SlowFx(3, 0.5f), null, "다리를 노려 3초간 이동속도를 50% 감소시킨다. 도주 차단·거리 유지용."),
            Act("sk_w_thunderclap", "충격파", "🌩️", SkillClass.Warrior, 6, 20, 6, Dmg(120, DamageShape.Aoe, 3.2f), null, "땅을 강하게 내디뎌 자신을 중심으로 반경 3.2 범위의 모든 적에게 120% 충격파 피해(자기 중심 광역)."),
            Act("sk_w_overpower", "방어구 부수기", "💢", SkillClass.Warrior, 7, 5, 5, Dmg(200, DamageShape.Single, 0), null, "적의 빈틈을 노려 200% 피해. 자원 소모가 적은 저비용 고효율 단일 타격."),
            Act("sk_w_mortal", "약자멸시", "💥", SkillClass.Warrior, 8, 30, 6, Dmg(260, DamageShape.Single, 0), null, "치명적인 일격으로 260% 피해를 주는 강력한 단일 대상 주력기."),
            Act("sk_w_execute", "처형", "☠️", SkillClass.Warrior, 9, 15, 0, Dmg(420, DamageShape.Single, 0, 30f), new[] { Exec("hit", "처형 성공"), Exec("kill", "처치 시") }, "체력 30% 이하의 적에게만 발동하는 마무리 일격. 조건 충족 시 420% 폭발 피해(쿨 없음)."),
            Act("sk_w_whirlwind", "소용돌이", "🌀", SkillClass.Warrior, 10, 25, 10, Dmg(190, DamageShape.Aoe, 2.8f), null, "몸을 회전시켜 주위 반경 2.8의 모든 적에게 190% 광역 피해. 다수 상대 섬멸기."),
            Act("sk_w_intercept", "약점 공격", "🛑", SkillClass.Warrior, 11, 10, 20, StunFx(2), EV_CAST, "적의 급소를 가격해 2초간 기절시킨다. 피해는 없고 제어(스턴)에 특화(쿨 20초)."),
            Act("sk_w_pummel", "제압", "👊", SkillClass.Warrior, 2, 10, 10, InterruptFx(4f), EV_CAST, "무기 자루로 강하게 가격해 대상의 시전을 끊는다. 시전 중이 아니면 발동하지 않는다(쿨·자원 미소모). 성공 시 4초간 재시전 봉쇄."),
            Act("sk_w_shieldslam", "제거", "🛡️", SkillClass.Warrior, 12, 20, 6, Dmg(230, DamageShape.Single, 0), null, "방패로 강하게 후려쳐 230% 피해를 주는 전사 최상위 단일 타격."),
            Pas("sk_w_cruelty", "예리함", "🔺", SkillClass.Warrior, 4, new PassiveAura { CritPct = 5 }, "상시 오라 — 치명타 확률 +5%."),
            Pas("sk_w_toughness", "강철 피부", "🛡️", SkillClass.Warrior, 6, new PassiveAura { DefPct = 12, MaxHpPct = 6 }, "상시 오라 — 방어력 +12%, 최대 체력 +6%. 생존력 강화."),
            Pas("sk_w_anger", "분노 단련", "🔥", SkillClass.Warrior, 8, new PassiveAura { MaxResPct = 15 }, "상시 오라 — 최대 분노 +15%. 스킬을 더 자주 쓸 수 있게 한다."),
        };

        /// <summary>
        /// Paladin skills resolve to Mana through RES_OF.
        /// </summary>
        private static readonly NodeDef[] PALADIN = new[]
        {
            Act("sk_p_crusader", "신성한 힘", "✨", SkillClass.Paladin, 1, 15, 4, Dmg(200, DamageShape.Single, 0), null, "신성한 힘을 실어 200% 피해를 주는 성기사의 기본 근접 타격."),
            Act("sk_p_judgement", "천벌", "⚖️", SkillClass.Paladin, 3, 20, 8, Dmg(240, DamageShape.Single, 0), null, "심판의 힘으로 단일 대상에게 240% 피해를 내리친다."),
            Act("sk_p_holylight", "치유의 빛", "💚", SkillClass.Paladin, 4, 35, 8, HealFx(35), EV_CAST, "신성한 빛으로 자신의 최대 체력 35%를 즉시 회복한다."),
            Act("sk_p_holyshock", "신성 폭발", "🔆", SkillClass.Paladin, 4, 25, 6, Dmg(220, DamageShape.Single, 0), null, "신성 에너지를 터뜨려 단일 대상에게 220% 피해."),
            Act("sk_p_consecration", "성역", "🌟", SkillClass.Paladin, 5, 30, 8, Dmg(150, DamageShape.Aoe, 3f), null, "발밑에 신성 지대를 펼쳐 반경 3.0 안의 모든 적에게 150% 광역 피해."),
            Act("sk_p_hammerjustice", "징벌의 망치", "🔨", SkillClass.Paladin, 6, 20, 12, StunFx(2.5f), EV_CAST, "망치로 내리쳐 대상을 2.5초간 기절시킨다(제어, 쿨 12초)."),
            Act("sk_p_exorcism", "빛의 힘", "🔅", SkillClass.Paladin, 7, 25, 8, Dmg(260, DamageShape.Single, 0), null, "정화의 빛을 쏘아 단일 대상에게 260% 피해."),
            Act("sk_p_divineshield", "방벽", "🛡️", SkillClass.Paladin, 8, 40, 24, ShieldFx(40, 6), EV_CAST, "6초간 최대 체력의 40%에 해당하는 보호막을 두른다(쿨 24초)."),
            Act("sk_p_avengershield", "참회의 방패", "🪃", SkillClass.Paladin, 12, 25, 10, Dmg(200, DamageShape.Arc, 2.6f), null, "방패를 던져 전방 부채꼴(2.6) 안의 적들에게 200% 피해."),
            Act("sk_p_rebuke", "심판의 저지", "🤚", SkillClass.Paladin, 2, 15, 12, InterruptFx(4f), EV_CAST, "신성한 힘으로 대상의 시전을 끊는다. 시전 중이 아니면 발동하지 않는다(쿨·자원 미소모). 성공 시 4초간 재시전 봉쇄."),
            Pas("sk_p_devotion", "헌신의 기운", "🛡️", SkillClass.Paladin, 3, new PassiveAura { DefPct = 18 }, "상시 오라 — 방어력 +18%."),
            Pas("sk_p_might", "힘의 가호", "💪", SkillClass.Paladin, 5, new PassiveAura { AtkPct = 12 }, "상시 오라 — 공격력 +12%."),
            Pas("sk_p_sanctity", "성스러운 기운", "🌟", SkillClass.Paladin, 9, new PassiveAura { AtkPct = 8, CritPct = 3 }, "상시 오라 — 공격력 +8%, 치명타 +3%."),
        };

        /// <summary>
        /// Rogue skills resolve to Energy. sk_r_stealth and sk_r_adrenaline cost 0 but still have
        /// cooldowns.
        /// </summary>
        private static readonly NodeDef[] ROGUE = new[]
        {
            Act("sk_r_sinister", "날카로운 일격", "🗡️", SkillClass.Rogue, 1, 40, 1.5f, Dmg(170, DamageShape.Single, 0), null, "빠르게 찔러 170% 피해. 재사용이 짧은(1.5초) 도적의 기본 연격."),
            Act("sk_r_stealth", "은신", "👻", SkillClass.Rogue, 2, 0, 10, StealthFx(12), EV_CAST, "그림자에 몸을 숨겨 12초간 적에게 감지되지 않는다. 은신 상태에서 가하는 첫 공격은 +100% 추가 피해를 준다. ★전투 중에는 사용할 수 없다."),
            Act("sk_r_backstab", "기습", "🔪", SkillClass.Rogue, 3, 45, 3, Dmg(290, DamageShape.Single, 0), null, "허를 찔러 단일 대상에게 290% 고배율 피해."),
            Act("sk_r_gouge", "기절", "👊", SkillClass.Rogue, 5, 45, 5, StunFx(1.5f), EV_CAST, "명치를 가격해 대상을 1.5초간 기절시킨다(제어)."),
            Act("sk_r_rupture", "상처 후비기", "🩸", SkillClass.Rogue, 6, 30, 6, DotFx(50, 6, 1), null, "상처를 벌려 6초 동안 1초마다 50% 지속 피해(도트)."),
            Act("sk_r_eviscerate", "절단", "💢", SkillClass.Rogue, 6, 35, 5, Dmg(330, DamageShape.Single, 0), null, "급소를 베어 마무리로 330% 피해를 주는 연계기."),
            Act("sk_r_kidney", "급소 강타", "😵", SkillClass.Rogue, 7, 25, 10, StunFx(3), EV_CAST, "급소를 강타해 3초간 긴 기절을 건다(강력한 제어, 쿨 10초)."),
            Act("sk_r_ambush", "암습", "🔻", SkillClass.Rogue, 8, 60, 6, Dmg(420, DamageShape.Single, 0), null, "기습적으로 파고들어 단일 대상에게 420% 폭발 피해."),
            Act("sk_r_fan", "비수 난사", "🌪️", SkillClass.Rogue, 9, 50, 7, Dmg(150, DamageShape.Aoe, 2.8f), null, "단검을 흩뿌려 반경 2.8 안의 적들에게 150% 광역 피해."),
            Act("sk_r_adrenaline", "각성", "⚡", SkillClass.Rogue, 11, 0, 30, ResourceFx(ResourceType.Energy, 80), EV_CAST, "전투에 각성해 기력을 즉시 80 회복한다(쿨 30초)."),
            Act("sk_r_kick", "발차기", "🥾", SkillClass.Rogue, 2, 15, 10, InterruptFx(4f), EV_CAST, "발로 걷어차 대상의 시전을 끊는다. 시전 중이 아니면 발동하지 않는다(쿨·자원 미소모). 성공 시 4초간 재시전 봉쇄."),
            Pas("sk_r_opportunity", "기회 포착", "🔺", SkillClass.Rogue, 4, new PassiveAura { AtkPct = 10 }, "상시 오라 — 공격력 +10%."),
            Pas("sk_r_lethality", "약점 간파", "🎯", SkillClass.Rogue, 6, new PassiveAura { CritPct = 8 }, "상시 오라 — 치명타 확률 +8%."),
            Pas("sk_r_swiftness", "날렵함", "👟", SkillClass.Rogue, 8, new PassiveAura { SpeedPct = 15 }, "상시 오라 — 이동속도 +15%."),
        };

        /// <summary>
        /// Hunter skills resolve to Mana. sk_h_serpentsting has cooldown 0.
        /// </summary>
        private static readonly NodeDef[] HUNTER = new[]
        {
            Act("sk_h_arcaneshot", "마법 화살", "🏹", SkillClass.Hunter, 1, 20, 5, Dmg(180, DamageShape.Single, 0), null, "마력을 담은 화살로 180% 피해. 사냥꾼의 기본 원거리 사격."),
            Act("sk_h_raptorstrike", "맹수의 일격", "🦅", SkillClass.Hunter, 3, 20, 6, Dmg(220, DamageShape.Single, 0), null, "근접으로 파고들어 220% 피해를 주는 반격 타격."),
            Act("sk_h_serpentsting", "맹독 사격", "🐍", SkillClass.Hunter, 4, 25, 0, DotFx(45, 6, 1), null, "독을 바른 화살로 6초 동안 1초마다 45% 지속 피해(도트, 쿨 없음)."),
            Act("sk_h_concussive", "둔화 사격", "💫", SkillClass.Hunter, 5, 15, 10, SlowFx(4, 0.5f), null, "다리를 노려 4초간 이동속도를 50% 감소시킨다(견제)."),
            Act("sk_h_multishot", "산탄 사격", "🎯", SkillClass.Hunter, 6, 30, 8, Dmg(160, DamageShape.Arc, 2.6f), null, "여러 발을 동시에 쏘아 전방 부채꼴(2.6)의 적들에게 160% 피해."),
            Act("sk_h_mongoose", "야수의 이빨", "🦡", SkillClass.Hunter, 7, 15, 5, Dmg(210, DamageShape.Single, 0), null, "야수처럼 물어뜯어 단일 대상에게 210% 피해."),
            Act("sk_h_aimedshot", "정조준 사격", "🎯", SkillClass.Hunter, 8, 35, 6, Dmg(360, DamageShape.Single, 0), null, "정밀하게 조준해 단일 대상에게 360% 고배율 저격 피해."),
            Act("sk_h_explosivetrap", "폭발 사격", "💣", SkillClass.Hunter, 9, 25, 15, Dmg(200, DamageShape.Aoe, 3), null, "폭발 화살로 착탄 지점 반경 3.0의 적들에게 200% 광역 피해."),
            Act("sk_h_scattershot", "섬광 사격", "😵", SkillClass.Hunter, 10, 20, 24, StunFx(2), EV_CAST, "눈앞에 섬광을 터뜨려 2초간 기절시킨다(제어, 쿨 24초)."),
            Act("sk_h_volley", "화살 폭우", "🌧️", SkillClass.Hunter, 12, 35, 12, Dmg(170, DamageShape.Aoe, 3.4f), null, "하늘로 화살을 퍼부어 넓은 반경 3.4의 적들에게 170% 광역 피해."),
            Act("sk_h_disrupt", "저지 사격", "🚫", SkillClass.Hunter, 2, 15, 12, InterruptFx(4f), EV_CAST, "발목을 노려 화살을 쏘아 대상의 시전을 끊는다. 시전 중이 아니면 발동하지 않는다(쿨·자원 미소모). 성공 시 4초간 재시전 봉쇄."),
            Pas("sk_h_hawk", "맹금의 기상", "🦅", SkillClass.Hunter, 3, new PassiveAura { AtkPct = 12 }, "상시 오라 — 공격력 +12%."),
            Pas("sk_h_cheetah", "쾌속의 기상", "🐆", SkillClass.Hunter, 5, new PassiveAura { SpeedPct = 25 }, "상시 오라 — 이동속도 +25%."),
            Pas("sk_h_monkey", "민첩의 기상", "🐒", SkillClass.Hunter, 7, new PassiveAura { DefPct = 12, CritPct = 3 }, "상시 오라 — 방어력 +12%, 치명타 +3%."),
        };

        /// <summary>
        /// Mage is the only class with entries in SKILL_CAST_TIME.
        /// </summary>
        private static readonly NodeDef[] MAGE = new[]
        {
            Act("sk_m_fireball", "화염구", "🔥", SkillClass.Mage, 1, 25, 3, Dmg(230, DamageShape.Single, 0), null, "불덩이를 날려 단일 대상에게 230% 피해. 마법사의 기본 주문."),
            Act("sk_m_frostbolt", "냉기 화살", "❄️", SkillClass.Mage, 2, 22, 2, SlowFx(2, 0.5f), null, "얼음 화살로 대상을 2초간 이동속도 50% 감소시킨다."),
            Act("sk_m_fireblast", "화염 폭발", "💥", SkillClass.Mage, 2, 20, 8, Dmg(190, DamageShape.Single, 0), null, "즉발 화염 폭발로 단일 대상에게 190% 피해."),
            Act("sk_m_arcanemissiles", "비전 화살", "🔮", SkillClass.Mage, 3, 30, 4, Dmg(250, DamageShape.Single, 0), null, "비전 탄환을 쏘아 단일 대상에게 250% 피해."),
            Act("sk_m_blink", "순간 이동", "✨", SkillClass.Mage, 4, 15, 12, TeleportFx(4), EV_CAST, "4칸 앞으로 순간이동한다(회피·진입, 쿨 12초)."),
            Act("sk_m_frostnova", "빙결 폭발", "🌬️", SkillClass.Mage, 5, 20, 18, StunFx(2), EV_CAST, "주위를 얼려 2초간 기절시킨다(자기 중심 제어, 쿨 18초)."),
            Act("sk_m_flamestrike", "불태우기", "🔥", SkillClass.Mage, 6, 35, 6, Dmg(180, DamageShape.Aoe, 3), null, "지면에 화염을 일으켜 반경 3.0의 적들에게 180% 광역 피해."),
            Act("sk_m_blizzard", "한파", "🌨️", SkillClass.Mage, 7, 40, 9, Dmg(160, DamageShape.Aoe, 3.4f), null, "넓은 반경 3.4에 얼음 폭풍을 퍼부어 160% 광역 피해."),
            Act("sk_m_coneofcold", "냉기 분출", "🥶", SkillClass.Mage, 8, 30, 10, SlowFx(3, 0.4f), null, "전방에 냉기를 뿜어 3초간 이동속도를 60% 감소시킨다."),
            Act("sk_m_pyroblast", "거대 화염구", "☄️", SkillClass.Mage, 10, 45, 12, Dmg(520, DamageShape.Single, 0), null, "거대한 화염구로 단일 대상에게 520% 최강 폭발 피해."),
            Act("sk_m_counterspell", "마법 차단", "🔇", SkillClass.Mage, 2, 15, 15, InterruptFx(4f), EV_CAST, "역마법을 걸어 대상의 시전을 끊는다. 시전 중이 아니면 발동하지 않는다(쿨·자원 미소모). 성공 시 4초간 재시전 봉쇄."),
            Pas("sk_m_icearmor", "서리 보호막", "🧊", SkillClass.Mage, 4, new PassiveAura { DefPct = 15 }, "상시 오라 — 방어력 +15%."),
            Pas("sk_m_intellect", "마력 증폭", "🔵", SkillClass.Mage, 5, new PassiveAura { MaxResPct = 18 }, "상시 오라 — 최대 마나 +18%."),
            Pas("sk_m_criticalmass", "주문 폭발력", "🔺", SkillClass.Mage, 8, new PassiveAura { CritPct = 8 }, "상시 오라 — 치명타 확률 +8%."),
        };
        /// <summary>
        /// Add-ons have this single out pin, so they chain onward rather than branching.
        /// </summary>
        private static readonly PinDef[] OUT = new[] { Exec("out", "실행") };

        /// <summary>
        /// Add-on nodes set Unlock instead of Fragment, so they carry no class or resource. Their
        /// fragment cost is passed in directly rather than derived from FragCostFor. SpCost is the
        /// only cost field set.
        /// </summary>
        private static NodeDef Addon(string type, string name, string icon, int reqLevel, int fragCost, float spCost, EffectOp effect)
        {
            return new NodeDef
            {
                Type = type, Name = name, Category = NodeCategory.Addon, Icon = icon,
                InExec = true, OutExec = OUT,
                InData = NO_PINS, OutData = NO_PINS, Params = NO_PARAMS, Effect = effect,
                Unlock = new UnlockSpec { ReqLevel = reqLevel, FragCost = fragCost },
                SpCost = spCost,
            };
        }

        /// <summary>
        /// Example: add_cdreset unlocks at level 10 for 5 fragments with SpCost 40. add_bonus needs
        /// level 2 and 2 fragments at SpCost 1.
        /// </summary>
        private static readonly NodeDef[] ADDONS = new[]
        {
            Addon("add_bonus", "추가 피해", "➕", 2, 2, 1, Dmg(120, DamageShape.Single, 0)),
            Addon("add_splash", "광역 확산", "💠", 4, 2, 2, Dmg(80, DamageShape.Aoe, 2.4f)),
            Addon("add_bleed", "출혈", "🩸", 3, 2, 2, DotFx(30, 5, 1)),
            Addon("add_stun", "기절 부여", "😵", 6, 3, 3, StunFx(1.2f)),
            Addon("add_slow", "둔화 부여", "🥶", 4, 2, 2, SlowFx(2, 0.5f)),
            Addon("add_lifesteal", "흡혈", "🧛", 6, 3, 3, LifestealFx(40)),
            Addon("add_shield", "보호막", "🛡️", 5, 3, 3, ShieldFx(15, 4)),
            Addon("add_rage", "분노 충전", "🔥", 3, 2, 20, ResourceFx(ResourceType.Rage, 20)),
            Addon("add_energy", "기력 회복", "⚡", 3, 2, 20, ResourceFx(ResourceType.Energy, 25)),
            Addon("add_mana", "마나 회복", "🔵", 3, 2, 20, ResourceFx(ResourceType.Mana, 20)),
            Addon("add_cdreset", "쿨타임 초기화", "🔁", 10, 5, 40, CdResetFx()),
        };
        /// <summary>
        /// Condition nodes branch on these two exec outputs, t and f.
        /// </summary>
        private static readonly PinDef[] TF = new[] { Exec("t", "참"), Exec("f", "거짓") };

        /// <summary>
        /// Numeric ParamDefs set a default, range, step, cost and strength; e.g. cond_in_range
        /// defaults to 3 within 0.5–12 in steps of 0.5. cond_has_resource pairs an enum param,
        /// default "rage" with three options, with a Weak amount param.
        /// </summary>
        private static readonly NodeDef[] CONDITIONS = new[]
        {
            new NodeDef { Type = "cond_self_hp", Name = "내 HP 이하", Category = NodeCategory.Condition, Icon = "❤️", InExec = true, OutExec = TF, InData = NO_PINS, OutData = NO_PINS,
                Params = new[] { new ParamDef { Id = "hp", Name = "HP 기준(%)", IsEnum = false, DefNumber = 50, Min = 1, Max = 100, Step = 1, Cost = 0.3f, Strong = ParamStrong.Strong } } },
            new NodeDef { Type = "cond_target_hp", Name = "대상 HP 이하", Category = NodeCategory.Condition, Icon = "🎯", InExec = true, OutExec = TF, InData = NO_PINS, OutData = NO_PINS,
                Params = new[] { new ParamDef { Id = "hp", Name = "HP 기준(%)", IsEnum = false, DefNumber = 20, Min = 1, Max = 100, Step = 1, Cost = 0.6f, Strong = ParamStrong.Strong } } },
            new NodeDef { Type = "cond_chance", Name = "확률 판정", Category = NodeCategory.Condition, Icon = "🎲", InExec = true, OutExec = TF, InData = NO_PINS, OutData = NO_PINS,
                Params = new[] { new ParamDef { Id = "pct", Name = "확률(%)", IsEnum = false, DefNumber = 50, Min = 1, Max = 100, Step = 1, Cost = 0.3f, Strong = ParamStrong.Strong } } },
            new NodeDef { Type = "cond_in_range", Name = "적 범위 내", Category = NodeCategory.Condition, Icon = "📏", InExec = true, OutExec = TF, InData = NO_PINS, OutData = NO_PINS,
                Params = new[] { new ParamDef { Id = "range", Name = "범위", IsEnum = false, DefNumber = 3, Min = 0.5f, Max = 12, Step = 0.5f, Cost = 1, Strong = ParamStrong.Strong } } },
            new NodeDef { Type = "cond_has_resource", Name = "자원 보유", Category = NodeCategory.Condition, Icon = "💧", InExec = true, OutExec = TF, InData = NO_PINS, OutData = NO_PINS,
                Params = new[]
                {
                    new ParamDef { Id = "res", Name = "자원 종류", IsEnum = true, IsStringDef = true, DefString = "rage", Options = new[] { new ParamOption("rage", "분노"), new ParamOption("energy", "기력"), new ParamOption("mana", "마나") } },
                    new ParamDef { Id = "amount", Name = "보유량 이상", IsEnum = false, DefNumber = 30, Min = 0, Max = 100, Step = 5, Cost = 0.3f, Strong = ParamStrong.Weak },
                } },
        };

        /// <summary>
        /// Sums the lengths, allocates once, then copies each array in argument order. With no
        /// arguments it returns an empty array, and a null argument throws. The result holds the
        /// same NodeDef references as its inputs.
        /// </summary>
        private static NodeDef[] Concat(params NodeDef[][] arrs)
        {
            int total = 0;
            foreach (var a in arrs) total += a.Length;
            var r = new NodeDef[total];
            int p = 0;
            // p is the write offset. After WARRIOR it is 16, so PALADIN's first entry lands at
            // index 16.
            foreach (var a in arrs) { Array.Copy(a, 0, r, p, a.Length); p += a.Length; }
            return r;
        }

        private static Dictionary<string, NodeDef> BuildNodeByType()
        {
            var m = new Dictionary<string, NodeDef>();
            // A later node with the same Type overwrites an earlier one without error.
            foreach (var n in SKILL_NODES) m[n.Type] = n;
            return m;
        }

        /// <summary>
        /// Uses the same bands as FragCostFor, e.g. req 8 → grade 3 and req 12 → grade 4.
        /// </summary>
        private static int GradeOf(int req) { return req <= 2 ? 1 : (req <= 6 ? 2 : (req <= 10 ? 3 : 4)); }

        /// <summary>
        /// Keeps base skills that have a Fragment, Kind Active and an Effect, which are exactly the
        /// Act entries; passives drop out. Line is looked up from SkillGraphData.CLASS_LINE by the
        /// skill's class.
        /// </summary>
        private static SkillFragmentMeta[] BuildProcSkills()
        {
            var list = new List<SkillFragmentMeta>();
            foreach (var n in BASE_SKILLS)
                if (n.Fragment != null && n.Fragment.Kind == SkillKind.Active && n.Effect != null)
                {
                    // Receives the table value when the key is present; otherwise CastTime falls
                    // back to 0.
                    float castTime;
                    list.Add(new SkillFragmentMeta
                    {
                        Id = n.Type, Name = n.Name, Icon = n.Icon,
                        Line = SkillGraphData.CLASS_LINE[n.Fragment.Cls],
                        Grade = GradeOf(n.Fragment.ReqLevel),
                        ReqLevel = n.Fragment.ReqLevel, Cooldown = n.Fragment.Cooldown,
                        CastTime = SKILL_CAST_TIME.TryGetValue(n.Type, out castTime) ? castTime : 0f,
                        Desc = n.Desc,
                    });
                }
            return list.ToArray();
        }

        private static Dictionary<string, SkillFragmentMeta> BuildProcSkillById()
        {
            var m = new Dictionary<string, SkillFragmentMeta>();
            // A duplicate Id overwrites the earlier entry.
            foreach (var s in PROC_SKILLS) m[s.Id] = s;
            return m;
        }

        /// <summary>
        /// Example: "sk_m_fireball" becomes "skf:sk_m_fireball". The id is not checked against any
        /// table.
        /// </summary>
        public static string SkfItemKey(string skillId) { return SKF_PREFIX + skillId; }

        /// <summary>
        /// Reverses SkfItemKey: "skf:sk_m_fireball" → "sk_m_fireball". Null, empty or unprefixed
        /// keys return null. "skf:" alone returns an empty string, and the result is not checked
        /// against PROC_SKILL_BY_ID.
        /// </summary>
        public static string SkillIdFromItemKey(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith(SKF_PREFIX)) return null;
            return key.Substring(SKF_PREFIX.Length);
        }

        /// <summary>
        /// One record per active base skill, filled by BuildProcSkills.
        /// </summary>
        public sealed class SkillFragmentMeta
        {
            public string Id;
            public string Name;
            public string Icon;
            public WeaponLine Line;
            /// <summary>
            /// Ranges over 1–4, taken from GradeOf(ReqLevel).
            /// </summary>
            public int Grade;
            public int ReqLevel;
            public float Cooldown;
            /// <summary>
            /// Taken from SKILL_CAST_TIME, or 0 for a skill with no entry there.
            /// </summary>
            public float CastTime;
            public string Desc;
        }
    }
}
