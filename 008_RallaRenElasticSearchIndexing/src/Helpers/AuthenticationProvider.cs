/*
 * Obtains access tokens for an Azure AD application through MSAL's client credentials flow. The
 * constructor copies settings from an AzureAuthenticationModel and reduces the scope to its
 * authority. Each GetAccessToken call builds a confidential client, attaches a file-backed token
 * cache through TokenCacheHelper and blocks until a token is acquired, so tokens cached by earlier
 * calls can be returned without a new request.
 */
using Microsoft.Identity.Client;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace RallaRen.ElasticSearch.Indexing.Helpers
{
    public interface IAuthenticationProvider
    {
        string GetAccessToken();
    }

    public class AuthenticationProvider : IAuthenticationProvider
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AuthenticationProvider));

        private string _azureTenant;
        private string _appId;
        private string _secretKey;
        private string _msLoginEndpoint;
        private string _azureScope;

        public AuthenticationProvider(AzureAuthenticationModel azureAuthenticationModel)
        {
            _azureTenant = azureAuthenticationModel.AzureTenant;
            _appId = azureAuthenticationModel.AppId;
            _secretKey = azureAuthenticationModel.SecretValue;
            _msLoginEndpoint = azureAuthenticationModel.LoginEndpoint;
            _azureScope = new Uri(azureAuthenticationModel.Scope).GetLeftPart(UriPartial.Authority);
        }

        public string GetAccessToken()
        {
            _logger.Debug($"[AuthenticationHelper][GetAccessToken] Retrieving token for url : {_azureScope}");

            // The authority is the login endpoint followed by the tenant, so endpoint E and tenant
            // T give E/T; the true flag passed with it asks MSAL to validate that authority.
            var tenantEndpoint = $"{_msLoginEndpoint}/{_azureTenant}";

            var stopWatch = Stopwatch.StartNew();

            // Create a confidential client application  
            var app = ConfidentialClientApplicationBuilder
                .Create(_appId)
                .WithAuthority(tenantEndpoint, true)
                .WithClientSecret(_secretKey)
                .Build();

            // Cache setup failures are only logged, so token acquisition still goes ahead, just
            // without the persisted cache.
            try
            {
                // Enable the token cache
                var tokenCacheHelper = new TokenCacheHelper(filePath: @"..\CacheData", fileName: $"msalAppCache_{_appId}.bin3");
                tokenCacheHelper.EnableSerialization(app.AppTokenCache);
            }
            catch (Exception ex)
            {
                _logger.Warn($"[AuthenticationHelper][GetAccessToken] Failed to enable caching for the MSAL app. Error: {ex}");
            }

            // The .default scope requests the application permissions granted for the resource;
            // the async call is waited on synchronously.
            try
            {
                // Define the scope for the token
                var scopes = new List<string> { $"{_azureScope}/.default" };

                // Acquire a token
                var result = app.AcquireTokenForClient(scopes)
                                .ExecuteAsync()
                                .ConfigureAwait(false)
                                .GetAwaiter()
                                .GetResult();

                return result.AccessToken;
            }
            catch (Exception ex)
            {
                // The elapsed time covers app creation, cache setup and the token request.
                _logger.Error($"[AuthenticationHelper][GetAccessToken] Failed to obtain the authentication token for app id: {_appId}. Elapsed time: {stopWatch.ElapsedMilliseconds}. Error: {ex}");

                throw ex;
            }
        }
    }
}
