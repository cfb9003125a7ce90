/*
 * Per-worker job routines for the Sim: fruit picking, farm tending, building, egg foraging and
 * hunting, node gathering, idling, plus site/node finders and a debug monster spawner. The bool
 * job methods share one pattern: haul when the load is full, pick the nearest valid target by
 * squared distance, walk toward it with SimDefs.MoveToward at 2.6×sMul until within reach, then
 * switch to Gather and act only when the worker's cooldown is not positive, re-arming it scaled by
 * wMul. They mutate the shared Nodes, Farmland, Animals and Base collections and bump NodeVersion
 * or FarmVersion when nodes or plots change. Results go to storage through WorkerDeposit or
 * through a carried CarryLoad that _haulToStorage empties.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>
    /// The worker/colonist brain — per-worker AI (finders, gatherers, build, forage, hunt),
    /// pick-by-spec, the shared work-step mutators, worker storage deposit, and the
    /// debug monster spawner.
    /// </summary>
    public partial class Sim
    {
        /// <summary>
        /// Returns true while there is fruit to pick or a load to haul; returns false only when no
        /// fruit tree is near and the worker carries nothing, so the caller can try another job.
        /// </summary>
        bool WorkerPickFruit(WorkerNpc w, float dt, float sMul, float wMul)
        {
            if (w.Load != null && w.Load.N >= HaulCap()) return _haulToStorage(w, dt, sMul);
            // bestD starts at 28², so only trees within 28 tiles of the worker count; comparing
            // squared distances avoids a square root per tree.
            ResourceNode best = null; float bestD = 28 * 28;
            foreach (var n in Nodes)
            {
                if (n.Type != ResourceNodeType.Tree || (n.Fruit ?? 0) <= 0) continue;
                float d = (n.X - w.X) * (n.X - w.X) + (n.Y - w.Y) * (n.Y - w.Y);
                if (d < bestD) { bestD = d; best = n; }
            }
            // With no fruit tree in range, a partial load is still hauled; a null or empty load
            // short-circuits to false without calling _haulToStorage.
            if (best == null) return (w.Load != null && w.Load.N > 0) && _haulToStorage(w, dt, sMul);
            float dist = BaseDefs.Hyp(best.X - w.X, best.Y - w.Y);
            w.FaceTarget = Mathf.Atan2(best.Y - w.Y, best.X - w.X);
            if (dist > 1.3f) { w.State = WorkerState.ToNode; _workerThink(w,"move",dt); SimDefs.MoveToward(w, best.X, best.Y, 2.6f * sMul, dt); return true; }
            w.State = WorkerState.Gather; w.Swing = 0.34f;
            // While the swing cooldown is positive the worker holds the gather pose and returns
            // true without picking.
            if (w.GatherCd > 0) return true;
            w.GatherCd = SimDefs.GATHER_SWING * wMul; _workerThink(w,"gather",dt);
            // A load of another item is hauled away first, so one load never mixes items; a null
            // load, or an empty load of another item, becomes an empty fruit load.
            if (w.Load == null || w.Load.Item != "fruit") { if (w.Load != null && w.Load.N > 0) return _haulToStorage(w, dt, sMul); w.Load = new CarryLoad { Item = "fruit", N = 0 }; }
            // One fruit per swing; FruitDay records the day of the latest pick.
            best.Fruit = (best.Fruit ?? 0) - 1;
            best.FruitDay = Time.DayFloat;
            best.Shake = 0.18f; AnyNodeShaking = true;
            w.Load.N += 1; SpawnFloat(best.X, best.Y, "", FloatKind.Buff, 0xE2402F, null);
            return true;
        }

        /// <summary>
        /// Harvesting ripe plots outranks replanting empty ones; returns false only when neither
        /// exists in range and the worker carries nothing.
        /// </summary>
        bool WorkerTendFarmland(WorkerNpc w, float dt, float sMul, float wMul)
        {
            if (w.Load != null && w.Load.N >= HaulCap()) return _haulToStorage(w, dt, sMul);
            if (Farmland.Count == 0) return (w.Load != null && w.Load.N > 0) && _haulToStorage(w, dt, sMul);
            // priority 1: grown crop → harvest.
            float range = 28f * 28f, best = float.PositiveInfinity; bool haveHarv = false;
            FarmPlot hPlot = null; float hx = 0, hy = 0;
            // priority 2 (no harvest exists): empty plot → replant.
            float best2 = float.PositiveInfinity; bool haveRep = false; long repKey = 0; float rx = 0, ry = 0;
            int tx, ty;
            // One pass finds both the nearest ripe plot and the nearest empty plot within 28 tiles
            // of the worker; plots that are seeded but not yet ripe are skipped. Farmland keys are
            // decoded to tile coordinates by Vec.UnKey2.
            foreach (var kv in Farmland)
            {
                Vec.UnKey2(kv.Key, out tx, out ty);
                float fx = tx, fy = ty;
                var ent = kv.Value;
                float d = (fx - w.X) * (fx - w.X) + (fy - w.Y) * (fy - w.Y);
                if (d > range) continue;
                // A plot is ripe when it has a seed and FarmPlotProgress reaches 1.
                if (!string.IsNullOrEmpty(ent.Seed) && FarmPlotProgress(ent) >= 1f) { if (d < best) { best = d; haveHarv = true; hPlot = ent; hx = fx; hy = fy; } }
                else if (string.IsNullOrEmpty(ent.Seed)) { if (d < best2) { best2 = d; repKey = kv.Key; haveRep = true; rx = fx; ry = fy; } }
            }
            // Any ripe plot in range wins, even if an empty plot is nearer.
            if (haveHarv && hPlot != null) { var harvest = hPlot;
                float dist = BaseDefs.Hyp(hx - w.X, hy - w.Y);
                w.FaceTarget = Mathf.Atan2(hy - w.Y, hx - w.X);
                if (dist > 1.2f) { w.State = WorkerState.ToNode; _workerThink(w, "move", dt); SimDefs.MoveToward(w, hx, hy, 2.6f * sMul, dt); return true; }
                w.State = WorkerState.Gather; w.Swing = 0.36f;
                if (w.GatherCd > 0) return true;
                // Harvest uses a fixed 0.8 × wMul cooldown, while fruit picking and replanting use
                // SimDefs.GATHER_SWING.
                w.GatherCd = 0.8f * wMul; _workerThink(w, "gather", dt);
                string item = Data.Crops.CropItem(harvest.Seed);
                if (w.Load == null || w.Load.Item != item) { if (w.Load != null && w.Load.N > 0) return _haulToStorage(w, dt, sMul); w.Load = new CarryLoad { Item = item, N = 0 }; }
                w.Load.N += 1;
                // Clearing Seed and SeededAt leaves the plot empty, so a later call can pick it
                // for replanting.
                harvest.Seed = null; harvest.SeededAt = null; FarmVersion++;
                // The float icon looks up CROPS with the "crop_" prefix stripped from the item
                // key; a missing definition gives an empty icon.
                Data.CropDef c; string hIco = Data.Crops.CROPS.TryGetValue(item.Replace("crop_",""), out c) && c != null ? c.Icon : "";
                SpawnFloat(hx, hy, hIco, FloatKind.Buff, 0x9ED46A, null);
                return true;
            }
            if (haveRep) {
                float dist = BaseDefs.Hyp(rx - w.X, ry - w.Y);
                w.FaceTarget = Mathf.Atan2(ry - w.Y, rx - w.X);
                if (dist > 1.2f) { w.State = WorkerState.ToNode; _workerThink(w, "move", dt); SimDefs.MoveToward(w, rx, ry, 2.6f * sMul, dt); return true; }
                w.State = WorkerState.Gather; w.Swing = 0.34f;
                if (w.GatherCd > 0) return true;
                w.GatherCd = SimDefs.GATHER_SWING * wMul; _workerThink(w, "gather", dt);
                // The crop index is (truncated |rx*7 + ry*13| + _tick) mod CROP_IDS.Length; e.g.
                // rx=2, ry=3 gives 53, and with _tick=4 and 5 crops, 57 % 5 = 2. The plot is
                // fetched again by repKey and left untouched if absent.
                FarmPlot rep; if (Farmland.TryGetValue(repKey, out rep) && rep != null) { rep.Seed = CROP_IDS[((int)Math.Abs(rx * 7 + ry * 13) + _tick) % CROP_IDS.Length]; rep.SeededAt = Time.DayFloat; FarmVersion++; }
                return true;
            }
            // No ripe or empty plot in range: haul any partial load, else report no work.
            return (w.Load != null && w.Load.N > 0) && _haulToStorage(w, dt, sMul);
        }

        /// Route to and work on a pending construction site: walk to the nearest path tile (or the footprint for a single-block site); on arrival, build it a beat.
        void WorkerGoBuild(WorkerNpc w, Building site, float dt, float sMul, float wMul, bool exhausted)
        {
            // A single-block site is approached at its origin.
            float aimX = site.Gx, aimY = site.Gy;
            // Multi-tile paths are approached at the path tile nearest the worker, so a long road
            // is worked from whichever end is closer.
            if (site.Path != null && site.Path.Count > 1) { // path (road): path the worker to the nearest tile
                float pBest = float.PositiveInfinity;
                for (int i = 0; i < site.Path.Count; i++) { float tx = site.Path[i].X, ty = site.Path[i].Y;
                    float d = (tx - w.X) * (tx - w.X) + (ty - w.Y) * (ty - w.Y); if (d < pBest) { pBest = d; aimX = tx; aimY = ty; } }
            }
            float dx = aimX - w.X, dy = aimY - w.Y; float dist = BaseDefs.Hyp(dx, dy); w.FaceTarget = Mathf.Atan2(dy, dx);
            // Reach grows with the footprint: a footprint of 2 gives 3.5 tiles, a missing
            // footprint 0.6 + 1.5 = 2.1.
            float reach = (site.Footprint ?? 0.6f) + 1.5f;
            // exhausted only changes the thought category to "down"; movement speed is unchanged.
            if (dist > reach) { w.State = WorkerState.ToNode; _workerThink(w, exhausted ? "down" : "move", dt); SimDefs.MoveToward(w, aimX, aimY, 2.6f * sMul, dt); return; }
            w.State = WorkerState.Gather; _workerThink(w, "build", dt);
            // Construction progress is not touched here; on arrival the worker only re-arms the
            // 0.85 × wMul cooldown and the swing.
            if (w.GatherCd <= 0) { w.GatherCd = 0.85f * wMul; w.Swing = 0.34f; }
        }

        /// Go collect animal food: prefer eggs lying near the base. If there are none,
        /// hunt nearby adult animals.
        bool WorkerForageFood(WorkerNpc w, float dt, float sMul, float wMul)
        {
            // Eggs are searched around the base, not around the worker.
            Vec2 home = WorkerHome();
            // 1. Seek eggs near the base.
            Animal chicken = null; float cBest = float.PositiveInfinity;
            // Eggs further than 34 tiles from home are ignored, however close they are to the
            // worker.
            const float cR = 34f;
            for (int i = 0; i < Animals.Count; i++) {
                var a = Animals[i]; if (a.Stage != AnimalStage.Egg) continue;
                if ((a.X - home.X) * (a.X - home.X) + (a.Y - home.Y) * (a.Y - home.Y) > cR * cR) continue;
                float d = (a.X - w.X) * (a.X - w.X) + (a.Y - w.Y) * (a.Y - w.Y); if (d < cBest) { cBest = d; chicken = a; }
            }
            if (chicken != null) {
                float dx = chicken.X - w.X, dy = chicken.Y - w.Y; w.FaceTarget = Mathf.Atan2(dy, dx);
                float dist = BaseDefs.Hyp(dx, dy);
                // Within 1.3 tiles an egg is taken at once, with no cooldown, and deposited
                // directly instead of being carried.
                if (dist <= 1.3f) {
                    // IndexOf guards against the egg already being gone from Animals.
                    int idx = Animals.IndexOf(chicken);
                    if (idx >= 0) Animals.RemoveAt(idx);
                    WorkerDeposit("egg", 1);
                    SpawnFloat(chicken.X, chicken.Y, "+1", FloatKind.Buff, 0xFFF0A0, "");
                    _workerThink(w, "egg", dt);
                    w.State = WorkerState.Gather; w.Swing = 0.30f;
                } else {
                    w.State = WorkerState.ToNode; _workerThink(w, "egg", dt);
                    SimDefs.MoveToward(w, chicken.X, chicken.Y, 2.6f * sMul, dt);
                }
                return true;
            }
            // 2. No eggs: hunt Adult animals (meat), within 28-tile radius.
            Animal adult = null; float bBest = float.PositiveInfinity;
            // Prey must be an adult, untamed, not a pet, within 28 tiles of the worker and not in
            // a pen.
            for (int i = 0; i < Animals.Count; i++) {
                var a = Animals[i]; if (a.Stage != AnimalStage.Adult || a.Tamed || a.Pet) continue;
                float d = (a.X - w.X) * (a.X - w.X) + (a.Y - w.Y) * (a.Y - w.Y);
                // Rejecting animals no closer than the current best happens before PenFor, so the
                // pen lookup runs only for candidates that would win.
                if (d > 28 * 28 || d >= bBest) continue;
                if (PenFor(a) != null) continue;
                bBest = d; adult = a;
            }
            if (adult != null) {
                float ax = adult.X - w.X, ay = adult.Y - w.Y; w.FaceTarget = Mathf.Atan2(ay, ax);
                float ad = BaseDefs.Hyp(ax, ay);
                _workerThink(w, "hunt", dt);
                if (ad > 1.2f) { w.State = WorkerState.ToNode; SimDefs.MoveToward(w, adult.X, adult.Y, 2.6f * sMul, dt); }
                else {
                    w.State = WorkerState.Gather;
                    if (w.AttackCd <= 0) {
                        // Each strike deals 6 to 9 damage, gated by AttackCd, and makes the animal
                        // flee for 1.2 seconds.
                        adult.Hp -= 6f + SimDefs.Random01() * 3f; adult.HitFlash = 0.12f;
                        adult.State = AnimalState.Flee; adult.StateT = 1.2f;
                        w.Swing = 0.34f;
                        w.AttackCd = 1f * wMul;
                        SpawnHit(adult.X, adult.Y, 0xC09A7A, 4, ax, ay, 1.2f);
                        if (adult.Hp <= 0) {
                            // The species definition supplies the meat count, deposited as at
                            // least 1, and the name for the action log line.
                            var ad2 = FenleZo.Sim.Animals.ANIMAL_DEFS[adult.Species];
                            int idx = Animals.IndexOf(adult); if (idx >= 0) Animals.RemoveAt(idx);
                            if (adult.Species == AnimalSpecies.Chicken || adult.Species == AnimalSpecies.Duck) {
                                int fc = adult.Species == AnimalSpecies.Duck ? 0xEFE3BC : 0xF4F4F4;
                                SpawnFeathers(adult.X, adult.Y, fc, 8);
                            }
                            SpawnGrave(adult);
                            WorkerDeposit("meat", (int)Mathf.Max(1, ad2.Meat));
                            SpawnFloat(adult.X, adult.Y, "", FloatKind.Buff, 0xFFAE5A, null);
                            LogAction("", "일꾼 " + w.Name + "이(가) " + ad2.Name + "을(를) 수렵해 고기를 저장고에 넣었다");
                            // Clearing TargetId makes the worker pick a new target next time.
                            w.TargetId = null;
                        }
                    }
                }
                return true;
            }
            // No egg and no prey: no forage work.
            return false;
        }

        /// <summary>
        /// Walks home at 1.4 × mul only when more than 3.5 tiles away; facing changes only while
        /// walking.
        /// </summary>
        void WorkerIdle(WorkerNpc w, Vec2 home, float dt, float mul = 1.0f)
        {
            w.State = WorkerState.Idle;
            float hdx = home.X - w.X, hdy = home.Y - w.Y;
            if (BaseDefs.Hyp(hdx, hdy) > 3.5f) { SimDefs.MoveToward(w, home.X, home.Y, 1.4f * mul, dt); w.FaceTarget = Mathf.Atan2(hdy, hdx); }
        }

        /// Sets the worker's thought emoji and (if cat changed, cooled down, or a new
        /// thought is needed) rolls a new one from Data.WorkerThoughts.PickWorkerThought.
        void _workerThink(WorkerNpc w, string cat, float dt)
        {
            // The emoji is refreshed every call, but the text is rerolled only when the category
            // changes, the 8–16 second cooldown runs out, or the text is empty. Passing _wkRng by
            // ref advances the shared thought random state.
            string em;
            w.Thought = Data.WorkerThoughts.WORKER_THOUGHT_EMOJI.TryGetValue(cat, out em) ? em : "";
            w.ThoughtCd -= dt;
            if (w.ThoughtCat != cat || w.ThoughtCd <= 0 || string.IsNullOrEmpty(w.ThoughtText)) {
                w.ThoughtText = Data.WorkerThoughts.PickWorkerThought(cat, ref _wkRng);
                w.ThoughtCat = cat;
                w.ThoughtCd = 8f + SimDefs.Random01() * 8f;
            }
        }

        /// <summary>
        /// Returns the unfinished site (Cprog set and below 1) nearest the worker among those whose
        /// origin lies within WORKER_WORK_R of home, or null. Distance uses the site origin, not
        /// its path tiles as WorkerGoBuild does.
        /// </summary>
        Building FindConstructSite(WorkerNpc w)
        {
            Vec2 home = WorkerHome(); const float rr = WORKER_WORK_R * WORKER_WORK_R;
            Building best = null; float bestD = float.PositiveInfinity;
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                if (b.Cprog == null || b.Cprog.Value >= 1f) continue;
                float hx = b.Gx - home.X, hy = b.Gy - home.Y; if (hx*hx + hy*hy > rr) continue;
                float dx = b.Gx - w.X, dy = b.Gy - w.Y; float d = dx*dx + dy*dy;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Finds the unfinished site nearest to (tx, ty) within footprint + 1.7 tiles, measuring
        /// paths by their nearest tile. Returns false if the player is dead or no site qualifies;
        /// otherwise sets a Build command at the site origin and clears or creates the command
        /// queue.
        /// </summary>
        public bool OrderBuild(float tx, float ty)
        {
            var p = Player;
            if (p.Dead) return false;
            Building best = null; float bestD = float.PositiveInfinity;
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                if (b.Cprog == null || b.Cprog.Value >= 1f) continue;
                float sx;
                if (b.Path != null && b.Path.Count > 1) { float pb = float.PositiveInfinity; for (int j = 0; j < b.Path.Count; j++) { float px = b.Path[j].X, py = b.Path[j].Y; float dd = (px - tx) * (px - tx) + (py - ty) * (py - ty); if (dd < pb) pb = dd; } sx = pb; }
                else { sx = (b.Gx - tx) * (b.Gx - tx) + (b.Gy - ty) * (b.Gy - ty); }
                float reach = (((b.Footprint ?? 0.6f)) + 1.7f);
                if (sx < reach * reach && sx < bestD) { bestD = sx; best = b; }
            }
            if (best == null) return false;
            p.Cmd = CmdType.Build; p.CmdX = best.Gx; p.CmdY = best.Gy; if (p.CmdQueue != null) p.CmdQueue.Clear(); else p.CmdQueue = new List<QueuedCmd>();
            return true;
        }

        ResourceNode WorkerFindNode(WorkerNpc w, HashSet<int> claimed = null)
        {
            Vec2 home = WorkerHome();
            const float homeRR = WORKER_WORK_R * WORKER_WORK_R, roamRR = WORKER_WORK_R_FAR * WORKER_WORK_R_FAR; // within 28 tiles of base; else a 70-tile roam range
            // Any spec other than Woodcutting or Mining maps to Stone.
            ResourceNodeType specType = w.Spec == WorkerSpec.Woodcutting ? ResourceNodeType.Tree : (w.Spec == WorkerSpec.Mining ? ResourceNodeType.Ore : ResourceNodeType.Stone);
            // Skips broken, claimed and unreachable nodes and anything not a tree, stone or ore;
            // radius is a squared distance measured from home, while the winner is the node
            // nearest the worker.
            ResourceNode Nearest(bool specOnly, float radius) { ResourceNode b = null; float bd = float.PositiveInfinity;
            for (int i = 0; i < Nodes.Count; i++) { var n = Nodes[i]; if (n.Hp <= 0) continue; if (claimed != null && claimed.Contains(n.Id)) continue; if (_unreachNodes.ContainsKey(n.Id)) continue;
                if (n.Type != ResourceNodeType.Tree && n.Type != ResourceNodeType.Stone && n.Type != ResourceNodeType.Ore) continue;
                // A single-resource job restricts the node type regardless of spec.
                if (w.Job == WorkerJob.Wood && n.Type != ResourceNodeType.Tree) continue; if (w.Job == WorkerJob.Stone && n.Type != ResourceNodeType.Stone) continue; if (w.Job == WorkerJob.Ore && n.Type != ResourceNodeType.Ore) continue;
                if (specOnly && n.Type != specType) continue;
                float dx = n.X - home.X, dy = n.Y - home.Y; if (dx * dx + dy * dy > radius) continue;
                float dxp = n.X - w.X, dyp = n.Y - w.Y; float d = dxp * dxp + dyp * dyp; if (d < bd) { bd = d; b = n; } } return b; }
            // For an All job the search falls back in order: spec type near home, any type near
            // home, spec type in roam range, any type in roam range.
            if (w.Job == WorkerJob.All)
                return Nearest(true, homeRR) ?? Nearest(false, homeRR) ?? Nearest(true, roamRR) ?? Nearest(false, roamRR);
            // Fixed jobs ignore spec and only widen from the home radius to the roam radius.
            return Nearest(false, homeRR) ?? Nearest(false, roamRR);
        }

        /// <summary>
        /// True when the node type is the one the worker's spec is tuned for.
        /// </summary>
        bool WorkerSpecMatch(WorkerNpc w, ResourceNode n)
        { return (w.Spec == WorkerSpec.Woodcutting && n.Type == ResourceNodeType.Tree) ||
                 (w.Spec == WorkerSpec.Mining && n.Type == ResourceNodeType.Ore) ||
                 (w.Spec == WorkerSpec.Quarry && n.Type == ResourceNodeType.Stone); }

        void WorkerGatherStep(WorkerNpc w, ResourceNode n) {
            bool match = WorkerSpecMatch(w, n);
            // Damage example: a tree hit by a matching spec with Gather aptitude takes 2.2 × 1.6 ×
            // 1.35 ≈ 4.75; a non-matching stone hit takes 2.
            float dmg = (n.Type == ResourceNodeType.Tree ? 2.2f : 2f) * (match ? 1.6f : 1f) * (w.Apt == Aptitude.Gather ? 1.35f : 1f);
            n.Hp -= dmg; n.Shake = 0.3f; n.HitFlash = 0.1f; AnyNodeShaking = true;
            if (n.Type == ResourceNodeType.Tree) SpawnLeaves(n.X, n.Y, 2);
            SpawnGatherDebris(n, false);
            string kind = n.Type == ResourceNodeType.Tree ? "wood" : (n.Type == ResourceNodeType.Ore ? "ore" : "stone");
            if (n.Hp <= 0) {
                // Yield is 3 for trees and 2 otherwise, plus 1 for a spec match and 1 for Gather
                // aptitude, so 2 to 5 items; ore also yields 1 stone.
                int qty = n.Type == ResourceNodeType.Tree ? 3 : 2; if (match) qty += 1; if (w.Apt == Aptitude.Gather) qty += 1;
                WorkerDeposit(SimDefs.ItemKey(n.Type, n.Tier), qty);
                if (n.Type == ResourceNodeType.Ore) WorkerDeposit("stone", 1);
                // Falling-tree animations are capped at 24; past the cap a felled tree simply
                // disappears.
                if (n.Type == ResourceNodeType.Tree && FallingTrees.Count < 24) {
                    float dir = Mathf.Atan2(n.Y - w.Y, n.X - w.X);
                    // Atan2 is checked for NaN or infinity; a random fall direction replaces it,
                    // then jitter of ±0.3 radians is added.
                    if (float.IsNaN(dir) || float.IsInfinity(dir)) dir = SimDefs.Random01() * Mathf.PI * 2f;
                    dir += (SimDefs.Random01() - 0.5f) * 0.6f;
                    FallingTrees.Add(new FallingTree { X = n.X, Y = n.Y, Dir = dir, T = 0f, Dur = 1.5f, Charred = n.Charred });
                } else if (n.Type == ResourceNodeType.Stone || n.Type == ResourceNodeType.Ore) SpawnRolledRock(n);
                // The node leaves Nodes and the unreachable map, so finders stop returning it.
                int idx = Nodes.IndexOf(n); if (idx >= 0) Nodes.RemoveAt(idx); _unreachNodes.Remove(n.Id);
                // Harvested records the tile with a Unix-millisecond timestamp, except for nodes
                // whose ChunkKey is "planted" or "base".
                if (n.ChunkKey != "planted" && n.ChunkKey != "base") Harvested[TileKey((int)n.X, (int)n.Y)] = new HarvestedNode(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), n.Type);
                NodeVersion++; w.TargetId = null; w.Carry += qty;
                var brk = new FenleZo.Core.SfxEvent { Type = FenleZo.Core.SfxType.NodeBreak, X = n.X, Y = n.Y, HasPos = true, Kind = kind };
                FenleZo.Core.Events.Emit(ref brk);
            }
            else { var hit = new FenleZo.Core.SfxEvent { Type = FenleZo.Core.SfxType.Hit, X = n.X, Y = n.Y, HasPos = true, Kind = kind }; FenleZo.Core.Events.Emit(ref hit); }
        }

        /// <summary>
        /// Adds to base storage when it exists, otherwise to the player's inventory; a missing key
        /// starts from 0.
        /// </summary>
        void WorkerDeposit(string item, int qty) { if (Base.HasStorage()) { int c; Base.Storage[item] = (Base.Storage.TryGetValue(item, out c) ? c : 0) + qty; } else { var p = Player; int c; p.Inventory[item] = (p.Inventory.TryGetValue(item, out c) ? c : 0) + qty; } }

        /// <summary>
        /// Places a monster at dist tiles from the local player in a random direction and marks it
        /// aggro so it engages immediately.
        /// </summary>
        public Monster DebugSpawnMonster(MonsterKind kind = MonsterKind.Slime, float dist = 3)
        {
            var player = LocalPlayer;
            float ang = SimDefs.Random01() * Mathf.PI * 2f;
            float mx = player.X + Mathf.Cos(ang) * dist;
            float my = player.Y + Mathf.Sin(ang) * dist;
            var m = Entities.MakeMonster(mx, my, MonsterTier.Normal, "debug", kind, -1);
            m.Aggro = true; Monsters.Add(m); return m;
        }
    }
}
