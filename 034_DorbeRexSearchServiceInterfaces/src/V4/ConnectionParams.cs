/*
 * Groups a connection, a data store and crawl settings such as ids, last update time, incremental
 * flag, crawler and maximum file size into one object, with no logic of its own.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ConnectionParams
    {
        public ConnectionInfo ConnectionInformation { get; set; }

        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public DataStoreInfo DataStoreInformation { get; set; }
        public int MaxFileSize { get; set; }
        public DateTime LastUpdate { get; set; }
        public bool IsIncremental { get; set; }
        public int CrawlID { get; set; }
        public int ContentID { get; set; }
        public string Crawler { get; set; }
    }
}
