using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 모든 뷰의 단일 머티리얼 소스. 키별 공유 머티리얼 하나씩;
    /// 색 변경은 PropertyBlock으로 '인스턴스별'(공유 머티리얼은 그대로).
    /// </summary>
    public static class ViewMaterials
    {
        static readonly Dictionary<string, Material> _shared = new Dictionary<string, Material>();

        // URP Lit 색 변경 = "_BaseColor"
        static readonly int _baseColorId = Shader.PropertyToID("_BaseColor");

        static Shader _urpLit;

        /// <summary>URP 기준 렌더: 코드 생성 머티리얼(Resources/URP_Mat 아님)의 기반 셰이더</summary>
        public static Shader UrpLit
        {
            get
            {
                if (_urpLit == null) _urpLit = Shader.Find("Universal Render Pipeline/Lit");
                return _urpLit;
            }
        }

        /// <summary>키마다 1개의 공유 머티리얼(Color → 동일 인스턴스). .sharedMaterial 사용만(.material 사용 금지=복제 생성)</summary>
        public static Material GetShared(string key)
        {
            // Keys are cached forever. Each new key allocates one material that is never released.
            if (_shared.TryGetValue(key, out var m)) return m;
            m = new Material(UrpLit) { name = "RFView_" + key };
            _shared[key] = m;
            return m;
        }

        static MaterialPropertyBlock _scratch;

        /// <summary>렌더러의 _BaseColor만 PropertyBlock으로 바꾼다 — 공유 머티리얼은 건드리지 않는다(기존 블록의 다른 값은 유지).</summary>
        public static void SetColor(Renderer r, Color c)
        {
            if (_scratch == null) _scratch = new MaterialPropertyBlock();
            // Reads the existing block first so that other properties already set on this renderer
            // survive.
            r.GetPropertyBlock(_scratch);
            _scratch.SetColor(_baseColorId, c);
            r.SetPropertyBlock(_scratch);
        }

        /// <summary>0xRRGGBB 표준 → Unity Color(웹 화면의 `THREE.Color(hex)` 해석과 동일)</summary>
        public static Color FromHex(int hex)
        {
            float r = ((hex >> 16) & 0xFF) / 255f;
            float g = ((hex >> 8) & 0xFF) / 255f;
            float b = (hex & 0xFF) / 255f;
            // Channels are hex/255 with alpha 1. For example, 0xFF8000 gives (1, 0.502, 0).
            return new Color(r, g, b);   // UnityEngine.Color(float) 는 암시적 sRGB 변환 안 함
        }
    }
}
