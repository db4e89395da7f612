/*
 * Obtains OAuth client-credentials access tokens for a tenant. It returns a cached token when one
 * exists, and otherwise posts to the authority's token endpoint and caches the result. The cache
 * is checked before and inside a static lock, so token requests in the process run one at a time,
 * and callers that were waiting pick up the freshly cached token.
 */
using Newtonsoft.Json;
using RallaRen.MicrosoftSearch.Common.Models;
using RallaRen.MicrosoftSearch.Common;
using System;
using DorbeRex.Search.Logging;
using System.Net.Http;
using System.Collections.Generic;

namespace RallaRen.MicrosoftSearch.ConnectorsExtension
{
    public class MicrosoftSearchAuthenticationClient
    {
        private string _tenantId;
        private string _clientId;
        private string _clientSecret;
        private string _authorityEndpoint;
        private string _graphEndpoint;
        private static MicrosoftIngestTest.TokenMemoryCache mcache = new MicrosoftIngestTest.TokenMemoryCache();
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchClient));

        public MicrosoftSearchAuthenticationClient(string tenantId, string clientId, string clientSecret,
            string authorityEndpoint, string graphEndpoint)
        {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
            // Trimming whitespace and trailing slashes lets later paths be joined with a single
            // slash; for example, "host/ " becomes "host".
            _authorityEndpoint = authorityEndpoint?.Trim()?.TrimEnd('/');
            _graphEndpoint = graphEndpoint?.Trim()?.TrimEnd('/');
        }

        private string GraphScopeUrl
        {
            get
            {
                // Builds the client-credentials scope by appending /.default to the trimmed Graph
                // endpoint.
                var scopeUrl = _graphEndpoint + "/.default";
                _logger.Debug("[GraphScopeUrl] Graph url: " + scopeUrl);
                return scopeUrl;
            }
        }

        /// <summary>
        /// One HttpClient is shared by all instances and reused for every token request.
        /// </summary>
        private static HttpClient _client = new HttpClient();

        private static readonly object _accessTokenRequestLock = new object();

        public AccessTokenResponse GetAccessToken()
        {
            AccessTokenResponse accessTokenResponse = mcache.GetAccessTokenFromCache(_clientId, _tenantId);
            if(accessTokenResponse != null)
            {
                return accessTokenResponse;
            }

            lock (_accessTokenRequestLock)
            {
                // The cache is checked again after acquiring the lock, because another thread may
                // have fetched and cached a token while this one waited.
                var cachedAccessTokenResponsePostLock = mcache.GetAccessTokenFromCache(_clientId, _tenantId);
                if (cachedAccessTokenResponsePostLock != null)
                {
                    return cachedAccessTokenResponsePostLock;
                }

                var body = new Dictionary<string, string>();
                body.Add("grant_type", "client_credentials");
                body.Add("scope", this.GraphScopeUrl);
                body.Add("client_id", _clientId);
                body.Add("client_secret", _clientSecret);

                var requestContent = new FormUrlEncodedContent(body);
                var requestUri = _authorityEndpoint + "/" + _tenantId + "/oauth2/v2.0/token";

                _logger.Debug("[GetAccessToken] Get access token request uri: " + requestUri);
                var resultPost = _client.PostAsync(requestUri, requestContent);
                // Blocks the calling thread until the POST completes, which keeps GetAccessToken
                // synchronous.
                resultPost.Wait();

                if (resultPost.Result.IsSuccessStatusCode)
                {
                    var resultJson = resultPost.Result.Content.ReadAsStringAsync();
                    var accessToken =
                        JsonConvert.DeserializeObject<AccessTokenResponse>(resultJson.Result);

                    // Caching the token before returning it lets later calls skip the network
                    // until the cache entry expires.
                    mcache.AddAccessTokenToCache(accessToken, _clientId, _tenantId);

                    return accessToken;
                }

                // On a non-success status nothing is cached. The response body is read and
                // included with the status code in the thrown exception.
                var resultError = resultPost.Result.Content.ReadAsStringAsync();
                throw new Exception("An error occured while getting the access token. Error code: " 
                    + resultPost.Result.StatusCode.ToString() + ". Error message: " + resultError.Result);
            }
        }
    }
}
