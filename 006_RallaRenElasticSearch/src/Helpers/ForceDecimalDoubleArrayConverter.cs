/*
 * JSON converter for double arrays that only writes: each element is emitted raw with at least one
 * fractional digit, so whole numbers stay visibly floating-point.
 */
using Newtonsoft.Json;
using System;

namespace RallaRen.Elasticsearch.Helpers
{
    public class ForceDecimalDoubleArrayConverter : JsonConverter<double[]>
    {
        public override void WriteJson(JsonWriter writer, double[] value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var v in value)
            {
                // Invariant culture keeps the dot separator whatever the thread culture is; for
                // example 3 becomes "3.0", 2.5 stays "2.5" and 0.125 gives "0.125".
                var jsonString = v.ToString("0.0##################", System.Globalization.CultureInfo.InvariantCulture);
                writer.WriteRawValue(jsonString);
            }

            writer.WriteEndArray();
        }

        public override bool CanRead => false;

        public override double[] ReadJson(JsonReader reader, Type objectType, double[] existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Deserialization is not required.");
        }
    }
}
