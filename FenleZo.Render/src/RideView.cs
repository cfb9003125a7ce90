using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;
using FenleZo.Build;
using FenleZo.Render.Builder3D;
using FenleZo.Sim;

namespace FenleZo.Render
{
    /// <summary>
    /// "빌더에서 만든 탈것 모델에 실제로 올라타는" 렌더러.
    ///
    /// 1) BUILD — 무엇에 올라탈 수 있나?
    ///    Blueprint가 파츠 모드일 때는 PartMesh.BuildPartsModelGeometry("all",...)가 만든 MeshBuf를 (A) 밑면을 0으로 → (B) 수직 AO → (C) ToMesh 로 굳힌다.
    ///    블록 모드일 때는 VoxelItemMesh.Build로 만들고 복셀 범위의 중심을 맞춘다.
    ///
    /// 2) POSE — 어디에 올려놓나?
    ///    로컬 플레이어는 PhysWorld.Ride가 그 프레임 실제로 적용한 자세를 쓰고,
    ///    다른 플레이어는 보간한 타일 위치 + 수면/지면 높이 + 바라보는 방향을 쓴다.
    ///
    /// 3) DRAW — 원본 파츠의 로컬 좌표가 그대로 미니어처의 로컬 좌표가 된다.
    ///    모델 밑면이 수면/지면에 놓인다. 모델의 가장 높은 발판 파츠 윗면을 deck 기준으로 측정한다.
    ///
    /// 캐시 키는 Blueprint 참조 — 같은 id라도 Blueprint 참조가 바뀌면 다시 굽는다.
    /// </summary>
    public sealed class RideView
    {
        /// <summary>
        /// One view object per player, reused across frames so the renderer and transform are never
        /// rebuilt while the player keeps riding.
        /// </summary>
        readonly Dictionary<Character, Entry> _live = new Dictionary<Character, Entry>(2);
        readonly List<Character> _stale = new List<Character>(2);
        readonly Transform _parent;
        static Material _mat;

        /// <summary>Sync 호출 수(진단).</summary>
        public static int DebugSyncCount { get; private set; }
        public static int DebugDrawnCount { get; private set; }

        public RideView(Transform parent) { _parent = parent; _inst = this; }

        /// <summary>매 프레임, FollowPlayerView.LateUpdate 직후 호출.</summary>
        public void Sync(Sim.Sim sim, float alpha, int seed)
        {
            DebugSyncCount++;
            int drawn = 0;
            // Both flags start false each frame. Used means the player was posed and drawn this
            // frame. Alive means the player is still in sim.Players. An entry that ends the frame
            // with Alive still false is destroyed below.
            foreach (var kv in _live) { kv.Value.Used = false; kv.Value.Alive = false; }

            IReadOnlyList<Character> pls = sim.Players;
            for (int i = 0; i < pls.Count; i++)
            {
                Character c = pls[i];
                // A listed player whose ride was dropped is still Alive, so their view object is
                // kept and only hidden.
                if (_live.ContainsKey(c)) _live[c].Alive = true;
                if (c.RideBp == null) continue;

                Baked b = Get(c.RideBp);
                // An empty bake (no vertices, no non-mount voxels) yields a null Mesh, and that
                // player gets no view this frame.
                if (b.Mesh == null) continue;
                if (!TryPose(sim, c, alpha, seed, out Vector3 pos, out Quaternion rot)) continue;

                if (!_live.TryGetValue(c, out Entry en)) { en = Spawn(); _live[c] = en; }
                en.Alive = true;

                // Baked entries are shared through the static cache, so the old mesh here is only
                // swapped out, never destroyed. The cache owns it.
                if (!ReferenceEquals(en.Shown, b))          // id가 바뀌었으면 메쉬 한 번만 갈아끼운다(공유 캐시이므로 Destroy 금지)
                {
                    en.Mf.sharedMesh = b.Mesh;
                    en.Shown = b;
                }
                // 로컬 플레이어는 PhysWorld.Ride가 그 프레임 실제로 적용한 자세를 그대로 받는다.
                en.Tr.SetPositionAndRotation(pos, rot);
                // The enabled check skips a renderer state write on every steady frame.
                if (!en.Mr.enabled) en.Mr.enabled = true;
                en.Used = true;
                drawn++;
            }
            DebugDrawnCount = drawn;

            _stale.Clear();
            foreach (var kv in _live)
            {
                Entry en = kv.Value;
                if (!en.Used && en.Mr.enabled) en.Mr.enabled = false;       // 안 탐 — 끄기만, 파괴 X(다음 프레임 다시 켠다)
                if (!en.Alive) _stale.Add(kv.Key);                          // 접속 종료
            }
            // Removal waits until enumeration of _live has finished, because changing a Dictionary
            // while enumerating it throws.
            for (int i = 0; i < _stale.Count; i++) { Kill(_live[_stale[i]].Tr.gameObject); _live.Remove(_stale[i]); }
            _stale.Clear();
        }

        Entry Spawn()
        {
            var go = new GameObject("RideView");
            go.transform.SetParent(_parent, false);
            var en = new Entry { Tr = go.transform, Mf = go.AddComponent<MeshFilter>(), Mr = go.AddComponent<MeshRenderer>() };
            // Every view shares one material, so all rides can batch together and no per-view copy
            // is made.
            en.Mr.sharedMaterial = SharedMaterial();
            en.Mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            en.Mr.enabled = false;                                  // Sync가 자세를 잡은 뒤 켠다
            return en;
        }

        static Material SharedMaterial()
        {
            if (_mat != null) return _mat;
            Shader sh = Shader.Find("FenleZo/BuilderPart");
            if (sh == null)
            {
                Debug.LogError("[RideView] 셰이더 'FenleZo/BuilderPart' 를 못 찾았다 — BuildFixups.CUSTOM_SHADERS 확인");
                // The fallback keeps rides visible with URP Lit rather than drawing nothing. The
                // error is logged on each call that finds the shader missing.
                sh = ViewMaterials.UrpLit;
            }
            _mat = new Material(sh) { name = "rf-ride", hideFlags = HideFlags.DontSave };
            return _mat;
        }

        // ───────────────────────────────────── BUILD ─────────────────────────────────────

        /// <summary>Blueprint 참조 → 구운 탈것 뷰.</summary>
        static readonly Dictionary<Blueprint, Baked> _cache = new Dictionary<Blueprint, Baked>(8, ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Starts at -1 so the first Get always clears and adopts the current epoch.
        /// </summary>
        static int _cacheEpoch = -1;

        /// <summary>지울 키 목록 — <see cref="_cache"/>를 열거하며 바로 지우면 InvalidOperation이라.</summary>
        static readonly List<Blueprint> _evict = new List<Blueprint>(CACHE_CAP);
        const int CACHE_CAP = 8;

        /// <summary>디버그 조회용 현재 인스턴스.</summary>
        static RideView _inst;

        /// <summary>
        /// Cache lookup by Blueprint reference, so blueprints sharing an id (or a null id) keep
        /// separate meshes and an edited blueprint that keeps its id is rebaked.
        /// </summary>
        static Baked Get(Blueprint bp)
        {
            int epo = SkinRegistry.SkinEpoch();                // 스킨 폴더 감시자가 skin 규칙을 다시 읽는 epoch 전환(외부 리소스가 디스크에서 바뀜)
            // A skin epoch change makes every baked mesh out of date, so the whole cache is
            // dropped before the lookup.
            if (epo != _cacheEpoch) { _cacheEpoch = epo; ClearCache(); }
            if (_cache.TryGetValue(bp, out Baked b)) return b;   // 같은 Blueprint면 구운 메쉬 재사용
            if (_cache.Count >= CACHE_CAP) EvictUnshown();  // 예산 상한 — 꽉 차면 어떤 뷰에도 보이지 않는 것만 비운다(근원적 유출 가드)
            // Baked entries may come back with a null Mesh. They are still cached, so an empty
            // blueprint is not rebaked every frame.
            b = bp.IsPartsBlueprint() ? BakeParts(bp) : BakeVoxels(bp);
            _cache[bp] = b;
            return b;
        }

        /// <summary>캐시 전부 폐기(스킨 갈아끼우기 epoch)</summary>
        static void ClearCache()
        {
            _evict.Clear();
            foreach (KeyValuePair<Blueprint, Baked> kv in _cache) { Destroy(kv.Value); _evict.Add(kv.Key); }
            for (int i = 0; i < _evict.Count; i++) _cache.Remove(_evict[i]);
            _evict.Clear();
        }

        /// <summary>예산 상한 — 어떤 뷰에도 걸려 있지 않은 캐시 엔트리만 폐기</summary>
        static void EvictUnshown()
        {
            _evict.Clear();
            foreach (KeyValuePair<Blueprint, Baked> kv in _cache)
            {
                bool shown = false;
                if (_inst != null)
                    foreach (Entry en in _inst._live.Values)
                        if (ReferenceEquals(en.Shown, kv.Value)) { shown = true; break; }
                if (!shown) { Destroy(kv.Value); _evict.Add(kv.Key); }
            }
            for (int i = 0; i < _evict.Count; i++) _cache.Remove(_evict[i]);
            _evict.Clear();
        }

        /// <summary>공유 캐시 엔트리 폐기(ClearCache·EvictUnshown)</summary>
        static void Destroy(Baked b)
        {
            if (b == null || b.Mesh == null) return;
            Kill(b.Mesh);
            b.Mesh = null;
        }

        /// <summary>
        /// Destroy is deferred and only works in play mode. Edit-mode code has to use
        /// DestroyImmediate.
        /// </summary>
        static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }

        static Baked BakeParts(Blueprint bp)
        {
            MeshBuf g = PartMesh.BuildPartsModelGeometry(bp.Parts, "all", false, false);
            if (g == null || g.VertCount == 0) return new Baked();
            float minY = g.Bounds().min.y;
            // Shifts the model so its lowest point sits at y=0. The model then rests on the
            // surface height from TryPose, and AO is measured from the floor.
            if (Mathf.Abs(minY) > 0.0001f) g.Translate(0, -minY, 0);
            g.BakeVerticalAO(0.74, 1d, 0.1);

            // Deck is measured in the original part coordinates, so minY is subtracted to match
            // the shifted mesh. Example: minY=-0.3 and topOrig=0.5 give deck 0.8.
            float deck = PartsDeckTop(bp.Parts, out float topOrig) ? Mathf.Max(0f, topOrig - minY) : 0f;
            return new Baked { Mesh = Bake(g, bp.Id), Deck = deck };
        }

        static Baked BakeVoxels(Blueprint bp)
        {
            List<Voxel> vox = bp.Voxels;
            if (vox == null || vox.Count == 0) return new Baked();
            float cw = VoxelScale.VoxelCellWorld(bp.Vscale);

            MeshBuf g = VoxelItemMesh.Build(vox, cw, out _);
            if (g == null || g.VertCount == 0) return new Baked();

            int mnX = int.MaxValue, mxX = int.MinValue, mnY = int.MaxValue, mxY = int.MinValue, mnZ = int.MaxValue, mxZ = int.MinValue;
            for (int k = 0; k < vox.Count; k++)
            {
                Voxel p = vox[k];
                // Mount voxels are left out of the extent, so centering and height use only the
                // visible body.
                if (p.Mat == "mount") continue;
                if (p.X < mnX) mnX = p.X;
                if (p.X > mxX) mxX = p.X;
                if (p.Y < mnY) mnY = p.Y;
                if (p.Y > mxY) mxY = p.Y;
                if (p.Z < mnZ) mnZ = p.Z;
                if (p.Z > mxZ) mxZ = p.Z;
            }
            // Every voxel was a mount, so there is no extent to center on.
            if (mnX == int.MaxValue) return new Baked();

            // c is the grid's center index. The default grid of 12 gives c=5.5.
            float c = ((bp.Grid ?? 12) - 1) * 0.5f;
            float midX = (mnX + mxX) * 0.5f, midY = (mnY + mxY) * 0.5f, midZ = (mnZ + mxZ) * 0.5f;
            // Voxel Y maps to world Z and voxel Z maps to world Y. The centered extent goes to the
            // origin on X and Z. On Y the mesh is raised by (midZ+0.5) cells, which is meant to
            // put the base on the ground.
            g.Translate((midX - c) * cw, (midZ + 0.5f) * cw, (midY - c) * cw);

            float top = VoxelDeckTop(vox, c, cw, out float topY) ? Mathf.Max(0f, topY) : 0f;
            return new Baked { Mesh = Bake(g, bp.Id), Deck = top };
        }

        static Mesh Bake(MeshBuf g, string id)
        {
            Mesh m = g.ToMesh(null, true, true);
            m.name = "rf-ride|" + (id ?? "?");
            // Render-only mesh. It is never saved and is hidden from the hierarchy.
            m.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
            // Passing true frees the CPU copy after upload, so this mesh cannot be read or edited
            // afterwards.
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>모델에 걸을 면이 있는가 — 발판이 될 수 있는 파츠 중 가장 높은 윗면 y.
        ///         중심이 자기 반폭 밖에 있는 파츠와 세로로 긴 파츠는 발판으로 세지 않는다.</summary>
        static bool PartsDeckTop(IReadOnlyList<Part> parts, out float top)
        {
            top = 0; bool any = false;
            for (int i = 0; i < parts.Count; i++)
            {
                Part pt = parts[i];
                if (!Standable(pt)) continue;
                double3 h = Parts.ObbHalf(pt);
                // A part whose center lies outside its own half-extent is off to the side of the
                // model's center, such as a fender.
                if (System.Math.Abs(pt.P.x) > h.x || System.Math.Abs(pt.P.z) > h.z) continue;          // 옆면(흙받이)도 면이 아니다
                if (h.y > System.Math.Max(h.x, h.z)) continue;                                   // 수직으로 긴 파츠 — 가로가 세로보다 길 때만 발판으로 센다
                float t = (float)(pt.P.y + h.y);
                if (!any || t > top) { top = t; any = true; }
            }
            return any;
        }

        static bool Standable(Part pt)
        {
            if (pt == null || pt.Mat == "mount" || pt.Hidden == true || pt.Path != null) return false;
            return pt.Kind == null || !PartsColliders.SKIP_KINDS.Contains(pt.Kind);              // 비표준 파츠의 흔들이(rudder) 등 — 연결 판정에서도 빠지는 그 집합
        }

        static bool VoxelDeckTop(List<Voxel> vox, float c, float cw, out float top)
        {
            top = 0; bool any = false;
            for (int i = 0; i < vox.Count; i++)
            {
                Voxel v = vox[i];
                if (v.Mat == "mount") continue;
                // Only voxels within about half a cell of the center column on both axes count.
                // With c=5.5, that means indices 5 and 6.
                if (Mathf.Abs(v.X - c) > 0.501f || Mathf.Abs(v.Y - c) > 0.501f) continue;  // 중앙 기둥의 복셀만 발판으로 센다
                // Top face of the voxel: z=0 gives a top at 1 cell width.
                float t = (v.Z + 1) * cw;                                // 복셀 z는 바닥이 0
                if (!any || t > top) { top = t; any = true; }
            }
            return any;
        }

        // ───────────────────────────────────── POSE ──────────────────────────────────────

        /// <summary>'이 프레임 실제 몸통 위치'(보간 + 수면/지면 고도).
        /// 로컬 플레이어는 PhysWorld.Ride가 그 프레임 실제로 적용한 자세를 그대로 쓴다.</summary>
        public static bool TryPose(Sim.Sim sim, Character c, float alpha, int seed,
                                   out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            if (sim == null || c == null) return false;
            Blueprint bp = c.RideBp;
            if (bp == null) return false;

            // The local player uses the pose that physics actually applied, so the model matches
            // the simulated ride exactly. If that pose is unavailable, it falls through to
            // interpolation.
            if (c == sim.LocalPlayer)                                            // PhysWorld.Ride가 그 프레임 적용한 자세
            {
                PhysWorld pw = PhysWorld.I;
                if (pw != null && pw.Ride != null && pw.Ride.TryGetPose(out Vector3 p, out Quaternion q)) { pos = p; rot = q; return true; }
            }

            // alpha blends from the previous tile position (Px,Py) to the current one: 0 gives the
            // previous position, 1 the current.
            float x = Mathf.Lerp(c.Px, c.X, alpha), y = Mathf.Lerp(c.Py, c.Y, alpha);
            pos = RenderConst.TileToWorld(x, y, 0);                  // 타일 → 월드
            // The Map indexer is used with no check, so an unknown Kind fails here.
            pos.y = SurfaceY(seed, pos.x, pos.z, BlueprintKinds.Map[bp.Kind].WaterOnly);
            rot = RenderConst.FacingToRot(c.Facing);
            return true;
        }

        /// <summary>디데크 월드 y(= 몸통 y + 구운 deck) — 수면샘·바닥선을 뷰 상부에 놓을 때 쓴다(렌더 전용, 판정과 무관).</summary>
        public static bool TryDeckY(Sim.Sim sim, Character c, float alpha, int seed, out float y)
        {
            y = 0;
            if (sim == null || c == null || c.RideBp == null) return false;
            if (!TryPose(sim, c, alpha, seed, out Vector3 pos, out _)) return false;
            // Get may bake on first use, so this call can create a mesh outside of Sync.
            y = pos.y + Get(c.RideBp).Deck;
            return true;
        }

        static float SurfaceY(int seed, float wx, float wz, bool waterOnly)
        {
            return RidePhysics.SurfaceY(seed, wx, wz, waterOnly);
        }

        /// <summary>이 프레임 로컬 플레이어의 탈것 뷰 월드 위치 — 수면샘·고속 조각. 게임이 준비되지 않았거나 탈것이 없으면 false.</summary>
        public static bool TryLocalRidePos(out Vector3 pos)
        {
            pos = Vector3.zero;
            GameRoot gr = GameRoot.I;
            if (gr == null || !gr.Ready) return false;
            return TryPose(gr.Sim, gr.Sim.LocalPlayer, gr.Alpha, gr.WorldSeed, out pos, out _);
        }

        // ───────────────────────────────── 진단/테스트용 ────────────────────────────────

        public static float DebugDeckOf(Blueprint bp) => bp == null ? 0f : Get(bp).Deck;
        public static int DebugMeshVerts(Blueprint bp) { if (bp == null) return 0; var b = Get(bp); return b.Mesh == null ? 0 : b.Mesh.vertexCount; }

        /// <summary>리얼 검증용 — 로컬 플레이어의 활성 탈것 뷰가 현재 어떤 상태인지.</summary>
        public static bool DebugState(out int verts, out bool enabled, out Vector3 worldPos)
        {
            verts = 0; enabled = false; worldPos = default;
            Entry en = LocalEntry();
            if (en == null) return false;
            Mesh m = en.Mf != null ? en.Mf.sharedMesh : null;
            verts = m == null ? 0 : m.vertexCount;
            enabled = en.Mr != null && en.Mr.enabled && en.Tr.gameObject.activeInHierarchy;
            worldPos = en.Tr.position;
            return true;
        }

        /// <summary>체인 추적 한 줄(LogChannel 통과).</summary>
        public static string DebugDump()
        {
            var sb = new System.Text.StringBuilder(192);
            sb.Append("[RideView] syncCalls=").Append(DebugSyncCount);
            sb.Append(" drawn=").Append(DebugDrawnCount);
            Entry en = LocalEntry();
            if (en == null) { sb.Append(" view=none(로컬 플레이어의 탈것 뷰가 아직 없다)"); return sb.ToString(); }
            Mesh m = en.Mf != null ? en.Mf.sharedMesh : null;
            sb.Append(" verts=").Append(m == null ? 0 : m.vertexCount);
            sb.Append(" subMesh=").Append(m == null ? 0 : m.subMeshCount);
            sb.Append(" bounds=").Append(m == null ? "null" : m.bounds.ToString("F3"));
            sb.Append(" mat=").Append(en.Mr != null && en.Mr.sharedMaterial != null ? en.Mr.sharedMaterial.shader.name : "null");
            sb.Append(" enabled=").Append(en.Mr != null && en.Mr.enabled);
            sb.Append(" active=").Append(en.Tr.gameObject.activeInHierarchy);
            sb.Append(" layer=").Append(en.Tr.gameObject.layer);
            sb.Append(" pos=").Append(en.Tr.position.ToString("F3"));
            sb.Append(" scale=").Append(en.Tr.lossyScale.ToString("F3"));
            sb.Append(" rendBounds=").Append(en.Mr != null ? en.Mr.bounds.ToString() : "null");
            return sb.ToString();
        }

        /// <summary>이 프레임 로컬 플레이어의 활성 탈것 뷰(리얼 검증 견본).</summary>
        static Entry LocalEntry()
        {
            GameRoot gr = GameRoot.I;
            if (_inst == null || gr == null || !gr.Ready) return null;
            if (!_inst._live.TryGetValue(gr.Sim.LocalPlayer, out Entry en)) return null;
            return en;
        }

        sealed class Baked
        {
            public Mesh Mesh;
            public float Deck;
        }

        sealed class Entry
        {
            public Transform Tr;
            public MeshFilter Mf;
            public MeshRenderer Mr;
            public Baked Shown;
            public bool Used;
            public bool Alive;
        }
    }
}
