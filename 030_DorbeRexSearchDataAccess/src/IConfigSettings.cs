using System;
using System.Collections;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public interface IConfigSettings
    {
        /// <summary>
        /// Returns a connection. If the connection was closed it will be reopened.
        /// </summary>
        /// <param name="index">The index of the connection string in the connectionStrings section of the Admin config file.</param>
        /// <returns>The connection</returns>
        SqlConnection GetConnection(int index);

        /// <summary>
        /// Gets cache DB by Index
        /// </summary>
        DatabaseConnectionItem CacheDB(int index);

        /// <summary>
        /// Holds the cache database entries that CacheDB looks up by index.
        /// </summary>
        Hashtable cacheDBs { get; }

        /// <summary>
        /// Using for new UI
        /// </summary>
        string SearchApplication { get; set; }

        /// <summary>
        /// Using for new UI
        /// </summary>
        bool IsHybrid { get; set; }

        /// <summary>
        /// Using for new UI
        /// </summary>
        string ExtraScript { get; set; }
        /// <summary>
        /// Page shown when a download fails.
        /// </summary>
        string DownLoadErrorPage { get; set; }

        /// <summary>
        /// Using for new UI
        /// </summary>
        bool RealTimeTrimmer { get; set; }
    }
}
