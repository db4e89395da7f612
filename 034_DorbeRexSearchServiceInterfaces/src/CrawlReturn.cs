/*
 * Result of one crawl page: items, whether more exist, folder deletion, last update, server UTC
 * time and next sync token.
 */
using System;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    public class CrawlReturn : ReturnInterface
    {
		public bool			moreExist;
        public DateTime lastUpdateDate;
		public CrawlReturnItem[]	items;
		public bool			folderDeleted;

        public DateTime currentSystemTime = DateTime.Now.ToUniversalTime();
		public SyncToken			nextSyncToken = SyncToken.Empty;
    }

}
