// Stand-in for the Microsoft Graph v4 client library's transport (Microsoft.Graph.Core 2.x, not
// served): authentication provider, HTTP provider, pipeline factory, serializer and the service
// exception, as RallaRen.Connectors.AzureBlob's GraphClient uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly AuthenticateRequestAsyncDelegate _authenticate;

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticate)
        {
            _authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => _authenticate(request);
    }

    public interface ISerializer
    {
        T DeserializeObject<T>(string inputString);
        string SerializeObject(object serializeableObject);
    }

    public class Serializer : ISerializer
    {
        public T DeserializeObject<T>(string inputString) => JsonConvert.DeserializeObject<T>(inputString);
        public string SerializeObject(object serializeableObject) => JsonConvert.SerializeObject(serializeableObject);
    }

    public interface IHttpProvider : IDisposable
    {
        ISerializer Serializer { get; }
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    public class HttpProvider : IHttpProvider
    {
        private readonly HttpClient _client;

        public HttpProvider(HttpMessageHandler httpMessageHandler, bool disposeHandler, ISerializer serializer)
        {
            _client = new HttpClient(httpMessageHandler, disposeHandler);
            Serializer = serializer ?? new Serializer();
        }

        public ISerializer Serializer { get; }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => _client.SendAsync(request);

        public void Dispose() => _client.Dispose();
    }

    public static class GraphClientFactory
    {
        /// <summary>No middleware of its own: requests go straight to the network handler.</summary>
        public static IList<DelegatingHandler> CreateDefaultHandlers(IAuthenticationProvider authenticationProvider = null) => new List<DelegatingHandler>();

        /// <summary>Chains the handlers in order, the last one ending in finalHandler (an HttpClientHandler by default).</summary>
        public static HttpMessageHandler CreatePipeline(IEnumerable<DelegatingHandler> handlers, HttpMessageHandler finalHandler = null)
        {
            HttpMessageHandler inner = finalHandler ?? new HttpClientHandler();
            foreach (var handler in handlers.Reverse())
            {
                handler.InnerHandler = inner;
                inner = handler;
            }
            return inner;
        }
    }

    public class Error
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error) : base($"Code: {error?.Code}\r\nMessage: {error?.Message}")
        {
            Error = error;
        }

        public Error Error { get; }
    }
}
