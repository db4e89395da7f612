using System;

namespace DorbeRex.Search.Logging
{
    /// <summary>
    /// This interface is an abstract interface to a logger.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Is called to determine whether the Trace output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsTraceEnabled { get; }

        /// <summary>
        /// Is called to determine whether the Debug output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsDebugEnabled { get; }

        /// <summary>
        /// Is called to determine whether the Info output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsInfoEnabled { get; }

        /// <summary>
        /// Is called to determine whether the Warn output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsWarnEnabled { get; }

        /// <summary>
        /// Is called to determine whether the Error output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsErrorEnabled { get; }

        /// <summary>
        /// Is called to determine whether the Fatal output is enabled for the current
        /// LoggingContext and logging backend or not.
        /// </summary>
        bool IsFatalEnabled { get; }

        /// <summary>
        /// Outputs a Trace level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Trace(LoggingContext context, string message);
        /// <summary>
        /// The format string uses string.Format placeholders; a literal brace must be doubled when
        /// args are given.
        /// </summary>
        void Trace(LoggingContext context, string message, params object[] args);
        /// <summary>
        /// The exception goes to the back end unchanged and is appended to the listener copy as
        /// text.
        /// </summary>
        void Trace(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Trace(string message);
        /// <summary>
        /// These overloads use LoggingContext.Current, so it must be set before they are called.
        /// </summary>
        void Trace(string message, params object[] args);
        void Trace(string message, Exception ex);

        /// <summary>
        /// Outputs a Debug level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Debug(LoggingContext context, string message);
        void Debug(LoggingContext context, string message, params object[] args);
        void Debug(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Debug(string message);
        void Debug(string message, params object[] args);
        void Debug(string message, Exception ex);

        /// <summary>
        /// Outputs a Info level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Info(LoggingContext context, string message);
        void Info(LoggingContext context, string message, params object[] args);
        void Info(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Info(string message);
        void Info(string message, params object[] args);
        void Info(string message, Exception ex);

        /// <summary>
        /// Outputs a Error level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Error(LoggingContext context, string message);
        void Error(LoggingContext context, string message, params object[] args);
        void Error(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Error(string message);
        void Error(string message, params object[] args);
        void Error(string message, Exception ex);

        /// <summary>
        /// Outputs a Warning level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Warn(LoggingContext context, string message);
        void Warn(LoggingContext context, string message, params object[] args);
        void Warn(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Warn(string message);
        void Warn(string message, params object[] args);
        void Warn(string message, Exception ex);

        /// <summary>
        /// Outputs a Fatal level message in formatted form
        /// context information is written according to the context
        /// </summary>
        /// <param name="message">The message or formatted message in the string.Format() style</param>
        /// <param name="context">The LoggingContext that delivers the context data of e.g. the HttpContext</param>
        /// <param name="args">In the case of a message that is not formatted, this argument can be omitted</param>
        void Fatal(LoggingContext context, string message);
        void Fatal(LoggingContext context, string message, params object[] args);
        void Fatal(LoggingContext context, string message, Exception ex);

        // Use global LoggingContext.Current
        void Fatal(string message);
        void Fatal(string message, params object[] args);
        void Fatal(string message, Exception ex);
    }
}
