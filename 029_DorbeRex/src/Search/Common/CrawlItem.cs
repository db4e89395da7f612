/*
 * Mutable record of one crawled item's identity, folder links, change flags and sync tokens. It is
 * held as public fields with defaults, so a new item counts as changed in security, file and
 * metadata.
 */
using System;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Common
{
    public class CrawlItem
    {
        public string uniqueHash;
        /// <summary>
        /// Set once at construction in UTC, while folderLastUpdate below uses local time instead.
        /// </summary>
        private DateTime _lastUpdate = DateTime.UtcNow;
        public CrawlReason crawlReason;

        public DateTime LastUpdateDate
        {
            get { return _lastUpdate; }
            set { _lastUpdate = value; }
        }

        public string ChangeIndicator{get;set;}
        /// <summary>
        /// Both sync tokens start as SyncToken.Empty rather than null.
        /// </summary>
        public SyncToken NextEnumerationSyncToken = SyncToken.Empty;
        public SyncToken NextAdditionalChangesSyncToken = SyncToken.Empty;
        public string Url { get; set; }        

        public string id = "";
        public string subid = "";
        public string folderid = "";
        public string foldersubid = "";
        public bool isFolder = false;
        public bool encodeid = false;
        public string extension = "txt";
        public bool isDeleted = false;
        public int errorCount = 0;
        public string statusCode = "";
        public string remoteid = "";
        public Int64 uid = -1;
        public Boolean securityChanged = true;
        public Boolean fileChanged = true;
        public Boolean metadataChanged = true;
        public Boolean folderIsNew = true;
        public DateTime folderLastUpdate = DateTime.Now;
        public Boolean folderMissing = false;
    }
}
