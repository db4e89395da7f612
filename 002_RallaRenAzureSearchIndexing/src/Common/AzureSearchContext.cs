using System;

namespace RallaRen.AzureSearch.Common
{
    /// <summary>
    /// Logging interface of the Azure Search code; the host (the target) supplies the logger.
    /// </summary>
    public interface IAzureSearchLogger
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception ex);
    }

    /// <summary>
    /// The process-wide logger of the Azure Search code.
    /// </summary>
    public static class AzureSearchContext
    {
        public static IAzureSearchLogger Logger { get; set; }
    }

    /// <summary>
    /// Logs the start and the end (with the elapsed time) of the operation it encloses.
    /// </summary>
    public class LoggingScope : IDisposable
    {
        private readonly string _name;
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public LoggingScope(string name)
        {
            _name = name;
            AzureSearchContext.Logger?.Debug($"{_name} started.");
        }

        public void Dispose()
        {
            AzureSearchContext.Logger?.Debug($"{_name} finished in {_watch.ElapsedMilliseconds} ms.");
        }
    }

    public static class AzureSearchUtil
    {
        /// <summary>How long index creation waits for the new index to be listed.</summary>
        public static int WaitingTimeInSeconds { get; set; } = 30;

        /// <summary>
        /// https://&lt;service&gt;.&lt;suffix&gt;, the public cloud's suffix search.windows.net when none is
        /// given. A service name holding a dot or a colon is already a host name (host[:port]).
        /// </summary>
        public static Uri GetSearchURI(string searchServiceName, string searchDnsSuffix)
        {
            if (searchServiceName.IndexOfAny(new[] { '.', ':' }) >= 0)
                return new Uri("https://" + searchServiceName);
            var suffix = string.IsNullOrWhiteSpace(searchDnsSuffix) ? "search.windows.net" : searchDnsSuffix.Trim().Trim('.');
            return new Uri($"https://{searchServiceName}.{suffix}");
        }
    }
}
