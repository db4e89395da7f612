/*
 * Runs a one-off setup pass for a single connection. It schedules up to three Quartz jobs, waits
 * for each to finish, marks the connection's datastores active, then creates metadata properties
 * for one content item. Boolean custom parameters select the wanted jobs, and each job is skipped
 * when the data it would create already exists. RunJobs fetches the scheduler and services into
 * fields, so ScheduleJob relies on RunJobs having set the scheduler first. A failed scheduled job
 * throws out of Execute, while failures in activation and metadata generation are only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz;
using RallaRen.Search.JobFramework;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using Quartz;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Wizard
{
    public class QuickModeJob : Job
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(QuickModeJob));

        private IJobHistoryService _jobHistoryService;
        private IJobDefinitionService _jobDefinitionService;
        private IMailboxService _datastoreService;
        private IConnectionService<ConnectionItem> _connectionService;
        private IScheduler _scheduler;
        
        //Maps the custom param boolean to the jobDefinitionId
        private  Dictionary<string,int> _availableJobs = new Dictionary<string, int>();
        
        //Constructor
        public QuickModeJob(IDalServiceFactory dalServiceFactory):base(dalServiceFactory,true)
        {
            _logger.Trace("Started Quick Mode Wizard job...");
            
            // Each key names a boolean custom parameter, and each value is the job definition id
            // that RunJobs loads when that parameter is true. A true boolean whose key is absent
            // here still passes the default branch of JobShouldBeRun, and then the lookup in
            // RunJobs throws KeyNotFoundException.
            _availableJobs.Add("supportsDatastoresSync", 4);
            _availableJobs.Add("supportsSecuritySync", 2);
            _availableJobs.Add("supportsDatastoreTypes", 5);
        }

        public override void Execute()
        {
            _logger.Trace("Executing the Quick Mode Wizard...");
            
            Stopwatch stopWatch = Stopwatch.StartNew();

            // Runs first and blocks until every chosen job completes, so the activation below sees
            // any datastores a datastore sync created. If a job fails, the exception leaves
            // Execute here and the two later steps do not run.
            RunJobs(CustomParameterValues);

            // The dictionary indexer throws KeyNotFoundException when connectionId is absent,
            // before ActivateDatastores can apply its own null check.
            ActivateDatastores(CustomParameterValues["connectionId"]);
            
            // GenerateMetadata runs its type check and ShouldGenerateMetadata outside its try
            // block, so a service failure while counting existing properties propagates out of
            // Execute.
            GenerateMetadata(CustomParameterValues["contentId"]);

            _logger.Trace($"Finished executing Quick Mode Wizard job. Elapsed time: {stopWatch.ElapsedMilliseconds} ms");
        }

        #region JobLogic
        private void ActivateDatastores(object connectionId)
        {
            int intConnId = -1;
            try
            {
                // Rejects boxed values of any other type, so a long or the string "5" is treated
                // as invalid and is not converted.
                if (connectionId == null || !(connectionId is int)) { _logger.Warn($"Received invalid connection id: {connectionId}"); return; }
                intConnId = (int) connectionId;
            
                _logger.Debug($"Activating all datastore for connection with ID {intConnId}");
                // Stores the service in the field; ShouldRunDatastoreSync uses a local variable of
                // the same name instead.
                _datastoreService = _dalServiceFactory.GetDatastoreService();

                ICollection<DatastoreItem> datastores =  _datastoreService.GetMailboxesByConnectionId(intConnId);
                // Each datastore is saved separately, so an exception midway leaves the earlier
                // ones already active. The catch then logs and returns, which skips the finished
                // message.
                foreach (DatastoreItem datastore in datastores)
                {
                    datastore.IsActive = true;
                    _datastoreService.Save(datastore);
                }

            }
            catch (Exception ex) //We want to be sure that datastore activation doesn't cause the wizard to fail
            {
                _logger.Warn($"Failed to activate datastores for connection ID {intConnId}. Datastore will need to be activated manually");
                return;
            }

            _logger.Debug($"Finished activating all datastores for connection {intConnId}");
        }

        private void GenerateMetadata(object contId)
        {
            int intContId = -1;

            if (contId == null || !(contId is int)) { _logger.Warn($"Received invalid content id: {contId}"); return; }
            intContId = (int) contId;

            if (ShouldGenerateMetadata(intContId))
            {
                try
                {
                    _logger.Debug($"Generating metadata for content with ID {intContId}");
                    
                    ContentItem cont = _dalServiceFactory.GetContentService().Get(intContId);
                    ConnectionItem conn = _dalServiceFactory.GetConnectionService().Get(cont.ConnectionId);

                    string handler = CommonFunctions.GetHandlerClass(conn.Type);
                    _logger.Debug("Building the iCrawlSource...");
                    // The handler class name comes from the connection type. The factory result is
                    // cast to both iCrawlSource and CrawlSourceBase, so a handler of another type
                    // throws InvalidCastException, which the outer catch logs.
                    iCrawlSource crawlSource = (iCrawlSource) new CrawlSourceFactory().Create(handler, conn);
                    ((CrawlSourceBase) crawlSource).DalFactory = _dalServiceFactory;

                    crawlSource.testBenchMode = true;
                    crawlSource.Init("", _dalServiceFactory, intContId, @"c:\", true, 0);

                    _logger.Debug("iCrawl Source is generating metadata properties...");
                    // GenMeta receives the content id as a string, together with the loaded
                    // content item.
                    MetaPropertiesCollection metaProps = crawlSource.GenMeta(intContId.ToString(), false, cont);
                
                
                    List<KeyValuePair<string, Exception>> errors = new List<KeyValuePair<string, Exception>>();
                    IContentSourceMetadataPropertyService _contentMetadataPropertyService =
                        _dalServiceFactory.GetContentSourceMetadataPropertyService();
                    
                    //Save Metadata properties 
                    _logger.Debug($"Saving {metaProps.Count} generated metadata properties for content with id {intContId}");
                    for (int i = 0; i < metaProps.Count; i++)
                    {
                        // Ties each generated property to this content item before saving. The
                        // cast below sits inside the per-property try, so a wrong element type is
                        // handled like a save error.
                        metaProps[i].ContentSourceId = intContId;
                        
                        string prop = metaProps[i].Property;
                        try
                        {
                            _contentMetadataPropertyService.Save((ContentMetadataItem) metaProps[i]);
                        }
                        catch (Exception ex)
                        {
                            // The failing property is logged and recorded in errors, and the loop
                            // carries on, so one bad property does not stop the rest from being
                            // saved.
                            _logger.Error($"Error generating metadata for property {prop}. Ex {ex}");
                            errors.Add(new KeyValuePair<string, Exception>(prop, ex));
                        }
                    }
                }
                catch (Exception ex) //We want to be sure that metadata generation doesn't cause the wizard to fail
                {
                    _logger.Warn($"Failed to generate metadata properties for content {intContId}. " + 
                                 $"Properties need to be generated manually. Error: {ex}");
                }

            }
        }

        private bool ShouldGenerateMetadata(int contentId)
        {
            _logger.Debug($"Checking if metadata properties should be generated for content id {contentId}");
            IContentSourceMetadataPropertyService _contentMetadataPropertyService  =
                _dalServiceFactory.GetContentSourceMetadataPropertyService();

            IEnumerable<ContentMetadataItem> contMetaProps = 
                _contentMetadataPropertyService.GetAllContentMetadataByContent(contentId);

            // Properties are generated only when the content has none yet, so running the wizard
            // again does not create a second set. For example, three existing properties return
            // false. In that branch Count() is evaluated a second time for the log message.
            if (contMetaProps.Count() == 0)
            {
                _logger.Debug($"No metadata properties present for content with id {contentId}. " + 
                             "Metadata properties will be generated");
                return true;
            }
            else
            {
                _logger.Debug($"{contMetaProps.Count()} metadata properties present for content with id {contentId}. " + 
                                       "Metadata properties will not be generated");
                return false;
            }
        }

        /// <summary>
        /// Loops over CustomParameterValues, which Execute also passes in as jobParameters, and
        /// reads only the connection id from jobParameters.
        /// </summary>
        private void RunJobs(Dictionary<string, object> jobParameters)
        {
            _logger.Debug("Checking which jobs are available to be run in Quick Mode for connector...");

            // get scheduler from job data
            _scheduler = JobData.Scheduler;
            
            // get services
            _jobDefinitionService = _dalServiceFactory.GetJobDefinitionService();
            _connectionService = _dalServiceFactory.GetConnectionService();

            //create jobstartoptions for all supported jobs 
            foreach (KeyValuePair<string, object> param in CustomParameterValues)
            {
                // Only boolean values act as job switches. Other parameters, such as connectionId
                // and contentId, pass through without effect.
                if (param.Value is bool)
                {
                    if (JobShouldBeRun(param, jobParameters))
                    {
                        // This is a hard cast, so a connectionId that is missing or not an int
                        // throws here and aborts Execute. ActivateDatastores instead checks the
                        // type softly and returns.
                        int connectionId = (int) jobParameters["connectionId"];
                        string parentGroup = $"Connection-{connectionId}";

                        int jobDefId = _availableJobs[param.Key];
                        JobDefinitionItem jobDef = _jobDefinitionService.Get(jobDefId);
                        ConnectionItem conn = _connectionService.Get(connectionId);
                        
                       // A definition titled "Security Sync" and a connection titled "Mail" give
                       // "Security Sync for Mail". The title becomes the Quartz description and
                       // appears in log and failure messages.
                       string title = $"{jobDef.Title} for {conn.Title}";
                        
                        JobStartOptions options = new JobStartOptions
                        {
                            LogLevel = LogLevel.Debug,
                            Title = title,
                            JobDefinitionId = jobDefId,
                            ParentItemId = connectionId
                        };
                        
                        // ScheduleJob blocks until the job completes, so the selected jobs run one
                        // after another, never in parallel.
                        ScheduleJob(options,jobDef);
                    }
                }
            }
        }

        /// <summary>
        /// Needs _scheduler, which only RunJobs assigns. The fresh GUID serves as the Quartz job
        /// identity and as the key CheckJobStatus uses to read the job's history.
        /// </summary>
        protected void ScheduleJob(JobStartOptions jobStartOptions,JobDefinitionItem jobDefinition)
        {
            _logger.Debug("Scheduling new {0} job...", jobStartOptions.Title);
            
            //create new job details
            string jobId = Guid.NewGuid().ToString();
            IJobDetail newJob = CreateJobDetail(jobId, jobStartOptions, jobDefinition);
            
            //create the trigger
            ITrigger newTrigger = CreateJobTrigger(newJob, jobStartOptions, DateTime.UtcNow);

            //tell quartz to schedule the job using our newTrigger
            _scheduler.ScheduleJob(newJob, newTrigger);
            
            CheckJobStatus(jobId, jobStartOptions.Title);
        }

        private void CheckJobStatus(string jobId, string jobTitle)
        {
            _logger.Debug($"Checking the status of job {jobTitle} with id {jobId}");
            _jobHistoryService = _dalServiceFactory.GetJobHistoryService();

            JobStatus jobStatus = JobStatus.Undefined;
            // Starting at Undefined makes the loop run at least once. It polls once a second with
            // no timeout, stops on Completed and throws on Failed. Any status other than Running
            // or Undefined also ends the loop without a message.
            while (jobStatus == JobStatus.Running || jobStatus == JobStatus.Undefined)
            {
                Thread.Sleep(1000);
                jobStatus = _jobHistoryService.GetLatest(jobId).Status;

                if (jobStatus == JobStatus.Failed)
                {
                    _logger.Error($"Job {jobTitle} with id {jobId} has failed. Quick Mode will now be canceled...");
                    // Nothing in this class catches this exception, so it ends the wizard run
                    // before datastores are activated or metadata is generated.
                    throw new Exception("Quick Mode Wizard job failed on job " + jobTitle);
                }
                else if (jobStatus == JobStatus.Completed)
                {
                    _logger.Debug($"Job {jobTitle} in the Quick Mode Wizard has completed");
                    break;
                }
            }
        }
        
        /// <summary>
        /// Wraps the options in a QuartzJob whose parameters are persisted in the JobDataMap.
        /// RequestRecovery tells Quartz to re-execute the job after a scheduler crash when the
        /// definition is marked recoverable.
        /// </summary>
        private static IJobDetail CreateJobDetail(string jobId, JobStartOptions jobParameters, JobDefinitionItem jobDefinition)
        {
            JobDataMap jobData = new JobDataMap();
            jobData.SetJobParameters(new PersistedJobParameters(jobParameters));

            return JobBuilder.Create<QuartzJob>()
                .WithIdentity(jobId)
                .WithDescription(jobParameters.Title)
                .UsingJobData(jobData)
                .RequestRecovery(jobDefinition.Recoverable)
                .Build();
        }
        
        private static ITrigger CreateJobTrigger(IJobDetail job, JobStartOptions jobParameters, DateTime startDate)
        {
            // A null Schedule gives a trigger that fires once at startDate, which ScheduleJob sets
            // to the current UTC time.
            if (jobParameters.Schedule == null)
            {
                return
                    TriggerBuilder.Create()
                        .StartAt(startDate)
                        .ForJob(job)
                        .Build();
            }

            // With a cron schedule, the DoNothing misfire instruction skips missed fire times
            // instead of catching up. CheckJobStatus then keeps polling until the first scheduled
            // run finishes.
            return 
                TriggerBuilder.Create()
                    .WithCronSchedule(jobParameters.Schedule.RawFormat, x => x.WithMisfireHandlingInstructionDoNothing())
                    .ForJob(job)
                    .Build();
        }
        
        #endregion
        
        #region Job Checks
        
        //returns true if job should be run for that connection i.e system supports and job isn't already scheduled
        private bool JobShouldBeRun(KeyValuePair<string, object> param, Dictionary<string, object> jobParameters)
        {
            _logger.Debug("Checking if job should be run for this connection");
            
            // Only a true value reaches the per-job checks; false means the connector lacks that
            // job.
            if ((bool) param.Value)
            {
                int connectionId = (int) jobParameters["connectionId"];
                switch (param.Key)
                {
                    case "supportsDatastoresSync":
                        return ShouldRunDatastoreSync(connectionId);
                    case "supportsSecuritySync":
                        return ShouldRunSecuritySync(connectionId);
                    case "supportsDatastoreTypes":
                        return ShouldRunDatastoreTypes(connectionId);
                    // Any other true boolean counts as runnable without a check.
                    default:
                        return true;
                }
            }
            // For example, "supportsSecuritySync" logs "Job SecuritySync is not supported by the
            // connector and will not be run".
            _logger.Debug("Job " + param.Key.Replace("supports", "") + " is not supported by the connector and will not be run");
            return false;
        }
        
        // Can only run if no datastores already exist
        private bool ShouldRunDatastoreSync(int connectionId)
        {
            bool shouldRun = false;
            IMailboxService _datastoreService = _dalServiceFactory.GetDatastoreService();
            
            ICollection<DatastoreItem> datastores = _datastoreService.GetMailboxesByConnectionId(connectionId);
            // Existing datastores mean the connection already has its datastore list, so any count
            // above zero skips the sync.
            if (datastores.Count == 0)
            {
                shouldRun = true;
                _logger.Debug($"No datastores found for connection id {connectionId}. DatastoreSync job will be run.");
            }
            else
            {
                _logger.Debug($"{datastores.Count} datastores found for connection id {connectionId}. DatastoreSync Job will not be run");
            }

            return shouldRun;
        }

        //Can only run if there are no users
        private bool ShouldRunSecuritySync(int connectionId)
        {
            bool shouldRun = false;
            IUserMappingService _userService = _dalServiceFactory.GetUserMappingService();
            
            ICollection<UserMappingItem> usersMappings = _userService.GetValidByConnectionId(connectionId, 0, 4000);

            // Any valid user mapping returned for the requested range skips the security sync.
            if (usersMappings.Count == 0)
            {
                shouldRun = true;
                _logger.Debug($"No users found for connection id {connectionId}. SecuritySync job will be run. ");
            }
            else
            {
                _logger.Debug($"{usersMappings.Count} users found for connection id {connectionId}. SecuritySync Job will not be run");

            }
            
            return shouldRun;
        }
        
        //Should only run if there are no datastore types present
        private bool ShouldRunDatastoreTypes(int connectionId)
        {
            bool shouldRun = false;
            IRepositoryService _repoService = _dalServiceFactory.GetRepositoryService();
            
            ICollection<Repository> repos = _repoService.GetByConnectionId(connectionId);
            
            // A null result counts as empty here, whereas the two checks above read Count
            // directly.
            if (repos == null || !repos.Any())
            {
                shouldRun = true;
                _logger.Debug($"No types found for connection id {connectionId}. DatastoreTypes job will be run. ");
            }
            else
            {
                _logger.Debug($"Types were found for connection id {connectionId}. DatastoreTypes Job will not be run");
            }

           return shouldRun;
        }
        
        #endregion
    }
}
