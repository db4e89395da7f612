/*
 * Runs a crawl item through the enrichment pipeline configured on its content item, passing along
 * the execution context stored at construction.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.EnrichmentPipeline.CEWS;
using System.Collections.Generic;

namespace DorbeRex.Search.EnrichmentPipeline
{  
    /// <summary>
    /// Implementation of IEnrichmentPipelineUtils interface.
    /// </summary>
    public class EnrichmentPipelineUtils : IEnrichmentPipelineUtils
    {
        public EnrichmentPipelineUtils(string executionContext)
        {
            ExecutionContext = executionContext;
        }

        public string ExecutionContext { get; set; }

        public void ProcessItemViaEnrichmentPipeline(CrawlItemData crawlItemData, ContentItem content, IEnumerable<ContentMetadataItem> metadataItems)
        {

            // Nothing happens when the content item has no pipeline URL. If PostProcessingMethod
            // does not parse as an enum name or number, TryParse leaves the enum's default value,
            // which is passed to the factory unchanged; the parse is case-sensitive.
            if (!string.IsNullOrEmpty(content.PipelineServiceUrl))
            {
                EnrichmentPipelineFactory enrichmentPipelineFactory = new EnrichmentPipelineFactory();

                PostProcessingMethod postProcessingMethod; 
                System.Enum.TryParse(content.PostProcessingMethod, out postProcessingMethod);                              

                IEnrichmentPipeline enrichmentPipeline = enrichmentPipelineFactory.CreatePipeline(
                    postProcessingMethod,
                    content.PipelineServiceUrl,
                    content.PipelineServiceAuthInfo,
                    content.CewsOutputProperties);
                enrichmentPipeline.EnrichmentPipelineItemPocessor.ProcessItem(crawlItemData, metadataItems, ExecutionContext);
            }
        }
    }
}
