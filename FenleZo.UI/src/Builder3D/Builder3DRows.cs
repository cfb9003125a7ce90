using FenleZo.Build;

namespace FenleZo.UI.Builder3D
{
    /// <summary>문서 탭 하나.</summary>
    public struct DocTab
    {
        public int Id;
        public string Icon;
        public string Name;
        public bool Active;
        public bool Dirty;
    }

    /// <summary>하이어라키 한 줄 — Depth 만큼 들여 쓴다.</summary>
    public struct HierRow
    {
        public int Id;
        public int Depth;
        public string Label;
        public bool Hidden;
        public bool Selected;
    }

    /// <summary>불러오기 목록 한 줄 — Global 은 관리자의 전역 모델.</summary>
    public struct RecipeRow
    {
        public string Id;
        public string Name;
        public string KindIcon;
        public string KindName;
        public bool Global;
    }

    /// <summary>전역 외형 대상 하나(건물·자원·동물·플레이어·몬스터).</summary>
    public struct SkinTargetRow
    {
        public string Id;
        public string Name;
        public string Icon;
    }

    /// <summary>보유 스킬 구슬 하나.</summary>
    public struct SkillOrbRow
    {
        public string SkillId;
        public string Name;
        public string Icon;
        public int Count;
        public bool Equipped;
    }

    /// <summary>선택한 모터에 묶인 파츠 하나.</summary>
    public struct MotorLinkRow
    {
        public int Id;
        public string Label;
        public bool Piston;
        public bool Nested;
    }

    /// <summary>선택 파츠의 위치·회전(도)·크기.</summary>
    public struct XformValues
    {
        public bool HasSelection;
        public float Px, Py, Pz;
        public float RxDeg, RyDeg, RzDeg;
        public float Sx, Sy, Sz;
        public bool SizeLocked;
    }

    /// <summary>문서 능력치 요약 — 종류별로 Weapon/Armor/Building 중 하나가 찬다.</summary>
    public struct StatSnapshot
    {
        public BlueprintKind Kind;
        public WeaponLineKind Line;
        public WeaponRole Role;
        public string BuildingRole;
        public bool HasGrip;
        public bool RoofSelected;
        public float RoofHeight;
        public float RoofBulge;
        public PartsWeaponStats Weapon;
        public PartsArmorStats Armor;
        public PartsBuildingDurability Building;
        public bool DwellValid;
        public int DwellCapacity;
        public double DwellVolume;
        public string DwellReason;
    }
}
