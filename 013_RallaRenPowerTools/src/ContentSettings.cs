using System;
using System.Collections.Generic;

namespace RallaRen.PowerTools
{
    /// <summary>
    /// A web-service content source as the diagnostics read it. MaxFileSize is in megabytes;
    /// TypeFilter holds the data store type ids the TypeFilterMode applies to.
    /// </summary>
    public class ContentSettings
    {
        public string ContentId { get; set; }
        public int ConnectionId { get; set; }
        public DateTime CrawlStartDate { get; set; }
        public string CustomFilter { get; set; }
        public int MaxFileSize { get; set; }
        public int MaximumPageSize { get; set; }
        public List<string> TypeFilter { get; set; }
        public TypeFilterMode TypeFilterMode { get; set; }
    }
}
