using System;
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 타기탈것을 PhysX 강체로 조종한다(7-1f).
    /// 상태 소유권이 파일로 갈린다 — 프레임 시작에 <see cref="PreStep"/>,
    /// 시뮬 Step 안에서 <see cref="Step"/>(6.08), 드로 직전에 <see cref="TryGetPose"/>.
    /// 런타임이 끝나도 GameObject·콜라이더를 보존하려고 명명 컨테이너(<see cref="RidePhysics"/>)에 단다.
    /// </summary>
    public sealed class RidePhysics : IRidePhysicsProvider
    {
        // 콜라이더 상한 — 가까운 블록이 MERGE_CP 한도에서 머지돼 보이는 개수이므로 이 안에서 끝난다.
        private static readonly int COL_CAP = Mathf.Max(32, 24);
        /// <summary>
        /// Upper clamp on the rigidbody mass; Prepare clamps the blueprint mass into the range
        /// MIN_MASS..MAX_MASS, so a 9000 kg build is driven as 4000 kg.
        /// </summary>
        private const float MAX_MASS = 4000f;
        private const float MIN_MASS = 50f;   // 빈 탈것도 덜렁이지 않게

        private readonly Transform _root;
        private GameObject _go;
        private Transform _tr;
        private Rigidbody _rb;
        private Blueprint _bp;

        public bool Active { get; private set; }
        public int ColliderCount { get; private set; }

        private readonly List<ColSlot> _slots = new List<ColSlot>(8);
        private readonly List<PartCollider> _cols = new List<PartCollider>(COL_CAP);
        private readonly List<MergedBox> _boxes = new List<MergedBox>(32);
        private string _bpId = "";

        /// <summary>강체가 현재 올라탄 발 치수 — <see cref="Prepare"/>에서 1회.</summary>
        private bool   _waterOnly;          // Water 종류 — 강체 Y 바닥을 수면으로 묶는다
        /// <summary>
        /// Foot half-extents in tiles. Prepare never lets them drop below 0.35, so FootBlocked
        /// always samples at least 0.35 tiles out from the centre.
        /// </summary>
        private float  _fhx = 0.35f;        // 발 치수(타일) — RideTest 기본성=0.35.
        private float  _fhy = 0.35f;
        /// <summary>
        /// Last position that passed the foot check. PreStep rolls a blocked axis back to this
        /// value, so it has to be set whenever the body is placed.
        /// </summary>
        private Vector3 _lastGood;

        public RidePhysics(Transform parent)
        {
            var go = new GameObject(nameof(RidePhysics));
            go.transform.SetParent(parent, false);   // 씬을 건너가도 유지 — PoC 런타임 소유권 요건
            _root = go.transform;
        }

        // ─── 6.08 IRidePhysicsProvider ───

        /// <summary>탈것 전용 레이어에 강체를 올리고 시작 자세로 둔다.</summary>
        public bool Prepare(Blueprint bp, float x, float y, float heading, Vec2 foot, VehicleSpec spec)
        {
            if (bp == null) { Release(); return false; }
            var gr = GameRoot.I;
            if (gr == null || !gr.Ready) { Release(); return false; }

            _fhx = Mathf.Max(0.35f, foot.X);
            _fhy = Mathf.Max(0.35f, foot.Y);
            _waterOnly = BlueprintKinds.Map[bp.Kind].WaterOnly;

            EnsureGo();
            // Colliders are rebuilt only when the blueprint id or instance changes. Re-entering
            // the same vehicle keeps the existing slots and skips the voxel merge.
            if (_bpId != bp.Id || _bp != bp)
            {
                _bpId = bp.Id;
                _bp = bp;
                ColliderCount = BuildColliders(bp);
            }
            // Mass is reapplied on every Prepare even when the colliders are reused.
            _rb.mass = Mathf.Clamp(MassOf(bp), MIN_MASS, MAX_MASS);
            _rb.linearDamping = spec.LinDrag;
            // Angular damping is zero because Step integrates Omega and AngDrag itself and then
            // writes the rotation directly.
            _rb.angularDamping = 0f;     // 회전은 ang_drag 로 직접 적분한다

            // Clears velocity left over from the last ride, because Release only deactivates the
            // object.
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;

            var pos = RenderConst.TileToWorld(x, y, 0f);
            // Spawn height comes from SurfaceY, which for water-only kinds is the higher of
            // terrain and sea level.
            pos.y = SurfaceY(gr.WorldSeed, pos.x, pos.z);
            var rot = RenderConst.FacingToRot(heading);
            _tr.SetPositionAndRotation(pos, rot);
            _rb.position = pos;
            _rb.rotation = rot;
            // Seeds the rollback point, so a blocked first PreStep returns to the spawn position
            // and not a stale one.
            _lastGood = pos;

            _go.SetActive(true);
            Active = true;
            return true;
        }

        /// <summary>
        /// 시뮬 Step 도중(6.02) 호출된다 — 적분은 FixedStep 안에서만 일어나므로 드로 시점에 한 번이면
        /// 프레임당 스텝 수만큼 덮여 시뮬 XY 와 갈리고(7-1f 8.06), 드로는 FixedUpdate 보다 먼저 그려져
        /// 한 프레임 젤리도 된다(7-1f 9.09). 한 스텝을 여기서 끝낸다.
        /// </summary>
        public bool Step(ref PhysBody b, VehicleSpec spec, float tx, float ty, float throttle, float dt)
        {
            if (!Active || _rb == null) return false;

            // 조향 — vehicles.js 기본 유도(가까우면 두 배 감속)를 그대로 가져온다.
            float dx = tx - b.X, dy = ty - b.Y;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // Under 0.05 tiles from the target, the steering target is skipped; Omega still decays
            // through AngDrag below.
            if (dist > 0.05f)
            {
                float desired = Mathf.Atan2(dy, dx);
                // Wraps the heading error into (-π, π], so the vehicle turns the short way round.
                float diff = Mathf.Atan2(Mathf.Sin(desired - b.Heading), Mathf.Cos(desired - b.Heading));
                // Turn-rate target scales with the error up to 0.5 rad, then saturates. For
                // example, an error of 0.25 rad gives half of TurnRate.
                float omegaTgt = MathJs.Sign(diff) * spec.TurnRate * Mathf.Min(1f, Mathf.Abs(diff) * 2f);
                // Eases Omega toward the target. At dt=1/60 it closes 8/60 ≈ 13% of the gap; for
                // dt ≥ 0.125 it snaps fully.
                b.Omega += (omegaTgt - b.Omega) * Mathf.Min(1f, dt * 8f);
            }
            b.Omega *= Mathf.Max(0f, 1f - spec.AngDrag * dt);
            b.Heading += b.Omega * dt;

            // 가속 — RB.velocity 는 PhysX 속도라 b.Vx/Vy 는 항상 0 이었다(7-1f 5.20).
            // 예전에는 명시 속도로 매번 덮어써 velocity.y 까지 죽었다(지면에 파묻힌 원인) —
            // 수평 XZ 만 적분하고 Y 는 PhysX 에 맡긴다.
            var v = _rb.linearVelocity;
            float vx = v.x, vz = v.z;
            // Throttle ramps down linearly inside 0.4 tiles of the target. At dist 0.2 only half
            // the thrust is used.
            float tF = throttle * (dist > 0.4f ? 1f : dist / 0.4f);
            vx += Mathf.Cos(b.Heading) * spec.Accel * tF * dt;
            vz += Mathf.Sin(b.Heading) * spec.Accel * tF * dt;
            // Drag factor is floored at 0, so a large dt or LinDrag stops the vehicle rather than
            // reversing it.
            float d = Mathf.Max(0f, 1f - spec.LinDrag * dt);
            vx *= d; vz *= d;
            float sp = Mathf.Sqrt(vx * vx + vz * vz);
            // Caps only the horizontal speed, keeping the direction. For example, sp=12 with
            // MaxSpeed 8 scales both components by 2/3.
            if (sp > spec.MaxSpeed && sp > 0f)
            {
                float k = spec.MaxSpeed / sp;
                vx *= k; vz *= k;
            }
            // Vertical velocity is written as 0; height is owned by PreStep and by the frozen Y
            // axis.
            _rb.linearVelocity = new Vector3(vx, 0f, vz);

            // ang_drag 로 먼저 적분한 Omega 는 여기서 즉시 적용해 TryGetPose 가 이번 프레임 자세를 낸다.
            _rb.rotation = RenderConst.FacingToRot(b.Heading);

            var p = _rb.position;
            var q = RenderConst.WorldToTile(in p);
            // Sim position is read back from the physics body, so collisions move the sim vehicle.
            b.X = q.x; b.Y = q.y;
            b.Vx = vx; b.Vy = vz;   // drive 가 객체를 집으려 들어 올릴 때 쓰는 몫(6.19)
            return true;
        }

        /// <summary>
        /// 시뮬 전진(6.02) **전** — 지형 Y 유지 + 비탈 밀림 상쇄. Step 은 이 Y 를 덮어쓴 채
        /// 적분하므로, 예전처럼 그 뒤에 바닥으로 끌어내리면 접촉 법선이 변환 전에 쓴 값이 돼
        /// 비탈에서 경고 13만 건(7-1f 5.20)이었다.
        /// </summary>
        public void PreStep(int seed, float dt)
        {
            if (!Active || _rb == null) return;

            var p = _rb.position;
            var v = _rb.linearVelocity;
            float px = p.x, pz = p.z;
            // Checks the X move on its own against the previous Z first, so a block on one axis
            // still lets the body slide along the other.
            if (FootBlocked(px, _lastGood.z)) { px = _lastGood.x; v.x *= -0.2f; }
            // Uses the possibly reverted px, so the Z check sees the X result. A blocked axis
            // returns to _lastGood and bounces back at 20% speed.
            if (FootBlocked(px, pz))          { pz = _lastGood.z; v.z *= -0.2f; }
            float gy = SurfaceY(seed, px, pz);
            var fixedPos = new Vector3(px, gy, pz);
            // Writing the position directly here, before the sim step, lets contacts in this
            // FixedStep use the ground-snapped height.
            _rb.position = fixedPos;
            _rb.linearVelocity = new Vector3(v.x, 0f, v.z);
            // Every position that passes the checks becomes the new rollback point.
            _lastGood = fixedPos;
        }

        public bool TryGetPose(out Vector3 pos, out Quaternion rot)
        {
            // Inactive body reports no pose, and identity rotation, so callers keep their own.
            if (!Active || _rb == null) { pos = default; rot = Quaternion.identity; return false; }
            pos = _rb.position;
            rot = _rb.rotation;
            return true;
        }

        // ─── 수명 ───

        public void Release()
        {
            Active = false;
            if (_go != null)
            {
                // _rb exists whenever _go does, because both are created together in EnsureGo.
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _go.SetActive(false);    // 재진입이라 파괴는 비용만 크다 — 콜라이더는 보존
            }
        }

        // ─── 강체 · 콜라이더 구성 ───

        private void EnsureGo()
        {
            if (_go != null) return;
            _go = new GameObject("RideBody");
            _go.layer = PhysLayers.Ride;
            _go.transform.SetParent(_root, false);
            _tr = _go.transform;
            _rb = _go.AddComponent<Rigidbody>();
            // No gravity and a frozen Y position; PreStep sets the height every step instead.
            _rb.useGravity = false;               // 높이는 PreStep 이 지면에 묶는다
            _rb.constraints = RigidbodyConstraints.FreezePositionY
                            | RigidbodyConstraints.FreezeRotationX
                            | RigidbodyConstraints.FreezeRotationY
                            | RigidbodyConstraints.FreezeRotationZ;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.interpolation = RigidbodyInterpolation.None;
            // A zero threshold keeps the body awake at rest.
            _rb.sleepThreshold = 0f;              // 재우면 SimClock.FixedUpdate 가 스텝을 건너뛴다
            _go.SetActive(false);
        }

        /// <summary>정점 가시화 모델(ActorViews.AddRideVoxels)과 같은 역산 공식 —
        /// 시각·충돌이 한 origin 에서 나온다(7-1f 6.11). 파츠형은 파츠, 복셀형은 머지된 ≤32 상자,
        /// 어느 것도 아니면 발 치수 폴백 1개.</summary>
        private int BuildColliders(Blueprint bp)
        {
            int n;
            if (bp.IsPartsBlueprint()) n = PartsColliders.Build(bp.Parts, _cols);
            else
            {
                n = VoxelColliders.Build(bp, _boxes);
                _cols.Clear();
                for (int i = 0; i < n; i++)
                    _cols.Add(PartsColliders.Box(_boxes[i].Center, _boxes[i].HalfExtents * 2f, Quaternion.identity));
            }

            // Also reached when a parts blueprint yields no colliders. The fallback box is sized
            // from the foot and is 0.7 tall, with its base at y=0.
            if (n == 0)  // 모델이 없는 등록 시
            {
                _cols.Clear();
                _cols.Add(PartsColliders.Box(new Vector3(0f, 0.35f, 0f), new Vector3(_fhx * 2f, 0.7f, _fhy * 2f), Quaternion.identity));
                n = 1;
            }

            ApplyColliders(_cols);
            bool parts = bp.IsPartsBlueprint();
            // Source count is used only in the log line below.
            int src = parts ? bp.Parts.Count : (bp.Voxels != null ? bp.Voxels.Count : 0);
            Debug.Log($"[RidePhysics] '{bp.Id}' {(parts ? "파츠" : "복셀")} {src}개 → 콜라이더 {n}개 · 질량 {Mathf.Clamp(MassOf(bp), MIN_MASS, MAX_MASS):F0}kg");
            return n;
        }

        /// <summary>슬롯마다 자식 오브젝트 하나 — 로컬 위치·회전을 그 Transform 에 싣는다(7-1f 6.11).</summary>
        private void ApplyColliders(List<PartCollider> cols)
        {
            while (_slots.Count < cols.Count) _slots.Add(NewSlot(_slots.Count));

            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // Slots are never removed; extra ones from a larger earlier vehicle are just
                // disabled.
                if (i >= cols.Count)   // 남는 슬롯은 비운다 — 이전 탈것 형상이 남지 않게
                {
                    if (s.Box != null) s.Box.enabled = false;
                    if (s.Cap != null) s.Cap.enabled = false;
                    continue;
                }
                var c = cols[i];
                s.Tr.SetLocalPositionAndRotation(c.Center, c.Rot);
                // One slot holds either a capsule or a box component; only one of them is enabled.
                if (c.Shape == PartColliderShape.Capsule)     // 날개 — 깃 축이 벽을 훑게(PartColliders 주석)
                {
                    if (s.Cap == null) s.Cap = s.Tr.gameObject.AddComponent<CapsuleCollider>();
                    s.Cap.center = Vector3.zero;
                    // Capsule axis index: 0=X, 1=Y, 2=Z.
                    s.Cap.direction = c.Axis;   // 0=X 1=Y 2=Z
                    s.Cap.radius = c.Radius;
                    s.Cap.height = c.Height;
                    s.Cap.enabled = true;
                    if (s.Box != null) s.Box.enabled = false;
                    continue;
                }
                if (s.Box == null) s.Box = s.Tr.gameObject.AddComponent<BoxCollider>();
                s.Box.center = Vector3.zero;
                s.Box.size = c.Size;
                s.Box.enabled = true;
                if (s.Cap != null) s.Cap.enabled = false;
            }
            // 강체에 달린 콜라이더는 같은 FixedStep 의 적분에 반영돼야 한다
            Physics.SyncTransforms();
        }

        private ColSlot NewSlot(int i)
        {
            var go = new GameObject("RideCol" + i);
            go.layer = PhysLayers.Ride;
            // Colliders are children of the body, so they move with the rigidbody as a compound.
            go.transform.SetParent(_tr, false);
            return new ColSlot { Tr = go.transform };
        }

        private sealed class ColSlot { public Transform Tr; public BoxCollider Box; public CapsuleCollider Cap; }

        private static float MassOf(Blueprint bp) => (float)BlueprintStats.MassKg(bp);

        /// <summary>착지 목표 Y — 육상=지형, water_only 종류=max(지형, 해수면).</summary>
        public static float SurfaceY(int seed, float wx, float wz, bool waterOnly)
        {
            float gy = PhysGround.GroundY(seed, wx, wz);
            if (!waterOnly) return gy;
            // Sea level is terrain height 3 converted to world Y.
            float sea = RenderConst.HeightToY(3f);
            return Mathf.Max(gy, sea);
        }
        private float SurfaceY(int seed, float wx, float wz) => SurfaceY(seed, wx, wz, _waterOnly);

        // 2.06 핵심 방어 — 막힌 타일 위로 발 치수 네 모서리나 중심이 올라서면 그 축의 이동을 되돌린다
        // (PoC SimRide.FootBlocked 와 같은 검사).
        private bool FootBlocked(float wx, float wz)
        {
            // With no MoveBlocked callback set, nothing is treated as blocked.
            var blk = SimDefs.MoveBlocked;
            if (blk == null) return false;
            var t = RenderConst.WorldToTile(new Vector3(wx, 0f, wz));
            float hx = _fhx, hy = _fhy;
            // Tests the four foot corners and the centre, rounding each to a tile. For example, at
            // tile 5.5 with a 0.35 foot, the corners round to 5 and 6.
            return blk(MathJs.RoundI(t.x - hx), MathJs.RoundI(t.y - hy))
                || blk(MathJs.RoundI(t.x + hx), MathJs.RoundI(t.y - hy))
                || blk(MathJs.RoundI(t.x - hx), MathJs.RoundI(t.y + hy))
                || blk(MathJs.RoundI(t.x + hx), MathJs.RoundI(t.y + hy))
                || blk(MathJs.RoundI(t.x),      MathJs.RoundI(t.y));
        }
    }
}
