/*
 * Models the common envelope of an Elasticsearch response: an error object and HTTP status read
 * from the JSON, plus validity, raw text and timing fields that carry no mapping name. From turns
 * raw JSON into this type through SerializationHelper, and each derived response hides it with its
 * own parser. ElasticError nests through its root causes and caused-by link, and its ToString
 * flattens that tree into one line of text.
 */
using RallaRen.Elasticsearch.Helpers;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class BaseElasticResponse
    {
        public bool IsValid { get; set; }

        [DataMember(Name = "error")]
        public ElasticError Error { get; set; }

        [DataMember(Name = "status")]
        public int Status { get; set; }

        public string RawResponse { get; set; }
        public double TotalTimeMilliseconds { get; set; }

        /// <summary>
        /// The result is whatever SerializationHelper yields for the whole body; no field is
        /// checked or set afterwards.
        /// </summary>
        public static BaseElasticResponse From(string rawResponse)
        {
            return SerializationHelper.Deserialize<BaseElasticResponse>(rawResponse);
        }
    }

    public class ElasticError
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        [DataMember(Name = "root_cause")]
        public List<ElasticError> RootCause { get; set; }

        [DataMember(Name = "caused_by")]
        public ElasticError CausedBy { get; set; }

        /// <summary>
        /// Recurses through every root cause and then the caused-by error, so nested causes appear
        /// inside the outer "RootCause --&gt;" text, joined by ";".
        /// </summary>
        public override string ToString()
        {
            // Example: Type "a", Reason "b" and no causes gives "Error Type: a, Reason b,
            // RootCause --> " with nothing after the arrow.
            string toString = "Error Type: {0}, Reason {1}, RootCause --> {2}";

            var rootCauses = new List<string>();
            if (RootCause != null)
            {
                foreach (var cause in RootCause)
                {
                    rootCauses.Add(cause.ToString());
                }
            }

            // The caused-by error is appended after all root causes, so it always comes last in
            // the joined list.
            if (CausedBy != null)
            {
                rootCauses.Add(CausedBy.ToString());
            }

            return string.Format(toString, Type, Reason, string.Join(";", rootCauses));
        }
    }
}
