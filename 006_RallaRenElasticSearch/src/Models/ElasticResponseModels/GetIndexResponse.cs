/*
 * Parses a get-document response, adding the found flag and _source to the document fields. When
 * the document exists, it flattens the "config" and "index-pattern" objects inside _source into
 * string-to-string maps.
 */
using RallaRen.Elasticsearch.Helpers;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class GetIndexResponse : DocumentOperationResponse
    {
        [DataMember(Name = "found")]
        public bool IsFound { get; set; }

        [DataMember(Name = "_source")]
        public Dictionary<string, object> Source { get; set; }

        [IgnoreDataMember]
        public Dictionary<string, string> Configuration { get; set; }

        [IgnoreDataMember]
        public Dictionary<string, string> IndexPattern { get; set; }
        
        /// <summary>
        /// Hides the inherited From, so the "result" text is not turned into the Result enum here.
        /// </summary>
        public static new GetIndexResponse From(string rawResponse)
        {
            var response = SerializationHelper.Deserialize<GetIndexResponse>(rawResponse);

            // When the document is not found, Configuration and IndexPattern stay null.
            if (response.IsFound)
            {
                // Source is read without a null check whenever found is true.
                if (response.Source.TryGetValue("config", out var configs))
                {
                    response.Configuration = new Dictionary<string, string>();
                    // The stored object is enumerated at runtime as key/value pairs. Each key and
                    // value is turned into text with ToString, so nested objects become their
                    // string form. Add would throw on a repeated key.
                    foreach (var config in (dynamic)configs)
                    {
                        response.Configuration
                            .Add(config.Key.ToString(), config.Value.ToString());
                    }
                }

                if (response.Source.TryGetValue("index-pattern", out var indexPatterns))
                {
                    // Built the same way as Configuration, one text entry per member of the
                    // "index-pattern" object.
                    response.IndexPattern = new Dictionary<string, string>();
                    foreach (var indexPattern in ((dynamic)indexPatterns))
                    {
                        response.IndexPattern
                            .Add(indexPattern.Key.ToString(), indexPattern.Value.ToString());
                    }
                }
            }

            return response;
        }
    }
}
