/*
 * Renders world-space hover cards. WorldMarkerPanel draws the content of every active marker into
 * one 2048x2048 atlas owned by a WorldCardHost, and each marker is shown by a plate quad that
 * samples its UV rectangle. Each LateUpdate the panel is ticked, its active markers collected, and
 * each one placed over its tile's ground height, turned toward the camera or snapped to a 90°
 * face, scaled by distance for some kinds, kept above the ground and inside the viewport, then
 * fitted to the terrain. Notice markers also get a ground decal ring and a vertical leader line,
 * pooled by the same slot index as the plates.
 */
using System.Collections.Generic;
using FenleZo.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    /// <summary>
    /// 3D 월드 호버 카드 — <see cref="WorldMarkerPanel"/> 내용물 전체를 전용 아틀라스(2048²)에
    /// 렌더해 세계 공간 plane으로 띄운다.
    /// <para>
    /// 라벨 셰이더(<c>FenleZo/WorldLabel</c>)를 쓰며, 거리 축소·면 스냅·화면 가장자리 클램프·지면 위 유지는 자체 처리.
    /// 주의: 카드 회전은 카메라 방향 yaw + 180°.
    /// </para>
    /// </summary>
    [DefaultExecutionOrder(265)]
    public sealed class WorldMarker3D : MonoBehaviour
    {
        /// <summary>
        /// Registered by Ensure or Awake and cleared in OnDestroy.
        /// </summary>
        public static WorldMarker3D I { get; private set; }

        /// <summary>라벨 셰이더 경로.</summary>
        public const string SHADER_NAME = "FenleZo/WorldLabel";
        /// <summary>
        /// Converts atlas pixel size to world size: a 512x256 px marker becomes a 2x1 unit plate
        /// before scaling.
        /// </summary>
        private const float PIX_PER_M       = 256f;   // 카드 1.0u = 256px
        /// <summary>
        /// Compared with the camera distance to the marker's anchor before any offset; beyond it
        /// that slot's plate and callout are disabled.
        /// </summary>
        private const float FAR_HIDE        = 45f;    // 이 거리 밖은 숨김
        private const float FACE_SWITCH_DEG = 58f;    // 이보다 큰 각차에서만 90° 스냅 재판정(히스테리시스)
        private const float MIN_GROUND_CLEAR = 0.15f; // 카드 하단이 바닥 아래로 안 내려가도록 하는 여유
        private const float EDGE_MARGIN     = 0.012f; // 뷰포트 가장자리 여백(0~1)

        private WorldCardHost _host;
        private WorldMarkerPanel _panel;
        private bool _built;
        private Transform _root;
        /// <summary>
        /// Slot i shows _active[i] for the current frame; plates are only disabled, never removed,
        /// and reused when the count grows again.
        /// </summary>
        private readonly List<WorldCardHost.Plate> _plates = new List<WorldCardHost.Plate>(64);
        private readonly List<ActiveMarker> _active = new List<ActiveMarker>(64);
        /// <summary>
        /// Last snapped yaw per marker id, so a cardinal-facing card keeps its face between frames.
        /// </summary>
        private readonly Dictionary<string, float> _faceYaw = new Dictionary<string, float>(8);

        // 지형 기둥 캐시 — 패널 표면 맞춤용, COL_REFRESH 프레임마다 갱신.
        private readonly List<PlacementPick.Column> _cols = new List<PlacementPick.Column>(256);
        /// <summary>
        /// -1 forces a column refresh on the first frame that has a simulation.
        /// </summary>
        private int _colFrame = -1;
        private const int COL_REFRESH = 6;

        /// <summary>
        /// 바닥→마커 leader line + 바닥 decal 링.
        /// 둘 다 런타임 생성, 마커 슬롯별로 지연 확보(미사용분 숨김). LateUpdate마다 위치 재계산.
        /// 라인 머티리얼이 없으면 라인은 빠지고, 데칼 머티리얼이 없으면 데칼만 빠진다.
        /// </summary>
        private readonly List<GroundCalloutVisual> _callouts = new List<GroundCalloutVisual>(64);
        /// <summary>
        /// Built lazily by CalloutLineMaterial, shared by every leader line and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material _calloutLineMat;
        /// <summary>
        /// Keeps the missing-decal warning to a single log.
        /// </summary>
        private bool _decalWarned;

        /// <summary>
        /// Depth of the ring decal's box; with a zero pivot the box is centred on the decal
        /// transform set 0.5 above ground in ShowGroundCallout.
        /// </summary>
        private const float CALLOUT_DECAL_DEPTH = 2f;

        /// <summary>
        /// Distance at which the distance scale k equals 1; k also sets the leader width through
        /// arrowK.
        /// </summary>
        private const float CALLOUT_REFERENCE_DIST = 7f;

        /// <summary>leader 기준 폭. 실제 폭은 ShowGroundCallout에서 거리 배율을 곱한다.</summary>
        private const float CALLOUT_LINE_WIDTH = 0.007f;

        private Material CalloutLineMaterial()
        {
            // Returns null without caching when the shader is not found, so a later call tries
            // again.
            if (_calloutLineMat != null) return _calloutLineMat;
            Shader sh = Shader.Find(SHADER_NAME);
            if (sh == null) return null;

            _calloutLineMat = new Material(sh)
            {
                name = "RF_GroundCalloutLine",
            };
            _calloutLineMat.SetTexture("_MainTex", Texture2D.whiteTexture);
            _calloutLineMat.SetColor("_Tint", new Color(1f, 0.831f, 0.474f, 0.92f));
            _calloutLineMat.SetFloat("_Hologram", 1f);
            _calloutLineMat.SetFloat("_Fade", 1f);
            return _calloutLineMat;
        }

        /// <summary>
        /// One slot's callout objects under Root; Decal stays null while ArtCatalog has no decal
        /// material.
        /// </summary>
        private sealed class GroundCalloutVisual
        {
            public Transform Root;
            public DecalProjector Decal;
            public LineRenderer Line;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            Ensure();
        }

        /// <summary>전역 인스턴스(없으면 생성).</summary>
        public static WorldMarker3D Ensure()
        {
            // Reuses I, then any component already in the scene, before creating a persistent host
            // object.
            if (I != null) return I;
            var found = FindAnyObjectByType<WorldMarker3D>();
            if (found != null) { I = found; return I; }

            var go = new GameObject("WorldMarker3D");
            Object.DontDestroyOnLoad(go);
            I = go.AddComponent<WorldMarker3D>();
            return I;
        }

        public WorldMarkerPanel Panel => _panel;

        public RenderTexture Atlas => _host?.Rt;

        private void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        private void OnDestroy()
        {
            // Only the registered instance releases the panel, atlas host and line material; a
            // destroyed duplicate leaves them alone.
            if (I != this) return;
            I = null;
            _panel?.Dispose();
            _host?.Dispose();

            if (_calloutLineMat != null)
                Object.Destroy(_calloutLineMat);
        }

        /// <summary>첫 사용 시 아틀라스·판넬·플레이트 루트 확보.</summary>
        private bool EnsureBuilt()
        {
            // If WorldCardHost.Create returns null, _built stays false, LateUpdate does nothing
            // and retries the next frame.
            if (_built) return true;

            _host = WorldCardHost.Create(transform, "WorldMarkerAtlas", 2048, 2048);
            if (_host == null) return false;

            _panel = new WorldMarkerPanel();
            // The panel builds its content under the host's root so it is rendered into the atlas.
            _panel.Build(_host.Root);

            var rootGo = new GameObject("MarkerPlates");
            rootGo.transform.SetParent(transform, false);
            _root = rootGo.transform;

            _built = true;
            return true;
        }

        /// <summary>
        /// 플레이트 배치·갱신. 카메라가 프레임 마지막에 움직이므로 LateUpdate에서 처리.
        /// </summary>
        private void LateUpdate()
        {
            if (!EnsureBuilt()) return;

            GameRoot gr = GameRoot.I;
            // The panel is still ticked with a null simulation while the game is not ready.
            Sim.Sim sim = gr != null && gr.Ready ? gr.Sim : null;
            _panel.Tick(sim, Time.deltaTime);
            _panel.CollectActive(_active);

            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            int ws = gr != null ? gr.WorldSeed : 0;
            // 지하 여부는 CamDeclutter.Underground로 판정.
            bool underground = CamDeclutter.Underground;
            // Columns are refreshed at most every COL_REFRESH frames: after a refresh at frame 94
            // the next is at frame 100; with no simulation the old list stays.
            if (sim != null && (_colFrame < 0 || Time.frameCount - _colFrame >= COL_REFRESH))
            {
                _colFrame = Time.frameCount;
                PlacementPick.CollectColumns(sim, _cols);
            }

            for (int i = 0; i < _active.Count; i++)
            {
                // Plates are created lazily up to the largest active count seen so far.
                if (i >= _plates.Count) _plates.Add(_host.NewPlate("marker-plate-" + i, _root, 29));

                WorldCardHost.Plate pl = _plates[i];
                ActiveMarker m = _active[i];
                WorldMarkerData d = m.D;

                Vector3 pos = RenderConst.TileToWorld(d.Gx, d.Gy);
                // Without GameRoot the ground is taken as 0; the marker's Elev is added on top of
                // the ground.
                float groundY = gr != null ? PlacementPick.GroundY(ws, d.Gx, d.Gy, underground) : 0f;
                pos.y = groundY + d.Elev;

                float dist = Vector3.Distance(eye, pos);
                // The distance reaches the panel before the hide check, so far markers still
                // report it.
                _panel.SetDist(m.Id, dist);
                if (dist > FAR_HIDE) { pl.R.enabled = false; HideGroundCallout(i); continue; }

                float yaw;
                // atan2(x, z) of the flat direction to the eye: an eye due +Z gives 0°, due +X
                // gives 90°; an eye almost straight above falls back to 0.
                if (d.Face == WorldUiFace.Camera)
                {
                    Vector3 dir = eye - pos; dir.y = 0f;
                    yaw = dir.sqrMagnitude < 1e-4f ? 0f : Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                }
                else
                {
                    yaw = FaceYaw(m.Id, pos, eye, d.FaceDeg ?? 0f); // cardinal — 면은 90° 스냅
                }
                // renderUp is the horizontal direction toward the eye's side for this yaw; the
                // plate rotation adds 180° to the same yaw.
                Vector3 renderUp = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Quaternion rot   = Quaternion.Euler(0f, yaw + 180f, 0f);

                // A SizeMul of 0.01 or less counts as unset and gives 1.
                float scale  = d.SizeMul > 0.01f ? d.SizeMul : 1f;
                float arrowK = 1f;

                // 멀리서도 선명 — 거리 비례 확대(0.45~2배)
                bool ok = d.Kind == WorldUiKind.Notice || (d.Kind == WorldUiKind.Corner && d.Face == WorldUiFace.Camera);
                if (ok)
                {
                    // Example: at 14 m, k = 2 (the cap); at 3.5 m, k = 0.5; below 3.15 m it holds
                    // at 0.45.
                    float k = Mathf.Clamp(dist / CALLOUT_REFERENCE_DIST, 0.45f, 2f);
                    scale *= k;
                    arrowK = k;
                }

                // Example: SizePx 384x256 at scale 1 gives 1.5x1 units; a Notice at 14 m (k = 2)
                // gives 3x2.
                float width  = m.SizePx.x / PIX_PER_M * scale;
                float height = m.SizePx.y / PIX_PER_M * scale;

                // unit 중심에서 카메라 쪽으로 살짝 떨어뜨린다 — 본체 모델에 가리지 않게
                if (d.Kind != WorldUiKind.Notice)
                    pos += renderUp * (d.Radius + 0.02f);

                // 하단이 지면 아래로 빠지지 않게
                if (pos.y - height * 0.5f < groundY + MIN_GROUND_CLEAR)
                    pos.y = groundY + MIN_GROUND_CLEAR + height * 0.5f;

                // 카드 전폭을 화면 안에 클램프(가장자리 EDGE_MARGIN 여백).
                if (ok && cam != null)
                {
                    Vector3 vc    = cam.WorldToViewportPoint(pos);
                    // z > 0 only when the point is in front of the camera; behind it no clamp is
                    // tried.
                    if (vc.z > 0f)
                    {
                        Vector3 wSpan = cam.transform.right * (width * 0.5f);
                        // Half the card width in viewport units, found by projecting a point half
                        // a width along the camera's right.
                        float vcHalf  = Mathf.Abs(cam.WorldToViewportPoint(pos + wSpan).x - vc.x);
                        if (vcHalf > 1e-4f && vcHalf < 0.5f - EDGE_MARGIN) // 여백 포함 뷰포트보다 넓으면 클램프 안 함
                        {
                            // Example: vcHalf 0.1 lets the centre range over 0.112..0.888; vc.x
                            // 0.95 clamps to 0.888 and the card moves by -0.62 of its half width
                            // along the camera's right, a linear estimate of the viewport offset.
                            float lo = EDGE_MARGIN + vcHalf, hi = 1f - EDGE_MARGIN - vcHalf;
                            float clamped = Mathf.Clamp(vc.x, lo, hi);
                            if (!Mathf.Approximately(clamped, vc.x))
                                pos += cam.transform.right * ((clamped - vc.x) / vcHalf * (width * 0.5f));
                        }
                    }
                }

                // 플레이트를 실제 지형 표면에 맞춘다.
                if (d.Kind != WorldUiKind.Raw && d.Kind != WorldUiKind.Notice)
                    PanelSurfaceFit.Fit(_cols, ws, underground, ref pos, ref rot, width * 0.5f, height * 0.5f, d.Gx, d.Gy);

                pl.T.SetPositionAndRotation(pos, rot);
                pl.T.localScale = new Vector3(width, height, 1f);
                pl.SetUv(m.Uv, 1f);
                pl.R.enabled = true;

                // The callout uses the same slot index as the plate.
                if (d.Kind == WorldUiKind.Notice)
                    ShowGroundCallout(i, d, groundY, pos, height, arrowK);
                else
                    HideGroundCallout(i);
            }

            // Slots left over from frames with more markers are hidden together with their
            // callouts.
            for (int i = _active.Count; i < _plates.Count; i++)
            {
                _plates[i].R.enabled = false;
                HideGroundCallout(i);
            }
        }

        /// <summary>기준 각에서 카메라 쪽으로 90° 단위 스냅한 yaw. 현재 면과의 각차가 FACE_SWITCH_DEG 미만이면 유지.</summary>
        private float FaceYaw(string id, Vector3 pos, Vector3 eye, float baseDeg)
        {
            // Keeps the stored face while the eye stays within FACE_SWITCH_DEG of it, else snaps
            // to baseDeg plus the nearest multiple of 90 toward the eye. Example: baseDeg 0, eye
            // at 100° gives round(1.11) = 1, yaw 90; it holds until the eye reaches 148° (giving
            // 180) or 32° (giving 0).
            Vector3 dir = eye - pos; dir.y = 0f;
            // Eye directly above: treated as looking along +Z.
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            float toEye = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (_faceYaw.TryGetValue(id, out float cur) && Mathf.Abs(Mathf.DeltaAngle(cur, toEye)) < FACE_SWITCH_DEG)
                return cur;
            float d = Mathf.DeltaAngle(baseDeg, toEye);
            float yaw = baseDeg + Mathf.Round(d / 90f) * 90f;
            _faceYaw[id] = yaw;
            return yaw;
        }

        /// <summary>현재 보이는 플레이트 수.</summary>
        public int VisiblePlates
        {
            get
            {
                // Counts plates enabled in the last LateUpdate; markers beyond FAR_HIDE are not
                // counted.
                int n = 0;
                for (int i = 0; i < _plates.Count; i++)
                    if (_plates[i].R.enabled) n++;
                return n;
            }
        }

        /// <summary>마지막 LateUpdate에 계산된 해당 id의 판넬 화면 폭 비율. -1 = 계측 불가.</summary>
        public float PlateScreenWidthFrac(string id, Camera cam)
        {
            if (cam == null) return -1f;
            // Measures the plate's final transform after offsets, clamping and terrain fit, along
            // the plate's own right axis; -1 when the id is not active, the plate is hidden, or an
            // edge lies behind the camera.
            for (int i = 0; i < _active.Count && i < _plates.Count; i++)
            {
                if (_active[i].Id != id) continue;
                var pl = _plates[i];
                if (pl.R == null || !pl.R.enabled) return -1f;
                Vector3 pos = pl.T.position, right = pl.T.right * (pl.T.localScale.x * 0.5f);
                Vector3 a = cam.WorldToViewportPoint(pos - right), b = cam.WorldToViewportPoint(pos + right);
                if (a.z <= 0f || b.z <= 0f) return -1f;
                return Mathf.Abs(b.x - a.x);
            }
            return -1f;
        }

        /// <summary>마지막 프레임 계산된 패널이 화면 밖으로 잘린 비율(0~1). -1 = 계측 불가.</summary>
        public float PlateClippedFrac(string id, Camera cam)
        {
            if (cam == null) return -1f;
            for (int i = 0; i < _active.Count && i < _plates.Count; i++)
            {
                if (_active[i].Id != id) continue;
                var pl = _plates[i];
                if (pl.R == null || !pl.R.enabled) return -1f;
                Vector3 pos = pl.T.position, right = pl.T.right * (pl.T.localScale.x * 0.5f);
                Vector3 a = cam.WorldToViewportPoint(pos - right), b = cam.WorldToViewportPoint(pos + right);
                if (a.z <= 0f || b.z <= 0f) return -1f;
                // Only horizontal clipping: edges at x -0.2 and 0.6 give width 0.8 and a visible
                // part of 0.6, so 0.25 is clipped.
                float l = Mathf.Min(a.x, b.x), r2 = Mathf.Max(a.x, b.x);
                float wid = r2 - l;
                if (wid <= 1e-5f) return -1f;
                float over = Mathf.Max(0f, Mathf.Min(r2, 1f) - Mathf.Max(l, 0f));
                return 1f - over / wid;
            }
            return -1f;
        }

        /// <summary>현재 보이는 leader line 수.</summary>
        public int VisibleGroundCallouts
        {
            get
            {
                int n = 0;
                // Counts leader lines only; decals are not counted.
                for (int i = 0; i < _callouts.Count; i++)
                    if (_callouts[i] != null && _callouts[i].Line != null && _callouts[i].Line.enabled) n++;
                return n;
            }
        }

        // ── 바닥→마커 leader line (LineRenderer 월드 선분, LateUpdate 재계산) ──

        /// <summary>마커 슬롯의 바닥 링과 leader line을 배치하고 켠다.</summary>
        private void ShowGroundCallout(int slot, in WorldMarkerData d, float groundY, Vector3 labelPos, float cardH, float scale)
        {
            var cl = EnsureGroundCallout(slot);
            // No line means nothing is shown, the decal included.
            if (cl == null || cl.Line == null) return;

            // Width follows arrowK but not below a 0.2 factor; with Notice k in 0.45..2 the width
            // runs 0.00315..0.014, and it is written only when it changes.
            float lw = CALLOUT_LINE_WIDTH * Mathf.Max(0.2f, scale);
            if (!Mathf.Approximately(cl.Line.startWidth, lw)) { cl.Line.startWidth = lw; cl.Line.endWidth = lw; }

            // 1) 바닥 링 데칼 — 타일 지면 위치 위에서 아래로 투영.
            if (cl.Decal != null)
            {
                Vector3 cell = RenderConst.TileToWorld(d.Gx, d.Gy);
                // Placed 0.5 above ground and turned 90° about X so the projection points down; a
                // GroundDiameter of 0.1 or less falls back to 1.45.
                cell.y = groundY + 0.5f;
                cl.Decal.transform.SetPositionAndRotation(cell, Quaternion.Euler(90f, 0f, 0f));
                float ground = d.GroundDiameter > 0.1f ? d.GroundDiameter : 1.45f;
                cl.Decal.size = new Vector3(ground, ground, CALLOUT_DECAL_DEPTH);
                if (!cl.Decal.enabled) cl.Decal.enabled = true;
            }

            // 2) leader — src(바닥)에서 카드 하단 높이 살짝 아래까지 수직으로.
            Vector3 src = RenderConst.TileToWorld(d.Gx, d.Gy);
            // Starts 0.055 above ground; the top is the label height minus min(0.18, 28% of card
            // height), at least 0.12 above the start. Example: ground 0, label 2, card 0.5 high
            // gives a top at 1.86.
            src.y = groundY + 0.055f;
            Vector3 dst = new Vector3(src.x, Mathf.Max(src.y + 0.12f, labelPos.y - Mathf.Min(0.18f, cardH * 0.28f)), src.z);
            cl.Line.SetPosition(0, src);
            cl.Line.SetPosition(1, dst);
            if (!cl.Line.enabled) cl.Line.enabled = true;
        }

        private GroundCalloutVisual EnsureGroundCallout(int slot)
            {
            while (_callouts.Count <= slot) _callouts.Add(null);
            GroundCalloutVisual cl = _callouts[slot];

            if (cl == null)
            {
                var rootGo = new GameObject("ground-callout-" + slot);
                rootGo.transform.SetParent(transform, false);

                // Created disabled; only ShowGroundCallout turns it on. The material is null if
                // the label shader was not found.
                var lineGo = new GameObject("leader") { layer = 29 };
                lineGo.transform.SetParent(rootGo.transform, false);
                var ln = lineGo.AddComponent<LineRenderer>();
                ln.useWorldSpace    = true;
                ln.positionCount    = 2;
                ln.startWidth       = CALLOUT_LINE_WIDTH;
                ln.endWidth         = CALLOUT_LINE_WIDTH;
                ln.alignment        = LineAlignment.View;          // 두께 방향이 항상 화면을 향함
                ln.textureMode      = LineTextureMode.Stretch;     // UV.x 0~1을 전체 길이에 한 번
                ln.numCapVertices   = 2;
                ln.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ln.receiveShadows   = false;
                ln.lightProbeUsage  = UnityEngine.Rendering.LightProbeUsage.Off;
                ln.sharedMaterial   = CalloutLineMaterial();
                ln.enabled          = false;

                cl = new GroundCalloutVisual { Root = rootGo.transform, Line = ln };
                _callouts[slot] = cl;
            }

            // Tried again on every call while missing, so a decal material that appears in
            // ArtCatalog later is still picked up.
            if (cl.Decal == null)
            {
                ArtCatalog a = ArtCatalog.Instance;
                Material decMat = a != null ? a.TargetDecal : null;
                if (decMat != null)
                {
                    // URP Decal Projector로 ArtCatalog.TargetDecal 머티리얼을 바닥에 투영.
                    var decGo = new GameObject("projected-ring");
                    decGo.transform.SetParent(cl.Root, false);
                    cl.Decal = decGo.AddComponent<DecalProjector>();
                    cl.Decal.material       = decMat;
                    cl.Decal.pivot          = Vector3.zero;     // 로컬 원점 = decGo 위치(ShowGroundCallout이 매 프레임 채움)
                    cl.Decal.renderingLayerMask = uint.MaxValue - 2u;
                    cl.Decal.enabled        = false;            // Show에서만 켠다.
                }
                else if (!_decalWarned)
                {
                    _decalWarned = true;
                    Debug.LogWarning("[WorldMarker3D] GroundCallout 데칼 머티리얼이 없다 — ArtCatalog.TargetDecal 확인");
                }
            }

            return cl;
        }

        /// <summary>마커 슬롯의 leader line과 바닥 링을 숨긴다.</summary>
        private void HideGroundCallout(int slot)
            {
            // Slots that were never created are skipped.
            if (slot < 0 || slot >= _callouts.Count) return;
            GroundCalloutVisual cl = _callouts[slot];
            if (cl == null) return;
            if (cl.Line != null && cl.Line.enabled) cl.Line.enabled = false;
            if (cl.Decal != null && cl.Decal.enabled) cl.Decal.enabled = false;
        }
    }
}
