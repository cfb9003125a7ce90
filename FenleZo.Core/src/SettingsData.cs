using System;

namespace FenleZo.Core
{
    // 전역 설정 값 묶음. JsonUtility 로 저장되므로 공개 필드만 쓴다.
    // 기본값: 소리 켬, 그래픽 High 프리셋 값(렌더 1, 시야 1.25, 풀 1.2), DOF 켬, 해상도 0×0 = 자동, 전체화면.
    [Serializable]
    public class SettingsData
    {
        public bool Mute = false;
        public float SfxVol = 0.8f;
        public float BgmVol = 0.5f;
        public bool ItemNotify = true;
        public bool CamShake = true;
        public bool Haptic = true;

        public GfxQuality GfxQuality = GfxQuality.High;
        public int FpsLimit = 60;                  // 0 = 무제한
        public int BgFpsLimit = 10;                // 창이 뒤에 있을 때
        public float MouseSens = 1f;
        public bool InvertY = false;
        public bool InvertX = false;
        public bool DofEnabled = true;
        public float DofStrength = 1f;
        public float RenderScale = 1f;
        public float ViewDistance = 1.25f;
        public float GrassDensity = 1.2f;
        public RFShadowQuality Shadows = RFShadowQuality.High;

        public int ScreenW = 0;                    // 0×0 = 자동(현재 해상도)
        public int ScreenH = 0;
        public bool Fullscreen = true;
    }
}
