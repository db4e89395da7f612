/*
 * Reads the PermanentChangeLog rows for one content id into PermanentChangeLogItem objects over a
 * plain ADO.NET connection.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    class DbPermanentChangeLogService : IPermanentChangeLogService
    {
        string connectionString;

        public DbPermanentChangeLogService(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Each call opens its own connection and fills a list before returning, so the connection
        /// is closed before the caller enumerates the result. With no matching rows, the result is
        /// an empty list.
        /// </summary>
        public IEnumerable<PermanentChangeLogItem> GetByContent(int contentId)
        {
            var items = new List<PermanentChangeLogItem>();

            using (var connection = new SqlConnection(connectionString))
            {
                connection.OpenWithRetry();

                using (var command =
                    new SqlCommand(
                        "SELECT contentId, itemid, itemsubid, folderid, foldersubid, uniqueHash, errorCount FROM PermanentChangeLog WHERE contentId = @contentId")
                )
                {
                    // The command is created without a connection, so it has to be attached before
                    // ExecuteReader.
                    command.Connection = connection;
                    command.Parameters.Add(new SqlParameter("@contentId", contentId));

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Direct casts require every column to be non-null and of the cast
                            // type, and a DBNull value throws InvalidCastException. The errorCount
                            // column is stored as RetryCount.
                            items.Add(new PermanentChangeLogItem()
                            {
                                ContentId = (int) reader["contentId"],
                                ItemId = (string) reader["itemid"],
                                ItemSubId = (string) reader["itemsubid"],
                                FolderId = (string) reader["folderid"],
                                FolderSubId = (string) reader["foldersubid"],
                                UniqueHash = (string) reader["uniqueHash"],
                                RetryCount = (int) reader["errorCount"]
                            });
                        }
                    }
                }
            }

            return items;
        }
    }
}
