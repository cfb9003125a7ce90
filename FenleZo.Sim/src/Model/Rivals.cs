using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>A rival shelter on the island (Sim.Vehicles.cs, Sim.Rivals.cs): its people, standing and stock.</summary>
    public class RivalShelter
    {
        public int Id;
        public string Name;
        public float X, Y;
        /// <summary>Radius of the camp; members roam inside it.</summary>
        public float R;
        public int Tier;
        public BiomeType Biome;
        public RivalDisposition Disposition;
        public bool Discovered;
        /// <summary>Trust toward the player, 0..100.</summary>
        public float Trust;
        public float Power;
        public float Hp, MaxHp;
        public int RepelCount;
        public float RaidCd;
        public float HarvestPenT;
        public float RoamAcc;
        public RivalPerson Leader;
        public List<RivalPerson> Members = new List<RivalPerson>();
        public Dictionary<string, int> TradeStock = new Dictionary<string, int>();
        /// <summary>Item under haggling and how many times it was haggled in a row.</summary>
        public string NegoKey;
        public int NegoCount;
    }

    /// <summary>One person of a rival shelter.</summary>
    public class RivalPerson
    {
        public int Id;
        public string Name;
        public int ModelIdx;
        public bool Leader;
        public float X, Y, Px, Py;
        public float Facing, FaceTarget;
        public float GoalX, GoalY;
        public RivalPersonState State;
        public float StateT;
        public float AtkCd;
    }

    /// <summary>What a rival shelter sells to and buys from the player.</summary>
    public class RivalOffers
    {
        public List<RivalSellItem> Sell = new List<RivalSellItem>();
        public List<RivalBuyItem> Buy = new List<RivalBuyItem>();
    }

    /// <summary>A war ultimatum: pay Demand gold before T runs out, or war starts.</summary>
    public class PendingRivalWar
    {
        public int ShelterId;
        public string Name;
        public int Demand;
        /// <summary>Seconds left, counting down from Dur.</summary>
        public float T;
        public float Dur;
    }

    /// <summary>An alliance proposal that lapses when T runs out.</summary>
    public class PendingRivalAlliance
    {
        public int ShelterId;
        public string Name;
        public float T;
        public float Dur;
    }

    /// <summary>Saved state of a rival shelter, keyed by its position, applied when it respawns.</summary>
    public class RivalSaveState
    {
        /// <summary>Disposition key: "neutral", "friendly" or "hostile".</summary>
        public string D;
        public float T;
        public float P;
        public float H;
        public float Mh;
        public Dictionary<string, int> St;
        public int Rc;
    }
}
