/*
 * Fixes the destination sync job to full mode; all behavior comes from
 * DistributedDestinationSyncJob, and only the mode passed to its constructor differs from the
 * incremental job.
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
	public class DistributedDestinationFullUpdateJob : DistributedDestinationSyncJob
	{
		public DistributedDestinationFullUpdateJob()
			: base(Mode.Full)
		{
			
		}
	}
}
