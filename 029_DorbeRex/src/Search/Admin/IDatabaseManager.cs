/*
 * Declares database administration operations on a DatabaseConnectionItem: creating it, reading
 * and checking its schema version, upgrading, adjusting security, and checking whether someone
 * else is using it.
 */
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Admin {
    public interface IDatabaseManager {
        void CreateDatabase(DatabaseConnectionItem dbInfo);
        int GetVersion(DatabaseConnectionItem dbInfo);
        void AdjustDatabaseSecurity(DatabaseConnectionItem dbInfo);
        void UpgradeDatabase(DatabaseConnectionItem dbInfo);
        bool IsDatabaseLatestVersion(int dbVersion);
        bool CheckIfDatabaseIsUsedBySomeoneElse(DatabaseConnectionItem dbInfo);
    }
}
