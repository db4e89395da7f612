using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using DorbeRex.Toolkit.Common.TokenProvider;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Sends with a bearer token from the provider and sends again, up to maxAttempts in all,
        /// while the answer has one of the retry statuses; a 401 asks the provider for a new token
        /// first. Waits Retry-After seconds when given, else half a second per attempt. Returns the
        /// last answer.
        /// </summary>
        public static HttpResponseMessage SendWithRetries(this HttpClient client, Func<HttpClient, HttpResponseMessage> send, ITokenProvider tokenProvider, int maxAttempts, HttpStatusCode[] retryStatusCodes)
        {
            bool forceReauthentication = false;
            for (int attempt = 1; ; attempt++)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenProvider.GetAccessToken(forceReauthentication));
                var response = send(client);
                if (attempt >= maxAttempts || !retryStatusCodes.Contains(response.StatusCode))
                    return response;

                forceReauthentication = response.StatusCode == HttpStatusCode.Unauthorized;
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMilliseconds(500 * attempt);
                Thread.Sleep(delay);
            }
        }
    }
}
