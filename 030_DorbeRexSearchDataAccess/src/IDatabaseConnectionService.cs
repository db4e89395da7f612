using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Stored database connections, filterable by configuration or cache type.
    /// </summary>
    public interface IDatabaseConnectionService : IDalService<DatabaseConnectionItem>
    {
        ICollection<DatabaseConnectionItem> GetAll();

        ICollection<DatabaseConnectionItem> GetByType(DatabaseConnectionType type);

        string GetDefaultConnectionString();

        /// <summary>
        /// Checks if the connection datasource overlaps with the other data base connection items. It helps users avoid making any duplicate database connections.  
        /// </summary>
        /// <param name="dataConnectionItem"></param>
        /// <returns></returns>
        bool CheckDatabaseConnectionItemsExists(DatabaseConnectionItem dataConnectionItem);
        /// <summary>
        /// Takes an id and an interval in seconds; returns a flag.
        /// </summary>
        bool CheckAndUpdateLastQueueSyncTime(int id, int intervalInSeconds);
    }
}
