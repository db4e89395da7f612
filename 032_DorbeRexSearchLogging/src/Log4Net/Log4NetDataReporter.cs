using System;
using System.Linq;

namespace DorbeRex.Search.Logging.Log4Net
{
    /// <summary>
    /// Writes report records as tab-separated lines to a log4net logger: first the header line of
    /// the report, then one line per record, each starting with the report name and id.
    /// </summary>
    public class Log4NetDataReporter : IDataReporter
    {
        private readonly log4net.ILog m_Log;
        private readonly string m_Name;
        private readonly string[] m_Headers;
        private bool m_HeaderWritten;

        public Log4NetDataReporter(log4net.ILog log, string name, string[] headers)
        {
            m_Log = log;
            m_Name = name;
            m_Headers = headers ?? new string[0];
        }

        public bool IsEnabled
        {
            get { return m_Log.IsInfoEnabled; }
        }

        public void Report(string reportId, params object[] record)
        {
            if (!IsEnabled)
                return;
            if (!m_HeaderWritten)
            {
                m_Log.Info(string.Join("\t", new[] { "Report", "Report Id" }.Concat(m_Headers)));
                m_HeaderWritten = true;
            }
            m_Log.Info(string.Join("\t", new[] { m_Name, reportId }.Concat((record ?? new object[0]).Select(r => Convert.ToString(r)))));
        }
    }
}
