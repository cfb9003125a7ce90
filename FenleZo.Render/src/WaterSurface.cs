/*
 * Creates the water material and answers per-tile water questions from the world's render height.
 * CreateMaterial prefers a material asset loaded from Resources and falls back to finding a shader
 * by name. It records the path taken in UsingAssetShader, UsesTuningRamp and UsesRippleGlobal.
 * ReflectDummy supplies a black texture on demand.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using FenleZo.World;

namespace FenleZo.Render
{
    public static class WaterSurface
    {
        public const string SHADER_NAME = "FenleZo/WaterOpaque";
        public const string SHADER_NAME_LEGACY = "FenleZo/Water";
        public const float WAVE_AMP = 0.24f;

        public const float SURFACE_Y = 0.355f;

        public const float SURFACE_LAYERS = 2.84f;
        static Texture2D _reflDummy;

        public static readonly int ID_WaterTime = Shader.PropertyToID("_RF_WaterTime");
        public static readonly int ID_DayLight = Shader.PropertyToID("_RF_DayLight");

        public static readonly int ID_ReflTex = Shader.PropertyToID("_RF_ReflTex");
        public static readonly int ID_ReflAmt = Shader.PropertyToID("_RF_ReflAmt");
        public static readonly int ID_ReflectPass = Shader.PropertyToID("_RF_ReflectPass");

        public static readonly int ID_WaterY = Shader.PropertyToID("_RF_WaterY");
        public static readonly int ID_WindDir = Shader.PropertyToID("_RF_WindDir");
        public static float SeaRadiusWorld => 180f;
        /// <summary>
        /// Water depth in height layers: a floor at 1.84 gives 1.0, and a floor above the surface
        /// gives a negative value.
        /// </summary>
        public static float DepthLayersAt(int seed, int tx, int ty)
        {
            return SURFACE_LAYERS - (float)WorldGen.RenderHeightAt(seed, tx, ty);
        }
        public static float FloorYAt(int seed, int tx, int ty)
        {
            return RenderConst.HeightToY((float)WorldGen.RenderHeightAt(seed, tx, ty));
        }
        /// <summary>
        /// A tile counts as water when its render height is below 3.0, a cut-off separate from
        /// SURFACE_LAYERS.
        /// </summary>
        public static bool IsWaterTile(int seed, int tx, int ty)
        {
            return WorldGen.RenderHeightAt(seed, tx, ty) < 3.0;
        }

        public static Texture ReflectDummy
        {
            get
            {
                // Built lazily as a 1×1 black texture and rebuilt if it was destroyed; Apply
                // uploads the pixel.
                if (_reflDummy == null)
                {
                    _reflDummy = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                    { name = "RF_ReflDummy", hideFlags = HideFlags.HideAndDontSave };
                    _reflDummy.SetPixel(0, 0, Color.black);
                    _reflDummy.Apply();
                }
                return _reflDummy;
            }
        }

        public static bool UsingAssetShader { get; private set; }

        public const string ASSET_MAT_RES = "RF_WaterAsset";

        public static Material CreateMaterial()
        {
            // The flags are reset first so each call reports only its own outcome, and a null
            // return leaves all three false.
            UsesTuningRamp = UsesRippleGlobal = false;
            UsingAssetShader = false;

            var asset = Resources.Load<Material>(ASSET_MAT_RES);
            if (asset != null)
            {
                // The asset is copied, so the settings below change only this instance, and
                // instancing is turned off.
                var m = new Material(asset)
                {
                    name = "FenleZoWater(Asset)",
                    hideFlags = HideFlags.HideAndDontSave,
                    enableInstancing = false,
                };
                UsingAssetShader = true;
                WaterRoot.EnsureGlobalsInitialized();
                WaterTuning.ApplyFakeLight(m);
                WaterTuning.ApplyAssetLook(m);
                return m;
            }
            Debug.LogWarning("[WaterSurface] 에셋 머티리얼(" + ASSET_MAT_RES + ")을 못 찾았다 — 자작 셰이더로 폴백. Editor/WaterAssetSetup.Build 를 실행할 것.");

            var sh = Shader.Find(SHADER_NAME);
            if (sh == null)
            {
                Debug.LogError("[" + nameof(WaterSurface) + "] 셰이더를 찾을 수 없다: " + SHADER_NAME);
                // Callers must handle a null material; TerrainRoot's ripple and wave setters
                // return early on it.
                return null;
            }
            Material mat = new Material(sh)
            {
                name = "FenleZoWater",
                hideFlags = HideFlags.HideAndDontSave,
                enableInstancing = false,
            };
            // The named shader gets the wave amplitude and the SeaRadiusWorld radius of 180.
            mat.SetFloat("_WaveAmp", WAVE_AMP);
            mat.SetFloat("_SeaRadius", SeaRadiusWorld);
            // UsesRippleGlobal is set opposite to UsesTuningRamp on this path, and the colours and
            // depth values below are written only when the ramp flag is set.
            UsesTuningRamp = sh.name == SHADER_NAME_LEGACY;
            UsesRippleGlobal = !UsesTuningRamp;
            if (UsesTuningRamp)
            {
                mat.SetColor("_ShallowColor", WaterTuning.SHALLOW);
                mat.SetColor("_DeepColor", WaterTuning.DEEP);
                mat.SetColor("_SkyColor", WaterTuning.SKY_FALLBACK);
                mat.SetFloat("_DepthRange", 8f);
                mat.SetFloat("_DepthClearOffset", 1.2f);
                mat.SetFloat("_MurkRate", 0.36f);
                mat.SetFloat("_DistortMul", 2.0f);
                mat.SetFloat("_DepthOpacity", 1.98f);
                mat.SetFloat("_ReflectMul", 0.92f);
                // Refraction is enabled only when the active pipeline is URP with the camera
                // opaque texture turned on.
                if (SupportsOpaqueTexture())
                    mat.EnableKeyword("_RF_REFRACT");
                else
                    mat.DisableKeyword("_RF_REFRACT");
            }
            WaterTuning.ApplyFakeLight(mat);
            WaterRoot.EnsureGlobalsInitialized();
            return mat;
        }

        public static bool UsesTuningRamp { get; private set; }

        public static bool UsesRippleGlobal { get; private set; }

        public static bool SupportsOpaqueTexture()
        {
            // Returns false when no pipeline asset is set or it is not a URP asset.
            var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            return pipe != null && pipe.supportsCameraOpaqueTexture;
        }

        public static Vector3 MaskTuning = new Vector3(0.12f, 0.36f, 8f);
    }
}
