/*
 * Holds the per-item crawl progress record, which is kept as XML text and has subclasses for
 * folders, single items and existing folders. Create builds a FolderState or an ItemState from a
 * crawled item, Serialize turns an instance into a string, and Deserialize reads it back as the
 * base type. Status sums up the Errors and Warnings lists as a one-letter code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.V4;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// The XmlInclude list names the subclasses that XML serialization of the base type may write
    /// and read back; a new subclass must be added here or it cannot round-trip.
    /// </summary>
    [XmlInclude(typeof(FolderState)), XmlInclude(typeof(ItemState)), XmlInclude(typeof(ExistingFoldersState))]
    public abstract class CrawlItemState
    {
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }

        public string UniqueHash { get; set; }

        public string FolderHash { get; set; }

        public int DestinationId { get; set; }

        public int ErrorCount { get; set; }

        // LastUpdateDate from the Source
        public DateTime LastUpdateTime { get; set; }

        public DateTime Timestamp { get; set; }

        public bool IsDeleted { get; set; }

        public bool HardDelete { get; set; }

        // file or folder is supposed to be deleted but delete has been skipped due to IsDelete rule
        public bool DeleteSkipped { get; set; }

        // null if success, not null if the crawl was verified complete (DELETE and PARTIAL_ENUMERATION events) and server has created non-last page before dying or timing out
        public SyncToken? FailedPage { get; set; }

        public string FolderParent { get; set; }

        public List<ItemProcessingContext.Message> Warnings { get; set; }

        public List<ItemProcessingContext.Message> Errors { get; set; }

        /// <summary>
        /// Errors take precedence over warnings: one error and five warnings give 'E', no errors
        /// and one warning give 'W', and both lists empty give 'S'. Both lists must be set, since
        /// Count is read without a null check.
        /// </summary>
        public char Status
        {
            get
            {
                if (Errors.Count > 0)
                    return 'E';
                else if (Warnings.Count > 0)
                    return 'W';
                else
                    return 'S';
            }
        }

        public Source RecrawlReason { get; set; }

        public int ProcessingTime { get; set; }

        public string Url { get; set; }

        public int? LastFullCrawlJobHistoryId { get; set; }

        public int? LastFullCrawlId { get; set; }

        public string Serialize()
        {
            return SerializationHelpers.Serialize<CrawlItemState>(this);
        }

        /// <summary>
        /// Returns the base type; callers test or cast to FolderState or ItemState to reach the
        /// subclass members.
        /// </summary>
        public static CrawlItemState Deserialize(string data)
        {
            return SerializationHelpers.Deserialize<CrawlItemState>(data);
        }

        public static CrawlItemState Create(CrawledItem crawlItem)
        {
            // Folders carry the two sync tokens so enumeration can resume, and items carry
            // TargetId, Extension and the group hash, which is stored as ExpandedGroupsThumbprint.
            // Members not copied here, such as Warnings, Errors, FailedPage and Url, keep their
            // defaults, and this method never produces an ExistingFoldersState.
            if (crawlItem.IsFolder)
            {
                return new FolderState()
                {
                    Id = crawlItem.SourceId,
                    SubId = crawlItem.SourceSubId,
                    FolderId = crawlItem.SourceFolderId,
                    FolderSubId = crawlItem.SourceFolderSubId,
                    UniqueHash = crawlItem.UniqueHash,
                    FolderHash = crawlItem.FolderHash,
                    DestinationId = crawlItem.DestinationId,
                    ErrorCount = crawlItem.ErrorCount,
                    LastUpdateTime = crawlItem.LastUpdateDate,
                    NextEnumerationSyncToken = crawlItem.NextEnumerationSyncToken,
                    NextAdditionalChangesSyncToken = crawlItem.NextAdditionalChangesSyncToken,
                };
            }
            else
            {
                return new ItemState()
                {
                    Id = crawlItem.SourceId,
                    SubId = crawlItem.SourceSubId,
                    FolderId = crawlItem.SourceFolderId,
                    FolderSubId = crawlItem.SourceFolderSubId,
                    UniqueHash = crawlItem.UniqueHash,
                    FolderHash = crawlItem.FolderHash,
                    DestinationId = crawlItem.DestinationId,
                    TargetId = crawlItem.TargetId,
                    Extension = crawlItem.Extension,
                    ErrorCount = crawlItem.ErrorCount,
                    LastUpdateTime = crawlItem.LastUpdateDate,
                    ExpandedGroupsThumbprint = crawlItem.GroupHash,
                };
            }
        }

        public SyncToken NextEnumerationSyncToken { get; set; }

        public SyncToken NextAdditionalChangesSyncToken { get; set; }

        public bool Existing { get; set; }

        /// <summary>
        /// New instances start as Delete unless a caller sets another change type.
        /// </summary>
        public ChangeTypeState ChangeTypeState { get; set; } = ChangeTypeState.Delete;
    }
}
