/*
 * Carries a trace log level that ConnectorProxy passes with most of its calls.
 */
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CommonRequestParameters
    {
        public LogLevel TraceLevel { get; set; }
    }
}
