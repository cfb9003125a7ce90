using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>창고 거래 목록 한 줄 — 재료 키와 개당 가격.</summary>
    public class TradeEntry
    {
        public string Key;
        public int Price;

        public TradeEntry() { }
        public TradeEntry(string key, int price) { Key = key; Price = price; }
    }
}
