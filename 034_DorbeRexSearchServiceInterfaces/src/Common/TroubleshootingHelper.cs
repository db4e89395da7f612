/*
 * Support operations for troubleshooting a connector host. Both methods find their base folder the
 * same way: the web application root when an HTTP request is current, otherwise the process's
 * current directory. SetLogLevel rewrites the level in Logger.config there and only logs problems.
 * CollectConnectorLogs zips the .log files from the Logs folder and returns the archive bytes,
 * throwing when that folder is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DorbeRex.Search.Logging;
using System.Xml.Linq;
using System.IO;
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Common
{
    internal static class TroubleshootingHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TroubleshootingHelper));

        /// <summary>
        /// Changes every level element directly under the first root element by overwriting the
        /// value of its last attribute, and saves the file after each change.
        /// </summary>
        public static void SetLogLevel(string level)
        {
            var webPath = string.Empty;
            if (HttpContext.Current != null)
            {
                webPath = HttpContext.Current.Server.MapPath("~/");
            }
            else
            {
                webPath = System.Environment.CurrentDirectory;
            }

            // MapPath("~/") ends with a separator but CurrentDirectory does not, so the name is
            // joined with Path.Combine, which handles both forms.
            var logConfigPath = Path.Combine(webPath, "Logger.config");
            
            if (File.Exists(logConfigPath))
            {
                _logger.Debug("Parsing Logger.config file: {0}", logConfigPath);
                try
                {
                    var logConfigText = File.ReadAllText(logConfigPath);
                    var loggerConfigXmlDocument = XElement.Load(logConfigPath);

                    // The first element named root anywhere in the document is used, at whatever
                    // depth it appears.
                    var rootXmlElements = loggerConfigXmlDocument.Descendants("root").Select(element => element).FirstOrDefault();
                    var childRoot = rootXmlElements.Nodes();
                    foreach (var xnode in childRoot)
                    {
                        if (((XElement)xnode).Name.LocalName.Equals("level"))
                        {
                            ((XElement)xnode).LastAttribute.Value = level;
                            loggerConfigXmlDocument.Save(logConfigPath);
                            _logger.Debug(@"Log level in file '{0}' set to '{1}'", logConfigPath, level);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a caller cannot tell whether the level
                    // actually changed.
                    _logger.Warn("Failed to set log level in logger config file '{0}'. Error: {1}", logConfigPath, ex);
                }
            }
            else
            {
                _logger.Warn("Logger config file '{0}' not found. Log level will not be set", logConfigPath);
            }
        }

        public static byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate)
        {
            _logger.Debug("Retrieving logs from the connector starting with date {0} and ending with date: {1}", startDate, endDate);

            var webPath = string.Empty;
            if (HttpContext.Current != null)
            {
                webPath = HttpContext.Current.Server.MapPath("~/Logs");
            }
            else
            {
                webPath = Path.Combine(System.Environment.CurrentDirectory, "Logs");
            }

            // Unlike SetLogLevel, a missing folder is an exception that the caller must handle.
            if (!Directory.Exists(webPath))
            {
                throw new ApplicationException("Logs folder not present for connector. No logs will be collected");
            }

            // Only files directly in the folder are taken, not files in subfolders.
            var logFolderFiles = Directory.GetFiles(webPath, "*.log");
            List<string> dataStores = new List<string>();
            foreach (var file in logFolderFiles)
            {
                FileInfo fileInfo = new FileInfo(file);
                dataStores.Add(fileInfo.Name);
            }

            // CreateZIPFile is given the folder and the file paths and returns a path; the bytes
            // of that file become the result.
            var logsZipFile = File.ReadAllBytes(Utilities.CreateZIPFile(webPath, logFolderFiles));

            return logsZipFile;
        }
    }
}
