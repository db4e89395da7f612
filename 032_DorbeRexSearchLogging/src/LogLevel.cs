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
        Fatal
    }
}
