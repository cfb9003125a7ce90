// Stand-in for Unity's Shader (named handles, property ids and global values kept in memory; nothing compiles).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> names = new List<string>();
        private static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        private static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();
        private static readonly Dictionary<int, Vector4[]> globalVectorArrays = new Dictionary<int, Vector4[]>();

        private Shader(string shaderName) { name = shaderName; }

        /// <summary>No shader files ship, so every name finds the same handle for that name.</summary>
        public static Shader Find(string shaderName)
        {
            // Unity gives null for a name that no shader in the build has, but here only a null or
            // empty name gives null.
            if (string.IsNullOrEmpty(shaderName)) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(shaderName, out var shader))
                {
                    shader = new Shader(shaderName);
                    byName.Add(shaderName, shader);
                }
                return shader;
            }
        }

        /// <summary>The same name always gives the same id.</summary>
        public static int PropertyToID(string propertyName)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(propertyName, out int id))
                {
                    // Ids here run 1, 2, 3 in first-ask order, and IDToName depends on that order,
                    // while Unity's ids follow no such order and vary between runs.
                    id = names.Count + 1;
                    ids.Add(propertyName, id);
                    names.Add(propertyName);
                }
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (ids) return id >= 1 && id <= names.Count ? names[id - 1] : "#" + id;
        }

        public static void SetGlobalFloat(int nameID, float value) { globalFloats[nameID] = value; }
        public static float GetGlobalFloat(int nameID) { return globalFloats.TryGetValue(nameID, out var v) ? v : 0f; }

        public static void SetGlobalVector(int nameID, Vector4 value) { globalVectors[nameID] = value; }
        public static Vector4 GetGlobalVector(int nameID) { return globalVectors.TryGetValue(nameID, out var v) ? v : Vector4.zero; }

        public static void SetGlobalColor(int nameID, Color value) { SetGlobalVector(nameID, value); }

        public static void SetGlobalTexture(int nameID, Texture value) { globalTextures[nameID] = value; }

        public static void SetGlobalVectorArray(int nameID, Vector4[] values) { globalVectorArrays[nameID] = (Vector4[])values?.Clone(); }
    }
}
