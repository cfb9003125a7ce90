using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 잎 림조명 — 태양 방향·림 색·세기를 CPU가 매 프레임 계산해 셰이더 전역값으로 넣는다.
    /// </summary>
    public static class LeafRim
    {
        public static bool ExternalDriven;

        static readonly int ID_SunDir = Shader.PropertyToID("_RF_LeafSunDir");
        static readonly int ID_RimCol = Shader.PropertyToID("_RF_LeafRimColor");
        static readonly int ID_RimI = Shader.PropertyToID("_RF_LeafRimI");

        /// <summary>림 전역값을 셰이더에 넣는다.</summary>
        public static void Set(in Vector3 sunDirWorld, in Color rimColor, float intensity)
        {
            Shader.SetGlobalVector(ID_SunDir, new Vector4(sunDirWorld.x, sunDirWorld.y, sunDirWorld.z, 0f));
            Shader.SetGlobalVector(ID_RimCol, new Vector4(rimColor.r, rimColor.g, rimColor.b, 0f));
            Shader.SetGlobalFloat(ID_RimI, intensity);
        }

        public static void UpdateFrame()
        {
            // When set, this method leaves the globals untouched, so whatever another system set
            // stays in effect.
            if (ExternalDriven) return; // 외부에서 이미 값을 넣었다
            var wl = WorldLighting.I;
            if (wl == null || wl.Key == null)
            {
                // Without lighting data the rim is turned off with zero intensity; the direction
                // and colour are placeholders only.
                Set(new Vector3(0.5f, 0.8f, 0.3f).normalized, new Color(1f, 0.86f, 0.62f), 0f);
                return;
            }
            var dir = wl.SunDirWorld;
            // A near-zero sun vector would normalize to garbage, so straight up is used instead.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.up;
            dir.Normalize();

            // 림 가중: 태양 고도가 낮을수록 강하고(|y|≥0.35 이면 기본값만),
            // 밤엔 완전히 꺼진다
            float sun = Mathf.Clamp01(1f - Mathf.Abs(dir.y) / 0.35f);
            float day = Mathf.Clamp01(1f - wl.NightT);
            // The result is capped at 0.78 however bright the key light is.
            float rimI = Mathf.Clamp(wl.Key.intensity * (0.20f + 0.52f * sun) * day, 0f, 0.78f);
            var rimCol = wl.Key.color;
            Set(dir, rimCol, rimI);
        }
    }
}
