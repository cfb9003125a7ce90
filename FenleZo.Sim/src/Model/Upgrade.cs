using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>거점 단계업 비용 — 공용 재료(Res)와 특산품 개수(Spec).</summary>
    public class UpgradeCost
    {
        public Dictionary<string, int> Res = new Dictionary<string, int>();
        public int Spec;
    }

    /// <summary>장비 강화 비용 한 줄 — 필요/보유 개수.</summary>
    public class UpgradeCostItem
    {
        public string Item;
        public int Qty;
        public string Icon;
        public int Have;
    }

    /// <summary>강화 목록 한 줄 — 현재 단계, 비용, 가능 여부와 안내.</summary>
    public class UpgradeOption
    {
        public UpgradeId Id;
        public string Name;
        public string Icon;
        public string Cur;
        public List<UpgradeCostItem> Cost;
        public bool Can;
        public bool Max;
        public string Note;
        public bool DropRisk;
    }

    /// <summary>강화 시도 결과와 안내 문구.</summary>
    public struct UpgradeOutcome
    {
        public UpgradeResult Result;
        public string Msg;

        public UpgradeOutcome(UpgradeResult result, string msg) { Result = result; Msg = msg; }
    }
}
