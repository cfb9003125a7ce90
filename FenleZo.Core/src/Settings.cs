/*
 * Keeps one shared SettingsData in Current, which the settings UI changes through the Set*
 * methods. Each setter clamps its input, returns early if the value is unchanged, stores it, and
 * calls Changed, which writes all of Current as JSON to the connected storage and emits a
 * SettingsChanged event. Init connects the storage and replaces Current with the saved values.
 * Before Init the storage is null, so changes hold only for the session. The resolution and
 * fullscreen setters also push the result to the Unity Screen through ApplyScreen.
 */
using System;
using UnityEngine;

namespace FenleZo.Core
{
    // 영구 설정 저장소(플랫폼별 구현). Core 는 파일/PlayerPrefs 를 모른다.
    // Init 전에는 미연결 → 영구화 없이 세션 내 동작만.
    public interface ISettingsStorage
    {
        string Read();
        void Write(string json);
    }

    // 전역 설정(싱글톤) — 설정 UI 가 변경한다. 설정 변경은 SettingsChanged 이벤트로 알린다.
    // Init 시 저장소에서 로드, 이후 각 Set* 가 변경 즉시 기록(JSON).
    public static class Settings
    {
        /// <summary>
        /// Stays null until Init; every access goes through ?. so a missing storage is never
        /// dereferenced.
        /// </summary>
        static ISettingsStorage _storage;
        public static ISettingsStorage Storage { get { return _storage; } }

        // 구동 시 1회 호출 — 저장소 연결 + 저장값 복원.
        public static void Init(ISettingsStorage storage) { _storage = storage; Current = Load(); }

        /// <summary>
        /// Starts from a fresh SettingsData and copies the saved fields one by one through the same
        /// clamps the setters use. A hand-edited or out-of-range save therefore cannot bring in
        /// values the UI could not set.
        /// </summary>
        static SettingsData Load()
        {
            var d = new SettingsData();
            var json = _storage?.Read();
            // A null or empty read, such as a first launch with nothing saved, returns the
            // defaults without parsing.
            if (string.IsNullOrEmpty(json)) return d;
            try
            {
                var loaded = JsonUtility.FromJson<SettingsData>(json);
                if (loaded != null)
                {
                    d.Mute = loaded.Mute;
                    d.SfxVol = Clamp01(loaded.SfxVol);
                    d.BgmVol = Clamp01(loaded.BgmVol);
                    d.ItemNotify = loaded.ItemNotify;
                    d.CamShake = loaded.CamShake;
                    d.Haptic = loaded.Haptic;
                    d.GfxQuality = loaded.GfxQuality;
                    d.FpsLimit = ClampFps(loaded.FpsLimit);
                    // Background FPS may not be unlimited: 0 becomes 1, 3 becomes 5, and 1000
                    // becomes 360.
                    d.BgFpsLimit = Math.Max(1, ClampFps(loaded.BgFpsLimit));
                    // For example, a saved 0 or NaN becomes the fallback 1, not the floor 0.2,
                    // while 5 becomes 3.
                    d.MouseSens = Clamp(loaded.MouseSens, 0.2f, 3f, 1f);
                    d.InvertY = loaded.InvertY;
                    d.InvertX = loaded.InvertX;
                    d.DofEnabled = loaded.DofEnabled;
                    d.DofStrength = Clamp(loaded.DofStrength, 0.2f, 2f, 1f);
                    d.RenderScale = Clamp(loaded.RenderScale, 0.5f, 1f, 1f);
                    d.ViewDistance = Clamp(loaded.ViewDistance, 0.6f, 1.6f, 1f);
                    // The floor here is 0, so the fallback rule for values at or below 0 does not
                    // apply. A negative value clamps to 0, which means no grass.
                    d.GrassDensity = Clamp(loaded.GrassDensity, 0f, 1.4f, 1f);
                    d.Shadows = loaded.Shadows;
                    d.ScreenW = loaded.ScreenW;
                    d.ScreenH = loaded.ScreenH;
                    d.Fullscreen = loaded.Fullscreen;
                }
            }
            catch {}                              // 손상 저장값 → 기본값
            return d;
        }

        static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
        /// <summary>
        /// A value at or below zero counts as unset when the range starts above zero, so it takes
        /// the fallback. Otherwise the value is clamped to [lo, hi].
        /// </summary>
        static float Clamp(float v, float lo, float hi, float fallback)
            => (float.IsNaN(v) || (v <= 0f && lo > 0f)) ? fallback : (v < lo ? lo : (v > hi ? hi : v));

        static void Persist()
        {
            // The whole Current object is written on every change, not just the one field. A
            // failed write is ignored, and the value stays in memory.
            try { _storage?.Write(JsonUtility.ToJson(Current)); }
            catch { }                              // 저장 실패는 동작에 영향 없음(세션 내 값 유지)
        }

        /// <summary>
        /// Starts as a default instance so the setters work even if Init is never called. Init
        /// replaces this object, so callers should not keep a reference to it across Init.
        /// </summary>
        public static SettingsData Current { get; private set; } = new SettingsData();

        public static void SetMute(bool v)        { if (Current.Mute == v) return; Current.Mute = v; Changed(nameof(Current.Mute)); }
        public static void SetSfxVol(float v)     { v = Clamp01(v); if (Current.SfxVol == v) return; Current.SfxVol = v; Changed(nameof(Current.SfxVol)); }
        public static void SetBgmVol(float v)     { v = Clamp01(v); if (Current.BgmVol == v) return; Current.BgmVol = v; Changed(nameof(Current.BgmVol)); }
        public static void SetItemNotify(bool v)  { if (Current.ItemNotify == v) return; Current.ItemNotify = v; Changed(nameof(Current.ItemNotify)); }
        public static void SetCamShake(bool v)    { if (Current.CamShake == v) return; Current.CamShake = v; Changed(nameof(Current.CamShake)); }
        public static void SetHaptic(bool v)      { if (Current.Haptic == v) return; Current.Haptic = v; Changed(nameof(Current.Haptic)); }

        // 그래픽 품질 프리셋: 프리셋 선택 시 DoF·렌더스케일·시야·풀·그림자를 한 번에 지정(Low=최저 사양 보호, High=전 효과).
        public static void SetGfxQuality(GfxQuality v)
        {
            // Unlike the other setters, this has no equality check, so choosing the same preset
            // again still persists and emits the event.
            Current.GfxQuality = v;
            // Custom matches no case, so the individual values stay as they are. No preset changes
            // DofStrength.
            switch (v)
            {
                case GfxQuality.Low:    Current.RenderScale = 0.65f; Current.ViewDistance = 0.7f; Current.GrassDensity = 0.35f; Current.Shadows = RFShadowQuality.Off;  Current.DofEnabled = false; break;
                case GfxQuality.Medium: Current.RenderScale = 0.85f; Current.ViewDistance = 1.0f; Current.GrassDensity = 0.8f;  Current.Shadows = RFShadowQuality.Low;  Current.DofEnabled = true;  break;
                case GfxQuality.High:   Current.RenderScale = 1.00f; Current.ViewDistance = 1.25f; Current.GrassDensity = 1.2f; Current.Shadows = RFShadowQuality.High; Current.DofEnabled = true;  break;
            }
            Changed(nameof(Current.GfxQuality));
        }
        public static void SetMouseSens(float v)  { v = Clamp(v, 0.2f, 3f, 1f); if (Current.MouseSens == v) return; Current.MouseSens = v; Changed(nameof(Current.MouseSens)); }
        public static void SetInvertY(bool v)     { if (Current.InvertY == v) return; Current.InvertY = v; Changed(nameof(Current.InvertY)); }
        public static void SetInvertX(bool v)     { if (Current.InvertX == v) return; Current.InvertX = v; Changed(nameof(Current.InvertX)); }
        /// <summary>
        /// Changing one of the bundled graphics values by hand switches the preset to Custom, so
        /// the UI no longer shows a preset that no longer matches.
        /// </summary>
        public static void SetDofEnabled(bool v)    { if (Current.DofEnabled == v) return; Current.DofEnabled = v; MarkCustom(); Changed(nameof(Current.DofEnabled)); }
        public static void SetDofStrength(float v)  { v = Clamp(v, 0.2f, 2f, 1f);    if (Current.DofStrength == v) return; Current.DofStrength = v; Changed(nameof(Current.DofStrength)); }
        public static void SetRenderScale(float v)  { v = Clamp(v, 0.5f, 1f, 1f);    if (Current.RenderScale == v) return; Current.RenderScale = v; MarkCustom(); Changed(nameof(Current.RenderScale)); }
        public static void SetViewDistance(float v) { v = Clamp(v, 0.6f, 1.6f, 1f);  if (Current.ViewDistance == v) return; Current.ViewDistance = v; MarkCustom(); Changed(nameof(Current.ViewDistance)); }
        public static void SetGrassDensity(float v) { v = ClampGrassDensity(v);       if (Current.GrassDensity == v) return; Current.GrassDensity = v; MarkCustom(); Changed(nameof(Current.GrassDensity)); }
        public static void SetShadows(RFShadowQuality v) { if (Current.Shadows == v) return; Current.Shadows = v; MarkCustom(); Changed(nameof(Current.Shadows)); }
        static float ClampGrassDensity(float v) => float.IsNaN(v) ? 1f : (v < 0f ? 0f : (v > 1.4f ? 1.4f : v));   // 초원 하한 0 = 풀 없음 허용
        static void MarkCustom() => Current.GfxQuality = GfxQuality.Custom;
        public static void SetFpsLimit(int v)       { v = ClampFps(v); if (Current.FpsLimit == v) return; Current.FpsLimit = v; Changed(nameof(Current.FpsLimit)); }
        /// <summary>
        /// As in Load, the background limit is at least 1, so 0 becomes 1.
        /// </summary>
        public static void SetBgFpsLimit(int v)     { v = Math.Max(1, ClampFps(v)); if (Current.BgFpsLimit == v) return; Current.BgFpsLimit = v; Changed(nameof(Current.BgFpsLimit)); }

        // FPS 제한: 0=무제한, 아니면 5..360(비상식 입력 클램프)
        static int ClampFps(int v) => v > 0 ? Math.Min(360, Math.Max(5, v)) : 0;

        // 해상도/창모드: w/h 가 둘 다 양수면 그대로, 하나라도 0 이하(=프리셋 "자동")면 현재 해상도로
        // 대체한다. ApplyScreen 은 저장값으로 Screen.SetResolution 을 호출한다.
        public static void SetResolution(int w, int h)
        {
            // Zero or negative sizes are stored as given; ApplyScreen only resolves them when it
            // applies the screen. For example, (0,0) stays saved as 0, so each apply uses the
            // current resolution.
            if (Current.ScreenW == w && Current.ScreenH == h) return;
            Current.ScreenW = w; Current.ScreenH = h;
            // Both dimensions are reported under the single key "ScreenW".
            ApplyScreen(); Changed(nameof(Current.ScreenW));
        }
        public static void SetFullscreen(bool on)
        {
            if (Current.Fullscreen == on) return;
            Current.Fullscreen = on;
            ApplyScreen(); Changed(nameof(Current.Fullscreen));
        }

        public static void ApplyScreen()
        {
            var w = Current.ScreenW; var h = Current.ScreenH;
            // If either dimension is 0 or less, both are taken from the current screen resolution,
            // so a half-set size is never applied.
            if (w <= 0 || h <= 0) { var cur = Screen.currentResolution; w = cur.width; h = cur.height; }
            var mode = Current.Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            Screen.SetResolution(w, h, mode);
        }

        // PC 해상도 프리셋(0,0=자동 권장). SetResolution(0,0) 은 "현재 해상도 유지 + 저장 0" — 프리셋 전용 단축 표현.
        public static readonly (int w, int h)[] RESOLUTIONS =
        {
            (0, 0), (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160),
        };

        /// <summary>
        /// Listeners get the field name through nameof, for example "MouseSens", and read the new
        /// value from Current. The value is saved before the event is emitted.
        /// </summary>
        static void Changed(string key)
        {
            Persist();
            Events.Emit(new SettingsChanged { Key = key });
        }

        // 해상도 배율로 적용하는 값. 1 = 네이티브(기본), 저사양용으로 1.0 미만 선택 가능.
        public static float GfxRenderScale() => Current.RenderScale;
    }
}
