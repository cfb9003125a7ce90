namespace FenleZo.Core
{
    /// <summary>
    /// Members are numbered from 0 in declared order, so the first member (None here) is also the
    /// value of an unset field. Add new members at the end wherever values are stored as integers.
    /// </summary>
    public enum Element { None, Fire, Ice, Lightning, Holy, Dark, Nature, Water, Earth }
    public enum PhysicalType { Slash, Blunt, Pierce }
    public enum ItemCategory { Material, Weapon, Armor, Consumable, Placeable, Fragment }
    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Relic }
    public enum EquipSlotType { Weapon, OffHand, Head, Body, Gloves, Boots, Accessory1, Accessory2 }
    // Sim's and UI's names for the world generator's biomes are aliases (same values); WorldGen makes only
    // the first eight. Cave2 is a marker no surface tile has.
    public enum BiomeType
    {
        Grassland, Forest, Desert, Tundra, Volcanic, Swamp, Ruins, Water,
        Cave2,
        // Data's specialty table (Biomes.SPECIALTY) names the same eight biomes in the same order.
        BreadLand = Grassland, Sapwood = Forest, GlassDune = Desert, IceRidge = Tundra, Caldera = Volcanic, Fungalis = Swamp,
        BaseCamp = Water,
        Ocean = Water, Sea = Water, Coast = Water, Grass = Grassland, Snow = Tundra, Taiga = Tundra, Mountain = Volcanic, Beach = Desert,
        Meadow = Grassland, Plains = Grassland, Ancient = Ruins, AncientRuins = Ruins,
        // Render's palette names (distinct per biome, since its switches list them side by side).
        Field = Grassland, GinsengField = Forest, Temperate = Forest, Wetlands = Swamp,
        Frontier = Forest, Ashlands = Desert, Snowy = Tundra, Magma = Volcanic, Haunted = Swamp, Deadlands = Ruins,
        FlowerField = Grassland, NorthWoods = Forest, GoldenGrassland = Desert, BorealForest = Tundra,
        BarePlains = Volcanic, MysticForest = Swamp, MagicalForest = Ruins,
    }
    public enum ChunkState { Unloaded, Generating, Active, Cached }
    /// <summary>
    /// The trailing comma adds no member, so T1 to T4 are 0 to 3.
    /// </summary>
    public enum MonsterTier { T1, T2, T3, T4, Normal = T1, }                                    // T1~T4
    public enum SkillType { Active, Passive }                                      // 액티브/패시브만
    public enum FragmentType { Generic, Melee, Ranged, Assassin, Magic }           // Generic=베이스, 그 외=전용 분류

    // 무기 열(마스터리)
    // 카탈로그·스킬 클래스가 쓰는 이름은 네 열의 별칭(같은 값).
    public enum WeaponLine
    {
        Melee, Ranged, Assassin, Magic,
        Sword = Melee, MeleeOneHand = Melee, Bow = Ranged, Dagger = Assassin, MeleeOffXAxis = Assassin,
        Staff = Magic, MeleeWand = Magic,
        // Sim's names: Laser/Weathercraft/Wand are the cast (magic) line; Heavy/Defense are melee.
        // Sim.TotalMasteryLevel sums Sword+Axe+Mace+Bow as the four lines, so Axe and Mace stand for
        // the other two.
        Laser = Magic, Weathercraft = Magic, Wand = Magic, Heavy = Melee, Defense = Melee, Axe = Assassin, Mace = Magic, Cross = Assassin,
        // A blunt line no catalogue weapon uses yet (Render draws and slashes it apart from swords).
        Blunt = 4,
    }

    // 기반 4능력치
    public enum StatType { STR, VIT, INT, AGI, DEX = AGI, Con = VIT }

    public enum AIOrder { Aggressive, Defensive, Gather, Explore, Hold, FollowBeacon }
    public enum ArmorMaterial { Cloth, Leather, Plate }
    public enum ResourceNodeType                                                    // 채집 노드 4종
    {
        Tree, Rock, OreVein, OilBlock,
        // Sim's names for the same kinds; Bush and TallGrass are non-gatherable plants.
        Bush, TallGrass,
        Stone = Rock, Stone0 = Rock, Ore = OreVein, Mineral = OreVein, Iron = OreVein, IronRock = OreVein,
        Oil = OilBlock, OilDrill = OilBlock, Grass0 = TallGrass,
        Mine = OreVein, Tuft = TallGrass,   // PlacementPick's column heights
        Boulders = OilBlock,   // NodeViews draws the oil blocks as tinted cubes
    }

    public enum HitShape { ForwardArc, Line, Projectile, SelfCircle }
    public enum PortType { In, Out }

    // 전역 설정: 그래픽 품질 프리셋(Low=최저 사양 보호, Medium=균형, High=전 효과, Custom=개별 조정)
    public enum GfxQuality { Low, Medium, High, Custom }

    // 전역 설정: 그림자 품질
    public enum RFShadowQuality { Off, Low, High }

    // The audio plays four sound families; the other names are the events that use them.
    public enum SfxType
    {
        Gather, Build, Fence, Fell,
        Hit = Gather, Tree = Fell, Break = Fell, NodeBreak = Fell, Burn = Fell,
        Construct = Build, Place = Build, Lay = Fence, PlaceFence = Fence,
    }
}

namespace FenleZo.Core
{
    // 카메라 쉐이크 통지
    public struct CameraShake { public float Amount; }

    public struct ChunkActivated { public Int2 Coord; }
    public struct ChunkUnloaded { public Int2 Coord; }
    public struct ClassTitleChanged { public string Title; }
    public struct MasteryGained { public WeaponLine Line; public float Amount; }
    public struct StatLeveledUp { public StatType Stat; public int Value; }

    // 설정 변경 알림(Key = 변경된 설정 이름)
    public struct SettingsChanged { public string Key; }

    public struct SfxEvent { public SfxType Type; public string Kind; public float X, Y; public bool HasPos; }

    // 이펙트 단발 / 벼락 예약 단발
    public struct VfxEvent { public string Name; public float X, Y, Scale; }
    public struct Thunder { public float Delay, Gain; }
    // 킬 확인 피드백: 결정타 여부(Kill)와 치명타 여부(Crit)
    public struct PlayerHitLanded { public bool Kill, Crit; }
}
