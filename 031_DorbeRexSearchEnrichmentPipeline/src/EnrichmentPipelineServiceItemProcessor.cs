/*
 * Sends one crawled item through a service-based enrichment pipeline and writes the returned
 * properties and content back onto the item. The constructor makes sure a Temp directory exists
 * under the application root and stores the pipeline to call. ProcessItem builds the request from
 * the item's metadata and fallback properties, then calls the pipeline with the current log level.
 * It validates the result, hands the pipeline's log to HandleEnrichmentLogs, and updates the
 * item's metadata and unstructured data. Unlike the web processor, it handles a single processed
 * item and does no child chunk expansion.
 */
using System.Linq;
using System.Web.Hosting;
using DorbeRex.Search.Logging;
using System.IO;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using RallaRen.ContentProcessing.V1;
using System.Collections.Generic;


namespace DorbeRex.Search.EnrichmentPipeline
{
    /// <summary>
    /// Item processor which calls the services
    /// </summary>
    public class EnrichmentPipelineServiceItemProcessor : EnrichmentPipelineItemProcessorBase , IEnrichmentPipelineItemProcessor
    {

        public EnrichmentPipelineServiceItemProcessor(IEnrichmentPipeline pipelineService)
        {
            // When HostingEnvironment.MapPath("~") returns null, as it does outside ASP.NET
            // hosting, the AppDomain base directory is used as the root instead.
            string rootDir = HostingEnvironment.MapPath("~") != null ? HostingEnvironment.MapPath("~") : System.AppDomain.CurrentDomain.BaseDirectory;
            // The Temp subdirectory is ensured relative to that root before any item is processed.
            CommonFunctions.EnsureDirectory(Path.Combine(rootDir, @"Temp\"));
            m_EnrichmentPipelineService = pipelineService;
        }

        /// <param name="item"></param>
        /// <param name="metadataDefinitions"></param>
        /// <param name="executionContext"></param>
        public void ProcessItem(CrawlItemData item , IEnumerable<ContentMetadataItem> metadataDefinitions , string executionContext = "")
        {
            m_Logger.Debug("Post-processing item metadata and unstructured data with Enrichment Pipeline.");

            try
            {
                // Set binary content
                byte[] data = new byte[0];
                // Deleted items send an empty array. A null Content leaves both data and RawData
                // null, which is reported at trace level below.
                if (!item.Delete)
                {
                    data = (byte[])item.Content;
                }

                // Set the item properties
                List<AbstractProperty> itemProps = item.metadata.Cast<SPWMetaData>().Where(x => !x.isEmpty && x.dataValue != null).Select(x => CreateProperty(x.strPropID, x.dataValue)).ToList();
                // These five properties are appended without checking for existing names. The
                // properties added after them are fallbacks, added only when IsPropertyAbsent
                // returns true for their name, so crawl metadata wins.
                itemProps.Add(CreateProperty(EscbasecrawlurlMetadataName, item.CrawlUrl));
                itemProps.Add(CreateProperty(ExecutionContextPropertyName, executionContext));
                itemProps.Add(CreateProperty(LastModifiedDateMetadataName, item.LastModifiedDate));
                itemProps.Add(CreateProperty(LastModifiedDateCrawlMetadataName, item.LastModifiedDate));
                itemProps.Add(CreateProperty(DeleteFlagPropertyName, item.Delete));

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

                // RealExtension is preferred; Extension fills both extension properties only when
                // RealExtension is null or empty.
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

                // Size is the content length in bytes, for example 512 for a 512-byte file. It is
                // omitted for deleted, null or empty content.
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

                // The property list is formatted only when the logger or the current log sniffer
                // is at Trace level or lower.
                if (m_Logger.IsTraceEnabled || (LoggingContext.Current.LogSniffer != null && LoggingContext.Current.LogSniffer.LogLevel <= DorbeRex.Search.Logging.LogLevel.Trace))
                {
                    m_Logger.Trace("Properties which will be sent to Enrichment Pipeline processing: {0}.", string.Join(", ", itemProps.Select(x => string.Format("{0}={1}", x.Name, x.ObjectValue.ToStringEx())).ToArray()));
                }

                if (itmInput.RawData == null)
                    m_Logger.Trace("Item has no text or binary content");
                
                //Call the enrichment pipeline Service               
                m_Logger.Trace("Calling the Enrichment Pipeline service.");

                // The same log level is sent with the request and used to validate the result, so
                // both calls see one consistent value.
                RallaRen.ContentProcessing.V1.LogLevel logLevel = GetPipelineLogLevel();

                ItemProcessingResult processingResult = m_EnrichmentPipelineService.ProcessItem(itmInput, logLevel); 

                m_Logger.Trace("Enrichment Pipeline service call completed.");

                //validate pipeline output after the service call
                ValidateProcessedResult(logLevel, processingResult);

                //generate trace logs for enrichment output;
                HandleEnrichmentLogs(processingResult.Log);

                // A null ForceRecrawl leaves the item's current annotation in place.
                if (processingResult.ForceRecrawl.HasValue)
                    item.AnnotationForceRecrawl = processingResult.ForceRecrawl.Value;

                if (m_Logger.IsTraceEnabled || (LoggingContext.Current.LogSniffer != null && LoggingContext.Current.LogSniffer.LogLevel <= DorbeRex.Search.Logging.LogLevel.Trace))
                {
                    m_Logger.Trace("Properties returned by Enrichment Pipeline: {0}.", string.Join(", ", processingResult.Item.ItemProperties.Select(x => string.Format("{0}={1}", x.Name, x.ObjectValue.ToStringEx())).ToArray()));
                }

                //Process the properties and body of the processed item
                m_Logger.Trace("[ProcessEnrichmentResponse]Processing metadata with enrichment output for " + item.InternalId.Id + ".");
                // Metadata is updated before raw data is extracted, and ExtractRawDataFromResponse
                // runs before the item's RawData is handed to ProcessUnstructuredData.
                UpdateMetadataWithEnrichmentOutput(metadataDefinitions, item, processingResult.Item);

                m_Logger.Trace("[ProcessEnrichmentResponse]Processing raw data with enrichment output for " + item.InternalId.Id + ".");
                ExtractRawDataFromResponse(processingResult.Item);

                m_Logger.Trace("[ProcessEnrichmentResponse]Processing unstructured data with enrichment output for " + item.InternalId.Id + ".");
                ProcessUnstructuredData(item, processingResult.Item.RawData);
            }
            catch (EnrichmentPipelineException ex)
            {
                m_Logger.Error("An error occured during post-processing of metadata with Enrichment Pipeline.", ex);

                // The pipeline's own log is reported only when it has entries and the first entry
                // carries a non-empty message.
                if (ex.Log.Count() > 0 && !string.IsNullOrEmpty(ex.Log.FirstOrDefault().Message))
                    m_Logger.Error("Internal log from Enrichment Pipeline: {0}.", ex.Log);

                // A bare throw rethrows the same exception object with its original stack trace.
                throw;
            }
        }
    }
}
