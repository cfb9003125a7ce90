/*
 * Builds extra parts procedurally for a part assembly, and derives gameplay numbers from the
 * parts. The extra parts are wall vines and bushes, gap-filling joint plates, support posts,
 * corner posts, stone bands, opening frames, wall holes, half-timber beams, foundation slabs, roof
 * eaves and window braces. The numbers are a bill of materials, weapon, armor and building stats,
 * flammability, and colors. Every Compute* method reads the input list without changing it and
 * returns a fresh list or dictionary, so the methods keep no state between calls and can run in
 * any order. They share the axis-index helpers, ObbHalf for world-aligned half sizes, IsTilted to
 * skip off-grid parts, and WallThinAxis to find a panel's thickness direction. The stat methods
 * skip "mount" parts, scale PartVolume by a unit constant, and sum material stats from Materials.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using double3 = Unity.Mathematics.double3;

namespace FenleZo.Build
{
    /// <summary>Blockland식 파츠 빌드 + 부품 합성 스탯.
    /// 파츠 조립물의 절차 생성(지붕·열린구간·벽구멍·접합판 등)과 파츠→
    /// 무기/갑옷/건물 스탯.</summary>
    public static class Parts
    {
        // ── 와이어·부품 상수 ──
        public const int PARTS_BOM_PER_UNIT = 6;
        /// <summary>
        /// Multiplier on PartVolume in StatVolumeUnits and BuildingDurabilityOfParts, so a 1×1×1
        /// box counts as 10 units there.
        /// </summary>
        public const int PARTS_STAT_UNIT = 10;
        /// <summary>
        /// The reciprocal of 0.1995 cubed, about 126. A part whose shape-scaled volume is 0.1995³
        /// therefore contributes one unit of material stats to weapon and armor. The literal is a
        /// float, so it carries float rounding once widened to double.
        /// </summary>
        public static readonly double PARTS_GEAR_STAT_UNIT =
            1 / Math.Pow(0.1995f, 3.0);
        /// <summary>
        /// Weapons whose summed weight reaches this value or more are flagged TwoHand in
        /// WeaponStatsOfParts.
        /// </summary>
        public const int TWO_HAND_KG = 3;

        // ── 파츠 절차 생성 상수 ──
        public const double BEVEL_R = 0.11;
        public const double STEP_H = 0.24;
        /// <summary>
        /// Part kinds that ComputeWallHoles cuts a rectangular hole for in any wall panel they sit
        /// in.
        /// </summary>
        private static readonly HashSet<string> OPENING_KINDS
            = new HashSet<string> { "window", "door" };
        /// <summary>
        /// Kinds treated as wall panels by the flora, wall-hole, stone-trim, half-timber and
        /// foundation generators.
        /// </summary>
        private static readonly HashSet<string> WALL_HOLD
            = new HashSet<string> { "box", "brickwall", "plank", "stoneplate", "bevelbox", "dirtblock" };
        public static readonly HashSet<string> TG_NATURAL
            = new HashSet<string> { "plank", "timber", "stone_plate", "plaster", "cement", "dirt", "brick" };

        // ── 소재 색 팔레트 ──
        public static readonly int[] WOOD_BLOND = { 0xe6d7b0, 0xdccda4, 0xeee0bc, 0xd8caa0, WOOD_BLOND_MID, 0xd2c69a };
        /// <summary>
        /// As a const, this value is already fixed when the static WOOD_BLOND array above is
        /// initialized, so the array's fifth entry is this color rather than zero.
        /// </summary>
        public const int WOOD_BLOND_MID = 0xe2d4ac;
        public const int WOOD_BLOND_DK = 0xcdbf90;
        public static readonly int[] ROOF_TILES = { 0xb06a4a, 0xa85f43, 0xa96448, 0xb37050 };
        public const int ROOF_TAN = 0xb99a6a;
        public const int ROOF_MOSS = 0x8f8a5a;
        public const int ROOF_RIDGE = 0x8e4a33;
        public static readonly int[] ROOF_SLATE = { 0x9aa0a4, 0x8f959a, 0xa4a9ac, 0x878d92 };
        public const int ROOF_SLATE_TAN = 0xa8a48e;
        public const int ROOF_SLATE_RIDGE = 0x7d8388;
        public static readonly HashSet<string> ROOF_SLATE_MATS
            = new HashSet<string> { "stone_plate", "cement", "iron_plate", "brick" };
        public static readonly int[] VINE_STEM = { 0x8a6a45, 0x7a5c3a };
        public static readonly int[] VINE_LEAF = { 0x9fbf6a, 0x8fb35c, 0xb2cc7d, 0x7da34e };
        public static readonly int[] VINE_FLOWER = { 0xe98f9f, 0xe27b8e, 0xf0a6b2, 0xd96a80 };

        /// <summary>파츠 종류 6(+확장 5) — PART_KINDS.</summary>
        public static readonly PartKindDef[] PART_KINDS = {
            new PartKindDef { Kind = PartKind.Box,      Name = "박스",  Icon = "▣" },
            new PartKindDef { Kind = PartKind.Bevelbox, Name = "모깎이", Icon = "◆" },
            new PartKindDef { Kind = PartKind.Cylinder, Name = "원기둥", Icon = "⛶" },
            new PartKindDef { Kind = PartKind.Wedge,    Name = "쐐기",  Icon = "◣" },
            new PartKindDef { Kind = PartKind.Arch,     Name = "아치",  Icon = "∩" },
            new PartKindDef { Kind = PartKind.Sphere,   Name = "구",    Icon = "⬤" },
            new PartKindDef { Kind = PartKind.Cone,     Name = "원뿔",  Icon = "𐌇" },
            new PartKindDef { Kind = PartKind.Stairs,   Name = "계단",  Icon = "𝌆" },
            new PartKindDef { Kind = PartKind.Roof,     Name = "지붕",  Icon = "⌂" },
            new PartKindDef { Kind = PartKind.Window,   Name = "창문",  Icon = "◫" },
            new PartKindDef { Kind = PartKind.Door,     Name = "문",    Icon = "▯" },
        };

        /// <summary>파츠 종류별 부피 배율 — SHAPE_VOL.</summary>
        private static readonly Dictionary<string, double> SHAPE_VOL = new Dictionary<string, double> {
            ["box"] = 1.0, ["bevelbox"] = 0.95, ["cylinder"] = Math.PI / 4, ["sphere"] = Math.PI / 6,
            ["cone"] = Math.PI / 12, ["wedge"] = 0.5, ["arch"] = 0.62, ["stairs"] = 0.5, ["nail"] = 0.18,
            ["motor"] = 0.55, ["engine"] = 0.50, ["wiretube"] = 0.10,
            ["stoneplate"] = 0.72, ["plank"] = 0.90, ["brickwall"] = 0.90, ["dirtblock"] = 1.0,
            ["roof"] = 0.5, ["window"] = 0.4, ["door"] = 0.55, ["woodpost"] = 0.78,
            ["woodbeam"] = 0.9, ["vine"] = 0.02, ["bush"] = 0.10,
        };

        /// <summary>견적(BOM)에서 철판으로 계산하는 소재.</summary>
        private static readonly HashSet<string> BILL_AS_IRON
            = new HashSet<string> { "motor", "engine", "propeller", "wheel", "generator" };

        // ── 축 인덱스 접근 도우미 (0=x, 1=y, 2=z) ──
        private static double Ax(double3 v, int i)
        {
            // Index 1 reads y, index 0 reads x, and any other index, 2 included, falls through to
            // z.
            switch (i) { case 1: return v.y; case 0: return v.x; }
            return v.z;
        }
        private static void SetAx(ref double3 v, int i, double val)
        {
            // Any index other than 0 or 1 writes z, matching Ax's fallback.
            if (i == 0) v.x = val; else if (i == 1) v.y = val; else v.z = val;
        }
        private static void AddAx(ref double3 v, int i, double val)
        {
            // Same axis mapping as SetAx, but adds to the component instead of replacing it.
            if (i == 0) v.x += val; else if (i == 1) v.y += val; else v.z += val;
        }

        /// <summary>THREE.Euler(order "XYZ") 회전을 벡터에 적용.</summary>
        private static double3 ApplyEulerXYZ(double3 v, double3 r)
        {
            // Builds the rotation matrix Rx·Ry·Rz from the three angles, which is how three.js
            // composes Euler order XYZ. Example: r=(0,0,π/2) and v=(1,0,0) give cb=1, cc=0, sc=1,
            // so the result is (0,1,0).
            double ca = Math.Cos(r.x), sa = Math.Sin(r.x);
            double cb = Math.Cos(r.y), sb = Math.Sin(r.y);
            double cc = Math.Cos(r.z), sc = Math.Sin(r.z);
            double m00 = cb * cc, m01 = -cb * sc, m02 = sb;
            double m10 = ca * sc + sa * cc * sb, m11 = ca * cc - sa * sc * sb, m12 = -sa * cb;
            double m20 = sa * sc - ca * cc * sb, m21 = sa * cc + ca * sc * sb, m22 = ca * cb;
            return new double3(
                m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z,
                m20 * v.x + m21 * v.y + m22 * v.z);
        }

        /// <summary>회전을 반영한 AABB 절반 크기 (obbHalf).</summary>
        public static double3 ObbHalf(Part p)
        {
            // Absolute scale is halved first, so mirrored parts with negative scale still yield
            // positive half sizes. BlueprintStats then folds in the rotation p.R.
            return BlueprintStats.RotatedHalfExtent(
                new double3(Math.Abs(p.S.x) / 2, Math.Abs(p.S.y) / 2, Math.Abs(p.S.z) / 2), p.R);
        }

        /// <summary>기울어진 부품(로컬축이 월드축에서 벗어남) — isTilted.</summary>
        public static bool IsTilted(Part p)
        {
            // Each Euler angle is tested on its own; any single off-grid angle makes the part
            // count as tilted.
            double3 rot = p.Rot;
            for (int a = 0; a < 3; a++)
            {
                double av = Ax(rot, a);
                // C# % keeps the sign of the dividend. Adding π/2 and taking % again folds
                // negatives into [0, π/2); e.g. −π/2 folds to 0 and −0.05 folds to π/2−0.05.
                double mm = ((av % (Math.PI / 2)) + Math.PI / 2) % (Math.PI / 2);
                // Angles within 0.09 rad (about 5°) of a multiple of 90° count as aligned.
                // Example: π/4 leaves residue π/4 and is tilted, while 0.05 is not.
                if (mm > 0.09 && mm < Math.PI / 2 - 0.09) return true;
            }
            return false;
        }

        /// <summary>벽판의 얇은 축 (wallThinAxis).</summary>
        private static int WallThinAxis(double3 s)
        {
            // Returns the axis of the smallest absolute size. Ties go to x, then y; e.g. (2, 3,
            // 0.2) gives 2 and (1, 1, 1) gives 0.
            double asx = Math.Abs(s.x), asy = Math.Abs(s.y), asz = Math.Abs(s.z);
            if (asx <= asy && asx <= asz) return 0;
            if (asy <= asz) return 1;
            return 2;
        }

        /// <summary>
        /// Unrotated full size with mirrored (negative) scales made positive.
        /// </summary>
        private static double3 AbsS(Part p)
        {
            return new double3(Math.Abs(p.S.x), Math.Abs(p.S.y), Math.Abs(p.S.z));
        }

        /// <summary>외곽 벽면 덩굴·덤불 (computeWallFlora). RNG는 위치 해시로 시드한 독립 HashRnd —
        /// 결정적: 같은 건물은 같은 넝쿨.</summary>
        public static List<Part> ComputeWallFlora(IReadOnlyList<Part> parts)
        {
            // Collects the generated vine and bush parts.
            var eaves = new List<Part>();
            var WALL_FLORA_MATS = new HashSet<string>
                { "plaster", "stone_plate", "brick" }; // 식물은 회벽·돌판·벽돌 벽에 자라난다
            // baseY becomes the lowest world bottom of any counted part, used as ground level for
            // where flora may grow.
            double baseY = double.PositiveInfinity;
            for (int i = 0; i < parts.Count; i++)
            {
                var bp = parts[i];
                if (bp.Mat == "mount" || bp.Kind == "wiretube") continue;
                baseY = Math.Min(baseY, bp.P.y - ObbHalf(bp).y);
            }
            // If every part is a mount or wiretube, baseY stays infinite and no flora is produced.
            if (double.IsInfinity(baseY) || double.IsNaN(baseY)) return eaves;
            for (int s = 0; s < parts.Count; s++)
            {
                var p = parts[s];
                // Only untilted panel kinds in one of the three flora materials get plants.
                if (!WALL_HOLD.Contains(p.Kind) || !WALL_FLORA_MATS.Contains(p.Mat) || IsTilted(p)) continue;
                double3 sz = AbsS(p);
                int thin = WallThinAxis(sz);
                // A thin y axis means a floor or ceiling slab, which gets no wall flora.
                if (thin == 1) continue;
                // other is the horizontal axis lying in the wall face: z for a wall thin in x, x
                // for a wall thin in z.
                int other = thin == 0 ? 2 : 0;
                // Walls must be at least 1.1 tall and 1.1 wide.
                if (sz.y < 1.1 || Ax(sz, other) < 1.1) continue;
                // Only walls whose bottom is within 0.35 of the global ground level grow plants,
                // so upper-storey walls stay bare.
                if (p.P.y - sz.y / 2 > baseY + 0.35) continue;
                // The seed comes only from rounded position and width, so an identical wall
                // placement always yields the same flora. All later draws are consumed in a fixed
                // order, and adding or removing a Next() call shifts every draw after it for that
                // wall.
                var fr = new HashRnd(
                    MathJs.Round(p.P.x * 3) * 17.3
                    + MathJs.Round(p.P.z * 3) * 7.7
                    + MathJs.Round(Ax(sz, other) * 5));
                // Pass 0 decorates the negative face and pass 1 the positive face along the thin
                // axis.
                for (int side = 0; side < 2; side++)
                {
                    int side1 = side == 0 ? -1 : 1;
                    // A 60% chance of a vine on this face; when it spawns it consumes four more
                    // draws before the bush roll.
                    if (fr.Next() < 0.6)
                    {
                        // The vine spans 45–80% of the wall width and 70–95% of its height.
                        double vw = Ax(sz, other) * (0.45 + fr.Next() * 0.35);
                        double vh = sz.y * (0.7 + fr.Next() * 0.25);
                        // The vine's bottom is aligned with the wall's bottom edge.
                        double3 pos = new double3(p.P.x, p.P.y - sz.y / 2 + vh / 2, p.P.z);
                        // The vine is pushed just past the face, 0.03 beyond half the wall
                        // thickness, so it does not z-fight the wall.
                        AddAx(ref pos, thin, side1 * (Ax(sz, thin) / 2 + 0.03));
                        // The vine slides sideways along the face by up to ±17.5% of the wall
                        // width.
                        double onFace = (fr.Next() - 0.5) * Ax(sz, other) * 0.35;
                        if (thin == 2) pos.x += onFace; else pos.z += onFace;
                        double3 rot = new double3();
                        // The yaw turns the thin vine plate to face outward. For a wall thin in z
                        // the −z face gets π and the +z face 0; for a wall thin in x the faces get
                        // −π/2 and +π/2.
                        double yawa = thin == 2 ? (side1 < 0 ? Math.PI : 0) : (side1 > 0 ? Math.PI / 2 : -Math.PI / 2);
                        rot.y = yawa;
                        eaves.Add(new Part
                        {
                            Kind = "vine", P = pos, S = new double3(vw, vh, 0.14), R = rot, Mat = p.Mat,
                        });
                    }
                    // A separate 55% chance of a bush at the foot of this face, independent of
                    // whether a vine spawned.
                    if (fr.Next() < 0.55)
                    {
                        double bw = 0.7 + fr.Next() * 0.7;
                        double bh = 0.4 + fr.Next() * 0.3;
                        double bd = 0.5 + fr.Next() * 0.3;
                        // The bush sits on global ground level and is sunk 0.05 into it.
                        double3 pos = new double3(p.P.x, baseY + bh / 2 - 0.05, p.P.z);
                        // The bush is pushed out from the face by a third of its depth, so it
                        // partly overlaps the wall.
                        AddAx(ref pos, thin, side1 * (Ax(sz, thin) / 2 + bd * 0.34));
                        double onFace = (fr.Next() - 0.5) * Ax(sz, other) * 0.6;
                        if (thin == 2) pos.x += onFace; else pos.z += onFace;
                        eaves.Add(new Part
                        {
                            Kind = "bush", P = pos, S = new double3(bw, bh, bd),
                            R = new double3(0, fr.Next() * Math.PI * 2, 0), Mat = p.Mat,
                        });
                    }
                }
            }
            return eaves;
        }

        /// <summary>이음새 자동판(접합판) (computeJoints).</summary>
        public static List<Part> ComputeJoints(IReadOnlyList<Part> parts)
        {
            // Positions and world-aligned half sizes are cached once, so the O(n²) pair loop does
            // not recompute ObbHalf.
            int n = parts.Count;
            Part[] ps = new Part[n];
            double3[] psp = new double3[n], psh = new double3[n];
            for (int i = 0; i < n; i++)
            {
                ps[i] = parts[i];
                psp[i] = parts[i].P;
                psh[i] = ObbHalf(parts[i]);
            }
            var outList = new List<Part>();
            // Each unordered pair is tested once (j > i). The joint plate takes part i's material
            // and color, so list order decides which part colors the plate.
            for (int i = 0; i < n; i++)
            {
                if (JointSkip(ps[i])) continue;
                for (int j = i + 1; j < n; j++)
                {
                    if (JointSkip(ps[j])) continue;
                    double3 a = psp[i], ah = psh[i], b = psp[j], bh = psh[j];
                    // A positive gap along one axis makes the overlap on that axis negative, which
                    // fails the 0.1 overlap test for any other axis, so each pair yields at most
                    // one plate.
                    for (int axis = 0; axis < 3; axis++)
                    {
                        int u = (axis + 1) % 3, v = (axis + 2) % 3;
                        double gapThin = Ax(b, axis) - Ax(a, axis);
                        // The gap is the distance between facing surfaces. Example: a at x=0 and b
                        // at x=1.3, both with half 0.5, give gap 0.3.
                        double gap = Math.Abs(gapThin) - (Ax(ah, axis) + Ax(bh, axis));
                        // Touching or overlapping parts (gap ≤ 0.02) and parts farther than 0.45
                        // apart get no plate.
                        if (gap <= 0.02 || gap > 0.45) continue;
                        double loU = Math.Max(Ax(a, u) - Ax(ah, u), Ax(b, u) - Ax(bh, u));
                        double hiU = Math.Min(Ax(a, u) + Ax(ah, u), Ax(b, u) + Ax(bh, u));
                        double loV = Math.Max(Ax(a, v) - Ax(ah, v), Ax(b, v) - Ax(bh, v));
                        double hiV = Math.Min(Ax(a, v) + Ax(ah, v), Ax(b, v) + Ax(bh, v));
                        double ou = hiU - loU, ov = hiV - loV;
                        // The two parts' facing areas must share at least 0.1 on both remaining
                        // axes.
                        if (ou < 0.1 || ov < 0.1) continue;
                        // dir points from a toward b, so the plate is placed on the side of a that
                        // faces b.
                        double dir = gapThin >= 0 ? 1 : -1;
                        double3 scale = new double3(), pos = new double3();
                        // The plate is 0.04 thicker than the gap, so it sinks 0.02 into each part.
                        SetAx(ref scale, axis, gap + 0.04);
                        // Continuing the example, pos.x = 0 + (0.5 + 0.15) = 0.65 and thickness
                        // 0.34, so the plate spans 0.48 to 0.82.
                        SetAx(ref pos, axis, Ax(a, axis) + dir * (Ax(ah, axis) + gap / 2));
                        // The plate covers 98% of the shared area on each cross axis, centered on
                        // it.
                        SetAx(ref scale, u, ou * 0.98);
                        SetAx(ref pos, u, (loU + hiU) / 2);
                        SetAx(ref scale, v, ov * 0.98);
                        SetAx(ref pos, v, (loV + hiV) / 2);
                        outList.Add(new Part
                        {
                            Kind = "box", P = pos, S = scale, R = double3.zero, Mat = ps[i].Mat,
                            Col = ps[i].Col,
                        });
                    }
                }
            }
            return outList;
        }

        /// <summary>접합판 대상에서 빼는 부품 (jointSkip).</summary>
        private static bool JointSkip(Part p)
        {
            // Mounts, wire tubes and tilted parts never get joint plates, as either part of a
            // pair.
            return p.Mat == "mount" || p.Kind == "wiretube" || IsTilted(p);
        }

        /// <summary>자유 받침기둥 (computeSupports).</summary>
        public static List<Part> ComputeSupports(IReadOnlyList<Part> parts)
        {
            // Kinds that can receive free-standing support posts beneath them.
            var SUPPORT_KINDS_F = new HashSet<string>
                { "box", "plank", "stoneplate", "bevelbox", "cylinder", "stairs" };
            int n = parts.Count;
            Part[] ps = new Part[n];
            double3[] psp = new double3[n], psh = new double3[n], phh = new double3[n];
            for (int i = 0; i < n; i++)
            {
                var p = parts[i]; ps[i] = p;
                psp[i] = p.P;
                // phh is the unrotated half size used for local corners; psh is the rotated,
                // world-aligned half size used for the overlap tests.
                phh[i] = new double3(Math.Abs(p.S.x) / 2, Math.Abs(p.S.y) / 2, Math.Abs(p.S.z) / 2);
                psh[i] = ObbHalf(p); // 회전 반영 AABB 절반
            }
            var outList = new List<Part>();
            // Holds the four bottom corners of the current part and is reused on every iteration.
            var cost = new double3[4];
            // WPOST caps the post width; WN is how many post widths the posts are inset from the
            // edges.
            double WPOST = 0.26, WN = 1.1;
            for (int s = 0; s < n; s++)
            {
                var p = ps[s];
                if (!SUPPORT_KINDS_F.Contains(p.Kind) || p.Mat == "mount" || IsTilted(p)) continue;
                double hw = phh[s].x, hhh = phh[s].y, hd = phh[s].z;
                // The part's local footprint must be at least 0.6 on both x and z.
                if (hw * 2 < 0.6 || hd * 2 < 0.6) continue;
                // The post width is 0.26 or 78% of the smaller half width, whichever is less, so
                // posts fit under narrow parts.
                double wpost = Math.Min(WPOST, Math.Min(hw * 0.78, hd * 0.78));
                double inset = wpost * WN;
                double3 rot = p.Rot;
                // Each corner is built in local space at the bottom face, rotated by the part's
                // Euler angles, then moved to its world center.
                cost[0] = ApplyEulerXYZ(new double3(-(hw - inset), -hhh, -(hd - inset)), rot) + psp[s];
                cost[1] = ApplyEulerXYZ(new double3(+(hw - inset), -hhh, -(hd - inset)), rot) + psp[s];
                cost[2] = ApplyEulerXYZ(new double3(-(hw - inset), -hhh, +(hd - inset)), rot) + psp[s];
                cost[3] = ApplyEulerXYZ(new double3(+(hw - inset), -hhh, +(hd - inset)), rot) + psp[s];
                // baseY is the lowest of the four world-space corners, i.e. the part's underside.
                double baseY = Math.Min(cost[0].y, Math.Min(cost[1].y, Math.Min(cost[2].y, cost[3].y)));
                // 아래에 밑면을 받치는 부품이 있으면 받침 불필요
                bool anyGround = false;
                // Looks for any other part that already holds this one up; finding one skips the
                // part entirely.
                for (int t = 0; t < n; t++)
                {
                    if (t == s) continue;
                    var o = ps[t];
                    // Mounts, wire tubes and nails never count as support.
                    if (o.Mat == "mount" || o.Kind == "wiretube" || o.Kind == "nail") continue;
                    double3 oh = psp[t], own = psh[t];
                    if (oh.y >= psp[s].y) continue; // 중심이 이 부품보다 높은 부품은 받침이 아님
                    // The world-aligned footprints must overlap by more than 0.06 on both x and z.
                    double ovx = Math.Min(psp[s].x + psh[s].x, oh.x + own.x) - Math.Max(psp[s].x - psh[s].x, oh.x - own.x);
                    double ovz = Math.Min(psp[s].z + psh[s].z, oh.z + own.z) - Math.Max(psp[s].z - psh[s].z, oh.z - own.z);
                    // The other part's top must reach at least 0.35 below the underside. The top
                    // is not capped, so any lower-centered part that overlaps and rises to that
                    // level counts.
                    if (ovx > 0.06 && ovz > 0.06 && oh.y + own.y >= baseY - 0.35) { anyGround = true; break; }
                }
                if (anyGround) continue;
                // 가로·세로 모두 1보다 크면 네 모퉁이에 기둥 4개, 아니면 밑면 중심에 기둥 1개
                bool longX = hw * 2 > 1 && hd * 2 > 1;
                // Wood materials get woodpost parts; every other material gets plain boxes in the
                // part's own material and color.
                string kind0 = p.Mat == "plank" || p.Mat == "timber" ? "woodpost" : "box";
                int postCt = longX ? 4 : 1;
                for (int pi = 0; pi < postCt; pi++)
                {
                    // For the single post, x and z come from the diagonal corners 0 and 3, and y
                    // from the average of all four corners.
                    double3 bp = longX ? cost[pi] : new double3(
                        (cost[0].x + cost[3].x) / 2, (cost[0].y + cost[1].y + cost[2].y + cost[3].y) / 4,
                        (cost[0].z + cost[3].z) / 2);
                    // Posts run from y = 0 up to the corner height, so y = 0 is taken as the
                    // ground. Example: a corner at y = 1.9 gives a post 1.9 long centered at 0.95.
                    double len = bp.y;
                    // Corners at 0.3 or less above y = 0 (or below it) get no post.
                    if (len <= 0.3) continue;
                    outList.Add(new Part
                    {
                        Kind = kind0,
                        P = new double3(bp.x, len / 2, bp.z),
                        S = new double3(wpost, len, wpost),
                        R = double3.zero, Mat = p.Mat, Col = p.Col,
                    });
                }
            }
            return outList;
        }

        /// <summary>구조 평면 모서리 기둥 (computeCornerPosts). 나무 벽이면 woodbeam,
        /// 회벽(plaster) 모서리는 돌판, 그 밖은 box.</summary>
        public static List<Part> ComputeCornerPosts(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            var posts = new List<Part>();
            var pc = new List<double3>();
            var ph = new List<double3>();
            // Structural kinds eligible as the two walls meeting at a corner.
            var STRUCT_PER_F = new HashSet<string>
                { "box", "brickwall", "plank", "stoneplate", "bevelbox" };
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (!STRUCT_PER_F.Contains(p.Kind) || p.Mat == "mount" || IsTilted(p)) continue;
                posts.Add(p);
                pc.Add(p.P);
                ph.Add(ObbHalf(p));
            }
            // Keys of corner positions that already have a post, so each corner gets a post only
            // once even when more than two walls meet there.
            var seen = new HashSet<string>();
            int cnt = posts.Count;
            for (int i = 0; i < cnt; i++)
            {
                for (int j = i + 1; j < cnt; j++)
                {
                    var A = posts[i]; var B = posts[j];
                    double3 pA = pc[i], hA = ph[i], pB = pc[j], hB = ph[j];
                    // Each wall must be at least 0.8 tall.
                    if (hA.y < 0.4 || hB.y < 0.4) continue; // 너무 얇은 판은 기둥 후보 아님
                    // Each wall's longer horizontal side must be at least 0.9.
                    if (Math.Max(hA.x, hA.z) * 2 < 0.9 || Math.Max(hB.x, hB.z) * 2 < 0.9) continue;
                    double ox = Math.Min(pA.x + hA.x, pB.x + hB.x) - Math.Max(pA.x - hA.x, pB.x - hB.x);
                    double oz = Math.Min(pA.z + hA.z, pB.z + hB.z) - Math.Max(pA.z - hA.z, pB.z - hB.z);
                    // Footprints must overlap by 0.03 to 0.7 on both x and z: a small corner-sized
                    // intersection. A larger overlap means the parts are stacked or merged rather
                    // than meeting at a corner.
                    if (ox < 0.03 || oz < 0.03 || ox > 0.7 || oz > 0.7) continue;
                    double yLo = Math.Max(pA.y - hA.y, pB.y - hB.y);
                    double yHi = Math.Min(pA.y + hA.y, pB.y + hB.y);
                    // The shared vertical span must be at least 0.3.
                    if (yHi - yLo < 0.3) continue;
                    // cx and cz are the center of the footprint intersection, where the post is
                    // placed.
                    double cx = (Math.Max(pA.x - hA.x, pB.x - hB.x) + Math.Min(pA.x + hA.x, pB.x + hB.x)) / 2;
                    double cz = (Math.Max(pA.z - hA.z, pB.z - hB.z) + Math.Min(pA.z + hA.z, pB.z + hB.z)) / 2;
                    // The corner position is rounded to a 0.1 grid for the key; e.g. cx=1.04 and
                    // cz=−2.96 give "10,-30".
                    int cx10 = MathJs.RoundI(cx * 10), cz10 = MathJs.RoundI(cz * 10);
                    string key = cx10 + "," + cz10;
                    if (seen.Contains(key)) continue;
                    seen.Add(key);
                    // The post is the larger overlap plus 0.1 wide, at most 0.26.
                    double wood = Math.Min(0.26, Math.Max(ox, oz) + 0.1);
                    // Only A's material (the earlier wall in the list) decides whether a wood beam
                    // is used, while plaster on either wall triggers a stone post.
                    bool AisPlank = A.Mat == "plank" || A.Mat == "timber";
                    bool onStone = A.Mat == "plaster" || B.Mat == "plaster";
                    double3 pos = new double3(cx, (yLo + yHi) / 2, cz);
                    // Stone posts are at least 0.32 wide and 4% taller than the shared span. Box
                    // and beam posts are 3% taller; boxes copy A's material and color.
                    var post = !AisPlank
                        ? (onStone
                            ? new Part
                            {
                                Kind = "stoneplate", P = pos, S = new double3(Math.Max(0.32, wood), (yHi - yLo) * 1.04, Math.Max(0.32, wood)), R = double3.zero,
                                Mat = "stone_plate",
                            }
                            : new Part
                            {
                                Kind = "box", P = pos, S = new double3(wood, (yHi - yLo) * 1.03, wood), R = double3.zero,
                                Mat = A.Mat, Col = A.Col,
                            })
                        : new Part { Kind = "woodbeam", P = pos, S = new double3(wood, (yHi - yLo) * 1.03, wood), R = double3.zero, Mat = A.Mat };
                    outList.Add(post);
                }
            }
            return outList;
        }

        /// <summary>회벽(plaster) 벽의 돌판 띠 (computeStoneTrim).</summary>
        public static List<Part> ComputeStoneTrim(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Only untilted plaster wall panels get a stone band.
                if (p.Mat != "plaster" || !WALL_HOLD.Contains(p.Kind) || IsTilted(p)) continue;
                double3 sz = AbsS(p);
                int thin = WallThinAxis(sz);
                int u = (thin + 1) % 3, v = (thin + 2) % 3;
                // wide ends up as the vertical face axis when y lies in the face; a wall thin in y
                // is a slab and is skipped.
                int wide = u == 1 ? u : v == 1 ? v : -1; // 세로(y) 축이 벽면에 있는 경우만
                if (wide < 0) continue;
                // longAx is the horizontal axis lying in the wall face.
                int longAx = wide == u ? v : u;
                // The wall must be at least 1.5 tall and 1.1 long.
                if (Ax(sz, wide) < 1.5 || Ax(sz, longAx) < 1.1) continue;
                double3 pos = new double3(p.P.x, p.P.y, p.P.z);
                // The band is centered 14% of the wall height above the wall center; e.g. a 3-tall
                // wall gets it 0.42 above center.
                pos.y = p.P.y + Ax(sz, wide) * 0.14;
                double3 scale = double3.zero;
                // The band is 2% longer than the wall and 0.15 tall.
                SetAx(ref scale, longAx, Ax(sz, longAx) * 1.02);
                scale.y = 0.15;
                // The band is 0.07 thicker than the wall, so it stands 0.035 proud of each face.
                SetAx(ref scale, thin, Ax(sz, thin) + 0.07);
                outList.Add(new Part
                {
                    Kind = "stoneplate", P = pos, S = scale, R = double3.zero, Mat = "stone_plate",
                });
            }
            return outList;
        }

        /// <summary>열린 구간 — 벽 안에 박힌 부품을 두르는 문틀 (computeOpenings).</summary>
        public static List<Part> ComputeOpenings(IReadOnlyList<Part> parts)
        {
            // holders holds every untilted part with its center, world half size and raw volume.
            // It serves both as the wall list and as the list of embedded candidates.
            var holders = new List<Part>();
            var hc = new List<double3>();
            var hh = new List<double3>();
            var volsO = new List<double>();
            var SURRO_HOLD = new HashSet<string>
                { "box", "brickwall", "plank", "stoneplate", "bevelbox" };
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (IsTilted(p)) continue;
                // The volume is the unrotated scale product, without the shape factor PartVolume
                // applies.
                holders.Add(p); hc.Add(p.P); hh.Add(ObbHalf(p)); volsO.Add(Math.Abs(p.S.x * p.S.y * p.S.z));
            }
            var outList = new List<Part>();
            int m = holders.Count;
            for (int i = 0; i < m; i++)
            {
                var P = holders[i];
                double3 pc = hc[i], ph = hh[i];
                double pVol = volsO[i];
                // Only wall-like kinds made of a real material act as the surrounding wall.
                if (!SURRO_HOLD.Contains(P.Kind) || P.Mat == "mount") continue;
                double th = Math.Min(ph.x, Math.Min(ph.y, ph.z));
                // axF is the wall's thinnest world axis, with ties going to x then y; uF and vF
                // span its face.
                int axF = ph.x == th ? 0 : ph.y == th ? 1 : 2;
                int uF = (axF + 1) % 3, vF = (axF + 2) % 3;
                // Both face sides must be at least 0.7.
                if (Ax(ph, uF) * 2 < 0.7 || Ax(ph, vF) * 2 < 0.7) continue;
                for (int j = 0; j < m; j++)
                {
                    if (j == i) continue;
                    var C = holders[j];
                    double3 cc = hc[j], cHCo = hh[j];
                    double cVolC = volsO[j];
                    // Mounts, wire tubes and windows never get frames from this pass.
                    if (C.Mat == "mount" || C.Kind == "wiretube" || C.Kind == "window") continue;
                    // A candidate above 60% of the wall's raw volume is treated as another wall,
                    // not as something set into it.
                    if (cVolC > pVol * 0.6) continue; // 벽에 비해 큰 부품은 박힌 부품이 아님
                    // innerU and innerV require the candidate's extent to lie inside the wall's
                    // face on both face axes, with 0.05 tolerance.
                    bool innerU = Ax(cc, uF) - Ax(cHCo, uF) > Ax(pc, uF) - Ax(ph, uF) - 0.05
                        && Ax(cc, uF) + Ax(cHCo, uF) < Ax(pc, uF) + Ax(ph, uF) + 0.05;
                    bool innerV = Ax(cc, vF) - Ax(cHCo, vF) > Ax(pc, vF) - Ax(ph, vF) - 0.05
                        && Ax(cc, vF) + Ax(cHCo, vF) < Ax(pc, vF) + Ax(ph, vF) + 0.05;
                    // The candidate must be at least 60% as thick as the wall and centered inside
                    // the wall's thickness.
                    bool wall = Ax(cHCo, axF) >= Ax(ph, axF) * 0.6
                        && Math.Abs(Ax(cc, axF) - Ax(pc, axF)) < Ax(ph, axF);
                    // Every wall is checked against every other part with no deduplication, so a
                    // part inside two walls gets a frame from each.
                    if (!innerU || !innerV || !wall) continue;
                    // The frame bar is at most 0.10 thick, and at most half of the candidate's
                    // half size on each face axis.
                    double frTh = Math.Min(0.10, Math.Min(Ax(cHCo, uF) * 0.5, Ax(cHCo, vF) * 0.5));
                    // The frame depth is the wall thickness plus 0.06, so it protrudes 0.03 from
                    // each face.
                    double span = Ax(ph, axF) * 2 + 0.06;
                    // Plaster walls get stone-plate frames; other walls get box frames in their
                    // own material.
                    string frMat = P.Mat == "plaster" ? "stone_plate" : P.Mat;
                    string frKind = P.Mat == "plaster" ? "stoneplate" : "box";
                    // su and sv are the candidate's full size plus one bar on each end, so the
                    // bars overlap at the corners.
                    double su = (Ax(cHCo, uF) + frTh) * 2, sv = (Ax(cHCo, vF) + frTh) * 2;
                    // Two bars lie beyond the candidate's v edges and two beyond its u edges.
                    // Example: half sizes u 0.5 and v 1.0 with frTh 0.1 give su 1.2 and sv 2.2,
                    // with bars centered at v ±1.05 and u ±0.55.
                    OpeningFrame(outList, frKind, frMat, P, pc, cc, axF, uF, vF, span, 0, Ax(cHCo, vF) + frTh / 2, su, frTh);
                    OpeningFrame(outList, frKind, frMat, P, pc, cc, axF, uF, vF, span, 0, -(Ax(cHCo, vF) + frTh / 2), su, frTh);
                    OpeningFrame(outList, frKind, frMat, P, pc, cc, axF, uF, vF, span, Ax(cHCo, uF) + frTh / 2, 0, frTh, sv);
                    OpeningFrame(outList, frKind, frMat, P, pc, cc, axF, uF, vF, span, -(Ax(cHCo, uF) + frTh / 2), 0, frTh, sv);
                }
            }
            return outList;
        }

        /// <summary>문틀 한 변 (openingFrame).</summary>
        private static void OpeningFrame(List<Part> outList, string fmKind, string fmMat, Part Ap, double3 Ac,
            double3 Bc, int th, int u, int v, double frameTh, double offU, double offV, double su, double sv)
        {
            // Along th, the bar takes the passed depth and sits at the wall center Ac. Along u and
            // v it is centered on the framed part Bc plus the given offset.
            double3 scale = double3.zero, pos = double3.zero;
            SetAx(ref scale, th, frameTh);
            SetAx(ref pos, th, Ax(Ac, th));
            SetAx(ref scale, u, su);
            SetAx(ref pos, u, Ax(Bc, u) + offU);
            SetAx(ref scale, v, sv);
            SetAx(ref pos, v, Ax(Bc, v) + offV);
            // Bars on plaster walls get no explicit color, so PartColor falls back to the material
            // color.
            outList.Add(new Part
            {
                Kind = fmKind, P = pos, S = scale, R = double3.zero, Mat = fmMat,
                Col = Ap.Mat == "plaster" ? null : Ap.Col,
            });
        }

        /// <summary>창·문 자리의 벽면 사각 구멍(U/V 범위) (computeWallHoles).</summary>
        public static Dictionary<Part, List<WallHole>> ComputeWallHoles(IReadOnlyList<Part> parts)
        {
            // Maps each wall panel to its holes. U and V are center offsets from the wall center,
            // and Hu and Hv are half sizes, along the wall's face axes (thin+1)%3 and (thin+2)%3.
            var holesByPart = new Dictionary<Part, List<WallHole>>();
            var OPEN_PARTS = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (OPENING_KINDS.Contains(p.Kind) && p.Mat != "mount" && !IsTilted(p)) OPEN_PARTS.Add(p);
            }
            // Without any doors or windows, no wall is scanned.
            if (OPEN_PARTS.Count == 0) return holesByPart;
            for (int i = 0; i < parts.Count; i++)
            {
                var wp = parts[i];
                // Every untilted, non-mount wall-panel kind may receive holes.
                if (!WALL_HOLD.Contains(wp.Kind) || wp.Mat == "mount" || IsTilted(wp)) continue;
                double3 wsz = AbsS(wp);
                int tA = WallThinAxis(wsz);
                int uA = (tA + 1) % 3, vA = (tA + 2) % 3;
                // The wall must be at least 0.7 on both face axes and at most 1.3 thick.
                if (Ax(wsz, uA) < 0.7 || Ax(wsz, vA) < 0.7 || Ax(wsz, tA) > 1.3) continue;
                // The list is created only when the first hole is found, so walls without holes
                // never appear in the result.
                List<WallHole> list = null;
                double3 wc = wp.P;
                for (int j = 0; j < OPEN_PARTS.Count; j++)
                {
                    var op = OPEN_PARTS[j];
                    // osz is a half size from ObbHalf while wsz is a full size, which is why the
                    // wall values below are halved.
                    double3 osz = ObbHalf(op), oc = op.P;
                    // The opening must face the same way as the wall.
                    if (WallThinAxis(osz) != tA) continue;
                    // Along the thickness axis, the opening's center must lie within half the wall
                    // thickness plus the opening's half thickness plus 0.06.
                    if (Math.Abs(Ax(oc, tA) - Ax(wc, tA)) > Ax(wsz, tA) / 2 + Ax(osz, tA) + 0.06) continue;
                    double du = Ax(oc, uA) - Ax(wc, uA), dv = Ax(oc, vA) - Ax(wc, vA);
                    // The whole opening must fit inside the wall face with a 0.04 margin; an
                    // opening crossing the wall edge gets no hole.
                    if (Math.Abs(du) + Ax(osz, uA) > Ax(wsz, uA) / 2 - 0.04
                        || Math.Abs(dv) + Ax(osz, vA) > Ax(wsz, vA) / 2 - 0.04) continue;
                    // The hole is centered on the opening and is 72% of the opening's size, so the
                    // opening part still overlaps the wall rim.
                    double h = 0.72, hu = du, hv = dv;
                    double hhu = Ax(osz, uA) * h, hhv = Ax(osz, vA) * h;
                    if (op.Kind == "door")
                    {
                        // For doors, the hole's vertical face axis is stretched down to 0.05 above
                        // the wall bottom. Example: a 3-tall wall with a door at du = −0.5 and
                        // half 1.0 gives top 0.22, bottom −1.45, so hu = −0.615 and hhu = 0.835.
                        if (uA == 1) // 문은 벽 아래끝까지 열린다
                        {
                            double top = du + hhu, bot = -Ax(wsz, uA) / 2 + 0.05;
                            hu = (top + bot) / 2; hhu = (top - bot) / 2;
                        }
                        else if (vA == 1)
                        {
                            double top = dv + hhv, bot = -Ax(wsz, vA) / 2 + 0.05;
                            hv = (top + bot) / 2; hhv = (top - bot) / 2;
                        }
                    }
                    // Holes with a half size below 0.06 on either axis are dropped.
                    if (hhu < 0.06 || hhv < 0.06) continue;
                    (list ?? (list = new List<WallHole>())).Add(new WallHole { U = hu, V = hv, Hu = hhu, Hv = hhv });
                }
                if (list != null && list.Count > 0) holesByPart[wp] = list;
            }
            return holesByPart;
        }

        /// <summary>반목조(half-timber) 벽 외피 — 회벽(plaster) 벽 양면에 테두리 보·샛기둥·가새 (computeHalfTimber).</summary>
        public static List<Part> ComputeHalfTimber(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p0 = parts[i];
                // Only untilted plaster wall panels get half-timber beams.
                if (p0.Mat != "plaster" || !WALL_HOLD.Contains(p0.Kind) || IsTilted(p0)) continue;
                double3 sz = AbsS(p0);
                int thin = WallThinAxis(sz);
                int u = (thin + 1) % 3, v = (thin + 2) % 3;
                // Both face sides must be at least 0.6.
                if (Ax(sz, u) < 0.6 || Ax(sz, v) < 0.6) continue;
                if (thin == 1) continue;
                // Every branch yields 1, so the vertical beam axis is always y, which the thin ==
                // 1 skip above guarantees lies in the face.
                int longAx = u == 1 ? 1 : v == 1 ? 1 : 1;
                // wideAx is the horizontal axis lying in the face: z for a wall thin in x, x for a
                // wall thin in z.
                int wideAx = u == 1 ? v : v == 1 ? u : u;
                double lenLong = Ax(sz, longAx), lenWide = Ax(sz, wideAx);
                double3 pc = p0.P;
                for (int side = 0; side < 2; side++)
                {
                    int s1 = side == 0 ? -1 : 1;
                    // fc is an absolute coordinate just outside the face, 0.035 past half the
                    // thickness, on the side given by s1.
                    double fc = Ax(pc, thin) + s1 * (Ax(sz, thin) / 2 + 0.034999999999999996);
                    // Top and bottom rails run the full width, 0.05 in from the edges; the next
                    // two calls add the end posts at the left and right edges.
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, 0, lenLong / 2 - 0.05, lenWide, 0.1);
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, 0, -lenLong / 2 + 0.05, lenWide, 0.1);
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, -lenWide / 2 + 0.05, 0, 0.10, lenLong);
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, lenWide / 2 - 0.05, 0, 0.10, lenLong);
                    // nStud is the width divided by 0.95, rounded, at least 1, giving nStud − 1
                    // evenly spaced inner studs. Example: width 3 gives nStud 3 and studs at −0.5
                    // and +0.5 from the center.
                    int nStud = (int)Math.Max(1, MathJs.Round(lenWide / 0.95));
                    for (int k = 1; k < nStud; k++)
                        HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.10, -lenWide / 2 + lenWide / nStud * k, 0, 0.082, lenLong - 0.16000000000000003);
                    // Each brace is 62% of the wall's smaller face side long.
                    double bz = Math.Min(lenWide, lenLong) * 0.62;
                    // Two braces start 16% in from each end and are tilted 0.7 rad in opposite
                    // directions. The sign is swapped on the other face, so both faces show the
                    // same pattern seen from outside.
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, -lenWide / 2 + lenWide * 0.16, -lenLong / 2 + bz * 0.36, 0.08000000000000002, bz, s1 > 0 ? 0.7 : -0.7);
                    HalfTimberBeam(outList, pc, thin, wideAx, longAx, fc, 0.1, lenWide / 2 - lenWide * 0.16, -lenLong / 2 + bz * 0.36, 0.08000000000000002, bz, s1 > 0 ? -0.7 : 0.7);
                }
            }
            return outList;
        }

        /// <summary>반목조 보 한 가닥 (halfTimberBeam).</summary>
        private static void HalfTimberBeam(List<Part> outList, double3 Ap, int th, int horiz, int vert,
            double thOff, double bt, double cH, double cV, double sH, double sV, double ang = 0)
        {
            // Along th the beam sits at the absolute coordinate thOff. Along horiz and vert it is
            // offset from the wall center Ap.
            double3 pos = new double3(0f, 0f, 0f), scale = new double3(0f, 0f, 0f), rot = new double3(0f, 0f, 0f);
            SetAx(ref pos, th, thOff);
            SetAx(ref pos, horiz, Ax(Ap, horiz) + cH);
            SetAx(ref pos, vert, Ax(Ap, vert) + cV);
            SetAx(ref scale, th, bt);
            SetAx(ref scale, horiz, sH);
            SetAx(ref scale, vert, sV);
            // Beams rotate only about the wall's thickness axis, so the braces stay flat on the
            // face.
            if (ang != 0) SetAx(ref rot, th, ang);
            outList.Add(new Part { Kind = "woodbeam", P = pos, S = scale, R = rot, Mat = "timber" });
        }

        /// <summary>바닥 기초 연장 (computeFoundation).</summary>
        public static List<Part> ComputeFoundation(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            // baseY becomes the lowest world bottom of any counted part, taken as ground level.
            double baseY = double.PositiveInfinity;
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (p.Mat == "mount" || p.Kind == "wiretube") continue;
                baseY = Math.Min(baseY, p.P.y - ObbHalf(p).y);
            }
            // If every part is a mount or wiretube, baseY stays infinite and no foundation is
            // made.
            if (double.IsInfinity(baseY) || double.IsNaN(baseY)) return outList;
            var seen = new HashSet<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (!WALL_HOLD.Contains(p.Kind) || p.Mat == "mount" || IsTilted(p)) continue;
                double3 h = ObbHalf(p);
                if (h.y < 0.5) continue; // 벽·기둥 높이 부품만
                if (p.P.y - h.y > baseY + 0.22) continue; // 바닥 근처에 닿은 부품만
                // The key rounds center x/z and footprint half sizes to sixths, so walls stacked
                // at the same place share one slab.
                string key = MathJs.RoundI(p.P.x * 6) + "," + MathJs.RoundI(p.P.z * 6) + ","
                    + MathJs.RoundI(h.x * 6) + "," + MathJs.RoundI(h.z * 6);
                if (seen.Contains(key)) continue;
                seen.Add(key);
                // The slab spans baseY to baseY + 0.26 and reaches 0.08 past the wall footprint on
                // every side.
                outList.Add(new Part
                {
                    Kind = "box", P = new double3(p.P.x, baseY + 0.13, p.P.z),
                    S = new double3(h.x * 2 + 0.16, 0.26, h.z * 2 + 0.16), R = double3.zero, Mat = "stone_plate",
                });
            }
            return outList;
        }

        /// <summary>지붕 처마 장식 (computeRoofEaves).</summary>
        public static List<Part> ComputeRoofEaves(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Every non-mount roof part gets eaves, whether tilted or not.
                if (p.Kind != "roof" || p.Mat == "mount") continue;
                double3 abs = AbsS(p);
                // A 0.1-thick timber plate raised 0.04, overhanging the roof's unrotated size by
                // 0.09 per side, and turned by the roof's own rotation.
                outList.Add(new Part
                {
                    Kind = "woodbeam", P = new double3(p.P.x, p.P.y + 0.04000000000000001, p.P.z),
                    S = new double3(abs.x + 0.18, 0.1, abs.z + 0.18),
                    R = p.Rot, Mat = "timber",
                });
            }
            return outList;
        }

        /// <summary>창 아래 받침 쐐기 (computeWindowBraces).</summary>
        public static List<Part> ComputeWindowBraces(IReadOnlyList<Part> parts)
        {
            var outList = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Each untilted window gets two wedge braces under its sill.
                if (p.Kind != "window" || p.Mat == "mount" || IsTilted(p)) continue;
                double3 h = ObbHalf(p), pC = p.P;
                int thin = WallThinAxis(h);
                int u = (thin + 1) % 3, v = (thin + 2) % 3;
                // wide is the horizontal axis lying in the window face: v when u is vertical,
                // otherwise u.
                int wide = u == 1 ? v : u;
                // Each brace is at most 0.15 wide, 0.34 tall, and at least 0.14 deep.
                double ww = Math.Min(0.15, Ax(h, wide) * 0.42);
                double hh = Math.Min(0.34, h.y * 0.5);
                double dd = Math.Max(0.14, Ax(h, thin) * 1.5);
                for (int side = 0; side < 2; side++)
                {
                    int signSide = side == 0 ? -1 : 1;
                    double3 pos = new double3(pC.x, pC.y, pC.z);
                    // The braces sit at ±66% of the window's half width.
                    SetAx(ref pos, wide, Ax(pC, wide) + signSide * Ax(h, wide) * 0.66);
                    // The brace's center lies below the window bottom by 35% of its height, so
                    // most of the wedge hangs beneath the sill.
                    pos.y = pC.y - h.y - hh * 0.35;
                    // The braces are shifted toward the positive side of the thickness axis only.
                    SetAx(ref pos, thin, Ax(pC, thin) + Ax(h, thin) * 0.5);
                    double3 scale = new double3(0.1, 0.1, 0.1);
                    SetAx(ref scale, wide, ww);
                    scale.y = hh;
                    SetAx(ref scale, thin, dd);
                    outList.Add(new Part
                    {
                        Kind = "wedge", P = pos, S = scale, R = double3.zero, Mat = "plank",
                    });
                }
            }
            return outList;
        }

        // ── 파츠 합성 ──
        /// <summary>모터 회전각 θ(time). 일정회전: time×speed×2π ·
        /// 왕복(yoyo): swingDeg 진폭의 사인 스윙.</summary>
        public static double PartMotorAngle(PartMotor m, double time)
        {
            // Swing mode returns an angle in radians oscillating ±SwingDeg with period 1/Speed
            // seconds.
            if (m.Yoyo)
                return m.SwingDeg * Math.PI / 180 * Math.Sin(time * m.Speed * Math.PI * 2);
            // Continuous mode grows without bound; e.g. Speed 0.5 at time 1 gives π.
            return time * m.Speed * Math.PI * 2;
        }

        /// <summary>단일 파츠 부피(무게·BOM 기준) — partVolume. scale×형태 배율.</summary>
        public static double PartVolume(Part pt)
        {
            // Wire tubes count as a fixed 0.3 whatever their scale.
            if (pt.Kind == "wiretube") return 0.3;
            // Null or unlisted kinds use factor 1. Example: a 1×2×1 cylinder gives π/4·2 ≈ 1.571.
            double k; return (pt.Kind != null && SHAPE_VOL.TryGetValue(pt.Kind, out k) ? k : 1.0)
                * Math.Abs(pt.S.x * pt.S.y * pt.S.z);
        }

        /// <summary>건축 비용 산정 BOM — 재료별 필요량(파츠 단위). "mount"(스냅마커) 제외.</summary>
        public static Dictionary<string, int> BomOfParts(IReadOnlyList<Part> parts)
        {
            var perMat = new Dictionary<string, double>();
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                // Motors, engines, propellers, wheels and generators are billed as iron plate, and
                // lamp blocks as flint.
                string bm = BILL_AS_IRON.Contains(pt.Mat) ? "iron_plate" : pt.Mat == "lamp_block" ? "flint" : pt.Mat;
                // A missing key leaves old at 0, so the first part of a material starts its sum.
                double old; perMat.TryGetValue(bm, out old);
                perMat[bm] = (old) + PartVolume(pt);
            }
            var out_ = new Dictionary<string, int>();
            foreach (var kv in perMat)
                out_[kv.Key] = (int)Math.Max(1, Math.Ceiling(kv.Value * PARTS_BOM_PER_UNIT));
            return out_;
        }

        /// <summary>파츠 색 해석(지정색 또는 재료색) — partColor.</summary>
        public static int PartColor(Part pt)
        {
            // An explicit color wins; otherwise the material's Top color is used; otherwise a
            // fixed fallback color.
            if (pt.Col.HasValue) return pt.Col.Value;
            if (pt.Mat != null && Materials.MatByKey.TryGetValue(pt.Mat, out MatDef d)) return d.Top;
            return 0xb98a52;
        }

        /// <summary>구조물 전체 스탯 체적 — statVolumeUnits.</summary>
        public static double StatVolumeUnits(IReadOnlyList<Part> parts)
        {
            // A null list counts as 0.
            if (parts == null) return 0;
            double vol = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                vol += PartVolume(pt) * PARTS_STAT_UNIT;
            }
            return vol;
        }

        /// <summary>파츠 조립물 → 무기 스탯 (weaponStatsOfParts).</summary>
        public static PartsWeaponStats WeaponStatsOfParts(IReadOnlyList<Part> parts,
            WeaponLineKind line = WeaponLineKind.Sword)
        {
            // An unknown weapon line falls back to a base range of 1.5.
            double coreRange = WeaponLineDefs.TryFind(line, out var lineDef) ? lineDef.Range : 1.5;
            double atk = 0, dur = 0, aSpd = 0, weight = 0;
            int cnt = 0;
            double hp = 0, def = 0, crit = 0, critDmg = 0, lifesteal = 0, moveSpd = 0;
            double multishot = 0, pierce = 0, bounce = 0;
            double execHp = 0;
            bool undying = false, nemesis = false;
            double plankPower = 0; // 널빤지·흙 부품의 공격력 합 — 활에서 추가 공격력
            bool power = false, feeder = false; // 모터/엔진 + 피더 → 활 자동 발사
            int impur = 0;
            var attrPowers = new Dictionary<AttrKind, double>();
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;

            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                // Each part's stats are weighted by its shape-scaled volume in gear units.
                double vol = PartVolume(pt) * PARTS_GEAR_STAT_UNIT;
                var mst = Materials.MatStatOf(pt.Mat);
                atk += mst.Atk * vol;
                // Optional material stats that are absent count as 0.
                dur += mst.Dur * vol; aSpd += (mst.AtkSpd ?? 0f) * vol;
                weight += Materials.MatWeight(pt.Mat) * vol; cnt += 1;
                hp += (mst.Hp ?? 0f) * vol; def += (mst.Def ?? 0f) * vol; crit += (mst.Crit ?? 0f) * vol;
                critDmg += (mst.CritDmg ?? 0f) * vol; lifesteal += (mst.Lifesteal ?? 0f) * vol;
                moveSpd += (mst.MoveSpd ?? 0f) * vol; multishot += (mst.Multishot ?? 0f) * vol;
                pierce += (mst.Pierce ?? 0f) * vol; bounce += (mst.Bounce ?? 0f) * vol;
                // Execute threshold takes the highest single material value; it is not summed.
                if (mst.ExecHp.HasValue) execHp = Math.Max(execHp, mst.ExecHp.Value);
                if (mst.Undying) undying = true; if (mst.Nemesis) nemesis = true;
                // Plank and dirt attack is also tracked separately, on top of the normal attack
                // sum, for the bow bonus.
                if (pt.Mat == "plank" || pt.Mat == "dirt") plankPower += (mst.Atk) * vol;
                else if (pt.Mat == "motor" || pt.Mat == "engine") power = true;
                else if (pt.Mat == "feeder") feeder = true;
                // Attribute power is gathered only from impure materials.
                if (mst.Impurity)
                {
                    impur++;
                    if (mst.Attr.HasValue) { attrPowers.TryGetValue(mst.Attr.Value, out double cur); attrPowers[mst.Attr.Value] = cur + (mst.AttrPow ?? 0f) * vol; }
                }
                // The bounding box uses unrotated half sizes, so rotation does not change range.
                var pHalf = new double3(Math.Abs(pt.S.x) / 2, Math.Abs(pt.S.y) / 2, Math.Abs(pt.S.z) / 2);
                minX = Math.Min(minX, pt.P.x - pHalf.x); maxX = Math.Max(maxX, pt.P.x + pHalf.x);
                minY = Math.Min(minY, pt.P.y - pHalf.y); maxY = Math.Max(maxY, pt.P.y + pHalf.y);
                minZ = Math.Min(minZ, pt.P.z - pHalf.z); maxZ = Math.Max(maxZ, pt.P.z + pHalf.z);
            }

            // 활: 널빤지 공격력 보너스, 동력+피더면 자동 발사
            bool auto = false;
            if (line == WeaponLineKind.Bow)
            {
                // The bow bonuses apply only to the Bow line. Auto-fire needs both a motor or
                // engine part and a feeder part.
                if (plankPower > 0) atk += plankPower * BlueprintStats.BOW_SYNERGY;
                if (power && feeder) { auto = true; aSpd += BlueprintStats.AUTO_XBOW_ATKSPD; }
            }

            // impRate is the share of counted parts with impurity; it is 0 when no parts were
            // counted.
            double impRate = cnt != 0 ? (double)impur / cnt : 0;
            // Full impurity cuts durability by 70%. The result is at least 1.
            int dMax = (int)Math.Max(1, MathJs.Round(dur * (1 - impRate * 0.7) * BlueprintStats.WEAPON_DUR_SCALE));
            // With no counted parts the bounds stay infinite, so span is set to 0 instead.
            double span = cnt != 0 ? Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)) : 0;
            // Range grows 0.4 per unit the longest side exceeds 1, rounded to 2 decimals. Example:
            // base 1.5 and span 3 give 2.3.
            double range = Math.Round(coreRange + Math.Max(0, span - 1) * 0.4, 2, MidpointRounding.AwayFromZero);
            AttrKind? attr = null; double attrPow = 0;
            // The attribute with the greatest summed power wins. attr stays null if no power
            // exceeds 0.
            foreach (var kv in attrPowers) if (kv.Value > attrPow) { attrPow = kv.Value; attr = kv.Key; }
            // Heavier weapons hit harder: attack is scaled by 1 + weight × the material weight
            // bonus.
            double atkOut = atk * BlueprintStats.WEAPON_ATK_SCALE * (1 + weight * Materials.WEIGHT_ATK_BONUS);
            return new PartsWeaponStats
            {
                Atk = MathJs.Round(atkOut * 10) / 10,
                DurMax = dMax,
                Range = range,
                Weight = MathJs.Round(weight * 10) / 10,
                AtkSpd = MathJs.Round(aSpd * 100) / 100,
                Attr = attr,
                AttrPow = attrPow,
                TwoHand = weight >= TWO_HAND_KG,
                Hp = MathJs.Round(hp), Def = MathJs.Round(def),
                Crit = MathJs.Round(crit * 100) / 100, CritDmg = MathJs.Round(critDmg * 100) / 100,
                Lifesteal = MathJs.Round(lifesteal * 100) / 100, MoveSpd = MathJs.Round(moveSpd * 100) / 100,
                Multishot = MathJs.Round(multishot), Pierce = MathJs.Round(pierce), Bounce = MathJs.Round(bounce),
                ExecHp = execHp, Undying = undying, Nemesis = nemesis,
                Auto = auto,
                PartCount = cnt,
            };
        }

        /// <summary>파츠 조립물 → 갑옷 스탯 (armorStatsOfParts). 부피 기반, Def 최소 1.</summary>
        public static PartsArmorStats ArmorStatsOfParts(IReadOnlyList<Part> parts)
        {
            double def = 0, hp = 0;
            var res = new Dictionary<AttrKind, double>();
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                double vol = PartVolume(pt) * PARTS_GEAR_STAT_UNIT;
                var mst = Materials.MatStatOf(pt.Mat);
                // Defense also gains 3% of each material's durability, weighted by volume.
                def += ((mst.Def ?? 0f) + mst.Dur * 0.03) * vol;
                hp += (mst.Hp ?? 0f) * vol;
                if (mst.Attr.HasValue && mst.AttrPow.HasValue && mst.AttrPow.Value != 0)
                {
                    res.TryGetValue(mst.Attr.Value, out double cur);
                    // Each attribute resist is capped at 0.7 after every addition, so the total
                    // never exceeds 0.7.
                    res[mst.Attr.Value] = Math.Min(0.7, cur + mst.AttrPow.Value * 0.04 * vol);
                }
            }
            return new PartsArmorStats
            {
                Def = (int)Math.Max(1, MathJs.Round(def)),
                Hp = (int)MathJs.Round(hp),
                Resists = res,
            };
        }

        /// <summary>파츠 조립물 → 건물 내구도 (buildingDurabilityOfParts).
        /// 시멘트·흙과 철이 함께 있으면 철근 보강(내구도 2배).</summary>
        public static PartsBuildingDurability BuildingDurabilityOfParts(IReadOnlyList<Part> parts)
        {
            int impur = 0, cnt = 0; double vol = 0;
            bool hasCement = false, hasIron = false;
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                var mst = Materials.MatStatOf(pt.Mat);
                cnt++; vol += PartVolume(pt) * PARTS_STAT_UNIT; if (mst.Impurity) impur++;
                // Dirt counts as cement for the rebar check.
                if (pt.Mat == "cement" || pt.Mat == "dirt") hasCement = true;
                if (Materials.IronKeys.Contains(pt.Mat)) hasIron = true;
            }
            // Durability is 1 plus half the stat volume, reduced by up to 70% for impurity.
            // Example: 10 units with no impurity give 6, or 12 when reinforced.
            double a = (1 + vol * 0.5) * (1 - (cnt != 0 ? (double)impur / cnt : 0) * 0.7);
            bool reinforced = hasCement && hasIron;
            if (reinforced) a *= 2;
            return new PartsBuildingDurability { Hp = (int)Math.Max(1, MathJs.Round(a)), Reinforced = reinforced };
        }

        /// <summary>구조물 평균 가연성 (buildingFlammabilityOfParts) —
        /// (가연성×부피) 합/부피. 비었으면 0.</summary>
        public static float BuildingFlammabilityOfParts(IReadOnlyList<Part> parts)
        {
            // A null or empty list, or one holding only mounts (zero volume below), gives 0.
            if (parts == null || parts.Count == 0) return 0;
            double vol = 0, flam = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var pt = parts[i];
                if (pt.Mat == "mount") continue;
                double pv = PartVolume(pt);
                vol += pv; flam += (pv) * Materials.MatFlammability(pt.Mat);
            }
            return vol > 0 ? (float)(flam / vol) : 0;
        }

        /// <summary>발광(emissive) 부품 — partIsGlow.</summary>
        public static bool IsGlowPart(Part pt)
        {
            return pt.Mat == "lamp_block";
        }

        /// <summary>유리 부품 — partIsGlass.</summary>
        public static bool IsGlassPart(Part pt)
        {
            return pt.Mat == "glass";
        }

        /// <summary>흔들림 진폭 — wobbleAmt. 가장 짧은 변에 비례, 0.012 상한.</summary>
        public static double WobbleAmt(double w, double h, double d)
        {
            // Wobble is 4.5% of the shortest side, reaching the 0.012 cap at a side of about
            // 0.267.
            return Math.Min(0.012, Math.Min(w, Math.Min(h, d)) * 0.045);
        }

        /// <summary>소재별 면 색 팔레트 — matFacePalette. null이면 단색.</summary>
        public static int[] MatFacePalette(string mat)
        {
            switch (mat)
            {
                // Wood returns the shared static WOOD_BLOND array; every other case builds a new
                // array on each call.
                case "plank": case "timber": return WOOD_BLOND;
                case "stone_plate": return new int[]{ 0xefe6b6, 0xe6d99e, 0xdccd8c, 0xeae0aa, 0xf1e9bc };
                case "plaster": return new int[]{ 0xe8d7ba, 0xe2d0b2, 0xeeddc2, 0xdfccaa };
                case "cement": return new int[]{ 0xbcb9b3, 0xb1aea8, 0xc4c1bb };
                case "dirt": return new int[]{ 0x8f6f49, 0xa38a63, 0x82653f };
                case "brick": return new int[]{ 0xc08468, 0xb87a5e, 0xcc9174, 0xb27055 };
                default: return null;
            }
        }

        /// <summary>sRGB 디코딩 — srgbToLinear.</summary>
        private static double SRGBToLinear(double c)
        {
            // The standard sRGB decode: the constants are 1/12.92, 1/1.055 and 0.055/1.055 with
            // gamma 2.4.
            return c < 0.04045 ? c * 0.0773993808 : Math.Pow(c * 0.9478672986 + 0.0521327014, 2.4);
        }

        /// <summary>sRGB 인코딩 — linearToSRGB.</summary>
        private static double LinearToSRGB(double c)
        {
            // The standard sRGB encode, with 0.41666 close to 1/2.4.
            return c < 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 0.41666) - 0.055;
        }

        /// <summary>헥스→선형 색 — hexToLinear.</summary>
        public static double3 HexToLinear(int hex)
        {
            // Unpacks 0xRRGGBB into channels in 0–1 before decoding.
            double r = ((hex >> 16) & 255) / 255.0, g = ((hex >> 8) & 255) / 255.0, b = (hex & 255) / 255.0;
            return new double3(SRGBToLinear(r), SRGBToLinear(g), SRGBToLinear(b));
        }

        /// <summary>선형 색→헥스 — linearToHex.</summary>
        public static int LinearToHex(double3 c)
        {
            // Each channel is clamped to 0–255 before rounding, so out-of-range linear values
            // saturate.
            int r = MathJs.RoundI(Math.Clamp(LinearToSRGB(c.x) * 255, 0, 255));
            int g = MathJs.RoundI(Math.Clamp(LinearToSRGB(c.y) * 255, 0, 255));
            int b = MathJs.RoundI(Math.Clamp(LinearToSRGB(c.z) * 255, 0, 255));
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>색 흔들기 — jitterHex. 선형 공간에서 밝기를 amt만큼 무작위로 바꾼다.</summary>
        public static int JitterHex(int hex, HashRnd rnd, double amt = 0.12)
        {
            double3 c = HexToLinear(hex);
            // Red and blue share one factor in [1−amt, 1+amt]. Green gets its own factor with half
            // that range, so each call draws twice. With amt 0.12, red and blue scale by 0.88–1.12
            // and green by 0.94–1.06.
            double k = 1 + (rnd.Next() - 0.5) * 2 * amt;
            c.x = Math.Min(1, Math.Max(0, c.x * k));
            c.y = Math.Min(1, Math.Max(0, c.y * (1 + (rnd.Next() - 0.5) * amt)));
            c.z = Math.Min(1, Math.Max(0, c.z * k));
            return LinearToHex(c);
        }

        /// <summary>무기 장착점 — 첫 "mount" 부품의 위치. 없으면 null.</summary>
        public static double3? PartsWeaponMount(IReadOnlyList<Part> parts)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                // Returns the position of the first mount in list order; later mounts are ignored.
                if (parts[i].Mat == "mount") return parts[i].P;
            }
            return null;
        }
    }
}
