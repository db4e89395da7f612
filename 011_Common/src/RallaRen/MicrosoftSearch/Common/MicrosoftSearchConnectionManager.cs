using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using RallaRen.MicrosoftSearch.Common.Models;
using Newtonsoft.Json;
using DorbeRex.Search.Logging;

namespace RallaRen.MicrosoftSearch.Common
{
    /// <summary>
    /// Creates, reads and deletes external connections under the external endpoint of the graph
    /// (e.g. https://graph.microsoft.com/v1.0/external). The connection id is its name.
    /// </summary>
    public class MicrosoftSearchConnectionManager
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchConnectionManager));
        private readonly MicrosoftSearchRequestUtil _requestUtil = new MicrosoftSearchRequestUtil();
        private readonly string _accessToken;
        private readonly string _graphExternalEndpoint;

        public MicrosoftSearchConnectionManager(string accessToken, string graphExternalEndpoint)
        {
            _accessToken = accessToken;
            _graphExternalEndpoint = graphExternalEndpoint.TrimEnd('/');
        }

        /// <summary>
        /// Returns the connection, creating it when it does not exist. urlToItemResolvers holds the
        /// base urls of the items' pages, separated by commas, semicolons or white space.
        /// </summary>
        public Connection EnsureConnection(string name, string description, string urlToItemResolvers)
        {
            var url = $"{_graphExternalEndpoint}/connections/{name}";
            var response = _requestUtil.MakeHttpRequest(url, HttpMethod.Get, null, _accessToken);
            if (response.StatusCode == HttpStatusCode.OK)
                return Read<Connection>(response);
            if (response.StatusCode != HttpStatusCode.NotFound)
                throw Fail("EnsureConnection", response);

            var connection = new Connection { Id = name, Name = name, Description = description };
            var baseUrls = (urlToItemResolvers ?? "").Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (baseUrls.Count > 0)
            {
                connection.ActivitySettings = new ActivitySettings
                {
                    UrlToItemResolvers = new System.Collections.Generic.List<ItemIdResolver> { new ItemIdResolver { UrlMatchInfo = new UrlMatchInfo { BaseUrls = baseUrls } } }
                };
            }

            _logger.Info($"[EnsureConnection] Creating connection '{name}'.");
            response = _requestUtil.MakeHttpRequest($"{_graphExternalEndpoint}/connections", HttpMethod.Post, JsonConvert.SerializeObject(connection), _accessToken);
            if (!response.IsSuccessStatusCode)
                throw Fail("EnsureConnection", response);
            return Read<Connection>(response);
        }

        /// <summary>
        /// Deletes the connection with all its items; returns the HTTP status of the answer. A
        /// connection that does not exist is not an error.
        /// </summary>
        public int DeleteConnection(string name)
        {
            var response = _requestUtil.MakeHttpRequest($"{_graphExternalEndpoint}/connections/{name}", HttpMethod.Delete, null, _accessToken);
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                throw Fail("DeleteConnection", response);
            return (int)response.StatusCode;
        }

        internal static T Read<T>(HttpResponseMessage response)
        {
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        internal static Exception Fail(string method, HttpResponseMessage response)
        {
            ErrorResponse error = null;
            try
            {
                error = Read<ErrorResponse>(response);
            }
            catch (JsonException)
            {
            }
            var message = $"[{method}] StatusCode:{response.StatusCode} {error?.ErrorString}";
            _logger.Error(message);
            return new Exception(message);
        }
    }
}
