/*
 * Static helpers for the connector: trimming connection values, building blob URLs, reading the
 * network timeout setting and getting Azure AD credentials from a certificate. GetTokenCredential
 * joins two cached lookups. One is the certificate, found by subject name in the LocalMachine Root
 * store and cached in MemoryCache.Default. The other is the tenant ID, resolved from the tenant
 * name through the OpenID discovery document and cached through CacheManager. Both lookups block
 * the calling thread and throw on failure, and nothing is cached when they fail.
 */
using Azure.Core;
using Azure.Identity;
using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace RallaRen.Connectors.AzureBlob
{
    public class Util
    {
        private static ILogger _logger = LogManager.GetLogger(typeof(Util));
        private static HttpClient _client = new HttpClient();
        /// <summary>
        /// The AuthorityHost setting wins, otherwise the public Microsoft sign-in host is used,
        /// both for tenant discovery and as the credential's authority.
        /// </summary>
        private static readonly string _authorityHost = ConfigurationManager.AppSettings["AuthorityHost"] ?? "https://login.microsoftonline.com";

        public static string CleanString(string input)
        {
            // Only spaces, carriage returns and newlines are removed, so tabs stay; a null input
            // throws.
            return input.Trim(' ', '\n', '\r');
        }

        public static Uri BuildBlobUrl(string primaryEndpoint, string containerId, string blobId)
        {
            primaryEndpoint = primaryEndpoint.Trim().TrimEnd('/').Replace("https://", string.Empty);
            var uribuilder = new UriBuilder("https", primaryEndpoint, 443, $"/{containerId}/{blobId}");
            return uribuilder.Uri;
        }

        public static string GetAccessToken(string certificateName, string tenantName, string applicationId, string[] scopes)
        {
            TokenCredential tokenCredential = GetTokenCredential(certificateName, tenantName, applicationId);

            // The token source is never cancelled, so the call waits as long as the credential
            // allows; a new credential is built on every call, while the certificate and tenant ID
            // come from caches.
            var accessToken = tokenCredential.GetToken(new TokenRequestContext(scopes), new CancellationTokenSource().Token).Token;
            return accessToken;
        }

        public static TokenCredential GetTokenCredential(string certificateName, string tenantName, string applicationId)
        {
            X509Certificate2 certificate = GetCertificate(certificateName);
            // Instance discovery is turned off only when the DisableInstanceDiscovery setting is
            // exactly 'true'; the tenant lookup may make an HTTP call on a cache miss.
            TokenCredential tokenCredential = new ClientCertificateCredential(LoadTenantIdFromCache(tenantName), applicationId, certificate, new ClientCertificateCredentialOptions { AuthorityHost = new Uri(_authorityHost), DisableInstanceDiscovery = ConfigurationManager.AppSettings["DisableInstanceDiscovery"] == "true" });
            return tokenCredential;
        }

        public static X509Certificate2 GetCertificate(string certName)
        {
            _logger.Debug("Method GetCertificateCredential() called");
            _logger.Debug("Getting certificate for " + certName);

            // Certificates are cached under the subject name passed in, with a twelve-hour sliding
            // expiry, in the same default cache as CacheManager's entries.
            var cert = MemoryCache.Default.Get(certName) as X509Certificate2;

            if (cert == null)
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);

                try
                {
                    _logger.Debug("Finding certificates");
                    store.Open(OpenFlags.ReadOnly);

                    var certCollection = store.Certificates;

                    //This filter will exclude expired certificates
                    X509Certificate2Collection validCertificates = certCollection.Find(
                        X509FindType.FindByTimeValid, DateTime.Now, false);

                    //This filter will match any certificate using the subject passed as parameter
                    X509Certificate2Collection findResult = validCertificates.Find(
                        X509FindType.FindBySubjectDistinguishedName, certName, false);

                    // When several valid certificates share the subject, the first is taken; with
                    // validOnly set to false only the time filter applies, without chain checks.
                    if (findResult.Count > 0)
                    {
                        cert = findResult[0];
                        _logger.Debug("Certificate found");
                        _logger.Debug($"Adding certificate {certName} to cache.");

                        MemoryCache.Default.Add(certName, cert, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromHours(12) });

                        // Whole days left, truncated: 10.8 days gives 10 and triggers the warning,
                        // while 30.2 gives 30 and does not.
                        var days = (int)((cert.NotAfter - DateTime.Now).TotalDays);
                        if (days < 30)
                        {
                            _logger.Warn($"Certificate {certName} will expire in {days} days");
                            try
                            {
                                string sSource = Assembly.GetExecutingAssembly().GetName().Name;
                                // Creating an event source needs rights the process may lack; any
                                // failure here is only logged at debug level, and the certificate
                                // is still returned.
                                if (!EventLog.SourceExists(sSource))
                                {
                                    var eventSourceCreationData = new EventSourceCreationData(sSource, sSource);
                                    EventLog.CreateEventSource(eventSourceCreationData);
                                }
                                using (EventLog eventLog = new EventLog())
                                {
                                    eventLog.Source = sSource;
                                    eventLog.WriteEntry($"Certificate {certName} will expire in {days} days", EventLogEntryType.Warning);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Debug("Could not certificate warning via windows EventLog. Reason: " + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // This exception is logged by the catch below and rethrown, and the
                        // finally block closes the store on every path.
                        throw new Exception($"Certificate with name '{certName}' was not found. " +
                                            $"Please make sure that the certificate exists and it's installed in the Root Certificate Store on the Local Machine. " +
                                            $"Also, please make sure that the certificate is not expired. The application pool account must be an user with access to the Root Certificate Store." +
                                            $"Network Service is not supported as application pool account for Certificate Authentication");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error occured while searching for the certificate: {ex} ");
                    throw;
                }
                finally
                {
                    store.Close();
                }
            }

            _logger.Debug("Exiting method GetCertificateCredential()");
            return cert;
        }

        public static string LoadTenantIdFromCache(string tenantName)
        {
            // A new CacheManager still reaches the shared static cache, so tenant IDs persist
            // across calls.
            var cacheManager = new CacheManager();
            var tenantId = cacheManager.GetTenantId(tenantName);
            if (tenantId == null)
            {
                tenantId = GetTenantId(tenantName);
                cacheManager.PopulateTenantId(tenantName, tenantId);
            }
            return tenantId;
        }

        public static string GetTenantId(string tenantName)
        {
            var logPrefix = "[GetTenantId]";
            var stopwatch = Stopwatch.StartNew();
            // An anonymous GET of the tenant's OpenID discovery document, of which only the issuer
            // is used.
            var requestUrl = $"{_authorityHost}/{tenantName}/v2.0/.well-known/openid-configuration";
            _logger.Debug($"{logPrefix} Retrieving tenant id. Making request to '{requestUrl}'");

            var httpTask = _client.GetAsync(requestUrl);
            httpTask.Wait();
            // The body is read before the status check so the error message can include it.
            var responseContentTask = httpTask.Result.Content.ReadAsStringAsync();
            responseContentTask.Wait();

            stopwatch.Stop();
            if (!httpTask.Result.IsSuccessStatusCode)
            {
                var errorMessage = $"Could not retrieve tenant id. Status code: {httpTask.Result.StatusCode}. Response content: {responseContentTask.Result}.";
                _logger.Error($"{logPrefix} {errorMessage}");

                throw new Exception(errorMessage);
            }

            _logger.Debug($"{logPrefix} Retrieved tenant id. Took {stopwatch.ElapsedMilliseconds}ms.");

            var openIdResult = JsonConvert.DeserializeObject<OpenIdResponse>(responseContentTask.Result);
            return GetTenantIdFromIssuer(openIdResult.Issuer);
        }

        private static string GetTenantIdFromIssuer(string issuer)
        {
            // issuer is in the format https://sts.windows.net/{tenantId}/
            var issuerUrlParts = issuer.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty entries are dropped, so 'https:' is part 0, the host part 1 and the tenant ID
            // part 2; an issuer with fewer than three parts throws IndexOutOfRangeException.
            var tenantId = issuerUrlParts[2];

            return tenantId;
        }

        public static TimeSpan GetNetworkTimeoutValue()
        {
            // Example: '30' gives 30 seconds, while a missing, empty or non-numeric setting gives
            // 100 seconds.
            if(int.TryParse(ConfigurationManager.AppSettings["NetworkTimeoutInSeconds"], out int networkTimeout))
            {
                return TimeSpan.FromSeconds(networkTimeout);
            }
            return TimeSpan.FromSeconds(100);
        }
    }
}
