/*
 * Holds shared Json.NET settings that embed type names where needed, replace existing objects and
 * collections on read, skip reference loops, and use a resolver that keeps [NonSerialized]
 * members. The converter, when applied, writes any type with a public instance
 * ToJson(JsonSerializer) method as the raw string it returns, while reading falls back to the
 * default contract.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

public static class GlobalSettings
{
    public static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        ContractResolver = new ManualContractResolver()
    };

    // A ToJson method may write a [NonSerialized] field (the stock's ResourcesList): the default contract reads it back too.
    class ManualContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            // Only members marked [NonSerialized] lose the ignore flag; every other ignored member
            // stays ignored.
            property.Ignored &= !member.IsDefined(typeof(NonSerializedAttribute));
            return property;
        }
    }

    public class JsonManualConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return ToJsonMethod(objectType) != null;
        }

        public override bool CanRead
        {
            // Returning false makes Json.NET deserialize these types normally, so ReadJson is not
            // reached through this converter.
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The returned string is written as raw JSON unchecked, so ToJson must produce one
            // complete value.
            writer.WriteRawValue((string)ToJsonMethod(value.GetType()).Invoke(value, new object[] { serializer }));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("Read with the default contract: it follows \"$type\".");
        }

        static MethodInfo ToJsonMethod(Type type)
        {
            // Requires an exact single JsonSerializer parameter; a null result here makes
            // CanConvert false.
            return type.GetMethod("ToJson", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(JsonSerializer) }, null);
        }
    }
}
