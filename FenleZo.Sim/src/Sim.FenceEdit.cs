/*
 * Carries out the player's edit and action commands on the simulation: fence brush drawing,
 * editing of the selected fence, rotation, recall and cave-exit casting, debug helpers,
 * first-visit island rewards and the handling of a monster kill. Fence edits follow a begin,
 * update, commit sequence. Begin stores a drag record (FenceMoveDrag, FenceHeightDrag or
 * FenceDrag) on the Sim, update changes only that record's preview values, the cost methods read
 * it to show spend or refund, and commit clears the record before it applies the change through
 * Base. Changes to fence geometry bump Base.Version. The brush shares ActiveFence, _fenceBrushLast
 * and _fenceBrushStraight across calls, and most methods report to the player through Notice.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.World;
using Unity.Mathematics;
using UnityEngine;

namespace FenleZo.Sim
{
    /// <summary>
    /// 게임 규칙/AI 시뮬레이션(JS game.js 미러).
    /// </summary>
    public partial class Sim
    {
        // === 누적 필드 — GameSession이 갖던 자리(세션 필드) ===
        /// <summary>동료 계승 감지 — 내가 직접 친 몬스터 처치 시 1씩 증가.</summary>
        public int PlayerKillSeq;

        /// <summary>
        /// 울타리 브러시 — 포인터가 움직일 때마다 체인에 점을 잇는다(직선 모드는 앵커에서 한 줄).
        /// </summary>
        public void AddFenceBrushPoint(float x, float y, bool straight)
        {
            // A null _fenceBrushLast, as EndFenceBrush leaves it, turns every pointer move into a
            // no-op until a new stroke sets it again.
            if (ActiveFence == null || _fenceBrushLast == null) return;
            var path = ActiveFence.Path;
            if (path == null || path.Count == 0) return;

            // Straight mode keeps the fence as the anchor path[0] plus at most one end point that
            // follows the pointer.
            if (straight)
            {
                // This runs only on the first move after entering straight mode. It strips the
                // freehand chain back to the anchor and refunds the removed segments.
                if (!_fenceBrushStraight)
                {
                    _fenceBrushStraight = true;
                    CollapseFenceToAnchor(path);
                }
                var a = path[0];
                // Points closer than 0.25 to the anchor are ignored, so a near-zero segment is
                // never created or priced.
                if (BaseDefs.Hyp(x - a.X, y - a.Y) < 0.25f) return;
                // With only the anchor left, a second point is appended and paid for. After that,
                // the end point is moved and its segment is re-priced.
                if (path.Count == 1) Base.AppendFenceChain(ActiveFence, x, y, Player.Inventory, Base.Storage);
                else MoveFenceLastTo(path, x, y);
                _fenceBrushLast = new Vec2(x, y);
                return;
            }
            // Clearing the flag here means a later switch back to straight mode collapses the
            // chain again.
            _fenceBrushStraight = false;
            // A freehand point is added only once the pointer is at least FENCE_BRUSH_STEP from
            // the last accepted point, which keeps the spacing even whatever the pointer speed.
            if (BaseDefs.Hyp(x - _fenceBrushLast.Value.X, y - _fenceBrushLast.Value.Y) < FENCE_BRUSH_STEP) return;
            if (Base.AppendFenceChain(ActiveFence, x, y, Player.Inventory, Base.Storage))
            {
                _fenceBrushLast = new Vec2(x, y);
                var sfx = new SfxEvent { Type = SfxType.Place, Kind = MatKindOf(PlaceType) };
                Events.Emit(ref sfx);
                return;
            }
            // When AppendFenceChain reports failure, the stroke's chain is finished instead of
            // being retried on the next move.
            FinishFenceChainIfActive();
        }

        public void EndFenceBrush()
        {
            // Clearing both fields makes later AddFenceBrushPoint calls return at once until a new
            // stroke starts.
            _fenceBrushLast = null;
            _fenceBrushStraight = false;
            FinishFenceChainIfActive();
        }

        private void CollapseFenceToAnchor(List<Vec2> path)
        {
            // Segments are removed from the tail, and each one is refunded before its end point is
            // dropped. A 4-point path gives 3 refunds and leaves only the anchor.
            while (path.Count > 1)
            {
                AdjustFenceSegment(path[path.Count - 2], path[path.Count - 1], +1);
                path.RemoveAt(path.Count - 1);
            }
        }

        private void MoveFenceLastTo(List<Vec2> path, float x, float y)
        {
            var a = path[path.Count - 2];
            var b = path[path.Count - 1];
            var next = new Vec2(x, y);
            // The old last segment is refunded first, so its material counts toward paying for the
            // new one.
            AdjustFenceSegment(a, b, +1);
            // If the new segment cannot be paid, the old segment is charged again and the path
            // stays unchanged, which restores the inventory to what it was before the call.
            if (!AdjustFenceSegment(a, next, -1)) { AdjustFenceSegment(a, b, -1); return; }
            path[path.Count - 1] = next;
            Base.Version++;
        }

        /// <summary>
        /// The sign picks the direction: +1 refunds the segment into the player's inventory, and -1
        /// charges it from inventory and storage. The segment is priced in whole units of n =
        /// rounded length, at least 1. A length of 2.6 gives n = 3, so a per-unit cost of 2 wood
        /// comes to 6. The method returns false only when a charge cannot be afforded.
        /// </summary>
        private bool AdjustFenceSegment(Vec2 a, Vec2 b, int sign)
        {
            var def = BaseDefs.Def(ActiveFence != null ? ActiveFence.Type : null);
            // With no definition or no cost, the method reports success and also skips the HP
            // adjustment below.
            if (def == null || def.Cost == null) return true;
            int n = Math.Max(1, MathJs.RoundI(BaseDefs.Hyp(b.X - a.X, b.Y - a.Y)));
            // Refunds go only into Player.Inventory, never back into storage, and zero or negative
            // amounts are skipped.
            if (sign > 0) { var pInv = Player.Inventory; foreach (var kv in def.Cost) { int add = kv.Value * n; if (add > 0) pInv[kv.Key] = (pInv.TryGetValue(kv.Key, out var v) ? v : 0) + add; } }
            else
            {
                // _fenceSegCost is a reused scratch dictionary, so it must be cleared before it is
                // filled on each call.
                var cost = _fenceSegCost; cost.Clear();
                foreach (var kv in def.Cost) { int c = kv.Value * n; if (c > 0) cost[kv.Key] = c; }
                if (!BaseSystem.HaveCost(Player.Inventory, Base.Storage, cost)) { Notice = "재료가 부족합니다"; return false; }
                BaseSystem.PayCost(Player.Inventory, Base.Storage, cost);
            }
            if (def.Hp != null && def.Hp != 0 && ActiveFence != null)
            {
                // -sign makes a charge add HP and a refund remove it. A def.Hp of 5 over 3 units
                // adds or removes 15 on both MaxHp and Hp.
                var d2 = def.Hp.Value * n * -sign;
                ActiveFence.MaxHp = (ActiveFence.MaxHp ?? 0f) + d2;
                ActiveFence.Hp = (ActiveFence.Hp ?? 0f) + d2;
            }
            return true;
        }

        /// <summary>501e 건물/울타리 선택 — 선택은 판매 창 없이 핸들·HP 표시만(순수 UI 상태).</summary>
        public void SelectBuilding(Building b)
        {
            SelectedBuilding = b;
            // Selecting anything resets EditHandle to -1, so no handle stays highlighted from an
            // earlier selection.
            EditHandle = -1;
        }

        public bool AdjustFenceHeight(float delta)
        {
            var b = SelectedBuilding;
            // The new height is the current multiplier plus delta, with an unset Hmul treated as
            // 1. Base.ResizeFenceHeight decides on payment and on success.
            return b == null ? false : Base.ResizeFenceHeight(b, (b.Hmul ?? 1f) + delta, Player.Inventory, Base.Storage);
        }

        public bool AdjustFenceThickness(float delta)
        {
            var b = SelectedBuilding;
            return b == null ? false : Base.ResizeFenceThickness(b, (b.Tmul ?? 1f) + delta, Player.Inventory, Base.Storage);
        }

        /// <summary>선택 울타리 전체 이동 시작 — 미리보기 오프셋을 0으로 둔다.</summary>
        public void BeginFenceMoveDrag() => FenceMoveDrag = new FenceMoveDrag { Dx = 0f, Dy = 0f };

        public void UpdateFenceMoveDrag(float dx, float dy)
        {
            // Only the preview offset changes. The fence itself moves at commit.
            if (FenceMoveDrag != null) { FenceMoveDrag.Dx = dx; FenceMoveDrag.Dy = dy; }
        }

        /// <summary>확정 — path 전 점 + 시드 원점(Gx·Gy)을 오프셋만큼 평행이동.</summary>
        public void CommitFenceMoveDrag()
        {
            var d = FenceMoveDrag;
            // The drag record is cleared before any check, so every commit ends the drag even when
            // nothing is applied.
            FenceMoveDrag = null;
            if (d == null) return;
            var b = SelectedBuilding;
            if (b == null || b.Path == null) return;
            // Offsets below 0.001 are dropped without a version bump.
            if (BaseDefs.Hyp(d.Dx, d.Dy) < 0.001f) return;
            for (int i = 0; i < b.Path.Count; i++) b.Path[i] = new Vec2(b.Path[i].X + d.Dx, b.Path[i].Y + d.Dy);
            // The origin is shifted by the same offset as the path points so that it keeps its
            // position relative to them.
            b.Gx += d.Dx;
            b.Gy += d.Dy;
            Base.Version++;
        }

        /// <summary>펜스 높이 드래그 시작 — 미리보기값 기록만.</summary>
        public void BeginFenceHeightDrag()
        {
            var b = SelectedBuilding;
            // With no selection, any stale height drag is discarded.
            if (b == null) { FenceHeightDrag = null; return; }
            float start = b.Hmul ?? 1f;
            FenceHeightDrag = new FenceHeightDrag { Start = start, Preview = start };
        }

        public void UpdateFenceHeightDrag(float deltaMul)
        {
            if (FenceHeightDrag == null) return;
            // The preview is start plus delta, clamped to [0.5, 2.6]. A start of 1.0 with a delta
            // of +2.0 gives 2.6.
            float v = FenceHeightDrag.Start + deltaMul;
            // JS Math.max(0.5, Math.min(2.6, v)) — float.Clamp와 NaN 전파 차이 제거(MonsterPack 선례)
            FenceHeightDrag.Preview = Mathf.Max(0.5f, Mathf.Min(2.6f, v));
        }

        public void CommitFenceHeightDrag()
        {
            var d = FenceHeightDrag;
            FenceHeightDrag = null;
            if (d == null) return;
            var b = SelectedBuilding;
            if (b == null) return;
            // The clamped preview goes through ResizeFenceHeight, which handles the payment, and
            // this method ignores its result.
            Base.ResizeFenceHeight(b, d.Preview, Player.Inventory, Base.Storage);
        }

        /// <summary>선택+드래그 중일 때만 dragPreview, 그 외엔 b.hmul.</summary>
        public float EffectiveHmul(Building b)
        {
            // The preview value applies only to the building that is both selected and under a
            // height drag. Every other building reports its stored Hmul, defaulting to 1.
            return !(FenceHeightDrag == null || SelectedBuilding != b) ? FenceHeightDrag.Preview : (b.Hmul ?? 1f);
        }

        /// <summary>추가 소모 또는 환급 결과. 양수 증가→소모, 음수 감소→환급(원래 비용 40%, 소수는 내림).</summary>
        public FenceCost FenceHeightDragCost()
        {
            var b = SelectedBuilding;
            var d = FenceHeightDrag;
            if (b == null || d == null) return null;
            var def = BaseDefs.Def(b.Type);
            var cost = def != null ? def.Cost : null;
            if (cost == null) return null;
            // A change smaller than 0.001 counts as no change and returns null, not an empty
            // result.
            float deltaMul = d.Preview - d.Start;
            if (Mathf.Abs(deltaMul) < 0.001f) return null;
            float scale = 1f;
            // For a multi-point fence the cost is scaled by the total path length. For path
            // (0,0),(3,0),(3,4) the scale is 3+4 = 7.
            if (b.Path != null && b.Path.Count > 1)
            {
                scale = 0;
                for (int i = 1; i < b.Path.Count; i++) scale += BaseDefs.Hyp(b.Path[i].X - b.Path[i - 1].X, b.Path[i].Y - b.Path[i - 1].Y);
            }
            var r = new FenceCost();
            // TS foreach — key 삽입순서.
            foreach (var kv in cost)
            {
                // Spending rounds up and refunds round down at 40%. With 2 wood per unit, a scale
                // of 7 and +0.3 gives ceil(4.2) = 5 spent, while -0.3 gives floor(1.68) = 1
                // refunded.
                if (deltaMul > 0f) { int amt = (int)Math.Ceiling(kv.Value * scale * deltaMul); if (amt > 0) r.Spend[kv.Key] = amt; }
                else { int amt = (int)Math.Floor(kv.Value * scale * -deltaMul * 0.4f); if (amt > 0) r.Refund[kv.Key] = amt; }
            }
            return r;
        }

        public int GrabFenceHandle(float x, float y, float maxD)
        {
            var b = SelectedBuilding;
            if (b == null || b.Path == null) return -1;
            int best = -1;
            // Squared distances are compared against maxD squared, so no square root is needed.
            // The strict < leaves out a handle exactly at maxD, and on a tie the lower index wins.
            float bestD = maxD * maxD;
            for (int i = 0; i < b.Path.Count; i++)
            {
                float d = (b.Path[i].X - x) * (b.Path[i].X - x) + (b.Path[i].Y - y) * (b.Path[i].Y - y);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        public void BeginFenceDrag(int i)
        {
            var b = SelectedBuilding;
            // An out-of-range index or a missing selection clears any drag in progress instead of
            // leaving a stale one.
            if (b == null || b.Path == null || i < 0 || i >= b.Path.Count) { FenceDrag = null; return; }
            var p = b.Path[i];
            // The original position (Ox, Oy) is kept so that commit can tell whether the handle
            // actually moved.
            FenceDrag = new FenceDrag { Idx = i, X = p.X, Y = p.Y, Ox = p.X, Oy = p.Y };
            EditHandle = i;
        }

        public void UpdateFenceDrag(float x, float y)
        {
            if (FenceDrag == null) return;
            FenceDrag.X = x;
            FenceDrag.Y = y;
        }

        /// <summary>양수=추가 비용(TS 결과 객체 스타일 1:1 — BaseSystem 재고 체계가 정수이므로 float 도입 회피).</summary>
        public FenceCost FenceDragCost()
        {
            var b = SelectedBuilding;
            var d = FenceDrag;
            if (b == null || d == null || b.Path == null) return null;
            var def = BaseDefs.Def(b.Type);
            var cost = def != null ? def.Cost : null;
            if (cost == null) return null;
            // The delta is an integer from Base.FenceResizeDelta, so the amounts stay whole
            // numbers, in line with the integer inventory.
            int delta = Base.FenceResizeDelta(b, d.Idx, d.X, d.Y);
            if (delta == 0) return null;
            var r = new FenceCost();
            // TS `for (const [k,v] of cost)` — 삽입순서 보장 foreach.
            foreach (var kv in cost)
            {
                // Growth spends the full per-unit cost times delta. Shrinking refunds floor(40%):
                // a cost of 3 with a delta of -2 refunds floor(2.4) = 2.
                if (delta > 0) r.Spend[kv.Key] = kv.Value * delta;
                else { int amt = (int)Math.Floor(kv.Value * -delta * 0.4f); if (amt > 0) r.Refund[kv.Key] = amt; }
            }
            return r;
        }

        public void CommitFenceDrag()
        {
            var b = SelectedBuilding;
            var d = FenceDrag;
            // Drag state and EditHandle are cleared before the checks, so the handle highlight
            // ends even when nothing is applied.
            FenceDrag = null;
            EditHandle = -1;
            if (b == null || d == null || b.Path == null) return;
            // Dropping a handle back exactly where it started skips ResizeFenceHandle and any
            // charge or refund.
            if (d.X == d.Ox && d.Y == d.Oy) return;
            Base.ResizeFenceHandle(b, d.Idx, d.X, d.Y, Player.Inventory, Base.Storage);
        }

        public void DragFenceHandle(int i, float x, float y)
        {
            var b = SelectedBuilding;
            if (b == null || b.Path == null || i < 0 || i >= b.Path.Count) return;
            // The point moves at once with no cost check. Moving point 0 also moves the fence
            // origin (Gx, Gy) with it.
            b.Path[i] = new Vec2(x, y);
            if (i == 0)
            {
                b.Gx = x;
                b.Gy = y;
            }
            Base.Version++;
        }

        public void DeleteFenceHandle(int i)
        {
            var b = SelectedBuilding;
            if (b == null || b.Path == null || i < 0 || i >= b.Path.Count) return;
            // A fence of two or fewer points cannot lose a point and remain a line, so the whole
            // building is recovered and deselected instead.
            if (b.Path.Count <= 2)
            {
                Base.RecoverBuilding(b, Player.Inventory);
                SelectedBuilding = null;
            }
            else
            {
                b.Path.RemoveAt(i);
                // After a removal the origin is reset to the new first point, which changes only
                // when index 0 was deleted.
                b.Gx = b.Path[0].X;
                b.Gy = b.Path[0].Y;
            }
            Base.Version++;
        }

        public void RotateBuilding(Building b, float deltaRad = Mathf.PI / 2f)
        {
            // The second modulo keeps the result in [0, 2π) for negative turns. A facing of 0
            // turned by -π/2 gives -π/2, then 3π/2 after adding 2π.
            b.Facing = ((b.Facing + deltaRad) % (Mathf.PI * 2f) + Mathf.PI * 2f) % (Mathf.PI * 2f);
            Base.Version++;
        }

        public void RotatePlaceFacing(float deltaRad)
        {
            // The C# % keeps the sign of the dividend, so the check below brings negative results
            // back into [0, 2π).
            PlaceFacing = (PlaceFacing + deltaRad) % (Mathf.PI * 2f);
            if (PlaceFacing < 0) PlaceFacing += Mathf.PI * 2f;
            // The notice shows the facing in whole degrees, so 3π/2 displays as 270°.
            if (_active == LocalPlayer || _active == null) Notice = "입구 회전: " + MathJs.RoundI(PlaceFacing * 180f / Mathf.PI) + "°";
        }

        /// <summary>디버그 — 거점 옆에 농지 5×5와 농부 2명을 만든다.</summary>
        public void DebugMakeFarm()
        {
            var h = WorkerHome();
            // The 5×5 plot is centred 5 tiles along x from the rounded worker home.
            int bx = MathJs.RoundI(h.X) + 5, by = MathJs.RoundI(h.Y);
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dy = -2; dy <= 2; dy++) PaintFarmland(bx + dx, by + dy, false);
            }
            for (int k = 0; k < 2; k++)
            {
                var w = MakeWorker(WorkerSpec.Logging, false, 0, 0f, Aptitude.Farm);   // 농사 적성 일꾼
                // Both workers are placed at the same tile, 3 tiles off the plot's centre in y,
                // and their previous position is set to match.
                w.X = w.Px = bx; w.Y = w.Py = by - 3;
                AssignHome(w); // 거점 캐시 충전(프로덕션은 Tick 시작 IndexBases가 봉인)
                Workers.Add(w);
                SurvivorsJoined++;
            }
            Notice = "농지 5×5 + 농부 2명 생성(디버그)";
        }

        /// <summary>작물 시간 가속 (디버그)</summary>
        public void DebugGrowCrops()
        {
            foreach (var kv in Farmland)
            {
                // Only seeded farmland is aged, by moving its seed time back 10 days from the
                // current day.
                if (!string.IsNullOrEmpty(kv.Value.Seed)) kv.Value.SeededAt = Time.DayFloat - 10f;
            }
            for (int i = 0; i < Base.Buildings.Count; i++)
            {
                var b = Base.Buildings[i];
                // Seeded farm buildings get their seed time moved back 999, with an unset time
                // treated as 0.
                if (b.Type == "farm" && !string.IsNullOrEmpty(b.Seed)) b.SeededAt = (b.SeededAt ?? 0f) - 999f;
            }
            // FarmVersion is bumped so that readers of the farm state pick up the new seed times.
            FarmVersion++;
        }

        /// <summary>거점 둘레에서 막히지 않은 육지 스폰 지점을 찾는다.</summary>
        public Vec2 BaseSpawnPoint(Base b)
        {
            // Eight candidate points are tried, 45° apart, starting at 0.6 rad, all at radius 2.8
            // around the base. The first one on land and unblocked wins.
            for (int k = 0; k < 8; k++)
            {
                float ang = k / 8f * Mathf.PI * 2f + 0.6f;
                float sx = b.X + Mathf.Cos(ang) * 2.8f;
                float sy = b.Y + Mathf.Sin(ang) * 2.8f; // :2.8 = 피격 원호 반지름(거점 표면)
                int rx = MathJs.RoundI(sx), ry = MathJs.RoundI(sy);
                if (WorldGen.HeightAt(WorldSeed, rx, ry) <= 3) continue; // 바다
                if (Base.IsSolidBlocked(rx, ry)) continue;           // 울타리/통나무 타일
                return new Vec2(sx, sy);
            }
            // The fallback is returned without any land or blocking check.
            return new Vec2(b.X + 2.8f, b.Y); // :2.8 = 피격 원호 반지름(폴백 표면)
        }

        // 게임오버 — killer가 있으면 이름을 기록
        private void TriggerGameOver(Monster killer = null)
        {
            // The Over guard makes repeat calls harmless, so the first killer's name is the one
            // kept.
            if (Over) return;
            Over = true;
            if (killer != null) KillerName = Entities.MonsterDisplayName(killer);
            Notice = "거점이 파괴되었습니다 — 게임오버";
            LogAction(null, "거점 파괴 — 게임오버");
        }

        /// <summary>귀환 시작 — 사망/시전중/쿨/거점없음 체크 후 시전.</summary>
        public void StartRecall()
        {
            var p = Player;
            // A call is ignored if the player is dead, already casting, on cooldown, or if no base
            // exists.
            if (p.Dead || p.RecallCast > 0f || p.RecallCd > 0f || Base.Bases.Count == 0) return;
            p.RecallCast = RECALL_CAST;
            // JS `if (p === localPlayer() || !ctx.characters)` — 활성 캐릭터가 없어도 Notice 출력
            if (_active == LocalPlayer || _active == null) Notice = "거점 귀환 시전… (" + RECALL_CAST + "초 · 피격·이동 시 취소)";
        }

        public void CancelRecall(string reason)
        {
            var p = Player;
            // The method does nothing when no recall is being cast, so stray cancel events leave
            // Notice alone.
            if (p.RecallCast <= 0f) return;
            p.RecallCast = 0f;
            if (_active == LocalPlayer || _active == null) Notice = "귀환 취소 (" + reason + ")";
        }

        public RecallState RecallStateOf()
        {
            var p = LocalPlayer;
            // The state is read from LocalPlayer, paired with the constant maximums so that a UI
            // can show cast and cooldown progress.
            return new RecallState { Casting = p.RecallCast, CastMax = RECALL_CAST, Cd = p.RecallCd, CdMax = RECALL_CD };
        }

        // === 동굴 진입/퇴장 ===
        /// <summary>3초 시전 — 동굴 안에서만(밖이면 no-op). 귀환과 별도 쿨/시전 없음.</summary>
        public void StartCaveExit()
        {
            var p = Player;
            // The cave exit is ignored above ground, while dead, or when a cast is already
            // running.
            if (p.Dead || !p.Underground || p.CaveExitCast > 0f) return;
            p.CaveExitCast = CAVE_EXIT_CAST;
            if (_active == LocalPlayer || _active == null) Notice = "입구로 순간이동 시전…";
        }

        public void CancelCaveExit(string reason)
        {
            var p = Player;
            if (p.CaveExitCast <= 0f) return;
            p.CaveExitCast = 0f;
            if (_active == LocalPlayer || _active == null) Notice = "순간이동 취소 (" + reason + ")";
        }

        public CaveExitState CaveExitStateOf()
        {
            var p = LocalPlayer;
            return new CaveExitState { Casting = p.CaveExitCast, CastMax = CAVE_EXIT_CAST };
        }

        /// <summary>동굴 계단 타일 근처(±1)인지.</summary>
        public bool IsCaveSwitchAt(int tx, int ty)
        {
            var p = LocalPlayer;
            if (!p.Underground) return false;
            var sw = WorldGen.CaveSwitchTile(WorldSeed, tx, ty);
            // The switch tile must lie within one tile of (tx, ty) on both axes, which makes a 3×3
            // neighbourhood.
            return sw != null && Math.Abs(sw.Value.X - tx) <= 1 && Math.Abs(sw.Value.Y - ty) <= 1;
        }

        /// <summary>UI/Visuals — 지금 밟고 선 계단 타일(없으면 null).</summary>
        public Int2? CaveSwitchHere()
        {
            var p = LocalPlayer;
            if (!p.Underground) return null;
            int tx = MathJs.RoundI(p.X), ty = MathJs.RoundI(p.Y);
            return WorldGen.CaveSwitchTile(WorldSeed, tx, ty);
        }

        /// <summary>발견 기록 — 입구는 수동 입장 때만.</summary>
        private void NoteCaveDiscovery(int tx, int ty)
        {
            var cs = WorldGen.CaveSystemAt(WorldSeed, tx, ty);
            // A cave system farther than 26 from the tile is not recorded.
            if (cs == null || cs.Value.D > 26f) return; // ~26타일(JS 미러)
            int cx = MathJs.RoundI(cs.Value.Cx), cy = MathJs.RoundI(cs.Value.Cy);
            // A linear scan on the rounded centre stops the same cave from being recorded or
            // announced twice.
            foreach (var e in DiscoveredCaves) if (e.X == cx && e.Y == cy) return;
            DiscoveredCaves.Add(new Int2(cx, cy));
            Notice = "새로운 동굴을 발견했다 — 지도에 표시됩니다";
        }

        // === 던전 테스트 도구(game.js _dungeonDebugInfo) — C# 전용, 디버그에서만 호출 ===
        public DungeonDebugInfo? DebugDungeonInfo()
        {
            // WorldSeed = TS worldSeed (JS caveTestEntrance(worldSeed) 인자)
            var ent = WorldGen.DebugTestCaveEntrance(WorldSeed);
            if (ent == null) return null;
            var e = ent.Value;
            // best starts at -1. If no direction scores above -1, angle 0 is kept, and the strict
            // > keeps the first angle among equal scores.
            double bestA = 0, best = -1;
            for (int k = 0; k < 128; k++)
            {
                double a = k / 128.0 * Math.PI * 2;
                double sampleScore = 0;
                // Each of 128 directions is scored by summing descend values from radius 3 out to
                // 18, and the best angle is kept.
                for (int rr = 3; rr <= 18; rr++)
                    sampleScore += WorldGen.CaveDescendT(WorldSeed, MathJs.RoundI(e.X + Math.Cos(a) * rr), MathJs.RoundI(e.Y + Math.Sin(a) * rr));
                if (sampleScore > best) { best = sampleScore; bestA = a; }
            }
            // The ramp start is placed 26 tiles from the entrance along the best angle.
            return new DungeonDebugInfo
            {
                Ent = e,
                Angle = (float)bestA,
                RampStart = new Int2(MathJs.RoundI(e.X + Math.Cos(bestA) * 26), MathJs.RoundI(e.Y + Math.Sin(bestA) * 26)),
            };
        }

        /// <summary>던전 램프 입구로 워프 — 경사 표면을 걸어 내려가면 동굴로(JS game.js debugWarpToDungeon 미러).</summary>
        public void DebugWarpToDungeon()
        {
            var info = DebugDungeonInfo();
            if (info == null) { Notice = "테스트 던전이 없습니다(?debug=abrdev 필요)"; return; }
            var rs = info.Value.RampStart;
            var p = LocalPlayer; // :1994 `const p = localPlayer()`
            // The current, previous and step positions are all set to the ramp start so that the
            // player is fully placed there.
            p.X = p.Px = rs.X; p.StepX = rs.X;
            p.Y = p.Py = rs.Y; p.StepY = rs.Y;
            // The player is forced above ground, and the automatic command, cave cooldown and any
            // movement path are reset.
            p.Cmd = CmdType.Auto; p.Underground = false; p.CaveCd = 0;
            MovePath = null;
            Notice = "테스트 던전 램프 입구 (" + info.Value.Ent.X + ", " + info.Value.Ent.Y + ") — 경사를 걸어 내려가면 동굴로";
        }

        /// <summary>최초 탐험 보상 지급. 골드는 직접, 재료는 창고(없으면 가방)로.</summary>
        private void GrantIslandReward(BiomeType biome, float wx, float wy)
        {
            var p = Player;
            // A biome with no reward table still gets its name, the chance of a skill fragment and
            // the notice, but no items.
            _cavBiomeRewards.TryGetValue(biome, out IslandRewardItem[] table);
            string biomeName = _cavBiomeName.TryGetValue(biome, out var bn) ? bn : "미지의 섬";
            if (table != null) // JS `if (table) { for… }` 1:1
            {
                for (int i = 0; i < table.Length; i++)
                {
                    string key = table[i].Key;
                    int q = table[i].Qty;
                    // Gold goes straight to the player and never to storage.
                    if (key == "gold") { p.Gold += q; SpawnFloat(wx, wy, "+" + q + "G", FloatKind.Buff, 0xFFD479, ""); }
                    else if (Base.HasStorage())
                    {
                        Base.Storage.TryGetValue(key, out var cur); Base.Storage[key] = cur + q;
                        Base.Version++;
                        SpawnFloat(wx, wy, "+" + q, FloatKind.Buff, 0x7CFF8A, null);
                    }
                    else
                    {
                        p.Inventory.TryGetValue(key, out var cur);
                        p.Inventory[key] = cur + q;
                        SpawnFloat(wx, wy, "+" + q, FloatKind.Buff, 0x7CFF8A, null);
                    }
                }
            }
            // 25% 확률로 스킬 조각 1개(Inventory — JS skfItemKey 미러).
            if (SimDefs.Random01() < 0.25f)
            {
                // An entry is picked by scaling a second random draw to the PROC_SKILLS length. An
                // empty array gives no fragment.
                var meta = SkillNodes.PROC_SKILLS.Length > 0 ? SkillNodes.PROC_SKILLS[(int)Math.Floor(SimDefs.Random01() * SkillNodes.PROC_SKILLS.Length)] : null;
                if (meta != null)
                {
                    string fk = SkillNodes.SkfItemKey(meta.Id);
                    p.Inventory.TryGetValue(fk, out var cur);
                    p.Inventory[fk] = cur + 1;
                    SpawnFloat(wx, wy, "+조각 " + meta.Icon, FloatKind.Buff, 0xFFD479, null);
                    LogAction(null, "섬 탐험 스킬 조각: " + meta.Name);
                }
            }
            string gl = "";
            if (table != null) // JS `gl = table ? table.map(...).join(" ") : ""` 1:1
            {
                for (int i = 0; i < table.Length; i++)
                {
                    string e = ItemNameKo.KoItemName(table[i].Key) + "×" + table[i].Qty;
                    // Entries are joined with single spaces, for example "Wood×3 Stone×2", and the
                    // first entry has no leading space.
                    gl = i == 0 ? e : gl + " " + e;
                }
            }
            Notice = "새로운 섬 발견! [" + biomeName + "] 탐험 보상 획득" + (gl.Length > 0 ? ": " + gl : "");
            LogAction(null, biomeName + " 섬 최초 탐험");
        }

        // 몬스터 처치 — 보상·라스트히트 구분. 헤드리스 killMonster() + main.js killMonster() 의 보상부(updateMastery/grantGrowth)를 병합.
        private void KillMonster(Monster m, int idx)
        {
            // The monster must be either at idx or somewhere else in the list. A monster already
            // removed gets no second round of rewards.
            if (!(idx >= 0 && idx < Monsters.Count && Monsters[idx] == m || Monsters.IndexOf(m) >= 0)) return;

            var p = Player;
            var line = Progression.WeaponLineOf(p);
            p.Kills++;
            PlayerKillSeq++; // 동료 계승 감지(플레이어 직접 처치만)
            if (m.BossType != null || m.Rank == MonsterRank.Boss) BossKills++; // 보스 처치(평화 게이트 소스)
            UpdateKillQuest();
            // The experience also feeds the weapon-line mastery and the float text below.
            int exp = ((int)m.Tier + 1) * 5;   // T0=5, T1=10, T2=15, T3=20 XP per kill
            LogAction(m.Ranged ? PinkIcon.Archer : PinkIcon.Warrior, (SimDefs.MKindName(m.Kind) ?? "몬스터") + " 처치");
            // updateMastery + grantGrowth 인라인
            p.Mastery[line] = p.Mastery[line] + exp;
            ApplyGrowth();
            SpawnFloat(p.X, p.Y, "+" + exp + " 경험치", FloatKind.Xp, 0x9BE36B, null);
            // 근처(10타일) 살아 있는 일꾼 만족도 상승
            for (int w = 0; w < Workers.Count; w++)
            {
                var wk = Workers[w];
                if (wk.Hp <= 0f) continue;
                float dx = wk.X - m.X, dy = wk.Y - m.Y;
                // Living workers within 10 tiles (squared distance of 100 or less) gain 2
                // satisfaction and have their thought cleared.
                if (dx * dx + dy * dy <= 100f) { BumpSatisfaction(wk, 2f); wk.Thought = ""; }
            }
            var gained = new MasteryGained { Line = line, Amount = exp };
            Events.Emit(ref gained);
            // 드롭 (main.js dropLoot + applyLoot 병합, 렌더/인바운드 연결)
            DropLoot(m);

            // 시각 시체(main.js:2126 — 이펙트 전용, killMonster 공통 경로)
            if (Corpses.Count < 40)
            {
                float ms = m.Scale != 0 ? m.Scale : 1f;
                float bdx = m.X - m.Px, bdy = m.Y - m.Py; // 이동 방향 → 시체 회전
                // The corpse rotation follows the monster's last step, from its previous to its
                // current position. A monster that had not moved keeps rotation 0.
                float kbDirRot = (bdx != 0 || bdy != 0) ? -Mathf.Atan2(bdy, bdx) + Mathf.PI / 2f : 0f;
                // 넉백 방향 = 플레이어 → 몬스터
                float adx = m.X - p.X, ady = m.Y - p.Y;
                float al = BaseDefs.Hyp(adx, ady);
                // A monster standing on the player has no direction to be pushed in, so a random
                // unit direction is used to avoid dividing by zero.
                if (al < 0.001f) { float ra = SimDefs.Random01() * Mathf.PI * 2; adx = Mathf.Cos(ra); ady = Mathf.Sin(ra); al = 1f; }
                // Knockback strength is 3.2 plus the scale, capped at 2. A scale of 1 gives 4.2
                // and a scale of 3 gives 5.2.
                float kbStrength = 3.2f + Mathf.Min(2f, ms);
                Corpses.Add(new Corpse
                {
                    Id = m.Id, Monster = true, Species = AnimalSpecies.Pig, Kind = m.Kind, Stage = AnimalStage.Adult,
                    X = m.X, Y = m.Y, Facing = kbDirRot, Dir = SimDefs.Random01() * Mathf.PI * 2, Coat = 0, Color = m.Color,
                    SizeH = Mathf.Max(0.16f, 0.42f * ms), SizeR = Mathf.Max(0.14f, 0.32f * ms), GrowScale = ms,
                    T = 0f, Dur = 1.35f, Kbx = adx / al * kbStrength, Kbz = ady / al * kbStrength,
                });
            }
            // 몬스터 사망 파편 폭발 — 넉백 시각은 Corpse.Kbx/Kbz(기존 EntityView 렌더가 읽음)
            SpawnDeathBurst(m.X, m.Y, m.Color ?? 0x9A9A9A, m.Scale != 0 ? m.Scale : 1f);

            // The index is worked out again the same way as in the guard, preferring idx when it
            // still holds m.
            int i = idx >= 0 && idx < Monsters.Count && Monsters[idx] == m ? idx : Monsters.IndexOf(m);
            if (i >= 0) Monsters.RemoveAt(i);

            // 적대 거점 격퇴 — packId 8000~8998 방어원만(일반 몬스터 팩 불가침). 방어원이 전멸하면 격퇴, 격퇴 3회에 항복.
            int packId = m.PackId;
            if (packId >= 8000 && packId < 8999)
            {
                // The shelter Id is the pack id minus 8000, so pack 8003 matches shelter 3.
                int key = packId - 8000;
                bool alive = false;
                for (int s = 0; s < Monsters.Count; s++)
                {
                    // The check runs after removal, so the raid counts as repelled only once no
                    // monster of that pack remains.
                    if (Monsters[s].PackId == packId) { alive = true; break; }
                }
                if (!alive)
                {
                    RivalShelter sh = null;
                    for (int gi = 0; gi < RivalShelters.Count; gi++)
                    {
                        if (RivalShelters[gi].Id == key) { sh = RivalShelters[gi]; break; }
                    }
                    if (sh != null)
                    {
                        sh.RepelCount++;
                        RaidsRepelled++;
                        // Each repel weakens the shelter: Power drops by 6, never below 5. MaxHp
                        // is scaled by 0.82 and rounded, never below 40, so 100 becomes 82, and Hp
                        // is capped to the new MaxHp.
                        sh.Power = Mathf.Max(5f, sh.Power - 6f);
                        sh.MaxHp = Mathf.Max(40f, MathJs.Round(sh.MaxHp * 0.82f));
                        sh.Hp = Mathf.Min(sh.Hp, sh.MaxHp);
                        if (sh.RepelCount >= 3)
                        {
                            // 격퇴 3회 — 항복, 중립 전환
                            sh.Disposition = RivalDisposition.Neutral;
                            // The repel counter is reset on surrender, and trust rises by 15,
                            // capped at 100.
                            sh.RepelCount = 0;
                            sh.Trust = Mathf.Min(100f, sh.Trust + 15f);
                            WarnNotice = sh.Name + "가 항복하고 전쟁을 끝냈습니다!";
                            LogAction(null, sh.Name + " 항복(반복 격퇴)");
                        }
                        else
                        {
                            WarnNotice = sh.Name + "의 습격을 격퇴했습니다! (상대 약화)";
                            LogAction(null, sh.Name + " 습격 격퇴 " + sh.RepelCount + "회");
                        }
                    }
                }
            }
            if (Entities.IsSummoner(m.Kind))
            {
                // The loop runs backward so that RemoveAt does not skip the monster after the one
                // removed.
                for (int s = Monsters.Count - 1; s >= 0; s--)
                {
                    var x = Monsters[s];
                    if (x.SummonerId == m.Id)
                    {
                        SpawnFloat(x.X, x.Y, "", FloatKind.Skill, 0xB06CFF, null);
                        SpawnHit(x.X, x.Y, x.Color ?? 0x9A9A9A, 5, 0, 0, Mathf.PI * 2f);
                        Monsters.RemoveAt(s);
                    }
                }
            }
            // 슬라임 분열 — 일반 등급만, 몬스터 수가 80 미만일 때
            if (Entities.IsSplitSlime(m.Kind) && m.Rank == MonsterRank.Normal && Monsters.Count < 80)
            {
                // Two children appear at random angles 1.2 tiles from the slime. Each has half the
                // parent kind's rounded MaxHp as both Hp and MaxHp, half the attack, and the
                // parent's aggro, home and pack id.
                for (int si = 0; si < 2; si++)
                {
                    float an = SimDefs.Random01() * Mathf.PI * 2;
                    float sx = m.X + Mathf.Cos(an) * 1.2f, sy = m.Y + Mathf.Sin(an) * 1.2f; // :1.2f = 분열 오프셋
                    var child = Entities.MakeMonster(MathJs.Round(sx), MathJs.Round(sy), m.Tier, m.ChunkKey, MonsterKind.Slime, m.PackId);
                    child.Hp = MathJs.Round(child.MaxHp * 0.5f);
                    child.MaxHp = child.Hp;
                    child.Atk *= 0.5f;
                    child.Aggro = m.Aggro;
                    child.Hx = m.Hx; child.Hy = m.Hy;
                    Monsters.Add(child);
                }
                SpawnFloat(m.X, m.Y, "분열!", FloatKind.Buff, 0x44FF88, null);
            }
        }
    }
}
