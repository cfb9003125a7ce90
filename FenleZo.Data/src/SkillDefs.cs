using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Data
{
    // 스킬 노드 에디터 정의 모델 — SkillNodes 의 정적 테이블이 이 형태로 만들어진다. 동작은 없다.

    /// <summary>핀 정의(노드 입출력 단자).</summary>
    public sealed class PinDef
    {
        public string Id;
        public string Name;
        public PinType Type;

        public PinDef(string id, string name, PinType type) { Id = id; Name = name; Type = type; }
    }

    /// <summary>열거형 파라미터의 선택지(값, 표시 이름).</summary>
    public sealed class ParamOption
    {
        public string Value;
        public string Name;

        public ParamOption(string value, string name) { Value = value; Name = name; }
    }

    /// <summary>
    /// Node parameter: numeric (DefNumber within Min..Max in Step steps, weighted by Cost and
    /// Strong) or enum (Options, default DefString when IsStringDef).
    /// </summary>
    public sealed class ParamDef
    {
        public string Id;
        public string Name;
        public bool IsEnum;
        public bool IsStringDef;
        public float DefNumber;
        public string DefString;
        public float Min, Max, Step;
        public float Cost;
        public ParamStrong Strong;
        public ParamOption[] Options;
    }

    /// <summary>스킬 효과 연산 — Op 종류에 따라 쓰는 필드가 다르다(안 쓰는 필드는 0/null).</summary>
    public sealed class EffectOp
    {
        public enum Kind
        {
            Damage, Dot, Slow, Stun, Charge, Heal, Shield, Teleport, Resource, Stealth, Lifesteal,
            CooldownReset, Interrupt,
            DealAtk, Dash, Bleed, Internal, Nexus, Trap, BurnField, Freeze, Ignite, Dazzle,
        }

        public Kind Op;
        public float Pct;                  // 공격력/최대 체력 대비 %
        public DamageShape Shape;
        public float Radius;
        public float? ExecHp;              // 처형 임계(대상 HP %) — 없으면 null
        public float Dur, Tick, Mul, Dist;
        public ResourceType Res;
        public float Amount;
    }

    /// <summary>
    /// Passive aura: each value is a percent bonus, null when the aura does not touch it.
    /// </summary>
    public sealed class PassiveAura
    {
        public float? AtkPct, DefPct, MaxHpPct, CritPct, SpeedPct, MaxResPct, ProcPowerPct;
        public float? LifestealPct, AtkSpdPct, CritDmgPct, DodgePct, ThornsPct, ExecHpPct;
    }

    /// <summary>기본 스킬(조각)의 획득 조건 — 클래스, 요구 레벨, 자원·비용·쿨, 조각 비용.</summary>
    public sealed class FragmentSpec
    {
        public SkillClass Cls;
        public int ReqLevel;
        public ResourceType Resource;
        public float Cost;
        public float Cooldown;
        public int FragCost;
        public SkillKind Kind;
    }

    /// <summary>추가 효과 노드의 해금 조건.</summary>
    public sealed class UnlockSpec
    {
        public int ReqLevel;
        public int FragCost;
    }

    /// <summary>노드 정의 — 기본 스킬/추가 효과/조건.</summary>
    public sealed class NodeDef
    {
        public string Type;
        public string Name;
        public NodeCategory Category;
        public string Icon;
        public bool InExec;
        public PinDef[] OutExec;
        public PinDef[] InData, OutData;
        public ParamDef[] Params;
        public EffectOp Effect;            // 액티브·추가 효과
        public PassiveAura Passive;        // 패시브 오라
        public string Desc;
        public FragmentSpec Fragment;      // 기본 스킬만
        public UnlockSpec Unlock;          // 추가 효과만
        public float SpCost;
    }

    /// <summary>그래프 위의 노드 인스턴스(Type = NodeDef.Type).</summary>
    public sealed class SkillGraphNode
    {
        public string Id;
        public string Type;
        public float X, Y;
    }

    /// <summary>간선 — From 노드의 핀에서 To 노드의 핀으로.</summary>
    public sealed class SkillGraphEdge
    {
        public EdgeKind Kind;
        public string From, FromPin;
        public string To, ToPin;
    }

    /// <summary>스킬 그래프(전문화별). 빈 그래프는 노드·간선 0개.</summary>
    public sealed class SkillGraph
    {
        public List<SkillGraphNode> Nodes = new List<SkillGraphNode>();
        public List<SkillGraphEdge> Edges = new List<SkillGraphEdge>();
    }
}
