/*
 * Runs requests with throttle-aware retries and makes blocking bearer-token GET calls over one
 * shared HttpClient. ExecuteWithRetry turns an unsuccessful HttpResponseMessage into
 * RequestFailedException and retries 429 and 503 with a growing sleep. While one caller sleeps it
 * flags the key, so other callers using that key are routed through the same wait. The retry
 * budget is an instance field, so it is spent across every call made through one RequestExecutor.
 */
using Azure;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RallaRen.Connectors.AzureBlob
{
    public class RequestExecutor
    {
        private const string LOGGER_PREFIX = "[RequestExecutor]";
        private const int MAX_RETRY_COUNT = 5;
        private const int SLEEP_TIME = 2000;
        /// <summary>
        /// Static, so all instances reuse one client and its connections instead of creating one
        /// per call.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(RequestExecutor));
        /// <summary>
        /// Per-key flag set while a thread sleeps after throttling; a caller that sees it throws a
        /// synthetic 429 into its own catch and so waits on _throttleLock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> clientAPILock = new ConcurrentDictionary<string, bool>();
        
        private static readonly object _throttleLock = new object();
        private int retryCount = MAX_RETRY_COUNT;
        
        public TResult ExecuteWithRetry<TResult>(string key, Func<TResult> toExecute)
        {
            try
            {
                if (clientAPILock.ContainsKey(key) && clientAPILock[key])
                {
                    //Reattempt should throttle
                    throw new RequestFailedException(429, "Being Throttled");
                }

                var result = toExecute();

                // Only results whose runtime type is named HttpResponseMessage are checked, and
                // any other result is returned as is; a null result throws on GetType.
                if (result.GetType().Name == "HttpResponseMessage")
                {
                    var response = result as HttpResponseMessage;
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseContentTask = response.Content.ReadAsStringAsync();
                        responseContentTask.Wait();
                        // Status and body travel in the exception so the catch below can choose by
                        // status whether to retry.
                        throw new RequestFailedException((int)response.StatusCode, responseContentTask.Result);
                    }
                }

                return result;
            }
            catch (RequestFailedException reqEx)
            {
                //Convert Http response 409 -Conflict to fatal error
                if(reqEx.Status == 409)
                {
                    throw;
                }
                _logger.Warn($"{LOGGER_PREFIX} Request failed - possibly throttling - code {reqEx.Status}");
                // Only 429 and 503 are retried; other statuses are logged as a warning and
                // rethrown.
                if (reqEx.Status == 429 || reqEx.Status == 503)
                {
                    if (retryCount == 0)
                    {
                        _logger.Error($"{LOGGER_PREFIX} Tried {MAX_RETRY_COUNT} times and failed to execute the request. Won't retry any more, being throttled");
                        throw;
                    }
                    retryCount--;
                    lock (_throttleLock)
                    {
                        UpdateClientAPILockDictionary(key);
                        // The sleep grows with each retry: after the first failure retryCount is 4
                        // and the sleep is 2000 × 1 = 2 s, then 4, 6, 8 and 10 s, and at 0 the
                        // next failure is rethrown. The static lock serializes these sleeps across
                        // all keys.
                        Thread.Sleep((int)(SLEEP_TIME * (MAX_RETRY_COUNT - retryCount)));
                        if (clientAPILock.ContainsKey(key))
                        {
                            clientAPILock[key] = false;
                        }
                        
                    }
                    // The flag was cleared just before, so the recursive call runs the delegate
                    // again instead of throwing the synthetic 429.
                    return ExecuteWithRetry(key, toExecute);
                }

                throw;
            }
        }

        /// <summary>
        /// Makes a blocking GET call with a bearer token and returns the response.
        /// </summary>
        /// <param name="requestUrl">The Url to use in the GET Method</param>
        /// <param name="accessToken">The bearer token sent with the request</param>
        /// <returns>The response message</returns>
        public HttpResponseMessage RunGet(string requestUrl, string accessToken)
        {
            _logger.Debug($"{LOGGER_PREFIX} Making GET request to '{requestUrl}'");

            // The header is set on this request only, not on the shared static HttpClient.
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            Task<HttpResponseMessage> httpRet = _client.SendAsync(request);
            // Blocks until the response arrives; a transport failure surfaces from Wait as
            // AggregateException, while an HTTP error status comes back as a normal response.
            httpRet.Wait();
            HttpResponseMessage retResponse = httpRet.Result;

            return retResponse;
        }

        private void UpdateClientAPILockDictionary(string connectionId)
        {
            if (!clientAPILock.ContainsKey(connectionId))
            {
                clientAPILock.TryAdd(connectionId, true);
                return;
            }
            // Sets the flag for the key to true, adding the key when absent.
            clientAPILock[connectionId] = true;
        }
    }
}
