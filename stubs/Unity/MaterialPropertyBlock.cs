// Stand-in for Unity's MaterialPropertyBlock (per-renderer property overrides, kept by name).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty { get { return values.Count == 0; } }

        public void Clear() { values.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }

        private static string N(int nameID) { return Shader.IDToName(nameID); }
        private T Get<T>(string name, T fallback) { return values.TryGetValue(name, out var v) && v is T t ? t : fallback; }

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(N(nameID), value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public float GetFloat(int nameID) { return GetFloat(N(nameID)); }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

        public void SetColor(string name, Color value) { values[name] = (Vector4)value; }
        public void SetColor(int nameID, Color value) { SetColor(N(nameID), value); }
        public Color GetColor(string name) { return Get(name, Vector4.zero); }
        public Color GetColor(int nameID) { return GetColor(N(nameID)); }

        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(N(nameID), value); }
        public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
        public Vector4 GetVector(int nameID) { return GetVector(N(nameID)); }

        public void SetMatrix(string name, Matrix4x4 value) { values[name] = value; }
        public void SetMatrix(int nameID, Matrix4x4 value) { SetMatrix(N(nameID), value); }
        public Matrix4x4 GetMatrix(string name) { return Get(name, Matrix4x4.identity); }
        public Matrix4x4 GetMatrix(int nameID) { return GetMatrix(N(nameID)); }

        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(N(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public Texture GetTexture(int nameID) { return GetTexture(N(nameID)); }

        public void SetBuffer(string name, GraphicsBuffer value) { values[name] = value; }
        public void SetBuffer(int nameID, GraphicsBuffer value) { SetBuffer(N(nameID), value); }

        public void SetFloatArray(string name, float[] values) { this.values[name] = (float[])values?.Clone(); }
        public void SetFloatArray(int nameID, float[] values) { SetFloatArray(N(nameID), values); }
        public void SetFloatArray(string name, List<float> values) { this.values[name] = values?.ToArray(); }
        public void SetFloatArray(int nameID, List<float> values) { SetFloatArray(N(nameID), values); }
        public float[] GetFloatArray(string name) { return Get<float[]>(name, null); }
        public float[] GetFloatArray(int nameID) { return GetFloatArray(N(nameID)); }

        public void SetVectorArray(string name, Vector4[] values) { this.values[name] = (Vector4[])values?.Clone(); }
        public void SetVectorArray(int nameID, Vector4[] values) { SetVectorArray(N(nameID), values); }
        public void SetVectorArray(string name, List<Vector4> values) { this.values[name] = values?.ToArray(); }
        public void SetVectorArray(int nameID, List<Vector4> values) { SetVectorArray(N(nameID), values); }
        public Vector4[] GetVectorArray(string name) { return Get<Vector4[]>(name, null); }
        public Vector4[] GetVectorArray(int nameID) { return GetVectorArray(N(nameID)); }
    }
}
