using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>장비 칸 표시 정의 — 칸 id와 이름·보조 설명.</summary>
    public struct EquipSlotDef
    {
        public EquipSlotId Id;
        public string Label;
        public string Sub;

        public EquipSlotDef(EquipSlotId id, string label, string sub) { Id = id; Label = label; Sub = sub; }
    }
}
