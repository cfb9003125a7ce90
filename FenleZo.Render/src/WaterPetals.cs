/*
 * Simulates and draws four kinds of decorative water plants around the camera: weed discs, lotus
 * flowers, drifting leaves and standing reeds. Each kind is a Kind holding a fixed pool of Plant
 * states, its mesh, and instance matrices and tints for one instanced draw. The first Update
 * scatters every pool around the camera. Later Updates drift the floating kinds with the wind,
 * respawning upwind any plant that leaves the disk, and re-seat reeds on shallow shore tiles. Draw
 * then renders only the slots each update filled. All random values come from one fixed-seed
 * Mulberry32 stream, so placement depends on call order; the world seed is used only for water
 * queries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;
using FenleZo.World;

namespace FenleZo.Render
{
    /// <summary>
    /// 수면·물가 장식 식물 레이어 — render-only, MPB tint 로 팔레트/명도 변형.
    /// 두꺼비밥·연꽃·낙엽은 카메라 주변 반경 28 원 안에서 바람을 따라 떠다니며,
    /// 원 밖으로 나가면 바람이 불어오는 쪽에 다시 배치된다.
    /// 갈대: 가장자리 물 + 수심 ≤ 0.15m + 주변 7x7 물 타일 ≥ 5 인 곳에만 서서 바람에 기운다.
    /// 난수는 FenleZo.Core.Mulberry32, 바람은 호출부(게임 루프)가 넘겨준다.
    /// </summary>
    public sealed class WaterPetals
    {
        public const string SHADER_NAME = "FenleZo/WaterPlant";
        const float REED_MAX_DEPTH = 0.15f;   // 갈대 성장 수심 상한 m
        /// <summary>
        /// Pool sizes: each fixes its kind's array lengths, and so the most instances that kind can
        /// draw.
        /// </summary>
        const int N_WEED = 150, N_LOTUS = 12, N_LEAF = 220, N_REED = 140;
        const float DISK_R = 28f;
        const int REED_MIN_AREA = 5;
        static readonly int ID_PlantTint = Shader.PropertyToID("_PlantTint");

        readonly int _seed;
        Material _mat;
        Kind _weed, _lotus, _leaf, _reed;
        /// <summary>
        /// One stream is shared by all kinds and by respawns, so each draw of a value shifts all
        /// later placements.
        /// </summary>
        Mulberry32 _rng;
        /// <summary>
        /// Set after the first Update has placed every pool.
        /// </summary>
        bool _initd;

        public WaterPetals(int worldSeed)
        {
            _seed = worldSeed;
            _rng = Rng.Mulberry(20260704u);
            var sh = Shader.Find(SHADER_NAME);
            // Without the shader, _mat and all four kinds stay null; Update returns at once and
            // DisposeKind skips the nulls.
            if (sh == null)
            {
                Debug.LogError("[WaterPetals] 셰이더를 찾을 수 없다: FenleZo/WaterPlant — BuildFixups.CUSTOM_SHADERS 에 등록됐는지 확인할 것");
                return;
            }
            _mat = new Material(sh) { name = "RF_WaterPlant", hideFlags = HideFlags.HideAndDontSave, enableInstancing = true };
            // Six segments at radius 1 give a hexagon shaded from centre to rim.
            _weed = MakeKind(N_WEED, FanPlaneMesh("RF_Weed", 6, 0f, Mathf.PI * 2f, null, 0x7AB648, 0x5F9A38));    // 두꺼비밥 — 녹색 원판
            // |cos 4θ| peaks 8 times per turn, so the radius swings between 0.5 and 1 across 8
            // lobes, 6 of the 48 segments per lobe.
            _lotus = MakeKind(N_LOTUS, FanPlaneMesh("RF_Lotus", 48, 0f, Mathf.PI * 2f,
                      th => 0.5f + 0.5f * Mathf.Pow(Mathf.Abs(Mathf.Cos(th * 8f / 2f)), 0.6f),   // 8갈래 꽃잎 윤곽
                      0xFFF0C0, 0xFF9EC6));
            _leaf = MakeKind(N_LEAF, LeafMesh());
            _reed = MakeKind(N_REED, ReedMesh());
        }

        /// <summary>
        /// Must run after _mat exists, since the RenderParams here captures it.
        /// </summary>
        Kind MakeKind(int n, Mesh mesh)
        {
            var k = new Kind
            {
                P = new Plant[n],
                Mats = new Matrix4x4[n],
                Tints = new Vector4[n],
                Mesh = mesh,
                Mpb = new MaterialPropertyBlock(),
            };
            for (int i = 0; i < n; i++)
            {
                k.P[i].Hex = -1; k.P[i].Size = 1f; k.P[i].Tint = 1f;   // 기본값 (Hex=-1, Size=1, Tint=1)
                k.Tints[i] = Vector4.one;
            }
            // Sets the block's tint array to the pool's full length up front; Draw later rewrites
            // it each frame.
            k.Mpb.SetVectorArray(ID_PlantTint, k.Tints);
            // Kind is a class, so Draw can assign k.Rp.worldBounds and the stored RenderParams
            // struct is changed in place.
            k.Rp = new RenderParams(_mat)
            {
                layer = 0,
                receiveShadows = false,
                shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = k.Mpb,
            };
            return k;
        }

        // XY 평면 부채꼴 fan — 중심색 colC, 외곽색 colE, start 부터 sweep 만큼 seg 분할
        // radiusFn==null 이면 반지름 1
        static Mesh FanPlaneMesh(string name, int seg, float start, float sweep, System.Func<float, float> radiusFn, int colC, int colE)
        {
            // Each segment adds its own three vertices, with no sharing, so Finish can index them
            // in order.
            var pos = new List<Vector3>(seg * 3);
            var col = new List<Color>(seg * 3);
            var cMid = ViewMaterials.FromHex(colC);
            var cE = ViewMaterials.FromHex(colE);
            for (int i = 0; i < seg; i++)
            {
                float a0 = start + sweep * (i / (float)seg);
                float a1 = start + sweep * ((i + 1) / (float)seg);
                // The radius is sampled at both edge angles so neighbouring segments meet at the
                // same rim point.
                float rr0 = radiusFn != null ? radiusFn(a0) : 1f, rr1 = radiusFn != null ? radiusFn(a1) : 1f;
                pos.Add(Vector3.zero);
                pos.Add(new Vector3(Mathf.Cos(a0) * rr0, Mathf.Sin(a0) * rr0, 0f));
                pos.Add(new Vector3(Mathf.Cos(a1) * rr1, Mathf.Sin(a1) * rr1, 0f));
                col.Add(cMid); col.Add(cE); col.Add(cE);
            }
            return Finish(name, pos, col);
        }

        // 잎 윤곽 — (0,-0.5)~(0,0.5) 를 잇는 두 2차 베지어 곡선
        static Mesh LeafMesh()
        {
            var pts = new List<Vector2>(18);
            var p0 = new Vector2(0f, -0.5f); var p1 = new Vector2(0f, 0.5f); var l = new Vector2(0.3f, -0.04f);
            Vector2 Q(Vector2 A, Vector2 B, Vector2 C, float t)
            {
                float m = 1f - t;
                return m * m * A + 2f * m * t * B + t * t * C;
            }
            // Nine points, t = 0..1, trace the right edge; at t = 0.5 the control point pulls it
            // out to x = 0.15.
            for (int i = 0; i <= 8; i++) pts.Add(Q(p0, l, p1, i / 8f));
            l = new Vector2(-0.3f, -0.04f);
            // Only t = 1/8..7/8 on the way back, so the tip and base are not repeated; 16 points
            // in all.
            for (int i = 1; i < 8; i++) pts.Add(Q(p1, l, p0, i / 8f));
            var pos = new List<Vector3>(pts.Count * 3);
            var col = new List<Color>(pts.Count * 3);
            var c = Color.white;
            for (int i = 0; i < pts.Count; i++)
            {
                // Wrapping with the modulo closes the outline, joining the last point back to the
                // base.
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                pos.Add(Vector3.zero);
                pos.Add(new Vector3(a.x, a.y, 0f));
                pos.Add(new Vector3(b.x, b.y, 0f));
                col.Add(c); col.Add(c); col.Add(c);
            }
            return Finish("RF_Leaf", pos, col);
        }

        // 갈대 메쉬 — 십자 줄기 평면 2장 + 잎 2장 + 꼭대기 이삭(십자 평면 2장 + 윗면)
        static Mesh ReedMesh()
        {
            var pos = new List<Vector3>(64);
            var col = new List<Color>(64);
            void Tri(Vector3 A, Vector3 B, Vector3 C, Color c1, Color c2, Color c3)
            {
                pos.Add(A); pos.Add(B); pos.Add(C);
                col.Add(c1); col.Add(c2); col.Add(c3);
            }
            var cStem = ViewMaterials.FromHex(0x5A8F3E);
            var cA = ViewMaterials.FromHex(0x74B24D);
            var cSpike = ViewMaterials.FromHex(0xFF9EC6);
            var cTip = ViewMaterials.FromHex(0xFFF0F5);
            // Two crossed quads, 0.044 wide and 0.6 tall, so the stem has width from any view
            // angle.
            for (int v = 0; v < 2; v++)
            {
                float rv = (v == 0) ? 0f : Mathf.PI / 2f;   // 줄기 평면 방향(0° / 90°)
                float cos0 = Mathf.Cos(rv), sin0 = Mathf.Sin(rv);
                float stemHalfW = 0.022f;
                Vector3 a = new Vector3(-cos0 * stemHalfW, 0f, -sin0 * stemHalfW);
                Vector3 b = new Vector3(cos0 * stemHalfW, 0f, sin0 * stemHalfW);
                Vector3 c = new Vector3(cos0 * stemHalfW, 0.6f, sin0 * stemHalfW);
                Vector3 d = new Vector3(-cos0 * stemHalfW, 0.6f, -sin0 * stemHalfW);
                Tri(a, b, c, cStem, cStem, cStem);
                Tri(a, c, d, cStem, cStem, cStem);
            }
            for (int v = 0; v < 2; v++)
            {
                float rr = 0.7f + (v == 0 ? 0f : Mathf.PI);   // 서로 반대쪽으로 뻗는 잎 2장
                float dx = -Mathf.Sin(rr) * 0.03f, dz = Mathf.Cos(rr) * 0.03f;
                // Each leaf is one triangle from a 0.06-wide base near the ground out to 0.15 away
                // and 0.19 up.
                Tri(new Vector3(-dx, 0.02f, -dz), new Vector3(dx, 0.02f, dz), new Vector3(Mathf.Cos(rr) * 0.15f, 0.19f, Mathf.Sin(rr) * 0.15f), cA, cA, cA);
            }
            float spikeLow = 0.6f, spikeHigh = 0.78f;   // 이삭 높이 0.6m..0.78m
            for (int v = 0; v < 2; v++)
            {
                float rv = (v == 0) ? 0f : Mathf.PI / 2f;
                float cosG = Mathf.Cos(rv), sinG = Mathf.Sin(rv);
                float spikeHalfW = 0.1f;
                Vector3 a = new Vector3(-cosG * spikeHalfW, spikeLow, -sinG * spikeHalfW);
                Vector3 b = new Vector3(cosG * spikeHalfW, spikeLow, sinG * spikeHalfW);
                Vector3 c = new Vector3(cosG * spikeHalfW, spikeHigh, sinG * spikeHalfW);
                Vector3 d = new Vector3(-cosG * spikeHalfW, spikeHigh, -sinG * spikeHalfW);
                // The colour fades from cSpike at the bottom edge to cTip at the top.
                Tri(a, b, c, cSpike, cSpike, cTip);
                Tri(a, c, d, cSpike, cTip, cTip);
            }
            // Two triangles cap the spike with a 0.2 × 0.2 square at its top height.
            Tri(new Vector3(-0.1f, spikeHigh, -0.1f), new Vector3(0.1f, spikeHigh, -0.1f), new Vector3(0.1f, spikeHigh, 0.1f), cTip, cTip, cTip);
            Tri(new Vector3(-0.1f, spikeHigh, -0.1f), new Vector3(0.1f, spikeHigh, 0.1f), new Vector3(-0.1f, spikeHigh, 0.1f), cTip, cTip, cTip);
            return Finish("RF_Reed", pos, col);
        }

        // 인덱스 0.. 순차 tri-list 로 메쉬 완성
        static Mesh Finish(string name, List<Vector3> pos, List<Color> col)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            var idx = new int[pos.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            m.SetVertices(pos);
            m.SetColors(col);
            m.SetTriangles(idx, 0);
            // Since no vertex is shared, the recalculated normals are flat per face.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // JS Math.round 와 같은 반올림 (floor(v+0.5)) — Unity Round 는 banker's rounding 이라 다름
        static int JsRoundI(float v) => Mathf.FloorToInt(v + 0.5f);

        bool IsWater(float x, float z) => WaterTileCache.IsWater(_seed, JsRoundI(x), JsRoundI(z));

        // 가장자리 물 — 물 타일이면서 주변 오프셋 중 하나라도 물이 아니면 가장자리
        static readonly int[] EDGE_OFF = { 2, 0, -2, 0, 0, 2, 0, -2, 1, 1, -1, 1, 1, -1, -1, -1, 2, 1, -2, -1 };
        bool IsEdgeWater(float x, float z)
        {
            int rx = JsRoundI(x), rz = JsRoundI(z);
            if (!WaterTileCache.IsWater(_seed, rx, rz)) return false;
            for (int i = 0; i < EDGE_OFF.Length; i += 2)
                if (!WaterTileCache.IsWater(_seed, rx + EDGE_OFF[i], rz + EDGE_OFF[i + 1])) return true;
            return false;
        }

        /// <summary>
        /// Counts water tiles in the 7×7 block around the tile, centre included, so the result is
        /// 0..49.
        /// </summary>
        int WaterArea(int rx, int rz)
        {
            int n = 0;
            for (int a = -3; a <= 3; a++)
                for (int b = -3; b <= 3; b++)
                    if (WaterTileCache.IsWater(_seed, rx + a, rz + b)) n++;
            return n;
        }

        void Place(ref Plant pt, float cx, float cz, float sizeMin, float sizeMax, bool biased, bool edgeOnly, int[] palette, Vector2 wind)
        {
            float rx, rz;
            if (biased)
            {
                // 바람이 불어오는 쪽 원 둘레 근처(반경 72~100%) + 좌우 퍼짐
                float dd = DISK_R * (0.72f + (float)_rng.NextDouble() * 0.28f);
                float lateral = ((float)_rng.NextDouble() - 0.5f) * DISK_R;
                rx = -wind.x * dd + -wind.y * lateral;   // windward 방향 = -windDir
                rz = -wind.y * dd + wind.x * lateral;
            }
            else
            {
                float th = (float)_rng.NextDouble() * Mathf.PI * 2f;
                // Taking the square root makes spawns uniform over the disk's area instead of
                // crowding the centre.
                float rr = DISK_R * Mathf.Sqrt((float)_rng.NextDouble());
                rx = Mathf.Cos(th) * rr; rz = Mathf.Sin(th) * rr;
            }
            pt.X = cx + rx; pt.Z = cz + rz;
            pt.Phase = (float)_rng.NextDouble() * Mathf.PI * 2f;
            pt.SwaySpd = 0.5f + (float)_rng.NextDouble() * 1f;
            pt.Rot = (float)_rng.NextDouble() * Mathf.PI * 2f;
            pt.RotSpd = ((float)_rng.NextDouble() - 0.5f) * 0.35f;
            pt.Size = sizeMin + (float)_rng.NextDouble() * (sizeMax - sizeMin);
            pt.Tint = 0.82f + (float)_rng.NextDouble() * 0.36f;
            // The modulo keeps the index in range if the product ever reaches palette.Length.
            pt.Hex = palette != null ? palette[(int)((float)_rng.NextDouble() * palette.Length) % palette.Length] : -1;
            // A plant that does not land on water keeps its slot but is skipped by UpdateKind
            // until a recheck or respawn finds water.
            pt.OnWater = edgeOnly ? IsEdgeWater(pt.X, pt.Z) : IsWater(pt.X, pt.Z);
        }

        void PlaceReed(ref Plant pt, float cx, float cz)
        {
            pt.OnWater = false;
            // Up to five tries; if all fail, OnWater stays false and UpdateReeds tries again next
            // frame.
            for (int tries = 0; tries < 5; tries++)
            {
                float th = (float)_rng.NextDouble() * Mathf.PI * 2f;
                float rr = DISK_R * Mathf.Sqrt((float)_rng.NextDouble());
                float x = cx + Mathf.Cos(th) * rr, z = cz + Mathf.Sin(th) * rr;
                int rx = JsRoundI(x), rz = JsRoundI(z);
                // Candidates are rounded to whole tiles first, so all the checks below refer to
                // one tile.
                if (!IsEdgeWater(rx, rz)) continue;
                // 수심 게이트 — 얕은 가장자리 물에만 갈대
                if (WaterTileCache.DepthW(_seed, rx, rz) > REED_MAX_DEPTH) continue;
                int area = WaterArea(rx, rz);
                if (area < REED_MIN_AREA) continue;
                // Jitter of ±0.35 stays under half a tile, so rounding the reed back gives the
                // same tile for the FloorY lookup.
                pt.X = rx + ((float)_rng.NextDouble() - 0.5f) * 0.7f;
                pt.Z = rz + ((float)_rng.NextDouble() - 0.5f) * 0.7f;
                pt.Rot = (float)_rng.NextDouble() * Mathf.PI * 2f;
                pt.Phase = (float)_rng.NextDouble() * Mathf.PI * 2f;
                pt.SwaySpd = 0.7f + (float)_rng.NextDouble() * 0.8f;
                // Height grows with surrounding water, e.g. area 5 gives 0.3, area 20 gives 0.46,
                // area 35 or more caps at 0.62.
                pt.Size = 0.3f + Mathf.Min(1f, (area - 5) / 30f) * 0.32f;
                pt.Tint = 0.9f + (float)_rng.NextDouble() * 0.22f;
                pt.Hex = -1;
                pt.OnWater = true;
                break;
            }
        }

        public void Update(GameRoot gr, float dt, float camTx, float camTy, Vector2 wind, float windStr)
        {
            if (_mat == null) return;
            // Caps the step at 0.05 s so a long frame cannot move a plant far past the water check
            // in one jump.
            dt = Mathf.Min(dt, 0.05f);   // dt 상한

            // 첫 호출 때 한 번 전체 배치
            float cx = camTx, cz = camTy;
            // The pools are placed only once; after that, plants are replaced one at a time as
            // they leave the disk.
            if (!_initd)
            {
                for (int i = 0; i < _weed.P.Length; i++) Place(ref _weed.P[i], cx, cz, 0.09f, 0.18f, false, true, null, wind);
                for (int i = 0; i < _lotus.P.Length; i++) Place(ref _lotus.P[i], cx, cz, 0.15f, 0.28f, false, true, null, wind);
                for (int i = 0; i < _leaf.P.Length; i++) Place(ref _leaf.P[i], cx, cz, 0.1f, 0.22f, false, false, LEAF_COLORS, wind);
                for (int i = 0; i < _reed.P.Length; i++) PlaceReed(ref _reed.P[i], cx, cz);
                _initd = true;
            }

            // Each kind drifts at its own base speed plus a share of wind strength, e.g. at
            // windStr 1 leaves move 0.98, weeds 0.68 and lotuses 0.32 tiles per second.
            float speed = windStr;
            // weed/lotus = 가장자리 물, leaf = 모든 물, reed = 제자리에서 기울기만
            UpdateKind(_weed, cx, cz, dt, 0.18f + speed * 0.5f, 0.09f, 0.18f, 0.03f, true, null, wind);
            UpdateKind(_lotus, cx, cz, dt, 0.10f + speed * 0.22f, 0.15f, 0.28f, 0.05f, true, null, wind);
            UpdateKind(_leaf, cx, cz, dt, 0.28f + speed * 0.7f, 0.10f, 0.22f, 0.03f, false, LEAF_COLORS, wind);
            UpdateReeds(cx, cz, dt, wind, windStr);

            Draw(_weed, cx, cz);
            Draw(_lotus, cx, cz);
            Draw(_leaf, cx, cz);
            Draw(_reed, cx, cz);
        }

        void UpdateKind(Kind k, float cx, float cz, float dt, float speed, float sizeMin, float sizeMax, float yOff, bool edgeOnly, int[] palette, Vector2 wind)
        {
            // 바람에 직교하는 방향(좌우 흔들림)
            float perpX = -wind.y, perpZ = wind.x;
            // Counts drawn instances, so Mats and Tints stay packed from slot 0 whatever plants
            // are skipped.
            int n = 0;
            for (int i = 0; i < k.P.Length; i++)
            {
                ref Plant pt = ref k.P[i];
                pt.Phase += dt * pt.SwaySpd;
                float swayX = Mathf.Sin(pt.Phase) * 0.18f;
                // Moves downwind plus a side-to-side sway of up to 0.18 across the wind, scaled by
                // dt.
                float nx = pt.X + (wind.x * speed + perpX * swayX) * dt;
                float nz = pt.Z + (wind.y * speed + perpZ * swayX) * dt;
                // The move is kept only if the new spot is water, so plants stall at the shore
                // instead of drifting onto land.
                if (IsWater(nx, nz)) { pt.X = nx; pt.Z = nz; }
                pt.Rot += pt.RotSpd * dt;

                float dx = pt.X - cx, dz = pt.Z - cz;
                // A plant beyond DISK_R respawns windward, and `continue` skips it this frame so
                // the visible slots stay packed.
                if (dx * dx + dz * dz > DISK_R * DISK_R) { Place(ref pt, cx, cz, sizeMin, sizeMax, true, edgeOnly, palette, wind); continue; }
                // The sine passes 0.985 only briefly each cycle, so the water check runs on a few
                // frames rather than every one.
                if (Mathf.Sin(pt.Phase * 3.1f) > 0.985f)   // 가끔씩만 물 위 여부 재확인
                    pt.OnWater = edgeOnly ? IsEdgeWater(pt.X, pt.Z) : IsWater(pt.X, pt.Z);
                if (!pt.OnWater) continue;

                // Yaw, then about -90° around X to lay the XY-plane mesh flat on the water, with
                // ±0.08 rad pitch and ±0.07 rad roll wobble.
                Quaternion rot = Quaternion.AngleAxis(pt.Rot * Mathf.Rad2Deg, Vector3.up)
                               * Quaternion.AngleAxis((-Mathf.PI / 2f + Mathf.Sin(pt.Phase) * 0.08f) * Mathf.Rad2Deg, Vector3.right)
                               * Quaternion.AngleAxis(Mathf.Cos(pt.Phase * 0.8f) * 0.07f * Mathf.Rad2Deg, Vector3.forward);
                // Sits yOff above the surface and bobs ±0.012.
                var pos = new Vector3(pt.X, WaterSurface.SURFACE_Y + yOff + Mathf.Sin(pt.Phase * 1.3f) * 0.012f, pt.Z);
                k.Mats[n] = Matrix4x4.TRS(pos, rot, Vector3.one * pt.Size);
                k.Tints[n] = TintOf(pt);
                n++;
            }
            // Draw renders only these first n slots.
            k.Count = n;
        }

        // 갈대 — 바닥에 고정, 바람 세기만큼 바람 방향으로 기울고 위상에 따라 살짝 흔들림.
        // 원 밖으로 벗어나거나 자리를 못 찾은 갈대는 재배치.
        void UpdateReeds(float cx, float cz, float dt, Vector2 wind, float windStr)
        {
            // Normalised, so the lean angle depends on windStr and not on the wind vector's
            // length.
            var axis = (new Vector3(-wind.y, 0f, wind.x)).normalized;   // 기울기 회전축(바람에 직교)
            int n = 0;
            for (int i = 0; i < _reed.P.Length; i++)
            {
                ref Plant pt = ref _reed.P[i];
                float dx = pt.X - cx, dz = pt.Z - cz;
                // Re-seats reeds that were never placed or are farther than 28 tiles, the same
                // radius as DISK_R.
                if (!pt.OnWater || dx * dx + dz * dz > 28f * 28f) PlaceReed(ref pt, cx, cz);
                if (!pt.OnWater) continue;
                pt.Phase += dt * pt.SwaySpd;
                // Leans windStr × 0.11 rad plus ±0.05 sway; the yaw is applied first, so the lean
                // direction does not depend on the reed's own spin.
                Quaternion rot = Quaternion.AngleAxis((windStr * 0.11f + Mathf.Sin(pt.Phase) * 0.05f) * Mathf.Rad2Deg, axis)
                               * Quaternion.AngleAxis(pt.Rot * Mathf.Rad2Deg, Vector3.up);
                int rx = JsRoundI(pt.X), rz = JsRoundI(pt.Z);
                // Reeds stand on the water floor, not on the surface, so their base follows each
                // tile's depth.
                float floorY = WaterTileCache.FloorY(_seed, rx, rz);   // 물 바닥 높이
                var pos = new Vector3(pt.X, floorY, pt.Z);
                _reed.Mats[n] = Matrix4x4.TRS(pos, rot, Vector3.one * pt.Size);
                _reed.Tints[n] = TintOf(pt);
                n++;
            }
            _reed.Count = n;
        }

        static Vector4 TintOf(in Plant pt)
        {
            // A palette colour is scaled by the brightness factor; values above 1 lighten it, e.g.
            // 1.18.
            if (pt.Hex >= 0)
            {
                var c = ViewMaterials.FromHex(pt.Hex);
                return new Vector4(c.r * pt.Tint, c.g * pt.Tint, c.b * pt.Tint, 1f);
            }
            return new Vector4(pt.Tint, pt.Tint, pt.Tint, 1f);
        }

        void Draw(Kind k, float cx, float cz)
        {
            if (k.Count == 0) return;
            // Tints are uploaded every frame because the updates rewrite them along with the
            // matrices.
            k.Mpb.SetVectorArray(ID_PlantTint, k.Tints);
            // 61.6 wide covers the 56-tile disk with some margin.
            k.Rp.worldBounds = new Bounds(new Vector3(cx, WaterSurface.SURFACE_Y, cz),
                new Vector3(DISK_R * 2.2f, 3f, DISK_R * 2.2f));
            Graphics.RenderMeshInstanced(k.Rp, k.Mesh, 0, k.Mats, k.Count);
        }

        public void Dispose()
        {
            DisposeKind(_weed);
            DisposeKind(_lotus);
            DisposeKind(_leaf);
            DisposeKind(_reed);
            if (_mat != null) Object.Destroy(_mat);
            _mat = null;
        }

        static void DisposeKind(Kind k)
        {
            // A kind is null when the shader was missing, since the constructor returned before
            // creating any.
            if (k == null) return;
            if (k.Mesh != null) Object.Destroy(k.Mesh);
            k.Mesh = null;
        }

        // 낙엽 팔레트 (갈색/주황/붉은 계열 + 분홍 꽃잎)
        static readonly int[] LEAF_COLORS = { 0xD2691E, 0xC0392B, 0xE0902A, 0xB5651D, 0xCF5A2A, 0xD98A3A, 0xFFC0CB, 0xFBE9EF };

        sealed class Kind
        {
            public Plant[] P;
            public Matrix4x4[] Mats;
            public Vector4[] Tints;
            public Mesh Mesh;
            public MaterialPropertyBlock Mpb;
            public RenderParams Rp;
            public int Count;
        }

        struct Plant   // 식물 1개의 상태
        {
            public float X, Z, Phase, SwaySpd, Rot, RotSpd, Size, Tint;
            /// <summary>
            /// Set by Place from LEAF_COLORS for leaves; weeds, lotuses and reeds keep -1.
            /// </summary>
            public int Hex;      // −1 = 팔레트 색 없음(Tint 명도만)
            /// <summary>
            /// Decides whether the plant is drawn; reeds also use it to mark a slot still waiting
            /// for a spot.
            /// </summary>
            public bool OnWater;
        }
    }
}
