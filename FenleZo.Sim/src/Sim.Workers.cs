/*
 * Manages settler workers and several economy systems on the shared Sim class: building tool
 * pools, reviving fallen workers, the daily salary and satisfaction pass, hiring and commands,
 * equipment upgrades, trader deals, footprint trails and material discovery. ProcessWorkerDay does
 * its work only when the floored day number has moved past _workerDay. It charges salaries, feeds
 * the sum of SatisfactionSources into BumpSatisfaction, and collects departing ids before
 * DismissWorker removes them. UpgradeList previews the same cost and rate formulas that DoUpgrade
 * recomputes and applies, so the two must change together. Trail wear held in _trails becomes
 * Trail-kind PathStrokes through RebuildTrailStrokes, and PathVersion is bumped whenever the
 * stroke set changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using static FenleZo.Sim.SimDefs;

namespace FenleZo.Sim
{
    // =============================================================================
    // 일꾼(NPC) 관리 — 도구 보관·수리, 부활, 급여/만족도/이탈(ProcessWorkerDay), 고용·명령.
    // 장비 강화(무기·곡괭이·도끼), 상인 거래, 발자국 길, 재료 발견도 여기서 다룬다.
    // =============================================================================
    public partial class Sim
    {
        // 건물 도구함에 도구 맡기기 — 내구도 정보가 없으면 기본값으로 채운다
        public bool DepositTool(Building b, string key)
        {
            // When GuestBlocked refuses the action, this returns false before the inventory is
            // read or changed.
            if (GuestBlocked("도구 맡기기")) return false;
            var inv = Player.Inventory;
            // The player must hold at least one of the item. A missing key counts as zero, so
            // depositing something never owned fails here.
            if ((inv.TryGetValue(key, out var have) ? have : 0) < 1) return false;
            // Only WeaponItems.WEAPON_ITEMS entries with a DurMax value supply a maximum. Any
            // other key yields 0, which the next statement replaces with the fallback.
            var durMax = WeaponItems.WEAPON_ITEMS.TryGetValue(key, out var item) && item.DurMax.HasValue ? item.DurMax.Value : 0;
            // Durability falls back to 30 when the item has no DurMax or its
            // DurMax is 0. Mathf.Max keeps the result at 1 or more, so a deposited tool never
            // starts with zero durability.
            float dur = Mathf.Max(1, durMax != 0 ? durMax : 30);
            // Takes exactly one unit and drops the key once its count reaches zero, so this path
            // never leaves a zero entry in the inventory.
            inv[key] = inv[key] - 1;
            if (inv[key] <= 0) inv.Remove(key);
            // The pool is created on the first deposit into this building.
            if (b.ToolPool == null) b.ToolPool = new List<ToolItem>();
            // The tool starts fully durable, with its current and maximum durability both set to
            // the same value.
            b.ToolPool.Add(new ToolItem(key, dur, dur));
            return true;
        }
        // 도구함의 닳은 도구를 모두 최대 내구도로 — 수리한 개수를 돌려준다
        public int RepairTools(Building b)
        {
            // Repair is free here. Only tools strictly below their maximum are counted, so a pool
            // of full tools, or a building with no ToolPool, returns 0.
            var repaired = 0;
            if (b.ToolPool != null)
                for (var i = 0; i < b.ToolPool.Count; i++)
                {
                    var t = b.ToolPool[i];
                    if (t.Dur < t.DurMax) { t.Dur = t.DurMax; repaired++; }
                }
            return repaired;
        }
        /// <summary>
        /// Checks run in order: the id must be among FallenWorkers, then a settler slot must be
        /// free, then gold must cover WORKER_REVIVE_COST. The last two set Notice, and none of the
        /// failures spends anything.
        /// </summary>
        public bool ReviveWorker(int id)
        {
            var idx = -1;
            for (var i = 0; i < FallenWorkers.Count; i++) if (FallenWorkers[i].Id == id) { idx = i; break; }
            if (idx < 0) return false;
            if (SettlerCount >= MaxWorkers) { Notice = "정착민이 가득 찼어요 (거점 티어를 올리세요)"; return false; }
            if (Player.Gold < WORKER_REVIVE_COST) { Notice = "골드가 부족해요 (" + WORKER_REVIVE_COST + "G 필요)"; return false; }
            var fallen = FallenWorkers[idx];
            Player.Gold -= WORKER_REVIVE_COST;
            // The replacement is built from the fallen record's spec, hired flag and salary. Hired
            // workers get 7 in the argument HireWorker fills with HIRE_DAYS, others get 0. The
            // name is copied afterwards.
            var w = MakeWorker(fallen.Spec, fallen.Hired, fallen.Salary, fallen.Hired ? 7 : 0);
            w.Name = fallen.Name;
            Workers.Add(w);
            // The index found by the search is still valid here because nothing in between changes
            // FallenWorkers.
            FallenWorkers.RemoveAt(idx);
            SpawnFloat(w.X, w.Y, "", FloatKind.Buff, 0x7CFF8A);
            LogAction("", "일꾼 " + fallen.Name + " 부활 (−" + WORKER_REVIVE_COST + "G)");
            return true;
        }
        /// <summary>
        /// Satisfaction is clamped to 0..100, and the arrow is shown only when the clamped change
        /// is at least 0.5. Example: 98 + 5 becomes 100, diff 2, so the up arrow is shown with
        /// SatArrowT 2.4. A +5 on a worker already at 100 shows nothing.
        /// </summary>
        public void BumpSatisfaction(WorkerNpc w, float delta)
        {
            var before = w.Satisfaction;
            var after = Mathf.Max(0f, Mathf.Min(100f, before + delta));
            w.Satisfaction = after;
            var diff = after - before;
            if (Mathf.Abs(diff) >= 0.5f) { w.SatArrowDir = diff > 0f ? 1 : -1; w.SatArrowT = 2.4f; }
        }
        // 방어 수준 0~1 — 완성된 울타리·문 12개에서 가득 참
        float DefenseLevel()
        {
            // Counts buildings that are fences, or whose def has Door, and that BaseDefs.IsBuilt
            // accepts. Example: 3 such buildings give 0.25, 8 give about 0.67, and 12 or more give
            // 1.
            var built = 0;
            for (var i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                var def = BaseDefs.Def(b.Type);
                if ((BaseDefs.IsFence(b.Type) || (def != null && def.Door)) && BaseDefs.IsBuilt(b)) built++;
            }
            return Mathf.Min(1f, built / 12f);
        }

        // 만족도 요인 목록 — 집·배고픔·피로·모닥불·방어·번영·친구·살림꾼·명성. 하루마다 합계가 만족도에 더해진다.
        public List<SatisfactionSource> SatisfactionSources(WorkerNpc w)
        {
            // Home, hunger, fatigue and one defense entry are always present. The other sources
            // are added only when they contribute. Example: a homeless worker (−12) with hunger 30
            // (−2), fatigue 70 (−4), one base (+2) and defense 0.25 (+1) nets −15 for the day.
            var list = new List<SatisfactionSource>();
            list.Add(w.HomeBuildingId != null
                ? new SatisfactionSource("", "집에 입주", 4f)
                : new SatisfactionSource("", "집이 없음(노숙)", -12f));
            var h = w.Hunger;
            // The "well fed" cutoff is 50. Below 20 counts as starving, and anything
            // in between as hungry.
            list.Add(h >= 50f ? new SatisfactionSource("", "배부름", 3f)
                : h < 20 ? new SatisfactionSource("", "굶주림", -10f)
                : new SatisfactionSource("", "허기짐", -2f));
            // Fatigue of exactly 60 still counts as rested.
            list.Add(w.Fatigue <= 60 ? new SatisfactionSource("", "충분한 휴식", 2f)
                : new SatisfactionSource("", "과로", -4f));
            // Any base at all gives the campfire bonus, whatever the worker's position.
            if (Base.Bases.Count > 0) list.Add(new SatisfactionSource("", "모닥불의 온기", 2f));
            var def = DefenseLevel();
            if (def >= 0.66f) list.Add(new SatisfactionSource("", "든든한 방어", 2f));
            else if (def >= 0.25f) list.Add(new SatisfactionSource("", "어느 정도 방어", 1f));
            else list.Add(new SatisfactionSource("", "무방비(울타리 부족)", -2f));
            // MaxTier goes through BaseDefs.Or1, then 1 is subtracted and the result is clamped to
            // 0..2. Tier 1 adds nothing, tier 2 adds 1, and tier 3 or above adds 2.
            float prosp = Mathf.Min(2, Mathf.Max(0, BaseDefs.Or1(Base.MaxTier) - 1));
            if (prosp > 0) list.Add(new SatisfactionSource("", "거점 번영", prosp));
            var friend = false;
            // One relation value of 45 or more is enough, and the loop stops at the first one
            // found.
            if (w.Relations != null) foreach (var kv in w.Relations) { if (kv.Value >= 45f) { friend = true; break; } }
            if (friend) list.Add(new SatisfactionSource("", "친구가 있음", 1f));
            var lifers = 0;
            // Counts other workers with the Life aptitude, excluding this worker, and there is no
            // Ally check. The bonus is capped at 3 on the next line.
            for (var i = 0; i < Workers.Count; i++) { var o = Workers[i]; if (o.Apt == Aptitude.Life && o.Id != w.Id) lifers++; }
            lifers = Math.Min(3, lifers);
            if (lifers > 0) list.Add(new SatisfactionSource("", "살림꾼의 보살핌", lifers));
            // Reputation is divided by 3, floored and capped at 3. A reputation of 8 gives 2, 9 or
            // more gives 3, and anything below 3 adds no entry.
            var rep = Math.Min(3, (int)Math.Floor(DiplomacyReputation() / 3f));
            if (rep > 0) list.Add(new SatisfactionSource("", "쉘터의 명성", rep));
            return list;
        }

        void ProcessWorkerDay()
        {
            // Fractional day progress never triggers processing. If several days pass between
            // calls, only one day's salaries and satisfaction are applied, because _workerDay
            // jumps straight to the current day.
            var dayNo = (int)Math.Floor(Time.DayFloat);
            if (_workerDay < 0) { _workerDay = dayNo; return; } // 첫 프레임 기준만
            if (dayNo <= _workerDay) return;
            _workerDay = dayNo;
            // _wkLeave is a reused buffer cleared each run. Ids are gathered during the loop and
            // dismissed afterwards, so Workers is not shortened while it is being indexed.
            var leave = _wkLeave; leave.Clear();
            for (var i = 0; i < Workers.Count; i++)
            {
                var w = Workers[i];
                if (w.Ally) continue; // 딸림은 급여/만족도 없음
                if (w.Hired)
                {
                    // The contract is shortened before payment. A worker whose count reaches 0
                    // leaves that day without being paid or having satisfaction updated.
                    w.ContractDays -= 1;
                    if (w.ContractDays <= 0) { leave.Add(w.Id); SpawnFloat(w.X, w.Y, "계약만료", FloatKind.Buff, 0xFFD479); continue; }
                    // Salary is taken only when gold covers it in full, and no partial payment is
                    // made. Gold is deducted in list order, so when money runs short, the later
                    // workers in Workers are the ones who leave.
                    if (Player.Gold >= w.Salary) { Player.Gold -= w.Salary; SpawnFloat(w.X, w.Y, "-" + w.Salary + "G 급여", FloatKind.Dmg, 0xFFD479); }
                    else { leave.Add(w.Id); SpawnFloat(w.X, w.Y, "급여미지급 떠남", FloatKind.Dmg, 0xFF6A5A); continue; }
                }
                var bd = 0f;
                // All source deltas are summed and applied in one bump, so the arrow reflects the
                // net daily change rather than each factor.
                var srcs = SatisfactionSources(w);
                for (var s = 0; s < srcs.Count; s++) bd += srcs[s].Delta;
                BumpSatisfaction(w, bd);
                // 8 or below means leaving. Between that and 25 the worker only shows
                // a discontent marker.
                if (w.Satisfaction <= 8f) { leave.Add(w.Id); SpawnFloat(w.X, w.Y, "불만족 — 쉘터를 떠납니다", FloatKind.Dmg, 0xFF6A5A); }
                else if (w.Satisfaction <= 25f)
                    SpawnFloat(w.X, w.Y, "불만", FloatKind.Buff, 0xFFAE5A);
            }
            // Departures happen only after every worker has been scored, so removals cannot shift
            // indices inside the loop above.
            for (var i = 0; i < leave.Count; i++) DismissWorker(leave[i]);
        }

        // 리더 근접 판정: 이번 호출의 조종 대상 → 로컬 플레이어 → 플레이어 순으로 리더를 고른다.
        bool LeaderNear(WorkerNpc w)
        {
            // Uses squared distance against 64, meaning strictly within 8 units of the chosen
            // leader. A missing or dead leader means no worker is near.
            var me = _active ?? LocalPlayer ?? Player;
            if (me == null || me.Dead) return false;
            return (me.X - w.X) * (me.X - w.X) + (me.Y - w.Y) * (me.Y - w.Y) < 64f;
        }

        public void SetWorkerSalary(int id, float salary)
        {
            var w = WorkerById(id);
            // The salary is rounded with MathJs.RoundI and floored at 0. Unknown ids are ignored.
            if (w != null) w.Salary = Math.Max(0, MathJs.RoundI(salary));
        }
        // 상인이 있어야 고용 가능.
        public bool CanHireWorker() => Trader != null && SettlerCount < MaxWorkers && Player.Gold >= HIRE_COST;
        // 상인 없이 직접 고용(viaTrader=false 경로).
        public bool CanHireWorkerDirect() => SettlerCount < MaxWorkers && Player.Gold >= HIRE_COST;
        // 고용 — spec 지정 시 그 인물, 없으면 후보 중 무작위.
        public bool HireWorker(WorkerSpec? spec = null, bool viaTrader = true)
        {
            // The trader requirement applies only when viaTrader is true. Both paths need a free
            // settler slot and HIRE_COST gold, and gold is spent only after the check passes.
            if (!(viaTrader ? CanHireWorker() : CanHireWorkerDirect())) return false;
            Player.Gold -= HIRE_COST;
            // Without a spec, an OFFER_SPECS entry is picked by flooring Random01 times the array
            // length.
            var s = spec ?? OFFER_SPECS[(int)Math.Floor(Random01() * OFFER_SPECS.Length)];
            // Every new hire gets HIRE_SALARY and HIRE_DAYS, whichever spec was chosen.
            var w = MakeWorker(s, true, HIRE_SALARY, HIRE_DAYS);
            Workers.Add(w);
            SpawnFloat(w.X, w.Y, "고용!", FloatKind.Buff, 0x7CFF8A);
            return true;
        }
        /// <summary>
        /// Returns the worker closest to the point whose squared distance is strictly below r², or
        /// null. With equal distances, the earlier worker in the list wins.
        /// </summary>
        public WorkerNpc WorkerAt(float tx, float ty, float r = 0.75f)
        {
            WorkerNpc best = null;
            var bestD = r * r;
            for (var i = 0; i < Workers.Count; i++)
            {
                var w = Workers[i]; var dx = w.X - tx; var dy = w.Y - ty; var d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = w; }
            }
            return best;
        }
        /// <summary>
        /// Linear search returning the first match or null. The setters below all treat null as "do
        /// nothing".
        /// </summary>
        WorkerNpc WorkerById(int id)
        {
            for (var i = 0; i < Workers.Count; i++) if (Workers[i].Id == id) return Workers[i];
            return null;
        }
        public void SetWorkerJob(int id, WorkerJob job)
        {
            var w = WorkerById(id);
            // Clearing TargetId and returning to Idle keeps the previous job's target from
            // carrying over.
            if (w != null) { w.Job = job; w.TargetId = null; w.State = WorkerState.Idle; }
        }
        /// <summary>
        /// Assigning the trait a worker already has changes nothing, so its LifeFocus is kept.
        /// </summary>
        public void SetWorkerTrait(int id, Trait trait)
        {
            var w = WorkerById(id);
            if (w != null && w.Trait != trait) { w.Trait = trait; w.LifeFocus = null; } // 성향이 바뀌면 시설 분담도 초기화(새 성향 기본으로)
        }
        // 담당 시설 지정.
        public void SetWorkerFocus(int id, Focus focus)
        {
            var w = WorkerById(id);
            if (w != null) w.LifeFocus = focus;
        }
        public void SetWorkerHelpBuild(int id, bool v)
        {
            var w = WorkerById(id);
            // Turning HelpBuild on also drops the current target. Turning it off leaves target and
            // state as they are.
            if (w != null) { w.HelpBuild = v; if (v) { w.TargetId = null; w.State = WorkerState.Idle; } }
        }
        public void CommandWorker(int id, WorkerCommand cmd)
        {
            var w = WorkerById(id);
            if (w == null) return;
            // Same reset as SetWorkerJob, so the command starts from an idle worker with no
            // target.
            w.Command = cmd; w.TargetId = null; w.State = WorkerState.Idle;
        }

        // 일제명령: 모든 일꾼.
        public void CommandAllWorkers(WorkerCommand cmd)
        {
            // No filter is applied, so allies and hired workers alike receive the command.
            for (var i = 0; i < Workers.Count; i++)
            {
                var w = Workers[i];
                w.Command = cmd; w.TargetId = null; w.State = WorkerState.Idle;
            }
        }
        public void DismissWorker(int id)
        {
            // Removes the first worker with the id. Unknown ids are ignored.
            for (var i = 0; i < Workers.Count; i++) if (Workers[i].Id == id) { Workers.RemoveAt(i); return; }
        }

        public void PushTradeLog(string msg, float gold)
        {
            // The newest entry goes to the front and the oldest are trimmed from the end, keeping
            // at most 50. Ts is Unix milliseconds in UTC, and gold is rounded to an int.
            TradeLog.Insert(0, new TradeLogEntry { Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Msg = msg, Gold = (int)MathJs.Round(gold) });
            while (TradeLog.Count > 50) TradeLog.RemoveAt(TradeLog.Count - 1);
        }

        static int OreCount(Dictionary<string, int> inv, int t)
        {
            // Inventory keys for ore are "ore_T" plus the tier. A missing key leaves v at 0.
            int v; inv.TryGetValue("ore_T" + t, out v); return v;
        }
        /// <summary>
        /// Builds preview entries for weapon, pick and axe, in that order, reading Player's
        /// inventory without spending anything. Each entry carries the cost lines with held counts,
        /// the success rate text and the drop-risk flag.
        /// </summary>
        public List<UpgradeOption> UpgradeList()
        {
            var me = Player;
            var inv = me.Inventory;
            var list = new List<UpgradeOption>();
            // weapon
            {
                int plus = me.WeaponPlus;
                bool max = plus >= 15;
                // Weapon stone cost is ceil(2 + 1.5·plus) and ore need is floor(plus/2). At +5
                // that is 10 stone and 2 ore; at +0 it is 2 stone and no ore line.
                int stoneC = (int)Math.Ceiling(2d + plus * 1.5);
                int oreNeed = (int)Math.Floor(plus / 2d);
                // Shows tier 1 ore when enough is held and tier 2 otherwise, even if tier 2 is
                // short too. In that case Can ends up false through CostAllMet.
                int bestOre = OreCount(inv, 1) >= oreNeed ? 1 : 2;
                inv.TryGetValue("stone", out var stone);
                // UP_ICON is indexed directly for "stone" and "wood", so those keys must exist.
                // Ore icons fall back to an empty string.
                var cost = new List<UpgradeCostItem> {
                    new UpgradeCostItem { Item="stone", Qty=stoneC, Icon=SimDefs.UP_ICON["stone"], Have=stone },
                };
                if (oreNeed > 0)
                {
                    var k = "ore_T" + bestOre;
                    cost.Add(new UpgradeCostItem
                    {
                        Item = k,
                        Qty = oreNeed,
                        Icon = SimDefs.UP_ICON.TryGetValue(k, out var ico) ? ico : "",
                        Have = OreCount(inv, bestOre),
                    });
                }
                // The rate is 1 − 0.05·plus, floored at 0.3 and shown as a rounded percent. +4
                // shows 80%, and +14 shows 30%.
                var rate = (int)MathJs.Round(Math.Max(0.3, 1d - plus * 0.05) * 100d);
                var drop = plus >= 6;
                var can = !max && CostAllMet(cost);
                var note = max ? "최대 강화" : "성공률 " + rate + "%" + (drop ? "하락가능" : "");
                list.Add(new UpgradeOption
                {
                    Id = UpgradeId.Weapon,
                    Name = "무기 강화",
                    Icon = "\u2694",
                    Cur = "+" + plus,
                    Cost = cost,
                    Can = can,
                    Max = max,
                    Note = note,
                    DropRisk = drop,
                });
            }
            // pick
            {
                var max = me.PickTier >= 10;
                var tier = me.PickTier;
                var nt = tier + 1;
                var ore = "ore_T" + nt;
                // The next tier costs 3 + tier ore of that next tier. For example, going from tier
                // 2 to 3 needs 5 ore_T3.
                int oreq = 3 + tier;
                var cost = new List<UpgradeCostItem> {
                    new UpgradeCostItem { Item=ore, Qty=oreq, Icon=SimDefs.UP_ICON.TryGetValue(ore, out var ic)?ic:"", Have=OreCount(inv, nt) },
                };
                // Shown rate is 100 − 6·tier with a minimum of 45. Tier 4 shows 76%, and tier 9
                // shows 46%.
                var rate = Math.Max(45, 100 - tier * 6);
                var drop = tier >= 4;
                var can = !max && OreCount(inv, nt) >= oreq;
                var note = max ? "최대 티어" : "성공률 " + rate + "%" + (drop ? "하락가능" : "");
                list.Add(new UpgradeOption
                {
                    Id = UpgradeId.Pick,
                    Name = "곡괭이 개량",
                    Icon = "⛏",
                    Cur = "티어 " + tier,
                    Cost = cost,
                    Can = can,
                    Max = max,
                    Note = note,
                    DropRisk = drop,
                });
            }
            // axe
            {
                var max = me.AxePower >= 30f;
                // Power is taken as 10 plus 5 per step, rounded. At power 20, step is 2, costing
                // 16 wood and 4 stone. At power 10, step is 0, so there is no stone line.
                int step = MathJs.RoundI((me.AxePower - 10f) / 5f);
                var wood = 8 + step * 4;
                var stone = step * 2;
                inv.TryGetValue("wood", out var woodHave);
                var cost = new List<UpgradeCostItem> {
                    new UpgradeCostItem { Item="wood", Qty=wood, Icon=SimDefs.UP_ICON["wood"], Have=woodHave },
                };
                if (stone > 0) { inv.TryGetValue("stone", out var have); cost.Add(new UpgradeCostItem { Item="stone", Qty=stone, Icon=SimDefs.UP_ICON["stone"], Have=have }); }
                // The step is capped at the table's last index, so steps past the table reuse the
                // final rate. DoUpgrade rolls against AXE_RATES, not this percent table.
                var rate = AXE_RATES_PCT[Math.Min(step, AXE_RATES_PCT.Length - 1)];
                var drop = step >= 3;
                var can = !max && CostAllMet(cost);
                list.Add(new UpgradeOption
                {
                    Id = UpgradeId.Axe,
                    Name = "도끼 개량",
                    Icon = "\U0001fa93",
                    Cur = "타격 " + me.AxePower,
                    Cost = cost,
                    Can = can,
                    Max = max,
                    Note = max ? "최대 타격력" : "성공률 " + rate + "%" + (drop ? "하락가능" : ""),
                    DropRisk = drop,
                });
            }
            return list;
        }
        /// <summary>
        /// An empty cost list counts as met.
        /// </summary>
        static bool CostAllMet(List<UpgradeCostItem> cost)
        {
            for (var i = 0; i < cost.Count; i++) if (cost[i].Have < cost[i].Qty) return false;
            return true;
        }
        /// <summary>
        /// Callers check the held count first. The key is removed once it drops to zero or below.
        /// </summary>
        static void ConsumeOre(Dictionary<string, int> inv, int t, int qty)
        {
            var key = "ore_T" + t;
            inv.TryGetValue(key, out var have);
            inv[key] = have - qty;
            if (inv[key] <= 0) inv.Remove(key);
        }

        /// <summary>
        /// Each branch checks the cap, then materials, and spends the materials before rolling. A
        /// failed roll therefore still consumes them, while No and Max results spend nothing. A
        /// Drop needs a second roll and is possible only at higher levels.
        /// </summary>
        public UpgradeOutcome DoUpgrade(UpgradeId id)
        {
            var me = Player;
            var inv = me.Inventory;
            switch (id)
            {
                case UpgradeId.Weapon:
                    {
                        if (me.WeaponPlus >= 15)
                            return new UpgradeOutcome(UpgradeResult.Max, "무기가 이미 최대 강화입니다");
                        var plus = me.WeaponPlus;
                        var stoneC = (int)Math.Ceiling(2d + plus * 1.5);
                        var oreNeed = (int)Math.Floor(plus / 2d);
                        // Tries tier 1 ore, then tier 2. A result of 0 means neither covers
                        // oreNeed, which blocks the upgrade only when oreNeed is above zero.
                        var bestOre = OreCount(inv, 1) >= oreNeed ? 1 : OreCount(inv, 2) >= oreNeed ? 2 : 0;
                        inv.TryGetValue("stone", out var stoneHave);
                        if (stoneHave < stoneC || (oreNeed > 0 && bestOre == 0))
                            return new UpgradeOutcome(UpgradeResult.No, "강화 재료가 부족합니다");
                        inv["stone"] = stoneHave - stoneC; if (inv["stone"] <= 0) inv.Remove("stone");
                        if (oreNeed > 0) ConsumeOre(inv, bestOre, oreNeed);
                        var rate = Math.Max(0.3, 1d - plus * 0.05);
                        // Example: at +8 the rate is 0.6. On failure, a second roll below 0.25
                        // drops the weapon to +7; otherwise it stays at +8.
                        if (Random01() < rate)
                        {
                            // ApplyGrowth follows every change to WeaponPlus, whether it goes up
                            // or down.
                            me.WeaponPlus += 1; ApplyGrowth();
                            CraftMsg = "무기 강화 +" + me.WeaponPlus + " 성공!";
                            LogAction("⚔", "무기 강화 +" + me.WeaponPlus + " 성공");
                            return new UpgradeOutcome(UpgradeResult.Ok, "무기 강화 +" + me.WeaponPlus + " 성공!");
                        }
                        if (plus >= 6 && Random01() < 0.25f)
                        {
                            me.WeaponPlus = Math.Max(0, me.WeaponPlus - 1); ApplyGrowth();
                            CraftMsg = "강화 실패 — 무기가 +" + me.WeaponPlus + "로 하락!";
                            LogAction("⚔", "무기 강화 실패 하락 → +" + me.WeaponPlus);
                            return new UpgradeOutcome(UpgradeResult.Drop, "강화 실패 — 무기가 +" + me.WeaponPlus + "로 하락했습니다!");
                        }
                        CraftMsg = "강화 실패 (+" + plus + " 유지)";
                        LogAction("⚔", "무기 강화 실패 (+" + plus + " 유지)");
                        return new UpgradeOutcome(UpgradeResult.Fail, "강화 실패 (+" + plus + " 유지)");
                    }
                case UpgradeId.Pick:
                    {
                        if (me.PickTier >= 10)
                            return new UpgradeOutcome(UpgradeResult.Max, "곡괭이가 이미 최대 티어입니다");
                        var tier = me.PickTier; var nt = tier + 1;
                        var oreq = 3 + tier;
                        if (OreCount(inv, nt) < oreq)
                            return new UpgradeOutcome(UpgradeResult.No, "티어 " + nt + " 광석이 부족합니다 (" + oreq + "개 필요)");
                        ConsumeOre(inv, nt, oreq);
                        // Example: at tier 5 this spends 8 ore_T6 with a 0.7 chance. Since tier is
                        // at least 4, a failure then has a 0.3 chance to drop to tier 4.
                        var rate = Math.Max(0.45, 1d - tier * 0.06);
                        if (Random01() < rate)
                        {
                            // PickPower moves by 4 together with the tier. On a drop it is kept at
                            // 9 or more.
                            me.PickTier += 1; me.PickPower += 4f;
                            CraftMsg = "곡괭이 티어 " + me.PickTier + " 개량 성공!";
                            LogAction("⛏", "곡괭이 티어 " + me.PickTier + " 개량 성공");
                            return new UpgradeOutcome(UpgradeResult.Ok, "곡괭이 티어 " + me.PickTier + " 개량 성공!");
                        }
                        if (tier >= 4 && Random01() < 0.3f)
                        {
                            me.PickTier = Math.Max(0, me.PickTier - 1);
                            me.PickPower = Mathf.Max(9f, me.PickPower - 4f);
                            CraftMsg = "개량 실패 — 곡괭이가 티어 " + me.PickTier + "로 하락!";
                            LogAction("⛏", "곡괭이 개량 실패 하락 → 티어 " + me.PickTier);
                            return new UpgradeOutcome(UpgradeResult.Drop, "개량 실패 — 곡괭이가 티어 " + me.PickTier + "로 하락했습니다!");
                        }
                        CraftMsg = "개량 실패 (티어 " + tier + " 유지)";
                        LogAction("⛏", "곡괭이 개량 실패 (티어 " + tier + " 유지)");
                        return new UpgradeOutcome(UpgradeResult.Fail, "개량 실패 (티어 " + tier + " 유지)");
                    }
                // Axe is also the default branch, so any other UpgradeId value is handled as an
                // axe upgrade.
                case UpgradeId.Axe:
                default:
                    {
                        if (me.AxePower >= 30f)
                            return new UpgradeOutcome(UpgradeResult.Max, "도끼가 이미 최대 타격력입니다");
                        int step = MathJs.RoundI((me.AxePower - 10f) / 5f);
                        var wood = 8 + step * 4;
                        var stone = step * 2;
                        inv.TryGetValue("wood", out var wHave);
                        if (wHave < wood) return new UpgradeOutcome(UpgradeResult.No, "나무가 부족합니다 (" + wood + "개 필요)");
                        inv.TryGetValue("stone", out var sHave);
                        // Wood is checked before stone, so only the first shortage is reported.
                        // Nothing is deducted until both checks pass.
                        if (stone > 0 && sHave < stone) return new UpgradeOutcome(UpgradeResult.No, "돌이 부족합니다 (" + stone + "개 필요)");
                        inv["wood"] = wHave - wood; if (inv["wood"] <= 0) inv.Remove("wood");
                        if (stone > 0) { inv["stone"] = sHave - stone; if (inv["stone"] <= 0) inv.Remove("stone"); }
                        var rate = AXE_RATES[Math.Min(step, AXE_RATES.Length - 1)];
                        if (Random01() < rate)
                        {
                            me.AxePower += 5f;
                            CraftMsg = "도끼 개량 성공! (타격 " + me.AxePower + ")";
                            LogAction("\U0001fa93", "도끼 개량 성공 (타격력 " + me.AxePower + ")");
                            return new UpgradeOutcome(UpgradeResult.Ok, "도끼 개량 성공! (타격 " + me.AxePower + ")");
                        }
                        // The pre-roll power is kept for the "unchanged" message.
                        var before = me.AxePower;
                        if (step >= 3 && Random01() < 0.3f)
                        {
                            // A drop never takes power below 10, the base value the step formula
                            // assumes.
                            me.AxePower = Mathf.Max(10f, me.AxePower - 5f);
                            CraftMsg = "개량 실패 — 도끼가 타격 " + me.AxePower + "로 하락!";
                            LogAction("\U0001fa93", "도끼 개량 실패 하락 → 타격력 " + me.AxePower);
                            return new UpgradeOutcome(UpgradeResult.Drop, "개량 실패 — 도끼가 타격 " + me.AxePower + "로 하락했습니다!");
                        }
                        CraftMsg = "개량 실패 (타격 " + before + " 유지)";
                        LogAction("\U0001fa93", "도끼 개량 실패 (타격력 " + before + " 유지)");
                        return new UpgradeOutcome(UpgradeResult.Fail, "개량 실패 (타격 " + before + " 유지)");
                    }
            }
        }


        /// <summary>
        /// The trader's buy list takes each SellList item that Base.Storage holds, offering to buy
        /// the whole stock at the listed price, provided that price is within
        /// Prices.MaxAcceptPrice. For BuyList items whose listed price reaches TraderSellPrice, the
        /// trader sells 1–3 units and charges TraderSellPrice, not the listed price.
        /// </summary>
        TradeOffer MakeDeal()
        {
            var deal = new TradeOffer();
            var buys = deal.Buys; var sells = deal.Sells;
            // 쉘터가 거래 허브 — 판매 목록의 품목을 쉘터 저장소 재고만큼 상인이 사들임.
            for (var i = 0; i < Base.SellList.Count; i++)
            {
                var e = Base.SellList[i]; Base.Storage.TryGetValue(e.Key, out var have);
                // The quantity is a snapshot taken when the offer is made. ConfirmTrade re-reads
                // storage and never sells more than is there at that moment.
                if (have > 0 && e.Price <= Prices.MaxAcceptPrice(e.Key)) buys.Add(new TradeItem(e.Key, have, e.Price));
            }
            for (var i = 0; i < Base.BuyList.Count; i++)
            {
                var e = Base.BuyList[i];
                if (e.Price >= Prices.TraderSellPrice(e.Key))
                    sells.Add(new TradeItem(e.Key, 1 + (int)Math.Floor(Random01() * 3), Prices.TraderSellPrice(e.Key)));
            }
            var rare = Prices.TRADER_OFFER_POOL[(int)Math.Floor(Random01() * Prices.TRADER_OFFER_POOL.Length)];
            var has = false; for (var i = 0; i < sells.Count; i++) if (sells[i].Key == rare) { has = true; break; }
            // The random pool item is added with quantity 1 only when it is not already on the
            // sell list, so it never appears twice.
            if (!has) sells.Add(new TradeItem(rare, 1, Prices.TraderSellPrice(rare)));
            deal.Expire = 30f;
            return deal;
        }
        /// <summary>
        /// The trader's purchases are settled first, so gold earned from them can pay for the
        /// trader's sales in the same deal. Each sale line is bought one unit at a time while gold
        /// lasts, so a short purse gets a partial quantity instead of nothing. All goods move in or
        /// out of Base.Storage, not the player's inventory.
        /// </summary>
        public void ConfirmTrade()
        {
            var deal = TradeOffer; if (deal == null) return;
            var me = Player; var inv = Base.Storage; // 쉘터가 거래 허브 — 매매 재료는 모두 쉘터 저장소로
            var goldBefore = me.Gold;
            var sold = 0; var bought = 0;
            for (var i = 0; i < deal.Buys.Count; i++)
            {
                var b = deal.Buys[i]; inv.TryGetValue(b.Key, out var have); var amt = Math.Min(have, b.Qty);
                if (amt > 0) { inv[b.Key] = have - amt; if (inv[b.Key] <= 0) inv.Remove(b.Key); me.Gold += amt * b.Price; bought += amt; }
            }
            for (var i = 0; i < deal.Sells.Count; i++)
            {
                var b = deal.Sells[i]; var amt = 0;
                for (; amt < b.Qty && me.Gold >= b.Price; amt++) me.Gold -= b.Price;
                if (amt > 0) { inv.TryGetValue(b.Key, out var had); inv[b.Key] = had + amt; sold += amt; }
            }
            // Version is bumped even when no goods moved.
            Base.Version++;
            // "sold" counts units the trader sold to the shelter, and "bought" counts units it
            // bought. The logged gold is the net change across the whole deal.
            if (sold > 0 || bought > 0) PushTradeLog("상인 거래 (구매 " + sold + " · 판매 " + bought + ")", me.Gold - goldBefore);
            TradeOffer = null;
            if (Trader != null) Trader.State = TraderState.Leaving;
            // Whether confirmed or declined, the offer is cleared, the trader is set to leave, and
            // the next arrival is scheduled.
            ScheduleNextTrader();
            Notice = "거래 완료";
        }
        public void DeclineTrade()
        {
            // Declining leaves gold and storage untouched.
            TradeOffer = null;
            if (Trader != null) Trader.State = TraderState.Leaving;
            // 거래를 거절해도 상인은 퇴장함
            ScheduleNextTrader();
        }
        // 다음 상인 도착 예약 — 5~9일 후.
        void ScheduleNextTrader() { TraderNextDay = Time.DayFloat + 5f + Random01() * 4f; }

        // ---------- 발자국 길 ----------
        public int TrailTileCount => _trails.TileCount;
        /// <summary>
        /// These accessors only pass through to _trails.
        /// </summary>
        public float TrailWearAt(int tx, int ty) => _trails.WearAt(tx, ty);
        public int TrailBandAt(int tx, int ty) => _trails.BandAt(tx, ty);

        // 닳은 타일을 길 획으로 승격 — 기존 발자국 길 획은 새 것으로 갈아 끼우고 나머지 획은 유지
        void RebuildTrailStrokes()
        {
            // _trailRebuildBuf is reused. Promote fills it with fresh trail strokes, which go
            // first in the new list, followed by every non-Trail stroke (null entries included) in
            // their previous order. Assigning a new list and bumping PathVersion lets readers
            // detect the change.
            _trailRebuildBuf.Clear();
            _trails.Promote(_trailRebuildBuf);
            var merged = new List<PathStroke>(_trailRebuildBuf.Count + PathStrokes.Count);
            merged.AddRange(_trailRebuildBuf);
            for (var i = 0; i < PathStrokes.Count; i++)
            {
                var s = PathStrokes[i];
                if (s == null || s.Kind != PathKind.Trail) merged.Add(s);
            }
            PathStrokes = merged;
            PathVersion++;
        }
        public void ClearTrails()
        {
            _trails.Clear();
            var removed = false;
            // Only Trail strokes are removed. Walking backwards keeps RemoveAt from skipping
            // entries, and PathVersion changes only if something was removed.
            for (var i = PathStrokes.Count - 1; i >= 0; i--)
                if (PathStrokes[i] != null && PathStrokes[i].Kind == PathKind.Trail) { PathStrokes.RemoveAt(i); removed = true; }
            if (removed) PathVersion++;
        }
        public void SeedTrailsFromStrokes()
        {
            // Both accumulators restart at zero so sweep and rebuild timing begin fresh after
            // seeding.
            _trails.SeedFromStrokes(PathStrokes);
            _trailSweepAcc = 0f;
            _trailRebuildAcc = 0f;
        }
        // 구간을 4 단위 이하 조각으로 나눠 발자국을 남긴다
        public void TrailWalkForCapture(float x0, float y0, float x1, float y1, float weight = 1f)
        {
            if (!TrailsEnabled) return;
            // Wear is recorded only when trails are enabled and this instance has authority.
            if (!IsAuthority) return;
            var dx = x1 - x0; var dy = y1 - y0;
            var len = Mathf.Sqrt(dx * dx + dy * dy);
            if (len <= 1e-05f) return;
            // Example: a segment of length 10 gives 1 + 2 = 3 pieces of about 3.33 each. Segments
            // of length 1e-5 or less are dropped.
            var steps = 1 + (int)(len / 4f);
            var px = x0; var py = y0;
            for (var i = 1; i <= steps; i++)
            {
                var t = (float)i / steps;
                var nx = x0 + dx * t; var ny = y0 + dy * t;
                _trails.Walk(px, py, nx, ny, weight);
                px = nx; py = ny;
            }
        }
        public void TrailPromoteNowForCapture()
        {
            if (!TrailsEnabled) return;
            if (!IsAuthority) return;
            // Resetting the accumulator before the forced rebuild restarts the periodic rebuild
            // count from this moment.
            _trailRebuildAcc = 0f;
            RebuildTrailStrokes();
        }
        // 직접 그린 길 획 아래의 발자국 마모를 지운다
        void AbsorbPathStroke(PathStroke s)
        {
            // Trail strokes and strokes without points are ignored. The first point is erased on
            // its own because the loop below covers only the far end of each segment and the
            // points between.
            if (s == null || s.Kind == PathKind.Trail || s.Pts == null || s.Pts.Count == 0) return;
            var r = s.R;
            var first = s.Pts[0];
            _trails.Erase(first.X, first.Y, r);
            for (var i = 1; i < s.Pts.Count; i++)
            {
                var a = s.Pts[i - 1]; var b = s.Pts[i];
                var dx = b.X - a.X; var dy = b.Y - a.Y;
                var len = Mathf.Sqrt(dx * dx + dy * dy);
                // Erase points are spaced at most half the radius apart, but never closer than
                // 0.2, so the erased discs overlap along the segment.
                var n = 1 + (int)(len / Mathf.Max(0.2f, r * 0.5f));
                // Example: r = 1 and a segment of length 3 give a spacing of 0.5 and n = 7 erase
                // calls from just past a to exactly b.
                for (var k = 1; k <= n; k++) _trails.Erase(a.X + dx * k / n, a.Y + dy * k / n, r);
            }
        }

        // ---------- 재료 발견 ----------
        void NoteDiscovered(string key)
        {
            // DiscoveredMats.Add returns false for a known key, so each material is announced
            // once. Keys missing from Materials.MatByKey are still recorded but produce no notice.
            if (string.IsNullOrEmpty(key)) return;
            if (!DiscoveredMats.Add(key)) return;
            if (!Materials.MatByKey.TryGetValue(key, out var mat)) return;
            Notice = "새 재료: " + mat.Name;
            LogAction("", "새 재료를 알게 됐습니다 — " + mat.Name + " (제작에 쓸 수 있습니다)");
        }
        // 비용 재료를 모두 발견해야 설계가 열린다(비용 없는 설계는 항상 열림)
        public bool IsManualUnlocked(string manualDefType)
        {
            // Unknown def types count as unlocked. Cost entries with a quantity of zero or less do
            // not need to be discovered.
            var def = BaseDefs.Def(manualDefType);
            if (def == null) return true;
            if (def.Cost == null || def.Cost.Count == 0) return true;
            foreach (var kv in def.Cost)
                if (kv.Value > 0 && !DiscoveredMats.Contains(kv.Key)) return false;
            return true;
        }
    }
}
