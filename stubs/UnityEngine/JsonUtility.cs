// Stands in for the Unity engine: JsonUtility on System.Text.Json, with the engine's field rules.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SerializedFieldsOnly } }
        };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            return JsonSerializer.Deserialize(json, type, options);
        }

        /// <summary>
        /// Public instance fields that are not readonly or [NonSerialized], of a type the engine
        /// serializes; no properties.
        /// </summary>
        static void SerializedFieldsOnly(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            typeInfo.Properties.Clear();
            foreach (FieldInfo field in typeInfo.Type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.IsInitOnly || field.IsNotSerialized || !IsSerializable(field.FieldType))
                {
                    continue;
                }
                JsonPropertyInfo property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                typeInfo.Properties.Add(property);
            }
        }

        /// <summary>
        /// Primitives, strings, enums, [Serializable] classes and structs, and lists and arrays of
        /// those.
        /// </summary>
        static bool IsSerializable(Type type)
        {
            if (type.IsArray)
            {
                return IsSerializable(type.GetElementType());
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }
            return type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type);
        }
    }
}
