/*
 * Backs up configuration to a string, inspects a backup string, and restores from one.
 */
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
    public interface IBackupService
    {
        string BackupConfiguration(string connectivityHubVersion, string databaseName);

        SelectedBackupInformation SelectBackup(string backup);

        void Restore(string backup);
    }
}
