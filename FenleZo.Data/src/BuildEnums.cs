namespace FenleZo.Data
{
    // 순수 enum 모음 — 동작은 없다.

    /// <summary>스킬 AST 노드 분류.</summary>
    public enum NodeCategory { Baseskill = 0, Addon = 1, Condition = 2 }

    /// <summary>스킬 분류.</summary>
    public enum SkillKind { Active = 0, Passive = 1 }

    /// <summary>액티브 클래스.</summary>
    public enum SkillClass { Warrior = 0, Paladin = 1, Rogue = 2, Hunter = 3, Mage = 4, Str = Warrior, Vital = Paladin, Agi = Rogue, Conn = Hunter, Magic = Mage }

    /// <summary>자원 타입.</summary>
    public enum ResourceType { Rage = 0, Energy = 1, Mana = 2, Focus = Energy, Blood = Rage, Stamina = Energy, Aether = Mana }

    /// <summary>범위 도형.</summary>
    public enum DamageShape { Single = 0, Arc = 1, Aoe = 2, HpScale = 3 }

    /// <summary>무기 파라미터 가중.</summary>
    public enum ParamStrong { Strong = 1, Weak = -1 }

    /// <summary>크리쳐 무기 종류.</summary>
    public enum CreatureWeapon { None = 0, Sword = 1, Bow = 2, Staff = 3 }

    /// <summary>패시브 트리 분기.</summary>
    public enum PassiveBranch { Core = 0, Melee = 1, Ranged = 2, Assassin = 3, Magic = 4 }

    /// <summary>패시브 노드 종류.</summary>
    public enum PassiveKind { Start = 0, Minor = 1, Notable = 2, Keystone = 3, Skill = 4 }

    /// <summary>핀 타입.</summary>
    public enum PinType { Exec = 0, Target = 1, Number = 2 }

    /// <summary>간선 종류.</summary>
    public enum EdgeKind { Exec = 0, Data = 1 }

    /// <summary>도구의 채집 역할(나무/돌/광석/땅/낚시).<br/>
    /// 빌더의 <c>WeaponLineKind</c> 와는 별개 — 줄은 *공격 방식* 이고 역할은 *채집* 이다.</summary>
    public enum ToolRole { Combat = 0, Chop = 1, Mine = 2, Dig = 3, Fish = 4, None = Combat, Ranged = Combat, Axe = Chop, Hatchet = Chop, Pick = Mine, Pickaxe = Mine, Shovel = Dig, Mining = Mine, Sickle = Dig, Fishing = Fish }
}
