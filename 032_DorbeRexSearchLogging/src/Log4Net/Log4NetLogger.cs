/*
 * Adapts the project's ILogger to a log4net ILog. Every public level method, with or without an
 * explicit LoggingContext, funnels into one of two private LogImpl overloads: one takes format
 * arguments and the other an exception. LogImpl builds a log4net LoggingEvent at the mapped level
 * and stamps it with the context's ContextId, the context's event properties and any per-call
 * dictionary. It hands the event to the wrapped logger, then mirrors the text into the context's
 * LogSniffer when the sniffer's own level allows. Overloads without a context read
 * LoggingContext.Current at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;

using log4net;
using log4net.Core;
using log4net.Util;


namespace DorbeRex.Search.Logging.Log4Net
{
    /// <summary>
    /// Internal, so code outside this assembly reaches it only through ILogger; the Dictionary
    /// overloads below are not part of ILogger.
    /// </summary>
    internal class Log4NetLogger : ILogger
    {
        /// <summary>
        /// The wrapped log4net logger; its Logger property supplies the repository, the logger name
        /// and the Log call used for every event. It is set only in the constructor.
        /// </summary>
        private ILog m_LoggerImpl;

        /// <summary>
        /// A null logger is not rejected here; it would fail with a NullReferenceException on the
        /// first enabled-check or log call.
        /// </summary>
        public Log4NetLogger(ILog logger)
        {
            m_LoggerImpl = logger;
        }

        #region ILogger Members

        public bool IsDebugEnabled
        {
            get { return m_LoggerImpl.IsDebugEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return m_LoggerImpl.IsErrorEnabled; }
        }

        public bool IsFatalEnabled
        {
            get { return m_LoggerImpl.IsFatalEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return m_LoggerImpl.IsInfoEnabled; }
        }

        public bool IsTraceEnabled
        {
            // log4net's ILog has no trace flag, so this asks the underlying logger directly
            // whether Level.Trace is enabled.
            get { return m_LoggerImpl.Logger.IsEnabledFor(Level.Trace); }
        }

        public bool IsWarnEnabled
        {
            get { return m_LoggerImpl.IsWarnEnabled; }
        }

        public void Trace(LoggingContext context, String message)
        {
            // An empty argument array makes LogImpl skip formatting, so braces in message are
            // logged as written; for example "{0}" stays "{0}".
            LogImpl(context, null, LogLevel.Trace, message, new object[]{});
        }

        public void Trace(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Trace, message, args);
        }

        public void Trace(LoggingContext context, String message, Exception ex)
        {
            // The Exception argument binds to the exception LogImpl; the message is never
            // formatted on this path.
            LogImpl(context, null, LogLevel.Trace, message, ex);
        }

        /// <summary>
        /// Per-call extra properties; only callers holding the concrete type reach this overload.
        /// Its entries are applied after the context's entries and override equal keys.
        /// </summary>
        public void Trace(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Trace, message, args);
        }

        /// <summary>
        /// LoggingContext.Current is read on each call, not captured at construction.
        /// </summary>
        public void Trace(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Trace, message, new object[] { });
        }

        public void Trace(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Trace, message, args);
        }

        public void Trace(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Trace, message, ex);
        }
        public void Debug(LoggingContext context, String message)
        {
            LogImpl(context, null, LogLevel.Debug, message, new object[] { });
        }

        public void Debug(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Debug, message, args);
        }

        public void Debug(LoggingContext context, String message, Exception ex)
        {
            LogImpl(context, null, LogLevel.Debug, message, ex);
        }

        public void Debug(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Debug, message, args);
        }

        public void Debug(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Debug, message, new object[] { });
        }

        public void Debug(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Debug, message, args);
        }

        public void Debug(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Debug, message, ex);
        }

        public void Info(LoggingContext context, String message)
        {
            LogImpl(context, null, LogLevel.Info, message, new object[] { });
        }

        public void Info(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Info, message, args);
        }

        public void Info(LoggingContext context, String message, Exception ex)
        {
            LogImpl(context, null, LogLevel.Info, message, ex);
        }

        public void Info(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Info, message, args);
        }

        public void Info(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Info, message, new object[] { });
        }

        public void Info(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Info, message, args);
        }

        public void Info(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Info, message, ex);
        }
        public void Warn(LoggingContext context, String message)
        {
            // ILogger's Warn maps to LogLevel.Warning, which has the same value as LogLevel.Warn.
            LogImpl(context, null, LogLevel.Warning, message, new object[] { });
        }

        public void Warn(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Warning, message, args);
        }

        public void Warn(LoggingContext context, String message, Exception ex)
        {
            LogImpl(context, null, LogLevel.Warning, message, ex);
        }

        public void Warn(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Warning, message, args);
        }

        public void Warn(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Warning, message, new object[] { });
        }

        public void Warn(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Warning, message, args);
        }

        public void Warn(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Warning, message, ex);
        }

        public void Error(LoggingContext context, String message)
        {
            LogImpl(context, null, LogLevel.Error, message, new object[] { });
        }

        public void Error(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Error, message, args);
        }

        public void Error(LoggingContext context, String message, Exception ex)
        {
            LogImpl(context, null, LogLevel.Error, message, ex);
        }

        public void Error(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Error, message, args);
        }

        public void Error(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Error, message, new object[] { });
        }

        public void Error(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Error, message, args);
        }

        public void Error(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Error, message, ex);
        }

        public void Fatal(LoggingContext context, String message)
        {
            LogImpl(context, null, LogLevel.Fatal, message, new object[] { });
        }

        public void Fatal(LoggingContext context, String message, params Object[] args)
        {
            LogImpl(context, null, LogLevel.Fatal, message, args);
        }

        public void Fatal(LoggingContext context, String message, Exception ex)
        {
            LogImpl(context, null, LogLevel.Fatal, message, ex);
        }

        public void Fatal(Dictionary<string, object> eventContext, string message, params object[] args)
        {
            LogImpl(LoggingContext.Current, eventContext, LogLevel.Fatal, message, args);
        }

        public void Fatal(string message)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Fatal, message, new object[] { });
        }

        public void Fatal(string message, params Object[] args)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Fatal, message, args);
        }

        public void Fatal(string message, Exception ex)
        {
            LogImpl(LoggingContext.Current, null, LogLevel.Fatal, message, ex);
        }

        #endregion

        /// <summary>
        /// Argument variant shared by every non-exception overload: it merges properties, logs
        /// through log4net, then feeds the sniffer.
        /// </summary>
        private void LogImpl(LoggingContext context, Dictionary<string, object> eventContext, LogLevel logLevel, string message, object[] args)
        {
            // With a non-null, non-empty args array, the message is wrapped in log4net's
            // SystemStringFormat using the invariant culture; otherwise the raw string is the
            // event message. Example: ("took {0} ms", 12.5) renders as "took 12.5 ms" whatever the
            // thread culture.
            object objFormattedMessage = (args != null && args.Length > 0) ? new SystemStringFormat(CultureInfo.InvariantCulture, message, args) : message;

            // GetType() is passed as the stack boundary type for location info; GetLog4NetLevel
            // throws for unmapped levels before anything is logged.
            LoggingEvent e = new LoggingEvent(GetType(), m_LoggerImpl.Logger.Repository, m_LoggerImpl.Logger.Name, GetLog4NetLevel(logLevel), objFormattedMessage, null);
            // context must not be null: its ContextId is read here and its EventContext is
            // enumerated below without checks.
            e.Properties["ContextId"] = context.ContextId;

            // Context entries are written after ContextId, so an entry keyed "ContextId" replaces
            // it.
            foreach (var item in context.EventContext)
                e.Properties[item.Key] = item.Value;

            // Per-call entries come last and win on duplicate keys.
            if (eventContext != null)
                foreach (KeyValuePair<string, object> item in eventContext)
                    e.Properties[item.Key] = item.Value;

            m_LoggerImpl.Logger.Log(e);

            if (context.LogSniffer != null)
            {
                // Compares enum values. A sniffer at Warning (4) gets Warning, Error and Fatal
                // lines but not Info (3); at All (0) it gets everything. This gate ignores whether
                // log4net itself accepted the event.
                if (logLevel >= context.LogSniffer.LogLevel)
                    context.LogSniffer.AppendLine(MyStringFormat(message, args));
            }
        }

        /// <summary>
        /// Formats eagerly with string.Format under the current culture, so sniffer text can differ
        /// from the invariant-culture event text for numbers and dates. A message with more
        /// placeholders than args throws FormatException here, after the event has already been
        /// passed to log4net.
        /// </summary>
        private string MyStringFormat(string message, object[] args)
        {
            if (args != null && args.Length > 0)
                return string.Format(message, args);
            else
                return message;
        }

        /// <summary>
        /// Exception variant: the message is passed unformatted and the exception goes into the
        /// event's exception slot. Properties are merged in the same order as in the argument
        /// variant.
        /// </summary>
        private void LogImpl(LoggingContext context, Dictionary<string, object> eventContext, LogLevel logLevel, string message, Exception ex)
        {
            LoggingEvent e = new LoggingEvent(GetType(), m_LoggerImpl.Logger.Repository, m_LoggerImpl.Logger.Name, GetLog4NetLevel(logLevel), message, ex);
            e.Properties["ContextId"] = context.ContextId;

            foreach (var item in context.EventContext)
            {
                e.Properties[item.Key] = item.Value;
            }

            if (eventContext != null)
                foreach (KeyValuePair<string, object> item in eventContext)
                {
                    e.Properties[item.Key] = item.Value;
                }

            m_LoggerImpl.Logger.Log(e);

            if (context.LogSniffer != null && logLevel >= context.LogSniffer.LogLevel)
            {
                // The line is the message, a space, then the exception's ToString, which includes
                // its type, message and stack trace. With a null exception it is the message plus
                // a trailing space, e.g. "Boom ".
                context.LogSniffer.AppendLine(String.Format("{0} {1}", message, (ex != null ? ex.ToString() : "")));
            }
        }

        /// <summary>
        /// Maps the project's levels one-to-one to log4net levels; Warn needs no case of its own
        /// because it equals Warning.
        /// </summary>
        private static Level GetLog4NetLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace: return Level.Trace;
                case LogLevel.Debug: return Level.Debug;
                case LogLevel.Info: return Level.Info;
                case LogLevel.Warning: return Level.Warn;
                case LogLevel.Error: return Level.Error;
                case LogLevel.Fatal: return Level.Fatal;
                // All, Verbose and Off have no mapping and throw ArgumentException, so LogImpl
                // logs nothing for them.
                default: throw new ArgumentException(String.Format("Unsupported LogLevel value: {0}.", logLevel), "logLevel");
            }
        }
    }
}
