/*
 * Builds a fixed graph of passive-skill nodes laid out in 2D, once, in a static constructor, and
 * exposes lookups and rules for spending points on it. The constructor places a start node at the
 * origin and four core nodes around it. For each branch it then adds a curved spoke of nodes
 * running outward, side twigs off chosen spoke rings, and leaves fanned off twigs, linking each
 * new node to its parent through Add and Link. A relaxation pass then pushes overlapping nodes
 * apart in place, so final coordinates differ from the computed ones. PASSIVE_NODES and
 * PASSIVE_BY_ID are the shared state the public queries read: AuraDesc renders stat text,
 * SumPassiveAuras totals stats over chosen ids, and CanAllocate and CanRefund keep the owned set
 * connected to the start node.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Data
{
public static class PassiveTreeData
{
    /// <summary>
    /// Maps a node id to an icon file base name, and several ids share one file (both last_stand
    /// and last_stand_r resolve to last_stand). An id absent here gets a null IconUrl from
    /// IconUrlFor.
    /// </summary>
    static readonly Dictionary<string, string> ICON_FILE = new Dictionary<string, string>{ {"warrior_spirit","warrior_spirit"},{"iron_will","iron_will"},{"berserker","berserker"},{"executioner","executioner"},{"last_stand","last_stand"},{"last_stand_r","last_stand"},
{"focus_strike","focus_strike"},{"shield","shield"},{"soul_harvest_w","soul_harvest"},{"soul_harvest_r","soul_harvest"},{"emergency_heal","emergency_heal"},{"battle_heal","battle_heal"},{"rapid_fire","rapid_fire"},{"eagle_eye","eagle_eye"},{"evasion","evasion"},{"magic_amplify","magic_amplify"},{"combo_king","combo_king"},{"sub_weapon_resonance","sub_weapon_resonance"},{"skill_collector","skill_collector"},{"dash_enhance","dash_enhance"},{"luck","luck"},{"bloodthirst","bloodthirst"},{"elemental_affinity","elemental_affinity"},{"chain_lightning","chain_lightning"},{"combustion_blast","combustion_blast"},{"venom_burst","venom_burst"},{"shock_chain","shock_chain"},{"frost_chain","frost_chain"},{"shadow_step","shadow_step"},{"thorns","thorns"},
{"active_great_spin","blade_storm"},{"active_parry","counter_attack"},{"active_snipe","deadeye"},{"active_blade_fan","blade_fan_enhance"},{"active_annihilation","annihilation_shadow"},{"active_rapid_fire_active","chain_shot"},
{"precision","critical_surge"},{"riposte","counter_attack"},{"steel_skin","armor_break"},{"chain_combo","combo_finish"},{"afterimage","acrobatics"},{"stealth","camouflage"},{"exsanguinate","deep_wound"},{"assassinate","death_mark"},{"static_field","chain_lightning"},{"deep_freeze","frost_chain"},{"venom_field","venom_burst"},{"corrosion","venom_burst"},{"life_drain","bloodthirst"},{"barbed","thorns"},{"arcane_adapt","elemental_affinity"},
};

    /// <summary>
    /// Tooltip text keyed by node id. Add copies it into PassiveNode.Info only when no explicit
    /// info is passed, and ids without an entry get null.
    /// </summary>
    static readonly Dictionary<string, string> NODE_INFO = new Dictionary<string, string>{ {"warrior_spirit","연속 처치를 이어가면 잠시 공격력이 크게 치솟는다."},{"executioner","체력이 바닥난 적(보스 제외)을 평타로 즉시 처형한다."},{"shield","단단한 표피로 피격 피해를 견딘다."},{"focus_strike","치명타가 더 깊이 파고든다(치명타 피해 증가)."},{"iron_will","강철 같은 의지로 공격력과 자원이 늘어난다."},{"berserker","광기에 휩싸여 공격력과 공격속도가 폭발한다."},{"last_stand","죽음의 문턱에서 더 단단해진다(체력·방어)."},{"emergency_heal","위급할 때 스스로를 추스른다(최대 체력 증가)."},{"battle_heal","전투 중 처치로 생명력을 회복한다(흡혈)."},{"active_great_spin","회전 베기 — 주변을 휩쓰는 강력한 발동 스킬을 강화한다."},{"active_parry","반격 태세 — 받은 피해를 되돌리고 방어를 굳힌다."},{"rapid_fire","쉴 새 없이 공격한다(공격속도 증가)."},{"combo_king","연계를 이어 공격력을 누적한다."},{"sub_weapon_resonance","보조 공격이 공명해 위력이 오른다."},{"skill_collector","스킬을 더 자주 터뜨린다(발동률 증가)."},{"eagle_eye","약점을 꿰뚫어 치명타 확률이 오른다."},{"dash_enhance","날렵한 회피로 공격을 흘린다(회피·이동속도)."},{"magic_amplify","주문 위력을 증폭한다(스킬 위력 증가)."},{"evasion","본능적으로 공격을 피한다(회피율 증가)."},{"luck","행운이 따라 치명타가 잘 터진다."},{"bloodthirst","피에 굶주려 가한 피해로 생명을 흡수한다."},{"active_rapid_fire_active","속사 — 발동 스킬의 발동률과 공격속도를 끌어올린다."},{"active_snipe","저격 — 일격의 위력과 치명타를 극대화한다."},{"elemental_affinity","속성에 친화되어 스킬 위력이 오른다."},{"chain_lightning","심장을 꿰뚫는 충격으로 치명타가 연쇄한다."},{"combustion_blast","연소가 터지며 치명타 피해가 증폭된다."},{"venom_burst","독을 흩뿌려 위력과 흡혈을 얻는다."},{"active_annihilation","절멸 — 광역 발동 스킬의 위력과 치명타를 극대화한다."},{"shock_chain","번개가 인접한 적으로 번진다(스킬 위력)."},{"frost_chain","냉기가 퍼져 적을 얼린다(스킬 위력)."},{"shadow_step","그림자처럼 빠르게 움직인다(이동속도)."},{"thorns","몸에 두른 가시가 받은 피해를 되쏜다."},
};

    /// <summary>
    /// Display label per branch, keyed by the same PassiveBranch values the layout assigns to
    /// nodes.
    /// </summary>
    public static readonly Dictionary<PassiveBranch, string> BRANCH_KO = new Dictionary<PassiveBranch, string> {
    { PassiveBranch.Core, "공용" }, { PassiveBranch.Melee, "근접" }, { PassiveBranch.Ranged, "원거리" },
    { PassiveBranch.Assassin, "암살" }, { PassiveBranch.Magic, "마법" } };
    /// <summary>
    /// Color per branch, stored as a hex string.
    /// </summary>
    public static readonly Dictionary<PassiveBranch, string> BRANCH_COLOR = new Dictionary<PassiveBranch, string> {
    { PassiveBranch.Core, "#cfd6e4" }, { PassiveBranch.Melee, "#ff8a6a" }, { PassiveBranch.Ranged, "#6ee36e" },
    { PassiveBranch.Assassin, "#b86ee0" }, { PassiveBranch.Magic, "#5aa2ff" } };
    /// <summary>
    /// Point cost per node kind. Callers look it up and pass it to Add, which does not consult it.
    /// Start costs nothing and a Keystone costs four times a Minor.
    /// </summary>
    public static readonly Dictionary<PassiveKind, float> KIND_COST = new Dictionary<PassiveKind, float> {
    { PassiveKind.Start, 0f }, { PassiveKind.Minor, 1f }, { PassiveKind.Notable, 2f }, { PassiveKind.Keystone, 4f }, { PassiveKind.Skill, 1f } };
    /// <summary>
    /// Per-kind node radius. In this class it is read by SepOf to set the minimum center distance
    /// between two nodes during the overlap pass.
    /// </summary>
    public static readonly Dictionary<PassiveKind, float> KIND_RADIUS = new Dictionary<PassiveKind, float> {
    { PassiveKind.Start, 0.42f }, { PassiveKind.Minor, 0.24f }, { PassiveKind.Notable, 0.34f }, { PassiveKind.Keystone, 0.50f }, { PassiveKind.Skill, 0.36f } };
    /// <summary>
    /// Every node in insertion order: start, the core ring, then each branch's spoke, twigs and
    /// leaves. The overlap pass walks this list by index and moves nodes in place, so this order
    /// affects the final positions.
    /// </summary>
    public static readonly List<PassiveNode> PASSIVE_NODES = new List<PassiveNode>();
    /// <summary>
    /// Id lookup used by Link, CanAllocate, CanRefund and SumPassiveAuras. A repeated id in Add
    /// would overwrite the entry here while the list keeps both nodes.
    /// </summary>
    public static readonly Dictionary<string, PassiveNode> PASSIVE_BY_ID = new Dictionary<string, PassiveNode>();
    /// <summary>
    /// CanAllocate and CanRefund treat this id as always owned, even when it is absent from the
    /// owned set.
    /// </summary>
    public const string PASSIVE_START = "start"; // 출발점 노드
    // 기하 파라미터
    const float CORE_RING = 1.15f;   // 코어 링 반경
    const float RING_GAP = 1.25f;    // 스포크 간 반경 증가량(안쪽→바깥 단조증가)
    const float TWIG_GAP = 1.0f;     // 비대칭 가지 접선 거리 스케일
    const float BEND = 0.60f;        // 스포크 개방각(곡선화)
    const float TWIG_OUT = 0.55f;    // 가지가 바깥 방사로도 뻗는 거리
    const float TWIG_SIDE = 1.05f;   // 가지가 스포크에서 좌/우로 벗어나는 거리
    const float ACT_LANE = 1.65f;
    const float ACT_OUT = 0.75f;
    const float ACT_STEP = 1.02f;

    /// <summary>
    /// Returns the asset path for an id's icon, or null when ICON_FILE has no entry. For example,
    /// riposte maps to counter_attack, giving assets/skillicons/counter_attack.png.
    /// </summary>
    static string IconUrlFor(string id)
    {
        if (!ICON_FILE.TryGetValue(id, out var f)) return null;
        return "assets/skillicons/" + f + ".png";
    }

    /// <summary>
    /// Creates a node with an empty Links list and registers it in both the list and the id map.
    /// IconUrl and Info are filled from the lookup tables unless explicit values are passed. The x
    /// and y given here are pre-relaxation positions.
    /// </summary>
    static PassiveNode Add(string id, string name, string desc, string icon, PassiveBranch branch, PassiveKind kind, float cost, float x, float y, PassiveAura aura, string skillId = null, string info = null, string iconUrl = null)
    {
        var n = new PassiveNode { Id = id, Name = name, Desc = desc, Icon = icon, Branch = branch, Kind = kind,
            Cost = cost, X = x, Y = y, Aura = aura, Links = new List<string>(), SkillId = skillId,
            IconUrl = iconUrl ?? IconUrlFor(id),
            Info = info ?? (NODE_INFO.TryGetValue(id, out var inf) ? inf : null) };
        PASSIVE_NODES.Add(n); PASSIVE_BY_ID[id] = n; return n;
    }
    /// <summary>
    /// Adds an undirected edge by recording each id in the other's Links, skipping an edge that
    /// already exists.
    /// </summary>
    static void Link(string a, string b)
    {
        // If either id is not yet registered the call silently does nothing, so both nodes must be
        // added before they are linked.
        if (!PASSIVE_BY_ID.TryGetValue(a, out var na) || !PASSIVE_BY_ID.TryGetValue(b, out var nb)) return;
        if (!na.Links.Contains(b)) na.Links.Add(b);
        if (!nb.Links.Contains(a)) nb.Links.Add(a);
    }

    /// <summary>
    /// Runs once before the class is first used and fills both node collections. All geometry is in
    /// one unitless plane with the start node at the origin.
    /// </summary>
    static PassiveTreeData()
    {
        // 타입별 반지름에 기반한 최소 간격
        float SepOf(PassiveNode a, PassiveNode bb) { return KIND_RADIUS[a.Kind] + KIND_RADIUS[bb.Kind] + 0.62f; }
        // The start node gets fixed text and an empty aura instead of AuraDesc output.
        Add(PASSIVE_START, "각성", "여정의 시작점.", "", PassiveBranch.Core, PassiveKind.Start, 0f, 0f, 0f, new PassiveAura());
        // Core nodes sit on the diagonals; ux and uy are ±1 signs that are scaled below.
        var core = new (float ux, float uy, string id, string name, string icon, PassiveAura aura)[] {
            (-1, -1, "core_hp1","튼튼한 몸","", new PassiveAura{ MaxHpPct=6 }),
            ( 1, -1, "core_def1","방비","", new PassiveAura{ DefPct=8 }),
            ( 1,  1, "core_hp2","활력","", new PassiveAura{ MaxHpPct=6 }),
            (-1,  1, "core_def2","단단함","", new PassiveAura{ DefPct=8 }),
        };
        // Scaling each ±1 component by 1/√2 gives the diagonal unit length, so each core node
        // lands at distance CORE_RING: about (±0.813, ±0.813) for 1.15.
        float s2 = 1f / Mathf.Sqrt(2f);
        // Each core node links only to the start node.
        foreach (var c in core) { Add(c.id, c.name, AuraDesc(c.aura), c.icon, PassiveBranch.Core, PassiveKind.Minor, KIND_COST[PassiveKind.Minor], c.ux * s2 * CORE_RING, c.uy * s2 * CORE_RING, c.aura); Link(PASSIVE_START, c.id); }

        // ── 갈래 정의: 스포크 노드 + AtRing번째 스포크에서 좌(side=-1)/우(+1)로 튀어나온 비대칭 보조 노드(가지) ──────────────
        var spokeSpec = new[] {
            new BranchSpec(branch:PassiveBranch.Melee, angle:Mathf.PI, spoke:new[]{
                new SpokeDef("warrior_spirit","전사의 기세","",PassiveKind.Minor,new PassiveAura{AtkPct=12}),
                new SpokeDef("iron_will","철 같은 의지","",PassiveKind.Minor,new PassiveAura{AtkPct=8,MaxResPct=10}),
                new SpokeDef("berserker","광전사","",PassiveKind.Notable,new PassiveAura{AtkPct=15,AtkSpdPct=8}),
                new SpokeDef("executioner","처형자","",PassiveKind.Notable,new PassiveAura{ExecHpPct=25}),
                new SpokeDef("last_stand","최후의 저항","",PassiveKind.Minor,new PassiveAura{MaxHpPct=12,DefPct=10}),
                new SpokeDef("active_great_spin","회전 베기","",PassiveKind.Keystone,new PassiveAura{ProcPowerPct=30,AtkPct=10})
            }, twigs:new[]{
                new TwigDef(atRing:1,side:+1,id:"focus_strike",name:"집중의 일격",icon:"",aura:new PassiveAura{CritDmgPct=30},
                    leaves:new[]{ new LeafDef("precision","정밀 조준","",new PassiveAura{CritDmgPct=15}) }),
                new TwigDef(atRing:1,side:-1,id:"shield",name:"보호막",icon:"",aura:new PassiveAura{DefPct=15}),
                new TwigDef(atRing:2,side:+1,id:"soul_harvest_w",name:"영혼 수확",icon:"",aura:new PassiveAura{LifestealPct=4}),
                new TwigDef(atRing:3,side:-1,id:"emergency_heal",name:"응급 치료",icon:"",aura:new PassiveAura{MaxHpPct=10}),
                new TwigDef(atRing:4,side:+1,id:"battle_heal",name:"전투 치유",icon:"",aura:new PassiveAura{LifestealPct=4}),
                new TwigDef(atRing:4,side:-1,id:"active_parry",name:"방패 막기",icon:"",aura:new PassiveAura{ThornsPct=20,DefPct=8},kind:PassiveKind.Notable,
                    leaves:new[]{ new LeafDef("riposte","반격","",new PassiveAura{ThornsPct=10}), new LeafDef("steel_skin","강철 살갗","",new PassiveAura{DefPct=8}) }),
            }),
            new BranchSpec(branch:PassiveBranch.Ranged, angle:0f, spoke:new[]{
                new SpokeDef("rapid_fire","속사","",PassiveKind.Minor,new PassiveAura{AtkSpdPct=10}),
                new SpokeDef("eagle_eye","매의 눈","",PassiveKind.Minor,new PassiveAura{CritPct=6}),
                new SpokeDef("evasion","회피","",PassiveKind.Notable,new PassiveAura{DodgePct=10}),
                new SpokeDef("magic_amplify","마법 증폭","",PassiveKind.Minor,new PassiveAura{ProcPowerPct=12}),
                new SpokeDef("active_rapid_fire_active","속사(발동)","",PassiveKind.Notable,new PassiveAura{AtkSpdPct=15}),
                new SpokeDef("active_snipe","저격","",PassiveKind.Keystone,new PassiveAura{ProcPowerPct=35,CritPct=12,CritDmgPct=20})
            }, twigs:new[]{
                new TwigDef(atRing:1,side:+1,id:"combo_king",name:"콤보왕",icon:"",aura:new PassiveAura{AtkPct=10},
                    leaves:new[]{ new LeafDef("chain_combo","연계기","",new PassiveAura{AtkPct=6}) }),
                new TwigDef(atRing:1,side:-1,id:"sub_weapon_resonance",name:"서브무기 공명",icon:"",aura:new PassiveAura{AtkPct=8}),
                new TwigDef(atRing:2,side:+1,id:"skill_collector",name:"스킬 수집가",icon:"",aura:new PassiveAura{ProcPowerPct=8}),
                new TwigDef(atRing:3,side:-1,id:"dash_enhance",name:"대시 강화",icon:"",aura:new PassiveAura{DodgePct=8,SpeedPct=5},
                    leaves:new[]{ new LeafDef("afterimage","잔상","",new PassiveAura{DodgePct=5}) }),
                new TwigDef(atRing:4,side:+1,id:"luck",name:"행운",icon:"",aura:new PassiveAura{CritPct=5}),
                new TwigDef(atRing:4,side:-1,id:"bloodthirst",name:"피의 갈증",icon:"",aura:new PassiveAura{LifestealPct=5}),
            }),
            new BranchSpec(branch:PassiveBranch.Magic, angle:-Mathf.PI/2f, spoke:new[]{
                new SpokeDef("elemental_affinity","원소 친화","",PassiveKind.Minor,new PassiveAura{ProcPowerPct=12}),
                new SpokeDef("chain_lightning","심장충격","",PassiveKind.Minor,new PassiveAura{CritPct=5}),
                new SpokeDef("combustion_blast","연소 폭발","",PassiveKind.Notable,new PassiveAura{ProcPowerPct=16,CritDmgPct=12}),
                new SpokeDef("venom_burst","독액 분출","",PassiveKind.Minor,new PassiveAura{ProcPowerPct=12,LifestealPct=3}),
                new SpokeDef("elemental_master","대원소술사","",PassiveKind.Keystone,new PassiveAura{ProcPowerPct=35,MaxResPct=15})
            }, twigs:new[]{
                new TwigDef(atRing:1,side:+1,id:"arcane_adapt",name:"원소 적응",icon:"",aura:new PassiveAura{ProcPowerPct=8},
                    leaves:new[]{ new LeafDef("arcane_flow","마력 유동","",new PassiveAura{MaxResPct=8}) }),
                new TwigDef(atRing:2,side:+1,id:"shock_chain",name:"감전 연쇄",icon:"",aura:new PassiveAura{ProcPowerPct=14},
                    leaves:new[]{ new LeafDef("static_field","정전기장","",new PassiveAura{ProcPowerPct=6}) }),
                new TwigDef(atRing:2,side:-1,id:"frost_chain",name:"빙결 쇄도",icon:"",aura:new PassiveAura{ProcPowerPct=12},
                    leaves:new[]{ new LeafDef("deep_freeze","혹한","",new PassiveAura{ProcPowerPct=8}) }),
                new TwigDef(atRing:4,side:-1,id:"venom_field",name:"맹독 지대",icon:"",aura:new PassiveAura{ProcPowerPct=10,LifestealPct=3},
                    leaves:new[]{ new LeafDef("corrosion","부식","",new PassiveAura{ProcPowerPct=8}) }),
            }),
            new BranchSpec(branch:PassiveBranch.Assassin, angle:Mathf.PI/2f, spoke:new[]{
                new SpokeDef("shadow_step","그림자 발걸음","",PassiveKind.Minor,new PassiveAura{SpeedPct=10}),
                new SpokeDef("soul_harvest_r","영혼 수확","",PassiveKind.Minor,new PassiveAura{LifestealPct=5}),
                new SpokeDef("active_blade_fan","칼날 부채","",PassiveKind.Notable,new PassiveAura{ProcPowerPct=14,CritPct=6}),
                new SpokeDef("last_stand_r","최후의 저항","",PassiveKind.Minor,new PassiveAura{MaxHpPct=8}),
                new SpokeDef("active_annihilation","섬멸","",PassiveKind.Keystone,new PassiveAura{ProcPowerPct=28,CritPct=14,LifestealPct=6})
            }, twigs:new[]{
                new TwigDef(atRing:1,side:+1,id:"stealth",name:"은신",icon:"",aura:new PassiveAura{SpeedPct=6,DodgePct=4}),
                new TwigDef(atRing:2,side:+1,id:"thorns",name:"가시 반사",icon:"",aura:new PassiveAura{ThornsPct=20},kind:PassiveKind.Notable,
                    leaves:new[]{ new LeafDef("barbed","가시 강화","",new PassiveAura{ThornsPct=8}) }),
                new TwigDef(atRing:2,side:-1,id:"life_drain",name:"흡정",icon:"",aura:new PassiveAura{LifestealPct=3},
                    leaves:new[]{ new LeafDef("exsanguinate","실혈","",new PassiveAura{LifestealPct=3,ProcPowerPct=6}) }),
                new TwigDef(atRing:3,side:+1,id:"assassinate",name:"암살 기술",icon:"",aura:new PassiveAura{CritPct=6,CritDmgPct=12}),
            }),
        };

        // 스포크 좌표(곡선화·링) 수립, 보조 가지 좌표
        var spokePos = new Dictionary<PassiveBranch, List<SpokePos>>();
        // Within a branch, spoke node i sits on ring i+1 and links to the previous spoke node,
        // with the first one linking to the start node. This forms a chain running outward.
        foreach (var spec in spokeSpec) {
            int n = spec.Spoke.Length;
            string prev = PASSIVE_START;
            var prevAng = new List<SpokePos>();
            for (int i = 0; i < n; i++) {
                var e = spec.Spoke[i];
                int ring = i + 1;
                // f runs from 1/n to 1, so the angle bends progressively, reaching the full BEND
                // offset at the outermost node.
                float f = (float)ring / n;
                float t = spec.Angle + BEND * f;
                // Worked example for Melee (angle π, n = 6): ring 1 gives t = π + 0.1 and L = 1.15
                // + 1.25 = 2.4; ring 6 gives t = π + 0.6 and L = 8.65.
                float L = CORE_RING + ring * RING_GAP;
                float x = Mathf.Cos(t) * L, y = Mathf.Sin(t) * L;
                Add(e.Id, e.Name, AuraDesc(e.Aura), e.Icon, spec.Branch, e.Kind, KIND_COST[e.Kind], x, y, e.Aura);
                Link(prev, e.Id);
                // The bent spoke angle t is kept so twigs are oriented from the spoke's own
                // direction rather than the branch base angle.
                prevAng.Add(new SpokePos(e.Id, x, y, t));
                prev = e.Id;
            }
            // Twigs are grouped by ring so several twigs on one ring can be staggered by their
            // position k in that group, which follows their order in spec.Twigs.
            var byRing = new Dictionary<int, List<TwigDef>>();
            foreach (var tw in spec.Twigs) { if (!byRing.TryGetValue(tw.AtRing, out var l)) { l = new List<TwigDef>(); byRing[tw.AtRing]=l; } l.Add(tw); }
            foreach (var kv in byRing)
            {
                int ringIdx = kv.Key; // 1..n, prevAng[ringIdx-1] 이 해당 링의 스포크
                // A twig whose AtRing falls outside 1..n is skipped, and no node is added for it.
                if (ringIdx < 1 || ringIdx > prevAng.Count) continue;
                var anchor = prevAng[ringIdx-1];
                var list = kv.Value;
                for (int k = 0; k < list.Count; k++)
                {
                    var tw = list[k];
                    // 같은 링의 가지는 순서대로 조금씩 더 멀리 배치.
                    float perp = anchor.Ang + (Mathf.PI/2f) * tw.Side;
                    // Worked example: Melee ring 1 holds focus_strike (k = 0, scale 1.0) and
                    // shield (k = 1, scale 1.2), so shield's offset is 20% longer.
                    float perpMul = 1f + k*0.2f;
                    // The offset combines TWIG_SIDE sideways with TWIG_OUT outward along the
                    // spoke. Before scaling, its length is √(1.05² + 0.55²) ≈ 1.19.
                    float dx = Mathf.Cos(perp)*TWIG_SIDE + Mathf.Cos(anchor.Ang)*TWIG_OUT;
                    float dy = Mathf.Sin(perp)*TWIG_SIDE + Mathf.Sin(anchor.Ang)*TWIG_OUT;
                    dx *= TWIG_GAP * perpMul; dy *= TWIG_GAP * perpMul;
                    // A TwigDef with no kind becomes a Minor node; active_parry and thorns
                    // override this as Notable.
                    var kind = tw.Kind ?? PassiveKind.Minor;
                    float nx = anchor.X + dx, ny = anchor.Y + dy;
                    Add(tw.Id, tw.Name, AuraDesc(tw.Aura), tw.Icon, spec.Branch, kind, KIND_COST[kind], nx, ny, tw.Aura);
                    Link(anchor.Id, tw.Id); // 가지(Twig) <-> 몸통(Anchor)
                    // 잎(Leaf)은 가지가 뻗은 방향을 중심으로 부채꼴로 배치.
                    if (tw.Leaves != null && tw.Leaves.Length > 0)
                    {
                        // Leaves fan around the twig's own offset direction, taken from the scaled
                        // dx and dy.
                        float ang = Mathf.Atan2(dy, dx);
                        int L = tw.Leaves.Length;
                        for (int m = 0; m < L; m++)
                        {
                            var lf = tw.Leaves[m];
                            // The spread is centered on zero: a single leaf gets 0, and two leaves
                            // get -0.35 and +0.35 radians.
                            float spread = (m-(L-1)/2f)*0.7f;
                            float a2 = ang + spread;
                            // Every leaf sits 0.92 from its twig before relaxation, is always a
                            // Minor node, and links only to that twig.
                            float lr = 0.92f;
                            Add(lf.Id, lf.Name, AuraDesc(lf.Aura), lf.Icon, spec.Branch, PassiveKind.Minor, KIND_COST[PassiveKind.Minor],
                                nx + Mathf.Cos(a2)*lr, ny + Mathf.Sin(a2)*lr, lf.Aura);
                            Link(tw.Id, lf.Id);
                        }
                    }
                }
            }
            spokePos[spec.Branch] = prevAng;
        }

        var sideSpec = new[] {
            new SkillAnchor{ Prefix="sk_w_", Branch=PassiveBranch.Melee, Side=+1 },
            new SkillAnchor{ Prefix="sk_p_", Branch=PassiveBranch.Melee, Side=-1 },
            new SkillAnchor{ Prefix="sk_h_", Branch=PassiveBranch.Ranged, Side=+1 },
            new SkillAnchor{ Prefix="sk_r_", Branch=PassiveBranch.Assassin, Side=+1 },
            new SkillAnchor{ Prefix="sk_m_", Branch=PassiveBranch.Magic, Side=+1 },
        };

        // 겹침 해소: 타입별 가중치로 겹친 노드 쌍을 최소 간격(SepOf)이 될 때까지 서로 밀어냄.
        Dictionary<PassiveKind, float> RADIUS = new Dictionary<PassiveKind, float>{
            [PassiveKind.Start]=0f, [PassiveKind.Keystone]=0.18f, [PassiveKind.Notable]=0.40f,
            [PassiveKind.Minor]=1.0f, [PassiveKind.Skill]=1.0f };
        // In the RADIUS weights above, a smaller weight means a node moves less. Start weighs 0
        // and never moves, a Keystone moves least, and Minor and Skill nodes move most. N is read
        // after every node exists, and the pass moves nodes without adding or removing any.
        int N = PASSIVE_NODES.Count;
        // 최대 120회 반복.
        for (int guard = 0; guard < 120; guard++) {
            // Sums the overlap of every violating pair in this pass. The loop ends once that sum
            // falls below 0.01.
            float worstDeficit = 0;
            for (int i = 0; i < N; i++) {
                var ai = PASSIVE_NODES[i];
                float ri = RADIUS[ai.Kind];
                for (int j = i + 1; j < N; j++) {
                    var bj = PASSIVE_NODES[j];
                    float rj = RADIUS[bj.Kind];
                    // Only one Start node is added, so this skip never fires for a pair involving
                    // the start node. In such a pair the other node takes the whole push.
                    float rs = ri + rj; if (rs <= 0) continue;
                    float dx = bj.X - ai.X, dy = bj.Y - ai.Y;
                    float dist = Mathf.Sqrt(dx*dx + dy*dy);
                    // The minimum center distance is the two KIND_RADIUS values plus a 0.62
                    // margin; two Minor nodes need 0.24 + 0.24 + 0.62 = 1.10.
                    float sep = SepOf(ai, bj);
                    if (dist >= sep) continue;
                    if (dist < 0.0001f) { // 같은 위치면 인덱스 기반의 결정적 방향으로 분리.
                        float a = i*12.9898f + j*78.233f;
                        // dist is set to 1 because (cos a, sin a) is already a unit vector, so the
                        // normalization below leaves it unchanged.
                        dx = Mathf.Cos(a); dy = Mathf.Sin(a); dist = 1;
                    }
                    // Worked example: a Minor (weight 1.0) and a Notable (0.40) that are 0.8 apart
                    // need 0.24 + 0.34 + 0.62 = 1.20, so over = 0.4. The Minor moves 0.4 × 1.0/1.4
                    // ≈ 0.286 and the Notable moves about 0.114.
                    float over = sep - dist;
                    float nx = dx / dist, ny = dy / dist;
                    // 각 노드는 자기 가중치 비율만큼 법선 방향으로 밀림.
                    ai.X -= nx*over*(ri/rs); ai.Y -= ny*over*(ri/rs);
                    bj.X += nx*over*(rj/rs); bj.Y += ny*over*(rj/rs);
                    // Positions change immediately, so later pairs in the same pass measure
                    // against nodes that were already moved.
                    worstDeficit += over;
                }
            }
            // Stops early once a whole pass leaves less than 0.01 total overlap. Otherwise it
            // stops after 120 passes, and some overlap may remain.
            if (worstDeficit < 0.01f) break;
        }
    }

    /// <summary>
    /// Builds a comma-separated stat summary in a fixed stat order, skipping fields that are null
    /// or zero. An aura with nothing set yields the fixed no-effect text.
    /// </summary>
    public static string AuraDesc(PassiveAura a)
    {
        var l = new List<string>();
        if (a.AtkPct.GetValueOrDefault()!=0) l.Add($"공격력 +{a.AtkPct}%"); if (a.AtkSpdPct.GetValueOrDefault()!=0) l.Add($"공격속도 +{a.AtkSpdPct}%");
        if (a.DefPct.GetValueOrDefault()!=0) l.Add($"방어력 +{a.DefPct}%"); if (a.MaxHpPct.GetValueOrDefault()!=0) l.Add($"최대 체력 +{a.MaxHpPct}%");
        if (a.CritPct.GetValueOrDefault()!=0) l.Add($"치명타 확률 +{a.CritPct}%"); if (a.CritDmgPct.GetValueOrDefault()!=0) l.Add($"치명타 피해 +{a.CritDmgPct}%");
        if (a.SpeedPct.GetValueOrDefault()!=0) l.Add($"이동속도 +{a.SpeedPct}%"); if (a.MaxResPct.GetValueOrDefault()!=0) l.Add($"자원 최대치 +{a.MaxResPct}%");
        if (a.ProcPowerPct.GetValueOrDefault()!=0) l.Add($"스킬 위력 +{a.ProcPowerPct}%"); if (a.LifestealPct.GetValueOrDefault()!=0) l.Add($"흡혈 +{a.LifestealPct}%");
        if (a.DodgePct.GetValueOrDefault()!=0) l.Add($"회피 +{a.DodgePct}%"); if (a.ThornsPct.GetValueOrDefault()!=0) l.Add($"가시 반사 +{a.ThornsPct}%");
        // ExecHpPct is phrased as a kill threshold sentence rather than as a plus-percent bonus.
        if (a.ExecHpPct.GetValueOrDefault()!=0) l.Add($"처형: 적 HP {a.ExecHpPct}% 이하 즉사");
        return l.Count>0 ? string.Join(", ",l) : "효과 없음";
    }

    /// <summary>
    /// Totals the auras of the given node ids into a new aura whose fields all start at 0, so no
    /// field of the result is null. Unknown ids are skipped, and a repeated id is counted each time
    /// it appears.
    /// </summary>
    public static PassiveAura SumPassiveAuras(IEnumerable<string> ids)
    {
        var s = new PassiveAura { AtkPct=0, DefPct=0, MaxHpPct=0, CritPct=0, SpeedPct=0, MaxResPct=0, ProcPowerPct=0, LifestealPct=0, AtkSpdPct=0, CritDmgPct=0, DodgePct=0, ThornsPct=0, ExecHpPct=0 };
        foreach (string id in ids)
        {
            if (!PASSIVE_BY_ID.TryGetValue(id, out var n)) continue;
            var a = n.Aura;
            // For example, iron_will plus berserker give AtkPct 8 + 15 = 23, AtkSpdPct 8 and
            // MaxResPct 10.
            s.AtkPct+=a.AtkPct??0; s.DefPct+=a.DefPct??0; s.MaxHpPct+=a.MaxHpPct??0; s.CritPct+=a.CritPct??0;
            s.SpeedPct+=a.SpeedPct??0; s.MaxResPct+=a.MaxResPct??0; s.ProcPowerPct+=a.ProcPowerPct??0;
            s.LifestealPct+=a.LifestealPct??0; s.AtkSpdPct+=a.AtkSpdPct??0; s.CritDmgPct+=a.CritDmgPct??0;
            s.DodgePct+=a.DodgePct??0; s.ThornsPct+=a.ThornsPct??0;
            s.ExecHpPct = Mathf.Max(s.ExecHpPct??0, a.ExecHpPct??0); // 처형 임계는 최대치만 취함(합산하지 않음)
        }
        return s;
    }

    /// <summary>
    /// Allows buying a node that is not owned, exists, is not the start node, and is adjacent to
    /// the start node or to an owned node.
    /// </summary>
    public static bool CanAllocate(string id, HashSet<string> owned)
    {
        if (owned.Contains(id)) return false;
        if (!PASSIVE_BY_ID.TryGetValue(id, out var n)) return false;
        if (n.Kind == PassiveKind.Start) return false;
        // With nothing owned, the four core nodes and each branch's first spoke node qualify,
        // because they link to start.
        foreach (var L in n.Links) if (L == PASSIVE_START || owned.Contains(L)) return true;
        return false;
    }
    /// <summary>
    /// Allows removing an owned non-start node only if every other owned node stays connected to
    /// the start node.
    /// </summary>
    public static bool CanRefund(string id, HashSet<string> owned)
    {
        if (!owned.Contains(id)) return false;
        if (!PASSIVE_BY_ID.TryGetValue(id, out var n) || n.Kind == PassiveKind.Start) return false;
        // Works on a copy, so the caller's set is unchanged.
        var rest = new HashSet<string>(owned); rest.Remove(id);
        var reached = new HashSet<string>(); reached.Add(PASSIVE_START);
        var q = new Queue<string>(); q.Enqueue(PASSIVE_START);
        // Breadth-first search from start that walks only through nodes still owned after the
        // removal.
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            if (!PASSIVE_BY_ID.TryGetValue(cur, out var cn)) continue;
            foreach (var L in cn.Links) if (L == PASSIVE_START || rest.Contains(L)) if (!reached.Contains(L)) { reached.Add(L); q.Enqueue(L); }
        }
        // Example: with warrior_spirit and iron_will owned, refunding warrior_spirit leaves
        // iron_will unreached and returns false, while refunding iron_will is allowed. An owned id
        // with no node is never reached, which also yields false.
        foreach (var o in rest) { if (!reached.Contains(o)) return false; }
        return true;
    }

    /// <summary>
    /// Layout input for one spoke node; its ring is implied by its index in BranchSpec.Spoke.
    /// </summary>
    sealed class SpokeDef
    {
        public string Id;
        public string Name;
        public string Icon;
        public PassiveKind Kind;
        public PassiveAura Aura;
        public SpokeDef(string id, string name, string icon, PassiveKind kind, PassiveAura aura)
        {
            Id = id; Name = name; Icon = icon; Kind = kind; Aura = aura;
        }
    }

    /// <summary>
    /// Layout input for a leaf off a twig. It has no kind field, and leaves are always added as
    /// Minor.
    /// </summary>
    sealed class LeafDef
    {
        public string Id;
        public string Name;
        public string Icon;
        public PassiveAura Aura;
        public LeafDef(string id, string name, string icon, PassiveAura aura)
        {
            Id = id; Name = name; Icon = icon; Aura = aura;
        }
    }

    /// <summary>
    /// Layout input for a side twig. AtRing is the 1-based spoke ring it hangs from, Side (+1 or
    /// -1) picks the side of the spoke, and a null Kind means Minor.
    /// </summary>
    sealed class TwigDef
    {
        public int AtRing;
        public int Side;
        public string Id;
        public string Name;
        public string Icon;
        public PassiveKind? Kind;
        public PassiveAura Aura;
        public LeafDef[] Leaves;
        public TwigDef(int atRing, int side, string id, string name, string icon, PassiveAura aura, PassiveKind? kind = default, LeafDef[] leaves = null)
        {
            AtRing = atRing; Side = side; Id = id; Name = name; Icon = icon; Aura = aura; Kind = kind; Leaves = leaves;
        }
    }

    /// <summary>
    /// One branch's base angle in radians plus its spoke chain and twigs; Melee uses π, Ranged 0,
    /// Magic -π/2 and Assassin π/2.
    /// </summary>
    sealed class BranchSpec
    {
        public PassiveBranch Branch;
        public float Angle;
        public SpokeDef[] Spoke;
        public TwigDef[] Twigs;
        public BranchSpec(PassiveBranch branch, float angle, SpokeDef[] spoke, TwigDef[] twigs)
        {
            Branch = branch; Angle = angle; Spoke = spoke; Twigs = twigs;
        }
    }

    /// <summary>
    /// Record of a placed spoke node, taken before relaxation. Ang is the bent spoke angle that
    /// twig offsets rotate from.
    /// </summary>
    readonly struct SpokePos
    {
        public readonly string Id;
        public readonly float X;
        public readonly float Y;
        public readonly float Ang;
        public SpokePos(string id, float x, float y, float ang)
        {
            Id = id; X = x; Y = y; Ang = ang;
        }
    }

    /// <summary>
    /// Pairs an id prefix with a branch and a side sign, using the same ±1 convention as
    /// TwigDef.Side.
    /// </summary>
    struct SkillAnchor
    {
        public string Prefix;
        public PassiveBranch Branch;
        public int Side;
        public SkillAnchor(string prefix, PassiveBranch branch, int side)
        {
            Prefix = prefix; Branch = branch; Side = side;
        }
    }
}
}
