/*
 * Draws ground telegraphs: a wedge for each monster winding up an attack, with its fill growing as
 * the windup progresses, and a pulsing disc plus ring for each active hazard, tinted by the
 * hazard's hex colour, up to eight of each. Its lifecycle matches EnemyCombatHud3D: a persistent
 * singleton created after scene load, a gated LateUpdate, and lazy creation of meshes, materials
 * and pooled Bar2 slots. Slots are filled first-come in simulation list order with no priority,
 * and leftover slots are hidden every frame. Unlike the combat HUD, it needs no camera.
 */
using System.Collections.Generic;
using FenleZo.Render.Builder3D;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Order 259 runs these callbacks right after EnemyCombatHud3D (258).
    /// </summary>
    [DefaultExecutionOrder(259)]
    public sealed class GroundTelegraph3D : MonoBehaviour
    {
        /// <summary>방어망/카메라 진단용 스위치.</summary>
        public static bool ForceOff;

        public static GroundTelegraph3D I { get; private set; }

        // ---- 부채꼴: 전조 중 Windup>0 && WindupMax>0 몬스터, 최대 8개 ----
        private const int MAX_WINDUP = 8;

        // ---- 지면 장판: Hazard, 최대 8개 ----
        private const int MAX_HAZARD = 8;

        // ---- 치수 ----
        private const float WEDGE_HALF_ANGLE_DEG = 55f; // ±55° = Angle 110도
        /// <summary>
        /// Passed with the half angle to BuildWedge once, at resource creation; changing it later
        /// does not affect an already built mesh.
        /// </summary>
        private const int WEDGE_SEGS = 10;
        private const float WEDGE_LIFT = 0.03f;         // 지면 gh+0.03
        private const int RING_SEGS = 28;
        // RingOuterR=1.0 / RingInnerR=0.88
        private const float RING_R_IN = 0.88f;  // 맵상 내경
        private const float RING_R_OUT = 1f;    // 맵상 외경

        // 장판색: 채움/고리 알파. 색은 Hazard.Color HexColor.
        private const float HAZ_FILL_A = 0.16f;   // 채움 알파
        private const float HAZ_RING_A = 0.85f;   // 고리 알파

        // 펄스: sin(Time.time*1.3*π*2)*0.05, Lerp/easing 없음.
        private const float HAZ_PULSE_HZ = 1.3f;
        /// <summary>
        /// For example, R 2 swings between 1.9 and 2.1 at 1.3 cycles per second.
        /// </summary>
        private const float HAZ_PULSE_AMP = 0.05f;

        private static readonly Color C_WEDGE_TRACK = new Color(0.85f, 0.28f, 0.16f, 0.20f);  // 레이아웃 정규 값 유지
        private static readonly Color C_WEDGE_FILL = new Color(1f, 0.16f, 0.10f, 0.70f);       // 레이아웃 정규 값 유지

        // LateUpdate당 GC 0 유지: Monster/Hazard 고정 배열로 복사 루프.
        // 호출마다 new List/Array 금지.
        private readonly Monster[] _wuM = new Monster[MAX_WINDUP];
        /// <summary>
        /// Entries past _hzCount are leftovers from earlier frames and are ignored.
        /// </summary>
        private readonly Hazard[] _hzH = new Hazard[MAX_HAZARD];

        private Mesh _wedgeMesh,
            _discMesh,
            _ringMesh;
        private Material _matTrack,
            _matFill;
        private Transform _root;
        private Bar2[] _windups;
        private Bar2[] _hazards;
        private int _wuCount,
            _hzCount;
        /// <summary>
        /// Lets the missing-shader error log once, while resource creation is retried every frame.
        /// </summary>
        private bool _warned;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (I != null)
                return;
            var go = new GameObject("~GroundTelegraph3D");
            DontDestroyOnLoad(go);
            go.AddComponent<GroundTelegraph3D>();
        }

        private void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
        }

        private void OnDestroy()
        {
            if (I != this)
                return;
            I = null;
            if (_wedgeMesh != null) Destroy(_wedgeMesh);
            if (_discMesh != null) Destroy(_discMesh);
            if (_ringMesh != null) Destroy(_ringMesh);
            if (_matTrack != null) Destroy(_matTrack);
            if (_matFill != null) Destroy(_matFill);
        }

        // ---- 테스트 주입 확인용 ----
        public int DebugWindupCount { get { return _wuCount; } }
        public int DebugHazardCount { get { return _hzCount; } }
        public bool DebugWindupVisible(int i)
        {
            return _windups != null && i >= 0 && i < _windups.Length && _windups[i].Fill.R.enabled;
        }
        public bool DebugHazardVisible(int i)
        {
            return _hazards != null && i >= 0 && i < _hazards.Length && _hazards[i].Fill.R.enabled;
        }

        // 리스트 순서(스폰 순서) 그대로 스캔해 슬롯 i에 매핑.
        // Update 금지: LateUpdate만.
        private void LateUpdate()
        {
            var gr = GameRoot.I;
            // No camera check is needed, because wedges and discs lie flat on the ground with
            // fixed orientations.
            if (ForceOff || gr == null || !gr.Ready || gr.Sim == null)
            {
                HideAll();
                return;
            }
            var s = gr.Sim;
            var p = s.Player;
            if (p == null || p.Dead || s.Placing || Builder3DEditor.IsOpen)
            {
                HideAll();
                return;
            }
            if (!EnsureResources())
                return;

            float a = gr.Alpha;
            int seed = gr.WorldSeed;

            // ---- 1) 부채꼴 슬롯: 전조 중만 표시, ≤8개 ----
            _wuCount = 0;
            var monsters = s.Monsters;
            // The loop stops at eight in list order, so a ninth winding monster gets no wedge even
            // if it is nearest the player.
            for (int i = 0; i < monsters.Count && _wuCount < MAX_WINDUP; i++)
            {
                var m = monsters[i];
                // WindupMax > 0 keeps the progress division in LayoutWindup defined, and dead
                // monsters are excluded.
                if (m.Hp > 0f && m.Windup > 0f && m.WindupMax > 0f)
                    _wuM[_wuCount++] = m;
            }
            LayoutWindup(a, seed);

            // ---- 2) 지면 장판: Hazards 매 프레임 재조회 → 보이면 표시, 소멸하면 슬롯 숨김 ----
            // 조회는 LateUpdate 안에서만(Update 금지).
            _hzCount = 0;
            var hazards = s.Hazards;
            // Hazards are not filtered; the first eight in the list are shown.
            for (int i = 0; i < hazards.Count && _hzCount < MAX_HAZARD; i++)
                _hzH[_hzCount++] = hazards[i];
            LayoutHazard(seed);
        }

        private void HideAll()
        {
            _wuCount = 0;
            _hzCount = 0;
            if (_windups != null)
                for (int i = 0; i < _windups.Length; i++)
                    _windups[i].Show(false);
            if (_hazards != null)
                for (int i = 0; i < _hazards.Length; i++)
                    _hazards[i].Show(false);
        }

        /// <summary>몬스터별 슬롯 재배치: 보간 위치 gh+WEDGE_LIFT, 방향 LookRotation(dir), 범위 (Range>0?Range:1)+0.55.</summary>
        private void LayoutWindup(float alpha, int seed)
        {
            for (int i = 0; i < _windups.Length; i++)
            {
                if (i >= _wuCount)
                {
                    _windups[i].Show(false);
                    continue;
                }
                var m = _wuM[i];
                float mx = Mathf.Lerp(m.Px, m.X, alpha), my = Mathf.Lerp(m.Py, m.Y, alpha);
                float gh = (float)WorldGen.RenderHeightAt(seed, mx, my);
                var center = RenderConst.TileToWorld(mx, my, gh);
                center.y += WEDGE_LIFT;
                // WindupDir is treated as an angle in radians and converted into a world
                // direction.
                var dir = RenderConst.DirToWorld(Mathf.Cos(m.WindupDir), Mathf.Sin(m.WindupDir));
                var rot = dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir, Vector3.up) : Quaternion.identity;
                // For example, Range 2 gives radius 2.55, and Range 0 falls back to 1.55.
                float radius = (m.Range > 0f ? m.Range : 1f) + 0.55f;
                // For example, WindupMax 0.8 with Windup 0.2 left gives 0.75 filled.
                float frac = Mathf.Clamp01(1f - m.Windup / m.WindupMax); // 진행(충전) = 채움 증가

                var bareL = _windups[i];
                bareL.Track.T.SetPositionAndRotation(center, rot);
                // The y scale stays 1 while x and z scale by the radius, so the flat wedge grows
                // only across the ground.
                bareL.Track.T.localScale = new Vector3(radius, 1f, radius);
                bareL.Track.SetColor(CombatHudPrims.ID_Color, C_WEDGE_TRACK);
                bareL.Track.Set(CombatHudPrims.ID_Fill, 1f);
                bareL.Track.Show(true);

                bareL.Fill.T.SetPositionAndRotation(center, rot);
                bareL.Fill.T.localScale = new Vector3(radius, 1f, radius);
                bareL.Fill.SetColor(CombatHudPrims.ID_Color, C_WEDGE_FILL);
                bareL.Fill.Set(CombatHudPrims.ID_Fill, frac);
                bareL.Fill.Show(true);
            }
        }

        /// <summary>슬롯 재배치: 타일 높이 gh+WEDGE_LIFT, 반경 Hazard.R(0.1 하한), 색 HexColor, 펄스 1+sin(Time.time*1.3π*2)*0.05.</summary>
        private void LayoutHazard(int seed)
        {
            // Computed once per frame and shared, so all hazards pulse in sync.
            float pulse = 1f + Mathf.Sin(Time.time * HAZ_PULSE_HZ * Mathf.PI * 2f) * HAZ_PULSE_AMP;
            for (int i = 0; i < _hazards.Length; i++)
            {
                if (i >= _hzCount)
                {
                    _hazards[i].Show(false);
                    continue;
                }
                var h = _hzH[i];
                float gh = (float)WorldGen.RenderHeightAt(seed, h.X, h.Y);
                var center = RenderConst.TileToWorld(h.X, h.Y, gh);
                center.y += WEDGE_LIFT;
                // The 0.1 floor applies before the pulse, so a zero-radius hazard still shows a
                // 0.095–0.105 disc.
                float radius = Mathf.Max(0.1f, h.R) * pulse;
                var color = CombatHudPrims.FromHex(h.Color, 1f);

                var bareL = _hazards[i];
                // Circles need no heading, so identity rotation is used.
                bareL.Track.T.SetPositionAndRotation(center, Quaternion.identity);
                bareL.Track.T.localScale = new Vector3(radius, 1f, radius);
                bareL.Track.SetColor(CombatHudPrims.ID_Color, CombatHudPrims.Fade(color, HAZ_FILL_A));
                bareL.Track.Set(CombatHudPrims.ID_Fill, 1f);
                bareL.Track.Show(true);

                bareL.Fill.T.SetPositionAndRotation(center, Quaternion.identity);
                bareL.Fill.T.localScale = new Vector3(radius, 1f, radius);
                bareL.Fill.SetColor(CombatHudPrims.ID_Color, CombatHudPrims.Fade(color, HAZ_RING_A));
                // Hazards show no progress, so the fill stays full.
                bareL.Fill.Set(CombatHudPrims.ID_Fill, 1f);
                bareL.Fill.Show(true);
            }
        }

        private bool EnsureResources()
        {
            if (_root != null)
                return true;
            var shader = Shader.Find("FenleZo/Hud3D");
            if (shader == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogError("[GroundTelegraph3D] 셰이더 없음: FenleZo/Hud3D — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정)");
                }
                return false;
            }
            // The wedge, disc and ring meshes are each built once and shared by every slot of
            // their kind.
            _wedgeMesh = CombatHudPrims.BuildWedge(WEDGE_HALF_ANGLE_DEG, WEDGE_SEGS);
            _discMesh = CombatHudPrims.BuildDisc(RING_SEGS);
            _ringMesh = CombatHudPrims.BuildRing(RING_R_IN, RING_R_OUT, RING_SEGS);
            _matTrack = new Material(shader) { renderQueue = 3100 };
            _matFill = new Material(shader) { renderQueue = 3101 };

            var rootGo = new GameObject("GroundTelegraphRoot");
            rootGo.transform.SetParent(transform, false);
            _root = rootGo.transform;

            _windups = new Bar2[MAX_WINDUP];
            for (int i = 0; i < MAX_WINDUP; i++)
                _windups[i] = CombatHudPrims.NewBar2(
                    _wedgeMesh, _matTrack, _matFill, _root, 29, "windup" + i);
            // This overload receives the disc mesh then the ring mesh. LayoutHazard colours the
            // Track with the fill alpha and the Fill with the ring alpha.
            _hazards = new Bar2[MAX_HAZARD];
            for (int i = 0; i < MAX_HAZARD; i++)
                _hazards[i] = CombatHudPrims.NewBar2(
                    _discMesh, _ringMesh, _matTrack, _matFill, _root, 29, "hazard" + i);
            return true;
        }
    }
}
