/*
 * Obtains app-only access tokens through the MSAL client-credentials flow and reuses them through
 * TokenCacheManager. GetAccessToken first looks in an in-memory cache keyed by app id, the
 * settings hash and the graph endpoint. On a miss or a forced refresh, it builds a confidential
 * client for the endpoint and tenant, hooks MSAL cache serialization, and requests the endpoint's
 * ".default" scope. It then stores the new token with a shortened expiry.
 * GetAuthorizationTokenAsync exposes the same token to the Kiota IAccessTokenProvider interface.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DorbeRex.Search.Logging;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;

namespace DorbeRex.Toolkit.Common.TokenProvider
{
    public class ClientSecretTokenProvider :ITokenProvider, IAccessTokenProvider
    {
        private readonly string _applicationId;
        /// <summary>
        /// Hash of app id, secret, endpoint and tenant joined by "|". GetHashCode returns it, and
        /// it forms part of the cache key, so providers with different settings normally use
        /// different entries.
        /// </summary>
        private readonly int _uniqueId;
        private readonly string _clientSecret;
        private readonly string _clientEndpoint;
        private readonly string _tenant;
        private readonly string _graphEndPoint;

        public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ClientSecretTokenProvider));
        public ClientSecretTokenProvider(string appId, string clientSecret, string clientEndPoint, string graphEndPoint,string tenant)
        {
            _applicationId = appId;
            _clientSecret = clientSecret;
            _tenant = tenant;
            _clientEndpoint = clientEndPoint;
            _graphEndPoint = graphEndPoint;
            _uniqueId = (_applicationId + "|" + _clientSecret + "|" + _clientEndpoint + "|" + _tenant).GetHashCode();
        }

        public override int GetHashCode()
        {
            return _uniqueId;
        }

        /// <summary>
        /// With forceReauthentication, the cache lookup is skipped, but the freshly acquired token
        /// still replaces the cached one.
        /// </summary>
        public string GetAccessToken(bool forceReauthentication = false)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            TokenCacheManager tokenCacheManager = new TokenCacheManager();
            string[] cacheKey = { _applicationId, _uniqueId.ToString(), _graphEndPoint };
            var tokenCacheItem = tokenCacheManager.GetCachedAccessToken(cacheKey);
            if (tokenCacheItem != null && forceReauthentication == false)
            {
                _logger.Trace($"[{nameof(ClientSecretTokenProvider)}][{nameof(GetAccessToken)}]Completed. Access token returned from Cache. App Id:{_applicationId} Url:{_clientEndpoint} Expiration:{tokenCacheItem.ExpiresOn} Elapsed:{stopWatch.Elapsed}");
                return tokenCacheItem.AccessToken;
            }
            _logger.Trace("[ClientSecretTokenProvider][GetAccessToken]Acquiring token for App Id:" + _applicationId + " Client Secret");
            // The authority is the client endpoint and the tenant joined by a slash.
            var authority = _clientEndpoint + "/" + _tenant;
            try
            {
                var publicClientApplication = ConfidentialClientApplicationBuilder.Create(_applicationId).WithAuthority(authority).WithClientSecret(_clientSecret).Build();
                try
                {
                    // A failure here is only logged, so token acquisition continues without the
                    // shared MSAL cache hooks.
                    tokenCacheManager.EnableSerialization(publicClientApplication.UserTokenCache);
                }
                catch (Exception exception)
                {
                    _logger.Warn($"[{nameof(ClientSecretTokenProvider)}][{nameof(GetAccessToken)}]Failed to enable caching for the MSAL cache. Error: {exception}");
                }
                
                // A ".default" scope asks for the permissions already granted to the application
                // on that resource; Trim removes stray whitespace from the endpoint.
                string[] scopes = { _graphEndPoint.Trim() + "/.default" };
                var confidentialClientApplicationAcquireTokenForClientParameterBuilder = publicClientApplication.AcquireTokenForClient(scopes);
                // Blocks the calling thread until MSAL finishes; ConfigureAwait(false) keeps the
                // continuation off any captured context.
                var result = confidentialClientApplicationAcquireTokenForClientParameterBuilder.ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                _logger.Debug($"[{nameof(ClientSecretTokenProvider)}][{nameof(GetAccessToken)}]Completed. App Id:{_applicationId} Url:{_clientEndpoint} Authority:{authority} Expiration:{result.ExpiresOn} Duration:{stopWatch.Elapsed}");
                _logger.Trace("[ClientSecretTokenProvider][GetAccessToken]Access Token acquired.");
                // The token is stored with an expiry 5 minutes early, and GetCachedAccessToken
                // also requires more than 5 minutes left. A cached token is therefore reused only
                // while over 10 minutes remain: one valid for 60 minutes is served for about 50.
                tokenCacheManager.CacheAccessToken(cacheKey, result.AccessToken, result.ExpiresOn.Subtract(TimeSpan.FromMinutes(5)));
                return result.AccessToken;
            }
            catch (Exception ex)
            {
                // Logs the app id and endpoint, then rethrows with the original stack trace.
                _logger.Error("[ClientSecretTokenProvider][GetAccessToken]App Id:" + _applicationId + " Url:" + _clientEndpoint + " Failed to acquire token for App Id:" + _applicationId + ".", ex);
                throw;
            }
        }        

        /// <summary>
        /// Calls GetAccessToken synchronously, using the cache, and returns the token in an already
        /// completed Task; every URI receives the same token.
        /// </summary>
        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetAccessToken());
        }
    }
}
