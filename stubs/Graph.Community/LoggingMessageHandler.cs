// Stand-in for Graph.Community's LoggingMessageHandler and IHttpMessageLogger (the package is not
// served): a delegating handler that writes each request and its response status to the logger.
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Graph.Community
{
    public interface IHttpMessageLogger
    {
        Task WriteLine(string value);
    }

    public class LoggingMessageHandler : DelegatingHandler
    {
        private readonly IHttpMessageLogger _logger;

        public LoggingMessageHandler(IHttpMessageLogger logger, HttpMessageHandler innerHandler) : base(innerHandler)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await _logger.WriteLine($"{request.Method} {request.RequestUri}");
            var response = await base.SendAsync(request, cancellationToken);
            await _logger.WriteLine($"{(int)response.StatusCode} {response.StatusCode} {request.RequestUri}");
            return response;
        }
    }
}
