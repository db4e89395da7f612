using System.Collections.Generic;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Search.Common.Business {
    /// <summary>
    /// Represents item to process metadata (advanced format 'metadata' values) for
    /// </summary>
    public class MetadataProcessorItem {
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
        /// <summary>
        /// The Full crawl URL.
        /// </summary>
        public string CrawlUrl { get; set; }
        /// <summary>
        /// The extension of the item.
        /// </summary>
        public string Extension { get; set; }
        public FileContent FileContent { get; set; }
    }

    /// <summary>
    /// Result of processing metadata for one item: the warnings to write to the crawl log and the
    /// parsed values.
    /// </summary>
    public class ProcessMetadataResult {
        /// <summary>
        /// A list of string messages that should be logged as warnings in the crawl log.
        /// </summary>
        public List<string> ProcessingWarnings { get; set; }
        /// <summary>
        /// The parsed metadata
        /// </summary>
        public SPWMetaDataCollection MetaDataCollection { get; set; }
    }
}
