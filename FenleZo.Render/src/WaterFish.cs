/*
 * Simulates and draws a small group of lake fish, and the occasional shark, around the camera.
 * Update drives everything. On its first call, Place scatters every slot across a 30-tile disk.
 * After that, fish that left the 34-tile window or failed placement are re-placed near the disk
 * edge, at most PLACE_BUDGET per call. Each live fish then updates its depth and its flee,
 * shore-avoid or wander steering, turns, and moves only onto swimmable tiles. It then writes a
 * matrix, tint and phase into its species batch, and each batch is drawn with one instanced call
 * using the shared material.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using Rng = FenleZo.Core.Rng;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
/// <summary>
/// 호수 물고기·상어.
///
/// 카메라 주변 원판에서 충분히 넓고 깊은 물 타일에 자리를 뽑아 헤엄치게 하고,
/// 종별 Mesh + CPU 행렬을 인스턴싱 배치로 그린다.
///
/// 플레이어가 가까이 오면 달아나고, 앞이 뭍이면 물 쪽으로 돈다.
/// 깊이는 얕은층/깊은층 사이를 오가며, 수면 모드에서는 깊을수록 흐려진다.
/// 카메라 창을 벗어난 개체는 틱당 예산만큼 창 가장자리로 다시 놓는다.
/// </summary>
public sealed class WaterFish
{
    public const string SHADER_NAME = "FenleZo/WaterFish";

    const int N_FISH      = 27;
    const float DISK_R    = 30f;
    /// <summary>
    /// Minimum count of water tiles, out of the 7x7 block around a candidate tile, for Place to
    /// accept that tile.
    /// </summary>
    const int FISH_MIN_AREA = 12;
    const float FLEE_R    = 6.5f;
    /// <summary>
    /// Distance ahead of the fish, along its drawn heading, at which Update probes for land; the
    /// two side probes use the same distance.
    /// </summary>
    const float LOOK      = 1.6f;
    const float PLACE_MIN_DEPTH = 0.22f;
    const float SWIM_MIN_DEPTH  = 0.14f;
    /// <summary>
    /// Minimum vertical gap kept between the top of the body and the water surface in underwater
    /// mode.
    /// </summary>
    const float SURFACE_GAP = 0.045f;

    // 자리가 넓은 물일수록 크게 난다.
    const float SIZE_MIN = 0.42f;
    /// <summary>
    /// Half-width of the square scanned by WaterAreas, giving a 13x13 = 169 tile window.
    /// </summary>
    const int AREA_WIDE_R = 6;
    /// <summary>
    /// Count of water tiles in that window at which the area factor g reaches 1; for example, 65
    /// water tiles give g = 0.5.
    /// </summary>
    const float AREA_REF  = 130f;
    const float SIZE_MAX_CAP = 1.4f;

    // 틱당 다시 놓는 상한은 CPU 예산.
    const int PLACE_BUDGET = 4;

    // 실루엣(수면 모드).
    const float SIL_NEAR = 0.30f, SIL_FAR = 1.45f;
    /// <summary>
    /// Height above the surface at which surface-mode silhouettes are drawn.
    /// </summary>
    const float SIL_LIFT = 0.05f;
    const float SIL_OPACITY = 0.95f;
    const float SIL_YSQ  = 0.16f;                     // 수면 수직눌림
    // 깊이 목표 재추첨: 4.5~12초.
    const float DEPTH_RETARGET_MIN = 4.5f, DEPTH_RETARGET_MAX = 12f;
    /// <summary>
    /// Probability that a depth retarget picks the shallow band rather than the deep band.
    /// </summary>
    const float DEPTH_SHALLOW_CHANCE = 0.30f;
    /// <summary>
    /// Depth change per second; going from 0.1 m to 3.4 m takes about 9.4 s.
    /// </summary>
    const float DEPTH_LERP = 0.35f;             // 깊이 추종 m/s
    const float DEPTH_SHALLOW_MIN = 0.10f, DEPTH_SHALLOW_MAX = 0.45f;
    const float DEPTH_DEEP_MIN   = 1.6f,  DEPTH_DEEP_MAX   = 3.4f;
    // 바닥 여유의 0.88배까지만 가라앉는다(바닥에 파묻힘 방지).
    const float DEPTH_FLOOR_FRAC = 0.88f;

    /// <summary>
    /// Per-slot state. Heading is the wanted direction, and RenderH is the drawn and moving
    /// direction that turns toward it. TargetH is the wander goal, and TurnT counts the seconds
    /// until the next wander goal.
    /// </summary>
    struct Fish
    {
        public float X, Z, Heading, RenderH, TargetH, TurnT, Speed, Phase, WagSpd, Size, TurnMul;
        public int Hex;
        /// <summary>
        /// Stays false until Place finds a spot; Update re-places only such slots or those outside
        /// the window.
        /// </summary>
        public bool OnWater;
        // 2.5D 깊이 오프셋(수면 아래 m).
        public float DepthM, DepthTgt, DepthT;
        public int Species;   // 0 물고기, 1 상어.
        public float SpawnT;  // 새로 놓인 뒤 경과초 — 0.5초 페이드인.
    }

    // 실루엣 색(어두운 물빛 계열).
    static readonly int[] FISH_COLORS = {
        0x0C1418, 0x101A20, 0x0A1114, 0x141E24, 0x0E171C, 0x111921,
    };

    const int SPECIES_N = 2;
    const int SP_FISH = 0, SP_SHARK = 1;
    /// <summary>
    /// Keys passed to ArtCatalog.TryGetWaterLife, indexed by species.
    /// </summary>
    static readonly string[] SPECIES_KEY = { "fish", "shark" };
    // 상어: 넓은 물(면적비 0.78 이상)에서만 7% 확률, 2.6배 크기.
    const float SHARK_MIN_AREA = 0.78f;
    const float SHARK_CHANCE = 0.07f;
    const float SHARK_SIZE_MUL = 2.6f;

    readonly int _seed;
    /// <summary>
    /// Fixed pool of slots; fish are re-placed in their slot and never added or removed.
    /// </summary>
    readonly Fish[] _F = new Fish[N_FISH];

    // 종별 배치 — 같은 재질을 공유하고 종마다 한 드로우.
    readonly Matrix4x4[][] _mats = new Matrix4x4[SPECIES_N][];
    /// <summary>
    /// Per-species instance arrays are sized N_FISH, so they still fit even if every fish lands in
    /// one species; _n holds how many entries are filled in the current call.
    /// </summary>
    readonly Vector4[][] _tint = new Vector4[SPECIES_N][];
    readonly Vector4[][] _phase = new Vector4[SPECIES_N][];
    readonly int[] _n = new int[SPECIES_N];
    /// <summary>
    /// Per-slot phase value fed to the shader, fixed at construction.
    /// </summary>
    readonly float[] _basePhase = new float[N_FISH];
    readonly MaterialPropertyBlock[] _mpb = new MaterialPropertyBlock[SPECIES_N];
    readonly Mesh[] _meshes = new Mesh[SPECIES_N];
    readonly RenderParams[] _rp = new RenderParams[SPECIES_N];
    // 그려진 마리 수(배치 합). 디버그/테스트용.
    public int VisibleCount { get; private set; }

    Mesh _fallback;                 // BuildFishMesh 결과(종별 에셋 없을 때만 공유).
    Material _mat;
    /// <summary>
    /// Seeded with a constant rather than worldSeed, so placement and motion do not depend on the
    /// world seed.
    /// </summary>
    Mulberry32 _rng;
    /// <summary>
    /// Set after the first full placement in Update.
    /// </summary>
    bool _initd;
    float _t;
    bool _surfaceMode = true;

    public WaterFish(int worldSeed)
    {
        _seed = worldSeed;
        _rng = Rng.Mulberry(20260710u);
        ResolveMeshes();
        var sh = Shader.Find(SHADER_NAME);
        // When the shader is missing, the constructor stops here, leaving _mat null and the batch
        // arrays unallocated; Update checks _mat first and then does nothing.
        if (sh == null)
        {
            // 폴백 색 셰이더로 조용히 넘어가지 않는다 — 원인을 숨기지 않는다.
            Debug.LogError("[WaterFish] 셰이더를 찾을 수 없다: " + SHADER_NAME +
                " — BuildFixups.CUSTOM_SHADERS 에 등록됐는지 확인할 것");
            return;
        }
        _mat = new Material(sh) { name = "RF_WaterFish", hideFlags = HideFlags.HideAndDontSave,
                                  enableInstancing = true };
        _mat.SetFloat(ID_BaseOpacity, 1f);
        for (int k = 0; k < SPECIES_N; k++)
        {
            _mats[k] = new Matrix4x4[N_FISH];
            _tint[k] = new Vector4[N_FISH];
            _phase[k] = new Vector4[N_FISH];
            _mpb[k] = new MaterialPropertyBlock();
            // RenderParams is a struct holding this species' property block, so per-frame changes
            // must be written back into _rp, as Update does.
            _rp[k] = new RenderParams(_mat)
            {
                layer = 0, receiveShadows = false,
                shadowCastingMode = ShadowCastingMode.Off,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = _mpb[k],
            };
        }
        for (int i = 0; i < N_FISH; i++)
        {
            // Spreads slot phases by a fixed angle step, wrapped into [0, 2π).
            _basePhase[i] = i * 2.399963f % (Mathf.PI * 2f);
            // Placeholder values until Place runs; the slot stays hidden while OnWater is false.
            _F[i] = new Fish { Speed = 0.30f, WagSpd = 3f, Size = 0.5f, TurnMul = 1f,
                               DepthM = 2f, DepthTgt = 2f, Hex = FISH_COLORS[0] };
        }
    }

    /// <summary>
    /// 종별 메시 — ArtCatalog의 수생 생물 메시.
    /// 에셋이 없는 슬롯만 공유 폴백 메시로 빠진다.
    /// </summary>
    void ResolveMeshes()
    {
        // With no catalog instance, every species uses the fallback mesh.
        var cat = ArtCatalog.Instance;
        int got = 0;
        for (int i = 0; i < SPECIES_N; i++)
        {
            if (cat != null && cat.TryGetWaterLife(SPECIES_KEY[i], out var w))
            {
                _meshes[i] = w.Mesh;
                got++;
            }
        }
        // The procedural mesh is built only when some species lacks an asset, and all missing
        // slots share it; Dispose destroys only this shared mesh.
        if (got < SPECIES_N)
        {
            _fallback = BuildFishMesh();
            for (int i = 0; i < SPECIES_N; i++)
                if (_meshes[i] == null) _meshes[i] = _fallback;
            Debug.LogWarning($"[WaterFish] 에셋 메시 {got}/{SPECIES_N}종 — 나머지는 절차적 폴백. " +
                "메뉴 'FenleZo/Art/수생 생물 실루엣 베이크' 를 돌리면 팩 모델을 쓴다.");
        }
        else
        {
            Debug.Log($"[WaterFish] 에셋 실루엣 메시 {got}종 로드(beldato)");
        }
    }

    /// <summary>
    /// 절차적 폴백 물고기(정점색): 머리 x0.52 ~ 꼬리 끝 x-0.52.
    /// 몸통 12삼각형, 꼬리 3삼각형, 등지느러미 1삼각형.
    /// </summary>
    static Mesh BuildFishMesh()
    {
        var pos = new List<Vector3>(64);
        var col = new List<Color>(64);
        // Appends one triangle with its own three vertices; no vertex is shared, so
        // RecalculateNormals later gives flat, faceted shading.
        void Tri(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc_)
        { pos.Add(a); pos.Add(b); pos.Add(c); col.Add(ca); col.Add(cb); col.Add(cc_); }
        var white = new Color(1f, 1f, 1f);
        var darkTail = new Color(0.78f, 0.8f, 0.82f);
        var bodyD = new Color(0.62f, 0.62f, 0.66f);
        // Body outline in mesh space: the nose points along +x, with top and bottom ridge points
        // at x 0.06 and side points at z ±0.15, narrowing to a small ring at the tail root, x
        // -0.34.
        var head = new Vector3( 0.52f, 0f, 0f);
        var top  = new Vector3( 0.06f, 0.1f,  0f);
        var bot  = new Vector3( 0.06f,-0.08f,  0f);
        var pz   = new Vector3( 0.06f, 0.01f,  0.15f);
        var nz   = new Vector3( 0.06f, 0.01f, -0.15f);
        var tl   = new Vector3(-0.34f,0.035f, 0f);
        var bl   = new Vector3(-0.34f,-0.03f, 0f);
        var tpz  = new Vector3(-0.34f,0f,     0.035f);
        var tnz  = new Vector3(-0.34f,0f,    -0.035f);
        // Four triangles fan from the nose to the four ridge points; the eight below join that
        // ring to the smaller ring at the tail root.
        Tri(head, top, pz, white, white, white);     Tri(head, pz, bot, white, white, darkTail);
        Tri(head, bot, nz, white, darkTail, white);  Tri(head, nz, top, white, white, white);
        Tri(top, tl, tpz, white, bodyD, white);      Tri(top, tpz, pz, white, white, white);
        Tri(pz, tpz, bl, white, white, darkTail);    Tri(pz, bl, bot, white, darkTail, darkTail);
        Tri(bot, bl, tnz, darkTail, darkTail, white); Tri(bot, tnz, nz, darkTail, white, white);
        Tri(nz, tnz, tl, white, white, bodyD);       Tri(nz, tl, top, white, bodyD, white);
        // 꼬리
        var root = new Vector3(-0.34f, 0f, 0f);
        var t1 = new Vector3(-0.52f, 0.12f, 0f);
        var t2 = new Vector3(-0.52f,-0.11f, 0f);
        Tri(tl, t1, root, bodyD, bodyD, bodyD);
        Tri(bl, root, t2, bodyD, bodyD, bodyD);
        Tri(root, t1, t2, bodyD, bodyD, bodyD);
        // 등지느러미(한 삼각).
        Tri(new Vector3(0.1f, 0.1f, 0f), new Vector3(-0.15f, 0.15f, 0f),
            new Vector3(-0.2f, 0.03f, 0f), bodyD, bodyD, bodyD);
        var m = new Mesh { name = "RF_Fish", hideFlags = HideFlags.HideAndDontSave };
        // Uses an identity index list, since vertices are already laid out three per triangle; the
        // 16 triangles give 48 indices.
        var idx = new int[pos.Count];
        for (int i = 0; i < idx.Length; i++) idx[i] = i;
        m.SetVertices(pos);
        m.SetColors(col);
        m.SetTriangles(idx, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    static readonly int ID_BaseOpacity = Shader.PropertyToID("_BaseOpacity");
    static readonly int ID_FishTint = Shader.PropertyToID("_FishTint");
    static readonly int ID_FishPhase = Shader.PropertyToID("_FishPhase");

    /// <summary>
    /// Rounds half up to the nearest tile: 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    static int JsRoundI(float v) => Mathf.FloorToInt(v + 0.5f);
    /// <summary>
    /// Water depth of the tile containing (x, z), looked up from WaterTileCache with the world
    /// seed.
    /// </summary>
    float DepthW(float x, float z) => WaterTileCache.DepthW(_seed, JsRoundI(x), JsRoundI(z));
    /// <summary>
    /// A point is swimmable when its tile is at least SWIM_MIN_DEPTH deep, which is looser than
    /// PLACE_MIN_DEPTH, so fish can swim into shallower water than they are placed in.
    /// </summary>
    bool Swimmable(float x, float z) => DepthW(x, z) >= SWIM_MIN_DEPTH;

    /// <summary>
    /// Counts water tiles in the 13x13 window around (rx, rz) into wide169, and those also inside
    /// the central 7x7 block into near49.
    /// </summary>
    void WaterAreas(int rx, int rz, out int near49, out int wide169)
    {
        int n = 0, w = 0;
        for (int dz = -AREA_WIDE_R; dz <= AREA_WIDE_R; dz++)
        for (int dx = -AREA_WIDE_R; dx <= AREA_WIDE_R; dx++)
        {
            if (!WaterTileCache.IsWater(_seed, rx + dx, rz + dz)) continue;
            w++;
            if (dx >= -3 && dx <= 3 && dz >= -3 && dz <= 3) n++;
        }
        near49 = n;
        wide169 = w;
    }

    /// <summary>
    /// Tries up to 8 random tiles around (cx, cz). With edge set, the radius falls between 0.72 and
    /// 0.98 of DISK_R (21.6 to 29.4); otherwise the square root spreads picks evenly over the
    /// disk's area. A tile must be deep enough and have FISH_MIN_AREA nearby water tiles, and the
    /// first tile that passes ends the search either way.
    /// </summary>
    void Place(ref Fish f, float cx, float cz, bool edge)
    {
        // Stays false if every try fails, so the slot remains hidden until a later budgeted retry.
        f.OnWater = false;
        for (int t = 0; t < 8; t++)
        {
            float ang = (float)_rng.NextDouble() * Mathf.PI * 2f;
            float rr = edge
                ? DISK_R * (0.72f + 0.26f * (float)_rng.NextDouble())
                : DISK_R * Mathf.Sqrt((float)_rng.NextDouble());
            int rx = JsRoundI(cx + Mathf.Cos(ang) * rr);
            int rz = JsRoundI(cz + Mathf.Sin(ang) * rr);
            if (DepthW(rx, rz) < PLACE_MIN_DEPTH) continue;
            WaterAreas(rx, rz, out int near49, out int wide169);
            if (near49 < FISH_MIN_AREA) continue;

            // Area factor g, in 0..1, from the wide count; it scales acceptance, size and shark
            // eligibility.
            float g = Mathf.Min(1f, wide169 / AREA_REF);
            // Acceptance gate with probability 0.14 + 0.86 g: a narrow spot (g = 0) passes 14% of
            // the time and g = 0.5 passes 57%. A rejected spot ends the call rather than trying
            // another tile.
            if ((float)_rng.NextDouble() > 0.14f + (1f - 0.14f) * g)
            { f.OnWater = false; return; }

            // Jitters the position within ±0.3 of the tile centre.
            f.X = rx + ((float)_rng.NextDouble() - 0.5f) * 0.6f;
            f.Z = rz + ((float)_rng.NextDouble() - 0.5f) * 0.6f;
            f.Heading = (float)_rng.NextDouble() * Mathf.PI * 2f;
            f.RenderH = f.Heading; f.TargetH = f.Heading;
            f.TurnT = 1.5f + (float)_rng.NextDouble() * 3f;
            f.Phase = (float)_rng.NextDouble() * Mathf.PI * 2f;
            // The size upper bound hi grows from 0.55 to 1.4 with g, and the exponent below 1
            // pushes u toward 1 on wide water. At g = 1 the exponent is 0.38, so a draw of 0.5
            // gives u ≈ 0.77 and size ≈ 1.17; at g = 0, sizes stay between 0.42 and 0.55.
            float hi = 0.55f + g * 0.85f;
            float u = Mathf.Pow((float)_rng.NextDouble(), 1f - 0.62f * g);
            f.Size = SIZE_MIN + u * (hi - SIZE_MIN);
            // big maps size 0.42..1.4 onto 0..1; the largest fish get speed and turn multipliers
            // of 0.45 and a slower tail beat.
            float big = Mathf.Min(1f, (f.Size - SIZE_MIN) / 0.98f);
            float slow = 1f - 0.55f * big;
            f.Speed = (0.2f + (float)_rng.NextDouble() * 0.16f) * slow;
            f.TurnMul = 1f - 0.55f * big;
            f.WagSpd = (2.2f + (float)_rng.NextDouble() * 1.4f) * (0.65f + 0.35f * slow);
            // The modulo keeps the index in range even if the scaled draw reaches the array
            // length.
            f.Hex = FISH_COLORS[(int)((float)_rng.NextDouble() * FISH_COLORS.Length) % FISH_COLORS.Length];

            // 종 추첨: 넓은 물에서만 상어.
            f.Species = SP_FISH;
            // Sharks need g ≥ 0.78 (at least 102 water tiles in the wide window) and then a 7%
            // draw; they grow 2.6 times and move, turn and wag more slowly.
            if (g >= SHARK_MIN_AREA && (float)_rng.NextDouble() < SHARK_CHANCE)
            {
                f.Species = SP_SHARK;
                f.Size *= SHARK_SIZE_MUL; f.Speed *= 0.75f;
                f.TurnMul *= 0.55f; f.WagSpd *= 0.55f;   // 선회·꼬리 느리게
            }

            // 2.5D 깊이: 처음엔 깊은 층에서 시작.
            f.DepthM = 1.6f + (float)_rng.NextDouble() * 1.8f;
            f.DepthTgt = f.DepthM;
            // The next depth retarget comes 4.5 to 12 s later.
            f.DepthT = DEPTH_RETARGET_MIN + (float)_rng.NextDouble() * (DEPTH_RETARGET_MAX - DEPTH_RETARGET_MIN);
            // Restarts the 0.5 s fade-in used when building the tint.
            f.SpawnT = 0f;   // 페이드인 시작
            f.OnWater = true;
            return;
        }
    }

    // 깊이 페이드: 0.3m 이하에서 SIL_OPACITY, 1.45m 이상에서 0(개체 전체 사라짐).
    public static float DepthAlpha(float depthM)
    {
        // Smoothstep from full SIL_OPACITY at 0.30 m down to zero at 1.45 m; at 0.875 m, halfway,
        // it returns 0.475.
        float t = Mathf.InverseLerp(SIL_NEAR, SIL_FAR, depthM);
        return SIL_OPACITY * (1f - t * t * (3f - 2f * t));
    }

    /// <summary>디버그: 2.5D 오프셋을 지정 깊이(기본 수면 직아래)로 강제 — 가시성 검증용.</summary>
    public void DebugRiseAll(float depthM = 0.18f)
    {
        for (int i = 0; i < N_FISH; i++)
        {
            // Only placed fish are moved; the others keep their state.
            if (!_F[i].OnWater) continue;
            _F[i].DepthM = depthM; _F[i].DepthTgt = depthM;
            // A 60 s retarget timer holds the forced depth, and SpawnT past 0.5 s skips the
            // fade-in.
            _F[i].DepthT = 60f; _F[i].SpawnT = 5f;  // 페이드인 완료 상태
        }
    }

    /// <summary>디버그: 종별 현재 배치 수(테스트용).</summary>
    public int DebugSpeciesCount(int sp) => (sp >= 0 && sp < SPECIES_N) ? _n[sp] : 0;

    /// <summary>
    /// 테스트 훅: 물 위의 물고기를 지정 위치 둘레 반경 안에 해바라기 배열로 모은다.
    /// 헤엄칠 수 없는 자리는 건너뛰고, 옮긴 마리 수를 돌려준다.
    /// </summary>
    public int DebugGatherNear(float tx, float tz, float radius)
    {
        int hit = 0;
        for (int i = 0; i < N_FISH; i++)
        {
            if (!_F[i].OnWater) continue;
            float t = i * 2.399963f;
            // Radius grows with the square root of the slot index, so points spread evenly over
            // the disk, and each slot is rotated by a fixed angle step.
            float rr = radius * Mathf.Sqrt((i + 0.5f) / N_FISH);
            float nx = tx + Mathf.Cos(t) * rr, nz = tz + Mathf.Sin(t) * rr;
            // Slots whose target spot is not swimmable stay where they are and are not counted.
            if (!Swimmable(nx, nz)) continue;
            _F[i].X = nx; _F[i].Z = nz;
            hit++;
        }
        return hit;
    }

    /// <summary>
    /// 테스트 훅: 종 sp 배치의 k번째 인스턴스 위치와 알파.
    /// </summary>
    public bool DebugInstance(int sp, int k, out Vector3 pos, out float alpha)
    {
        // Only k values filled by the most recent Update are valid, since _n is reset each call.
        if (sp < 0 || sp >= SPECIES_N || k < 0 || k >= _n[sp])
        { pos = default; alpha = 0f; return false; }
        // Column 3 of the TRS matrix is the instance position, including wobble.
        pos = _mats[sp][k].GetColumn(3);
        // Returns the stored tint alpha, which is the fade-in times the depth or underwater alpha.
        alpha = _tint[sp][k].w;
        return true;
    }

    /// <summary>
    /// 각도 a를 t 쪽으로 최단 방향, 최대 maxStep 라디안만큼 돌린다.
    /// </summary>
    static float Turn(float a, float t, float maxStep)
    {
        // Wraps the difference into [-π, π] before clamping. For a = 3 and t = -3, the raw
        // difference -6 becomes about 0.28, so the turn goes the short way across ±π.
        float d = t - a;
        while (d > Mathf.PI) d -= Mathf.PI * 2f;
        while (d < -Mathf.PI) d += Mathf.PI * 2f;
        if (d > maxStep) d = maxStep;
        else if (d < -maxStep) d = -maxStep;
        return a + d;
    }

    /// <summary>
    /// 매 프레임: 자리 보충·헤엄·깊이 갱신 후 종별 인스턴싱으로 그린다.
    /// </summary>
    public void Update(GameRoot gr, float dt, float camTx, float camTy, bool surfaceMode)
    {
        // Skips everything when the shader failed to load in the constructor or no fish mesh
        // resolved.
        if (_mat == null || _meshes[SP_FISH] == null) return;
        _surfaceMode = surfaceMode;
        // Clamps dt to 0.05 s so a long frame cannot push a fish past the shore check or skip a
        // depth retarget.
        dt = Mathf.Min(dt, 0.05f);
        _t += dt;
        // Scale for the drift wobble below; at the 2.2 m depth cap, the offset factor is 0.44.
        float depth = 2f;   // 수면 흔들림 배율

        // Per-call budget of Place calls for fish that are outside the window or off water.
        int newMax = PLACE_BUDGET;
        var lp = gr.Sim != null ? gr.Sim.LocalPlayer : null;
        // Without a local player, the position sits far away, so the flee branch never triggers;
        // lp.Y is used as the world z.
        float px = lp != null ? lp.X : 1e9f, pz = lp != null ? lp.Y : 1e9f;

        // The camera's tile coordinates serve as the centre of both the placement disk and the
        // window.
        float scx = camTx, scz = camTy;

        // The first call places every slot across the whole disk, then zeroes the budget so no
        // slot is placed twice in the same call.
        if (!_initd) { for (int i = 0; i < N_FISH; i++) Place(ref _F[i], scx, scz, false);
                       _initd = true; newMax = 0; }

        // Batch counts restart every call, and each surviving fish appends itself below.
        for (int k = 0; k < SPECIES_N; k++) _n[k] = 0;
        int visible = 0;
        // The window radius of 34 exceeds the largest edge placement radius of 29.4, so a freshly
        // placed fish starts inside the window.
        float fadeR = 34f; float fadeR2 = fadeR * fadeR;
        for (int i = 0; i < N_FISH; i++)
        {
            ref Fish f = ref _F[i];
            float dcx = f.X - scx, dcz = f.Z - scz;
            // 카메라 창(34타일) 밖이면 예산 안에서 창 가장자리로 다시 놓는다.
            if (!f.OnWater || (dcx * dcx + dcz * dcz) > fadeR2)
            {
                // With budget left, the slot is re-placed near the disk edge. If that fails, or
                // the budget is spent, the fish is neither updated nor drawn this call.
                if (newMax > 0) { newMax--; Place(ref f, scx, scz, true);
                                  if (!f.OnWater) continue; }
                else continue;
            }

            // 2.5D 깊이 추종.
            f.SpawnT += dt;
            f.DepthT -= dt;
            // On expiry, the new target is shallow (0.10 to 0.45 m) 30% of the time and deep (1.6
            // to 3.4 m) otherwise; the fish approaches it at DEPTH_LERP.
            if (f.DepthT <= 0f)
            {
                f.DepthT = DEPTH_RETARGET_MIN + (float)_rng.NextDouble() * (DEPTH_RETARGET_MAX - DEPTH_RETARGET_MIN);
                f.DepthTgt = (float)_rng.NextDouble() < DEPTH_SHALLOW_CHANCE
                    ? DEPTH_SHALLOW_MIN + (float)_rng.NextDouble() * (DEPTH_SHALLOW_MAX - DEPTH_SHALLOW_MIN)
                    : DEPTH_DEEP_MIN + (float)_rng.NextDouble() * (DEPTH_DEEP_MAX - DEPTH_DEEP_MIN);
            }
            f.DepthM = Mathf.MoveTowards(f.DepthM, f.DepthTgt, DEPTH_LERP * dt);

            // 몸 앞 1.6m가 뭍인지 본다.
            float dx = f.X - px, dz = f.Z - pz;
            // d2 is the squared distance from the player, compared against FLEE_R squared (42.25).
            float d2 = dx * dx + dz * dz;
            float ltx = f.X + Mathf.Cos(f.RenderH) * LOOK;
            float ltz = f.Z + Mathf.Sin(f.RenderH) * LOOK;
            // Probes one LOOK distance ahead along the drawn heading.
            bool landAhead = !Swimmable(ltx, ltz);

            bool fleeing = false;
            // The branches run in priority order: fleeing beats shore avoidance, which beats
            // wandering.
            if (d2 < FLEE_R * FLEE_R)
            {
                // 플레이어 반대쪽으로 달아나며 깊이 내려간다.
                fleeing = true;
                // Atan2 of the player-to-fish vector points straight away from the player.
                f.Heading = Mathf.Atan2(dz, dx);
                f.TargetH = f.Heading;
                // A flee only raises a shallow target to the top of the deep band, and holds that
                // target for at least 3 s.
                if (f.DepthTgt < DEPTH_DEEP_MIN) { f.DepthTgt = DEPTH_DEEP_MIN; f.DepthT = Mathf.Max(f.DepthT, 3f); }
            }
            else if (landAhead)
            {
                // 좌우 중 물인 쪽으로, 둘 다 같으면 크게 돈다.
                float aL = f.RenderH + 0.9f, aR = f.RenderH - 0.9f;
                // Probes 0.9 rad to the left and right of the drawn heading, at LOOK distance.
                bool wl = Swimmable(f.X + Mathf.Cos(aL) * LOOK, f.Z + Mathf.Sin(aL) * LOOK);
                bool wr = Swimmable(f.X + Mathf.Cos(aR) * LOOK, f.Z + Mathf.Sin(aR) * LOOK);
                // When exactly one side is water, the fish heads there; otherwise it swings 99
                // degrees left or right, depending on whether Phase exceeds π.
                if (wl && !wr) f.Heading = aL;
                else if (wr && !wl) f.Heading = aR;
                else f.Heading = f.RenderH + ((f.Phase > Mathf.PI) ? 1f : -1f) * (99f * Mathf.PI / 180f);
                f.TargetH = f.Heading;
            }
            else
            {
                f.TurnT -= dt;
                // Wandering picks a new goal within ±0.8 rad of the drawn heading every 2 to 6 s.
                if (f.TurnT <= 0f)
                {
                    f.TargetH = f.RenderH + ((float)_rng.NextDouble() - 0.5f) * 1.6f;
                    f.TurnT = 2f + (float)_rng.NextDouble() * 4f;
                }
                f.Heading = f.TargetH;
            }

            // 선회: 초당 최대 회전각.
            float turnRate = (fleeing ? 5.5f : landAhead ? 2.8f : 1.3f) * f.TurnMul;
            // turnRate is in radians per second: 5.5 when fleeing, 2.8 near shore and 1.3
            // otherwise, scaled by TurnMul. A shark placed at the largest size wanders with a turn
            // rate of about 1.3 × 0.45 × 0.55 ≈ 0.32 rad/s.
            f.RenderH = Turn(f.RenderH, f.Heading, turnRate * dt);

            float wagRate = fleeing ? f.WagSpd * 3.2f : f.WagSpd;
            f.Phase += dt * wagRate;
            // Fleeing multiplies speed by 4.5 and tail beat by 3.2.
            float sp = fleeing ? f.Speed * 4.5f : f.Speed;

            float nx = f.X + Mathf.Cos(f.RenderH) * sp * dt;
            float nz = f.Z + Mathf.Sin(f.RenderH) * sp * dt;
            // A step that would land on an unswimmable tile is dropped, so the fish holds its
            // position while the steering turns it.
            if (Swimmable(nx, nz)) { f.X = nx; f.Z = nz; }

            // 꼬리 흔들림만큼 몸을 좌우로 튼다.
            float waYaw = Mathf.Sin(f.Phase) * (fleeing ? 0.18f : 0.08f);
            // Negating RenderH converts the heading angle, measured from +x toward +z, into
            // Unity's yaw, so the mesh's +x nose faces the direction of travel.
            var rot = Quaternion.Euler(0f, (-f.RenderH + waYaw) * Mathf.Rad2Deg, 0f);

            // 2.5D 깊이 오프셋 — 바닥은 FloorY, 위쪽 상한은 수면.
            float fy = WaterTileCache.FloorY(_seed, JsRoundI(f.X), JsRoundI(f.Z));
            // Water column height at the fish, kept at least 0.02 so the divisions and clamps
            // below stay positive.
            float limit = Mathf.Max(0.02f, WaterSurface.SURFACE_Y - fy);
            float sc = f.Size;
            // lift is capped at 88% of the column: with the floor 1 m below the surface, a 2 m
            // target is drawn at 0.88 m.
            float lift = Mathf.Min(f.DepthM, limit * DEPTH_FLOOR_FRAC);   // 바닥으로 묻힘 방지
            float posY = WaterSurface.SURFACE_Y - lift + Mathf.Sin(f.Phase * 0.4f) * 0.015f;
            // Recomputes lift from the bobbed height, clamped at zero, so the alpha and wobble
            // below use the drawn depth.
            lift = Mathf.Max(0f, WaterSurface.SURFACE_Y - posY);
            float sY;   // 렌더 y 스케일
            float alpha;
            // Surface mode draws a flattened silhouette just above the surface and shows depth
            // only as transparency; underwater mode draws the fish at its real depth.
            if (_surfaceMode)
            {
                sY = SIL_YSQ;
                posY = WaterSurface.SURFACE_Y + SIL_LIFT;
                alpha = DepthAlpha(lift);
                // Fish too faint to see are skipped and take no batch slot.
                if (alpha <= 0.004f) continue;   // 보이지 않는 개체는 건너뜀
            }
            else
            {
                sY = 0.45f;
                // 수면과 바닥 사이에 몸이 들어가도록 줄이고 끼운다.
                float halfH = 0.15f * sc * sY, halfT = 0.11f * sc * sY;
                // Shrinks the fish uniformly when its half-heights exceed 75% of the column; for
                // size 1, halfH + halfT is 0.117, so a 0.1 m column gives fit ≈ 0.64.
                float fit = Mathf.Min(1f, limit * 0.75f / Mathf.Max(0.0001f, halfH + halfT));
                if (fit < 1f) { sc *= fit; halfH *= fit; halfT *= fit; }
                // Keeps the top SURFACE_GAP below the surface and the bottom 0.02 above the floor;
                // the floor clamp runs last and wins if both apply.
                if (posY + halfH > WaterSurface.SURFACE_Y - SURFACE_GAP) posY = WaterSurface.SURFACE_Y - SURFACE_GAP - halfH;
                if (posY - halfT < fy + 0.02f) posY = fy + 0.02f + halfT;
                // Fixed alpha in underwater mode, independent of depth.
                alpha = 0.5f;
            }

            // 물결 흔들림: 깊을수록 크게 일렁인다.
            float dd = Mathf.Clamp(lift, 0f, 2.2f);
            // Three sine terms per axis at different frequencies, driven by elapsed time, make the
            // drift irregular, and the amplitude grows with depth.
            float ph = _t;
            float wx = Mathf.Sin(f.X * 1.7f + ph * 1.15f) * 0.5f
                       + Mathf.Cos((f.X + f.Z) * 1.15f + ph * 1.55f) * 0.32f
                       + Mathf.Sin(f.X * 5.4f - ph * 2.6f) * 0.24f;
            float wz = Mathf.Cos(f.Z * 2f - ph * 1f) * 0.5f
                       + Mathf.Cos((f.X + f.Z) * 1.15f + ph * 1.55f) * 0.32f
                       + Mathf.Cos(f.Z * 6f + ph * 2.3f) * 0.24f;
            float wwa = dd * 0.1f * depth;
            var pos = new Vector3(f.X + wx * wwa,
                                  posY,
                                  f.Z + wz * wwa);

            // Appends to the species batch; idx stays below N_FISH because each slot appends at
            // most once.
            int sp2 = f.Species, idx = _n[sp2];
            _mats[sp2][idx] = Matrix4x4.TRS(pos, rot, new Vector3(sc, sc * sY, sc));
            var colH = ViewMaterials.FromHex(f.Hex);
            // Smoothstep fade-in over the first 0.5 s after placement; at 0.25 s it is 0.5.
            float ft = Mathf.Min(1f, f.SpawnT / 0.5f);
            float fadeIn = ft * ft * (3f - 2f * ft);
            _tint[sp2][idx] = new Vector4(colH.r, colH.g, colH.b, fadeIn * alpha);   // RGB=개체 색, A=페이드인×알파.
            // x holds the slot's base phase; the other components stay zero.
            _phase[sp2][idx] = new Vector4(_basePhase[i], 0f, 0f, 0f);
            _n[sp2] = idx + 1;
            visible++;
        }
        // Counted over all species; DebugSpeciesCount reads the per-species counts from the same
        // pass.
        VisibleCount = visible;

        // With nothing visible, no draw call is issued this frame.
        if (visible == 0) return;

        // 카메라 창 전체를 덮는 배치 AABB.
        var bounds = new Bounds(new Vector3(scx, WaterSurface.SURFACE_Y, scz),
                                new Vector3(72f, 4f, 72f));
        // The batch bounds span 72 x 72 around the camera, covering the 34-tile window in both
        // directions with room for the wobble.
        for (int k = 0; k < SPECIES_N; k++)
        {
            // Uploads the whole arrays, but only the first _n[k] instances are drawn.
            if (_n[k] == 0 || _meshes[k] == null) continue;
            _mpb[k].SetVectorArray(ID_FishTint, _tint[k]);
            _mpb[k].SetVectorArray(ID_FishPhase, _phase[k]);
            // Copies the struct, sets the bounds and writes it back, so the ref passed to
            // RenderMeshInstanced carries the new bounds.
            var prp = _rp[k];
            prp.worldBounds = bounds;
            _rp[k] = prp;
            Graphics.RenderMeshInstanced(ref _rp[k], _meshes[k], 0, _mats[k], _n[k]);
        }
    }

    public void Dispose()
    {
        // Destroys only objects this class created, the material and the shared fallback mesh;
        // catalog meshes are only dropped.
        if (_mat != null) { UnityEngine.Object.Destroy(_mat); _mat = null; }
        if (_fallback != null) { UnityEngine.Object.Destroy(_fallback); _fallback = null; }
        for (int k = 0; k < SPECIES_N; k++) _meshes[k] = null;
    }

}

}
