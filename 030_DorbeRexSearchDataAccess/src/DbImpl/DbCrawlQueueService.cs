using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Changes pushed by a source, queued per content source in the cache database (CrawlQueue
    /// table) until a push-model crawl picks them up.
    /// </summary>
    internal class DbCrawlQueueService : ICrawlQueueService
    {
        private const string Columns = "ContentId, ItemId, ItemSubId, FolderId, FolderSubId, IsDeleted, IsFolder, ModifiedDate, UniqueHash, FolderHash";

        private readonly string _connectionString;

        public DbCrawlQueueService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public List<QueuedItem> GetChangesByContent(int contentid, DateTime lastModified)
        {
            var result = new List<QueuedItem>();
            using (var connection = Open())
            using (var command = new SqlCommand("SELECT " + Columns + " FROM CrawlQueue WHERE ContentId = @contentId AND ModifiedDate > @lastModified ORDER BY ModifiedDate", connection))
            {
                command.Parameters.AddWithValue("@contentId", contentid);
                command.Parameters.AddWithValue("@lastModified", lastModified);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new QueuedItem
                        {
                            ContentId = (int)reader["ContentId"],
                            Id = DbHelper.MyToString(reader["ItemId"]),
                            SubId = DbHelper.MyToString(reader["ItemSubId"]),
                            FolderId = DbHelper.MyToString(reader["FolderId"]),
                            FolderSubId = DbHelper.MyToString(reader["FolderSubId"]),
                            IsDeleted = (bool)reader["IsDeleted"],
                            IsFolder = (bool)reader["IsFolder"],
                            ModifiedDate = (DateTime)reader["ModifiedDate"],
                            UniqueHash = DbHelper.MyToString(reader["UniqueHash"]),
                            FolderHash = DbHelper.MyToString(reader["FolderHash"])
                        });
                    }
                }
            }
            return result;
        }

        public void SaveItems(int contentId, IEnumerable<QueuedItem> queuedItems)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var item in queuedItems)
                {
                    using (var command = new SqlCommand("INSERT INTO CrawlQueue (" + Columns + ") VALUES (@contentId, @itemId, @itemSubId, @folderId, @folderSubId, @isDeleted, @isFolder, @modifiedDate, @uniqueHash, @folderHash)", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@contentId", contentId);
                        command.Parameters.AddWithValue("@itemId", (object)item.Id ?? DBNull.Value);
                        command.Parameters.AddWithValue("@itemSubId", (object)item.SubId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@folderId", (object)item.FolderId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@folderSubId", (object)item.FolderSubId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@isDeleted", item.IsDeleted);
                        command.Parameters.AddWithValue("@isFolder", item.IsFolder);
                        command.Parameters.AddWithValue("@modifiedDate", item.ModifiedDate == default(DateTime) ? DateTime.UtcNow : item.ModifiedDate);
                        command.Parameters.AddWithValue("@uniqueHash", (object)item.UniqueHash ?? DBNull.Value);
                        command.Parameters.AddWithValue("@folderHash", (object)item.FolderHash ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Crawled containers of one destination and content source: container hash to parent hash.
        /// </summary>
        public Dictionary<string, string> BuildContainersHierarchy(int destinationId, int contentId)
        {
            var result = new Dictionary<string, string>();
            using (var connection = Open())
            using (var command = new SqlCommand("SELECT uniqueHash, folderHash FROM Items WHERE dest_id = @destinationId AND contentid = @contentId AND isFolder = 1", connection))
            {
                command.Parameters.AddWithValue("@destinationId", destinationId);
                command.Parameters.AddWithValue("@contentId", contentId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result[DbHelper.MyToString(reader["uniqueHash"])] = DbHelper.MyToString(reader["folderHash"]);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the queued changes of a content source up to the given time (the start of the
        /// crawl that took them). SaveItems leaves the syncId column NULL, so the time alone bounds it.
        /// </summary>
        public void DeleteByContent(int contentid, int syncId, DateTime lastModifiedDate)
        {
            using (var connection = Open())
            using (var command = new SqlCommand("DELETE FROM CrawlQueue WHERE ContentId = @contentId AND ModifiedDate <= @lastModified", connection))
            {
                command.Parameters.AddWithValue("@contentId", contentid);
                command.Parameters.AddWithValue("@lastModified", lastModifiedDate);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Whether the job still has items waiting in the item queue.
        /// </summary>
        public bool IsItemInQueue(int jobHistoryId)
        {
            using (var connection = Open())
            using (var command = new SqlCommand("SELECT COUNT(*) FROM ItemQueue WHERE JobHistoryId = @jobHistoryId", connection))
            {
                command.Parameters.AddWithValue("@jobHistoryId", jobHistoryId);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        private SqlConnection Open()
        {
            var connection = new SqlConnection(_connectionString);
            connection.OpenWithRetry();
            return connection;
        }
    }
}
