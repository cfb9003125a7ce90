using System.Collections.Generic;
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

        /// <summary>장비 창에 보이는 칸들(EquipSlotId 순서) — Sim.EQUIP_SLOTS.</summary>
        public static readonly EquipSlotDef[] SLOTS =
        {
            new EquipSlotDef(EquipSlotId.MainHand, "주무기", "검·활·단검·마법봉"),
            new EquipSlotDef(EquipSlotId.OffHand, "보조", "방패·횃불"),
            new EquipSlotDef(EquipSlotId.Axe, "도끼", "나무 베기"),
            new EquipSlotDef(EquipSlotId.Pick, "곡괭이", "바위·광석 캐기"),
            new EquipSlotDef(EquipSlotId.Shovel, "삽", "밭 파기"),
            new EquipSlotDef(EquipSlotId.Armor, "갑옷", "방어력"),
        };
    }
}
