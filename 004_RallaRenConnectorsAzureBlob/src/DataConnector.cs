/*
 * Implements a search connector for Azure Blob Storage: it describes its settings to the host,
 * lists containers as datastores, crawls blobs in pages, returns item data, and loads users and
 * groups for security. Crawl-side calls go through one lazily created AzureBlobProvider, and
 * identity calls go through one lazily created AzureBlobSecurityProvider. Both are built from the
 * first ConnectionInfo seen and then kept for the life of the instance. An AzureBlobTranslator
 * turns provider results into the host's return types, and user and group ids are pushed into a
 * CacheManager keyed by connection id while identities load. The datastore, crawl, item and
 * nested-group calls catch exceptions and report them through error flags with a cleaned message.
 */
namespace RallaRen.Connectors.AzureBlob
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using DorbeRex.Search.Service.Interfaces;

    using RallaRen.Connectors.AzureBlob.Business.Graph;
    using RallaRen.Connectors.AzureBlob.Business.Models;
    using DorbeRex.Search.Logging;

    using Azure;

    /// <summary>
    /// Each overridden Do method is an entry point the host calls. The instance fields hold the
    /// providers between calls, so one instance serves one connection's settings.
    /// </summary>
    public class DataConnector : iCustomConnector2
    {
        /// <summary>
        /// Used only when the security provider is first built, to create the Graph client from the
        /// cleaned tenant, account and password values.
        /// </summary>
        private readonly IGraphClientFactory _graphClientFactory;
        /// <summary>
        /// Created once per connector instance and filled with user and group ids, keyed by
        /// conn.connectionId, during DoGetUsers and DoGetGroups.
        /// </summary>
        private readonly CacheManager _cacheManager = new CacheManager();

        /// <summary>
        /// Stays null until GetSecurityProvider first runs, unless the three-argument constructor
        /// supplied it; the same applies to _crawlProvider with GetCrawlProvider.
        /// </summary>
        private AzureBlobSecurityProvider _securityProvider;
        private AzureBlobProvider _crawlProvider;

        /// <summary>
        /// Uses the concrete GraphClientFactory; the providers are left null and built on first
        /// use.
        /// </summary>
        public DataConnector()
        {
            this._graphClientFactory = new GraphClientFactory();
        }

        public DataConnector(IGraphClientFactory graphClientFactory)
        {
            this._graphClientFactory = graphClientFactory;
        }

        /// <summary>
        /// Lets callers supply ready providers, so the lazy getters return these instead of
        /// building new ones from the connection.
        /// </summary>
        public DataConnector(IGraphClientFactory graphClientFactory, AzureBlobSecurityProvider securityProvider, AzureBlobProvider crawlProvider) :
            this(graphClientFactory)
        {
            this._securityProvider = securityProvider;
            this._crawlProvider = crawlProvider;
        }

        public override DiscoveryInfo DoDescribe()
        {
            // Declares what the host should offer: the identity loads, three text connection
            // parameters, a Disable Security switch, a container prefix filter, a content filter
            // and multi-login split on ';'. GetBaseVersion runs on every call to build the title.
            DiscoveryInfo discoveryInfo = new DiscoveryInfo
            {
                Login = true,
                GroupLoad = true,
                UserLoad = true,
                GroupUsersLoad = true,
                GroupGroupsLoad = true,
                DataStores = true,
                Types = true,

                ConnParam = true,
                ConnParamRequired = true,
                ConnParamPrompt = "Storage Account Resource ID",
                ConnParamDesc = "Enter the resource id of your storage account found under Storage Account > Your storage account > Settings > Endpoints > Storage Account Resource ID.<br>\r\n                Example: /subscriptions/mySubscriptionId/resourceGroups/myResourceGroup/providers/Microsoft.Storage/storageAccounts/myStorageAccount",

                ConnParam2 = true,
                ConnParamRequired2 = true,
                ConnParamPrompt2 = "Tenant Name",
                ConnParamDesc2 = @"Enter your tenant name. Example: ""mytenant.onmicrosoft.com""",

                ConnParam3 = true,
                ConnParamDesc3 = @"Enter the names for custom metadata fields you want the indexed item to have (separated by comma).<br> Example: customfield1,customfield2,customfield3",
                ConnParamPrompt3 = "Custom Metadata",

                // Disable Security
                ConnBoolParam = true,
                ConnBoolParamDesc = "Ignore security, mark all content as public.",
                ConnBoolParamPrompt = "Disable Security",

                MBFilter1 = true,
                MBFilter1Prompt = "Container prefix filter",
                MBFilter1Desc = @"Enter a prefix to filter datastore names by. For ""test"", only containers with names that start with ""test"" would be returned by the datastore load job.",

                TitleEditable = true,
                DefaultTitleField = "[SPW_TITLE]",
                ConnectorTitle = "Microsoft Azure Blob Connector (" + GetBaseVersion() + ")",

                // Certificate
                LoginPrompt = "Certificate",
                LoginDesc = "This Connector supports certificate authentication only.<br>\r\n                Set the Certificate Distinguished Name in Certificate field and the Azure Application ID in Password field.<br>\r\n                Example of certificate distinguished name: CN=Jeff Smith, OU=Sales, DC=Fabrikam, DC=com<br>",
                MultiLoginEnabled = true,
                MultiLoginDelimiter = ";",

                ContentFilter = true,
                ContentFilterPrompt = "Virtual folder path filters",
                ContentFilterDesc = "Include only blobs and folders under these folder paths. This field is case-sensitive and each path must be on it's own line.<br>\r\n                Example:<br>\r\n                container1/folderA<br>\r\n                container1/folderB<br>\r\n                container2/folderC",

                UseDeltaForIncremental = true,
            };
            return discoveryInfo;
        }

        /// <summary>
        /// Has no catch, so a provider or translator failure propagates to the host instead of
        /// coming back as an error flag.
        /// </summary>
        public override DataStoreTypeReturn DoGetDatastoreTypes(ConnectionInfo conn, Hashtable customparams, DataStoreInfo datastore)
        {
            // conn.customparam3 is the field prompted as Custom Metadata, a comma-separated list
            // of field names handed to the provider as they are.
            DataStoreType[] types = this.GetCrawlProvider(conn).CreateDataStoreTypes(conn.customparam3);
            AzureBlobTranslator translator = new AzureBlobTranslator();
            DataStoreTypeReturn returnVal = translator.TranslateDataStoreTypes(types);
            return returnVal;
        }

        public override DataStoreInfoReturn DoGetAvailableDatastores(ConnectionInfo conn, Hashtable customparams, string filter1,
            string filter2, string filter3, string templateService, bool loadTemplates)
        {
            // conn.customchoiceval is only logged; filter1 is the only filter that changes the
            // result below.
            _logger.Debug("Enter DoGetAvailableDatastores. Filters: '" + filter1 + "', '" + conn.customchoiceval + "'.");
            DataStoreInfoReturn returnVal = new DataStoreInfoReturn();
            try
            {
                // All containers come back from the provider. When the container prefix filter
                // (filter1) is set, only containers whose names start with it are kept.
                IEnumerable<string> datastores = GetCrawlProvider(conn).GetContainers();
                // With filter1 "test", the containers "TestData" and "test1" are kept and "mytest"
                // is dropped, because matching is a case-insensitive prefix check. Null names are
                // always dropped.
                if (!string.IsNullOrEmpty(filter1))
                {
                    // ToList runs the filter once, so translation and the count logged below see
                    // the same materialized list.
                    datastores = datastores.Where(d => d != null && d.StartsWith(filter1, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                AzureBlobTranslator translator = new AzureBlobTranslator();
                returnVal.datastores = translator.TranslateDataStores(datastores);
                _logger.Debug($"[DoGetAvailableDatastores] Returning {returnVal.datastores.Length} datastores.");
            }
            catch (Exception ex)
            {
                // On failure, datastores is never assigned, and the host receives only the error
                // flag and message.
                returnVal.error = true;
                returnVal.errorMsg = Utilities.CleanString(ex.Message, true, " ");
                _logger.Error($"DoGetAvailableDatastores exception: {ex}");
            }
            _logger.Debug("Leave DoGetAvailableDatastores");
            return returnVal;
        }

        private AzureBlobSecurityProvider GetSecurityProvider(ConnectionInfo conn)
        {
            // Only the first conn passed in is used. Later calls reuse this provider even if they
            // pass different connection values.
            if (this._securityProvider == null)
            {
                // The provider receives the raw conn values, while the Graph client factory
                // receives versions passed through Util.CleanString. The tenant value,
                // customparam2, goes first.
                this._securityProvider = new AzureBlobSecurityProvider(
                        conn.connectionId,
                        conn.account,
                        conn.password,
                        conn.customparam,
                        conn.customparam2,
                        this._graphClientFactory.Create(Util.CleanString(conn.customparam2), Util.CleanString(conn.account), Util.CleanString(conn.password))
                    );
            }
            return this._securityProvider;
        }

        private AzureBlobProvider GetCrawlProvider(ConnectionInfo conn)
        {
            if (this._crawlProvider == null)
            {
                // The crawl client is built from raw connection values and needs no Graph client,
                // so crawling can work without the security provider ever being created.
                this._crawlProvider = new AzureBlobProvider(new AzureBlobClient(conn.connectionId, conn.account, conn.password, conn.customparam, conn.customparam2));
            }
            return this._crawlProvider;
        }

        private string GetBaseVersion()
        {
            // Reads the product version from the assembly file on disk, so it depends on
            // Assembly.Location pointing at a real file.
            return FileVersionInfo.GetVersionInfo(this.GetType().Assembly.Location).ProductVersion.ToString();
        }

        public override CrawlReturn DoCrawl(
                ConnectionInfo conn,
                Hashtable customparams,
                DataStoreInfo datastore,
                string foldersubId,
                DataStoreTypeFilter typefilters,
                string customFilter,
                Hashtable allowedExtensions,
                DateTime lastUpdate,
                bool isIncremental,
                int maxReturns,
                int maxFileSize,
                int crawlID,
                int contentID,
                string crawler,
                int page)
        {
            string logPrefix = "[DoCrawl]";
            _logger.Info($"{logPrefix} Method started. Content ID: '{contentID}', datastore ID: '{datastore.id}', folder ID: '{foldersubId}', last update: '{lastUpdate:o}', is incremental: '{isIncremental}', page: '{page}', crawler: '{crawler}', crawl ID: '{crawlID}', max returns: '{maxReturns}', conten type filter: {{action: '{typefilters.filterAction}', values: [{String.Join(", ", typefilters.dataStoreTypes ?? new string[] {})}]}}.");

            CrawlReturn crawlReturn;

            try
            {
                // A test crawler gets a fresh contentID for each call, in the range 1000 to
                // int.MaxValue minus one, so each page uses its own crawl state.
                if (IsTestBenchOrPowerTools(crawler))
                {
                    // In the power tools, contentId is alsways the same which will break the logic responsible for preserving the crawl state between paged results.
                    // We will be overwriting contentId with something that will be tied to each page so the crawl state will be used appropriately.
                    contentID = new Random().Next(1000, int.MaxValue);
                }

                // Only the datastore id, customFilter, maxReturns and contentID reach the
                // provider; page is only logged. The position between pages lives in crawl state
                // keyed by contentID and datastore id.
                crawlReturn = GetCrawlProvider(conn).GetItems(
                    datastore.id,
                    customFilter,
                    maxReturns,
                    contentID);

                // Runs only after GetItems succeeds. If GetItems throws, the random-keyed state is
                // not removed.
                if (IsTestBenchOrPowerTools(crawler))
                {
                    // In the power tools, contentId is alsways the same so we are overwriting it with something unique tied to the current page.
                    // Since we are doing it just to preserve the crawl state, the crawl state is no longer valid in the next run, so we need to clean it up.
                    new CrawlStateStore().RemoveCrawlState(contentID, datastore.id);
                }
            }
            catch (Exception ex)
            {
                // The error result carries no items set here, so the summary logging below is
                // skipped unless CrawlReturn fills items itself.
                crawlReturn = new CrawlReturn
                {
                    error = true,
                    errorMsg = Utilities.CleanString(ex.Message, true, " "),
                };
                _logger.Error("Unhandled exception in DoCrawl.", ex);
            }

            // When items is present, each item is logged at debug level with its ids, last update
            // time and DateTimeKind. The summary count is logged at info level.
            if (crawlReturn.items != null)
            {
                foreach (CrawlReturnItem item in crawlReturn.items)
                {
                    _logger.Debug($"{logPrefix} Returning item: {{isFolder: '{item.isFolder}', id: '{item.id}', subid: '{item.subid}', foldersubid: '{item.foldersubid}', " +
                        $"lastUpdate: '{item.lastUpdate}' {item.lastUpdate.Kind}, deleted: '{item.deleted}'.}}");
                }

                _logger.Info($"{logPrefix} Method ended. Page: '{page}'. Returned '{crawlReturn.items.Length}' items");
            }

            return crawlReturn;
        }

        public override CrawlReturn DoGetChanges(
                ConnectionInfo conn,
                Hashtable customparams,
                string foldersubid,
                DataStoreInfo datastore,
                DataStoreTypeFilter typefilters,
                string customFilter,
                DateTime lastUpdate,
                int maxReturns,
                int crawlID,
                int contentID,
                string crawler)
        {
            CrawlReturn returnValue = new CrawlReturn
            {
            };
            return returnValue;
        }

        public override StringArrayReturn DoGetServers(ConnectionInfo conn, Hashtable customparams)
        {
            return new StringArrayReturn();
        }

        public override SecurityItemReturn DoRealtimeSecurityCheck(ConnectionInfo conn, Hashtable customparams, SecurityItem[] items, string adusername, string[] userids)
        {
            return new SecurityItemReturn();
        }

        public override WebServiceInfo DoGetWebServices()
        {
            return new WebServiceInfo();
        }

        public override ItemReturn DoItemData(
                ConnectionInfo conn,
                Hashtable customparams,
                string id,
                string subid,
                string foldersubid,
                DataStoreInfo datastore,
                DataStoreTypeFilter typefilters,
                int maxFileSize,
                Hashtable allowedExtensions,
                DateTime lastUpdate,
                bool isIncremental,
                int crawlID,
                int contentID,
                string crawler,
                bool getmetadata,
                bool getsecurity,
                bool getfile)
        {
            string logPrefix = "[DoItemData]";
            _logger.Debug($"{logPrefix} Method started. Content ID: '{contentID}', datastore ID: '{datastore.id}', id: '{id}', subid: '{subid}', foldersubid: '{foldersubid}', " +
                $"last update: '{lastUpdate}', is incremental: '{isIncremental}', crawler: '{crawler}', crawl ID: '{crawlID}'.");

            ItemReturn itemReturn;
            try
            {
                // The item id is parsed into a typed id. Any type other than Blob throws, and the
                // outer catch turns this into an error ItemReturn.
                CrawlItemId crawlItemId = new CrawlItemId(id);
                if (crawlItemId.Type != CrawlItemType.Blob)
                {
                    throw new InvalidOperationException("Unsupported crawl item type: " + crawlItemId.Type);
                }
                AzureBlobProvider client = this.GetCrawlProvider(conn);
                AzureBlobTranslator translator = new AzureBlobTranslator();

                try
                {
                    // subid names the blob inside the container given by datastore.id. maxFileSize
                    // is applied only on this path, not on the archived path.
                    BlobResult blob = client.GetItem(datastore.id, subid);
                    itemReturn = translator.TranslateAzureBlobItem(
                        subid,
                        datastore.id,
                        blob.Url,
                        blob,
                        maxFileSize);
                }
                catch (RequestFailedException ex) when (ex.Status == 409)
                {
                    // Archived blobs cannot fetched, we will return information about such items using limited means (no actual blob content is returned)
                    _logger.Info($"{logPrefix} Item with id {id} is archived. Will retrieve metadata.");
                    // A 409 status leads to a second request for the archived blob, and the
                    // translator overload gets only its Properties, so metadata is returned
                    // without content.
                    BlobResult archivedBlob = client.GetArchivedItem(datastore.id, subid);
                    itemReturn = translator.TranslateAzureBlobItem(
                        subid,
                        datastore.id,
                        archivedBlob.Url,
                        archivedBlob.Properties);
                }

                // When Disable Security (conn.customboolparam) is set, isPublic is forced true,
                // whatever the translator set. This happens only when one of the two translations
                // succeeded.
                if (conn.customboolparam)
                {
                    itemReturn.isPublic = true;
                }
            }
            catch (Exception ex)
            {
                // Catches parse failures, provider creation errors, non-409
                // RequestFailedExceptions and any failure of the archived fetch. All of them
                // return an error ItemReturn with no item data.
                _logger.Error($"DoItemData exception: {ex}");
                itemReturn = new ItemReturn
                {
                    error = true,
                    errorMsg = Utilities.CleanString(ex.Message, true, " ")
                };
            }

            return itemReturn;
        }

        /// <summary>
        /// Matches "test" anywhere in the name, ignoring case under the current culture.
        /// "PowerTest" and "testbench" match, while a null or empty crawler does not.
        /// </summary>
        private static bool IsTestBenchOrPowerTools(string crawler) =>
            crawler != null && crawler.IndexOf("test", StringComparison.CurrentCultureIgnoreCase) != -1;

        public override SystemIdentityInfoReturn DoGetUsers(ConnectionInfo conn, Hashtable customparams, string additionalColumns)
        {
            _logger.Info("DoGetUsers started");

            // The elapsed time is used only for the completion log line.
            Stopwatch sw = Stopwatch.StartNew();

            // Get users
            List<GraphUser> users = this.GetSecurityProvider(conn).GetUsers();

            // Pre-populate user cache for security checks
            List<string> userIds = users.Select(u => u.Id).ToList();
            // The ids are cached as returned by Graph, before translation, under this connection's
            // id. The count in the log comes from the translated result.
            this._cacheManager.PopulateUsers(conn.connectionId, userIds);

            // Translate users into search service response objects
            AzureBlobTranslator translator = new AzureBlobTranslator();
            SystemIdentityInfoReturn returnValue = translator.TranslateAzureBlobUsers(users);

            sw.Stop();
            _logger.Info($"DoGetUsers completed (Duration: {sw.ElapsedMilliseconds}ms, User count: {returnValue.items.Length})");
            return returnValue;
        }

        public override SystemIdentityInfoReturn DoGetGroups(ConnectionInfo conn, Hashtable customparams, string additionalColumns)
        {
            _logger.Info("DoGetGroups started");
            Stopwatch sw = Stopwatch.StartNew();

            List<GraphGroup> groups = new List<GraphGroup>();

            // Add a Readers_ group for each selected datastore
            var DSList = customparams["SelectedDataStores"].ToString().Split(new string[] { "!!@@!!" }, StringSplitOptions.None).ToList();
            // customparams must contain "SelectedDataStores", because a missing key gives null and
            // the ToString call throws. "a!!@@!!b" yields "a" and "b", and StringSplitOptions.None
            // keeps empty pieces, so an empty value yields one group named "Readers_".
            foreach (var ds in DSList)
            {
                // The synthetic group uses the same string for id and display name, so datastore
                // "docs" becomes group "Readers_docs".
                GraphGroup group = new GraphGroup
                {
                    Id = "Readers_" + ds,
                    DisplayName = "Readers_" + ds
                };
                groups.Add(group);
            }

            // Get actual groups from Graph (can be none)
            groups.AddRange(this.GetSecurityProvider(conn).GetGroups());

            // Translate the groups into search service response objects
            AzureBlobTranslator translator = new AzureBlobTranslator();
            // The synthetic Readers_ groups pass through the translator with the Graph groups. The
            // two well-known groups below are added afterwards and bypass it.
            var groupsListResult = translator.TranslateAzureBlobGroups(groups).ToList();

            // Directly add the well-known authenticated users groups
            groupsListResult.Add(new SystemIdentityInfo()
            {
                UniqueId = "true",
                Name = "All Authenticated Users",
                Active = true,
                info = new CustomPair[] { new CustomPair("IsWellKnownGroup", "True") }
            });

            // The unique ids "true" and "windows" are fixed strings marked with IsWellKnownGroup,
            // and both are added on every call.
            groupsListResult.Add(new SystemIdentityInfo()
            {
                UniqueId = "windows",
                Name = "authenticated Users",
                Active = true,
                info = new CustomPair[] { new CustomPair("IsWellKnownGroup", "True") }
            });

            // Pre-populate group cache for security checks
            List<string> groupIds = groupsListResult.Select(g => g.UniqueId).ToList();
            // The cached ids cover the Readers_ groups, the Graph groups and both well-known ids,
            // all under this connection's id.
            this._cacheManager.PopulateGroups(conn.connectionId, groupIds);

            sw.Stop();
            _logger.Info($"DoGetGroups completed (Duration: {sw.ElapsedMilliseconds}ms, Group count: {groupsListResult.Count}))");

            // Has no catch, so a Graph failure or a missing SelectedDataStores value propagates to
            // the host.
            return new SystemIdentityInfoReturn { items = groupsListResult.ToArray() };
        }

        public override StringArrayReturn DoGetGroupsUsers(ConnectionInfo conn, Hashtable customparams, string groupId)
        {
            // Member lookup goes through the security provider with the connection id and group
            // id. Failures are not caught here.
            _logger.Info($"DoGetGroupsUsers started for group '{groupId}'");
            Stopwatch sw = Stopwatch.StartNew();

            // Get the group users
            string[] groups = this.GetSecurityProvider(conn).GetGroupUsers(conn.connectionId, groupId);

            // Translate them into the search service response object
            AzureBlobTranslator translator = new AzureBlobTranslator();
            // The member id array becomes a StringArrayReturn, and its values length is logged as
            // the count.
            StringArrayReturn returnValue = translator.ToStringArrayReturn(groups);

            sw.Stop();
            _logger.Info($"DoGetGroupsUsers completed for group '{groupId}' (Duration: {sw.ElapsedMilliseconds}ms, Member group count: {returnValue.values.Length}))");
            return returnValue;
        }

        public override StringArrayReturn DoGetGroupsGroups(ConnectionInfo conn, Hashtable customparams, string groupId)
        {
            _logger.Info($"DoGetGroupsGroups started for group '{groupId}'");
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Get the group groups
                string[] groups = this.GetSecurityProvider(conn).GetGroupGroups(conn.connectionId, groupId);

                // Translate them into the search service response object
                AzureBlobTranslator translator = new AzureBlobTranslator();
                StringArrayReturn returnValue = translator.ToStringArrayReturn(groups);

                sw.Stop();
                _logger.Info($"DoGetGroupsUsers completed for group '{groupId}' (Duration: {sw.ElapsedMilliseconds}ms, Member user count: {returnValue.values.Length})");
                return returnValue;
            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, this one returns the raw exception message
                // without Utilities.CleanString and writes nothing to the log.
                StringArrayReturn returnValue = new StringArrayReturn { error = true, errorMsg = ex.Message };
                return returnValue;
            }
        }

        /// <summary>
        /// A single static logger shared by all instances. It is initialized before any instance is
        /// created, so the constructors and Do methods can use it.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof (DataConnector));
    }
}
