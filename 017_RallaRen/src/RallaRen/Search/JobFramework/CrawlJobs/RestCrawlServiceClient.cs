/*
 * Sends one crawl item to a remote crawl service as a JSON POST and returns the processed item
 * with its children. All instances share one HMAC-signing HttpClient, built lazily on first use
 * with a client secret read through the database named in the quartz configuration. They also
 * share a retry policy for transient HTTP failures. Errors of any kind are logged against the item
 * id and rethrown.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using DorbeRex.Search.Logging;
using RallaRen.Search.Security.HMAC;
using Newtonsoft.Json;
using Polly;
using Polly.Extensions.Http;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Providers;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public class RestCrawlServiceClient : ICrawlServiceClient
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(RestCrawlServiceClient));

        private static object _httpClientSync = new object();
        private static HttpClient _httpClient;

        /// <summary>
        /// Handles network exceptions and 5xx and 408 responses. After a failure it waits 1, 3 and
        /// then 10 seconds, so at most four attempts are made before the last response is returned
        /// or the last exception is thrown.
        /// </summary>
        private static readonly Polly.Retry.RetryPolicy<System.Net.Http.HttpResponseMessage> httpPolicy =
            HttpPolicyExtensions.HandleTransientHttpError()
                .WaitAndRetry(new[] {
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(10),
                });

        public RestCrawlServiceClient(IJobSettingsCache jobSettingsCache)
        {
            _jobSettingsCache = jobSettingsCache;
        }

        private static HttpClient HttpClient
        {
            get
            {                
                // Double-checked locking: the unlocked check avoids the lock once the client
                // exists, and the check inside the lock stops two threads that both saw null from
                // each building a client.
                if (_httpClient == null)
                {
                    lock (_httpClientSync)
                    {
                        if(_httpClient == null)
                        {
                            var quatzSection = (System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("quartz");
                            var dalFactory = new SecuredDalServiceFactory(quatzSection["quartz.dataSource.default.connectionString"]);
                            var configurationService = dalFactory.GetConfigurationService();
                            var authorizedApplications = new AuthorizedApplications(configurationService);
                            var clientSecret = authorizedApplications.GetClientSecret(BuiltInClientIds.QuartzServiceClient);
                                
                            // Every request passes through the HMAC handler, which signs it with
                            // the Quartz service client id and its secret.
                            var handlers = new DelegatingHandler[]
                            {
                                new HMACDelegatingHandler(BuiltInClientIds.QuartzServiceClient, clientSecret),
                            };
                            var httpClient = HttpClientFactory.Create(handlers);

                            // The timeout is in milliseconds and applies to each attempt
                            // separately, not to all the retries together.
                            httpClient.Timeout = TimeSpan.FromMilliseconds(CommonMethods.GetConnectorServiceTimeout());
                            _httpClient = httpClient;
                        }
                    }
                }

                return _httpClient;
            }
        }

        IJobSettingsCache _jobSettingsCache;

        public ProcessCrawlItemResult ProcessCrawlItem(ItemProcessingParameters itemProcessingParameters, CancellationToken cancellationToken)
        {
            var serializedParameters = JsonConvert.SerializeObject(itemProcessingParameters);

            HttpResponseMessage response;

            try
            {
                // Send the HTTP Request
                response = httpPolicy.Execute(() =>
                {
                    // A new request is built on each attempt because an HttpRequestMessage cannot
                    // be sent twice, and the service URL is read from the settings cache each
                    // time.
                    var request = new HttpRequestMessage()
                    {
                        RequestUri = new Uri(_jobSettingsCache.CrawlServiceUrl),
                        Method = HttpMethod.Post,
                        Content = new StringContent(serializedParameters)
                    };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Blocks the calling thread until the response arrives or the cancellation
                    // token aborts the send.
                    return HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(true).GetAwaiter().GetResult();
                });

                var responseText = response.Content.ReadAsStringAsync().ConfigureAwait(true).GetAwaiter().GetResult();
                // A non-success status still present after the retries becomes an
                // ApplicationException that holds the status code and the response body.
                if (!response.IsSuccessStatusCode)
                { 
                    throw new ApplicationException($"Http request to crawl server failed ({response.StatusCode})" + Environment.NewLine + responseText);
                }

                var content = response.Content.ReadAsStringAsync().ConfigureAwait(true).GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<ProcessCrawlItemResult>(content);
            }
            catch
            {
                // Runs for every exception, not only for cancellation, and rethrows it unchanged.
                _logger.Info($"Cancelling crawl job item '{itemProcessingParameters.CrawlJobItem.ItemId}'");
                throw;
            }
        }
    }
}
