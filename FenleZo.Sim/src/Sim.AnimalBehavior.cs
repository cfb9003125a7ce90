using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.World;
using FenleZo.Data;

namespace FenleZo.Sim {
public partial class Sim {
  void FeedPackAt(Animal killer, float x, float y, float amount) {
    List<Animal> all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == killer || m.Species != killer.Species || m.Pet || m.Tamed || m.Stage == AnimalStage.Hatchling) continue;
      float dx = m.X - x, dy = m.Y - y; if (dx*dx + dy*dy <= 100f) m.Hunger = Mathf.Max(0, m.Hunger - amount); }
  }
  // Does `a` have an adult of its own species within 12 tiles?
  bool NursingAdultNear(Animal a) {
    List<Animal> all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == a || m.Species != a.Species || m.Stage != AnimalStage.Adult) continue;
      float dx = m.X - a.X, dy = m.Y - a.Y; if (dx*dx + dy*dy <= 144f) return true; }
    return false;
  }

  // The player's one attack button: swing along the current facing — hit the nearest monster
  // within reach + pad inside the ±55° cone (that monster becomes the lock), else strike the nearest
  // hunting animal within reach + pad in the same cone, else whiff. Returns whether something was hit.
  public bool PlayerAimAttack() {
    Character p = Player;
    if (p == null || p.Dead || p.Cmd == CmdType.Gather || p.Cmd == CmdType.Plant
        || p.Cmd == CmdType.Collect || p.CaptureT > 0) return false;
    float fr = p.Range + AIM_REACH_PAD;
    float frSq = fr * fr;
    float cosHalf = Mathf.Cos(0.9599311f);
    float fcos = Mathf.Cos(p.Facing), fsin = Mathf.Sin(p.Facing);
    int best = -1; float bestD = float.MaxValue;
    for (int i = 0; i < Monsters.Count; i++) { var m = Monsters[i];
      if (m.Hp <= 0) continue;
      float dx = m.X - p.X, dy = m.Y - p.Y;
      float d = dx*dx + dy*dy;
      // Targets stacked on the player (distance squared below 0.0001) are skipped, which also
      // keeps the 1/sqrt below from dividing by zero.
      if (d > frSq || d < 0.0001f) continue;
      float invD = 1f / Mathf.Sqrt(d);
      // The dot product of the facing and the unit offset is the cosine of the angle to the
      // target. It must be at least cos(0.96 rad), about 0.574, to lie inside the ±55° cone.
      if (fcos * dx * invD + fsin * dy * invD < cosHalf) continue;
      if (d < bestD) { bestD = d; best = m.Id; }}
    if (best >= 0) { p.TargetId = best; Selected = new SelectedTarget { Kind = SelKind.Monster, Id = best }; return true; }
    for (int i = 0; i < Animals.Count; i++) { var a = Animals[i];
      if (a.Stage == AnimalStage.Hatchling || a.Hp <= 0 || a.State != AnimalState.Hunt) continue;
      float dx = a.X - p.X, dy = a.Y - p.Y;
      float d = dx*dx + dy*dy;
      if (d > frSq || d < 0.0001f) continue;
      float invD = 1f / Mathf.Sqrt(d);
      if (fcos * dx * invD + fsin * dy * invD < cosHalf) continue;
      // bestD is still float.MaxValue here, because no monster qualified. So monsters always win
      // over animals, and an animal is only chosen when the monster pass found nothing.
      if (d < bestD) { bestD = d; best = a.Id; }}
    if (best >= 0) {
      // StrikeAnimal does nothing while AttackCd is running, but the swing still counts as a hit
      // here.
      for (int i = 0; i < Animals.Count; i++) { if (Animals[i].Id == best) { StrikeAnimal(Animals[i]); break; } }
      return true;
    }
    p.TargetId = null;
    if (Selected != null && Selected.Kind == SelKind.Monster) Selected = null;
    SwingWhiff(p);
    return false;
  }
  // Whiff on empty ground: the swing visual and lunge still play, and the attack cooldown starts
  // here so a miss isn't instantly re-swingable.
  void SwingWhiff(Character p) {
    if (p.AttackCd > 0) return;
    p.SwingTimer = 0.3f;
    p.LungeT = 0.1f;
    p.LungeDX = Mathf.Cos(p.Facing);
    p.LungeDY = Mathf.Sin(p.Facing);
    p.AttackCd = p.AttackInterval > 0 ? p.AttackInterval : 0.6f;
  }

  // Player released the attack button: drop the lock.
  public void StopAimAttack() {
    Character p = Player;
    if (p == null) return;
    p.TargetId = null;
    if (Selected != null && Selected.Kind == SelKind.Monster) Selected = null;
  }

  // Dodge roll: a short dash along the current move direction (or backwards from the facing when
  // standing still) with i-frames, a stamina cost and a fixed recharge. The attack cooldown is left alone.
  public bool PlayerDodge() {
    Character p = LocalPlayer;
    if (p == null || p.Dead) return false;
    if (p.Dash != null || p.DodgeCd > 0) return false;
    // A jump owns the body: no dodge during its windup, while airborne or while it still moves
    // vertically. A declined dodge spends nothing.
    if (p.JumpWind > 0 || p.JumpZ > 0.001f || p.JumpVel != 0) return false;
    if (p.Fishing > 0 || p.RecallCast > 0 || p.CaveExitCast > 0) return false;
    if (p.Stamina < SimDefs.DODGE_STAMINA) { WarnNoStamina(); return false; }
    float dx = p.InMX, dy = p.InMY;
    float dm = Mathf.Sqrt(dx * dx + dy * dy);
    // With no move input, the dodge goes away from the facing, so a standing player rolls
    // backwards.
    if (dm < 0.001f) { dx = -Mathf.Cos(p.Facing); dy = -Mathf.Sin(p.Facing); }
    else { dx /= dm; dy /= dm; }
    p.Dash = new Dash { Fx = p.X, Fy = p.Y, Tx = p.X + dx * SimDefs.DODGE_DIST, Ty = p.Y + dy * SimDefs.DODGE_DIST,
                        T = 0f, Dur = SimDefs.DODGE_DUR, Charge = null };
    p.DodgeT = SimDefs.DODGE_IFRAME;
    // Max keeps any longer invulnerability that is already running, so it is never shortened.
    p.InvulnTimer = Mathf.Max(p.InvulnTimer, SimDefs.DODGE_IFRAME);
    p.Stamina = Mathf.Max(0f, p.Stamina - SimDefs.DODGE_STAMINA);
    p.DodgeCd = SimDefs.DODGE_CD;
    // A dodge cancels any cast or capture in progress.
    p.CastTimer = 0; p.CastMax = 0; p.CaptureT = 0;
    SpawnFloat(p.X, p.Y, "\ud68c\ud53c", FloatKind.Buff, 0x9AD8FF, "");
    return true;
  }
  void WarnNoStamina() {
    // 0.8 s throttle, so holding dodge with low stamina doesn't spam the notice.
    if (_dodgeWarnCd > 0) return; _dodgeWarnCd = 0.8f;
    WarnNotice = "기력이 부족합니다.";
  }

  // The calm state a unit falls back to: a pregnant female stays Pregnant; else Wander.
  static AnimalState CalmState(Animal a) => a.Pregnant ? AnimalState.Pregnant : AnimalState.Wander;

  Animal NearestPrey(Monster m) {
    // 49 is 7 squared: only non-hatchling animals within 7 tiles count as prey.
    Animal best = null; float bd = 49f;
    for (int i = 0; i < Animals.Count; i++) { var a = Animals[i]; if (a.Stage == AnimalStage.Hatchling) continue;
      float dx = a.X - m.X, dy = a.Y - m.Y, dSq = dx*dx + dy*dy; if (dSq < bd) { bd = dSq; best = a; } }
    return best;
  }
  // A monster eats a nearby animal: it walks up to it, holds it still while eating, and after a
  // few seconds the prey is gone and the monster heals by the prey's size (at least 4).
  bool TryMonsterEat(Monster m, float dt) {
    Animal tgt = null;
    if (m.EatId != null) // keep eating the same animal until done (or it despawns)
      for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == m.EatId) { tgt = Animals[i]; break; }
    // A lost target, or one that is now a hatchling, restarts the search and resets the timer, so
    // the timer never carries over to new prey.
    if (tgt == null || tgt.Stage == AnimalStage.Hatchling) { tgt = NearestPrey(m); m.EatId = tgt != null ? tgt.Id : null; m.EatT = 0; }
    if (tgt == null) { m.EatId = null; return false; }
    // Outside MONSTER_EAT_RANGE the eat timer resets each tick, so eating only counts down while the
    // monster stays beside its prey.
    if (BaseDefs.Hyp(tgt.X - m.X, tgt.Y - m.Y) > Entities.MONSTER_EAT_RANGE) { m.EatT = 0; SimDefs.MoveToward(m, tgt.X, tgt.Y, m.Speed * 0.9f, dt); return true; }
    tgt.Frozen = 0.2f;   // held still while eaten
    m.EatT += dt;
    if (m.EatT >= Entities.MONSTER_EAT_TIME) {   // eaten whole: the prey is removed and the monster heals
      int idx = Animals.IndexOf(tgt); if (idx >= 0) Animals.RemoveAt(idx);
      // Heal is the prey species' MaxHp times 2.5, rounded, at least 4, and capped at the
      // monster's missing HP. A prey with MaxHp 3 gives 7.5, rounded to 8; at 2 HP below max the
      // monster gains only 2.
      float gain = Mathf.Min(m.MaxHp - m.Hp, Mathf.Max(4f, (float)MathJs.Round(FenleZo.Sim.Animals.ANIMAL_DEFS[tgt.Species].MaxHp * 2.5)));
      m.Hp = Mathf.Min(m.MaxHp, m.Hp + gain);
      m.HitFlash = 0.15f;
      SpawnFloat(m.X, m.Y, "+" + gain, FloatKind.Heal, 0x7CFF8A, "");
      LogAction("", "몬스터가 " + FenleZo.Sim.Animals.ANIMAL_DEFS[tgt.Species].Name + " 잡아먹음");
      m.EatId = null; m.EatT = 0;
    }
    return true;
  }

  // The nearest adult worth the hunt (no tame, no young, no base or pen resident).
  Animal NearestHuntable(float x, float y, float radius) {
    Animal best = null; float bd = radius * radius;
    for (int i = 0; i < Animals.Count; i++) { var a = Animals[i];
      if (a.Stage != AnimalStage.Adult || a.Tamed || a.ChunkKey == "base" || PenFor(a) != null) continue;
      if (!HuntAllows(a)) continue;  // give-up cooldown, uncatchable or policy-walled prey
      float dx = a.X - x, dy = a.Y - y, dd = dx * dx + dy * dy;
      if (dd < bd) { bd = dd; best = a; } }
    return best;
  }

  // The speed the player chases a hunted animal at.
  public float HuntChaseSpeed() => Player == null ? 0f : Player.Speed * HUNT_SPRINT_MUL;
  // Count down the give-up cooldowns; each key clears itself when its time runs out.
  void TickHuntGiveUp(float dt) {
    if (_huntGiveUp.Count == 0) return;
    // Keys are copied into _huntKeys first, because a Dictionary can't be changed while it is
    // being enumerated.
    _huntKeys.Clear(); foreach (var kv in _huntGiveUp) _huntKeys.Add(kv.Key);
    for (int i = 0; i < _huntKeys.Count; i++) { int id = _huntKeys[i]; float t = _huntGiveUp[id] - dt;
      if (t <= 0f) _huntGiveUp.Remove(id); else _huntGiveUp[id] = t; }
  }
  // May the player hunt this target under their policy? Not when hunting is off, the target is on
  // give-up cooldown, it flees faster than the chase can close, or the policy is Safe and it isn't a herbivore.
  public bool HuntAllows(Animal a) {
    if (a == null) return false;
    Character p = Player;
    if (p == null) return false;
    if (p.Hunting == HuntPolicy.Off) return false;
    if (_huntGiveUp.ContainsKey(a.Id)) return false;
    if (!FenleZo.Sim.Animals.ANIMAL_DEFS.TryGetValue(a.Species, out var def)) return false;
    // Prey that flees faster than the chase speed times the catch margin can never be caught, so
    // it is never offered as a hunt.
    if (def.FleeSpeed > HuntChaseSpeed() * HUNT_CATCH_MARGIN) return false;
    if (p.Hunting == HuntPolicy.Safe && def.Diet != AnimalDiet.Herbivore) return false;  // mild herbivores are safe game
    return true;
  }
  // HuntAllows by animal id; false also when the animal is gone.
  public bool HuntAllows(int animalId) {
    for (int i = 0; i < Animals.Count; i++) if (Animals[i].Id == animalId) return HuntAllows(Animals[i]);
    return false;
  }
  // Give up on a hunt: the target gets a cooldown before it may be hunted again, the hunt activity
  // ends and the player picks something new to do.
  void GiveUpHunt(Animal a, string why) {
    // 45 s before this animal may be hunted again; TickHuntGiveUp clears it when the time runs
    // out.
    if (a != null) _huntGiveUp[a.Id] = HUNT_GIVEUP_SEC;
    _huntNoHitT = 0; _huntStallId = -1; _actType = ActType.None;
    if (a != null) LogAction("", FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species].Name + " 놓침 — " + why);
    StartThinking();
  }
  // A carnivore adult closes on its prey — a packmate's chosen prey first, else the nearest adult it
  // can hunt — and strikes with its Atk; a kill feeds it and shares food with its pack.
  // Returns whether it had a target this tick (wander otherwise).
  bool TryPredatorHunt(Animal a) {
    var def = FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species];
    // 196 is 14 squared: 14 tiles is the solo search radius. A packmate's prey replaces it with
    // that prey's own distance, which may reach 21 tiles (see PackTarget).
    Animal tgt = null; float bestSq = 196f;
    if (AnimalEthology.PackHunter(a.Species)) { // pack hunters prefer a packmate's chosen prey
      Animal packMatePrey = PackTarget(a);
      if (packMatePrey != null) { tgt = packMatePrey;
        bestSq = (packMatePrey.X - a.X)*(packMatePrey.X - a.X) + (packMatePrey.Y - a.Y)*(packMatePrey.Y - a.Y); } }
    // The tgt == null test ends the loop at once when PackTarget already gave a target.
    for (int i = 0; tgt == null && i < Animals.Count; i++) { var m = Animals[i]; // else the nearest adult prey in range
      if (m == a || m.Stage != AnimalStage.Adult || m.Pet) continue;
      if (FenleZo.Sim.Animals.ANIMAL_DEFS[m.Species].Diet == AnimalDiet.Carnivore || !AnimalEthology.CanHunt(a.Species, m.Species)) continue; // no carnivores, only what this species can hunt
      float dd = (m.X - a.X)*(m.X - a.X) + (m.Y - a.Y)*(m.Y - a.Y); if (dd < bestSq) { bestSq = dd; tgt = m; } }
    if (tgt == null) { a.PreyId = 0; if (a.State == AnimalState.Hunt) a.State = CalmState(a); return false; }
    a.PreyId = tgt.Id; a.State = AnimalState.Hunt;
    float d0 = Mathf.Sqrt(bestSq);
    // The 0.4 pad lets a predator strike from just beyond its nominal AttackR.
    if (d0 <= def.AttackR + 0.4f) { // in reach: strike
      if (a.AtkCd <= 0f) {
        tgt.Hp -= def.Atk; tgt.HitFlash = 0.12f; a.AtkCd = 1.1f;
        SpawnHit(tgt.X, tgt.Y, FenleZo.Sim.Animals.ANIMAL_DEFS[tgt.Species].Color, 4, tgt.X - a.X, tgt.Y - a.Y, 1.4f);
        if (tgt.Hp <= 0f) { var preyDef = FenleZo.Sim.Animals.ANIMAL_DEFS[tgt.Species]; string preyName = preyDef.Name;
          // The kill position is read before KillAnimal, so the pack is fed where the prey died.
          float predSated = KillSatiation(def, preyDef); float killX = tgt.X, killY = tgt.Y;
          KillAnimal(tgt);                 // gone
          a.Hunger = Mathf.Max(0f, a.Hunger - predSated);
          FeedPackAt(a, killX, killY, predSated * PACK_SHARE); // the pack shares the feast
          a.PreyId = 0;
          SpawnFloat(a.X, a.Y - 0.2f, "", FloatKind.Heal, 0xC05A4A, null);
          LogAction("", def.Name + "가 " + preyName + "을(를) 사냥"); } }
      a.Tx = a.X; a.Ty = a.Y;
    } else if (AnimalEthology.PackHunter(a.Species)) { // pack hunters flank the prey instead of piling onto it
      float prowlD = Mathf.Sqrt(bestSq);
      // Even ids flank to one side and odd ids to the other, so a pair splits around the prey.
      float side = ((a.Id & 1) == 0) ? 1f : -1f;                        // alternate flank by id
      // The offset grows with distance, at 0.35 × distance, up to 3.5 tiles. At 6 tiles it is 2.1;
      // from 10 tiles on it is 3.5.
      float spread = Mathf.Min(3.5f, prowlD * 0.35f) * side;
      // pd falls back to 1 when the prey sits exactly on the hunter, to avoid dividing by zero.
      float px = tgt.X - a.X, py = tgt.Y - a.Y, pd = BaseDefs.Hyp(px, py); if (pd == 0f) pd = 1f;
      // (-py, px)/pd is the unit vector at right angles to the line toward the prey, so the target
      // point lies beside the prey, not behind it.
      a.Tx = tgt.X + (-py / pd) * spread; a.Ty = tgt.Y + (px / pd) * spread; // a point beside the prey
    } else { a.Tx = tgt.X; a.Ty = tgt.Y; }   // a lone carnivore closes straight on its prey
    a.HomeX = a.X; a.HomeY = a.Y;            // keep the hunter's roam centred where it is
    return true;
  }

  void KeepAnimalOffFence(Animal a) { // push the animal out of any fence cell its box overlaps
    float r = a.R ?? ((FenleZo.Sim.Animals.ANIMAL_DEFS.TryGetValue(a.Species, out var d) ? d.Size : .5f) * 0.6f);
    // Half-extent of the overlap box: half a fence cell plus 1.1 × the animal's radius. With r =
    // 0.3 it is 0.83, so reach is 1 and a 3×3 block of cells is checked.
    float half = 0.5f + r * 1.1f;
    int reach = Mathf.CeilToInt(half); int ix = MathJs.RoundI(a.X), iy = MathJs.RoundI(a.Y);
    for (int dx = -reach; dx <= reach; dx++) for (int dy = -reach; dy <= reach; dy++) {
      int tx = ix + dx, ty = iy + dy;
      if (!Base.IsFenceBlocking(tx, ty)) continue;
      float pdx = a.X - tx, pdy = a.Y - ty;
      float ox = half - Mathf.Abs(pdx), oy = half - Mathf.Abs(pdy); // overlap depth on each axis
      if (ox <= 0 || oy <= 0) continue;            // unit doesn't overlap this fence cell
      // Pushing along the shallower axis moves the animal the least distance needed to clear the
      // cell.
      if (ox < oy) a.X += (pdx >= 0 ? ox : -ox);   // shift on the smaller-overlap axis
      else a.Y += (pdy >= 0 ? oy : -oy); } }
  // The hunger level at which an animal starts to hunt: its species threshold plus a per-sex
  // reluctance, raised when it is less active, but never above max(threshold, 0.85).
  static float HuntThreshNow(Animal a, AnimalDef d, float activity) {
    // The cap never lowers a species threshold that is already above 0.85.
    float capped = Mathf.Max(d.HuntThresh, 0.85f);
    // Example: HuntThresh 0.5, reluctance 0.1 and activity 0.6 give 0.5 + 0.1 + 0.2 = 0.8, which
    // is under the 0.85 cap.
    float v2 = d.HuntThresh + AnimalEthology.HuntReluctance(a.Species, a.Sex) + (1f - activity) * 0.5f;
    return Mathf.Min(capped, v2); }

  // Herding: with cohesion > 0 a calm animal is pulled toward its same-species neighbours' centre;
  // with cohesion 0 it moves away from its nearest same-species neighbour within 14 tiles.
  void HerdBias(Animal a, float cohesion, ref float nx, ref float ny) {
    float sx = 0, sy = 0; int n = 0; float nearest = float.MaxValue, npx = 0, npy = 0;
    var all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == a || m.Species != a.Species || m.Stage == AnimalStage.Hatchling) continue;
      float pdx = m.X - a.X, pdy = m.Y - a.Y, d2 = pdx * pdx + pdy * pdy;
  // 484 is 22 squared: only neighbours within 22 tiles count toward the herd.
  if (d2 > 484f) continue;
      sx += m.X; sy += m.Y; n++;
      if (d2 < nearest) { nearest = d2; npx = m.X; npy = m.Y; } } // nearest same-species neighbour
    if (n == 0) return;
    if (cohesion > 0f) { float ccx = sx / n, ccy = sy / n, fx = ccx - a.X, fy = ccy - a.Y, fm = BaseDefs.Hyp(fx, fy);
      if (fm < 3f) return; // already close to the group: no pull
      // The pull is cohesion × distance / 22, capped at 1. With cohesion 0.5 and the centre 11
      // tiles away, the target moves a quarter of the way toward the centre.
      float c = Mathf.Min(1f, cohesion * (fm / 22f)); nx = Mathf.Lerp(nx, a.X + fx, c); ny = Mathf.Lerp(ny, a.Y + fy, c); return; }
    float nd = Mathf.Sqrt(nearest);
    // With cohesion 0 the animal steps 6 tiles directly away from a neighbour closer than 14
    // tiles. Neighbours that overlap it exactly are ignored, since there is no direction to move
    // in.
    if (nd > 14f || nd < 0.001f) return;
    float ax = (a.X - npx) / nd, ay = (a.Y - npy) / nd;
    nx = a.X + ax * 6f; ny = a.Y + ay * 6f;
  }

  // Drink when thirsty: walk to the nearest land tile bordering water (found by spiralling out from
  // home) and drink there until the thirst is gone. Returns false when there is no water in reach,
  // so grazing/wander still run.
  bool TryDrink(Animal a, float dt) {
    if (!a.Drinking && a.Thirst < 1f) return false;
    // NaN means the shore has not been searched yet. FindShore sets a tile, or infinity when none
    // exists, so the search runs only once.
    if (float.IsNaN(a.WaterX)) FindShore(a);
    // With no shore in reach, thirst drops to 0.6. Drinking then won't be tried again until thirst
    // climbs back to 1.
    if (float.IsInfinity(a.WaterX)) { a.Thirst = 0.6f; a.Drinking = false; return false; }
    a.Drinking = true;
    float dx = a.WaterX - a.X, dy = a.WaterY - a.Y;
  if (BaseDefs.Hyp(dx, dy) < 1.6f) {
      a.Tx = a.X; a.Ty = a.Y; a.Thirst -= dt * 0.35f;       // at the water's edge: drink
      if (a.Thirst <= 0f) { a.Thirst = 0f; a.Drinking = false; // topping-up ended
        SpawnFloat(a.X, a.Y - 0.2f, "", FloatKind.Heal, 0x9FD8FF, null); }
    } else { a.Tx = a.WaterX; a.Ty = a.WaterY; }
    return true;
  }
  // A pack hunter prefers the prey a nearby packmate has already chosen, as long as it is a
  // huntable adult herbivore close enough; null when there is none.
  Animal PackTarget(Animal a) {
    List<Animal> all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == a || m.Species != a.Species || m.PreyId == 0 || m.Stage != AnimalStage.Adult || m.Pet) continue;
      // 144 is 12 squared for the packmate, and 441 below is 21 squared for the prey itself.
      float dx = m.X - a.X, dy = m.Y - a.Y; if (dx*dx + dy*dy > 144f) continue;
      for (int j = 0; j < all.Count; j++) { var prey = all[j];
        if (prey.Id != m.PreyId) continue;
        // break, not continue: ids are matched one at a time, so once the matching prey fails a
        // check, this packmate has nothing to offer.
        if (prey.Stage != AnimalStage.Adult || prey.Pet || FenleZo.Sim.Animals.ANIMAL_DEFS[prey.Species].Diet != AnimalDiet.Herbivore
            || !AnimalEthology.CanHunt(a.Species, prey.Species)) break;
        float px = prey.X - a.X, py = prey.Y - a.Y;
        if (px*px + py*py > 441f) break;
        return prey; } }
    return null;
  }
  // Graze when hungry: head for a nearby bush (or another graze spot when the ground here is bare)
  // and eat until the hunger is gone. Returns false when there is nothing to eat.
  bool TryForage(Animal a, float dt) {
    if (!a.Grazing) { if (a.Hunger < FORAGE_START_HUNGER) return false; a.Grazing = true; }
    // 324 is 18 squared: the bush search radius.
    ResourceNode bush = null; float bd = 324f;
    for (int i = 0; i < Nodes.Count; i++) { var node = Nodes[i];
      if (node.Type != ResourceNodeType.Bush) continue;
      float dx = node.X - a.X, dy = node.Y - a.Y, dd = dx*dx + dy*dy;
      if (dd < bd) { bd = dd; bush = node; } }
    float bonus = 0f;
    if (bush != null) {
      // A bush more than 1.8 tiles away means walking there first. The state is reused as Hunt to
      // hold the movement target.
      if (Mathf.Sqrt(bd) > 1.8f) { a.State = AnimalState.Hunt; a.Tx = bush.X; a.Ty = bush.Y; a.HomeX = a.X; a.HomeY = a.Y; return true; }
      // Standing at a bush adds 0.55 to the forage value of the spot.
      bonus = 0.55f; }
    float food = ForageAt(a.X, a.Y, bonus);
    if (food < FORAGE_MIN) {
      if (!FindGrazeSpot(a, out float gx, out float gy)) {
        a.Grazing = false;
        if (a.State == AnimalState.Hunt) a.State = CalmState(a);
        return false; }
      a.State = AnimalState.Hunt; a.Tx = gx; a.Ty = gy; a.HomeX = a.X; a.HomeY = a.Y;
      return true; }
    a.State = AnimalState.Hunt; a.Tx = a.X; a.Ty = a.Y;
    a.Hunger = Mathf.Max(0f, a.Hunger - dt * FORAGE_RATE * food);
    ConsumeForage(a.X, a.Y, dt * FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species].Size * BITE_PER_SIZE);
    if (a.AtkCd <= 0f) { a.AtkCd = 1.4f; SpawnFloat(a.X, a.Y - 0.2f, "", FloatKind.Heal, 0x8A6AC0, null); }
    if (a.Hunger <= 0f) { a.Grazing = false; if (a.State == AnimalState.Hunt) a.State = CalmState(a); }
    return true;
  }
  // Is there a young animal of the same species within 6 tiles?
  bool HasYoungNear(Animal a) {
    List<Animal> all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == a || m.Species != a.Species || m.Stage == AnimalStage.Adult) continue;
      float dx = m.X - a.X, dy = m.Y - a.Y; if (dx*dx + dy*dy <= 36f) return true; }
    return false;
  }
  // A goring animal hits the player when near the target point, else the first adult carnivore
  // there, which is knocked back and flees.
  void GoreThreat(Animal a, float atk, float tx, float ty) {
    Character p = Player;
    if (!p.Dead && BaseDefs.Hyp(p.X - tx, p.Y - ty) <= 1.4f) {
      HitPlayer(atk, null, a.X, a.Y, null);
      SpawnHit(p.X, p.Y, PlayerBodyColor(), 5, p.X - a.X, p.Y - a.Y, 1.6f);
      return; }
    List<Animal> all = Animals;
    for (int i = 0; i < all.Count; i++) { var m = all[i];
      if (m == a || m.Pet || m.Stage != AnimalStage.Adult || FenleZo.Sim.Animals.ANIMAL_DEFS[m.Species].Diet != AnimalDiet.Carnivore
          || BaseDefs.Hyp(m.X - tx, m.Y - ty) > 1.6f) continue;
      m.Hp -= atk; m.HitFlash = 0.12f;
      SpawnFloat(m.X, m.Y, atk.ToString(), FloatKind.Dmg, 0xFF6A5A, null);
      float dx = m.X - a.X, dy = m.Y - a.Y, d = BaseDefs.Hyp(dx, dy); if (d == 0f) d = 1f;
      m.State = AnimalState.Flee; m.StateT = 1.4f;
      m.Tx = m.X + dx / d * 7f; m.Ty = m.Y + dy / d * 7f;
      if (m.Hp <= 0f) KillAnimal(m);
      return; }
  }
  // Spiral out from home in rings for a land tile next to water; infinity when none is found.
  void FindShore(Animal a) {
    bool Wet(int x, int y) => SimDefs.CachedBiomeAt(WorldSeed, x, y) == BiomeType.Ocean;
    int hx = MathJs.RoundI(a.HomeX), hy = MathJs.RoundI(a.HomeY);
    for (int r = 2; r <= 34; r += 2) {
      // Roughly πr samples per ring, at least 12, so each ring is sampled about every two tiles.
      // Rings run every 2 tiles out to 34.
      int steps = (int)(Mathf.PI * r); if (steps < 12) steps = 12;
      for (int i = 0; i < steps; i++) {
        float ang = i * (2f * Mathf.PI / steps);
        int x = hx + MathJs.RoundI(Mathf.Cos(ang) * r), y = hy + MathJs.RoundI(Mathf.Sin(ang) * r);
        if (Wet(x, y)) continue;
        // The first land tile with an ocean neighbour on any of its four sides wins.
        if (Wet(x + 1, y) || Wet(x - 1, y) || Wet(x, y + 1) || Wet(x, y - 1)) { a.WaterX = x; a.WaterY = y; return; } } }
    a.WaterX = float.PositiveInfinity; a.WaterY = 0f;
  }
  // Move an animal stuck in a fence to the free tile nearest its home, searching rings of up to 3 tiles.
  void UnstickAnimal(Animal a) {
    int ix = MathJs.RoundI(a.X), iy = MathJs.RoundI(a.Y);
    for (int ring = 1; ring <= 3; ring++) {
      int bx = 0, by = 0; float bd = float.PositiveInfinity; bool found = false;
      for (int dx = -ring; dx <= ring; dx++) for (int dy = -ring; dy <= ring; dy++) {
        // Only cells on the border of the current ring are checked, so closer rings always win.
        // Within a ring, the cell nearest home wins.
        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != ring) continue;
        int tx = ix + dx, ty = iy + dy;
        if (Base.IsFenceBlocking(tx, ty)) continue;
        float hx = tx - a.HomeX, hy = ty - a.HomeY, dd = hx*hx + hy*hy;
        if (dd < bd) { bd = dd; bx = tx; by = ty; found = true; } }
      if (found) {
        a.X = bx; a.Y = by; a.Px = bx; a.Py = by; a.Tx = bx; a.Ty = by;
        // If no free cell is found within 3 rings, the animal is left where it is.
        a.State = CalmState(a); a.StateT = 0.4f;
        return; } }
  }
  // Adults of the same species in the animal's pen, or within its species' space radius when unpenned.
  int AnimalDensity(Animal a, AnimalDef d) {
    HashSet<int> pen = PenFor(a); int n = 0;
    if (pen != null) {
      for (int i = 0; i < Animals.Count; i++) { var m = Animals[i];
        if (m.Species == a.Species && m.Stage == AnimalStage.Adult && pen.Contains(TileKey(MathJs.RoundI(m.X), MathJs.RoundI(m.Y)))) n++; }
    } else {
      float r2 = d.SpaceR * d.SpaceR;
      for (int i = 0; i < Animals.Count; i++) { var m = Animals[i];
        if (m.Species != a.Species || m.Stage != AnimalStage.Adult) continue;
        float dx = m.X - a.X, dy = m.Y - a.Y; if (dx*dx + dy*dy <= r2) n++; } }
    return n;
  }
  // Spawn n adults scattered around (cx, cy); the first two are a female and a male, the rest random.
  public void SpawnAnimalHerd(AnimalSpecies species, float cx, float cy, int n, string chunkKey = "wild", bool tamed = false) {
    for (int i = 0; i < n; i++) {
      float ang = SimDefs.Random01() * Mathf.PI * 2f;
      float dist = 1.5f + SimDefs.Random01() * 3f;
      float x = cx + Mathf.Cos(ang) * dist, y = cy + Mathf.Sin(ang) * dist;
      // The first two spawns are always a female and a male, so any herd of two or more can breed.
      AnimalSex sex = i == 0 ? AnimalSex.Female : i == 1 ? AnimalSex.Male
                    : SimDefs.Random01() < 0.5f ? AnimalSex.Female : AnimalSex.Male;
      Animal animal = FenleZo.Sim.Animals.MakeAnimal(ref _wsGlobalRng, species, x, y, chunkKey, AnimalStage.Adult, sex, Time.DayFloat);
      animal.Tamed = tamed;
      Animals.Add(animal); }
  }
  // The player's hunt step: face and chase the animal, strike it in range, and give up when the
  // chase stalls or leads too far from the base.
  void AttackAnimal(Animal a, float dt) {
    Character p = Player;
    _aimFacing = Mathf.Atan2(a.Y - p.Y, a.X - p.X);
    float dist = BaseDefs.Hyp(a.X - p.X, a.Y - p.Y);
    // Switching to a new target resets the stall timer and counts as a new hunt.
    if (_huntStallId != a.Id) { _huntStallId = a.Id; _huntNoHitT = 0f; HuntStarts++; }
    Say("");
    if (dist <= p.Range) {
      _huntNoHitT = 0f;
      if (StrikeAnimal(a) && a.Hp <= 0f) p.Cmd = CmdType.Auto;
      return; }
    SimDefs.MoveToward(p, a.X, a.Y, HuntChaseSpeed(), dt);
    // Stall and leash give-ups only apply while the hunt activity is active. A chase started
    // another way never times out.
    if (_actType != ActType.Hunt) return;
    _huntNoHitT += dt;
    // After 12 s without getting into reach, the player gives up.
    if (_huntNoHitT >= HUNT_NOHIT_SEC) { HuntGiveUpStall++; GiveUpHunt(a, "따라잡지 못함"); return; }
    if (Base.DistToBase(p.X, p.Y) > RoamFor(p) * HUNT_LEASH_MUL) { HuntGiveUpLeash++; GiveUpHunt(a, "거점에서 너무 멀어짐"); }
  }
  // One player hit on an animal: 1 damage, the animal flees away from the player.
  bool StrikeAnimal(Animal a) {
    Character p = Player;
    // During the attack cooldown nothing happens and false is returned, so the caller can tell a
    // hit from a skipped swing.
    if (p.AttackCd > 0f) return false;
    a.Hp--; a.HitFlash = 0.12f; a.State = AnimalState.Flee; a.StateT = 1f;
    float dx = a.X - p.X, dy = a.Y - p.Y, d = BaseDefs.Hyp(dx, dy); if (d == 0f) d = 1f;
    a.Tx = a.X + dx / d * 6f; a.Ty = a.Y + dy / d * 6f;
    SpawnFloat(a.X, a.Y, "1", FloatKind.Dmg, 0xFFE9C0, null);
    p.SwingTimer = 0.3f; p.AttackCd = p.AttackInterval;
    PlayerHitSeq++;
    if (a.Hp <= 0f) { KillAnimal(a); PlayerKillSeq++; HuntKills++; }
    return true;
  }
}
}
