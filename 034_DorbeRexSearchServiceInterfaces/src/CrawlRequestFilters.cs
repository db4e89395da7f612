/*
 * Defines the request objects passed to crawl operations: change and crawl filters, common trace
 * settings, and the connection, data store and folder details of a crawl. Two helpers turn array
 * properties into Hashtable lookups through Utilities.
 */
using DorbeRex.Search.Logging;
using System;
using System.Collections;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Has the same filter fields as CrawlRequestFilters, minus the extension list and size limit;
    /// the two classes are unrelated types.
    /// </summary>
    public class AdditionalChangesRequestFilters
    {
        public DataStoreTypeFilter DataStoreTypeFilter { get; set; }
        public DateTime LastUpdateFilter { get; set; }
        public string CustomFilter { get; set; }
    }

    public class CrawlRequestFilters
    {
        public DataStoreTypeFilter DataStoreTypeFilter { get; set; }
        public DateTime LastUpdateFilter { get; set; }
        public string CustomFilter { get; set; }
        public string[] AllowedExtensions { get; set; }
        public int MaxFileSize { get; set; }

        public Hashtable GetAllowedExtensionsHashtable()
        {
            // Builds a new Hashtable from AllowedExtensions on each call; nothing is cached.
            return Utilities.HTFromStrings(AllowedExtensions);
        }
    }

    public class CommonRequestParameters
    {
        public LogLevel TraceLevel { get; set; }
    }

    public class CrawlRequestDetails
    {
        public ConnectionInfo Connection { get; set; }
        public DataStoreInfo DataStore { get; set; }
        public string FolderSubId { get; set; }
        public CustomPair[] CustomParameters { get; set; }
        public int ContentSourceId { get; set; }
        public int CrawlId { get; set; }
        public string Crawler { get; set; }
        public DateTime PreviousCrawlStartTime { get; set; }


        public Hashtable GetCustomParametersHashtable()
        {
            return Utilities.HTFromParams(CustomParameters);
        }
    }

    /// <summary>
    /// Adds the id and subid of a single item and inherits the custom-parameter lookup.
    /// </summary>
    public class ItemDataRequestDetails : CrawlRequestDetails
    {
        public string Id { get; set; }
        public string Subid { get; set; }
    }
}
