using BALogging = DorbeRex.Search.Logging;

namespace DorbeRex.Search.Service.Interfaces.Logging
{
    /// <summary>
    /// Represents a RallaRen.Logging.LogSniffer builder using the parameters setup to reduce configuration need
    /// </summary>
    public static class LogSnifferBuilder
    {
        /// <summary>
        /// Setup the LogSniffer with the log level matching the given trace level, falling back to Info when there is no match.
        /// </summary>
        /// <returns>The configured LogSniffer</returns>
        public static BALogging.LogSniffer ConfigureSniffer(TraceLevel traceLevel)
        {
            // The two enums are matched by member name, ignoring case, so a trace level whose name
            // has no LogLevel counterpart falls back to Info.
            if(!System.Enum.TryParse(traceLevel.ToString(), true, out BALogging.LogLevel logLevel))
            {
                logLevel = BALogging.LogLevel.Info;
            }
            return BALogging.LogSniffer.ConfigureSniffer(logLevel);
        }
    }
}
