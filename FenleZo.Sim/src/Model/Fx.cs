using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    // Short-lived visual and selection state that Sim ages each tick (Sim.Update.cs) and Render draws.

    /// <summary>A line of the action log; repeats of the head line bump N instead.</summary>
    public class ActionLogEntry
    {
        /// <summary>Unix milliseconds.</summary>
        public long Ts;
        public string Icon;
        public string Msg;
        public int N;
    }

    /// <summary>A debris chip that flies, tumbles, bounces and settles on the ground.</summary>
    public class HitParticle
    {
        public float X, Y, Z;
        public float Vx, Vy, Vz;
        public float Rx, Ry, Rz;
        public float Vrx, Vry, Vrz;
        public float Age, Life;
        public int Color;
        public float Size;
        public bool Settled;
    }

    /// <summary>An item icon flying from (X0, Y0) into storage at (Tx, Ty); Age starts negative to stagger.</summary>
    public class AbsorbFx
    {
        public float X0, Y0, Tx, Ty;
        public float Age, Life;
        public string Item;
    }

    /// <summary>An expanding ring effect of radius R.</summary>
    public class FxRing
    {
        public float X, Y, R;
        public float Age, Life;
    }

    /// <summary>What the local player has selected.</summary>
    public class SelectedTarget
    {
        public SelKind Kind;
        public int Id;
    }

    /// <summary>A fading selection highlight.</summary>
    public class SelHighlight
    {
        public float Age, Life;
    }

    /// <summary>The tile path of the last move order, shown for Life seconds.</summary>
    public class MovePath
    {
        public List<Int2> Tiles;
        public float Age, Life;
    }

    /// <summary>The weapon (and its durability) held before a tool was swapped in.</summary>
    public class WeaponSwap
    {
        public string Key;
        public float Dur, DurMax;
        /// <summary>The item the durability belongs to.</summary>
        public string DurKey;
    }
}
