/*
 * Holds terrain tuning values and mirrors the switch-style ones into global shader vectors. Each
 * property setter stores its value and at once republishes the vector it belongs to, and
 * PublishAll or ResetGroundFx push every vector, so shaders see only what was last pushed. The
 * plain public fields are not pushed here. Version counts calls to Bump.
 */
using UnityEngine;

namespace FenleZo.Render
{
    public static class TerrainTuning
    {
        /// <summary>
        /// The value reaches shaders as a float in x of the debug vector, so Off is 0 and Coverage
        /// is 16; reordering changes the numbers shaders receive.
        /// </summary>
        public enum GroundDebug
        {
            Off, Rim, Imprint, MudK, GrooveTilt, DistanceFade, Gradient, Laplacian,
            CloudShadow, AmbientSH, MudBump, MudSheen, SnowFill, SnowK, Albedo, Normal, Coverage,
        }

        static readonly int ID_GroundFxOff = Shader.PropertyToID("_RF_GroundFxOff");
        static readonly int ID_GroundFxDbg = Shader.PropertyToID("_RF_GroundFxDbg");
        static readonly int ID_ShadeDeepen = Shader.PropertyToID("_RF_ShadeDeepen");
        static bool _pomOff, _rimOff, _fadeOff, _normOff;
        static bool _sheenOff, _bumpOff;
        /// <summary>
        /// No shader vector carries this flag; ResetGroundFx clears it along with the rest.
        /// </summary>
        public static bool WaveFollowWindOff;

        public const float SHADE_DEEPEN_DEFAULT = 0.4f;
        static bool _shadeOff;
        static GroundDebug _dbg = GroundDebug.Off;
        static float _depthBoost, _forceDeep;
        static float _shadeDeepen = SHADE_DEEPEN_DEFAULT;
        static readonly int ID_MudFxOff = Shader.PropertyToID("_RF_MudFxOff");

        public static int Version;
        public static float MaskShore = 0.95f;
        public static float MaskOpen = 0.50f;
        public static float MaskRampM = 1.5f;
        public static float MaskDeep = 0.1f;
        public static float MaskDeepLayers = 26f;

        public static float SandMaxHorizM = 1.2f;

        public static float WetBandM = 4f;
        public static float WetDarken = 0.8f;
        public static float UnderwaterSkipLayers = 10f;
        public static float SnowStart = 0.48f;
        public static float SnowFull = 0.62f;

        public static bool PomOff
        {
            get => _pomOff;
            set { _pomOff = value; PushGroundFx(); }
        }
        public static bool RimOff
        {
            get => _rimOff;
            set { _rimOff = value; PushGroundFx(); }
        }
        public static bool ImprintDistanceFadeOff
        {
            get => _fadeOff;
            set { _fadeOff = value; PushGroundFx(); }
        }
        public static bool GrooveNormalOff
        {
            get => _normOff;
            set { _normOff = value; PushGroundFx(); }
        }

        public static bool MudSheenOff
        {
            get => _sheenOff;
            set { _sheenOff = value; PushMudFx(); }
        }
        public static bool MudBumpOff
        {
            get => _bumpOff;
            set { _bumpOff = value; PushMudFx(); }
        }
        public static float ShadeDeepen
        {
            get => _shadeDeepen;
            set { _shadeDeepen = value; PushTerrainShade(); }
        }
        public static bool ShadeDeepenOff
        {
            get => _shadeOff;
            set { _shadeOff = value; PushTerrainShade(); }
        }

        /// <summary>
        /// Sends 0 when switched off and otherwise the strength clamped to 0..1, so 1.7 becomes 1.
        /// </summary>
        static void PushTerrainShade()
        {
            Shader.SetGlobalVector(ID_ShadeDeepen, new Vector4(_shadeOff ? 0f : Mathf.Clamp01(_shadeDeepen), 0f, 0f, 0f));
        }

        public static void PublishAll()
        {
            PushGroundFx();
            PushGroundDbg();
            PushMudFx();
            PushTerrainShade();
        }

        static void PushGroundFx()
        {

            // Each flag becomes 1 or 0 in one component: x from PomOff, y RimOff, z
            // ImprintDistanceFadeOff, w GrooveNormalOff.
            Shader.SetGlobalVector(ID_GroundFxOff,
                new Vector4(_pomOff ? 1f : 0f, _rimOff ? 1f : 0f, _fadeOff ? 1f : 0f, _normOff ? 1f : 0f));
        }
        static void PushMudFx()
        {
            // x from MudSheenOff and y from MudBumpOff; z and w stay 0.
            Shader.SetGlobalVector(ID_MudFxOff, new Vector4(_sheenOff ? 1f : 0f, _bumpOff ? 1f : 0f, 0f, 0f));
        }

        public static GroundDebug Debug
        {
            get => _dbg;
            set { _dbg = value; PushGroundDbg(); }
        }
        public static float PomDepthBoost
        {
            get => _depthBoost;
            set { _depthBoost = value; PushGroundDbg(); }
        }
        public static float ForceDeep
        {
            get => _forceDeep;
            set { _forceDeep = value; PushGroundDbg(); }
        }

        static void PushGroundDbg()
        {
            // Packs the debug view index, PomDepthBoost and ForceDeep into x, y and w, and z is
            // always 0.
            Shader.SetGlobalVector(ID_GroundFxDbg, new Vector4((float)_dbg, _depthBoost, 0f, _forceDeep));
        }

        /// <summary>
        /// Restores every setting that feeds a shader vector, plus WaveFollowWindOff, then
        /// republishes all four vectors; the Mask, Sand, Wet, Snow and UnderwaterSkipLayers fields
        /// keep their values.
        /// </summary>
        public static void ResetGroundFx()
        {
            bool off = false;
            _normOff = off;
            _fadeOff = off;
            _rimOff = off;
            _pomOff = off;
            _sheenOff = _bumpOff = false;
            _dbg = GroundDebug.Off;
            _depthBoost = _forceDeep = 0f;
            _shadeOff = false;
            _shadeDeepen = SHADE_DEEPEN_DEFAULT;
            WaveFollowWindOff = false;
            PushGroundFx();
            PushGroundDbg();
            PushMudFx();
            PushTerrainShade();
        }

        public static void Bump() { Version++; }
    }
}
