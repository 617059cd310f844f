// Stand-in for the Unity engine's JsonUtility: public and [SerializeField] fields, lists, arrays and
// nested [Serializable] classes, written with System.Text.Json. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Writing walks the fields chosen by Fields and recurses through WriteValue into lists and
    /// nested objects. Reading parses the text once and assigns only the fields the JSON names,
    /// reusing a nested instance a field already holds.
    /// </summary>
    public static class JsonUtility
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                WriteObject(w, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var seen = new HashSet<string>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Flags | BindingFlags.DeclaredOnly))
                {
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && seen.Add(f.Name)) yield return f;
                }
            }
        }

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object v, Type type)
        {
            switch (v)
            {
                case null when type == typeof(string):
                    w.WriteStringValue(string.Empty);
                    return;
                case null when typeof(IList).IsAssignableFrom(type):
                    w.WriteStartArray();
                    w.WriteEndArray();
                    return;
                case null:
                    // A null nested class field is written as JSON null. Unity's serializer has no
                    // null for such fields and writes a default instance.
                    w.WriteNullValue();
                    return;
                case string s:
                    w.WriteStringValue(s);
                    return;
                case bool b:
                    w.WriteBooleanValue(b);
                    return;
                case Enum e:
                    w.WriteNumberValue(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                    return;
                case float f:
                    w.WriteNumberValue(f);
                    return;
                case double d:
                    w.WriteNumberValue(d);
                    return;
                case Object o:
                    // An engine object reference is written as its name and read back by name
                    // through Placeholders. Unity writes an object holding the instance ID.
                    w.WriteStringValue(o.name);
                    return;
                case IList list:
                    w.WriteStartArray();
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    foreach (object item in list) WriteValue(w, item, element);
                    w.WriteEndArray();
                    return;
            }
            if (v.GetType().IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                return;
            }
            WriteObject(w, v);
        }

        private static void ReadInto(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (e.TryGetProperty(f.Name, out JsonElement value)) f.SetValue(target, Read(value, f.FieldType, f.GetValue(target)));
            }
        }

        private static object Read(JsonElement e, Type type, object existing)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, e.GetInt64());
            if (type == typeof(float)) return e.GetSingle();
            if (type == typeof(double)) return e.GetDouble();
            if (type.IsPrimitive) return Convert.ChangeType(e.GetInt64(), type, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(type)) return e.ValueKind == JsonValueKind.String ? Placeholders.Get(type, e.GetString()) : null;
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                object[] items = e.EnumerateArray().Select(x => Read(x, element, null)).ToArray();
                var arr = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type element = type.GetGenericArguments()[0];
                foreach (JsonElement x in e.EnumerateArray()) list.Add(Read(x, element, null));
                return list;
            }
            object obj = existing ?? Activator.CreateInstance(type, true);
            ReadInto(e, obj);
            return obj;
        }
    }
}
