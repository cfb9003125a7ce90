/*
 * Computes weapon, armor and building stats, material bills, build work, mass, propulsion and
 * dwelling capacity from a Blueprint. Each public entry point first handles null. It then sends
 * blueprints with a non-empty parts list to the Parts calculators. Any other blueprint takes a
 * voxel path, which sums per-material stats and weights each voxel by the cube of the voxel scale.
 * PropulsionOf stores its result per blueprint in a weak table, so later calls on the same
 * instance return the first value. DwellingOfParts paints parts onto a coarse grid and counts the
 * enclosed empty cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenleZo.Core;
using Unity.Mathematics;

namespace FenleZo.Build
{
    /// <summary>JS 식 반올림을 쓰는 얇은 래퍼.</summary>
    internal static class JsMath
    {
        /// <summary>
        /// Every rounding in the voxel paths goes through this, except the weapon range, which uses
        /// System.Math.Round away from zero.
        /// </summary>
        public static float Round(float x) => FenleZo.Core.MathJs.Round(x);
    }

    /// <summary>
    /// WeaponStatsOf 반환 형상.
    /// </summary>
    public sealed class WeaponStats
    {
        /// <summary>
        /// Filled in two ways. The parts path casts the Parts results straight into these fields,
        /// so int fields truncate there (Hp 12.9 becomes 12). The voxel path rounds before casting.
        /// </summary>
        public WeaponLineKind Line; public float Atk; public int DurMax; public float Range; public int Hp;
        public int Def; public float Crit; public float AtkSpd; public float Weight; public float CritDmg;
        public float Lifesteal; public float MoveSpd; public int Multishot; public int Pierce; public int Bounce;
        public float ExecHp; public bool Undying; public bool Nemesis;
        public AttrKind? Attr; public float AttrPow; public int Voxels; public bool Auto;
    }

    /// <summary>ArmorStatsOf 반환 형상.</summary>
    public sealed class ArmorStats
    {
        public int Def; public int Hp;
        /// <summary>
        /// Each instance gets its own dictionary. The voxel armor path caps every value at 0.7,
        /// while the parts path copies the values as given.
        /// </summary>
        public Dictionary<AttrKind, float> Resists = new Dictionary<AttrKind, float>();
        public int Voxels;
    }

    /// <summary>
    /// 블루프린트 스탯 계산 — 무기·방어구·건축물. 순수 연산.
    /// Parts/복셀 이중 경로.
    /// </summary>
    public static class BlueprintStats
    {
        // 사거리: 기준 길이를 넘는 길이분에만 길이당 보너스를 준다.
        internal const float RANGE_PER_LEN = 0.1f;
        /// <summary>
        /// The range bonus is max(0, length - 5) × 0.1, so a weapon 8 units long gains 0.3 on top
        /// of its base range.
        /// </summary>
        internal const float RANGE_REF_LEN = 5f;
        /// <summary>
        /// Scales the summed voxel attack before the weight bonus and the one-decimal rounding are
        /// applied.
        /// </summary>
        public const float WEAPON_ATK_SCALE = 3.6f;
        public const float WEAPON_DUR_SCALE = 2f; // 기본 내구도 = round(durability × 이 값)
        internal const float BOW_SYNERGY = 2.2f;           // 활틀 복셀(나무·흙) 재료 공격력의 보너스
        // 모터+사이클러(feeder)+활틀이면 '자동 재장전' 판정, 공속 보너스.
        internal const float AUTO_XBOW_ATKSPD = 0.55f;

        /// <summary>재료 하나당 블록 수.</summary>
        public const int BLOCKS_PER_MATERIAL = 4;

        /// <summary>
        /// 모터·엔진은 BOM에서 '철판'으로 표기한다.
        /// </summary>
        internal static readonly HashSet<string> BillAsIron = new HashSet<string> { "motor", "engine" };

        /// <summary>PropulsionOf 결과 캐시 — 블루프린트가 회수되면 함께 회수된다.</summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Blueprint, object> propCache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Blueprint, object>();

        /// <summary>weaponStatsOf.</summary>
        public static WeaponStats WeaponStatsOf(Blueprint bp)
        {
            // A null blueprint is run through the voxel path as a fresh Blueprint, so callers get
            // a stats object rather than null.
            if (bp == null) return LegacyVoxelWeaponStats(new Blueprint()); // falsy bp
            if (!BlueprintExt.IsPartsBlueprint(bp)) return LegacyVoxelWeaponStats(bp);
            // A missing weapon line falls back to the enum's default value.
            var line = bp.WeaponLine.GetValueOrDefault();
            var s = new WeaponStats { Line = line };
            {
                // Parts path: the stats are copied with narrowing casts, and Voxels reports the
                // part count.
                var st = Parts.WeaponStatsOfParts(bp.Parts, line);
                s.Atk = (float)st.Atk; s.DurMax = st.DurMax; s.Range = (float)st.Range; s.Hp = (int)st.Hp;
                s.Def = (int)st.Def; s.Crit = (float)st.Crit; s.AtkSpd = (float)st.AtkSpd; s.Weight = (float)st.Weight;
                s.CritDmg = (float)st.CritDmg; s.Lifesteal = (float)st.Lifesteal; s.MoveSpd = (float)st.MoveSpd;
                s.Multishot = (int)st.Multishot; s.Pierce = (int)st.Pierce; s.Bounce = (int)st.Bounce;
                s.ExecHp = (float)st.ExecHp; s.Undying = st.Undying; s.Nemesis = st.Nemesis;
                s.Attr = st.Attr; s.AttrPow = (float)st.AttrPow; s.Voxels = st.PartCount; s.Auto = st.Auto;
                return s;
            }
        }

        /// <summary>weaponStatsOf 복셀 경로.</summary>
        static WeaponStats LegacyVoxelWeaponStats(Blueprint bp)
        {
            var line = bp.WeaponLine.GetValueOrDefault();
            float voxelsBase = 1.5f; // 무기선 스펙의 사거리, 없으면 1.5
            // The line's spec range replaces the 1.5 default only when the spec lookup succeeds.
            if (WeaponLineDefs.TryFind(line, out var spec)) voxelsBase = spec.Range;
            // A null or non-positive Vscale counts as 1. With scale 2, cv is 8, so each voxel
            // contributes eight times its material stats.
            float vs = bp.Vscale > 0 ? bp.Vscale.Value : 1, cv = vs * vs * vs;
            {
                float atk = 0, dur = 0, hp = 0, def = 0, crit = 0, spd = 0, weight = 0;
                // 확장 스탯(치명·흡혈·이속·다중 사격·관통·튕김·처형)
                float cdm = 0, lif = 0, ms = 0, mul = 0, pier = 0, bnc = 0, exh = 0;
                bool undying = false, nemesis = false;
                var attrAcc = new Dictionary<AttrKind, float>(); int impurities = 0;
                foreach (var v in bp.Voxels)
                {
                    // Assumes every voxel material has a stat entry; the null-forgiving operator
                    // suppresses the check.
                    var st = Materials.MatStatOf(v.Mat)!;
                    atk += st.Atk * cv; dur += st.Dur * cv; hp += (st.Hp ?? 0) * cv; def += (st.Def ?? 0) * cv;
                    crit += (st.Crit ?? 0) * cv; spd += (st.AtkSpd ?? 0) * cv;
                    cdm += (st.CritDmg ?? 0) * cv; lif += (st.Lifesteal ?? 0) * cv; ms += (st.MoveSpd ?? 0) * cv;
                    mul += (st.Multishot ?? 0) * cv; pier += (st.Pierce ?? 0) * cv; bnc += (st.Bounce ?? 0) * cv;
                    // The execute threshold takes the largest single value instead of a sum.
                    if (st.ExecHp.HasValue) exh = Unity.Mathematics.math.max(exh, st.ExecHp.Value); // 처형 역치는 최대값
                    if (st.Undying) undying = true; if (st.Nemesis) nemesis = true;
                    weight += Materials.MatWeight(v.Mat) * cv;
                    // 불순물 재료만 속성 강도를 누적한다.
                    if (st.Impurity)
                    {
                        // Impurity materials are counted whether or not they carry an attribute,
                        // because the count also lowers durability further down.
                        impurities++;
                        if (st.Attr != null)
                        {
                            attrAcc.TryGetValue(st.Attr.Value, out var acI);
                            attrAcc[st.Attr.Value] = acI + (st.AttrPow ?? 0) * cv;
                        }
                    }
                }
                // 활: 나무·흙 재료 공격력 × 2.2 보너스, 동력+급탄기면 자동 재장전
                bool autoReload = false;
                bool archerChassis = line == WeaponLineKind.Bow;
                if (archerChassis)
                {
                    float chassisBase = 0; bool drive = false, loader = false;
                    foreach (var v in bp.Voxels)
                    {
                        // Plank and dirt attack has already been added in the first loop, so the
                        // synergy is extra. One plank with Atk 1 at scale 1 gives 1 + 2.2 = 3.2
                        // before scaling.
                        if (v.Mat == "plank" || v.Mat == "dirt") chassisBase += Materials.MatStatOf(v.Mat)!.Atk * cv;
                        else if (v.Mat == "motor" || v.Mat == "engine") drive = true;
                        else if (v.Mat == "feeder") loader = true;
                    }
                    if (chassisBase > 0) atk += chassisBase * BOW_SYNERGY;
                    // Auto reload needs both a motor or engine voxel and a feeder voxel somewhere
                    // in the blueprint. Their positions do not matter.
                    if (drive && loader) { autoReload = true; spd += AUTO_XBOW_ATKSPD; }
                }
                // Clamped to at least 1 so the impurity ratio never divides by zero. An empty
                // blueprint therefore reports Voxels = 1.
                int n = bp.Voxels.Count > 0 ? bp.Voxels.Count : 1;
                float impurity = (float)impurities / n;
                // 내구도는 불순물 비율만큼 약해진다.
                int durMax = (int)Unity.Mathematics.math.max(1, JsMath.Round(dur * (1 - impurity * 0.7f) * BlueprintStats.WEAPON_DUR_SCALE));
                // With no voxels these bounds stay infinite, but the length check below then
                // forces the length to 0.
                float bx0 = float.PositiveInfinity, bx1 = float.NegativeInfinity, by0 = float.PositiveInfinity,
                      by1 = float.NegativeInfinity, bz0 = float.PositiveInfinity, bz1 = float.NegativeInfinity;
                foreach (var v in bp.Voxels)
                {
                    if (v.X < bx0) bx0 = v.X; if (v.X > bx1) bx1 = v.X;
                    if (v.Y < by0) by0 = v.Y; if (v.Y > by1) by1 = v.Y;
                    if (v.Z < bz0) bz0 = v.Z; if (v.Z > bz1) bz1 = v.Z;
                }
                // Length is the longest axis extent in cells, inclusive, times the scale. Voxels
                // at x from 0 to 7 span 8 cells, which gives length 8 at scale 1.
                float vs0 = bp.Vscale > 0 ? bp.Vscale.Value : 1, length = bp.Voxels.Count > 0
                    ? Unity.Mathematics.math.max(bx1 - bx0 + 1, Unity.Mathematics.math.max(by1 - by0 + 1, bz1 - bz0 + 1)) * vs0 : 0;
                // Rounded to two decimals. A bow-less base of 1.5 with length 8 gives 1.8.
                float range = (float)System.Math.Round(voxelsBase + Unity.Mathematics.math.max(0, length - RANGE_REF_LEN) * RANGE_PER_LEN, 2, System.MidpointRounding.AwayFromZero);
                // 가장 많이 누적된 속성이 무기 속성이 된다.
                AttrKind? molAttr = null; float molPow = 0;
                // The strict comparison keeps the first key seen on ties, in dictionary
                // enumeration order. If no accumulated power is positive, the attribute stays
                // null. molPow is returned unrounded.
                foreach (var kv in attrAcc) if (kv.Value > molPow) { molPow = kv.Value; molAttr = kv.Key; }
                // Total weight scales attack through Materials.WEIGHT_ATK_BONUS, so heavier
                // weapons hit harder.
                float atkOut = atk * WEAPON_ATK_SCALE * (1 + weight * Materials.WEIGHT_ATK_BONUS);
                return new WeaponStats
                {
                    Line = line,
                    Atk = JsMath.Round(atkOut * 10) / 10,
                    DurMax = durMax,
                    Range = range,
                    Hp = (int)JsMath.Round(hp), Def = (int)JsMath.Round(def), Crit = JsMath.Round(crit * 100) / 100, AtkSpd = JsMath.Round(spd * 100) / 100,
                    Weight = JsMath.Round(weight * 10) / 10,
                    CritDmg = JsMath.Round(cdm * 100) / 100, Lifesteal = JsMath.Round(lif * 100) / 100, MoveSpd = JsMath.Round(ms * 100) / 100,
                    Multishot = (int)JsMath.Round(mul), Pierce = (int)JsMath.Round(pier), Bounce = (int)JsMath.Round(bnc),
                    ExecHp = exh, Undying = undying, Nemesis = nemesis,
                    Attr = molAttr,
                    AttrPow = molPow,
                    Voxels = n,
                    Auto = autoReload,
                };
            }
        }

        /// <summary>armorStatsOf.</summary>
        public static ArmorStats ArmorStatsOf(Blueprint bp)
        {
            // A null blueprint gets Def 1, which matches the minimum the voxel path enforces.
            if (bp == null) return new ArmorStats { Def = 1, Hp = 0, Voxels = 0 };
            if (BlueprintExt.IsPartsBlueprint(bp))
            {
                var st = Parts.ArmorStatsOfParts(bp.Parts);
                var rd = new Dictionary<AttrKind, float>();
                // The parts resist values are converted to float one by one into a new dictionary.
                foreach (var kv in st.Resists) rd[kv.Key] = (float)kv.Value;
                // For parts blueprints, Voxels carries the part count.
                return new ArmorStats { Def = st.Def, Hp = st.Hp, Resists = rd, Voxels = bp.Parts.Count };
            }
            return LegacyVoxelArmorStats(bp);
        }

        /// <summary>armorStatsOf 복셀 경로.</summary>
        static ArmorStats LegacyVoxelArmorStats(Blueprint bp)
        {
            // 방어 점수 = 재료 방어 합(부피 보정). 저항 = 저항 재료의 강도 합(70% 상한).
            float vs = bp.Vscale > 0 ? bp.Vscale.Value : 1, cvx = vs * vs * vs;
            // Each voxel adds its Def plus 3% of its durability, cubed-scale weighted. Def 2 with
            // Dur 10 adds 2.3 per voxel at scale 1.
            float def = 0, hp = 0;
            var resists = new Dictionary<AttrKind, float>();
            foreach (var v in bp.Voxels)
            {
                var s = Materials.MatStatOf(v.Mat)!;
                def += ((s.Def ?? 0) + s.Dur * 0.03f) * cvx;
                hp += (float)(s.Hp ?? 0) * cvx;
                // Any material with both an attribute and a power adds resistance, not only
                // impurity materials as in the weapon path.
                if (s.Attr != null && s.AttrPow != null)
                {
                    resists.TryGetValue(s.Attr.Value, out var prevR);
                    // Each voxel adds 0.04 per power unit, and the cap of 0.7 is applied after
                    // every addition, so the total never exceeds 0.7.
                    resists[s.Attr.Value] = Unity.Mathematics.math.min(0.7f, prevR + s.AttrPow.Value * 0.04f * cvx);
                }
            }
            // Def is rounded and floored at 1, while Hp may round to 0.
            return new ArmorStats { Def = (int)Unity.Mathematics.math.max(1, JsMath.Round(def)), Hp = (int)JsMath.Round(hp), Resists = resists, Voxels = bp.Voxels.Count };
        }

        /// <summary>
        /// buildingDurabilityOf — 파르츠는 블록 경로, 복셀은 이전 식.
        /// </summary>
        public static int BuildingDurabilityOf(Blueprint bp)
        {
            // A null blueprint gets the minimum durability of 1.
            if (bp == null) return 1;
            if (BlueprintExt.IsPartsBlueprint(bp)) return Parts.BuildingDurabilityOfParts(bp.Parts).Hp;
            return LegacyVoxelBuildingDurability(bp);
        }

        /// <summary>
        /// 복셀 건축물 강도 이전식.
        /// </summary>
        static int LegacyVoxelBuildingDurability(Blueprint bp)
        {
            int imp = 0; bool hasMud = false, hasIron = false;
            foreach (var v in bp.Voxels)
            {
                // Counts impure voxels. The null-forgiving operator assumes every material has a
                // stat entry.
                if (Materials.MatStatOf(v.Mat)!.Impurity) imp++;
                if (v.Mat == "cement" || v.Mat == "dirt") hasMud = true;
                // The iron check combines with cement or dirt below to double durability.
                if (Materials.IronKeys.Contains(v.Mat)) hasIron = true; // 광물 교차 시너지
            }
            int n = bp.Voxels.Count > 0 ? bp.Voxels.Count : 1;
            float vsB = bp.Vscale > 0 ? bp.Vscale.Value : 1, cvB = vsB * vsB * vsB;
            // Base of 1 plus half a point per scaled voxel, reduced by 70% of the impurity ratio.
            // For 10 voxels at scale 1 with 2 impure: (1 + 5) × (1 − 0.14) = 5.16.
            float dur = (1 + n * cvB * 0.5f) * (1 - imp / (float)n * 0.7f);
            // With cement or dirt plus any iron key, the 5.16 above becomes 10.32, which rounds to
            // 10.
            if (hasMud && hasIron) dur *= 2;
            return (int)Unity.Mathematics.math.max(1, JsMath.Round(dur));
        }

        /// <summary>
        /// buildingFlammabilityOf — 파르츠는 블록 경로, 복셀은 재료 인화성 평균.
        /// </summary>
        public static float BuildingFlammabilityOf(Blueprint bp)
        {
            if (bp == null) return 0;
            if (BlueprintExt.IsPartsBlueprint(bp)) return Parts.BuildingFlammabilityOfParts(bp.Parts);
            // An empty or missing voxel list has flammability 0 instead of dividing by zero.
            if (bp.Voxels == null || bp.Voxels.Count == 0) return 0;
            float t = 0;
            foreach (var v in bp.Voxels) t += Materials.MatFlammability(v.Mat);
            // This is an unweighted mean, so voxel scale does not affect it.
            return t / bp.Voxels.Count;
        }

        /// <summary>블루프린트의 필요 재료량 — 파르츠/복셀 경로.</summary>
        public static Dictionary<string, int> BomOf(Blueprint bp)
        {
            if (bp == null) return new Dictionary<string, int>();
            if (BlueprintExt.IsPartsBlueprint(bp)) return BomOfParts(bp.Parts, bp.Kind, bp.BuildingRole);
            // A missing Vscale is passed as 1. The overload also treats non-positive values as 1.
            return BomOf(bp.Voxels ?? new List<Voxel>(), bp.Vscale ?? 1);
        }

        /// <summary>파르츠 필요 재료량 — 건축물이면 역할 비용을 더한다.</summary>
        public static Dictionary<string, int> BomOfParts(IReadOnlyList<Part> parts, BlueprintKind kind, string role)
        {
            var bom = Parts.BomOfParts(parts);
            // The role cost is added into the dictionary returned by Parts.BomOfParts.
            if (kind == BlueprintKind.Building) BuildingRoleDefs.AddRoleCost(bom, role);
            return bom;
        }

        /// <summary>건축 작업량 — 파르츠는 스탯 부피 단위, 복셀은 개수.</summary>
        public static double BuildWorkUnits(Blueprint bp)
        {
            if (bp == null) return 0;
            if (BlueprintExt.IsPartsBlueprint(bp)) return Parts.StatVolumeUnits(bp.Parts);
            // Voxel blueprints count one unit per voxel, ignoring scale and mount voxels.
            return bp.Voxels != null ? bp.Voxels.Count : 0;
        }

        /// <summary>질량(kg) — 받침(mount)은 제외한다.</summary>
        public static float MassKg(Blueprint bp)
        {
            if (bp == null) return 0;
            double mass = 0;
            if (BlueprintExt.IsPartsBlueprint(bp))
            {
                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    var p = bp.Parts[i];
                    // Mount parts are skipped, here and in the voxel loop below, so supports add
                    // no mass.
                    if (p.Mat == "mount") continue;
                    // Part mass is material weight × part volume × the gear stat unit, accumulated
                    // in double.
                    mass += Materials.MatWeight(p.Mat) * Parts.PartVolume(p) * Parts.PARTS_GEAR_STAT_UNIT;
                }
                return (float)mass;
            }
            if (bp.Voxels == null) return 0;
            float vs = bp.Vscale > 0 ? bp.Vscale.Value : 1;
            // Computed in double to match the parts branch before the final cast to float.
            double cv = (double)vs * vs * vs;
            for (int i = 0; i < bp.Voxels.Count; i++)
            {
                var v = bp.Voxels[i];
                if (v.Mat == "mount") continue;
                mass += Materials.MatWeight(v.Mat) * cv;
            }
            return (float)mass;
        }

        /// <summary>
        /// 복셀 필요 재료량: 재료별 복셀 수(부피 보정) / <c>BLOCKS_PER_MATERIAL</c>, 최소 1.
        /// </summary>
        public static Dictionary<string, int> BomOf(IReadOnlyList<Voxel> voxels, float vscale = 1)
        {
            var cov = new Dictionary<string, int>();
            foreach (var v in voxels)
            {
                if (v.Mat == "mount") continue;
                // Motors and engines are billed as iron_plate and lamp blocks as flint. All other
                // materials bill under their own key.
                string key = BillAsIron.Contains(v.Mat) ? "iron_plate" : (v.Mat == "lamp_block" ? "flint" : v.Mat);
                // Counts voxels per bill key; mount voxels were skipped above.
                cov[key] = (cov.TryGetValue(key, out var peekV) ? peekV : 0) + 1;
            }
            // Non-positive scale counts as 1. The factor is then cubed, so scale 2 multiplies
            // every count by 8.
            float cvB = vscale > 0 ? vscale : 1; cvB = cvB * cvB * cvB;
            var out_ = new Dictionary<string, int>();
            // Five plank voxels at scale 1 need ceil(5 / 4) = 2. A single voxel still needs 1, and
            // at scale 2 five voxels need 10.
            foreach (var kv in cov) out_[kv.Key] = (int)Unity.Mathematics.math.max(1, Unity.Mathematics.math.ceil(kv.Value * cvB / BLOCKS_PER_MATERIAL));
            return out_;
        }

        // ── 엔진에 이어진 동력망 크기(최대 4)만큼 출력을 낸다.
        /// <summary>engineChainSize.</summary>
        public static int EngineChainSize(List<EngineLink> links, float3 pos)
        {
            // Keys truncate coordinates to int, so positions within the same unit cell toward zero
            // share a key.
            string K(float3 u) => ((int)u.x) + "," + ((int)u.y) + "," + ((int)u.z);
            // With no links, an engine runs alone at chain size 1.
            if (links == null || links.Count == 0) return 1;
            var adj = new Dictionary<string, List<string>>();
            void add(string a, string b) { if (adj.TryGetValue(a, out var l)) l.Add(b); else adj[a] = new List<string> { b }; }
            // Links are treated as undirected, so each one is added in both directions.
            foreach (var l in links) { add(K(l.A), K(l.B)); add(K(l.B), K(l.A)); }
            string start = K(pos);
            // An engine that appears in no link also counts as chain size 1.
            if (!adj.ContainsKey(start)) return 1;
            // Breadth-first search from the engine. seen.Add both marks a cell and skips cells
            // already reached, so cycles end.
            var seen = new HashSet<string> { start }; var q = new Queue<string>(); q.Enqueue(start);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                if (adj.TryGetValue(cur, out var nbs)) foreach (var nb in nbs) if (seen.Add(nb)) q.Enqueue(nb);
            }
            // The connected cell count includes the engine itself, capped at 4. Six linked cells
            // give 4.
            return System.Math.Min(4, seen.Count);
        }

        /// <summary>
        /// propulsionOf — 모터 그룹 중 추진 부품에 닿은 칸 수 × 속도 × 엔진 동력망 크기의 합. 결과는 캐시된다.
        /// </summary>
        public static float PropulsionOf(Blueprint bp)
        {
            // A cached value is returned as is, so later edits to the same blueprint instance are
            // not reflected. ConditionalWeakTable rejects a null key, so bp must not be null.
            if (propCache.TryGetValue(bp, out var cachedObj)) return (float)cachedObj;
            float v = 0;
            if (bp.Motors != null && bp.Motors.Count > 0)
            {
                var thrustCells = new HashSet<string>(); var engineCells = new HashSet<string>();
                // Voxels is assumed non-null whenever motors exist.
                foreach (var vx in bp.Voxels!)
                {
                    var vk = vx.X + "," + vx.Y + "," + vx.Z;
                    if (Materials.ThrustPartKeys.Contains(vx.Mat!)) thrustCells.Add(vk);
                    if (vx.Mat == "engine") engineCells.Add(vk);
                }
                if (thrustCells.Count > 0)
                    foreach (var m in bp.Motors)
                    {
                        int drive = 0; // 추진 부품에 닿은 칸 수
                        foreach (var g in m.Group)
                            if (thrustCells.Contains(((int)g.x) + "," + ((int)g.y) + "," + ((int)g.z))) drive++;
                        var pk = ((int)m.Pivot.x) + "," + ((int)m.Pivot.y) + "," + ((int)m.Pivot.z);
                        // Only a motor whose pivot sits on an engine voxel is multiplied by the
                        // size of its power network.
                        int chain = engineCells.Contains(pk) ? EngineChainSize(bp.Links!, m.Pivot) : 1; // 엔진 동력망이 닿는 만큼만 출력
                        // Example: speed 2 with 3 thrust cells, pivoting on an engine in a 3-cell
                        // network, adds 2 × 3 × 3 = 18.
                        v += m.Speed * drive * chain;
                    }
            }
            // ConditionalWeakTable.Add throws if the key already exists, so any entry is removed
            // first.
            propCache.Remove(bp);
            propCache.Add(bp, v);
            return v;
        }

        /// <summary>회전(오일러 각)을 적용한 축 정렬 반크기.</summary>
        internal static double3 RotatedHalfExtent(double3 h, double3? r)
        {
            // A null or all-zero rotation returns the half-extent unchanged.
            if (!r.HasValue || (r.Value.x == 0 && r.Value.y == 0 && r.Value.z == 0)) return h;
            var e = r.Value;
            double cx = System.Math.Cos(e.x), sx = System.Math.Sin(e.x);
            double cy = System.Math.Cos(e.y), sy = System.Math.Sin(e.y);
            double cz = System.Math.Cos(e.z), sz = System.Math.Sin(e.z);
            // Rotation matrix rows built from Euler angles around x, y and z.
            double m00 = cy * cz, m01 = -cy * sz, m02 = sy;
            double m10 = cx * sz + sx * cz * sy, m11 = cx * cz - sx * sz * sy, m12 = -sx * cy;
            double m20 = sx * sz - cx * cz * sy, m21 = sx * cz + cx * sz * sy, m22 = cx * cy;
            // Summing absolute matrix entries times the half sizes gives the half size of the
            // axis-aligned box around the rotated box. Half (2, 0.5, 0.5) turned 90° about y
            // becomes (0.5, 0.5, 2).
            return new double3(
                System.Math.Abs(m00) * h.x + System.Math.Abs(m01) * h.y + System.Math.Abs(m02) * h.z,
                System.Math.Abs(m10) * h.x + System.Math.Abs(m11) * h.y + System.Math.Abs(m12) * h.z,
                System.Math.Abs(m20) * h.x + System.Math.Abs(m21) * h.y + System.Math.Abs(m22) * h.z);
        }

        /// <summary>
        /// dwellingOfParts — 부품을 격자에 칠한 뒤, 위가 막히고 수평 4방향 중 3곳 이상이 막힌 빈 칸을 실내로 센다.
        /// </summary>
        public static DwellingResult DwellingOfParts(IReadOnlyList<Part> parts)
        {
            var S = new List<Part>();
            // Mount and wiretube parts never count as walls or roof.
            foreach (var q in parts) if (q.Mat != "mount" && q.Kind != "wiretube") S.Add(q);
            // Fewer than three remaining parts cannot enclose anything, so the check is rejected
            // early.
            if (S.Count < 3) return new DwellingResult { Valid = false, Capacity = 0, Reason = "벽과 지붕을 갖춘 집을 지어보세요" };
            var hw = new double3[S.Count];
            // Part size S is a full size, so it is halved before rotation.
            for (int i = 0; i < S.Count; i++) hw[i] = RotatedHalfExtent(new double3(S[i].S.x / 2d, S[i].S.y / 2d, S[i].S.z / 2d), S[i].R);
            double ext0 = double.PositiveInfinity, ey0 = double.PositiveInfinity, ez0 = double.PositiveInfinity;
            double ext1 = double.NegativeInfinity, ey1 = double.NegativeInfinity, ez1 = double.NegativeInfinity;
            for (int i = 0; i < S.Count; i++)
            {
                var q = S[i]; var hv = hw[i];
                // Bounds of the whole structure, taken from the rotated boxes.
                ext0 = System.Math.Min(ext0, q.P.x - hv.x); ext1 = System.Math.Max(ext1, q.P.x + hv.x);
                ey0 = System.Math.Min(ey0, q.P.y - hv.y); ey1 = System.Math.Max(ey1, q.P.y + hv.y);
                ez0 = System.Math.Min(ez0, q.P.z - hv.z); ez1 = System.Math.Max(ez1, q.P.z + hv.z);
            }
            var spanX = ext1 - ext0; var spanY = ey1 - ey0; var spanZ = ez1 - ez0;
            // Every axis must span at least 1 unit.
            if (spanX < 1 || spanZ < 1 || spanY < 1) return new DwellingResult { Valid = false, Capacity = 0, Reason = "집이 되기엔 너무 작아요" };
            // Cell size is the longest span divided by 26, but never below 0.34. A 13-unit span
            // gives 0.5, and a 6-unit span gives 0.34, which is ceil(6 / 0.34) = 18 cells.
            var cell = System.Math.Max(0.34, System.Math.Max(spanX, System.Math.Max(spanY, spanZ)) / 26); // 격자는 긴 쪽 최대 26칸
            // Cell counts are clamped to between 1 and 26 on each axis.
            var nx = (int)System.Math.Max(1, System.Math.Min(26, System.Math.Ceiling(spanX / cell)));
            var ny = (int)System.Math.Max(1, System.Math.Min(26, System.Math.Ceiling(spanY / cell)));
            var nz = (int)System.Math.Max(1, System.Math.Min(26, System.Math.Ceiling(spanZ / cell)));
            // Flat index with x varying fastest, then z, then y.
            int IDX(int cx, int cy, int cz) => (cy * nz + cz) * nx + cx;
            var solid = new byte[nx * ny * nz];
            for (int q = 0; q < S.Count; q++)
            {
                var pt = S[q]; var half = hw[q];
                // Each part paints every cell its box overlaps. Floored indices are clamped into
                // the grid.
                int tx0 = (int)System.Math.Max(0, System.Math.Floor((pt.P.x - half.x - ext0) / cell));
                int tx1 = (int)System.Math.Min(nx - 1, System.Math.Floor((pt.P.x + half.x - ext0) / cell));
                int ty0 = (int)System.Math.Max(0, System.Math.Floor((pt.P.y - half.y - ey0) / cell));
                int ty1 = (int)System.Math.Min(ny - 1, System.Math.Floor((pt.P.y + half.y - ey0) / cell));
                int tz0 = (int)System.Math.Max(0, System.Math.Floor((pt.P.z - half.z - ez0) / cell));
                int tz1 = (int)System.Math.Min(nz - 1, System.Math.Floor((pt.P.z + half.z - ez0) / cell));
                for (int a = ty0; a <= ty1; a++) for (int b = tz0; b <= tz1; b++) for (int c = tx0; c <= tx1; c++) solid[IDX(c, a, b)] = 1;
            }
            var sa = new byte[nx * ny * nz]; var sb = new byte[nx * ny * nz]; var sc = new byte[nx * ny * nz];
            var sd = new byte[nx * ny * nz]; var qe = new byte[nx * ny * nz];
            // sa marks cells that have a solid cell anywhere above them in the same column. The
            // flag is written before the current cell is checked, so a cell never covers itself.
            for (int xw = 0; xw < nx; xw++) for (int zw = 0; zw < nz; zw++) { byte rg = 0; for (int yw = ny - 1; yw >= 0; yw--) { var f = IDX(xw, yw, zw); sa[f] = rg; if (solid[f] != 0) rg = 1; } }
            for (int yw = 0; yw < ny; yw++) for (int zw = 0; zw < nz; zw++)
            {
                // sb marks cells with a solid cell at a larger x in the same row, and sc those
                // with one at a smaller x.
                byte rg = 0; for (int xw = nx - 1; xw >= 0; xw--) { var f = IDX(xw, yw, zw); sb[f] = rg; if (solid[f] != 0) rg = 1; }
                rg = 0; for (int xw = 0; xw < nx; xw++) { var f = IDX(xw, yw, zw); sc[f] = rg; if (solid[f] != 0) rg = 1; }
            }
            for (int yw = 0; yw < ny; yw++) for (int xw = 0; xw < nx; xw++)
            {
                // sd and qe do the same along z, for the larger and smaller sides.
                byte rg = 0; for (int zw = nz - 1; zw >= 0; zw--) { var f = IDX(xw, yw, zw); sd[f] = rg; if (solid[f] != 0) rg = 1; }
                rg = 0; for (int zw = 0; zw < nz; zw++) { var f = IDX(xw, yw, zw); qe[f] = rg; if (solid[f] != 0) rg = 1; }
            }
            int inside = 0;
            for (int i = 0; i < solid.Length; i++)
            {
                // An interior cell is empty, has a roof somewhere above it, and is walled on at
                // least three of its four horizontal sides.
                if (solid[i] == 0 && sa[i] != 0)
                {
                    int hits = (sb[i] != 0 ? 1 : 0) + (sc[i] != 0 ? 1 : 0) + (sd[i] != 0 ? 1 : 0) + (qe[i] != 0 ? 1 : 0);
                    if (hits >= 3) inside++;
                }
            }
            // Cell count times cell volume gives an interior volume in the same units as the part
            // positions.
            double interiorVol = inside * cell * cell * cell;
            // Less than 3 units of enclosed volume is rejected, and the measured volume is still
            // reported.
            if (interiorVol < 3) return new DwellingResult { Valid = false, Capacity = 0, InteriorVol = interiorVol, Reason = "벽·지붕으로 감싼 실내가 부족해요 (사방 벽 + 지붕 필요)" };
            // An interior of 20 gives floor(3.33) = 3 occupants, and an interior of 80 is capped
            // at 10.
            var capacity = (int)System.Math.Max(1, System.Math.Min(10, System.Math.Floor(interiorVol / 6))); // 수용 인원: 실내 약 6m³마다 1명, 1~10명
            return new DwellingResult { Valid = true, Capacity = capacity, InteriorVol = interiorVol, Reason = "" };
        }
    }
}
