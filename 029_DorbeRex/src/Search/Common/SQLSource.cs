/*
 * Crawls a relational database as a search content source, with every step driven by SQL text
 * stored on the connection and content settings. Crawl picks a start time from the sync token and
 * the content's crawl start date, CrawlImpl runs the enumeration SQL through FillCrawlDS, and each
 * returned row becomes a CrawlItem; the newest row time or the listing start time becomes the next
 * sync token. FillItemDS opens one connection, runs the item SQL and up to four grant/deny
 * queries, and turns their rows into Permission entries for the caller. GetUsers, GetGroups,
 * GetGroupsUsers and GetGroupsGroups read identities, DoCrawlChanges lists change-only items, and
 * GenMeta builds metadata property definitions. AdditionalFields is reloaded from
 * Content.CustomText4 in InitModify and supplies the alternate date format, metadata SQL and
 * metadata script used by the other steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using SyncTokenUtils = DorbeRex.Search.Service.Interfaces.SyncTokenUtils;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Common.Providers;
using DorbeRex.Search.Common.Processors;
using TraceEventType = System.Diagnostics.TraceEventType;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// Crawl source whose items, permissions and identities all come from configured SQL
    /// statements, with result columns read by fixed SPW_ names such as SPW_ID, SPW_USERID and
    /// SPW_GROUPID.
    /// </summary>
    public class SQLSource: iCrawlSource
    {
        /// <summary>
        /// Load SQL whose trimmed length is five characters or fewer counts as not configured in
        /// the Is*LoadEnabled properties, so "  abc  " (three characters after trimming) disables
        /// loading; GetGroups, GetGroupsUsers and GetGroupsGroups apply their own untrimmed
        /// threshold of 20 characters instead.
        /// </summary>
        private const int MIN_VALID_SQL_LENGTH = 5;
        /// <summary>
        /// Shared by all instances and by the static helpers such as ExtractColumnFromQuery.
        /// </summary>
        private readonly static ILogger _logger = LogManager.GetLogger(typeof(SQLSource));
        /// <summary>
        /// Fallback for GetConnectionTimeout; the result is assigned to IDbCommand.CommandTimeout,
        /// which ADO.NET measures in seconds, so the default allows 500 seconds per command.
        /// </summary>
        const int DEFAULT_CONNECTION_TIMEOUT = 500;

        /// <summary>
        /// Chains to the parameterless constructor first, so supportsLoggingEngine is set before
        /// the connection item is stored on the base class.
        /// </summary>
        public SQLSource(ConnectionItem item) : this()
        {
            base.ConnectionItem = item;
        }
        /// <summary>
        /// Starts as an empty settings object so FillCrawlDS and DoGetChangesCrawl can read
        /// AlternateDateFormat even before InitModify has replaced it with deserialized values.
        /// </summary>
        public SQLSourceAdditionalFields AdditionalFields { get; set; } = new SQLSourceAdditionalFields();
        public SQLSource()
        {
            // Set here rather than in the other constructor because that one chains to this one,
            // so every instance gets the flag.
            supportsLoggingEngine = true;
        }

        /// <summary>
        /// Explicit cast of the base item: a base item of another type throws InvalidCastException
        /// here, while a null base item yields null, which is the only case the null checks in the
        /// identity methods can catch.
        /// </summary>
        public SqlConnectionItem ConnectionItem
        {
            get { return (SqlConnectionItem)base.ConnectionItem; }
        }
        /// <summary>
        /// Same cast pattern as ConnectionItem; the setter stores any SqlContentItem on the base
        /// property so later reads cast it back.
        /// </summary>
        public SqlContentItem Content
        {
            get { return (SqlContentItem)base.Content; }
            set { base.Content = value; }
        }
        /// <summary>
        /// FillItemDS writes each permission SQL text to the trace log only while this returns
        /// false; a derived class can return true to keep those statements out of the log.
        /// </summary>
        public virtual bool IsTemplate()
        {
            return false;
        }
        /// <summary>
        /// Reloads AdditionalFields on every call, before the base step runs, so later crawl and
        /// metadata calls see the settings currently held in CustomText4.
        /// </summary>
        protected override bool InitModify()
        {
            AdditionalFields = DeSerializeCustom((Content).CustomText4);
            return base.InitModify();
        }
        /// <summary>
        /// True when the enumeration SQL names either last-update parameter, compared
        /// case-insensitively; the result is handed to ConvertDataReaderToDataSet in FillCrawlDS. A
        /// null ItemEnumerationSQL makes IndexOf throw NullReferenceException.
        /// </summary>
        public bool SupportsIncremental()
        {
            return Content.ItemEnumerationSQL.IndexOf("@SPW_LASTUPDATE", StringComparison.OrdinalIgnoreCase) != -1 ||
                   Content.ItemEnumerationSQL.IndexOf("@SPW_LASTUPDATEUTC", StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// Enabled only when UserLoadSql is non-null and longer than MIN_VALID_SQL_LENGTH after
        /// trimming; whitespace-only text counts as absent.
        /// </summary>
        public override bool IsUserLoadEnabled
        {
            get
            {
                if (ConnectionItem.UserLoadSql != null && ConnectionItem.UserLoadSql.Trim().Length > MIN_VALID_SQL_LENGTH)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Same rule as IsUserLoadEnabled, applied to GroupLoadSql; note GetGroups itself still
        /// returns nothing for statements under 20 characters.
        /// </summary>
        public override bool IsGroupLoadEnabled
        {
            get
            {
                return ConnectionItem.GroupLoadSql != null && ConnectionItem.GroupLoadSql.Trim().Length > MIN_VALID_SQL_LENGTH;
            }
        }
        /// <summary>
        /// Same trimmed-length rule, applied to the SQL that lists the users of one group.
        /// </summary>
        public override bool IsUserGroupLoadEnabled
        {
            get
            {
                return ConnectionItem.GroupUsersLoadSql != null && ConnectionItem.GroupUsersLoadSql.Trim().Length > MIN_VALID_SQL_LENGTH;
            }
        }
        /// <summary>
        /// Same trimmed-length rule, applied to the SQL that lists the groups nested in one group.
        /// </summary>
        public override bool IsGroupGroupsLoadEnabled
        {
            get
            {
                return ConnectionItem.GroupHierarchyLoadSql != null && ConnectionItem.GroupHierarchyLoadSql.Trim().Length > MIN_VALID_SQL_LENGTH;
            }
        }
        /// <summary>
        /// Returns an already opened connection that the caller owns and must close or dispose; if
        /// the provider factory returns null, null is returned without opening anything. Failures
        /// while creating or opening are wrapped in DBConnectionFailedException naming the
        /// provider, while errors from building the connection string happen before the try block
        /// and propagate unchanged.
        /// </summary>
        public static IDbConnection GetConnection(SqlConnectionItem sqlConn)
		{
            var connInfo = new ConnectionInformation
            {
                ConnectionString = sqlConn.ConnectionString,
                ConnectivityMode =
                    string.IsNullOrEmpty(sqlConn.ConnectionString) ?
                        ConnectivityMode.Basic :
                        ConnectivityMode.Advanced,
                DatabaseName = sqlConn.SqlDatabaseName,
                ServerName = sqlConn.SqlServerName,
                DataProvider = sqlConn.DataProvider,
                DBLogin = sqlConn.DBLogin
            };

            var dbFactory = new DbProviderFactoriesWrapper(connInfo.DataProvider);
            var connStringBuilder = dbFactory.CreateConnectionStringBuilder(connInfo);

            try
            {
                var connection = dbFactory.CreateConnection();
                if (connection != null)
                {
                    connection.ConnectionString = connStringBuilder.ConnectionString;
                    connection.Open();
                }

                return connection;
            }
            catch (Exception ex)
            {
                throw new DBConnectionFailedException(
                    string.Format("Database connection failed. Data Base Provider:{0};",
                    connInfo.DataProvider), ex);
            }
		}
      
        /// <summary>
        /// Creates a fresh adapter from the provider factory on each call; callers must assign
        /// SelectCommand before calling Fill.
        /// </summary>
        public static System.Data.Common.DbDataAdapter GetDataAdapter(DbProviderType dataProvider)
		{
			return new DbProviderFactoriesWrapper(dataProvider).CreateDataAdapter();
		}

        /// <summary>
        /// Runs the enumeration SQL with the last-update parameter and reads at most maxReturns
        /// rows into a DataSet. The returned flag is the one set by ConvertDataReaderToDataSet, and
        /// CrawlImpl stores it as moreExist to decide whether another page follows.
        /// </summary>
        private (DataSet data, bool noMore) FillCrawlDS(DateTime lastUpdateDate, int maxReturns)
        {
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                _logger.Trace("FillCrawlDS: convertDataReaderToDataSet");
                bool noMore = false;
                DataSet ds = null;
                IDbCommand enumCmd = null;
                string sqlCommText = string.Empty;
                // The using block disposes the connection even when the query throws, before the
                // exception reaches the outer catch.
                using (IDbConnection conn = GetConnection(ConnectionItem))
                {
                    try
                    {
                        enumCmd = conn.CreateCommand();
                        enumCmd.CommandType = CommandType.Text;
                        // The timeout comes from the connection item's DatabaseTimeout text,
                        // falling back to 500 seconds when it is absent or not a number.
                        enumCmd.CommandTimeout = GetConnectionTimeout(ConnectionItem);
                        // sqlCommText is assigned together with CommandText so the catch below can
                        // report the statement even if parameter binding or execution fails.
                        enumCmd.CommandText = sqlCommText = Content.ItemEnumerationSQL;
                        // The date is rounded to whole seconds before binding; the optional
                        // AlternateDateFormat from the custom settings is passed to the provider
                        // wrapper along with it.
                        new DbProviderFactoriesWrapper(ConnectionItem.DataProvider)
                            .SetLastUpdateParam(enumCmd, lastUpdateDate.RoundDateToSecond(), AdditionalFields.AlternateDateFormat);
                        
                        using (IDataReader tempReader = enumCmd.ExecuteReader())
                        {
                            // maxReturns caps the rows copied into the DataSet; both last-update
                            // column names and the incremental flag go to the converter, which
                            // reports through noMore whether it stopped early.
                            ds = CommonFunctions.ConvertDataReaderToDataSet(tempReader, maxReturns, ref noMore, 
                                "SPW_LASTUPDATEUTC", "SPW_LASTUPDATE", SupportsIncremental());
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Debug("FillCrawlDS: Exception. SQL: " + sqlCommText, e);
                        // enumCmd stays null if CreateCommand itself failed, so the wrapping
                        // exception can receive a null command.
                        throw new SQLFailedException("Item Enumeration", sqlCommText, enumCmd, e);
                    }
                }

                // A DataSet with no tables is reported as zero rows rather than indexed.
                var rowsCount = ds.Tables.Count > 0 ? 
                    ds.Tables[0].Rows.Count 
                    : 0;
                stopWatch.Stop();
                
                _logger.Debug($"FillCrawlDS: Took {stopWatch.ElapsedMilliseconds} ms; Max Returns: {maxReturns}. Actual rows added: {rowsCount}");

                return (ds, noMore);
            }
            catch (Exception e)
            {
                _logger.Debug("FillCrawlDS: Exception.", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the later of the content's crawl start date (converted to UTC) and the time held
        /// in the sync token; an empty token returns the start date directly. For example, with a
        /// start date ten days ago and a token holding yesterday, the crawl resumes from yesterday;
        /// with a token older than the start date, the start date wins.
        /// </summary>
        public DateTime GetCrawlStartPoint(SyncToken syncToken, bool isIncremental, bool isFirstPage)
        {
            var userCrawlStartDate = Content.CrawlStartDate.ToUniversalTime();
            if (syncToken == SyncToken.Empty)
                return userCrawlStartDate;
            
            var syncTokenStartDate = SyncTokenUtils.SyncTokenToLastUpdateTime(syncToken);
            return syncTokenStartDate > userCrawlStartDate
                ? syncTokenStartDate
                : userCrawlStartDate;
        }

        /// <summary>
        /// Every current-time value in this class goes through this method, so an override changes
        /// sync tokens, change-log timestamps and the fallback item dates together.
        /// </summary>
        public virtual DateTime Now()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Produces one page of items and its next sync token: a page with more rows to come
        /// resumes from its newest row time, while the last page hands back the time listing began.
        /// </summary>
        protected override CrawlItemCollection Crawl(string folderID, string folderSubId, SyncToken syncToken, bool isIncremental, bool isFirstPage,
            CancellationToken cancellationToken)
        {
            // At the start of the data retrieval by the Provider,
            // we need to store the current time for the use and return it
            // in the changes log even if there are no changes for a while.
            var providerListingStartTime = Now();

            // isIncremental and isFirstPage are passed along but the start point depends only on
            // the token and the content start date.
            var crawlStartPoint = GetCrawlStartPoint(syncToken, isIncremental, isFirstPage);

            // CrawlImpl returns a LastUpdateDate that never falls below crawlStartPoint, because
            // its running maximum starts there.
            CrawlItemCollection items = CrawlImpl(folderID, folderSubId, crawlStartPoint);
            // Detecting endless loop
            // This record set does not have any differential update field
            // So the on every delta call, we will fetch the same modified records.
            if (!isIncremental && items.moreExist && items.LastUpdateDate <= crawlStartPoint && items.Count > 0)
            {
                _logger.Warn(
                    "Endless loop appeared in SQL Connector paging algorithm because all items in the page have last modified dates less than or equal to the page starting point, and more items exist. "
                    + $"Details: FolderID={folderID}, FolderSubID={folderSubId}, PageStartPoint={crawlStartPoint:o}, MaxLastModifiedTime={items.LastUpdateDate:o}.");
            }

            // When more pages exist, the next page starts at the newest row time in this page;
            // after the last page the token jumps to the listing start time captured above.
            if (items.moreExist)
                items.NextSyncToken = SyncTokenUtils.LastUpdateTimeToSyncToken(items.LastUpdateDate);
            else
                items.NextSyncToken =
                    SyncTokenUtils.LastUpdateTimeToSyncToken(
                        providerListingStartTime); 
            // only if more pages do not exist switch to increment mode by this token.

            if (!isIncremental && isFirstPage)
            {
                // On the first page of a full crawl, the listing start time is also recorded as
                // the first token for the change-only crawl that DoCrawlChanges serves.
                items.AdditionalChangesFirstSyncToken =
                    SyncTokenUtils.LastUpdateTimeToSyncToken(
                        providerListingStartTime);
            }

            return items;
        }

        /// <summary>
        /// Converts each enumeration row into a CrawlItem and tracks the newest row time. Any
        /// failure, including a row without SPW_ID, aborts the whole page after being logged.
        /// </summary>
        protected virtual CrawlItemCollection CrawlImpl(string folderId, string folderSubId, DateTime lastUpdateDate)
        {
            try
            {
                _logger.Debug($"Crawl: FillCrawlDS with lastUpdateDate={lastUpdateDate:o}");
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var (ds, noMore) = FillCrawlDS(lastUpdateDate, MaxReturns);
                stopwatch.Stop();
                _logger.Debug($"Crawl: FillCrawlDS took {stopwatch.ElapsedMilliseconds} ms");
                // Resuming the stopwatch after Stop keeps accumulating, so the final "Complete"
                // time includes the FillCrawlDS time logged just above.
                stopwatch.Start();
                CrawlItemCollection items = new CrawlItemCollection();
                items.moreExist = noMore;
                // Starting the maximum at the page start point means a page with no rows, or only
                // older rows, reports the start point as its LastUpdateDate.
                DateTime maxLastUpdated = lastUpdateDate;
                var itemsCount = 0;
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        DataRow row = ds.Tables[0].Rows[i];
                        // SPW_ID is mandatory: a null, DBNull or empty value throws and ends the
                        // whole page, and a missing column throws from the DataRow indexer.
                        var id = CommonFunctions.MyToString(row["SPW_ID"]);
                        if (string.IsNullOrEmpty(id))
                            throw new ApplicationException("SPW_ID is null or empty. Must exist.");
                        // Items start in the folder passed in by the caller; only rows flagged as
                        // folders are re-parented below.
                        CrawlItem crawlItem = new CrawlItem
                        {
                            id = id,
                            subid = GetStringValue(row, "SPW_SUBID"),
                            folderid = folderId,
                            foldersubid = folderSubId
                        };
                        // A missing SPW_ISFOLDER column throws from the row indexer and is
                        // swallowed, leaving the item a non-folder; only the text "TRUE" in any
                        // case marks a folder.
                        try
                        {
                            if (CommonFunctions.MyToString(row["SPW_ISFOLDER"])
                                .Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                // A folder row becomes its own folder, so its folder id and sub id
                                // mirror its own id and sub id.
                                crawlItem.folderid = crawlItem.id;
                                crawlItem.foldersubid = crawlItem.subid;
                                crawlItem.isFolder = true;
                            }
                        }
                        catch
                        {
                        }

                        // Only non-folder items get an extension, produced by evaluating the
                        // content's ItemExtension format against this row.
                        if (!crawlItem.isFolder)
                        {
                            try
                            {
                                try
                                {
                                    string[] processResult = FormatProcessor.ProcessAdvancedFormat(Content.ItemExtension,
                                        GenerateContext(ds, i, crawlItem));
                                    // Only the first element of the processor result is used; a
                                    // null result yields an empty extension.
                                    crawlItem.extension = processResult != null ? processResult[0] : string.Empty;
                                }
                                catch (VBNetScriptingException e)
                                {
                                    // Scripting errors are tagged with scope and item id and
                                    // rethrown, then the outer catch wraps them, like any other
                                    // error, in ExtensionsProcessingFailedException.
                                    e.AddData("Scope", "ICrawlSource::Crawl");
                                    e.AddData("Reason",
                                        $"Item extension for item with ID={crawlItem.id}");
                                    throw;
                                }
                            }
                            catch (Exception e)
                            {
                                throw new ExtensionsProcessingFailedException(Content.ContentType, contentSourceId, SitePathUrl, crawlItem.id,
                                    crawlItem.subid, crawlItem.folderid, crawlItem.foldersubid, string.Empty, e);
                            }
                        }

                        // Defaults to the current time, which also remains if either column reader
                        // throws.
                        var lastUpdate = Now();
                        try
                        {
                            // The UTC column takes precedence; the local-time column is used only
                            // when the UTC reader returns null, and Now only when both do.
                            lastUpdate = GetLastUpdateUTC(row) ?? GetLastUpdate(row) ?? Now();
                        }
                        catch
                        {
                        }

                        crawlItem.LastUpdateDate = lastUpdate;
                        items.Add(crawlItem);
                        // Keeps the newest row time, which Crawl turns into the next sync token
                        // when more rows exist.
                        if (lastUpdate > maxLastUpdated)
                        {
                            maxLastUpdated = lastUpdate;
                        }
                    }
                }

                // set the last update to either the start point (no new items) or the latest item time.

                items.LastUpdateDate = maxLastUpdated;
                stopwatch.Stop();
                // itemsCount is never incremented, so the logged skipped-item count is always
                // zero.
                _logger.Debug($"Crawl: Complete took {stopwatch.ElapsedMilliseconds} ms; lastUpdate={items.LastUpdateDate:o}; skipped items={itemsCount}");

                return items;
            }
            catch (Exception e)
            {
                _logger.Debug("Crawl: exception", e);
                throw;
            }
        }
        
        /// <summary>
        /// Builds the format context for row i of the enumeration DataSet; each call gets a fresh
        /// PersistHT, so nothing stored there carries over between items.
        /// </summary>
        private AdvancedFormatContext GenerateContext(DataSet dataSet, int i, CrawlItem crawlItem)
        {
            // Extension is copied from crawlItem while it is being computed, so the context holds
            // whatever extension value the item had before the format ran.
            return new AdvancedFormatContext
            {
                SourceDataset = dataSet,
                CurrentPosition = i,
                TitleCollection = null,

                // Content Connection
                ContentId = Content.Id,
                ConnectionId = ConnectionItem.Id,
                ConnectionType = ConnectionItem.Type,

                // Current Content Item
                ItemId = crawlItem.id,
                ItemSubId = crawlItem.subid,
                FolderId = crawlItem.folderid,
                FolderSubId = crawlItem.foldersubid,
                Extension = crawlItem.extension,

                FullCrawlUrl = string.Empty,
                PersistHT = new Hashtable(),
                IsDataArray = false,
                FileContent = null,
                ExtraScript = Content.ExtraScript ?? string.Empty
            };
        }

        /// <summary>
        /// Parses DatabaseTimeout as an integer number of seconds; a null item or text that is not
        /// an integer falls back to 500. For example "30" gives 30 and "abc" gives 500; "0" parses
        /// to 0, which ADO.NET treats as no time limit.
        /// </summary>
        protected static int GetConnectionTimeout(SqlConnectionItem connectionItem)
        {
            if (connectionItem == null)
                return DEFAULT_CONNECTION_TIMEOUT;

            return int.TryParse(connectionItem.DatabaseTimeout, out var result)
                ? result
                : DEFAULT_CONNECTION_TIMEOUT;
        }

        /// <summary>
        /// Loads one item: the item SQL fills the caller's itemDS, then each configured grant/deny
        /// query fills a local DataSet, and every returned row becomes a Permission appended to the
        /// caller's list. A single connection is opened up front, closed in each failing step's
        /// catch before rethrowing, and closed at the end on success.
        /// </summary>
        protected override void FillItemDS(string id, string subid, string folderID, string folderSubId, string ext, DataSet itemDS,
            ref bool fileIsTemp, bool isIncremental, bool securityOnly, FetchTypeFlags fetchType, bool noFiles, ref FileContent fileContent, ref string fileName, List<Permission> permissions)
        {
            var grantUserDS = new DataSet();
            var denyUserDS = new DataSet();
            var grantGroupDS = new DataSet();
            var denyGroupDS = new DataSet();

            string sqlCommText = "";
            // The connection is opened here and reused by every query below, so the order of steps
            // matters for the closing calls in each catch.
            IDbConnection dbConnection = GetConnection(ConnectionItem);
            var connectionTimeout = GetConnectionTimeout(ConnectionItem);
            
            
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

            DbDataAdapter da;
            IDbCommand dbCommand;
            try
            {
                DataSet innerItemDS = itemDS;
                // A semicolon in the item SQL switches to multi-statement mode: the text is split
                // by BreakDownSQLStatement and each part fills its own table, named Table0, Table1
                // and so on in order.
                if (Content.ItemSQL.Contains(";"))
                {
                    var entireQuery = CommonMethods.BreakDownSQLStatement(Content.ItemSQL).ToArray();

                    for (var index1 = 0; index1 < entireQuery.Length; index1++)
                    {
                        sw.Start();
                        var query = entireQuery[index1];
                        sqlCommText = query;
                        // FillDataSet binds this item's id and sub id to each part before filling.
                        FillDataSet(innerItemDS, ConnectionItem.DataProvider, dbConnection, connectionTimeout, query, id, subid, "Table" + index1);
                        sw.Stop();
                        _logger.Debug($"FillItemDS: Executing Getitem sql part {index1} took {sw.ElapsedMilliseconds} ms");
                    }
                }
                else
                {
                    sw.Restart();
                    // A single statement fills with the adapter's default table naming, which
                    // starts at "Table".
                    FillDataSet(innerItemDS, ConnectionItem.DataProvider, dbConnection, connectionTimeout, Content.ItemSQL, id, subid);
                    sw.Stop();
                    _logger.Debug($"FillItemDS: Executing Getitem sql took {sw.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception e)
            {
                // sqlCommText holds the part that was running, so the SQLFailedException reports
                // the failing statement rather than the whole text.
                dbConnection.Close();
                throw new SQLFailedException("Item Definition", sqlCommText, e);
            }

            // Date and time values in the item data are normalized only after every item statement
            // has filled itemDS.
            ResultSetUtilities.NormalizeDateTimeValuesForSqlContentSource(itemDS);

            // One adapter serves all four permission queries; each block replaces its
            // SelectCommand, and dbCommand keeps the latest command for error reports.
            da = GetDataAdapter(ConnectionItem.DataProvider);
            dbCommand = null;

            // Each permission query is optional and skipped when its SQL is null or empty; each
            // receives the same id and sub id parameters as the item SQL.
            if (!string.IsNullOrEmpty(Content.GrantUserAccessSQL))
            {
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    da.SelectCommand = (DbCommand)dbCommand;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = Content.GrantUserAccessSQL;
                    dbCommand.CommandTimeout = connectionTimeout;
                    sqlCommText = dbCommand.CommandText;
                    if (!IsTemplate())
                        _logger.Trace("FillItemDS: Grant User SQL:" + sqlCommText);
                    new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetIdParams(dbCommand, id, subid);
                    sw.Reset();
                    sw.Start();
                    // Fill reads every result set the statement returns, each becoming a table in
                    // grantUserDS; all of those tables are read when building permissions below.
                    da.Fill(grantUserDS);
                    sw.Stop();
                    _logger.Debug($"FillItemDS: Executing Grant User SQL sql took {sw.ElapsedMilliseconds} ms");
                }
                catch (Exception e)
                {
                    dbConnection.Close();
                    // Any failure closes the shared connection first, then reports the step name,
                    // statement text and command.
                    throw new SQLFailedException("Grant Users Load", sqlCommText, dbCommand, e);
                }
            }

            if (!string.IsNullOrEmpty(Content.DenyUserAccessSQL))
            {
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    da.SelectCommand = (DbCommand)dbCommand;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = Content.DenyUserAccessSQL;
                    dbCommand.CommandTimeout = connectionTimeout;
                    sqlCommText = dbCommand.CommandText;
                    new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetIdParams(dbCommand, id, subid);
                    if (!IsTemplate())
                        _logger.Trace("FillItemDS: Deny User SQL:" + sqlCommText);
                    sw.Reset();
                    sw.Start();
                    da.Fill(denyUserDS);
                    sw.Stop();
                    _logger.Debug($"FillItemDS: Executing Deny User SQL sql took {sw.ElapsedMilliseconds} ms");
                }
                catch (Exception e)
                {
                    dbConnection.Close();
                    throw new SQLFailedException("Deny Users Load", sqlCommText, dbCommand, e);
                }
            }

            if (!string.IsNullOrEmpty(Content.GrantGroupAccessSQL))
            {
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    da.SelectCommand = (DbCommand)dbCommand;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = Content.GrantGroupAccessSQL;
                    dbCommand.CommandTimeout = connectionTimeout;
                    sqlCommText = dbCommand.CommandText;
                    if (!IsTemplate())
                        _logger.Trace("FillItemDS: Grant Group SQL:" + sqlCommText);
                    new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetIdParams(dbCommand, id, subid);
                    sw.Reset();
                    sw.Start();
                    da.Fill(grantGroupDS);
                    sw.Stop();
                    _logger.Debug($"FillItemDS: Executing Grant Group SQL sql took {sw.ElapsedMilliseconds} ms");
                }
                catch (Exception e)
                {
                    dbConnection.Close();
                    throw new SQLFailedException("Grant Groups Load", sqlCommText, dbCommand, e);
                }
            }

            if (!string.IsNullOrEmpty(Content.DenyGroupAccessSQL))
            {
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    da.SelectCommand = (DbCommand)dbCommand;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = Content.DenyGroupAccessSQL;
                    dbCommand.CommandTimeout = connectionTimeout;
                    sqlCommText = dbCommand.CommandText;
                    if (!IsTemplate())
                        _logger.Trace("FillItemDS: Deny Group SQL:" + sqlCommText);
                    new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetIdParams(dbCommand, id, subid);
                    sw.Reset();
                    sw.Start();
                    da.Fill(denyGroupDS);
                    sw.Stop();
                    _logger.Debug($"FillItemDS: Executing Deny Group SQL sql took {sw.ElapsedMilliseconds} ms");
                }
                catch (Exception e)
                {
                    dbConnection.Close();
                    throw new SQLFailedException("Deny Groups Load", sqlCommText, dbCommand, e);
                }
            }

            // Grant and deny rows must expose SPW_USERID; a missing column throws from the row
            // indexer with no catch here, and every permission is created at ViewItemContent
            // access level.
            foreach (DataTable table in grantUserDS.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    permissions.Add(new Permission
                    {
                        IdentityId = row["SPW_USERID"].ToString(),
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Grant,
                        IdentityType = IdentityType.User
                    });
                }
            }

            foreach (DataTable table in denyUserDS.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    permissions.Add(new Permission
                    {
                        IdentityId = row["SPW_USERID"].ToString(),
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Deny,
                        IdentityType = IdentityType.User
                    });
                }
            }

            // Group rows are read by SPW_GROUPID instead of SPW_USERID; otherwise the mapping
            // matches the user tables.
            foreach (DataTable table in grantGroupDS.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    permissions.Add(new Permission
                    {
                        IdentityId = row["SPW_GROUPID"].ToString(),
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Grant,
                        IdentityType = IdentityType.Group
                    });
                }
            }

            foreach (DataTable table in denyGroupDS.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    permissions.Add(new Permission
                    {
                        IdentityId = row["SPW_GROUPID"].ToString(),
                        AccessLevel = AccessLevel.ViewItemContent,
                        AccessType = AccessType.Deny,
                        IdentityType = IdentityType.Group
                    });
                }
            }

            // Reached only when every step succeeded; each failing step closes the connection in
            // its own catch.
            dbConnection.Close();
        }

        /// <summary>
        /// Returns every user in one page: the reader is consumed fully, the page token and
        /// cancellation token are not consulted, and the result always has no next token and no
        /// more pages.
        /// </summary>
        public override SystemIdentityInfoPageReturn GetUsers(SyncToken pagetoken, CancellationToken cancellationToken)
        {
            var ids = new HashSet<string>();
            SqlConnectionItem conn = ConnectionItem;
            // ConnectionItem casts the base item, so this check fires only when the base item is
            // null; an item of another type already throws during the cast.
            if (conn == null)
            {
                throw new ArgumentException("Connection argument is not of type SqlConnectionItem", "connectionItem");
            }
            IDbConnection dbConnection = GetConnection(conn);
            IDbCommand userCommand = dbConnection.CreateCommand();
            userCommand.CommandType = CommandType.Text;
            // No CommandTimeout is set on this command, so the provider's default timeout applies
            // rather than DatabaseTimeout.
            userCommand.CommandText = conn.UserLoadSql;
            _logger.Trace("GetUsers SQL command text: {0}", userCommand.CommandText);
            IDataReader userReader = userCommand.ExecuteReader();
            var retVal = new List<DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo>();
            var counter = 0;
            while (userReader.Read())
            {
                counter++;
                SystemIdentityInfo user = new SystemIdentityInfo();
                // SPW_USERID and SPW_USERNAME are required; a missing column throws and aborts the
                // whole load.
                user.ID = userReader["SPW_USERID"].ToString();
                user.Name = userReader["SPW_USERNAME"].ToString();
                user.ActiveDirectoryId = string.Empty;
                user.Values = new Hashtable();
                for (int i = 0; (i <= userReader.FieldCount - 1); i++)
                {
                    string name = userReader.GetName(i);
                    // Every column is also copied into Values under its lower-cased name, so
                    // SPW_USERID is stored under "spw_userid".
                    user.Values[name.ToLower()] = CommonFunctions.MyToString(userReader.GetValue(i));
                    // The column name is compared exactly, so only an uppercase SPW_ADID column
                    // sets ActiveDirectoryId.
                    if (name == "SPW_ADID")
                    {
                        user.ActiveDirectoryId = (string) userReader.GetValue(i);
                    }

                    if (name == "SPW_ACTIVE")
                    {
                        if (userReader["SPW_ACTIVE"] != DBNull.Value)
                        {
                            string value = userReader["SPW_ACTIVE"].ToString().ToLower();
                            // A value of "0" or one starting with "f" or "n" after lower-casing
                            // marks the user inactive; "False", "No" and "N" deactivate, while
                            // "1", "true", "yes" and DBNull leave IsActive at its existing value.
                            if (value == "0" | value.StartsWith("f") | value.StartsWith("n"))
                            {
                                user.IsActive = false;
                            }
                        }
                    }
                }

                // The unique-id and duplicate checks below look at the object only after
                // CleanSystemIdentityInfo has run on it.
                CleanSystemIdentityInfo(user);

                if (string.IsNullOrEmpty(user.UniqueId))
                {
                    _logger.Error("[GetUsers]Unique Identifier missing. Record Skipped");
                    continue;
                }
                // When two rows share a UniqueId, the first one read is kept and later ones are
                // logged and dropped.
                if (ids.Contains(user.UniqueId))
                {
                    _logger.Error("[GetUsers]System Info " + user.UniqueId + " is duplicated. Record skipped");
                    continue;
                }
                ids.Add(user.UniqueId);
                retVal.Add(user);
            }

            // counter counts every row read, including skipped ones, while retVal.Count counts
            // only accepted users.
            _logger.Trace("[{nameof(GetUsers)}]Found {0} users of {1}.", counter, retVal.Count);
            userReader.Close();
            dbConnection.Close();

            return new SystemIdentityInfoPageReturn
            {
                Items = retVal,
                NextSyncToken = SyncToken.Empty,
                MoreExists = false
            };
        }

        /// <summary>
        /// Returns all groups in one page, with the same skip rules for missing and duplicate
        /// UniqueId values as GetUsers.
        /// </summary>
        public override SystemIdentityInfoPageReturn GetGroups(SyncToken pagetoken, CancellationToken cancellationToken)
        {
            var ids = new HashSet<string>();

            SqlConnectionItem conn = ConnectionItem;
            if (conn == null)
            {
                throw new ArgumentException("Connection argument is not of type SqlConnectionItem", "connectionItem");
            }
            var items= new List<DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo>();

            // GroupLoadSql that is null or shorter than 20 characters, measured without trimming,
            // yields an empty page without opening a connection.
            if (conn.GroupLoadSql == null || conn.GroupLoadSql.Length < 20)
                return new SystemIdentityInfoPageReturn()
                {
                    Items = items,
                    MoreExists = false,
                    NextSyncToken = SyncToken.Empty
                };
                
            IDbConnection dbConnection = GetConnection(conn);
            IDbCommand userCommand = dbConnection.CreateCommand();
            userCommand.CommandType = CommandType.Text;
            userCommand.CommandText = conn.GroupLoadSql;
            _logger.Trace("GetGroups SQL command text: {0}", userCommand.CommandText);
            IDataReader userReader = userCommand.ExecuteReader();
            string displayNamePrefix = conn.Title.ToUpper().Replace(" ", "");

            if (displayNamePrefix.Length > 8)
                displayNamePrefix = displayNamePrefix.Substring(0, 8) + conn.Id;

            List<string> columns = null;

            // Column names are captured once, on the first row, because the result shape is the
            // same for every row.
            while (userReader.Read())
            {
                //Cache the column names upon the first row being read
                if (columns == null)
                    columns = Enumerable.Range(0, userReader.FieldCount).Select(userReader.GetName).ToList();

                SystemIdentityInfo group = new SystemIdentityInfo();
                // SPW_GROUPID and SPW_GROUPNAME are required columns; a missing one throws and
                // aborts the load.
                group.ID = userReader["SPW_GROUPID"].ToString();

                // Strip the domain from the name
                group.Name = userReader["SPW_GROUPNAME"].ToString();
                // Only the text after the first backslash is kept: "DOMAIN\Sales" becomes "Sales",
                // and "A\B\C" becomes "B\C".
                if (group.Name.IndexOf("\\", StringComparison.Ordinal) > -1)
                    group.Name = group.Name.Substring(group.Name.IndexOf("\\", StringComparison.Ordinal) + 1); 

                group.ActiveDirectoryId = "";
                // Optional columns are tested against the cached name list, and List.Contains
                // compares exactly, so SPW_ADID and SPW_ACTIVE must appear in this case to be
                // read.
                if (columns.Contains("SPW_ADID"))
                {
                    if (userReader["SPW_ADID"] != DBNull.Value)
                    {
                        group.ActiveDirectoryId = userReader["SPW_ADID"].ToString().Trim();
                    }
                }
          
                group.Values = new Hashtable();
                for (int i = 0; i < userReader.FieldCount; i++)
                {
                    // Every column is copied into Values under its lower-cased name, as GetUsers
                    // does.
                    group.Values[userReader.GetName(i).ToLower()] = CommonFunctions.MyToString(userReader[userReader.GetName(i)]);
                }

                if (columns.Contains("SPW_ACTIVE"))
                {
                    if (userReader["SPW_ACTIVE"] != DBNull.Value)
                    {
                        string value = userReader["SPW_ACTIVE"].ToString().ToLower();
                        // Same inactive rule as GetUsers: "0", or any value starting with "f" or
                        // "n" after lower-casing.
                        if (value == "0" | value.StartsWith("f") | value.StartsWith("n"))
                        {
                            group.IsActive = false;
                        }
                    }
                }

                CleanSystemIdentityInfo(group);
                
                if (string.IsNullOrEmpty(group.UniqueId))
                {
                    _logger.Error("[GetUsers]Unique Identifier missing. Record Skipped");
                    continue;
                }
                if (ids.Contains(group.UniqueId))
                {
                    _logger.Error("[GetUsers]System Info " + group.UniqueId + " is duplicated. Record skipped");
                    continue;
                }
                ids.Add(group.UniqueId);

                items.Add(group);
            }

            userReader.Close();
            dbConnection.Close();

            return new SystemIdentityInfoPageReturn
            {
                Items = items,
                NextSyncToken = SyncToken.Empty,
                MoreExists = false
            };
        }

        /// <summary>
        /// Returns the trimmed SPW_USERID values for one group, with groupId bound by
        /// SetSecurityIdParam; duplicates are kept and order follows the reader. SQL that is null
        /// or under 20 characters yields an empty array without a connection.
        /// </summary>
        public override string[] GetGroupsUsers(string groupId, CancellationToken cancellationToken)
        {
            if (ConnectionItem == null)
                throw new ArgumentException("Connection argument is not of type SqlConnectionItem", "connectionItem");

            if (ConnectionItem.GroupUsersLoadSql == null || ConnectionItem.GroupUsersLoadSql.Length < 20)
                return new string[0];

            List<string> users = new List<string>();
            IDbConnection dbConnection = GetConnection(ConnectionItem);
            IDbCommand userCommand = dbConnection.CreateCommand();
            userCommand.CommandType = CommandType.Text;
            userCommand.CommandText = ConnectionItem.GroupUsersLoadSql;
            new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetSecurityIdParam(userCommand, groupId);
            IDataReader userReader = userCommand.ExecuteReader();

            while (userReader.Read())
            {
                users.Add(userReader["SPW_USERID"].ToString().Trim());
            }

            userReader.Close();
            dbConnection.Close();
            return users.ToArray();
        }

        /// <summary>
        /// Returns the trimmed member group ids for one group, using the same 20-character rule and
        /// parameter binding as GetGroupsUsers.
        /// </summary>
        public override string[] GetGroupsGroups(string groupId, CancellationToken cancellationToken)
        {
            if (ConnectionItem == null)
                throw new ArgumentException("Connection argument is not of type SqlConnectionItem", "connectionItem");

            if (ConnectionItem.GroupHierarchyLoadSql == null || ConnectionItem.GroupHierarchyLoadSql.Length < 20)
                return new string[0];

            List<string> groups = new List<string>();
            IDbConnection dbConnection = GetConnection(ConnectionItem);
            IDbCommand userCommand = dbConnection.CreateCommand();
            userCommand.CommandType = CommandType.Text;
            userCommand.CommandText = ConnectionItem.GroupHierarchyLoadSql;
            new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetSecurityIdParam(userCommand, groupId);
            IDataReader userReader = userCommand.ExecuteReader();

            while (userReader.Read())
            {
                try
                {
                    // Reading SPW_GROUPID is tried first; if that throws for a row, for example
                    // because the column does not exist, SPW_USERID is read instead, and if both
                    // are missing the second exception escapes.
                    groups.Add(userReader["SPW_GROUPID"].ToString().Trim());
                }
                catch
                {
                    groups.Add(userReader["SPW_USERID"].ToString().Trim());
                }
            }

            userReader.Close();
            dbConnection.Close();
            return groups.ToArray();
        }
        
        /// <summary>
        /// True when AdditionalChangesQuery contains any non-whitespace text, matching the check
        /// DoCrawlChanges uses to return null.
        /// </summary>
        public override bool SupportsChangeOnlyUpdate => !string.IsNullOrWhiteSpace(CommonMethods.MyToString(Content.AdditionalChangesQuery));
        /// <summary>
        /// Lists items changed since the token time using AdditionalChangesQuery. Returns null when
        /// no query is configured; otherwise the next token is the time captured just before the
        /// query ran. securityOnly is taken from CustomBool1 before the query, so the caller sees
        /// it even if the query then throws.
        /// </summary>
        public override CrawlItemCollection DoCrawlChanges(string folderID, string folderSubId, SyncToken syncToken, ref bool securityOnly, bool isFirstPage,
            CancellationToken cancellationToken)
        {
            // Get Changes is not enabled
            if (string.IsNullOrWhiteSpace(CommonMethods.MyToString(Content.AdditionalChangesQuery)))
                return null;
            securityOnly = Content.CustomBool1;
            // GetDoCrawlChangesStartPoint returns the later of the token time and the content
            // start date.
            var crawlFrom = GetDoCrawlChangesStartPoint(syncToken);
            // Captured before the query, so changes written while it runs fall after the returned
            // token and are listed again next time.
            var providerListingStartTime = Now();
            try
            {
                var crawlItems = DoGetChangesCrawl(folderID, folderSubId, crawlFrom);
                crawlItems.NextSyncToken = SyncTokenUtils.LastUpdateTimeToSyncToken(providerListingStartTime);
                return crawlItems;
            }
            catch (Exception e)
            {
                _logger.Debug("DoCrawlChanges: exception", e);
                throw;
            }
        }

        /// <summary>
        /// Reads every row the change query returns, with no row limit and no paging, and never
        /// sets moreExist. The connection is disposed by the using block, and any failure is
        /// wrapped with the query text and the bound date.
        /// </summary>
        protected virtual CrawlItemCollection DoGetChangesCrawl(string folderID, string folderSubId, DateTime lastUpdateParamVal)
        {
            CrawlItemCollection crawlItems = new CrawlItemCollection();

            IDbCommand dbCommand = null;
            using (IDbConnection dbConnection = GetConnection(ConnectionItem))
            {
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = Content.AdditionalChangesQuery.Trim();
                    dbCommand.CommandTimeout = GetConnectionTimeout(ConnectionItem);

                    
                    // Unlike FillCrawlDS, the date is bound without rounding to whole seconds.
                    new DbProviderFactoriesWrapper(ConnectionItem.DataProvider).SetLastUpdateParam(dbCommand, lastUpdateParamVal, AdditionalFields.AlternateDateFormat);

                    var i = 0;
                    StringBuilder data = new StringBuilder();
                    using (IDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // A missing SPW_SUBID column throws and is swallowed, leaving the
                            // empty sub id.
                            var subId = string.Empty;//the default value for null sub id in set enumeration is string.empty
                            try
                            {
                                subId = dataReader["SPW_SUBID"].ToString();
                            }
                            catch
                            {
                            }
                            DateTime lastUpdateDate;
                            try
                            {
                                // The UTC column value is relabelled as UTC without shifting its
                                // clock time; a DBNull value or missing column fails the cast and
                                // falls through to the local-time column.
                                var lastUpdateTemp = (DateTime)dataReader["SPW_LASTUPDATEUTC"];
                                lastUpdateDate= new DateTime(lastUpdateTemp.Ticks,DateTimeKind.Utc);
                            }
                            catch
                            {
                                //SPW_LASTUPDATEUTC was not found or did not contain data that could be converted to UTC
                                //ensure that the time recorded in the dbb column "SPW_LASTUPDATE" is based on local time and proceed
                                try
                                {
                                    // The local column is relabelled as local and converted to
                                    // UTC, so 10:00 on a server two hours ahead of UTC becomes
                                    // 08:00 UTC; if this also fails, the current time is used.
                                    var lastUpdateTemp = (DateTime)dataReader["SPW_LASTUPDATE"];
                                    lastUpdateTemp=new DateTime(lastUpdateTemp.Ticks,DateTimeKind.Local);
                                    lastUpdateDate = lastUpdateTemp.ToUniversalTime();
                                }
                                catch
                                {
                                    lastUpdateDate = Now();
                                }
                            }

                            var item = new CrawlItem
                            {
                                id = dataReader["SPW_ID"].ToString(),
                                subid = subId,
                                folderid = folderID,
                                foldersubid = folderSubId,
                                LastUpdateDate = lastUpdateDate
                            };
                            // The pre-increment keeps i equal to the number of rows read, while
                            // only rows 1 to 4 are added to the example text for the log.
                            if (++i < 5)
                            {
                                data.Append("ID=" + item.id + " SUBID=" + item.subid + ",");
                            }

                            crawlItems.Add(item);
                        }
                    }

                    _logger.Debug($"DoCrawlChanges: Added {i} items to security change log. Examples={data}");

                    return crawlItems;
                }
                catch (Exception e)
                {
                    // The reported text appends the bound date in round-trip "O" format to the
                    // query, so the exact parameter value is visible in the error.
                    throw new SQLFailedException("getting changes from source system",
                        $"{Content.AdditionalChangesQuery}; LASTUPDATE={lastUpdateParamVal:O}", dbCommand, e);
                }
            }
        }

        /// <summary>
        /// Same later-of-two rule as GetCrawlStartPoint, but without the empty-token shortcut, so
        /// an empty token is handed to SyncTokenToLastUpdateTime and the start date wins only when
        /// it is later than what that returns.
        /// </summary>
        public DateTime GetDoCrawlChangesStartPoint(SyncToken syncToken)
        {
            var userCrawlStartDate = Content.CrawlStartDate.ToUniversalTime();
            var syncTokenStartDate = SyncTokenUtils.SyncTokenToLastUpdateTime(syncToken);
            return syncTokenStartDate > userCrawlStartDate
                ? syncTokenStartDate
                : userCrawlStartDate;
        }

        /// <summary>
        /// Strips one leading "?" and deserializes the rest into SQLSourceAdditionalFields; text
        /// that is empty after stripping, such as "?" alone, yields a fresh default instance.
        /// </summary>
        public static SQLSourceAdditionalFields DeSerializeCustom(string fieldStr)
        {
            if (CommonMethods.MyToString(fieldStr).StartsWith("?"))
            {
                fieldStr = fieldStr.Substring(1);
            }

            if (!string.IsNullOrEmpty(CommonMethods.MyToString(fieldStr)))
            {
                return (SQLSourceAdditionalFields)CommonFunctions.DeSerialize(fieldStr, typeof(SQLSourceAdditionalFields));
            }

            return new SQLSourceAdditionalFields();
        }

        
        #region Methods

        /// <summary>
        /// Finds the columns an item query produces by running it for a real item: the enumeration
        /// query is run with a last-update value twenty years back to get one row's SPW_ID and
        /// SPW_SUBID, then the item query is filled for that id. Columns whose names contain "spw_"
        /// are dropped; if none remain, the column names are parsed from the SQL text instead.
        /// </summary>
        public static List<string> ExtractColumnFromQuery(string query, string enumerationQuery, SqlConnectionItem connection)
        {
            // first execute enumeration query and get one item
            var currentRowId = "";
            var currentRowSubId = "";
            var columnList = new List<string>();
            IDbConnection dbConnection;
            var connectionTimeout = GetConnectionTimeout(connection);
            try
            {
                dbConnection = GetConnection(connection);
                var sqlCommand = dbConnection.CreateCommand();
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.CommandTimeout = connectionTimeout;
                sqlCommand.CommandText = enumerationQuery;
                // The twenty-year lookback uses local time and passes no alternate date format,
                // unlike the crawl queries.
                new DbProviderFactoriesWrapper(connection.DataProvider).SetLastUpdateParam(sqlCommand, System.DateTime.Now.AddYears(-20), null);

                var myDataReader = sqlCommand.ExecuteReader();

                if (myDataReader.Read())
                {
                    // Only the first enumeration row is used; an enumeration returning no rows
                    // leaves the id empty and throws below.
                    currentRowId = myDataReader["SPW_ID"].ToString();
                    try
                    {
                        // A missing SPW_SUBID column throws and is swallowed, leaving the sub id
                        // empty.
                        currentRowSubId = myDataReader["SPW_SUBID"].ToString();
                    }
                    catch
                    {
                    }
                }

                myDataReader.Close();
                
            }
            catch (Exception e)
            {
                _logger.Error("Unhandled exception during metadata loading.", e);
                // Failures are logged with the full exception, then rethrown as a plain Exception
                // carrying only the message text.
                throw new Exception("Enumerator failed: fix that first " + e.Message);
            }

            if (string.IsNullOrEmpty(currentRowId))
                throw new Exception("Enumerator failed: it returned no item.");

            //Next execute the actual query
            try
            {
                var ds = new DataSet();
                // The same semicolon split as FillItemDS, reusing the connection opened for the
                // enumeration query.
                if (query.Contains(";"))
                {
                    var entireQuery = CommonMethods.BreakDownSQLStatement(query).ToArray();
                    for (var index1 = 0; index1 < entireQuery.Length; index1++)
                        FillDataSet(ds, connection.DataProvider, dbConnection, connectionTimeout, entireQuery[index1],
                            currentRowId, currentRowSubId, "Table" + index1);
                }
                else
                    FillDataSet(ds, connection.DataProvider, dbConnection, connectionTimeout, query, currentRowId,
                        currentRowSubId);

                // Only the first table is inspected, and names containing "spw_" in any case are
                // excluded, so both "SPW_ID" and "X_Spw_Flag" are dropped.
                for (var i = 0; i < ds.Tables[0].Columns.Count; ++i)
                {
                    var column = ds.Tables[0].Columns[i];
                    if (!column.ColumnName.ToLower().Contains("spw_"))
                        columnList.Add(column.ColumnName);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Unhandled exception during metadata loading.", e);
                throw;
            }

            if (columnList.Any())
                return columnList;

            try
            {
                // Qualified names keep the part after the first dot: "t.Name" becomes "Name", and
                // "a.b.c" becomes "b".
                columnList.AddRange(SqlQueryProcessor.ParseSQLAndExtractColumns(query)
                    .Select(f => f.Contains(".") ? f.Split(new[] {'.'})[1] : f));
            }
            catch (Exception e)
            {
                _logger.Error("Unhandled exception during query parsing.", e);
                throw;
            }

            return columnList;
        }

        /// <summary>
        /// Uses the content and connection passed in, not this instance's own settings. Base
        /// columns come first, then the item SQL's columns from parsing; only when parsing throws
        /// are the queries executed against the database.
        /// </summary>
        public override string[] GetAvailableColumns(ConnectionItem connection, ContentItem content)
        {
            SqlContentItem sqlContentItem = (SqlContentItem) content;
            SqlConnectionItem sqlConnectionItem = (SqlConnectionItem) connection;

            var columns = base.GetAvailableColumns().ToList();

            //Get columns from main query
            try
            {
                columns.AddRange(SqlQueryProcessor.ParseSQLAndExtractColumns(sqlContentItem.ItemSQL));
                return columns.ToArray();
            }
            catch (Exception e)
            {
                _logger.Warn($"GetAvailableColumns ParseSQL failed. Will execute the query to retrieve columns. exception:", e);

            }

            //If that failed due to not understanding syntax then execute query and retrieve columns (need at least 1 row to get columns)
            try
            {
                columns.AddRange(ExtractColumnFromQuery(sqlContentItem.ItemSQL, sqlContentItem.ItemEnumerationSQL, sqlConnectionItem));
                return columns.ToArray();
            }
            catch (Exception e)
            {
                _logger.Error("GetAvailableColumns:ExtractColumnFromQuery failed.", e);
                throw;
            }


        }

        /// <summary>
        /// Builds metadata property definitions: built-in properties first, then either entries
        /// produced by MetadataScript, or one property per row of the MetadataSQL result, or the
        /// base class properties when neither applies. Properties whose names already exist for the
        /// content are skipped, compared case-insensitively.
        /// </summary>
        public override MetaPropertiesCollection GenMeta(string contentId, bool createManaged, ContentItem contentItem)
        {
            MetaPropertiesCollection retVal = new MetaPropertiesCollection();

            AddBuiltInMetadata(retVal, contentId, createManaged);

            DataSet ds = new DataSet();


            // MetadataSQL is optional; when it is blank, ds stays without tables, so the row
            // branch below cannot run.
            if (!string.IsNullOrWhiteSpace(AdditionalFields.MetadataSQL))
            {
                //Step 1: Execute
                IDbConnection dbConnection = GetConnection(ConnectionItem);
                DbDataAdapter da = GetDataAdapter(ConnectionItem.DataProvider);
                IDbCommand dbCommand = null;
                try
                {
                    dbCommand = dbConnection.CreateCommand();
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.CommandText = AdditionalFields.MetadataSQL;
                    dbCommand.CommandTimeout = GetConnectionTimeout(ConnectionItem);
                    _logger.Trace("GenMeta: Metadata SQL:" + dbCommand.CommandText);
                    da.SelectCommand = (DbCommand)dbCommand;
                    da.Fill(ds);
                }
                catch (Exception e)
                {
                    _logger.Debug("GenMeta: Exception. SqlCommand: " + dbCommand.CommandText, e);
                    throw new SQLFailedException("metadata generation", dbCommand.CommandText, dbCommand, e);

                }
                finally
                {
                    // The connection is closed in finally, whether the fill succeeds or fails.
                    dbConnection.Close();
                }
            }

            var metadataProperties = DalFactory.GetContentSourceMetadataPropertyService();
            // Existing metadata is loaded once and checked for every new entry, so running this
            // again does not recreate properties already stored.
            var allContentMetadata = metadataProperties.GetAllContentMetadataByContent(contentItem.Id);

            //Step2: Parse returned columns
            if (!string.IsNullOrWhiteSpace(AdditionalFields.MetadataScript))
            {
                // The script receives the MetadataSQL result, which has no tables when no metadata
                // SQL is configured.
                var entries = ExecuteMetaScript(AdditionalFields.MetadataScript, Content, ds);

                for (var i = 0; i < entries.Length; i++)
                {
                    MetaDataSettings metaDataSettings = entries[i];
                    var property = contentItem.PropertyPrefix +
                                   CommonMethods.CleanCaptions(metaDataSettings.name).ToUpper();
                    // The comparison ignores case, so an existing "sql_title" blocks a new
                    // "SQL_TITLE".
                    if (allContentMetadata.Any(x => string.Compare(x.Property, property, true) == 0))
                        continue;
                    ContentMetadataItem metaProp = metadataProperties.Create();
                    metaProp.Description = metaDataSettings.desc;
                    metaProp.IsManagedProperty = createManaged;
                    metaProp.Property = property;
                    metaProp.Content = contentId;
                    metaProp.Value = new ScriptableProperty();
                    metaProp.Title = "";
                    metaProp.ModerationComments = "";
                    metaProp.IsActive = contentItem.DefaultIsActive;
                    metaProp.IsRetrievable = contentItem.DefaultIsRetrievable;
                    metaProp.IsRefinable = contentItem.DefaultIsRefinable;
                    metaProp.IsSearchable = contentItem.DefaultIsSearchable;
                    metaProp.IsFullTextIndex = contentItem.DefaultIsFullTextIndex;
                    metaProp.IsExactMatch = contentItem.DefaultIsExactMatch;
                    metaProp.IsSortable = contentItem.DefaultIsSortable;
                    metaProp.IsLocked = false;
                    metaProp.CustomDate1 = System.DateTime.Now;
                    metaProp.CustomDate2 = System.DateTime.Now;
                    metaProp.CustomNumber1 = 0.0;
                    metaProp.CustomNumber2 = 0;
                    metaProp.CustomText1 = "";
                    metaProp.CustomText2 = "";

                    // The script's data type maps to one of four typed property kinds; any other
                    // value becomes Text.
                    switch (metaDataSettings.metaType)
                    {
                        case MetaDataSettings.DataTypeEnum.BOOLEAN:
                            metaProp.ContentType = "Boolean Metadata";
                            metaProp.DataType = MetadataValueDataType.Boolean;
                            metaProp.DataTypeString = MetadataValueDataType.Boolean.ToString();
                            break;
                        case MetaDataSettings.DataTypeEnum.DATE:
                            metaProp.ContentType = "DateTime Metadata";
                            metaProp.DataType = MetadataValueDataType.DateTime;
                            metaProp.DataTypeString = MetadataValueDataType.DateTime.ToString();
                            break;
                        case MetaDataSettings.DataTypeEnum.NUMBER:
                            metaProp.ContentType = "Numeric Metadata";
                            metaProp.DataType = MetadataValueDataType.Numeric;
                            metaProp.DataTypeString = MetadataValueDataType.Numeric.ToString();
                            break;
                        case MetaDataSettings.DataTypeEnum.INTEGER:
                            metaProp.ContentType = "Integer Metadata";
                            metaProp.DataType = MetadataValueDataType.Integer;
                            metaProp.DataTypeString = MetadataValueDataType.Integer.ToString();
                            break;
                        default:
                            metaProp.ContentType = "Text Metadata";
                            metaProp.DataType = MetadataValueDataType.Text;
                            metaProp.DataTypeString = MetadataValueDataType.Text.ToString();
                            break;
                    }

                    // The script entry supplies its column, script text and scripted flag
                    // directly, unlike the row branch, which derives them from the column type.
                    metaProp.Value.Column = metaDataSettings.columns;
                    metaProp.Value.ScriptText = metaDataSettings.metascript;
                    metaProp.Value.IsValueScripted = metaDataSettings.scriptEnabled;
                    metaProp.Column = metaDataSettings.columns;

                    retVal.Add(metaProp);
                }
            }
            else if (ds != null && ds.Tables.Count > 0)
            {
                // Each row must provide SPW_PROPERTY, SPW_COLUMN and SPW_COLTYPE; a missing one
                // throws uncaught and aborts generation.
                for (var i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    var row = ds.Tables[0].Rows[i];
                    var prop = contentItem.PropertyPrefix +
                               CommonMethods.CleanCaptions(row["SPW_PROPERTY"].ToString()).ToUpper();
                    if (allContentMetadata.Any(x => string.Compare(x.Property, prop, true) == 0))
                        continue;
                    var desc = string.Empty;
                    try
                    {
                        // SPW_DESC, SPW_MULTIFLAG and SPW_MULTIINDEX are optional: a missing
                        // column or bad value is swallowed, leaving an empty description, false
                        // and 0.
                        desc = row["SPW_DESC"].ToString();
                    }
                    catch
                    {
                    }

                    var multiple = false;
                    try
                    {
                        // Only a value equal to "t" after lower-casing sets multiple; "true" or
                        // "1" leave it false.
                        multiple = row["SPW_MULTIFLAG"].ToString().ToLower() == "t";
                    }
                    catch
                    {
                    }

                    var multipleIndex = 0;
                    try
                    {
                        // The cast needs a boxed int, so a long or decimal column throws
                        // InvalidCastException, which is swallowed, leaving index 0.
                        multipleIndex = (int) row["SPW_MULTIINDEX"];
                    }
                    catch
                    {
                    }

                    ContentMetadataItem metaProp = metadataProperties.Create();
                    metaProp.Description = desc;
                    metaProp.IsManagedProperty = createManaged;
                    metaProp.Property = prop;
                    metaProp.Content = contentId;
                    metaProp.Value = new ScriptableProperty();
                    metaProp.Title = "";
                    metaProp.ModerationComments = "";
                    metaProp.IsActive = contentItem.DefaultIsActive;
                    metaProp.IsRetrievable = contentItem.DefaultIsRetrievable;
                    metaProp.IsRefinable = contentItem.DefaultIsRefinable;
                    metaProp.IsSearchable = contentItem.DefaultIsSearchable;
                    metaProp.IsFullTextIndex = contentItem.DefaultIsFullTextIndex;
                    metaProp.IsExactMatch = contentItem.DefaultIsExactMatch;
                    metaProp.IsSortable = contentItem.DefaultIsSortable;
                    metaProp.IsLocked = false;
                    metaProp.CustomDate1 = System.DateTime.Now;
                    metaProp.CustomDate2 = System.DateTime.Now;
                    metaProp.CustomNumber1 = 0.0;
                    metaProp.CustomNumber2 = 0;
                    metaProp.CustomText1 = "";
                    metaProp.CustomText2 = "";

                    var column = row["SPW_COLUMN"].ToString();
                    var type = row["SPW_COLTYPE"].ToString();
                    // The type codes are matched as case-sensitive letters: "B", "D", "N" and "I"
                    // pick Boolean, DateTime, Numeric and Integer, and anything else, including
                    // "b", becomes Text.
                    switch (type) //0=STRING 1=int 2=nums 3=date 4=bool
                    {
                        // Boolean properties are never scripted, even when the row is flagged as
                        // multiple.
                        case "B":
                            metaProp.ContentType = "Boolean Metadata";
                            metaProp.DataType = MetadataValueDataType.Boolean;
                            metaProp.DataTypeString = MetadataValueDataType.Boolean.ToString();
                            metaProp.Value.Column = column;
                            metaProp.Value.ScriptText = "";
                            metaProp.Value.IsValueScripted = false;

                            break;
                        case "D":
                            metaProp.ContentType = "DateTime Metadata";
                            metaProp.DataType = MetadataValueDataType.DateTime;
                            metaProp.DataTypeString = MetadataValueDataType.DateTime.ToString();
                            metaProp.Value.Column = column;
                            metaProp.Value.ScriptText = "";
                            metaProp.Value.IsValueScripted = multiple;
                            if (multiple)
                            {
                                // A multi-valued property reads its values through a generated
                                // script; index 2 and column Price give the text return
                                // HOST.GetDSValues(2,"Price").
                                metaProp.Value.ScriptText = "return HOST.GetDSValues(" + multipleIndex.ToString() + "," +
                                                     "\"" + column + "\")";
                            }

                            break;
                        case "N":
                            metaProp.ContentType = "Numeric Metadata";
                            metaProp.DataType = MetadataValueDataType.Numeric;
                            metaProp.DataTypeString = MetadataValueDataType.Numeric.ToString();
                            metaProp.Value.Column = column;
                            metaProp.Value.ScriptText = "";
                            metaProp.Value.IsValueScripted = multiple;
                            if (multiple)
                            {
                                metaProp.Value.ScriptText = "return HOST.GetDSValues(" + multipleIndex.ToString() + "," +
                                                     "\"" + column + "\")";
                            }

                            break;
                        case "I":
                            metaProp.ContentType = "Integer Metadata";
                            metaProp.DataType = MetadataValueDataType.Integer;
                            metaProp.DataTypeString = MetadataValueDataType.Integer.ToString();
                            metaProp.Value.Column = column;
                            metaProp.Value.ScriptText = "";
                            metaProp.Value.IsValueScripted = multiple;
                            if (multiple)
                            {
                                metaProp.Value.ScriptText = "return HOST.GetDSValues(" + multipleIndex.ToString() + "," +
                                                     "\"" + column + "\")";
                            }

                            break;
                        default:
                            metaProp.ContentType = "Text Metadata";
                            metaProp.DataType = MetadataValueDataType.Text;
                            metaProp.DataTypeString = MetadataValueDataType.Text.ToString();
                            // Text properties wrap the column in brackets, so Title is stored as
                            // "[Title]" in the value, while metaProp.Column keeps the bare name;
                            // multiple values use GetDSStringValues instead of GetDSValues.
                            metaProp.Value.Column = "[" + column + "]";
                            metaProp.Value.ScriptText = "";
                            metaProp.Value.IsValueScripted = multiple;
                            if (multiple)
                            {
                                metaProp.Value.ScriptText = "return HOST.GetDSStringValues(" + multipleIndex.ToString() +
                                                     "," +
                                                     "\"" + column + "\")";
                            }

                            break;
                    }

                    metaProp.Column = column;
                    retVal.Add(metaProp);
                }
            }
            else
            {
                // Without a script or a result table, the base class definitions are added after
                // the built-in ones already in retVal.
                retVal.AddRange(base.GenMeta(contentId, createManaged, contentItem));
            }


            return retVal;
        }

        /// <summary>
        /// Compiles the metadata script with the content's extra script and the handler class for
        /// this connection type, then runs it against a host object holding the DataSet; the host
        /// fills metaList, which is returned as an array. Any runtime failure is wrapped as
        /// VBNetScriptingException tagged "Metadata".
        /// </summary>
        protected MetaDataSettings[] ExecuteMetaScript(string scrpt, ContentItem content, DataSet dataSet)
        {
            _logger.Trace("[ExecuteMetaScript] method called");
            object lockObject = new object();
            Hashtable contentHT = Hashtable.Synchronized(new Hashtable());

            string extraScriptText = content.ExtraScript ?? string.Empty;
            string handlerClass = CommonMethods.GetHandlerClass(ConnectionItem.Type);

            IScript script = ScriptingMethods.CompileIScript(scrpt, extraScriptText, ScriptingMethods.ScriptFunction.Meta, _scriptCache, configItem, handlerClass, null);

            ScriptSetMetaHost scriptHostObject = new ScriptSetMetaHost()
            {
                contentHT = contentHT,
                lockObject = lockObject,
                ds = dataSet,
                curLogPath = logPath.FixPath()
            };

            try
            {
                script.ProcessMeta(scriptHostObject);
            }
            catch (Exception exc)
            {
                var esc = new VBNetScriptingException(scrpt, extraScriptText, exc);
                esc.AddData("Reason", "Metadata");
                throw esc;
            }
            finally
            {
                // The host's internal trace is logged in finally, so it is available even when the
                // script fails.
                _logger.Trace($"[ExecuteMetaScript] ScriptSetMetaHost internal logging: {scriptHostObject.traceSB}");
            }

            return scriptHostObject.metaList.ToArray();
        }

        /// <summary>
        /// Decides whether a row is kept by running the content's FilterScript against that row; a
        /// blank script keeps every row by returning true.
        /// </summary>
        protected override bool RunFilterScript(DataSet param, Hashtable dsHT, int currRow,
            ContentItem lcont, ConnectionItem lconn, string tid, string tsubid, string ftid, string ftsubid, string ext)
        {
            string scrpt = Content.FilterScript;
            if (string.IsNullOrWhiteSpace(scrpt))
                return true;

            try
            {
                // dsHT is passed as the title collection, and the row index selects which row of
                // the DataSet the script sees.
                var context = new AdvancedFormatContext()
                {
                    SourceDataset = param,

                    // Content Connection
                    ContentId = lcont.Id,
                    ConnectionId = lconn.Id,
                    ConnectionType = lconn.Type, 
                    CurrentPosition = currRow,
                    TitleCollection = dsHT,

                    // Current Content Item
                    ItemId = tid,
                    ItemSubId = tsubid,
                    FolderId = ftid,
                    FolderSubId = ftsubid,
                    Extension = ext,

                    FullCrawlUrl = null,
                    FileContent = null
                };

                return FormatProcessor.ExecuteFilterScript(scrpt, context);
            }
            catch (VBNetScriptingException e)
            {
                // Existing scripting errors are tagged and rethrown; any other exception is
                // wrapped as a filter-script runtime error.
                e.AddData("Reason", "Filter script");
                e.AddData("Scope", "SQL Content Source");
                throw;
            }
            catch (Exception e)
            {
                throw new VBNetScriptingException(scrpt, "Filter script runtime error", e);
            }
        }

        /// <summary>
        /// Runs one statement on an already open connection that it neither opens nor closes,
        /// binding the item id and sub id, and fills into the named table or, when no name is
        /// given, into the adapter's default table name.
        /// </summary>
        private static void FillDataSet(DataSet ds, DbProviderType provider, IDbConnection conn, int timeout, string query, string id, string subid, string table = null)
        {
            var enumCmd = conn.CreateCommand();
            enumCmd.CommandType = System.Data.CommandType.Text;
            enumCmd.CommandTimeout = timeout;
            enumCmd.CommandText = query;
            new DbProviderFactoriesWrapper(provider).SetIdParams(enumCmd, id, subid);
            var da = GetDataAdapter(provider);
            da.SelectCommand = (DbCommand)enumCmd;
            if (!string.IsNullOrEmpty(table))
            {
                da.Fill(ds, table);
            }
            else
            {
                da.Fill(ds);
            }
        }
        #endregion Methods
    }
}
