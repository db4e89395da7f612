/*
 * Holds one crawled item's identifiers, update time, extension and data, converts to and from
 * CrawlReturnItem, and yields a CacheItemKey built from its three identifiers.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces
{
    public class CacheItem
    {
        public CacheItem() { }

        /// <summary>
        /// data is not taken from the crawl item, so it stays null after this constructor.
        /// </summary>
        public CacheItem(CrawlReturnItem crItem)
        {
            id = crItem.id;
            subid = crItem.subid;
            foldersubid = crItem.foldersubid;
            lastupdate = crItem.lastUpdate;
            extension = crItem.extension;
        }

        /// <summary>
        /// data is not copied into the returned item.
        /// </summary>
        public CrawlReturnItem ToCrawlReturnItem()
        {
            var item = new CrawlReturnItem
            {
                id = id,
                subid = subid,
                foldersubid = foldersubid
            };
            // When lastupdate is null, the item's lastUpdate keeps whatever value CrawlReturnItem
            // gives it at creation.
            if (lastupdate.HasValue)
            {
                item.lastUpdate = lastupdate.Value;
            }
            item.extension = extension;
            return item;
        }

        public string id { get; set; }
        public string subid { get; set; }
        public string foldersubid { get; set; }
        public DateTime? lastupdate { get; set; }
        public string extension { get; set; }
        public string data { get; set; }

        /// <summary>
        /// The key carries only id, subid and foldersubid; lastupdate, extension and data are left
        /// out.
        /// </summary>
        public CacheItemKey GetKey()
        {
            return new CacheItemKey
            {
                id = id,
                subid = subid,
                foldersubid = foldersubid
            };
        }
    }
}
