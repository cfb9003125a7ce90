/*
 * Handles building placement, chain laying, path and farm painting, and animal kills in the
 * simulation. Each public Place* entry point either sends a NetAction to NetActionSink when one is
 * set, or runs its local _place* routine directly. _applyPlace replays such an action by swapping
 * the shared placement fields (PlaceType, PlaceX/Y, PlaceFacing, PlaceBlueprintId, LineAnchor,
 * ActiveFence) to the action's values and restoring them afterwards. ActiveFence and LineAnchor
 * carry an in-progress fence or road chain from one call to the next, and FinishFenceChainIfActive
 * closes it. Successful placements emit camera shake and sound events and push players and workers
 * out of the new footprint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;

namespace FenleZo.Sim
{
    public partial class Sim
    {
        // ── 시각 효과(부유 깃털) — 명중/살상 묶음 피드백 ──
        public void SpawnFeathers(float x, float y, int color = 0xF4F4F4, int n = 8)
        {
            // The cap is checked once, before the loop, so a burst that starts at exactly 140
            // feathers still adds all n; a burst is skipped only when more than 140 already exist.
            if (Feathers.Count > 140) return; // 과다 상한
            for (int i = 0; i < n; i++)
            {
                // Each feather gets a random heading and a speed s in [0.25, 0.75). Horizontal
                // velocity is scaled by another 0.45, so it is at most about 0.34, while the
                // upward Vz of 1.4–3.6 dominates.
                float ang = SimDefs.Random01() * Mathf.PI * 2;
                float s = 0.25f + SimDefs.Random01() * 0.5f;
                Feathers.Add(new Feather {
                    X = x, Y = y,
                    Z = 0.25f + SimDefs.Random01() * 0.35f,
                    Vx = Mathf.Cos(ang) * s * 0.45f, Vy = Mathf.Sin(ang) * s * 0.45f,
                    Vz = 1.4f + SimDefs.Random01() * 2.2f,
                    Rot = SimDefs.Random01() * Mathf.PI * 2,
                    Vr = (SimDefs.Random01() * 2 - 1) * 3.2f,
                    Sway = SimDefs.Random01() * Mathf.PI * 2, Age = 0, Life = 1.7f + SimDefs.Random01() * 1.3f,
                    Color = color });
            }
        }

        // ── 동물 처리 — 사냥(시체·깃털·고기·무덤) ──
        public void KillAnimal(Animal a)
        {
            // If the animal is no longer in the list, the method returns at once, so killing the
            // same animal twice does not duplicate loot or graves.
            int ai = Animals.IndexOf(a);
            if (ai < 0) return;
            Animals.RemoveAt(ai);
            AnimalDef def = FenleZo.Sim.Animals.ANIMAL_DEFS[a.Species];
            // Eggs leave no corpse or death burst, but they still fall through to the feathers,
            // log entry, meat drops and grave below.
            if (a.Stage != AnimalStage.Egg)
            {
                // Babies use a 0.6 scale. For example, Size 1.0 as a baby gives rh 0.6, SizeH 0.3
                // and SizeR 0.252; very small sizes are floored at 0.14 and 0.12.
                float gs = (a.Stage == AnimalStage.Baby) ? 0.6f : 1f;
                float rh = def.Size * gs;
                // No corpse is added once 40 exist, but the death burst below still plays. An
                // unset MarbleMix becomes 0.5.
                if (Corpses.Count < 40) Corpses.Add(new Corpse {
                    Id = a.Id, Monster = false, Species = a.Species, Stage = a.Stage,
                    X = a.X, Y = a.Y, Facing = a.Facing,
                    Dir = SimDefs.Random01() * Mathf.PI * 2, Coat = a.Coat, MarbleCoat = a.MarbleCoat,
                    MarbleMix = a.MarbleMix ?? 0.5f, Male = (a.Sex == AnimalSex.M),
                    Color = 0xB87A5A, SizeH = Mathf.Max(0.14f, rh * 0.5f),
                    SizeR = Mathf.Max(0.12f, rh * 0.42f), GrowScale = gs, T = 0, Dur = 3 });
                SpawnDeathBurst(a.X, a.Y, 0xB87A5A, gs);
            }
            // Only roosters and ducks shed feathers, and ducks use a different tint.
            if (a.Species == AnimalSpecies.Rooster || a.Species == AnimalSpecies.Duck)
                SpawnFeathers(a.X, a.Y, a.Species == AnimalSpecies.Duck ? 0xEFE3BC : 0xF4F4F4, 8);
            LogAction("", def.Name + " 사냥");
            // One meat drop is made per def.Meat, so zero Meat gives none. Each drop is flung in a
            // random direction at horizontal speed 0.4–0.8 with an upward Vz of 4–5.5.
            for (int i = 0; i < def.Meat; i++)
            {
                float ang = SimDefs.Random01() * Mathf.PI * 2;
                float s = 0.4f + SimDefs.Random01() * 0.4f;
                Drops.Add(new Drop { X = a.X, Y = a.Y, Vx = Mathf.Cos(ang)*s, Vy = Mathf.Sin(ang)*s,
                    Vz = 4 + SimDefs.Random01() * 1.5f, Z = 0.01f, Item = "meat", NodeId = -1 });
            }
            // A grave is made for every kill, eggs included.
            SpawnGrave(a);
        }

        // 무덤(잠시 표시) — 용량 제한
        void SpawnGrave(Animal a)
        {
            // Graves form a rolling window: adding the 25th removes the oldest at index 0, so at
            // most 24 remain.
            AnimalGraves.Add(new AnimalGrave { X = a.X, Y = a.Y, T = 5, Species = a.Species });
            if (AnimalGraves.Count > 24) AnimalGraves.RemoveAt(0);
        }

        // ── 베이스 기름 양용 결정적 난수 (LCG) ──
        double BaseOilRnd()
        {
            // Unsigned multiply and add wrap modulo 2^32, so the same starting _baseOilSeed always
            // gives the same sequence. Dividing by 2^32 maps the seed into [0, 1).
            _baseOilSeed = _baseOilSeed * 1664525u + 1013904223u;
            return _baseOilSeed / 4294967296.0;
        }

        // ── 건축/밭 ──
        bool _applyPlace(NetAction act, int pid)
        {
            // The local placement state is saved here so that player pid's action can run through
            // the same _place* routines, which read these fields, and then be undone.
            string ptype = PlaceType;
            Vec2? lp = LineAnchor;
            Building ac = ActiveFence;
            float px = PlaceX, py = PlaceY, pf = PlaceFacing;
            string pbid = PlaceBlueprintId;
            PlaceType = act.Type; PlaceX = act.X; PlaceY = act.Y;
            PlaceFacing = act.Facing ?? 0; PlaceBlueprintId = act.PlaceBpId;
            // The line anchor is set only when the action carries both coordinates; otherwise it
            // is null.
            LineAnchor = (act.Ax.HasValue && act.Ay.HasValue) ? new Vec2(act.Ax.Value, act.Ay.Value) : null;
            // Each player id keeps its own in-progress chain in _netFence, so chains laid by
            // different players never join each other.
            ActiveFence = _netFence.TryGetValue(pid, out Building f) ? f : null;
            bool ok = false;
            try
            {
                // Any mode other than Blueprint or Line is treated as a single manual placement.
                if (act.Mode == PlaceActionMode.Blueprint) ok = _placeBlueprintBuilding();
                else if (act.Mode == PlaceActionMode.Line) ok = _placeLineFromAnchor();
                else ok = _placeBuilding();
            }
            finally
            {
                // finally stores whatever chain the routine left for pid (a new one, or null once
                // finished), then restores the local fields even if placement threw.
                _netFence[pid] = ActiveFence;
                PlaceType = ptype; PlaceX = px; PlaceY = py; PlaceFacing = pf;
                PlaceBlueprintId = pbid; LineAnchor = lp; ActiveFence = ac;
            }
            return ok;
        }

        // ── Item Drop Logic ──

        /// <summary>
        /// 품목 1개를 발밑에 드롭한다(버린 드롭으로 표시). 게스트면 막힌다.
        /// </summary>
        public void PlaceDropAtFeet(string item)
        {
            // Guests are stopped before anything is dropped.
            if (GuestBlocked("바닥에 놓기")) return;
            Character ch = Player;
            // The drop lies at rest at the player's feet. It is flagged Discarded and stamped with
            // the current DayFloat as BornDay.
            Drops.Add(new Drop { X = ch.X, Y = ch.Y, Vx = 0, Vy = 0, Vz = 0, Z = 0, Item = item,
                NodeId = -1, Discarded = true, Age = 0f, BornDay = Time.DayFloat });
            Notice = ItemNameKo.KoItemName(item) + "을(를) 바닥에 놓았습니다";
        }

        // BpFootprintRadius — 부품(없으면 복셀) 전체 범위 기준 풋프린트 반경.
        float BpFootprintRadius(Blueprint bp)
        {
            // Parts take priority over voxels. The radius is the largest extent along x or z,
            // measured as centre offset plus half size. For example, a part at x=1.2 with width
            // 0.8 reaches 1.6. The result is never below 0.4.
            if (bp.Parts != null && bp.Parts.Count > 0)
            {
                double maxD = 0;
                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    var p = bp.Parts[i];
                    double d = Math.Abs(p.P.x) + Math.Abs(p.S.x) * 0.5;
                    double dz = Math.Abs(p.P.z) + Math.Abs(p.S.z) * 0.5;
                    maxD = Math.Max(maxD, Math.Max(d, dz));
                }
                return (float)Math.Max(0.4, maxD);
            }
            // A blueprint with neither parts nor voxels gets 0.5.
            if (bp.Voxels == null || bp.Voxels.Count == 0) return 0.5f;
            // g is the grid centre; a missing Grid means 12, which gives g=5.5. Distance is the
            // larger of the two axis offsets in cells. Adding 0.5 covers the voxel's own half
            // cell. For example, a voxel at X=11 gives d=5.5, so the radius is 6 × cell.
            float g = ((bp.Grid ?? 12) - 1) / 2f, maxDist = 0;
            for (int i = 0; i < bp.Voxels.Count; i++)
            {
                var v = bp.Voxels[i];
                float d = Mathf.Max(Mathf.Abs(v.X - g), Mathf.Abs(v.Y - g));
                if (d > maxDist) maxDist = d;
            }
            float cell = VoxelScale.VoxelCellWorld(bp.Vscale);
            return Mathf.Max(0.4f, (maxDist + 0.5f) * cell);
        }

        // BuildingRadius — 블루프린트면 그 풋프린트 반경, 아니면 0.5.
        float BuildingRadius(Building b)
        {
            // Buildings without a blueprint, or whose blueprint is not found, fall back to 0.5.
            if (!string.IsNullOrEmpty(b.BlueprintId))
            {
                var bp = SkinRegistry.GetBlueprint(b.BlueprintId);
                if (bp != null) return BpFootprintRadius(bp);
            }
            return 0.5f;
        }

        // 자유배치 겹침 방지 — 새 건물(반경 r)과 기존 건물들 풋프린트가 겹치면 false
        public bool FreePlaceOverlapOk(float gx, float gy, float r)
        {
            // The centre distance is compared with 70% of the summed radii. For example, r=1 and
            // br=0.5 give need=1.05, so centres closer than 1.05 are rejected. Squared values
            // avoid a square root.
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                float br = BuildingRadius(b);
                float need = (r + br) * 0.7f; // 비주얼이 퍼져서 약간 여유
                float dx = b.Gx - gx, dy = b.Gy - gy;
                if (dx * dx + dy * dy < need * need) return false;
            }
            // Bases use a fixed 0.6 added to r, with no 0.7 factor, so they keep placements
            // further away than buildings of the same size would.
            for (int i = 0; i < Base.Bases.Count; i++)
            {
                var bse = Base.Bases[i];
                float need = r + 0.6f;
                float dx = bse.X - gx, dy = bse.Y - gy;
                if (dx * dx + dy * dy < need * need) return false;
            }
            return true;
        }

        // 배치 대상의 풋프린트 반경 (블루프린트 배치 시 겹침 방지용)
        public float PlacingRadius()
        {
            // With no blueprint, or an unknown one, the default radius is 0.5.
            var bp = !string.IsNullOrEmpty(PlaceBlueprintId) ? SkinRegistry.GetBlueprint(PlaceBlueprintId) : null;
            if (bp == null) return 0.5f;
            return BpFootprintRadius(bp);
        }

        public bool IsFreeFenceType()
        {
            // This is true only while Placing, with no blueprint chosen, and when the type's def
            // is a fence or road that is not a door. Unknown types return false.
            if (!Placing || !string.IsNullOrEmpty(PlaceBlueprintId)) return false;
            var d = BaseDefs.Def(PlaceType);
            return d != null && (d.Fence || d.Road) && !d.Door;
        }
        public bool HasPlaceSelection()
        {
            return !string.IsNullOrEmpty(PlaceType) || !string.IsNullOrEmpty(PlaceBlueprintId);
        }
        public void SetDemolish(bool on)
        {
            // Turning demolish on clears the selection, which also ends any active chain through
            // ClearLineAnchor.
            PlaceDemolish = on;
            if (on) ClearPlaceSelection();
        }
        public void ClearPlaceSelection()
        {
            PlaceType = "";
            PlaceBlueprintId = null;
            ActiveFence = null;
            ClearLineAnchor();
        }
        // 울타리/도로 미리보기 고스트 끝점 — free-fence 타입이고 활성 체인 또는 앵커가 있을 때.
        public FenceGhostInfo? FenceGhost()
        {
            // The ghost segment starts at the active chain's last point if there is one, otherwise
            // at LineAnchor, and always ends at the hover point.
            if (!IsFreeFenceType()) return null;
            float ax, ay;
            if (ActiveFence != null && ActiveFence.Path != null && ActiveFence.Path.Count > 0)
            {
                Vec2 last = ActiveFence.Path[ActiveFence.Path.Count - 1];
                ax = last.X; ay = last.Y;
            }
            else if (LineAnchor.HasValue) { ax = LineAnchor.Value.X; ay = LineAnchor.Value.Y; }
            else return null;
            return new FenceGhostInfo { Ax = ax, Ay = ay, Bx = PlaceX, By = PlaceY, Kind = MatKindOf(PlaceType) };
        }
        public void SetPlaceHover(float x, float y)
        {
            // With nothing selected, the hover snaps to whole numbers and is marked invalid, so no
            // placement can follow.
            if (!HasPlaceSelection()) { PlaceX = MathJs.Round(x); PlaceY = MathJs.Round(y); PlaceValid = false; return; }
            if (IsFreeFenceType())
            {
                // Free fences snap to an existing post within 0.85. They are valid when affordable
                // and inside the territory; roads skip the territory test.
                var sp = Base.NearestFencePost(x, y, 0.85f);
                PlaceX = sp.HasValue ? sp.Value.X : x;
                PlaceY = sp.HasValue ? sp.Value.Y : y;
                var d = BaseDefs.Def(PlaceType);
                PlaceValid = Base.CanAffordFence(PlaceType, Player.Inventory, Base.Storage) && ((d != null && d.Road) || Base.InTerritory(PlaceX, PlaceY));
                return;
            }
            bool isBlueprint = !string.IsNullOrEmpty(PlaceBlueprintId);
            bool isWire = PlaceType == "wire";
            // Only wire is rounded to whole cells. Blueprints and other types keep fractional
            // hover coordinates.
            PlaceX = (isBlueprint || !isWire) ? x : MathJs.Round(x);
            PlaceY = (isBlueprint || !isWire) ? y : MathJs.Round(y);
            if (isBlueprint) PlaceValid = Base.InTerritory(PlaceX, PlaceY) && FreePlaceOverlapOk(PlaceX, PlaceY, PlacingRadius());
            else if (isWire) PlaceValid = Base.CanPlaceWire(PlaceX, PlaceY, Player.Inventory, Base.Storage);
            else PlaceValid = Base.CanPlace(PlaceX, PlaceY, Player.Inventory, PlaceType, Base.Storage);
        }
        public bool PlaceBuilding()
        {
            // When a sink is set, the manual action is sent and true is returned. That true means
            // the action was sent, not that anything was placed.
            if (NetActionSink != null)
            {
                if (string.IsNullOrEmpty(PlaceType)) return false;
                NetActionSink(new NetAction { A = NetActionKind.Place, Mode = PlaceActionMode.Manual,
                    Type = PlaceType, X = PlaceX, Y = PlaceY, Facing = PlaceFacing });
                return true;
            }
            return _placeBuilding();
        }

        bool _placeBuilding()
        {
            if (string.IsNullOrEmpty(PlaceType)) return false;
            var def = BaseDefs.Def(PlaceType);
            // Zone types must be inside the territory. Types with no def skip this check and rely
            // on Base.PlaceManual.
            if (def != null && def.Zone && !Base.InTerritory(PlaceX, PlaceY))
            { Notice = "거점 건축 영역 밖이에요 (건물 주변 5타일까지 확장)"; return false; }
            bool ok;
            if (PlaceType == "wire") ok = Base.PlaceWire(PlaceX, PlaceY, Player.Inventory, Base.Storage);
            else ok = Base.PlaceManual(PlaceX, PlaceY, Player.Inventory, PlaceType, Base.Storage);
            if (ok)
            {
                FloatCost(PlaceX, PlaceY, PlaceType, 1);
                if (PlaceType == "storage") DepositToStorage(PlaceX, PlaceY);
                var sd = BaseDefs.Def(PlaceType);
                // Wire, fences and doors leave bodies where they are. Every other successful
                // placement pushes players and workers out using a 0.5 footprint.
                if (PlaceType != "wire" && (sd == null || !sd.Fence) && (sd == null || !sd.Door)) PushOutOfBuilding(PlaceX, PlaceY, 0.5f);
                var shake = new CameraShake { Amount = 0.4f };
                Events.Emit(ref shake);
                var sfx = new SfxEvent { Type = SfxType.Construct, Kind = MatKindOf(PlaceType) };
                Events.Emit(ref sfx);
                TrackAction(ActionStatKey.Build, 3f);
            }
            return ok;
        }
        public void SetPlaceBlueprint(string id)
        {
            // PlaceType is left unchanged, so it still rides along in the blueprint NetAction.
            PlaceBlueprintId = id;
            Placing = true;
            PlaceFacing = 0;
            LineAnchor = null;
        }
        public bool PlaceBlueprintBuilding()
        {
            if (NetActionSink != null)
            {
                if (string.IsNullOrEmpty(PlaceBlueprintId)) return false;
                NetActionSink(new NetAction { A = NetActionKind.Place, Mode = PlaceActionMode.Blueprint,
                    Type = PlaceType, X = PlaceX, Y = PlaceY, Facing = PlaceFacing, PlaceBpId = PlaceBlueprintId });
                // The sending side clears the blueprint selection immediately. Manual placement,
                // by contrast, keeps its selection for repeated clicks.
                PlaceBlueprintId = null; Placing = false;
                return true;
            }
            return _placeBlueprintBuilding();
        }

        // 도면 아이템 또는 재료(BOM)를 소모해 블루프린트 건물을 배치한다. 재료 부족이면 Notice를 세우고 배치를 비운다.
        bool _placeBlueprintBuilding()
        {
            string bpId = PlaceBlueprintId;
            if (string.IsNullOrEmpty(bpId)) return false;
            string itemId = "bp_" + bpId;
            var bp = SkinRegistry.GetBlueprint(bpId);
            if (bp == null) return false;
            var inv = Player.Inventory;
            // A drawing item named "bp_" plus the id is used first. The BOM route is tried only
            // when no drawing is held, and bp.Bom falls back to BlueprintStats.BomOf when it is
            // null or empty.
            int have = inv.TryGetValue(itemId, out int drw) ? drw : 0;
            bool consumeInventory = have >= 1;
            var bom = (bp.Bom != null && bp.Bom.Count > 0) ? bp.Bom : BlueprintStats.BomOf(bp);
            // Without a drawing and with an empty BOM, placement fails as if materials were
            // lacking.
            bool consumeCrafting = !consumeInventory && bom.Count > 0;
            if (consumeCrafting)
                consumeCrafting = BaseSystem.HaveCost(inv, Base.Storage, bom);
            // Lacking materials clears the selection. The territory and overlap failures below
            // keep it, so the placement can be retried at another spot.
            if (!consumeInventory && !consumeCrafting)
            {
                Notice = "재료가 부족합니다";
                PlaceBlueprintId = null;
                Placing = false;
                return false;
            }
            if (!Base.InTerritory(PlaceX, PlaceY))
            { Notice = "거점 건축 영역 밖이에요 (건물 주변 5타일까지 확장)"; return false; }
            // Nothing is paid until Base.PlaceBlueprintBuilding reports success; a failed check
            // costs nothing.
            float size = BpFootprintRadius(bp);
            if (!FreePlaceOverlapOk(PlaceX, PlaceY, size)) { Notice = "다른 건물과 너무 겹칩니다"; return false; }
            bool ok = Base.PlaceBlueprintBuilding(PlaceX, PlaceY, bpId, PlaceFacing, bp.Name, bp.BuildingRole, true, size);
            if (ok)
            {
                // The last entry in Base.Buildings is taken as the newly placed building.
                var built = Base.Buildings.Count > 0 ? Base.Buildings[Base.Buildings.Count - 1] : null;
                if (built != null)
                {
                    // Construction total is work × 0.22 with a floor of 5. Zero or negative work
                    // is replaced by 24, which gives 5.28.
                    double work = BlueprintStats.BuildWorkUnits(bp);
                    if (work <= 0) work = 24;
                    built.Ctot = Mathf.Max(5f, (float)(work * 0.22));
                    built.Cprog = 0;
                }
                if (consumeInventory)
                {
                    // One drawing is consumed, and the key is removed when its count reaches zero.
                    inv[itemId] = inv[itemId] - 1;
                    if (inv[itemId] <= 0) inv.Remove(itemId);
                }
                else BaseSystem.PayCost(inv, Base.Storage, bom);
                PushOutOfBuilding(PlaceX, PlaceY, size);
                PlaceBlueprintId = null;
                Placing = false;
                var shake = new CameraShake { Amount = 0.4f };
                Events.Emit(ref shake);
                var sfx = new SfxEvent { Type = SfxType.Construct, Kind = "wood" };
                Events.Emit(ref sfx);
            }
            return ok;
        }
        // 건물 풋프린트 안에 갇힌 플레이어·일꾼 밀어내기
        void PushOutOfBuilding(float cx, float cy, float fp)
        {
            // The margin is the footprint radius plus 0.55. For example, fp=0.5 gives 1.05.
            float margin = fp + 0.55f;
            for (int i = 0; i < Players.Count; i++)
                EjectFromBuilding(Players[i], cx, cy, margin);
            for (int i = 0; i < Workers.Count; i++)
                EjectFromBuilding(Workers[i], cx, cy, margin);
        }

        static void EjectFromBuilding(Body e, float cx, float cy, float margin)
        {
            float dx = e.X - cx, dy = e.Y - cy;
            // The test uses a square box, not a circle; bodies outside the square on either axis
            // are untouched.
            if (Mathf.Abs(dx) > margin || Mathf.Abs(dy) > margin) return;
            float pushX = margin - Mathf.Abs(dx);
            float pushY = margin - Mathf.Abs(dy);
            // The body moves along the axis that needs the smaller push, to the square's edge. For
            // example, dx=0.2 and dy=-0.9 with margin 1.05 give pushX 0.85 and pushY 0.15, so Y
            // becomes cy-1.05. Ties move X.
            if (pushX <= pushY) e.X = cx + (dx >= 0 ? margin : -margin);
            else e.Y = cy + (dy >= 0 ? margin : -margin);
            e.Px = e.X; e.Py = e.Y;
        }
        public bool PlaceLineFromAnchor()
        {
            if (NetActionSink != null)
            {
                // After sending, the local anchor advances to the current point so the next
                // segment starts here without waiting for a reply.
                if (string.IsNullOrEmpty(PlaceType)) return false;
                var anchor = LineAnchor;
                NetActionSink(new NetAction { A = NetActionKind.Place, Mode = PlaceActionMode.Line,
                    Type = PlaceType, X = PlaceX, Y = PlaceY, Facing = PlaceFacing,
                    Ax = anchor.HasValue ? anchor.Value.X : null,
                    Ay = anchor.HasValue ? anchor.Value.Y : null });
                LineAnchor = new Vec2(PlaceX, PlaceY);
                return true;
            }
            return _placeLineFromAnchor();
        }

        bool _placeLineFromAnchor()
        {
            if (IsFreeFenceType())
            {
                float tx = PlaceX, ty = PlaceY;
                var inv = Player.Inventory;
                var store = Base.Storage;
                var lineDef = BaseDefs.Def(PlaceType);
                // Roads may be laid outside the territory; every other free fence must be inside
                // it.
                if (lineDef == null || !lineDef.Road)
                {
                    if (!Base.InTerritory(tx, ty)) { Notice = "점선(건축 영역) 밖이에요"; return false; }
                }
                if (ActiveFence == null)
                {
                    // With no chain yet and an anchor at least 0.5 away, a chain is started at the
                    // anchor and extended to the target in one step. Otherwise a one-point chain
                    // starts at the target, which becomes the anchor.
                    if (LineAnchor.HasValue && BaseDefs.Hyp(tx - LineAnchor.Value.X, ty - LineAnchor.Value.Y) >= 0.5f)
                    {
                        Vec2 anchor = LineAnchor.Value;
                        var chain = Base.StartFenceChain(anchor.X, anchor.Y, inv, PlaceType, store);
                        if (chain == null) return false;
                        ActiveFence = chain;
                        bool ext = Base.AppendFenceChain(ActiveFence, tx, ty, inv, store);
                        if (ext)
                        {
                            LineAnchor = new Vec2(tx, ty);
                            // The floating cost shows the segment length rounded, at least 1. For
                            // example, a 3.4-long segment shows 3.
                            FloatCost(tx, ty, PlaceType, Mathf.Max(1, MathJs.Round(BaseDefs.Hyp(tx - anchor.X, ty - anchor.Y))));
                            var sfx = new SfxEvent { Type = SfxType.Lay, Kind = MatKindOf(PlaceType) };
                            Events.Emit(ref sfx);
                        }
                        return ext;
                    }
                    var newChain = Base.StartFenceChain(tx, ty, inv, PlaceType, store);
                    if (newChain != null) { ActiveFence = newChain; LineAnchor = new Vec2(tx, ty); }
                    return newChain != null;
                }
                var path = ActiveFence.Path;
                var first = path[0];
                // With 3 or more points and the target within 0.85 of the first point, the loop is
                // closed on the first point and the chain is finished. The append result is
                // ignored and true is returned.
                if (path.Count >= 3 && BaseDefs.Hyp(tx - first.X, ty - first.Y) < 0.85f)
                {
                    Base.AppendFenceChain(ActiveFence, first.X, first.Y, inv, store);
                    FinishFenceChainIfActive();
                    return true;
                }
                var last = path[path.Count - 1];
                bool ok = Base.AppendFenceChain(ActiveFence, tx, ty, inv, store);
                if (ok)
                {
                    LineAnchor = new Vec2(tx, ty);
                    FloatCost(tx, ty, PlaceType, Mathf.Max(1, MathJs.Round(BaseDefs.Hyp(tx - last.X, ty - last.Y))));
                    var sfx = new SfxEvent { Type = SfxType.Lay, Kind = MatKindOf(PlaceType) };
                    Events.Emit(ref sfx);
                }
                return ok;
            }
            // For non-fence types, the first click places a single building and becomes the
            // anchor. Later clicks lay a line from the anchor, and the anchor moves to the click
            // even when nothing was placed.
            if (!LineAnchor.HasValue) { bool ok = _placeBuilding(); if (ok) LineAnchor = new Vec2(PlaceX, PlaceY); return ok; }
            int count;
            if (PlaceType == "wire") count = Base.PlaceWireLine(LineAnchor.Value.X, LineAnchor.Value.Y, PlaceX, PlaceY, Player.Inventory, Base.Storage);
            else count = Base.PlaceLine(LineAnchor.Value.X, LineAnchor.Value.Y, PlaceX, PlaceY, Player.Inventory, PlaceType, Base.Storage);
            LineAnchor = new Vec2(PlaceX, PlaceY);
            if (count > 0) FloatCost(PlaceX, PlaceY, PlaceType, count);
            return count > 0;
        }
        // 활성 울타리 체인을 마감하고 앵커를 비운다. 꼭짓점 2개 미만인 체인은 제거한다.
        public bool FinishFenceChainIfActive()
        {
            if (ActiveFence == null) return false;
            var chain = ActiveFence; ActiveFence = null; LineAnchor = null;
            // Base.Version is bumped only when a short chain is actually removed. A chain whose
            // Path is null is kept. The method returns true whenever a chain was active.
            if (chain.Path != null && chain.Path.Count < 2)
            {
                int i = Base.Buildings.IndexOf(chain);
                if (i >= 0) { Base.Buildings.RemoveAt(i); Base.Version++; }
            }
            return true;
        }
        public void ClearLineAnchor()
        {
            // 네트워크 경로면 체인을 직접 마감하지 않고 FenceEnd만 보낸다.
            if (NetActionSink != null) { NetActionSink(new NetAction { A = NetActionKind.FenceEnd }); LineAnchor = null; return; }
            FinishFenceChainIfActive();
            LineAnchor = null;
        }
        // ── 경로 페인트 / 밭 페인트 ──
        // 경로 도구가 고른 품목의 페인트 종류. 경로 페인트가 아니면 null.
        public PathKind? PlacePaintKind()
        {
            // Unknown types, and types without a path paint, return null.
            var d = BaseDefs.Def(PlaceType);
            if (d == null) return null;
            switch (d.Paint)
            {
                case PathPaint.Dirt: return PathKind.Dirt;
                case PathPaint.Stone: return PathKind.Stone;
                case PathPaint.Gravel: return PathKind.Gravel;
                default: return null;
            }
        }
        // 경로 지우개 도구인지.
        public bool PlacePaintErase()
        {
            var def = BaseDefs.Def(PlaceType);
            return def != null && def.PaintErase;
        }
        // 페인트 종류 또는 지우개면 경로 페인트 모드.
        public bool IsPathPaintMode()
        {
            return PlacePaintKind().HasValue || PlacePaintErase();
        }
        // 경로 스트로크 목록을 교체하고 버전 +1, 마지막 스트로크를 흡수 처리한다.
        public void CommitPathStrokes(List<PathStroke> strokes)
        {
            // The list reference is replaced outright. Only the newest stroke in it is passed to
            // AbsorbPathStroke.
            PathStrokes = strokes;
            PathVersion++;
            if (strokes != null && strokes.Count > 0)
                AbsorbPathStroke(strokes[strokes.Count - 1]);
        }
        // 되돌리기 — 맨 위 비-발자국(포장) 스트로크 1개 제거(발자국은 건너뛰며 찾음).
        public void UndoPathStroke()
        {
            // Scanning runs from the top down; null entries are not Trail, so they count as
            // removable.
            for (int i = PathStrokes.Count - 1; i >= 0; i--)
            {
                if (PathStrokes[i] != null && PathStrokes[i].Kind == PathKind.Trail) continue;
                PathStrokes.RemoveAt(i); PathVersion++; return;
            }
        }
        public FarmPaint FarmPaintMode()
        {
            var def = BaseDefs.Def(PlaceType);
            return def == null ? FarmPaint.None : def.FarmPaint;
        }
        public bool IsFarmPaintMode() { return FarmPaintMode() != FarmPaint.None; }
        // 밭칸 칠하기/지우기.
        public void PaintFarmland(float tx, float ty, bool clear)
        {
            // Coordinates are rounded to a grid cell and keyed with Vec.Key2. Clearing bumps
            // FarmVersion only if a plot was really removed.
            int gx = MathJs.RoundI(tx), gy = MathJs.RoundI(ty);
            long k = Vec.Key2(gx, gy);
            if (clear)
            {
                if (Farmland.Remove(k)) FarmVersion++;
                return;
            }
            // An existing plot is left as it is, keeping its seed. Cells outside the territory are
            // ignored without any notice.
            if (Farmland.ContainsKey(k)) return;
            if (!Base.InTerritory(gx, gy)) return;
            // 걸을 수 있는 칸에만 밭을 만든다.
            if (!VillagerWalkable(gx, gy)) return;
            Farmland[k] = new FarmPlot();
            FarmVersion++;
        }
        // 밭칸 생장 진행도(0~1). 생장 초를 일 단위(120초=1일)로 바꿔 DayFloat와 비교한다.
        public float FarmPlotProgress(FarmPlot p)
        {
            // Unseeded plots and unknown crops report 0.
            if (string.IsNullOrEmpty(p.Seed)) return 0;
            Data.CropDef def;
            if (!Crops.CROPS.TryGetValue(p.Seed, out def) || def == null) return 0;
            // An unset SeededAt counts as day 0, and growDays is floored at 0.05 to avoid dividing
            // by zero. For example, seeded at day 3.0 with growDays 2, DayFloat 4.0 gives 0.5;
            // times before seeding clamp to 0.
            float start = p.SeededAt ?? 0f;
            float growSecs = def.GrowSecs;
            float growDays = growSecs / FARM_GROW_DAY_DIV;
            return Mathf.Max(0f, Mathf.Min(1f, (Time.DayFloat - start) / Mathf.Max(0.05f, growDays)));
        }
        public bool IsRoadBrushType()
        {
            var d = BaseDefs.Def(PlaceType);
            return d != null && d.Road;
        }
        public bool BeginRoadBrush(float x, float y)
        {
            if (!IsRoadBrushType()) return false;
            var d = BaseDefs.Def(PlaceType);
            if (d == null || !d.Road) { if (!Base.InTerritory(x, y)) return false; }
            // Any chain already in progress is closed before a new road stroke begins.
            FinishFenceChainIfActive();
            var chain = Base.StartFenceChain(x, y, Player.Inventory, PlaceType, Base.Storage);
            if (chain == null) return false;
            ActiveFence = chain;
            _roadBrushLast = new Vec2(x, y);
            return true;
        }
        public void AddRoadBrushPoint(float x, float y)
        {
            if (ActiveFence == null || !_roadBrushLast.HasValue) return;
            // Points closer than 1.1 to the last accepted point are ignored, which spaces road
            // segments out. A failed append ends the chain, so the rest of the drag adds nothing.
            if (BaseDefs.Hyp(x - _roadBrushLast.Value.X, y - _roadBrushLast.Value.Y) < 1.1f) return;
            bool ok = Base.AppendFenceChain(ActiveFence, x, y, Player.Inventory, Base.Storage);
            if (ok)
            {
                _roadBrushLast = new Vec2(x, y);
                var sfx = new SfxEvent { Type = SfxType.Lay, Kind = MatKindOf(PlaceType) };
                Events.Emit(ref sfx);
            }
            else FinishFenceChainIfActive();
        }
        public void EndRoadBrush()
        {
            // Clearing _roadBrushLast makes later AddRoadBrushPoint calls return early until the
            // next BeginRoadBrush.
            _roadBrushLast = null;
            FinishFenceChainIfActive();
        }
        public bool IsFenceBrushType()
        {
            if (!IsFreeFenceType()) return false;
            var d = BaseDefs.Def(PlaceType);
            // Brush fences exclude doors and roads; roads have their own brush above.
            return d != null && d.Fence && !d.Door && !d.Road;
        }
        public bool BeginFenceBrush(float x, float y)
        {
            if (!IsFenceBrushType()) return false;
            if (!Base.InTerritory(x, y)) { Notice = "점선(건축 영역) 밖이에요"; return false; }
            // Any earlier chain is finished before the new one starts at the press point.
            FinishFenceChainIfActive();
            var chain = Base.StartFenceChain(x, y, Player.Inventory, PlaceType, Base.Storage);
            if (chain == null) return false;
            ActiveFence = chain;
            _fenceBrushLast = new Vec2(x, y);
            // The straight flag is reset and the anchor is placed at the start, so the chain and
            // the anchor begin at the same point.
            _fenceBrushStraight = false;
            LineAnchor = new Vec2(x, y);
            return true;
        }
    }
}
