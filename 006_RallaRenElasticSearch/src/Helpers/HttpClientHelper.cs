/*
 * Keeps HttpClient instances in a process-wide concurrent dictionary, so repeated calls reuse one
 * client per combination of address, handler type, credentials hash and timeout. BuildHttpClient
 * runs only when that combination is not yet cached, and each client asks for JSON responses by
 * default.
 */
using RallaRen.ElasticSearch.Handlers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Helpers
{
    public static class HttpClientHelper
    {
        static ConcurrentDictionary<string, HttpClient> _httpClientsCache = new ConcurrentDictionary<string, HttpClient>();

        public static HttpClient GetOrCreateHttpClient
            (string address, ElasticClientHandlerBase httpClientHandler, int timeoutInSeconds)
        {
            var lowercaseAddress = address.ToLower();
            var handlerTypeFullName = httpClientHandler.GetType().FullName;
            var clientKey = $"{lowercaseAddress}-{handlerTypeFullName}-{httpClientHandler.CredentialsHash}-{timeoutInSeconds}";

            // On a cache hit the handler passed in is not used, and the client built around the
            // earlier handler is returned.
            if (!_httpClientsCache.ContainsKey(clientKey))
            {
                var httpClient = BuildHttpClient(address, httpClientHandler, timeoutInSeconds);
                _httpClientsCache.TryAdd(clientKey, httpClient);
            }

            return _httpClientsCache[clientKey];
        }

        private static HttpClient BuildHttpClient(string address, HttpClientHandler httpClientHandler, int timeoutInSeconds)
        {
            var httpClient = new HttpClient(httpClientHandler)
            {
                BaseAddress = new Uri(address),
                Timeout = TimeSpan.FromSeconds(timeoutInSeconds),
                DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            };

            return httpClient;
        }
    }
}
