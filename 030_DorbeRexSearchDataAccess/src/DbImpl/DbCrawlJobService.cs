/*
 * Keeps a crawl's work queue and its per-item crawl results in a SQL Server cache database through
 * plain ADO.NET commands, stored procedures, table-valued parameters and SqlBulkCopy. AddRootItem
 * seeds the queue for a job. GetBatch claims New rows as Batched, and
 * UpdateQueueItemAndAddChildren records a worker's result together with the child rows it found,
 * in one transaction. RemoveProcessedItems then drains Finished and Failed rows and folds them
 * into the Items, PermanentChangeLog and CrawlMessages tables, also in one transaction. The
 * remaining queries read or flag Items rows against the current job id, and several of them page
 * by uniqueHash or loop until an update touches no rows. The only state shared between calls is a
 * static lock used around bulk inserts and a retry limit read from the registry.
 */
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Each public method opens its own SqlConnection from the cache connection string and disposes
    /// it before returning, so an instance holds no open connection between calls. Work on the
    /// connection is passed as a delegate to DbHelper.AutomaticRetry; results are carried out of
    /// that delegate through captured locals that the method returns after the call.
    /// </summary>
    public class DbCrawlJobService : ICrawlJobService
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DbCrawlJobService));
        /// <summary>
        /// Static, so it is shared by every instance in the process. It serializes the TableLock
        /// bulk copies into ItemQueue made by UpdateQueueItemAndAddChildren, so only one such copy
        /// from this process runs at a time.
        /// </summary>
        private static object _itemQueueBulkInsertSync = new object();
        /// <summary>
        /// Child lists of this size or larger go through SqlBulkCopy; smaller lists get one INSERT
        /// per child. For example, 99 children mean 99 INSERT commands, while 100 children mean one
        /// bulk copy.
        /// </summary>
        private const int _minSizeForBulkInsert = 100;
        private readonly string _contentConnectionString;
        /// <summary>
        /// Each method of the class shown here connects with this string, whether it is reading or
        /// changing the queue or the Items table.
        /// </summary>
        private readonly string _cacheConnectionString;

        /// <summary>
        /// Set by the field initializer, so the registry is read once for each new instance rather
        /// than on each call. RemoveProcessedItems deletes PermanentChangeLog rows whose errorCount
        /// is greater than this value.
        /// </summary>
        private readonly int maxRetryCount = GetPermanentChangelogMaxTryCount();

        public DbCrawlJobService(string contentConnectionString, string cacheConnectionString)
        {
            _contentConnectionString = contentConnectionString;
            _cacheConnectionString = cacheConnectionString;
        }

        /// <summary>
        /// Queues the root folder of a job as a New folder row. It first looks up the root's
        /// existing Items row by its fixed unique hash and copies its sync tokens, last full sync
        /// id and update time into a serialized FolderState. If no row is found, Data stays an
        /// empty string and the root is still queued. The read and the insert are separate
        /// delegates, and only the insert runs inside a transaction.
        /// </summary>
        public void AddRootItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental)
        {
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                // Stays empty when the lookup below finds no Items row, and that empty string is
                // what goes into ItemQueue.Data.
                string data = "";

                // The read runs before the transaction below is opened, so the lookup holds no
                // transaction locks; the NOLOCK hint also lets it read rows that other work has
                // not yet committed.
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand getItemInfoQuery = new SqlCommand(
                        "SELECT failedPage, lastfullsync_id, itemlastupdate_d, NextEnumerationSyncToken, NextAdditionalChangesSyncToken FROM items WITH (NOLOCK) WHERE dest_id = @dest_id AND contentId = @contentId AND uniqueHash = '077848D78FCFF655CEBBD7C47DEE592F' AND Deleted IN (0, 1) AND IsFolder IN (0, 1)",
                        cacheConnection))
                    {
                        getItemInfoQuery.Parameters.Add(new SqlParameter("@dest_id", destinationId));
                        getItemInfoQuery.Parameters.Add(new SqlParameter("@contentId", contentId));

                        using (SqlDataReader reader = getItemInfoQuery.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // A stored failed page is carried over only for an incremental
                                // job. For a full job FailedPage stays null, so the stored failed
                                // page is not passed on to the new root entry.
                                SyncToken? failedPage = isIncremental
                                    ? reader["failedPage"] != DBNull.Value ? new SyncToken((string)reader["failedPage"]) : default(SyncToken?)
                                    : default(SyncToken?);
                                // Null-aware reads: a DBNull column becomes a null nullable value
                                // instead of failing the cast.
                                int? lastCrawledJobHistoryId = reader["lastfullsync_id"] != DBNull.Value ? (int)reader["lastfullsync_id"] : default(int?);
                                DateTime? itemLastUpdate = reader["itemlastupdate_d"] != DBNull.Value ? (DateTime)reader["itemlastupdate_d"] : default(DateTime?);

                                // Existing is set to true because this branch runs only when an
                                // Items row exists. DeleteItemsFromQueue later uses Existing on an
                                // incremental job to write change type 'U' instead of 'A'. A NULL
                                // token column becomes SyncToken.Empty, not null.
                                FolderState rootFolderState = new FolderState()
                                {
                                    DestinationId = destinationId,
                                    FailedPage = failedPage,
                                    FolderId = "",
                                    FolderHash = "83732AEACC4514FD8EA4B8BDC3A8F65F",
                                    FolderSubId = "",
                                    Id = "",
                                    SubId = "",
                                    UniqueHash = "077848D78FCFF655CEBBD7C47DEE592F",
                                    LastFullCrawlJobHistoryId = lastCrawledJobHistoryId,
                                    Existing = true,
                                    NextEnumerationSyncToken = reader["NextEnumerationSyncToken"] == DBNull.Value ? SyncToken.Empty : new SyncToken((string)reader["NextEnumerationSyncToken"]),
                                    NextAdditionalChangesSyncToken = reader["NextAdditionalChangesSyncToken"] == DBNull.Value ? SyncToken.Empty : new SyncToken((string)reader["NextAdditionalChangesSyncToken"])
                                };
                                // SpecifyKind relabels the stored value as UTC without shifting
                                // it; a stored 10:00 is read back as 10:00 UTC.
                                if (itemLastUpdate != null)
                                    rootFolderState.LastUpdateTime = DateTime.SpecifyKind(itemLastUpdate.Value, DateTimeKind.Utc);

                                data = rootFolderState.Serialize();
                            }
                        }
                    }
                });

                // The insert runs in its own transaction, and the catch rolls it back before the
                // exception leaves the delegate, so a failed insert leaves no partial row behind.
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlTransaction transaction = cacheConnection.BeginTransaction())
                    {
                        try
                        {
                            using (SqlCommand insertRootCommand = new SqlCommand(
                                    "INSERT INTO ItemQueue(UniqueHash, JobHistoryId, DestinationId, ContentId, IsIncrementalUpdate, IsFolder, Status, Data, IsCleanUp) "
                                    + "VALUES('077848D78FCFF655CEBBD7C47DEE592F', @JobHistoryId, @DestinationId, @ContentId, @IsIncrementalUpdate, 1, @NewStatus, @Data, 0)",
                                    cacheConnection))
                            {
                                insertRootCommand.Transaction = transaction;
                                insertRootCommand.Parameters.Add(new SqlParameter("@JobHistoryId", jobHistoryId));
                                insertRootCommand.Parameters.Add(new SqlParameter("@DestinationId", destinationId));
                                insertRootCommand.Parameters.Add(new SqlParameter("@ContentId", contentId));
                                insertRootCommand.Parameters.Add(new SqlParameter("@IsIncrementalUpdate", isIncremental));
                                // Status is stored as the enum name, which is the same text that
                                // GetBatch looks for when it claims New rows.
                                insertRootCommand.Parameters.Add(new SqlParameter("@NewStatus", CrawlItemStatus.New.ToString()));
                                insertRootCommand.Parameters.Add(new SqlParameter("@Data", data));
                                insertRootCommand.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Drains every Finished and Failed queue row and applies the results to the cache tables
        /// inside one transaction. The order is: take the rows out of the queue, merge or delete
        /// Items rows, update the permanent change log, then replace crawl messages. If any step
        /// throws before Commit, disposing the transaction rolls everything back, including the
        /// queue delete. The return value counts only Items rows merged or hard-deleted; for
        /// example, 40 merged and 3 deleted return 43. Messages and change log rows are not
        /// counted.
        /// </summary>
        public int RemoveProcessedItems()
        {
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                int updatedRowCount = 0;
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlTransaction transaction = cacheConnection.BeginTransaction())
                    {
                        // One stopwatch is restarted between phases, so each logged figure covers
                        // only its own phase, not the running total.
                        Stopwatch sw = Stopwatch.StartNew();
                        // The DELETE ... OUTPUT takes part in this transaction, so the removed
                        // queue rows come back if a later step fails and the transaction is not
                        // committed.
                        DataSet processedItems = DeleteItemsFromQueue(cacheConnection, transaction);
                        var queueMs = sw.ElapsedMilliseconds;
                        sw.Restart();
                        // Tables are looked up by name in the DataSet that DeleteItemsFromQueue
                        // builds, so these names must match the ones given there. The change-log
                        // delete table is created as "permanentChangeLogToDelete"; the lookup by
                        // "PermanentChangeLogToDelete" still finds it because DataSet table lookup
                        // falls back to a case-insensitive match when only one table matches.
                        if (processedItems.Tables["ItemsToMerge"].Rows.Count > 0)
                        {
                            logger.Debug($"Merging {processedItems.Tables["ItemsToMerge"].Rows.Count} items");
                            MergeItems(cacheConnection, transaction, processedItems.Tables["ItemsToMerge"]);
                        }

                        if (processedItems.Tables["ItemsToDelete"].Rows.Count > 0)
                        {
                            logger.Debug($"Deleting {processedItems.Tables["ItemsToDelete"].Rows.Count} items");
                            DeleteItems(cacheConnection, transaction, processedItems.Tables["ItemsToDelete"]);
                        }

                        var mergeMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        // The cleanup of rows over the retry limit runs only when this batch
                        // produced change log rows to merge. With a limit of 5, a row whose merged
                        // errorCount reaches 6 is removed here, and a row at 5 stays.
                        if (processedItems.Tables["PermanentChangeLog"].Rows.Count > 0)
                        {
                            MergePermanentChangeLogItems(cacheConnection, transaction, processedItems.Tables["PermanentChangeLog"]);
                            // This command is built without a connection, so Connection and
                            // Transaction must both be set before it executes. SqlClient rejects a
                            // command on a connection with a pending transaction unless the
                            // command is given that transaction.
                            using (var deleteMaximumFailedCrawls = new SqlCommand("DELETE FROM PermanentChangeLog WHERE errorCount > @maxErrorCount"))
                            {
                                deleteMaximumFailedCrawls.Connection = cacheConnection;
                                deleteMaximumFailedCrawls.Transaction = transaction;
                                deleteMaximumFailedCrawls.Parameters.AddWithValue("@maxErrorCount", maxRetryCount);
                                deleteMaximumFailedCrawls.ExecuteNonQuery();
                            }
                        }

                        if (processedItems.Tables["PermanentChangeLogToDelete"].Rows.Count > 0)
                            DeletePermanentChangeLogItems(cacheConnection, transaction, processedItems.Tables["PermanentChangeLogToDelete"]);

                        var permanentChangeLogMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        // Existing messages for each processed item key (target, content, crawl id
                        // and hash) are removed first, and the bulk copy below then writes this
                        // batch's messages. A re-run of the same item in the same crawl therefore
                        // replaces its earlier messages instead of adding to them. An empty
                        // identifier table deletes nothing.
                        using (SqlCommand deleteCrawlMessages = new SqlCommand("DELETE CrawlMessages FROM CrawlMessages WITH (TABLOCK) " +
                                                                               "INNER JOIN @itemIdentifiers AS ItemIdentifiers ON CrawlMessages.TargetId = ItemIdentifiers.TargetId " +
                                                                               "AND CrawlMessages.ContentId = ItemIdentifiers.ContentId AND CrawlMessages.CrawlId = ItemIdentifiers.CrawlId " +
                                                                               "AND CrawlMessages.ItemUniqueHash = ItemIdentifiers.UniqueHash"))
                        {
                            deleteCrawlMessages.Connection = cacheConnection;
                            deleteCrawlMessages.Transaction = transaction;
                            SqlParameter parameterDeleteCrawlMessages = deleteCrawlMessages.Parameters.AddWithValue("@itemIdentifiers", processedItems.Tables["ItemIdentifiers"]);
                            parameterDeleteCrawlMessages.SqlDbType = System.Data.SqlDbType.Structured;
                            // The type name is required here because this is a text command; SQL
                            // Server can only work out a table-valued parameter's type without it
                            // when calling a stored procedure.
                            parameterDeleteCrawlMessages.TypeName = "[dbo].[ItemIdentifierTableType]";
                            deleteCrawlMessages.ExecuteNonQuery();
                        }

                        // There are no column mappings, so SqlBulkCopy maps columns by position.
                        // The column order in CreateCrawlMessagesTableType must therefore match
                        // the order of the CrawlMessages table columns.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(cacheConnection, SqlBulkCopyOptions.Default, transaction))
                        {
                            bulkCopy.BulkCopyTimeout = cacheConnection.CommandTimeout;
                            bulkCopy.DestinationTableName = "CrawlMessages";
                            bulkCopy.WriteToServer(processedItems.Tables["CrawlMessages"]);
                        }

                        var messagesMs = sw.ElapsedMilliseconds;

                        transaction.Commit();
                        // Computed from the in-memory tables, so rows that the merge procedure
                        // skipped are still counted.
                        updatedRowCount = processedItems.Tables["ItemsToMerge"].Rows.Count + processedItems.Tables["ItemsToDelete"].Rows.Count;
                        logger.Debug($"Database queue synchronization is done (Delete from queue: {queueMs} ms, Merge to items table: {mergeMs} ms, Update permanent change log: {permanentChangeLogMs} ms, Update crawl messages: {messagesMs} ms)");
                    }
                });

                return updatedRowCount;
            }
        }

        private DataTable CreateItemsTableType(string tableName)
        {
            DataTable table = new DataTable(tableName);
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

            // The key is (dest_id, contentid, uniqueHash). It lets DeleteItemsFromQueue find a
            // second row for the same item with Rows.Find, and it makes a plain Rows.Add of a
            // duplicate key throw ConstraintException.
            table.PrimaryKey = new DataColumn[] { table.Columns["dest_id"], table.Columns["contentid"], table.Columns["uniqueHash"] };

            return table;
        }

        /// <summary>
        /// Holds one row per processed item key. It is passed as ItemIdentifierTableType to the
        /// CrawlMessages delete, which is matched by column position. The four-column key lets
        /// DeleteItemsFromQueue skip a key it has already added.
        /// </summary>
        private DataTable CreateItemsIdentifiersTableType(string tableName)
        {
            DataTable table = new DataTable(tableName);
            table.Columns.Add("TargetId", typeof(int));
            table.Columns.Add("ContentId", typeof(int));
            table.Columns.Add("CrawlId", typeof(int));
            table.Columns.Add("UniqueHash", typeof(string));

            table.PrimaryKey = new DataColumn[] { table.Columns["TargetId"], table.Columns["ContentId"], table.Columns["CrawlId"], table.Columns["UniqueHash"] };

            return table;
        }

        /// <summary>
        /// Rows are bulk-copied into CrawlMessages by position. The eight-column key makes a
        /// message with the same type, text hash and parameters hash for the same item in the same
        /// crawl collide, so AddMessagesToTable keeps only the first one.
        /// </summary>
        private DataTable CreateCrawlMessagesTableType(string tableName)
        {
            DataTable table = new DataTable(tableName);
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

            table.PrimaryKey = new DataColumn[]
            {
                table.Columns["TargetId"],
                table.Columns["ContentId"],
                table.Columns["CrawlId"],
                table.Columns["IsFolderRelated"],
                table.Columns["ItemUniqueHash"],
                table.Columns["MessageType"],
                table.Columns["MessageHash"],
                table.Columns["ParametersHash"]
            };

            return table;
        }

        /// <summary>
        /// Used twice: once for rows to merge into PermanentChangeLog and once for rows to delete
        /// from it. The key (contentId, uniqueHash) holds one row per item per content source, and
        /// a second Rows.Add for the same pair throws ConstraintException, which the caller logs
        /// and skips.
        /// </summary>
        private DataTable CreatePermanentChangeLogTable(string tableName)
        {
            DataTable table = new DataTable(tableName);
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
        /// Deletes all Finished and Failed rows from ItemQueue inside the caller's transaction and,
        /// while reading the OUTPUT rows, sorts each deserialized item state into six in-memory
        /// tables: Items rows to merge, Items rows to hard-delete, crawl messages, item
        /// identifiers, and change log rows to merge or delete. Nothing is written to those other
        /// tables here; RemoveProcessedItems sends the tables to the server after this returns.
        /// </summary>
        private DataSet DeleteItemsFromQueue(SqlConnection connection, SqlTransaction transaction)
        {
            DataTable itemsTable = CreateItemsTableType("ItemsToMerge");
            DataTable itemsToDelete = CreateItemsTableType("ItemsToDelete");
            DataTable crawlMessagesTable = CreateCrawlMessagesTableType("CrawlMessages");
            DataTable itemIdentifiersTable = CreateItemsIdentifiersTableType("ItemIdentifiers");
            DataTable permanentChangeLogTable = CreatePermanentChangeLogTable("PermanentChangeLog");
            DataTable permanentChangeLogToDelete = CreatePermanentChangeLogTable("permanentChangeLogToDelete");

            var itemCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only Finished and Failed rows leave the queue; New and Batched rows are
                // untouched, so work still in progress stays queued.
                command.CommandText = "DELETE FROM ItemQueue " +
                                      "OUTPUT DELETED.IsFolder, DELETED.Status, DELETED.Data, DELETED.IsCleanUp, DELETED.JobHistoryId, DELETED.DestinationId, DELETED.ContentId, DELETED.IsIncrementalUpdate " +
                                      "WHERE Status IN ('Finished', 'Failed')";


                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        itemCount++;

                        // Convert is used rather than direct casts, so the values are converted
                        // from whatever CLR type the reader returns for each column.
                        int jobHistoryId = Convert.ToInt32(reader["JobHistoryId"]);
                        int contentId = Convert.ToInt32(reader["ContentId"]);
                        int destinationId = Convert.ToInt32(reader["DestinationId"]);
                        bool isIncremental = Convert.ToBoolean(reader["IsIncrementalUpdate"]);
                        bool isFolder = Convert.ToBoolean(reader["IsFolder"]);
                        string data = Convert.ToString(reader["Data"]);
                        CrawlItemStatus status = EnumHelper.Parse<CrawlItemStatus>(Convert.ToString(reader["Status"]));

                        // The whole item state travels in the Data column as serialized text;
                        // every value written to the merge tables below comes from it or from the
                        // queue row's own columns.
                        CrawlItemState crawlItemState = CrawlItemState.Deserialize(data);

                        bool isCleanUp = Convert.ToBoolean(reader["IsCleanUp"]);
                        // These rows are already deleted from the queue by the statement above,
                        // but nothing is recorded for them: not in Items, not in messages and not
                        // in the change log.
                        if (crawlItemState == null || isCleanUp || crawlItemState is ExistingFoldersState)
                            continue;

                        // The identifier is added before the hard-delete and merge branches split,
                        // so old crawl messages are cleared for both kinds of item. The key uses
                        // the queue row's destination id, while the Items rows below take
                        // DestinationId from the deserialized state.
                        if (!itemIdentifiersTable.Rows.Contains(new object[] { destinationId, contentId, jobHistoryId, crawlItemState.UniqueHash }))
                            itemIdentifiersTable.Rows.Add(destinationId, contentId, jobHistoryId, crawlItemState.UniqueHash);

                        // A state with no timestamp gets the current UTC time, which ends up in
                        // lastupdate_d.
                        if (crawlItemState.Timestamp == DateTime.MinValue)
                            crawlItemState.Timestamp = DateTime.UtcNow;

                        // Only a state that is both deleted and marked as a hard delete removes
                        // the Items row. A deleted state without HardDelete goes to the merge
                        // branch with deleted = true, so the row stays in Items with change type
                        // 'D'.
                        if (crawlItemState.IsDeleted && crawlItemState.HardDelete)
                        {
                            DataRow row = itemsToDelete.NewRow();
                            row["uniqueHash"] = crawlItemState.UniqueHash;
                            row["folderHash"] = crawlItemState.FolderHash;
                            row["contentid"] = contentId;
                            row["dest_id"] = crawlItemState.DestinationId;
                            row["processingTime"] = crawlItemState.ProcessingTime;
                            row["lastupdate_d"] = crawlItemState.Timestamp;
                            row["deleted"] = true;
                            row["isFolder"] = isFolder;
                            itemsToDelete.Rows.Add(row);
                        }
                        else
                        {
                            DataRow row = itemsTable.NewRow();
                            row["dest_id"] = crawlItemState.DestinationId;
                            row["contentid"] = contentId;
                            row["itemid"] = crawlItemState.Id;
                            row["itemsubid"] = crawlItemState.SubId;
                            row["folderid"] = crawlItemState.FolderId;
                            row["foldersubid"] = crawlItemState.FolderSubId;
                            // Finished rows get status code "U" and Failed rows get "EU".
                            row["status_c"] = status == CrawlItemStatus.Finished ? "U" : "EU";
                            row["lastsync_id"] = jobHistoryId;
                            row["itemlastupdate_d"] = crawlItemState.LastUpdateTime;
                            row["isFolder"] = isFolder;
                            row["error"] = "";
                            // A successful run resets the count; a failure adds one to the count
                            // carried in the state. For example, a Failed item whose state holds
                            // ErrorCount 2 is written with 3, and a Finished one is written with
                            // 0.
                            row["errorCount"] = (status == CrawlItemStatus.Finished) ? 0 : crawlItemState.ErrorCount + 1;
                            row["uniqueHash"] = crawlItemState.UniqueHash;
                            row["folderHash"] = crawlItemState.FolderHash;
                            row["status"] = crawlItemState.Status;
                            row["processingTime"] = crawlItemState.ProcessingTime;
                            row["url"] = crawlItemState.Url;
                            row["lastupdate_d"] = crawlItemState.Timestamp;
                            row["deleted"] = crawlItemState.IsDeleted;
                            // Casting to object first lets a null LastFullCrawlJobHistoryId fall
                            // through to DBNull.Value, which is what a DataRow needs for a missing
                            // value.
                            row["lastfullsync_id"] = (object)crawlItemState.LastFullCrawlJobHistoryId ?? DBNull.Value;

                            if (crawlItemState is ItemState itemState)
                            {
                                row["extension"] = itemState.Extension;
                                row["groupHash"] = itemState.ExpandedGroupsThumbprint;
                                row["GroupsHash"] = itemState.GroupHash;
                                row["MembersHash"] = itemState.MembersHash;
                                // remoteId is filled only for Finished items, so a Failed item
                                // sends DBNull for it to MergeItems.
                                if (status == CrawlItemStatus.Finished)
                                    row["remoteId"] = itemState.TargetId;

                                // Change type for a non-folder item: deleted gives 'D'; on an
                                // incremental job, an update state or an item that already existed
                                // gives 'U'; everything else, including every non-deleted item on
                                // a full job, gives 'A'.
                                if (crawlItemState.IsDeleted)
                                    row["changeType"] = 'D';
                                else if (isIncremental && (crawlItemState.ChangeTypeState == ChangeTypeState.Update || itemState.Existing))
                                    row["changeType"] = 'U';
                                else
                                    row["changeType"] = 'A';


                                row["ChangeIndicatorHash"] = itemState.ChangeIndicatorHash;
                            }
                            else if (crawlItemState is FolderState folderState)
                            {
                                // Folders follow the same rule without the update-state test: 'D'
                                // when deleted, 'U' only for an existing folder on an incremental
                                // job, otherwise 'A'.
                                if (crawlItemState.IsDeleted)
                                    row["changeType"] = 'D';
                                else
                                    row["changeType"] = isIncremental && folderState.Existing ? 'U' : 'A';

                                // The tokens are stored as their string form; AddRootItem and
                                // GetAllFoldersByParent read them back and map NULL to
                                // SyncToken.Empty.
                                row["NextEnumerationSyncToken"] = folderState.NextEnumerationSyncToken.ToString();
                                row["NextAdditionalChangesSyncToken"] = folderState.NextAdditionalChangesSyncToken.ToString();
                            }

                            if (crawlItemState.FailedPage != null)
                            {
                                row["failedPage"] = crawlItemState.FailedPage.Value.ToString();
                            }

                            if (crawlItemState.FolderParent != null)
                                row["folderParent"] = crawlItemState.FolderParent;

                            // When the same item key appears twice in one drain, the earlier row
                            // is removed and the later one is added, so the last queue row read
                            // for that item is what gets merged. The lookup uses the queue row's
                            // destination id as the key value.
                            DataRow duplicatedItem = itemsTable.Rows.Find(new object[] { destinationId, contentId, crawlItemState.UniqueHash });
                            if (duplicatedItem != null)
                            {
                                itemsTable.Rows.Remove(duplicatedItem);
                                logger.Warn($"The same item was returned by the connector multiple times (Content Id: {contentId}, Unique Hash: {crawlItemState.UniqueHash})");
                            }

                            itemsTable.Rows.Add(row);
                        }

                        // Warnings and errors are collected for every item that reaches this
                        // point, hard-deleted ones included, and are marked as folder-related when
                        // the state is a FolderState.
                        AddMessagesToTable(crawlItemState.Warnings, crawlMessagesTable, 'W', crawlItemState.DestinationId, contentId, jobHistoryId, crawlItemState.UniqueHash, crawlItemState is FolderState);
                        AddMessagesToTable(crawlItemState.Errors, crawlMessagesTable, 'E', crawlItemState.DestinationId, contentId, jobHistoryId, crawlItemState.UniqueHash, crawlItemState is FolderState);

                        // The permanent change log is kept for non-folder rows only; folders never
                        // add or remove entries here.
                        if (!isFolder)
                        {
                            // An item with no recrawl reason (the enum's default value), or one
                            // deleted with the ConnectivityHub reason, is taken out of the
                            // permanent change log. Any other reason is written to the log
                            // together with that reason.
                            if (crawlItemState.RecrawlReason == default(Source) ||
                                (crawlItemState.RecrawlReason == Source.ConnectivityHub && crawlItemState.IsDeleted))
                            {
                                DataRow row = permanentChangeLogToDelete.NewRow();
                                row["contentId"] = contentId;
                                row["uniqueHash"] = crawlItemState.UniqueHash;
                                row["errorCount"] = 0;
                                try
                                {
                                    // A second row for the same content and hash throws
                                    // ConstraintException on the table key; it is logged and the
                                    // first row is kept.
                                    permanentChangeLogToDelete.Rows.Add(row);
                                }
                                catch (ConstraintException)
                                {
                                    logger.Warn($"Item already exists in permanentChangeLogToDelete table for item with unique hash '{crawlItemState.UniqueHash}' (Content id: {contentId}).");
                                }
                            }
                            else
                            {
                                DataRow row = permanentChangeLogTable.NewRow();
                                row["contentId"] = contentId;
                                row["uniqueHash"] = crawlItemState.UniqueHash;
                                row["itemid"] = crawlItemState.Id;
                                row["itemsubid"] = crawlItemState.SubId;
                                row["folderid"] = crawlItemState.FolderId;
                                row["foldersubid"] = crawlItemState.FolderSubId;
                                row["error"] = crawlItemState.RecrawlReason.ToString();
                                // The starting count is 0 on an incremental job and 1 on a full
                                // job; how it combines with the stored count is decided by the
                                // MergePermanentChangeLog procedure.
                                row["errorCount"] = isIncremental ? 0 : 1;

                                try
                                {
                                    permanentChangeLogTable.Rows.Add(row);
                                }
                                catch (ConstraintException)
                                {
                                    logger.Warn(
                                        $"Item already exists in permanentChangeLog table for item with unique hash '{crawlItemState.UniqueHash}' (Content id: {contentId}).");
                                }
                            }
                        }
                    }
                }
            }

            // The DataSet takes the tables under the names given at creation, and
            // RemoveProcessedItems reads them back by those names.
            DataSet result = new DataSet();
            result.Tables.Add(itemsTable);
            result.Tables.Add(itemsToDelete);
            result.Tables.Add(crawlMessagesTable);
            result.Tables.Add(itemIdentifiersTable);
            result.Tables.Add(permanentChangeLogTable);
            result.Tables.Add(permanentChangeLogToDelete);
            logger.Debug($"[{nameof(DeleteItemsFromQueue)}]Completed. Items:{itemCount} Elapsed:{elapsed.Elapsed}");
            return result;
        }

        /// <summary>
        /// Adds one CrawlMessages row per message, all keyed to the same item and crawl. Two
        /// sources are stored with spaced display names; any other source is stored as its enum
        /// name. MessageHash and ParametersHash come from GetHashCode, so two messages with the
        /// same text and parameters for one item collide on the table key and only the first is
        /// kept. An empty message list adds nothing.
        /// </summary>
        private void AddMessagesToTable(IEnumerable<ItemProcessingContext.Message> messages, DataTable table, char messageType, int targetId, int contentId, int jobHistoryId, string uniqueHash, bool isFolderRelated)
        {
            foreach (var msg in messages)
            {
                string source = msg.Source.ToString();
                if (msg.Source == Source.ConnectivityHub)
                    source = "Connectivity Hub";
                else if (msg.Source == Source.ContentEnrichment)
                    source = "Content Enrichment";

                var row = table.NewRow();
                row["TargetId"] = targetId;
                row["ContentId"] = contentId;
                row["CrawlId"] = jobHistoryId;
                row["IsFolderRelated"] = isFolderRelated;
                row["ItemUniqueHash"] = uniqueHash;
                row["MessageType"] = messageType;
                row["MessageHash"] = msg.Text.GetHashCode();
                row["ParametersHash"] = msg.Parameters.GetHashCode();
                row["Message"] = msg.Text;
                row["Parameters"] = msg.Parameters;
                row["Source"] = source;
                // A ConstraintException here means an identical message for this item is already
                // in the table; the row is dropped and a warning is logged, and the rest of the
                // messages are still added.
                try
                {
                    table.Rows.Add(row);
                }
                catch (ConstraintException)
                {
                    logger.Warn($"[AddMessagesToTable] Duplicate message already exists in the table for item with unique hash '{uniqueHash}'.\r\n ");
                }
            }
        }

        /// <summary>
        /// Sends all merge rows in one call to the MergeItems stored procedure as a table-valued
        /// parameter. No TypeName is set because for a stored procedure call SQL Server takes the
        /// table type from the procedure's parameter. The logged count is whatever ExecuteNonQuery
        /// reports for the procedure.
        /// </summary>
        private void MergeItems(SqlConnection connection, SqlTransaction transaction, DataTable itemsTable)
        {
            var affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlCommand command = new SqlCommand("MergeItems"))
            {
                logger.Debug(
                    $"CommandTimeout in MergeItems is: {connection.CommandTimeout}; ConnectionTimeout in MergeItems is: {connection.ConnectionTimeout}; TransactionTimeout in MergeItems is {transaction.Connection.CommandTimeout}");
                logger.Debug($"MergeItems is processing {itemsTable.Rows.Count} items");
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.StoredProcedure;
                SqlParameter parameter = command.Parameters.AddWithValue("@items", itemsTable);
                parameter.SqlDbType = SqlDbType.Structured;

                affectedRowCount = command.ExecuteNonQuery();
            }
            logger.Debug($"[{nameof(MergeItems)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Removes the hard-deleted items from the Items table by joining on destination, content
        /// id and unique hash. The batch size comes from the ItemsTableClanupBatchSize app setting;
        /// when the setting is missing or not a number, TryParse leaves it at 0.
        /// </summary>
        private void DeleteItems(SqlConnection connection, SqlTransaction transaction, DataTable itemsTable)
        {
            logger.Debug($"[DeleteItems]Total items in the lookup table is: {itemsTable.Rows.Count}");
            var batchSizeValue = ConfigurationManager.AppSettings["ItemsTableClanupBatchSize"];
            int.TryParse(batchSizeValue, out var batchSize);
            var totalItems = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandText =
                    "DELETE i FROM Items i INNER JOIN @items ip ON i.dest_id = ip.dest_id AND i.contentId = ip.contentId AND i.Deleted IN (0,1) AND i.IsFolder IN (0,1) AND i.uniqueHash = ip.uniqueHash";
                SqlParameter parameter = command.Parameters.AddWithValue("@items", itemsTable);
                parameter.SqlDbType = SqlDbType.Structured;
                parameter.TypeName = "[dbo].[ItemsTableType]";
                command.Parameters.Add(new SqlParameter("@batchsize", batchSize));

                // The same command is executed again and again until one run affects no rows. For
                // example, runs that delete 250 and then 0 rows give a logged total of 250.
                while (true)
                {
                    var affectedRowCount = command.ExecuteNonQuery();
                    totalItems += affectedRowCount;
                    logger.Debug($"[{nameof(DeleteItems)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
                    elapsed.Restart();
                    if (affectedRowCount == 0)
                    {
                        logger.Debug($"[DeleteItems] Total affected items count is: {totalItems}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Upserts the change log rows through the MergePermanentChangeLog stored procedure in the
        /// caller's transaction; the table type is taken from the procedure's parameter.
        /// </summary>
        private void MergePermanentChangeLogItems(SqlConnection connection, SqlTransaction transaction, DataTable permanentChangeLogTable)
        {
            var affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlCommand command = new SqlCommand("MergePermanentChangeLog"))
            {
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.StoredProcedure;
                SqlParameter parameter = command.Parameters.AddWithValue("@permanentChangeLog", permanentChangeLogTable);
                parameter.SqlDbType = SqlDbType.Structured;

                affectedRowCount = command.ExecuteNonQuery();
            }
            logger.Debug($"[{nameof(MergePermanentChangeLogItems)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Deletes change log rows by contentId and uniqueHash only; the other columns of the
        /// passed table are not used in the join. A text command needs the explicit TypeName for
        /// its table-valued parameter.
        /// </summary>
        private void DeletePermanentChangeLogItems(SqlConnection connection, SqlTransaction transaction, DataTable permanentChangeLogTable)
        {
            var affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlCommand command = new SqlCommand(
                "DELETE p FROM permanentChangeLog p INNER JOIN @permanentChangeLog pp ON p.contentId = pp.contentId AND p.uniqueHash = pp.uniqueHash"))
            {
                command.Connection = connection;
                command.Transaction = transaction;
                SqlParameter parameter = command.Parameters.AddWithValue("@permanentChangeLog", permanentChangeLogTable);
                parameter.SqlDbType = SqlDbType.Structured;
                parameter.TypeName = "[dbo].[PermanentChangeLogTableType]";

                command.ExecuteNonQuery();
            }
            logger.Debug($"[{nameof(DeletePermanentChangeLogItems)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Deletes every queue row of the job whatever its status, New, Batched, Finished or Failed
        /// alike. No transaction is used; the single statement either succeeds or throws.
        /// </summary>
        public void ClearQueue(int jobHistoryId)
        {
            var affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();

                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand updateCommand =
                        new SqlCommand("DELETE FROM ItemQueue WHERE JobHistoryId = @JobHistoryId", connection))
                    {
                        updateCommand.Parameters.Add(new SqlParameter("@JobHistoryId", jobHistoryId));
                        affectedRowCount = updateCommand.ExecuteNonQuery();
                    }
                });
            }
            logger.Debug($"[{nameof(ClearQueue)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Looks up stored Items data for a list of unique hashes through the CheckExistingItems
        /// procedure, which receives the hashes as a one-column table-valued parameter. The result
        /// is keyed by uniqueHash; a hash the procedure returns more than once keeps its first row,
        /// and a hash it returns nothing for is simply absent. An empty hash list sends an empty
        /// table.
        /// </summary>
        public Dictionary<string, ExistingItem> GetExistingItems(int contentId, int destinationId, List<string> uniqueHashes)
        {
            var elapsed = Stopwatch.StartNew();

            using (SqlConnection connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();
                Dictionary<string, ExistingItem> itemsToReturn = new Dictionary<string, ExistingItem>();
                var dataTable = new DataTable();
                dataTable.Columns.Add("hashVal", typeof(string));
                foreach (var uniqueHash in uniqueHashes)
                    dataTable.Rows.Add(uniqueHash);

                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand query = connection.CreateCommand())
                    {
                        query.CommandText = "dbo.CheckExistingItems";
                        query.CommandType = System.Data.CommandType.StoredProcedure;
                        SqlParameter param = new SqlParameter();
                        param = query.Parameters.AddWithValue("@Sample", dataTable);
                        param.SqlDbType = System.Data.SqlDbType.Structured;
                        param.TypeName = "dbo.ExistingTableType";

                        SqlParameter param1 = new SqlParameter();
                        SqlParameter param2 = new SqlParameter();
                        param1 = query.Parameters.AddWithValue("@destId", destinationId);
                        param2 = query.Parameters.AddWithValue("@contentId", contentId);
                        SqlDataReader reader = query.ExecuteReader();
                        while (reader.Read())
                        {
                            string uniqueHash = (string)reader["uniqueHash"];
                            object temp = reader["remoteId"];
                            // remoteId, the sync tokens and failedPage may be NULL and map to
                            // null. itemlastupdate_d is cast directly, so a NULL there throws
                            // InvalidCastException.
                            string remoteId = temp == DBNull.Value ? null : (string)temp;

                            temp = reader["failedPage"];
                            SyncToken? failedPage = temp != DBNull.Value ? new SyncToken((string)temp) : default(SyncToken?);
                            DateTime itemLastUpdate = (DateTime)reader["itemlastupdate_d"];
                            temp = reader["lastfullsync_id"];
                            int? lastCrawledJobHistoryId = (temp != DBNull.Value) ? (int?)temp : null;
                            temp = reader["NextEnumerationSyncToken"];
                            string nextEnumerationSyncToken = temp == DBNull.Value ? null : (string)temp;
                            temp = reader["NextAdditionalChangesSyncToken"];
                            string nextAdditionalChangesSyncToken = temp == DBNull.Value ? null : (string)temp;
                            if (!itemsToReturn.ContainsKey(uniqueHash))
                                itemsToReturn.Add(uniqueHash, new ExistingItem
                                {
                                    RemoteId = remoteId,
                                    FailedPage = failedPage,
                                    LastUpdate = itemLastUpdate,
                                    LastFullCrawlJobHistoryId = lastCrawledJobHistoryId,
                                    NextEnumerationSyncToken = nextEnumerationSyncToken,
                                    NextAdditionalChangesSyncToken = nextAdditionalChangesSyncToken
                                });
                        }
                        reader.Close();
                    }
                });
                return itemsToReturn;
            }
        }

        /// <summary>
        /// Sends the enumerated hashes and the enumeration id to the UpdateEnumeratedItems
        /// procedure and collects what it returns about each hash. Rows with deleted = 1 are left
        /// out, while NULL or 0 is kept. Dictionary.Add is used, so a hash that comes back twice as
        /// not deleted throws ArgumentException.
        /// </summary>
        public Dictionary<string, ExistingItem> UpdateEnumeratedItems(int contentId, int destinationId, int enumerationId, IEnumerable<string> uniqueHashes)
        {
            using (SqlConnection connection = new SqlConnection(_cacheConnectionString))
            {
                var elapsed = Stopwatch.StartNew();
                connection.OpenWithRetry();

                Dictionary<string, ExistingItem> existingItems = new Dictionary<string, ExistingItem>();
                var dataTable = new DataTable();
                dataTable.Columns.Add("hashVal", typeof(string));
                foreach (var uniqueHash in uniqueHashes)
                    dataTable.Rows.Add(uniqueHash);

                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand query = connection.CreateCommand())
                    {
                        query.CommandText = "dbo.UpdateEnumeratedItems";
                        query.CommandType = System.Data.CommandType.StoredProcedure;
                        SqlParameter param = new SqlParameter();
                        param = query.Parameters.AddWithValue("@enumeratedItems", dataTable);
                        param.SqlDbType = System.Data.SqlDbType.Structured;
                        param.TypeName = "dbo.ExistingTableType";

                        query.Parameters.AddWithValue("@destId", destinationId);
                        query.Parameters.AddWithValue("@contentId", contentId);
                        query.Parameters.AddWithValue("@enumerationId", enumerationId);
                        SqlDataReader reader = query.ExecuteReader();
                        while (reader.Read())
                        {
                            string uniqueHash = (string)reader["uniqueHash"];
                            var temp = reader["ChangeIndicatorHash"];
                            // ChangeIndicatorHash is nullable; a NULL stays null rather than being
                            // turned into 0.
                            int? itemChangeIndicatorHash = temp != DBNull.Value ? (int?)reader["ChangeIndicatorHash"] : null;

                            temp = reader["failedPage"];
                            SyncToken? failedPage = temp != DBNull.Value ? new SyncToken((string)temp) : default(SyncToken?);

                            temp = reader["deleted"];
                            if (temp == DBNull.Value || ((bool)temp) == false)
                            {
                                var existing = new ExistingItem
                                {
                                    ChangeIndicatorHash = itemChangeIndicatorHash,
                                    FailedPage = failedPage
                                };

                                existingItems.Add(uniqueHash, existing);
                            }
                        }
                        reader.Close();
                    }
                });
                logger.Debug($"[{nameof(GetExistingItems)}]Completed. Items:{existingItems.Count} Elapsed:{elapsed.Elapsed}");
                return existingItems;
            }
        }

        /// <summary>
        /// Returns the rows that the GetItemsByFolders procedure finds for a set of folder hashes,
        /// passed as a FolderTableType parameter. Every column read here is cast directly, so the
        /// procedure must not return NULL in any of them.
        /// </summary>
        public List<CrawledItem> GetItemsByFolders(int destinationId, int contentId, List<string> folderhashes)
        {
            List<CrawledItem> items = new List<CrawledItem>();
            var elapsed = Stopwatch.StartNew();
            var dataTable = new System.Data.DataTable();
            dataTable.Columns.Add("folderHash", typeof(string));
            foreach (var folderhash in folderhashes)
                dataTable.Rows.Add(folderhash);

            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand query = new SqlCommand
                    {
                        CommandText = "dbo.GetItemsByFolders",
                        CommandType = System.Data.CommandType.StoredProcedure,
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@destId", destinationId));
                        query.Parameters.Add(new SqlParameter("@contentId", contentId));
                        SqlParameter param = new SqlParameter();
                        param = query.Parameters.AddWithValue("@folderItems", dataTable);
                        param.SqlDbType = System.Data.SqlDbType.Structured;
                        param.TypeName = "dbo.FolderTableType";
                        using (SqlDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(new CrawledItem
                                {
                                    SourceId = (string)reader["itemid"],
                                    SourceSubId = (string)reader["itemsubid"],
                                    SourceFolderId = (string)reader["folderid"],
                                    SourceFolderSubId = (string)reader["foldersubid"],
                                    IsFolder = (bool)reader["isFolder"],
                                    UniqueHash = (string)reader["uniqueHash"],
                                    FolderHash = (string)reader["folderHash"]
                                });
                            }
                        }
                    }
                });
            }
            logger.Debug($"[{nameof(GetItemsByFolders)}]Completed. Items:{items.Count} Elapsed:{elapsed.Elapsed}");
            return items;
        }

        /// <summary>
        /// Returns the non-deleted folders whose folderParent equals the given unique hash and
        /// whose lastsync_id differs from this job, meaning folders under that parent that this
        /// crawl has not yet synced. IsFolder is set to true without reading the row's isFolder
        /// column.
        /// </summary>
        public List<CrawledItem> GetFoldersByParent(int destinationId, int contentId, string uniqueHash, int jobHistoryId)
        {
            List<CrawledItem> items = new List<CrawledItem>();
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand query = new SqlCommand
                    {
                        CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, folderHash, uniqueHash, remoteid FROM items WITH (NOLOCK) WHERE dest_id = @dest_id AND contentId = @contentId AND deleted = 0 AND folderParent = @folderParent AND lastsync_id != @crawlId",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        query.Parameters.Add(new SqlParameter("@contentId", contentId));
                        query.Parameters.Add(new SqlParameter("@folderParent", uniqueHash));
                        query.Parameters.Add(new SqlParameter("@crawlId", jobHistoryId));
                        using (SqlDataReader reader = query.ExecuteReader())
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
                });
            }
            logger.Debug($"[{nameof(GetFoldersByParent)}]Completed. Items:{items.Count} Elapsed:{elapsed.Elapsed}");
            return items;
        }

        /// <summary>
        /// Loads every non-deleted folder of the destination and content that this job has not
        /// synced yet, grouped by the unique hash of its parent. Folders with a NULL folderParent
        /// are read but left out of the result. Example: folders B and C under A and D under B give
        /// {A: [B, C], B: [D]}.
        /// </summary>
        public Dictionary<string, List<CrawledItem>> GetAllFoldersByParent(int destinationId, int contentId, int jobHistoryId)
        {
            var foldersByParent = new Dictionary<string, List<CrawledItem>>();
            var elapsed = Stopwatch.StartNew();
            using (var cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (var query = new SqlCommand
                    {
                        CommandText =
                            "SELECT itemid, itemsubid, folderid, foldersubid, uniqueHash, folderParent, itemlastupdate_d, failedPage, NextEnumerationSyncToken, NextAdditionalChangesSyncToken FROM Items WITH (NOLOCK) WHERE dest_id = @dest_Id AND contentid = @contentId AND deleted = 0 AND isFolder = 1 AND lastsync_id != @crawlId",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        query.Parameters.Add(new SqlParameter("@contentId", contentId));
                        query.Parameters.Add(new SqlParameter("@crawlId", jobHistoryId));
                        using (SqlDataReader reader = query.ExecuteReader())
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
                                    NextEnumerationSyncToken = reader["NextEnumerationSyncToken"] == DBNull.Value ? SyncToken.Empty : new SyncToken((string)reader["NextEnumerationSyncToken"]),
                                    NextAdditionalChangesSyncToken = reader["NextAdditionalChangesSyncToken"] == DBNull.Value ? SyncToken.Empty : new SyncToken((string)reader["NextAdditionalChangesSyncToken"])
                                };

                                // A NULL failedPage leaves FailedPage at its default; a stored
                                // value becomes a SyncToken.
                                if (reader["failedPage"] != DBNull.Value)
                                {
                                    folder.FailedPage = new SyncToken((string)reader["failedPage"]);
                                }

                                if (reader["folderParent"] != DBNull.Value)
                                {
                                    var parentUniqueHash = (string)reader["folderParent"];

                                    if (foldersByParent.TryGetValue(parentUniqueHash, out var folders))
                                    {
                                        folders.Add(folder);
                                    }
                                    else
                                    {
                                        if (!foldersByParent.ContainsKey(parentUniqueHash))
                                            foldersByParent.Add(parentUniqueHash, new List<CrawledItem>() { folder });
                                    }
                                }
                            }
                        }
                    }
                });
            }
            logger.Debug($"[{nameof(GetAllFoldersByParent)}]Completed. Folders: {foldersByParent.Count} Items:{foldersByParent.Values.Sum(list => list.Count)} Elapsed:{elapsed.Elapsed}");
            return foldersByParent;
        }

        /// <summary>
        /// Sets only the isDeleted flag of one folder; the deleted column is not changed here.
        /// RemoveDeletedFolders later turns every folder flagged this way into deleted = 1 with
        /// change type 'D', so these two calls are made in that order.
        /// </summary>
        public void SetFolderAsDeleted(int destinationId, int contentId, string uniqueHash)
        {
            int affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand updateCommand =
                        new SqlCommand("UPDATE items SET isDeleted = 1 WHERE dest_id = @dest_id AND contentId = @contentId AND uniqueHash = @uniqueHash AND isFolder = 1 AND isDeleted IN(0, 1)"))
                    {
                        updateCommand.Connection = cacheConnection;
                        updateCommand.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        updateCommand.Parameters.Add(new SqlParameter("@contentId", contentId));
                        // The hash is sent as VarChar(50) rather than the default nvarchar that a
                        // plain string parameter would get.
                        updateCommand.Parameters.Add("@uniqueHash", SqlDbType.VarChar, 50).Value = uniqueHash;

                        affectedRowCount = updateCommand.ExecuteNonQuery();
                    }
                });
            }
            logger.Debug($"[{nameof(SetFolderAsDeleted)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Turns each folder flagged by SetFolderAsDeleted into a soft delete: deleted = 1, change
        /// type 'D', and isDeleted cleared back to 0, so running it again updates nothing new.
        /// </summary>
        public void RemoveDeletedFolders(int destinationId, int contentId)
        {
            int affectedRowCount = 0;
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand updateCommand =
                        new SqlCommand("UPDATE items SET deleted = 1, isDeleted = 0, ChangeType = 'D' WHERE dest_id = @dest_id AND contentId = @contentId AND isFolder = 1 AND isDeleted = 1"))
                    {
                        updateCommand.Connection = cacheConnection;
                        updateCommand.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        updateCommand.Parameters.Add(new SqlParameter("@contentId", contentId));
                        affectedRowCount = updateCommand.ExecuteNonQuery();
                    }
                });
            }
            logger.Debug($"[{nameof(RemoveDeletedFolders)}]Completed. Items:{affectedRowCount} Elapsed:{elapsed.Elapsed}");
        }

        /// <summary>
        /// Pages through child folders of parent folders that this job synced with no failed page,
        /// where the child itself was not synced by this job. On an incremental job only parents
        /// with deletePrevFullCrawlItems = 1 count. Rows are ordered by uniqueHash and paged by
        /// key: the first call passes null, and the next call passes the last hash returned. With
        /// maxCount 500, hashes after the 500th row of the first page come back on the second.
        /// </summary>
        public List<CrawledItem> GetFoldersNotTouchedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, bool isIncremental, string uniqueHashForPaging)
        {
            List<CrawledItem> items = new List<CrawledItem>();
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                string incrementalSpecificFilter = isIncremental ? " AND deletePrevFullCrawlItems = 1" : "";
                // Only fixed SQL text is spliced into the command; the paging hash itself is
                // always sent as a parameter.
                string pageFilter = uniqueHashForPaging == null ? "" : "AND C.uniqueHash > @uniqueHashForPaging";

                DbHelper.AutomaticRetry(() =>
                {
                    using (var query = new SqlCommand
                    {
                        CommandText = "SELECT TOP(@maxCount) C.itemid, C.itemsubid, C.folderid, C.foldersubid, C.uniqueHash FROM items C WITH (NOLOCK) INNER JOIN (SELECT uniqueHash, folderParent FROM items WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND lastsync_id = @lastsync_id AND failedPage IS NULL " + incrementalSpecificFilter + ") P  ON (dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND C.folderParent = P.uniqueHash AND C.lastsync_id != @lastsync_id " + pageFilter + ") ORDER BY C.uniqueHash",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        query.Parameters.Add(new SqlParameter("@contentid", contentId));
                        query.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                        query.Parameters.Add(new SqlParameter("@maxCount", maxCount));

                        if (uniqueHashForPaging != null)
                            query.Parameters.Add("@uniqueHashForPaging", SqlDbType.VarChar, 50).Value = uniqueHashForPaging;

                        using (SqlDataReader reader = query.ExecuteReader())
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
                });
            }
            logger.Debug($"[{nameof(GetFoldersNotTouchedByCrawl)}]Completed. Items:{items.Count} Elapsed:{elapsed.Elapsed}");
            return items;
        }

        /// <summary>
        /// Same parent filter and paging as GetFoldersNotTouchedByCrawl, but returns non-folder
        /// items whose folderHash matches a qualifying folder's folderHash and that this job has
        /// not synced.
        /// </summary>
        public List<CrawledItem> GetItemsNotTouchedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, bool isIncremental, string uniqueHashForPaging)
        {
            List<CrawledItem> items = new List<CrawledItem>();
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();

                string incrementalSpecificFilter = isIncremental ? " AND deletePrevFullCrawlItems = 1" : "";
                string pageFilter = uniqueHashForPaging == null ? "" : "AND C.uniqueHash > @uniqueHashForPaging";

                DbHelper.AutomaticRetry(() =>
                {
                    using (var query = new SqlCommand
                    {
                        CommandText = "SELECT TOP(@maxCount) C.itemid, C.itemsubid, C.folderid, C.foldersubid, C.uniqueHash FROM items C WITH (NOLOCK) INNER JOIN (SELECT uniqueHash, lastfullsync_id, folderHash FROM items WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND lastsync_id = @lastsync_id AND failedPage IS NULL " + incrementalSpecificFilter + ") P ON (dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 0 AND C.folderHash = P.folderHash AND C.lastsync_id != @lastsync_id " + pageFilter + ") ORDER BY C.uniqueHash",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        query.Parameters.Add(new SqlParameter("@contentid", contentId));
                        query.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                        query.Parameters.Add(new SqlParameter("@maxCount", maxCount));

                        if (uniqueHashForPaging != null)
                            query.Parameters.Add("@uniqueHashForPaging", SqlDbType.VarChar, 50).Value = uniqueHashForPaging;

                        using (SqlDataReader reader = query.ExecuteReader())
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
                });
            }
            logger.Debug($"[{nameof(GetItemsNotTouchedByCrawl)}]Completed. Items:{items.Count} Elapsed:{elapsed.Elapsed}");
            return items;
        }

        /// <summary>
        /// Marks folders below a folder whose failedPage is 'Failed' as 'Failed' too, in passes of
        /// at most maxCount rows, until a pass changes nothing. Each pass can reach folders whose
        /// parent was marked in an earlier pass, so the mark spreads down the tree level by level.
        /// Folders enumerated by this job (lastEnumerationId equal to the job id) or already
        /// carrying a failed page are left alone; a NULL lastEnumerationId counts as 0.
        /// </summary>
        public void MarkFoldersWithFailedAscendants(int targetId, int contentId, int jobHistoryId, int maxCount)
        {
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                int updatedRowCount = 0;

                // The loop ends only when a pass updates zero rows, and each marked row no longer
                // matches because its failedPage is no longer NULL.
                do
                {
                    DbHelper.AutomaticRetry(() =>
                    {
                        using (var query = new SqlCommand
                        {
                            CommandText = @"
                                UPDATE TOP(@maxCount) C SET failedPage = 'Failed'
                                 FROM items C
                                  INNER JOIN (
                                   SELECT folderHash FROM items
                                    WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND failedPage = 'Failed'
                                  ) P
                                  ON (C.folderParent = P.folderHash)
                                 WHERE
                                  dest_id = @dest_id AND contentid = @contentid AND C.deleted = 0 AND isFolder = 1 AND ISNULL(C.lastEnumerationId, 0) != @lastsync_id AND C.deleted = 0 AND C.failedPage IS NULL
                            ",
                            Connection = cacheConnection
                        })
                        {
                            query.Parameters.Add(new SqlParameter("@dest_id", targetId));
                            query.Parameters.Add(new SqlParameter("@contentid", contentId));
                            query.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                            query.Parameters.Add(new SqlParameter("@maxCount", maxCount));
                            updatedRowCount = query.ExecuteNonQuery();
                        }
                    });
                } while (updatedRowCount > 0);
            }
        }

        /// <summary>
        /// Soft-deletes, in passes of maxCount, the non-deleted folders whose lastEnumerationId
        /// differs from this job. Each one is stamped with deleted = 1, this job's lastsync_id and
        /// change type 'D'. The folder with the fixed root hash is never deleted by this statement.
        /// Updated rows stop matching because deleted becomes 1, so the loop ends once a pass
        /// updates nothing.
        /// </summary>
        public void DeleteFoldersNotEnumeratedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount)
        {
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                int deletedRowCount = 0;

                do
                {
                    DbHelper.AutomaticRetry(() =>
                    {
                        using (var query = new SqlCommand
                        {
                            CommandText = @"
                                UPDATE TOP(@maxCount) C SET deleted = 1, lastsync_id = @lastsync_id, changeType = 'D'
                                 FROM items C
                                  LEFT JOIN (
                                   SELECT folderHash FROM items
                                    WHERE dest_id = @dest_id AND contentid = @contentid AND deleted IN(0,1) AND isFolder = 1 AND failedPage IS NULL
                                  ) P
                                  ON (C.folderParent = P.folderHash)
                                 WHERE
                                  dest_id = @dest_id AND contentid = @contentid AND C.deleted = 0 AND isFolder = 1 AND ISNULL(C.lastEnumerationId, 0) != @lastsync_id AND C.deleted = 0 AND uniqueHash != '077848D78FCFF655CEBBD7C47DEE592F'
                            ",
                            Connection = cacheConnection
                        })
                        {
                            query.Parameters.Add(new SqlParameter("@dest_id", targetId));
                            query.Parameters.Add(new SqlParameter("@contentid", contentId));
                            query.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                            query.Parameters.Add(new SqlParameter("@maxCount", maxCount));
                            deletedRowCount = query.ExecuteNonQuery();
                        }
                    });
                } while (deletedRowCount > 0);
            }
        }

        /// <summary>
        /// Pages through non-deleted, non-folder items whose lastEnumerationId differs from this
        /// job, ordered by uniqueHash. Unlike the two NotTouchedByCrawl queries, this one treats an
        /// empty paging hash the same as null and starts from the beginning.
        /// </summary>
        public List<CrawledItem> GetItemsNotEnumeratedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, string uniqueHashForPaging)
        {
            List<CrawledItem> items = new List<CrawledItem>();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                string pageFilter = string.IsNullOrEmpty(uniqueHashForPaging) ? "" : "AND C.uniqueHash > @uniqueHashForPaging";
                DbHelper.AutomaticRetry(() =>
                {
                    using (var query = new SqlCommand
                    {
                        CommandText = @"
                            SELECT TOP(@maxCount) C.itemid, C.itemsubid, C.folderid, C.foldersubid, C.uniqueHash
                             FROM items C WITH (NOLOCK)
                              LEFT JOIN (
                               SELECT folderHash FROM items WITH (NOLOCK)
                                WHERE dest_id = @dest_id AND contentid = @contentid AND deleted IN (0, 1) AND isFolder = 1 AND failedPage IS NULL
                              ) P
	                          ON C.folderHash = P.folderHash
	                         WHERE
	                          dest_id = @dest_id AND contentid = @contentid AND C.deleted = 0 AND isFolder = 0 AND ISNULL(C.lastEnumerationId, 0) != @lastsync_id " + pageFilter + @"
	                         ORDER BY C.uniqueHash
                        ",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        query.Parameters.Add(new SqlParameter("@contentid", contentId));
                        query.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                        query.Parameters.Add(new SqlParameter("@maxCount", maxCount));
                        if (!string.IsNullOrEmpty(uniqueHashForPaging))
                            query.Parameters.Add("@uniqueHashForPaging", SqlDbType.VarChar, 50).Value = uniqueHashForPaging;

                        using (SqlDataReader reader = query.ExecuteReader())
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
                });
            }
            return items;
        }

        /// <summary>
        /// For folders this job synced with no failed page, records this job as their last full
        /// sync; AddRootItem and GetExistingItems read that value back as
        /// LastFullCrawlJobHistoryId.
        /// </summary>
        public void UpdateLastFullCrawlJobHistoryIds(int targetId, int contentId, int jobHistoryId)
        {
            using (SqlConnection connection = new SqlConnection(_cacheConnectionString))
            {
                connection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand updateCommand = new SqlCommand(
                        "UPDATE items SET lastfullsync_id = @lastsync_id WHERE dest_id = @dest_id AND contentid = @contentid AND deleted = 0 AND isFolder = 1 AND failedPage IS NULL AND lastsync_id = @lastsync_id"
                        , connection))
                    {
                        updateCommand.Parameters.Add(new SqlParameter("@dest_id", targetId));
                        updateCommand.Parameters.Add(new SqlParameter("@contentid", contentId));
                        updateCommand.Parameters.Add(new SqlParameter("@lastsync_id", jobHistoryId));
                        updateCommand.ExecuteNonQuery();
                    }
                });
            }
        }

        /// <summary>
        /// Reads PermanentChangelogMaxTryCount under HKEY_LOCAL_MACHINE and falls back to 5 if the
        /// value is absent. A missing key makes OpenSubKey return null, and the resulting exception
        /// is caught, logged and answered with the default. A value that Convert.ToInt32 cannot
        /// convert is handled the same way.
        /// </summary>
        private static int GetPermanentChangelogMaxTryCount()
        {
            const int defaultMaxTryCount = 5;
            var maxTryCount = defaultMaxTryCount;

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Upland RallaRen\Connectivity Hub"))
                {
                    maxTryCount = Convert.ToInt32(key.GetValue("PermanentChangelogMaxTryCount", defaultMaxTryCount));
                    logger.Debug("Successfully read {0} setting from registry. The value is: {1}.",
                        "PermanentChangelogMaxTryCount", maxTryCount);
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Couldn't read PermanentChangelogMaxTryCount setting from the registry. Fall back to default value: {defaultMaxTryCount}. Error: {ex}.");
            }

            return maxTryCount;
        }

        /// <summary>
        /// Returns every folder that still has a failed page, including folders with deleted = 1.
        /// LastUpdateDate comes from lastupdate_d here, while GetAllFoldersByParent fills the same
        /// property from itemlastupdate_d.
        /// </summary>
        public List<CrawledItem> GetFoldersToReprocess(int destinationId, int contentId)
        {
            List<CrawledItem> foldersToReprocess = new List<CrawledItem>();
            var elapsed = Stopwatch.StartNew();
            using (SqlConnection cacheConnection = new SqlConnection(_cacheConnectionString))
            {
                cacheConnection.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (var query = new SqlCommand
                    {
                        CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, uniqueHash, folderhash, lastupdate_d, failedPage FROM Items WITH (NOLOCK) WHERE dest_id = @dest_Id AND contentid = @contentId AND failedPage is not null AND isFolder = 1 AND Deleted IN (0, 1)",
                        Connection = cacheConnection
                    })
                    {
                        query.Parameters.Add(new SqlParameter("@dest_Id", destinationId));
                        query.Parameters.Add(new SqlParameter("@contentId", contentId));
                        using (SqlDataReader reader = query.ExecuteReader())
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
                                    FolderHash = (string)reader["folderHash"],
                                    IsFolder = true,
                                    DestinationId = destinationId,
                                    LastUpdateDate = (DateTime)reader["lastupdate_d"]
                                };
                                if (reader["failedPage"] != DBNull.Value)
                                {
                                    folder.FailedPage = new SyncToken(Convert.ToString(reader["failedPage"]));
                                }
                                foldersToReprocess.Add(folder);
                            }
                        }
                    }
                });
            }
            logger.Debug($"[{nameof(GetFoldersToReprocess)}]Completed. Folders:{foldersToReprocess.Count} Elapsed:{elapsed.Elapsed}");
            return foldersToReprocess;
        }

        /// <summary>
        /// Inserts the children one INSERT at a time inside the caller's transaction. Each row
        /// takes its JobHistoryId from the job item itself; destination, content and incremental
        /// flag come from the arguments.
        /// </summary>
        private void AddItemsToQueueByInsert(int destinationId, int contentId, bool isIncremental, IEnumerable<CrawlJobItem> jobItems, SqlConnection conn, SqlTransaction transaction)
        {
            foreach (var jobItem in jobItems)
            {
                var crawlItemState = CrawlItemState.Deserialize(jobItem.Data);

                using (SqlCommand insertQueueItemCommand =
                    new SqlCommand(
                        "INSERT INTO ItemQueue (JobHistoryId, DestinationId, ContentId, IsIncrementalUpdate, IsFolder, IsCleanUp, Status, Data, UniqueHash) VALUES (@JobHistoryId, @DestinationId, @ContentId, @IsIncrementalUpdate, @IsFolder, @IsCleanUp, @Status, @Data, @UniqueHash)", conn))
                {
                    insertQueueItemCommand.Transaction = transaction;
                    insertQueueItemCommand.Parameters.AddWithValue("@JobHistoryId", jobItem.JobHistoryId);
                    insertQueueItemCommand.Parameters.AddWithValue("@DestinationId", destinationId);
                    insertQueueItemCommand.Parameters.AddWithValue("@ContentId", contentId);
                    insertQueueItemCommand.Parameters.AddWithValue("@IsIncrementalUpdate", isIncremental);
                    insertQueueItemCommand.Parameters.AddWithValue("@IsFolder", jobItem.IsFolder);
                    insertQueueItemCommand.Parameters.AddWithValue("@IsCleanUp", jobItem.IsCleanupRequest);
                    insertQueueItemCommand.Parameters.AddWithValue("@Status", jobItem.Status.ToString());
                    insertQueueItemCommand.Parameters.AddWithValue("@Data", jobItem.Data);
                    insertQueueItemCommand.Parameters.AddWithValue("@UniqueHash", jobItem.UniqueHash);
                    insertQueueItemCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Bulk-copies the children into ItemQueue inside the caller's transaction with a table
        /// lock. Every row takes the job id from the parameter, not from the item. The copy is sent
        /// in batches of 1000 with a 60 second timeout; for example, 2500 children go as 1000, 1000
        /// and 500, and all three stay in the one outer transaction.
        /// </summary>
        private void AddItemsToQueueByBulkInsert(int jobHistoryId, int destinationId, int contentId, bool isIncremental, IEnumerable<CrawlJobItem> jobItems, SqlConnection conn, SqlTransaction transaction)
        {
            using (var bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, transaction))
            {
                var batchSize = 1000;
                bulkCopy.DestinationTableName = "ItemQueue";

                var dataTable = new DataTable("ItemQueue");
                dataTable.Columns.Add("JobHistoryId", typeof(int));
                dataTable.Columns.Add("DestinationId", typeof(int));
                dataTable.Columns.Add("ContentId", typeof(int));
                dataTable.Columns.Add("IsIncrementalUpdate", typeof(bool));
                dataTable.Columns.Add("IsFolder", typeof(bool));
                dataTable.Columns.Add("IsCleanUp", typeof(bool));
                dataTable.Columns.Add("Status", typeof(string));
                dataTable.Columns.Add("Data", typeof(string));
                dataTable.Columns.Add("UniqueHash", typeof(string));

                // Mappings by name, so the DataTable column order does not need to match
                // ItemQueue, and columns that are not listed, such as ItemId, are left for the
                // server to fill.
                bulkCopy.ColumnMappings.Add("JobHistoryId", "JobHistoryId");
                bulkCopy.ColumnMappings.Add("DestinationId", "DestinationId");
                bulkCopy.ColumnMappings.Add("ContentId", "ContentId");
                bulkCopy.ColumnMappings.Add("IsIncrementalUpdate", "IsIncrementalUpdate");
                bulkCopy.ColumnMappings.Add("IsFolder", "IsFolder");
                bulkCopy.ColumnMappings.Add("IsCleanUp", "IsCleanUp");
                bulkCopy.ColumnMappings.Add("Status", "Status");
                bulkCopy.ColumnMappings.Add("Data", "Data");
                bulkCopy.ColumnMappings.Add("UniqueHash", "UniqueHash");

                foreach (var jobItem in jobItems)
                {

                    dataTable.Rows.Add(
                        jobHistoryId,
                        destinationId,
                        contentId,
                        isIncremental,
                        jobItem.IsFolder,
                        jobItem.IsCleanupRequest,
                        jobItem.Status,
                        jobItem.Data,
                        jobItem.UniqueHash
                    );
                }

                bulkCopy.BulkCopyTimeout = 60;
                bulkCopy.BatchSize = batchSize;
                bulkCopy.WriteToServer(dataTable);
            }
        }

        /// <summary>
        /// Claims up to maxBatchSize New rows of the job by switching them to Batched in one UPDATE
        /// ... OUTPUT statement, so a row handed to one caller is no longer New for the next
        /// caller. There is no ORDER BY, so which rows are picked is up to the server. With
        /// includeFolders false, only non-folder rows are claimed.
        /// </summary>
        public IEnumerable<CrawlJobItem> GetBatch(int jobHistoryId, int maxBatchSize, bool includeFolders)
        {
            using (SqlConnection conn = new SqlConnection(_cacheConnectionString))
            {
                conn.OpenWithRetry();
                List<CrawlJobItem> batch = new List<CrawlJobItem>();

                DbHelper.AutomaticRetry(() =>
                {
                    var sql =
                        $"UPDATE TOP (@MaxBatchSize) ItemQueue SET Status = @BatchedStatus OUTPUT INSERTED.ItemId, INSERTED.IsFolder, INSERTED.Data, INSERTED.IsCleanUp,INSERTED.UniqueHash WHERE JobHistoryId = @JobHistoryId AND Status = @NewStatus";
                    if (!includeFolders)
                        sql += " AND isFolder = 0";

                    using (SqlCommand updateCommand = new SqlCommand(sql, conn))
                    {
                        updateCommand.Parameters.AddWithValue("@JobHistoryId", jobHistoryId);
                        updateCommand.Parameters.AddWithValue("@NewStatus", CrawlItemStatus.New.ToString());
                        updateCommand.Parameters.AddWithValue("@BatchedStatus", CrawlItemStatus.Batched.ToString());
                        updateCommand.Parameters.AddWithValue("@MaxBatchSize", maxBatchSize);

                        using (SqlDataReader reader = updateCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var isFolder = (bool)reader["isFolder"];
                                int itemId = (int)reader["ItemId"];
                                string data = (string)reader["Data"];
                                bool isCleanUp = (bool)reader["isCleanUp"];
                                var tempUniqueHash = reader["UniqueHash"];
                                // UniqueHash may be NULL in the queue and comes back as null.
                                var uniqueHash = tempUniqueHash == DBNull.Value ? null : (string)tempUniqueHash;
                                batch.Add(new CrawlJobItem
                                {
                                    JobHistoryId = jobHistoryId,
                                    ItemId = itemId,
                                    Data = data,
                                    IsFolder = isFolder,
                                    IsCleanupRequest = isCleanUp,
                                    UniqueHash = uniqueHash
                                });
                            }
                        }
                    }
                });

                return batch;
            }
        }

        /// <summary>
        /// Moves every Batched row of the job back to New so that GetBatch can hand those rows out
        /// again. Rows in any other status are left as they are.
        /// </summary>
        public void ResetBatch(int jobHistoryId)
        {
            using (SqlConnection conn = new SqlConnection(_cacheConnectionString))
            {
                conn.OpenWithRetry();
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand updateCommand =
                        new SqlCommand("UPDATE ItemQueue SET Status = @NewStatus WHERE JobHistoryId = @JobHistoryId AND Status = @BatchedStatus", conn))
                    {
                        updateCommand.Parameters.AddWithValue("@JobHistoryId", jobHistoryId);
                        updateCommand.Parameters.AddWithValue("@NewStatus", CrawlItemStatus.New.ToString());
                        updateCommand.Parameters.AddWithValue("@BatchedStatus", CrawlItemStatus.Batched.ToString());
                        updateCommand.ExecuteNonQuery();
                    }
                });
            }
        }

        /// <summary>
        /// Counts the job's queue rows in one status, split into folders and non-folders. A group
        /// with no rows is absent from the result and stays 0; for example, 3 New folders and no
        /// New items give (3, 0).
        /// </summary>
        public (int folderCount, int nonFolderCount) GetQueueItemCountByStatus(int jobHistoryId, CrawlItemStatus status)
        {
            using (SqlConnection conn = new SqlConnection(_cacheConnectionString))
            {
                conn.OpenWithRetry();

                int folderCount = 0;
                int nonFolderCount = 0;
                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlCommand command = new SqlCommand(
                        "SELECT IsFolder, COUNT(*) Count FROM ItemQueue WHERE JobHistoryId = @JobHistoryId AND Status = @Status GROUP BY IsFolder", conn))
                    {
                        command.Parameters.AddWithValue("@JobHistoryId", jobHistoryId);
                        command.Parameters.AddWithValue("@Status", status.ToString());
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if ((bool)reader["IsFolder"])
                                    folderCount = (int)reader["Count"];
                                else
                                    nonFolderCount = (int)reader["Count"];
                            }
                        }
                    }
                });

                return (folderCount: folderCount, nonFolderCount: nonFolderCount);
            }
        }

        /// <summary>
        /// Adds a work item's children and updates the item itself in one transaction, so the new
        /// children and the parent's new status and data are committed together or not at all. An
        /// empty child list skips the insert and only updates the parent.
        /// </summary>
        public void UpdateQueueItemAndAddChildren(int jobHistoryId, int destinationId, int contentId, bool isIncremental, CrawlJobItem jobItem, IEnumerable<CrawlJobItem> childjobItems)
        {
            using (SqlConnection conn = new SqlConnection(_cacheConnectionString))
            {
                conn.OpenWithRetry();

                DbHelper.AutomaticRetry(() =>
                {
                    using (SqlTransaction transaction = conn.BeginTransaction())
                    {
                        if (childjobItems.Count() > 0)
                        {
                            // The child sequence is enumerated by Count() here and again by
                            // whichever insert path runs, so it must give the same items each time
                            // it is enumerated.
                            if (childjobItems.Count() >= _minSizeForBulkInsert)
                            {
                                //A lock for bulk inserting items
                                lock (_itemQueueBulkInsertSync)
                                {
                                    AddItemsToQueueByBulkInsert(jobHistoryId, destinationId, contentId, isIncremental, childjobItems, conn, transaction);
                                }
                            }
                            else
                            {
                                AddItemsToQueueByInsert(destinationId, contentId, isIncremental, childjobItems, conn, transaction);
                            }
                        }

                        UpdateItemInQueue(jobItem, conn, transaction);

                        transaction.Commit();
                    }
                });
            }
        }

        /// <summary>
        /// Writes the item's new status name and serialized data, matching the row by job id and
        /// queue ItemId. When no row matches, the update changes nothing and no error is raised.
        /// </summary>
        private void UpdateItemInQueue(CrawlJobItem jobItem, SqlConnection conn, SqlTransaction transaction = null)
        {
            using (SqlCommand updateCommand =
                    new SqlCommand("UPDATE ItemQueue SET Status = @Status, Data = @Data WHERE JobHistoryId = @JobHistoryId AND ItemId = @ItemId",
                        conn))
            {

                updateCommand.Transaction = transaction;
                updateCommand.Parameters.AddWithValue("@JobHistoryId", jobItem.JobHistoryId);
                updateCommand.Parameters.AddWithValue("@IsFolder", jobItem.IsFolder);
                updateCommand.Parameters.AddWithValue("@ItemId", jobItem.ItemId);
                updateCommand.Parameters.AddWithValue("@Status", jobItem.Status.ToString());
                updateCommand.Parameters.AddWithValue("@Data", jobItem.Data);
                updateCommand.ExecuteNonQuery();
            }
        }
    }
}
