/*
 * Builds dissolve variants of existing materials. The Available property loads a template material
 * once and checks its shader. For clones that template for each source material and copies the
 * source's base texture, tint, smoothness, metallic and cull values. It also attaches a generated
 * tiling noise texture as the cutout map. Clones are cached per source, and sources with no base
 * colour are remembered so they are not retried.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Advanced Dissolve URP-Lit — shared template + noise + per-source clones.
    /// </summary>
    public static class DissolveMaterials
    {
        public const string AD_LIT_SHADER = "Amazing Assets/Advanced Dissolve/Lit";
        public const string TEMPLATE_RES = "RF_DissolveLit";
        public const string KW_STATE = "_AD_STATE_ENABLED";
        public const string KW_CUTOUT_MAP = "_AD_CUTOUT_STANDARD_SOURCE_CUSTOM_MAP";
        public const string KW_EDGE_STANDARD = "_AD_EDGE_BASE_SOURCE_CUTOUT_STANDARD";

        public static readonly int P_Clip = Shader.PropertyToID("_AdvancedDissolveCutoutStandardClip");
        public static readonly int P_Map1 = Shader.PropertyToID("_AdvancedDissolveCutoutStandardMap1");
        public static readonly int P_Map1Tiling = Shader.PropertyToID("_AdvancedDissolveCutoutStandardMap1Tiling");
        public static readonly int P_Map1Channel = Shader.PropertyToID("_AdvancedDissolveCutoutStandardMap1Channel");
        public static readonly int P_EdgeWidth = Shader.PropertyToID("_AdvancedDissolveEdgeBaseWidthStandard");
        public static readonly int P_EdgeShape = Shader.PropertyToID("_AdvancedDissolveEdgeBaseShape");
        public static readonly int P_EdgeColor = Shader.PropertyToID("_AdvancedDissolveEdgeBaseColor");
        public static readonly int P_EdgeAlpha = Shader.PropertyToID("_AdvancedDissolveEdgeBaseColorTransparency");
        public static readonly int P_EdgeIntensity = Shader.PropertyToID("_AdvancedDissolveEdgeBaseColorIntensity");

        static readonly int P_BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int P_BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int P_Smoothness = Shader.PropertyToID("_Smoothness");
        static readonly int P_Metallic = Shader.PropertyToID("_Metallic");
        static readonly int P_Cull = Shader.PropertyToID("_Cull");

        /// <summary>
        /// _probed and _ok hold the outcome of the first Available check, including a failed one,
        /// and nothing here resets them, so a template that appears later is never picked up.
        /// </summary>
        static Material _template;
        static Texture2D _noise;
        static bool _probed, _ok;
        static readonly Dictionary<Material, Material> _cache = new Dictionary<Material, Material>();
        static readonly HashSet<Material> _failed = new HashSet<Material>();

        /// <summary>Template resolves AND its shader is the AD Lit shader (name + shader object).</summary>
        public static bool Available
        {
            get
            {
                // Only the first access loads anything. A missing template or a wrong shader logs
                // one warning, and later calls return false without logging again.
                if (_probed) return _ok;
                _probed = true;
                _template = Resources.Load<Material>(TEMPLATE_RES);
                if (_template == null)
                {
                    Debug.LogWarning($"[Dissolve] 템플릿 머티리얼 '{TEMPLATE_RES}' 없음 — 디졸브를 끄고 즉시 반납한다.");
                    return _ok = false;
                }
                if (_template.shader == null || _template.shader.name != AD_LIT_SHADER)
                {
                    Debug.LogWarning($"[Dissolve] 템플릿 셰이더가 '{AD_LIT_SHADER}' 가 아님(현재: {_template.shader?.name}) — 디졸브 비활성.");
                    return _ok = false;
                }
                return _ok = true;
            }
        }

        /// <summary>Lazily clone+cache a dissolve material that mirrors <paramref name="src"/> (base map, tint, PBR scalars, cull). Null only if Available==false.</summary>
        public static Material For(Material src)
        {
            // A null source or an unavailable template returns null before any lookup, so null is
            // never stored as a cache key.
            if (src == null || !Available) return null;
            if (_cache.TryGetValue(src, out var existing)) return existing;
            if (_failed.Contains(src)) return null;
            // Sources lacking _BaseColor go into _failed and keep returning null on later calls
            // without another property check.
            if (!src.HasProperty(P_BaseColor)) { _failed.Add(src); return null; }

            // Properties are copied only at this point, so later edits to the source material do
            // not reach its cached clone.
            var clone = new Material(_template) { name = "RFDissolve_" + src.name };
            if (src.HasProperty(P_BaseMap))
            {
                clone.SetTexture(P_BaseMap, src.GetTexture(P_BaseMap));
                clone.SetTextureScale(P_BaseMap, src.GetTextureScale(P_BaseMap)); // UV tiling must mirror
                clone.SetTextureOffset(P_BaseMap, src.GetTextureOffset(P_BaseMap));
            }
            clone.SetColor(P_BaseColor, src.GetColor(P_BaseColor));
            if (src.HasProperty(P_Smoothness)) clone.SetFloat(P_Smoothness, src.GetFloat(P_Smoothness));
            if (src.HasProperty(P_Metallic)) clone.SetFloat(P_Metallic, src.GetFloat(P_Metallic));
            if (src.HasProperty(P_Cull)) clone.SetFloat(P_Cull, src.GetFloat(P_Cull));
            // Noise is built on first use, so the first clone also pays for generating the 256x256
            // texture.
            clone.SetTexture(P_Map1, Noise);

            // Every new clone starts with edge transparency at 1 and the cutout clip at 0,
            // whatever values the template holds.
            clone.SetFloat(P_EdgeAlpha, 1f);
            clone.SetFloat(P_Clip, 0f);
            _cache[src] = clone;

            // ★ 신규 캐시 진단 로그 — 블랙아웃 원인(씬라이트 0개 등) 계측용.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var lsb = new System.Text.StringBuilder(256);
            for (var i = 0; i < lights.Length; i++)
            {
                var l = lights[i];
                lsb.Append(
                    $"\n  [{i}] '{l.name}' type={l.type} intensity={l.intensity:F2} " +
                    $"enabled={l.enabled} activeInHierarchy={l.gameObject.activeInHierarchy} " +
                    $"layer={LayerMask.LayerToName(l.gameObject.layer)}({l.gameObject.layer}) " +
                    $"pos={l.transform.position} culling={l.cullingMask}");
            }
            Debug.Log($"[Dissolve][진단] 신규 디졸브 머티리얼 생성: src={src.name} 캐시크기={_cache.Count} " +
                      $"씬라이트수={lights.Length} 앰비언트모드={RenderSettings.ambientMode} " +
                      $"앰비언트세기={RenderSettings.ambientIntensity:F2} 하늘앰비언트={RenderSettings.ambientSkyColor}{lsb}");
            return clone;
        }

        public static Texture2D Noise
        {
            get
            {
                // The texture is generated once and then reused. HideAndDontSave keeps it out of
                // the scene, and Clear does not destroy it.
                if (_noise != null) return _noise;
                const int SZ = 256;
                var tex = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false, true)
                {
                    name = "RFDissolveNoise",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                var field = new float[SZ * SZ];
                float lo = float.MaxValue, hi = float.MinValue;
                for (var iy = 0; iy < SZ; iy++)
                    for (var ix = 0; ix < SZ; ix++)
                    {
                        var u = ix / (float)SZ;
                        var v = iy / (float)SZ;
                        // Five octaves with periods 3, 6, 12, 24 and 48 and weights summing to
                        // 1.0. Each octave's lattice wraps at its period, so the summed field
                        // tiles seamlessly under Repeat wrapping.
                        var n = Fbm(u, v, 3) * 0.48f + Fbm(u, v, 6) * 0.26f + Fbm(u, v, 12) * 0.14f
                              + Fbm(u, v, 24) * 0.08f + Fbm(u, v, 48) * 0.04f;
                        field[iy * SZ + ix] = n;
                        if (n < lo) lo = n;
                        if (n > hi) hi = n;
                    }
                // Rescales the field to span 0..1 using its own minimum and maximum. A perfectly
                // flat field would give inv 1 and every pixel 0.
                var inv = hi > lo ? 1f / (hi - lo) : 1f;
                var px = new Color32[SZ * SZ];
                for (var i = 0; i < field.Length; i++)
                {
                    var t = (field[i] - lo) * inv;
                    // For t 0.25 the smoothstep is about 0.156, so the 35% mix gives 0.217 and a
                    // byte value of 55.
                    t = Mathf.Lerp(t, t * t * (3f - 2f * t), 0.35f); // gentle threshold sharpening
                    var b = (byte)Mathf.Clamp(Mathf.RoundToInt(t * 255f), 0, 255);
                    // The same value goes into all four channels, so whichever channel the cutout
                    // map reads sees identical noise.
                    px[i] = new Color32(b, b, b, b);
                }
                tex.SetPixels32(px);
                tex.Apply(false, true);
                _noise = tex;
                return _noise;
            }
        }

        /// <summary>
        /// Single-octave value noise: hashes the four lattice corners around (u*period, v*period)
        /// and blends them bilinearly with smoothstep weights.
        /// </summary>
        static float Fbm(float u, float v, int period)
        {
            var x = u * period; var y = v * period;
            var x0 = Mathf.FloorToInt(x); var y0 = Mathf.FloorToInt(y);
            var fx = x - x0; var fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // With u and v below 1, x0 and y0 lie in 0..period-1, so x1 and y1 wrap from period
            // back to 0. For example, with period 3 and x 2.5 the corners are columns 2 and 0.
            var x1 = (x0 + 1) % period; var y1 = (y0 + 1) % period;
            x0 = ((x0 % period) + period) % period; y0 = ((y0 % period) + period) % period;
            var a = Hash(x0, y0, period); var b = Hash(x1, y0, period);
            var c = Hash(x0, y1, period); var d = Hash(x1, y1, period);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // Integer hash → [0,1).
        static float Hash(int x, int y, int period)
        {
            // Scrambles each coordinate separately and then mixes both with the period, so octaves
            // of different period get unrelated values at the same lattice point. The product with
            // 2^-32 gives the fraction.
            var hx = FMix((uint)(x * unchecked((int)0x9E3779B1)));
            var hy = FMix((uint)((y * unchecked((int)0x85EBCA6B)) ^ 0x165667B1));
            return FMix(hx ^ (hy + 0x27D4EB2Fu) ^ (uint)(period * unchecked((int)0xC2B2AE35))) * (1f / 4294967296f);
        }

        static uint FMix(uint h)
        {
            // Alternates xor-shifts with multiplications by odd constants, so each step is
            // bijective on 32-bit values and input bits spread across the output.
            h ^= h >> 16; h *= 0x85EBCA6Bu;
            h ^= h >> 13; h *= 0xC2B2AE35u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// Destroys the cached clones and forgets failed sources, so the next For call rebuilds
        /// them. The template, the noise texture and the Available result are kept.
        /// </summary>
        public static void Clear()
        {
            foreach (var kv in _cache)
                if (kv.Value != null) Object.Destroy(kv.Value);
            _cache.Clear();
            _failed.Clear();
        }
    }
}
