namespace DorbeRex.Search.Logging
{
    public enum LogLevel
    {
        All,
        Trace,
        Debug,
        Info,
        Warning,
        Warn = 4,
        Error,
        Fatal,
        /// <summary>
        /// The most detailed level, below every other (the enrichment pipeline's name for what
        /// it sends as its own Verbose).
        /// </summary>
        Verbose = -1,
        /// <summary>
        /// Above every other level: nothing is logged.
        /// </summary>
        Off = 7
    }
}
