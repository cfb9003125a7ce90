/*
 * Finds the weather shaders by name on first access, caches each one, and makes hidden runtime
 * materials from them. A shader that cannot be found is logged and returned as null. Nothing is
 * then cached, so the lookup and the error repeat on the next access.
 */
using UnityEngine;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 날씨 셰이더 유틸 — 이름으로 셰이더를 찾아 캐시하고, 런타임 재질을 만든다.
    /// </summary>
    public static class WeatherShaders
    {
        public const string PARTICLE = "FenleZo/WeatherParticle";
        public const string ADDITIVE = "FenleZo/WeatherAdditive";
        public const string PUDDLE = "FenleZo/Puddle";
        public const string HEAT_HAZE = "FenleZo/HeatHaze";

        private static Shader _particle, _additive, _puddle, _heatHaze;
        private static readonly int _idMainTex = Shader.PropertyToID("_MainTex");

        public static Shader Particle => _particle != null ? _particle : (_particle = Load(PARTICLE));
        public static Shader Additive => _additive != null ? _additive : (_additive = Load(ADDITIVE));
        public static Shader Puddle => _puddle != null ? _puddle : (_puddle = Load(PUDDLE));
        public static Shader HeatHaze => _heatHaze != null ? _heatHaze : (_heatHaze = Load(HEAT_HAZE));

        private static Shader Load(string name)
        {
            var sh = Shader.Find(name);
            if (sh == null) Debug.LogError($"[Weather] 셰이더를 찾을 수 없다: {name} — BuildFixups.CUSTOM_SHADERS 등록/컴파일 오류 확인");
            return sh;
        }

        /// <summary>런타임 재질 생성 — 셰이더가 없으면 null.</summary>
        public static Material NewMaterial(Shader sh, string name, Texture tex = null)
        {
            // A null shader yields a null material, so callers must check before using it, as
            // SplashFx does.
            if (sh == null) return null;
            var m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
            // The texture is bound to _MainTex only when given.
            if (tex != null) m.SetTexture(_idMainTex, tex);
            return m;
        }
    }
}
