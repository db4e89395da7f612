/*
 * Parses the response to a single-document write (index name, id and version) and turns the
 * textual "result" field into the IndexResponseResult enum.
 */
using RallaRen.Elasticsearch.Helpers;
using System;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class DocumentOperationResponse : BaseElasticResponse
    {
        /// <summary>
        /// Private, and read only by From, which converts it into Result.
        /// </summary>
        [DataMember(Name = "result")]
        private string RawResult { get; set; }
        [IgnoreDataMember]
        public IndexResponseResult Result { get; set; }

        [DataMember(Name = "_index")]
        public string Index { get; set; }

        [DataMember(Name = "_id")]
        public string Id { get; set; }

        [DataMember(Name = "_version")]
        public int Version { get; set; }

        public static new DocumentOperationResponse From(string rawResponse)
        {
            var response = SerializationHelper.Deserialize<DocumentOperationResponse>(rawResponse);

            // The parse ignores case. When the text is missing or names no enum member, Result
            // keeps its default value.
            if (Enum.TryParse(response.RawResult, true, out IndexResponseResult result))
            {
                response.Result = result;
            }
            return response;
        }
    }
}
