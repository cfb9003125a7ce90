/*
 * Draws a camera-facing combat HUD that fans the player's quickslot skills out as circles above
 * the controlled character while combat is active, and folds them back when it ends. A single
 * instance is created after scene load and does all its work in LateUpdate. Each frame it checks
 * game state, builds its shader materials, quad mesh and digit atlas once, and maps quickslot
 * skills onto pooled icons. It then advances a shared open/close phase and computes a smoothed
 * anchor that can shake on hits. Finally it places each icon's three quads, using per-renderer
 * property blocks for colour, digit, border and cooldown sweep.
 */
using System.Collections.Generic;
using FenleZo.Data;
using FenleZo.Net;
using FenleZo.Sim;
using FenleZo.UI.Menus;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render
{
    /// <summary>
    /// 전투 HUD 3D — 카메라를 향하는 평면 UI.
    /// 단축슬롯의 스킬을 머리 위 피벗 주위에 부채꼴로 펼친다. 각 원은
    /// 베이스 + 슬롯 숫자 + 쿨다운/GCD 스윕으로 그린다.
    /// 펼침은 CombatT 연동 — 전투중 펼침, 끝나면 접힘.
    /// 셰이더 FenleZo/Hud3D 사용. 머티리얼·메시·숫자 아틀라스는 코드 생성.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class CombatHud3D : MonoBehaviour
    {
        public const string SHADER_NAME = "FenleZo/Hud3D";
        public const int HUD_LAYER = 29;
        const float OPEN_SEC = 0.24f;       // 원 하나 펼침 시간
        const float STAGGER = 0.065f;       // 캐스케이드 간격
        const float CLOSE_SEC = 0.16f;      // 원 하나 접힘 시간
        const float CLOSE_STAGGER = 0.04f;  // 접힘 캐스케이드 간격
        const float POP_SEC = 0.26f;        // 쿨다운 완료 팝 시간
        const float CD_SCALE = 0.7f;        // 쿨 중 원 크기 배율
        // 전투 HUD 전체 스케일 — 조종 캐릭터 키에 비례(기준 1.7m = HudK 1.0).
        const float TUNED_FOR_H = 1.7f;   // 이 HUD가 튜닝된 키(HudK=1.0)
        /// <summary>
        /// Negative means not yet computed; the first read caches the ratio, including the 1.0
        /// fallback when no "player" entry exists.
        /// </summary>
        static float _hudK = -1f;
        /// <summary>전투 HUD 스케일 — "player" 캐릭터 TargetH / 1.7m.
        /// 한 번 계산 후 캐시, 미지 캐릭터 폴백 HudK=1.0.</summary>
        public static float HudK {
            get {
                // Once cached the value never changes, so a later change to the player's height
                // has no effect. Example: TargetH 1.87 gives 1.87 / 1.7 = 1.1.
                if (_hudK > 0f) return _hudK;
                float h = TUNED_FOR_H;
                if (CharCatalog.TryGetPeople("player", out var pe) && pe.TargetH > 0f) h = pe.TargetH;
                _hudK = h / TUNED_FOR_H;
                return _hudK;
            }
        }

        /// <summary>
        /// Static switch checked at the top of LateUpdate; while true everything is hidden and the
        /// fan phase is reset.
        /// </summary>
        public static bool ForceOff;

        // 색 팔레트 — 쉐이더에 sRGB 값 그대로 넘긴다.
        static readonly Color C_FRAME  = new Color(0.16f, 0.17f, 0.20f, 0.88f);
        static readonly Color C_TRACK  = new Color(0.34f, 0.36f, 0.40f, 0.85f);
        static readonly Color C_HP     = new Color(0.96f, 0.97f, 0.98f, 0.98f);
        static readonly Color C_ICON       = new Color(0.13f, 0.15f, 0.19f, 0.92f);
        static readonly Color C_ICON_RDY   = new Color(0.25f, 0.30f, 0.38f, 0.94f);  // 준비됨 = 밝은 글래스
        static readonly Color C_EDGE_RDY   = new Color(1.00f, 0.83f, 0.47f, 0.95f);  // 준비됨 = 골드 테두리
        static readonly Color C_EDGE_OFF   = new Color(0.55f, 0.58f, 0.63f, 0.85f);  // 사용 불가 = 수수한 테두리
        static readonly Color C_DIGIT      = new Color(0.98f, 0.98f, 0.98f, 1f);      // 준비됨 = 또렷한 숫자
        static readonly Color C_DIGIT_OFF  = new Color(0.62f, 0.64f, 0.68f, 1f);      // 사용 불가 = 옅은 숫자
        static readonly int ID_Color    = Shader.PropertyToID("_Color");
        static readonly int ID_Fill     = Shader.PropertyToID("_Fill");
        static readonly int ID_Sweep    = Shader.PropertyToID("_Sweep");
        static readonly int ID_Digit    = Shader.PropertyToID("_Digit");
        static readonly int ID_DigitTex = Shader.PropertyToID("_DigitTex");
        static readonly int ID_DigitCol = Shader.PropertyToID("_DigitCol");
        static readonly int ID_Border    = Shader.PropertyToID("_Border");                 // 0=원/글리프, >0=테두리 두께
        static readonly int ID_BorderCol = Shader.PropertyToID("_BorderCol");
        static readonly Color C_HIT = new Color(1.00f, 0.35f, 0.29f);   // 피격 플래시 끝색

        // ── 지오메트리 ─────────────────────────────────────────────────────────
        const float PIVOT_Y          = 0.95f;   // 부채 중심 높이(HudK 배율)
        const float FAN_R            = 1.05f;   // 부채 반지름
        const float FAN_A0           = 56f;     // 첫 스킬 각(위쪽)
        const float FAN_A1           = -22f;    // 마지막 스킬 각(아래쪽)
        const float ICON             = 0.26f;   // 원 지름(기본)
        const float DIGIT_F          = 0.58f;   // 숫자 크기(원 비율)
        const float ICON_BORDER      = 0.075f;  // 원 테두리 두께(UV)
        const float BAR_AZI          = 44f;     // 바 방위각
        const float BAR_R            = 1.15f;   // 바 거리
        const float BAR_Y            = 0.45f;   // 바 높이
        const float BAR_W            = 0.6f;    // 바 폭
        const float BAR_H            = 0.085f;  // 바 두께
        const float BAR_GAP          = 0.075f;  // 바 간 간격
        const float BAR_TILT         = -44f;    // X축 눕힘
        const float BAR_ROLL         = -3f;     // Z축 비틂
        const float BAR_EDGE         = 0.018f;  // 바 테두리 두께

        // 렌더 닻 추종·피격 흔들림
        const float FOLLOW_K         = 13f;     // 지수 추종 속도(/s)
        const float FOLLOW_MAX       = 0.3f;    // 닻 지연 상한(HudK 배율)
        const float FOLLOW_SNAP      = 3f;      // 이 거리 이상이면 즉시 이동(HudK 배율)
        const float HIT_SEC          = 0.34f;   // 피격 흔들림 시간
        const float HIT_AMP          = 0.055f;  // 피격 흔들림 진폭
        const float HIT_HZ           = 26f;     // 피격 흔들림 주파수

        // 숫자 아틀라스 셀
        const int CELL_W = 32;
        const int CELL_H = 48;
        const int PIX = 6;

        Mesh _quad;
        Material _matBody, _matDigit, _matOver;
        Texture2D _digitTex;
        Transform _root;
        bool _warned;
        /// <summary>
        /// The six bar pieces are created in EnsureResources, so they are non-null whenever
        /// LayoutBars runs.
        /// </summary>
        Piece _hpFrame, _hpTrack, _hpFill;
        Piece _resFrame, _resTrack, _resFill;
        /// <summary>
        /// Overall fan progress in 0..1, advanced by LateUpdate and zeroed by HideAll; LayoutIcons
        /// turns it into per-icon progress.
        /// </summary>
        float _phase;
        /// <summary>
        /// Mirrors the combat flag of the latest frame and picks the open or the close timing in
        /// LayoutIcons.
        /// </summary>
        bool _open;
        Vector3 _rig;
        bool _rigInit;
        float _hitT;
        float _lastFlash;
        /// <summary>
        /// Starts at -1 (left). SideSign only replaces it once the anchor is clearly left or right
        /// of screen centre.
        /// </summary>
        float _side = -1f;
        float _sideLerp = -1f;

        /// <summary>
        /// Remaining shake as a fraction: 1 right after a hit, falling linearly to 0 over HIT_SEC.
        /// </summary>
        public float HitK { get { return Mathf.Clamp01(_hitT / HIT_SEC); } }
        /// <summary>
        /// Set in Awake; any extra instance destroys itself, so at most one HUD stays registered.
        /// </summary>
        public static CombatHud3D I { get; private set; }
        readonly List<Icon> _icons = new List<Icon>();

        // ── 진단 ────────────────────────────────────────────────────────────────
        public int DebugIconCount {
            get {
                int n = 0;
                // Only icons with a skill are counted; pooled icons emptied by SyncIcons stay in
                // the list with SkillId null.
                for (int i = 0; i < _icons.Count; i++) if (!string.IsNullOrEmpty(_icons[i].SkillId)) n++;
                return n;
            }
        }

        public float DebugIconProgress(int i)
        {
            if (i < 0 || i >= _icons.Count) return 0f;
            return _icons[i].T;
        }

        public float DebugPhase { get { return _phase; } }

        public Vector3 DebugIconPos(int i)
        {
            if (i < 0 || i >= _icons.Count) return Vector3.zero;
            return _icons[i].Body.T.position;
        }

        public float DebugIconScale(int i)
        {
            if (i < 0 || i >= _icons.Count) return 0f;
            return _icons[i].Body.T.localScale.x;
        }

        public Vector3 DebugIconWorldAtUv(int i, float u, float v)
        {
            if (i < 0 || i >= _icons.Count) return Vector3.zero;
            // The quad spans -0.5..0.5 in local space, so shifting UV by 0.5 and transforming
            // gives the world point at that UV on the sweep quad.
            return _icons[i].Over.T.TransformPoint(new Vector3(u - 0.5f, v - 0.5f, 0f));
        }

        public string DebugIconDiag(int i)
        {
            if (i < 0 || i >= _icons.Count)
                return string.Format("icon[{0}] out of range(count={1})", i, _icons.Count);
            var ic = _icons[i];
            return "body:[" + PieceDiag(ic.Body) + "] digit:[" + PieceDiag(ic.Digit) + "] over:[" + PieceDiag(ic.Over) + "]";
        }

        public string DebugBarDiag()
        {
            return _hpFrame != null ? PieceDiag(_hpFrame) : "bars not ready";
        }

        public bool DebugBarsVisible {
            get { return StatusPanel3D.I != null && StatusPanel3D.I.Visible; }
        }

        public float DebugSide {
            // Falls back to this HUD's own side value when the status panel is absent.
            get { return StatusPanel3D.I != null ? StatusPanel3D.I.Side : _side; }
        }

        static string PieceDiag(Piece p)
        {
            if (p == null || p.T == null || p.R == null) return "null";
            return string.Format("layer={0} enabled={1} scale={2} pos={3} bounds={4}",
                p.T.gameObject.layer, p.R.enabled, p.T.localScale, p.T.position, p.R.bounds);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Skips creation when an instance already exists, for example one added to a scene by
            // hand.
            if (I != null) return;
            var go = new GameObject("~CombatHud3D");
            // Survives scene changes, so the generated mesh, materials and texture are built only
            // once.
            DontDestroyOnLoad(go);
            go.AddComponent<CombatHud3D>();
        }

        void Awake()
        {
            // A duplicate removes itself before registering, and its OnDestroy exits early because
            // it is not I.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        void OnDestroy()
        {
            // Only the registered instance frees the generated assets, because only it could have
            // built them.
            if (I != this) return;
            I = null;
            if (_quad != null) Destroy(_quad);
            if (_matBody != null) Destroy(_matBody);
            if (_matDigit != null) Destroy(_matDigit);
            if (_matOver != null) Destroy(_matOver);
            if (_digitTex != null) Destroy(_digitTex);
        }

        /// <summary>
        /// Runs in LateUpdate at execution order 260 so it sees the simulation and render position
        /// of the current frame. Every early exit calls HideAll, which also resets the phase. The
        /// fan therefore always re-opens from closed after any hidden stretch.
        /// </summary>
        void LateUpdate()
        {
            var gr = GameRoot.I;
            var cam = Camera.main;
            if (ForceOff || gr == null || !gr.Ready || gr.Sim == null || cam == null)
            { HideAll(); return; }
            var sim = gr.Sim;
            var p = sim.Player;
            // 사망·배치 중·편집기·창 열림이면 숨김.
            if (p == null || p.Hp <= 0f || sim.Placing
                || Builder3D.Builder3DEditor.IsOpen || FenleZo.UI.PlatedWindows.AnyOpen())
            { HideAll(); return; }
            // Must run before SyncIcons, because NewIcon parents its pieces to _root and uses the
            // shared quad and materials. While the shader is missing, nothing is drawn and nothing
            // is hidden.
            if (!EnsureResources()) return;

            bool combat = p.CombatT > 0f;
            float dt = Time.deltaTime;
            SyncIcons(p);
            _open = combat;
            float span = combat ? OpenSpan() : CloseSpan();
            // The phase moves at 1/span per second. Example: four pooled icons give an open span
            // of 0.435 s, so at 60 fps each frame adds about 0.038.
            _phase = Mathf.Clamp01(_phase + (combat ? dt : -dt) / Mathf.Max(0.0001f, span));
            // 닻: 렌더 위치를 부드럽게 따라가는 기준점(순간이동은 즉시, 피격 흔들림 포함).
            Vector3 origin = RigOrigin(gr.PlayerRenderPos, p, dt);
            // 수평 카메라 방향 기준으로 오른쪽·위쪽 축을 잡는다.
            Vector3 toCamH = (cam.transform.position - origin);
            toCamH.y = 0f;
            // With the camera straight above or below the anchor there is no horizontal direction
            // to build axes from, so the HUD hides for that frame.
            if (toCamH.sqrMagnitude < 1e-6f) { HideAll(); return; }
            toCamH.Normalize();
            Vector3 upH = Vector3.up;
            // A horizontal axis perpendicular to both up and the camera direction; the fan angles
            // are measured from it.
            Vector3 right = Vector3.Cross(upH, -toCamH).normalized;
            Vector3 pivot = origin + upH * (PIVOT_Y * HudK);
            LayoutBars(p, origin, toCamH, upH, cam.transform.position, SideSign(cam, origin, dt));
            if (_phase > 0f)
                LayoutIcons(sim, p, pivot, right, upH, cam.transform.position, dt);
            else
                HideIcons();
        }

        /// <summary>
        /// Returns a smoothed value between -1 and +1, not a strict sign.
        /// </summary>
        float SideSign(Camera cam, Vector3 origin, float dt)
        {
            // 화면 좌우 판정 — 뷰포트 x가 왼쪽이면 -1, 오른쪽이면 +1, 가운데는 직전 값 유지.
            Vector3 v = cam.WorldToViewportPoint(origin);
            if (v.z > 0f)
            {   // 카메라 앞에 있을 때만 갱신
                // The 0.45–0.55 dead band acts as hysteresis, so the side does not flicker while
                // the anchor sits near screen centre.
                if (v.x < 0.45f) _side = -1f;
                else if (v.x > 0.55f) _side = +1f;
            }
            // Frame-rate independent smoothing. At 60 fps the factor is 1 - exp(-0.1), about 0.095
            // of the remaining gap per frame.
            _sideLerp = Mathf.Lerp(_sideLerp, _side, 1f - Mathf.Exp(-6f * dt));
            return _sideLerp;
        }

        // ── 레이아웃 ────────────────────────────────────────────────────────────
        void HideIcons()
        {
            for (int i = 0; i < _icons.Count; i++)
            {
                _icons[i].Body.Show(false);
                _icons[i].Digit.Show(false);
                _icons[i].Over.Show(false);
                // Resetting T keeps the diagnostics consistent with the hidden state.
                _icons[i].T = 0f;
            }
        }

        /// <summary>
        /// Negative until the first frame, so the first HP reading is never treated as damage.
        /// </summary>
        float _lastHp = -1f;
        /// <summary>
        /// 렌더 닻 — 지수 추종(13/s)으로 목표를 따라가고, 순간이동(FOLLOW_SNAP 초과)은
        /// 즉시 옮기며, 지연은 FOLLOW_MAX로 제한한다.
        /// 피격(플래시 증가 또는 HP 감소) 시 감쇠하는 흔들림을 더한다.
        /// </summary>
        Vector3 RigOrigin(Vector3 target, Character p, float dt)
        {
            float k = HudK;
            // A rise in the flash value always restarts the shake, even while one is still
            // running.
            if (p.HitFlash > _lastFlash + 0.001f) _hitT = HIT_SEC;     // 플래시 증가 = 피격
            _lastFlash = p.HitFlash;
            // An HP drop starts a shake only if none is active, so a hit that raises both the
            // flash and lowers HP starts one shake, not two.
            if (_lastHp >= 0f && p.Hp < _lastHp - 0.01f && _hitT <= 0f) _hitT = HIT_SEC;  // HP 감소 = 피격
            _lastHp = p.Hp;
            if (_hitT > 0f) _hitT = Mathf.Max(0f, _hitT - dt);
            // The first call snaps the anchor to the target so the HUD does not slide in from the
            // world origin.
            if (!_rigInit) { _rig = target; _rigInit = true; }
            if ((target - _rig).magnitude > FOLLOW_SNAP * k) _rig = target;            // 순간이동 = 워프
            else
            {
                // Exponential follow. At 60 fps the factor is 1 - exp(-13/60), about 0.195 of the
                // gap per frame.
                _rig = Vector3.Lerp(_rig, target, 1f - Mathf.Exp(-FOLLOW_K * dt));
                Vector3 off = _rig - target;                                           // 지연 상한
                float max = FOLLOW_MAX * k;
                // Example with HudK 1: if smoothing leaves the anchor 0.5 behind, it is pulled to
                // exactly 0.3 from the target along the same direction.
                if (off.sqrMagnitude > max * max) _rig = target + off.normalized * max;
            }
            if (_hitT <= 0f) return _rig;
            float hit = HitK;
            // Squaring the remaining fraction makes the shake fade quickly. Halfway through the
            // amplitude is 0.055 × 0.25, about 0.014 at HudK 1.
            float amp = HIT_AMP * k * hit * hit;
            // Phase grows with time since the hit at 26 Hz. The three axes use different frequency
            // ratios so the motion does not trace a straight line.
            float ph = (HIT_SEC - _hitT) * HIT_HZ * Mathf.PI * 2f;
            return _rig + new Vector3(Mathf.Sin(ph) * amp,
                                      Mathf.Sin(ph * 1.7f) * amp * 0.6f,
                                      Mathf.Cos(ph * 0.9f) * amp);
        }

        /// <summary>
        /// Counts every pooled icon, including cleared ones. Example: 4 icons give 0.24 + 3 × 0.065
        /// = 0.435 s, enough for the last icon's delay plus its own open time.
        /// </summary>
        float OpenSpan() { return OPEN_SEC + Mathf.Max(0, _icons.Count - 1) * STAGGER; }

        /// <summary>
        /// Example: 4 icons give 0.16 + 3 × 0.04 = 0.28 s.
        /// </summary>
        float CloseSpan() { return CLOSE_SEC + Mathf.Max(0, _icons.Count - 1) * CLOSE_STAGGER; }

        void Close(float dt)
        {
            if (_phase <= 0f) { HideAll(); return; }
            _open = false;
            _phase = Mathf.Max(0f, _phase - dt / Mathf.Max(0.0001f, CloseSpan()));
            if (_phase <= 0f) HideAll();
        }

        void HideAll()
        {
            // Zeroing the phase here means a hidden fan restarts its open cascade from the
            // beginning.
            _phase = 0f;
            // Before resources exist there is nothing to hide, and the pieces are still null.
            if (_root == null) return;
            _hpFrame?.Show(false); _hpTrack?.Show(false); _hpFill?.Show(false);
            _resFrame?.Show(false); _resTrack?.Show(false); _resFill?.Show(false);
            for (int i = 0; i < _icons.Count; i++)
            {
                _icons[i].Body.Show(false); _icons[i].Digit.Show(false);
                _icons[i].Over.Show(false); _icons[i].T = 0f;
            }
        }

        void LayoutBars(Character p, Vector3 origin, Vector3 toCamH, Vector3 up, Vector3 camPos,
            float side)
        {
            // 체력·자원 막대는 여기서 그리지 않는다 — 항상 숨김(인자는 시그니처 유지용).
            _hpFrame.Show(false);
            _hpTrack.Show(false);
            _hpFill.Show(false);
            _resFrame.Show(false);
            _resTrack.Show(false);
            _resFill.Show(false);
        }

        /// <summary>프레임 테두리 + 트랙 + 채움 바 3장을 같은 위치·회전으로 배치한다.
        /// 채움은 f만큼만 칠해져, f&lt;1 일 때 트랙 색이 빈 칸으로 보인다.</summary>
        void Bar(Piece frame, Piece track, Piece fill, Vector3 c, Quaternion rot,
            float f, Color col, float a, float k)
        {
            frame.T.SetPositionAndRotation(c, rot);
            frame.T.localScale = new Vector3(BAR_W * 1.06f * k, (BAR_H + BAR_EDGE * 2f) * k, 1f);
            frame.SetColor(ID_Color, Fade(C_FRAME, a));
            frame.Set(ID_Fill, 1f);
            track.T.SetPositionAndRotation(c, rot);
            track.T.localScale = new Vector3(BAR_W * k, BAR_H * k, 1f);
            track.SetColor(ID_Color, Fade(C_TRACK, a));
            track.Set(ID_Fill, 1f);
            fill.T.SetPositionAndRotation(c, rot);
            fill.T.localScale = new Vector3(BAR_W * k, BAR_H * k, 1f);
            fill.SetColor(ID_Color, Fade(col, a));
            fill.Set(ID_Fill, f);
        }

        void SyncIcons(Character p)
        {
            // 단축슬롯 스킬을 앞쪽부터 채운다(비면 아이콘 없음 — 배정해야 보임).
            int n = 0;
            // At most the first six slots are read. The resulting slot numbers 0..5 become digits
            // 1..6 in LayoutIcons.
            int cap = Mathf.Min(6, p.Quickslots.Length);
            for (int i = 0; i < cap; i++)
            {
                var qs = p.Quickslots[i];
                // Only keys with the "skill:" prefix count. The rest of the key after the prefix
                // becomes the skill id.
                if (qs.IsEmpty || !qs.Key.StartsWith("skill:")) continue;
                // Icons are added to the pool only on demand and are never removed; surplus ones
                // are hidden and cleared below.
                if (n >= _icons.Count) _icons.Add(NewIcon());
                var ic = _icons[n];
                // Icons are packed from index 0, so a skill in slot 3 can sit in icon 1 while Slot
                // keeps 3 for its digit.
                ic.SkillId = qs.Key.Substring("skill:".Length);
                ic.Slot = i;
                n++;
            }
            for (int i = n; i < _icons.Count; i++)
            {
                _icons[i].Body.Show(false);
                _icons[i].Digit.Show(false);
                _icons[i].Over.Show(false);
                _icons[i].SkillId = null;
            }
        }

        void LayoutIcons(FenleZo.Sim.Sim sim, Character p, Vector3 pivot, Vector3 right, Vector3 up,
            Vector3 camPos, float dt)
        {
            int cnt = 0;
            // Relies on SyncIcons packing the active icons at the front, so the loop below can run
            // over the first cnt entries.
            for (int i = 0; i < _icons.Count; i++) if (!string.IsNullOrEmpty(_icons[i].SkillId)) cnt++;
            if (cnt == 0) return;

            var gcd = sim.GcdStateOf();
            // A zero or negative maximum means no global cooldown, giving no sweep from it.
            float gcdFrac = gcd.Max > 0f ? Mathf.Clamp01(gcd.T / gcd.Max) : 0f;
            float span = _open ? OpenSpan() : CloseSpan();            // 전체 구간
            // Converts the phase back to seconds so each icon's stagger delay can be subtracted.
            // When closing, the same phase runs from 1 down to 0.
            float prog = _phase * span;                                // 전체 진행 시간(초)
            for (int i = 0; i < cnt; i++)
            {
                var ic = _icons[i];
                // 캐스케이드 — 열기는 i=0부터, 닫기는 마지막부터.
                float delay = _open ? i * STAGGER : (cnt - 1 - i) * CLOSE_STAGGER;
                float dur = _open ? OPEN_SEC : CLOSE_SEC;
                // Example when opening with prog 0.25 s: icon 2 has a delay of 0.13 s, so t = 0.12
                // / 0.24 = 0.5.
                float t = Mathf.Clamp01((prog - delay) / Mathf.Max(0.0001f, dur));
                ic.T = t;
                bool vis = t > 0.001f;
                ic.Body.Show(vis);
                ic.Digit.Show(vis);
                ic.Over.Show(vis);
                if (!vis) continue;

                var cd = sim.SkillBarCd(ic.SkillId);
                // Example: 4 s left of 10 gives 0.4. A global cooldown of 0.5 of 1.5 gives 0.33,
                // so the sweep shows 0.4.
                float cdFrac = cd.CdMax > 0f ? Mathf.Clamp01(cd.Cd / cd.CdMax) : 0f;
                float over = Mathf.Max(cdFrac, gcdFrac);        // 스윕 = 스킬CD/GCD 중 큰 쪽

                // 쿨다운 완료 팝 — 쿨다운이 0에 도달한 순간 원이 120%로 부풀었다 안착
                if (ic.PrevCd > 0.05f && cd.Cd <= 0.05f) ic.PopT = POP_SEC;
                ic.PrevCd = cd.Cd;
                if (ic.PopT > 0f) ic.PopT = Mathf.Max(0f, ic.PopT - dt);
                bool cooling = cdFrac > 0.001f;
                float s = cooling ? CD_SCALE
                    : (ic.PopT > 0f ? Mathf.LerpUnclamped(1.2f, 1f, OutBack(1f - ic.PopT / POP_SEC)) : 1f);

                // Spreads icons evenly between the two angles. Three icons sit at 56°, 17° and
                // -22°; a single icon sits at the middle, 17°.
                float k = cnt == 1 ? 0.5f : (float)i / (cnt - 1);              // i=0 → A0, 마지막 → A1
                float rad = Mathf.Lerp(FAN_A0, FAN_A1, k) * Mathf.Deg2Rad;
                Vector3 fan = pivot + (right * Mathf.Cos(rad) + up * Mathf.Sin(rad)) * (FAN_R * HudK);
                // 피벗에서 부채 자리로 OutBack(오버슛) 이동.
                float eT = OutBack(t);
                // OutBack rises above 1 before settling; at t = 0.8 it is about 1.047.
                // LerpUnclamped lets the icon travel slightly past its fan slot and then come
                // back.
                Vector3 center = Vector3.LerpUnclamped(pivot, fan, eT);
                // Size grows with t. Example: t 0.5, s 1 and HudK 1 give a diameter of 0.13.
                float size = ICON * HudK * Mathf.Clamp01(t) * s;

                // 빌보드 자세 — 카메라→원 방향을 앞으로, 위쪽 정렬.
                Vector3 toCam = center - camPos;
                // The quad's forward axis points from the camera towards the icon. If the icon is
                // at the camera position, a fixed downward orientation is used so LookRotation
                // gets a non-zero vector.
                Quaternion rot = toCam.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(toCam.normalized, up)
                    : Quaternion.LookRotation(-up, Vector3.forward);

                // 준비됨 = 밝은 글래스 + 골드 테두리,
                // 사용 불가(비용 부족 등) = 어두운 베이스 + 수수한 테두리.
                var cost = sim.SkillBarCostOf(ic.SkillId);
                Color iconCol = cost.Ok ? C_ICON_RDY : C_ICON;
                Color digitCol = cost.Ok ? C_DIGIT : C_DIGIT_OFF;
                // During a hit shake, the digit colour blends towards red in step with the
                // remaining shake.
                if (_hitT > 0f) digitCol = Color.Lerp(digitCol, C_HIT, HitK);

                ic.Body.T.SetPositionAndRotation(center, rot);
                ic.Body.T.localScale = new Vector3(size, size, 1f);
                ic.Body.SetColor(ID_Color, Fade(iconCol, t));
                ic.Body.Set(ID_Fill, 1f);
                ic.Body.Set(ID_Border, ICON_BORDER);
                // The gold edge needs both an affordable cost and no skill cooldown. A running
                // global cooldown alone does not remove it.
                ic.Body.SetColor(ID_BorderCol, Fade(cost.Ok && !cooling ? C_EDGE_RDY : C_EDGE_OFF, t));

                ic.Digit.T.SetPositionAndRotation(center, rot);
                ic.Digit.T.localScale = new Vector3(size * DIGIT_F, size * DIGIT_F, 1f);
                // A fully transparent base colour leaves only the digit glyph, and later the
                // sweep, visible on these two layers.
                ic.Digit.SetColor(ID_Color, new Color(0f, 0f, 0f, 0f));
                ic.Digit.SetColor(ID_DigitCol, Fade(digitCol, t));
                // Slot 0 shows 1; a slot of 9 would wrap to 0.
                ic.Digit.Set(ID_Digit, (ic.Slot + 1) % 10);

                ic.Over.T.SetPositionAndRotation(center, rot);
                ic.Over.T.localScale = new Vector3(size, size, 1f);
                ic.Over.SetColor(ID_Color, new Color(0f, 0f, 0f, 0f));
                // Multiplying by t makes the sweep grow and shrink with the open and close
                // animation.
                ic.Over.Set(ID_Sweep, over * t);
            }
        }

        // ── 리소스/스포닝 ───────────────────────────────────────────────────────
        bool EnsureResources()
        {
            // _root doubles as the flag for a completed build; every resource below is created
            // together on the first successful call.
            if (_root != null) return true;
            var sh = Shader.Find(SHADER_NAME);
            if (sh == null)
            {
                // The error is logged once; the shader lookup is still retried every frame until
                // it succeeds.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogError("[CombatHud3D] 셰이더 없음: " + SHADER_NAME
                        + " — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정)");
                }
                return false;
            }
            _quad = BuildQuad();
            _digitTex = BuildDigitAtlas();
            // 렌더 큐: 몸체 → 숫자 → 스윕 순.
            _matBody = new Material(sh) { renderQueue = 3100 };
            _matDigit = new Material(sh) { renderQueue = 3101 };
            _matOver = new Material(sh) { renderQueue = 3102 };
            // Only the digit material gets the atlas; the other two materials use the same shader
            // without it.
            _matDigit.SetTexture(ID_DigitTex, _digitTex);

            var ro = new GameObject("Hud3DRoot");
            ro.transform.SetParent(transform, false);
            _root = ro.transform;

            // The bar pieces use the same three materials in the same order as an icon's layers.
            _hpFrame = NewPiece("hp-frame", _matBody);
            _hpTrack = NewPiece("hp-track", _matDigit);
            _hpFill = NewPiece("hp-fill", _matOver);
            _resFrame = NewPiece("res-frame", _matBody);
            _resTrack = NewPiece("res-track", _matDigit);
            _resFill = NewPiece("res-fill", _matOver);
            return true;
        }

        Icon NewIcon()
        {
            return new Icon
            {
                Body = NewPiece("icon-body", _matBody),
                Digit = NewPiece("icon-digit", _matDigit),
                Over = NewPiece("icon-over", _matOver)
            };
        }

        Piece NewPiece(string name, Material mat)
        {
            // Every piece is on the HUD layer and starts disabled; it becomes visible only when
            // Show(true) is called during layout.
            var go = new GameObject(name) { layer = HUD_LAYER };
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.enabled = false;
            // Each piece has its own property block, so pieces can share three materials yet
            // differ in colour, digit and sweep.
            var pc = new Piece { T = go.transform, R = mr, B = new MaterialPropertyBlock() };
            // Writes starting values for the digit, sweep and fill properties that the layout code
            // sets later.
            pc.Set(ID_Digit, -1f);
            pc.Set(ID_Sweep, 0f);
            pc.Set(ID_Fill, 1f);
            return pc;
        }

        static Mesh BuildQuad()
        {
            var m = new Mesh { name = "Hud3DQuad" };
            // A unit quad centred on the origin, so a transform's localScale equals the drawn size
            // in world units.
            m.SetVertices(new List<Vector3> { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(-.5f, .5f, 0f) });
            m.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            m.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            m.RecalculateBounds();
            return m;
        }

        // 숫자 아틀라스(쉐이더 _DigitTex) — 3×5 도트 폰트, 32×48px 셀 10칸 가로 배치,
        // 도트 하나 6px. 쉐이더가 이 비트맵으로 숫자를 그린다.
        static readonly byte[,] DIGITS = new byte[10, 5]
        {
            {7,5,5,5,7},{2,6,2,2,7},{7,1,7,4,7},{7,1,7,1,7},{5,5,7,1,1},
            {7,4,7,1,7},{7,4,7,5,7},{7,1,1,1,1},{7,5,7,5,7},{7,5,7,1,7},
        };

        static Texture2D BuildDigitAtlas()
        {
            // Ten cells side by side give a 320 × 48 texture.
            int W = CELL_W * 10, H = CELL_H;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Hud3DDigits" };
            var px = new Color32[W * H];
            // A glyph is 3 × 6 = 18 px wide and 5 × 6 = 30 px tall. With offsets 7 and 9 it ends
            // at x 25 and y 39, inside the 32 × 48 cell.
            const int ox = 7, oy = 9;          // 셀 내부 오프셋(가운데 정렬)
            for (int d = 0; d < 10; d++)
                for (int r = 0; r < 5; r++)
                    for (int c = 0; c < 3; c++)
                        if ((DIGITS[d, r] & (1 << (2 - c))) != 0)
                        {
                            int x0 = d * CELL_W + ox + c * PIX;
                            // Texture row 0 is the bottom, so table row 0 gets the highest y, 9 +
                            // 24 = 33.
                            int y0 = oy + (4 - r) * PIX;     // V 뒤집힘 → 4-r = 위에서부터
                            for (int yy = 0; yy < PIX; yy++)
                                for (int xx = 0; xx < PIX; xx++)
                                    px[(y0 + yy) * W + (x0 + xx)] = new Color32(255, 255, 255, 255);
                        }
            tex.SetPixels32(px);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Uploads the pixels without mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            return tex;
        }

        static float OutBack(float t, float s = 1.70158f)
        {
            // Input is clamped to 0..1 and shifted so the curve returns exactly 0 at t = 0 and 1
            // at t = 1.
            t = Mathf.Clamp01(t) - 1f;
            return 1f + (s + 1f) * t * t * t + s * t * t;
        }

        /// <summary>
        /// Only the alpha is scaled, and the factor is clamped, so overshooting progress values
        /// never raise alpha above the palette's own.
        /// </summary>
        static Color Fade(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(a)); }

        static Color HexColor(string s)
        {
            if (string.IsNullOrEmpty(s) || !ColorUtility.TryParseHtmlString(s, out var c))
                return new Color(0.23f, 0.36f, 0.85f);
            return c;
        }

        // ── 내부 타입 ───────────────────────────────────────────────────────────
        sealed class Piece
        {
            public Transform T; public MeshRenderer R; public MaterialPropertyBlock B;
            /// <summary>
            /// Reads the current block first so values set earlier on this renderer are kept when
            /// one property changes.
            /// </summary>
            public void Set(int id, float v) { R.GetPropertyBlock(B); B.SetFloat(id, v); R.SetPropertyBlock(B); }
            public void SetColor(int id, Color c) { R.GetPropertyBlock(B); B.SetColor(id, c); R.SetPropertyBlock(B); }
            /// <summary>
            /// Writes enabled only when it changes, so the per-frame Show calls add little cost.
            /// </summary>
            public void Show(bool on) { if (R.enabled != on) R.enabled = on; }
        }

        sealed class Icon
        {
            public Piece Body, Digit, Over;
            public string SkillId;
            public int Slot;
            /// <summary>
            /// Per-icon open progress in 0..1, written each frame by LayoutIcons and reset to 0
            /// when hidden.
            /// </summary>
            public float T;
            public float PopT;          // 쿨다운 완료 팝 남은 시간
            public float PrevCd;        // 직전 프레임 쿨다운 — 0 도달 감지
        }
    }
}
