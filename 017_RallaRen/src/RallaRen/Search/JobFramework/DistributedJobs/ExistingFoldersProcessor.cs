/*
 * Expands one job item into job items for the folders recorded under it. Process deserializes the
 * item's crawl state and asks the job data's distributed job service for the stored folders under
 * its UniqueHash. The lookup is limited to this destination, content source and job. Each folder's
 * ids, hashes and sync tokens are copied into a FolderState and serialized into a new folder item
 * for the same job.
 */
using System.Collections.Generic;

using RallaRen.Search.Common;
using RallaRen.Search.JobFramework.DistributedJobs;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
	public class ExistingFoldersProcessor : IItemProcessor
	{
		private static readonly ILogger logger = LogManager.GetLogger(typeof(ExistingFoldersProcessor));

		private DestinationSyncDistributedJobData jobData;

		public ExistingFoldersProcessor(DestinationSyncDistributedJobData jobData)
		{
			this.jobData = jobData;
		}

		public List<DistributedJobItem> FailureIndependentItems
		{
			get
			{
				return null;
			}
		}

		public List<DistributedJobItem> Process(DistributedJobItem jobItem)
		{
			var processedItems = new List<DistributedJobItem>();
			CrawlItemState data = CrawlItemState.Deserialize(jobItem.Data);

			// The parent's UniqueHash selects the child folders, and the job id keeps the lookup
			// to this run.
			var folders = jobData.DistributedJobService.GetFoldersByParent(jobData.DestinationId, jobData.ContentId, data.UniqueHash, jobData.Id);
			foreach (var f in folders)
			{
				FolderState folderState = new FolderState()
				{
					DestinationId = f.DestinationId,
					FolderHash = f.FolderHash,
					FolderId = f.SourceFolderId,
					FolderSubId = f.SourceFolderSubId,
					Id = f.SourceId,
					SubId = f.SourceSubId,
					UniqueHash = f.UniqueHash,
					NextEnumerationSyncToken = f.NextEnumerationSyncToken,
					NextAdditionalChangesSyncToken = f.NextAdditionalChangesSyncToken
				};
				processedItems.Add(new DistributedJobItem()
				{
					Data = folderState.Serialize(),
					IsFolder = true,
					JobId = jobData.Id,
					UniqueHash = f.UniqueHash
				});
			}

			// The parent's state is written back as freshly serialized data before the child items
			// are returned.
			jobItem.Data = data.Serialize();
			return processedItems;
		}
	}
}
