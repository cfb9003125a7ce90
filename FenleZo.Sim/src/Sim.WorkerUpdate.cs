/*
 * Runs the per-tick simulation passes for fenced pens, caught creatures, tree spreading, the
 * travelling trader, quest offers and workers. Each pass works on shared `Sim` state: the `Base`
 * layout, resource `Nodes` and `Plantings`, the worker list and the game time. Several scratch
 * lists (`_petPenScan`, `_gatherTrees`, `_wkClaimed`, …) are reused and cleared at the start of
 * each use instead of being allocated every tick. Movement goes through `SimDefs.MoveToward`,
 * which reads global navigation flags. Each pass therefore sets those flags just before it moves
 * anything, and the trader pass resets them afterwards.
 */
using System;
using System.Collections.Generic;
using RF = FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using FenleZo.Build;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        // ===== PEN/PEN(pets) =====
        void UpdatePenMarkers()
        {
            // The pen scan is skipped unless the base layout changed since the last scan.
            // `Base.Version` is cached in `_penMarkerVer`, so the scan costs nothing on ticks
            // where no fence was added or removed.
            if (Base.Version == _penMarkerVer) return;
            _penMarkerVer = Base.Version;
            var tiles = Base.FenceTiles();
            // Fewer than four fence tiles cannot enclose a region, so all markers are dropped at
            // once.
            if (tiles.Count < 4) { PenMarkers.Clear(); return; }
            int minX = int.MaxValue, minY = int.MaxValue, maxX=int.MinValue, maxY=int.MinValue;
            // The fence bounding box limits which tiles can seed a flood fill. The fill itself may
            // step outside the box, and that is how an unenclosed region grows until it hits
            // `PEN_MAX_TILES`.
            for (int i=0;i<tiles.Count;i++){ var t=tiles[i]; if(t.X<minX)minX=t.X; if(t.X>maxX)maxX=t.X; if(t.Y<minY)minY=t.Y; if(t.Y>maxY)maxY=t.Y; }
            // `seen` is shared by all seeds, so each connected open region is flooded only once,
            // no matter how many of its tiles lie inside the bounding box.
            var seen=new HashSet<int>();
            var scans=_petPenScan; scans.Clear();
            for (int y=minY;y<=maxY;y++) for (int x=minX;x<=maxX;x++){
                int k=TileKey(x,y);
                if (seen.Contains(k) || Base.IsFenceBlocking(x,y)) continue;
                var inner=new HashSet<int>();
                // mark flood tiles in seen
                var floodTiles=_petFloodTiles; floodTiles.Clear();
                // An explicit stack gives an iterative depth-first flood. Duplicate pushes are
                // possible, and the `inner.Contains` check at pop time discards them.
                var stack=_petFloodStack; stack.Clear(); stack.Add(new RF.Int2(x,y));
                bool closed=true; long sx=0; long sy=0;
                while (stack.Count>0){
                    var t=stack[stack.Count-1]; stack.RemoveAt(stack.Count-1);
                    int tk=TileKey(t.X,t.Y);
                    if(inner.Contains(tk))continue;
                    inner.Add(tk); seen.Add(tk); floodTiles.Add(t); sx+=t.X; sy+=t.Y;
                    // A region larger than `PEN_MAX_TILES` counts as open, meaning the fence does
                    // not close it. The break leaves only the tiles visited so far marked in
                    // `seen`, so later seeds from the same open area can flood it again and will
                    // also be rejected.
                    if(inner.Count>SimDefs.PEN_MAX_TILES){ closed=false; break; }
                    // Only the first four entries of `DIRS8` are followed. Fence-blocking tiles
                    // stop the fill.
                    for(int di=0;di<4;di++){ int nx=t.X+SimDefs.DIRS8[di].X, ny=t.Y+SimDefs.DIRS8[di].Y;
                        if(Base.IsFenceBlocking(nx,ny))continue;
                        if(inner.Contains(TileKey(nx,ny)))continue;
                        stack.Add(new RF.Int2(nx,ny));
                    }
                }
                // An enclosed region is dropped unless it has at least PEN_MIN_TILES tiles.
                if(!closed||inner.Count<SimDefs.PEN_MIN_TILES)continue;
                // The marker goes on the region tile closest to the average position. For tiles
                // (0,0), (1,0), (0,1) the mean is (0.33,0.33), so (0,0) wins at squared distance
                // 0.22 against 0.56 for the others. Ties keep the earlier tile because the
                // comparison is strict.
                float cxAvg=(float)sx/floodTiles.Count, cyAvg=(float)sy/floodTiles.Count;
                int cxTile=floodTiles[0].X, cyTile=floodTiles[0].Y; float bd=float.PositiveInfinity;
                for(int ti=0;ti<floodTiles.Count;ti++){
                    float d=(floodTiles[ti].X-cxAvg)*(floodTiles[ti].X-cxAvg)+(floodTiles[ti].Y-cyAvg)*(floodTiles[ti].Y-cyAvg);
                    if(d<bd){bd=d;cxTile=floodTiles[ti].X;cyTile=floodTiles[ti].Y;}
                }
                scans.Add(new PenScan{Cx=cxTile,Cy=cyTile,Tiles=inner.Count,Set=inner});
            }
            var keepMarkers=_petKeepMarkers; keepMarkers.Clear();
            var keep=new bool[scans.Count];
            // Existing markers are matched to the new regions so a pen keeps its `Id` and position
            // across rescans.
            for(int m=0;m<PenMarkers.Count;m++){
                var old=PenMarkers[m];
                // The old marker's rounded tile is looked up in each region's `Set`.
                int oldKey=TileKey(RF.MathJs.RoundI(old.X),RF.MathJs.RoundI(old.Y));
                int idx=-1;
                // `keep` stops two old markers from claiming the same region. The first old marker
                // in list order wins, and any later one in that region is dropped.
                for(int si=0;si<scans.Count;si++) if(!keep[si] && scans[si].Set.Contains(oldKey)){idx=si;break;}
                // A matched marker keeps its original X, Y and `Id`; only the tile count is
                // refreshed. Old markers whose region vanished or became open are not carried
                // over.
                if(idx>=0){ keep[idx]=true; old.Tiles=scans[idx].Tiles; keepMarkers.Add(old); }
            }
            for(int si=0;si<scans.Count;si++) if(!keep[si]){
                var sc=scans[si];
                // Each region without a surviving marker gets a new one with a fresh, increasing
                // `_penMarkerId`.
                keepMarkers.Add(new PenMarker{ Id=_penMarkerId++, X=sc.Cx, Y=sc.Cy, Tiles=sc.Tiles });
            }
            // `PenMarkers` is rebuilt in place from the scratch list, so any outside reference to
            // the list object stays valid.
            PenMarkers.Clear();
            for(int i=0;i<keepMarkers.Count;i++) PenMarkers.Add(keepMarkers[i]);
            keepMarkers.Clear();
        }

        // ===== catch-release =====
        void UpdateCaught(float dt) {
            // The loop runs from the end down, so the indices still to be visited stay correct if
            // `ReleaseCaught(i)` takes entry i out of `Caught`.
            for (int i = Caught.Count - 1; i >= 0; i--)
            { Caught[i].T -= dt; if (Caught[i].T <= 0) ReleaseCaught(i); }
        }

        // ===== tree breeding (biome system forestation) =====
        void UpdateTreeBreeding(float dt) {
            // Breeding runs once per `TREE_BREED_INTERVAL` seconds of accumulated `dt`, not every
            // tick.
            _treeBreedCd -= dt;
            if (_treeBreedCd > 0) return;
            _treeBreedCd = SimDefs.TREE_BREED_INTERVAL;
            var trees=_gatherTrees; trees.Clear();
            for(int ti=0;ti<Nodes.Count;ti++) if (Nodes[ti].Type == RF.ResourceNodeType.Tree) trees.Add(Nodes[ti]);
            int tc = trees.Count; if (tc == 0) return;
            // At most `TREE_BREED_SAMPLE` trees are examined per interval. For example, with 3
            // trees and a sample of 5, only 3 are checked.
            int clusters = Math.Min(SimDefs.TREE_BREED_SAMPLE, tc);
            for (int c = 0; c < clusters; c++){
                // `_treeBreedIdx` walks the tree list round-robin across intervals. Taking it
                // modulo `tc` keeps it in range after trees are cut and the list shrinks.
                var t=trees[_treeBreedIdx % tc]; _treeBreedIdx = (_treeBreedIdx + 1) % tc;
                float tx=t.X, ty=t.Y;
                // The neighbour count skips the tree itself by reference and uses a square window,
                // not a circle.
                int near=0; for(int ti=0;ti<trees.Count;ti++){ var o=trees[ti]; if(o!=t && Math.Abs(o.X-tx)<=SimDefs.TREE_NEIGHBOR_RANGE && Math.Abs(o.Y-ty)<=SimDefs.TREE_NEIGHBOR_RANGE) near++; }
                if (near < SimDefs.TREE_NEIGHBOR_MIN) continue; // only inside dense clusters
                // The local density counts the tree itself plus saplings within 3 tiles. Breeding
                // stops once this reaches TREE_AREA_CAP.
                int local=0; for(int ti=0;ti<trees.Count;ti++){ var o=trees[ti]; if(Math.Abs(o.X-tx)<=SimDefs.TREE_AREA_RADIUS && Math.Abs(o.Y-ty)<=SimDefs.TREE_AREA_RADIUS) local++; }
                for(int pi=0;pi<Plantings.Count;pi++){ var p=Plantings[pi]; if(Math.Abs(p.X-tx)<=SimDefs.TREE_AREA_RADIUS && Math.Abs(p.Y-ty)<=SimDefs.TREE_AREA_RADIUS) local++; }
                if (local >= SimDefs.TREE_AREA_CAP) continue;
                // Even a dense, uncrowded cluster sprouts only with chance `TREE_SPROUT_PROB` per
                // check.
                if (SimDefs.Random01() > SimDefs.TREE_SPROUT_PROB) continue;
                var cands=_gatherCands; cands.Clear();
                // The 5×5 block around the tree, minus its centre, gives up to 24 candidate tiles.
                // A tile is dropped if a resource node or planting sits exactly on it, or if the
                // base blocks it.
                for(int dx=-2;dx<=2;dx++) for(int dy=-2;dy<=2;dy++){
                    if(dx==0&&dy==0)continue;
                    int gx = RF.MathJs.RoundI(tx)+dy, gy = RF.MathJs.RoundI(ty)+dx;
                    bool occ=false; for(int ni=0;ni<Nodes.Count;ni++) if(Nodes[ni].X==gx&&Nodes[ni].Y==gy){occ=true;break;}
                    if(!occ) for(int pi=0;pi<Plantings.Count;pi++) if(Plantings[pi].X==gx&&Plantings[pi].Y==gy){occ=true;break;}
                    if(!occ && !Base.IsBlocked(gx,gy)) cands.Add(new RF.Int2(gx,gy));
                }
                if(cands.Count==0)continue;
                // One free tile is picked uniformly at random.
                var pick = cands[(int)Math.Floor(SimDefs.Random01() * cands.Count)];
                float now = Time.DayFloat;
                // The sapling records game days as floats and matures `GROW_DAYS` after the
                // current day.
                Plantings.Add(new Planting{ Id=_nextPlantId++, X=pick.X, Y=pick.Y, Kind=PlantingKind.Tree, PlantedDay=now, MatureDay=now+SimDefs.GROW_DAYS });
                // `NodeVersion` is bumped so code that caches node or planting layouts sees the
                // change.
                NodeVersion++;
            }
        }

        // ===== travelling trader =====
        void UpdateTrader(float dt) {
            // With no main base there is nowhere to spawn or walk to, so nothing runs, not even
            // the departure of an existing trader.
            var main=Base.MainBase; if(main==null)return;
            if (Trader == null) {
                // A trader appears only once storage exists and the day has reached
                // `TraderNextDay`. This method never advances that day itself.
                if (Base.HasStorage() && Time.DayFloat >= TraderNextDay) {
                    // The trader spawns on a circle of radius 16 around the main base,
                    // at a random angle. It aims for the tile two to the right of the base centre.
                    float ang=SimDefs.Random01()*(float)Math.PI*2; float r=16f;
                    int tx0=RF.MathJs.RoundI(main.X+(float)Math.Cos(ang)*r);
                    int ty0=RF.MathJs.RoundI(main.Y+(float)Math.Sin(ang)*r);
                    // `Px`/`Py` start equal to X/Y, so the first frame has no movement delta.
                    Trader=new Trader{ X=tx0,Y=ty0,Px=tx0,Py=ty0, Tx=RF.MathJs.RoundI(main.X)+2,Ty=RF.MathJs.RoundI(main.Y), State=TraderState.Incoming };
                }
                return;
            }
            var tr=Trader; tr.Px=tr.X; tr.Py=tr.Y;
            // `MoveToward` reads these global flags. The trader may swim, and BFS pathing is on.
            // The `finally` below puts every flag back so later movers in the same tick do not
            // inherit swimming.
            SimDefs.SwimAllowed=true; SimDefs.RideShipMode=false; SimDefs.RideLandMode=false; SimDefs.BfsEnabled=true;
            try {
            // Incoming walks to the base and then switches to Trading with a fresh `MakeDeal`
            // offer. While Trading, the offer's `Expire` counts down and `DeclineTrade` runs when
            // it hits zero. Once no offer is left, the trader moves to Leaving.
            if (tr.State == TraderState.Incoming) {
                // The target is refreshed every tick, so the trader follows the base's current
                // centre.
                tr.Tx = RF.MathJs.RoundI(main.X)+2; tr.Ty = RF.MathJs.RoundI(main.Y);
                SimDefs.MoveToward(tr, tr.Tx, tr.Ty, 3.2f, dt);
                // Arrival needs the trader within 0.5 tiles of the target tile.
                if (BaseDefs.Hyp(tr.Tx-tr.X, tr.Ty-tr.Y) < 0.5f) { tr.State = TraderState.Trading; TradeOffer = MakeDeal(); Notice = "상인이 거점에 도착했어요 — 거래 제안!"; }
            } else if (tr.State == TraderState.Trading) { if (TradeOffer!=null) { TradeOffer.Expire -= dt; if (TradeOffer.Expire <= 0) DeclineTrade(); } else tr.State = TraderState.Leaving; }
            else {
                // On leaving, the trader walks straight away from the base toward a point 22 tiles
                // out. It is removed once farther than 18 tiles from the base.
                float away = (float)Math.Atan2(tr.Y-main.Y, tr.X-main.X);
                // The away angle is recomputed from the current position each tick, so the trader
                // keeps walking outward along roughly the same ray at 3.2 tiles per second.
                SimDefs.MoveToward(tr, RF.MathJs.RoundI(main.X+(float)Math.Cos(away)*22), RF.MathJs.RoundI(main.Y+(float)Math.Sin(away)*22), 3.2f, dt);
                if (BaseDefs.Hyp(tr.X-main.X, tr.Y-main.Y) > 18f) Trader = null;
            }
            } finally { SimDefs.SwimAllowed=false; SimDefs.RideShipMode=false; SimDefs.RideLandMode=false; SimDefs.BfsEnabled=false; }
            // `OnWater` is refreshed after movement from the biome of the rounded tile, only while
            // a trader still exists.
            if (Trader!=null) Trader.OnWater = SimDefs.CachedBiomeAt(WorldSeed, RF.MathJs.RoundI(Trader.X), RF.MathJs.RoundI(Trader.Y)) == RF.BiomeType.Ocean;
        }

        // ===== quests =====
        void UpdateQuests(float dt) {
            var a = ActiveQuest;
            // An active quest is paid out as soon as progress reaches the requirement. No new
            // offer is made while it stays active.
            if (a != null) { if (a.Progress >= a.Required) RewardQuest(a); }
            else if (PendingQuest != null) {
                // An unanswered offer lasts `QUEST_OFFER_TTL` seconds. If it expires, the next
                // offer waits a 90-second cooldown.
                PendingOfferTtl -= dt;
                if (PendingOfferTtl <= 0) { PendingQuest=null; QuestOfferCd=90; }
            }
            else {
                // Offers wait until there is at least one base or a storage building. The cooldown
                // does not tick before then.
                if (Base.Bases.Count==0 && !Base.HasStorage()) return;
                QuestOfferCd -= dt;
                // The log line is added only when the local player is active or no player is
                // active.
                if (QuestOfferCd <= 0) { PendingQuest = GenerateQuest(); PendingOfferTtl = QUEST_OFFER_TTL; if (_active==LocalPlayer || _active==null) LogAction("", "새 의뢰 도착 — 거점 알림 확인"); }
            }
        }

        // ===== workers =====
        void UpdateWorkers(float dt) {
            // Spawning and the daily pass run before any movement, so new workers act in the same
            // tick.
            SpawnWorkersIfNeeded(); ProcessWorkerDay();
            var seat = WorkerHome();
            // Workers walk on land with BFS pathing. `BfsEnabled` is switched off again at the end
            // of the pass.
            SimDefs.SwimAllowed=false; SimDefs.RideShipMode=false; SimDefs.RideLandMode=false;
            SimDefs.NavUnderground=false; SimDefs.BfsEnabled=true;
            // `claimed` collects the node ids already taken this tick. A later worker whose target
            // is claimed searches again, which spreads workers over different nodes.
            var claimed = _wkClaimed; claimed.Clear();
            var buildSites=_wkBuildSites;
            // self-build: nearest unfinished structure; each worker gets an unclaimed one (or helps via the order toggle)
            Building NearestSite(WorkerNpc ed) { Building best=null; float bd=float.PositiveInfinity;
                for (int si=0;si<buildSites.Count;si++){ var s=buildSites[si];
                    float del=(s.Gx-ed.X)*(s.Gx-ed.X)+(s.Gy-ed.Y)*(s.Gy-ed.Y);
                    if(del<bd){bd=del;best=s;}
                } return best; }
            buildSites.Clear();
            for(int bsi=0;bsi<Base.Buildings.Count;bsi++){
                var b=Base.Buildings[bsi];
                // A building counts as unfinished only while `Cprog` is set and below 1.
                if(b.Cprog!=null && b.Cprog.Value<1)buildSites.Add(b);
            }
            var assignedBuild=_wkAssignedBuild; assignedBuild.Clear();
            if (buildSites.Count>0) {
                var avail=_wkAvail; avail.Clear();
                // Only living, conscious workers with some hunger left are considered for
                // building.
                for(int w=0;w<Workers.Count;w++){ var x=Workers[w]; if(x.Hp>0 && x.State!=WorkerState.Down && x.Hunger>0) avail.Add(x); }
                // This is a squared distance; 44.8² = 2007.04, so a build-aptitude worker is
                // called to a site within 44.8 tiles.
                const float CALL_IN2 = 2007.04f;
                for(int i=0;i<avail.Count;i++){
                    var ed = avail[i];
                    // Only workers toggled to help, or with build aptitude, volunteer in this
                    // first phase.
                    if (ed.HelpBuild!=true && ed.Apt!=Aptitude.Build) continue;
                    var s=NearestSite(ed);
                    if(s==null)continue;
                    float del=(s.Gx-ed.X)*(s.Gx-ed.X)+(s.Gy-ed.Y)*(s.Gy-ed.Y);
                    // Helpers are assigned whatever the distance. Build-aptitude workers are
                    // assigned only within the call-in range.
                    if(ed.HelpBuild==true || del<=CALL_IN2) assignedBuild[ed.Id]=s;
                }
                var covered=_wkCovered; covered.Clear();
                foreach(var kv in assignedBuild) covered.Add(kv.Value);
                // Second phase: each site with no one assigned takes its nearest still-unassigned
                // available worker, whatever the aptitude. The result holds only for workers who
                // reach the assignment check below, so commanded, exploring, fighting or fleeing
                // workers ignore it that tick.
                for(int si=0;si<buildSites.Count;si++){
                    var s=buildSites[si]; if(covered.Contains(s))continue;
                    WorkerNpc best=null; float bd=float.PositiveInfinity;
                    for(int i=0;i<avail.Count;i++){
                        var x=avail[i]; if(assignedBuild.ContainsKey(x.Id))continue;
                        float del=(s.Gx-x.X)*(s.Gx-x.X)+(s.Gy-x.Y)*(s.Gy-x.Y);
                        if(del<bd){bd=del;best=x;}
                    }
                    if(best!=null){ assignedBuild[best.Id]=s; covered.Add(s); }
                }
            }
            for (int i = 0; i < Workers.Count; i++)
            {
                var w = Workers[i];
                // Exploring workers keep their timers, needs and position frozen for this tick.
                if (w.ExpT > 0) continue; // exploring workers are managed by the explore timer instead
                // `Px`/`Py` keep the position before this tick's movement.
                w.Px = w.X; w.Py = w.Y;
                if (w.GatherCd > 0) w.GatherCd -= dt;
                if (w.Swing > 0) w.Swing -= dt;
                if (w.AttackCd > 0) w.AttackCd -= dt;
                if (w.SatArrowT > 0) w.SatArrowT = Math.Max(0, w.SatArrowT - dt);
                // The turn is wrapped into −π..π so the worker turns the short way. From Facing
                // 3.0 to target −3.0, the raw −6.0 wraps to +0.28. The fraction turned per tick is
                // `dt·6`, capped at 1.
                float fd = w.FaceTarget - w.Facing; while (fd > (float)Math.PI) fd -= (float)Math.PI * 2; while (fd < -(float)Math.PI) fd += (float)Math.PI * 2;
                w.Facing += fd * Math.Min(1f, dt * 6f);
                // well-being: hunger drains by activity, fatigue rises/eases by state
                bool active = w.State == WorkerState.Gather, hauling = w.State == WorkerState.ToNode || w.State == WorkerState.ToHome;
                // Per second, gathering costs 0.4 hunger, walking to a node or home 0.12, anything
                // else 0.02. Gathering adds 0.95 fatigue, walking 0.38; otherwise fatigue recovers
                // 2.6, or 9 under a Rest command.
                float drainRate = active ? 0.4f : hauling ? 0.12f : 0.02f;
                w.Hunger = Math.Max(0, w.Hunger - drainRate * dt);
                float fatRate = active ? 0.95f : hauling ? 0.38f : (w.Command == WorkerCommand.Rest ? -9f : -2.6f);
                w.Fatigue = Math.Max(0, Math.Min(100, w.Fatigue + fatRate * dt));
                // Starting at 0 fatigue, continuous gathering reaches 95 after 100 seconds. The
                // forced Rest then ends at fatigue 12, as below. A worker who already has a
                // command is never forced to rest.
                if (w.Command == WorkerCommand.None && w.Fatigue >= 95) w.Command = WorkerCommand.Rest; // collapse → forced rest until recovered
                if (w.FeedT > 0) w.FeedT -= dt;
                // At hunger 55 or below the worker eats one item, picking the stocked food with
                // the smallest hunger value first. `FeedT` then forces a 2.5-second gap before the
                // next meal.
                if (w.Hunger <= 55 && w.FeedT <= 0)
                {
                    // eat from the base pool (storage, or the player's inventory without a storage building)
                    var pool = Base.HasStorage() ? Base.Storage : Player.Inventory;
                    string bestK = null; float bestH = float.PositiveInfinity;
                    foreach (var fk in Food.FOOD) { int have = 0; pool.TryGetValue(fk.Key, out have); if (have > 0 && fk.Value.Hunger < bestH) { bestH = fk.Value.Hunger; bestK = fk.Key; } }
                    if (bestK != null)
                    {
                        int hv; pool.TryGetValue(bestK, out hv); pool[bestK] = hv - 1;
                        w.Hunger = Math.Min(100, w.Hunger + Food.FOOD[bestK].Hunger); w.FeedT = 2.5f;
                        SpawnFloat(w.X, w.Y, Food.FOOD[bestK].Icon, FloatKind.Buff, 0xFFAE5A);
                    }
                }
                // Down is cleared to Idle every tick; it is only reset here, never kept.
                if (w.State == WorkerState.Down) w.State = WorkerState.Idle;

                bool worn = w.Hunger <= 0;
                // Starving cuts speed to 0.12× and multiplies cooldowns by 10. Fatigue of 80 or
                // more gives 0.72× speed and 1.4× cooldowns. With both, speed is 0.0864× and the
                // multiplier is 14.
                float spd = (w.Hunger <= 0 ? 0.12f : 1f) * (w.Fatigue >= 80 ? 0.72f : 1f);
                float rate = (w.Hunger <= 0 ? 10f : 1f) * (w.Fatigue >= 80 ? 1.4f : 1f);
                bool hungry = w.Hunger <= 40f;

                // personality by reaction: cautious PETs skitter back to the seat near a fight; aggressive ones range
                // further; a raider in the base's territory gets engaged once it's close enough.
                var T = w.Trait;
                bool alert = WorkerAlertT>0;
                // Engage reach: 18 during an alert, otherwise set by trait and focus, or 5 for
                // other traits. Combat aptitude adds 4, life aptitude caps it at 4. The monster
                // search still uses a radius of at least 5.
                float wReach = alert ? 18
                             : T == Trait.Aggro ? (w.LifeFocus==Focus.Defend?6:w.LifeFocus==Focus.WideHunt?16:10)
                             : T == Trait.Counter ? (w.LifeFocus==Focus.Hold?3:w.LifeFocus==Focus.Relentless?14:7) : 5;
                if (w.Apt == Aptitude.Combat) wReach += 4f; else if (w.Apt == Aptitude.Life) wReach = Math.Min(wReach, 4f);
                var wTgt = NearestMonster(w.X, w.Y, Math.Max(wReach, 5), false);
                if (wTgt != null) {
                    float wdx = wTgt.X - w.X, wdy = wTgt.Y - w.Y, wd = BaseDefs.Hyp(wdx, wdy);
                    // An unalerted Pet flees home when a monster is under 5 tiles away. Farther
                    // away, it falls through to normal work. During an alert it fights like the
                    // others.
                    if (T == Trait.Pet && !alert) {
                        if (wd < 5f) {
                            w.FaceTarget = (float)Math.Atan2(w.HomeY - w.Y, w.HomeX - w.X); w.State = WorkerState.ToHome; w.TargetId = null;
                            _workerThink(w, worn ? "down" : "flee", dt); SimDefs.MoveToward(w, w.HomeX, w.HomeY, 2.8f*spd, dt); continue;
                        }
                    }
                    else if (alert || (wd <= wReach && (T == Trait.Aggro || RaidActive || Base.InTerritory(wTgt.X, wTgt.Y)))) {
                        w.FaceTarget = (float)Math.Atan2(wdy, wdx); w.TargetId = null;
                        _workerThink(w, worn ? "down" : "combat", dt);
                        // Beyond 1.25 tiles the worker closes in at 2.6 tiles per second, scaled
                        // by speed. Within that range it trades blows.
                        if (wd > 1.25f) { w.State=WorkerState.ToNode; SimDefs.MoveToward(w, wTgt.X, wTgt.Y, 2.6f*spd, dt); continue; }
                        w.State = WorkerState.Gather;
                        // Each hit deals 4–6 damage, ×1.7 with combat aptitude. The cooldown is 1
                        // s for combat aptitude, otherwise 1.3 s, times `rate`.
                        if (w.AttackCd <= 0) { float bonus = w.Apt==Aptitude.Combat ? 1.7f : 1f; ApplyMonsterDamage(wTgt, (4 + SimDefs.Random01()*2) * bonus); w.Swing=0.3f; w.AttackCd = (w.Apt==Aptitude.Combat ? 1f : 1.3f) * rate; SpawnHit(wTgt.X,wTgt.Y, wTgt.Color ?? 0x9a9a9a, 4, wdx, wdy, 1.4f); }
                        // When its own cooldown is ready, the monster hits back for 60% of its
                        // attack, rounded, with a floor of 2. An attack of 10 deals 6. An attack
                        // of 0 is treated as 5 and deals 3.
                        if (wTgt.AttackCd <= 0) { float taken = Math.Max(2, RF.MathJs.Round((wTgt.Atk != 0 ? wTgt.Atk : 5f) * 0.6f)); w.Hp -= taken; wTgt.AttackCd = wTgt.AttackInterval; SpawnHit(w.X,w.Y, 0xff5a5a, (int)taken, -wdx, -wdy, 1.2f); SpawnFloat(w.X,w.Y, ((int)taken).ToString(), FloatKind.Dmg, 0xff5a5a); }
                        continue;
                    }
                }

                // hungry: forage for food only when the base pool has none to eat
                if (w.Hunger <= 50f) {
                    // The same pool as the eating step: storage if it exists, otherwise the
                    // player's inventory.
                    var stock = Base.HasStorage() ? Base.Storage : null;
                    bool haveFood = false;
                    if (stock != null) foreach (var fk in Food.FOOD) { int h; if (stock.TryGetValue(fk.Key, out h) && h > 0) { haveFood = true; break; } }
                    else { var inv = Player.Inventory; foreach (var fk in Food.FOOD) { int h; if (inv.TryGetValue(fk.Key, out h) && h > 0) { haveFood = true; break; } } }
                    // Foraging takes over the tick only when it returns true. Otherwise the worker
                    // carries on with normal duties.
                    if (!haveFood && WorkerForageFood(w, dt, spd, rate)) continue;
                }

                if (w.Command != WorkerCommand.None) // holding position (and/or resting) — no new work
                {
                    bool rally = w.Command == WorkerCommand.Rally;
                    // Rally follows the player and stops within 1.9 tiles. Other commands return
                    // to the worker's home point and stop within 1 tile.
                    float hx = rally ? Player.X : w.HomeX, hy = rally ? Player.Y : w.HomeY;
                    float tdx = hx - w.X, tdy = hy - w.Y, td = BaseDefs.Hyp(tdx, tdy);
                    float settle = rally ? 1.9f : 1f;
                    if (td > settle) // walk to the seat / the player, then stop
                    {
                        w.FaceTarget = (float)Math.Atan2(tdy, tdx); w.State = WorkerState.ToHome; w.TargetId = null;
                        _workerThink(w, rally ? "rally" : (w.Command == WorkerCommand.Rest ? "rest" : "move"), dt); SimDefs.MoveToward(w, hx, hy, 3f*spd, dt);
                    }
                    else { w.State = WorkerState.Idle; w.TargetId = null; if (w.Command==WorkerCommand.Rest) { _workerThink(w, "rest", dt); if (w.Fatigue<=12) w.Command=WorkerCommand.None; } else _workerThink(w, rally?"rally":"search", dt); }
                    continue;
                }

                // Priority after commands runs: resting in a dwelling, assigned building, hauling
                // a carried load, farm work for farm workers, then gathering. The first helper
                // that returns true ends the worker's tick.
                if (WorkerRestInDwelling(w, dt, spd)) continue;
                if (assignedBuild.TryGetValue(w.Id, out var bs)) { WorkerGoBuild(w,bs,dt,spd,rate,worn); continue; }
                if (w.Load!=null && w.Load.N>0 && _haulToStorage(w,dt,spd)) continue;
                if ((w.Apt == Aptitude.Farm || w.LifeFocus == Focus.Farm) && (WorkerTendFarmland(w, dt, spd, rate) || WorkerPickFruit(w,dt,spd,rate) || WorkerTendFarm(w, dt, spd, rate))) continue;

                ResourceNode node = null;
                if (w.TargetId != null) node = NodeById(w.TargetId.Value);
                // The current target is kept only while it exists, still has HP and is not claimed
                // by an earlier worker this tick.
                if (node == null || node.Hp <= 0 || claimed.Contains(node.Id))
                {
                    var best = WorkerFindNode(w, claimed);
                    if (best != null)
                    {
                        // Stall tracking restarts only when the target actually changes.
                        if (best.Id != w.TargetId) { w.StallT = 0; w.StallLastD = null; }
                        w.TargetId = best.Id; node = best; w.State = WorkerState.ToNode;
                    }
                    else { w.TargetId = null; node = null; }
                }
                if (node == null)
                {
                    // no node in reach: help build a nearby unfinished structure, or idle
                    var cs = buildSites.Count>0 ? FindConstructSite(w) : null;
                    if (cs != null) WorkerGoBuild(w, cs, dt, spd, rate, worn);
                    else { WorkerIdle(w, seat, dt, spd); _workerThink(w, worn ? "down" : (hungry ? "hungry" : "search"), dt); }
                    continue;
                }
                claimed.Add(node.Id);
                float dx = node.X - w.X, dy = node.Y - w.Y, dist = BaseDefs.Hyp(dx, dy);
                w.FaceTarget = (float)Math.Atan2(dy, dx);
                string thinkVal = worn ? "down" : (hungry ? "hungry" : null);
                // The worker gathers within 1.15 tiles. Otherwise it walks toward the node.
                if (dist > 1.15f)
                {
                    w.State = WorkerState.ToNode; _workerThink(w, thinkVal ?? "move", dt); SimDefs.MoveToward(w, node.X, node.Y, 2.6f * spd, dt);
                    // Stall checks are skipped while starving, so the 0.12× crawl is not mistaken
                    // for being stuck.
                    if (!worn) { // unreachable target (water/walls): bail after a stalled spell so the worker finds another job
                        // Progress counts only if the distance shrank by more than
                        // 0.05. After 2.5 seconds without progress the node is
                        // blacklisted for 20 seconds of wall-clock time.
                        if (dist < (w.StallLastD ?? float.PositiveInfinity) - 0.05f) { w.StallLastD = dist; w.StallT = 0; }
                        else { w.StallT += dt; if (w.StallT > 2.5f) { _unreachNodes[node.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 20000; w.StallT = 0; w.StallLastD = null; w.TargetId = null; } }
                    }
                    continue;
                }
                // Reaching the node clears stall tracking.
                w.State = WorkerState.Gather; w.StallT = 0; w.StallLastD = null;
                string tval = thinkVal ?? (node.Type==RF.ResourceNodeType.Tree?"wood" : node.Type==RF.ResourceNodeType.Iron?"ore" : "stone");
                _workerThink(w, tval, dt);
                if (w.GatherCd <= 0)
                {
                    // The gather interval is 1 s, or 0.62 s with a tool that has durability left,
                    // times `rate`, times 0.88 when a leader is near. With a fresh tool and a
                    // leader near, it is 0.5456 s.
                    WorkerGatherStep(w, node); w.GatherCd = (w.Tool != null && w.Tool.Dur > 0 ? 0.62f : 1f) * rate * (LeaderNear(w) ? 0.88f : 1f); w.Swing = 0.36f;
                }
            }
            // Dead workers are removed from the end down so `RemoveAt` does not skip entries.
            // Their records go to `FallenWorkers`, and the log message says they can be revived at
            // the base.
            for (int i = Workers.Count - 1; i >= 0; i--)
            {
                var w = Workers[i];
                if (w.Hp > 0) continue;
                FallenWorkers.Add(new FallenWorker { Id=w.Id, Name=w.Name, Spec=w.Spec, Hired=w.Hired, Salary=w.Salary });
                SpawnFloat(w.X,w.Y, "🪦", FloatKind.Dmg, 0xff5a5a); LogAction("🪦", "일꾼 " + w.Name + "이(가) 쓰러졌다 — 거점에서 부활시킬 수 있다"); Workers.RemoveAt(i);
            }
            // Tool and social updates run after movement and removals, so they see only the living
            // workers.
            UpdateSurvivorTools(dt);
            UpdateSurvivorSocial(dt);
            SimDefs.BfsEnabled=false;
        }
    }
}
