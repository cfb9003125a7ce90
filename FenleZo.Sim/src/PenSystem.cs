/*
 * Finds fenced pens on the map and drives the player's automatic farming and ranching chores.
 * EnumeratePens flood-fills outward from each fence into a cached region list. PenOccupancyOf,
 * PenCapacity and BestPenFor then judge which pen can still take a species. TryPenning first sends
 * a carried animal from Caught to a pen through a PenTask and ContinuePenPut, which ends in
 * ReleaseIntoPen. With nothing to deliver, it orders the capture of the best wild adult.
 * TryPenning, CaptureAnimal and OrderCapture all cap Caught at eight entries, and ReleaseCaught
 * turns an entry back into a live animal beside the player.
 */
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>울타리로 닫힌 구역 = 우리/마구간.</summary>
    public class PenRegion
    {
        /// <summary>
        /// Tile keys of the pen as made by TileKey, used to test whether an animal's rounded
        /// position lies inside.
        /// </summary>
        public HashSet<int> Set = new HashSet<int>();
        /// <summary>
        /// The same tiles as coordinates in fill order; their count sets capacity, and they are
        /// searched for the cell nearest the player.
        /// </summary>
        public List<Int2> Cells = new List<Int2>();
        /// <summary>
        /// EnumeratePens only stores regions with this set to true.
        /// </summary>
        public bool Bounded;
    }

    /// <summary>
    /// Species is the pen species with the most live animals on the pen's tiles, or null when none
    /// of PEN_SPECIES is there; Total counts every live animal there, whatever its species.
    /// </summary>
    public class PenOccupancy
    {
        public AnimalSpecies? Species;
        public int Total;
    }

    /// <summary>
    /// The delivery job kept in _penTask between frames: the target pen's tile set and cells, taken
    /// by reference from a PenRegion, and the species to drop off.
    /// </summary>
    public class PenTask
    {
        public HashSet<int> Tiles;
        public List<Int2> Cells;
        public AnimalSpecies Species;
    }

    public partial class Sim
    {
        // 우리 구역 캐시 — Base.Version으로 무효화.
        List<PenRegion> EnumeratePens()
        {
            // Returns the same list object while Base.Version is unchanged; a rebuild clears and
            // refills it in place, so a list held across base edits changes under the caller.
            if (_penListVer == Base.Version) return _penList;
            _penListVer = Base.Version;
            _penList.Clear();
            var regions = _penList;
            // Tiles already reached by any fill, bounded or not, so each region is filled and
            // stored once even though many fence points border it.
            var seenTile = new HashSet<int>();
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                Building f = Base.Buildings[i];
                if (!BaseDefs.IsFence(f.Type)) continue;
                // A path fence starts a fill beside every tile it covers, not only its first point
                // (a loop drawn from a corner has no inside neighbour there).
                var fenceTiles = new List<Vec2>();
                // A fence with a path is sampled into tile points; any other fence uses its grid
                // position as its only point.
                if (f.Path != null && f.Path.Count > 0) BaseDefs.FenceSamplePathInto(fenceTiles, f.Type, f.Path, 2f);
                else fenceTiles.Add(new Vec2(f.Gx, f.Gy));
                // d / 4 picks the fence point and d % 4 one of the first four DIRS8 offsets; for
                // example, d = 9 is point 2, direction 1.
                for (int d = 0; d < 4 * fenceTiles.Count; d++)
                {
                    int fgx = MathJs.RoundI(fenceTiles[d / 4].X), fgy = MathJs.RoundI(fenceTiles[d / 4].Y);
                    int ox = fgx + SimDefs.DIRS8[d % 4].X, oy = fgy + SimDefs.DIRS8[d % 4].Y;
                    // Fence tiles and tiles inside an earlier fill start no new fill.
                    if (Base.IsFenceBlocking(ox, oy) || seenTile.Contains(TileKey(ox, oy))) continue;
                    var visited = new HashSet<int>();
                    var tiles = new List<Int2>();
                    // The shared stack is cleared and reused for every fill, while visited and
                    // tiles are new per fill because a stored region keeps them.
                    var stack = _petFloodStack;
                    stack.Clear();
                    stack.Add(new Int2(ox, oy));
                    bool bounded = true;
                    while (stack.Count > 0)
                    {
                        // Depth-first order; a tile pushed twice is dropped by the visited check
                        // when popped.
                        Int2 t = stack[stack.Count - 1];
                        stack.RemoveAt(stack.Count - 1);
                        int tx = t.X, ty = t.Y, k = TileKey(tx, ty);
                        if (visited.Contains(k)) continue;
                        visited.Add(k);
                        tiles.Add(new Int2(tx, ty));
                        // Caps a fill at 200 tiles: a region of exactly 200 stays bounded, but the
                        // 201st tile marks the fill open and stops it.
                        if (visited.Count > 200) { bounded = false; break; }
                        for (int dd = 0; dd < 4; dd++)
                        {
                            int nx = tx + SimDefs.DIRS8[dd].X, ny = ty + SimDefs.DIRS8[dd].Y;
                            if (Base.IsFenceBlocking(nx, ny)) continue;
                            if (visited.Contains(TileKey(nx, ny))) continue;
                            stack.Add(new Int2(nx, ny));
                        }
                    }
                    // Open fills are marked seen as well, so other fence points bordering the same
                    // open area do not flood it again.
                    foreach (int k in visited) seenTile.Add(k);
                    // A single enclosed tile does not count as a pen.
                    if (bounded && visited.Count >= 2)
                        regions.Add(new PenRegion { Set = visited, Cells = tiles, Bounded = true });
                }
            }
            return regions;
        }

        PenOccupancy PenOccupancyOf(PenRegion pen)
        {
            // Reuses the shared count array, indexed by species value and cleared on every call.
            int[] counts = _petSpeciesCounts;
            System.Array.Clear(counts, 0, counts.Length);
            int total = 0;
            for (int i = 0; i < Animals.Count; i++)
            {
                Animal a = Animals[i];
                if (a.Stage == AnimalStage.Dead) continue;
                if (!pen.Set.Contains(TileKey(MathJs.RoundI(a.X), MathJs.RoundI(a.Y)))) continue;
                counts[(int)a.Species]++;
                total++;
            }
            AnimalSpecies? best = null; int bestN = 0;
            // Only PEN_SPECIES can give the pen a species; the strict greater-than keeps the
            // earlier entry on a tie and leaves null when none of them is present.
            for (int i = 0; i < PEN_SPECIES.Length; i++)
            {
                int n = counts[(int)PEN_SPECIES[i]];
                if (n > bestN) { bestN = n; best = PEN_SPECIES[i]; }
            }
            return new PenOccupancy { Species = best, Total = total };
        }

        float PenCapacity(int cells, AnimalSpecies species)
        {
            // Half the cell count rounded down, at least 1, capped by the species' HerdCap: 7
            // cells with HerdCap 5 give min(max(1, 3), 5) = 3.
            return Mathf.Min(Mathf.Max(1f, Mathf.Floor(cells / 2f)), FenleZo.Sim.Animals.ANIMAL_DEFS[species].HerdCap);
        }

        /// <summary>
        /// Returns the cell with the smallest squared distance to (x, y), the first one on a tie,
        /// or null for an empty list.
        /// </summary>
        Int2? NearestPenCell(List<Int2> cells, float x, float y)
        {
            Int2? best = null;
            float bd = float.PositiveInfinity;
            for (int i = 0; i < cells.Count; i++)
            {
                Int2 c = cells[i];
                float d = (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y);
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        // 우리에 안 들어간 야생 성체 중 반경 r 안에서 가장 가까운 것.
        Animal NearestPennable(float x, float y, AnimalSpecies sp, float r)
        {
            Animal best = null;
            // Squared distances are compared, so only animals strictly closer than r qualify.
            float bd = r * r;
            for (int i = 0; i < Animals.Count; i++)
            {
                Animal a = Animals[i];
                if (a.Species != sp || a.Stage != AnimalStage.Adult || a.Tamed || a.ChunkKey == "base") continue;
                // Skips any animal that PenFor matches.
                if (PenFor(a) != null) continue;
                float dx = a.X - x, dy = a.Y - y, dd = dx * dx + dy * dy;
                if (dd < bd) { bd = dd; best = a; }
            }
            return best;
        }

        /// <summary>
        /// Among pens holding no other pen species and below capacity for sp, picks the one whose
        /// nearest cell is closest to the player; Total includes every species, so animals outside
        /// PEN_SPECIES still use up places.
        /// </summary>
        PenRegion BestPenFor(List<PenRegion> pens, AnimalSpecies sp)
        {
            Character p = Player;
            PenRegion best = null;
            float bd = float.PositiveInfinity;
            for (int i = 0; i < pens.Count; i++)
            {
                PenRegion f = pens[i];
                PenOccupancy occ = PenOccupancyOf(f);
                if (occ.Species != null && occ.Species != sp) continue;
                if (occ.Total >= PenCapacity(f.Cells.Count, sp)) continue;
                Int2? nc = NearestPenCell(f.Cells, p.X, p.Y);
                if (nc == null) continue;
                float d = (nc.Value.X - p.X) * (nc.Value.X - p.X) + (nc.Value.Y - p.Y) * (nc.Value.Y - p.Y);
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        /// <summary>자동 농사: 주변의 빈 땅을 골라 묘목을 심는다.</summary>
        bool TryAutoPlant(float dt, float roamR)
        {
            Character p = Player;
            // Saplings may be in the inventory, a quickslot or both; the first matching quickslot
            // is the one spent.
            int got = p.Inventory.TryGetValue("sapling", out var n) ? n : 0;
            int slot = -1;
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                QuickItem s = p.Quickslots[i];
                if (!s.IsEmpty && s.Key == "sapling" && s.Count > 0) { slot = i; break; }
            }
            // With no saplings left, the farm target is dropped.
            if (got <= 0 && slot < 0) { _farmActive = false; return false; }
            if (!_farmActive)
            {
                // Makes up to eight random tries at a tile 3 to 8 units from the player, within
                // roamR of the base, not solid, and holding no node, planting or base; if all
                // tries fail, the call returns false.
                for (int a = 0; a < 8; a++)
                {
                    float ang = SimDefs.Random01() * Mathf.PI * 2f, rr = 3f + SimDefs.Random01() * 5f;
                    int tx = MathJs.RoundI(p.X + Mathf.Cos(ang) * rr), ty = MathJs.RoundI(p.Y + Mathf.Sin(ang) * rr);
                    if (Base.DistToBase(tx, ty) > roamR) continue;
                    if (Base.IsSolidBlocked(tx, ty)) continue;
                    bool free = true;
                    for (int i = 0; i < Nodes.Count; i++) if (Nodes[i].X == tx && Nodes[i].Y == ty) { free = false; break; }
                    if (!free) continue;
                    for (int i = 0; i < Plantings.Count; i++) if (Plantings[i].X == tx && Plantings[i].Y == ty) { free = false; break; }
                    if (!free) continue;
                    for (int i = 0; i < Base.Bases.Count; i++) { Base b = Base.Bases[i]; if (b.X == tx && b.Y == ty) { free = false; break; } }
                    if (!free) continue;
                    _farmTX = tx; _farmTY = ty;
                    _farmActive = true;
                    break;
                }
                if (!_farmActive) return false;
            }
            Say(_cs("이 땅에 나무를 심자", "Plant the patch."));
            // Plants once the value returned by MoveToward falls below 1.2.
            if (SimDefs.MoveToward(p, _farmTX, _farmTY, p.Speed, dt) < 1.2f)
            {
                if (PlantSapling(_farmTX, _farmTY, false))
                {
                    // Spends from the quickslot found above and writes back QuickItem.None when it
                    // empties; otherwise spends from the inventory and removes the key at zero.
                    if (slot >= 0) { var s = p.Quickslots[slot]; s.Count--; p.Quickslots[slot] = s.Count <= 0 ? QuickItem.None : s; }
                    else { p.Inventory["sapling"] = p.Inventory["sapling"] - 1; if (p.Inventory["sapling"] <= 0) p.Inventory.Remove("sapling"); }
                }
                // The target is cleared whether or not planting worked, so the next call picks a
                // new tile.
                _farmActive = false;
            }
            return true;
        }

        /// <summary>우리 채우기: 잡아 둔 동물을 우리에 넣고, 자리가 남으면 야생 동물을 잡으러 간다.</summary>
        bool TryPenning(float dt, float roamR)
        {
            Character p = Player;
            List<PenRegion> pens = EnumeratePens();
            if (pens.Count == 0) return false;
            for (int ci = 0; ci < Caught.Count; ci++)
            {
                CaughtAnimal c = Caught[ci];
                // Carried animals of species outside PEN_SPECIES are never delivered.
                if (System.Array.IndexOf(PEN_SPECIES, c.Species) < 0) continue;
                PenRegion f = BestPenFor(pens, c.Species);
                if (f == null) continue;
                // The put timer restarts only when a pen put was not already running, so
                // ContinuePenPut's timeout keeps counting across calls.
                if (_actType != ActType.PenPut) _penPutT = 0f;
                if (_penTask == null) _penTask = new PenTask();
                _penTask.Tiles = f.Set; _penTask.Cells = f.Cells; _penTask.Species = c.Species;
                _actType = ActType.PenPut; _actDrop = null;
                ContinuePenPut(dt);
                return true;
            }
            // With eight animals carried, no new capture is ordered.
            if (Caught.Count >= 8) return false;
            float range = roamR + (p.LifeFocus == Focus.Ranch ? 30 : 16);
            Animal want = null; float wantScore = float.PositiveInfinity;
            for (int fi = 0; fi < pens.Count; fi++)
            {
                PenRegion f = pens[fi];
                PenOccupancy occ = PenOccupancyOf(f);
                // An occupied pen is only filled with its own species; an empty pen is tried for
                // every PEN_SPECIES entry.
                for (int si = 0, sn = occ.Species != null ? 1 : PEN_SPECIES.Length; si < sn; si++)
                {
                    AnimalSpecies sp = occ.Species ?? PEN_SPECIES[si];
                    float cap = PenCapacity(f.Cells.Count, sp);
                    int pendingCaught = 0;
                    for (int i = 0; i < Caught.Count; i++) if (Caught[i].Species == sp) pendingCaught++;
                    // Carried animals of sp count against this pen's free places; for example, cap
                    // 3 with 1 inside and 1 carried leaves need 1.
                    float need = cap - occ.Total - pendingCaught;
                    if (need <= 0) continue;
                    Animal bred = NearestPennable(p.X, p.Y, sp, range);
                    if (bred == null) continue;
                    if (Base.DistToBase(bred.X, bred.Y) > range) continue;
                    // The lowest score wins, computed as squared distance minus 36 per free place:
                    // an animal 10 units away with need 3 scores 100 - 108 = -8, while one 5 away
                    // with need 1 scores 25 - 36 = -11 and is chosen.
                    float sc = (bred.X - p.X) * (bred.X - p.X) + (bred.Y - p.Y) * (bred.Y - p.Y) - need * 36f;
                    if (sc < wantScore) { wantScore = sc; want = bred; }
                }
            }
            // Only an accepted order counts as work done.
            if (want != null && OrderCapture(want.Id) == CaptureOrderResult.Ok) { Say(_cs("데려오자", "Fetch it.")); return true; }
            return false;
        }

        /// <summary>잡아 둔 동물을 우리로 데려가 한 마리를 내려놓는다.</summary>
        bool ContinuePenPut(float dt)
        {
            Character p = Player;
            PenTask t = _penTask;
            // Returns false without clearing the task when there is no task, no carried animal of
            // its species, or no cell.
            if (t == null) return false;
            int ci = -1;
            for (int i = 0; i < Caught.Count; i++) if (Caught[i].Species == t.Species) { ci = i; break; }
            if (ci < 0) return false;
            Int2? nc = NearestPenCell(t.Cells, p.X, p.Y);
            if (nc == null) return false;
            // After more than 5 seconds, the animal is put down at the target cell even if the
            // player is still farther than 2.6 away.
            _penPutT += dt;
            if (BaseDefs.Hyp(nc.Value.X - p.X, nc.Value.Y - p.Y) <= 2.6f || _penPutT > 5f)
            {
                ReleaseIntoPen(ci, nc.Value.X, nc.Value.Y);
                _penTask = null;
                _penPutT = 0f;
                StartThinking();
                return true;
            }
            Say(_cs("우리로 데려가자", "To the pen."));
            SimDefs.MoveToward(p, nc.Value.X, nc.Value.Y, p.Speed, dt);
            return true;
        }

        /// <summary>포획본 → 우리에 입식(base 청크의 길든 동물).</summary>
        void ReleaseIntoPen(int caughtIndex, float tx, float ty)
        {
            // An index outside Caught does nothing.
            if (caughtIndex < 0 || caughtIndex >= Caught.Count) return;
            CaughtAnimal c = Caught[caughtIndex];
            Caught.RemoveAt(caughtIndex);
            // Spawns a new animal in the base chunk at the cell, offset by up to 0.2 on each axis,
            // with the caught stage and sex; it is always made tamed, with the cell as its home.
            var a = FenleZo.Sim.Animals.MakeAnimal(ref _wsGlobalRng, c.Species,
                tx + (SimDefs.Random01() - 0.5f) * 0.4f,
                ty + (SimDefs.Random01() - 0.5f) * 0.4f,
                "base", c.Stage, c.Sex, Time.DayFloat);
            a.Tamed = true;
            a.HomeX = tx; a.HomeY = ty;
            Animals.Add(a);
            LogAction(_cs("우리에 입식", "Installed"), FenleZo.Sim.Animals.ANIMAL_DEFS[c.Species].Name + " 우리에 입식");
            SpawnFloat(tx, ty, _cs("우리에 입식", "Installed"), FloatKind.Buff, 0x9BFF8A);
        }

        /// <summary>풀어두기 — 플레이어 곁에 흩어 놓는다.</summary>
        public bool ReleaseCaught(int index)
        {
            // Returns false for an index outside Caught.
            if (index < 0 || index >= Caught.Count) return false;
            var c = Caught[index];
            Caught.RemoveAt(index);
            var p = Player;
            // Drops the animal 0.6 to 1.3 units from the player in a random direction, keeping its
            // tamed flag and coat.
            float ang = SimDefs.Random01() * Mathf.PI * 2f;
            float rr = 0.6f + SimDefs.Random01() * 0.7f;
            var a = FenleZo.Sim.Animals.MakeAnimal(ref _wsGlobalRng, c.Species, p.X + Mathf.Cos(ang) * rr, p.Y + Mathf.Sin(ang) * rr,
                "base", c.Stage, c.Sex, Time.DayFloat);
            a.Tamed = c.Tamed;
            a.Coat = c.Coat;
            Animals.Add(a);
            return true;
        }

        /// <summary>즉시 포획 — 동물을 포획 목록으로 옮긴다.</summary>
        public CaptureResult CaptureAnimal(int id)
        {
            // Returns Full at eight carried animals, before the animal is even looked up.
            if (Caught.Count >= 8) return CaptureResult.Full;
            int pi = -1;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id) { pi = i; break; }
            if (pi < 0) return CaptureResult.Invalid;
            Animal a = Animals[pi];
            if (a.Stage == AnimalStage.Dead) return CaptureResult.Invalid;
            // The animal leaves Animals and exists only as a CaughtAnimal record until it is
            // released.
            Animals.RemoveAt(pi);
            Caught.Add(new CaughtAnimal { Species = a.Species, Sex = a.Sex, Stage = a.Stage, Tamed = a.Tamed, Coat = a.Coat, T = 60f });
            LogAction("포획", $"{FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species].Name} 포획");
            TrackAction(ActionStatKey.Life, 2f);
            return CaptureResult.Ok;
        }

        /// <summary>
        /// Capture duration is 6 for carnivores; otherwise it is 4 when MaxHp is at least 30 and 3
        /// below that, so MaxHp 30 gives 4 and 29 gives 3.
        /// </summary>
        float CaptureTime(AnimalDef d)
        {
            if (d.Diet == AnimalDiet.Carnivore) return 6f;
            return d.MaxHp >= 30f ? 4 : 3;
        }

        /// <summary>포획 명령 — 마리를 지정해 플레이어에게 포획을 맡긴다.</summary>
        public CaptureOrderResult OrderCapture(int id)
        {
            if (Caught.Count >= 8) return CaptureOrderResult.Full;
            Animal a = null;
            for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == id) { a = Animals[i]; break; }
            if (a == null || a.Stage == AnimalStage.Dead) return CaptureOrderResult.Invalid;
            AnimalDef d = FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species];
            Character p = Player;
            // Carnivores are refused while the player's Hp is under half of MaxHp, for example 49
            // of 100.
            if (d.Diet == AnimalDiet.Carnivore && p.Hp < p.MaxHp * 0.5f) return CaptureOrderResult.Weak;
            // Only sets the player's capture command and resets its progress; the animal stays in
            // Animals.
            p.Cmd = CmdType.Capture;
            p.CmdAnimalId = id;
            p.CaptureT = 0f;
            p.CaptureMax = CaptureTime(d);
            return CaptureOrderResult.Ok;
        }
    }
}
