// Stand-in for Unity's JsonUtility (public fields and [SerializeField] private fields, via Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Like Unity: fields only (public, or private with [SerializeField]), never properties;
        // [NonSerialized] fields are skipped.
        private class FieldsOnlyResolver : DefaultContractResolver
        {
            /// <summary>
            /// Unity leaves out field types its serializer cannot handle, such as Dictionary;
            /// Newtonsoft still writes and reads such fields here.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // Base class fields first, each class in declaration order.
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                {
                    var own = new List<MemberInfo>();
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                        if (f.IsPublic || HasSerializeField(f)) own.Add(f);
                    }
                    members.InsertRange(0, own);
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }

            private static bool HasSerializeField(FieldInfo f)
            {
                foreach (object a in f.GetCustomAttributes(false))
                    if (a.GetType().Name == "SerializeField") return true;
                return false;
            }
        }

        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnlyResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_settings);
        }

        /// <summary>Unity throws ArgumentException on text that is not JSON.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            // Newtonsoft also accepts arrays and plain values as T, which Unity's FromJson rejects
            // because it needs an object type.
            try { return JsonConvert.DeserializeObject<T>(json, s_settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
