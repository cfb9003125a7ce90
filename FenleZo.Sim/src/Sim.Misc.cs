using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using FenleZo.World;
using UnityEngine;
namespace FenleZo.Sim {
  public partial class Sim {
    // Island arrival: standing on a biome the player has never been on while riding a
    // water-only craft grants a one-time island reward.
    void UpdateIslandArrival(float dt) {
      var p = Player;
      var bp = p.RideBp;
      if (bp == null) return;
      if (!BlueprintKinds.Map.TryGetValue(bp.Kind, out var bk) || !bk.WaterOnly) return;
      _islandCheckCd -= dt;
      if (_islandCheckCd > 0) return;
      // Checked every half second since it runs a biome lookup.
      _islandCheckCd = .5f;              // coarse cadence + cached biome lookup
      int px = MathJs.RoundI(p.X), py = MathJs.RoundI(p.Y);
      var bio = SimDefs.CachedBiomeAt(WorldSeed, px, py);
      if (bio == BiomeType.Water) return; // open sea is not an island
      // spawn zone or too close to base
      if (BaseDefs.Hyp(px, py) < 60f) return;
      // The biome is marked visited before granting, so each biome rewards once.
      if (VisitedBiomes.Contains(bio)) return;
      VisitedBiomes.Add(bio);
      GrantIslandReward(bio, px, py);
    }
    // Expire gravestones once their expiry day has passed.
    void UpdateGraves(float dt) {
      // Walks backwards so RemoveAt does not skip the next grave.
      for (int i = PlayerGraves.Count - 1; i >= 0; i--)
        if (Time.DayFloat >= PlayerGraves[i].ExpireAt) PlayerGraves.RemoveAt(i);
    }
    // Track every key the player has held. Seeds the builder mats once, then sweeps
    // inventories + base storage at ~2 Hz.
    void UpdateDiscovery(float dt) {
      if (!_seededBuilderMats) {
        _seededBuilderMats = true;
        // The seed runs once per Sim instance, guarded by the flag set before it.
        for (int i = 0; i < SEED_BUILDER_MATS.Length; i++) DiscoveredMats.Add(SEED_BUILDER_MATS[i]);
      }
      _discoverCd -= dt;
      if (_discoverCd > 0) return;
      _discoverCd = .5f;
      for (int pi = 0; pi < Players.Count; pi++) {
        var c = Players[pi];
        foreach (var kv in c.Inventory) if (kv.Value > 0) NoteDiscovered(kv.Key);
        foreach (var q in c.Quickslots) if (!q.IsEmpty) NoteDiscovered(q.Key);
        foreach (var q in c.EquipSlots) if (!q.IsEmpty) NoteDiscovered(q.Key);
      }
      if (Base.HasStorage())
        foreach (var kv in Base.Storage) if (kv.Value > 0) NoteDiscovered(kv.Key);
    }
    // ------- tool/weapon swapping -------
    void RestoreGatherWeapon() {
      var orig = _gatherSwapOrig;
      if (orig == null) return;
      var p = Player;
      // The borrowed tool's durability is cached by key before the original weapon is restored; an
      // empty weapon uses the empty-string key.
      _toolDurCache[p.EquippedWeapon ?? ""] = p.WeaponDur;
      _gatherSwapOrig = null;
      ApplyWeaponKey(orig.Key, orig);
    }

    // Fishing borrows the weapon slot for the rod and swaps it back after.
    void RestoreFishWeapon() {
      var orig = _fishSwapOrig;
      if (orig == null) return;
      _fishSwapOrig = null;
      ApplyWeaponKey(orig.Key, orig);
    }

    // Land a melee hit with the stealth bonus.
    void DealToMonster(Monster m, float rawAtk, SkillVisual? skill = null) {
      Player.CombatT = 5f;
      ApplyMonsterDamage(m, rawAtk * StealthStrikeMul(), skill);
    }

    // Launch a ranged skill as a visual projectile + a scheduled hit. Returns whether it kills,
    // decided up front (dmg >= hp) since the hit only lands after the flight.
    bool SkillProjectile(Monster target, float rawAtk, SkillVisual skill, ProjKind kind = ProjKind.Bolt) {
      var p = Player;
      p.CombatT = 5f;
      float wm = p.WeakenTimer > 0 ? .8f : 1f;
      FixedDamage fd = SimDefs.RollDamage(rawAtk * wm * StealthStrikeMul(), target.Def,
        .15f + p.CritBonus, 1.6f + p.CritDmgBonus + p.WeaponCritDmg);
      // The kill verdict is decided here because the damage is applied only when the pending hit
      // lands after the flight; a target already at zero hp never counts as killed.
      bool killed = target.Hp > 0f && target.Hp - fd.Dmg <= 0f;
      float d = BaseDefs.Hyp(target.X - p.X, target.Y - p.Y);
      float spd = kind == ProjKind.Lightning ? 14f : SimDefs.BOLT_FLY_SPEED; // per-kind projectile speed
      // Flight time is distance over speed, clamped between PROJ_LIFE_MIN and PROJ_LIFE_MAX, and
      // the same value is both the projectile's life and the hit delay so the impact lines up with
      // the visual.
      float flight = Mathf.Min(SimDefs.PROJ_LIFE_MAX, Mathf.Max(SimDefs.PROJ_LIFE_MIN, d / spd));
      Projectiles.Add(new Projectile { X0 = p.X, Y0 = p.Y, Tx = target.X, Ty = target.Y,
        Age = 0f, Life = flight, Kind = kind, FlySpeed = spd });
      // The hit carries the pre-rolled FixedDamage so the kill verdict returned below stays
      // consistent with the damage that lands.
      _pendingHits.Add(new PendingHit { Target = target, RawAtk = rawAtk, Delay = flight,
        Skill = skill, Fixed = fd });
      return killed;
    }

    // AoE every adult animal within `radius` of (cx,cy).
    void AoeAnimals(float cx, float cy, float radius, float rawAtk) {
      float r2 = radius * radius;
      // Backwards iteration because KillAnimal may remove the animal from the list.
      for (int i = Animals.Count - 1; i >= 0; i--) {
        var a = Animals[i];
        if (a.Stage != AnimalStage.Adult) continue;
        float ddx = a.X - cx, ddy = a.Y - cy;
        if (ddx * ddx + ddy * ddy > r2) continue;
        // Each animal rolls its own damage with zero defence and a 15 percent crit chance.
        float d = SimDefs.RollDamage(rawAtk, 0f, .15f, 1.6f).Dmg;
        a.Hp -= d;
        a.State = AnimalState.Flee; a.StateT = 1f;
        SpawnFloat(a.X, a.Y, d.ToString(), FloatKind.Dmg, 0xFFE9C0);
        AnimalDef ad; SpawnHit(a.X, a.Y, FenleZo.Sim.Animals.ANIMAL_DEFS.TryGetValue(a.Species, out ad) ? ad.Color : 0xC8A870, 4);
        if (a.Hp <= 0f) KillAnimal(a);
      }
    }

    bool HabitatOk(AnimalSpecies sp, double x, double y) {
      // Only lions and tigers have habitat rules; every other species is accepted anywhere.
      if (sp != AnimalSpecies.Lion && sp != AnimalSpecies.Tiger) return true;
      ScanAround(WorldSeed, x, y, out var water, out var grass, out var desertFar, out var grassFar);
      // one ScanAround per spawn point: lions need water + far desert + far grass, tigers nearby grass
      return sp == AnimalSpecies.Lion ? (water && desertFar && grassFar) : grass;
    }

    // Per-species wild headcount cap; tamed animals and pets don't count. Caps only gate spawn rolls.
    bool UnderWildCap(AnimalSpecies sp) {
      // Species without an entry in WILD_CAP are never capped.
      if (!WILD_CAP.TryGetValue(sp, out var cap)) return true;
      int n = 0;
      for (int i = 0; i < Animals.Count; i++) {
        var a = Animals[i];
        if (a.Species != sp || a.Tamed || a.Pet) continue;
        // Returns as soon as the count reaches the cap, so a cap of 3 rejects once 3 wild animals
        // of that species exist.
        if (++n >= cap) return false;
      }
      return true;
    }

    // Predators spawn only while the wild herbivores outnumber them enough.
    bool HasPreyFor(AnimalSpecies predator) {
      int herb = 0, pred = 0;
      for (int i = 0; i < Animals.Count; i++) {
        var a = Animals[i];
        if (a.Tamed || a.Pet || a.Stage == AnimalStage.Baby) continue;
        if (FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species].Diet == AnimalDiet.Carnivore) pred++; else herb++;
      }
      // Prey must be at least six per predator counting the new one: with 2 predators, 18 non-baby
      // wild herbivores are needed.
      return herb >= (pred + 1) * 6;
    }

    // Nearest wild non-baby herbivore to (x,y), unbounded.
    bool NearestHerbivore(double x, double y, out double ox, out double oy) {
      ox = 0; oy = 0; double best = double.MaxValue;
      for (int i = 0; i < Animals.Count; i++) {
        var a = Animals[i];
        if (a.Tamed || a.Pet || a.Stage == AnimalStage.Baby) continue;
        if (FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species].Diet != AnimalDiet.Herbivore) continue;
        double ddx = a.X - x, ddy = a.Y - y, d2 = ddx * ddx + ddy * ddy;
        if (d2 < best) { best = d2; ox = a.X; oy = a.Y; }
      }
      return best < double.MaxValue;
    }

    // One multi-ring pass (centre + 8 directions at 6/14/28/45 tiles) for the habitat reads.
    // The inner rings count as nearby land (water/grass); all rings feed the far reads.
    void ScanAround(int seed, double x, double y, out bool water, out bool grass, out bool desertFar, out bool grassFar) {
      water = grass = desertFar = grassFar = false;
      for (int s = 0; s < 5; s++) {
        double rad = s == 0 ? 0 : s == 1 ? 6 : s == 2 ? 14 : s == 3 ? 28 : 45;
        // Only the centre and the 6 and 14 tile rings set water and nearby grass; the 28 and 45
        // tile rings only feed the far reads.
        bool land = s <= 2;
        int n = s == 0 ? 1 : 8;
        for (int k = 0; k < n; k++) {
          double ang = k * (Math.PI / 4);
          int px = MathJs.RoundI(x + Math.Cos(ang) * rad), py = MathJs.RoundI(y + Math.Sin(ang) * rad);
          switch (SimDefs.CachedBiomeAt(seed, px, py)) {
            case BiomeType.Desert: desertFar = true; break;
            case BiomeType.Grass: grassFar = true; if (land) grass = true; break;
            case BiomeType.Forest: grassFar = true; if (land) grass = true; break;
            case BiomeType.Water: if (land) water = true; break;
            default: break;
          }
        }
      }
    }

    // ------- chunk lifecycle -------
    public void SpawnChunk(int cx, int cy, List<NodeSpawn> spawns) {
      string key = cx.ToString() + "," + cy.ToString();
      Int2 origin = Coords.ChunkOriginTile(cx, cy);
      long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      for (int i = 0; i < spawns.Count; i++) {
        var ns = spawns[i];
        float maxHp = SimDefs.NodeMaxHp(ns.T, ns.Tier);
        int tx = MathJs.RoundI(origin.X + ns.X), ty = MathJs.RoundI(origin.Y + ns.Y);
        if (Base.IsBlocked(tx, ty)) continue;
        bool nearBase = false;
        for (int bi = 0; bi < Base.Bases.Count; bi++) {
          var bp = Base.Bases[bi];
          // Nodes within a 5x5 square around any base point are skipped so resources do not spawn
          // on top of a base.
          if (Mathf.Abs(bp.X - tx) <= 2 && Mathf.Abs(bp.Y - ty) <= 2) { nearBase = true; break; }
        }
        if (nearBase) continue;
        int key2 = TileKey(tx, ty);
        if (Harvested.TryGetValue(key2, out var hv)) {
          // A harvested tile stays empty until its regrow time has passed since harvest, measured
          // in wall-clock milliseconds, so regrowth also counts time while the chunk was unloaded.
          if (now - hv.Ts < RegrowMs(hv.T)) continue;
          // Once regrown, the harvest record is dropped so the node spawns fresh at full hp.
          Harvested.Remove(key2);
        }
        Nodes.Add(new ResourceNode { Id = _nextNodeId++, X = tx, Y = ty, Px = tx, Py = ty,
          Type = ns.T, Tier = ns.Tier, Hp = maxHp, MaxHp = maxHp, Shake = 0, Popped = 0, ChunkKey = key });
      }
      // Bumped once per chunk even when no node was added.
      NodeVersion++;

      // ---- wildlife: biome/habitat-driven group spawning ----
      // The group's biome comes from the best-scoring habitat tile among a few random samples.
      // Lions need water + desert nearby, tigers and bears appear further out.
      int cheb = Math.Max(Math.Abs(cx), Math.Abs(cy));
      // Chebyshev ring distance from the origin chunk: packs and lions start at ring 2, bosses at
      // ring 4.
      bool pack = cheb >= 2, bossTier = cheb >= 4;
      if (Animals.Count < (Mobile ? 64 : 130)) {
        var arng = Rng.ChunkRng(WorldSeed ^ 0x5EED, cx, cy);
        if (arng.NextDouble() < .45) {
          double bx = 0, by = 0;
          // If all six samples land on water, gbio stays Water and the per-animal loop below
          // places nothing.
          BiomeType gbio = BiomeType.Water;   // stays water when no land tile was sampled
          bool gwater = false, ggrassFar = false, gdesert = false;
          int bestHot = int.MinValue;
          for (int a = 0; a < 6; a++) {
            double tx = origin.X + Math.Floor(arng.NextDouble() * 64);
            double ty = origin.Y + Math.Floor(arng.NextDouble() * 64);
            BiomeType nb = SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(tx), MathJs.RoundI(ty));
            if (nb == BiomeType.Water) continue;
            ScanAround(WorldSeed, tx, ty, out var nw, out var ng, out var ndesert, out var ngrassFar);
            int hot = (nw ? 3 : 0) + (ng ? 2 : 0) + ((nb == BiomeType.Grass || nb == BiomeType.Forest) ? 2 : 0)
                    + ((nb == BiomeType.Desert || nb == BiomeType.Snow || nb == BiomeType.Mountain) ? -2 : 0);
            // Strict greater-than keeps the first of equally scored samples.
            if (hot > bestHot) { bestHot = hot; bx = tx; by = ty; gbio = nb; gwater = nw; gdesert = ndesert; ggrassFar = ngrassFar; }
          }
          double r = arng.NextDouble();   // one group roll per chunk
          AnimalSpecies sW;
          int nW;
          if (gbio == BiomeType.Forest) {
            if (pack && r < (bossTier ? .12 : .05) && UnderWildCap(AnimalSpecies.Tiger)) { sW = AnimalSpecies.Tiger; nW = 1; }
            else if (bossTier && r < .14 && UnderWildCap(AnimalSpecies.Bear)) { sW = AnimalSpecies.Bear; nW = 1; }
            else if (r < .44) { sW = AnimalSpecies.Deer; nW = 2 + (int)Math.Floor(arng.NextDouble() * 3); }
            else if (r < .68) { sW = AnimalSpecies.Boar; nW = 2 + (int)Math.Floor(arng.NextDouble() * 2); }
            else if (r < .84) { sW = AnimalSpecies.Fox; nW = 1 + (int)Math.Floor(arng.NextDouble() * 2); }
            else { sW = _wsMixForest[(int)Math.Floor(arng.NextDouble() * _wsMixForest.Length)]; nW = 2 + (int)Math.Floor(arng.NextDouble() * 2); }
          } else if (gbio == BiomeType.Grass) {
            if (pack && gdesert && gwater && r < .30 && UnderWildCap(AnimalSpecies.Lion)) { sW = AnimalSpecies.Lion; nW = 3 + (int)Math.Floor(arng.NextDouble() * 2); }
            else if (r < .52) { sW = AnimalSpecies.Cow; nW = 5 + (int)Math.Floor(arng.NextDouble() * 4); }
            else if (r < .74) { sW = AnimalSpecies.Deer; nW = 2 + (int)Math.Floor(arng.NextDouble() * 3); }
            else if (r < .86) { sW = AnimalSpecies.Fox; nW = 1 + (int)Math.Floor(arng.NextDouble() * 2); }
            else { sW = _wsMixGrass[(int)Math.Floor(arng.NextDouble() * _wsMixGrass.Length)]; nW = 2 + (int)Math.Floor(arng.NextDouble() * 3); }
          } else if (gbio == BiomeType.Tundra) {
            if (bossTier && r < .18) { sW = AnimalSpecies.Bear; nW = 1; }
            else if (pack && r < .48) { sW = AnimalSpecies.Wolf; nW = 3 + (int)Math.Floor(arng.NextDouble() * 3); }
            else if (r < .80) { sW = AnimalSpecies.Deer; nW = 2 + (int)Math.Floor(arng.NextDouble() * 2); }
            else { sW = AnimalSpecies.Fox; nW = 1 + (int)Math.Floor(arng.NextDouble() * 2); }
          } else if (gbio == BiomeType.Swamp) {
            if (r < .50) { sW = AnimalSpecies.Boar; nW = 2 + (int)Math.Floor(arng.NextDouble() * 2); }
            else { sW = _wsMixSwamp[(int)Math.Floor(arng.NextDouble() * _wsMixSwamp.Length)]; nW = 2 + (int)Math.Floor(arng.NextDouble() * 3); }
          } else if (gbio == BiomeType.Desert && pack && ggrassFar && gwater && r < .35 && UnderWildCap(AnimalSpecies.Lion)) {
            sW = AnimalSpecies.Lion; nW = 3 + (int)Math.Floor(arng.NextDouble() * 2);
          }
          else if (pack && r < .24) { sW = AnimalSpecies.Wolf; nW = 3 + (int)Math.Floor(arng.NextDouble() * 3); }
          else if (r < .32) { sW = AnimalSpecies.Cat; nW = 2 + (int)Math.Floor(arng.NextDouble() * 2); }
          else { sW = _wsMixOther[(int)Math.Floor(arng.NextDouble() * _wsMixOther.Length)]; nW = 2 + (int)Math.Floor(arng.NextDouble() * 3); }
          // Forage gate: without enough prey a carnivore group becomes a pair of deer; otherwise
          // it relocates 8-14 tiles from the nearest herbivore when that spot suits its habitat.
          if (FenleZo.Sim.Animals.ANIMAL_DEFS[sW].Diet == AnimalDiet.Carnivore) {
            // Without enough prey the group becomes two deer, and the relocation step is skipped.
            if (!HasPreyFor(sW)) { sW = AnimalSpecies.Deer; nW = 2; }
            else if (gbio != BiomeType.Water && NearestHerbivore(bx, by, out double hx, out double hy)) {
              double ex = bx - hx, ey = by - hy;
              double dist = Math.Sqrt(ex * ex + ey * ey);
              // A herbivore at the exact group point would give a zero direction, so a unit vector
              // along +x is used to avoid dividing by zero.
              if (dist < 0.001) { ex = 1; ey = 0; dist = 1; }
              if (dist <= PRED_RELOCATE_MAX) {
                // The new spot lies 8 to 14 tiles from the herbivore on the side facing the
                // original group point.
                double pd = 8 + arng.NextDouble() * 6;
                double rx = hx + ex / dist * pd, ry = hy + ey / dist * pd;
                BiomeType rbio = SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(rx), MathJs.RoundI(ry));
                if (rbio != BiomeType.Water && HabitatOk(sW, rx, ry)) { bx = rx; by = ry; gbio = rbio; }
              }
            }
          }
          bool waterHere = gbio == BiomeType.Water;
          // Big cats cluster within 1.5 tiles of the group point, other species within 3.
          double sp = sW == AnimalSpecies.Lion || sW == AnimalSpecies.Tiger ? 1.5 : 3;
          for (int j = 0; j < nW; j++) {
            double ax = bx + (arng.NextDouble() * 2 - 1) * sp;
            double ay = by + (arng.NextDouble() * 2 - 1) * sp;
            // Lone animals roll their sex; groups start with a female and a male so they can
            // breed.
            AnimalSex af = nW == 1 ? (arng.NextDouble() < .5 ? AnimalSex.F : AnimalSex.M) // lone animals roll their sex; groups start with a female + a male
              : j == 0 ? AnimalSex.F : j == 1 ? AnimalSex.M : (arng.NextDouble() < .5 ? AnimalSex.F : AnimalSex.M);
            // both the cached and the exact biome read must be land, plus the species' habitat
            if (!waterHere && SimDefs.CachedBiomeAt(WorldSeed, MathJs.RoundI(ax), MathJs.RoundI(ay)) != BiomeType.Water
                && WorldGen.BiomeAt(WorldSeed, ax, ay) != BiomeType.Water && HabitatOk(sW, ax, ay))
              Animals.Add(FenleZo.Sim.Animals.MakeAnimal(ref _wsGlobalRng, sW, (float)ax, (float)ay, key, AnimalStage.Adult, af, Time.DayFloat));
          }
        }
      }

      // Monster tier rises every 3 chunk rings and caps at 3: ring 7 gives tier 2, ring 9 and
      // beyond give tier 3.
      var tier = (MonsterTier)Math.Min((int)Math.Floor(cheb / 3.0), 3);
      // Separate seeds per purpose keep each chunk's rolls for nodes, animals, caves and surface
      // monsters independent and repeatable.
      var rng = Rng.ChunkRng(WorldSeed ^ 0xABCD, cx, cy);
      if (Monsters.Count < (Mobile ? 120 : 240)) {
        // Cave monsters: probe random chunk tiles for tunnel tiles; deep caves draw from the
        // deep pool and may roll an elite.
        var wrng = Rng.ChunkRng(WorldSeed ^ 0xCA7E, cx, cy);
        int want = Mobile ? 6 : 9, placed = 0;
        for (int tries = 0; tries < 24 && placed < want; tries++) {
          int tx = origin.X + (int)Math.Floor(wrng.NextDouble() * 64);
          int ty = origin.Y + (int)Math.Floor(wrng.NextDouble() * 64);
          if (!WorldGen.IsTunnelAt(WorldSeed, tx, ty)) continue;
          // Tunnel tiles at cave depth 11 or more use the deep pool and can roll elites.
          bool deep = WorldGen.CaveDepthAt(WorldSeed, tx, ty) >= 11;
          var pool = deep ? _wsCaveDeep : _wsCaveShallow;
          var kind = pool[(int)Math.Floor(wrng.NextDouble() * pool.Length)];
          var mm = Entities.MakeMonster(tx + .5f, ty + .5f, tier, key, kind, -1);
          if (deep && wrng.NextDouble() < .14) Entities.PromoteMonster(mm, MonsterRank.Elite);
          Monsters.Add(mm);
          placed++;
        }
        // Cave boss at the chunk's cave switch tile, unless a boss already sits there.
        if (placed > 0 && wrng.NextDouble() < .10) {
          var swt = WorldGen.CaveSwitchTile(WorldSeed, origin.X + 32, origin.Y + 32);
          if (swt != null && WorldGen.IsTunnelAt(WorldSeed, swt.Value.X, swt.Value.Y)) {
            var bt = swt.Value;
            bool taken = false;
            // Any boss within 6 tiles on both axes counts as occupying the switch tile, so
            // unloading and reloading a chunk does not stack bosses.
            for (int si = 0; si < Monsters.Count; si++) { var om = Monsters[si]; if (om.Rank == MonsterRank.Boss && Mathf.Abs(om.X - bt.X) < 6 && Mathf.Abs(om.Y - bt.Y) < 6) { taken = true; break; } }
            if (!taken) { var mm = Entities.MakeMonster(bt.X + .5f, bt.Y + .5f, tier, key, MonsterKind.Scorpion, -1); Entities.PromoteMonster(mm, MonsterRank.Boss); AssignBossKit(mm, ref wrng); Monsters.Add(mm); }
          }
        }
      }

      // Surface monster pressure ramps from zero on day 10 to full on day 20; before day 10
      // nothing surface-side spawns.
      float spawnScale = Mathf.Max(0, Mathf.Min(1, (Time.DayCount - 10) / 10f));
      if (spawnScale <= 0f) return;
      // Weather adds a flat extra spawn pressure.
      float wBonus = SimDefs.WEATHER_MODS[(int)Weather.Kind].SpawnBonus;
      // At half scale with no weather bonus, 0.425 of chunks skip; weather bonus lowers this,
      // floored at 0.
      float pressureSkip = Mathf.Max(0, (1 - spawnScale) * .85f - wBonus);
      if (rng.NextDouble() < pressureSkip) return;
      bool isNear = cheb <= 1;
      // The inner ring of chunks skips a further 30 percent of spawns.
      if (isNear && rng.NextDouble() < .30) return;
      // Bosses only spawn away from the safe ring.
      if (!isNear && (int)tier >= 2 && rng.NextDouble() < .06) {
        int packId = _nextPackId++;
        int packX = origin.X + (int)Math.Floor(rng.NextDouble() * 64), packY = origin.Y + (int)Math.Floor(rng.NextDouble() * 64);
        var boss = Entities.MakeMonster(packX, packY, tier, key, SimDefs.PickKind((int)tier, ref rng), packId);
        Entities.PromoteMonster(boss, MonsterRank.Boss);
        AssignBossKit(boss, ref rng);
        Monsters.Add(boss);
        // Boss escort within 4 tiles.
        for (int e = 0; e < 2 + (int)Math.Floor(rng.NextDouble() * 2); e++) Monsters.Add(Entities.MakeMonster(MathJs.RoundI(packX + (rng.NextDouble() * 2 - 1) * 4), MathJs.RoundI(packY + (rng.NextDouble() * 2 - 1) * 4), tier, key, SimDefs.PickKind((int)tier, ref rng), packId));
        // A boss chunk spawns only the boss group and no ordinary pack.
        return;
      }
      if (rng.NextDouble() < .6) {
        int packId = _nextPackId++;
        int px = origin.X + (int)Math.Floor(rng.NextDouble() * 64), py = origin.Y + (int)Math.Floor(rng.NextDouble() * 64);
        int n = (isNear ? 2 : 4) + (int)Math.Floor(rng.NextDouble() * 4);
        var kind = SimDefs.PickKind((int)tier, ref rng);
        bool elitePack = !isNear && rng.NextDouble() < .30;
        for (int e = 0; e < n; e++) {
          var mm = Entities.MakeMonster(MathJs.RoundI(px + (rng.NextDouble() * 2 - 1) * 4), MathJs.RoundI(py + (rng.NextDouble() * 2 - 1) * 4), tier, key, kind, packId);
          if (elitePack && e == 0) Entities.PromoteMonster(mm, MonsterRank.Elite);
          Monsters.Add(mm);
        }
      } else {
        int n = (isNear ? 2 : 3) + (int)Math.Floor(rng.NextDouble() * (isNear ? 2 : 4));
        for (int e = 0; e < n; e++) {
          var mm = Entities.MakeMonster(origin.X + (int)Math.Floor(rng.NextDouble() * 64), origin.Y + (int)Math.Floor(rng.NextDouble() * 64), tier, key, SimDefs.PickKind((int)tier, ref rng), -1);
          if (!isNear && rng.NextDouble() < .12) Entities.PromoteMonster(mm, MonsterRank.Elite);
          Monsters.Add(mm);
        }
      }
    }

    public void DespawnChunk(int cx, int cy) {
      string key = cx.ToString() + "," + cy.ToString();
      int w = 0;
      // Stable in-place compaction keeps the remaining nodes in their original order and removes
      // the chunk's nodes in one RemoveRange.
      for (int i = 0; i < Nodes.Count; i++) { if (Nodes[i].ChunkKey != key) Nodes[w++] = Nodes[i]; }
      if (w < Nodes.Count) Nodes.RemoveRange(w, Nodes.Count - w);
      NodeVersion++;
      // Aggroed monsters are kept so a chase is not cut off when their chunk unloads; they keep
      // the old chunk key.
      for (int i = Monsters.Count - 1; i >= 0; i--) { if (Monsters[i].ChunkKey == key && !Monsters[i].Aggro) Monsters.RemoveAt(i); }
      // Only adults are removed here, so babies and juveniles also survive the unload along with
      // fleeing and pregnant adults.
      for (int i = Animals.Count - 1; i >= 0; i--) { var an = Animals[i]; if (an.ChunkKey == key && an.Stage == AnimalStage.Adult && an.State != AnimalState.Flee && an.State != AnimalState.Pregnant) Animals.RemoveAt(i); } // fleeing / pregnant animals outlive chunk streaming
    }

    // ------- environment -------
    // Ignite every unburnt, uncharred tree within r of (x,y).
    public void IgniteTreesNear(float x, float y, float r) {
      float r2 = r * r;
      for (int i = 0; i < Nodes.Count; i++) {
        var nd = Nodes[i];
        if (nd.Type != ResourceNodeType.Tree || nd.Charred || nd.Burning.HasValue) continue;
        float ddx = nd.X - x, ddy = nd.Y - y;
        if (ddx * ddx + ddy * ddy <= r2) IgniteTree(nd, false);
      }
    }

    public Character NearestPlayerTo(float x, float y) {
      // Players[0] is the fallback and must exist; an empty player list throws here.
      Character best = Players[0];
      float bestD = float.PositiveInfinity;
      bool hasLive = false;
      for (int pi = 0; pi < Players.Count; pi++) {
        var pl = Players[pi];
        float dx = pl.X - x, dy = pl.Y - y, d = dx * dx + dy * dy;
        bool live = !pl.Dead;
        // The first live player replaces any dead candidate even if farther; after that only
        // players with the same liveness compete on distance, so a dead player is returned only
        // when everyone is dead.
        if (live && !hasLive) { best = pl; bestD = d; hasLive = true; continue; }
        if (live == hasLive && d < bestD) { best = pl; bestD = d; }
      }
      return best;
    }
    // ------- eating / storage (base storage is global; own inventory is the hard boundary) -----
    public bool EatFood(string? key, int? quick = null) {
      // With a network sink installed the eat request is forwarded and reported as accepted before
      // it is validated, so true does not mean anything was eaten.
      if (NetActionSink != null) { NetActionSink(new NetAction { A = NetActionKind.Eat, Key = key, Quick = quick }); return true; }
      return _eatFood(key, quick);
    }
    bool _eatFood(string? key, int? quick = null) {
      // A null key is looked up as the empty string, and any key not in the food table fails
      // before any item is consumed.
      if (!Food.FOOD.TryGetValue(key ?? "", out var f)) return false;
      var p = Player;
      // A negative quick index falls through to the inventory path instead of a quickslot.
      if (quick.HasValue && quick.Value >= 0) {
        var s = p.Quickslots[quick.Value];
        if (s.IsEmpty || s.Key != key || s.Count <= 0) return false;
        s.Count--;
        p.Quickslots[quick.Value] = s.Count <= 0 ? QuickItem.None : s; // the slot is a struct; write the copy back
      } else {
        // Reaching this branch means the key was found in the food table, so it is not null.
        p.Inventory.TryGetValue(key!, out var have);
        if (have <= 0) return false;
        have--;
        // Entries are removed at zero so the inventory never holds zero counts.
        if (have <= 0) p.Inventory.Remove(key!); else p.Inventory[key!] = have;
      }
      // Hunger is capped at 100.
      p.Hunger = Mathf.Min(100, p.Hunger + f.Hunger);
      return true;
    }
    // The three storage mutations are routed through the local action path.
    public bool StorageTake(string key, int n = 1)
      => LocalAction(new NetAction { A = NetActionKind.StoreTake, Key = key, N = n });
    public bool StorageTakeAll()
      => LocalAction(new NetAction { A = NetActionKind.StoreTakeAll });
    public bool StoragePut(string key, int n = 1)
      => LocalAction(new NetAction { A = NetActionKind.StorePut, Key = key, N = n });

    bool _storageTake(string key, int n) {
      var s = Base.Storage;
      s.TryGetValue(key ?? "", out var have);
      // The request is raised to at least 1 and then limited to what storage holds, so n = 0 takes
      // one item and n = 10 with 4 stored takes 4.
      int give = Math.Min(Math.Max(1, n), have);
      if (give <= 0) return false;
      have -= give;
      // Storage entries are removed at zero rather than kept with a zero count.
      if (have <= 0) s.Remove(key); else s[key] = have;
      var inv = Player.Inventory;
      inv.TryGetValue(key, out var mine);
      inv[key] = mine + give;
      // Bumped only after a real transfer so listeners refresh only on change.
      Base.Version++;
      return true;
    }

    bool _storageTakeAll() {
      var store = Base.Storage; var inv = Player.Inventory; bool any = false;
      // reused key buffer (insertion order) so the storage can be emptied while walking it
      var keys = _crfKeyBuf; keys.Clear();
      foreach (var kv in store) keys.Add(kv.Key);
      for (int i = 0; i < keys.Count; i++) {
        string k = keys[i];
        // Non-positive entries are still removed from storage but add nothing to the inventory and
        // do not set any.
        var n = store[k];
        if (n > 0) { inv.TryGetValue(k, out var mine); inv[k] = mine + n; any = true; }
        // Removal happens after the key snapshot, which is why the loop walks keys rather than the
        // dictionary.
        store.Remove(k);
      }
      keys.Clear();
      // Version only moves when something actually transferred.
      if (any) Base.Version++;
      return any;
    }
  }
}
