/*
 * Base type for engine-specific parameters, stored as JSON text through Newtonsoft.Json. Serialize
 * writes the runtime type with every object, and Deserialize reads it back, so a subclass
 * round-trips as its own type even when T is the base class. Validate lets a subclass compare new
 * values against the original ones, and the base accepts anything.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Text;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// The KnownType list serves DataContract-based serializers. The JSON methods here rely on the
    /// written type name instead.
    /// </summary>
    [KnownType(typeof(MicrosoftSearchSpecificContentParameters))]
    [KnownType(typeof(MicrosoftSearchSpecificMetadataParameters))]
    [KnownType(typeof(AzureSearchSpecificContentParameters))]
    [KnownType(typeof(AzureSearchSpecificMetadataParameters))]
    [KnownType(typeof(ElasticSearchSpecificContentParameters))]
    [KnownType(typeof(ElasticSearchSpecificMetadataParameters))]
    [KnownType(typeof(AwsOpenSearchSpecificMetadataParameters))]
    [KnownType(typeof(OpenSearchSpecificContentParameters))]
    public class SpecificParameters
    {
        /// <summary>
        /// Object type names are written as $type and honored on reading. Null properties are left
        /// out, so when a value is absent on reading, the constructor's value is kept, such as an
        /// empty PredefinedAnalyzers list.
        /// </summary>
        private static JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Objects
        };

        public SpecificParameters()
        {
            PredefinedAnalyzers = new List<string>();
        }

        public List<string> PredefinedAnalyzers { get; set; }

        public string SelectedAnalyzer { get; set; }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            using (TextWriter tw = new StringWriter(sb))
            {
                JsonSerializer serializer = JsonSerializer.Create(serializerSettings);
                serializer.Serialize(tw, this);
            }
            return sb.ToString();
        }

        public static T Deserialize<T>(string s) where T : SpecificParameters
        {
            // A null input returns null instead of reaching the serializer.
            if (s == null)
            {
                return null;
            }
            else
            {
                JsonSerializer deserializer = JsonSerializer.Create(serializerSettings);
                using (TextReader tr = new StringReader(s))
                {
                    JsonReader reader = new JsonTextReader(tr);
                    // If the text names a $type that is not compatible with T, Json.NET throws
                    // instead of returning an object.
                    var item = (T)deserializer.Deserialize(reader, typeof(T));
                    return item;
                }
            }
        }

        /// <summary>
        /// Called with the original parameters before they are replaced, and throws to reject the
        /// change. The base version accepts every change.
        /// </summary>
        public virtual void Validate(SpecificParameters original)
        {
        }
    }
}
