using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render.Ambient
{
    /// <summary>
    /// Shared setup for the ambient-life shaders (birds, butterflies, pollen, fireflies, smoke):
    /// instance-buffer property ids and the two blend modes the point shader runs in.
    /// </summary>
    public static class AmbientShaders
    {
        public static readonly int ID_WingBuf = Shader.PropertyToID("_RF_WingBuf");
        public static readonly int ID_PointBuf = Shader.PropertyToID("_RF_PointBuf");
        public static readonly int ID_PuffBuf = Shader.PropertyToID("_RF_PuffBuf");
        static readonly int ID_SrcBlend = Shader.PropertyToID("_SrcBlend");
        static readonly int ID_DstBlend = Shader.PropertyToID("_DstBlend");
        static readonly int ID_ZWrite = Shader.PropertyToID("_ZWrite");

        /// <summary>A runtime material on the named shader, or null (logged) when the shader is missing.</summary>
        public static Material NewMaterial(string shaderName, string materialName)
        {
            var sh = Shader.Find(shaderName);
            if (sh == null)
            {
                Debug.LogWarning("[AmbientShaders] 셰이더 없음: " + shaderName);
                return null;
            }
            return new Material(sh) { name = materialName, hideFlags = HideFlags.HideAndDontSave, enableInstancing = true };
        }

        public static void SetAlphaBlend(Material m)
        {
            if (m == null) return;
            m.SetInt(ID_SrcBlend, (int)BlendMode.SrcAlpha);
            m.SetInt(ID_DstBlend, (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt(ID_ZWrite, 0);
            m.renderQueue = 3000;   // transparent queue
        }

        public static void SetAdditiveBlend(Material m)
        {
            if (m == null) return;
            m.SetInt(ID_SrcBlend, (int)BlendMode.SrcAlpha);
            m.SetInt(ID_DstBlend, (int)BlendMode.One);
            m.SetInt(ID_ZWrite, 0);
            m.renderQueue = 3000;   // transparent queue
        }
    }
}
