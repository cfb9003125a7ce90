using FenleZo.Core;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FenleZo.Render
{
    // 배치모드 DOF. 호버 타일 "건물 높이 포함 깊이(_focusEyeDepth)" 한 점에 초점을 맞춘다.
    // 설정 > 화면 "DOF" ON/OFF + "흐림 세기"(Settings.Current.DofEnabled/DofStrength). 기본 ON.
    [DefaultExecutionOrder(300)]
    public sealed class PlacementDof : MonoBehaviour
    {
        /// <summary>
        /// At full ramp with defaults the blur is 0.011 × 1 × 2.2 × 1 = 0.0242, and with the user
        /// maximum of ×2 it is 0.0484.
        /// </summary>
        public const float BLUR_BASE = 0.011f;
        /// <summary>
        /// This lerp is tuned for 60 fps. At 60 fps 0.88⁵ ≈ 0.53, which gives roughly a five-frame
        /// half-life.
        /// </summary>
        private const float BLUR_FADE_LERP = 0.12f;
        private const float PLACE_FOCUS_MIN_DIAMETER = 0.06f;
        private const float PLACE_FOCUS_MAX_DIAMETER = 0.3f;

        public static PlacementDof I { get; private set; }

        public bool Active { get; private set; }

        public bool ReticleVisible { get; private set; }
        public Vector2 ReticleScreenPos { get; private set; }
        public float ReticleSizePx { get; private set; }
        public bool ReticleLocked { get; private set; }

        public float RadialDiameterPct = 12.5f;        // 배치 포커스 지름(화면 %)
        public float RampSec           = 2f;           // 포커스 소프트닝 시간
        public float BlurBoost         = 2.2f;         // 흐림 배율
        public float DepthRange        = 9f;           // 초점면 앞/뒤 제한 거리
        public float RackSec           = 0.55f;        // 포커스 목표 거리 따라가기 램프(racking)

        private float _focusEyeDepth = 12f;            // 초점 깊이(eyeDepth 단위) — 호버 깊이 미상 시 기본값.
        private Vector2 _dofCenter = new Vector2(0.5f, 0.5f);
        private Vector2 _dofCenterTarget = new Vector2(0.5f, 0.5f);
        private float _focusRadius = 0.8f;
        private float _focusSoft = 0.7f;

        // 호버 — 화면상 커서 좌표와/또는 타일 앵커
        private bool _hover;
        private Vector2 _hoverScreen;
        private bool _hasAnchor;
        private float _anchorTx, _anchorTy, _anchorH;
        /// <summary>
        /// -1 means no earlier target, so the first comparison always counts as a change.
        /// </summary>
        private float _lastFocusTargetD = -1f;             // 이웃 타일 스치기 흔들림 방지용 직전 목표 깊이.
        private float _focusRetargetT;

        private float _focusBlur;                      // 0=선명 ~ 1=최대흐림
        private float _blurAmt;                        // 렌더에 실제 가하는 흐림량 — 배치모드 밖에선 ~5프레임 반감기로 감쇠.

        private PlacementDofPass _pass;
        private Material _mat;
        private bool _shaderMissingLogged;
        private bool _hooked;

        public static PlacementDof Ensure()
        {
            if (I != null) return I;
            var found = FindAnyObjectByType<PlacementDof>();
            if (found != null) { I = found; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<PlacementDof>();
            return I;
        }

        public void SetHover(Vector2 unityScreenPos, float anchorTx, float anchorTy, float anchorH)
        {
            _hover = true;
            _hoverScreen = unityScreenPos;
            // The anchor is used as given, and no screen pick is done.
            _hasAnchor = true;
            _anchorTx = anchorTx;
            _anchorTy = anchorTy;
            _anchorH = anchorH;
        }

        // 앵커 없이 화면 좌표만 — LateUpdate 가 PlacementPick.ScreenToTile 로 타일을 직접 찾아 씀.
        public void SetHover(Vector2 unityScreenPos)
        {
            _hover = true;
            _hoverScreen = unityScreenPos;
            _hasAnchor = false;
            // Anchor fields are zeroed, but they are ignored while _hasAnchor is false.
            _anchorTx = 0f;
            _anchorTy = 0f;
            _anchorH = 0f;
        }

        public void ClearHover()
        {
            _hover = false;
            _hasAnchor = false;
        }

        // 설정 DOF ON/OFF 와 흐림 세기(전체 배율로 흐림량에 곱함).
        public bool UserEnabled = true;
        public float UserStrength = 1f;

        /// <summary>
        /// 참이면 블러 패스를 카메라에 넣지 않는다.
        /// </summary>
        public static bool SuppressBlurPass = true;

        private void Awake()
        {
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
            _pass = new PlacementDofPass { renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing };
            // 설정 > 화면 "DOF" ON/OFF + "흐림 세기" ×0.2~×2 → Settings.Current.DofEnabled/DofStrength.
            var s = Settings.Current;
            UserEnabled = s.DofEnabled;
            // The strength is clamped to ×0.2–×2 whatever the settings file holds.
            UserStrength = Mathf.Clamp(s.DofStrength, 0.2f, 2f);
        }

        private void OnEnable()
        {
            if (_hooked) return;
            RenderPipelineManager.beginCameraRendering += _OnBeginCamera;
            _hooked = true;
        }

        private void OnDisable()
        {
            if (!_hooked) return;
            RenderPipelineManager.beginCameraRendering -= _OnBeginCamera;
            _hooked = false;
        }

        /// <summary>
        /// Unlike GradeFx, this does not unsubscribe. Unity calls OnDisable before OnDestroy on an
        /// enabled component, and that unhooks the handler.
        /// </summary>
        private void OnDestroy()
        {
            if (_mat != null) { Destroy(_mat); _mat = null; }
            if (I == this) I = null;
        }

        private void LateUpdate()
        {
            var root = GameRoot.I; var rig = FollowCamera.I;
            // When turned off or not ready, Active drops at once with no fade, and the blur stays
            // in its last state until the next ready frame.
            if (!UserEnabled || root == null || !root.Ready || root.Sim == null || rig == null || rig.Cam == null)
            {
                Active = false; ReticleVisible = false;
                return;
            }

            bool placing = root.Sim.Placing;
            // Unscaled time keeps the DOF moving while the game is paused, and the 0.1 s cap stops
            // a hitch from jumping the ramps.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            float now = Time.unscaledTime;

            if (placing && _hover)
            {
                float before = _focusBlur;
                // With RampSec 2 the blur reaches full in 2 s. The 0.05 floor prevents dividing by
                // zero or by a negative value.
                _focusBlur = Mathf.Min(1f, _focusBlur + dt / Mathf.Max(0.05f, RampSec));
                // The screen size is floored at 1 to avoid dividing by zero on a minimised window.
                var sw = Mathf.Max(1, Screen.width);
                var sh = Mathf.Max(1, Screen.height);
                _dofCenterTarget = new Vector2(_hoverScreen.x / sw, _hoverScreen.y / sh);
                float targetD = _TargetEyeDepth(root, rig);
                // Targets at or behind the camera (depth ≤ 0.01) are ignored, and the previous
                // focus depth is kept.
                if (targetD > 0.01f)
                {
                    // At first aim the blur is still zero, so it snaps straight to the target
                    // instead of racking in from the old depth.
                    if (before <= 0.001f)
                    {
                        _focusEyeDepth = targetD;                                                                         // 진입 즉시 그 거리에 바로
                    }
                    else
                    {
                        // Exponential easing that does not depend on frame rate: with RackSec 0.55
                        // about 63% of the gap closes in 0.55 s.
                        float rackLerp = 1f - Mathf.Exp(-dt / Mathf.Max(0.05f, RackSec));
                        _focusEyeDepth += (targetD - _focusEyeDepth) * rackLerp;                                         // 시선이 거리를 따라 부드럽게 초점 따라가기(racking)
                    }
                    // 진입 직후나 목표 깊이가 임계치(0.5 또는 5%) 이상 바뀌면 reticle 램프를 다시 시작한다.
                    if (before <= 0.001f || Mathf.Abs(targetD - _lastFocusTargetD) > Mathf.Max(0.5f, targetD * 0.05f))
                    {
                        _focusRetargetT = now;
                    }
                    _lastFocusTargetD = targetD;
                }
            }
            else if (placing) _focusBlur = Mathf.Max(0f, _focusBlur - dt / Mathf.Max(0.05f, RampSec));   // 조준 없음 — 해제 램프
            else
            {
                _focusBlur = 0f;
                _dofCenterTarget = new Vector2(0.5f, 0.5f);
            }
            // 실제 포스트 렌더에 쓰는 흐림량 — 배치모드 안에선 _focusBlur 그대로, 벗어난 뒤엔 감쇠로 추격.
            if (placing)
            {
                _blurAmt = _focusBlur;
            }
            else
            {
                // Equivalent to the 0.12 per-frame lerp at 60 fps, scaled so other frame rates
                // fade at the same speed.
                _blurAmt += (0f - _blurAmt) * (1f - Mathf.Pow(1f - BLUR_FADE_LERP, dt * 60f));
            }
            float blurStrength = BLUR_BASE * _blurAmt * BlurBoost * UserStrength;                       // 평활 램프(_blurAmt)에 전체 배율을 곱함
            bool fxActive = _blurAmt > 0.001f;

            // dofCenter/포커스 반경/소프트는 배치모드를 벗어나면 기본값으로 되돌아간다.
            float rampPerSec = Mathf.Max(0.05f, RampSec * 0.25f);
            float lerpK = 1f - Mathf.Exp(-dt / rampPerSec);
            _dofCenter += (_dofCenterTarget - _dofCenter) * lerpK;
            // The default 12.5% becomes 0.125, clamped to 0.06–0.3 of the screen.
            float focusDiameter = Mathf.Clamp(RadialDiameterPct / 100f, PLACE_FOCUS_MIN_DIAMETER, PLACE_FOCUS_MAX_DIAMETER);
            float focusRadiusTarget = placing ? focusDiameter : 0.8f;
            // Softness is 85% of the diameter, but never below the minimum diameter of 0.06.
            float focusSoftTarget = placing ? Mathf.Max(PLACE_FOCUS_MIN_DIAMETER, focusDiameter * 0.85f) : 0.7f;
            _focusRadius += (focusRadiusTarget - _focusRadius) * lerpK;
            _focusSoft += (focusSoftTarget - _focusSoft) * lerpK;

            _pass.BlurStrength  = blurStrength;
            _pass.DofRange      = Mathf.Max(0.5f, DepthRange);
            // Depth focus stays on while the blur fades out after leaving placement, so the image
            // does not switch to screen-only focus mid-fade.
            _pass.DepthFocus    = placing || _blurAmt > 0.001f ? 1f : 0f;
            _pass.FocusDepth    = _focusEyeDepth;
            _pass.FocusCenter   = _dofCenter;
            _pass.FocusRadius   = _focusRadius;
            _pass.FocusSoft     = _focusSoft;

            Active = fxActive;
            _UpdateReticle(placing && _hover, now);
        }

        // 이 프레임 호버 타일의 눈 좌표 깊이(카메라 전방 사영 거리) — 판독이 실패하면 호출부가 캐시 값 유지.
        private float _TargetEyeDepth(GameRoot root, FollowCamera rig)
        {
            float tx, ty, tileH;
            if (_hasAnchor)
            {
                tx = _anchorTx; ty = _anchorTy; tileH = _anchorH;
            }
            else
            {
                var picked = PlacementPick.ScreenToTile(rig.Cam, _hoverScreen, root.WorldSeed,
                                                        rig.Underground, rig.CenterX, rig.CenterZ);
                tx = picked.x; ty = picked.y; tileH = 0f;     // 건물 높이 미상
            }

            // 건물 지상 기준 높이(월드 단위) + 앵커가 알려주는 건물 높이
            int seed = root.WorldSeed;
            float ground = 0f;
            // Seed 0 is treated as no world, so the ground is 0 and only the building height is
            // used.
            if (seed != 0)
            {
                int gx = MathJs.RoundI(tx), gy = MathJs.RoundI(ty);
                // Underground uses a different height field. Raw heights are scaled by 0.125 into
                // world units.
                ground = (float)(rig.Underground ? WorldGen.GroundHeightAt(seed, gx, gy)
                                                 : WorldGen.HeightAt(seed, gx, gy)) * RenderConst.HEIGHT_UNIT;
            }
            ground += tileH;

            // 눈(카메라) 좌표 깊이 = 월드 변위 벡터의 카메라 전방 사영.
            var camT = rig.Cam.transform;
            // Tile coordinates map to world x and z (ty goes into z).
            return Vector3.Dot(new Vector3(tx, ground, ty) - camT.position, camT.forward);
        }

        // reticle — 목표가 바뀐 뒤 RackSec×2.2 동안 44px 에서 28px 로 줄어들고, 다 줄면 잠김.
        private void _UpdateReticle(bool show, float now)
        {
            ReticleVisible = show;
            if (!show) return;
            // With RackSec 0.55 the reticle locks after 1.21 s.
            float lockSec = Mathf.Max(0.05f, RackSec) * 2.2f;
            float t = Mathf.Clamp01((now - _focusRetargetT) / lockSec);
            // Shrinks linearly from 44 px at t=0 to 28 px at t=1.
            ReticleSizePx = 44f - 16f * t;
            ReticleLocked = t >= 1f;
            ReticleScreenPos = _hoverScreen;
        }

        private void _OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (SuppressBlurPass) return;
            if (!Active) return;
            var follow = FollowCamera.I;
            if (follow == null || cam != follow.Cam) return;

            // The material is created only once the blur would actually show.
            if (_mat == null && !_EnsureMaterial()) return;

            var data = cam.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;

            if (!_pass.Setup(_mat)) return;

            data.scriptableRenderer.EnqueuePass(_pass);
        }

        private bool _EnsureMaterial()
        {
            var sh = Shader.Find("FenleZo/PlacementDof");
            if (sh == null)
            {
                if (!_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Debug.LogWarning("[PlacementDof] 셰이더 'FenleZo/PlacementDof'를 찾지 못했습니다 — 배치모드 DOF를 건너뜁니다.");
                }
                return false;
            }
            _mat = new Material(sh) { name = "RF_PlacementDof", hideFlags = HideFlags.HideAndDontSave };
            return true;
        }
    }
}
