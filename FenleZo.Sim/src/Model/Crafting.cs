/*
 * Facility crafting runs in three steps. QueueCraft works out how many runs the carried and stored
 * materials allow, pays for each run, and appends one CraftJob per run to the host's Jobs.
 * TickCraft advances only the head job; when its time runs out, it adds the recipe result to
 * Output. CollectOutput then moves Output into the bag. Each step looks the recipe up again by
 * host type and id, so a finished job whose id no longer resolves is dropped without output.
 */
using System;
using System.Collections.Generic;

namespace FenleZo.Sim
{
    /// <summary>제작 대기열 한 칸 — 레시피 id와 남은 시간(T)·총 시간(Ttot).</summary>
    public class CraftJob
    {
        public string Recipe;
        public float T;
        public float Ttot;

        public CraftJob() { }
        public CraftJob(string recipe, float t, float ttot) { Recipe = recipe; T = t; Ttot = ttot; }
    }

    /// <summary>시설(거점 모닥불·건물)의 레시피 제작 — 재료 차감 후 대기열 적재, 시간이 지나면 출력함으로.</summary>
    public static class Crafting
    {
        /// <summary>이 시설 종류의 레시피 rid. 없으면 null.</summary>
        public static Recipe JobRecipe(string hostType, string rid)
        {
            if (rid == null) return null;
            var list = Recipes.RecipesFor(hostType);
            for (int i = 0; i < list.Count; i++) if (list[i].Id == rid) return list[i];
            return null;
        }

        /// <summary>
        /// A missing dictionary, a null key or an absent key all count as 0, so callers can read
        /// and increment without checks.
        /// </summary>
        static int Count(Dictionary<string, int> d, string k) => d != null && k != null && d.TryGetValue(k, out var v) ? v : 0;

        /// <summary>
        /// 레시피 qty번을 대기열에 올린다 — 소지+창고로 낼 수 있는 만큼만, 소지에서 먼저 차감.
        /// 올린 개수를 반환한다(레시피가 없거나 재료가 없으면 0).
        /// </summary>
        public static int QueueCraft(ICraftHost host, string hostType, string rid, int qty, Dictionary<string, int> inv, Dictionary<string, int> store)
        {
            if (host == null || inv == null) return 0;
            var rc = JobRecipe(hostType, rid);
            if (rc == null) return 0;
            // Starts unbounded. Inputs with a Qty of zero or less set no limit, so a recipe with
            // no positive input can be queued qty times. Example: a recipe needing 3 berry, with 4
            // carried and 5 stored, allows (4+5)/3 = 3 runs.
            int can = int.MaxValue;
            for (int i = 0; i < rc.Inputs.Count; i++)
            {
                var inp = rc.Inputs[i];
                if (inp.Qty <= 0) continue;
                can = Math.Min(can, (Count(inv, inp.Item) + Count(store, inp.Item)) / inp.Qty);
            }
            // A negative qty becomes 0, and a request for 5 runs when only 3 are affordable queues
            // 3.
            int done = Math.Min(Math.Max(0, qty), can);
            if (done <= 0) return 0;
            float time = Recipes.RecipeTime(rc);
            if (host.Jobs == null) host.Jobs = new List<CraftJob>();
            for (int n = 0; n < done; n++)
            {
                // Inputs that name the same item twice are summed into one cost entry before
                // paying.
                var c = new Dictionary<string, int>();
                for (int i = 0; i < rc.Inputs.Count; i++) c[rc.Inputs[i].Item] = Count(c, rc.Inputs[i].Item) + rc.Inputs[i].Qty;
                BaseSystem.PayCost(inv, store, c);
                host.Jobs.Add(new CraftJob(rc.Id, time, time));
            }
            return done;
        }

        /// <summary>맨 앞 작업만 시간이 흐른다 — 끝나면 결과물을 출력함(Output)에 쌓고 빠진다.</summary>
        public static void TickCraft(ICraftHost host, string hostType, float dt)
        {
            if (host == null || host.Jobs == null || host.Jobs.Count == 0) return;
            var job = host.Jobs[0];
            // Any dt beyond what the head job needed is not carried into the next job, which only
            // starts counting on a later call.
            job.T -= dt;
            if (job.T > 0f) return;
            host.Jobs.RemoveAt(0);
            var rc = JobRecipe(hostType, job.Recipe);
            if (rc == null || rc.Result == null) return;
            if (host.Output == null) host.Output = new Dictionary<string, int>();
            // A result quantity of 0 or less still adds one item.
            host.Output[rc.Result.Item] = Count(host.Output, rc.Result.Item) + Math.Max(1, rc.Result.Qty);
        }

        /// <summary>출력함을 전부 가방으로 옮기고 옮긴 {아이템:개수}를 반환한다.</summary>
        public static Dictionary<string, int> CollectOutput(ICraftHost host, Dictionary<string, int> inv)
        {
            var got = new Dictionary<string, int>();
            if (host == null || host.Output == null) return got;
            foreach (var kv in host.Output)
            {
                if (kv.Value <= 0) continue;
                inv[kv.Key] = Count(inv, kv.Key) + kv.Value;
                got[kv.Key] = kv.Value;
            }
            // Clearing also discards the entries of zero or less that were skipped above.
            host.Output.Clear();
            return got;
        }
    }
}
