/*
 * Declares the monster rank, boss skill and boss kind enums, plus KindStat, a bundle of per-kind
 * numbers and a ranged flag. None of these types has any behavior.
 */
using System;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    /// <summary>
    /// Miniboss shares Boss's value (2), so the two names compare equal and cannot be told apart
    /// once stored.
    /// </summary>
    public enum MonsterRank { Normal, Elite, Boss, Miniboss = Boss }
    public enum BossSkill { SplitSwarm, AcidPool, SummonDead, BoneStorm, FrenzyCharge, WarCry, ArcaneBarrage, NecroShield, EarthSlam, Enrage }

    public enum BossKind { SlimeKing, BoneLord, OrcWarlord, Lich, AncientGiant }

    public struct KindStat
    {
        public float Hp;
        public float Atk;
        public float Def;
        public float Speed;
        public float Range;
        public float Aggro;
        public float Interval;
        public bool Ranged;
    }
}
