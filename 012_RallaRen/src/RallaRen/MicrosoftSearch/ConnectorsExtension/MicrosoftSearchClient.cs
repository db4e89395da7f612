/*
 * Sends item delete and upsert requests for a connection to the Graph endpoint through
 * MicrosoftSearchRequestUtil. Each request is authorized with a token from the authentication
 * client.
 */
using DorbeRex.Search.Logging;
using RallaRen.MicrosoftSearch.Common;
using System.Net.Http;
using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.ConnectorsExtension
{
    public class MicrosoftSearchClient
    {
        private string _graphEndpoint;
        private MicrosoftSearchAuthenticationClient _authenticationClient;
        private MicrosoftSearchRequestUtil _requestUtil = new MicrosoftSearchRequestUtil();

        public MicrosoftSearchClient(MicrosoftSearchAuthenticationClient authenticationClient, string graphBaseUrl)
        {
            _authenticationClient = authenticationClient;
            _graphEndpoint = graphBaseUrl;
        }

        public HttpResponseMessage DeleteItem(string id, string connectionId)
        {
            // For connection c1 and id 42, the URL is graphBaseUrl/connections/c1/items/42.
            var deleteApiUrl = $"{_graphEndpoint}/{"connections"}/{connectionId}/{"items"}/{id}";

            // GetAccessToken is called on every request, so each call either reuses the cached
            // token or fetches a new one. A delete sends an empty body.
            var resultDelete = _requestUtil.MakeHttpRequest(deleteApiUrl, HttpMethod.Delete, string.Empty,
                    _authenticationClient.GetAccessToken().AccessToken);

            return resultDelete;
        }

        public HttpResponseMessage InsertOrUpdateItem(string id, string connectionId, MicrosoftSearchIndexItem fileItem)
        {
            var insertApiUrl = $"{_graphEndpoint}/{"connections"}/{connectionId}/{"items"}/{id}";
            // The item is serialized with Newtonsoft.Json defaults and sent as the PUT body to the
            // same item URL format that DeleteItem uses.
            var requestJson = JsonConvert.SerializeObject(fileItem);

            var result = _requestUtil.MakeHttpRequest(insertApiUrl, HttpMethod.Put, requestJson,
                    _authenticationClient.GetAccessToken().AccessToken);

            return result;
        }


    }
}
