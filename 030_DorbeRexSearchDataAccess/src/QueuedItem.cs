/*
 * Describes an item waiting in a content queue: ids and sub-ids of the item and its folder, delete
 * and folder flags, modification date and hashes.
 */
using DorbeRex.Search.Service.Interfaces.V4;
using System;

namespace DorbeRex.Search.DataAccess
{
    public class QueuedItem
    {
        public int ContentId { get; set; }

        public string Id { get; set; }

        public string SubId { get; set; }
        public string FolderId { get; set; }        
        public string FolderSubId { get; set; }

        public bool IsDeleted { get; set; }
        public bool IsFolder { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string UniqueHash { get; set; }

        public string FolderHash { get; set; }
    }
}
