/*
 * Describes one source connection: mapping scripts, AD filters, web-service values, the cache
 * database address and login, and generic custom text and flag slots. It builds on
 * CustomParametersItem. The constructor gives CacheDBLogin an empty LoginInformation and turns
 * ScrubAllData on, so both differ from plain type defaults on a new item. The login, the two
 * timestamps and ScrubAllData carry DoNotBackup and DoNotExport. MaxThreads and
 * UseDeltaForIncremental are virtual, so derived connection types can return values other than 8
 * and false.
 */
using System;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess.ExportAndImport;

namespace DorbeRex.Search.DataAccess
{
    public class ConnectionItem : CustomParametersItem
    {
        public ConnectionItem()
        {
            // Gives a new item a non-null login object, so its members can be set without creating
            // it first; ScrubAllData, set just below, is the only flag here that starts true.
            CacheDBLogin = new LoginInformation();

            // Set a default value
            ScrubAllData = true;
        }

        public int MasterSecurityConnectionId { get; set; }
        public bool AllUsersGroup { get; set; }
        public string UserMappingScript { get; set; }
        public string GroupMappingScript { get; set; }
        public string Type { get; set; }
        public string Custom1 { get; set; }
        public string Title { get; set; }
        public string TemplateCode { get; set; }
        public TargetGroupCreationMode GroupCreationMode { get; set; }

        /// <summary>
        /// Indicates whether expanded group services should perform extra steps to
        /// accept changes from the old-style services.
        /// </summary>
        public bool ExpandedGroupChangeHandling { get; set; }
        public bool DelayedGroupSync { get; set; }
        public bool ADUsersOnlySync { get; set; }
        public int ADGroupThreshold { get; set; }

        public string Custom2 { get; set; }
        public string ConnectionConfigurationId { get; set; }
        public string WSServerValue { get; set; }
        public string CustomText1 { get; set; }
        public string CustomText2 { get; set; }
        public string CustomText3 { get; set; }
        public string CustomText4 { get; set; }

        /// <summary>
        /// The constructor sets this true, and the attributes exclude it from backup and export.
        /// </summary>
        [DoNotBackup]
        [DoNotExport]
        public bool ScrubAllData { get; set; }

        public bool CustomBool2 { get; set; }
        public bool CustomBool3 { get; set; }

        public bool IsSubstractiveSyncEnabled { get; set; }

        public string WSGroupColumnsValue { get; set; }
        public string WSUserColumnsValue { get; set; }
        public string ExchangeVersionValue { get; set; }
        public string WebDavUrl { get; set; }
        public string WebDavAuthenticationMethod { get; set; }
        public string CacheDBServer { get; set; }

        /// <summary>
        /// The cache database login is excluded from backup and export, while CacheDBServer and
        /// CacheDBName beside it are not.
        /// </summary>
        [DoNotBackup]
        [DoNotExport]
        public LoginInformation CacheDBLogin { get; set; }

        public string CacheDBName { get; set; }
        public string ADOUFilter { get; set; }
        public string ADGroupFilter { get; set; }
        public string ADHomeServerFilter { get; set; }
        public string ADUsernameFilter { get; set; }

        public bool SyncNewMailboxes { get; set; }

        public string WSMBFilter1Value { get; set; }
        public string WSMBFilter2Value { get; set; }
        public string WSMBFilter3Value { get; set; }

        public bool CacheContent { get; set; }

        /// <summary>
        /// Non-nullable, so an unset CreatedAt or ModifiedAt reads as DateTime.MinValue.
        /// </summary>
        [DoNotBackup]
        [DoNotExport]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Title of the master security connection, set in exported data in place of its id.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string MasterSecurityConnectionTitle { get; set; }

        [DoNotBackup]
        [DoNotExport]
        public DateTime ModifiedAt { get; set; }
        public string ChangeLogPattern { get; set; }
        public bool IsCloned { get; set; }
        public int ClonedConnectionId { get; set; }

        /// <summary>
        /// Eight threads by default; a derived connection type may override this to allow a
        /// different number.
        /// </summary>
        public virtual int MaxThreads() => 8;
        /// <summary>
        /// Returns false by default; derived connection types may override it to return true.
        /// </summary>
        public virtual bool UseDeltaForIncremental() => false;
    }
}
