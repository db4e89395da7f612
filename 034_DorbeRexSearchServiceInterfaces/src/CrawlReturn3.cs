/*
 * Property-based crawl result that starts with an empty sync token and exposes ErrorDetails typed
 * as CrawlErrorDetails.
 */
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    public class CrawlReturn3 : ReturnInterface3
    {
        public CrawlReturn3()
        {
            NextSyncToken = SyncToken.Empty;
        }

        public bool MoreExist { get; set; }
        public CrawlReturnItem[] Items { get; set; }
        public bool FolderDeleted { get; set; }
        public SyncToken NextSyncToken { get; set; }

        /// <summary>
        /// XmlIgnore keeps this typed view out of XML serialization.
        /// </summary>
        [XmlIgnore]
        public new CrawlErrorDetails ErrorDetails
        {
            get
            {
                // Base error details of any other type are replaced once by a CrawlErrorDetails
                // carrying their message, so the cast below succeeds; null stays null.
                if (base.ErrorDetails != null && !(base.ErrorDetails is CrawlErrorDetails))
                {
                    base.ErrorDetails = new CrawlErrorDetails(base.ErrorDetails.ErrorMessage, true);
                }
                return (CrawlErrorDetails)base.ErrorDetails;
            }
            set { base.ErrorDetails = value; }
        }        
    }
}
