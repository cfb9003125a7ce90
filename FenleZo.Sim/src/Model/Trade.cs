using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>The travelling trader who walks to the base, trades and leaves (Sim.WorkerUpdate.cs).</summary>
    public class Trader : Mover
    {
        /// <summary>Tile the trader walks to.</summary>
        public int Tx, Ty;
        public TraderState State;
        public bool OnWater;
    }

    /// <summary>The trader's deal: what he buys from storage and sells, until Expire runs out.</summary>
    public class TradeOffer
    {
        public List<TradeItem> Buys = new List<TradeItem>();
        public List<TradeItem> Sells = new List<TradeItem>();
        /// <summary>Seconds before the offer lapses.</summary>
        public float Expire;
    }

    /// <summary>One line of a trade offer: Qty units of Key at Price gold each.</summary>
    public class TradeItem
    {
        public string Key;
        public int Qty;
        public int Price;
        public TradeItem(string key, int qty, int price) { Key = key; Qty = qty; Price = price; }
    }

    /// <summary>Display name and icon of a traded item.</summary>
    public class TradeLabel
    {
        public readonly string Name;
        public readonly string Icon;
        public TradeLabel(string name, string icon) { Name = name; Icon = icon; }
    }

    /// <summary>A line of the trade ledger; Ts is Unix milliseconds, Gold the net change.</summary>
    public class TradeLogEntry
    {
        public long Ts;
        public string Msg;
        public int Gold;
    }
}
