/*
 * Converts part kinds to and from lowercase string keys, and declares the data holders for a
 * part's motor and for weapon and armor stats. ToKey and TryParse cover the same set of kinds, so
 * a key produced by ToKey parses back to the same kind. Anything unrecognized falls back to Box in
 * both directions.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace FenleZo.Build {
// 파츠 종류 키 변환 + 파츠 모터 + 파츠 무기/방어구 스탯.

/// <summary>PartKind ↔ 문자열 키 변환.</summary>
public static class PartKindUtil {
    /// <summary>
    /// Any enum value without an arm, including an out-of-range cast, becomes "box".
    /// </summary>
    public static string ToKey(PartKind k) => k switch {
        PartKind.Box => "box",
        PartKind.Cylinder => "cylinder",
        PartKind.Wedge => "wedge",
        PartKind.Arch => "arch",
        PartKind.Sphere => "sphere",
        PartKind.Cone => "cone",
        PartKind.Bevelbox => "bevelbox",
        PartKind.Stairs => "stairs",
        PartKind.Nail => "nail",
        PartKind.Motor => "motor",
        PartKind.Engine => "engine",
        PartKind.Wiretube => "wiretube",
        PartKind.Stoneplate => "stoneplate",
        PartKind.Plank => "plank",
        PartKind.Brickwall => "brickwall",
        PartKind.Dirtblock => "dirtblock",
        PartKind.Roof => "roof",
        PartKind.Window => "window",
        PartKind.Door => "door",
        PartKind.Woodpost => "woodpost",
        PartKind.Woodbeam => "woodbeam",
        PartKind.Vine => "vine",
        PartKind.Bush => "bush",
        _ => "box",
    };

    /// <summary>
    /// Parse never fails: an unknown, misspelled or null key gives Box. Callers that must tell a
    /// real box apart from bad input should use TryParse.
    /// </summary>
    public static PartKind Parse(string s) => TryParse(s, out var k) ? k : PartKind.Box;
    public static bool TryParse(string s, out PartKind k) {
        // Matching is exact and case-sensitive, so "Box" or " box" falls through to default.
        switch (s) {
            case "box": k = PartKind.Box; return true;
            case "cylinder": k = PartKind.Cylinder; return true;
            case "wedge": k = PartKind.Wedge; return true;
            case "arch": k = PartKind.Arch; return true;
            case "sphere": k = PartKind.Sphere; return true;
            case "cone": k = PartKind.Cone; return true;
            case "bevelbox": k = PartKind.Bevelbox; return true;
            case "stairs": k = PartKind.Stairs; return true;
            case "nail": k = PartKind.Nail; return true;
            case "motor": k = PartKind.Motor; return true;
            case "engine": k = PartKind.Engine; return true;
            case "wiretube": k = PartKind.Wiretube; return true;
            case "stoneplate": k = PartKind.Stoneplate; return true;
            case "plank": k = PartKind.Plank; return true;
            case "brickwall": k = PartKind.Brickwall; return true;
            case "dirtblock": k = PartKind.Dirtblock; return true;
            case "roof": k = PartKind.Roof; return true;
            case "window": k = PartKind.Window; return true;
            case "door": k = PartKind.Door; return true;
            case "woodpost": k = PartKind.Woodpost; return true;
            case "woodbeam": k = PartKind.Woodbeam; return true;
            case "vine": k = PartKind.Vine; return true;
            case "bush": k = PartKind.Bush; return true;
            // k is still set to Box on failure, which matches Parse's fallback.
            default: k = PartKind.Box; return false;
        }
    }
}

/// <summary>
/// 파츠 모터 (속도·축·연결 파츠). Speed 0 = 정지.
/// </summary>
public sealed class PartMotor {
    public double Speed;
    public int Axis;
    public bool Yoyo;
    public double SwingDeg;
    /// <summary>
    /// Holds part Ids, not list indexes: the starter towers set Id on the linked part and put that
    /// Id here.
    /// </summary>
    public List<int> Links;
    public List<int> PistonLinks;
}

/// <summary>
/// Plain container of weapon numbers. Nothing in this type derives or clamps them, so any range
/// rules belong to whoever fills it.
/// </summary>
public sealed class PartsWeaponStats {
    public double Atk;
    public int DurMax;
    public double Range;
    public double Weight;
    public double AtkSpd;
    /// <summary>
    /// Null means no attribute value is set.
    /// </summary>
    public AttrKind? Attr;
    public bool TwoHand;
    public double AttrPow;
    public double Hp;
    public double Def;
    public double Crit;
    public double CritDmg;
    public double Lifesteal;
    public double MoveSpd;
    public double Multishot;
    public double Pierce;
    public double Bounce;
    public double ExecHp;
    public bool Undying;
    public bool Nemesis;
    public bool Auto;
    public int PartCount;
}

public sealed class PartsArmorStats {
    public int Def;
    public int Hp;
    /// <summary>
    /// Starts as an empty dictionary, so a new instance can be read or added to without a null
    /// check.
    /// </summary>
    public Dictionary<AttrKind, double> Resists = new Dictionary<AttrKind, double>();
}

}
