// Stand-in for Unity's Material (a shader handle plus the property values and keywords it is given).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector4> textureST = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Matrix4x4> matrices = new Dictionary<string, Matrix4x4>();
        private readonly Dictionary<string, float[]> floatArrays = new Dictionary<string, float[]>();
        private readonly Dictionary<string, Vector4[]> vectorArrays = new Dictionary<string, Vector4[]>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        /// <summary>A copy of another material: its shader, values and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        /// <summary>-1 means "from the shader" (2000 here), as in Unity.</summary>
        public int renderQueue
        {
            get { return queue < 0 ? 2000 : queue; }
            set { queue = value; }
        }

        public Texture mainTexture
        {
            get { return GetTexture(HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex"); }
            // Unlike Unity, which sets only the shader's main texture property, this writes both
            // names, so HasProperty("_BaseMap") becomes true and the getter reads _BaseMap
            // afterwards.
            set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); }
        }

        private static string N(int nameID) { return Shader.IDToName(nameID); }

        /// <summary>
        /// In Unity, HasProperty reports what the shader declares; here it reports only names that
        /// have been set, and a name set through SetColor counts because colors share the vectors
        /// store.
        /// </summary>
        public bool HasProperty(string propertyName)
        {
            return floats.ContainsKey(propertyName) || vectors.ContainsKey(propertyName) || textures.ContainsKey(propertyName)
                || matrices.ContainsKey(propertyName) || floatArrays.ContainsKey(propertyName) || vectorArrays.ContainsKey(propertyName);
        }
        public bool HasProperty(int nameID) { return HasProperty(N(nameID)); }

        public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(N(nameID), value); }
        public float GetFloat(string propertyName) { return floats.TryGetValue(propertyName, out var v) ? v : 0f; }
        public float GetFloat(int nameID) { return GetFloat(N(nameID)); }

        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

        /// <summary>
        /// Kept as given; Unity's SetColor converts the color from gamma to linear when the project
        /// uses linear color space, which this stub never does.
        /// </summary>
        public void SetColor(string propertyName, Color value) { vectors[propertyName] = value; }
        public void SetColor(int nameID, Color value) { SetColor(N(nameID), value); }
        public Color GetColor(string propertyName) { return vectors.TryGetValue(propertyName, out var v) ? (Color)v : new Color(0f, 0f, 0f, 0f); }
        public Color GetColor(int nameID) { return GetColor(N(nameID)); }

        public void SetVector(string propertyName, Vector4 value) { vectors[propertyName] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(N(nameID), value); }

        public void SetTexture(string propertyName, Texture value) { textures[propertyName] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(N(nameID), value); }
        public Texture GetTexture(string propertyName) { return textures.TryGetValue(propertyName, out var v) ? v : null; }
        public Texture GetTexture(int nameID) { return GetTexture(N(nameID)); }

        private Vector4 ST(string propertyName) { return textureST.TryGetValue(propertyName, out var v) ? v : new Vector4(1f, 1f, 0f, 0f); }
        public void SetTextureScale(string propertyName, Vector2 value) { var st = ST(propertyName); textureST[propertyName] = new Vector4(value.x, value.y, st.z, st.w); }
        public void SetTextureScale(int nameID, Vector2 value) { SetTextureScale(N(nameID), value); }
        public Vector2 GetTextureScale(string propertyName) { var st = ST(propertyName); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureScale(int nameID) { return GetTextureScale(N(nameID)); }
        public void SetTextureOffset(string propertyName, Vector2 value) { var st = ST(propertyName); textureST[propertyName] = new Vector4(st.x, st.y, value.x, value.y); }
        public void SetTextureOffset(int nameID, Vector2 value) { SetTextureOffset(N(nameID), value); }
        public Vector2 GetTextureOffset(string propertyName) { var st = ST(propertyName); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureOffset(int nameID) { return GetTextureOffset(N(nameID)); }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        /// <summary>Takes over every value, texture and keyword of the other material.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in mat.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in mat.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in mat.textureST) textureST[kv.Key] = kv.Value;
            foreach (var kv in mat.matrices) matrices[kv.Key] = kv.Value;
            foreach (var kv in mat.floatArrays) floatArrays[kv.Key] = kv.Value;
            foreach (var kv in mat.vectorArrays) vectorArrays[kv.Key] = kv.Value;
            foreach (var kv in mat.tags) tags[kv.Key] = kv.Value;
            keywords.Clear();
            foreach (var k in mat.keywords) keywords.Add(k);
            queue = mat.queue;
            enableInstancing = mat.enableInstancing;
        }
    }
}
