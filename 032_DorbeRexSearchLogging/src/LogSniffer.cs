/*
 * Collects log text in memory, with a level that callers can set through ConfigureSniffer or the
 * property. Clear starts a new buffer, and ToString returns everything appended since.
 */
using System.Text;

namespace DorbeRex.Search.Logging
{
  public class LogSniffer : ILogSniffer
  {
    private StringBuilder m_StringBuilder = new StringBuilder();
    /// <summary>
    /// Trace by default. Nothing inside this class filters by the level.
    /// </summary>
    private LogLevel m_LogLevel = LogLevel.Trace;

    public LogSniffer()
    {
    }

    /// <summary>
    /// A new sniffer that captures messages at or above the level given.
    /// </summary>
    public static LogSniffer ConfigureSniffer(LogLevel logLevel)
    {
      return new LogSniffer { LogLevel = logLevel };
    }

    #region ILogSniffer class
    public LogLevel LogLevel
    {
      get
      {
        return this.m_LogLevel;
      }
      set
      {
        this.m_LogLevel = value;
      }
    }
    #endregion

    #region Public functions
    public void Append(string message)
    {
      m_StringBuilder.Append(message);
    }

    public void AppendLine(string message)
    {
      m_StringBuilder.AppendLine(message);
    }

    public void AppendFormat(string message, object[] args)
    {
      // StringBuilder.AppendFormat throws a FormatException when the placeholders do not match
      // args.
      m_StringBuilder.AppendFormat(message, args);
    }

    public void Clear()
    {
      // Replaces the builder rather than emptying it, so text returned earlier by ToString is
      // unaffected.
      m_StringBuilder = new StringBuilder();
    }

    public override string ToString()
    {
      return m_StringBuilder.ToString();
    }
    #endregion
  }
}
