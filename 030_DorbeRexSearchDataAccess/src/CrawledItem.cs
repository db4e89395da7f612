/*
 * Stored record of one crawled source item: its source and folder identifiers, hashes, last
 * update, folder flag, extension, error count and the sync tokens used to continue enumeration.
 */
using System;
using 
DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess
{
    public class CrawledItem : ItemBase
    {
        public int DestinationId { get; set; }
        public string SourceId { get; set; }
        public string SourceSubId { get; set; }
        public string SourceFolderId { get; set; }
        public string SourceFolderSubId { get; set; }
        public string UniqueHash { get; set; }
        public string FolderHash { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public bool IsFolder { get; set; }
        public string Extension { get; set; }
        public string TargetId { get; set; }
        public int ErrorCount { get; set; }

        public string GroupHash { get; set; }

        public SyncToken? FailedPage { get; set; }

        public SyncToken NextEnumerationSyncToken { get; set; }

        public SyncToken NextAdditionalChangesSyncToken { get; set; }

        /// <summary>
        /// Same hash pair as on AclGroupsItem; DbAclGroupsService's change query compares item
        /// columns of these names.
        /// </summary>
        public int GroupsHash { get; set; }

        public int MembersHash { get; set; }
    }
}
