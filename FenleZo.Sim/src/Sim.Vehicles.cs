/*
 * Runs vehicle riding, the goal checklist, quests and rival-shelter diplomacy for the simulation.
 * Blueprint thrust comes from one of two sources: motors that own voxels, or motor parts linked to
 * thrust parts. Each ride tick steers the ridden body toward the move-command point, through
 * RideProvider or the built-in wheel step with per-axis tile collision. Quests go from a pending
 * offer to the active quest, advance through the Update calls, and end through reward, decline or
 * abandon, each of which sets a 90-second offer cooldown. Rival shelters use timer-driven alliance
 * offers and war ultimatums, holding at most one of each pending, and hostile shelters send raid
 * monsters that UpdateAllyDefense watches for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Build;
using FenleZo.World;
using Unity.Mathematics;

namespace FenleZo.Sim
{
    // 게임 시뮬레이션.

    public partial class Sim
    {
        // ====================== 탈것(휠 차량) — 운전/주행 ======================

        // 추진 수치 — 모터 속도 × 그 모터가 소유한 추진 보셀 수의 합. 모터/보셀이 없으면 0.
        static float ModelThrust(Blueprint bp)
        {
            // Parts blueprints go through PartsThrust. The voxel path first maps each voxel
            // coordinate to the first motor whose Group lists it, then counts thrust-material
            // voxels per motor and sums speed × count. Example: motors with speeds 2 and -1 owning
            // 3 and 4 thrust voxels give 2·3 + (-1)·4 = 2, because speed keeps its sign here.
            if (bp == null) return 0f;
            if (bp.IsPartsBlueprint()) return PartsThrust(bp);   // 파츠 모델: 연결된 추진 파츠 기반
            if (bp.Motors == null || bp.Motors.Count == 0 || bp.Voxels == null) return 0f;
            var owner = new Dictionary<int, int>();   // 보셀 키 → 모터 인덱스
            for (int i = 0; i < bp.Motors.Count; i++)
            {
                var m = bp.Motors[i];
                if (m.Group == null) continue;
                for (int g = 0; g < m.Group.Count; g++)
                {
                    int key = VKey(m.Group[g]);
                    // A voxel listed by several motors counts only for the lowest motor index, so
                    // it is never counted twice.
                    if (!owner.ContainsKey(key)) owner[key] = i;   // 가장 앞의 모터가 보셀을 소유
                }
            }
            var thrustParts = new int[bp.Motors.Count];   // 모터별 추진 보셀 수
            for (int k = 0; k < bp.Voxels.Count; k++)
            {
                var v = bp.Voxels[k];
                // Voxels outside every motor group, or with a material not in ThrustPartKeys, add
                // nothing. A null material is compared as an empty string.
                if (Materials.ThrustPartKeys.Contains(v.Mat ?? string.Empty) && owner.TryGetValue(VKey(v.X, v.Y, v.Z), out int o)) thrustParts[o]++;
            }
            float sum = 0f;
            for (int i = 0; i < bp.Motors.Count; i++)
            {
                float sp = bp.Motors[i].Speed;
                if (sp != 0f) sum += sp * thrustParts[i];   // 속도 × 추진 보셀 수
            }
            return sum;
        }
        /// <summary>
        /// Packs the low 10 bits of each coordinate into one int: (1,2,3) → 1&lt;&lt;20 |
        /// 2&lt;&lt;10 | 3 = 1050627. Coordinates are taken modulo 1024, so -1 and 1023 share a
        /// key.
        /// </summary>
        static int VKey(int x, int y, int z) => (x & 1023) << 20 | (y & 1023) << 10 | (z & 1023);
        /// <summary>
        /// Group entries are float3 values, so they are rounded to integers to land on the same key
        /// as the voxel's integer coordinates.
        /// </summary>
        static int VKey(float3 v) => VKey(MathJs.RoundI(v.x), MathJs.RoundI(v.y), MathJs.RoundI(v.z));
        // 파츠 모델 추진: 모터 파츠마다 연결된 추진 파츠(축/프레임로터)의 부피×단위 합에 속도를 곱한다.
        // 속도는 절댓값으로 사용.
        public static float PartsThrust(Blueprint bp)
        {
            if (bp == null || bp.Parts == null) return 0f;
            var parts = bp.Parts;
            double sum = 0d;
            // For each part whose motor has links, every linked id is searched linearly among all
            // parts. The first part with that id decides the result, adding volume ×
            // PARTS_GEAR_STAT_UNIT only if its material is a thrust key. Example: speed -2 linked
            // to one thrust part of volume 3 adds 2 × 3 × unit.
            for (int i = 0; i < parts.Count; i++)
            {
                var m = parts[i].Motor;
                if (m == null || m.Links == null || m.Links.Count == 0) continue;   // 연결 없는 모터는 건너뜀
                double speed = Math.Abs(m.Speed);
                // A zero speed skips the link search entirely.
                if (speed == 0d) continue;
                double amp = 0d;
                for (int g = 0; g < m.Links.Count; g++)
                {
                    int id = m.Links[g];
                    for (int j = 0; j < parts.Count; j++)
                    {
                        var p = parts[j];
                        if (!p.Id.HasValue || p.Id.Value != id) continue;
                        if (!Materials.ThrustPartKeys.Contains(p.Mat ?? string.Empty)) break;   // 추진 파츠(축/프레임로터) 아님
                        amp += Parts.PartVolume(p) * Parts.PARTS_GEAR_STAT_UNIT;
                        break;
                    }
                }
                sum += speed * amp;
            }
            // The total is accumulated in double and narrowed to float only on return.
            return (float)sum;
        }
        public static float PropulsionOfBp(Blueprint bp)
        {
            if (bp == null) return 0f;
            // Voxel blueprints use BlueprintStats.PropulsionOf here rather than ModelThrust, so
            // the two figures come from different functions.
            return bp.IsPartsBlueprint() ? PartsThrust(bp) : BlueprintStats.PropulsionOf(bp);
        }
        public static float VehicleMassKg(Blueprint bp) => BlueprintStats.MassKg(bp);

        // 추진에서 휠 차량 스펙 유도(최고 속도 = 기본 + 추진 비례, 가산 상한 8).
        static VehicleSpec SpecFromThrust(float thrust, float baseP = 3f)
        { float maxSpd = baseP + Mathf.Min(8f, thrust * 0.6f); return new VehicleSpec { Accel = maxSpd * 2.2f, MaxSpeed = maxSpd, LinDrag = 1.8f, TurnRate = 3.2f, AngDrag = 5f }; }
        // 휠 차량 — 목표점으로 선회 + 가속 + 감쇠, 발밑 타일 충돌.
        void StepVehicle(ref PhysBody b, in VehicleSpec spec, float tx, float ty, float throttle, float fhx, float fhy, float dt)
        {
            // Steering only happens while the target is more than 0.05 away. Closer than that, the
            // current Omega just decays under angular drag.
            float dx = tx - b.X, dy = ty - b.Y, dist = Mathf.Sqrt(dx * dx + dy * dy);
            if (dist > 0.05f)
            {
                float des = Mathf.Atan2(dy, dx);
                // Passing the difference through Atan2(Sin, Cos) keeps the heading error in [-π,
                // π], so the body turns the short way round. A raw difference of -350° becomes
                // +10°.
                float err = Mathf.Atan2(Mathf.Sin(des - b.Heading), Mathf.Cos(des - b.Heading));
                // The wanted turn rate grows linearly with the error and reaches full TurnRate at
                // 0.5 rad or more. Omega moves toward it by dt × 8 of the gap, capped at the whole
                // gap once dt ≥ 0.125.
                float want = MathJs.Sign(err) * spec.TurnRate * Mathf.Min(1f, Mathf.Abs(err) * 2f);
                b.Omega += (want - b.Omega) * Mathf.Min(1f, dt * 8f);
            }
            // Clamping the factor at zero stops Omega from flipping sign when AngDrag × dt exceeds
            // 1 on a long frame. The linear drag below is clamped the same way.
            b.Omega *= Mathf.Max(0f, 1f - spec.AngDrag * dt);
            b.Heading += b.Omega * dt;
            // Throttle fades linearly inside 0.4 of the target. At distance 0.1 only a quarter of
            // the acceleration is applied.
            float thr = throttle * (dist > 0.4f ? 1f : dist / 0.4f);
            b.Vx += Mathf.Cos(b.Heading) * spec.Accel * thr * dt;
            b.Vy += Mathf.Sin(b.Heading) * spec.Accel * thr * dt;
            float drag = Mathf.Max(0f, 1f - spec.LinDrag * dt);
            b.Vx *= drag; b.Vy *= drag;
            float sp = Mathf.Sqrt(b.Vx * b.Vx + b.Vy * b.Vy);
            // Speed is rescaled as a vector, which keeps the direction; the sp > 0 test guards the
            // division.
            if (sp > spec.MaxSpeed && sp > 0f)
            {
                float k = spec.MaxSpeed / sp; b.Vx *= k; b.Vy *= k;
            }
            float nx = b.X + b.Vx * dt, ny = b.Y + b.Vy * dt;
            // 지형 충돌은 축별 분리 해석(벽 슬라이드): nx/ny를 따로 막는다.
            // 대각 발밑 포인트가 벽 모서리 타일을 건드려도 빠져나갈 축은 열어 둠
            if (FootBlocked(nx, b.Y, fhx, fhy)) { nx = b.X; b.Vx *= -0.2f; }
            if (FootBlocked(nx, ny, fhx, fhy)) { ny = b.Y; b.Vy *= -0.2f; }
            b.X = nx; b.Y = ny;
        }

        // 지형 발밑 체크—네 모서리(x ± hx, y ± hy) + 중앙.
        static bool FootBlocked(float x, float y, float hx, float hy)
        {
            var blk = SimDefs.MoveBlocked;
            if (blk == null) return false;
            // Each of the five sample points is rounded to a tile and passed to MoveBlocked; any
            // one blocked tile blocks the move. With no MoveBlocked delegate set, nothing is
            // blocked.
            return blk(MathJs.RoundI(x - hx), MathJs.RoundI(y - hy))
                || blk(MathJs.RoundI(x + hx), MathJs.RoundI(y - hy))
                || blk(MathJs.RoundI(x - hx), MathJs.RoundI(y + hy))
                || blk(MathJs.RoundI(x + hx), MathJs.RoundI(y + hy))
                || blk(MathJs.RoundI(x), MathJs.RoundI(y));
        }


        // 탑승 중 차량 주행 틱 — 이동 명령을 목표점으로 삼아 차량을 몰고, 플레이어 위치를 차량에 맞춘다.
        void UpdateRidePhysics(float dt)
        {
            // This reads _ridePhys.Value, so a ride body must be set before the tick runs. With no
            // Move command, the target stays at the body's own position and throttle is 0, so the
            // vehicle only coasts and slows.
            var p = Player;
            var rb = _ridePhys.Value;
            float tx = rb.X, ty = rb.Y, throttle = 0f;
            // Within 0.6 of the clicked point, the Move command turns into a 12-second Wait, after
            // which control returns to Auto.
            if (p.Cmd == CmdType.Move) { tx = p.CmdX; ty = p.CmdY; throttle = 1f; Say(""); if (Mathf.Sqrt((p.CmdX - rb.X) * (p.CmdX - rb.X) + (p.CmdY - rb.Y) * (p.CmdY - rb.Y)) < 0.6f) { p.Cmd = CmdType.Wait; p.CmdWait = 12f; } }
            else if (p.Cmd == CmdType.Wait) { p.CmdWait -= dt; if (p.CmdWait <= 0f) p.Cmd = CmdType.Auto; }
            // The pre-step position is saved to Px/Py before the body moves.
            p.Px = p.X; p.Py = p.Y;
            var spec = _rideSpec.GetValueOrDefault();
            // RideProvider가 있으면 그 강체로 스텝, 아니면(또는 실패 시) 자체 휠 스텝으로 폴백.
            if (!(_rideOnPhysX && RideProvider != null && RideProvider.Step(ref rb, spec, tx, ty, throttle, dt)))
            { _rideOnPhysX = false; StepVehicle(ref rb, in spec, tx, ty, throttle, _rideFoot.X, _rideFoot.Y, dt); }
            // The stepped body is written back, and the player's X/Y and StepX/StepY follow it.
            _ridePhys = rb; p.X = rb.X; p.Y = rb.Y; p.StepX = rb.X; p.StepY = rb.Y;
            // Facing only follows the heading above 0.1 speed, so it holds still while the vehicle
            // is nearly stopped.
            if (Mathf.Sqrt(rb.Vx * rb.Vx + rb.Vy * rb.Vy) > 0.1f) p.Facing = rb.Heading;
        }

        // 중심에서 가장 가까운 깊은 수심(주위 8칸 모두 수면) 타일—해변 근접 판정.
        // 중심부터 maxR까지 링 단위로 바깥으로 탐색한다.
        Int2? NearestWaterTile(int cx, int cy, int maxR)
        {
            // A tile counts as deep only when it and all eight neighbours are Water in the cached
            // biome lookup.
            bool IsW(int x, int y) => SimDefs.CachedBiomeAt(WorldSeed, x, y) == BiomeType.Water;
            bool DeepW(int x, int y) { for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) if (!IsW(x + dx, y + dy)) return false; return true; }
            if (DeepW(cx, cy)) return new Int2(cx, cy);
            // Ring a is the square border at Chebyshev distance a; the whole square is scanned and
            // the inner tiles are skipped. The first hit in dx-then-dy order is returned, which is
            // nearest by ring but not by straight-line distance. With maxR 16, up to a 33×33 area
            // is checked before null is returned.
            for (int a = 1; a <= maxR; a++)
                for (int dx = -a; dx <= a; dx++) for (int dy = -a; dy <= a; dy++)
                    { if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != a) continue; if (DeepW(cx + dx, cy + dy)) return new Int2(cx + dx, cy + dy); }
            return null;
        }

        // 블루프린트 탑승 — 탈 수 있는 종류면 그것을 탈것으로 조종.
        public bool RideBlueprint(Blueprint bp)
        {
            // Kinds that are not rideable return false before any player state changes.
            var def = BlueprintKinds.Map[bp.Kind];
            if (!def.Rideable) return false;   // 탈 수 없는 종류
            var p = Player;
            if (def.WaterOnly)   // 물 전용이면 근처 깊은 수심 타일로 옮긴다
            {
                // A water-only kind needs a deep tile within 16 tiles. The player is moved onto
                // it, with Px/Py and StepX/StepY set too so every stored position agrees with the
                // new tile.
                var wp = NearestWaterTile(MathJs.RoundI(p.X), MathJs.RoundI(p.Y), 16);
                if (wp == null) { Notice = "바다 근처에서만 배를 띄울 수 있어요"; return false; }
                p.X = wp.Value.X; p.Y = wp.Value.Y;
                p.Px = wp.Value.X; p.Py = wp.Value.Y; p.StepX = wp.Value.X; p.StepY = wp.Value.Y;
            }
            p.RideBp = bp;
            // The previous ride body is released after the new blueprint is recorded, and commands
            // reset to Auto.
            ReleaseRidePhysics();   // 이전 탑승 물리 해제
            p.Cmd = CmdType.Auto; p.CmdWait = 0f;
            float pr = PropulsionOfBp(bp);
            // Propulsion is shown to one decimal: 6.27 → 62.7 → 63 → 6.3. A zero value leaves the
            // suffix out.
            Notice = def.Icon + " " + bp.Name + "탑승 — 클릭으로 이동 · 내리기 버튼으로 하차" + (pr > 0f ? " · 추진 +" + (MathJs.Round(pr * 10f) / 10f) : "");
            return true;
        }

        // 탈것 해제(탑승 상태 분리).
        public void UnrideBlueprint()
        {
            // Does nothing when no blueprint is being ridden.
            if (Player.RideBp != null) { Player.RideBp = null; ReleaseRidePhysics(); Notice = "하차"; }
        }

        // 플레이어 스킨의 평균 색 — 파츠는 부피 가중(마운트 제외), 보셀은 단순 평균. 같은 목록이면 캐시 사용.
        int PlayerBodyColor()
        {
            // Without a player skin, the last computed colour is returned.
            var skin = SkinRegistry.GetItemSkin("player");
            if (skin == null) return _playerColor;
            if (skin.Parts != null && skin.Parts.Count > 0)
            {
                // The cache is keyed by list reference. A new list triggers a recompute, but edits
                // inside the same list are not seen.
                if (!ReferenceEquals(skin.Parts, _playerColorRef))
                {
                    _playerColorRef = skin.Parts;
                    double r = 0d, g = 0d, bl = 0d, vol = 0d;
                    for (int i = 0; i < skin.Parts.Count; i++)
                    {
                        var part = skin.Parts[i];
                        // Mount parts are left out of the average.
                        if (part.Mat == "mount") continue;
                        double v = Parts.PartVolume(part);
                        int col = Parts.PartColor(part);
                        r += (col >> 16 & 255) * v; g += (col >> 8 & 255) * v; bl += (col & 255) * v; vol += v;
                    }
                    // Channels are averaged by volume weight and repacked as 0xRRGGBB. If every
                    // volume is zero, the old colour stays but the new list is still cached.
                    if (vol > 0d) _playerColor = MathJs.RoundI((float)(r / vol)) << 16 | MathJs.RoundI((float)(g / vol)) << 8 | MathJs.RoundI((float)(bl / vol));
                }
                return _playerColor;
            }
            // Voxel skins use an unweighted mean: 0xFF0000 with two black voxels gives 255/3 = 85
            // red, which packs to 0x550000. An empty voxel list keeps the cached colour.
            if (skin.Voxels.Count == 0) return _playerColor;
            if (!ReferenceEquals(skin.Voxels, _playerColorRef))
            {
                _playerColorRef = skin.Voxels;
                int r = 0, g = 0, bl = 0;
                for (int i = 0; i < skin.Voxels.Count; i++)
                {
                    int col = skin.Voxels[i].VoxelColor();
                    r += col >> 16 & 255; g += col >> 8 & 255; bl += col & 255;
                }
                int n = skin.Voxels.Count;
                _playerColor = MathJs.RoundI((float)r / n) << 16 | MathJs.RoundI((float)g / n) << 8 | MathJs.RoundI((float)bl / n);
            }
            return _playerColor;
        }

        // 목표 체크리스트 항목(☑/☐) — cur는 target에서 잘림.
        static GoalStatusItem GoalItem(string id, string icon, string title, float cur, float target) =>
            new GoalStatusItem { Id = id, Icon = icon, Title = title, Cur = Mathf.Min(cur, target), Target = target, Done = cur >= target };
        public List<GoalStatusItem> GoalStatus()
        {
            // Tier counts as 0 while no base exists.
            int tier = Base.Bases.Count > 0 ? Base.MaxTier : 0;
            float pop = SettlerCount, food = ShelterFood(), day = Time.DayCount, cav = DiscoveredCaves.Count;
            var fac = FactionsResolved();
            // Each GoalItem clamps Cur to its target while Done compares the unclamped value, so 5
            // found caves show 3/3 and done.
            var g = new List<GoalStatusItem>(8)
            {
                GoalItem("base", "", "쉘터를 세우고 키워라 (거점 티어 3)", tier, 3),
                GoalItem("survivors", "", "정착민을 모아라 (8명)", pop, 8),
                GoalItem("food", "", "자급자족 (식량 60 비축)", food, 60),
                GoalItem("explore", "", "세상을 탐험하라 (동굴 3곳 발견)", cav, 3),
                GoalItem("boss", "", "동굴 깊은 곳의 강한 존재를 찾아 쓰러뜨려라", BossKills, 1),
                GoalItem("survive", "", "오래 살아남아라 (25일)", day, 25),
                new GoalStatusItem { Id = "faction", Icon = "", Title = "이웃 쉘터와 관계를 맺어라 (동맹 또는 정복)", Cur = fac.Cur, Target = fac.Total, Done = fac.Done },
            };
            // Seven goals feed this count, faction included, while the capstone shows a target of
            // 6. The capstone's Done comes from EndgameReached, not from this count.
            int done = 0; for (int i = 0; i < g.Count; i++) if (g[i].Done) done++;   // 위 목표들 중 달성 수
            g.Add(new GoalStatusItem { Id = "capstone", Icon = "", Title = "번영의 쉘터 — 최종 목표", Cur = done, Target = 6, Done = EndgameReached });
            return g;
        }

        // ---- 의뢰(KILL/GATHER/CRAFT): 시간대별 난이도·보상 자동 제시 ----
        int QuestStage()
        {   // [0..2]=초/중/후반
            // Either tier or day can raise the stage: tier 1 on day 5 gives 1, and tier 3 on day 1
            // gives 2.
            int tier = Base.MaxTier, day = Time.DayCount;
            if (tier >= 3 || day >= 10) return 2;
            if (tier >= 2 || day >= 4) return 1;
            return 0;
        }
        Quest GenerateQuest(QuestNpcKind? kind = null)
        {
            int stage = QuestStage();
            // Any kind value other than 0 takes the non-kill path below.
            int k = kind.HasValue ? (int)kind.Value : (SimDefs.Random01() < 0.5f ? 0 : 1);   // 기본 KILL / GATHER 반반
            if (k == 0)
            {
                // The kill count is 3 + 2·stage plus a random part from a range of 3 + 2·stage,
                // paid at 8 + 4·stage gold per kill. Example: stage 1 with roll 0.5 gives 5 +
                // floor(2.5) = 7 kills, and 7 × 12 = 84 gold.
                int req = 3 + stage * 2 + (int)Mathf.Floor(SimDefs.Random01() * (3 + stage * 2));
                int reward = req * (8 + stage * 4);
                return new Quest { Kind = QuestGoalKind.Kill, Target = "monster", Required = req, Progress = 0, Reward = new QuestReward { Gold = reward }, Done = false };
            }
            // At stage 0, a player without an axe gets a quest to craft the starter axe, paying 20
            // gold and 4 wood, in place of a gather quest.
            if (stage == 0 && !HasTool(GatherTool.Axe))
                return new Quest { Kind = QuestGoalKind.Craft, Target = "bp_starter_axe", Required = 1, Progress = 0, Reward = new QuestReward { Gold = 20, Item = "wood", Qty = 4 }, Done = false };
            var pool = _qstGatherPools[stage];
            string res = pool[(int)Mathf.Floor(SimDefs.Random01() * pool.Length)];
            // Worked with rolls of 0.5 at stage 0: the amount is 5 + floor(3) = 8. A resource with
            // no listed value counts as 2, so the gold is 8 × 2 × 4 = 64.
            int amount = 5 + stage * 4 + (int)Mathf.Floor(SimDefs.Random01() * (6 + stage * 3));
            float val = _qstGatherValue.TryGetValue(res, out var v) ? v : 2f;
            int gross = (int)(amount * val * 4f);
            return new Quest { Kind = QuestGoalKind.Gather, Target = res, Required = amount, Progress = 0, Reward = new QuestReward { Gold = gross }, Done = false };
        }

        void RewardQuest(Quest q)
        {
            // Gold is always paid. An item is added only when both Item and Qty are set, on top of
            // any count already in the inventory.
            q.Done = true;
            // 보상 지급 — 골드 + (있으면) 아이템
            Player.Gold += q.Reward.Gold;
            if (q.Reward.Item != null && q.Reward.Qty.HasValue)
            {
                Player.Inventory.TryGetValue(q.Reward.Item, out int xx); Player.Inventory[q.Reward.Item] = xx + q.Reward.Qty.Value;
            }
            LogAction("", "의뢰 완료 —" + q.Reward.Gold.ToString() + " 골드 획득");
            // The notice only shows when the local player is active or none is set; the log entry
            // and floating text always appear.
            if (ReferenceEquals(_active, LocalPlayer) || _active == null)
            { Notice = "의뢰 완료!" + q.Reward.Gold.ToString() + " 골드 획득"; }
            SpawnFloat(Player.X, Player.Y, "+" + q.Reward.Gold.ToString(), FloatKind.Buff, 0xFFD479, "");
            // Reward, decline and abandon all end by clearing their quest and setting QuestOfferCd
            // to 90.
            ActiveQuest = null;
            QuestOfferCd = 90f;
        }
        public Quest QuestOffer() => PendingQuest;   // 현재 제안 중인 의뢰(없으면 null)
        public AcceptQuestResult AcceptQuest()
        {
            // Busy is checked first, so an active quest blocks accepting even when an offer
            // exists.
            if (ActiveQuest != null) return AcceptQuestResult.Busy;   // 하나씩만
            if (PendingQuest == null) return AcceptQuestResult.None;
            // The offered quest object itself becomes the active quest.
            ActiveQuest = PendingQuest; PendingQuest = null;
            if (ReferenceEquals(_active, LocalPlayer) || _active == null) Notice = "의뢰를 수락했습니다!";
            return AcceptQuestResult.Ok;
        }

        public void DeclineQuest()
        {   // 제안 거절 → 다음 제안은 충분히 후
            // Declining with no offer leaves the cooldown untouched.
            if (PendingQuest == null) return;
            PendingQuest = null; QuestOfferCd = 90f;
        }
        public void AbandonQuest()
        {
            // Abandoning with no active quest leaves the cooldown untouched.
            if (ActiveQuest == null) return;
            ActiveQuest = null; QuestOfferCd = 90f;
            if (ReferenceEquals(_active, LocalPlayer) || _active == null) Notice = "의뢰를 포기했습니다";
        }

        // 처치 의뢰 진행(처치 시점에서 호출).
        void UpdateKillQuest()
        {
            var q = ActiveQuest;
            // Every reported kill counts, because Target is not compared here. Progress never
            // passes Required.
            if (q == null || q.Kind != QuestGoalKind.Kill || q.Done) return;
            q.Progress = Math.Min(q.Required, q.Progress + 1);
        }

        // 제작 의뢰 진행(제작 시점에서 호출).
        public void UpdateCraftQuest(string itemKey, int qty)
        {
            var q = ActiveQuest;
            // Only an exact item key match advances the quest. The whole qty is added at once, so
            // crafting 3 toward a requirement of 1 still stops at 1.
            if (q == null || q.Kind != QuestGoalKind.Craft || q.Done || q.Target != itemKey) return;
            q.Progress = Math.Min(q.Required, q.Progress + qty);
        }

        // 좌표 키 "x,y".
        static string RivKey(int x, int y) => x + "," + y;

        // 동맹 쉘터 원군 — 적대 쉘터 습격대가 있고 원군이 없으면 2명 파병, 위협이 사라지면 철수.
        void UpdateAllyDefense(float dt)
        {
            RivalShelter ally = null;
            // Only the first Friendly shelter in the list acts as the sender.
            for (int i = 0; i < RivalShelters.Count; i++) if (RivalShelters[i].Disposition == RivalDisposition.Friendly) { ally = RivalShelters[i]; break; }
            bool threat = false;
            // Raid monsters carry pack id 8000 + shelter id, set in SpawnRivalRaid, and any such
            // monster still present counts as a threat.
            for (int i = 0; i < Monsters.Count; i++) { int pk = Monsters[i].PackId; if (pk >= 8000 && pk < 8999) { threat = true; break; } }
            bool hasAlly = false;
            for (int i = 0; i < Workers.Count; i++) if (Workers[i].Ally) { hasAlly = true; break; }
            // Reinforcements are sent only when none are present and a main base exists, so a long
            // raid gets one pair rather than one per tick. Once no raid monster remains, every
            // ally worker is removed, walking the list backwards so RemoveAt skips nothing.
            if (ally != null && threat && !hasAlly && Base.Bases.Count > 0)
            {
                Vec2 c = WorkerHome();
                // 전투 특화 원군(HP 55)
                for (int i = 0; i < 2; i++)
                {
                    var w = MakeWorker(WorkerSpec.Logging, false, 0, 0f, Aptitude.Combat);
                    w.Ally = true; w.Trait = Trait.Aggro; w.LifeFocus = Focus.WideHunt; w.Hp = w.MaxHp = 55f;
                    // The pair stands at home x ± 1, with y 3 less than home.
                    w.X = w.Px = c.X + (i - 0.5f) * 2f; w.Y = w.Py = c.Y - 3f; Workers.Add(w);
                }
                Notice = "동맹 " + ally.Name + "가 원군을 보냈습니다!"; LogAction("", ally.Name + " 원군 파병"); return;
            }
            // 철수—위협이 사라지면 원군 제거
            if (hasAlly && !threat)
                for (int i = Workers.Count - 1; i >= 0; i--) if (Workers[i].Ally) Workers.RemoveAt(i);
        }

        // 주기적 동맹 제안 — 신뢰 높은 중립 쉘터가 제안, 한 번에 최대 1건.
        void UpdateRivalAlliance(float dt)
        {
            // An open offer counts down and lapses at 0 with no trust change, unlike
            // DeclineRivalAlliance, which costs 4 trust. While an offer is open, no new one is
            // rolled.
            if (PendingRivalAlliance != null)
            {
                PendingRivalAlliance.T -= dt;
                if (PendingRivalAlliance.T <= 0f) PendingRivalAlliance = null;   // 묵살(화 없음)
                return;
            }
            if (PendingRivalWar != null) return;          // 전쟁 최후통첩이 먼저
            if (Time.DayCount < 5f) return;               // 5일째부터
            _rivalAllyCd -= dt; if (_rivalAllyCd > 0f) return;
            _rivalAllyCd = 30f + SimDefs.Random01() * 25f;   // 30–55초
            // _rivCands is a scratch list shared with UpdateRivalAggression, so it is cleared
            // before each fill.
            var cands = _rivCands;
            cands.Clear();
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                var r = RivalShelters[i];
                if (r.Discovered && r.Disposition == RivalDisposition.Neutral && r.Trust >= 78f) cands.Add(r);   // 신뢰 ≥78 중립
            }
            // Even with candidates, there is a 50% chance that no offer is made this round.
            if (cands.Count == 0 || SimDefs.Random01() < 0.5f) return;
            var pick = cands[(int)(SimDefs.Random01() * cands.Count)];
            PendingRivalAlliance = new PendingRivalAlliance { ShelterId = pick.Id, Name = pick.Name, T = 20f, Dur = 20f };
            Notice = pick.Name + "가 동맹을 제안합니다!";
        }

        public void AcceptRivalAlliance()
        {
            var pa = PendingRivalAlliance; if (pa == null) return;
            // The offer is cleared before the shelter is checked, so a shelter that no longer
            // exists simply drops it.
            var sh = FindRival(pa.ShelterId); PendingRivalAlliance = null;
            // Trust is raised to at least 80 and never lowered here.
            if (sh != null) { sh.Disposition = RivalDisposition.Friendly; sh.Trust = Mathf.Max(sh.Trust, 80f); Notice = sh.Name + "와 동맹을 맺었습니다!"; LogAction("", sh.Name + "와 동맹"); }
        }

        public void DeclineRivalAlliance()
        {
            var pa = PendingRivalAlliance; if (pa == null) return;
            var sh = FindRival(pa.ShelterId); PendingRivalAlliance = null;
            if (sh != null) { BumpTrust(sh, -4f); Notice = sh.Name + "의 동맹 제안을 사양했습니다"; }
        }

        // 조공(골드를 쉘터에 바침) — 신뢰 ↑. 적대에는 불가.
        public bool SendTributeToRival(int id, float amount)
        {
            // The amount is rounded and floored at 1 gold, and trust rises by gold / 12, so 60G
            // adds 5. A hostile shelter or too little gold returns false with no gold spent.
            var sh = FindRival(id); if (sh == null) return false;
            if (sh.Disposition == RivalDisposition.Hostile) { Notice = "전쟁 중엔 조공할 수 없습니다"; return false; }
            int gold = (int)Math.Max(1d, MathJs.Round((double)amount));
            if (Player.Gold < gold) { Notice = "골드가 부족합니다 (" + gold.ToString() + "G 필요)"; return false; }
            Player.Gold -= gold;
            BumpTrust(sh, gold / 12f);
            Notice = sh.Name + "에 조공 " + gold.ToString() + "G (신뢰 ↑)";
            return true;
        }

        // 동맹 요청 — 신뢰 70 이상이면 동맹, 미달은 안내만.
        public bool RequestAllianceWithRival(int id)
        {
            var sh = FindRival(id); if (sh == null) return false;
            if (sh.Disposition == RivalDisposition.Hostile) { Notice = "전쟁 중입니다 — 먼저 화친하세요"; return false; }
            // An existing alliance returns true without changing trust.
            if (sh.Disposition == RivalDisposition.Friendly) { Notice = "이미 동맹 관계입니다"; return true; }
            // The 70 threshold for asking is lower than the 78 a shelter needs before it offers an
            // alliance itself.
            if (sh.Trust < 70f) { Notice = "신뢰가 부족합니다 (70 이상 필요, 현재 " + MathJs.Round((double)sh.Trust).ToString() + ")"; return false; }
            sh.Disposition = RivalDisposition.Friendly; sh.Trust = Mathf.Max(sh.Trust, 80f);
            Notice = sh.Name + "와 동맹을 맺었습니다!"; LogAction("", sh.Name + "와 동맹");
            return true;
        }

        void UpdateRivalRaid(float dt)
        {   // 적대 쉘터 → 일정 간격으로 습격대(몬스터)를 보낸다.
            // Without a base, no raids happen and the timers stay where they are.
            if (Base.Bases.Count == 0) return;
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                var r = RivalShelters[i];
                // A RaidCd of 0 means no raid is scheduled. Non-hostile shelters are reset to 0,
                // and the first hostile tick seeds a delay of 55–90 seconds.
                if (r.Disposition != RivalDisposition.Hostile) { r.RaidCd = 0f; continue; }
                r.RaidCd = (r.RaidCd != 0f ? r.RaidCd : 55f + SimDefs.Random01() * 35f) - dt;   // 첫 습격은 ~1–1.5분 후(전쟁 체감)
                if (r.RaidCd > 0f) continue;
                // After a raid, the next one comes 100–170 seconds later.
                r.RaidCd = 100f + SimDefs.Random01() * 70f;
                SpawnRivalRaid(r);
            }
        }

        void SpawnRivalRaid(RivalShelter s)
        {
            var m = Base.MainBase; if (m == null) return;
            int sx = MathJs.RoundI(m.X), sy = MathJs.RoundI(m.Y);
            // Monster tier is clamped to 1..3, but the party size 2 + Tier uses the raw tier.
            var tier = (MonsterTier)Math.Max(1, Math.Min(3, s.Tier));
            int n = 2 + s.Tier;
            // Example: a tier 2 shelter on day 10 gives 1 + 0.9 + 0.4 = 2.3.
            float mult = Mathf.Min(3.2f, 1f + s.Tier * 0.45f + Time.DayCount * 0.04f);   // 쉘터 티어·경과 일수에 비례, 상한 3.2
            // This pack id is the one UpdateAllyDefense looks for.
            int rid = 8000 + s.Id;
            for (int i = 0; i < n; i++)
            {
                // Raiders are spaced evenly around the main base with up to 0.4 rad of jitter,
                // 15–19 tiles out, and their kinds cycle through RIVAL_RAID_KINDS.
                float ang = (float)i / n * Mathf.PI * 2f + SimDefs.Random01() * 0.4f;
                float dist = 15f + SimDefs.Random01() * 4f;
                int x = MathJs.RoundI(sx + Mathf.Cos(ang) * dist), y = MathJs.RoundI(sy + Mathf.Sin(ang) * dist);
                var k = RIVAL_RAID_KINDS[i % RIVAL_RAID_KINDS.Length];
                var mo = Entities.MakeMonster(x, y, tier, "raid", k, rid);
                ScaleMonster(mo, mult);
                mo.Aggro = true;   // 습격대는 시야와 무관하게 쉘터를 노린다
                mo.Hx = sx; mo.Hy = sy;
                Monsters.Add(mo);
            }
            // RaidActive and the warning are set once per party.
            RaidActive = true;
            WarnNotice = s.Name + "의 습격대가 몰려옵니다! (" + n.ToString() + "명)";
            LogAction("", s.Name + " 습격 (" + n.ToString() + "명)");
        }
        void UpdateRivalAggression(float dt)
        {
            if (PendingRivalWar != null)
            {   // 최후통첩 시한 경과 시 전쟁
                PendingRivalWar.T -= dt;
                // An ultimatum that times out starts the war through AcceptRivalWar.
                if (PendingRivalWar.T <= 0f) AcceptRivalWar();   // 자동 전쟁 시작
                return;
            }
            if (Time.DayCount < 5f) return;                      // 초반 평화
            _rivalWarCd -= dt;
            if (_rivalWarCd > 0f) return;
            // After day 5, a new ultimatum is rolled every 25–45 seconds.
            _rivalWarCd = 25f + SimDefs.Random01() * 20f;
            var cands = _rivCands;
            cands.Clear();
            for (int i = 0; i < RivalShelters.Count; i++)
            { var r = RivalShelters[i]; if (r.Discovered && r.Disposition != RivalDisposition.Hostile && r.Trust < 22f) cands.Add(r); }
            float rep = DiplomacyReputation();   // 외교 평판
            float hostChance = Mathf.Min(0.45f, rep * 0.05f);   // 평판에 비례해 최후통첩 억제(최대 45%)
            // An ultimatum needs the roll to reach 0.5 + hostChance, so its chance falls from 50%
            // to 5% as reputation reaches 9.
            if (cands.Count == 0 || SimDefs.Random01() < 0.5f + hostChance) return;
            var pick = cands[(int)(SimDefs.Random01() * cands.Count)];
            // The demand grows with tier and with how far trust is below 22: tier 2 at trust 10
            // gives 80 + 140 + 144 = 364 gold.
            int demand = 80 + pick.Tier * 70 + (int)MathJs.Round((22d - pick.Trust) * 12d);
            PendingRivalWar = new PendingRivalWar { ShelterId = pick.Id, Name = pick.Name, Demand = demand, T = 22f, Dur = 22f };
            WarnNotice = pick.Name + "가 싸움을 걸어옵니다!";
            LogAction("", pick.Name + "의 최후통첩");
        }

        public bool PlacateRival()
        {
            var pw = PendingRivalWar; if (pw == null) return false;
            // If the shelter no longer exists, the ultimatum is cleared and false is returned.
            var sh = FindRival(pw.ShelterId); if (sh == null) { PendingRivalWar = null; return false; }
            // Too little gold leaves the ultimatum pending, so its timer keeps running toward war.
            if (Player.Gold < pw.Demand) { Notice = "골드가 부족해 회유 실패 (" + pw.Demand.ToString() + "G 필요)"; return false; }
            // Paying restores neutrality and lifts trust to at least 45.
            Player.Gold -= pw.Demand;
            // 공물이 통해 — 중립으로 되돌리고 신뢰도 회복
            sh.Trust = Mathf.Max(sh.Trust, 45f); sh.Disposition = RivalDisposition.Neutral;
            PendingRivalWar = null;
            Notice = sh.Name + "를 회유했습니다 (-" + pw.Demand.ToString() + "G)";
            LogAction("", sh.Name + " 회유(공물 " + pw.Demand.ToString() + "G)");
            return true;
        }

        public void AcceptRivalWar()
        {
            var pw = PendingRivalWar; if (pw == null) return;
            var sh = FindRival(pw.ShelterId); PendingRivalWar = null;
            // Going to war caps trust at 10. This runs when called directly or when an ultimatum
            // expires.
            if (sh != null) { sh.Disposition = RivalDisposition.Hostile; sh.Trust = Mathf.Min(sh.Trust, 10f); WarnNotice = sh.Name + "와 전쟁이 시작됐습니다!"; LogAction("", sh.Name + "와 전쟁"); }
        }

        void UpdateRivalHostility(float dt)
        {
            var p = Player;
            // Nothing happens while the player is dead.
            if (p.Dead) return;
            for (int i = 0; i < RivalShelters.Count; i++)
            {
                var r = RivalShelters[i];
                if (r.Disposition != RivalDisposition.Hostile) continue;
                // Squared distance is compared with 34², so only hostile shelters within 34 tiles
                // of the player attack, with the leader and each member striking separately.
                if ((p.X - r.X) * (p.X - r.X) + (p.Y - r.Y) * (p.Y - r.Y) > 34f * 34f) continue;
                HostileStrike(r, r.Leader, p, dt);
                for (int j = 0; j < r.Members.Count; j++) HostileStrike(r, r.Members[j], p, dt);
            }
        }
    }
}
