using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    /// <summary>One reason behind a settler's satisfaction, with its signed weight.</summary>
    public readonly struct SatisfactionSource
    {
        public readonly string Icon;
        public readonly string Label;
        public readonly float Delta;
        public SatisfactionSource(string icon, string label, float delta) { Icon = icon; Label = label; Delta = delta; }
    }

    /// <summary>Movement and social tuning of a personality (SimDefs.VILLAGER_PERS).</summary>
    public sealed class PersParam
    {
        public float Spd;
        public float WanderR;
        public float PauseMin, PauseMax;
        /// <summary>Higher talks more often: the chat cooldown is divided by it.</summary>
        public float Social;
        public float ChatDurMin, ChatDurMax;
        public float EmoteEvery;
        public string[] Emotes;
        /// <summary>Idle animation names; "" means none.</summary>
        public string[] Idle;
        public string[] Lines;
    }

    /// <summary>Icon, name and description of an aptitude (SimDefs.APTITUDE_META, by Aptitude).</summary>
    public sealed class AptitudeMeta
    {
        public readonly string Icon;
        public readonly string Name;
        public readonly string Desc;
        public AptitudeMeta(string icon, string name, string desc) { Icon = icon; Name = name; Desc = desc; }
    }
}
