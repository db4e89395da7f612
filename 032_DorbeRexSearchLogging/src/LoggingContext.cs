/*
 * Holds the per-job settings that logging uses: job id and run, level, enabled flag, job name,
 * server and cache database connection. It also has an event dictionary holding the SharePoint
 * ids. Instances come only from the three factory methods, and each thread has its own current
 * context, set explicitly or created lazily as the default.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.Logging
{
  public class LoggingContext
  {
    /// <summary>
    /// One value per thread, so a context set on one thread is not seen by others or by thread-pool
    /// work that starts elsewhere.
    /// </summary>
    [ThreadStatic]
    static LoggingContext m_Current;

    #region Constructors
    /// <summary>
    /// Private, so the factories are the only way to build a context, and each of them seeds both
    /// dictionary keys that the id getters read.
    /// </summary>
    LoggingContext(string contextId, string jobId, int jobCount, LogLevel logLevel, bool loggingEnabled)
    {
      ContextId = contextId;
      JobId = jobId;
      JobCount = jobCount;
      LogLevel = logLevel;
      LoggingEnabled = loggingEnabled;
      EventContext = new Dictionary<string, object>();
    }
    #endregion

    #region Public Methods / Functions
    public static LoggingContext Current
    {
      get
      {
        // The first read on a thread creates a DEFAULT context at Warning level; if that throws,
        // an EMPTY one at Error level is used instead.
        if (m_Current == null)
        {
          try
          {
            m_Current = LoggingContext.CreateDefault();
          }
          catch
          {
            m_Current = LoggingContext.CreateEmpty();
          }
        }
        return m_Current;
      }
    }

    /// <summary>
    /// Passing null makes the next read of Current create a new default context.
    /// </summary>
    public static void SetCurrent(LoggingContext context)
    {
      m_Current = context;
    }
    #endregion

    #region Properties
    public static LoggingContext CreateEmpty()
    {
      LoggingContext retVal = new LoggingContext("EMPTY", "0", 0, LogLevel.Error, true);
      retVal.SpContentSourceId = "";
      retVal.SpCrawlId = "";
      return retVal;
    }
    public static LoggingContext CreateDefault()
    {
      LoggingContext retVal = new LoggingContext("DEFAULT", "0", 0, LogLevel.Warning, true);
      retVal.SpContentSourceId = "";
      retVal.SpCrawlId = "";
      return retVal;
    }
    public static LoggingContext CreateForJob(string jobName, string server, string jobId, string DBConnection, int jobCount, LogLevel logLevel, bool loggingEnabled)
    {
      // The context id combines job id and run; for example, job "12" run 3 gives "JOB_12_3".
      LoggingContext retVal = new LoggingContext(string.Format("JOB_{0}_{1}", jobId, jobCount), jobId, jobCount, logLevel, loggingEnabled);

      retVal.SpContentSourceId = "";
      retVal.SpCrawlId = "";

      retVal.CacheDBConnection = DBConnection;
      retVal.JobName = jobName;
      retVal.Server = server;
      return retVal;
    }
    
    public string Server { get; set; }
    public string JobName { get; set; }
    public string SpContentSourceId
    {
      get
      {
        // Reads from EventContext, so the value also travels with that dictionary wherever it is
        // passed.
        return (string)EventContext["SpContentSourceId"];
      }
      private set
      {
        EventContext["SpContentSourceId"] = value;
      }
    }
    public string SpCrawlId
    {
      get
      {
        return (string)EventContext["SpCrawlId"];
      }
      private set
      {
        EventContext["SpCrawlId"] = value;
      }
    }
    public string ContextId { get; private set; }
    public string JobId { get; private set; }
    public int JobCount { get; private set; }
    public LogLevel LogLevel { get; private set; }
    public bool LoggingEnabled { get; private set; }

    public LogSniffer LogSniffer { get; set; }

    public Dictionary<string, object> EventContext { get; private set; }

    public string CacheDBConnection { get; set; }
    #endregion
  }
}
