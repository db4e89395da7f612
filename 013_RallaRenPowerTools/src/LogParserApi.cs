using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RallaRen.PowerTools
{

    /// <summary>
    /// Provides methods for searching and analyzing ULS and other log files.
    /// </summary>
    public static class LogParserApi
    {
        #region "public functions"
        /// <summary>
        /// Reads the log entries from the matching log files and filters them by level and date
        /// </summary> 
        /// <param name="path">The path to the log files to read</param>
        /// <param name="fileNamePattern">The filename pattern to use</param>
        /// <param name="logType">The format of the regular expression to use, either 'SPULS' or 'ConnectorFramework'</param>
        /// <param name="regularExpression">The regular expression that the log files match against.</param>
        /// <param name="minLevel">The minimum log level to show</param>
        /// <param name="minDate">Don't show log entries before this date, specify as yyyy-MM-dd</param>
        /// <param name="maxDate">Don't show log entries after this date, specify as yyyy-MM-dd</param>
        /// <returns>A list of dictionaries containing the log entries</returns>
        public static List<Dictionary<string, object>> ReadEntries(string path, string fileNamePattern, string logType, string regularExpression, LogLevel minLevel, string minDate, string maxDate)
        {
            // Collect the logs files we want to parse
            List<FileInfo> logFiles = new List<FileInfo>();
            // GetFiles searches only the top folder; a missing path throws
            // DirectoryNotFoundException before any parsing starts.
            DirectoryInfo di = new DirectoryInfo(path);
            foreach (var file in di.GetFiles(fileNamePattern))
            {
                logFiles.Add(file);
            }

            // Create a list of lists of dictionaries of log entries, each holding the entries for 1 logfile
            // (so we can parallelize the I/O operations)
            List<List<Dictionary<string, object>>> entryLists = new List<List<Dictionary<string, object>>>();

            // Prepare the regular expression
            var regex = new Regex(regularExpression);

            // Now go into the foreach loop and read them all in.
            Parallel.ForEach(logFiles, logFile =>
            {
                // Runs once per file on a pool thread; the regex instance is shared across
                // threads, which Regex supports for matching.
                var entryList = ReadEntriesFromFile(logFile.FullName, logType, regex);
                if (entryList.Count > 0)
                {
                    // List<T> is not thread-safe, so adds from parallel file reads are serialized;
                    // files arrive in completion order, hence the sort below.
                    lock (entryLists)
                    {
                        entryLists.Add(entryList);
                    }
                }
            });

            // Now sort by the first date in each logfile
            entryLists = entryLists.OrderBy(entryList => entryList[0]["date"]).ToList();

            // We also use this point to filter out date-based entries we do not want to show 
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();

            // Date checks compare strings ordinally, so they only order correctly when the
            // captured date text starts with a zero-padded yyyy-MM-dd form, e.g. "2019-03-07
            // 10:15" sorts after "2019-03-06".
            foreach (var entryList in entryLists)
            {
                // Skip the file if it's before the minDate
                if (!string.IsNullOrEmpty(minDate) && string.Compare(entryList.Last()["date"].ToString(), minDate) < 0)
                    continue;

                // Break out of the whole loop if it's after the maxDate
                if (!string.IsNullOrEmpty(maxDate) && string.Compare(entryList.First()["date"].ToString(), 0, maxDate, 0, maxDate.Length) > 0)
                    break;

                // Now look through the individual entries
                foreach (var entry in entryList)
                {
                    // Skip if it doesn't match the specified level; the level is read in any letter
                    // case, and one that is not of the five names (as ULS's Medium) is kept
                    if (System.Enum.TryParse(entry["level"].ToString(), true, out LogLevel level) && level < minLevel)
                        continue;

                    // Skip if the date does not pass our filter
                    if (!string.IsNullOrEmpty(minDate) && string.Compare(entry["date"].ToString(), minDate) < 0)
                        continue;

                    // Skip if the date is too big
                    if (!string.IsNullOrEmpty(maxDate) && string.Compare(entry["date"].ToString(), 0, maxDate, 0, maxDate.Length) > 0)
                        continue;

                    // If we've got this far the entry it is a valid one
                    entries.Add(entry);
                }
            }

            // Entries keep their file order; within the sorted files, order follows the lines of
            // each file.
            return entries;

        }

        #endregion

        #region "Helper functions"
        /// <summary>
        /// Analyzes a ULS log file and returns the log entries in a dictionary
        /// </summary>
        /// <param name="path">The path to the file to read</param>
        /// <param name="logType">The format of the regular expression to use, either 'SPULS' or 'ConnectorFramework'</param>
        /// <param name="regex">The regular expression to use</param>
        /// <returns>A dictionary of log entries that matched the regular expression</returns>
        static List<Dictionary<string, object>> ReadEntriesFromFile(string path, string logType, Regex regex)
        {
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();

            Dictionary<string, object> entry = null;
            StringBuilder messageBuilder = new StringBuilder();

            // Get the terminating group name for the current regular expression
            string terminatingGroupName = regex.GetGroupNames().Last();

            // If the logType is ConnectorFramework then we need to keep track of dates
            string lastDate = "";

            // Number of lines to get rid of as 'pre-amble'
            int linesToGobble = 0;

            // Read every line of the text file into a string
            string[] lines = File.ReadAllLines(path);

            // Iterate the lines and find the ones that match the regular expression
            foreach (string loopLine in lines)
            {
                // Copied because a foreach iteration variable cannot be reassigned, and
                // ConnectorFramework lines get a date prefix.
                string line = loopLine;

                // Skip the pre-amble lines
                if (linesToGobble > 0)
                {
                    // Lines right after a trace-opened header are dropped without matching, so
                    // they neither start an entry nor join the previous one.
                    linesToGobble--;
                    continue;
                }

                // If the logType is ConnectorFramework then we need to jump through additional hoops
                // to get the date for the entry 
                if (logType == "ConnectorFramework")
                {
                    // This regex will find the 'Start of file' trace entry and suck the date out
                    var startOfFileRegex = Regex.Match(line, @"^\*\*\*\* Trace Opened at UTC: (?<date>[0-9]{4}-[0-9]{2}-[0-9]{2}).*$");
                    // The header date applies to every following line until the next header; lines
                    // before any header get an empty date and a leading space.
                    if (startOfFileRegex.Success)
                    {
                        lastDate = startOfFileRegex.Groups["date"].Value;
                        // Exactly two lines after the header are skipped; a header with fewer
                        // following lines simply ends the file.
                        linesToGobble = 2;
                        continue;
                    }

                    // Other star-prefixed marker lines are skipped, not appended to the current
                    // entry's text.
                    if (line.StartsWith("****"))
                        continue;

                    // Put the last date in
                    line = string.Format("{0} {1}", lastDate, line);

                   
                }

                // Now execute the regular expression against the line
                Match match = regex.Match(line);

                // Find log lines based on the new regex
                if (match.Success)
                {
                    // Wrap it up on the last entry
                    if (entry != null)
                    {
                        // The message group is written only when the entry closes, because
                        // continuation lines may still follow its first line.
                        entry[terminatingGroupName] = messageBuilder.ToString();
                        entries.Add(entry);
                    }

                    // Set up anew for the next entry
                    entry = new Dictionary<string, object>();
                    // A fresh builder per entry; continuation lines before the first match go into
                    // the initial builder and are discarded when this runs.
                    messageBuilder = new StringBuilder();
                    // Pull out the components as a new dictionary for the entire log entry
                    foreach (string groupName in regex.GetGroupNames())
                    {
                        // Group "0" is the whole match and is not stored as a field.
                        if (groupName == "0")
                            continue;
                        // The last group name receives the message text; for named groups this is
                        // the last named one, so the pattern should place its message group last.
                        // Text is HTML-formatted with "<br/>" line ends and "&nbsp;" indents on
                        // continuation lines.
                        if (groupName == terminatingGroupName)
                            messageBuilder.AppendLine(match.Groups[groupName].Value + "<br/>");
                        else
                            entry[groupName] = match.Groups[groupName].Value;

                    }
                }
                else
                {
                    // No regex match but we could have a multi-line entry and this is one of it's following lines
                    messageBuilder.AppendLine("&nbsp;&nbsp;" + line + "<br/>");
                }
            }

            // Save the final entry and return
            if (entry != null)
            {
                // Closes the final entry, which has no following match to trigger the wrap-up
                // above.
                entry[terminatingGroupName] = messageBuilder.ToString();
                entries.Add(entry);
            }

            // Empty when no line matched; callers drop such files so the first-date sort can index
            // entry 0.
            return entries;
        }
        #endregion
    }

    /// <summary>
    /// Contains all of the possible log levels of a log entry.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Highly detailed tracing messages.
        /// </summary>
        TRACE = 0,
        /// <summary>
        /// Detailed messages usually required for debugging.
        /// </summary>
        DEBUG = 1,
        /// <summary>
        /// Informational messages.
        /// </summary>
        INFO = 2,
        /// <summary>
        /// Warnings.
        /// </summary>
        WARNING = 3,
        /// <summary>
        /// Errors.
        /// </summary>
        ERROR = 4,
    }
}
