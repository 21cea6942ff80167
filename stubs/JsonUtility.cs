// Stand-in for UnityEngine.JsonUtility: serialises the public and [SerializeField] fields of
// [Serializable] classes (strings, numbers, bools, enums, lists, arrays and nested classes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return string.Empty;
            var stream = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(stream)) WriteObject(writer, obj);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            // Unity's FromJson throws for a MonoBehaviour or ScriptableObject type and wants
            // FromJsonOverwrite instead, but here any type is created through
            // Activator.CreateInstance.
            return ReadValue(document.RootElement, type);
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))));

        private static void WriteObject(Utf8JsonWriter writer, object obj)
        {
            writer.WriteStartObject();
            foreach (FieldInfo field in SerializedFields(obj.GetType()))
            {
                object value = field.GetValue(obj);
                // Unity leaves out fields whose class lacks [Serializable], but here such a field
                // is skipped only when it is null and is written in full otherwise.
                if (value == null && !IsSerializable(field.FieldType)) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, value, field.FieldType);
            }
            writer.WriteEndObject();
        }

        private static bool IsSerializable(Type type) =>
            type == typeof(string) || typeof(IList).IsAssignableFrom(type) || type.IsDefined(typeof(SerializableAttribute), false);

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type)
        {
            switch (value)
            {
                case string s: writer.WriteStringValue(s); return;
                case bool b: writer.WriteBooleanValue(b); return;
                case Enum e: writer.WriteNumberValue(Convert.ToInt64(e)); return;
                case float f: writer.WriteNumberValue(f); return;
                case double d: writer.WriteNumberValue(d); return;
                case IConvertible c when type.IsPrimitive: writer.WriteNumberValue(c.ToInt64(CultureInfo.InvariantCulture)); return;
                case IList list:
                    writer.WriteStartArray();
                    Type element = ElementType(type);
                    foreach (object item in list) WriteValue(writer, item, element);
                    writer.WriteEndArray();
                    return;
            }
            if (value == null)
            {
                if (type == typeof(string)) writer.WriteStringValue(string.Empty);
                else if (typeof(IList).IsAssignableFrom(type)) { writer.WriteStartArray(); writer.WriteEndArray(); }
                else WriteObject(writer, Activator.CreateInstance(type, true));
                return;
            }
            WriteObject(writer, value);
        }

        private static Type ElementType(Type listType) => listType.IsArray ? listType.GetElementType() : listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

        private static object ReadValue(JsonElement element, Type type)
        {
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            if (type == typeof(bool)) return element.ValueKind == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, element.GetInt64());
            if (type == typeof(float)) return element.GetSingle();
            if (type == typeof(double)) return element.GetDouble();
            if (type.IsPrimitive) return Convert.ChangeType(element.GetInt64(), type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                Type elementType = ElementType(type);
                var items = element.ValueKind == JsonValueKind.Array
                    ? element.EnumerateArray().Select(e => ReadValue(e, elementType)).ToList()
                    : new List<object>();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (element.ValueKind != JsonValueKind.Object) return null;
            object result = Activator.CreateInstance(type, true);
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (element.TryGetProperty(field.Name, out JsonElement property)) field.SetValue(result, ReadValue(property, field.FieldType));
            }
            return result;
        }
    }
}
