/*
 * Runs one destination synchronization as a scheduled job that hands the item work to
 * DistributedJobManager and blocks until it finishes. Execute first checks the stored job history,
 * then builds the destination and syncs its metadata. It wraps a crawl source adapter, fills a
 * DestinationSyncDistributedJobData (plus pending change-log items grouped by folder in
 * incremental mode) and stamps the destination's last-synchronized time. It then registers the
 * data with the manager and waits on its JobFinished handle. The stop, pause and resume properties
 * forward to the manager with that same data object, so they depend on Execute having created it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using System.Xml;

using RallaRen.Search.Common;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.JobFramework.NotificationModels;
using RallaRen.Search.Jobs;

using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
	public class DistributedDestinationSyncJob : DistributedJobBase
	{
		#region Fields
		private ILogger _logger = LogManager.GetLogger(typeof(DistributedDestinationSyncJob));
		/// <summary>
		/// Created in Execute and reused by the stop, pause and resume setters; it is null until
		/// Execute reaches that point.
		/// </summary>
		private DestinationSyncDistributedJobData _distributedJobData;
		private bool stopRequested;
		private bool pauseRequested;
		private bool resumeRequested;
		/// <summary>
		/// The Full initializer is replaced by the constructor argument, which the two subclasses
		/// fix to Full or Incremental.
		/// </summary>
		private readonly Mode _syncMode = Mode.Full;
		#endregion

		/// <summary>
		/// Protected so only a mode-specific subclass creates it; the default factories can be
		/// swapped through the public setters before Execute runs.
		/// </summary>
		protected DistributedDestinationSyncJob(Mode syncMode)
		{
			_syncMode = syncMode;
			CrawlSourceFactory = new CrawlSourceFactory();
			DestinationFactory = new DestinationFactory();
		}

		public ICrawlSourceFactory CrawlSourceFactory { get; set; }
		public IDestinationFactory DestinationFactory { get; set; }

		#region Job Methods
		public override void Execute()
		{
			// Declared outside the try so the catch can tell whether the history record was loaded
			// and may be marked failed.
			JobHistoryItem originalJobHistoryItem = null;
			try
			{
				originalJobHistoryItem = DalFactory.GetJobHistoryService().Get(this.JobData.JobHistoryId.Value);
				//This loc should be checked because if the load on the machine is really low for any reason, stop requested can occur after the job has already completed.
				if (
					originalJobHistoryItem.Status == JobStatus.Stopped
					|| originalJobHistoryItem.Status == JobStatus.Failed
					|| (originalJobHistoryItem.Status == JobStatus.Skipped)
				) 
				{
					_logger.Info("Job is not started because it's already stopped, failed or skipped");
					return;
				}

				_logger.Debug("Execute method started.");

				IDestination destination = null;

				base.Execute();

				// The content source, which is the job's parent item, supplies the ids of the
				// cache database, connection and destination used below.
				var contentSourceItem = DalFactory.GetContentService().Get(JobData.StartOptions.ParentItemId.Value);
				var databaseConnectionItem = DalFactory.GetDatabaseConnectionService().Get(contentSourceItem.CacheDatabaseConnectionId);
				var connectionItem = DalFactory.GetConnectionService().Get(contentSourceItem.ConnectionId);
				var jobService = DalFactory.GetDistributedJobService(databaseConnectionItem.ConnectionString);
				DestinationItem destinationService = DalFactory.GetDestinationService().Get(contentSourceItem.DestinationId);

				
				//Factory methods
				try
				{
					// Creation and init failures are wrapped, so after the catch joins messages
					// the history reads "Unable to create or update target - " followed by the
					// cause.
					destination = DestinationFactory.Create(destinationService.Handler, contentSourceItem, DalFactory);
					InitDestination(destination, contentSourceItem, JobData, jobService);
				}
				catch (Exception e)
				{
					throw new ApplicationException("Unable to create or update target", e);
				}


				// destID is read only after InitDestination, whose second delegate assigns it from
				// the content source.
				var crawlSource = CreateCrawlSource(JobData, destination.destID);

				// The job data reloads the same content source, destination and connection records
				// itself and binds its own distributed job service to the cache database.
				_distributedJobData = new DestinationSyncDistributedJobData(JobData, new DestinationSyncItemProcessorFactory(), DalFactory, crawlSource, destination);
				// Group changes are flagged on the destination after the job data exists but
				// before the job is handed to the manager.
				InitializeDestinationSecurity(crawlSource, destination, JobData.StartOptions.ParentItemId.Value);
				_distributedJobData.SyncMode = _syncMode;

				_distributedJobData.QuartzJobThread = Thread.CurrentThread;
				// The thread limit comes from the destination's MaxSyncThreads; the logging
				// context writes to the cache database under the job's name, ids and requested log
				// level.
				_distributedJobData.MaxThreadCount = destinationService.MaxSyncThreads;
				_distributedJobData.LoggingContext = LoggingContext.CreateForJob(
				                                                                 _distributedJobData.Name,
				                                                                 Environment.MachineName,
				                                                                 _distributedJobData.UniqueId,
				                                                                 _distributedJobData.CacheDbConnectionItem.ConnectionString,
				                                                                 _distributedJobData.Id,
				                                                                 JobData.StartOptions.LogLevel
				                                                                 ,false
				                                                                );

				// Incremental only: the content's permanent change-log rows are read from the
				// cache database and turned into crawl items, with RetryCount carried as
				// errorCount.
				if (_distributedJobData.SyncMode == Mode.Incremental)
				{
					_distributedJobData.PermanentChangeLogItems = new Dictionary<string, List<CrawlItem>>();

					var content = DalFactory.GetContentService().Get(_distributedJobData.ContentId);
					var cacheDatabaseConnectionId = content.CacheDatabaseConnectionId;
					var cacheDatabaseConnection = DalFactory.GetDatabaseConnectionService().Get(cacheDatabaseConnectionId);

					var changeLogItems = DalFactory.GetPermanentChangeLogService(cacheDatabaseConnection.ConnectionString).GetByContent(_distributedJobData.ContentId);
					foreach (var changelogItem in changeLogItems)
					{
						var crawlItem = new CrawlItem()
							{
								id = changelogItem.ItemId,
								subid = changelogItem.ItemSubId,
								folderid = changelogItem.FolderId,
								foldersubid = changelogItem.FolderSubId,
								errorCount = changelogItem.RetryCount
							};
						
						// Rows are grouped by folder; for example, folder id "F1" with sub id "S1"
						// gives key "F1|S1", and every row with that key goes into one list.
						string sKey = crawlItem.folderid + "|" + crawlItem.foldersubid;
						List<CrawlItem> lciList;
						if (!_distributedJobData.PermanentChangeLogItems.TryGetValue(sKey, out lciList))
							_distributedJobData.PermanentChangeLogItems.Add(sKey, lciList = new List<CrawlItem>());
						lciList.Add(crawlItem);
					}
				}

				// A run whose stored status is already Paused starts with its data flagged as
				// paused, matching that status.
				if (originalJobHistoryItem.Status == JobStatus.Paused)
					_distributedJobData.IsPaused = true;

				// LastSynchronized is taken from the database server's UTC clock before the job is
				// queued, so it marks the start of this run rather than its end.
				if (!_distributedJobData.Recovering)
				{
					//Sets destination last synchronized item
					IDistributedJobService distributedJobService = DalFactory.GetDistributedJobService(null);
					destinationService.LastSynchronized = new DateTime(distributedJobService.GetServerTimeUtc().Ticks, DateTimeKind.Utc);
					DalFactory.GetDestinationService().Save(destinationService);
				}

				DistributedJobManager.Instance.AddJob(_distributedJobData);

				_logger.Debug("Internal job created, waiting for completion...");

				// Blocks this thread until the manager signals JobFinished; the alert and logging
				// below run only after the distributed work is done.
				_distributedJobData.JobFinished.WaitOne();

				// The finish alert is sent at most once here, because the flag is cleared right
				// after.
				if (_distributedJobData.ShouldExecuteGlobalJobFinishedHandler)
				{
					if (InfoAlertEnabled)
						InfoEmail();
					_distributedJobData.ShouldExecuteGlobalJobFinishedHandler = false;
				}

				_logger.Debug("Execute method finished.");
			}
			catch (Exception exc)
			{
				_logger.Error("Execute exception:", exc);

				//If this is a thread abort, we are shutting down... set a failed status but do not cleanup the job history item so that it recovers on restart.
				bool threadAbort = false;
				// Walks the whole InnerException chain, so an abort wrapped inside other
				// exceptions, such as the ApplicationException above, is still detected.
				for (var ex = exc; ex != null; ex = ex.InnerException)
				{
					if (ex is ThreadAbortException)
						threadAbort = true;
				}

				// Only a non-abort failure after the history record was first loaded marks it
				// failed; the record is fetched again so the save starts from its current stored
				// state.
				if (!threadAbort && JobData.JobHistoryId != null && originalJobHistoryItem != null)
				{
					originalJobHistoryItem = DalFactory.GetJobHistoryService().Get(JobData.JobHistoryId.Value);
					originalJobHistoryItem.Status = JobStatus.Failed;
					originalJobHistoryItem.StatusMessage = "A job level (item independent) exception occured while executing the job";

					var sb = new StringBuilder();
					// Joins messages from outer to inner with " - "; for example, an outer "A"
					// around an inner "B" gives "A - B".
					for (var ex = exc; ex != null; ex = ex.InnerException)
					{
						if (sb.Length > 0)
							sb.Append(" - ");
						sb.Append(ex.Message);
					}
					originalJobHistoryItem.ErrorDetails = sb.ToString();

					// The end time comes from the database server clock, like LastSynchronized,
					// not from this machine.
					originalJobHistoryItem.EndTime = DalFactory.GetDistributedJobService(null).GetServerTimeUtc();
					DalFactory.GetJobHistoryService().Save(originalJobHistoryItem);
				}

				//ThreadAbortException should be allowed to flow, otherwise things will not abort correctly during app pool recycling etc.
				throw;
			}
		}

		/// <summary>
		/// Builds the finish alert from the content source, this run's history record and the crawl
		/// log in the cache database, then sends it to the start options' email addresses through
		/// the DestinationSyncTemplate view.
		/// </summary>
		public override void InfoEmail()
		{
			var contentSourceItem = DalFactory.GetContentService().Get(this.JobData.StartOptions.ParentItemId.Value);
			var jobHistoryItem = DalFactory.GetJobHistoryService().Get(this.JobData.JobHistoryId.Value);
			var databaseConnectionItem = DalFactory.GetDatabaseConnectionService().Get(contentSourceItem.CacheDatabaseConnectionId);

			var crawlLogService = DalFactory.GetCrawlLogService(databaseConnectionItem.ConnectionString);

			// Statistics and warning summaries are both filtered by this destination, content
			// source and job history run.
			var crawlStatistics = crawlLogService.GetCrawlStatistics(contentSourceItem.DestinationId, contentSourceItem.Id, this.JobData.JobHistoryId.Value);
			var systemWarningStatistics = crawlLogService.GetCrawlLogSummaryItems(contentSourceItem.DestinationId, contentSourceItem.Id, this.JobData.JobHistoryId.Value, null, 0, 0, out _);

			var configurationItem = DalFactory.GetConfigurationService().Get();

			// The link is the admin site's public URL followed by the fragment
			// "#crawl-log/<content id>/<history id>".
			var emailModel = new DestinationSyncEmail(contentSourceItem, jobHistoryItem, crawlStatistics, systemWarningStatistics, string.Format("{0}#crawl-log/{1}/{2}", configurationItem.AdminSitePublicUrl, contentSourceItem.Id, jobHistoryItem.Id));
			TemplateEmailSender.SendEmail("DestinationSyncTemplate.cshtml", emailModel, this.JobData.StartOptions.EmailAddresses);
		}
		#endregion

		#region Private Helper Methods
		/// <summary>
		/// Builds the adapter that feeds items to the sync from the content source's stored crawl
		/// data, using a Temp folder under the application root and the destination's extension
		/// filters.
		/// </summary>
		private CrawlSourceAdapter CreateCrawlSource(JobData jobData, int destinationId)
		{
			var contentSourceItem = DalFactory.GetContentService().Get(jobData.StartOptions.ParentItemId.Value);
			var destinationItem = DalFactory.GetDestinationService().Get(contentSourceItem.DestinationId);

			// Inside a hosted web app the site root from MapPath is used; otherwise MapPath
			// returns null and the AppDomain base directory is used.
			var sAppPath = HostingEnvironment.MapPath("~") != null ? HostingEnvironment.MapPath("~") : AppDomain.CurrentDomain.BaseDirectory;
			var tempSourceDirectory = CommonFunctions.EnsureDirectory(Path.Combine(sAppPath, "Temp\\"));

			var crawlSource = new CrawlSourceAdapter(contentSourceItem.Id, jobData.JobHistoryId.Value, tempSourceDirectory, "Target", DalFactory, CrawlSourceFactory);
			// The crawler name is the destination id with a prefix; for example, destination 7
			// gives "DEST_7".
			crawlSource.Crawler = "DEST_" + destinationId;

			crawlSource.AllowItemsWithNoExtension = destinationItem.AllowItemsWithNoExtension;
			// Spaces are removed before splitting on commas and empty entries are dropped; for
			// example, " pdf, docx,,txt" gives pdf, docx and txt.
			crawlSource.AllowedCrawlExtensions = CommonMethods.MyToString(destinationItem.IncludedFileExtensions).Replace(" ", "").Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
			crawlSource.ExcludedCrawlExtensions = CommonMethods.MyToString(destinationItem.ExcludedFileExtensions).Replace(" ", "").Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
			// The AD identities stored in the database, read by InitializeDestinationSecurity and the
			// items' security, as the crawl service's CrawlJobContext loads them.
			crawlSource.InitializeSecurityIdentities();

			return crawlSource;
		}

		/// <summary>
		/// The first delegate calls destination.Init and loads metadata properties from the master
		/// content when MasterContentId is set, else from this content. It adds each mapped
		/// dataset's properties, converts them to MetadataField and pushes them to the destination.
		/// </summary>
		private void InitDestination(IDestination destination, ContentItem contentSourceItem, JobData jobData, IDistributedJobService jobService)
		{
			//Destination initilization is only necessary once per destination. Therefore do it between the destinations crawls
			jobService.ManageTargetInitalization(jobData.JobHistoryId.Value, delegate()
			{
				//Initilize the target
				destination.Init();

				//Sync the target
				IContentSourceMetadataPropertyService csPropService = DalFactory.GetContentSourceMetadataPropertyService();
				// Get the master contents properties before syncing the target
				var props = csPropService
					.GetAllContentMetadataByContent(contentSourceItem.MasterContentId ?? contentSourceItem.Id)
					.Select(x => (MetadataItem)x)
					.ToList();

				// Search Metadata in default is show in Destination-BA search Schema, but cannot be searched
				if (contentSourceItem.DatasetMappings != null && contentSourceItem.DatasetMappings.Any())
				{
					IDatasetMetadataPropertyService dsPropService = DalFactory.GetDatasetMetadataPropertyService();
					foreach (DatasetMappingModel datasetMapping in contentSourceItem.DatasetMappings)
					{
						// Union drops entries equal to ones already listed, so a property shared
						// by content and dataset is sent once.
						props = props.Union(dsPropService.GetAllMetadataByDatasetId(datasetMapping.DatasetId)).ToList();
					}
				}

				List<MetadataField> syncProps = props
				                                .Select(prop => new MetadataField
					                                {
						                                Name = prop.Title,
						                                Type = prop.DataTypeString,
						                                IsMultiValue = prop.IsMultiValued,
						                                IsActive = prop.IsActive,
						                                IsRefinable = prop.IsRefinable,
						                                IsRetrievable = prop.IsRetrievable,
						                                IsSearchable = prop.IsSearchable,
						                                IsSortable = prop.IsSortable,
						                                FullTextIndex = prop.IsFullTextIndex,
						                                ExactMatch = prop.IsExactMatch
					                                })
				                                .ToList();

				//Check if an issue has occurred while retrieving the props and if so add the default properties.
				if (!syncProps.Any())
				{
					// Reached only when no property was found; the name list is then empty, so
					// every built-in field from GetDefaultMetadata is added.
					var propNames = syncProps.Select(m => m.Name.ToLower()).ToList();

					foreach (var m in GetDefaultMetadata())
					{
						if (!propNames.Contains(m.Name.ToLower()))
							syncProps.Add(m);
					}
				}

				// Debug-level jobs also switch the destination's trace level to TRACE_DATABASE
				// after the metadata sync.
				destination.SyncMetadata(syncProps.ToArray());
				if (jobData.StartOptions.LogLevel == LogLevel.Debug)
					destination.traceLevel = TraceLevelEnum.TRACE_DATABASE;
			}, 
			delegate()
			{
				// Second delegate given to ManageTargetInitalization; it sets destID from the
				// content source for the steps that read it later.
				destination.destID = contentSourceItem.DestinationId;
			});
		}

		/// <summary>
		/// Combines both built-in property lists under their prefixed names; unlike stored
		/// properties, IsSortable is left at its default.
		/// </summary>
		private List<MetadataField> GetDefaultMetadata()
		{
			return DorbeRex.Toolkit.Common.BuiltinProperties.PropertyDefinitions
				.Union(DorbeRex.Toolkit.Common.BuiltinProperties.ContentSpecificPropertyDefinitions)
				.Select(prop => new MetadataField()
				{
					Name = prop.PrefixedName,
					Type = prop.TypeText,
					IsMultiValue = prop.IsMultiValue,
					IsActive = prop.IsActive,
					ExactMatch = prop.IsExactMatch,
					FullTextIndex = prop.IsFullTextIndex,
					IsRefinable = prop.IsRefinable,
					IsRetrievable = prop.IsRetrievable,
					IsSearchable = prop.IsSearchable
				})
				.ToList();
		}

		/// <summary>
		/// Marks on the destination every valid group mapping changed since the later of the
		/// destination's last content update and the content source's crawl start.
		/// </summary>
		private void InitializeDestinationSecurity(CrawlSourceAdapter crawlSource, IDestination destination, int contentSourceId)
		{
			int iDestId = destination.destID;

			var destinationItem = DalFactory.GetDestinationService().Get(iDestId);
			var contentSourceItem = DalFactory.GetContentService().Get(contentSourceId);

			int iCount = 0;
			// Takes the later time; for example, a last update at T1 and a crawl start at T2 with
			// T1 < T2 gives T2.
			DateTime dtContentSourceSecurityUpdate = destinationItem.ContentLastUpdateTime < contentSourceItem.CrawlStartDate ? contentSourceItem.CrawlStartDate : destinationItem.ContentLastUpdateTime;
			// The source's group mappings; ModifiedAt is the last time the security sync wrote a
			// mapping, which stands for the last change of its users or groups.
			foreach (GroupMappingItem gmi in crawlSource.CrawlSource.Groups.Values)
			{
				if (gmi.Status == GroupMappingStatus.Valid)
				{
					// Destinations that are not iDestinationBase skip the update because of the
					// null-conditional call, though the count still rises.
					if (gmi.ModifiedAt > dtContentSourceSecurityUpdate)
					{
						(destination as iDestinationBase)?.UpdateGroupChanged(gmi.SourceId);
						iCount++;
					}
				}
			}
		}
		#endregion

		#region DistributedFramework Members

		public override bool StopRequested
		{
			get { return stopRequested; }
			set
			{
				stopRequested = value;
				// The flag is stored and the stop is forwarded to the manager on every set,
				// whatever value is assigned.
				DistributedJobManager.Instance.StopJob(_distributedJobData);
			}
		}
		public override bool PauseRequested
		{
			get { return pauseRequested; }
			set
			{
				pauseRequested = value;
				// IsPaused is set before the manager is told, so the data already reads paused
				// when PauseJob runs.
				_distributedJobData.IsPaused = true;
				DistributedJobManager.Instance.PauseJob(_distributedJobData);
			}
		}
		public override bool ResumeRequested
		{
			get { return resumeRequested; }
			set
			{
				resumeRequested = value;
				// IsPaused is cleared before ResumeJob, mirroring the pause order.
				_distributedJobData.IsPaused = false;
				DistributedJobManager.Instance.ResumeJob(_distributedJobData);
			}
		}
		#endregion
	}
}
