namespace RallaRen.Search.Jobs.Quartz.Server
{
	using DorbeRex.Search.DataAccess;
	using DorbeRex.Search.Logging;
	using System;
	using System.Linq;
	using System.Threading;

	/// <summary>
	/// Background loop that moves the processed crawl queue items of every cache database into its
	/// crawled items, so the queue tables stay small while crawl jobs run.
	/// </summary>
	public class JobItemSyncThread
	{
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(JobItemSyncThread));

		private readonly IDalServiceFactory _dalServiceFactory;

		public static JobItemSyncThread Instance { get; private set; }

		private JobItemSyncThread(IDalServiceFactory dalServiceFactory)
		{
			_dalServiceFactory = dalServiceFactory;

			var thread = new Thread(DoWork)
			{
				IsBackground = true
			};
			thread.Start();
		}

		public static void Create(IDalServiceFactory dalServiceFactory)
		{
			// Each call starts one more endless thread and replaces Instance, so call it once.
			Instance = new JobItemSyncThread(dalServiceFactory);
		}

		private void DoWork()
		{
			while (true)
			{
				try
				{
					var cacheDatabases = _dalServiceFactory.GetDatabaseConnectionService().GetAll()
						.Where(db => db.Type == DatabaseConnectionType.CacheDatabase);

					foreach (var cacheDatabase in cacheDatabases)
					{
						int removedItems = _dalServiceFactory.GetCrawlJobService(cacheDatabase.ConnectionString).RemoveProcessedItems();
						if (removedItems > 0)
							_logger.Debug("Synchronized {0} processed crawl job items of cache database '{1}'.", removedItems, cacheDatabase.Title);
					}
				}
				catch (Exception x)
				{
					_logger.Error("Failed to synchronize processed crawl job items", x);
				}

				Thread.Sleep(4 * 1000);
			}
		}
	}
}
