/*
 * Holds the tables and helpers for hand-built buildings. MANUAL_DEFS maps each type string to its
 * cost and flags, and Def is the lookup the checks below go through. UPGRADE_COST is indexed by
 * tier minus one. The remaining helpers measure houses and beds and turn a dragged path into the
 * points and grid tiles used when placing fences, roads and wire along a line.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Build;

namespace FenleZo.Sim
{
    /// <summary>거점·수작업 건물 정의표와 건물 판정·경로 샘플 도우미.</summary>
    public static class BaseDefs
    {
        /// <summary>
        /// Reads the arguments as key, value pairs. A trailing key with no value is dropped, and a
        /// repeated key keeps its last value. A wrong type throws at static init. C() gives an
        /// empty dictionary, which means no cost.
        /// </summary>
        static Dictionary<string, int> C(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        /// <summary>
        /// A door carries both Fence and Door, so checks that want only real fences must rule Door
        /// out, as IsFence does.
        /// </summary>
        public static readonly Dictionary<string, ManualDef> MANUAL_DEFS = new Dictionary<string, ManualDef>
        {
            ["workbench"] = new ManualDef { Name = "제작대", Cost = C("wood", 10), Zone = true, Hp = 80f },
            ["campfire"] = new ManualDef { Name = "모닥불", Cost = C("wood", 4, "stone", 2) },
            ["anvil"] = new ManualDef { Name = "대장간", Cost = C("stone", 8, "ingot_T1", 2), NeedWorkbench = true, Zone = true, Hp = 120f },
            ["house_s"] = new ManualDef { Name = "오두막", Cost = C("wood", 10), Zone = true, Hp = 100f },
            ["house_m"] = new ManualDef { Name = "통나무집", Cost = C("wood", 16, "stone", 6), NeedWorkbench = true, Zone = true, Hp = 150f },
            ["house_l"] = new ManualDef { Name = "저택", Cost = C("plank", 12, "stone", 12), MinTier = 2, NeedWorkbench = true, Zone = true, Hp = 220f },
            ["fence_wood"] = new ManualDef { Name = "나무 울타리", Cost = C("wood", 1), Fence = true, Zone = true, Hp = 60f },
            ["fence_stone"] = new ManualDef { Name = "돌 울타리", Cost = C("stone", 1), Fence = true, Zone = true, Hp = 120f },
            ["fence_copper"] = new ManualDef { Name = "구리 울타리", Cost = C("ingot_T1", 1), Fence = true, Zone = true, MinTier = 2, Hp = 180f },
            ["fence_iron"] = new ManualDef { Name = "철 울타리", Cost = C("ingot_T2", 1), Fence = true, Zone = true, MinTier = 3, Hp = 260f },
            ["door"] = new ManualDef { Name = "문", Cost = C("wood", 3), Fence = true, Door = true, Zone = true, Hp = 80f },
            ["road_dirt"] = new ManualDef { Name = "흙길", Cost = C(), Road = true, Dirt = true },
            ["road_stone"] = new ManualDef { Name = "돌길", Cost = C("stone", 1), Road = true },
            ["road_wood"] = new ManualDef { Name = "나무길", Cost = C("plank", 1), Road = true },
            ["path_dirt"] = new ManualDef { Name = "흙길 그리기", Cost = C(), Paint = PathPaint.Dirt },
            ["path_stone"] = new ManualDef { Name = "돌길 그리기", Cost = C(), Paint = PathPaint.Stone },
            ["path_gravel"] = new ManualDef { Name = "자갈길 그리기", Cost = C(), Paint = PathPaint.Gravel },
            ["path_erase"] = new ManualDef { Name = "길 지우개", Cost = C(), PaintErase = true },
            ["farm_till"] = new ManualDef { Name = "농지 그리기", Cost = C(), Zone = true, FarmPaint = FarmPaint.Till },
            ["farm_clear"] = new ManualDef { Name = "농지 지우개", Cost = C(), FarmPaint = FarmPaint.Clear },
            ["farm"] = new ManualDef { Name = "밭", Cost = C(), Zone = true },
            ["storage"] = new ManualDef { Name = "저장고", Cost = C("wood", 8, "stone", 2), Zone = true, Hp = 120f },
            ["sawmill"] = new ManualDef { Name = "제재소", Cost = C("wood", 10, "stone", 4), NeedWorkbench = true, Zone = true, Hp = 120f },
            ["smelter"] = new ManualDef { Name = "제련소", Cost = C("stone", 12, "wood", 4), NeedWorkbench = true, Zone = true, Hp = 140f },
            ["drill"] = new ManualDef { Name = "시추기", Cost = C("ingot_T1", 4, "stone", 6), MinTier = 2, NeedWorkbench = true, Zone = true, Hp = 140f },
            ["wire"] = new ManualDef { Name = "전선", Cost = C("ingot_T1", 1), Wire = true, Zone = true },
            ["generator"] = new ManualDef { Name = "발전기", Cost = C("ingot_T1", 6, "stone", 4), MinTier = 2, NeedWorkbench = true, Zone = true, Power = 5, Hp = 140f },
            ["lamp"] = new ManualDef { Name = "전등", Cost = C("ingot_T1", 1, "wood", 1), Zone = true, Consumer = true, Hp = 40f },
            ["paper_mill"] = new ManualDef { Name = "종이 공방", Cost = C("wood", 8, "cloth", 2), NeedWorkbench = true, Zone = true, Hp = 100f },
            ["factory"] = new ManualDef { Name = "가공소", Cost = C("wood", 8, "stone", 6), Zone = true, Hp = 140f },
            ["crusher"] = new ManualDef { Name = "분쇄기", Cost = C("stone", 10, "ingot_T1", 2), NeedWorkbench = true, Zone = true, Hp = 140f },
            ["ability_editor"] = new ManualDef { Name = "능력 편집기", Cost = C("wood", 6, "stone", 6), NeedWorkbench = true, Zone = true, Hp = 100f },
        };

        /// <summary>거점 단계업 비용 — [단계-1]. Spec = 그 거점 생물군계 특산품 개수.</summary>
        public static readonly UpgradeCost[] UPGRADE_COST =
        {
            new UpgradeCost { Res = C("wood", 20, "stone", 15), Spec = 5 },
            new UpgradeCost { Res = C("plank", 20, "stone", 30, "ingot_T1", 8), Spec = 12 },
            new UpgradeCost { Res = C("plank", 40, "ingot_T1", 20, "ingot_T2", 10), Spec = 25 },
        };

        /// <summary>수작업 건물 정의. 없거나 null이면 null.</summary>
        public static ManualDef Def(string type)
        {
            // Dictionary lookups throw on a null key, so null is turned into a null result first.
            if (type == null) return null;
            return MANUAL_DEFS.TryGetValue(type, out var d) ? d : null;
        }

        /// <summary>빗변 길이 √(dx²+dy²).</summary>
        public static float Hyp(float dx, float dy) => (float)Math.Sqrt(dx * dx + dy * dy);

        /// <summary>JS `v || 1` — null·0이면 1.</summary>
        public static int Or1(int? v) => v.HasValue && v.Value != 0 ? v.Value : 1;

        /// <summary>공사가 끝났는가 — 진행도 없음(null) 또는 1 이상.</summary>
        public static bool IsBuilt(Building b) => b != null && (b.Cprog == null || b.Cprog.Value >= 1f);

        /// <summary>
        /// Unknown types and doors both give false.
        /// </summary>
        public static bool IsFence(string type) { var d = Def(type); return d != null && d.Fence && !d.Door; }

        /// <summary>사람이 사는 집인가 — 수작업 집(house_s/m/l)과 블루프린트 집.</summary>
        public static bool IsHouse(string type) => type == "house" || type == "house_s" || type == "house_m" || type == "house_l";

        /// <summary>집의 침상 수.</summary>
        public static int BuildingBeds(Building b)
        {
            // A null building has no beds.
            if (b == null) return 0;
            // A seed house measured with no room inside counts the beds of the type it stands for
            // (seed_house_s as house_s); a house from the 3D builder keeps its measured capacity.
            string t = b.Type == "house" && b.Capacity == 0 && b.BlueprintId != null && b.BlueprintId.StartsWith(SeedBuildings.ID_PREFIX)
                ? b.BlueprintId.Substring(SeedBuildings.ID_PREFIX.Length) : b.Type;
            // For example, Type "house" with Capacity 0 and a BlueprintId made of ID_PREFIX
            // followed by "house_m" gives t = "house_m", which is 4 beds. A suffix that matches no
            // case falls to the default, 0. A null Capacity does not equal 0, so that house goes
            // to the "house" case.
            switch (t)
            {
                case "house_s": return 2;
                case "house_m": return 4;
                case "house_l": return 6;
                // A null capacity counts as 2 beds, and a negative one as 0.
                case "house": return Math.Max(0, b.Capacity ?? 2);
                default: return 0;
            }
        }

        /// <summary>
        /// 경로(점 목록)를 단위 길이당 perUnit개 간격으로 샘플해 outList에 채운다(앞 내용은 지움).
        /// 각 구간의 시작점과 마지막 점을 포함한다.
        /// </summary>
        public static void FenceSamplePathInto(List<Vec2> outList, string type, List<Vec2> path, float perUnit)
        {
            // The list is cleared even when the path is null or empty.
            outList.Clear();
            if (path == null || path.Count == 0) return;
            if (path.Count == 1) { outList.Add(path[0]); return; }
            // A perUnit of zero or less falls back to one sample per unit.
            float per = perUnit > 0f ? perUnit : 1f;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1]; var b = path[i];
                float len = Hyp(b.X - a.X, b.Y - a.Y);
                // At least one sample per segment, so a zero-length segment still adds its start.
                // For example, (0,0)→(3,4) with per 1 has len 5 and n 5, giving points at t 0,
                // 0.2, 0.4, 0.6 and 0.8. The end point comes from the next segment's start.
                int n = Math.Max(1, (int)Math.Ceiling(len * per));
                for (int k = 0; k < n; k++)
                {
                    float t = (float)k / n;
                    outList.Add(new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            // Only the last segment's end is added here. Inner corners are already in the list as
            // the start of the following segment, so no point appears twice.
            outList.Add(path[path.Count - 1]);
        }

        /// <summary>
        /// 두 점 사이 칸들을 outList에 채운다(앞 내용은 지움). 반올림한 양 끝을 포함하고, 한 번에 한 축씩만
        /// 움직이므로 이웃 칸끼리 변으로 맞닿는다(대각선 틈 없음 — 전선은 4방향으로만 전력이 흐른다).
        /// </summary>
        public static void FenceLineTilesInto(List<Int2> outList, float x0, float y0, float x1, float y1)
        {
            outList.Clear();
            // Both ends are rounded to tiles before stepping, so the line runs between tile
            // centres.
            int ax = MathJs.RoundI(x0), ay = MathJs.RoundI(y0), bx = MathJs.RoundI(x1), by = MathJs.RoundI(y1);
            int dx = Math.Abs(bx - ax), dy = Math.Abs(by - ay);
            // When the ends share an axis value, the step sign is -1, but that axis's distance is
            // 0, so it is never used.
            int sx = ax < bx ? 1 : -1, sy = ay < by ? 1 : -1;
            // The start tile always goes in, so equal ends give a single tile. In total the list
            // holds dx + dy + 1 tiles.
            outList.Add(new Int2(ax, ay));
            // 남은 거리 비율이 큰 축을 먼저 한 칸씩 — (ix+0.5)/dx 와 (iy+0.5)/dy 비교.
            for (int ix = 0, iy = 0; ix < dx || iy < dy;)
            {
                // Steps x while its next half-step share is smaller, and otherwise steps y, so a
                // tie moves y. For example, (0,0)→(2,1) gives (0,0), (1,0), (1,1), (2,1). Once one
                // axis is used up, the comparison always picks the other axis, so the loop ends
                // exactly at the end tile.
                if ((0.5 + ix) * dy < (0.5 + iy) * dx) { ax += sx; ix++; }
                else { ay += sy; iy++; }
                outList.Add(new Int2(ax, ay));
            }
        }
    }
}
