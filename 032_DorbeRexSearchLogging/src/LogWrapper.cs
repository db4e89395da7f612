/*
 * Adapts a log4net logger to ILogger. Each write forwards to a Log4NetLogger built over the same
 * log, after EnsureLoggingContext has prepared the thread. That preparation can lower the root
 * level to the context's level and point every AdoNetAppender at the context's cache database. It
 * also tags the thread's log4net ThreadContext with source, job id, run, job name and server.
 * Overloads without a context use LoggingContext.Current, the calling thread's context, and the
 * single-message overloads go through the params overload with an empty array.
 */
using System;
using System.Diagnostics;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using DorbeRex.Search.Logging.Log4Net;

namespace DorbeRex.Search.Logging
{
  public class LogWrapper : ILogger
  {
    private Log4NetLogger _log4netLogger;
    private log4net.ILog _log;
    /// <summary>
    /// Static and per thread, so it is shared by every LogWrapper on a thread. Together with the
    /// thread's "source" property it decides whether setup can be skipped.
    /// </summary>
    [ThreadStatic]
    private static bool _isInitialized;

    #region Constructor
    public LogWrapper(log4net.ILog log)
    {
      _log = log;
      _log4netLogger = new Log4NetLogger(log);
    }
    #endregion
    /// <summary>
    /// Both short overloads funnel into the four-argument version. The message, args and exception
    /// are not used by the setup.
    /// </summary>
    private void EnsureLoggingContext(LoggingContext context, string message, System.Exception ex)
    {
      EnsureLoggingContext(context, message, null, ex);
    }

    private void EnsureLoggingContext(LoggingContext context, string message, object[] args)
    {
      EnsureLoggingContext(context, message, args, null);
    }
    private void EnsureLoggingContext(LoggingContext context, string message, object[] args, System.Exception ex)
    {
      // Setup is skipped once done for this logger's source, when the context has no job ("0") or
      // the thread is already tagged with this job id.
      if (_isInitialized && (log4net.ThreadContext.Properties["source"] ?? "").ToString() == _log.Logger.Name && ((context.JobId == "0") || (log4net.ThreadContext.Properties["job_id"] ?? "").ToString() == context.JobId.ToString()))
        return;
      // The setup below applies only when the default repository is a log4net Hierarchy that has
      // already been configured.
      Hierarchy hierarchy = log4net.LogManager.GetRepository() as Hierarchy;
      AdoNetAppender appender = null;

      if (hierarchy != null && hierarchy.Configured)
      {
        log4net.Core.Level level = LogLevelToLevel(context);
        // Lower levels are more verbose, so the root is only ever lowered here. For example, a
        // Debug context with an Info root sets the root to Debug. Off is excluded so that a
        // disabled context does not silence the root.
        if (log4net.Core.Level.Compare(level, hierarchy.Root.Level) < 0 && level != log4net.Core.Level.Off)
        {
          hierarchy.Root.Level = level;
        }
        // Every AdoNetAppender gets the context's connection string and threshold, and
        // ActivateOptions applies them. A disabled context sets the threshold to Off.
        foreach (log4net.Appender.IAppender loopAppender in hierarchy.GetAppenders())
        {
          if (loopAppender is AdoNetAppender)
          {
            appender = (AdoNetAppender)loopAppender;
            appender.ConnectionString = context.CacheDBConnection;
            appender.Threshold = level;
            appender.ActivateOptions();
            // These thread properties are written only when an AdoNetAppender exists. Without one,
            // "source" stays unset, the skip test keeps failing, and setup runs on every call.
            log4net.ThreadContext.Properties["source"] = _log.Logger.Name;
            log4net.ThreadContext.Properties["job_id"] = context.JobId.ToString();
            log4net.ThreadContext.Properties["job_run"] = context.JobCount.ToString();
            log4net.ThreadContext.Properties["job"] = context.JobName;
            log4net.ThreadContext.Properties["server"] = context.Server;
          }
        }
      }
      // Set even when nothing was configured. Another logger on the same thread then redoes setup,
      // because its name differs from the stored source.
      _isInitialized = true;
    }
    /// <summary>
    /// Maps the context to a log4net level: a disabled context becomes Off, Error and Fatal both
    /// become Error, and any value not listed falls through to Trace.
    /// </summary>
    private log4net.Core.Level LogLevelToLevel(LoggingContext context)
    {
      if (!context.LoggingEnabled)
        return log4net.Core.Level.Off;

      switch (context.LogLevel)
      {
        // error and fatal are the same in the crawl premortem
        case LogLevel.Error:
        case LogLevel.Fatal:
          return log4net.Core.Level.Error;
        case LogLevel.Warning:
          return log4net.Core.Level.Warn;
        case LogLevel.Info:
          return log4net.Core.Level.Info;
        case LogLevel.Debug:
          return log4net.Core.Level.Debug;
        case LogLevel.Trace:
          return log4net.Core.Level.Trace;
      }

      return log4net.Core.Level.Trace;
    }


    /// <summary>
    /// The enabled checks come straight from the underlying logger and do not run the context
    /// setup.
    /// </summary>
    public bool IsTraceEnabled
    {
      get { return _log4netLogger.IsTraceEnabled; }
    }

    public bool IsDebugEnabled
    {
      get { return _log4netLogger.IsDebugEnabled; }
    }

    public bool IsInfoEnabled
    {
      get { return _log4netLogger.IsInfoEnabled; }
    }

    public bool IsWarnEnabled
    {
      get { return _log4netLogger.IsWarnEnabled; }
    }

    public bool IsErrorEnabled
    {
      get { return _log4netLogger.IsErrorEnabled; }
    }

    public bool IsFatalEnabled
    {
      get { return _log4netLogger.IsFatalEnabled; }
    }

    public void Trace(LoggingContext context, string message)
    {
      // Passes the message with an empty array as arguments, which selects the params overload
      // and logs the message unformatted.
      Trace(context, message, new object[] { });
    }

    /// <summary>
    /// Setup runs before the write so that the level, the appender threshold and the thread
    /// properties are in place for this event.
    /// </summary>
    public void Trace(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Trace(context, message, args);
      
    }

    public void Trace(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Trace(context, message, ex);
    }

    public void Trace(string message)
    {
      // An empty array logs the message unformatted, so braces are written as they are.
      Trace(message, new object[] { });
    }

    public void Trace(string message, params object[] args)
    {
      // Without a context, the thread's current context is used, which is created on first read if
      // none was set.
      EnsureLoggingContext(LoggingContext.Current, message, args);
      _log4netLogger.Trace(message, args);
    }

    public void Trace(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message, ex);
      _log4netLogger.Trace(message, ex);
    }

    /// <summary>
    /// Same delegation as the Trace overloads: empty args go through the params overload with this
    /// context.
    /// </summary>
    public void Debug(LoggingContext context, string message)
    {
      Debug(context, message, new object[] { });
    }

    public void Debug(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Debug(context, message, args);
    }

    public void Debug(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Debug(context, message, ex);
    }

    public void Debug(string message)
    {
      Debug(message, new object[] { });
    }

    public void Debug(string message, params object[] args)
    {
      EnsureLoggingContext(LoggingContext.Current, message, args);
      _log4netLogger.Debug(message, args);
    }

    public void Debug(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message, ex);
      _log4netLogger.Debug(message, ex);
    }

    public void Info(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Info(context, message, args);
    }

    /// <summary>
    /// The params overload does the setup, so this overload only passes empty arguments.
    /// </summary>
    public void Info(LoggingContext context, string message)
    {
      Info(context, message, new object[] { });
    }
 
    public void Info(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Info(context, message, ex);
    }

    public void Info(string message)
    {
      Info(message, new object[] { });
    }

    public void Info(string message, params object[] args)
    {
      EnsureLoggingContext(LoggingContext.Current, message, args); 
      _log4netLogger.Info(message, args);
    }

    public void Info(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message,ex);
      _log4netLogger.Info(message, ex);
    }

    public void Error(LoggingContext context, string message)
    {
      Error(context, message, new object[] { });
    }

    /// <summary>
    /// Setup still runs for messages that the level then filters out.
    /// </summary>
    public void Error(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Error(context, message, args);
    }

    public void Error(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Error(context, message, ex);
    }

    public void Error(string message)
    {
      Error(message, new object[] { });
    }

    public void Error(string message, params object[] args)
    {
      EnsureLoggingContext(LoggingContext.Current, message, args);
      _log4netLogger.Error(message, args);
    }

    public void Error(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message,ex);
      _log4netLogger.Error(message, ex);
    }

    public void Warn(LoggingContext context, string message)
    {
      Warn(context, message, new object[] { });
    }

    public void Warn(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Warn(context, message, args);
    }

    public void Warn(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Warn(context, message, ex);
    }

    public void Warn(string message)
    {
      Warn(message, new object[] { });
    }

    public void Warn(string message, params object[] args)
    {
      EnsureLoggingContext(LoggingContext.Current, message, args);
      _log4netLogger.Warn(message, args);
    }

    public void Warn(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message, ex);
      _log4netLogger.Warn(message, ex);
    }

    /// <summary>
    /// Fatal events are written through Log4NetLogger.Fatal, while this context's Fatal level maps
    /// to Error for the root and appender thresholds.
    /// </summary>
    public void Fatal(LoggingContext context, string message)
    {
      Fatal(context, message, new object[] { });
    }

    public void Fatal(LoggingContext context, string message, params object[] args)
    {
      EnsureLoggingContext(context, message, args);
      _log4netLogger.Fatal(context, message, args);
    }

    public void Fatal(LoggingContext context, string message, Exception ex)
    {
      EnsureLoggingContext(context, message, ex);
      _log4netLogger.Fatal(context, message, ex);
    }

    public void Fatal(string message)
    {
      Fatal(message, new object[] { });
    }

    /// <summary>
    /// Fatal events without a context use the thread's current context, as in the other levels.
    /// </summary>
    public void Fatal(string message, params object[] args)
    {
      EnsureLoggingContext(LoggingContext.Current, message, args);
      _log4netLogger.Fatal(message, args);
    }

    public void Fatal(string message, Exception ex)
    {
      EnsureLoggingContext(LoggingContext.Current, message, ex);
      _log4netLogger.Fatal(message, ex);
    }
  }
}
