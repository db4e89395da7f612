/*
 * Runs a SQL Server work queue for distributed crawl jobs and keeps the per-item crawl state that
 * the queue feeds. Heartbeats, the JobServices registry, JobHistory and server time live behind
 * the content connection string; DistributedJob, ItemQueue, items, PermanentChangeLog and
 * CrawlMessages live behind the cache connection string. A job is seeded by AddRootItem. Services
 * claim New rows as Batched through GetBatch, then report back through SetJobItemStatus or
 * AddJobItemsInChunks. RemoveProcessedItems drains Finished and Failed rows and folds them into
 * items, the permanent change log and crawl messages in one transaction, while the requeue and
 * heartbeat methods return work held by stopped services to New.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Each public method opens its own connection from one of the two stored strings. The
    /// exceptions are SetJobItemStatus with a connection and RequeueItem, which run on whatever
    /// SqlConnection the caller passes and attach no transaction of their own.
    /// </summary>
    public class DbDistributedJobService : IDistributedJobService
    {
        /// <summary>
        /// The logger is static, so every instance writes to the same logger, including the static
        /// registry reader that runs during field initialisation.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DbDistributedJobService));
        /// <summary>
        /// Static, so one lock is shared by every instance in the process; it only serialises bulk
        /// inserts into ItemQueue inside this process and does nothing for other processes writing
        /// to the same table.
        /// </summary>
        private static Object _lockerForItemQueue = new Object();
        /// <summary>
        /// Used only for the Heartbeat, JobServices and JobHistory tables and for the server clock.
        /// </summary>
        private readonly string _contentConnectionString;
        /// <summary>
        /// Used for DistributedJob, ItemQueue, items, PermanentChangeLog and CrawlMessages, which
        /// are the queue and item-state tables.
        /// </summary>
        private readonly string _cacheConnectionString;
        /// <summary>
        /// Evaluated once per instance when it is constructed, by reading the registry;
        /// RemoveProcessedItems deletes change-log rows whose errorCount is greater than this
        /// value, with 5 as the fallback.
        /// </summary>
        private readonly int maxRetryCount = GetPermanentChangelogMaxTryCount();

        /// <summary>
        /// Stored in JobHistory.InitStatus as the enum name string and parsed back with Enum.Parse,
        /// so renaming a member would make stored values unreadable.
        /// </summary>
        private enum InitStatus
        {
            Completed,
            Failed
        }

        /// <summary>
        /// Only stores the two connection strings; no connection is opened until a method runs, so
        /// a bad string surfaces on first use.
        /// </summary>
        public DbDistributedJobService(string contentConnectionString, string cacheConnectionString)
        {
            _contentConnectionString = contentConnectionString;
            _cacheConnectionString = cacheConnectionString;
        }

        /// <summary>
        /// Seeds a job's queue with its root folder exactly once: the MERGE registers the job, and
        /// only the call that actually inserted the DistributedJob row reads the previous root
        /// state from items and enqueues one or two root rows. A repeated call for the same jobId
        /// changes nothing.
        /// </summary>
        public void AddRootItem(int jobId, int destinationId, int contentId, bool isIncremental)
        {
            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    // The transaction is begun inside the lambda so that each run of the lambda
                    // gets a fresh transaction. The catch below rolls it back before rethrowing,
                    // so a failed run leaves no partial job row.
                    var transaction = connection.BeginTransaction();

                    try
                    {
                        var rowCount = 0;

                        // SERIALIZABLE on the MERGE holds a key-range lock for the JobId until
                        // commit. Two services seeding the same job at once therefore cannot both
                        // insert, and only WHEN NOT MATCHED acts, so rowCount is 1 the first time
                        // and 0 afterwards.
                        using (var command = new SqlCommand(
                            @"MERGE DistributedJob WITH (SERIALIZABLE) AS T 
                           USING (SELECT @jobId as JobId) AS S
                           ON T.JobId = S.JobId
                           WHEN NOT MATCHED THEN
                            INSERT (JobId) VALUES (@jobId);", connection))
                        {
                            command.Transaction = transaction;
                            command.Parameters.Add(new SqlParameter("@jobId", jobId));

                            DbHelper.RetryOnDeadlock(() =>

                            {
                                rowCount = command.ExecuteNonQuery();
                            }
                            );
                        }

                        // This gate is what makes seeding one-shot: with rowCount 0 the job
                        // already existed and the transaction commits having done nothing.
                        if (rowCount > 0)
                        {
                            // If no earlier root row exists in items, existingFolder stays an
                            // empty string and the root is queued with empty Data.
                            var existingFolder = "";
                            ExistingFoldersState existingFoldersState = null;

                            // Looks up the previous root record by the fixed uniqueHash literal
                            // for this destination and content. NOLOCK means this read takes no
                            // shared locks and can see uncommitted rows.
                            using (
                                var command =
                                    new SqlCommand(
                                        "SELECT failedPage, lastfullsync_id, itemlastupdate_d, NextEnumerationSyncToken, NextAdditionalChangesSyncToken FROM items WITH (NOLOCK) WHERE dest_id = @dest_id AND contentId = @contentId AND uniqueHash = '077848D78FCFF655CEBBD7C47DEE592F'",
                                        connection))
                            {
                                command.Transaction = transaction;
                                command.Parameters.Add(new SqlParameter("@dest_id", destinationId));
                                command.Parameters.Add(new SqlParameter("@contentId", contentId));

                                using (var reader = command.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        // A failed page is carried over only on incremental runs.
                                        // On a full run FailedPage is always null, and the second
                                        // root row below is never queued.
                                        var failedFolder = isIncremental
                                            ? reader["failedPage"] == DBNull.Value
                                                ? (SyncToken?)null
                                                : new SyncToken((string)reader["failedPage"])
                                            : null;
                                        // lastfullsync_id and itemlastupdate_d may be NULL in the
                                        // table; they become null here rather than failing the
                                        // casts.
                                        var lastFolderSync = reader["lastfullsync_id"] == DBNull.Value
                                            ? (int?)null
                                            : (int)reader["lastfullsync_id"];
                                        var lastFolderSyncDate = reader["itemlastupdate_d"] == DBNull.Value
                                            ? (DateTime?)null
                                            : (DateTime)reader["itemlastupdate_d"];

                                        // The root is described with empty ids and the same fixed
                                        // hash literals used in the lookup, and Existing = true.
                                        // Missing sync tokens become SyncToken.Empty rather than
                                        // null, which keeps later ToString calls in
                                        // DeleteItemsFromQueue well defined.
                                        var data = new FolderState
                                        {
                                            DestinationId = destinationId,
                                            FailedPage = failedFolder,
                                            FolderId = "",
                                            FolderHash = "83732AEACC4514FD8EA4B8BDC3A8F65F",
                                            FolderSubId = "",
                                            Id = "",
                                            SubId = "",
                                            UniqueHash = "077848D78FCFF655CEBBD7C47DEE592F",
                                            LastFullCrawlId = lastFolderSync,
                                            Existing = true,
                                            NextEnumerationSyncToken = (reader["NextEnumerationSyncToken"] == DBNull.Value)
                                                ? SyncToken.Empty
                                                : new SyncToken((string) reader["NextEnumerationSyncToken"]),
                                            NextAdditionalChangesSyncToken = (reader["NextAdditionalChangesSyncToken"] == DBNull.Value)
                                                ? SyncToken.Empty
                                                : new SyncToken((string)reader["NextAdditionalChangesSyncToken"]),

                                        };

                                        // Sql Server stores DateTime without Timezone information 
                                        // so when it's read back from the DB it's Unspecified DateTime type instead of UTC. 
                                        // When we need to serialize this object and send to Sharepoint, conversion is done 
                                        // according local if it's Unspecified. Because of that date value was converted to local time before
                                        // we send it to SharePoint. To prevent this, specify it as UTC, because we write in UTC to the DB 
                                        if (lastFolderSyncDate != null)
                                            data.LastUpdateTime = DateTime.SpecifyKind((DateTime)lastFolderSyncDate, DateTimeKind.Utc);

                                        // This serialized FolderState becomes the Data column of
                                        // the root queue row; DeleteItemsFromQueue later turns it
                                        // back into a state object with
                                        // CrawlItemState.Deserialize.
                                        existingFolder = data.Serialize();

                                        // The extra root entry is queued only for a real failed
                                        // page. Example: an incremental run whose root row has
                                        // failedPage 'p2' queues two rows, a FolderState and an
                                        // ExistingFoldersState. A full run, or a NULL or empty
                                        // token, queues one row.
                                        if (failedFolder != null && failedFolder != SyncToken.Empty)
                                        {
                                          // This state carries the same identity as the root but
                                          // no sync tokens or update time. DeleteItemsFromQueue
                                          // skips ExistingFoldersState rows when draining, so it
                                          // never reaches the items table.
                                          existingFoldersState = new ExistingFoldersState
                                            {
                                                DestinationId = destinationId,
                                                FailedPage = failedFolder,
                                                FolderId = "",
                                                FolderHash = "83732AEACC4514FD8EA4B8BDC3A8F65F",
                                                FolderSubId = "",
                                                Id = "",
                                                SubId = "",
                                                UniqueHash = "077848D78FCFF655CEBBD7C47DEE592F",
                                                LastFullCrawlId = lastFolderSync
                                            };
                                        }
                                    }
                                }
                            }

                            // The root row is a folder at depth 0 with status New and IsCleanUp 0.
                            // ItemId and ServiceId are not supplied, so the first GetBatch that
                            // asks for folders can claim it.
                            using (
                                var command =
                                    new SqlCommand(
                                        "INSERT INTO ItemQueue(JobId, IsFolder, Status, Data, IsCleanUp, Depth) VALUES(@jobId, 1, @newStatus, @data, 0, 0)",
                                        connection))
                            {
                                command.Transaction = transaction;
                                command.Parameters.Add(new SqlParameter("@jobId", jobId));
                                command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                                command.Parameters.Add(new SqlParameter("@data", existingFolder));
                                command.ExecuteNonQuery();
                            }                          

                            // Queued inside the same transaction as the root row, so either both
                            // rows exist or neither does.
                            if (existingFoldersState != null)
                            {
                                using (
                                    var command =
                                        new SqlCommand(
                                            "INSERT INTO ItemQueue(JobId, IsFolder, Status, Data, IsCleanUp, Depth) VALUES(@jobId, 1, @newStatus, @data, 0, 0)",
                                            connection))
                                {
                                    command.Transaction = transaction;
                                    command.Parameters.Add(new SqlParameter("@jobId", jobId));
                                    command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                                    command.Parameters.Add(new SqlParameter("@data", existingFoldersState.Serialize()));
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        // The commit covers the MERGE and both inserts, so the DistributedJob
                        // marker and the root queue rows become visible together.
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                });
            }
        }

        /// <summary>
        /// Counts every queue row of the job whatever its status, folder flag or owning service.
        /// Because of NOLOCK the count can include rows from transactions that are still open.
        /// </summary>
        public int GetQueueLength(int jobId)
        {
            int affectedRowsCount = 0;
            var sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                // The count is passed out through the captured local, which the lambda assigns; it
                // is logged and returned only after the connection is closed.
                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command =
                        new SqlCommand("SELECT COUNT(*) FROM ItemQueue WITH (NOLOCK) WHERE JobId = @jobId", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        affectedRowsCount = (int)command.ExecuteScalar();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
            return affectedRowsCount;
        }

        /// <summary>
        /// A service counts as alive when the whole seconds between its LastHeartbeat and the
        /// server's current time are at most period plus grace. Example: period 30 and grace 10
        /// keep a heartbeat 40 seconds old and drop one 41 seconds old.
        /// RequeueItemsFromStoppedServices uses the strict opposite test.
        /// </summary>
        public List<LivingService> GetLivingServices(int heartbeatPeriod, int hertbeatGraceTime)
        {
            var livingServices = new List<LivingService>();

            using (var sqlConnection = new SqlConnection(_contentConnectionString))
            {
                sqlConnection.OpenWithRetry();

                // Rows are appended to the list declared outside the lambda, so the caller
                // receives whatever the reader produced.
                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand(
                                "SELECT ServiceId, Url FROM Heartbeat WHERE DATEDIFF(second, LastHeartbeat, CURRENT_TIMESTAMP) <= @heartbeatPeriod + @heartbeatGraceTime",
                                sqlConnection))
                    {
                        command.Parameters.Add(new SqlParameter("@heartbeatPeriod", heartbeatPeriod));
                        command.Parameters.Add(new SqlParameter("@heartbeatGraceTime", hertbeatGraceTime));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                livingServices.Add(new LivingService
                                {
                                    Id = (int)reader["ServiceId"],
                                    Url = (string)reader["Url"]
                                });
                        }
                    }
                }
                    );
            }

            return livingServices;
        }

        /// <summary>
        /// Upserts the service's heartbeat in two steps: an UPDATE, then an INSERT only if the
        /// UPDATE touched no row. SQL error 208 (invalid object name) is swallowed in both steps,
        /// so before the Heartbeat table exists the method completes without effect.
        /// </summary>
        public void UpdateHeartbeat(int serviceId)
        {
            using (var connection = new SqlConnection(_contentConnectionString))
            {
                connection.OpenWithRetry();

                // Set by the first lambda and read after it; it stays false both when no row
                // matched and when error 208 was swallowed, and in the latter case the INSERT hits
                // 208 again and is swallowed too.
                var updated = false;

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand(
                                "UPDATE Heartbeat SET LastHeartbeat = CURRENT_TIMESTAMP WHERE ServiceId = @serviceId",
                                connection))
                    {
                        command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                        try
                        {
                            updated = command.ExecuteNonQuery() > 0;
                        }
                        catch (SqlException e) when (e.Number == 208)
                        {
                            // Invalid object name 'heartbeat'. The table is added during the database upgrade.
                            logger.Debug("[Heartbeat] table not present. Will be added when upgrading the datatbase");
                        }
                    }
                }
                    );

                // The INSERT runs as a separate statement with no transaction around both steps,
                // so two concurrent first heartbeats for the same ServiceId can both reach it.
                if (!updated)
                {
                    DbHelper.RetryOnDeadlock(() =>
                    {
                        using (var command = new SqlCommand("INSERT INTO Heartbeat (ServiceId, LastHeartbeat) VALUES (@serviceId, CURRENT_TIMESTAMP)", connection))
                        {
                            command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (SqlException e) when (e.Number == 208)
                            {
                                // Invalid object name 'heartbeat'. The table is added during the database upgrade.
                                logger.Debug("[Heartbeat] table not present. Will be added when upgrading the datatbase");
                            }

                        }
                    }
                    );
                }
            }
        }

        /// <summary>
        /// Once the row is gone the service appears neither in GetLivingServices nor in the
        /// stopped-service subquery of RequeueItemsFromStoppedServices, so rows still tagged with
        /// its id are not requeued by that method.
        /// </summary>
        public void RemoveHeartbeat(int serviceId)
        {
            using (var connection = new SqlConnection(_contentConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command = new SqlCommand("DELETE FROM Heartbeat WHERE ServiceId=@serviceId", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                        command.ExecuteNonQuery();
                    }
                }
                    );
            }
        }

        public void GetLocalQuartzUrlAndServiceId(out string url, out int serviceId)
        {
            // GetSection returns null when the section is not configured, and indexing null then
            // throws NullReferenceException, so the quartz section with the exporter port key must
            // be present.
            var quartzSettings = (System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("quartz");
            string port = quartzSettings["quartz.scheduler.exporter.port"];
            url = "tcp://" + Environment.MachineName + ":" + port + "/ConnectorFrameworkScheduler";

            serviceId = 0;
            // C# does not allow out parameters to be captured by a lambda, so the lambda works on
            // these locals and the result is copied back to serviceId after it.
            string urlResult = url;
            int serviceIdResult = serviceId;

            using (var connection = new SqlConnection(_contentConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command = new SqlCommand("SELECT Id FROM JobServices WHERE Url=@url", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@url", urlResult));
                        try
                        {
                            var result = command.ExecuteScalar();
                            // A NULL scalar means no JobServices row has this exact URL string;
                            // the exception is thrown inside the lambda and is not the 208 case,
                            // so it propagates to the caller.
                            if (result == null || result == DBNull.Value)
                                throw new ApplicationException("Local job service is not registered in configuration database");
                            serviceIdResult = (int)result;
                        }
                        catch (SqlException e) when (e.Number == 208)
                        {
                            // Invalid object name 'dbo.JobServices'. The table is added during the database upgrade.
                            logger.Warn("No [JobsService] table present");
                        }
                    }
                }
                    );

                // When the table is missing, serviceIdResult keeps its initial 0, and that is what
                // the caller receives.
                serviceId = serviceIdResult;
            }
        }

        /// <summary>
        /// Opens a cache connection and runs the connection-taking overload inside the retry
        /// wrapper; the overload logs a debug line again for the same call.
        /// </summary>
        public void SetJobItemStatus(int jobId, int itemId, bool isFolder, int depth, DistributedItemStatus status, string data)
        {
            logger.Debug($"Setting job item status for job id {jobId}");

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    SetJobItemStatus(jobId, itemId, isFolder, depth, status, data, connection);
                }
                    );
            }
        }

        /// <summary>
        /// Overwrites Status and Data of the queue row matching all four of JobId, isFolder, ItemId
        /// and Depth, without a transaction. If any of them differs, zero rows change, and this is
        /// reported only in the trace log.
        /// </summary>
        public void SetJobItemStatus(int jobId, int itemId, bool isFolder, int depth, DistributedItemStatus status, string data, SqlConnection connection)
        {
            logger.Debug($"Set status of item {itemId} from job {jobId} to '{status}'");

            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (
                var command =
                    new SqlCommand(
                        "UPDATE ItemQueue SET Status=@status, data=@data WHERE JobId = @jobId AND isFolder = @isFolder AND ItemId = @itemId AND Depth = @depth",
                        connection))
            {
                // Status is stored as the enum name string, which is the form every other query
                // here compares against, for example 'Finished'.
                command.Parameters.Add(new SqlParameter("@status", status.ToString()));
                command.Parameters.Add(new SqlParameter("@jobId", jobId));
                command.Parameters.Add(new SqlParameter("@isFolder", isFolder));
                command.Parameters.Add(new SqlParameter("@depth", depth));
                command.Parameters.Add(new SqlParameter("@itemId", itemId));
                command.Parameters.Add(new SqlParameter("@data", data));
                affectedRowsCount = command.ExecuteNonQuery();
            }
            logger.Trace($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Documents are served before folders: folders are fetched only when no file rows were
        /// claimed. Example: with 0 New files the method claims up to folderBatchSize folders; with
        /// 3 New files it returns those 3 and no folders. isFolderUnderProcessing is only logged.
        /// </summary>
        public List<DistributedJobItem> GetBatch(int jobId, int nonFolderBatchSize, int folderBatchSize, int serviceId, bool isFolderUnderProcessing)
        {
            logger.Info($"Getting batch for job id {jobId}. ServiceId: {serviceId} IsFolderUnderProcessing: {isFolderUnderProcessing}");

            List<DistributedJobItem> jobItems = GetQueueItems(jobId, nonFolderBatchSize, serviceId, false);
            if (jobItems.Count == 0)
            {
                logger.Info("No documents in queue, fetching folders...");
                // Only get folder when there are no non-folder items
                jobItems = GetQueueItems(jobId, folderBatchSize, serviceId, true);
            }

            logger.Info($"Returning {jobItems.Count} items in a batch for job {jobId}");
            return jobItems;

        }

        /// <summary>
        /// Claims and returns up to batchSize New rows of one kind in a single UPDATE ... OUTPUT.
        /// The status filter and the switch to Batched with this serviceId happen in one statement,
        /// and the returned rows are exactly the ones that statement changed. TOP has no ORDER BY,
        /// so which rows are picked is up to the server.
        /// </summary>
        private List<DistributedJobItem> GetQueueItems(int jobId, int batchSize, int serviceId, bool folders)
        {
            logger.Debug($"Getting queue items for jobId {jobId}. Folders: {folders}");

            var jobItems = new List<DistributedJobItem>();
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    // With batchSize 0, TOP(0) changes nothing and an empty list comes back;
                    // GetBatch then asks for folders.
                    using (
                        var command =
                            new SqlCommand(
                                "UPDATE TOP (@batchSize)  ItemQueue SET Status=@batchedStatus, ServiceId=@serviceId OUTPUT INSERTED.ItemId, INSERTED.IsFolder, INSERTED.Data, INSERTED.IsCleanUp, INSERTED.Depth, INSERTED.UniqueHash WHERE JobId = @jobId AND Status = @newStatus AND isFolder = @isFolder",
                                connection))
                    {
                        command.Parameters.Add(new SqlParameter("@batchSize", batchSize));
                        command.Parameters.Add(new SqlParameter("@batchedStatus", DistributedItemStatus.Batched.ToString()));
                        command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                        command.Parameters.Add(new SqlParameter("@isFolder", folders));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // This counter only feeds the log line; the returned list itself
                                // is the count that callers use.
                                affectedRowsCount++;

                                var isCurrentItemFolder = (bool)reader["isFolder"];
                                var itemId = (int)reader["ItemId"];
                                var itemData = (string)reader["Data"];
                                var isCleanupRequest = (bool)reader["IsCleanUp"];
                                var depth = (int)reader["Depth"];
                                // UniqueHash is nullable in ItemQueue; for example, the root rows
                                // queued by AddRootItem leave it unset, so DBNull becomes null
                                // here.
                                object uniqueHashObj = reader["UniqueHash"];
                                string uniqueHash = uniqueHashObj == DBNull.Value ? null : (string)uniqueHashObj;

                                jobItems.Add(new DistributedJobItem
                                {
                                    JobId = jobId,
                                    ItemId = itemId,
                                    Data = itemData,
                                    IsFolder = isCurrentItemFolder,
                                    IsCleanupRequest = isCleanupRequest,
                                    Depth = depth,
                                    UniqueHash = uniqueHash
                                });
                            }
                        }
                    }
                }
                    );
                }

            logger.Debug($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
            return jobItems;
        }

        /// <summary>
        /// Drains every Finished or Failed row of the job and applies the result in one
        /// transaction: merge updated items, delete hard-deleted items, upsert and prune the
        /// permanent change log, delete change-log rows no longer needed, replace crawl messages
        /// for the touched hashes, then commit. It returns the number of merged plus deleted item
        /// rows.
        /// </summary>
        public int RemoveProcessedItems(int jobId, int targetId, int contentId, bool isIncremental)
        {
            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                int updatedRowCount = 0;

                DbHelper.RetryOnDeadlock(() =>
                {
                    // The transaction is disposed by the using block; if anything throws before
                    // Commit, disposal rolls it back, including the ItemQueue DELETE, so the
                    // drained rows reappear for the next attempt.
                    using (var transaction = cacheConnection.BeginTransaction())
                    {
                        var dataSet = DeleteItemsFromQueue(cacheConnection, transaction, jobId, contentId, isIncremental);

                        // MergeItems receives dest_id and contentid from the first row only. Every
                        // row's contentid is the contentId argument, while dest_id comes from each
                        // state's DestinationId.
                        if (dataSet.Tables["ItemsToMerge"].Rows.Count > 0)
                        {
                            logger.Info($"Merging {dataSet.Tables["ItemsToMerge"].Rows.Count} items in job {jobId}");
                            MergeItems(cacheConnection, transaction, dataSet.Tables["ItemsToMerge"],
                                (int)dataSet.Tables["ItemsToMerge"].Rows[0]["dest_id"],
                                (int)dataSet.Tables["ItemsToMerge"].Rows[0]["contentid"], isIncremental);
                        }

                        if (dataSet.Tables["ItemsToDelete"].Rows.Count > 0)
                        {
                            logger.Info($"Deleting {dataSet.Tables["ItemsToDelete"].Rows.Count} items in job {jobId}");
                            DeleteItems(cacheConnection, transaction, dataSet.Tables["ItemsToDelete"],
                                (int)dataSet.Tables["ItemsToDelete"].Rows[0]["dest_id"],
                                (int)dataSet.Tables["ItemsToDelete"].Rows[0]["contentid"]);
                        }

                        // The merge runs first, then change-log rows for this content whose
                        // errorCount exceeds maxRetryCount are removed. Example: with the default
                        // 5, a row at errorCount 6 is deleted and one at 5 is kept. The prune runs
                        // only when this batch produced change-log rows.
                        if (dataSet.Tables["PermanentChangeLog"].Rows.Count > 0)
                        {
                            MergePermanentChangeLogItems(cacheConnection, transaction, dataSet.Tables["PermanentChangeLog"]);

                            using (var command = new SqlCommand("DELETE FROM PermanentChangeLog WHERE contentId = @contentId AND errorCount > @maxErrorCount"))
                            {
                                command.Connection = cacheConnection;
                                command.Transaction = transaction;
                                command.Parameters.AddWithValue("@contentId", contentId);
                                command.Parameters.AddWithValue("@maxErrorCount", maxRetryCount);
                                command.ExecuteNonQuery();
                            }
                        }

                        // The lookup name differs in case from the table's name
                        // "permanentChangeLogToDelete"; DataSet table lookup ignores case when
                        // only one table matches, so it resolves.
                        if (dataSet.Tables["PermanentChangeLogToDelete"].Rows.Count > 0)
                            DeletePermanentChangeLogItems(cacheConnection, transaction, dataSet.Tables["PermanentChangeLogToDelete"]);

                        // Removes existing messages with CrawlId > 0 for this target and content
                        // whose item hash was drained in this batch, so the bulk copy below
                        // replaces rather than piles up. IsFolderRelated IN (0, 1) matches both
                        // flag values. An empty hash table makes the join delete nothing.
                        using (var command = new SqlCommand(
                            "DELETE cm FROM CrawlMessages cm WITH (TABLOCK) INNER JOIN @uniqueHashes AS uh ON cm.TargetId = @targetId AND cm.ContentId = @contentId AND cm.CrawlId > 0 AND IsFolderRelated IN (0, 1) AND cm.ItemUniqueHash = uh.uniqueHash"))
                        {
                            command.Connection = cacheConnection;
                            command.Transaction = transaction;
                            var parameter = command.Parameters.AddWithValue("@uniqueHashes", dataSet.Tables["UniqueHashes"]);
                            parameter.SqlDbType = SqlDbType.Structured;
                            parameter.TypeName = "[dbo].[UniqueHashesTableType]";
                            command.Parameters.Add(new SqlParameter("@contentId", contentId));
                            command.Parameters.Add(new SqlParameter("@targetId", targetId));
                            command.ExecuteNonQuery();
                        }

                        // No column mappings are set, so SqlBulkCopy maps the DataTable columns by
                        // ordinal position. The column order in CreateCrawlMessagesTableType must
                        // therefore match the CrawlMessages table.
                        using (var sqlBulkCopy = new SqlBulkCopy(cacheConnection, SqlBulkCopyOptions.Default, transaction))
                        {
                            sqlBulkCopy.BulkCopyTimeout = cacheConnection.CommandTimeout;
                            sqlBulkCopy.DestinationTableName = "CrawlMessages";
                            sqlBulkCopy.WriteToServer(dataSet.Tables["CrawlMessages"]); 
                        }

                        transaction.Commit();
                        // Counted after the duplicate removal in DeleteItemsFromQueue, so a hash
                        // that appeared twice in the queue counts once.
                        updatedRowCount = dataSet.Tables["ItemsToMerge"].Rows.Count + dataSet.Tables["ItemsToDelete"].Rows.Count;
                    }
                }
                    );

                return updatedRowCount;
            }

        }

        /// <summary>
        /// Builds the in-memory shape of the items table-valued parameter. Table-valued parameter
        /// columns bind by position, so this column order must match the server table type. The key
        /// (dest_id, contentid, uniqueHash) lets DeleteItemsFromQueue call Rows.Find, and it makes
        /// Rows.Add throw ConstraintException on a duplicate.
        /// </summary>
        private DataTable CreateItemsTableType(string tableName)
        {
            var table = new DataTable(tableName);
            table.Columns.Add("dest_id", typeof(int));
            table.Columns.Add("contentid", typeof(int));
            table.Columns.Add("itemid", typeof(string));
            table.Columns.Add("itemsubid", typeof(string));
            table.Columns.Add("folderid", typeof(string));
            table.Columns.Add("foldersubid", typeof(string));
            table.Columns.Add("status_c", typeof(string));
            table.Columns.Add("lastsync_id", typeof(int));
            table.Columns.Add("extension", typeof(string));
            table.Columns.Add("itemlastupdate_d", typeof(DateTime));
            table.Columns.Add("isFolder", typeof(bool));
            table.Columns.Add("error", typeof(string));
            table.Columns.Add("errorCount", typeof(int));
            table.Columns.Add("uniqueHash", typeof(string));
            table.Columns.Add("folderHash", typeof(string));
            table.Columns.Add("groupHash", typeof(string));
            table.Columns.Add("remoteId", typeof(string));
            table.Columns.Add("failedPage", typeof(string));
            table.Columns.Add("folderParent", typeof(string));
            table.Columns.Add("deleted", typeof(bool));
            table.Columns.Add("status", typeof(char));
            table.Columns.Add("url", typeof(string));
            table.Columns.Add("changeType", typeof(char));
            table.Columns.Add("processingTime", typeof(int));
            table.Columns.Add("lastupdate_d", typeof(DateTime));
            table.Columns.Add("lastfullsync_id", typeof(int));
            table.Columns.Add("NextEnumerationSyncToken", typeof(string));
            table.Columns.Add("NextAdditionalChangesSyncToken", typeof(string));
            table.Columns.Add("ChangeIndicatorHash", typeof(int));
            table.Columns.Add("GroupsHash", typeof(string));
            table.Columns.Add("MembersHash", typeof(string));

            // uniqueHash is part of the key, so a null hash cannot be stored in these tables; a
            // key column rejects nulls.
            table.PrimaryKey = new DataColumn[] { table.Columns["dest_id"], table.Columns["contentid"], table.Columns["uniqueHash"] };

            return table;
        }

        /// <summary>
        /// Shape of the rows bulk-copied into CrawlMessages. The eight-column key rejects a second
        /// message with the same item, type, text hash and parameters hash; AddMessagesToTable
        /// catches that and logs it.
        /// </summary>
        private DataTable CreateCrawlMessagesTableType(string tableName)
        {
            var table = new DataTable(tableName);
            table.Columns.Add("TargetId", typeof(int));
            table.Columns.Add("ContentId", typeof(int));
            table.Columns.Add("CrawlId", typeof(int));
            table.Columns.Add("IsFolderRelated", typeof(bool));
            table.Columns.Add("ItemUniqueHash", typeof(string));
            table.Columns.Add("MessageType", typeof(char));
            table.Columns.Add("MessageHash", typeof(int));
            table.Columns.Add("ParametersHash", typeof(int));
            table.Columns.Add("Source", typeof(string));
            table.Columns.Add("Message", typeof(string));
            table.Columns.Add("Parameters", typeof(string));

            table.PrimaryKey = new DataColumn[] {
                table.Columns["TargetId"],
                table.Columns["ContentId"],
                table.Columns["CrawlId"],
                table.Columns["IsFolderRelated"],
                table.Columns["ItemUniqueHash"],
                table.Columns["MessageType"],
                table.Columns["MessageHash"],
                table.Columns["ParametersHash"] };

            return table;
        }

        /// <summary>
        /// One row per (contentId, uniqueHash); both change-log tables use this shape, so a second
        /// row for the same file in one batch raises ConstraintException.
        /// </summary>
        private DataTable CreatePermanentChangeLogTable(string tableName)
        {
            var table = new DataTable(tableName);
            table.Columns.Add("contentId", typeof(int));
            table.Columns.Add("uniqueHash", typeof(string));
            table.Columns.Add("itemid", typeof(string));
            table.Columns.Add("itemsubid", typeof(string));
            table.Columns.Add("folderid", typeof(string));
            table.Columns.Add("foldersubid", typeof(string));
            table.Columns.Add("error", typeof(string));
            table.Columns.Add("errorCount", typeof(int));
            table.PrimaryKey = new DataColumn[] { table.Columns["contentId"], table.Columns["uniqueHash"] };
            return table;
        }

        /// <summary>
        /// Deletes the job's Finished and Failed queue rows with OUTPUT and turns each into rows of
        /// six in-memory tables that RemoveProcessedItems applies. Every drained row is deleted
        /// from ItemQueue. Rows with no state, cleanup rows and ExistingFoldersState rows leave no
        /// trace in the tables.
        /// </summary>
        private DataSet DeleteItemsFromQueue(SqlConnection connection, SqlTransaction transaction, int jobId, int contentId, bool isIncremental)
        {
            var dataTableItemsToMerge = CreateItemsTableType("ItemsToMerge");
            var dataTableItemsToDelete = CreateItemsTableType("ItemsToDelete");
            var dataTableCrawlMessages = CreateCrawlMessagesTableType("CrawlMessages");
            // A single column of distinct item hashes, passed to the CrawlMessages delete as a
            // table-valued parameter.
            var dataTableUniqueHashes = new DataTable("UniqueHashes");
            var dataTableForPermanentChangelog = CreatePermanentChangeLogTable("PermanentChangeLog");
            //Table contains items that have been actually successfully processed by the connectivity hub and now
            //needs to be removed from the table if the item has been present.
            var dataTableForPermanentChangelogForDelete = CreatePermanentChangeLogTable("permanentChangeLogToDelete");
            // Collects the hash of every drained item that reaches the merge or delete tables,
            // whatever its outcome, so old messages of each such item are cleared.
            var uniqueHashes = new HashSet<string>();
            dataTableUniqueHashes.Columns.Add("UniqueHash", typeof(string));
            int affectedRowsCount = 0;

            Stopwatch sw = Stopwatch.StartNew();

            using (
                var command =
                    new SqlCommand(
                        "DELETE FROM ItemQueue OUTPUT DELETED.IsFolder, DELETED.Status, DELETED.Data, DELETED.IsCleanUp WHERE JobId = @jobId AND Status IN (@finishedStatus, @failedStatus)",
                        connection))
            {
                command.Parameters.Add(new SqlParameter("@jobId", jobId));
                command.Parameters.Add(new SqlParameter("@finishedStatus", DistributedItemStatus.Finished.ToString()));
                command.Parameters.Add(new SqlParameter("@failedStatus", DistributedItemStatus.Failed.ToString()));
                command.Connection = connection;
                command.Transaction = transaction;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        affectedRowsCount++;
                        var isFolder = Convert.ToBoolean(reader["IsFolder"]);
                        var data = Convert.ToString(reader["Data"]);
                        // Only Finished or Failed can appear, because of the WHERE clause; the
                        // value drives status_c and errorCount below.
                        var status = EnumHelper.Parse<DistributedItemStatus>(Convert.ToString(reader["Status"]));

                        var crawlItemState = CrawlItemState.Deserialize(data);
                        var isCleanupRequest = Convert.ToBoolean(reader["IsCleanUp"]);

                        // Skipped rows are already gone from ItemQueue through the DELETE, so a
                        // cleanup request or unreadable Data is consumed without touching items.
                        if (crawlItemState == null || isCleanupRequest)
                            continue;

                        if (crawlItemState is ExistingFoldersState)
                        {
                            // Skip the root with the special state to delete items one level deeper.
                            continue;
                        }

                        if (!uniqueHashes.Contains(crawlItemState.UniqueHash))
                            uniqueHashes.Add(crawlItemState.UniqueHash);

                        // Detects a hash already added in this batch. Calling Delete on a row in
                        // the Added state removes it from the table outright, so the later queue
                        // row wins and can be added with the same key without ConstraintException.
                        // Example: hash H drained first as an update and then as a hard delete
                        // ends as one delete row.
                        var deleteRow = dataTableItemsToDelete.Rows.Find(new object[] { crawlItemState.DestinationId, contentId, crawlItemState.UniqueHash });
                        if (deleteRow != null)
                        {
                            var msg = new StringBuilder();
                            msg.AppendLine("Duplicated item was found in the queue. (Item will be deleted.)");
                            msg.AppendLine("First item:");
                            msg.AppendLine(DataRowToString(deleteRow));
                            msg.AppendLine("Second item:");
                            msg.AppendLine(data);

                            logger.Warn(msg.ToString());
                            deleteRow.Delete();
                        }

                        // The same check against the merge table, so a hash appears in at most one
                        // of the two tables after each iteration.
                        deleteRow = dataTableItemsToMerge.Rows.Find(new object[] { crawlItemState.DestinationId, contentId, crawlItemState.UniqueHash });
                        if (deleteRow != null)
                        {
                            var msg = new StringBuilder();
                            msg.AppendLine("Duplicated item was found in the queue.");
                            msg.AppendLine("First item:");
                            msg.AppendLine(DataRowToString(deleteRow));
                            msg.AppendLine("Second item:");
                            msg.AppendLine(data);

                            logger.Warn(msg.ToString());
                            deleteRow.Delete();
                        }

                        // A state that never received a timestamp gets the current UTC time, so
                        // lastupdate_d is never stored as DateTime.MinValue.
                        if (crawlItemState.Timestamp == DateTime.MinValue)
                            crawlItemState.Timestamp = DateTime.UtcNow;

                        // Only a delete that is also hard leaves the items table through
                        // DeleteItems. A soft delete (IsDeleted without HardDelete) takes the
                        // merge path with deleted set to true.
                        if (crawlItemState.IsDeleted && crawlItemState.HardDelete)
                        {
                            var dataRow = dataTableItemsToDelete.NewRow();
                            dataRow["uniqueHash"] = crawlItemState.UniqueHash;
                            dataRow["folderHash"] = crawlItemState.FolderHash;
                            dataRow["contentid"] = contentId;
                            dataRow["dest_id"] = crawlItemState.DestinationId;
                            dataRow["processingTime"] = crawlItemState.ProcessingTime;
                            dataRow["lastupdate_d"] = crawlItemState.Timestamp;
                            dataRow["deleted"] = true;
                            dataRow["isFolder"] = isFolder;

                            dataTableItemsToDelete.Rows.Add(dataRow);
                        }
                        else
                        {
                            var dataRow = dataTableItemsToMerge.NewRow();
                            dataRow["dest_id"] = crawlItemState.DestinationId;
                            dataRow["contentid"] = contentId;
                            dataRow["itemid"] = crawlItemState.Id;
                            dataRow["itemsubid"] = crawlItemState.SubId;
                            dataRow["folderid"] = crawlItemState.FolderId;
                            dataRow["foldersubid"] = crawlItemState.FolderSubId;
                            // Finished gives status_c "U" and resets errorCount to 0; Failed gives
                            // "EU" and increments the previous count. Example: a state with
                            // ErrorCount 2 that failed again is written with 3.
                            dataRow["status_c"] = status == DistributedItemStatus.Finished ? "U" : "EU";
                            dataRow["lastsync_id"] = jobId;
                            dataRow["itemlastupdate_d"] = crawlItemState.LastUpdateTime;
                            dataRow["isFolder"] = isFolder;
                            dataRow["error"] = "";
                            dataRow["errorCount"] = status == DistributedItemStatus.Finished ? 0 : crawlItemState.ErrorCount + 1;
                            dataRow["uniqueHash"] = crawlItemState.UniqueHash;
                            dataRow["folderHash"] = crawlItemState.FolderHash;
                            dataRow["status"] = crawlItemState.Status;
                            dataRow["processingTime"] = crawlItemState.ProcessingTime;
                            dataRow["url"] = crawlItemState.Url;
                            dataRow["lastupdate_d"] = crawlItemState.Timestamp;
                            dataRow["deleted"] = crawlItemState.IsDeleted;
                            // The cast to object lets ?? combine the nullable int with DBNull, so
                            // a missing full-crawl id is stored as NULL.
                            dataRow["lastfullsync_id"] = crawlItemState.LastFullCrawlId ?? (object)DBNull.Value;

                            // Only item states carry extension, hash columns and remoteId.
                            // remoteId is written only on success, so a failed item leaves it NULL
                            // in this row.
                            if (crawlItemState is ItemState)
                            {
                                ItemState itemState = (ItemState)crawlItemState;
                                dataRow["extension"] = itemState.Extension;
                                dataRow["groupHash"] = itemState.ExpandedGroupsThumbprint;
                                dataRow["GroupsHash"] = itemState.GroupHash;
                                dataRow["MembersHash"] = itemState.MembersHash;
                                dataRow["ChangeIndicatorHash"] = itemState.ChangeIndicatorHash;

                                if (status == DistributedItemStatus.Finished)
                                    dataRow["remoteId"] = itemState.TargetId;

                                // Determine if we are deleting, updating or adding an item.
                                if (crawlItemState.IsDeleted)
                                    dataRow["changeType"] = 'D';
                                else if (isIncremental && crawlItemState.ChangeTypeState == ChangeTypeState.Update)
                                    dataRow["changeType"] = 'U';
                                else
                                    dataRow["changeType"] = 'A';
                            }
                            else if (crawlItemState is FolderState)
                            {
                                // For folders, the Existing flag set when the folder was queued
                                // decides between 'U' and 'A', again only on incremental runs.
                                // Sync tokens are stored in their string form.
                                FolderState folderState = (FolderState)crawlItemState;
                               
                                // If folder is in the changelog already, it gets updated. If not, it gets added
                                // Use FolderState.Existing flag for this
                                dataRow["changeType"] = isIncremental && folderState.Existing ? 'U' : 'A';
                                dataRow["NextEnumerationSyncToken"] = folderState.NextEnumerationSyncToken.ToString();
                                dataRow["NextAdditionalChangesSyncToken"] = folderState.NextAdditionalChangesSyncToken.ToString();
                            }

                            // When there is no failed page the column keeps its default DBNull,
                            // which the folder queries read as "failedPage IS NULL".
                            if (crawlItemState.FailedPage != null)
                            {
                                dataRow["failedPage"] = crawlItemState.FailedPage.Value.ToString();
                            }

                            if (crawlItemState.FolderParent != null)
                                dataRow["folderParent"] = crawlItemState.FolderParent;

                            dataTableItemsToMerge.Rows.Add(dataRow);
                        }

                        //Add all messsages from the crawl item state
                        AddMessagesToTable(crawlItemState.Warnings, dataTableCrawlMessages, 'W', crawlItemState.DestinationId, contentId, jobId, crawlItemState.UniqueHash, crawlItemState is FolderState);
                        // Messages are recorded for every drained item on both paths, with CrawlId
                        // set to the jobId. IsFolderRelated follows the state's type, not the
                        // queue row's IsFolder flag.
                        AddMessagesToTable(crawlItemState.Errors, dataTableCrawlMessages, 'E', crawlItemState.DestinationId, contentId, jobId, crawlItemState.UniqueHash, crawlItemState is FolderState);

                        //Files only: Remvoe from the permanent change log if they need no further update. 
                        //Files only: Add or update to the permanent change log if they need to update from connectivity hub again.
                        if (!isFolder)
                        {
                            // && binds tighter than ||, so this reads None || (ConnectivityHub &&
                            // IsDeleted). Such files leave the permanent change log; any other
                            // recrawl reason upserts them with the reason name as error, and
                            // errorCount 0 on incremental runs or 1 on full runs.
                            if (crawlItemState.RecrawlReason == DorbeRex.Search.DataAccess.Source.None || crawlItemState.RecrawlReason == DorbeRex.Search.DataAccess.Source.ConnectivityHub && crawlItemState.IsDeleted)
                            {
                                var changeLogDeleteRow = dataTableForPermanentChangelogForDelete.NewRow();
                                changeLogDeleteRow["contentId"] = contentId;
                                changeLogDeleteRow["uniqueHash"] = crawlItemState.UniqueHash;
                                changeLogDeleteRow["errorCount"] = 0;

                                // Unlike the items tables, a duplicate here keeps the first row of
                                // the batch; the ConstraintException from the key is caught and
                                // only logged.
                                try
                                {
                                    dataTableForPermanentChangelogForDelete.Rows.Add(changeLogDeleteRow);
                                }
                                catch (ConstraintException)
                                {
                                    logger.Warn($"Item already exists in permanentChangeLogToDelete table for item with unique hash '{crawlItemState.UniqueHash}' (Content id: {contentId}).");
                                }
                            }
                            else
                            {
                                var changeLogInsertRow = dataTableForPermanentChangelog.NewRow();
                                changeLogInsertRow["contentId"] = contentId;
                                changeLogInsertRow["uniqueHash"] = crawlItemState.UniqueHash;
                                changeLogInsertRow["itemid"] = crawlItemState.Id;
                                changeLogInsertRow["itemsubid"] = crawlItemState.SubId;
                                changeLogInsertRow["folderid"] = crawlItemState.FolderId;
                                changeLogInsertRow["foldersubid"] = crawlItemState.FolderSubId;
                                changeLogInsertRow["error"] = crawlItemState.RecrawlReason.ToString();
                                changeLogInsertRow["errorCount"] = isIncremental ? 0 : 1;

                                try
                                {
                                    dataTableForPermanentChangelog.Rows.Add(changeLogInsertRow);
                                }
                                catch (ConstraintException)
                                {
                                    logger.Warn($"Item already exists in permanentChangeLog table for item with unique hash '{crawlItemState.UniqueHash}' (Content id: {contentId}).");
                                }
                            }
                        }
                    }
                }
            }

            // The set is copied into the table-valued parameter table only after the loop, so each
            // hash appears once.
            foreach (var uniqueHash in uniqueHashes)
                dataTableUniqueHashes.Rows.Add(new[] { uniqueHash });

            // The tables are stored under the names given at creation, and RemoveProcessedItems
            // looks them up by those names, so renaming one here breaks the lookups there.
            var dataSet = new DataSet();
            dataSet.Tables.Add(dataTableItemsToMerge);
            dataSet.Tables.Add(dataTableItemsToDelete);
            dataSet.Tables.Add(dataTableCrawlMessages);
            dataSet.Tables.Add(dataTableUniqueHashes);
            dataSet.Tables.Add(dataTableForPermanentChangelog);
            dataSet.Tables.Add(dataTableForPermanentChangelogForDelete);

            logger.Debug($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
            return dataSet;
        }

        /// <summary>
        /// Turns each message into a CrawlMessages row for one item. Two Source values get display
        /// names with spaces, and every other source keeps its enum name. A row whose key
        /// duplicates one already in the table is logged and dropped.
        /// </summary>
        private void AddMessagesToTable(IEnumerable<ItemProcessingContext.Message> messages, DataTable table, 
            char messageType, int targetId, int contentId, int crawlId, string uniqueHash, bool isFolderRelated)
        {
            foreach (var message in messages)
            {
                string sourceName = message.Source.ToString();
                if (message.Source == DorbeRex.Search.DataAccess.Source.ConnectivityHub)
                    sourceName = "Connectivity Hub";
                else if (message.Source == DorbeRex.Search.DataAccess.Source.ContentEnrichment)
                    sourceName = "Content Enrichment";

                var dataRow = table.NewRow();
                dataRow["TargetId"] = targetId;
                dataRow["ContentId"] = contentId;
                // The crawl id stored with each message is whatever the caller passes;
                // DeleteItemsFromQueue passes the jobId, and this matches the "CrawlId > 0" filter
                // of the message delete only when that id is positive.
                dataRow["CrawlId"] = crawlId; 
                dataRow["IsFolderRelated"] = isFolderRelated;
                dataRow["ItemUniqueHash"] = uniqueHash; 
                dataRow["MessageType"] = messageType;
                // The key columns hold hash codes of the text and parameters rather than the text
                // itself, so two messages that differ only in Source collide and the second is
                // dropped.
                dataRow["MessageHash"] = message.Text.GetHashCode();
                dataRow["ParametersHash"] = message.Parameters.GetHashCode();
                dataRow["Message"] = message.Text;
                dataRow["Parameters"] = message.Parameters;
                dataRow["Source"] = sourceName;

                try
                {
                    table.Rows.Add(dataRow);
                }
                catch (ConstraintException)
                {
                    logger.Warn($"[AddMessagesToTable] Duplicate message already exists in the table for item with unique hash '{uniqueHash}'.\r\n ");
                }
            }
        }

        /// <summary>
        /// Hands the whole merge table to the MergeItems stored procedure as one table-valued
        /// parameter, inside the caller's transaction. The returned count is whatever row count the
        /// procedure reports, and it is only logged.
        /// </summary>
        private void MergeItems(SqlConnection connection, SqlTransaction transaction, DataTable itemsTable, int destinationId, int contentId, bool isIncremental)
        {
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var command = new SqlCommand("MergeItems"))
            {
                logger.Info($"CommandTimeout in {MethodBase.GetCurrentMethod().Name} is: {connection.CommandTimeout}; ConnectionTimeout in {MethodBase.GetCurrentMethod().Name} is: {connection.ConnectionTimeout}; TransactionTimeout in {MethodBase.GetCurrentMethod().Name} is {transaction.Connection.CommandTimeout}");
                logger.Info($"{MethodBase.GetCurrentMethod().Name} is processing {itemsTable.Rows.Count} items");
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@isIncremental", isIncremental));
                command.Parameters.Add(new SqlParameter("@dest_id", destinationId));
                command.Parameters.Add(new SqlParameter("@contentId", contentId));
                // No TypeName is set here; for a stored procedure call the server takes the table
                // type from the procedure's parameter declaration.
                var parameter = command.Parameters.AddWithValue("@items", itemsTable);
                parameter.SqlDbType = SqlDbType.Structured;
                affectedRowsCount = command.ExecuteNonQuery();
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Deletes from Items every row of this destination and content whose uniqueHash is in the
        /// lookup table, in rounds of DELETE TOP(batch). The loop stops at the first round that
        /// deletes nothing. Example: 2500 matching rows with a batch size of 1000 delete 1000,
        /// 1000, 500, then 0, which makes four executions.
        /// </summary>
        private void DeleteItems(SqlConnection connection, SqlTransaction transaction, DataTable itemsTable, int destinationId, int contentId)
        {
            logger.Info($"[DeleteItems]Total items in the lookup table is: {itemsTable.Rows.Count}");

            // Read the batch size from the application settings
            string batchSizeString = ConfigurationManager.AppSettings["ItemsTableClanupBatchSize"];
            // A missing or non-numeric setting leaves batchSize at 0; the whole lookup table is then used as one round.
            Int32.TryParse(batchSizeString, out int batchSize);
            if (batchSize <= 0)
                batchSize = itemsTable.Rows.Count;

            int totalAffectedRows = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.Transaction = transaction;
                // The Deleted IN (0,1) and IsFolder IN (0,1) predicates match every value of those
                // flags, so only dest_id, contentId and the hash decide which rows go.
                command.CommandText = "DELETE TOP(@batchsize) i FROM Items i INNER JOIN @items ip ON i.dest_id = @dest_id AND i.contentId = @contentId AND i.Deleted IN (0,1) AND i.IsFolder IN (0,1) AND i.uniqueHash = ip.uniqueHash";

                var parameter = command.Parameters.AddWithValue("@items", itemsTable);
                parameter.SqlDbType = SqlDbType.Structured;
                parameter.TypeName = "[dbo].[ItemsTableType]";
                command.Parameters.Add(new SqlParameter("@dest_id", destinationId));
                command.Parameters.Add(new SqlParameter("@contentId", contentId));
                command.Parameters.Add(new SqlParameter("@batchsize", batchSize));

                while (true)
                {
                     // All rounds run inside the caller's transaction, so the rows deleted here
                     // disappear only when RemoveProcessedItems commits, and all of them come back
                     // if it rolls back.
                     int affectedRowsCount = command.ExecuteNonQuery();
                    
                    totalAffectedRows += affectedRowsCount;

                    logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
                    sw.Restart();

                    if (affectedRowsCount == 0)
                    {
                        // No more affected rows, exit the loop
                        logger.Info($"[DeleteItems] Total affected items count is: {totalAffectedRows}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the change-log rows to the MergePermanentChangeLog stored procedure in the
        /// caller's transaction. How existing rows and errorCount are combined is decided by that
        /// procedure; afterwards the caller prunes rows over the retry limit.
        /// </summary>
        private void MergePermanentChangeLogItems(SqlConnection connection, SqlTransaction transaction, DataTable permanentChangeLogTable)
        {
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var command = new SqlCommand("MergePermanentChangeLog"))
            {
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.StoredProcedure;
                var parameter = command.Parameters.AddWithValue("@permanentChangeLog", permanentChangeLogTable);
                parameter.SqlDbType = SqlDbType.Structured;
                affectedRowsCount = command.ExecuteNonQuery();
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }
        /// <summary>
        /// Removes change-log rows whose (contentId, uniqueHash) pair appears in the lookup table.
        /// Rows for hashes that are not present are simply not matched.
        /// </summary>
        private void DeletePermanentChangeLogItems(SqlConnection connection, SqlTransaction transaction, DataTable permanentChangeLogTable)
        {
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var command = new SqlCommand("DELETE p FROM permanentChangeLog p INNER JOIN @permanentChangeLog pp ON p.contentId = pp.contentId AND p.uniqueHash = pp.uniqueHash"))
            {
                command.Connection = connection;
                command.Transaction = transaction;
                var parameter = command.Parameters.AddWithValue("@permanentChangeLog", permanentChangeLogTable);
                parameter.SqlDbType = SqlDbType.Structured;
                parameter.TypeName = "[dbo].[PermanentChangeLogTableType]";
                affectedRowsCount = command.ExecuteNonQuery();
            }

            logger.Debug($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Deletes every queue row of the job: New, Batched, Finished, Failed and the cleanup row
        /// alike. Rows still being worked on by other services are dropped as well.
        /// </summary>
        public void ClearQueue(int jobId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand("DELETE FROM ItemQueue WHERE JobId = @jobId", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Deletes only rows not yet claimed; Batched rows stay, and so do Finished and Failed rows
        /// waiting for RemoveProcessedItems.
        /// </summary>
        public void RemoveNewItemsFromQueue(int jobId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand("DELETE FROM ItemQueue WHERE JobId = @jobId AND Status=@newStatus", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Deletes only the rows this service holds as Batched; other services' claims and finished
        /// results are left alone.
        /// </summary>
        public void RemoveBatchedItemsFromQueue(int jobId, int serviceId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand(
                                "DELETE FROM ItemQueue WHERE JobId = @jobId AND Status=@batchedStatus AND ServiceId=@serviceId",
                                connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@batchedStatus", DistributedItemStatus.Batched.ToString()));
                        command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Reduces the job's queue to one state by priority: any New row first, then a Batched
        /// folder, then any other Batched row, then any row at all, else NoItems. Example: Finished
        /// rows plus one Batched file give ProcessingItemsOnly. A Batched folder gives
        /// ItemsWillBeAvailable because processing it can queue more work.
        /// </summary>
        public DistributedJobState GetJobState(int jobId)
        {
            bool hasNewItem = false;
            bool hasInProcessingFolder = false;
            bool hasInProcessingItem = false;
            bool anyItems = false;
            var sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    // DISTINCT over (IsFolder, Status) returns one row per combination, so the
                    // reader sees only a handful of rows even for large queues.
                    using (var command = new SqlCommand("SELECT DISTINCT IsFolder, Status FROM ItemQueue WITH (NOLOCK) WHERE JobId = @jobId", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                anyItems = true;
                                var isFolder = (bool)reader["IsFolder"];
                                // Enum.Parse throws ArgumentException for a Status string that is
                                // not an enum name, and that fails the whole call.
                                var status = (DistributedItemStatus)Enum.Parse(typeof(DistributedItemStatus), (string)reader["Status"]);

                                if (status == DistributedItemStatus.New)
                                    hasNewItem = true;
                                else if (isFolder && status == DistributedItemStatus.Batched)
                                    hasInProcessingFolder = true;
                                else if (status == DistributedItemStatus.Batched)
                                    hasInProcessingItem = true;
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Elapsed:{sw.Elapsed}");

            if (hasNewItem)
                return DistributedJobState.ItemsAvailable;
            else if (hasInProcessingFolder)
                return DistributedJobState.ItemsWillBeAvailable;
            else if (hasInProcessingItem)
                return DistributedJobState.ProcessingItemsOnly;
            else if (anyItems)
                return DistributedJobState.ProcessedItemsOnly;
            else
                return DistributedJobState.NoItems;
        }

        /// <summary>
        /// Returns to New, without an owner, every row of the job whose ServiceId belongs to a
        /// Heartbeat row older than period plus grace seconds. There is no Status filter, so every
        /// row tagged with such a service is reset. Services without a Heartbeat row do not match
        /// the subquery.
        /// </summary>
        public int RequeueItemsFromStoppedServices(int jobId, int heartbeatPeriod, int heartbeatGraceTime)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand("UPDATE ItemQueue SET Status = @newStatus, ServiceId = NULL WHERE JobId = @jobId AND ServiceId in (SELECT ServiceId FROM dbo.Heartbeat WHERE DATEDIFF(second, LastHeartbeat, CURRENT_TIMESTAMP) > @hertbeatPeriod + @hertbeatGraceTime)", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@hertbeatPeriod", heartbeatPeriod));
                        command.Parameters.Add(new SqlParameter("@hertbeatGraceTime", heartbeatGraceTime));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
            return affectedRowCount;
        }

        /// <summary>
        /// Returns every Batched row of the job to New whatever service claimed it; the log labels
        /// the count as folders, but files are included.
        /// </summary>
        public int RequeueAllItems(int jobId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand("UPDATE ItemQueue SET Status = @newStatus, ServiceId = NULL WHERE JobId = @jobId AND Status=@batchedStatus", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@batchedStatus", DistributedItemStatus.Batched.ToString()));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Folders:{affectedRowCount} Elapsed:{sw.Elapsed}");
            return affectedRowCount;
        }

        /// <summary>
        /// Runs on the caller's connection without a transaction. It matches only JobId and ItemId,
        /// unlike SetJobItemStatus, which also needs isFolder and Depth, and it replaces Data so
        /// the next claimant resumes from the updated state.
        /// </summary>
        public int RequeueItem(int jobId, int itemId, string data, SqlConnection connection)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();
            using (
                var command = new SqlCommand("UPDATE ItemQueue SET Status = @newStatus, ServiceId = NULL, Data = @data WHERE JobId = @jobId AND ItemId=@itemId", connection))
            {
                command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                command.Parameters.Add(new SqlParameter("@data", data));
                command.Parameters.Add(new SqlParameter("@jobId", jobId));
                command.Parameters.Add(new SqlParameter("@itemId", itemId));
                affectedRowCount = command.ExecuteNonQuery();
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Folders:{affectedRowCount} Elapsed:{sw.Elapsed}");
            return affectedRowCount;
        }

        /// <summary>
        /// Resets every row this service owns, whatever its status, to New without an owner, so
        /// even its Finished and Failed rows go back into the claimable pool.
        /// </summary>
        public int RequeueItemsForService(int jobId, int serviceId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command = new SqlCommand("UPDATE ItemQueue SET Status = @newStatus, ServiceId = NULL WHERE JobId = @jobId AND ServiceId = @serviceId", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@newStatus", DistributedItemStatus.New.ToString()));
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        command.Parameters.Add(new SqlParameter("@serviceId", serviceId));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Debug($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
            return affectedRowCount;
        }

        /// <summary>
        /// Bulk-inserts new New rows into ItemQueue on the caller's connection and transaction.
        /// Columns map by ordinal position, so the column order below must match ItemQueue. ItemId
        /// and ServiceId are sent as DBNull and IsCleanUp as false for every row.
        /// </summary>
        private void AddJobItems(List<DistributedJobItem> jobItems, SqlConnection sqlConnection, SqlTransaction sqlTransaction)
        {
            string batchSizeString = ConfigurationManager.AppSettings["NonFolderBatchSize"];
            // A missing or non-numeric NonFolderBatchSize leaves 0, and SqlBulkCopy treats a
            // BatchSize of 0 as sending all rows in a single batch.
            int.TryParse(batchSizeString, out int batchSize);

            Stopwatch sw = Stopwatch.StartNew();
            logger.Debug("Opening SQL connection to add job items");
            // TableLock takes a bulk-update lock on ItemQueue for the copy, which is one reason
            // in-process calls are serialised by the static lock in AddJobItemsInChunks.
            using (var sqlBulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock,
                sqlTransaction))
            {
                sqlBulkCopy.DestinationTableName = "ItemQueue";
                var dataTable = new DataTable("ItemQueue");
                dataTable.Columns.Add("JobId", typeof(int));
                dataTable.Columns.Add("IsFolder", typeof(bool));
                dataTable.Columns.Add("IsCleanUp", typeof(bool));
                dataTable.Columns.Add("ItemId", typeof(int));
                dataTable.Columns.Add("Status", typeof(string));
                dataTable.Columns.Add("Data", typeof(string));
                dataTable.Columns.Add("Depth", typeof(int));
                dataTable.Columns.Add("ServiceId", typeof(int));
                dataTable.Columns.Add("UniqueHash", typeof(string));

                foreach (var jobItem in jobItems)
                    dataTable.Rows.Add(jobItem.JobId, jobItem.IsFolder, false, DBNull.Value, DistributedItemStatus.New.ToString(), jobItem.Data, jobItem.Depth, DBNull.Value, jobItem.UniqueHash);

                logger.Debug($"Start bulkcopy command for {jobItems.Count} job items");
                sqlBulkCopy.BulkCopyTimeout = sqlConnection.CommandTimeout;
                sqlBulkCopy.BatchSize = batchSize;
                sqlBulkCopy.WriteToServer(dataTable);
            }
            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{jobItems.Count} Elapsed:{sw.Elapsed}");
            logger.Debug("Finished adding the job items to the database, ItemQueue table");
        }

        /// <summary>
        /// Stores the children a worker found for one queue item and then settles that parent item.
        /// Children are inserted in chunks of 1000, each chunk in its own transaction; the parent
        /// is then marked Finished, or requeued with its updated Data when HasMorePages is true.
        /// Example: 2500 children give chunks of 1000, 1000 and 500.
        /// </summary>
        public void AddJobItemsInChunks(int jobId, DistributedJobItem item, List<DistributedJobItem> jobItems)
        {
            logger.Trace($"Adding distributed job items to database...");
            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                if (jobItems.Count > 0)
                {
                    // Chunks commit independently, so if the third chunk fails the first two
                    // remain queued, the error is logged and rethrown, and the parent keeps its
                    // current status.
                    var chunks = jobItems.ToChunks(1000);
                    try
                    {
                        foreach (var chunk in chunks)
                        {
                            DbHelper.RetryOnDeadlock(() =>
                            {
                                // Begun inside the lambda, so each run of it uses a fresh
                                // transaction; it is rolled back before the exception leaves.
                                var transaction = connection.BeginTransaction();
                                try
                                {
                                    // Only the bulk copy is inside the lock; the commit happens
                                    // after the lock is released.
                                    lock (_lockerForItemQueue)
                                    {
                                        AddJobItems(chunk.ToList(), connection, transaction);
                                    }
                                    transaction.Commit();
                                }
                                catch
                                {
                                    transaction.Rollback();
                                    throw;
                                }
                            }
                                );
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Failed to add {jobItems.Count} items to the queue", e);
                        throw;
                    }
                }

                // Runs outside any transaction and only after every chunk succeeded; an empty
                // child list skips the inserts but still settles the parent.
                if (!item.HasMorePages)
                {
                    SetJobItemStatus(jobId, item.ItemId, item.IsFolder, item.Depth, DistributedItemStatus.Finished,
                        item.Data, connection);
                }
                else
                {
                    logger.Info("Requeuing items '" + item.Data + "'");
                    var affectedRowsCount = RequeueItem(jobId, item.ItemId, item.Data, connection);
                    logger.Info($"Requed '{affectedRowsCount}' items");
                }
            }
        }

        /// <summary>
        /// Queues at most one cleanup row per job. The SERIALIZABLE MERGE inserts only when no row
        /// of the job with IsCleanUp = 1 exists, even when several callers race. The row is a
        /// depth-0 folder with empty Data, and DeleteItemsFromQueue skips it when drained.
        /// </summary>
        public void AddCleanUpItem(int jobId)
        {
            int affectedRowCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand(
                      @"MERGE ItemQueue WITH(SERIALIZABLE) AS T
                      USING(SELECT @jobId AS JobId) AS S
                       ON T.JobId = S.JobId AND T.IsCleanUp = 1
                      WHEN NOT MATCHED THEN
                      INSERT(JobId, IsFolder, IsCleanUp, [Status], [Data], Depth) VALUES(@jobId, 1, 1, 'New', '', 0);", connection))
                    {
                        command.Parameters.Add(new SqlParameter("@jobId", jobId));
                        affectedRowCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Reads the clock of the content database server, so callers can compare against
        /// server-side timestamps rather than the local machine's time.
        /// </summary>
        public DateTime GetServerTimeUtc()
        {
            DateTime serverTimeUtc = DateTime.MinValue;

            using (var connection = new SqlConnection(_contentConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand("SELECT GETUTCDATE()", connection))
                    {
                        serverTimeUtc = (DateTime)command.ExecuteScalar();
                    }
                }
                    );
            }

            return serverTimeUtc;
        }

        /// <summary>
        /// Sends the hashes as a table-valued parameter to dbo.CheckExistingItems and returns what
        /// the database already knows about each item, keyed by uniqueHash. Hashes the procedure
        /// does not return are absent from the dictionary, and when a hash comes back twice the
        /// first row wins.
        /// </summary>
        public Dictionary<string, ExistingItem> GetExistingItems(int contentId, int destinationId, List<string> uniqueHashes)
        {
            Stopwatch sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                var itemsToReturn = new Dictionary<string, ExistingItem>();
                var dataTable = new DataTable();
                dataTable.Columns.Add("hashVal", typeof(string));
                // A duplicate hash in the input list becomes a duplicate row here; the table has
                // no key, so it is passed on as is.
                foreach (var s in uniqueHashes)
                    dataTable.Rows.Add(s);

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "dbo.CheckExistingItems";
                        command.CommandType = CommandType.StoredProcedure;

                        var table = command.Parameters.AddWithValue("@Sample", dataTable);
                        table.SqlDbType = SqlDbType.Structured;
                        table.TypeName = "dbo.ExistingTableType";

                        command.Parameters.AddWithValue("@destId", destinationId);
                        command.Parameters.AddWithValue("@contentId", contentId);

                        var myReader = command.ExecuteReader();
                        while (myReader.Read())
                        {
                            var uniqueHash = (string)myReader["uniqueHash"];
                            object remoteIdObj = myReader["remoteId"];
                            string remoteId = remoteIdObj == DBNull.Value ? null : (string)remoteIdObj;
                            object failedPageObj = myReader["failedPage"];
                            SyncToken? failedPage = failedPageObj == DBNull.Value ?  (SyncToken?)null : new SyncToken((string) failedPageObj);
                            // itemlastupdate_d is cast without a DBNull check, so a NULL there
                            // makes the cast throw InvalidCastException; the other nullable
                            // columns map to null.
                            DateTime lastUpdate = (DateTime)myReader["itemlastupdate_d"];
                            object lastFolderSyncObj = myReader["lastfullsync_id"];
                            int? lastFolderSync = lastFolderSyncObj == DBNull.Value ? (int?)null : (int)lastFolderSyncObj;
                            object nextSyncTokenObj = myReader["NextEnumerationSyncToken"];
                            string nextSyncToken = nextSyncTokenObj == DBNull.Value ? null : (string)nextSyncTokenObj;
                            object nextChangeSyncTokenobj = myReader["NextAdditionalChangesSyncToken"];
                            string nextChangeSyncToken = nextChangeSyncTokenobj == DBNull.Value ? null : (string)nextChangeSyncTokenobj;

                            if (!itemsToReturn.ContainsKey(uniqueHash))
                                itemsToReturn.Add(uniqueHash, new ExistingItem { RemoteId = remoteId, FailedPage = failedPage, LastUpdate = lastUpdate, LastFullCrawlId = lastFolderSync, NextEnumerationSyncToken = nextSyncToken, NextAdditionalChangesSyncToken = nextChangeSyncToken });
                        }

                        myReader.Close();
                    }
                }
                    );

                logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{itemsToReturn.Count} Elapsed:{sw.Elapsed}");
                return itemsToReturn;
            }
        }

        /// <summary>
        /// Returns the items that the dbo.GetItemsByFolders procedure reports for the given folder
        /// hashes. Every string column is cast directly, so a NULL in any of them throws
        /// InvalidCastException.
        /// </summary>
        public List<CrawledItem> GetItemsByFolders(int destinationId, int contentId, List<string> folderhashes)
        {
            var items = new List<CrawledItem>();
            Stopwatch sw = Stopwatch.StartNew();
            var dataTable = new DataTable();
            dataTable.Columns.Add("folderHash", typeof(string));
            foreach (var s in folderhashes)
                dataTable.Rows.Add(s);

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand
                    {
                        CommandText = "dbo.GetItemsByFolders",
                        CommandType = CommandType.StoredProcedure,
                        Connection = cacheConnection
                    })
                    {
                        command.Parameters.Add(new SqlParameter("@destId", destinationId));
                        command.Parameters.Add(new SqlParameter("@contentId", contentId));
                        var table = command.Parameters.AddWithValue("@folderItems", dataTable);
                        table.SqlDbType = SqlDbType.Structured;
                        table.TypeName = "dbo.FolderTableType";

                        using (var myReader = command.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                items.Add(new CrawledItem
                                {
                                    SourceId = (string)myReader["itemid"],
                                    SourceSubId = (string)myReader["itemsubid"],
                                    SourceFolderId = (string)myReader["folderid"],
                                    SourceFolderSubId = (string)myReader["foldersubid"],
                                    IsFolder = (bool)myReader["isFolder"],
                                    UniqueHash = (string)myReader["uniqueHash"],
                                    FolderHash = (string)myReader["folderHash"]
                                });
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{items.Count} Elapsed:{sw.Elapsed}");
            return items;
        }

        /// <summary>
        /// Lists the non-deleted child rows whose folderParent is the given hash and whose
        /// lastsync_id differs from crawlId, that is, children this crawl has not synced. Each one
        /// is returned marked as a folder of this destination.
        /// </summary>
        public List<CrawledItem> GetFoldersByParent(int destinationId, int contentId, string uniqueHash, int crawlId)
        {
            var items = new List<CrawledItem>();
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand
                    {
                        CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, folderHash, uniqueHash, remoteid FROM items WITH (NOLOCK) WHERE dest_id = @dest_id AND contentId = @contentId AND deleted = 0 AND folderParent = @folderParent AND lastsync_id != @crawlId",
                        Connection = cacheConnection
                    })
                    {
                        command.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        command.Parameters.Add(new SqlParameter("@contentId", contentId));
                        // Declared as varchar(50), so the hash is sent with that type and length.
                        command.Parameters.Add("@folderParent", SqlDbType.VarChar, 50).Value = uniqueHash;
                        command.Parameters.Add(new SqlParameter("@crawlId", crawlId));
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new CrawledItem
                                {
                                    SourceId = (string)reader["itemid"],
                                    SourceSubId = (string)reader["itemsubid"],
                                    SourceFolderId = (string)reader["folderid"],
                                    SourceFolderSubId = (string)reader["foldersubid"],
                                    FolderHash = (string)reader["folderHash"],
                                    UniqueHash = (string)reader["uniqueHash"],
                                    IsFolder = true,
                                    DestinationId = destinationId
                                });
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{items.Count} Elapsed:{sw.Elapsed}");
            return items;
        }

        /// <summary>
        /// Groups every non-deleted folder not synced by crawlId under its folderParent. Example: A
        /// and B with parent R and C with parent A give {R: [A, B], A: [C]}. Folders with a NULL
        /// parent are left out, and the sync-token columns are cast without a DBNull check.
        /// </summary>
        public Dictionary<string, List<CrawledItem>> GetAllFoldersByParent(int destinationId,
            int contentId, int crawlId)
        {
            var foldersByParent = new Dictionary<string, List<CrawledItem>>();
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand
                    {
                        CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, uniqueHash, folderParent, itemlastupdate_d, failedPage, NextEnumerationSyncToken, NextAdditionalChangesSyncToken FROM Items WITH (NOLOCK) WHERE dest_id = @dest_Id AND contentid = @contentId AND deleted = 0 AND isFolder = 1 AND lastsync_id != @crawlId",
                        Connection = cacheConnection
                    })
                    {
                        command.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        command.Parameters.Add(new SqlParameter("@contentId", contentId));
                        command.Parameters.Add(new SqlParameter("@crawlId", crawlId));
                        List<CrawledItem> parents;
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var folder = new CrawledItem
                                {
                                    SourceId = (string)reader["itemid"],
                                    SourceSubId = (string)reader["itemsubid"],
                                    SourceFolderId = (string)reader["folderid"],
                                    SourceFolderSubId = (string)reader["foldersubid"],
                                    UniqueHash = (string)reader["uniqueHash"],

                                    IsFolder = true,
                                    DestinationId = destinationId,
                                    LastUpdateDate = (DateTime)reader["itemlastupdate_d"],
                                    NextEnumerationSyncToken = new SyncToken((string)reader["NextEnumerationSyncToken"]),
                                    NextAdditionalChangesSyncToken = new SyncToken((string)reader["NextAdditionalChangesSyncToken"])
                                };
                                if (reader["failedPage"] != DBNull.Value)
                                {
                                    folder.FailedPage = new SyncToken((string)reader["failedPage"]);
                                }
                                if (reader["folderParent"] != DBNull.Value)
                                {
                                    var folderParent = (string)reader["folderParent"];

                                    // Appending to the list already held in the dictionary mutates
                                    // it in place, so there is no need to store it back.
                                    if (foldersByParent.TryGetValue(folderParent, out parents))
                                    {
                                        parents.Add(folder);
                                    }
                                    else
                                    {
                                        if (!foldersByParent.ContainsKey(folderParent))
                                            foldersByParent.Add(folderParent, new List<CrawledItem> { folder });
                                    }
                                }
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Folders: {foldersByParent.Count} Items:{foldersByParent.Values.Sum(list => list.Count)} Elapsed:{sw.Elapsed}");
            return foldersByParent;
        }

        /// <summary>
        /// Only sets the isDeleted mark on one item; RemoveDeletedFolders later turns every such
        /// mark into a real deletion.
        /// </summary>
        public void SetFolderAsDeleted(int destinationId, int contnetId, string uniqueHash)
        {
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand
                        {
                            CommandText =
                                "UPDATE items SET isDeleted = 1 WHERE dest_id = @dest_id AND contentId = @contentId AND uniqueHash = @uniqueHash",
                            Connection = cacheConnection
                        })
                    {
                        command.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        command.Parameters.Add(new SqlParameter("@contentId", contnetId));
                        // Sent as varchar(50), matching how the other hash lookups in this class
                        // type the parameter.
                        command.Parameters.Add("@uniqueHash", SqlDbType.VarChar, 50).Value = uniqueHash;
                        affectedRowsCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Has no destination or content filter: every row marked isDeleted in the whole items
        /// table becomes deleted = 1 with ChangeType 'D', and its mark is cleared. A second run
        /// therefore finds nothing to change.
        /// </summary>
        public void RemoveDeletedFolders()
        {
            int affectedRowsCount = 0;
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (var command = new SqlCommand
                    {
                        CommandText =
                            "UPDATE items SET deleted = 1, isDeleted = 0, ChangeType = 'D' WHERE isDeleted = 1",
                        Connection = cacheConnection
                    })
                    {
                        affectedRowsCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }
            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// Finds up to maxCount non-deleted child folders, not synced in this crawl, whose parent
        /// folder was synced in this crawl without a failed page. Such a parent finished
        /// enumerating, so any child it did not report is a deletion candidate. On incremental runs
        /// the parent must also have deletePrevFullCrawlItems = 1.
        /// </summary>
        public List<CrawledItem> GetFoldersNotTouchedByCrawl(int targetId, int contentId, int crawlId, int maxCount, bool isIncremental)
        {
            var items = new List<CrawledItem>();
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                string incrementalSpecificFilter = (isIncremental ? " AND deletePrevFullCrawlItems = 1" : "");  // Additional filter for the subquery to ensure no problems with incremental crawl

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command = new SqlCommand
                        {
                            CommandText =
                                "SELECT TOP(@maxCount) C.itemid, C.itemsubid, C.folderid, C.foldersubid, C.uniqueHash FROM items C WITH (NOLOCK) INNER JOIN (SELECT uniqueHash, folderParent FROM items WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND lastsync_id = @lastsync_id AND failedPage IS NULL " + incrementalSpecificFilter + ") P  ON (dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND C.folderParent = P.uniqueHash AND C.lastsync_id != @lastsync_id)",
                            Connection = cacheConnection
                        })
                    {
                        command.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        command.Parameters.Add(new SqlParameter("@contentid", contentId));
                        command.Parameters.Add(new SqlParameter("@lastsync_id", crawlId));
                        command.Parameters.Add(new SqlParameter("@maxCount", maxCount));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new CrawledItem
                                {
                                    DestinationId = targetId,
                                    IsFolder = true,
                                    SourceId = (string)reader["itemid"],
                                    SourceSubId = (string)reader["itemsubid"],
                                    SourceFolderId = (string)reader["folderid"],
                                    SourceFolderSubId = (string)reader["foldersubid"],
                                    TargetId = targetId.ToString(),
                                    UniqueHash = (string)reader["uniqueHash"]
                                });
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{items.Count} Elapsed:{sw.Elapsed}");
            return items;
        }

        /// <summary>
        /// Same approach for files: up to maxCount non-deleted files that share a folderHash with a
        /// folder synced without a failed page in this crawl, but that were not synced themselves.
        /// </summary>
        public List<CrawledItem> GetItemsNotTouchedByCrawl(int targetId, int contentId, int crawlId, int maxCount, bool isIncremental)
        {
            var items = new List<CrawledItem>();
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                string incrementalSpecificFilter = (isIncremental ? " AND deletePrevFullCrawlItems = 1" : "");  // Additional filter for the subquery to ensure no problems with incremental crawl

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command = new SqlCommand
                        {
                            CommandText =
                                "SELECT TOP(@maxCount) C.itemid, C.itemsubid, C.folderid, C.foldersubid, C.uniqueHash FROM items C WITH (NOLOCK) INNER JOIN (SELECT uniqueHash, lastfullsync_id, folderHash FROM items WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND lastsync_id = @lastsync_id AND failedPage IS NULL " + incrementalSpecificFilter + ") P ON (dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 0 AND C.folderHash = P.folderHash AND C.lastsync_id != @lastsync_id)",
                            Connection = cacheConnection
                        })
                    {
                        command.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        command.Parameters.Add(new SqlParameter("@contentid", contentId));
                        command.Parameters.Add(new SqlParameter("@lastsync_id", crawlId));
                        command.Parameters.Add(new SqlParameter("@maxCount", maxCount));
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new CrawledItem
                                {
                                    DestinationId = targetId,
                                    SourceId = (string)reader["itemid"],
                                    SourceSubId = (string)reader["itemsubid"],
                                    SourceFolderId = (string)reader["folderid"],
                                    SourceFolderSubId = (string)reader["foldersubid"],
                                    TargetId = targetId.ToString(),
                                    UniqueHash = (string)reader["uniqueHash"]
                                });
                            }
                        }
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{items.Count} Elapsed:{sw.Elapsed}");
            return items;
        }

        /// <summary>
        /// Stamps lastfullsync_id with crawlId on every folder this crawl synced without a failed
        /// page. Folders that failed or were not reached keep their previous full-crawl id.
        /// </summary>
        public void UpdateLastFullCrawlIds(int targetId, int contentId, int crawlId)
        {
            int affectedRowsCount = 0;
            var sw = Stopwatch.StartNew();

            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand(
                                "UPDATE items SET lastfullsync_id = @lastsync_id WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND failedPage IS NULL AND lastsync_id = @lastsync_id",
                                connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        command.Parameters.Add(new SqlParameter("@contentid", contentId));
                        command.Parameters.Add(new SqlParameter("@lastsync_id", crawlId));

                        affectedRowsCount = command.ExecuteNonQuery();
                    }
                }
                    );
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Items:{affectedRowsCount} Elapsed:{sw.Elapsed}");
        }

        /// <summary>
        /// True when at least one non-deleted folder synced in this crawl still has a failed page;
        /// ExecuteScalar returns null when TOP 1 finds no row.
        /// </summary>
        public bool WereThereAnyFailedFoldersDuringCrawl(int targetId, int contentId, int crawlId)
        {
            using (var connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                bool result = false;

                DbHelper.RetryOnDeadlock(() =>
                {
                    using (
                        var command =
                            new SqlCommand(
                                "SELECT TOP 1 uniqueHash FROM items WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND lastsync_id = @lastsync_id AND failedPage IS NOT NULL",
                                connection))
                    {
                        command.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        command.Parameters.Add(new SqlParameter("@contentid", contentId));
                        command.Parameters.Add(new SqlParameter("@lastsync_id", crawlId));

                        result = command.ExecuteScalar() != null;
                    }
                }
                    );

                return result;
            }
        }

        /// <summary>
        /// Reads PermanentChangelogMaxTryCount from a value under HKLM. A missing key makes
        /// OpenSubKey return null, so GetValue throws NullReferenceException; a non-numeric value
        /// makes Convert throw. Both are caught and give the default of 5.
        /// </summary>
        private static int GetPermanentChangelogMaxTryCount()
        {
            var defaultValue = 5;
            var result = defaultValue;

            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\RallaRen\\Connectivity Hub"))
                {
                    result = Convert.ToInt32(registryKey.GetValue("PermanentChangelogMaxTryCount", defaultValue));
                    logger.Debug("Successfully read {0} setting from registry. The value is: {1}.", "PermanentChangelogMaxTryCount", result);
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Couldn't read PermanentChangelogMaxTryCount setting from the registry. Fall back to default value: {defaultValue}. Error: {e}.");
            }

            return result;
        }

        /// <summary>
        /// Formats a row for the duplicate warnings, one "column: value" line per column; DBNull
        /// prints as an empty value.
        /// </summary>
        private static string DataRowToString(DataRow row)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataColumn column in row.Table.Columns)
            {
                sb.AppendLine($"{column.ColumnName}: {row[column]}");
            }

            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Returns every folder of this destination and content that still has a failed page,
        /// whatever crawl left it, with the token parsed for resuming. Unlike most readers here, it
        /// runs without the retry wrapper, and a NULL lastupdate_d throws InvalidCastException.
        /// </summary>
        public List<CrawledItem> GetFoldersToReprocess(int destinationId, int contentId)
        {
            List<CrawledItem> result = new List<CrawledItem>();
            Stopwatch sw = Stopwatch.StartNew();

            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                using (var command = new SqlCommand
                {
                    CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, uniqueHash, folderhash, lastupdate_d, failedPage FROM Items WITH (NOLOCK) WHERE dest_id = @dest_Id AND contentid = @contentId AND failedPage is not null AND isFolder = 1",
                    Connection = cacheConnection
                })
                {
                    command.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                    command.Parameters.Add(new SqlParameter("@contentId", contentId));
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var crawledItem = new CrawledItem
                            {
                                SourceId = (string)reader["itemid"],
                                SourceSubId = (string)reader["itemsubid"],
                                SourceFolderId = (string)reader["folderid"],
                                SourceFolderSubId = (string)reader["foldersubid"],
                                UniqueHash = (string)reader["uniqueHash"],
                                FolderHash = (string)reader["folderHash"],
                                IsFolder = true,
                                DestinationId = destinationId,
                                LastUpdateDate = (DateTime)reader["lastupdate_d"],
                                FailedPage = reader["failedPage"] == DBNull.Value ? (SyncToken?)null : new SyncToken((string)reader["failedPage"])
                            };

                            result.Add(crawledItem);
                        }
                    }
                }
            }

            logger.Info($"[{MethodBase.GetCurrentMethod().Name}]Completed. Folders:{result.Count} Elapsed:{sw.Elapsed}");
            return result;
        }

        /// <summary>
        /// Runs a target's one-time initialisation across services. The UPDLOCK ROWLOCK read of the
        /// JobHistory row makes concurrent callers queue behind the first. The first caller sees no
        /// status, runs farmInitAction and records Completed or Failed. Later callers see the
        /// recorded status and either throw or run localInitAction.
        /// </summary>
        public void ManageTargetInitalization(int jobHistoryId, Action farmInitAction, Action localInitAction)
        {
            using (var sqlConnection = new SqlConnection(_contentConnectionString))
            {
                // Uses plain Open, not OpenWithRetry like the other methods.
                sqlConnection.Open();

                using (var sqlTransaction = sqlConnection.BeginTransaction())
                {
                    object status = null;

                    using (var getInitStatusCommand = new SqlCommand
                    {
                        CommandText = "SELECT InitStatus FROM JobHistory WITH (UPDLOCK ROWLOCK) WHERE id = @id",
                        Connection = sqlConnection
                    })
                    {
                        getInitStatusCommand.Transaction = sqlTransaction;
                        getInitStatusCommand.Parameters.Add(new SqlParameter("@id", jobHistoryId));
                        // 1800 seconds lets waiting callers block for up to 30 minutes while the
                        // first caller runs farmInitAction under the lock.
                        getInitStatusCommand.CommandTimeout = 1800;
                        status = getInitStatusCommand.ExecuteScalar();
                    }

                    // No JobHistory row, or a NULL status, both count as "not initialised", so
                    // this caller runs the initialisation itself.
                    if (status == null || status == DBNull.Value)
                    {
                        try
                        {
                            farmInitAction();

                            using (var updateInitStatusCommand = new SqlCommand
                            {
                                CommandText = "UPDATE JobHistory SET InitStatus = @initStatus WHERE id = @id",
                                Connection = sqlConnection
                            })
                            {
                                updateInitStatusCommand.Transaction = sqlTransaction;
                                updateInitStatusCommand.Parameters.Add(new SqlParameter("@id", jobHistoryId));
                                updateInitStatusCommand.Parameters.Add(new SqlParameter("@initStatus", InitStatus.Completed.ToString()));
                                status = updateInitStatusCommand.ExecuteScalar();
                            }

                            // Committing releases the update lock and publishes Completed. The
                            // caller that ran farmInitAction does not run localInitAction in this
                            // call.
                            sqlTransaction.Commit();
                        }
                        catch
                        {
                            // The failure is recorded and committed before rethrowing, so callers
                            // waiting on the lock read Failed and throw instead of running the
                            // initialisation again.
                            using (var updateInitStatusCommand = new SqlCommand
                            {
                                CommandText = "UPDATE JobHistory SET InitStatus = @initStatus WHERE id = @id",
                                Connection = sqlConnection
                            })
                            {
                                updateInitStatusCommand.Transaction = sqlTransaction;
                                updateInitStatusCommand.Parameters.Add(new SqlParameter("@id", jobHistoryId));
                                updateInitStatusCommand.Parameters.Add(new SqlParameter("@initStatus", InitStatus.Failed.ToString()));
                                status = updateInitStatusCommand.ExecuteScalar();
                            }

                            sqlTransaction.Commit();

                            throw;
                        }
                    }
                    else
                    {
                        // Enum.Parse throws for a stored value other than Completed or Failed. A
                        // Completed status leads to localInitAction, and the read-only transaction
                        // is rolled back when the using block disposes it.
                        var state = (InitStatus)Enum.Parse(typeof(InitStatus), status.ToString());
                        if (state == InitStatus.Failed)
                        {
                            throw new ApplicationException("Target initialization failed.");
                        }

                        localInitAction();
                    }
                }
            }
        }
    }
}
