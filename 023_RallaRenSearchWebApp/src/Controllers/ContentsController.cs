/*
 * Web API controller for content sources: it lists them with a computed schedule status, deletes,
 * exports and imports them, and starts or stops their synchronization jobs. GetJobInformation
 * first scans the job providers for the definitions titled as incremental crawl, security sync,
 * datastores load and datastore types load, and builds "owner_definition" keys from them.
 * GetJobStatus then matches the engine's scheduled jobs against those keys for one content and its
 * connection. GetAll, StartSynchronization and StopSynchronization call these two in that order
 * and act on the resulting flags.
 */
using RallaRen.Search.Jobs;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    public class ContentsController : AuditableApiController
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentsController));

        private readonly PasswordObfuscator<SqlContentItem> _sqlPasswordObfuscator;
        private readonly PasswordObfuscator<WsContentItem> _wsPasswordObfuscator;

        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IJobEngine _jobEngine;

        private readonly IAuditLogService _auditLogService;

        public ContentsController(IDalServiceFactory dalServiceFactory, IJobEngine jobEngine, IAuditLogService auditLogService) : base(dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _jobEngine = jobEngine;
            _sqlPasswordObfuscator = new PasswordObfuscator<SqlContentItem>(x => new object[] { x.PipelineServiceAuthInfo }, x => dalServiceFactory.GetSqlContentService().Get(x.Id));
            _wsPasswordObfuscator = new PasswordObfuscator<WsContentItem>(x => new object[] { x.PipelineServiceAuthInfo }, x => dalServiceFactory.GetWsContentService().Get(x.Id));
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Job catalog from all providers, gathered by GetJobInformation. The string lists hold
        /// "ownerId_definitionId" keys, so owner 7 with definition 3 gives "7_3". The int lists
        /// hold the connection ids whose provider offers that job. The *DefinitionId fields keep
        /// the last matching definition id, or 0 when none matched.
        /// </summary>
        private class JobInformation
        {
            public List<string> EnabledIncementalCrawlJobs { get; set; }

            public List<string> EnabledSecuritySyncJobs { get; set; }

            public List<string> EnabledDatastoresLoadJobs { get; set; }

            public List<string> EnabledDatastoreTypesLoadJobs { get; set; }

            public List<int> SecuritySyncEnabledConnections { get; set; }

            public List<int> DatastoresLoadEnabledConnections { get; set; }

            public List<int> DatastoreTypesLoadEnabledConnections { get; set; }

            public int CrawlJobDefinitionId { get; set; }

            public int SecuritySyncJobDefinitionId { get; set; }

            public int DatastoresLoadJobDefinitionId { get; set; }

            public int DatastoreTypesLoadJobDefinitionId { get; set; }
        }

        /// <summary>
        /// Per-content result of GetJobStatus. The Needed flags come from the connection id lists,
        /// while Scheduled, Enabled and the job ids come from a matching job that has a schedule.
        /// NextRun and IsRunning are taken only from the crawl job.
        /// </summary>
        private class JobStatusInformation
        {
            public bool IsSecuritySyncNeeded { get; set; }

            public bool IsSecuritySyncScheduled { get; set; }

            public bool IsSecuritySyncEnabled { get; set; }

            public string SecuritySyncJobId { get; set; }

            public bool IsDatastoresLoadNeeded { get; set; }

            public bool IsDatastoresLoadScheduled { get; set; }

            public bool IsDatastoresLoadEnabled { get; set; }

            public string DatastoresLoadJobId { get; set; }

            public bool IsDatastoreTypesLoadNeeded { get; set; }

            public bool IsDatastoreTypesLoadScheduled { get; set; }

            public bool IsDatastoreTypesLoadEnabled { get; set; }

            public string DatastoreTypesLoadJobId { get; set; }

            public bool IsCrawlScheduled { get; set; }

            public bool IsCrawlEnabled { get; set; }

            public string CrawlJobId { get; set; }

            public DateTime? NextRun { get; set; }

            public bool IsRunning { get; set; }
        }

        [HttpGet]
        public IReadOnlyCollection<ContentItem> GetAll()
        {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();
            IConnectionService<ConnectionItem> connectionService = _dalServiceFactory.GetConnectionService();
            IDestinationService destinationService = _dalServiceFactory.GetDestinationService();

            // Ordinal, case-insensitive sort, so "alpha" and "Alpha" sort together without regard
            // to culture.
            List<ContentItem> contents = contentService.GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // Collected once and reused for every item; only the engine's job list is read again
            // per item, inside GetJobStatus.
            JobInformation jobInformation = GetJobInformation();

            foreach (ContentItem item in contents)
            {
                ConnectionItem connection = connectionService.Get(item.ConnectionId);
                item.ConnectionTitle = connection.Title;

                // Created up front so that a failed lookup still leaves an object whose Title can
                // take the placeholder. A missing destination is logged as a warning and does not
                // fail the whole list.
                DestinationItem destinationItem = new DestinationItem();
                try
                {
                    destinationItem = destinationService.Get(item.DestinationId);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Destination set for this content could not be found. Error: {ex}");
                    destinationItem.Title = "No target defined!";
                }

                item.Target = destinationItem.Title;

                JobStatusInformation jobStatus = GetJobStatus(item.Id, connection.Id, jobInformation);
                // A connection job counts as ready when the connection does not need it at all, or
                // when it is both scheduled and enabled. Example: with no Security Sync definition
                // for this connection, IsSecuritySyncNeeded is false and the check passes without
                // any job.
                var isSecuritySyncReady = !jobStatus.IsSecuritySyncNeeded || (jobStatus.IsSecuritySyncScheduled && jobStatus.IsSecuritySyncEnabled);
                var isDatastoresLoadReady = !jobStatus.IsDatastoresLoadNeeded || (jobStatus.IsDatastoresLoadScheduled && jobStatus.IsDatastoresLoadEnabled);
                var isDatastoreTypesLoadReady = !jobStatus.IsDatastoreTypesLoadNeeded || (jobStatus.IsDatastoreTypesLoadScheduled && jobStatus.IsDatastoreTypesLoadEnabled);
                // The crawl has no Needed flag, so it must be scheduled and enabled to count as
                // ready.
                var isCrawlReady = jobStatus.IsCrawlScheduled && jobStatus.IsCrawlEnabled;

                // All four ready gives "Scheduled". A ready crawl with some needed connection job
                // missing or disabled gives "Partially Scheduled". A crawl that is not ready gives
                // "Not Scheduled", whatever the state of the connection jobs.
                if (isSecuritySyncReady && isDatastoresLoadReady && isDatastoreTypesLoadReady && isCrawlReady)
                {
                    item.Status = "Scheduled";
                }
                else if (isCrawlReady)
                {
                    item.Status = "Partially Scheduled";
                }
                else
                {
                    item.Status = "Not Scheduled";
                }

                // The suffix comes only from the crawl job. A running crawl takes precedence over
                // the next-run time, and the next run is shown only when the crawl job is enabled,
                // converted to the server's local time.
                if (jobStatus.IsRunning)
                {
                    item.Status += " ( sync is running )";
                }
                else if (jobStatus.NextRun.HasValue && jobStatus.IsCrawlEnabled)
                {
                    item.Status += $" ( next sync at {jobStatus.NextRun.Value.ToLocalTime()} )";
                }

                if (item.ContentType.Equals(WsContentItem.WEB_SERVICE_CONTENT))
                {
                    _wsPasswordObfuscator.Obfuscate(item as WsContentItem);
                }
                else if (item.ContentType.Equals(SqlContentItem.SQL_CONTENT))
                {
                    _sqlPasswordObfuscator.Obfuscate(item as SqlContentItem);
                }
            }

            return contents;
        }

        /// <summary>
        /// Builds the JobInformation catalog by walking every job provider. Content providers are
        /// searched for the "Target Incremental Update" definition, and connection providers for
        /// the three connection job titles. Titles must match exactly, including case.
        /// </summary>
        private JobInformation GetJobInformation()
        {
            JobInformation jobInformation = new JobInformation();

            var contextSearch = new DorbeRex.Toolkit.SearchJobs.SearchJobsContext(_dalServiceFactory, _jobEngine);
            var jobProviderFactory = contextSearch.GetJobProviderFactory();
            // The lists start empty so that GetJobStatus can call Contains even when no provider
            // offers a job.
            jobInformation.EnabledIncementalCrawlJobs = new List<string>();
            jobInformation.EnabledSecuritySyncJobs = new List<string>();
            jobInformation.EnabledDatastoresLoadJobs = new List<string>();
            jobInformation.EnabledDatastoreTypesLoadJobs = new List<string>();
            jobInformation.SecuritySyncEnabledConnections = new List<int>();
            jobInformation.DatastoresLoadEnabledConnections = new List<int>();
            jobInformation.DatastoreTypesLoadEnabledConnections = new List<int>();

            // Ids stay 0 when no definition with that title is found; the two datastore ids rely
            // on the int default of 0.
            jobInformation.CrawlJobDefinitionId = 0;
            jobInformation.SecuritySyncJobDefinitionId = 0;

            foreach (var jobProvider in jobProviderFactory.GetJobProviders())
            {
                if (jobProvider.ProviderType == DorbeRex.Toolkit.SearchJobs.ProviderType.Content)
                {
                    foreach (var jobDefinition in jobProvider.GetJobDefinitions())
                    {
                        if (jobDefinition.Title == "Target Incremental Update")
                        {
                            jobInformation.EnabledIncementalCrawlJobs.Add($"{jobProvider.OwnerId}_{jobDefinition.Id}");
                            jobInformation.CrawlJobDefinitionId = jobDefinition.Id;
                        }
                    }
                }
                else if (jobProvider.ProviderType == DorbeRex.Toolkit.SearchJobs.ProviderType.Connection)
                {
                    foreach (var jobDefinition in jobProvider.GetJobDefinitions())
                    {
                        if (jobDefinition.Title == "Security Sync")
                        {
                            // Connection providers are read through OwnerId.Value, so a provider
                            // whose OwnerId is null would throw InvalidOperationException here.
                            jobInformation.SecuritySyncEnabledConnections.Add(jobProvider.OwnerId.Value);
                            jobInformation.EnabledSecuritySyncJobs.Add($"{jobProvider.OwnerId}_{jobDefinition.Id}");
                            // When several connections offer the definition, the id from the last
                            // provider is kept, while the lists above still record every owner.
                            jobInformation.SecuritySyncJobDefinitionId = jobDefinition.Id;
                        }
                        else if (jobDefinition.Title == "Datastores Load")
                        {
                            jobInformation.DatastoresLoadEnabledConnections.Add(jobProvider.OwnerId.Value);
                            jobInformation.EnabledDatastoresLoadJobs.Add($"{jobProvider.OwnerId}_{jobDefinition.Id}");
                            jobInformation.DatastoresLoadJobDefinitionId = jobDefinition.Id;
                        }
                        else if (jobDefinition.Title == "Datastore Types Load")
                        {
                            jobInformation.DatastoreTypesLoadEnabledConnections.Add(jobProvider.OwnerId.Value);
                            jobInformation.EnabledDatastoreTypesLoadJobs.Add($"{jobProvider.OwnerId}_{jobDefinition.Id}");
                            jobInformation.DatastoreTypesLoadJobDefinitionId = jobDefinition.Id;
                        }
                    }
                }
            }

            return jobInformation;
        }

        /// <summary>
        /// Derives one content's job state from the engine's current jobs. A job is the crawl job
        /// when its parent is the content and its key is in the crawl list. It is a connection job
        /// when its parent is the connection and its key is in a connection list. Jobs without a
        /// schedule are ignored, and when several jobs match, the last one in the engine's list
        /// wins.
        /// </summary>
        private JobStatusInformation GetJobStatus(int contentId, int connectionId, JobInformation jobInformation)
        {
            JobStatusInformation jobInfo = new JobStatusInformation();
            jobInfo.IsSecuritySyncNeeded = jobInformation.SecuritySyncEnabledConnections.Contains(connectionId);
            jobInfo.IsDatastoresLoadNeeded = jobInformation.DatastoresLoadEnabledConnections.Contains(connectionId);
            jobInfo.IsDatastoreTypesLoadNeeded = jobInformation.DatastoreTypesLoadEnabledConnections.Contains(connectionId);

            // Read fresh on each call, so GetAll queries the engine once per content.
            var jobs = _jobEngine.GetJobs();

            foreach (var job in jobs)
            {
                // The key is rebuilt from the job's own parent and definition, so parent 12 with
                // definition 5 gives "12_5", which must equal a key built in GetJobInformation.
                if (job.StartOptions.ParentItemId == contentId && jobInformation.EnabledIncementalCrawlJobs.Contains($"{job.StartOptions.ParentItemId}_{job.StartOptions.JobDefinitionId}"))
                {
                    // It's a content job
                    if (job.StartOptions.Schedule != null)
                    {
                        jobInfo.IsCrawlScheduled = true;
                        jobInfo.IsCrawlEnabled = job.Enabled;
                        jobInfo.CrawlJobId = job.Id;
                        jobInfo.NextRun = job.NextRun;
                        jobInfo.IsRunning = job.Status == DorbeRex.Search.DataAccess.JobStatus.Running;
                    }
                }

                if (job.StartOptions.ParentItemId == connectionId)
                {
                    //It's a connection job
                    if (job.StartOptions.Schedule != null)
                    {
                        // One key is tested against all three lists, so each connection job is
                        // classified by its definition id.
                        string enabledJobskey = $"{job.StartOptions.ParentItemId}_{job.StartOptions.JobDefinitionId}";

                        if (jobInformation.EnabledSecuritySyncJobs.Contains(enabledJobskey))
                        {
                            jobInfo.IsSecuritySyncScheduled = true;
                            jobInfo.IsSecuritySyncEnabled = job.Enabled;
                            jobInfo.SecuritySyncJobId = job.Id;
                        }

                        if (jobInformation.EnabledDatastoresLoadJobs.Contains(enabledJobskey))
                        {
                            jobInfo.IsDatastoresLoadScheduled = true;
                            jobInfo.IsDatastoresLoadEnabled = job.Enabled;
                            jobInfo.DatastoresLoadJobId = job.Id;
                        }

                        if (jobInformation.EnabledDatastoreTypesLoadJobs.Contains(enabledJobskey))
                        {
                            jobInfo.IsDatastoreTypesLoadScheduled = true;
                            jobInfo.IsDatastoreTypesLoadEnabled = job.Enabled;
                            jobInfo.DatastoreTypesLoadJobId = job.Id;
                        }
                    }
                }
            }

            return jobInfo;
        }

        /// <summary>
        /// Deletes a content only when no other content names it as master content. Otherwise the
        /// exception lists the dependents' titles and nothing is deleted. The audit entry is
        /// written only after a successful delete.
        /// </summary>
        [HttpDelete]
        public void Delete(int id)
        {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();

            // A null result and an empty result both mean there are no dependents.
            var contentsDependentOnThisContent = contentService.GetByMasterContent(id);
            if (contentsDependentOnThisContent != null && contentsDependentOnThisContent.Any())
            {
                throw new Exception($"Cannot delete this content, because it is used as a master content for contents: {string.Join(",", contentsDependentOnThisContent.Select(x => x.Title))} . Please, delete these contents first.");
            }

            contentService.Delete(id);
            LogAction(_auditLogService, null, null, id, "Request logged because of a triggered delete on a content.");
        }

        /// <summary>
        /// Makes sure every job the content needs is scheduled and enabled. If no job is scheduled,
        /// a new one is added with the default schedule from the matching appSettings key. If a job
        /// exists but is disabled, it is enabled, and an enabled job is left as is. Connection jobs
        /// are touched only when the connection's provider offers them.
        /// </summary>
        [HttpPost]
        [Route("api/contents/{contentId}/actions/start")]
        public void StartSynchronization(int contentId)
            {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();
            IConnectionService<ConnectionItem> connectionService = _dalServiceFactory.GetConnectionService();

            ContentItem content = contentService.Get(contentId);
            ConnectionItem connection = connectionService.Get(content.ConnectionId);

            JobInformation jobInformation = GetJobInformation();
            JobStatusInformation jobStatus = GetJobStatus(content.Id, connection.Id, jobInformation);

            if (!jobStatus.IsCrawlScheduled)
            {
                // Schedule crawl job automatically
                _logger.Info($"Schedule a crawl job for content '{content.Title}' automatically using default settings.");
                // The new crawl job is tied to the content id and logs at Warning level, with its
                // schedule string taken from DefaultCrawlSchedule.
                var startOptions = new JobStartOptions
                {
                    JobDefinitionId = jobInformation.CrawlJobDefinitionId,
                    ParentItemId = contentId,
                    LogLevel = DorbeRex.Search.Logging.LogLevel.Warning,
                    Title = $"Target Incremental Update job for " + content.Title + " content source",
                    Schedule = new JobWorkSchedule(ConfigurationManager.AppSettings["DefaultCrawlSchedule"])
                };
                _jobEngine.AddJob(startOptions);
            }
            else if (!jobStatus.IsCrawlEnabled)
            {
                // Start the crawl job
                _logger.Info($"Enable the crawl job for content '{content.Title}'.");
                _jobEngine.EnableJob(jobStatus.CrawlJobId);
            }

            // Connection jobs use the connection id as their parent, so every content on that
            // connection shares them; starting one content can enable them for the others as well.
            if (jobStatus.IsSecuritySyncNeeded)
            {
                if (!jobStatus.IsSecuritySyncScheduled)
                {
                    // Schedule security sync job automatically
                    _logger.Info($"Schedule a security sync job for connnection '{connection.Title}' automatically using default settings.");
                    var startOptions = new JobStartOptions
                    {
                        JobDefinitionId = jobInformation.SecuritySyncJobDefinitionId,
                        ParentItemId = connection.Id,
                        LogLevel = DorbeRex.Search.Logging.LogLevel.Warning,
                        Title = $"Security Sync job for " + connection.Title + " connection",
                        Schedule = new JobWorkSchedule(ConfigurationManager.AppSettings["DefaultSecuritySyncSchedule"])
                    };
                    _jobEngine.AddJob(startOptions);
                }
                else if (!jobStatus.IsSecuritySyncEnabled)
                {
                    // Start the security sync job
                    _logger.Info($"Enable the security sync job for connection '{connection.Title}'.");
                    _jobEngine.EnableJob(jobStatus.SecuritySyncJobId);
                }
            }

            if (jobStatus.IsDatastoresLoadNeeded)
            {
                if (!jobStatus.IsDatastoresLoadScheduled)
                {
                    // Schedule datastores load job automatically
                    _logger.Info($"Schedule a datastores load job for connnection '{connection.Title}' automatically using default settings.");
                    var startOptions = new JobStartOptions
                    {
                        JobDefinitionId = jobInformation.DatastoresLoadJobDefinitionId,
                        ParentItemId = connection.Id,
                        LogLevel = DorbeRex.Search.Logging.LogLevel.Warning,
                        Title = $"Datastores load job for " + connection.Title + " connection",
                        Schedule = new JobWorkSchedule(ConfigurationManager.AppSettings["DefaultDatastoresLoadSchedule"])
                    };
                    _jobEngine.AddJob(startOptions);
                }
                else if (!jobStatus.IsDatastoresLoadEnabled)
                {
                    // Start the datastores load job
                    _logger.Info($"Enable the datastores load job for connection '{connection.Title}'.");
                    _jobEngine.EnableJob(jobStatus.DatastoresLoadJobId);
                }
            }

            if (jobStatus.IsDatastoreTypesLoadNeeded)
            {
                if (!jobStatus.IsDatastoreTypesLoadScheduled)
                {
                    // Schedule datastore types load job automatically
                    _logger.Info($"Schedule a datastore types load job for connnection '{connection.Title}' automatically using default settings.");
                    var startOptions = new JobStartOptions
                    {
                        JobDefinitionId = jobInformation.DatastoreTypesLoadJobDefinitionId,
                        ParentItemId = connection.Id,
                        LogLevel = DorbeRex.Search.Logging.LogLevel.Warning,
                        Title = $"Datastore types load job for " + connection.Title + " connection",
                        Schedule = new JobWorkSchedule(ConfigurationManager.AppSettings["DefaultDatastoreTypesLoadSchedule"])
                    };
                    _jobEngine.AddJob(startOptions);
                }
                else if (!jobStatus.IsDatastoreTypesLoadEnabled)
                {
                    // Start the datastore types load job
                    _logger.Info($"Enable the datastore types load job for connection '{connection.Title}'.");
                    _jobEngine.EnableJob(jobStatus.DatastoreTypesLoadJobId);
                }
            }
        }

        /// <summary>
        /// Disables, but never removes, each scheduled and enabled job found for the content and
        /// its connection. A later start therefore re-enables the same jobs instead of adding new
        /// ones. Because connection jobs are shared, stopping one content also stops them for other
        /// contents on the same connection.
        /// </summary>
        [HttpPost]
        [Route("api/contents/{contentId}/actions/stop")]
        public void StopSynchronization(int contentId)
        {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();
            IConnectionService<ConnectionItem> connectionService = _dalServiceFactory.GetConnectionService();

            ContentItem content = contentService.Get(contentId);
            ConnectionItem connection = connectionService.Get(content.ConnectionId);

            JobInformation jobInformation = GetJobInformation();
            JobStatusInformation jobStatus = GetJobStatus(content.Id, connection.Id, jobInformation);

            if (jobStatus.IsCrawlScheduled && jobStatus.IsCrawlEnabled)
            {
                _jobEngine.DisableJob(jobStatus.CrawlJobId);
            }

            if (jobStatus.IsSecuritySyncNeeded && jobStatus.IsSecuritySyncScheduled && jobStatus.IsSecuritySyncEnabled)
            {
                _jobEngine.DisableJob(jobStatus.SecuritySyncJobId);
            }

            if (jobStatus.IsDatastoresLoadNeeded && jobStatus.IsDatastoresLoadScheduled && jobStatus.IsDatastoresLoadEnabled)
            {
                _jobEngine.DisableJob(jobStatus.DatastoresLoadJobId);
            }

            if (jobStatus.IsDatastoreTypesLoadNeeded && jobStatus.IsDatastoreTypesLoadScheduled && jobStatus.IsDatastoreTypesLoadEnabled)
            {
                _jobEngine.DisableJob(jobStatus.DatastoreTypesLoadJobId);
            }
        }

        /// <summary>
        /// Returns the exported content source JSON as a UTF-8 attachment named ContentSource.json.
        /// </summary>
        [HttpGet]
        [Route("api/contents/{contentId}/export")]
        public HttpResponseMessage Export(int contentId)
        {
            try
            {
                string jsonString = _dalServiceFactory.GetExportImportService().ExportContentSource(contentId);
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(jsonString, Encoding.UTF8)
                };
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = "ContentSource.json";

                return result;
            }
            catch (Exception ex)
            {
                // A failure becomes a 500 response with no body; the reason travels in an
                // ErrorMessage header that joins the fixed text and the exception message.
                var result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                const string errorMessage = "Unable to export content source.";
                _logger.Error(errorMessage, ex);
                result.Headers.Add("ErrorMessage", $"{errorMessage} ({ex.Message})");
                return result;
            }
        }

        /// <summary>
        /// Reads the raw request body as the content source text and passes it to the import
        /// service. The request is audit logged before the import is tried, so failed imports are
        /// logged too.
        /// </summary>
        [HttpPost]
        [Route("api/contents/import")]
        public void Import(HttpRequestMessage requestMessage) 
        {
            try
            {
                LogAction(_auditLogService, null, requestMessage, null, string.Empty);
                _logger.Info("Importing the selected content source.");
                // Blocks on the body read with Wait, after which Result is available; a failed
                // read surfaces as an AggregateException in the catch below.
                Task<string> selectedContentString = requestMessage.Content.ReadAsStringAsync();
                selectedContentString.Wait();
                    
                _dalServiceFactory.GetExportImportService().ImportContentSource(selectedContentString.Result);
                _logger.Info("Selected content source file is imported successfully.");
            }
            catch (Exception ex)
            {
                _logger.Error($"Import failed.", ex);
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
