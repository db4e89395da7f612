using DorbeRex.Search.DataAccess.BackupAndRestore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Fields marked DoNotBackup hold sync state and timestamps that are left out of backups.
    /// </summary>
    public class DestinationItem : ItemBase
    {
        public DestinationItem()
        {

            // New destinations default to Impersonate authentication.
            TargetSystemAuthData = new LoginInformation()
            {
                AuthenticationType = AuthenticationMode.Impersonate
            };
        }

        public string CustomText3 { get; set; }

        [DoNotBackup]
        public int SyncId { get; set; }

        public LoginInformation TargetSystemAuthData { get; set; }

        public double RetryCount { get; set; }

        public string ContentServer { get; set; }

        public string Collection { get; set; }

        public DestinationSecurityModel SecurityModel { get; set; }

        public string DomainScope { get; set; }

        public double CustomNumber1 { get; set; }

        public string AdminServer { get; set; }

        public string SharepointSite { get; set; }

        public string SharePointListName { get; set; }

        /// <summary>
        /// if it is a doc lib, set to true
        /// </summary>
        public bool IsDocLibrary { get; set; }

        /// <summary>
        /// remember the content property which is 
        /// assigned to filed name
        /// </summary>
        public string FolderMappedField { get; set; }

        /// <summary>
        /// When value is true, files will be uploaded 
        /// to the parent container even if there are 
        /// folders associated with them
        /// </summary>
        public bool CustomBool1 { get; set; }

        /// <summary>
        /// SP read role
        /// </summary>
        public string SPReadRole { get; set; }

        /// <summary>
        /// SP owner role
        /// </summary>
        public string SPOwnerRole { get; set; }

        /// <summary>
        /// SharePoint File Content Type property
        /// </summary>
        public string FileContentType { get; set; }

        /// <summary>
        /// Checkbox for Skip Folders on SharePoint destination
        /// </summary>
        public bool SkipFolders { get; set; }

        /// <summary>
        /// Handler name
        /// </summary>
        public string Handler { get; set; }

        [DoNotBackup]
        public DateTime? LastSynchronized { get; set; }

        [DoNotBackup]
        public DateTime? LastSyncStart { get; set; }

        [DoNotBackup]
        public string LastSyncStatus { get; set; }

        public string Alerts { get; set; }

        [DoNotBackup]
        public DateTime ContentLastUpdateTime { get; set; }

        [DoNotBackup]
        public TimeSpan? LastSyncDuration { get; set; }

        /// <summary>
        /// Hours are floored from TotalHours, so durations over a day keep counting. Example: 26h
        /// 5m 7s gives "26:05:07". No duration gives an empty string.
        /// </summary>
        [DoNotBackup]
        public string LastSyncDurationString
        {
            get
            {
                if (!LastSyncDuration.HasValue)
                    return "";

                return String.Format("{0:D2}:{1:D2}:{2:D2}", Convert.ToInt32(Math.Floor(LastSyncDuration.Value.TotalHours)), LastSyncDuration.Value.Minutes, LastSyncDuration.Value.Seconds);
            }
        }

        public string Title { get; set; }
        /// <summary>
        /// File Extensions to Include in the Index
        /// </summary>
        public string IncludedFileExtensions { get; set; }

        /// <summary>
        /// File Extensions to Exclude from the Index
        /// </summary>
        public string ExcludedFileExtensions { get; set; }
        /// <summary>
        /// Allow Items with No Extension in the Index
        /// </summary>
        public bool AllowItemsWithNoExtension { get; set; }

        /// <summary>
        /// Thread count setting for sync.
        /// </summary>
        public int MaxSyncThreads { get; set; }
            
        [DoNotBackup]
        public DateTime CreatedAt { get; set; }

        [DoNotBackup]
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// A collection of additional, custom search destination parameters.
        /// </summary>
        public Dictionary<string, object> CustomParameterValues { get; set; }
    }
}
