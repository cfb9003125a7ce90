namespace FenleZo.Sim
{
    /// <summary>섬 첫 탐험 보상 한 줄 — 아이템 키("gold"면 골드)와 개수.</summary>
    public struct IslandRewardItem
    {
        public string Key;
        public int Qty;

        public IslandRewardItem(string key, int qty) { Key = key; Qty = qty; }
    }
}
