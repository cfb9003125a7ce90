// Stand-in for Unity's MaterialPropertyBlock (per-renderer property overrides, kept by name).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Clear() { values.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }

        private static string N(int nameID) { return Shader.IDToName(nameID); }

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(N(nameID), value); }

        /// <summary>
        /// Stored as the raw vector; Unity converts the color to linear space in linear color-space
        /// projects, which this stub never does.
        /// </summary>
        public void SetColor(string name, Color value) { values[name] = (Vector4)value; }
        public void SetColor(int nameID, Color value) { SetColor(N(nameID), value); }

        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(N(nameID), value); }

        public void SetBuffer(string name, GraphicsBuffer value) { values[name] = value; }
        public void SetBuffer(int nameID, GraphicsBuffer value) { SetBuffer(N(nameID), value); }

        public void SetVectorArray(string name, Vector4[] values) { this.values[name] = (Vector4[])values?.Clone(); }
        public void SetVectorArray(int nameID, Vector4[] values) { SetVectorArray(N(nameID), values); }
    }
}
