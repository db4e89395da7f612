/*
 * Fixes the destination sync job to incremental mode, which makes Execute load the content's
 * permanent change-log items grouped by folder before queuing the job; nothing else is overridden.
 */
using RallaRen.Search.Common;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.Jobs;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
	public class DistributedDestinationIncrementalUpdateJob : DistributedDestinationSyncJob
	{
		public DistributedDestinationIncrementalUpdateJob()
			: base(Mode.Incremental)
		{
			
		}
	}
}
