// Stand-in for Utf8Json's IJsonFormatterResolver and StandardResolver (the package is not served):
// the two resolvers RallaRen.Elasticsearch passes, ExcludeNull (public members, null members left
// out) and AllowPrivateExcludeNull (private members too), as Newtonsoft.Json settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Utf8Json
{
    public interface IJsonFormatterResolver
    {
    }
}

namespace Utf8Json.Resolvers
{
    public sealed class StandardResolver : IJsonFormatterResolver
    {
        public static readonly IJsonFormatterResolver ExcludeNull = new StandardResolver(false);
        public static readonly IJsonFormatterResolver AllowPrivateExcludeNull = new StandardResolver(true);

        internal JsonSerializerSettings Settings { get; }

        StandardResolver(bool allowPrivate)
        {
            Settings = new JsonSerializerSettings
            {
                ContractResolver = new DataMemberResolver(allowPrivate),
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new PlainObjectConverter(), new EnumNameConverter() },
            };
        }

        class DataMemberResolver : DefaultContractResolver
        {
            readonly bool _allowPrivate;
            public DataMemberResolver(bool allowPrivate) { _allowPrivate = allowPrivate; }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = base.GetSerializableMembers(objectType);
                if (_allowPrivate)
                    members.AddRange(objectType.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(p => p.GetCustomAttribute<DataMemberAttribute>() != null && !members.Contains(p)));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var dataMember = member.GetCustomAttribute<DataMemberAttribute>();
                if (dataMember?.Name != null)
                    property.PropertyName = dataMember.Name;
                if (member.GetCustomAttribute<IgnoreDataMemberAttribute>() != null)
                    property.Ignored = true;
                if (_allowPrivate && member is PropertyInfo info && dataMember != null)
                    property.Writable = property.Readable = true;
                return property;
            }
        }

        /// <summary>Enums by name: [EnumMember(Value)], else [DataMember(Name)], else the member's own name.</summary>
        class EnumNameConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;

            static IEnumerable<(string Name, object Value)> Names(Type type)
                => type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f =>
                    (f.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? f.GetCustomAttribute<DataMemberAttribute>()?.Name ?? f.Name, f.GetValue(null)));

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
                => writer.WriteValue(Names(value.GetType()).First(n => n.Value.Equals(value)).Name);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
                var text = reader.Value.ToString();
                foreach (var (name, value) in Names(type))
                    if (name == text) return value;
                throw new JsonSerializationException($"'{text}' is not a name of {type.Name}.");
            }
        }
    }
}
