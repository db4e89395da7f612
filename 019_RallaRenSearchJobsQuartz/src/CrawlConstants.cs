/*
 * Shared integer limits: a batch size range of 100 to 1000 and a non-folder item count of 5000.
 */
namespace RallaRen.Search.Jobs.Quartz
{
	public static class CrawlConstants
	{
		public const int MinBatchSize = 100;
		public const int MaxBatchSize = 1000;
		public const int MaxNonFolderItemCount = 5000;
	}
}
