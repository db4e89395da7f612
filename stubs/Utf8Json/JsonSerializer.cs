// Stand-in for Utf8Json's JsonSerializer (the package is not served): ToJsonString, Deserialize
// and PrettyPrint as RallaRen.Elasticsearch calls them, handed on to Newtonsoft.Json with
// Utf8Json's rules: member names from [DataMember(Name)], [IgnoreDataMember] left out, enums
// written by name (or their [EnumMember]/[DataMember] name), JSON read into object as
// Dictionary<string, object>, List<object>, double, string, bool or null.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utf8Json.Resolvers;

namespace Utf8Json
{
    public static class JsonSerializer
    {
        public static string ToJsonString<T>(T value, IJsonFormatterResolver resolver)
            => JsonConvert.SerializeObject(value, ((StandardResolver)resolver).Settings);

        public static T Deserialize<T>(string json, IJsonFormatterResolver resolver)
            => JsonConvert.DeserializeObject<T>(json, ((StandardResolver)resolver).Settings);

        public static string PrettyPrint(string json) => JToken.Parse(json).ToString(Formatting.Indented);

        /// <summary>Reads a JSON value into the plain .NET shapes Utf8Json gives for object.</summary>
        internal static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object: return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JTokenType.Array: return token.Select(ToPlain).ToList();
                case JTokenType.Integer:
                case JTokenType.Float: return token.Value<double>();
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                case JTokenType.Boolean: return token.Value<bool>();
                default: return token.ToString();
            }
        }
    }

    /// <summary>Reads members typed object (and object values of collections) as Utf8Json does.</summary>
    internal class PlainObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(object);
        public override bool CanWrite => false;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            => JsonSerializer.ToPlain(JToken.Load(reader));
        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer) => throw new NotSupportedException();
    }
}
