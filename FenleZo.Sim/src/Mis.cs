/*
 * Plain mutable record classes describe short-lived simulation objects: falling trees, drifting
 * feathers (which can be flagged as leaf or smoke particles), corpses, rolled rocks, floating
 * text, pen markers, item drops and projectiles. They have public fields and no behaviour of their
 * own. PathKindUtil converts PathKind values to and from lowercase string keys.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;

namespace FenleZo.Sim
{
    public sealed class FallingTree
    {
        public float X;      // 월드 타일 좌표
        public float Y;
        public float Dir;    // 쓰러지는 방향
        public float T;      // 0..1 진행도
        public float Dur;    // 총 시간
        public bool Charred;
        public bool Smoked;
    }

    public sealed class Feather
    {
        public float X, Y, Z;
        public float Vx, Vy, Vz;
        public float Rot;        // 라디안
        public float Vr;         // 각속도
        public float Sway;
        public float Age;
        public float Life;
        public int Color;
        public bool Leaf;
        public bool Smoke;
    }

    /// <summary>
    /// Species and Kind are non-nullable enums, so both always hold a value (their default when
    /// unset) alongside the separate Monster flag.
    /// </summary>
    public sealed class Corpse
    {
        public int Id;
        public bool Monster;
        public AnimalSpecies Species;
        public MonsterKind Kind;
        public AnimalStage Stage;
        public float X, Y;
        public float Facing;
        public float Dir;
        public int Coat;
        /// <summary>
        /// These nullable fields default to null, which keeps an unset coat, mix, sex or color
        /// distinct from a real zero or false value.
        /// </summary>
        public int? MarbleCoat;
        public float? MarbleMix;
        public bool? Male;
        public int? Color;
        public float SizeH;
        public float SizeR;
        public float GrowScale;
        public float T;
        public float Dur;
        public float? Kbx;
        public float? Kbz;
        public bool Shattered;
    }

    public sealed class RolledRock
    {
        public int Id;
        public float X, Y;
        public float Dir;
        public float Slope;
        public bool Ore;
        public float T;
        public float Dur;
    }

    public sealed class FloatText
    {
        public int Id;
        public float X, Y;
        public string Text;
        public FloatKind Kind;
        public int Color;
        public string Icon;
        public float Age;
        public float Life;
        public float Seed;
        public float Vx;
        public int? Stack;
    }

    public sealed class PenMarker
    {
        public int Id;
        public float X, Y;
        public AnimalSpecies? Species;
        public string Name;
        public int Tiles;
    }

    public sealed class Drop
    {
        public float X, Y;
        public float Vx, Vy, Vz;
        public float Z;
        public string Item;
        public int NodeId;
        public bool Discarded;
        /// <summary>
        /// Age and BornDay are nullable, so a drop can carry neither, one or both, and null stays
        /// distinct from age zero or day zero.
        /// </summary>
        public float? Age;
        public float? BornDay;
        public bool Landed;
    }

    public sealed class Projectile
    {
        public float X0, Y0;
        public float Tx, Ty;
        public float Age;
        public float Life;
        public ProjKind Kind;
        public float? FlySpeed;
        public bool Foe;
    }

    public static class PathKindUtil
    {
        /// <summary>
        /// Stone, Gravel and Trail map to their own keys; Dirt and any other value fall through to
        /// "dirt".
        /// </summary>
        public static string ToKey(PathKind k)
        {
            switch (k)
            {
                case PathKind.Stone: return "stone";
                case PathKind.Gravel: return "gravel";
                case PathKind.Trail: return "trail";
                default: return "dirt";
            }
        }

        /// <summary>
        /// This reverses ToKey with an exact, case-sensitive match, so "Stone", an unknown key or
        /// null all yield Dirt; for example, Parse("gravel") gives Gravel but Parse("Gravel") gives
        /// Dirt.
        /// </summary>
        public static PathKind Parse(string s)
        {
            switch (s)
            {
                case "stone": return PathKind.Stone;
                case "gravel": return PathKind.Gravel;
                case "trail": return PathKind.Trail;
                default: return PathKind.Dirt;
            }
        }
    }
}
