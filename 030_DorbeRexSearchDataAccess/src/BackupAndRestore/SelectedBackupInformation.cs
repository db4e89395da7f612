/*
 * Summary of a chosen backup for display: the header fields, with the creation time as text, and a
 * pair of counts, new and existing, for each of six entity kinds.
 */
namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    public class SelectedBackupInformation
    {
        public string? ConnectivityHubVersion { get; set; }
        /// <summary>
        /// Unlike BackupHeader.CreateTime this is a string, so whoever fills it chooses the date
        /// format. Nothing here checks that the counts below agree with any list length.
        /// </summary>
        public string? CreateTime { get; set; }
        public string? DatabaseName { get; set; }
        public int NumberOfNewTargets { get; set; }
        public int NumberOfExistingTargets { get; set; }
        public int NumberOfNewConnections { get; set; }
        public int NumberOfExistingConnections { get; set; }
        public int NumberOfNewContentSources { get; set; }
        public int NumberOfExistingContentSources { get; set; }
        public int NumberOfNewContentMetadataProperties { get; set; }
        public int NumberOfExistingContentMetadataProperties { get; set; }
        public int NumberOfNewDatasetConnections { get; set; }
        public int NumberOfExistingDatasetConnections { get; set; }
        public int NumberOfNewDatasets { get; set; }
        public int NumberOfExistingDatasets { get; set; }
        public int NumberOfNewDatasetMetadataProperties { get; set; }
        public int NumberOfExistingDatasetMetadataProperties { get; set; }
    }
}
