using System;
using System.Collections.Generic;
using DorbeRex.Toolkit.Common;
using RallaRen.ContentProcessing.V1;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// A crawled item with what the crawl source read for it: its metadata, its content, its ACL and
    /// the item's own fields, as the enrichment pipeline and the targets receive it.
    /// </summary>
    public class CrawlItemData : CrawlItem
    {
        /// <summary>
        /// The item's id, subid, folder id and folder subid as the crawl source knows them.
        /// </summary>
        public CrawlItemId InternalId { get; set; }
        /// <summary>
        /// The id the target gave the item, when it has one of its own.
        /// </summary>
        public string TargetSpecificId { get; set; }
        public SPWMetaDataCollection metadata { get; set; } = new SPWMetaDataCollection();
        public FileContent Content { get; set; }
        public SystemIdentityInfoCollection Acl { get; set; } = new SystemIdentityInfoCollection();
        public bool IsPublic { get; set; }
        /// <summary>
        /// Set when the item is to be removed from the target.
        /// </summary>
        public bool Delete { get; set; }
        public string Title { get; set; }
        public string[] Author { get; set; }
        public string CrawlUrl { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public string FileName { get; set; } = "";
        public string Extension { get; set; }
        /// <summary>
        /// The extension of the content as found in it (e.g. by its file name), which wins over
        /// Extension when set.
        /// </summary>
        public string RealExtension { get; set; }
        /// <summary>
        /// Multiple when the enrichment pipeline split the item into the chunks of ChildChunks.
        /// </summary>
        public ProcessedItem.ProcessedItemType ProcessedItemType { get; set; } = ProcessedItem.ProcessedItemType.Item;
        public List<CrawlItemData> ChildChunks { get; private set; } = new List<CrawlItemData>();
        /// <summary>
        /// The enrichment pipeline's request to crawl the item again, when it made one.
        /// </summary>
        public bool? AnnotationForceRecrawl { get; set; }
        /// <summary>
        /// Set on a chunk of another item (CreateChildChunk); OriginalId is then that item's id.
        /// </summary>
        public bool IsChildItem { get; set; }
        public CrawlItemId OriginalId { get; set; }

        /// <summary>
        /// A chunk of this item for one child of the pipeline's answer: the item's identity and
        /// security with no metadata, content or chunks of its own yet.
        /// </summary>
        public CrawlItemData CreateChildChunk(ProcessedItemBase childItem)
        {
            var chunk = (CrawlItemData)MemberwiseClone();
            chunk.metadata = new SPWMetaDataCollection();
            chunk.Content = null;
            chunk.ProcessedItemType = ProcessedItem.ProcessedItemType.Item;
            chunk.ChildChunks = new List<CrawlItemData>();
            chunk.IsChildItem = true;
            chunk.OriginalId = InternalId;
            return chunk;
        }

        public void AddChildChunk(CrawlItemData chunk)
        {
            ChildChunks.Add(chunk);
        }
    }
}
