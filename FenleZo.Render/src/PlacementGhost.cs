/*
 * Draws the placement preview each frame while the simulation is placing something, reading the
 * cursor, selection and validity from GameRoot.Sim without changing them. LateUpdate draws the
 * build-range dashes, then picks one branch by selection kind: paint brush, road, fence, wire,
 * door or building. Line-like pieces are built in the shared _v/_idx lists and baked into reusable
 * meshes whose vertices follow terrain height. Box-shaped pieces collect in the _inst matrix
 * buffer and go out as one instanced draw per flush. Materials, base meshes and RenderParams are
 * created on first use by EnsureResources and released in OnDestroy, along with the cached
 * per-blueprint parts meshes.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
// 배치 고스트 — LateUpdate 단일 엔트리.
//
// 영역 경계 대시 + 경로/농장 브러시 링 + 도로 브러시 링 + 핀·전선·도로 꼬리 플레이트·
// 타일 하이라이트 + 건물 배치 고스트(파츠 모델 / 복셀 / 캐시 모델 / 상자 폴백).
//
// 진실 = GameRoot.Sim.PlaceX/PlaceY/PlaceType/PlaceBlueprintId/PlaceFacing/
// PathBrushR/LineAnchor/PlaceValid/ActiveFence(읽기 전용).
// FollowCamera 와 같은 GameObject 에 부착된다.
//
// Graphics.RenderMesh 규약: 이 클래스가 유일한 소유자. RenderParams 캐시 + 색상 MPB 는 변경 시에만 갱신.
[DefaultExecutionOrder(210)]
public sealed class PlacementGhost : MonoBehaviour
{
    /// <summary>
    /// Single live instance; set by Ensure or Awake and cleared in OnDestroy only by the instance
    /// that owns it.
    /// </summary>
    public static PlacementGhost I { get; private set; }

    // ── 색 ──
    private static readonly Color TILE_OK    = Rgba(0x7CFF8A, 0.5f);
    private static readonly Color TILE_BAD   = Rgba(0xFF5050, 0.5f);
    private static readonly Color GHOST_OK   = Rgba(0x9AD8FF, 0.5f);
    private static readonly Color GHOST_BAD  = Rgba(0xFF5A5A, 0.5f);
    private static readonly Color FENCE_GHOST= Rgba(0xE6D3A3, 0.55f);
    private static readonly Color WIRE_GHOST = Rgba(0xFFAE5A, 0.6f);
    private static readonly Color DASH_COL   = Rgba(0xFFFFFF, 0.94f);
    private static readonly Color BRUSH_COL  = Rgba(0xFFFFFF, 0.95f);
    private static readonly Color PIN_COL    = Rgba(0xFFFFFF, 0.95f);
    /// <summary>
    /// Cached shader property id, so SetColor writes the MPB colour without a string lookup.
    /// </summary>
    private static readonly int ID_COLOR = Shader.PropertyToID("_Color");

    // ── 상수 ──
    private const float TILE_HL_XZ = 0.9f;
    private const float TILE_HL_Y = 0.18f, TILE_HL_LIFT = 0.1f;
    private const float PIN_SCALE = 1.2f;
    private const float ROAD_BRUSH_R = 1.5f, ROAD_BRUSH_LIFT = 0.05f, ROAD_BRUSH_INNER = 0.86f;
    private const int ROAD_BRUSH_SEG = 56;
    private const float RANGE_PERIOD = 0.72f, RANGE_DASH_LEN = 0.42f, RANGE_DASH_W = 0.18f, RANGE_LIFT = 0.035f;
    private const float BRUSH_PERIOD = 0.5f, BRUSH_DASH_LEN = 0.28f, BRUSH_DASH_W = 0.1f, BRUSH_LIFT = 0.05f;
    private const float WIRE_Y = 0.07f, WIRE_CORE = 0.3f, WIRE_ARM_W = 0.16f, WIRE_ARM_LEN = 0.5f, WIRE_TH = 0.05f;
    private const float ROAD_PLATE = 0.62f, ROAD_PLATE_TH = 0.05f, ROAD_PLATE_LIFT = 0.04f;

    // ── 지오메트리 캐시(OnDestroy 해제) ──
    private Material _matUnlit, _matDecal, _matOverlay, _matGhost;
    private Mesh _tileBox, _unitBox, _rangeMesh, _brushMesh;
    /// <summary>
    /// Scratch vertex list shared by the range, brush and road-ring builders; each builder clears
    /// it first, so it only ever holds the mesh being built right now.
    /// </summary>
    private readonly List<Vector3> _v = new List<Vector3>(2048);
    private readonly List<int> _idx = new List<int>(3072);
    /// <summary>
    /// Each RenderParams carries its own MaterialPropertyBlock, and the matching _c field on the
    /// next line holds the last colour written to it.
    /// </summary>
    private RenderParams _rpRange, _rpBrush, _rpTile, _rpPin, _rpGhost;
    private Color _cRange, _cBrush, _cTile, _cPin, _cGhost;
    /// <summary>
    /// _shaderMissingLogged keeps the missing-shader warning to one log line, although
    /// EnsureResources retries the shader lookup every frame.
    /// </summary>
    private bool _ready, _shaderMissingLogged;

    // ── 런타임 캐시 ──
    private readonly List<Int2> _lineTiles = new List<Int2>(256);
    /// <summary>
    /// Grid keys of tiles a wire arm may point at: the ghost's own tiles plus existing wire, power
    /// or consumer buildings.
    /// </summary>
    private readonly HashSet<long> _wset = new HashSet<long>();
    /// <summary>
    /// Per-frame dedupe set, so a tile listed twice by the line fill gets only one core block and
    /// one set of arms.
    /// </summary>
    private readonly HashSet<long> _seen = new HashSet<long>();
    /// <summary>
    /// Instance matrices for the current batch; the wire ghost, road tail, voxel ghost and box
    /// fallback each fill it and flush it themselves.
    /// </summary>
    private Matrix4x4[] _inst = new Matrix4x4[512];
    private int _instCount;
    private bool _rangeHas, _brushHas;
    private int _rangeFrame = -1;
    /// <summary>
    /// _seed and _under are captured once per frame in LateUpdate and decide which terrain height
    /// HeightLayers samples.
    /// </summary>
    private int _seed;
    private bool _under;

    // 파츠 블루프린트 배치 프리뷰 캐시: bpId 당 베이크된 Mesh.
    // 수명 규약: OnDestroy 에서 전부 Destroy.
    private struct GhostGeo
    {
        public Mesh M;
        public List<FenleZo.Build.Part> Src; // 원본 파츠 리스트(캐시 키 검증 — bp.Parts 바뀌면 재빌드)
    }
    /// <summary>
    /// Baked parts meshes keyed by blueprint id; a cached null is kept too, meaning that parts list
    /// produced no geometry.
    /// </summary>
    private readonly Dictionary<string, GhostGeo> _partsGhostCache = new Dictionary<string, GhostGeo>();

    /// <summary>
    /// Returns the existing instance, else adopts one found in the scene, else adds a new component
    /// next to the FollowCamera, so at most one is created by this path.
    /// </summary>
    public static PlacementGhost Ensure()
    {
        if (I != null) return I;
        PlacementGhost found = FindAnyObjectByType<PlacementGhost>();
        if (found != null) { I = found; return I; }
        FollowCamera fc = FollowCamera.Ensure(); // 같은 GameObject 에 부착
        I = fc.gameObject.AddComponent<PlacementGhost>();
        return I;
    }

    /// <summary>런타임 캐시 상태 초기화 — 다음 프레임에 사거리 메시를 재빌드한다.</summary>
    public void Hide()
    {
        // Clearing _rangeHas and _brushHas stops the cached meshes from being drawn until they are
        // rebuilt.
        _rangeHas = false;
        _brushHas = false;
        // A negative frame makes the next DrawBuildRange rebuild at once, without waiting out the
        // 15-frame interval.
        _rangeFrame = -1;
    }

    private void Awake()
    {
        // A second copy removes only this component, leaving its GameObject and the first instance
        // untouched.
        if (I != null && I != this) { Destroy(this); return; }
        I = this;
    }

    private void OnDestroy()
    {
        DestroySafe(_tileBox); DestroySafe(_unitBox); DestroySafe(_rangeMesh); DestroySafe(_brushMesh);
        // Parts meshes are owned only by this cache, so they must be destroyed here or they
        // outlive the component.
        foreach (KeyValuePair<string, GhostGeo> e in _partsGhostCache) DestroySafe(e.Value.M);
        _partsGhostCache.Clear();
        DestroySafe(_matUnlit); DestroySafe(_matDecal); DestroySafe(_matOverlay); DestroySafe(_matGhost);
        // The identity check stops a duplicate destroyed in Awake from clearing the real instance.
        if (I == this) I = null;
    }

    private static void DestroySafe(UnityEngine.Object o)
    {
        if (o != null) Destroy(o);
    }

    private void LateUpdate()
    {
        GameRoot g = GameRoot.I;
        FollowCamera fc = FollowCamera.I;
        // Any missing dependency skips the frame silently; nothing is drawn until the game root is
        // ready and a FollowCamera exists.
        if (g == null || !g.Ready || g.Sim == null || fc == null) return;
        FenleZo.Sim.Sim sim = g.Sim;
        if (!sim.Placing || !sim.HasPlaceSelection()) return;
        // Without the shader nothing is created and every frame returns here.
        if (!EnsureResources()) return;
        _seed = g.WorldSeed; _under = fc.Underground;
        // Range dashes are drawn for every selection kind, before any branch can return.
        DrawBuildRange(sim);
        // The manual definition is looked up only without a blueprint; with a blueprint, def stays
        // null and every def-based flag below is false.
        FenleZo.Sim.ManualDef def = string.IsNullOrEmpty(sim.PlaceBlueprintId) ? FenleZo.Sim.BaseDefs.Def(sim.PlaceType) : null;
        if (sim.IsPathPaintMode() || sim.IsFarmPaintMode())
        {
            // Path and farm painting show only the brush ring, with radius held at 0.5 or more and
            // between 12 and 200 dashes.
            DrawBrushRing(sim.PlaceX, sim.PlaceY, Mathf.Max(0.5f, sim.PathBrushR), BRUSH_PERIOD, BRUSH_DASH_LEN, BRUSH_DASH_W, BRUSH_LIFT, 12, 200);
            return;
        }
        float tx = sim.PlaceX, ty = sim.PlaceY;
        bool hasBp = !string.IsNullOrEmpty(sim.PlaceBlueprintId);
        // Roads count as fences here, so they take the fence branch below, but they skip the tile
        // highlight and may draw a tail instead.
        bool isRoad = !hasBp && def != null && def.Road;
        bool isFence = (!hasBp && def != null && def.Fence && !def.Door) || isRoad;
        bool isWire = !hasBp && def != null && def.Wire;
        bool isDoor = !hasBp && def != null && def.Door;
        // The road ring is centred half a tile off the cursor, on the tile middle.
        if (isRoad) DrawRoadBrushRing(tx + 0.5f, ty + 0.5f);
        // Pins depend on the five literal type strings in IsFenceOrDoor, not on def flags, so
        // doors get pins even though they draw nothing else.
        if (!hasBp && IsFenceOrDoor(sim.PlaceType)) DrawPlacePins(sim);
        if (isWire) { DrawWireGhost(sim, tx, ty); return; }
        if (isFence)
        {
            bool paintOnly = isRoad && def.Dirt; // 흙길 = 브러시 링만
            // Non-dirt roads draw a tail of plates from the last path point to the cursor; dirt
            // roads show only the ring.
            if (isRoad && !paintOnly) DrawRoadTail(sim, tx, ty);
            if (!isRoad) DrawTileHighlight(tx, ty, sim.PlaceValid, true);
            return;
        }
        if (isDoor) return; // 문: 고스트·타일 하이라이트 없음
        // Only ordinary buildings reach this point, getting the tile highlight and then the model
        // ghost.
        DrawTileHighlight(tx, ty, sim.PlaceValid, false);
        DrawBuildingGhost(sim, tx, ty, hasBp);
    }

    // ── 영역 경계 대시 (RANGE_REBUILD_FRAMES 마다 재빌드) ──
    private void DrawBuildRange(FenleZo.Sim.Sim sim)
    {
        // Rebuilds on the first call or after 15 frames; a rebuild at frame 100 is next repeated
        // at frame 115, and frames in between redraw the same mesh.
        if (_rangeFrame < 0 || Time.frameCount - _rangeFrame >= RANGE_REBUILD_FRAMES)
        {
            _rangeFrame = Time.frameCount;
            BuildRangeMesh(sim);
        }
        if (!_rangeHas) return;
        SetColor(ref _rpRange, ref _cRange, DASH_COL);
        Graphics.RenderMesh(_rpRange, _rangeMesh, 0, Matrix4x4.identity);
    }

    private const int RANGE_REBUILD_FRAMES = 15;

    private void BuildRangeMesh(FenleZo.Sim.Sim sim)
    {
        _v.Clear(); _idx.Clear();
        List<FenleZo.Sim.CreepBlob> blobs = sim.Base.CreepBlobs();
        for (int bi = 0; bi < blobs.Count; bi++)
        {
            FenleZo.Sim.CreepBlob o = blobs[bi];
            float radius = o.R;
            float arcLen = 6.2831855f * radius;
            // Dash count is the circumference divided by the period, held to 10..220; radius 5
            // gives 31.42/0.72 = 43.6, rounded to 44, while radius 1 gives 8.7, which rounds to 9
            // and is raised to 10.
            int count = Mathf.Max(10, Mathf.Min(220, MathJs.RoundI(arcLen / RANGE_PERIOD)));
            for (int i = 0; i < count; i++)
            {
                float angle = i / (float)count * 3.1415927f * 2f;
                float tx = o.X + Mathf.Cos(angle) * radius;
                float ty = o.Y + Mathf.Sin(angle) * radius;
                // 다른 영역 안쪽에 들어간 경계 점 제거
                bool covered = false;
                for (int j = 0; j < blobs.Count; j++)
                {
                    if (j == bi) continue;
                    FenleZo.Sim.CreepBlob n = blobs[j];
                    // Shrinking the other radius by 0.2% keeps points lying exactly on a shared
                    // edge, so touching areas keep the dashes where they meet.
                    float nr = n.R * 0.998f;
                    float ndx = tx - n.X, ndy = ty - n.Y;
                    if (ndx * ndx + ndy * ndy < nr * nr) { covered = true; break; }
                }
                if (covered) continue;
                AddDash(o.X, o.Y, radius, angle, RANGE_DASH_LEN, RANGE_DASH_W, RANGE_LIFT);
            }
        }
        // With no areas, or every point covered, _rangeHas is false, and DrawBuildRange skips the
        // draw even though an empty mesh is baked.
        _rangeHas = _idx.Count > 0;
        if (_rangeMesh == null) _rangeMesh = NewDynMesh("RF_PlaceRange");
        Bake(_rangeMesh);
    }

    // ── 반경 대시 링(경로·농장 브러시) ──
    private void DrawBrushRing(float cx, float cy, float r, float period, float dashLen, float dashW, float lift, int minCount, int maxCount)
    {
        _v.Clear(); _idx.Clear();
        // Same count rule as the range dashes with caller limits; radius 2 with period 0.5 gives
        // 12.57/0.5 = 25.1, rounded to 25 dashes.
        int count = Mathf.Max(minCount, Mathf.Min(maxCount, MathJs.RoundI(6.2831855f * r / period)));
        for (int i = 0; i < count; i++)
            AddDash(cx, cy, r, i / (float)count * 3.1415927f * 2f, dashLen, dashW, lift);
        _brushHas = _idx.Count > 0;
        if (_brushMesh == null) _brushMesh = NewDynMesh("RF_PlaceBrush");
        Bake(_brushMesh);
        // The mesh is baked even when empty, so a stale ring never stays in it.
        if (!_brushHas) return;
        SetColor(ref _rpBrush, ref _cBrush, BRUSH_COL);
        Graphics.RenderMesh(_rpBrush, _brushMesh, 0, Matrix4x4.identity);
    }

    // 도로 브러시 링 — 56분할 중 한 칸 걸러 채운 고리(바깥 1.5 / 안쪽 1.5*0.86), y=실질 높이+0.05.
    private void DrawRoadBrushRing(float cx, float cy)
    {
        _v.Clear(); _idx.Clear();
        float outerR = ROAD_BRUSH_R;
        float innerR = outerR * ROAD_BRUSH_INNER;
        // The step is 2π/56, about 0.112 rad; the loop advances two steps and fills one, giving 28
        // quads with equal gaps between them.
        float step = (float)(Math.PI * 2 / ROAD_BRUSH_SEG);
        for (int i = 0; i < ROAD_BRUSH_SEG; i += 2)
        {
            float a0 = i * step, a1 = (i + 1) * step;
            float co0 = Mathf.Cos(a0), si0 = Mathf.Sin(a0), co1 = Mathf.Cos(a1), si1 = Mathf.Sin(a1);
            int b = _v.Count;
            // Each corner samples terrain on its own, so the ring follows slopes instead of lying
            // on one flat plane.
            Corner(cx + co0 * outerR, cy + si0 * outerR, ROAD_BRUSH_LIFT); // 0 o0
            Corner(cx + co0 * innerR, cy + si0 * innerR, ROAD_BRUSH_LIFT); // 1 i0
            Corner(cx + co1 * outerR, cy + si1 * outerR, ROAD_BRUSH_LIFT); // 2 o1
            Corner(cx + co1 * innerR, cy + si1 * innerR, ROAD_BRUSH_LIFT); // 3 i1
            _idx.Add(b); _idx.Add(b + 2); _idx.Add(b + 1); _idx.Add(b + 1); _idx.Add(b + 2); _idx.Add(b + 3);
        }
        if (_brushMesh == null) _brushMesh = NewDynMesh("RF_PlaceBrush");
        Bake(_brushMesh);
        SetColor(ref _rpBrush, ref _cBrush, BRUSH_COL);
        Graphics.RenderMesh(_rpBrush, _brushMesh, 0, Matrix4x4.identity);
    }

    // ── 울타리/문 앵커 핀 ──
    private void DrawPlacePins(FenleZo.Sim.Sim sim)
    {
        SetColor(ref _rpPin, ref _cPin, PIN_COL);
        // Pins take only the camera's yaw, so they turn to face the viewer horizontally and never
        // tilt; without a camera they keep yaw 0.
        float yaw = FollowCamera.I != null && FollowCamera.I.Cam != null ? FollowCamera.I.Cam.transform.eulerAngles.y : 0f;
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        PutPin(sim.PlaceX, sim.PlaceY, q);
        // While a line is being dragged, the start anchor also gets a pin, marking both ends.
        if (sim.LineAnchor != null) PutPin(sim.LineAnchor.Value.X, sim.LineAnchor.Value.Y, q);
    }

    private void PutPin(float gx, float gy, Quaternion q)
    {
        float h = HeightLayers(gx, gy);
        // Height is terrain layers times HEIGHT_UNIT plus 0.71, so the pin stays at a fixed height
        // above the ground under it.
        Vector3 p = new Vector3(gx, h * RenderConst.HEIGHT_UNIT + 0.66f + 0.05f, gy); // 핀 기준 높이 0.66 + 띄움 0.05
        Graphics.RenderMesh(_rpPin, GizmoGeo.PlacePin, 0, Matrix4x4.TRS(p, q, Vector3.one * PIN_SCALE));
    }

    // ── 전선 고스트 — 타일당 중심 블록 1 + 연결된 이웃 방향 팔 ──
    private void DrawWireGhost(FenleZo.Sim.Sim sim, float tx, float ty)
    {
        _lineTiles.Clear();
        // With an anchor, the tile run from the anchor to the cursor is filled in; otherwise only
        // the cursor tile is drawn, rounded to whole tiles.
        if (sim.LineAnchor != null) FenleZo.Sim.BaseDefs.FenceLineTilesInto(_lineTiles, sim.LineAnchor.Value.X, sim.LineAnchor.Value.Y, tx, ty);
        else _lineTiles.Add(new Int2 { X = MathJs.RoundI(tx), Y = MathJs.RoundI(ty) });
        _wset.Clear();
        for (int i = 0; i < _lineTiles.Count; i++) _wset.Add(Key(_lineTiles[i].X, _lineTiles[i].Y));
        List<FenleZo.Sim.Building> bldgs = sim.Base.Buildings;
        for (int bi = 0; bi < bldgs.Count; bi++)
        {
            FenleZo.Sim.ManualDef bd = FenleZo.Sim.BaseDefs.Def(bldgs[bi].Type);
            // Only buildings that carry wire, produce or draw power, or are consumers count as
            // connection targets, keyed by their rounded grid position.
            if (bd == null || (!bd.Wire && bd.Power == 0 && !bd.Consumer)) continue;
            _wset.Add(Key(MathJs.RoundI(bldgs[bi].Gx), MathJs.RoundI(bldgs[bi].Gy)));
        }
        _instCount = 0;
        _seen.Clear();
        for (int i = 0; i < _lineTiles.Count; i++)
        {
            int lx = _lineTiles[i].X, ly = _lineTiles[i].Y;
            if (!_seen.Add(Key(lx, ly))) continue;
            float h = HeightLayers(lx, ly) * RenderConst.HEIGHT_UNIT + WIRE_Y;
            PutBox(lx, h, ly, WIRE_CORE, WIRE_TH, WIRE_CORE);
            // Each of the four sides gets an arm only if the neighbour tile is in _wset, so a
            // straight run shows continuous bars and isolated tiles show a bare core.
            PutArm(lx, ly, h, 1, 0); PutArm(lx, ly, h, -1, 0); PutArm(lx, ly, h, 0, 1); PutArm(lx, ly, h, 0, -1);
        }
        FlushInstances(WIRE_GHOST);
    }

    private void PutArm(int lx, int ly, float y, int dx, int dy)
    {
        if (!_wset.Contains(Key(lx + dx, ly + dy))) return;
        bool ew = dx != 0;
        // The arm centre sits 0.25 toward the neighbour and is 0.5 long, so it spans from the tile
        // centre to the shared tile edge, where the neighbour's arm meets it.
        PutBox(lx + dx * 0.25f, y, ly + dy * 0.25f, ew ? WIRE_ARM_LEN : WIRE_ARM_W, WIRE_TH, ew ? WIRE_ARM_W : WIRE_ARM_LEN);
    }

    // ── 도로 꼬리 — 마지막 경로점에서 커서까지 1/4 간격 플레이트 ──
    private void DrawRoadTail(FenleZo.Sim.Sim sim, float tx, float ty)
    {
        FenleZo.Sim.Building f = sim.ActiveFence;
        bool hasPath = f != null && f.Path != null && f.Path.Count > 0;
        float lx = tx, ly = ty;
        // Without a stored path the start equals the cursor, so the tail collapses onto the cursor
        // tile.
        if (hasPath) { Vec2 l = f.Path[f.Path.Count - 1]; lx = l.X; ly = l.Y; }
        _instCount = 0;
        // Distance is held at 1 or more, so even a zero-length tail draws several plates.
        float dist = Mathf.Max(1, Mathf.Sqrt((tx - lx) * (tx - lx) + (ty - ly) * (ty - ly)));
        // Four plates per tile, ends included; distance 2.3 gives ceil(9.2) = 10 steps and 11
        // plates about 0.23 apart, while zero distance gives 4 steps and 5 plates stacked on one
        // spot.
        int steps = Mathf.Max(1, Mathf.CeilToInt(dist * 4));
        for (int i = 0; i <= steps; i++)
        {
            float t = steps != 0 ? i / (float)steps : 0;
            float px = lx + (tx - lx) * t, py = ly + (ty - ly) * t;
            // The higher of two samples half a tile apart keeps a plate from sinking into a slope
            // between them.
            float yWorld = Mathf.Max(HeightLayers(px, py), HeightLayers(px + 0.5f, py + 0.5f)) * RenderConst.HEIGHT_UNIT + ROAD_PLATE_LIFT;
            PutBox(px, yWorld, py, ROAD_PLATE, ROAD_PLATE_TH, ROAD_PLATE);
        }
        FlushInstances(FENCE_GHOST);
    }

    // ── 타일 하이라이트 — 평면 박스 1개 ──
    private void DrawTileHighlight(float tx, float ty, bool valid, bool fence)
    {
        // Fence highlights use the higher of two samples, like the road plates; building
        // highlights use only the cursor sample.
        float cy = fence
            ? Mathf.Max(HeightLayers(tx, ty), HeightLayers(tx + 0.5f, ty + 0.5f))
            : HeightLayers(tx, ty);
        Color col = valid ? TILE_OK : TILE_BAD;
        Vector3 center = new Vector3(tx, cy * RenderConst.HEIGHT_UNIT + TILE_HL_LIFT, ty);
        SetColor(ref _rpTile, ref _cTile, col);
        Graphics.RenderMesh(_rpTile, _tileBox, 0, Matrix4x4.TRS(center, Quaternion.identity, Vector3.one));
    }

    // ── 건물 고스트 ──
    private void DrawBuildingGhost(FenleZo.Sim.Sim sim, float tx, float ty, bool hasBp)
    {
        // The whole building ghost shares one base height taken at the cursor, so the footprint is
        // not fitted to sloped ground.
        float yBase = HeightLayers(tx, ty) * RenderConst.HEIGHT_UNIT;
        Color col = sim.PlaceValid ? GHOST_OK : GHOST_BAD;
        if (hasBp)
        {
            // 블루프린트 프리뷰 — 파츠 블루프린트면 파츠 모델 고스트, 아니면 복셀 고스트. 머티리얼 색 1톤만
            FenleZo.Build.Blueprint bp = FenleZo.Build.SkinRegistry.GetBlueprint(sim.PlaceBlueprintId);
            // An unknown blueprint id draws nothing, not even the fallback box.
            if (bp == null) return;
            if (FenleZo.Build.BlueprintExt.IsPartsBlueprint(bp))
            {
                // ① 파츠 모델 — 베이크된 메시 + 색조 MPB
                Mesh partsGhostMesh = PartsGhostMesh(sim.PlaceBlueprintId, bp.Parts);
                if (partsGhostMesh == null) return;
                SetColor(ref _rpGhost, ref _cGhost, col);
                // PlaceFacing is read in radians and turned into degrees for the Y-axis rotation.
                Quaternion gq = Quaternion.AngleAxis(sim.PlaceFacing * Mathf.Rad2Deg, Vector3.up);
                Graphics.RenderMesh(_rpGhost, partsGhostMesh, 0, Matrix4x4.TRS(new Vector3(tx, yBase, ty), gq, Vector3.one));
            }
            else if (bp.Voxels != null && bp.Voxels.Count > 0)
            {
                // ② 복셀 고스트 — 셀 크기 cs, 그리드 중심 기준 PlaceFacing 회전
                float cs = FenleZo.Build.VoxelScale.VoxelCellWorld(bp.Vscale), g0 = ((bp.Grid ?? 12) - 1) * 0.5f;
                float ct = Mathf.Cos(sim.PlaceFacing), st = Mathf.Sin(sim.PlaceFacing);
                _instCount = 0;
                Quaternion cubeQ = Quaternion.AngleAxis(sim.PlaceFacing * Mathf.Rad2Deg, Vector3.up);
                for (int i = 0; i < bp.Voxels.Count; i++)
                {
                    FenleZo.Build.Voxel v = bp.Voxels[i];
                    float ox = v.X - g0, oz = v.Y - g0;
                    // A rotation about Y matching cubeQ; facing 0 leaves offsets unchanged, and
                    // facing π/2 moves offset (1, 0) to (0, -1).
                    float wx = ox * ct + oz * st, wz = -ox * st + oz * ct;
                    // v.Z is the vertical layer; the +0.5 puts each cube's centre mid-layer so
                    // layer 0 rests on the ground.
                    PutBoxRot(tx + wx * cs, yBase + (v.Z + 0.5f) * cs, ty + wz * cs,
                        cs, cs, cs, cubeQ);
                }
                FlushInstances(col);
            }
            return;
        }
        // 블루프린트 없는 건물 — 캐시된 모델(Solid/Glow/Glass)을 반투명으로, 없으면 상자 폴백
        BuildingsRoot br = BuildingsRoot.I;
        // A cached building model is tried first; the entry may have any mix of solid, glow and
        // glass meshes, all drawn with the same tint.
        BuildingMeshCache.Entry gemsEntry = br != null ? br.GetGhostEntry(sim.PlaceType, tx, ty) : null;
        if (gemsEntry != null)
        {
            Vector3 gp = new Vector3(tx, yBase, ty);
            SetColor(ref _rpGhost, ref _cGhost, col);
            if (gemsEntry.Solid != null)
                Graphics.RenderMesh(_rpGhost, gemsEntry.Solid, 0, Matrix4x4.TRS(gp, Quaternion.identity, Vector3.one));
            if (gemsEntry.Glow != null)
                Graphics.RenderMesh(_rpGhost, gemsEntry.Glow, 0, Matrix4x4.TRS(gp, Quaternion.identity, Vector3.one));
            if (gemsEntry.Glass != null)
                Graphics.RenderMesh(_rpGhost, gemsEntry.Glass, 0, Matrix4x4.TRS(gp, Quaternion.identity, Vector3.one));
            // When the entry has no meshes at all, control falls through to the box fallback
            // below.
            if (gemsEntry.Solid != null || gemsEntry.Glow != null || gemsEntry.Glass != null) return; // 진짜 모델 우선, 폴백은 진짜 모델 없을 때만
        }
        BuildingShape shape = BuildingArt.ShapeOf(sim.PlaceType);
        _instCount = 0;
        // The fallback is a floor box whose bottom sits on the ground, plus a roof box only when
        // the shape has roof height.
        PutBox(tx, yBase + shape.FloorH * 0.5f, ty, shape.FloorScaleXZ, shape.FloorH, shape.FloorScaleXZ);
        if (shape.RoofH > 0) PutBox(tx, yBase + shape.RoofOfsY + shape.RoofH * 0.5f, ty, shape.RoofScaleXZ, shape.RoofH, shape.RoofScaleXZ);
        FlushInstances(col);
    }

    // 캐시 키=bpId, Src 리스트 참조 동등 검증으로 bp.Parts 교체 시 재빌드.
    private Mesh PartsGhostMesh(string bpId, List<FenleZo.Build.Part> parts)
    {
        GhostGeo cached;
        // A hit needs the same id and the very same list object; a new Parts list rebuilds, while
        // edits inside the same list reuse the cached mesh.
        if (_partsGhostCache.TryGetValue(bpId, out cached) && ReferenceEquals(cached.Src, parts)) return cached.M;
        // On a miss, cached is either the stale entry or default with a null mesh; DestroySafe
        // copes with both.
        DestroySafe(cached.M);
        FenleZo.Render.Builder3D.MeshBuf mb = FenleZo.Render.Builder3D.PartMesh.BuildPartsModelGeometry(parts, "solid", true, true);
        Mesh m = null;
        if (mb != null && mb.VertCount > 0)
        {
            // A build with no vertices leaves m null, and that null is stored so the same list is
            // not rebuilt every frame.
            m = mb.ToMesh(null, true, true);
            m.name = "RF_PartsGhost:" + bpId;
            m.hideFlags = HideFlags.DontSave;
        }
        _partsGhostCache[bpId] = new GhostGeo { M = m, Src = parts }; // null 도 캐시 — 재시도 폭주 방지
        return m;
    }

    // ── 버퍼 출력 (공통: 사거리/브러시) ──
    private void AddDash(float cx, float cy, float r, float angle, float length, float width, float yOffset)
    {
        // Builds one quad centred on the circle at the given angle, stretched along the tangent by
        // length and across the radius by width.
        float cosA = Mathf.Cos(angle), sinA = Mathf.Sin(angle);
        float tx = -sinA, ty = cosA; // tangent = (-sin, cos)
        float nx = cosA, ny = sinA;  // radial normal = (cos, sin)
        float wx = cx + nx * r, wy = cy + ny * r;
        float halfLen = length * 0.5f, halfW = width * 0.5f;
        int b = _v.Count;
        // Corner order is back-inner, front-inner, back-outer, front-outer; the index pattern
        // below joins them into two triangles, 0-2-1 and 1-2-3.
        Corner(wx - tx * halfLen - nx * halfW, wy - ty * halfLen - ny * halfW, yOffset);
        Corner(wx + tx * halfLen - nx * halfW, wy + ty * halfLen - ny * halfW, yOffset);
        Corner(wx - tx * halfLen + nx * halfW, wy - ty * halfLen + ny * halfW, yOffset);
        Corner(wx + tx * halfLen + nx * halfW, wy + ty * halfLen + ny * halfW, yOffset);
        _idx.Add(b); _idx.Add(b + 2); _idx.Add(b + 1); _idx.Add(b + 1); _idx.Add(b + 2); _idx.Add(b + 3);
    }

    private void Corner(float tx, float ty, float yOffset)
    {
        // The height is sampled at every corner, so dashes drape over the terrain and need no
        // per-mesh transform.
        _v.Add(new Vector3(tx, HeightLayers(tx, ty) * RenderConst.HEIGHT_UNIT + yOffset, ty));
    }

    // 실질 높이(층 단위). 시드 없으면 0
    private float HeightLayers(float tx, float ty)
    {
        if (_seed == 0) return 0f;
        // Underground view samples GroundHeightAt and surface view samples HeightAt, both in
        // layers that callers scale by HEIGHT_UNIT.
        return _under ? (float)WorldGen.GroundHeightAt(_seed, tx, ty) : (float)WorldGen.HeightAt(_seed, tx, ty);
    }

    // 박스 인스턴스 버퍼(단색)
    private void PutBox(float x, float y, float z, float sx, float sy, float sz)
    {
        PutBoxRot(x, y, z, sx, sy, sz, Quaternion.identity);
    }

    // 회전 포함 박스 인스턴스 — 버퍼는 8192 까지 두 배로 늘리고, 초과분은 버린다
    private void PutBoxRot(float x, float y, float z, float sx, float sy, float sz, Quaternion rot)
    {
        if (_instCount >= _inst.Length)
        {
            // Capacity doubles 512, 1024, 2048, 4096, 8192; after that each further box is dropped
            // without notice.
            if (_inst.Length >= 8192) return;
            Array.Resize(ref _inst, _inst.Length * 2);
        }
        _inst[_instCount++] = Matrix4x4.TRS(new Vector3(x, y, z), rot, new Vector3(sx, sy, sz));
    }

    /// <summary>
    /// Every instanced batch shares _rpGhost, so the colour is set right before the draw, and
    /// resetting the count leaves the buffer ready for the next batch.
    /// </summary>
    private void FlushInstances(Color col)
    {
        if (_instCount == 0) return; // 빈 버퍼는 그리지 않음
        SetColor(ref _rpGhost, ref _cGhost, col);
        Graphics.RenderMeshInstanced(_rpGhost, _unitBox, 0, _inst, _instCount);
        _instCount = 0;
    }

    private void Bake(Mesh m)
    {
        m.Clear();
        m.SetVertices(_v);
        // Bounds are not computed from the triangles because the fixed huge box below replaces
        // them anyway.
        m.SetTriangles(_idx, 0, false);
        m.RecalculateNormals();
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f); // 컬링 방지용 큰 bounds
    }

    private static Mesh NewDynMesh(string name)
    {
        Mesh m = new Mesh { name = name, hideFlags = HideFlags.DontSave };
        // Marks the mesh for frequent rewriting, since the range mesh is rebuilt every 15 frames
        // and the brush mesh every frame it is drawn.
        m.MarkDynamic();
        return m;
    }

    // 색상 MPB 는 변경 시에만 갱신
    private static void SetColor(ref RenderParams rp, ref Color cur, in Color c)
    {
        // Skipping equal colours avoids rewriting the block when the same kind of ghost stays
        // selected frame after frame.
        if (cur == c) return;
        cur = c;
        rp.matProps.SetColor(ID_COLOR, c);
    }

    /// <summary>
    /// x goes into the high 32 bits and y, widened as unsigned, into the low 32, so negative y
    /// cannot spill into x; Key(1, -1) is 0x1_FFFFFFFF, and every int pair gets its own key.
    /// </summary>
    private static long Key(int x, int y) { return ((long)x << 32) ^ (uint)y; }

    private static bool IsFenceOrDoor(string t)
    {
        return t == "fence_wood" || t == "fence_stone" || t == "fence_copper" || t == "fence_iron" || t == "door";
    }

    private static Color Rgba(int hex, float a)
    {
        // The colour comes from MeshBuf.HexLin and only its alpha is replaced.
        Color c = FenleZo.Render.Builder3D.MeshBuf.HexLin(hex);
        c.a = a;
        return c;
    }

    // ── 초기화 ──
    private bool EnsureResources()
    {
        // Resources are built once; after success later calls return at once.
        if (_ready) return true;
        Shader sh = Shader.Find("FenleZo/PlacementGhost");
        if (sh == null)
        {
            if (!_shaderMissingLogged)
            {
                _shaderMissingLogged = true;
                Debug.LogWarning("[PlacementGhost] 셰이더 'FenleZo/PlacementGhost'를 찾지 못했습니다 — 고스트를 그리지 않습니다.");
            }
            return false;
        }
        // 머티리얼 4종: Unlit·Decal(오프셋 바이어스)·Overlay(ZTest Always)·Ghost(인스턴싱)
        _matUnlit = MakeMat(sh, "RF_Ghost_Unlit", 0, 4, 0f, 0f);
        _matDecal = MakeMat(sh, "RF_Ghost_Decal", 0, 4, -1f, -2f);
        _matOverlay = MakeMat(sh, "RF_Ghost_Overlay", 0, 8, 0f, 0f);
        _matGhost = MakeMat(sh, "RF_Ghost_Lambert", 1, 4, 0f, 0f);
        // Instancing is enabled only on this material, the only one used with RenderMeshInstanced.
        _matGhost.enableInstancing = true;
        // 지오메트리: 타일 하이라이트용 평면 박스 + 인스턴스용 단위 박스
        _tileBox = FenleZo.Render.Builder3D.PrimGeo.Box(TILE_HL_XZ, TILE_HL_Y, TILE_HL_XZ).ToMesh(null, true, true);
        _tileBox.name = "RF_GhostTile"; _tileBox.hideFlags = HideFlags.DontSave;
        // A unit cube, so each instance matrix's scale is the box's actual size in world units.
        _unitBox = FenleZo.Render.Builder3D.PrimGeo.Box(1.0, 1.0, 1.0).ToMesh(null, true, true);
        _unitBox.name = "RF_GhostUnitBox"; _unitBox.hideFlags = HideFlags.DontSave;
        Bounds wb = new Bounds(Vector3.zero, Vector3.one * 100000f);
        _rpRange = NewRp(_matDecal, wb);
        _rpBrush = NewRp(_matDecal, wb);
        _rpTile = NewRp(_matUnlit, wb);
        _rpPin = NewRp(_matOverlay, wb);
        _rpGhost = NewRp(_matGhost, wb);
        // Setting every cached colour to clear makes each SetColor call below see a change and
        // write the block, since none of the defaults is clear.
        _cRange = _cBrush = _cTile = _cPin = _cGhost = Color.clear; // 최초 1회 강제 갱신 유도
        SetColor(ref _rpRange, ref _cRange, DASH_COL);
        SetColor(ref _rpBrush, ref _cBrush, BRUSH_COL);
        SetColor(ref _rpTile, ref _cTile, TILE_OK);
        SetColor(ref _rpPin, ref _cPin, PIN_COL);
        SetColor(ref _rpGhost, ref _cGhost, GHOST_OK);
        _ready = true;
        return true;
    }

    private static Material MakeMat(Shader sh, string name, float mode, float zTest, float offFactor, float offUnits)
    {
        // HideAndDontSave keeps these runtime materials out of the hierarchy and out of saved
        // data; OnDestroy destroys them explicitly.
        Material m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
        m.SetFloat("_Mode", mode);
        m.SetFloat("_ZTestOp", zTest);
        m.SetFloat("_OffFactor", offFactor);
        m.SetFloat("_OffUnits", offUnits);
        return m;
    }

    private static RenderParams NewRp(Material m, in Bounds b)
    {
        // Each RenderParams gets its own property block, so a colour set on one draw kind never
        // leaks into another; shadows are off in both directions and the huge bounds stop culling.
        return new RenderParams(m)
        {
            receiveShadows = false,
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            worldBounds = b,
            matProps = new MaterialPropertyBlock()
        };
    }
}
}
