/*
 * Sends synchronous requests to the Okta API over one HttpClient whose base address and SSWS
 * authorization header are set once in the constructor. Send blocks on each call and retries only
 * on HTTP 429, after a delay chosen by CalculateRetryDelay. It maps 404 to null, throws on any
 * other failure, and otherwise returns the body text with a flat header dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Security.OktaDirectory
{
    public class OktaHttpClient : IOktaHttpClient
    {
        private readonly HttpClient _httpClient;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(OktaHttpClient));
        private const int MaxRetries = 5;

        public OktaHttpClient(string oktaDomain, string apiToken)
        {
            // Every trailing slash is dropped, so a domain ending in "/" or "//" becomes the bare
            // domain used as the base address.
            oktaDomain = oktaDomain.TrimEnd('/');

            Logger.Debug("[OktaHttpClient] Initializing...");
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(oktaDomain.TrimEnd('/'))
            };
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("SSWS", apiToken);
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public OktaResponse Send(HttpMethod method, string relativeUrl, HttpContent content = null)
        {
            int attempt = 0;

            while (true)
            {
                attempt++;
                // A fresh request message is made on each pass, since HttpClient will not send the
                // same HttpRequestMessage twice.
                var request = new HttpRequestMessage(method, relativeUrl);

                if (content != null)
                    request.Content = content;

                try
                {
                    HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger.Debug($"[OktaHttpClient] 404 Not Found: {relativeUrl}");
                        // Not found is not treated as an error here: callers get null instead of a
                        // response.
                        return null;
                    }

                    if (response.StatusCode == (HttpStatusCode)429)
                    {
                        // The delay is computed and logged before the limit check. On the fifth
                        // 429 it is logged but never waited, so at most four sleeps happen before
                        // the exception.
                        int delay = CalculateRetryDelay(response, attempt);

                        Logger.Debug($"[OktaHttpClient] 429 received. Waiting {delay}ms before retry {attempt}/{MaxRetries}");

                        if (attempt >= MaxRetries)
                        {
                            Logger.Debug("[OktaHttpClient] Max retry attempts reached for 429. Giving up.");
                            throw new Exception("Okta API throttling: Max retry attempts reached.");
                        }

                        Thread.Sleep(delay);
                        continue;
                    }

                    // Any other non-success status throws HttpRequestException, which the catch
                    // below logs and rethrows.
                    response.EnsureSuccessStatusCode();

                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Repeated values for one header name overwrite each other, so only the last
                    // value is kept. Content headers such as Content-Type are not included,
                    // because only response.Headers is read.
                    foreach (var header in response.Headers)
                    {
                        foreach (var value in header.Value)
                        {
                            headers[header.Key] = value;
                        }
                    }

                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    return new OktaResponse
                    {
                        Content = body,
                        Headers = headers
                    };
                }
                catch (Exception ex)
                {
                    // Every exception from the try, including the throttling exception above, is
                    // logged at debug level and rethrown unchanged.
                    Logger.Debug($"[OktaHttpClient] Exception: {ex}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the wait before a 429 retry in milliseconds: Retry-After seconds first, then the
        /// time left until the X-Rate-Limit-Reset epoch second, then exponential backoff. For
        /// example, Retry-After "3" gives 3000. A Retry-After that is not an integer falls through.
        /// With neither header, attempts 1 to 4 give 500, 1000, 2000 and 4000 ms.
        /// </summary>
        private int CalculateRetryDelay(HttpResponseMessage response, int attempt)
        {
            // Check for Retry-After header first (most specific)
            if (response.Headers.TryGetValues("Retry-After", out var retryValues))
            {
                if (int.TryParse(retryValues.First(), out int seconds))
                {
                    return seconds * 1000; // Convert to milliseconds
                }
            }

            // Check for X-Rate-Limit-Reset header
            if (response.Headers.TryGetValues("X-Rate-Limit-Reset", out var resetValues))
            {
                if (long.TryParse(resetValues.First(), out long resetTime))
                {
                    var resetDateTime = DateTimeOffset.FromUnixTimeSeconds(resetTime);
                    var waitTime = resetDateTime - DateTimeOffset.UtcNow;
                    // A reset time already in the past gives a non-positive wait and falls through
                    // to backoff.
                    if (waitTime.TotalMilliseconds > 0)
                        return (int)waitTime.TotalMilliseconds;
                }
            }

            // Fall back to exponential backoff, capped at 5 seconds
            int delay = (int)Math.Min(Math.Pow(2, attempt) * 250, 5000);
            
            return delay;
        }
    }
}
