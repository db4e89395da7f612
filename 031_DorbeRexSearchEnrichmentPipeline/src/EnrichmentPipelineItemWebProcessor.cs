/*
 * Runs one crawled item through a web API enrichment pipeline and folds the pipeline's answer back
 * into that item. ProcessItem builds a request Item from the crawl item's metadata, URL,
 * extension, author, title and binary content, sends it through the pipeline held in
 * m_EnrichmentPipelineService and passes the result to ProcessEnrichmentResponse. That step
 * expands a Multiple response into child chunks, validates the result and hands its log to
 * HandleEnrichmentLogs. It then applies any forced recrawl flag and updates the parent item's
 * metadata and unstructured data. The helpers and property-name constants used here are inherited
 * from EnrichmentPipelineItemProcessorBase.
 */
using DorbeRex.Search.Logging;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using RallaRen.ContentProcessing.V1;
using System.Linq;
using System.Collections.Generic;

using DorbeRex.Toolkit.Common;
using System.Web.Hosting;

namespace DorbeRex.Search.EnrichmentPipeline
{
    public class EnrichmentPipelineItemWebProcessor : EnrichmentPipelineItemProcessorBase,IEnrichmentPipelineItemProcessor
    {        
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webPipeline"></param>
        public EnrichmentPipelineItemWebProcessor(IEnrichmentPipeline webPipeline)
        {
            // The pipeline is stored in the inherited field once and is the target of every
            // ProcessItem call on this instance.
            m_EnrichmentPipelineService = webPipeline;
        }

        #endregion


        /// <summary>
        /// Builds the pipeline request item from the crawled item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="executionContext"></param>
        /// <returns></returns>
        private RallaRen.ContentProcessing.V1.Item PrepareEnrichmentRequest(CrawlItemData item, string executionContext)
        {
            // Set binary content
            byte[] data = new byte[0];
            // Deleted items send an empty byte array instead of their content; otherwise Content
            // is cast to byte[], and a null Content leaves data null.
            if (!item.Delete)
            {
                data = (byte[])item.Content;
            }

            // Set the item properties
            List<AbstractProperty> itemProps = item.metadata.Cast<SPWMetaData>().Where(x => !x.isEmpty && x.dataValue != null).Select(x => CreateProperty(x.strPropID, x.dataValue)).ToList();
            // Metadata entries that are empty or have a null value were already dropped. These
            // five properties are appended without checking whether the metadata already holds a
            // property of the same name, and the same LastModifiedDate value fills both
            // last-modified names.
            itemProps.Add(CreateProperty(EscbasecrawlurlMetadataName, item.CrawlUrl));
            itemProps.Add(CreateProperty(ExecutionContextPropertyName, executionContext));
            itemProps.Add(CreateProperty(LastModifiedDateMetadataName, item.LastModifiedDate));
            itemProps.Add(CreateProperty(LastModifiedDateCrawlMetadataName, item.LastModifiedDate));
            itemProps.Add(CreateProperty(DeleteFlagPropertyName, item.Delete));

            // The properties from here on are fallbacks: each is added only when IsPropertyAbsent
            // returns true for its name. This means values already present in the crawl metadata
            // win over Url, the extensions, Author and Title.
            if (!string.IsNullOrEmpty(item.Url))
            {
                if (IsPropertyAbsent(itemProps, OriginalPathMetadataName))
                {
                    itemProps.Add(CreateProperty(OriginalPathMetadataName, item.Url));
                }

                if (IsPropertyAbsent(itemProps, UrlMetadataName))
                {
                    itemProps.Add(CreateProperty(UrlMetadataName, item.Url));
                }

                if (IsPropertyAbsent(itemProps, PathMetadataName))
                {
                    itemProps.Add(CreateProperty(PathMetadataName, item.Url));
                }
            }

            // RealExtension takes precedence over Extension. For example, RealExtension "pdf" with
            // Extension "tmp" sets both the file extension and the file type properties to "pdf".
            // Extension is used only when RealExtension is null or empty.
            if (!string.IsNullOrEmpty(item.RealExtension))
            {
                if (IsPropertyAbsent(itemProps, FileExtenstionMetadataName))
                {
                    itemProps.Add(CreateProperty(FileExtenstionMetadataName, item.RealExtension));
                }

                if (IsPropertyAbsent(itemProps, FileFileTypeMetadataName))
                {
                    itemProps.Add(CreateProperty(FileFileTypeMetadataName, item.RealExtension));
                }
            }
            else if (!string.IsNullOrEmpty(item.Extension))
            {
                if (IsPropertyAbsent(itemProps, FileExtenstionMetadataName))
                {
                    itemProps.Add(CreateProperty(FileExtenstionMetadataName, item.Extension));
                }

                if (IsPropertyAbsent(itemProps, FileFileTypeMetadataName))
                {
                    itemProps.Add(CreateProperty(FileFileTypeMetadataName, item.Extension));
                }
            }

            if (item.Author != null && item.Author.Count() > 0)
            {
                if (IsPropertyAbsent(itemProps, AuthorMetadataName))
                {
                    itemProps.Add(CreateProperty(AuthorMetadataName, item.Author));
                }
            }

            if (!string.IsNullOrEmpty(item.Title))
            {
                if (IsPropertyAbsent(itemProps, TitleMetadataName))
                {
                    itemProps.Add(CreateProperty(TitleMetadataName, item.Title));
                }
            }

            // Size is the byte count of the content. It is omitted for deleted items and for null
            // or empty content; for example, a 2048-byte document gets a size of 2048.
            if (data != null && data.Count() > 0)
            {
                itemProps.Add(CreateProperty(SizeMetadataName, data.Count()));
            }

            // Create processor item
            Item itmInput = new Item()
            {
                ItemProperties = itemProps,
                RawData = data
            };
            // The property dump is built only when trace output is enabled on the logger or the
            // current log sniffer is at Trace level or lower, so every property is not formatted
            // otherwise.
            if (m_Logger.IsTraceEnabled || (LoggingContext.Current.LogSniffer != null && LoggingContext.Current.LogSniffer.LogLevel <= DorbeRex.Search.Logging.LogLevel.Trace))
            {
                m_Logger.Trace("Properties which will be sent to Enrichment Pipeline processing: {0}.", string.Join(", ", itemProps.Select(x => string.Format("{0}={1}", x.Name, x.ObjectValue.ToStringEx())).ToArray()));
            }

            if (itmInput.RawData == null)
                m_Logger.Trace("Item has no text or binary content");

            //Call the enrichment pipeline Service               
            m_Logger.Trace("Calling the Enrichment Pipeline service.");

            if (m_Logger.IsTraceEnabled || (LoggingContext.Current.LogSniffer != null && LoggingContext.Current.LogSniffer.LogLevel <= DorbeRex.Search.Logging.LogLevel.Trace))
            {
                m_Logger.Trace("Properties which will be sent to Enrichment Pipeline processing: {0}.", string.Join(", ", itemProps.Select(x => string.Format("{0}={1}", x.Name, x.ObjectValue.ToStringEx())).ToArray()));
            }

            if (itmInput.RawData == null)
                m_Logger.Trace("Item has no text or binary content");

            //Call the enrichment pipeline Service               
            m_Logger.Trace("Calling the Enrichment Pipeline service.");      

            // Returned to ProcessItem, which is the step that sends it to the pipeline.
            return itmInput;
        }


        /// <summary>
        /// Applies a pipeline result to the crawl item. Child items are handled before the result
        /// is validated, so a Multiple response has its chunks created and attached before
        /// ValidateProcessedResult sees it.
        /// </summary>
        private void ProcessEnrichmentResponse(CrawlItemData item, ItemProcessingResult response, IEnumerable<ContentMetadataItem> metadataDefinitions)
        {
            m_Logger.Trace("[ProcessEnrichmentResponse] Starting response processing enrichment response in web pipeline for item id: " + item.InternalId.Id);
            RallaRen.ContentProcessing.V1.LogLevel logLevel = GetPipelineLogLevel();
          
            // A Multiple result turns the parent into a container. Each child item becomes a chunk
            // created by CreateChildChunk, receives its own metadata and unstructured data, and is
            // attached with AddChildChunk in response order. A null Item, or any other item type,
            // skips this block.
            if (response.Item?.ProcessingItemType == ProcessedItem.ProcessedItemType.Multiple)
            {
                m_Logger.Trace("[ProcessEnrichmentResponse] Item processing type received form pipeline is Multiple");
               // The index counts children only for the trace message.
               int index = 0;
                item.ProcessedItemType = ProcessedItem.ProcessedItemType.Multiple;

                if (response.Item?.ChildItems != null && response.Item.ChildItems.Any())
                {
                    m_Logger.Debug($"[ProcessEnrichmentResponse] Item has {response.Item.ChildItems.Count()} child items");
                    foreach (var childItem in response.Item.ChildItems)
                    {
                        m_Logger.Trace($"[ProcessEnrichmentResponse] Processing child item at index {index}");
                        CrawlItemData crawlItemData = item.CreateChildChunk(childItem);
                        //update metadata
                        UpdateMetadataWithEnrichmentOutput(metadataDefinitions, crawlItemData, childItem);
                        // ExtractRawDataFromResponse runs on the child before its RawData is
                        // passed to ProcessUnstructuredData; the parent follows the same order
                        // below.
                        ExtractRawDataFromResponse(childItem);
                        ProcessUnstructuredData(crawlItemData, childItem.RawData);

                        item.AddChildChunk(crawlItemData);
                        index += 1;

                    }
                    m_Logger.Trace($"[ProcessEnrichmentResponse] All child items have been processed for item {item.InternalId.Id}.");
                }
            }

            m_Logger.Trace("[ProcessEnrichmentResponse] Enrichment Pipeline service call completed.");

            ValidateProcessedResult(logLevel, response);
            //generate trace logs for enrichment output;
            HandleEnrichmentLogs(response.Log);

            // ForceRecrawl overwrites the item's annotation only when the result carries a value;
            // a null leaves the existing annotation untouched.
            if (response.ForceRecrawl.HasValue)
                item.AnnotationForceRecrawl = response.ForceRecrawl.Value;

            if (m_Logger.IsTraceEnabled || (LoggingContext.Current.LogSniffer != null && LoggingContext.Current.LogSniffer.LogLevel <= DorbeRex.Search.Logging.LogLevel.Trace))
            {
                m_Logger.Trace("[ProcessEnrichmentResponse]Properties returned by Enrichment Pipeline: {0}.", string.Join(", ", response.Item.ItemProperties.Select(x => string.Format("{0}={1}", x.Name, x.ObjectValue.ToStringEx())).ToArray()));
            }

            m_Logger.Trace("[ProcessEnrichmentResponse]Processing metadata with enrichment output for " + item.InternalId.Id + ".");
            // The parent item's metadata and content are updated after any children, using the
            // top-level processed item.
            UpdateMetadataWithEnrichmentOutput(metadataDefinitions, item, response.Item);

            m_Logger.Trace("[ProcessEnrichmentResponse]Processing raw data with enrichment output for " + item.InternalId.Id + ".");
            ExtractRawDataFromResponse(response.Item);

            m_Logger.Trace("[ProcessEnrichmentResponse]Processing unstructured data with enrichment output for " + item.InternalId.Id + ".");
            ProcessUnstructuredData(item, response.Item.RawData);
        }

        /// <summary>
        /// Builds the request, calls the pipeline with the current log level, then applies the
        /// response. No exception is caught here, so pipeline errors reach the caller directly.
        /// </summary>
        public void ProcessItem(CrawlItemData item, IEnumerable<ContentMetadataItem> metadataDefinitions, string executionContext = "")
        {
            
            RallaRen.ContentProcessing.V1.Item processedItem = PrepareEnrichmentRequest(item,executionContext);

            ItemProcessingResult processingResponse = m_EnrichmentPipelineService.ProcessItem(processedItem, GetPipelineLogLevel());            

            ProcessEnrichmentResponse(item,processingResponse, metadataDefinitions);
            
        }


    }
}
