using System;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class FolderState : CrawlItemState
    {
        /// <summary>
        /// This marks where paging resumes inside a folder enumeration.
        /// </summary>
        public SyncToken PageToken { get; set; }

        //it means we should get all not only part of changes from this traverse.
        public bool ChangedToFullCrawl { get; set; }
        public DateTime LastCrawlStartDate { get; set; }

        /// <summary>
        /// Folder-specific progress is kept together with the change-tracking tokens that live on
        /// the base class.
        /// </summary>
        public bool IsInAdditionalChangesMode { get;set; }
    }
}
