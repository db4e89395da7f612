/*
 * Sends a JSON request to the Graph API with a bearer token, blocking until the response arrives,
 * and retries on HTTP 429 throttling. Each throttled response sleeps, increments a per-instance
 * retry counter and calls MakeHttpRequest again with the same arguments. Any other response, or a
 * 429 once the counter reaches ten, is returned to the caller and resets the counter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using DorbeRex.Search.Logging;

namespace RallaRen.MicrosoftSearch.Common
{
    public class MicrosoftSearchRequestUtil
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchRequestUtil));
        /// <summary>
        /// Static, so every instance shares one HttpClient and its connections.
        /// </summary>
        private static HttpClient _client = new HttpClient();
        private int _defaultSleepTime = 30;
        private int _sleepMaxRetries = 10;
        /// <summary>
        /// Counts consecutive throttled attempts across the recursive calls; it lives on the
        /// instance, so calls sharing an instance share the count.
        /// </summary>
        private int _retries = 0;

        public HttpResponseMessage MakeHttpRequest(string requestUri, HttpMethod method, string stringContent, string accessToken)
        {
            HttpContent httpContent = null;

            // A null body sends the request with no content.
            if (stringContent != null)
            {
                httpContent = new StringContent(stringContent, Encoding.UTF8, "application/json");
            }

            _logger.Trace($"[MakeHttpRequest] Performing {method} request to url '{requestUri}'. Content: '{stringContent}'");

            using (var request = new HttpRequestMessage(method, requestUri))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("prefer", "respond-async");
                request.Content = httpContent;

                var httpResponseTask = _client.SendAsync(request);

                httpResponseTask.Wait();

                var response = httpResponseTask.Result;

                if (response.StatusCode == (HttpStatusCode)429 && _retries < _sleepMaxRetries)
                {
                    IEnumerable<string> retryAfterValues;
                    var retryAfter = response.Headers.TryGetValues("Retry-After", out retryAfterValues) ? retryAfterValues.FirstOrDefault() : null;
                    int sleepTimeMilliSeconds;
                    // Retry-After is read as whole seconds: "5" gives 5000 ms, while a missing,
                    // non-numeric or zero value falls back to 30 s.
                    if (int.TryParse(retryAfter, out sleepTimeMilliSeconds) && sleepTimeMilliSeconds != 0)
                    {
                        sleepTimeMilliSeconds *= 1000;
                    }
                    else
                    {
                        sleepTimeMilliSeconds = _defaultSleepTime * 1000;
                    }

                    _logger.Warn($"[MakeHttpRequest] Status code: {response.StatusCode}. Request to {requestUri} was throttled. Sleep time: {sleepTimeMilliSeconds / 1000} seconds. Retries {_retries}/{_sleepMaxRetries}");
                    // Perform sleep
                    Thread.Sleep(sleepTimeMilliSeconds);
                    _retries++;
                    // The request is rebuilt from the original arguments because an
                    // HttpRequestMessage cannot be sent twice.
                    return MakeHttpRequest(requestUri, method, stringContent, accessToken);
                }

                // Reset so the next call starts with the full retry budget.
                _retries = 0;
                return response;
            }
        }
    }
}
