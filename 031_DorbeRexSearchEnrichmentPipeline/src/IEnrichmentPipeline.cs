/*
 * Contracts for the enrichment pipeline: the error codes a pipeline reply can carry, the pipeline
 * itself, a factory that builds one per post-processing method and URL, and the processors and
 * utilities that apply a pipeline to crawled items.
 */
using System.Collections.Generic;
using RallaRen.ContentProcessing.V1;
using DorbeRex.Search.DataAccess.ListImpl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Common;
using LogLevel = RallaRen.ContentProcessing.V1.LogLevel;
using Item = RallaRen.ContentProcessing.V1.Item;

namespace DorbeRex.Search.EnrichmentPipeline
{
    /// <summary>
    /// Codes compared against ItemProcessingResult.ErrorCode. ValidateProcessedResult accepts
    /// NoError and RawDataNotReceived and throws on any other value.
    /// </summary>
    public enum ResponseErrorCodes
    {
        NoError = 0,

        //AutoClassifier Errors
        ExternalCewsError = 13,
        LocalCewsError = 91,
        SerializationError = 26,
        InjectionErrorLog = 39,
        InjectionErrorSerializer = 52,
        InjectionErrorFileFilterFactory = 80,

        //EncoderContentProperties/EmailFileContentProperties Errors
        RawDataNotReceived = 65,

        //Shared Errors
        MissingFileNameProperty = 78,
        MissingUrlProperty = 79,
        MissingFileExtension = 81,

        NullInput = -1
    }

    public interface IEnrichmentPipeline
    {
        IEnrichmentPipelineItemProcessor EnrichmentPipelineItemPocessor { get; set; }

        /// <summary>
        /// Implementations return the processed item, its error code and an optional ForceRecrawl
        /// flag in a single result.
        /// </summary>
        ItemProcessingResult ProcessItem(Item item, LogLevel logLevel);

        IEnumerable<OutputPropertyDefinition> GetOutputProperties();
    }


    public interface IEnrichmentPipelineFactory
    {
        /// <summary>
        /// outputPropertyDefinitionArray is optional; the pipelines in this document keep an empty
        /// array when it is null or empty.
        /// </summary>
        IEnrichmentPipeline CreatePipeline(PostProcessingMethod postProcessingMethodString, string url, LoginInformation loginInformation, OutputPropertyDefinition[] outputPropertyDefinitionArray = null);
    }

    public interface IEnrichmentPipelineItemProcessor
    {
        void ProcessItem(CrawlItemData item, IEnumerable<ContentMetadataItem> metadataDefinitions, string executionContext);
    }    

    public interface IEnrichmentPipelineUtils
    {
        void ProcessItemViaEnrichmentPipeline(CrawlItemData crawlItemData, ContentItem content, IEnumerable<ContentMetadataItem> metadataItems);
    }
}
