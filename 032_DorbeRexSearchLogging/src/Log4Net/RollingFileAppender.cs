/*
 * Adds time-throttled cleanup of old rolled files to the extended rolling appender: after
 * activation and after every append it may delete the oldest files in the log directory, keeping
 * MaxSizeRollBackups of them. Cleanup runs only for date or composite rolling with a positive
 * backup count, and at most once an hour. It selects files either by the optional DateRegex on
 * file names or by the base-name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using log4net.Core;
using log4net.Util;

namespace DorbeRex.Search.Logging.Log4Net
{
    public class RollingFileAppender : ExtendedRollingFileAppender
    {
        #region Private variables
        /// <summary>
        /// Built lazily from DateRegex on the first cleanup and then reused; later changes to
        /// DateRegex are not picked up.
        /// </summary>
        private Regex m_DateRegex = null;
        /// <summary>
        /// MinValue makes the first cleanup run immediately.
        /// </summary>
        private DateTime m_LastDeleteTime = DateTime.MinValue;
        private bool m_ShouldCleanFiles = false;
        #endregion

        #region Overridden methods
        public RollingFileAppender()
            : base()
        {

        }

        public string DateRegex { get; set; }

        public override void ActivateOptions()
        {
            base.ActivateOptions();

            // Example: Size rolling, or MaxSizeRollBackups of 0, turns cleanup off entirely.
            m_ShouldCleanFiles = MaxSizeRollBackups > 0 &&
                                 (RollingStyle == RollingMode.Date || RollingStyle == RollingMode.Composite);

            LogLog.Debug(GetType(), string.Format("\nFor base filename {0} files will{1} be cleaned", BaseFileName, (m_ShouldCleanFiles ? string.Empty : " NOT")));

            DeleteOldFiles();
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            base.Append(loggingEvents);
            DeleteOldFiles();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
            DeleteOldFiles();
        }
        #endregion

        private void DeleteOldFiles()
        {
            if (m_ShouldCleanFiles &&
                DateTime.Now.Subtract(m_LastDeleteTime).TotalHours >= 1)
            {
                // Stamped before the work, so a failing cleanup also waits an hour before it is
                // retried.
                m_LastDeleteTime = DateTime.Now;
                try
                {
                    if (m_DateRegex == null && !String.IsNullOrEmpty(this.DateRegex))
                    {
                        m_DateRegex = new Regex(this.DateRegex,
                            RegexOptions.IgnoreCase |
                            RegexOptions.ExplicitCapture |
                            RegexOptions.Compiled |
                            RegexOptions.Singleline |
                            RegexOptions.IgnorePatternWhitespace);
                    }

                    FileInfo[] files;
                    // Only the directory of BaseFileName is scanned; subdirectories are not
                    // searched.
                    var di = new DirectoryInfo(Path.GetDirectoryName(BaseFileName));
                    if (m_DateRegex == null)
                    {
                        // Without a regex, only names starting with the base name minus its
                        // extension are listed, e.g. app* for app.log, oldest creation time first.
                        files = di
                                .GetFiles(Path.GetFileNameWithoutExtension(this.BaseFileName) + "*")
                                .OrderBy(p => p.CreationTime).ToArray();
                    }
                    else
                    {
                        // With a regex, every file in the directory is listed, and
                        // GetFilesToDelete filters them by name.
                        files = di
                                .GetFiles()
                                .OrderBy(p => p.CreationTime).ToArray();
                    }
                    // MaxSizeRollBackups is the number of newest candidates kept.
                    List<string> FilesToDelete = LogFilesManager.GetFilesToDelete(files, BaseFileName, m_DateRegex, MaxSizeRollBackups);

                    LogLog.Debug(GetType(), string.Format("\nFound {0} files [{1}]. {2} will be deleted.", files.Length, this.BaseFileName, FilesToDelete.Count));

                    foreach (string f in FilesToDelete)
                    {
                        // Each deletion fails on its own: the error is reported and the loop
                        // continues with the next file.
                        try
                        {
                            DeleteFile(f);
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = String.Format("Can't the rolling time file {0} that is older than a defined number of days.", f);
                            this.ErrorHandler.Error(errorMessage, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.ErrorHandler.Error("Unhandled exception while deleting the rolling time files older than a defined number of days.", ex);
                }
            }
        }
    }
}
