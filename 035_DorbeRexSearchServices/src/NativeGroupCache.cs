/*
 * Keeps one process-wide UserGroupsSettings instance and rebuilds it from the data access factory
 * once it is older than a timeout read from the registry, which defaults to ten minutes.
 * GetSettings checks freshness without locking, then checks again under the lock so only one
 * thread rebuilds.
 */
using System;
using Microsoft.Win32;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace DorbeRex.Search.Services;

public class NativeGroupCache
{
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(NativeGroupCache));
    private static UserGroupsSettings _currentSettings;
    private static DateTime _lastTimeConfigRefreshed = DateTime.MinValue;
    private static readonly object _lockObj = new();
    
    /// <summary>
    /// Retrieves the cached settings for User Groups.
    /// </summary>
    /// <param name="dalFactory">DAL service factory.</param>
    public static UserGroupsSettings GetSettings(DorbeRex.Search.DataAccess.IDalServiceFactory dalFactory)
    {
        // Lock-free fast path; the registry timeout is read again on every call.
        if (_currentSettings != null && !IsCacheExpired(GetTimeoutValue()))
        {
            return _currentSettings;
        }
        
        lock (_lockObj)
        {
            if (_currentSettings != null && !IsCacheExpired(GetTimeoutValue()))
            {
                return _currentSettings;
            }
            
            Logger.Debug("Native groups cache is expired. Reinitializing settings...");
            _currentSettings = new UserGroupsSettings(dalFactory);
            // Stamped only after construction succeeds, so a throwing constructor leaves the
            // previous settings and time unchanged.
            _lastTimeConfigRefreshed = DateTime.Now;
            return _currentSettings;
        }
    }

    /// <summary>
    /// Gets the user native groups cache validity interval.
    /// </summary>
    /// <returns>Cache validity interval in minutes.</returns>
    private static int GetTimeoutValue()
    {
        object value;
        try
        {
            using var connectivityHubRegKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Upland RallaRen\\Connectivity Hub");
            if (connectivityHubRegKey == null)
            {
                return 10;
            }
            
            value = connectivityHubRegKey.GetValue("UserNativeGroupsTimeout");
        }
        catch
        {
            return 10;
        }
        // A DWORD value comes back as int; a string or missing value falls back to 10.
        return value is int i ? i : 10;
    }
    
    private static bool IsCacheExpired(int timeout)
    {
        // A timeout of 0 or less makes any elapsed time count as expired.
        return DateTime.Now - _lastTimeConfigRefreshed > TimeSpan.FromMinutes(timeout);
    }
}
