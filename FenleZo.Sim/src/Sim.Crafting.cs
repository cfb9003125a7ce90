/*
 * Runs crafting, material processing, blueprint crafting, storage deposits, worker hauling, player
 * graves and effect spawning on the shared Sim state. The public entry points QueueCraftAt,
 * QueueProcAt, CollectCraftAt and CraftBlueprintItem hand a NetAction to NetActionSink when it is
 * set. Otherwise they run the matching underscore method locally, which re-resolves the
 * CraftHostRef against Base.Bases or Base.Buildings before touching anything. The local bodies
 * take ingredients from Player.Inventory first and from Base.Storage for the rest, and advance
 * Base.Version after they change state. The buffers _crfKeyBuf and _crfStores are reused and
 * cleared around each use, and the effect spawners add to the shared Feathers and Particles lists
 * under their own count limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.World;
using FenleZo.Data;

namespace FenleZo.Sim
{
    /// <summary>
    /// 월드/상태의 단일 소유자 — 이 부분은 제작·창고 입금·묘지·연출 FX를 담당한다.
    /// </summary>
    public partial class Sim
    {
        /// <summary>1사람 입금 — 행동하는 본인 소지→창고 1회 이동. 비행동자 몫은 건드리지 않는다.</summary>
        Boolean _storagePut(String key, Int32 n)
        {
            // Nothing moves unless the base has storage, and the return value tells the caller
            // whether any item moved.
            if (!Base.HasStorage()) return false;
            Dictionary<String, Int32> inv = Player.Inventory;
            Int32 h;
            // A missing key, or a null key looked up as the empty string, leaves h at 0, so cnt
            // becomes 0 below and the call ends.
            inv.TryGetValue(key ?? "", out h);
            // The request is raised to at least 1 and capped by what is held. For example, n=0
            // with 5 held gives cnt=1, n=10 with 3 held gives 3, and nothing held gives 0.
            Int32 cnt = Math.Min(Math.Max(1, n), h);
            if (cnt <= 0) return false;
            h -= cnt;
            // An emptied entry is removed rather than kept at zero, which is the same convention
            // the other deduction loops in this file follow.
            if (h <= 0) inv.Remove(key); else inv[key] = h;
            Int32 cur;
            Base.Storage.TryGetValue(key, out cur);
            Base.Storage[key] = cur + cnt;
            // The version advances only after a successful move.
            Base.Version++;
            return true;
        }

        // ===== 제작 (7-13 완료분의 공용 진입점) =====

        /// <summary>body.ts craftHostRefOf — 식별자 슬립(kind/id 또는 buildingRef)만. 객체 해석은 로컬 월드의 몫이다(resolveCraftHost).</summary>
        public CraftHostRef CraftHostRefOf(ICraftHost host, String hostType)
        {
            // A "campfire" hostType requires host to be a Base, and any other type requires a
            // Building; otherwise the cast throws InvalidCastException. Bases are referenced by Id
            // and buildings by grid cell, which is how _resolveCraftHost searches.
            return hostType == "campfire"
                ? new CraftHostRef { Kind = CraftHostKind.Base, Id = ((Base)host).Id }
                : new CraftHostRef { Kind = CraftHostKind.Building, Gx = ((Building)host).Gx, Gy = ((Building)host).Gy };
        }

        /// <summary>정본 queueCraftAt — 모모 송신(NetActionSink) 또는 로컬 직접 OP 1회.</summary>
        public Int32 QueueCraftAt(CraftHostRef href, String rid, Int32 qty)
        {
            // With a sink set, nothing changes locally, and the caller gets the requested qty back
            // rather than a count confirmed by any queueing.
            if (NetActionSink != null) { NetActionSink(new NetAction { A = NetActionKind.CraftJob, Host = href, Rid = rid, Qty = qty }); return qty; }
            return _craftJob(href, rid, qty);
        }

        /// <summary>정본 collectAt — 모모 송신(NetActionSink) 또는 로컬 직접 OP 1회.</summary>
        public Boolean CollectCraftAt(CraftHostRef href)
        {
            // In networked mode this reports true as soon as the action is handed off, whether or
            // not anything is ready to collect.
            if (NetActionSink != null) { NetActionSink(new NetAction { A = NetActionKind.CollectJob, Host = href }); return true; }
            return _collectJob(href);
        }

        /// <summary>ref → 로컬 월드의 제작 호스트(거점=campfire, 건물=좌표 일치). 없으면 null.</summary>
        ResolvedCraftHost? _resolveCraftHost(CraftHostRef href)
        {
            // Bases match by Id and buildings by exact grid cell, and the first match wins. The
            // result is null when the referenced host no longer exists locally.
            if (href.Kind == CraftHostKind.Base)
            {
                for (Int32 i = 0; i < Base.Bases.Count; i++)
                {
                    if (Base.Bases[i].Id == href.Id) return new ResolvedCraftHost { Host = Base.Bases[i], Type = "campfire" };
                }
                return null;
            }
            for (Int32 i = 0; i < Base.Buildings.Count; i++)
            {
                Building b = Base.Buildings[i];
                // A base resolves with type "campfire" and a building with its own Type, so
                // QueueCraft receives the same type string that CraftHostRefOf branches on.
                if (b.Gx == href.Gx && b.Gy == href.Gy) return new ResolvedCraftHost { Host = b, Type = b.Type };
            }
            return null;
        }

        /// <summary>로컬 OP 본체 — ref 재해석 후 제작 큐 적재.</summary>
        Int32 _craftJob(CraftHostRef href, String rid, Int32 qty)
        {
            ResolvedCraftHost? host = _resolveCraftHost(href);
            if (host == null) return 0;                               // 끊어진 사본은 조용한 무(body와 동일)
            // A qty below 1 is raised to 1. QueueCraft receives both the inventory and the
            // storage, and its return value is the number of jobs it actually queued.
            Int32 done = Crafting.QueueCraft(host.Value.Host, host.Value.Type, rid, Math.Max(1, qty), Player.Inventory, Base.Storage);
            // Stats and the version change only when at least one job was queued.
            if (done > 0) { TrackAction(ActionStatKey.Craft, done); Base.Version++; }
            return done;
        }

        /// <summary>정본 queueProcAt — 모모 송신(NetActionSink) 또는 로컬 직접 OP 1회.</summary>
        public Int32 QueueProcAt(CraftHostRef href, String outItem, Int32 n)
        {
            // As with QueueCraftAt, the networked path returns the requested n unconfirmed.
            if (NetActionSink != null) { NetActionSink(new NetAction { A = NetActionKind.ProcQueue, Host = href, Out = outItem, N = n }); return n; }
            return _procQueue(href, outItem, n);
        }

        /// <summary>로컬 OP 본체 — 건물 호스트에서만, 재료(소지 우선, 부족분 창고)를 차감하고 ProcJob을 개수만큼 적재한다.</summary>
        Int32 _procQueue(CraftHostRef href, String outItem, Int32 count)
        {
            ResolvedCraftHost? host = _resolveCraftHost(href);
            // Processing runs only on buildings, so a base ref is rejected even when it resolves.
            if (host == null || href.Kind != CraftHostKind.Building) return 0;
            MatCraft mc = default(MatCraft);
            // A linear search takes the first recipe whose Out equals outItem. If none matches, mc
            // stays at its default and the null check below ends the call.
            for (Int32 i = 0; i < Processing.MATERIAL_CRAFTS.Length; i++) { if (Processing.MATERIAL_CRAFTS[i].Out == outItem) { mc = Processing.MATERIAL_CRAFTS[i]; break; } }
            if (mc == null) return 0;
            Building b = (Building)host.Value.Host;
            Dictionary<String, Int32> inv = Player.Inventory, st = Base.Storage;
            Single maxN = Single.PositiveInfinity;
            // maxN is the number of whole batches that inventory plus storage can cover, taking
            // the minimum over the ingredients. For example, a recipe needing 2 wood with 3 held
            // and 4 stored gives floor(7/2)=3.
            foreach (KeyValuePair<String, Int32> kv in mc.In) { Int32 a; inv.TryGetValue(kv.Key, out a); Int32 g; st.TryGetValue(kv.Key, out g); maxN = Mathf.Min(maxN, Mathf.Floor((Single)(a + g) / kv.Value)); }
            // A recipe with no inputs leaves maxN infinite, which yields 0 here, and a negative
            // count is treated as 0. For example, count 5 with maxN 3 queues 3.
            Int32 done = Math.Min(Math.Max(0, count), Single.IsInfinity(maxN) ? 0 : Math.Max(0, (Int32)maxN));
            if (done <= 0) return 0;
            // The job list is created the first time the building is used.
            List<ProcJob> q = b.ProcJobs ?? (b.ProcJobs = new List<ProcJob>());
            for (Int32 i = 0; i < done; i++)
            {
                // Each job deducts its own inputs, so a batch can split across sources. For
                // example, a need of 2 with 1 held removes the inventory entry and takes the
                // remaining 1 from storage. The maxN bound above keeps the combined stock enough
                // for all done jobs.
                foreach (KeyValuePair<String, Int32> kv in mc.In)
                {
                    Int32 need = kv.Value;
                    Int32 have;
                    inv.TryGetValue(kv.Key, out have);
                    Int32 u = Math.Min(have, need);
                    if (u > 0) { have -= u; if (have <= 0) inv.Remove(kv.Key); else inv[kv.Key] = have; need -= u; }
                    if (need > 0) { Int32 sv; st.TryGetValue(kv.Key, out sv); sv -= need; if (sv <= 0) st.Remove(kv.Key); else st[kv.Key] = sv; }
                }
                // Each unit is a separate ProcJob built from the recipe's Out, N and Name plus two
                // fixed 3f arguments.
                q.Add(new ProcJob(mc.Out, mc.N, mc.Name, 3f, 3f));
            }
            Base.Version++;
            return done;
        }

        /// <summary>정본 collectAt의 상태변경 본문 — 완료물을 소지로 옮기고 공구 보너스·제작 퀘스트를 갱신한다.</summary>
        Boolean _collectJob(CraftHostRef href)
        {
            ResolvedCraftHost? host = _resolveCraftHost(href);
            if (host == null) return false;
            // CollectOutput works against Player.Inventory and returns what it collected per item,
            // so an empty result means nothing was collected and the version stays unchanged.
            Dictionary<String, Int32> got = Crafting.CollectOutput(host.Value.Host, Player.Inventory);
            if (got.Count == 0) return false;
            // _crfKeyBuf is shared with DepositToStorage, and it is cleared both before and after
            // use so that neither method sees the other's keys.
            List<String> keys = _crfKeyBuf;
            keys.Clear();                                      // dict 변형 중 순회 금지
            foreach (KeyValuePair<String, Int32> k in got) keys.Add(k.Key);
            // Every collected item key updates the tool bonus and the craft quest with the count
            // collected for that key.
            for (Int32 i = 0; i < keys.Count; i++) { ApplyToolBonus(keys[i]); UpdateCraftQuest(keys[i], got[keys[i]]); }
            keys.Clear();
            Base.Version++;
            return true;
        }

        /// <summary>제작 완료물별 공구 파워·방어구 갱신(큰 값 유지).</summary>
        public void ApplyToolBonus(String itemId)
        {
            Character P = Player;
            // Mathf.Max and Math.Max keep the higher value, so crafting a weaker tool after a
            // stronger one never lowers power or tier. The wooden axe and pick give 15 and tier 2,
            // and the stone versions give 25 and tier 3. Armour applies only when it raises
            // EquipDef (4 or 8), and only then re-derives stats and passives.
            if (itemId == "axe_wood" || itemId == "bp_starter_axe") { P.AxePower = Mathf.Max(P.AxePower, 8f + 7f); }
            else if (itemId == "pick_wood") { P.PickPower = Mathf.Max(P.PickPower, 8f + 7f); P.PickTier = Math.Max(P.PickTier, 2); }
            else if (itemId == "axe_stone") { P.AxePower = Mathf.Max(P.AxePower, 25f); }
            else if (itemId == "pick_stone") { P.PickPower = Mathf.Max(P.PickPower, 25f); P.PickTier = Math.Max(P.PickTier, 3); }
            else if (itemId == "leather_armor") { if (P.EquipDef < 4f) { P.EquipDef = 4f; P.EquipName = "가죽 갑옷"; Progression.DeriveStats(P); ApplyPassives(); } }
            else if (itemId == "copper_armor") { if (P.EquipDef < 8f) { P.EquipDef = 8f; P.EquipName = "구리 갑옷"; Progression.DeriveStats(P); ApplyPassives(); } }
        }

        /// <summary>재료명 소재 계열(건설 떠오름 톤 분기).</summary>
        public String MatKindOf(String type)
        {
            // The metal substrings are tested before the stone ones, so a name containing both
            // "copper" and "stone" is classed as metal.
            if (type.Contains("copper") || type.Contains("iron") || type.Contains("metal") || type.Contains("gold") || type.Contains("steel")) return "metal";
            if (type.Contains("stone") || type.Contains("rock") || type.Contains("brick")) return "stone";
            // Without a name match, the def's Cost decides: more stone than wood gives stone,
            // while a tie, a missing def or a missing cost gives wood. For example, 4 stone and 4
            // wood gives wood.
            ManualDef d = BaseDefs.Def(type);
            Dictionary<String, Int32> c = d != null ? d.Cost : null;
            Int32 sc = 0, wc = 0;
            c?.TryGetValue("stone", out sc);
            c?.TryGetValue("wood", out wc);
            return sc > wc ? "stone" : "wood";
        }

        /// <summary>
        /// Pops one floating text at (tx, ty) listing the type's cost entries scaled by mult. For
        /// example, 10 wood at mult 0.5 gives the segment "-5" followed by that resource's icon
        /// from SimDefs.COST_ICON, or no icon when the resource is unmapped.
        /// </summary>
        void FloatCost(Single tx, Single ty, String type, Single mult)
        {
            Dictionary<String, Int32> c = BaseDefs.Def(type)?.Cost;
            if (c == null) return;
            String parts = null;
            foreach (var kv in c)
            {
                Single a = kv.Value * mult;
                // Entries that scale to zero or below are left out, and if every entry is skipped,
                // no text is spawned.
                if (a <= 0) continue;
                String ico;
                String icon = SimDefs.COST_ICON.TryGetValue(kv.Key, out ico) ? ico : "";
                String seg = "-" + a + icon;
                parts = parts == null ? seg : parts + " " + seg;
            }
            if (parts != null) SpawnFloat(tx, ty, parts, FloatKind.Xp, 0xFF8A5A, null);
        }

        /// <summary>사본 _craftBlueprint — 제작 요청 1회(모모=NetAction, 싱글=_craftBlueprint 로컬 OP). missing은 방어용(정상은 메뉴 비활성).</summary>
        public CraftBpResult CraftBlueprintItem(Blueprint bp)
        {
            // A null blueprint fails with an empty missing map.
            if (bp == null) return new CraftBpResult { Ok = false, Missing = new Dictionary<String, Int32>() };
            // In networked mode the BOM and shortfall are checked locally before sending, so
            // Ok=true here only means the request was sent. Nothing is deducted on this side.
            if (NetActionSink != null)
            {
                if (_effectiveBom(bp).Count == 0) { CraftMsg = "재료를 알 수 없는 설계도예요"; return new CraftBpResult { Ok = false, Missing = new Dictionary<String, Int32>() }; }
                Dictionary<String, Int32> m = _blueprintMissing(bp);
                if (m.Count > 0) return new CraftBpResult { Ok = false, Missing = m };
                NetActionSink(new NetAction { A = NetActionKind.CraftBp, BpId = bp.Id });
                CraftMsg = "제작 요청: " + bp.Name;
                return new CraftBpResult { Ok = true, Missing = m };
            }
            // Without a sink, the craft runs locally and deducts immediately.
            return _craftBlueprint(bp);
        }

        /// <summary>설계도 BOM이 비어 있으면 BlueprintStats.BomOf로 폴백.</summary>
        Dictionary<String, Int32> _effectiveBom(Blueprint bp)
        {
            // A non-empty explicit Bom wins, and BlueprintStats.BomOf supplies the list otherwise.
            return (bp.Bom != null && bp.Bom.Count > 0) ? bp.Bom : BlueprintStats.BomOf(bp);
        }

        /// <summary>제작 부족분(소지+창고 합산, bom 키 기준) — craftBlueprintItem의 missing 용.</summary>
        Dictionary<String, Int32> _blueprintMissing(Blueprint bp)
        {
            Dictionary<String, Int32> inv = Player.Inventory, st = Base.Storage, c = _effectiveBom(bp);
            Dictionary<String, Int32> missing = new Dictionary<String, Int32>();
            foreach (var kv in c)
            {
                Int32 a; inv.TryGetValue(kv.Key, out a);
                Int32 s; st.TryGetValue(kv.Key, out s);
                // For example, a need of 5 with 2 held and 1 stored records a shortfall of 2,
                // while any surplus records nothing.
                Int32 short0 = kv.Value - (a + s);
                if (short0 > 0) missing[kv.Key] = short0;
            }
            return missing;
        }

        /// <summary>제작 OP 본체 — 소지 우선 차감(부족분 창고) + 설계도 아이템 1개 지급.</summary>
        CraftBpResult _craftBlueprint(Blueprint bp)
        {
            Dictionary<String, Int32> inv = Player.Inventory, st = Base.Storage, c = _effectiveBom(bp);
            if (c.Count == 0) { CraftMsg = "재료를 알 수 없는 설계도예요"; return new CraftBpResult { Ok = false, Missing = new Dictionary<String, Int32>() }; }
            Dictionary<String, Int32> missing = new Dictionary<String, Int32>();
            foreach (var kv in c)
            {
                Int32 a; inv.TryGetValue(kv.Key, out a);
                Int32 s; st.TryGetValue(kv.Key, out s);
                Int32 shortV = kv.Value - (a + s);
                if (shortV > 0) missing[kv.Key] = shortV;
            }
            // The whole BOM is checked before anything is deducted, so a shortfall leaves both
            // inventory and storage untouched.
            if (missing.Count > 0) return new CraftBpResult { Ok = false, Missing = missing };
            // This is the same inventory-first, storage-remainder deduction as _procQueue, and the
            // check above guarantees the storage covers the remainder.
            foreach (var kv in c)
            {
                Int32 need = kv.Value;
                Int32 have;
                inv.TryGetValue(kv.Key, out have);
                Int32 u = Math.Min(have, need);
                if (u > 0) { have -= u; if (have <= 0) inv.Remove(kv.Key); else inv[kv.Key] = have; need -= u; }
                if (need > 0) { Int32 sv; st.TryGetValue(kv.Key, out sv); sv -= need; if (sv <= 0) st.Remove(kv.Key); else st[kv.Key] = sv; }
            }
            // The product is a single inventory item under the key from
            // SkinRegistry.BlueprintItemKey, added to any existing count.
            String spId = SkinRegistry.BlueprintItemKey(bp.Id);
            Int32 ex;
            inv.TryGetValue(spId, out ex);
            inv[spId] = ex + 1;
            // Weapon blueprints are also registered with WeaponItems when they are crafted.
            if (bp.Kind == BlueprintKind.Weapon) WeaponItems.RegisterWeaponBlueprint(bp);
            TrackAction(ActionStatKey.Craft, 1f);
            CraftMsg = "제작 완료: " + bp.Name;
            // missing is always empty on this success path.
            return new CraftBpResult { Ok = true, Missing = missing };
        }

        /// <summary>정본 isProducing의 활성 원소 — 산출 건물만 판정.</summary>
        public Boolean IsBuildingProducing(Building b)
        {
            // An unbuilt building never counts as producing.
            if (!BaseDefs.IsBuilt(b)) return false;
            switch (b.Type)
            {
                case "factory": return b.ProcJobs != null && b.ProcJobs.Count > 0;
                // The smelter and sawmill are judged by raw stock in inventory plus storage (at
                // least 2 ore_T1 or 3 wood) rather than by queued jobs, while the factory and
                // paper mill need a non-empty ProcJobs list.
                case "smelter": return _crfCnt("ore_T1") >= 2;
                case "sawmill": return _crfCnt("wood") >= 3;
                case "paper_mill": return b.ProcJobs != null && b.ProcJobs.Count > 0;
                default: return false;
            }
        }

        /// <summary>
        /// Sums the held and stored counts, and a missing key counts as 0.
        /// </summary>
        Int32 _crfCnt(String k) { Int32 v0; Player.Inventory.TryGetValue(k, out v0); Int32 vs; Base.Storage.TryGetValue(k, out vs); return v0 + vs; }

        // ===== 가방가득→창고 입금 (장제) =====

        /// <summary>본인 가방의 입금 대상 수량이 문턱 이상이면 true.</summary>
        Boolean ShouldDeposit()
        {
            if (!Base.HasStorage()) return false;
            Character p = Player;
            Int32 n = 0;
            // Only depositable items count toward the threshold.
            foreach (var kv in p.Inventory) { if (Depositable(kv.Key)) n += kv.Value; }
            if (n <= 0) return false;
            // The threshold is 8 for a Steady trait with Rest focus and 40 otherwise. For example,
            // 12 depositable items trigger a deposit only for that combination.
            Int32 th = p.Trait == Trait.Steady && p.LifeFocus == Focus.Rest ? 8 : 40;
            return n >= th;
        }

        /// <summary>본인 가방→창고(자동). 아이템마다 흡수 FX를 최대 6개 띄운다.</summary>
        void DepositToStorage(Single sx, Single sy)
        {
            Character p = Player;
            Boolean moved = false;
            // The keys are copied first because entries are removed from the inventory inside the
            // loop.
            List<String> keys = _crfKeyBuf; keys.Clear();
            foreach (var kv in p.Inventory) keys.Add(kv.Key);
            for (Int32 i = 0; i < keys.Count; i++)
            {
                String k = keys[i];
                if (!Depositable(k)) continue;
                Int32 c;
                p.Inventory.TryGetValue(k, out c);
                if (c <= 0) continue;
                Int32 s;
                Base.Storage.TryGetValue(k, out s);
                Base.Storage[k] = s + c;
                // Each item spawns up to 6 absorb effects, each starting 0.05 lower in Age than
                // the last. For example, c=10 spawns six effects with ages 0 through -0.25, each
                // with Life 0.4.
                for (Int32 j = 0; j < Math.Min(6, c); j++)
                    AbsorbFx.Add(new AbsorbFx { X0 = p.X, Y0 = p.Y, Tx = sx, Ty = sy, Age = -j * .05f, Life = .4f, Item = k });
                // The whole stack moves, and nothing of that item stays in the bag.
                p.Inventory.Remove(k);
                moved = true;
            }
            keys.Clear();
            // The version and Say run only when at least one item moved.
            if (moved) { Base.Version++; Say(""); }
        }

        // ===== 사망 훅 + 묘지 (장제) =====

        /// <summary>정본 안 키 가드.</summary>
        public static Boolean Depositable(String k) { return !KEEP.Contains(k) && !k.StartsWith("equipment_"); }

        /// <summary>일꾼 운반 1스텝 — 가장 가까운 완성 창고(없으면 일꾼 집)로 이동하고, 도착하면 짐을 입금한다.</summary>
        Boolean _haulToStorage(WorkerNpc w, Single dt, Single sMul)
        {
            // The only false result is when there is no load, in which case it is cleared. Walking
            // and delivering both return true.
            if (w.Load == null || w.Load.N <= 0) { w.Load = null; return false; }
            Single tx, ty;
            List<Building> stores = _crfStores; stores.Clear();
            // Only built storage buildings are candidates, collected into the reused _crfStores
            // buffer.
            for (Int32 s = 0; s < Base.Buildings.Count; s++) { Building b = Base.Buildings[s]; if (b.Type == "storage" && BaseDefs.IsBuilt(b)) stores.Add(b); }
            if (stores.Count > 0)
            {
                Building st = stores[0];
                Single d0 = Single.PositiveInfinity;
                // Squared distances are compared, and ties keep the earlier store.
                for (Int32 s = 0; s < stores.Count; s++) { Building b = stores[s]; Single ds = (b.Gx - w.X) * (b.Gx - w.X) + (b.Gy - w.Y) * (b.Gy - w.Y); if (ds < d0) { d0 = ds; st = b; } }
                tx = st.Gx; ty = st.Gy;
            }
            else { Vec2 hm = WorkerHome(); tx = hm.X; ty = hm.Y; }
            stores.Clear();
            // The worker has arrived once the straight-line distance is 1.4 or less.
            Single dh = BaseDefs.Hyp(tx - w.X, ty - w.Y);
            w.FaceTarget = Mathf.Atan2(ty - w.Y, tx - w.X);
            // While still walking, the worker is in ToHome state, thinks "haul", and moves at 2.5
            // times sMul.
            if (dh > 1.4f)
            {
                w.State = WorkerState.ToHome;
                _workerThink(w, "haul", dt);
                SimDefs.MoveToward(w, tx, ty, 2.5f * sMul, dt);
                return true;
            }
            // 도착 — 재료 입금.
            WorkerDeposit(w.Load.Item, w.Load.N);
            // The deposit and the float both read w.Load, so the load is cleared only after them.
            SpawnFloat(tx, ty - 0.3f, "+" + w.Load.N, FloatKind.Buff, 0x7CFF8A, null);
            w.Load = null;
            return true;
        }

        /// <summary>로드 직후 동기화 — 저장 사본의 최대 ID 다음으로 시드.</summary>
        public void SyncGraveIdSeed()
        {
            // For example, graves with ids 3 and 7 and a seed of 2 move the seed to 8, while a
            // seed of 10 is left alone.
            Int32 max = 0;
            for (Int32 i = 0; i < PlayerGraves.Count; i++) { if (PlayerGraves[i].Id > max) max = PlayerGraves[i].Id; }
            if (_nextGraveId <= max) _nextGraveId = max + 1;
        }

        /// <summary>사망 시 묘 생성 — 소지품과 퀵슬롯을 묘로 옮기고(비어 있으면 묘 없음) 소지품을 비운다. 묘는 7일 뒤 만료.</summary>
        void CreateGraveAt(Character p)
        {
            // A character not in Players (index -1) gets the plain label, and index 0 gets suffix
            // 1.
            Int32 pi = Players.IndexOf(p);
            PlayerGrave g = new PlayerGrave
            {
                Id = _nextGraveId++,
                Gx = p.X, Gy = p.Y,
                OwnerName = pi < 0 ? "생존자" : "생존자 " + (pi + 1),
                DiedAt = Time.DayFloat,
                ExpireAt = Time.DayFloat + 7f,
            };
            // Entries with zero or negative counts are not copied to the grave.
            foreach (KeyValuePair<String, Int32> kv in p.Inventory)
            {
                if (kv.Value <= 0) continue;
                Int32 cur;
                g.Items.TryGetValue(kv.Key, out cur);
                g.Items[kv.Key] = cur + kv.Value;
            }
            QuickItem[] qi = p.Quickslots;
            // Quickslot stacks are added to the grave items, and each counted slot is emptied.
            for (Int32 i = 0; i < qi.Length; i++)
            {
                QuickItem s = qi[i];
                if (s.IsEmpty || s.Count <= 0) continue;
                Int32 cur;
                g.Items.TryGetValue(s.Key, out cur);
                g.Items[s.Key] = cur + s.Count;
                qi[i] = QuickItem.None;                        // 중복 방지: 묘로 옮기면 슬롯 비움
            }
            // A death with nothing to keep adds no grave, but the inventory is still replaced
            // below.
            if (g.Items.Count > 0) PlayerGraves.Add(g);
            p.Inventory = new Dictionary<String, Int32>();     // 정본 "소지품 소실"
        }

        /// <summary>가장 가까운 묘(없으면 null).</summary>
        public PlayerGrave NearestGrave(Single x, Single y)
        {
            // Returns null when there are no graves. Squared distances are compared, and ties keep
            // the earlier grave.
            PlayerGrave best = null;
            Single bd = Single.PositiveInfinity;
            for (Int32 i = 0; i < PlayerGraves.Count; i++)
            {
                PlayerGrave g = PlayerGraves[i];
                Single d = (g.Gx - x) * (g.Gx - x) + (g.Gy - y) * (g.Gy - y);
                if (d < bd) { bd = d; best = g; }
            }
            return best;
        }

        /// <summary>유품 회수 1회 — loot_grave op.</summary>
        public Boolean TryLootGrave(Int32 graveId)
        {
            // Looting goes through LocalAction with the LootGrave kind rather than calling
            // _lootGrave directly.
            return LocalAction(new NetAction { A = NetActionKind.LootGrave, GraveId = graveId });
        }

        /// <summary>LootGrave OP 본체 — 사거리 안의 묘면 유품을 소지에 더하고 묘를 제거한다.</summary>
        Boolean _lootGrave(Int32 graveId)
        {
            Character hp = Player;
            Int32 gi = -1;
            for (Int32 i = 0; i < PlayerGraves.Count; i++)
            {
                if (PlayerGraves[i].Id == graveId) { gi = i; break; }
            }
            if (gi < 0) return false;                                  // 없음(이미 회수됨)
            PlayerGrave g = PlayerGraves[gi];
            // Out of range, the call fails and the grave stays intact.
            if (BaseDefs.Hyp(hp.X - g.Gx, hp.Y - g.Gy) > GRAVE_LOOT_RANGE) return false;
            // Items merge into existing counts, and the grave is then removed so it cannot be
            // looted twice.
            foreach (KeyValuePair<String, Int32> kv in g.Items)
            {
                Int32 cur;
                hp.Inventory.TryGetValue(kv.Key, out cur);
                hp.Inventory[kv.Key] = cur + kv.Value;
            }
            PlayerGraves.RemoveAt(gi);
            LogAction("", "묘지에서 유품 회수");
            return true;
        }

        /// <summary>정본 FX_WIND — 바람 잎 1장(상한 초과 시 생략).</summary>
        public void EmitWindLeafAt(Single x, Single y)
        {
            if (Feathers.Count > 190) return;               // 연출 FX 상한
            SpawnWindLeaf(x, y);
        }
        void SpawnWindLeaf(Single x, Single y)
        {
            // The leaf drifts with the wind at 1.4 times WindStr plus ±0.4 jitter, starts within
            // ±0.9 of the point, and takes a random colour from _fxWindLeafColors.
            Single spd = WindStr;
            Feathers.Add(new Feather
            {
                X = x + SimDefs.Random01() * 1.8f - .9f,
                Y = y + SimDefs.Random01() * 1.8f - .9f,
                Z = 1.7f + SimDefs.Random01() * 1.6f,
                Vx = WindX * spd * 1.4f + SimDefs.Random01() * .8f - .4f,
                Vy = WindZ * spd * 1.4f + SimDefs.Random01() * .8f - .4f,
                Vz = .5f + SimDefs.Random01() * 1,
                Rot = SimDefs.Random01() * Mathf.PI * 2,
                Vr = (SimDefs.Random01() * 2 - 1) * 6,
                Sway = SimDefs.Random01() * Mathf.PI * 2,
                Age = 0,
                Life = 3.5f + SimDefs.Random01() * 2.8f,
                Color = _fxWindLeafColors[(Int32)(SimDefs.Random01() * _fxWindLeafColors.Length)],
                Leaf = true,
            });
        }

        /// <summary>정본 outdoor_fall — 낙엽 한 무더기 분출(상한 210).</summary>
        public void SpawnFallLeaves(Single cx, Single cy, Single cz, Int32 count = 34)
        {
            // The burst is trimmed to the room left under 210. For example, 200 feathers and count
            // 34 give 10 leaves, and 210 or more give none.
            Int32 room = Math.Max(0, 210 - Feathers.Count);
            Int32 nLeaf = Mathf.Min(count, room);
            Single sp = WindStr;
            for (Int32 j = 0; j < nLeaf; j++)
            {
                // Each leaf goes out along a random angle th at speed 1.2 to 4.0, with 1.5 times
                // the wind added on top.
                Single th = SimDefs.Random01() * Mathf.PI * 2;
                Single v = 1.2f + SimDefs.Random01() * 2.8f;
                Feathers.Add(new Feather
                {
                    X = cx + Mathf.Cos(th) * (SimDefs.Random01() * 1.4f),
                    Y = cy + Mathf.Sin(th) * (SimDefs.Random01() * 1.4f),
                    Z = cz + .3f + SimDefs.Random01() * 1.1f,
                    Vx = Mathf.Cos(th) * v + WindX * sp * 1.5f,
                    Vy = Mathf.Sin(th) * v + WindZ * sp * 1.5f,
                    Vz = 2.4f + SimDefs.Random01() * 3.2f,
                    Rot = SimDefs.Random01() * Mathf.PI * 2,
                    Vr = (SimDefs.Random01() * 2 - 1) * 7,
                    Sway = SimDefs.Random01() * Mathf.PI * 2,
                    Age = 0,
                    Life = 3.6f + SimDefs.Random01() * 3.4f,
                    Color = _fxFallLeafColors[(Int32)(SimDefs.Random01() * _fxFallLeafColors.Length)],
                    Leaf = true,
                });
            }
        }

        /// <summary>정본 FX_WALK — 발 아래 작은 먼지 2기. 상한 200.</summary>
        public void SpawnDust(Single x, Single y)
        {
            // The limit is checked once, before the two motes are added.
            if (Feathers.Count > 200) return;
            for (Int32 k = 0; k < 2; k++)
            {
                Feathers.Add(new Feather
                {
                    X = x + SimDefs.Random01() * .3f - .15f,
                    Y = y + SimDefs.Random01() * .3f - .15f,
                    Z = .12f + SimDefs.Random01() * .1f,
                    Vx = (SimDefs.Random01() * 2 - 1) * .5f,
                    Vy = (SimDefs.Random01() * 2 - 1) * .5f,
                    Vz = .35f + SimDefs.Random01() * .3f,
                    Rot = SimDefs.Random01() * Mathf.PI * 2,
                    Vr = (SimDefs.Random01() * 2 - 1) * .6f,
                    Sway = SimDefs.Random01() * Mathf.PI * 2,
                    Age = 0,
                    Life = .5f + SimDefs.Random01() * .35f,
                    Color = 0xCBB487,
                    Smoke = true,
                });
            }
        }

        /// <summary>정본 sprayHit — 적중 FX_HIT 파편. dirX/dirY≠0이면 피격 방향으로 퍼진다.</summary>
        void SpawnHit(Single x, Single y, Int32 color, Int32 n, Single dirX = 0, Single dirY = 0, Single spread = Mathf.PI * 2)
        {
            // No hit is spawned while more than 180 particles exist.
            if (Particles.Count > 180) return;
            var dl = Mathf.Sqrt(dirX * dirX + dirY * dirY);
            // A direction shorter than 0.0001 counts as none, which gives a full random circle at
            // lower speeds (1.6 to 4.6 instead of 3.4 to 7.6).
            Boolean hasDir = dl > 0.0001f;
            Single baseA = hasDir
                ? Mathf.Atan2(dirY, dirX)
                : 0;
            for (Int32 i = 0; i < n; i++)
            {
                // With a direction, angles fall within half of spread either side of it. For
                // example, spread π gives ±π/2 around baseA.
                Single a = hasDir
                    ? baseA + (SimDefs.Random01() * 2 - 1) * spread * .5f
                    : SimDefs.Random01() * Mathf.PI * 2, spd = hasDir ? 3.4f + SimDefs.Random01() * 4.2f : 1.6f + SimDefs.Random01() * 3;
                Particles.Add(new HitParticle
                {
                    X = x, Y = y,
                    Vx = Mathf.Cos(a) * spd,
                    Vy = Mathf.Sin(a) * spd * .7f,
                    Vz = (hasDir ? 1.4f : 2.6f) + SimDefs.Random01() * 3,
                    Z = .25f,
                    Age = 0,
                    Life = 1.1f + SimDefs.Random01() * .9f,
                    Color = color,
                    Size = 1.6f + SimDefs.Random01() * 2.2f,
                    Rx = SimDefs.Random01() * 6.28f, Ry = SimDefs.Random01() * 6.28f, Rz = SimDefs.Random01() * 6.28f,
                    Vrx = (SimDefs.Random01() * 2 - 1) * 9, Vry = (SimDefs.Random01() * 2 - 1) * 9, Vrz = (SimDefs.Random01() * 2 - 1) * 9,
                    Settled = false,
                });
            }
        }

        /// <summary>사망 파편 단발 분출 — 이미 부서진 시체는 다시 분출하지 않는다.</summary>
        public void ShatterCorpse(Corpse c)
        {
            // The flag is set before spawning, so repeat calls do nothing.
            if (c.Shattered) return;
            c.Shattered = true;
            SpawnBodyShatter(c);
        }

        /// <summary>정본 FX_DEATH — 상한 220 예산(생성만).</summary>
        void SpawnDeathBurst(Single x, Single y, Int32 col, Single sc)
        {
            // The particle count grows with sc and caps at 30. For example, sc=1 gives 25 and sc=2
            // gives 36, capped to 30.
            Int32 nPart = Mathf.Min(30, FenleZo.Core.MathJs.RoundI(14 + 11 * sc));
            // The count is also trimmed to the room left under 220. For example, 210 existing
            // particles allow only 10 more.
            Int32 dRoom = Math.Max(0, 220 - Particles.Count);
            for (Int32 i = 0, lim = Mathf.Min(nPart, dRoom); i < lim; i++)
            {
                Single a = SimDefs.Random01() * Mathf.PI * 2, spd = 1f + SimDefs.Random01() * 3.6f;
                // About 40% of the particles are darkened to 0.72 brightness through ShadeColor.
                Single shade = SimDefs.Random01() < .4f ? .72f : 1;
                var partColor = shade < 1 ? ShadeColor(col, shade) : col;
                Particles.Add(new HitParticle
                {
                    X = x, Y = y,
                    Vx = Mathf.Cos(a) * spd,
                    Vy = Mathf.Sin(a) * spd,
                    Vz = 3 + SimDefs.Random01() * 3.4f,
                    Z = .25f + SimDefs.Random01() * (.45f * sc),
                    Age = 0,
                    Life = .9f + SimDefs.Random01() * .9f,
                    Color = partColor,
                    Size = (2 + SimDefs.Random01() * 3.2f) * (.7f + .55f * sc),
                    Rx = SimDefs.Random01() * 6.28f, Ry = SimDefs.Random01() * 6.28f, Rz = SimDefs.Random01() * 6.28f,
                    Vrx = (SimDefs.Random01() * 2 - 1) * 9, Vry = (SimDefs.Random01() * 2 - 1) * 9, Vrz = (SimDefs.Random01() * 2 - 1) * 9,
                    Settled = false,
                });
            }
        }

        /// <summary>
        /// Scales each 8-bit channel of a 0xRRGGBB value by f and rounds it with MathJs.RoundI. For
        /// example, 0xFF8000 at 0.72 gives R 184 (from 183.6), G 92 (from 92.16) and B 0.
        /// </summary>
        static Int32 ShadeColor(Int32 hex, Single f)
        {
            return (FenleZo.Core.MathJs.RoundI((hex >> 16 & 0xFF) * (Double)f) << 16) |
                (FenleZo.Core.MathJs.RoundI((hex >> 8 & 0xFF) * (Double)f) << 8) |
                FenleZo.Core.MathJs.RoundI((hex & 0xFF) * (Double)f);
        }

        /// <summary>아이템 버리기 1회 — 최대 8개를 플레이어 주변으로 흩뿌린다.</summary>
        public void DropToWorld(String item, Int32 count)
        {
            // A guest-blocked call drops nothing.
            if (GuestBlocked("아이템 버리기")) return;
            Character hp = Player;
            // The count is clamped to between 1 and 8, so 0 gives 1 and 20 gives 8.
            Int32 n = Math.Max(1, Math.Min(count, 8));
            Single dtd = Time.DayFloat;
            for (Int32 i = 0; i < n; i++)
            {
                // Each drop leaves from the player's position at a random angle, with horizontal
                // speed 0.3 to 0.7 and an upward Vz of 3 to 4.2.
                Single a = SimDefs.Random01() * Mathf.PI * 2, rp = .3f + SimDefs.Random01() * .4f;
                Drops.Add(new Drop
                {
                    X = hp.X, Y = hp.Y,
                    Vx = Mathf.Cos(a) * rp,
                    Vy = Mathf.Sin(a) * rp,
                    Vz = 3 + SimDefs.Random01() * 1.2f,
                    Z = .01f,
                    Item = item,
                    NodeId = -1,
                    Discarded = true,
                    Age = 0,
                    BornDay = dtd,
                });
            }
        }

        /// <summary>
        /// Decides whether key is an axe or a pickaxe by its WEAPON_ITEMS role or by name patterns,
        /// and any kind other than Axe uses the pickaxe rules. Only the table lookup substitutes
        /// the empty string for a null key.
        /// </summary>
        Boolean _isToolKey(GatherTool kind, String key)
        {
            WeaponItem it = WeaponItems.WEAPON_ITEMS.TryGetValue(key ?? "", out WeaponItem w) ? w : null;
            if (kind == GatherTool.Axe)
                return (it != null && it.Role == ToolRole.Axe) || key.StartsWith("axe_") || key.Contains("_axe_");
            return (it != null && it.Role == ToolRole.Pickaxe) || key.StartsWith("pick_");
        }
    }
}
