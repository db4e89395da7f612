/*
 * Describes one item returned by a crawl, with its ids, type, folder, change and deletion flags,
 * change indicator and URL.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CrawlReturnItem
    {
        public string DataForDelta;

        /// <summary>
        /// New items default to encoded ids, a txt extension and all three change flags set, so a
        /// producer reporting an unchanged part must clear its flag explicitly.
        /// </summary>
        public CrawlReturnItem()
        {
            Encodeid = true;
            Extension = "txt";
            SecurityChanged = true;
            FileChanged = true;
            MetadataChanged = true;
        }

        public bool Encodeid { get; set; }

        public string Extension { get; set; }

        public string Id { get; set; }

        public string SubId { get; set; }

        public string DataStoreTypeId { get; set; }

        public DateTime LastUpdate { get; set; }

        public string FolderSubId { get; set; }

        public bool IsFolder { get; set; }

        public bool SecurityChanged { get; set; }

        public bool FileChanged { get; set; }

        public bool MetadataChanged { get; set; }

        public bool Deleted { get; set; }

        public string ChangeIndicator { get; set; }

        public string Url { get; set; }
    }
}
