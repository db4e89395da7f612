/*
 * Reads and edits the Logging.config that belongs to a named program directory. Each public method
 * resolves the file through GetLoggerConfigPath, loads it with LINQ to XML and searches it by
 * local element names. SetLogLevel rewrites the level under the first root element and only logs
 * its parse or save failures. GetLogLevel reads that level back, and GetLogsLocation collects the
 * directories that the appenders write to. Both of these throw the same generic "Cannot read the
 * logging settings" exception on any failure they catch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DorbeRex.Search.Logging
{
    public class LogFileUtil
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(LogFileUtil));
        
        /// <summary>
        /// Returns silently when no config file is found, so callers cannot tell from the result
        /// whether anything changed.
        /// </summary>
        public static void SetLogLevel(string directoryName, LogLevel level)
        {
            _logger.Debug(string.Format("Changing log level in {0}. Setting log level to '{1}'.", directoryName, level));

            string configAddress = GetLoggerConfigPath(directoryName);
            if (configAddress == null)
            {
                _logger.Info("Directory '" + directoryName + "' does not contain a Logging.config file'");
                return;
            }

            _logger.Debug("Parsing Logging.config file...");
            try
            {
                
                XElement xml = XElement.Load(configAddress);
                // Only the first element named "root", at any depth, is edited; if there is none,
                // descendant is null and the loop throws into the catch below.
                IEnumerable<XElement> elements = from element in xml.Descendants("root") select element;
                XElement descendant = elements.FirstOrDefault();
                // Every direct child named "level" has its last attribute overwritten with the
                // enum name, such as "Warning", and the whole file is saved once per such element.
                foreach (XNode node in descendant.Nodes())
                {
                    if (node is XElement && ((XElement)node).Name.LocalName.Equals("level"))
                    {
                        ((XElement)node).LastAttribute.Value = level.ToString();
                        xml.Save(configAddress);
                        _logger.Debug(string.Format("Log level in file '{0}' set to '{1}'", configAddress, level));
                    }
                }

            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, including a level element with no attributes,
                // because LastAttribute is then null.
                _logger.Warn(string.Format("Failed to set log level to '{0}' in log config file '{1}'. Error: {2}", level, configAddress, e));
                return;
            }
        }

        /// <summary>
        /// Every failure ends in a throw: a missing file, unparsable XML, no root or level element,
        /// or a value that is not a LogLevel name.
        /// </summary>
        public static LogLevel GetLogLevel(string directoryName)
        {
            _logger.Debug("Getting log level in " + directoryName + "...");

            string configAddress = GetLoggerConfigPath(directoryName);
            if (configAddress == null)
            {
                _logger.Info("Directory '" + directoryName + "' does not contain a Logging.config file'");
                throw new Exception("Cannot read the logging settings");
            }

            _logger.Debug("Parsing Logging.config file...");
            try
            {

                XElement xml = XElement.Load(configAddress);
                IEnumerable<XElement> elements = from element in xml.Descendants("root") select element;
                XElement descendant = elements.FirstOrDefault();
                foreach (XNode node in descendant.Nodes())
                {
                    if (node is XElement && ((XElement)node).Name.LocalName.Equals("level"))
                    {
                        string result = ((XElement)node).LastAttribute.Value;
                        _logger.Debug("Log level in file '" + configAddress + "' is '" + result + "'");
                        LogLevel outLogLevel;
                        // The parse ignores case, so "WARNING" and "warning" both map to
                        // LogLevel.Warning.
                        if (Enum.TryParse(result, true, out outLogLevel))
                        {
                            return outLogLevel;
                        }
                        else
                        {
                            // This throw is caught just below, logged, and replaced by the generic
                            // exception at the end of the method.
                            throw new Exception("Invalid LogLevel found " + result + ".");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Warn(string.Format("Failed to get the log level from  file '{0}'. Error: {1}", configAddress, e));
                
            }
            _logger.Warn("Failed to read the log level from  file '" + configAddress + "'.");
            throw new Exception("Cannot read the logging settings");
        }

        /// <summary>
        /// Looks for a sibling of the application's base directory. For example, "D:\Prog\Bin\" is
        /// trimmed to "D:\Prog\Bin", its parent "D:\Prog" is taken, and the result is
        /// "D:\Prog\Search" for directoryName "Search". After trimming, the base path must still
        /// contain a backslash, or Substring is given -1 and throws.
        /// </summary>
        private static String GetLoggerConfigPath(string directoryName)
        {
            string targetDir = AppDomain.CurrentDomain.BaseDirectory;
            targetDir = targetDir.TrimEnd('\\');
            string actualProgramDataDir = targetDir.Substring(0, targetDir.LastIndexOf("\\"));
            string newDir = actualProgramDataDir + "\\" + directoryName;
            if (Directory.Exists(newDir))
            {
                string configAddress = newDir + "\\Logging.config";
                if (!File.Exists(configAddress))
                {
                    // An existing sibling directory without the file gives null, and the
                    // base-directory fallback is not tried.
                    return null;
                }
                return configAddress;
            }
            else
            {
                // The base-directory fallback is used only when the sibling directory does not
                // exist.
                return GetDevInstallConfigAddress();
            }
        }


        /// <summary>
        /// Returns the Logging.config inside the application's base directory, or null if that file
        /// does not exist.
        /// </summary>
        private static String GetDevInstallConfigAddress()
        {
            string configAddress = AppDomain.CurrentDomain.BaseDirectory + "\\Logging.config";
            if (File.Exists(configAddress))
            {
                return configAddress;
            }
            else
            {
                return null;
            }
        }
        

        /// <summary>
        /// Returns each distinct directory named by a "file" child of any "appender" element, in
        /// file order. The list is empty when the config has no such entries.
        /// </summary>
        public static List<string> GetLogsLocation(string directoryName)
        {
            List<string> logLocations = new List<string>();

            _logger.Debug("Getting log level in " + directoryName + "...");

            string configAddress = GetLoggerConfigPath(directoryName);
            if (configAddress == null)
            {
                _logger.Info("Directory '" + directoryName + "' does not contain a Logging.config file'");
                throw new Exception("Cannot read the logging settings");
            }

            _logger.Debug("Parsing Logging.config file...");
            try
            {

                XElement xml = XElement.Load(configAddress);
                IEnumerable<XElement> descendants = from element in xml.Descendants("appender") select element;
                foreach (XElement descendant in descendants)
                {
                    foreach (XNode node in descendant.Nodes())
                    {
                        if (node is XElement && ((XElement)node).Name.LocalName.Equals("file"))
                        {
                            string filePath = ((XElement)node).LastAttribute.Value;
                            // Relative paths are resolved against the sibling program directory
                            // even when the config was found in the base directory. For example,
                            // "logs\a.log" becomes "<parent>\Search\logs\a.log" before
                            // normalisation.
                            if (!Path.IsPathRooted(filePath))
                            {
                                //convert to an absolute path if not rooted
                                string programDataDir = AppDomain.CurrentDomain.BaseDirectory;
                                programDataDir = programDataDir.TrimEnd('\\');
                                string actualProgramDataDir = programDataDir.Substring(0, programDataDir.LastIndexOf("\\"));
                                filePath = actualProgramDataDir + "\\" + directoryName + "\\" + filePath;
                            }
                            var filefullpath = Path.GetFullPath(filePath);
                            var targetDir = Path.GetDirectoryName(filefullpath);
                            // The duplicate check compares strings exactly, so two spellings that
                            // differ only in case both stay.
                            if (!logLocations.Contains(targetDir))
                                logLocations.Add(targetDir);
                        }
                    }
                }
                return logLocations;

            }
            catch (Exception e)
            {
                _logger.Warn(string.Format("Failed to read the appender info from  file '{0}'. Error: {1}", configAddress, e));
            }
            _logger.Warn("Failed to read the appender info from  file '" + configAddress + "'.");
            throw new Exception("Cannot read the logging settings");
        }
    }
}
