/*
 * Text sink that Log4NetLogger feeds with log lines at or above its LogLevel.
 */
namespace DorbeRex.Search.Logging
{
    public interface ILogSniffer
    {
        LogLevel LogLevel { get; set; }
        void Append(string message);
        void AppendLine(string message);
        void AppendFormat(string message, object[] args);
        void Clear();
    }
}
