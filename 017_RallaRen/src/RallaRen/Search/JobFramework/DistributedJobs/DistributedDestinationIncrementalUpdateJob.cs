using RallaRen.Search.Common;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.JobFramework.IndexClientJobs.DataClasses;
using RallaRen.Search.Jobs;
using RallaRen.Search.JobDefinitions;
using RallaRen.Search.Jobs.ActiveJobData;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.EnrichmentPipeline.ClientBatchProcessors;
using DorbeRex.Search.EnrichmentPipeline.ClientSecurityTrimmers;
using DorbeRex.Search.EnrichmentPipeline.SiteBatchProcessors;
using DorbeRex.Search.IndexService.IndexClient.Pipeline;
using DorbeRex.Search.IndexService.IndexClient.Pipeline.Trackers;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
	/// <summary>
	/// Incremental sync. It adds the pending permanent change-log items to the run; the rest is
	/// shared with the full sync.
	/// </summary>
	public class DistributedDestinationIncrementalUpdateJob : DistributedDestinationSyncJob
	{
		/// <summary>
		/// Passing Mode.Incremental is what makes Execute load the change-log items grouped by
		/// folder.
		/// </summary>
		public DistributedDestinationIncrementalUpdateJob()
			: base(Mode.Incremental)
		{
			
		}
	}
}
