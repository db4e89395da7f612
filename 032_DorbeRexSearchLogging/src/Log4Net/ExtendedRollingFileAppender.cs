using System;
using System.IO;

using log4net.Core;

namespace DorbeRex.Search.Logging.Log4Net
{
    /// <summary>
    /// log4net's rolling file appender with the base file name exposed to subclasses. Once a write
    /// is refused for lack of rights, later entries are dropped until the logging is reconfigured.
    /// </summary>
    public class ExtendedRollingFileAppender : log4net.Appender.RollingFileAppender
    {
        /// <summary>
        /// Set when the log file cannot be written for lack of rights; LogManager clears it.
        /// </summary>
        public static bool s_IsUnauthorizedAccess = false;

        /// <summary>
        /// The file name the rolled names are built from, as set by ActivateOptions.
        /// </summary>
        public string BaseFileName { get; private set; }

        public override void ActivateOptions()
        {
            if (s_IsUnauthorizedAccess)
                return;
            try
            {
                base.ActivateOptions();
                BaseFileName = File;
            }
            catch (UnauthorizedAccessException ex)
            {
                s_IsUnauthorizedAccess = true;
                ErrorHandler.Error("No access to the log file " + File, ex);
            }
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (!s_IsUnauthorizedAccess)
                base.Append(loggingEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (!s_IsUnauthorizedAccess)
                base.Append(loggingEvents);
        }
    }
}
