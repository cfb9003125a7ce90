using FenleZo.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace FenleZo.Render
{
    // 그래픽 설정 도우미의 실제 적용부(계약: ui-feature-team-comms 2026-06-03).
    // 값모델(GfxDescription+런타임 4건)은 완료되어 있고, 여기선 적용만 한다:
    //  - URP 에셋: renderScale, shadowDistance
    //  - 정적: ViewCulling.DistanceMul(칸의 보이지 않는 경계), GrassRoot 밀도
    //  - 피사계 심도: PlacementDof 사용자 값
    // 적용은 FenleZo.Core.Events<SettingsChanged> 구독 + 씬 로드 시 재적용
    // (정적/자원은 씬 의존). 씬이 떠 있지 않으면 조용히 다음 기회를 기다린다.
    [DefaultExecutionOrder(-450)]  // Root(-1000) 이후 ~ 기본(0) 이전
    public sealed class GfxSettingsApply : MonoBehaviour
    {
        private static GfxSettingsApply _i;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Created once per run and kept across scene loads; later scene loads reapply through
            // sceneLoaded.
            if (_i != null) return;
            var go = new GameObject("~GfxSettings");
            DontDestroyOnLoad(go);
            _i = go.AddComponent<GfxSettingsApply>();
        }

        private void Awake()
        {
            Events.On<SettingsChanged>(OnSettings);
            SceneManager.sceneLoaded += OnSceneLoaded;
            Apply();
        }

        private void OnDestroy()
        {
            Events.Off<SettingsChanged>(OnSettings);
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_i == this) _i = null;
        }

        private void OnSettings(SettingsChanged _) => Apply();
        private void OnSceneLoaded(Scene s, LoadSceneMode m) => Apply();

        // 메뉴 슬라이더 등 미리보기에서 변경 즉시 반영하려면 정적 ApplyNow() 호출.
        public static void ApplyNow()
        {
            if (_i != null) _i.Apply();
        }

        private const int GRASS_BASE_TUFTS = 7;  // 땅 계약 기본 밀도 = 7×7
        private const float SHADOW_DIST_HIGH = 60f;
        private const float SHADOW_DIST_LOW = 28f;

        private void Apply()
        {
            var s = Settings.Current;

            // ① URP 에셋 — 캐릭터·인물의 진짜 그림자는 메인 조명(태양) 1개가 드리운다
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset u)
            {
                u.renderScale = Mathf.Clamp(s.RenderScale, 0.5f, 1.0f);
                // Off sets distance 0; any level other than Off and High uses the low distance.
                u.shadowDistance = s.Shadows == RFShadowQuality.Off ? 0f
                                 : s.Shadows == RFShadowQuality.High ? SHADOW_DIST_HIGH
                                 : SHADOW_DIST_LOW;
            }

            // ② 보이지 않는 경계 — 칸·묶음 배치가 직접 읽는 정적
            ViewCulling.DistanceMul = Mathf.Clamp(s.ViewDistance, 0.6f, 1.6f);

            // ③ 땅 계약 — 풀밭 밀도(0=끄기).
            GrassRoot.ForceOff = s.GrassDensity <= 0.001f;
            // Density 1 gives 7 tufts per axis; clamped to 1..12, so anything from 1.75 upward
            // gives 12, and density above 0 never gives 0.
            int tpa = Mathf.Clamp(Mathf.RoundToInt(GRASS_BASE_TUFTS * s.GrassDensity), 1, 12);
            // Rebuilding every grass patch is costly, so it runs only when the count really
            // changes.
            if (GrassRoot.TuftsPerTileAxis != tpa)
            {
                GrassRoot.TuftsPerTileAxis = tpa;
                GrassRoot.I?.RebuildAll();
            }

            // ④ 공간의 가림 억제(0.2 세션) — 설정값을 공개 속성에 넣을 뿐, 한도는 도우미가
            //    '실제 망원 전용'일 때만 적용한다. 미리보기에서는 도우미가 끄므로 PC
            //    미리보기는 이 설정에 흔들리지 않는다(PlacementDof.cs 상단).
            var dof = PlacementDof.I;
            // The depth-of-field object may be absent in a scene; values are then applied on the
            // next scene load or settings change.
            if (dof != null)
            {
                dof.UserEnabled = s.DofEnabled;
                dof.UserStrength = Mathf.Clamp(s.DofStrength, 0.2f, 2f);
            }
        }
    }
}
