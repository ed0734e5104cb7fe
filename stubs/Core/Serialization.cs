// Stand-in for the engine (Unity runtime): JsonUtility, serializing the fields Unity would (public or [SerializeField], not [NonSerialized]).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static JsonSerializerOptions Make(bool pretty) => new()
        {
            IncludeFields = true, WriteIndented = pretty, IndentSize = 4,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFields } }
        };
        static readonly JsonSerializerOptions Compact = Make(false), Pretty = Make(true);

        /// <summary>Objects carry only their serialized fields, base class fields first; properties are skipped.</summary>
        static void UnityFields(JsonTypeInfo info)
        {
            // Non-object kinds such as dictionaries and lists keep System.Text.Json's own
            // handling, so a dictionary field is written and read here, while Unity's JsonUtility
            // leaves dictionary fields out.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            var chain = new List<Type>();
            for (var t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = f.GetValue;
                    p.Set = f.SetValue;
                    info.Properties.Add(p);
                }
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);

        /// <summary>Empty text gives default; malformed JSON throws ArgumentException like the engine.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, Compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
