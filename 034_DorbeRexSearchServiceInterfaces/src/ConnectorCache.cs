/*
 * Caches crawl results on disk, one VistaDB database file per content, datastore or crawl key;
 * each file starts as a copy of a template database. The static factory methods hand out one
 * shared ConnectorCache per key from a dictionary guarded by a lock, and the crawl-scoped ones
 * delete files and entries left by earlier crawls of the same content. Each read or write opens
 * its own connection under a shared reader lock. Clearing and packing take the writer lock, so
 * they wait for every running operation and block new ones. CacheProcessor separately reuses whole
 * crawl responses, keyed by a SHA-256 hash of every request parameter.
 */
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Web;
using VistaDB.Provider;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Wraps a crawl call so that a repeated request with identical parameters can be answered from
    /// the request manager instead of crawling again.
    /// </summary>
    public class CacheProcessor
    {
        /// <summary>
        /// Holds responses keyed by the hashed request id; its IsCacheEnabled flag decides whether
        /// GetFromCache looks up anything at all.
        /// </summary>
        private RequestManager<CrawlReturn> requestManager = new RequestManager<CrawlReturn>();

        /// <summary>
        /// Returns a stored response when one exists for the same parameters, otherwise runs
        /// doCrawl. The two string tokens are wrapped in SyncToken before hashing, so the key
        /// depends on whatever SyncToken appends for them rather than on the raw strings.
        /// </summary>
        public CrawlReturn GetFromCache(ConnectionInfo conn, DataStoreInfo datastore, string foldersubId, string customFilter, string lastUpdateForRequestCacheKey, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, string pageForRequestCacheKey, Func<CrawlReturn> doCrawl)
        {
            // A crawl id of 0 is the test-bench case, which the factory methods below also treat
            // as never reusable, so it always crawls afresh.
            if (!requestManager.IsCacheEnabled || crawlID == 0)
            {
                return doCrawl();
            }
            log.Debug("Enumeration requests cache is enabled;Checking if the response for this request is already cached.");
            // The concatenated parameter string can be long and holds raw serialized bytes;
            // hashing turns it into a fixed-length id.
            var uniqueId = Utilities.ComputeSha256Hash(GenerateUniqueId(conn, datastore, foldersubId, customFilter, new SyncToken(lastUpdateForRequestCacheKey), isIncremental, maxReturns, maxFileSize, crawlID, contentID, crawler, new SyncToken(pageForRequestCacheKey)));
            CrawlReturn cr = requestManager.GetResponse(uniqueId);
            if(cr != null)
            {
                log.Debug("Getting enumeration response from cache");
            }
            else
            {
                cr = doCrawl();
            }
            // The response is stored again whether it came from the cache or from doCrawl; a
            // response whose error flag is true is recorded as Errored, any other as Done.
            requestManager.CacheResponse(uniqueId, cr, cr.error == true ? RequestState.Errored : RequestState.Done);
            return cr;
        }

        /// <summary>
        /// Builds the raw key by appending every parameter in a fixed order with no separators, so
        /// the order here must stay the same for existing entries to match.
        /// </summary>
        private string GenerateUniqueId(ConnectionInfo conn, DataStoreInfo datastore, string foldersubId, string customFilter, SyncToken lastUpdateToken, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, SyncToken pageToken)
        {
            var id = new System.Text.StringBuilder();

            // BinaryFormatter captures every serialized field of the connection and datastore
            // objects, so any change to their state changes the key; their types must be
            // serializable or Serialize throws.
            var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, conn);
                // The serialized bytes are decoded as UTF-8 only to get something a StringBuilder
                // can hold; bytes that are not valid UTF-8 become replacement characters, but the
                // same input still yields the same text.
                id.Append(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
            using (var ms = new MemoryStream())
            {
                // A null datastore writes nothing, so it adds an empty string to the key.
                if (datastore != null)
                {
                    bf.Serialize(ms, datastore);
                }
                id.Append(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }

            id.Append(foldersubId);
            // A null or empty filter adds nothing, so both produce the same key.
            if (!string.IsNullOrEmpty(customFilter))
            {
                id.Append(customFilter);
            }
            // SyncToken values are appended through their ToString.
            id.Append(lastUpdateToken);
            id.Append(isIncremental.ToString());
            id.Append(maxReturns.ToString());
            id.Append(maxFileSize.ToString());
            id.Append(crawlID.ToString());
            id.Append(contentID.ToString());
            id.Append(crawler);
            id.Append(pageToken);
            return id.ToString();
        }

        private static readonly ILogger log = LogManager.GetLogger(typeof(CacheProcessor));
    }

    /// <summary>
    /// One instance stands for one cache database file; instances are only made through the static
    /// factory methods, which keep at most one per key.
    /// </summary>
    public class ConnectorCache
    {
        /// <summary>
        /// Number of deleted rows after which the database is packed to reclaim space; shared by
        /// all instances, while each instance keeps its own running count.
        /// </summary>
        private static int packDeleteCount = 5 * 1000;

        /// <summary>
        /// Guards the caches dictionary and the file deletions in the factory methods, so
        /// concurrent callers get the same instance for a key.
        /// </summary>
        private static object factorySync = new object();
        /// <summary>
        /// Maps a cache key such as "Content_7" to its instance; entries are removed only by the
        /// crawl-scoped factories when a newer crawl starts.
        /// </summary>
        private static Dictionary<string, ConnectorCache> caches = new Dictionary<string, ConnectorCache>();

        private string dbFilePath;
        private string connectionString;

        /// <summary>
        /// Reader side is taken by every query and modification so they may run together; writer
        /// side is taken by Clear and PackDatabase, which replace or rewrite the file and need no
        /// open users.
        /// </summary>
        private ReaderWriterLock packingLock = new ReaderWriterLock();

        /// <summary>
        /// Rows deleted since the last pack; reset to 0 after each pack, so any excess over the
        /// threshold is dropped.
        /// </summary>
        private int deleteCount;
        private object deleteCountSync = new object();

        private static ILogger log = LogManager.GetLogger(typeof(ConnectorCache));

        /// <summary>
        /// Get cache specific for content with following behavior:
        ///     - only single cache exists for specific content;
        ///     - when crawl is complete boolean has to be 'true' - when cache is flushed it will represent previous data source data;
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="crawlid"></param>
        /// <returns></returns>
        public static ConnectorCache GetContentSpecificCache(int contentId, int crawlId)
        {
            // Lookup and add happen under one lock, so two threads asking for the same content
            // cannot both create an instance for it.
            lock (factorySync)
            {
                if (crawlId == 0)
                {
                    // The test-bench cache is never stored in the dictionary; each call deletes
                    // its file and returns a new instance.
                    return GetTestBenchSpecificCache();
                }

                // For content 7 the key is "Content_7", giving the file Cache_Content_7.vdb5 in
                // the data folder.
                var key = string.Format("Content_{0}", contentId);
                if (caches.ContainsKey(key))
                {
                    return caches[key];
                }
                else
                {
                    var cache = new ConnectorCache(GetCacheFilePath(key));
                    caches.Add(key, cache);
                    return cache;
                }
            }
        }

        /// <summary>
        /// Same as the content cache, but one file per content and datastore pair, for example key
        /// "Content_7_Datastore_ab" and file Cache_Content_7_Datastore_ab.vdb5; earlier data is
        /// kept across crawls.
        /// </summary>
        public static ConnectorCache GetDatastoreSpecificCache(int contentId, string datastoreId, int crawlId)
        {
            lock (factorySync)
            {
                if (crawlId == 0)
                {
                    return GetTestBenchSpecificCache();
                }

                var key = string.Format("Content_{0}_Datastore_{1}", contentId, datastoreId);
                if (caches.ContainsKey(key))
                {
                    return caches[key];
                }
                else
                {
                    var cache = new ConnectorCache(GetCacheFilePath(key));
                    caches.Add(key, cache);
                    return cache;
                }
            }
        }

        /// <summary>
        /// Get cache specific for crawl with following behavior: 
        ///     - on each new crawl request delete previous crawl;
        ///     - when crawl is complete boolean has to be 'true' - when cache is flushed it will represent this crawl data source data;
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="crawlid"></param>
        /// <returns></returns>
        public static ConnectorCache GetCrawlSpecificCache(int contentId, int crawlId)
        {
            lock(factorySync)
            {
                if (crawlId == 0)
                {
                    return GetTestBenchSpecificCache();
                }

                // For content 7 and crawl 12 the key is "Content_7_Crawl_12"; when crawl 13 is
                // later requested, the cleanup below deletes Cache_Content_7_Crawl_12.vdb5 and
                // drops the old entry, so only the newest crawl's cache survives.
                var key = string.Format("Content_{0}_Crawl_{1}", contentId, crawlId);
                if (caches.ContainsKey(key))
                {
                    return caches[key];
                }
                else
                {
                    var directory = new DirectoryInfo(DataFolderPath);

                    // Check if cache db files for previous crawls exist and remove them
                    var files = directory.GetFiles(string.Format("Cache_Content_{0}_Crawl_*.vdb5", contentId));
                    foreach (FileInfo file in files)
                    {
                        File.Delete(file.FullName);
                    }

                    // Remove info for data for previous sync tokens from cache objects
                    var matchedKeys = new List<string>();
                    foreach (var existingKey in caches.Keys)
                    {
                        if (existingKey.StartsWith(string.Format("Content_{0}_Crawl_", contentId)))
                        {
                            matchedKeys.Add(existingKey);
                        }
                    }

                    foreach (var matchedKey in matchedKeys)
                    {
                        caches.Remove(matchedKey);
                    }

                    var cache = new ConnectorCache(GetCacheFilePath(key));
                    caches.Add(key, cache);
                    return cache;
                }
            }
        }

        /// <summary>
        /// Combines the datastore and crawl scopes: one file per content and datastore, replaced
        /// whenever a new crawl id arrives for that pair.
        /// </summary>
        public static ConnectorCache GetCrawlAndDatastoreSpecificCache(int contentId, string datastoreId, int crawlId)
        {
            lock (factorySync)
            {
                if (crawlId == 0)
                {
                    return GetTestBenchSpecificCache();
                }

                var key = string.Format("Content_{0}_Datastore_{1}_Crawl_{2}", contentId, datastoreId, crawlId);
                if (caches.ContainsKey(key))
                {
                    return caches[key];
                }
                else
                {
                    var directory = new DirectoryInfo(DataFolderPath);

                    // Check if cache db files for previous crawls exist and remove them
                    var files = directory.GetFiles(string.Format("Cache_Content_{0}_Datastore_{1}_Crawl*.vdb5", contentId, datastoreId));
                    foreach (FileInfo file in files)
                    {
                        File.Delete(file.FullName);
                    }

                    // Remove info for data for previous sync tokens from cache objects
                    var matchedKeys = new List<string>();
                    foreach (var existingKey in caches.Keys)
                    {
                        if (existingKey.StartsWith(string.Format("Content_{0}_Datastore_{1}_Crawl_", contentId, datastoreId)))
                        {
                            matchedKeys.Add(existingKey);
                        }
                    }

                    foreach (var matchedKey in matchedKeys)
                    {
                        caches.Remove(matchedKey);
                    }

                    var cache = new ConnectorCache(GetCacheFilePath(key));
                    caches.Add(key, cache);
                    return cache;
                }
            }
        }


        /// <summary>
        /// Called inside the factories' lock; deleting an existing file makes the constructor copy
        /// a fresh template, so every test-bench run starts empty.
        /// </summary>
        private static ConnectorCache GetTestBenchSpecificCache()
        {
            var filePath = GetCacheFilePath("TestBench");
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            return new ConnectorCache(filePath);
        }

        /// <summary>
        /// Private so instances only come from the factory methods; when the file is missing it is
        /// created as a copy of the template, and TemplateFilePath throws FileNotFoundException if
        /// the template itself is absent.
        /// </summary>
        private ConnectorCache(string dbFilePath)
        {
            this.dbFilePath = dbFilePath;

            if (!File.Exists(dbFilePath))
            {
                log.Info(string.Format("Create new cache file: '{0}'", dbFilePath));
                File.Copy(TemplateFilePath, dbFilePath);
            }

            // Each operation opens a new connection from this string rather than keeping one open.
            this.connectionString = string.Format("Data Source='{0}'", dbFilePath);
        }

        /// <summary>
        /// Resolves to the application's ~/Data folder inside a web request and to a "data" folder
        /// under the current directory elsewhere, so cache files and the template must sit in
        /// whichever folder applies.
        /// </summary>
        private static string DataFolderPath
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    return HttpContext.Current.Server.MapPath("~/Data");
                }
                else
                {
                    return Path.Combine(Environment.CurrentDirectory, "data");
                }
            }
        }

        private static string TemplateFilePath
        {
            get
            {
                var filePath = Path.Combine(DataFolderPath, "CacheDbTemplate.vdb5");
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException(string.Format("Failed to load the cache template database file {0}", filePath), filePath);
                }
                return filePath;
            }
        }

        /// <summary>
        /// For key "Content_7_Crawl_12" this gives &lt;data
        /// folder&gt;/Cache_Content_7_Crawl_12.vdb5.
        /// </summary>
        private static string GetCacheFilePath(string key)
        {
            return Path.Combine(DataFolderPath, string.Format("Cache_{0}.vdb5", key));
        }

        /// <summary>
        /// Empties the cache by overwriting the database file with the template; the writer lock
        /// keeps any connection from using the file during the copy, and waiting longer than 60
        /// seconds for it throws.
        /// </summary>
        public void Clear()
        {
            packingLock.AcquireWriterLock(60 * 1000);

            try
            {
                log.Info(string.Format("Clear cache: '{0}'", dbFilePath));
                File.Copy(TemplateFilePath, dbFilePath, true);
            }
            finally
            {
                packingLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Single-item form of InsertItems, sharing its transaction and failure behaviour.
        /// </summary>
        public void InsertItem(CacheItem item)
        {
            InsertItems(new List<CacheItem>() { item });
        }

        /// <summary>
        /// Inserts all items in one transaction, so either every row is added or, on any failure,
        /// none are and the exception is rethrown.
        /// </summary>
        public void InsertItems(IEnumerable<CacheItem> items)
        {
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(this.connectionString))
                {
                    conn.Open();
                    using (VistaDBTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var command = new VistaDBCommand() { Connection = conn, Transaction = transaction })
                            {
                                command.CommandText = "INSERT INTO Cache (id, subid, foldersubid, lastupdate, extension, data) VALUES (@id, @subid, @foldersubid, @lastupdate, @extension, @data)";
                                // The command is prepared once; clearing and re-adding the
                                // parameters for each item reuses the same statement text for
                                // every row.
                                command.Prepare();

                                foreach (var item in items)
                                {
                                    command.Parameters.Clear();

                                    AddItemParameters(item, command);

                                    command.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one existing row matched the item's id, subid and foldersubid;
        /// nothing is inserted when no row matches.
        /// </summary>
        public bool UpdateItem(CacheItem item)
        {
            return UpdateItems(new List<CacheItem>() { item }) > 0;
        }

        /// <summary>
        /// Returns the total number of rows changed across all items; all updates commit together
        /// or roll back together.
        /// </summary>
        public int UpdateItems(IEnumerable<CacheItem> items)
        {
            int rowsAffected = 0;
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(this.connectionString))
                {
                    conn.Open();
                    using (VistaDBTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var command = new VistaDBCommand() { Connection = conn, Transaction = transaction })
                            {
                                command.CommandText = "UPDATE Cache SET lastupdate=@lastupdate, extension=extension, data=@data WHERE id=@id AND subid=@subid AND foldersubid=@foldersubid";
                                command.Prepare();

                                foreach (var item in items)
                                {
                                    command.Parameters.Clear();

                                    AddItemParameters(item, command);

                                    rowsAffected += command.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                            // The count is returned only after a successful commit; on failure the
                            // rollback undoes every update and the exception is rethrown.
                            return rowsAffected;
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        public void UpsertItem(CacheItem item)
        {
            UpsertItems(new List<CacheItem>() { item });
        }

        /// <summary>
        /// Tries an update for each item and inserts it only when no row matched, all within one
        /// transaction, so a failure on any item undoes the whole batch.
        /// </summary>
        public void UpsertItems(IEnumerable<CacheItem> items)
        {
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(this.connectionString))
                {
                    conn.Open();
                    using (VistaDBTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (VistaDBCommand updateCommand = new VistaDBCommand() { Connection = conn, Transaction = transaction })
                            {
                                updateCommand.CommandText = "UPDATE Cache SET lastupdate=@lastupdate, extension=extension, data=@data WHERE id=@id AND subid=@subid AND foldersubid=@foldersubid";
                                updateCommand.Prepare();


                                using (VistaDBCommand insertCommand = new VistaDBCommand() { Connection = conn, Transaction = transaction })
                                {
                                    insertCommand.CommandText = "INSERT INTO Cache (id, subid, foldersubid, lastupdate, extension, data) VALUES (@id, @subid, @foldersubid, @lastupdate, @extension, @data)";
                                    insertCommand.Prepare();

                                    foreach (var item in items)
                                    {
                                        updateCommand.Parameters.Clear();

                                        AddItemParameters(item, updateCommand);

                                        int updatedRows = updateCommand.ExecuteNonQuery();
                                        // No matched row means the key is new, so the same values
                                        // are added with the insert command.
                                        if (updatedRows <= 0)
                                        {
                                            insertCommand.Parameters.Clear();
                                            AddItemParameters(item, insertCommand);
                                            insertCommand.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null subid and foldersubid are stored as empty strings, so the equality conditions in
        /// the WHERE clauses can match them; a SQL comparison with NULL never matches.
        /// </summary>
        private static void AddItemParameters(CacheItem item, VistaDBCommand command)
        {
            command.Parameters.Add("@id", item.id);
            command.Parameters.Add("@subid", EncodeNull(item.subid));
            command.Parameters.Add("@foldersubid", EncodeNull(item.foldersubid));
            command.Parameters.Add("@lastupdate", item.lastupdate);
            command.Parameters.Add("@extension", item.extension);
            command.Parameters.Add("@data", item.data);
        }

        /// <summary>
        /// True when a row with the key existed and was deleted.
        /// </summary>
        public bool RemoveItem(CacheItemKey key)
        {
            return RemoveItems(new List<CacheItemKey>() { key }) > 0;
        }

        /// <summary>
        /// Deletes the rows for all keys in one transaction, then adds the count to the running
        /// delete total and packs the database once the total reaches the threshold.
        /// </summary>
        public int RemoveItems(IEnumerable<CacheItemKey> keys)
        {
            int rowsAffected = 0;
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(this.connectionString))
                {
                    conn.Open();
                    using (VistaDBTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var command = new VistaDBCommand() { Connection = conn, Transaction = transaction })
                            {
                                command.CommandText = "DELETE FROM Cache WHERE id=@id AND subid=@subid AND foldersubid=@foldersubid";
                                command.Prepare();

                                foreach (var key in keys)
                                {
                                    command.Parameters.Clear();
                                    command.Parameters.Add("@id", key.id);
                                    command.Parameters.Add("@subid", EncodeNull(key.subid));
                                    command.Parameters.Add("@foldersubid", EncodeNull(key.foldersubid));

                                    rowsAffected += command.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }

            // This runs after the reader lock above is released; PackDatabase takes the writer
            // lock, which would otherwise wait on this same thread's reader lock. With a threshold
            // of 5000, deleting 3000 and then 2500 rows reaches 5500, triggers a pack and resets
            // the count to 0.
            lock (deleteCountSync)
            {
                deleteCount += rowsAffected;
                if (deleteCount >= ConnectorCache.packDeleteCount)
                {
                    PackDatabase();
                    deleteCount = 0;
                }
            }

            return rowsAffected;
        }

        /// <summary>
        /// Deletes every row of one folder as a single statement with no explicit transaction, then
        /// applies the same delete counting and packing as RemoveItems.
        /// </summary>
        public void RemoveFolderItems(string foldersubid)
        {
            int rowsAffected = 0;
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(connectionString))
                {
                    conn.Open();

                    using (var command = new VistaDBCommand() { Connection = conn })
                    {
                        command.CommandText = "DELETE FROM Cache WHERE foldersubid=@foldersubid";
                        // A null foldersubid matches the rows that were stored with a null folder,
                        // because both are encoded as an empty string.
                        command.Parameters.Add("@foldersubid", EncodeNull(foldersubid));

                        rowsAffected = command.ExecuteNonQuery();
                    }
                }
            }

            lock (deleteCountSync)
            {
                deleteCount += rowsAffected;
                if (deleteCount >= ConnectorCache.packDeleteCount)
                {
                    PackDatabase();
                    deleteCount = 0;
                }
            }
        }

        /// <summary>
        /// Converts the current row into a CacheItem, turning stored empty subid and foldersubid
        /// back into null and DBNull columns into null.
        /// </summary>
        private static CacheItem CreateCacheItemFromReader(VistaDBDataReader reader)
        {
            var item = new CacheItem();
            item.id = (string)reader["id"];
            item.subid = DecodeNull((string)reader["subid"]);
            item.foldersubid = DecodeNull((string)reader["foldersubid"]);
            item.extension = reader["extension"] == DBNull.Value ? null : (string)reader["extension"];

            var lastupdateObject = reader["lastupdate"];
            if(lastupdateObject == DBNull.Value)
            {
                item.lastupdate = null;
            }
            else
            {
                var lastUpdateOffset = (DateTimeOffset)lastupdateObject;
                // A zero offset is returned as UTC; any other offset is converted to the machine's
                // local time, so a value stored with +02:00 comes back in local time, not in its
                // original offset.
                if(lastUpdateOffset.Offset == TimeSpan.Zero)
                {
                    item.lastupdate = lastUpdateOffset.UtcDateTime;
                }
                else
                {
                    item.lastupdate = lastUpdateOffset.LocalDateTime;
                }
            }
            
            item.data = reader["data"] == DBNull.Value ? null : (string)reader["data"];
            return item;
        }

        private static string EncodeNull(string val)
        {
            if (val == null)
            {
                return "";
            }
            return val;
        }

        /// <summary>
        /// Reverses EncodeNull, so an empty string passed in as a subid or foldersubid also comes
        /// back as null.
        /// </summary>
        private static string DecodeNull(string val)
        {
            if (val == "")
            {
                return null;
            }
            return val;
        }

        /// <summary>
        /// Returns the first row matching all three key parts, or null when none exists.
        /// </summary>
        public CacheItem GetItem(CacheItemKey key)
        {
            using (new PackingReadLock(this))
            {
                using (var conn = new VistaDBConnection(connectionString))
                {
                    conn.Open();

                    using (var command = new VistaDBCommand() { Connection = conn })
                    {
                        // TOP 1 keeps only one row if the table ever holds duplicates for a key.
                        command.CommandText = "SELECT TOP 1 * FROM Cache WHERE id=@id AND subid=@subid AND foldersubid=@foldersubid";
                        command.Parameters.Add("@id", key.id);
                        command.Parameters.Add("@subid", EncodeNull(key.subid));
                        command.Parameters.Add("@foldersubid", EncodeNull(key.foldersubid));

                        using (var reader = command.ExecuteReader())
                        {
                            if(reader.Read())
                            {
                                return CreateCacheItemFromReader(reader);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row into memory while holding the reader lock, so Clear and packing wait
        /// until the read is finished.
        /// </summary>
        public List<CacheItem> GetAllItems()
        {
            using (new PackingReadLock(this))
            {
                List<CacheItem> items = new List<CacheItem>();

                using (var conn = new VistaDBConnection(connectionString))
                {
                    conn.Open();

                    using (var command = new VistaDBCommand() { Connection = conn })
                    {
                        command.CommandText = "SELECT * FROM Cache";

                        using (var reader = command.ExecuteReader())
                        {
                            while(reader.Read())
                            {
                                items.Add(CreateCacheItemFromReader(reader));
                            }
                        }
                    }
                }

                return items;
            }
        }

        /// <summary>
        /// Returns every row of one folder, an empty list when there are none; a null folder id
        /// matches rows stored without a folder.
        /// </summary>
        public List<CacheItem> GetFolderItems(string foldersubid)
        {
            using (new PackingReadLock(this))
            {
                List<CacheItem> items = new List<CacheItem>();

                using (var conn = new VistaDBConnection(connectionString))
                {
                    conn.Open();

                    using (var command = new VistaDBCommand() { Connection = conn })
                    {
                        command.CommandText = "SELECT * FROM Cache WHERE foldersubid=@foldersubid";
                        command.Parameters.Add("@foldersubid", EncodeNull(foldersubid));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(CreateCacheItemFromReader(reader));
                            }
                        }
                    }
                }

                return items;
            }
        }

        /// <summary>
        /// Rewrites the database file to reclaim space left by deleted rows; it waits up to 60
        /// seconds for all reader-lock holders to finish, throws if that time runs out, and blocks
        /// new operations until packing is done.
        /// </summary>
        public void PackDatabase()
        {
            packingLock.AcquireWriterLock(60 * 1000);
            log.Info(string.Format("Packing started ('{0}')", dbFilePath));

            try
            {
                using (var conn = new VistaDBConnection(connectionString))
                {
                    conn.Open();
                    conn.PackDatabase();
                }
            }
            finally
            {
                packingLock.ReleaseWriterLock();
            }

            log.Info(string.Format("Packing finished ('{0}')", dbFilePath));
        }

        /// <summary>
        /// Disposable wrapper used in using blocks so the reader lock is released even when the
        /// operation throws; acquiring it throws if a writer holds the lock for more than 60
        /// seconds.
        /// </summary>
        public class PackingReadLock : IDisposable
        {
            private ConnectorCache cache;

            public PackingReadLock(ConnectorCache cache)
            {
                this.cache = cache;
                this.cache.packingLock.AcquireReaderLock(60 * 1000);
            }

            public void Dispose()
            {
                cache.packingLock.ReleaseReaderLock();
            }
        }
    }
}
