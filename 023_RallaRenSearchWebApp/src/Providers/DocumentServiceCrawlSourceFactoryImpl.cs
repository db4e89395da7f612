using System;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.Common.Processors;
using RallaRen.Search.WebApp.Services;

namespace RallaRen.Search.WebApp.Providers
{
    /// <summary>
    /// Builds crawl sources for a content item and caches each one in the process-wide MemoryCache
    /// for ten minutes, so repeated calls reuse one initialised instance.
    /// </summary>
    public class DocumentServiceCrawlSourceFactoryImpl : IDocumentServiceCrawlSourceFactory
    {
        private static readonly object m_SyncRoot = new object();

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DocumentServiceCrawlSourceFactoryImpl));

        public iCrawlSource GetCrawlSource(string handlerClass, int contentId, IDalServiceFactory dalFactory, CrawlSourceSettings crawlSourceSettings)
        {
            try
            {
                // One static lock serialises every lookup and build, so two requests for the same
                // key cannot both miss the cache and build twice; the cost is that all keys wait
                // on each other.
                lock (m_SyncRoot)
                {
                    // The key includes cache name, content id and download mode, so one content
                    // item can have separate cached sources per download mode; test bench flags
                    // are not part of the key.
                    var cacheKey = $"SPW:{crawlSourceSettings.CacheName}:CONTENT:{contentId}:DOWNLOADMODE:{crawlSourceSettings.DownloadMode}";

                    var retval = (iCrawlSource)System.Runtime.Caching.MemoryCache.Default[cacheKey];
                    if (retval == null)
                    {

                        // Runs only on a cache miss, so the handler class argument is ignored
                        // whenever a cached instance exists.
                        handlerClass = CommonMethods.GetHandlerClass(handlerClass);
                        var content = dalFactory.GetContentService().Get(contentId);
                        retval = (iCrawlSource)new CrawlSourceFactory().Create(handlerClass, dalFactory.GetConnectionService().Get(content.ConnectionId));
                        retval.Content = content;
                        retval.downloadMode = crawlSourceSettings.DownloadMode;
                        retval.testBenchIgnoreACLs = crawlSourceSettings.TestBenchIgnoreACLs;
                        retval.testBenchMode = crawlSourceSettings.TestBenchMode;
                        retval.DalFactory = dalFactory;

                        var configuration = dalFactory.GetConfigurationService().Get();

                        retval.FormatProcessor = new AdvancedFormatProcessor(
                            CommonFunctions.EnsureDirectory(System.Web.Hosting.HostingEnvironment.MapPath(@"~/Temp\")),
                            configuration);

                        // Init comes after the properties above are assigned and the format
                        // processor is set, so it can rely on them.
                        retval.Init(string.Empty, dalFactory, contentId, CommonFunctions.EnsureDirectory(System.Web.Hosting.HostingEnvironment.MapPath(@"~/Temp\")), false, 0);

                        // An enrichment pipeline is attached only when a pipeline service URL is
                        // configured.
                        if (!string.IsNullOrEmpty(content.PipelineServiceUrl))
                        {
                            var processingMethod = PostProcessingMethod.NoPostProcessing;
                            // If the stored method name does not parse, TryParse leaves the out
                            // value at the enum default, not the value assigned above.
                            Enum.TryParse(content.PostProcessingMethod, out processingMethod);

                            retval.EnrichmentPipeline = new EnrichmentPipelineFactory()
                                .CreatePipeline(
                                    processingMethod,
                                    content.PipelineServiceUrl,
                                    content.PipelineServiceAuthInfo,
                                    content.CewsOutputProperties);
                        }

                        // Apply cache policy
                        System.Runtime.Caching.MemoryCache.Default.Add(
                            cacheKey, 
                            retval, 
                            DateTimeOffset.Now.AddMinutes(10));
                    }

                    // Callers share the cached instance, so changes made to it are seen by later
                    // callers until it expires.
                    return retval;
                }
            }
            catch (Exception ex)
            {
                // Logs the handler class, which is the resolved value if resolution already ran,
                // then rethrows the original exception.
                Logger.Error(LoggingContext.CreateEmpty(), "Error in GetCrawlSource: unable to create class {0} {1}", handlerClass, ex.ToString());
                throw;
            }
        }
    }
}
