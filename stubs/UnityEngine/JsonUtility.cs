// Stand-in for Unity: JsonUtility with Unity's serializer rules: public and [SerializeField] instance fields (not
// readonly, not [NonSerialized]); primitives, strings, enums as numbers, Unity structs, [Serializable] classes and
// structs, List<T> and arrays of those; no dictionaries, properties or statics; [FormerlySerializedAs] names read;
// ISerializationCallbackReceiver called. Built on Newtonsoft's JObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => obj == null ? "" : WriteObject(obj, 0).ToString(Formatting.None);

        /// <summary>
        /// Any T with a constructor is created and filled here, a MonoBehaviour or ScriptableObject
        /// type included, whereas Unity's FromJson throws an ArgumentException for those types.
        /// </summary>
        public static T FromJson<T>(string json) =>
            string.IsNullOrEmpty(json) ? default : (T)ReadObject(Parse(json), Activator.CreateInstance(typeof(T), true), 0);

        private static JObject Parse(string json)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>The fields Unity serializes, base class fields first.</summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object); t = t.BaseType)
            {
                chain.Push(t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool visible = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (visible && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerializable(f.FieldType))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsElementSerializable(type.GetElementType());
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsElementSerializable(type.GetGenericArguments()[0]);
            }
            return IsElementSerializable(type);
        }

        private static bool IsElementSerializable(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum)
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }
            // A field that holds a UnityEngine.Object is left out of the JSON in this stub,
            // whereas Unity's ToJson writes such a reference as an object holding its instanceID.
            if (type.IsArray || type.IsAbstract || type.IsInterface || typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return false;
            }
            // Unity's own structs and the game's [Serializable] types (not .NET's: no dictionaries).
            if (type.Namespace == "UnityEngine")
            {
                return type.IsValueType;
            }
            return type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System");
        }

        private static JToken WriteObject(object obj, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver)
            {
                receiver.OnBeforeSerialize();
            }
            var json = new JObject();
            if (depth > MaxDepth)
            {
                return json;
            }
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                json[f.Name] = WriteValue(f.GetValue(obj), f.FieldType, depth + 1);
            }
            return json;
        }

        private static JToken WriteValue(object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                return new JValue((string)value ?? "");
            }
            if (type.IsEnum)
            {
                return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(float))
            {
                return new JValue((float)value);
            }
            if (type == typeof(bool) || type == typeof(double))
            {
                return new JValue(value);
            }
            if (type.IsPrimitive)
            {
                return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type.IsArray || type.IsGenericType)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var array = new JArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        array.Add(WriteValue(item, element, depth));
                    }
                }
                return array;
            }
            // Unity writes a null nested object as a default one.
            return WriteObject(value ?? Activator.CreateInstance(type, true), depth);
        }

        private static object ReadObject(JObject json, object target, int depth)
        {
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo f in SerializedFields(target.GetType()))
                {
                    JToken token = json[f.Name];
                    if (token == null)
                    {
                        foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes<FormerlySerializedAsAttribute>())
                        {
                            token = token ?? json[old.oldName];
                        }
                    }
                    if (token != null && token.Type != JTokenType.Null)
                    {
                        try
                        {
                            f.SetValue(target, ReadValue(token, f.FieldType, f.GetValue(target), depth + 1));
                        }
                        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                        {
                            // A value of the wrong kind leaves the field as it was, as in Unity.
                        }
                    }
                }
            }
            if (target is ISerializationCallbackReceiver receiver)
            {
                receiver.OnAfterDeserialize();
            }
            return target;
        }

        private static object ReadValue(JToken token, Type type, object existing, int depth)
        {
            if (type == typeof(string))
            {
                return token.Type == JTokenType.String ? (string)token : throw new FormatException();
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, token.Value<long>());
            }
            if (type == typeof(bool))
            {
                return token.Type == JTokenType.Boolean ? (bool)token : throw new FormatException();
            }
            if (type.IsPrimitive)
            {
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                {
                    throw new FormatException();
                }
                return Convert.ChangeType(((JValue)token).Value, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray || type.IsGenericType)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JToken item in (JArray)token)
                {
                    list.Add(ReadValue(item, element, null, depth));
                }
                if (!type.IsArray)
                {
                    return list;
                }
                Array array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            return ReadObject((JObject)token, existing ?? Activator.CreateInstance(type, true), depth);
        }
    }
}
