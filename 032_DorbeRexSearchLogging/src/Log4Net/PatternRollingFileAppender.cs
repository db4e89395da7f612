/*
 * Makes the log file path a log4net pattern resolved per event. The configured File is kept as a
 * pattern, and each event is rendered through a PatternLayout into a full path. The base appender
 * is re-activated on that path before the event is written. Batches are split into single events
 * so each can land in its own file.
 */
using System;
using System.IO;

using log4net.Core;
using log4net.Layout;
using log4net.Util;

namespace DorbeRex.Search.Logging.Log4Net
{
    public class PatternRollingFileAppender : RollingFileAppender
    {
        public String OrginaleFileName { get; set; }

        #region Overridden methods
        public override void ActivateOptions()
        {
            // base.ActivateOptions is not called here; activation happens on each append once the
            // path is known.
            OrginaleFileName = base.File;
        }

        /// <summary>
        /// Returning true lets events reach Append even though no file was opened at activation.
        /// </summary>
        protected override bool PreAppendCheck()
        {
            return true;
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            Array.ForEach(loggingEvents, (x) => this.Append(x));
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            try
            {
                var pl = new PatternLayout(this.OrginaleFileName);

                var writer = new StringWriter();

                pl.Format(writer, loggingEvent);

                String strLogFilePath = writer.ToString();

                strLogFilePath = SystemInfo.ConvertToFullPath(strLogFilePath);

                base.File = strLogFilePath;

                // Ensure all relevant properties are up to date
                base.ActivateOptions();

                base.Append(loggingEvent);
            }
            catch (Exception ex)
            {
                this.ErrorHandler.Error("Failed to append to file", ex);
            }
        }

        protected override void WriteHeader()
        {
            // Writes the header only into an empty file, so re-activating onto an existing file
            // does not repeat it.
            if (new FileInfo(base.File).Length == 0)
                base.WriteHeader();
        }
        #endregion
    }
}
