using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>A quest: reach Required of Kind on Target for Reward.</summary>
    public class Quest
    {
        public QuestGoalKind Kind;
        /// <summary>"monster", an item key or a blueprint id, by Kind.</summary>
        public string Target;
        public int Required;
        public int Progress;
        public QuestReward Reward;
        public bool Done;
    }

    /// <summary>Gold, and optionally Qty of Item.</summary>
    public class QuestReward
    {
        public int Gold;
        public string Item;
        public int? Qty;
    }
}
