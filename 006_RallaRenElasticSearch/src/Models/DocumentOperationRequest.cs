using System.Linq;
using System.Net.Http;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Not a JSON body; these options become URL parameters through QueryString.
    /// </summary>
    public class DocumentOperationRequest
    {
        /// <summary>
        /// The A JSON (or AVRO) serializble object too be stored on the Destination.
        /// </summary>
        public object ObjectToIndex { get; set; }

        /// <summary>
        /// ID for ES to use for the document
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// The pipeline the object needs to pass through
        /// </summary>
        public string Pipeline { get; set; }

        /// <summary>
        /// Whether to refresh the object right away (makes it available for search immediately)
        /// </summary>
        public bool? ForceRefresh { get; set; }

        /// <summary>
        /// Query string representation of the DocumentOperationRequest parameters.
        /// </summary>
        public string QueryString
        {
            get
            {
                var queryParams = new System.Collections.Generic.Dictionary<string, string>();
                // Unset means no refresh parameter, so the server default applies.
                if (ForceRefresh.HasValue)
                {
                    // bool.ToString gives "True"/"False", so it is lowered, e.g. true becomes
                    // "refresh=true".
                    queryParams.Add("refresh", ForceRefresh.Value.ToString().ToLower());
                }

                // A null or empty pipeline is left out entirely.
                if (!string.IsNullOrEmpty(Pipeline))
                {
                    queryParams.Add("pipeline", Pipeline);
                }

                // With no parameters, return an empty string rather than a lone "?".
                if (queryParams.Count == 0)
                {
                    return string.Empty;
                }

                // Values are not URL-encoded. For example, refresh=true with pipeline p gives
                // "?refresh=true&pipeline=p".
                return "?" + string.Join("&", queryParams.Select(p => p.Key + "=" + p.Value));
            }
        }
    }
}
