using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.Search.JobFramework.CrawlJobs;
using Search.Performance;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using RallaRen.Search.Common;
using Source = DorbeRex.Search.DataAccess.Source;
using DorbeRex.Search.Common;
using System.Web.Hosting;
using System.Web;
using DorbeRex.Search.DataAccess.DbImpl;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// Crawl job context definition.
    /// </summary>
    public class CrawlJobContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlJobContext" /> class.
        /// </summary>
        /// <param name="dalServiceFactory">The dal service factory.</param>
        /// <param name="itemProcessingParameters">The item processing parameters.</param>
        public CrawlJobContext(IDalServiceFactory dalServiceFactory, ItemProcessingParameters itemProcessingParameters)
        {
            CrawlJobType = itemProcessingParameters.CrawlJobType;
            CrawlJobItem = itemProcessingParameters.CrawlJobItem;
            CacheDatabaseConnectionItem = dalServiceFactory.GetDatabaseConnectionService().Get(itemProcessingParameters.CacheDatabaseConnectionId);

            LoggingContext = LoggingContext.CreateForJob(
                                                    itemProcessingParameters.JobData.Name,
                                                    System.Environment.MachineName,
                                                    itemProcessingParameters.JobData.Id,
                                                    CacheDatabaseConnectionItem.ConnectionString,
                                                    itemProcessingParameters.JobHistoryId,
                                                    itemProcessingParameters.JobData.StartOptions.LogLevel,
                                                    false);


            String rootDir;
            // MapPath returns null when not hosted under ASP.NET, so the application base
            // directory is used instead.
            if (HostingEnvironment.MapPath("~") != null)
            {
                rootDir = HostingEnvironment.MapPath("~");
            }
            else
            {
                rootDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            // Temporary files go under a Temp folder in the application root, created if absent.
            var tempDir = CommonFunctions.EnsureDirectory(Path.Combine(rootDir, @"Temp\"));

            ICrawlSourceFactory crawlSourceFactory = new CrawlSourceFactory();
            var crawlSource = new CrawlSourceAdapter(
                itemProcessingParameters.ContentId,
                CrawlJobItem.JobHistoryId,
                tempDir,
                "Target",
                dalServiceFactory,
                crawlSourceFactory,
                false,
                null); // Target
   

            ConnectionItem = crawlSource.ConnectionItem;
            ContentItem = dalServiceFactory.GetContentService().Get(itemProcessingParameters.ContentId);
            DestinationItem = dalServiceFactory.GetDestinationService().Get(itemProcessingParameters.DestinationId);

            var destinationFactory = new DestinationFactory();
            Destination = destinationFactory.Create(DestinationItem.Handler, ContentItem, dalServiceFactory);


            // The crawler name is tied to the destination id, so each destination is tracked as
            // its own crawler.
            crawlSource.Crawler = "DEST_" + DestinationItem.Id;
            crawlSource.AllowItemsWithNoExtension = DestinationItem.AllowItemsWithNoExtension;
            // Spaces are removed and empty entries dropped, so "pdf, doc,," gives ["pdf","doc"]; a
            // null setting yields an empty list through MyToString.
            crawlSource.AllowedCrawlExtensions = CommonMethods.MyToString(DestinationItem.IncludedFileExtensions).Replace(" ", "").Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);
            crawlSource.ExcludedCrawlExtensions = CommonMethods.MyToString(DestinationItem.ExcludedFileExtensions).Replace(" ", "").Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);

      

            // get AD identities stored in db, to be used on security filtering
            crawlSource.InitializeSecurityIdentities();
            CrawlSource = crawlSource;

            // The permanent change log is loaded only for incremental jobs; for other job types
            // PermanentChangeLogItems stays null.
            if (itemProcessingParameters.CrawlJobType == CrawlJobType.Incremental)
            {
                PermanentChangeLogItems = new Dictionary<string, List<CrawlItem>>();
                var changes = dalServiceFactory.GetPermanentChangeLogService(CacheDatabaseConnectionItem.ConnectionString).GetByContent(itemProcessingParameters.ContentId);


                

                foreach (var change in changes)
                {
                    var crawlItem = new CrawlItem
                                        {
                                            id = change.ItemId,
                                            subid = change.ItemSubId,
                                            folderid = change.FolderId,
                                            foldersubid = change.FolderSubId,
                                            errorCount = change.RetryCount
                                        };

                    // Change log entries are grouped by folder id and folder sub id joined with
                    // "|", for example "12|a", so items in one folder can be looked up together.
                    var key = crawlItem.folderid + "|" + crawlItem.foldersubid;

                    List<CrawlItem> pclItems;
                    // The list is created the first time a folder key appears; later changes in
                    // that folder are appended to it.
                    if (!PermanentChangeLogItems.TryGetValue(key, out pclItems))
                        PermanentChangeLogItems.Add(key, pclItems = new List<CrawlItem>());

                    pclItems.Add(crawlItem);
                }
            }

            // Read after the connection item is set from the crawl source.
            UseDeltaForIncremental = ConnectionItem.UseDeltaForIncremental();
        }

        /// <summary>
        /// Gets the crawl job item.
        /// </summary>
        /// <value>
        /// The crawl job item.
        /// </value>
        public CrawlJobItem CrawlJobItem { get; private set; }

        /// <summary>
        /// Gets the connection item.
        /// </summary>
        /// <value>
        /// The connection item.
        /// </value>
        public ConnectionItem ConnectionItem { get; private set; }

        /// <summary>
        /// Gets the content item.
        /// </summary>
        /// <value>
        /// The content item.
        /// </value>
        public ContentItem ContentItem { get; private set; }

        /// <summary>
        /// Gets the destination item.
        /// </summary>
        /// <value>
        /// The destination item.
        /// </value>
        public DestinationItem DestinationItem { get; private set; }

        /// <summary>
        /// Gets the cache database connection item.
        /// </summary>
        /// <value>
        /// The cache database connection item.
        /// </value>
        public DatabaseConnectionItem CacheDatabaseConnectionItem { get; private set; }

        /// <summary>
        /// Gets the logging context.
        /// </summary>
        /// <value>
        /// The logging context.
        /// </value>
        public LoggingContext LoggingContext { get; private set; }
   
        /// <summary>
        /// Gets or sets the crawl source.
        /// </summary>
        /// <value>
        /// The crawl source.
        /// </value>
        public RallaRen.Search.Common.CrawlSourceAdapter CrawlSource { get; set; }

        /// <summary>
        /// Gets or sets the sink.
        /// </summary>
        /// <value>
        /// The sink.
        /// </value>
        public IDestination Destination { get; set; }

        /// <summary>
        /// Gets the type of the crawl job.
        /// </summary>
        /// <value>
        /// The type of the crawl job.
        /// </value>
        public CrawlJobType CrawlJobType { get; private set; }


        /// <summary>
        /// Gets the permanent change log items.
        /// </summary>
        /// <value>
        /// The permanent change log items.
        /// </value>
        public Dictionary<string, List<CrawlItem>> PermanentChangeLogItems { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [use delta for incremental].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use delta for incremental]; otherwise, <c>false</c>.
        /// </value>
        public bool UseDeltaForIncremental { get; private set; }
    }
}
