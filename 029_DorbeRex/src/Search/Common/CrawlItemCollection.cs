/*
 * Typed list of CrawlItems built on CollectionBase, which also carries the batch's sync tokens,
 * update time and status flags alongside the items.
 */
namespace DorbeRex.Search.Common
{
    using DorbeRex.Search.Service.Interfaces.V4;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class CrawlItemCollection : CollectionBase
    {
        /// <summary>
        /// Enumerates the entries as the CrawlItems that Add takes.
        /// </summary>
        public new IEnumerator<CrawlItem> GetEnumerator()
        {
            return InnerList.Cast<CrawlItem>().GetEnumerator();
        }

        public void Add(CrawlItem value)
        {
            this.List.Add(value);
        }

        public CrawlItem this[int index]
        {
            get { return (CrawlItem) this.List[index]; }
            set
            {
                // Only indexes past the end are caught here, so the setter can't append; a
                // negative index reaches List, which throws ArgumentOutOfRangeException.
                if (index > (this.Count - 1)) throw new IndexOutOfRangeException();
                this.List[index] = value;
            }
        }

        /// <summary>
        /// Stamped in UTC when the collection is created.
        /// </summary>
        private DateTime _lastUpdate = DateTime.UtcNow;

        public DateTime LastUpdateDate
        {
            get { return _lastUpdate; }
            set { _lastUpdate = value; }
        }
                
        public SyncToken NextSyncToken { get; set; }
                
        public SyncToken AdditionalChangesFirstSyncToken { get; set; }

        public Boolean ReCrawl { get; set; }

        public Boolean moreExist = false;
        public Boolean deleted = false;
        public Boolean noUpdateRequired = false;

        /// <summary>
        /// Created with the collection, so folderData is not null until it is reassigned.
        /// </summary>
        public CrawlItemData folderData = new CrawlItemData();
    }
}
