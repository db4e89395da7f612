/*
 * Describes one logged change to an item or folder in a content source, with reason, retry count,
 * status and timestamps.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class PermanentChangeLogItem : ItemBase
    {
        public PermanentChangeLogItem()
        {
            Status = "";
            // UtcNow is read once, so LastUpdateDate, ItemLastUpdateDate and InsertDate all start
            // identical. A new entry starts with RetryCount 1.
            LastUpdateDate = ItemLastUpdateDate = DateTime.UtcNow;
            InsertDate = LastUpdateDate;
            RetryCount = 1;
        }

        public int ContentId { get; set; }

        public string ItemId { get; set; }

        public string ItemSubId { get; set; }

        public string FolderId { get; set; }

        public string FolderSubId { get; set; }

        public string UniqueHash { get; set; }

        public string Reason { get; set; }

        public int RetryCount { get; set; }

        public string Status { get; set; }

        public DateTime InsertDate { get; set; }

        public DateTime LastUpdateDate { get; set; }

        public DateTime ItemLastUpdateDate { get; set; }
    }
}
