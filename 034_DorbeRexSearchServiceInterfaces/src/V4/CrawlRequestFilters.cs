/*
 * Holds crawl filters: a data store type filter, a last-update date, a custom filter string,
 * allowed extensions and a maximum file size.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CrawlRequestFilters
    {
        public DataStoreTypeFilter DataStoreTypeFilter { get; set; }
        public DateTime LastUpdateFilter { get; set; }
        public string CustomFilter { get; set; }
        public string[] AllowedExtensions { get; set; }
        public int MaxFileSize { get; set; }
    }
}
