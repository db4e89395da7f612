using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using RallaRen.Elasticsearch.Models;

using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Clients
{
    /// <summary>
    /// The client implementation for Elasticsearch v5.X 
    /// </summary>
    public class ElasticClientV5 : ElasticClientBase, IElasticClient
    {
        /// <summary>
        /// Version 5 servers are addressed with the type segment "doc" in document paths.
        /// </summary>
        public ElasticClientV5(IElasticRequestsManager elasticRequestsManager) : base(elasticRequestsManager, "doc")
        {
        }

        /// <summary>
        /// Gets the version of the browsed server.
        /// </summary>
        /// <returns>Returns the version of the browsed server as an ElasticVersion object.</returns>
        public override ElasticVersion GetVersion()
        {
            // The version is fixed by the client class, so no request is made to the server.
            return ElasticVersion.V5;
        }

        /// <summary>
        /// Takes the mapping json from v5 and formats it to v7 to aid compatibility
        /// Steps:
        /// 1. Remove the first instance of the index name (in Elastic V7 this does not exist)
        /// 2. Remove the type name from the json (in Elastic V7 this does not exist) Eg: "doc":
        /// 3. Remove the last closing brace (in Elastic V7 the mapping type is 1 closing brace lower)
        /// </summary>
        /// <param name="json">same mapping json from v5</param>
        /// <returns>converted mapping json (v7)</returns>
        protected override string ConvertMappingResponse(string json)
        {
            // Step 0:
            //Trim the json for each extra whitespace.
            json = json.Trim();
            // Step 1 and 2:
            //Find the string index of the first curly brace, second curly brace, third curly brace.
            //The first curly brace is where the json starts, the second curly brace is where the index name starts,
            //the third curly brace is where the type name starts, that our app does not need in order to use the json.
            int charStringIndex = 0;
            // This assumes the JSON holds at least three '{' characters; a shorter body, such as
            // an error response, would throw an index-out-of-range exception here.
            int curlyBraceCounter = 0;
            while (curlyBraceCounter < 3)
            {
                if (json[charStringIndex] == '{')
                {
                    curlyBraceCounter++;
                }
                charStringIndex++;
            }
            //We now have (the end of) the third curly brace. We store its index here.
            var resultStartIndex = charStringIndex;

            // The loop starts one character past resultStartIndex, so the character right after
            // the third brace is never tested.
            for (charStringIndex++; charStringIndex < json.Length; charStringIndex++)
            {
                //We are continuing to move charStringIndex forward while we look for a curly brace.
                //When we find an opening brace, we know we are right before the beginning of the first type name, which is what we are looking for.
                if (json[charStringIndex] == '{')
                {
                    break;
                }
            }
            //If we have not found the start of the type name, this means that we are at the end of the string.
            //In this case, the end index for the json will simply be decreased by one (to ignore the closing curly brace).
            //Otherwise, we get the index of the type name start.
            int resultEndIndex = charStringIndex < json.Length ? charStringIndex : json.Length - 1;

            //Get the json start and the type name start using the indices we acquired in the previous steps.
            var startResultString = json.Substring(0, resultStartIndex);
            // This skips everything from the start of the index name through the brace that opens
            // the type's content, which removes the index and type wrappers.
            var endResultString = json.Substring(resultEndIndex + 1);
            //If the rest of the json after the type name is empty, there is no need for concatenation, so the whole string is returned.
            if (string.IsNullOrEmpty(endResultString))
            {
                // When nothing follows the cut, the original JSON is returned unchanged rather
                // than a truncated result.
                return json;
            }

            //Remove the final closing brace and glue together the required parts of the json.
            //In Elastic v7 the mapping type json only has a single closing brace, so we remove the last curly brace from the json.
            endResultString = endResultString.Substring(0, endResultString.Length - 1);
            // Only one trailing brace is removed. This works only for a single index with a single
            // type; with more than one, later index and type wrappers stay in the result.
            return startResultString + endResultString;
        }

        /// <summary>
        /// Removes the match mode from the query to allow correct serialization for each version of the engine
        /// </summary>
        /// <param name="searchRequest">Base search request object.</param>
        protected override void ConvertSearchRequest(ElasticSearchRequest searchRequest)
        {
            List<ElasticQuery> elasticQueryList = new List<ElasticQuery>();
            if (searchRequest?.Query != null)
            {
                elasticQueryList.Add(searchRequest.Query);
            }
            var boolQuery = searchRequest?.Query?.BoolQuery;
            if (boolQuery != null)
            {
                if (boolQuery?.Must != null)
                {
                    elasticQueryList.AddRange(boolQuery.Must);
                }
                if (boolQuery?.Should != null)
                {
                    elasticQueryList.AddRange(boolQuery.Should);
                }
                if (boolQuery?.MustNot != null)
                {
                    elasticQueryList.AddRange(boolQuery.MustNot);
                }
                if (boolQuery?.Filter != null)
                {
                    elasticQueryList.AddRange(boolQuery.Filter);
                }
            }

            foreach (ElasticQuery query in elasticQueryList)
            {
                if (query?.MultiMatch != null)
                {
                    // MatchMode is cleared on the caller's own objects, so the same request object
                    // stays changed after the search.
                    query.MultiMatch.MatchMode = null;
                }
                if (query?.QueryStringQuery != null)
                {
                    query.QueryStringQuery.MatchMode = null;
                }
            }
        }

        /// <summary>
        /// Modifies the search response to be the same as version 7 - to allow correct deserialization.
        /// </summary>
        /// <param name="json">Response from search request.</param>
        protected override string ConvertSearchResponse(string json)
        {
            // A version 5 numeric total becomes an object. Example: "total": 42, becomes "total":
            // { "value": 42, "relation": "eq" }, so a single response model can read both
            // versions.
            return Regex.Replace(json,
                                "\"hits\"\\s*:\\s*{\\s*\"total\"\\s*:\\s*([0-9]+),",
                                "\"hits\": { " +
                                    "\"total\": { \"value\": $1, \"relation\": \"eq\" }," 
                                );
        }
    }
}
