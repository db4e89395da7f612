/*
 * Central factory for loggers and data reporters on top of log4net. Each Get method first calls
 * EnsureConfiguration, which runs Initialize once under a lock. Initialize publishes process
 * details as global properties and then loads and watches the config file. The Reconfigure
 * overloads either swap the wrapper types that Activator builds or change the config path and
 * output directory and clear the initialized flag, so the next Get call reloads. Shutdown stops
 * log4net, disposes its file watchers and clears the flag again. Troubleshooting raises the root
 * level to All and can drop it back to Info.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.Logging.Log4Net;

namespace DorbeRex.Search.Logging
{
  public static class LogManager
  {
    #region Private Members
    static readonly object m_SyncRoot = new object();
    /// <summary>
    /// Set by EnsureConfiguration and by the generic Reconfigure; cleared by the path Reconfigure
    /// and by Shutdown to force a reload on the next Get call.
    /// </summary>
    static bool m_IsInitialized = false;
    static bool m_UseULS = true;
    /// <summary>
    /// When set, the type must have a public constructor that takes a log4net ILog, because
    /// Activator builds it with exactly that argument.
    /// </summary>
    static Type m_CustomLogger;
    /// <summary>
    /// When set, the type needs a constructor taking an ILog, a name string and a string array of
    /// headers.
    /// </summary>
    static Type m_CustomDataReporter;
    static string m_CustomConfigFilePath;
    static string m_CustomOutputDir;
    #endregion

    #region Public methods
    /// <summary>
    /// Every reporter shares the log4net logger named "Reporter", and name only reaches the
    /// reporter object. A null headers array becomes an empty array.
    /// </summary>
    public static IDataReporter GetDataReporter(string name, params string[] headers)
    {
      if (headers == null)
        headers = new string[0];

      EnsureConfiguration();

      log4net.ILog log = log4net.LogManager.GetLogger("Reporter");
      if (m_CustomDataReporter != null)
        return (IDataReporter)Activator.CreateInstance(m_CustomDataReporter, new object[] { log, name, headers });

      return new Log4NetDataReporter(log, name, headers);
    }

    public static ILogger GetLogger(string name)
    {
      EnsureConfiguration();

      log4net.ILog log = log4net.LogManager.GetLogger(name);
      if (m_CustomLogger != null)
        return (ILogger)Activator.CreateInstance(m_CustomLogger, new object[] { log });

      return new LogWrapper(log);
    }

    public static void EnableTroubleshooting()
    {
      log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
      // Reconfigure clears the initialized flag, so the config file is reloaded before the level is raised.
      Reconfigure(m_CustomConfigFilePath, m_CustomOutputDir, m_UseULS);
      EnsureConfiguration();
      // All lets every event pass the root. DisableTroubleshooting later sets Info rather than the
      // level written in the file.
      hierarchy.Root.Level = log4net.Core.Level.All;
    }

    public static void DisableTroubleshooting()
    {
      log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
      // The config file is not reloaded here, so a root level from the file is overwritten with
      // Info.
      hierarchy.Root.Level = log4net.Core.Level.Info;
    }

    public static ILogger GetLogger(Type type)
    {
      EnsureConfiguration();

      // The logger name is the type's full name, including its namespace.
      log4net.ILog log = log4net.LogManager.GetLogger(type.ToString());
      if (m_CustomLogger != null)
        return (ILogger)Activator.CreateInstance(m_CustomLogger, new object[] { log });

      return new LogWrapper(log);
    }

    /// <summary>
    /// Sets a property that the log layouts of this logical thread (and the tasks it starts) can
    /// show, such as the crawl id of the call being served.
    /// </summary>
    public static void SetLogicalThreadContextProperty(string name, object value)
    {
      log4net.LogicalThreadContext.Properties[name] = value;
    }

    /// <summary>
    /// Sets the process properties that Initialize sets globally on the logical thread context too.
    /// </summary>
    public static void SetLocalContextProperties()
    {
      Process proc = Process.GetCurrentProcess();
      SetLogicalThreadContextProperty("ProcessName", proc.ProcessName);
      SetLogicalThreadContextProperty("ProcessId", proc.Id);
      SetLogicalThreadContextProperty("MachineName", Environment.MachineName);
    }

    /// <summary>
    /// Marks configuration as done without calling Initialize, so no config file is loaded through
    /// this path. The custom types stay in use after a later path Reconfigure or Shutdown.
    /// </summary>
    public static void Reconfigure<TLogger, TDataReporter>()
      where TLogger : ILogger
      where TDataReporter : IDataReporter
    {
      m_CustomLogger = typeof(TLogger);
      m_CustomDataReporter = typeof(TDataReporter);
      m_IsInitialized = true;
    }

    /// <summary>
    /// Only stores the settings; the reload happens lazily on the next Get call or
    /// EnableTroubleshooting.
    /// </summary>
    public static void Reconfigure(string configFilePath, string outputDir, bool useULS = true)
    {
      m_UseULS = useULS;
      m_CustomConfigFilePath = configFilePath;
      m_CustomOutputDir = outputDir;
      m_IsInitialized = false;

      ExtendedRollingFileAppender.s_IsUnauthorizedAccess = false;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// The lock keeps two threads from running Initialize at the same time. The flag is set only
    /// after Initialize returns, so an exception leaves it false and the next call tries again.
    /// </summary>
    private static void EnsureConfiguration()
    {
      lock (m_SyncRoot)
      {
        if (!m_IsInitialized)
        {
          Initialize();
          m_IsInitialized = true;
        }
      }
    }

    
    private static void Initialize()
    {
      string configFilePath = m_CustomConfigFilePath;
      // With no custom output directory, "." is published, which makes log paths built from LogDir
      // relative to the working directory.
      string outputDir = m_CustomOutputDir ?? ".";

      // Global properties must be set before the configuration is loaded so that file appenders
      // can use them in their paths and layouts.
      log4net.GlobalContext.Properties["LogDir"] = outputDir;

      Process proc = Process.GetCurrentProcess();
      log4net.GlobalContext.Properties["ProcessName"] = proc.ProcessName;
      log4net.GlobalContext.Properties["ProcessId"] = proc.Id;
      log4net.GlobalContext.Properties["MachineName"] = Environment.MachineName;
      log4net.GlobalContext.Properties["NetVersion"] = Assembly.GetExecutingAssembly().GetFrameworkVersion();
      // Without an informational version attribute, the version properties fall back to
      // "unspecified".
      AssemblyInformationalVersionAttribute result = (AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault();
      log4net.GlobalContext.Properties["ProductVersion"] = result != null ? result.InformationalVersion : "unspecified";
      // Both version properties receive the same informational version string.
      log4net.GlobalContext.Properties["FrameworkVersion"] = result != null ? result.InformationalVersion : "unspecified";

      ExtendedRollingFileAppender.s_IsUnauthorizedAccess = false;
      // ConfigureAndWatch reloads the file when it changes, so edits such as those SetLogLevel
      // writes take effect without a restart.
      log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFilePath));
    }

    /// <summary>
    /// Besides shutting log4net down, removes its config watchers so that a later Initialize starts
    /// cleanly.
    /// </summary>
    internal static void Shutdown()
    {
      log4net.LogManager.Shutdown();

      Type t = typeof(log4net.Config.XmlConfigurator);
      // Reads XmlConfigurator's private static table of config-and-watch handlers through
      // reflection; each handler is disposed to stop its file watching, and the table is cleared.
      FieldInfo configureWatchInfo = t.GetField("m_repositoryName2ConfigAndWatchHandler", BindingFlags.NonPublic | BindingFlags.Static);
      Hashtable configureWatchCollection = (Hashtable)configureWatchInfo.GetValue(null);
      lock (configureWatchCollection)
      {
        foreach (IDisposable configAndWatch in configureWatchCollection.Values)
          configAndWatch.Dispose();

        configureWatchCollection.Clear();
      }

      // Clearing the flag makes the next Get call run Initialize again.
      m_IsInitialized = false;

      ExtendedRollingFileAppender.s_IsUnauthorizedAccess = false;
    }
    #endregion
  }
}
