// Stand-in for Unity's JsonUtility, handed on to Newtonsoft.Json with Unity's rules: serializable fields only, null strings as "", null arrays as [].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new Resolver(), FloatFormatHandling = FloatFormatHandling.Symbol,
            ObjectCreationHandling = ObjectCreationHandling.Replace, Culture = CultureInfo.InvariantCulture
        };
        public static string ToJson(object obj, bool prettyPrint = false) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        static bool Serializable(Type t) => t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType())
            : t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            : t.IsSerializable && t != typeof(object) && !typeof(Object).IsAssignableFrom(t);

        sealed class Resolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var members = new List<MemberInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    members.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => f.IsPublic && !f.IsNotSerialized && !f.IsInitOnly && Serializable(f.FieldType)));
                return members;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true; p.Ignored = false; p.ValueProvider = new Provider(p.ValueProvider, p.PropertyType);
                return p;
            }
        }

        sealed class Provider : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public Provider(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target) => inner.GetValue(target)
                ?? (type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type, true));
        }
    }
}
