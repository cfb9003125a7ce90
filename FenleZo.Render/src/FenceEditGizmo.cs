/*
 * Each LateUpdate, draws edit handles for the selected fence and reports two handle positions back
 * to the sim. A disc is drawn at each path point, using the live drag position for the point being
 * dragged. A double arrow is drawn over the fence top at the middle path point. The move handle is
 * placed at the centroid of the path with both the move offset and the point drag applied.
 * Material and render params are built lazily on first success and then shared by every draw.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.World;
using FenleZo.Sim;
using FenleZo.Render.Builder3D;

namespace FenleZo.Render
{
    /// <summary>
    /// 울타리 편집 손잡이 — 선택된 울타리의 경로 점마다 요소 손잡이(Graphics.RenderMeshInstanced)를, 경로 가운데 점 위에
    /// 높이 화살표를 그리고, 높이·이동 손잡이의 월드 위치를 시뮬에 알린다.
    /// 셰이더가 없으면 손잡이를 그리지 않는다.
    /// </summary>
    [DefaultExecutionOrder(211)]
    public sealed class FenceEditGizmo : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure or Awake and cleared in OnDestroy; Ensure may assign it before this
        /// component's own Awake runs.
        /// </summary>
        public static FenceEditGizmo I { get; private set; }

        private const float HEX_R = 0.58f;          // 요소 손잡이 배율
        private const float HEX_LIFT = 0.22f;       // 지반 위로 띄우는 높이
        private const float ARROW_SX = 0.9f, ARROW_SY = 1.5f;
        private const float FENCE_TOP = 1.1f;       // 울타리 꼭대기(hmul 1 기준)
        private const float ARROW_CLEAR = 1f;       // 꼭대기 위 화살표 여유
        private const float MOVE_HANDLE_Y = 0.4f;
        /// <summary>
        /// Caps the instanced matrices; a longer path gets discs only for its first 64 points,
        /// while the arrow and centroid still use the whole path.
        /// </summary>
        private const int MAX_HANDLES = 64;

        private static readonly int ID_COLOR = Shader.PropertyToID("_Color");

        private RenderParams _rp;
        private Material _mat;   // PlacementGhost 셰이더, ZTest Always
        private bool _ready, _warned;
        private readonly Matrix4x4[] _hex = new Matrix4x4[MAX_HANDLES];
        /// <summary>
        /// Scratch buffer refilled by BuildDragPath every frame, so it never holds stale points.
        /// </summary>
        private readonly List<Vector2> _path = new List<Vector2>(64);

        /// <summary>인스턴스를 찾거나, 없으면 FollowCamera 오브젝트에 붙인다.</summary>
        public static FenceEditGizmo Ensure()
        {
            if (I != null) return I;   // 자기 오브젝트의 Awake 전·다른 오브젝트 Awake 안에서도 즉시 닿는다
            I = FindAnyObjectByType<FenceEditGizmo>();
            if (I != null) return I;
            I = FollowCamera.Ensure().gameObject.AddComponent<FenceEditGizmo>();
            return I;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() => Ensure();

        private void Awake()
        {
            // Only the duplicate component is destroyed, not its GameObject.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        private void OnDestroy()
        {
            // 런타임에 만든 머티리얼이라 직접 파괴해야 누수가 없다.
            if (_mat != null) Destroy(_mat);
            if (I == this) I = null;
        }

        private void LateUpdate()
        {
            var gr = GameRoot.I; var cam = FollowCamera.I;
            if (gr == null || !gr.Ready || gr.Sim == null || cam == null) return;
            var sim = gr.Sim;
            var sel = sim.SelectedBuilding;
            // Clears both handle positions before the shader check, so the sim never keeps
            // positions from a previous selection.
            if (sel == null || sel.Path == null || sel.Path.Count == 0) { sim.HeightHandleWorld = null; sim.MoveHandleWorld = null; return; }
            if (!EnsureResources()) return;   // 셰이더 없음 = 손잡이 숨김
            int seed = gr.WorldSeed;
            bool under = cam.Underground;
            float cy = cam.Cam != null ? cam.Cam.transform.eulerAngles.y : 0f;
            var qE = Quaternion.Euler(0f, cy, 0f);
            var drag = sim.FenceDrag;
            // t = min(Count, 64); only the first t matrices of _hex are valid this frame.
            int t = sel.Path.Count < MAX_HANDLES ? sel.Path.Count : MAX_HANDLES;
            for (int i = 0; i < t; i++)
            {
                // 경로 점 하나마다 손잡이 — 끌고 있는 점은 드래그 위치로 그린다
                float px = (drag != null && drag.Idx == i) ? drag.X : sel.Path[i].X;
                float py = (drag != null && drag.Idx == i) ? drag.Y : sel.Path[i].Y;
                // Takes the higher of the point and the spot half a tile diagonally away, so a
                // disc on a slope sits above both samples.
                float gy = Mathf.Max(H(seed, px, py, under), H(seed, px + 0.5f, py + 0.5f, under));
                _hex[i] = Matrix4x4.TRS(new Vector3(px, gy * RenderConst.HEIGHT_UNIT + HEX_LIFT, py),
                    qE, Vector3.one * HEX_R);
            }
            Graphics.RenderMeshInstanced(in _rp, GizmoGeo.HexHandle, 0, _hex, t);

            // 높이 화살표 — 경로 가운데 점의 울타리 꼭대기 위
            int mid = Mathf.FloorToInt(sel.Path.Count / 2f);
            float segX = sel.Path[mid].X, segY = sel.Path[mid].Y;
            float ground = H(seed, segX, segY, under);
            float hmulS = sim.EffectiveHmul(sel);
            // With hmul 1 this is 1.1 + 1 = 2.1 above ground; with hmul 2 it is 3.2.
            float topZ = FENCE_TOP * hmulS + ARROW_CLEAR;
            float baseY = ground * RenderConst.HEIGHT_UNIT + topZ;
            Graphics.RenderMesh(in _rp, GizmoGeo.HeightArrow, 0,
                Matrix4x4.TRS(new Vector3(segX, baseY, segY), qE, new Vector3(ARROW_SX, ARROW_SY, ARROW_SX)));
            // Reported as tile x, tile y and height above ground in z, unlike the world vector
            // used to draw the arrow.
            sim.HeightHandleWorld = new Vector3(segX, segY, topZ);

            // 이동 손잡이 — 드래그가 반영된 경로의 평균점
            BuildDragPath(sim, sel);
            float sumX = 0f, sumY = 0f;
            for (int i = 0; i < _path.Count; i++) { sumX += _path[i].x; sumY += _path[i].y; }
            // Guards against division by zero on an empty path.
            int n = Mathf.Max(1, _path.Count);
            sim.MoveHandleWorld = new Vector3(sumX / n, sumY / n, MOVE_HANDLE_Y);
        }

        private void BuildDragPath(FenleZo.Sim.Sim sim, Building b)
        {
            _path.Clear();
            var move = sim.FenceMoveDrag;
            // Counts as moving only when the offset is nonzero and this building is still
            // selected.
            bool moving = move != null && sim.SelectedBuilding == b && (move.Dx != 0f || move.Dy != 0f);
            var drag = sim.FenceDrag;
            bool dragging = drag != null && sim.SelectedBuilding == b && drag.Idx >= 0 && drag.Idx < b.Path.Count;
            for (int i = 0; i < b.Path.Count; i++)
            {
                float x = b.Path[i].X;
                float y = b.Path[i].Y;
                if (moving) { x += move.Dx; y += move.Dy; }
                // Applied after the move offset, so a dragged point takes its absolute drag
                // position instead of being shifted.
                if (dragging && i == drag.Idx) { x = drag.X; y = drag.Y; }
                _path.Add(new Vector2(x, y));
            }
        }

        private static float H(int seed, float tx, float ty, bool under)
        {
            // Seed 0 yields flat ground at height 0.
            if (seed == 0) return 0f;
            // The underground view samples ground height; otherwise the surface height is used.
            return (float)(under ? WorldGen.GroundHeightAt(seed, tx, ty) : WorldGen.HeightAt(seed, tx, ty));
        }

        private bool EnsureResources()
        {
            // Once this succeeds it is cached; a missing shader is retried every frame but logged
            // only once.
            if (_ready) return true;
            var sh = Shader.Find("FenleZo/PlacementGhost");
            if (sh == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[FenceEditGizmo] 'FenleZo/PlacementGhost' 셰이더 없음 — 핸들을 그리지 않습니다.");
                }
                return false;
            }
            _mat = new Material(sh) { name = "RF_FenceGizmo", hideFlags = HideFlags.HideAndDontSave };
            _mat.SetFloat("_Mode", 0f);
            _mat.SetFloat("_ZTestOp", 8f);   // CompareFunction.Always
            _mat.enableInstancing = true;
            // A single white property block at alpha 0.96, shared by both the disc and arrow draws
            // through _rp.
            var mpb = new MaterialPropertyBlock();
            var col = MeshBuf.HexLin(0xFFFFFF);
            col.a = 0.96f;
            mpb.SetColor(ID_COLOR, col);
            // The huge bounds keep the handles from being culled anywhere inside a 100000-unit box
            // around the origin.
            _rp = new RenderParams(_mat)
            {
                receiveShadows = false,
                shadowCastingMode = ShadowCastingMode.Off,
                worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f),
                matProps = mpb
            };
            _ready = true;
            return true;
        }
    }
}
