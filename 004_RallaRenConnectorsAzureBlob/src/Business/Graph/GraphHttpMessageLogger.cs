/*
 * Takes text lines from the Graph logging handler set up in GraphClient and writes each one to the
 * logger at trace level, completing at once.
 */
using System.Threading.Tasks;
using DorbeRex.Search.Logging;
using Graph.Community;

namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphHttpMessageLogger : IHttpMessageLogger
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(GraphHttpMessageLogger));

        public Task WriteLine(string value)
        {
            _logger.Trace("Internal trace from Microsoft Graph library: {0}.", value);
            return Task.CompletedTask;
        }
    }
}
