// Stand-in for the JSON converter of the maker's RallaRen.ContentProcessing library (not served by
// any registry) with which 031's EnrichmentWebPipeline reads the Web API's ProcessedItem: it turns
// each property object {"Name": ..., "Value": ...} into the Property<T> of the value's JSON type.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RallaRen.ContentProcessing.V1
{
    public class ProcessedItemConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(AbstractProperty);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var value = json.GetValue("Value", StringComparison.OrdinalIgnoreCase)
                        ?? json.GetValue("ObjectValue", StringComparison.OrdinalIgnoreCase);

            // Strings, whole numbers (int when they fit, else long), decimals (double), booleans,
            // dates and arrays of one of these (List<T>, by the first element); anything else is
            // kept as its JSON token.
            Type valueType;
            if (value is JArray array)
            {
                var elementType = ValueType(array.FirstOrDefault(e => e.Type != JTokenType.Null), array);
                valueType = typeof(List<>).MakeGenericType(elementType);
            }
            else
            {
                valueType = ValueType(value, null);
            }

            var property = (AbstractProperty)Activator.CreateInstance(typeof(Property<>).MakeGenericType(valueType));
            property.Name = (string)json.GetValue("Name", StringComparison.OrdinalIgnoreCase);
            property.ObjectValue = value == null || value.Type == JTokenType.Null ? null : value.ToObject(valueType, serializer);
            return property;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static Type ValueType(JToken value, JArray all)
        {
            switch (value?.Type)
            {
                case JTokenType.String:
                    return typeof(string);
                case JTokenType.Integer:
                    var values = all != null ? all.Where(e => e.Type == JTokenType.Integer) : new[] { value };
                    return values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? typeof(int) : typeof(long);
                case JTokenType.Float:
                    return typeof(double);
                case JTokenType.Boolean:
                    return typeof(bool);
                case JTokenType.Date:
                    return typeof(DateTime);
                case JTokenType.Guid:
                    return typeof(Guid);
                case JTokenType.Bytes:
                    return typeof(byte[]);
                default:
                    return typeof(object);
            }
        }
    }
}
