/*
 * Handles the player's equipment and the worker expeditions. Gear keys move between the inventory
 * and equip slots through `_equipToSlot` and `_unequipSlot`, or go out as a `NetAction` when
 * `NetActionSink` is set. After each move, `_applySlotEffect` re-derives the weapon or armor
 * stats. Gathering borrows a matching tool through `EquipGatherTool` and remembers the earlier
 * weapon in `_gatherSwapOrig`. Expeditions mark workers with `ExpT`, count down in
 * `UpdateExpedition`, and end in `ResolveExpedition`, which rolls for success, loot and
 * casualties.
 */
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using FenleZo.World;
using Monster = FenleZo.Sim.Monster;
using WorkerNpc = FenleZo.Sim.WorkerNpc;
using Character = FenleZo.Sim.Character;
using float2 = Unity.Mathematics.float2;

namespace FenleZo.Sim {
    public partial class Sim {
        /// <summary>
        /// Looks for the tool in this order: the dedicated Axe or Pick slot, then main hand, off
        /// hand, each quickslot, and finally any inventory entry with a positive count. It returns
        /// true at the first hit, and `_isToolKey` decides whether a key counts for the given kind.
        /// </summary>
        bool _ownsTool(GatherTool kind) {
            Character p = Player;
            if (kind == GatherTool.Axe && !p.GetEquip(EquipSlotId.Axe).IsEmpty) return true;
            if (kind == GatherTool.Pick && !p.GetEquip(EquipSlotId.Pick).IsEmpty) return true;
            QuickItem mh = p.GetEquip(EquipSlotId.MainHand);
            if (!mh.IsEmpty && _isToolKey(kind, mh.Key)) return true;
            QuickItem oh = p.GetEquip(EquipSlotId.OffHand);
            if (!oh.IsEmpty && _isToolKey(kind, oh.Key)) return true;
            for (int i = 0; i < p.Quickslots.Length; i++) {
                QuickItem q = p.Quickslots[i];
                if (!q.IsEmpty && _isToolKey(kind, q.Key)) return true;
            }
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in p.Inventory)
                if (kv.Value > 0 && _isToolKey(kind, kv.Key)) return true;
            return false;
        }
        /// <summary>
        /// An equipped voxel weapon whose role matches the kind counts at once. A voxel weapon with
        /// any non-null role also returns true, even when that role differs from the kind.
        /// Otherwise the answer comes from the owned-tool search.
        /// </summary>
        bool HasTool(GatherTool kind) {
            WeaponItem w = _equippedWeaponItem();
            if (w != null && w.Voxel == true) {
                if (kind == GatherTool.Axe && w.Role == ToolRole.Axe) return true;
                if (kind == GatherTool.Pick && w.Role == ToolRole.Pick) return true;
                if (w.Role != null) return true;
            }
            return _ownsTool(kind);
        }
        /// <summary>
        /// Unlike `HasTool`, an equipped voxel weapon only counts when its role equals the
        /// requested kind; any other role falls through to the owned-tool search.
        /// </summary>
        bool ToolMatched(GatherTool kind) {
            WeaponItem w = _equippedWeaponItem();
            if (w != null && w.Voxel == true) {
                if (kind == GatherTool.Axe && w.Role == ToolRole.Axe) return true;
                if (kind == GatherTool.Pick && w.Role == ToolRole.Pick) return true;
            }
            return _ownsTool(kind);
        }
        /// <summary>
        /// Returns null when nothing is equipped or the key is missing from `WEAPON_ITEMS`, so
        /// callers only need one null check.
        /// </summary>
        WeaponItem _equippedWeaponItem() {
            string key = Player.EquippedWeapon;
            if (string.IsNullOrEmpty(key)) return null;
            WeaponItem w;
            return WeaponItems.WEAPON_ITEMS.TryGetValue(key, out w) ? w : null;
        }
        WeaponItem VoxelWeapon() {
            WeaponItem w = _equippedWeaponItem();
            return (w != null && w.Voxel == true) ? w : null;
        }
        /// <summary>
        /// Only a voxel weapon with a positive `DurMax` can break; a null or zero `DurMax` makes
        /// the weapon count as unbreakable.
        /// </summary>
        bool WeaponBroken() {
            WeaponItem w = VoxelWeapon();
            return w != null && w.DurMax > 0 && Player.WeaponDur <= 0f;
        }
        /// <summary>
        /// Falls back to `"arcane"` when no voxel weapon is equipped or the weapon has no
        /// attribute.
        /// </summary>
        string PlayerMagicAttr() {
            WeaponItem w = VoxelWeapon();
            if (w == null || w.Attr == null) return "arcane";
            return AttrKindUtil.ToKey((AttrKind)w.Attr);
        }
        /// <summary>
        /// Does nothing for unbreakable weapons or ones already at zero, so the broken notice fires
        /// only on the hit that crosses zero.
        /// </summary>
        void WearWeapon(float bas, bool mismatch) {
            Character p = Player;
            WeaponItem w = VoxelWeapon();
            if (w == null || w.DurMax.GetValueOrDefault() == 0 || p.WeaponDur <= 0f) return;
            // A mismatched tool wears five times as fast. For example, with `bas` 2 and a
            // mismatch, 10 is removed, so durability 8 clamps to 0.
            p.WeaponDur = Mathf.Max(0f, p.WeaponDur - bas * (mismatch ? 5 : 1));
            if (p.WeaponDur <= 0f) Notice = "무기가 파손됐어요 — 대장간에서 수리하세요";
        }
        /// <summary>
        /// Trees need an axe and every other node type needs a pick; without one the result is
        /// `None`.
        /// </summary>
        GatherTool GatherToolFor(ResourceNode node) {
            if (node.Type == ResourceNodeType.Tree) return HasTool(GatherTool.Axe) ? GatherTool.Axe : GatherTool.None; else return HasTool(GatherTool.Pick) ? GatherTool.Pick : GatherTool.None;
        }
        /// <summary>
        /// `_gatheringTick` is set before any early return, so it is raised even when no swap
        /// happens.
        /// </summary>
        void EquipGatherTool(ResourceNode node) {
            _gatheringTick = true;
            Character p = Player;
            // Candidate search order: the dedicated tool slot, then quickslots, then inventory.
            // Quickslot and inventory candidates must be voxel weapons with the wanted role.
            ToolRole want = node.Type == ResourceNodeType.Tree ? ToolRole.Axe : ToolRole.Pick;
            WeaponItem cur = _equippedWeaponItem();
            if (cur != null && cur.Role == want) return;
            string pick = null;
            // The dedicated slot's key is taken as-is, without checking `WEAPON_ITEMS`, since
            // `AcceptsSlot` already limited that slot to the matching role.
            QuickItem slotted = want == ToolRole.Axe ? p.GetEquip(EquipSlotId.Axe) : p.GetEquip(EquipSlotId.Pick);
            if (!slotted.IsEmpty) pick = slotted.Key;
            if (pick == null) {
                for (int i = 0; i < p.Quickslots.Length; i++) {
                    QuickItem q = p.Quickslots[i];
                    WeaponItem w;
                    if (!q.IsEmpty && WeaponItems.WEAPON_ITEMS.TryGetValue(q.Key, out w) && w.Voxel == true && w.Role == want) { pick = q.Key; break; }
                }
            }
            if (pick == null) {
                foreach (System.Collections.Generic.KeyValuePair<string, int> kv in p.Inventory) {
                    WeaponItem w;
                    if (kv.Value > 0 && WeaponItems.WEAPON_ITEMS.TryGetValue(kv.Key, out w) && w.Voxel == true && w.Role == want) { pick = kv.Key; break; }
                }
            }
            // Nothing is found, or the candidate is already equipped: the current weapon stays.
            if (pick == null || pick == p.EquippedWeapon) return;
            // Saved only once, so a chain of gathering swaps still remembers the weapon held
            // before gathering started, with its durability.
            if (_gatherSwapOrig == null) _gatherSwapOrig = new WeaponSwap { Key = p.EquippedWeapon, Dur = p.WeaponDur, DurMax = p.WeaponDurMax, DurKey = p.WeaponDurKey };
            ApplyWeaponKey(pick);
        }
        /// <summary>
        /// Durability comes from `saved` when its `DurKey` matches the new key. Otherwise it comes
        /// from `_toolDurCache`, or full `DurMax` when nothing is cached. A null key is stored as
        /// an empty `DurKey` with max 0.
        /// </summary>
        void ApplyWeaponKey(string key, WeaponSwap saved = null) {
            Character p = Player;
            p.EquippedWeapon = key;
            WeaponItem w = null; if (!string.IsNullOrEmpty(key)) WeaponItems.WEAPON_ITEMS.TryGetValue(key, out w);
            float max = (w != null) ? w.DurMax.GetValueOrDefault() : 0f;
            // Matching on `DurKey` keeps a restored weapon from inheriting another weapon's
            // durability.
            if (saved != null && saved.DurKey == (key ?? "")) { p.WeaponDurKey = saved.DurKey; p.WeaponDurMax = saved.DurMax; p.WeaponDur = saved.Dur; } else { p.WeaponDurKey = key ?? ""; p.WeaponDurMax = max; float cached; p.WeaponDur = _toolDurCache.TryGetValue(key ?? "", out cached) ? cached : max; }
            Progression.DeriveStats(p);
            ApplyPassives();
            // Stats are derived and passives applied first, so `MaxHp` reflects the new weapon
            // before `Hp` is clamped down to it.
            if (p.Hp > p.MaxHp) p.Hp = p.MaxHp;
            SyncWeaponSkills();
        }
        /// <summary>
        /// Lists inventory keys with a positive count that are known weapons.
        /// </summary>
        public System.Collections.Generic.List<string> OwnedWeaponKeys() {
            System.Collections.Generic.Dictionary<string, int> inv = Player.Inventory;
            System.Collections.Generic.List<string> r = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in inv) {
                if (kv.Value > 0 && WeaponItems.WEAPON_ITEMS.ContainsKey(kv.Key) && !r.Contains(kv.Key)) r.Add(kv.Key);
            }
            return r;
        }
        /// <summary>
        /// Armor keys are `"bp_"` plus a blueprint id; the three-character prefix is stripped to
        /// look the blueprint up, and only `Armor`-kind blueprints are kept.
        /// </summary>
        public System.Collections.Generic.List<string> OwnedArmorKeys() {
            System.Collections.Generic.Dictionary<string, int> inv = Player.Inventory;
            System.Collections.Generic.List<string> r = new System.Collections.Generic.List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in inv) {
                if (kv.Value > 0 && kv.Key.IndexOf("bp_", System.StringComparison.Ordinal) == 0) { Blueprint g = SkinRegistry.GetBlueprint(kv.Key.Substring(3)); if (g != null && g.Kind == BlueprintKind.Armor) r.Add(kv.Key); }
            }
            return r;
        }
        /// <summary>
        /// A null key throws on `StartsWith`. A `"bp_"` key that is not an armor blueprint falls
        /// through to the weapon lookup and usually returns null.
        /// </summary>
        public EquipSlotId? SlotForKey(string key) {
            if (key.StartsWith("bp_")) { Blueprint g = SkinRegistry.GetBlueprint(key.Substring(3)); if (g != null && g.Kind == BlueprintKind.Armor) return EquipSlotId.Armor; }
            // Axe, Pick and Shovel roles get their dedicated slots; every other weapon maps to
            // `MainHand`.
            WeaponItem wp; if (!WeaponItems.WEAPON_ITEMS.TryGetValue(key, out wp)) return null;
            if (wp.Role == ToolRole.Axe) return EquipSlotId.Axe;
            if (wp.Role == ToolRole.Pick) return EquipSlotId.Pick;
            if (wp.Role == ToolRole.Shovel) return EquipSlotId.Shovel;
            return EquipSlotId.MainHand;
        }
        /// <summary>
        /// The Armor slot takes only armor blueprints. The tool slots take only their role. Any
        /// other slot, such as `MainHand` or `OffHand`, accepts any known weapon, including an axe.
        /// </summary>
        public bool AcceptsSlot(EquipSlotId slot, string key) {
            if (slot == EquipSlotId.Armor) { if (!key.StartsWith("bp_")) return false; Blueprint g = SkinRegistry.GetBlueprint(key.Substring(3)); return g != null && g.Kind == BlueprintKind.Armor; }
            WeaponItem wp; if (!WeaponItems.WEAPON_ITEMS.TryGetValue(key, out wp)) return false;
            if (slot == EquipSlotId.Axe) return wp.Role == ToolRole.Axe;
            if (slot == EquipSlotId.Pick) return wp.Role == ToolRole.Pick;
            if (slot == EquipSlotId.Shovel) return wp.Role == ToolRole.Shovel;
            // Reached for every slot not handled above, once the key is a known weapon.
            return true;
        }
        /// <summary>
        /// In networked play the slot is only validated locally and an `Equip` action is sent;
        /// local state is left unchanged and true means sent, not equipped.
        /// </summary>
        public bool EquipToSlot(EquipSlotId slot, string key) {
            if (NetActionSink != null) {
                if (!AcceptsSlot(slot, key)) { Notice = "이 슬롯에 맞는 장비가 아니에요"; return false; }
                NetActionSink(new NetAction {
                    A = NetActionKind.Equip,
                    Slot = slot,
                    Key = key
                });
                return true;
            }
            return _equipToSlot(slot, key);
        }

        /// <summary>
        /// Moves the whole inventory stack into the slot. For example, inventory sword:2 with axe:1
        /// in the slot leaves sword:2 equipped, removes sword from inventory, and adds 1 to axe.
        /// </summary>
        bool _equipToSlot(EquipSlotId slot, string key) {
            Character p = Player;
            if (!AcceptsSlot(slot, key)) { Notice = "이 슬롯에 맞는 장비가 아니에요"; return false; }
            // Re-equipping the key already in the slot succeeds without touching the inventory.
            if (p.GetEquip(slot).Key == key) return true;
            int have; p.Inventory.TryGetValue(key, out have); if (have <= 0) return false;
            QuickItem prev = p.GetEquip(slot);
            // The displaced item goes back to inventory with its full count, added to any copies
            // already there.
            if (!prev.IsEmpty) { int pc; p.Inventory.TryGetValue(prev.Key, out pc); p.Inventory[prev.Key] = pc + prev.Count; }
            // `have` is read before `Remove`, so the slot gets the full count that was in
            // inventory.
            p.SetEquip(slot, new QuickItem(key, have));
            p.Inventory.Remove(key);
            _applySlotEffect(slot);
            return true;
        }

        /// <summary>
        /// In networked play only the `Unequip` action is sent; the local slot is not cleared here.
        /// </summary>
        public void UnequipSlot(EquipSlotId slot) {
            if (NetActionSink != null) {
                NetActionSink(new NetAction {
                    A = NetActionKind.Unequip,
                    Slot = slot
                });
                return;
            }
            _unequipSlot(slot);
        }

        void _unequipSlot(EquipSlotId slot) {
            Character p = Player;
            QuickItem prev = p.GetEquip(slot);
            if (prev.IsEmpty) return;
            int c; p.Inventory.TryGetValue(prev.Key, out c); p.Inventory[prev.Key] = c + prev.Count;
            p.ClearEquip(slot);
            _applySlotEffect(slot);
        }
        /// <summary>
        /// Keys that map to no slot return false without reaching `EquipToSlot`.
        /// </summary>
        public bool EquipFromInventory(string key) { EquipSlotId? s = SlotForKey(key); return s != null && EquipToSlot(s.Value, key); }
        /// <summary>
        /// Only `MainHand` and `Armor` change derived stats; other slots need no follow-up here.
        /// </summary>
        void _applySlotEffect(EquipSlotId slot) {
            Character p = Player;
            if (slot == EquipSlotId.MainHand) {
                QuickItem prev = p.GetEquip(EquipSlotId.MainHand);
                RestoreGatherWeapon();   // a borrowed gathering tool goes back first, so this equip stands
                ApplyWeaponKey(prev.IsEmpty ? null : prev.Key);
            } else if (slot == EquipSlotId.Armor) {
                QuickItem prev = p.GetEquip(EquipSlotId.Armor);
                string k = prev.IsEmpty ? "" : prev.Key;
                // The empty-key guard keeps `Substring(3)` from running on an empty string.
                Blueprint g = k.Length > 0 ? SkinRegistry.GetBlueprint(k.Substring(3)) : null;
                // With no blueprint, every armor field is reset so no old defense, HP or resists
                // linger.
                if (g == null) { p.EquippedArmor = ""; p.EquipDef = 0f; p.EquipHp = 0f; p.EquipResist.Clear(); p.EquipName = ""; }
                else {
                    ArmorStats a = BlueprintStats.ArmorStatsOf(g);
                    p.EquippedArmor = k; p.EquipDef = a.Def; p.EquipHp = a.Hp; p.EquipResist.Clear();
                    foreach (System.Collections.Generic.KeyValuePair<AttrKind,float> kv in a.Resists) p.EquipResist[AttrKindUtil.ToKey(kv.Key)] = kv.Value;
                    p.EquipName = g.Name;
                }
                // Stats are re-derived after the armor fields change, and `Hp` is clamped in case
                // the armor's HP bonus went away.
                Progression.DeriveStats(p);
                ApplyPassives();
                if (p.Hp > p.MaxHp) p.Hp = p.MaxHp;
            }
        }
        /// <summary>
        /// Re-runs both stat-bearing slot effects from the slots' current contents, so derived
        /// weapon and armor stats match whatever the slots hold.
        /// </summary>
        public void SyncEquipFromSlots() {
            _applySlotEffect(EquipSlotId.MainHand);
            _applySlotEffect(EquipSlotId.Armor);
        }
        /// <summary>
        /// One entry per `EQUIP_SLOTS` element in that order; an empty slot shows a null key and
        /// count 0.
        /// </summary>
        public System.Collections.Generic.List<EquipDisplayItem> EquipDisplay() {
            var _ed = new System.Collections.Generic.List<EquipDisplayItem>(EQUIP_SLOTS.Length);
            for (int i = 0; i < EQUIP_SLOTS.Length; i++) { var d = EQUIP_SLOTS[i]; QuickItem q = Player.GetEquip(d.Id); _ed.Add(new EquipDisplayItem { Id = d.Id, Label = d.Label, Sub = d.Sub, Key = q.IsEmpty ? null : q.Key, Count = q.IsEmpty ? 0 : q.Count }); }
            return _ed;
        }
        public void EquipWeaponKey(string key) { if (string.IsNullOrEmpty(key)) { UnequipSlot(EquipSlotId.MainHand); return; } EquipToSlot(EquipSlotId.MainHand, key); }
        public void UnequipWeapon() { UnequipSlot(EquipSlotId.MainHand); }
        /// <summary>
        /// Acts as a toggle: passing the key already worn removes it.
        /// </summary>
        public void EquipArmorKey(string key) {
            if (Player.GetEquip(EquipSlotId.Armor).Key == key) { UnequipSlot(EquipSlotId.Armor); return; }
            EquipToSlot(EquipSlotId.Armor, key);
        }
        /// <summary>
        /// Adds the weapon's attribute effect to a hit on `m`. For pow 10, Heat sets a 3-second
        /// bleed of 5 per tick and ignites trees within 2.2. Toxic sets a 4-second bleed of 4, and
        /// Poison one of 7. Wind slows to half speed for at least 2 seconds, and Corrode marks for
        /// at least 4 seconds. Aura and Shock hit for 12, with Shock also stunning. Arcane hits for
        /// round(10·6.283)=63. Force deals 8 to up to eight other live monsters within 1.8.
        /// </summary>
        void ApplyWeaponAttr(Monster m) {
            if (WeaponBroken()) return;
            WeaponItem wp = VoxelWeapon();
            // A broken weapon, no attribute, or zero power means no effect.
            if (wp == null || wp.Attr == null || wp.AttrPow == null || wp.AttrPow.Value == 0f) return;
            float pow = wp.AttrPow.Value;
            // Force collects its victims before damaging them, so `KillMonster`, which receives
            // the victim's index in `Monsters`, runs only after the scan over that list ends.
            if (wp.Attr == AttrKind.Heat) {
                m.Bleed = new Bleed { Dmg = Mathf.Max(1f, MathJs.Round(pow * 0.5f)), T = 3f, Iv = 1f, Acc = 0f, Color = Materials.AttrDefs[AttrKind.Heat].Color, Icon = "fire" };
                IgniteTreesNear(m.X, m.Y, 2.2f); FireVfx(m.X, m.Y, 1.5f);
            } else if (wp.Attr == AttrKind.Toxic) { m.Bleed = new Bleed { Dmg = Mathf.Max(1f, MathJs.Round(pow * 0.4f)), T = 4f, Iv = 1f, Acc = 0f, Color = Materials.AttrDefs[AttrKind.Toxic].Color, Icon = "poison" };
            } else if (wp.Attr == AttrKind.Wind) { m.Slow = Mathf.Max(m.Slow, 2f); m.SlowMul = 0.5f; SpawnFloat(m.X, m.Y, "둔화", FloatKind.Skill, Materials.AttrDefs[AttrKind.Wind].Color);
            } else if (wp.Attr == AttrKind.Aura) { float pd = Mathf.Max(1f, MathJs.Round(pow * 1.2f)); m.Hp -= pd; m.HitFlash = 0.12f; SpawnFloat(m.X, m.Y, ((int)pd).ToString(), FloatKind.Skill, Materials.AttrDefs[AttrKind.Aura].Color); SpawnHit(m.X, m.Y, m.Color ?? Materials.AttrDefs[AttrKind.Aura].Color, 5); VfxEvent ev = new VfxEvent { Name = "lightning", X = m.X, Y = m.Y, Scale = 6.2831855f }; Events.Emit(ref ev);
            } else if (wp.Attr == AttrKind.Arcane) { float pd = Mathf.Max(1f, MathJs.Round(pow * 6.2831855f)); m.Hp -= pd; m.HitFlash = 0.12f; SpawnFloat(m.X, m.Y, ((int)pd).ToString(), FloatKind.Skill, Materials.AttrDefs[AttrKind.Arcane].Color); SpawnHit(m.X, m.Y, m.Color ?? Materials.AttrDefs[AttrKind.Arcane].Color, 5); VfxEvent ev = new VfxEvent { Name = "lightning", X = m.X, Y = m.Y, Scale = 1.6f }; Events.Emit(ref ev);
            } else if (wp.Attr == AttrKind.Force) { float pd = Mathf.Max(1f, MathJs.Round(pow * 0.8f)); var victims = _eqpVictims; victims.Clear(); for (int _i = 0; _i < Monsters.Count; _i++) { Monster n = Monsters[_i]; if (n == m || n.Hp <= 0f) continue; if (BaseDefs.Hyp(n.X - m.X, n.Y - m.Y) <= 1.8f) { victims.Add(n); if (victims.Count >= 8) break; } } for (int _i = 0; _i < victims.Count; _i++) { Monster n = victims[_i]; n.Hp -= pd; n.HitFlash = 0.1f; n.Aggro = true; SpawnFloat(n.X, n.Y, ((int)pd).ToString(), FloatKind.Dmg, Materials.AttrDefs[AttrKind.Force].Color); if (n.Hp <= 0f) KillMonster(n, Monsters.IndexOf(n)); } victims.Clear(); SpawnHit(m.X, m.Y, m.Color ?? Materials.AttrDefs[AttrKind.Force].Color, 8); VfxEvent ev = new VfxEvent { Name = "boom", X = m.X, Y = m.Y, Scale = 1.8f }; Events.Emit(ref ev);
            } else if (wp.Attr == AttrKind.Poison) { m.Bleed = new Bleed { Dmg = Mathf.Max(1f, MathJs.Round(pow * 0.7f)), T = 4f, Iv = 1f, Acc = 0f, Color = Materials.AttrDefs[AttrKind.Poison].Color, Icon = "bleed" };
            } else if (wp.Attr == AttrKind.Corrode) { m.CorrodeT = Mathf.Max(m.CorrodeT, 4f); SpawnFloat(m.X, m.Y, "부식", FloatKind.Skill, Materials.AttrDefs[AttrKind.Corrode].Color);
            } else if (wp.Attr == AttrKind.Shock) { m.Stun = Mathf.Max(m.Stun, 1f); float pd = Mathf.Max(1f, MathJs.Round(pow * 1.2f)); m.Hp -= pd; m.HitFlash = 0.12f; SpawnFloat(m.X, m.Y, ((int)pd).ToString(), FloatKind.Skill, Materials.AttrDefs[AttrKind.Shock].Color); SpawnHit(m.X, m.Y, m.Color ?? Materials.AttrDefs[AttrKind.Shock].Color, 5); VfxEvent ev = new VfxEvent { Name = "lightning", X = m.X, Y = m.Y, Scale = 1.6f }; Events.Emit(ref ev);
            }
        }
        /// <summary>
        /// The member count comes from workers whose `ExpT` is still positive, not from a stored
        /// total.
        /// </summary>
        public ExpeditionState Expedition() {
            int n = 0;
            for (int i = 0; i < Workers.Count; i++) if (Workers[i].ExpT > 0f) n++;
            return new ExpeditionState { Active = ExpeditionLeft > 0f, Left = ExpeditionLeft, Total = ExpeditionTotal, Count = n, Cave = new Int2(ExpeditionCx, ExpeditionCy) };
        }
        /// <summary>
        /// A home worker is a non-ally, not on an expedition, and alive.
        /// </summary>
        public int HomeWorkerCount() {
            int n = 0;
            for (int i = 0; i < Workers.Count; i++) if (!Workers[i].Ally && Workers[i].ExpT <= 0f && Workers[i].Hp > 0f) n++;
            return n;
        }
        /// <summary>
        /// Returns 0 during an active expedition, with no known cave, or with fewer than 4 home
        /// workers.
        /// </summary>
        public int MaxPartySize() {
            if (ExpeditionLeft > 0f) return 0;
            if (DiscoveredCaves.Count == 0) return 0;
            int home = HomeWorkerCount();
            if (home < 4) return 0;
            // 60% of home workers rounded down, capped at 4. For example, 4 gives 2, 5 gives 3,
            // and 7 gives 4.
            int maxP = Mathf.FloorToInt(home * 0.6f); if (maxP > 4) maxP = 4;
            if (maxP < 2) return 0;
            return maxP;
        }
        /// <summary>
        /// Checks the same conditions as `MaxPartySize` in the same order and returns the first
        /// matching reason; null means an expedition can be sent.
        /// </summary>
        public string ExpeditionBlockReason() {
            if (ExpeditionLeft > 0f) return "이미 원정대가 나가 있습니다";
            if (DiscoveredCaves.Count == 0) return "아직 발견한 던전이 없습니다 — 탐험으로 동굴 입구를 찾으세요";
            int home = HomeWorkerCount();
            if (home < 4) return $"생존자가 부족합니다 ({home}/{4}명)";
            if (MaxPartySize() < 2) return $"거점을 지킬 인원이 남아야 합니다 (최소 {2}명 파견)";
            return null;
        }
        /// <summary>
        /// The party size is `want` clamped into [2, `maxP`]. The trip length grows linearly with
        /// straight-line distance from the campfire to the nearest known cave.
        /// </summary>
        public bool SendExpedition(int want) {
            int maxP = MaxPartySize();
            if (maxP < 2) return false;
            // For example, `want` 6 with `maxP` 3 sends 3, and `want` 1 still sends 2.
            int n = Mathf.Clamp(want, 2, maxP);
            Int2 target = NearestKnownCave();
            float dist = Mathf.Sqrt((target.X - Base.Campfire.X) * (target.X - Base.Campfire.X) + (target.Y - Base.Campfire.Y) * (target.Y - Base.Campfire.Y));
            float days = EXPED_BASE_SEC + dist * EXPED_SEC_PER_TILE;
            _expPick.Clear();
            for (int i = 0; i < Workers.Count; i++) { WorkerNpc w = Workers[i]; if (!w.Ally && w.ExpT <= 0f && w.Hp > 0f) _expPick.Add(w); }
            // Eligible workers are ordered by `EXP_PICK_ORDER`, so the first `n` in that order go.
            _expPick.Sort(EXP_PICK_ORDER);
            int sent = 0;
            // `ExpT` holds each member's remaining time and marks the worker as away.
            for (int i = 0; i < _expPick.Count && sent < n; i++, sent++) _expPick[i].ExpT = days;
            // Fewer than two eligible workers undoes every mark just set and reports failure.
            if (sent < 2) { for (int i = 0; i < _expPick.Count; i++) if (_expPick[i].ExpT > 0f) _expPick[i].ExpT = 0f; return false; }
            ExpeditionLeft = days; ExpeditionTotal = days;
            ExpeditionCx = target.X; ExpeditionCy = target.Y;
            Notice = $"원정대 {sent}명이 던전으로 떠났습니다";
            LogAction("", $"원정대 {sent}명 출발 — 던전까지 {Mathf.RoundToInt(dist)}타일");
            return true;
        }
        /// <summary>
        /// Needs at least one discovered cave, or indexing `[0]` throws; `SendExpedition` reaches
        /// here only after `MaxPartySize` confirmed caves exist.
        /// </summary>
        Int2 NearestKnownCave() {
            // Squared distances are compared, so no square root is taken. On a tie the earlier
            // cave in the list wins.
            Int2 best = DiscoveredCaves[0]; float bd = System.Single.PositiveInfinity;
            float cx = Base.Campfire.X, cy = Base.Campfire.Y;
            for (int i = 0; i < DiscoveredCaves.Count; i++) {
                Int2 c = DiscoveredCaves[i]; float dx = c.X - cx, dy = c.Y - cy; float dd = dx * dx + dy * dy;
                if (dd < bd) { bd = dd; best = c; }
            }
            return best;
        }
        /// <summary>
        /// Called with the frame time step; it is a no-op when no expedition is out.
        /// </summary>
        void UpdateExpedition(float dt) {
            if (ExpeditionLeft <= 0f) return;
            ExpeditionLeft -= dt;
            // Away workers mirror the shared countdown in `ExpT`, so `HomeWorkerCount` and
            // `Expedition()` see them as away until it ends.
            if (ExpeditionLeft > 0f) { for (int i = 0; i < Workers.Count; i++) if (Workers[i].ExpT > 0f) Workers[i].ExpT = ExpeditionLeft; return; }
            ExpeditionLeft = 0f;
            ResolveExpedition();
        }
        /// <summary>
        /// Members are found again by positive `ExpT`. If none are left, the expedition simply ends
        /// with no roll.
        /// </summary>
        void ResolveExpedition() {
            _expPick.Clear();
            for (int i = 0; i < Workers.Count; i++) if (Workers[i].ExpT > 0f) _expPick.Add(Workers[i]);
            if (_expPick.Count == 0) { ClearExpeditionMarks(); return; }
            // Distance to the stored target cave, which sets the threat below.
            float dist = Mathf.Sqrt((ExpeditionCx - Base.Campfire.X) * (ExpeditionCx - Base.Campfire.X) + (ExpeditionCy - Base.Campfire.Y) * (ExpeditionCy - Base.Campfire.Y));
            // Threat starts at 3 and grows with distance from the campfire in units of
            // 40, so farther caves are both slower to reach and harder to win.
            float threat = 3f + dist / 40f;
            float strength = 0f;
            // Each worker counts 1, or 2 with Combat aptitude, scaled by its current health
            // fraction. The health scaling only applies when MaxHp exceeds 0.01;
            // otherwise the worker counts at full weight, which also avoids dividing by a zero
            // MaxHp.
            for (int i = 0; i < _expPick.Count; i++) { WorkerNpc w = _expPick[i]; float hf = w.MaxHp > 0.01f ? Mathf.Clamp01(w.Hp / w.MaxHp) : 1f; strength += (w.Apt == Aptitude.Combat ? 2f : 1f) * hf; }
            // Success chance is strength over strength plus threat, kept within [0.15, 0.95]. For
            // example, two healthy Combat workers give strength 4, and a cave 80 away gives threat
            // 5, so 4/9 ≈ 0.44.
            float p = Mathf.Clamp(strength / (strength + threat), 0.15f, 0.95f);
            // One roll decides the whole party's outcome.
            bool success = SimDefs.Random01() < p;
            int lootCount = 0;
            // Loot rolls are 1 plus threat/3 rounded down, within 1 to 4. Threat 5 gives 2; threat
            // 9 or more gives 4.
            if (success) { int n = Mathf.Clamp(1 + Mathf.FloorToInt(threat / 3f), 1, 4); lootCount = GrantExpeditionLoot(n, _expPick.Count, threat); }
            int injured = 0, dead = 0;
            // Each member takes at most one hit from its own roll.
            for (int i = _expPick.Count - 1; i >= 0; i--) {
                WorkerNpc w = _expPick[i];
                float fatal = success ? 0.18f : 0.45f;
                // Each member rolls on its own for a hit. On failure the chance is 0.45; on
                // success it is 0.18. The hit costs 35% of MaxHp on success or
                // 60% on failure.
                if (SimDefs.Random01() >= fatal) continue;
                // For example, a worker with `MaxHp` 100 loses 35 on success or 60 on failure.
                float dmg = w.MaxHp * (success ? 0.35f : 0.6f);
                w.Hp -= dmg;
                // A worker left above 1 HP counts as injured; at 1 or below it is recorded in
                // `FallenWorkers` and removed from `Workers`.
                if (w.Hp > 1f) injured++;
                else { dead++; FallenWorkers.Add(new FallenWorker { Id = w.Id, Name = w.Name, Spec = w.Spec, Hired = w.Hired, Salary = w.Salary }); Workers.Remove(w); }
            }
            // Runs after casualties, so surviving members' `ExpT` is zeroed and they count as home
            // again.
            ClearExpeditionMarks();
            if (success) {
                Notice = dead > 0 ? "원정대가 돌아왔지만 모두는 아니었습니다" : "원정대가 전리품을 갖고 돌아왔습니다";
                LogAction("", $"원정 성공 — 전리품 {lootCount}개" + (injured > 0 ? $" · 부상 {injured}명" : "") + (dead > 0 ? $" · 사망 {dead}명" : ""));
            } else {
                Notice = "원정대가 빈손으로 쫓겨 돌아왔습니다";
                LogAction("", "원정 실패" + (injured > 0 ? $" — 부상 {injured}명" : "") + (dead > 0 ? $" · 사망 {dead}명" : ""));
            }
        }
        /// <summary>
        /// Zeroes `ExpT` on every worker, not just the party, and ends the countdown.
        /// </summary>
        void ClearExpeditionMarks() {
            for (int i = 0; i < Workers.Count; i++) Workers[i].ExpT = 0f;
            ExpeditionLeft = 0f; ExpeditionTotal = 0f;
        }
    }
}
