/*
 * Maps a configured post-processing method to a concrete enrichment pipeline client and wires that
 * client to the item processor that will drive it. The pipeline is built first and then passed to
 * the constructor of its processor. The processor is then assigned back to the pipeline's
 * EnrichmentPipelineItemPocessor property, so the pipeline and the processor reference each other.
 * Callers reach the processor through that property.
 */
using System;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.ListImpl;
using DorbeRex.Search.EnrichmentPipeline.CEWS;

namespace DorbeRex.Search.EnrichmentPipeline
{
    /// <summary>
    /// Factory creating enrichment pipeline clients.
    /// </summary>
    public class EnrichmentPipelineFactory :IEnrichmentPipelineFactory
    {
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(EnrichmentPipelineFactory));
        /// <summary>
        /// Creates pipeline client instance.
        /// </summary>
        /// <param name="postProcessingMethodString">Type of the pipeline.</param>
        /// <param name="url">Pipeline url.</param>
        /// <returns>
        /// Pipeline client instance.
        /// </returns>
        public IEnrichmentPipeline CreatePipeline(PostProcessingMethod postProcessingMethodString, string url,
                     LoginInformation loginInformation,
            OutputPropertyDefinition[] outputPropertyDefinitionArray = null)          
        {
            m_Logger.Trace("[CreatePipeline] Start enrichment pipline creation in the EnrichmentPipelineFactory.");
            // Stays null when the method is neither Cews nor WebAPI, because the switch has no
            // default branch, so callers receive null for any other value.
            IEnrichmentPipeline enrichmentPipeline = null;
            {                                      

                switch (postProcessingMethodString)
                {
                    case PostProcessingMethod.Cews:
                        m_Logger.Trace("[CreatePipeline] Creating services pipline for enrichment processing.");
                        enrichmentPipeline = new EnrichmentServicePipeline(url, loginInformation, outputPropertyDefinitionArray);
                        // The processor is constructed with the pipeline it will call, so the
                        // pipeline must exist before its processor is created.
                        enrichmentPipeline.EnrichmentPipelineItemPocessor = new EnrichmentPipelineServiceItemProcessor(enrichmentPipeline);
                        break;
                    case PostProcessingMethod.WebAPI:
                        m_Logger.Trace("[CreatePipeline] Creating web API pipline for enrichment processing.");
                        enrichmentPipeline = new EnrichmentWebPipeline(url, loginInformation, outputPropertyDefinitionArray);
                        enrichmentPipeline.EnrichmentPipelineItemPocessor = new EnrichmentPipelineItemWebProcessor(enrichmentPipeline);                        
                        break;
                }

            }
            m_Logger.Trace("[CreatePipeline] Returning erichment pipeline.");
            return enrichmentPipeline;
        }
    }

}
