/*
 * Central JSON configuration for the network layer: one shared settings object, a serializer built
 * from it, and helpers for serializing, tolerant deserializing, reading error bodies and deep
 * cloning. Every helper passes the same Settings, so the private resolver and the vector
 * converters shape payloads alike. The resolver camelCases member names and, on types with public
 * fields, hides read-only and indexer properties so only stored data travels. The converters write
 * float3 and double3 as three-element arrays and accept either arrays or x/y/z objects back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Unity.Mathematics;

namespace FenleZo.Net
{
    /// <summary>
    /// JSON 설정 하나로 통일.
    ///   - null = 키 생략(undefined 대응), 필드 기본값 출력 생략.
    ///   - NaN/Infinity → 기본값(0 / null).
    ///   - MaxDepth 64.
    ///   - 공개 필드가 있는 타입의 읽기전용·인덱서 프로퍼티는 리졸버가 무시 처리하고
    ///     필드만 직렬화한다.
    /// </summary>
    public static class NetJson
    {
        /// <summary>
        /// DefaultValueHandling.Ignore also drops zeros and false on plain value-type fields, so a
        /// SaveDto with Kills = 0 is written without a kills key and still reads back as 0.
        /// DateParseHandling.None keeps date-like strings as strings.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver      = new RfContractResolver(),
            NullValueHandling     = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatFormatHandling   = FloatFormatHandling.DefaultValue,
            DefaultValueHandling  = DefaultValueHandling.Ignore,
            DateParseHandling     = DateParseHandling.None,
            TypeNameHandling      = TypeNameHandling.None,
            MaxDepth              = 64,
            Converters = new List<JsonConverter> { new Float3Converter(), new Double3Converter() },
        };

        private static readonly JsonSerializer _ser = JsonSerializer.Create(Settings);

        internal static JsonSerializer Serializer { get { return _ser; } }

        public static string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o, Settings);
        }

        public static bool TryDeserialize<T>(string json, out T result, out string error)
        {
            result = default(T);
            error = null;
            if (string.IsNullOrEmpty(json)) { error = "빈 응답"; return false; }
            // Any parse or conversion exception becomes a false return carrying its message. A
            // JSON literal null succeeds and leaves result null.
            try { result = JsonConvert.DeserializeObject<T>(json, Settings); return true; }
            catch (Exception e) { error = e.Message; return false; }
        }

        /// <summary>파싱 실패 또는 null 이면 fallback.</summary>
        public static T DeserializeOr<T>(string json, T fallback = default(T))
        {
            T r; string _;
            // Falls back both on failure and on a successful parse that yields null, such as the
            // body null. For a value type T the null check never triggers.
            return (TryDeserialize(json, out r, out _) && r != null) ? r : fallback;
        }

        /// <summary>에러 응답 본문 {error, conflict} 를 읽어 낸다(파싱 실패해도 예외 없음).</summary>
        public static void ReadErrorBody(string body, out string error, out bool conflict)
        {
            error = null;
            conflict = false;
            if (string.IsNullOrEmpty(body)) return;
            try
            {
                JToken j = JToken.Parse(body);
                if (j.Type != JTokenType.Object) return;
                // error is read before conflict, so if conflict holds a value that cannot convert
                // to bool, the exception is swallowed with error already kept. A missing conflict
                // key gives false.
                error = (string)j["error"];
                conflict = ((bool?)j["conflict"]).GetValueOrDefault();
            }
            catch { /* HTML 에러 페이지 등 → 상태코드로만 판단 */ }
        }

        /// <summary>깊은 복제 (직렬화 왕복).</summary>
        public static T Clone<T>(T src)
        {
            // The copy goes through the same settings, so whatever they drop is lost in the clone:
            // ignored read-only properties, null members, and NaN floats, which come back as 0.
            return src == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(src, Settings), Settings);
        }

        // ── 기본 리졸버: camelCase + 필드 있는 타입의 읽기전용 프로퍼티 제외 ──

        private sealed class RfContractResolver : DefaultContractResolver
        {
            private static readonly Dictionary<Type, bool> _hasFields = new Dictionary<Type, bool>();

            public RfContractResolver()
            {
                // ProcessDictionaryKeys false keeps dictionary keys exactly as stored.
                // OverrideSpecifiedNames false leaves explicit names such as __v untouched.
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false };
            }

            /// <summary>공개 인스턴스 필드가 있는 타입인가 (타입별 캐시).</summary>
            private static bool HasPublicFields(Type t)
            {
                if (t == null) return false;
                lock (_hasFields)
                {
                    bool has;
                    if (_hasFields.TryGetValue(t, out has)) return has;
                    has = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Length != 0;
                    _hasFields[t] = has;
                    return has;
                }
            }

            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty prop = base.CreateProperty(member, memberSerialization);
                var pi = member as System.Reflection.PropertyInfo;
                // Applies only to properties that are read-only or indexed and whose declaring
                // type has public instance fields. For example, TradePartner.GoldI is neither
                // written nor read, while a type with only properties keeps its getters.
                if (pi != null && (!pi.CanWrite || pi.GetIndexParameters().Length != 0)
                    && HasPublicFields(member.DeclaringType))
                {
                    prop.Ignored = true;
                    prop.ShouldSerialize = _ => false;
                }
                return prop;
            }
        }

        // float3 = [x,y,z]

        private sealed class Float3Converter : JsonConverter
        {
            public override bool CanConvert(Type t) { return t == typeof(float3) || t == typeof(float3?); }
            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            {
                if (value == null) { w.WriteNull(); return; }
                var v = (float3)value;
                w.WriteStartArray(); w.WriteValue(v.x); w.WriteValue(v.y); w.WriteValue(v.z); w.WriteEndArray();
            }
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return null;
                JToken j = JToken.Load(r);
                // The array form reads indexes 0 to 2, so a non-empty array shorter than three
                // elements throws. An empty array fails HasValues and falls through to the last
                // case.
                if (j.Type == JTokenType.Array && j.HasValues)
                    return new float3((float)j[0], (float)j[1], (float)j[2]);
                // The object form tolerates missing axes, so an object holding only x = 1 reads as
                // (1, 0, 0).
                if (j.Type == JTokenType.Object)
                    return new float3((float?)j["x"] ?? 0f, (float?)j["y"] ?? 0f, (float?)j["z"] ?? 0f);
                // Any other token, such as a number, a string or an empty array, gives null for
                // float3? and the zero vector for float3.
                return t == typeof(float3?) ? null : new float3(0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Same read and write rules as Float3Converter, in double precision.
        /// </summary>
        private sealed class Double3Converter : JsonConverter
        {
            public override bool CanConvert(Type t) { return t == typeof(double3) || t == typeof(double3?); }
            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            {
                if (value == null) { w.WriteNull(); return; }
                var v = (double3)value;
                w.WriteStartArray(); w.WriteValue(v.x); w.WriteValue(v.y); w.WriteValue(v.z); w.WriteEndArray();
            }
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return null;
                JToken j = JToken.Load(r);
                if (j.Type == JTokenType.Array && j.HasValues)
                    return new double3((double)j[0], (double)j[1], (double)j[2]);
                if (j.Type == JTokenType.Object)
                    return new double3((double?)j["x"] ?? 0d, (double?)j["y"] ?? 0d, (double?)j["z"] ?? 0d);
                return t == typeof(double3?) ? null : new double3(0d, 0d, 0d);
            }
        }
    }
}
