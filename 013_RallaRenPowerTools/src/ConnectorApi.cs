/*
 * Wraps a remote connector web service so the tool can list its metadata, users, groups and
 * datastores, page through crawls and change sets, and fetch one item's properties or bytes. Every
 * public method builds its own proxy with CreateProxy, turns the stored settings into a V4
 * ConnectionInfo with GetConnectionInfo, makes one or two connector calls and maps the reply into
 * the tool's result types. The connector reports failure inside its return object rather than by
 * throwing, and every method except GetDataStores turns that into an ApplicationException carrying
 * the connector's message. Crawl and change methods are paged: the caller passes isFirstPage and,
 * on later calls, the page token from the previous result, and keeps going while moreExist is set.
 * Item methods take their ids from the query string of a crawl URL. The only shared state is the
 * DAL factory, which is used to load the stored connection and content records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DorbeRex.Search.Service.Interfaces;
using System.Collections;
using System.IO;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using RallaRen.PowerTools;
using System.Collections.Specialized;
using System.Web;
using System.Threading;
using DorbeRex.Search.Logging;
using System.Text.RegularExpressions;

namespace RallaRen.PowerTools
{
    // Inside the namespace, so the V4 contract types of IConnector win over their older twins.
    using DorbeRex.Search.Service.Interfaces.V4;

    /// <summary>
    /// Holds no state besides the factory. Each call builds its own proxy and request objects, so
    /// nothing from one call carries over to the next.
    /// </summary>
    public class ConnectorApi
    {
        /// <summary>
        /// Source of the connection and content services. Methods use it to load the stored
        /// WsConnectionItem by ConnectionId and, in the crawl and change methods, the WsContentItem
        /// whose CrawlStartDate becomes the last-update filter.
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// Stores the factory without a null check, so a null factory only shows up when a method
        /// first asks it for a service.
        /// </summary>
        public ConnectorApi(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        /// <summary>
        /// Get the metadata schema.
        /// </summary>
        /// <param name="connectionSettings">Connector settings</param>
        /// <param name="dataStoreId">Selected datastore ID (null if not selected)</param>
        /// <param name="timeout">Timeout in seconds</param>
        public List<Metadata> GetMetadata(ConnectionSettings connectionSettings, string dataStoreId,            
            string dataStoreName, string dataStoreServer, int timeout)
        {
            /* Create a proxy for the remote web service and call it's commands */
            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);            
            // Loads the stored connection record by ConnectionId. The cast throws
            // InvalidCastException if that record is not a WsConnectionItem.
            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            DiscoveryInfo discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(connection.WsDiscoveryXml);

            // Datastore ID filter, to show only the metadata that belong to the datastore
            CustomPair[] dataStoreFilter = !string.IsNullOrEmpty(dataStoreId) ?
                new CustomPair[] { new CustomPair("SelectedDataStores", dataStoreId) } :
                new CustomPair[0];

            // A DataStoreInfo is always sent here, even when dataStoreId is null or empty. The
            // crawl methods instead send null when the connection has no mailboxes or datastores.
            DataStoreInfo dataStore = new DataStoreInfo() { Id=dataStoreId, Name=dataStoreName, Server=dataStoreServer };

            // Trace level is fixed at Debug, and the TraceInfo that comes back is put into the
            // exception text if the call fails.
            DataStoreTypeReturn metadataRet = connector.GetDatastoreTypes(
                GetConnectionInfo(connectionSettings),
                dataStoreFilter,
                dataStore,
                new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug },
                CancellationToken.None);

            // Keyed by the upper-cased property name, so names that differ only in case across
            // types collapse into one entry. The first type that lists a name decides the Type
            // that is shown.
            Dictionary<string, Metadata> properties = new Dictionary<string, Metadata>();

            /* Process the return from the GetDatastoreTypes */
            if (metadataRet.Error)
            {
                // The trace goes into the message because this method returns a plain list and has
                // no result object to carry it.
                throw new ApplicationException("An error has occured! Message: " + metadataRet.ErrorMsg + " Connector internal logging: " + metadataRet.TraceInfo);
            }
            else
            {
                // A reply with no type list gives an empty result rather than an error.
                if (metadataRet.DataStoreTypes == null)
                    return new List<Metadata>();

                /* Add every Metadata Property that is returned for each type. Skip the duplicates. */
                foreach (DataStoreType type in metadataRet.DataStoreTypes)
                    if (type.TypeData != null)
                        foreach (MetaData metaData in type.TypeData)
                        {
                            // The upper-cased name becomes both the key and the displayed name, so
                            // callers never see the connector's own casing.
                            string metadataName = metaData.PropertyName.ToUpper();
                            if (!properties.ContainsKey(metadataName))
                            {
                                string defaultValueType = metaData.DataType.ToString();
                                // The type text is the DataType's ToString, with " (MULTI)"
                                // appended for multi-value properties.
                                if (metaData.IsMultiValue)
                                    defaultValueType += " (MULTI)";
                                properties.Add(metadataName, new Metadata()
                                {
                                    Name = metadataName,
                                    Type = defaultValueType,
                                });
                            }
                        }


                /* Sort metadata in alphabetical order and return the list */
                return properties.Values.OrderBy(m => m.Name).ToList();
            }
        }

        /// <summary>
        /// Fetch all users from the remote server 
        /// </summary>
        /// <param name="connectionSettings"></param>
        public GetUsersResult GetUsers(ConnectionSettings connectionSettings, int timeout)
        {
            GetUsersResult returnObj = new GetUsersResult();

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);
            // Empty selection: users are requested without a datastore filter.
            CustomPair[] selectedDatastores = new CustomPair[0];
            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // Only one call is made, starting from SyncToken.Empty. The result therefore lists the
            // items of that single returned page.
            SystemIdentityInfoPageReturn usersPageReturn = connector.GetUsers(GetConnectionInfo(connectionSettings), selectedDatastores, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, SyncToken.Empty, CancellationToken.None);

            // Trace is copied before the error check. On failure, though, the exception carries
            // only the connector's message.
            returnObj.Trace = usersPageReturn.TraceInfo;

            // The null-conditional keeps a missing ErrorDetails from throwing here. The message
            // then reads "Connector error: " with nothing after it.
            if (usersPageReturn.HasError)
                throw new ApplicationException(string.Format("Connector error: {0}", usersPageReturn.ErrorDetails?.ErrorMessage));

            
            List<User> retUsers = new List<User>();
            User user;

            foreach (SystemIdentityInfo systemIdentity in usersPageReturn.Items)
            {
                // Active is copied as-is, so inactive identities are still listed. Info starts as
                // an empty list so callers get a non-null list even when the connector sends none.
                user = new User()
                {
                    Id=systemIdentity.UniqueId,
                    Name=systemIdentity.Name,
                    Info = new List<Info>(),
                    Active = systemIdentity.Active
                };
                
                // Info is optional
                if (systemIdentity.Info != null)
                {
                    foreach (CustomPair pair in systemIdentity.Info)
                        user.Info.Add(new Info() { Name = pair.key, Value = pair.value });
                }

                retUsers.Add(user);
            }

            // Sorted with the default string comparer, so identities with a null Name come first.
            returnObj.Users = retUsers.OrderBy(u => u.Name).ToList();            

            return returnObj;
        }

        /// <summary>
        /// Fetch all groups from the remote server 
        /// </summary>
        /// <param name="connectionSettings"></param>
        public GetGroupsResult GetGroups(ConnectionSettings connectionSettings, string dataStoreId, int timeout)
        {
            GetGroupsResult returnObj = new GetGroupsResult();

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            // Datastore ID filter, to show only the groups that belong to the datastore
            CustomPair[] dataStoreFilter = !string.IsNullOrEmpty(dataStoreId) ?
                new CustomPair[] { new CustomPair("SelectedDataStores", dataStoreId) } :
                new CustomPair[0];

            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // Unlike GetUsers, groups are restricted to the selected datastore when an id is
            // given.
            SystemIdentityInfoPageReturn groupsPageReturn = connector.GetGroups(GetConnectionInfo(connectionSettings), dataStoreFilter, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, SyncToken.Empty, CancellationToken.None);

            // Trace is kept on the result before the error check, as in GetUsers.
            returnObj.Trace = groupsPageReturn.TraceInfo;

            if (groupsPageReturn.HasError)
                throw new ApplicationException(string.Format("Connector error: {0}", groupsPageReturn.ErrorDetails.ErrorMessage));
            
            List<Group> retGroups = new List<Group>();
            Group group;

            foreach (SystemIdentityInfo systemIdentity in groupsPageReturn.Items)
            {
                group = new Group()
                {
                    Id = systemIdentity.UniqueId,
                    Name = systemIdentity.Name,
                    Info = new List<Info>(),
                    Active = systemIdentity.Active
                };

                // Info is optional
                if (systemIdentity.Info != null)
                {
                    foreach (CustomPair pair in systemIdentity.Info)
                        group.Info.Add(new Info() { Name = pair.key, Value = pair.value });
                }

                retGroups.Add(group);
            }

            // Same ordering rule as for users: the default string comparer, with null names first.
            returnObj.Groups = retGroups.OrderBy(g => g.Name).ToList();            

            return returnObj;
        }

        /// <summary>
        /// Lists the datastores the connector exposes. It uses CreateProxy's default 30-second
        /// timeout and makes a single call.
        /// </summary>
        public List<DataStore> GetDataStores(ConnectionSettings connectionSettings)
        {
            List<DataStore> retVal = new List<DataStore>();

            IConnector connector = CreateProxy(connectionSettings);
            CustomPair[] selectedDatastores = new CustomPair[0];
            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // Only the connection info, an empty datastore selection and Debug tracing are set.
            // The remaining arguments are null or false.
            DataStoreInfoReturn result = connector.GetAvailableDatastores(
                GetConnectionInfo(connectionSettings), 
                selectedDatastores, 
                null,
                null, 
                null,
                null, 
                false, 
                new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }
                );

            // Only Id, Name and Server are kept from each returned DataStoreInfo, in the order the
            // connector sent them.
            foreach (DataStoreInfo datastore in result.DataStores)
                retVal.Add(new DataStore() { Id = datastore.Id, Name = datastore.Name, Server = datastore.Server });

            return retVal;
        }

        /// <summary>
        /// Returns the users member of a group
        /// </summary>
        /// <param name="connectionSettings"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public GroupMembers GetGroupUsers(ConnectionSettings connectionSettings, string groupId, string dataStoreIds, int timeout)
        {
            GroupMembers returnObj = new GroupMembers();

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            // Datastore ID filter, to show only the members that belong to the datastore

            CustomPair[] dataStoreFilter = !string.IsNullOrEmpty(dataStoreIds) ?
                new CustomPair[] { new CustomPair("SelectedDataStores", dataStoreIds) } :
                new CustomPair[0];

            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // dataStoreIds is sent as one SelectedDataStores value without splitting, so any list
            // format inside it is passed straight to the connector.
            StringArrayReturn sar = connector.GetGroupsUsers(GetConnectionInfo(connectionSettings), dataStoreFilter, groupId, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, CancellationToken.None);

            returnObj.Trace = sar.TraceInfo;

            if (sar.Error)
                throw new ApplicationException(string.Format("Connector error: {0}", sar.ErrorMsg));

            // Member ids come back as plain strings and are sorted with the culture-aware default
            // comparer.
            returnObj.MemberUsers = sar.Values.OrderBy(u=>u).ToList();

            return returnObj;
        }

        /// <summary>
        /// Returns the groups member of a group
        /// </summary>
        /// <param name="connectionSettings"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public GroupMembers GetGroupGroups(ConnectionSettings connectionSettings, string groupId, string dataStoreIds, int timeout)
        {
            GroupMembers returnObj = new GroupMembers();

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            // Datastore ID filter, to show only the members that belong to the datastore

            CustomPair[] dataStoreFilter = !string.IsNullOrEmpty(dataStoreIds) ?
                new CustomPair[] { new CustomPair("SelectedDataStores", dataStoreIds) } :
                new CustomPair[0];

            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // Same request shape as GetGroupUsers, but it asks for the groups nested in groupId.
            StringArrayReturn sar = connector.GetGroupsGroups(GetConnectionInfo(connectionSettings), dataStoreFilter, groupId, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, CancellationToken.None);

            returnObj.Trace = sar.TraceInfo;

            if (sar.Error)
                throw new ApplicationException(string.Format("Connector error: {0}", sar.ErrorMsg));
            
            returnObj.MemberGroups = sar.Values.OrderBy(g=>g).ToList();

            return returnObj;
        }

        /// <summary>
        /// Returns the users and groups member of a group
        /// </summary>
        /// <param name="connectionSettings"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public GroupMembers GetGroupMembers(ConnectionSettings connectionSettings, string groupId)
        {
            // Makes two calls with no datastore filter and the default 30-second timeout: users
            // first, then groups. If the second call fails, the exception is thrown and the users
            // already read are not returned.
            GroupMembers returnObj = new GroupMembers();

            IConnector connector = CreateProxy(connectionSettings);
            CustomPair[] selectedDatastores = new CustomPair[0];
            WsConnectionItem connection = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            StringArrayReturn sar = connector.GetGroupsUsers(GetConnectionInfo(connectionSettings), selectedDatastores, groupId, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, CancellationToken.None);

            // Trace is taken from the users call only; the groups call's trace is not kept.
            returnObj.Trace = sar.TraceInfo;

            if (sar.Error)
                throw new ApplicationException(string.Format("Connector error: {0}", sar.ErrorMsg));

            returnObj.MemberUsers = sar.Values.OrderBy(u => u).ToList();

            // The same proxy and connection info are reused for the second request.
            sar = connector.GetGroupsGroups(GetConnectionInfo(connectionSettings), selectedDatastores, groupId, new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Debug }, CancellationToken.None);

            if (sar.Error)
                throw new ApplicationException(string.Format("Connector error: {0}", sar.ErrorMsg));

            returnObj.MemberGroups = sar.Values.OrderBy(g => g).ToList();
                        
            return returnObj;
        }

        /// <summary>
        /// Fetches one page of a full or incremental crawl. On the first call, isFirstPage is true,
        /// and incremental crawls start from initialSyncToken. Later calls set isFirstPage to false
        /// and pass the pageToken from the previous CrawlData, and the caller keeps calling while
        /// moreExist is true.
        /// </summary>
        public CrawlData GetCrawlData(ConnectionSettings connectionSettings, ContentSettings contentSettings, string folderSubId, 
            string pageToken, int? maxReturns, bool isIncremental, string dataStoreId, string dataStoreName, string dataStoreServer,
            string initialSyncToken, bool isFirstPage, int timeout)
        {
            // items starts empty so a page without items still returns a non-null list.
            CrawlData returnObj = new CrawlData { items = new List<CrawlItem>() };

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            DorbeRex.Search.Service.Interfaces.V4.ConnectionInfo connectionInfo = GetConnectionInfo(connectionSettings);
            // MaxReturns falls back to 20000 when the caller passes null; for example, maxReturns
            // 500 sends "500". The filter pair is sent with an empty value.
            CustomPair[] customParameters = new CustomPair[2] {
                new CustomPair() { key = "SPWCONTENTFILTER", value = "" },
                new CustomPair() { key = "MaxReturns", value = (maxReturns ?? 20000).ToString() }
                };

            DataStoreTypeFilter dataStoreFilter = GetDatastoreTypeFilter(contentSettings);

            WsConnectionItem connectionItem = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            // int.Parse throws FormatException if ContentId is not numeric. The content record
            // supplies the CrawlStartDate used as the last-update filter.
            WsContentItem contentItem = (WsContentItem)_dalServiceFactory.GetContentService().Get(int.Parse(contentSettings.ContentId));

            DataStoreInfo dataStore = null;
            // A DataStoreInfo is sent only for mailbox or datastore connections; otherwise
            // DataStore stays null.
            if (connectionSettings.MailBoxes || connectionSettings.DataStores)
            {
                dataStore = new DataStoreInfo()
                {
                    Id = dataStoreId,
                    Name = dataStoreName,
                    Server = dataStoreServer
                };
            }

            // CrawlId 0 and PreviousCrawlStartTime at DateTime.MinValue are fixed values. The only
            // date limit sent comes from LastUpdateFilter below.
            CrawlRequestDetails crawlRequestDetails = new CrawlRequestDetails()
            {
                Connection = connectionInfo,
                ContentSourceId = int.Parse(contentSettings.ContentId),
                Crawler = "test",
                CrawlId = 0,
                CustomParameters = customParameters,
                DataStore = dataStore,
                FolderSubId = folderSubId,
                PreviousCrawlStartTime = DateTime.MinValue
            };

            // MaxFileSize is given in megabytes and converted to bytes: 10 becomes 10*1024*1024 =
            // 10485760. The empty AllowedExtensions array sets no extension list.
            CrawlRequestFilters crawlRequestFilters = new CrawlRequestFilters()
            {
                DataStoreTypeFilter = dataStoreFilter,
                AllowedExtensions = new string[0],
                LastUpdateFilter = contentItem.CrawlStartDate,
                MaxFileSize = (contentSettings.MaxFileSize*1024*1024)
            };

            // Crawl and item calls trace at Info level, while the listing calls above use Debug.
            CommonRequestParameters commonRequestParameters = new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info };
            
            ServiceAdditionalConnectionFields additionalConnectionParameters = new ServiceAdditionalConnectionFields();
            DiscoveryInfo discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(connectionItem.WsDiscoveryXml);

            // A first page starts from initialSyncToken, or an empty token when that is null.
            // Later pages resume from pageToken. FullCrawlFirstPage takes no token, so on a full
            // first page this value is not sent.
            SyncToken syncToken = isFirstPage ? new SyncToken(initialSyncToken ?? "") : new SyncToken(pageToken);

            CrawlReturn crawlResults;
            // The four connector calls cover the combinations of full or incremental with first or
            // next page.
            if (isIncremental)
            {
                if (isFirstPage)
                    crawlResults = connector.IncrementalCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, syncToken, CancellationToken.None);
                else
                    crawlResults = connector.IncrementalCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, syncToken, CancellationToken.None);
            }
            else
            {
                if (isFirstPage)
                {
                    FullCrawlFirstPageReturn fullReturn = connector.FullCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, CancellationToken.None);
                    crawlResults = fullReturn;
                    // Only a full first page carries AdditionalChangesFirstSyncToken. It is
                    // returned as additionalChangesFirstSyncToken, and other page kinds leave that
                    // field unset.
                    returnObj.additionalChangesFirstSyncToken = fullReturn.AdditionalChangesFirstSyncToken.ToString();
                } else
                {
                    crawlResults = connector.FullCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, syncToken, CancellationToken.None);
                }
            }

            returnObj.Trace = crawlResults.TraceInfo;

            if (crawlResults.HasError)
                throw new ApplicationException(string.Format("Connector error: {0}", crawlResults.ErrorDetails.ErrorMessage));

            // NextSyncToken becomes the pageToken for the caller's next request, and moreExist
            // tells it whether to make one.
            returnObj.pageToken = crawlResults.NextSyncToken.ToString();
            returnObj.moreExist = crawlResults.MoreExist;
            // A null Items list yields an empty page rather than an error.
            if (crawlResults.Items != null)
            {
                foreach (CrawlReturnItem crawlItem in crawlResults.Items)
                {
                    // LastUpdate is formatted by Util.DateTimeToString. Unlike GetChanges, the
                    // change indicator is copied here but the extension is not.
                    returnObj.items.Add(new CrawlItem()
                    {
                        id = crawlItem.Id,
                        subid = crawlItem.SubId,
                        isFolder = crawlItem.IsFolder,
                        deleted = crawlItem.Deleted,
                        encodeid = crawlItem.Encodeid,
                        foldersubid = crawlItem.FolderSubId,
                        datastoretypeid = crawlItem.DataStoreTypeId,
                        lastUpdate = Util.DateTimeToString(crawlItem.LastUpdate),
                        changeIndicator = crawlItem.ChangeIndicator
                    });
                }
            }

            return returnObj;
        }

        /// <summary>
        /// Maps the tool's TypeFilterMode onto the connector's filter enum and copies the selected
        /// type ids. A mode not named in the switch leaves FilterAction at its default value.
        /// </summary>
        private DataStoreTypeFilter GetDatastoreTypeFilter(ContentSettings contentSettings)
        {
            DataStoreTypeFilter filter = new DataStoreTypeFilter();
            // The type list is copied for every mode, so with IncludeAll the connector still
            // receives it alongside the action.
            filter.DataStoreTypes = contentSettings.TypeFilter.ToArray();
            switch (contentSettings.TypeFilterMode)
            {
                case TypeFilterMode.IncludeAll:
                    filter.FilterAction = DataStoreTypeFilterEnum.IncludeAll;
                    break;

                case TypeFilterMode.ExcludeTheFollowing:
                    filter.FilterAction = DataStoreTypeFilterEnum.ExcludeOnly;
                    break;

                case TypeFilterMode.IncludeOnlyTheFollowing:
                    filter.FilterAction = DataStoreTypeFilterEnum.IncludeOnly;
                    break;
            }

            return filter;
        }

        /// <summary>
        /// Fetches one page of additional changes, paged like GetCrawlData through isFirstPage,
        /// initialSyncToken and pageToken. The datastore is sent without a server because this
        /// method takes no server argument.
        /// </summary>
        public CrawlData GetChanges(ConnectionSettings connectionSettings, ContentSettings contentSettings, string folderSubId,
            string pageToken, int? maxReturns, string dataStoreId, string dataStoreName, string initialSyncToken, bool isFirstPage, int timeout)
        {
            CrawlData returnObj = new CrawlData { items = new List<CrawlItem>() };

            DorbeRex.Search.Service.Interfaces.V4.ConnectionInfo connectionInfo = GetConnectionInfo(connectionSettings);
            CustomPair[] customParameters = new CustomPair[2] {
                new CustomPair() { key = "SPWCONTENTFILTER", value = "" },
                new CustomPair() { key = "MaxReturns", value = (maxReturns ?? 20000).ToString() }
                };

            DataStoreTypeFilter dataStoreFilter = GetDatastoreTypeFilter(contentSettings);

            // Loaded for its CrawlStartDate; the int.Parse of ContentId throws on a non-numeric
            // id, as in GetCrawlData.
            WsContentItem contentItem = (WsContentItem)_dalServiceFactory.GetContentService().Get(int.Parse(contentSettings.ContentId));

            DataStoreInfo dataStore = null;
            // Same mailbox-or-datastore rule as the crawl method, with Server always null.
            if (connectionSettings.MailBoxes || connectionSettings.DataStores)
                dataStore = new DataStoreInfo() { Id = dataStoreId, Name = dataStoreName, Server=null};

            CrawlRequestDetails crawlRequestDetails = new CrawlRequestDetails()
            {
                Connection = connectionInfo,
                ContentSourceId = int.Parse(contentSettings.ContentId),
                Crawler = "test",
                CrawlId = 0,
                CustomParameters = customParameters,
                DataStore = dataStore,
                FolderSubId = folderSubId,
                PreviousCrawlStartTime = DateTime.MinValue
            };

            // Change filters carry only the type filter and the last-update date: there are no
            // allowed extensions or file-size limit as in a crawl.
            AdditionalChangesRequestFilters crawlRequestFilters = new AdditionalChangesRequestFilters()
            {
                CustomFilter = null,
                DataStoreTypeFilter = dataStoreFilter,
                LastUpdateFilter = contentItem.CrawlStartDate //set to the last full or incremental crawl date with this custom content source
            };

            CommonRequestParameters commonRequestParameters = new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info };

            WsConnectionItem connectionItem = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            ServiceAdditionalConnectionFields additionalConnectionParameters = new ServiceAdditionalConnectionFields();
            DiscoveryInfo discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(connectionItem.WsDiscoveryXml);

            // Same first/next token choice as in GetCrawlData.
            SyncToken syncToken = isFirstPage ? new SyncToken(initialSyncToken ?? "") : new SyncToken(pageToken);

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            customParameters[0] = new CustomPair() { key = "SPWCONTENTFILTER", value = "" };

            CrawlReturn crawlResults;
            // Change sets have only first and next pages; there is no full or incremental split.
            if (isFirstPage)
                crawlResults = connector.GetAdditionalChangesFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, syncToken, CancellationToken.None);
            else
                crawlResults = connector.GetAdditionalChangesNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, syncToken, CancellationToken.None);


            returnObj.Trace = crawlResults.TraceInfo;

            if (crawlResults.HasError)
            {
                // An empty or null error message is replaced by a fixed text, so the exception
                // never reads blank.
                string msg = string.IsNullOrEmpty(crawlResults.ErrorDetails.ErrorMessage) ? "The connector failed with an unspecified error" :
                    "The connector returned the following error: " + crawlResults.ErrorDetails.ErrorMessage;
                throw new ApplicationException(msg);
            }

            returnObj.pageToken = crawlResults.NextSyncToken.ToString();
            returnObj.moreExist = crawlResults.MoreExist;
            // Null Items is treated as an empty sequence. Here the extension is copied but the
            // change indicator is not.
            foreach (CrawlReturnItem crawlItem in crawlResults.Items ?? Enumerable.Empty<CrawlReturnItem>())
            {
                returnObj.items.Add(new CrawlItem()
                {
                    id = crawlItem.Id,
                    subid = crawlItem.SubId,
                    isFolder = crawlItem.IsFolder,
                    deleted = crawlItem.Deleted,
                    encodeid = crawlItem.Encodeid,
                    extension = crawlItem.Extension,
                    foldersubid = crawlItem.FolderSubId,
                    datastoretypeid = crawlItem.DataStoreTypeId,
                    lastUpdate = Util.DateTimeToString(crawlItem.LastUpdate),
                });
            }
            
            return returnObj;
        }

        /// <summary>
        /// Fetches one item's security, metadata and raw data using the ids in a crawl URL. It
        /// returns them as name/value properties, HTML-encoded for display and sorted by name.
        /// </summary>
        public ItemData GetItemData(ConnectionSettings connectionSettings, ContentSettings contentSettings, 
            string crawlUrl, string dataStoreId, string dataStoreName, string dataStoreServer, bool urlFromCrawlLog, int timeout)
        {
            ItemData returnObj = new ItemData { Properties = new List<Property>() };

            IConnector connector = CreateProxy(connectionSettings, timeout: timeout);

            // The whole URL is URL-decoded before parsing, so encoded separators become real ones.
            // For example, "id=a%26b" turns into "id=a&b" and then parses as id=a plus a key b.
            // The Uri constructor throws UriFormatException unless the result is an absolute URI.
            Uri uri = new Uri(HttpUtility.UrlDecode(crawlUrl));
            NameValueCollection parameters = HttpUtility.ParseQueryString(uri.Query);

            foreach (string key in parameters.AllKeys)
            {
                string paramValue = parameters[key];
                // Crawl log URLs can contain spaces that are not part of the ids, so every space
                // is removed. URLs from other sources are HTML-decoded instead, because they may
                // carry entities such as &amp;.
                if (urlFromCrawlLog)
                    paramValue = paramValue.Replace(" ", ""); // Remove spaces from title
                else
                    paramValue = HttpUtility.HtmlDecode(paramValue);
                // Setting an existing key only replaces its value, so the loop over AllKeys is
                // unaffected.
                parameters[key] = paramValue;
            }

            ConnectionInfo connectionInfo = GetConnectionInfo(connectionSettings);

            // Unlike the crawl calls, the item request sends the content settings' CustomFilter as
            // this pair's value.
            CustomPair[] customParameters = new CustomPair[1] {
                new CustomPair() { key = "SPWCONTENTFILTER", value = contentSettings.CustomFilter }
                };

            // Find the dataStore if one is needed
            DataStoreInfo dataStore = null;
            // Mailbox connections resolve the datastore from the fid query value through
            // ConnectorFrameworkApi, and a missing or empty fid leaves DataStore null. Datastore
            // connections use the values the caller passed.
            if (connectionSettings.MailBoxes)
            {
                if (parameters.AllKeys.Contains("fid") && !string.IsNullOrEmpty(parameters["fid"]))
                    dataStore = ConnectorFrameworkApi.GetDataStoreInfo(parameters["fid"]);
            }
            else if (connectionSettings.DataStores)
            {
                dataStore = new DataStoreInfo() { Id = dataStoreId, Name = dataStoreName, Server = dataStoreServer };
            }

            DataStoreTypeFilter dataStoreFilter = GetDatastoreTypeFilter(contentSettings);

            WsConnectionItem connectionItem = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            CommonRequestParameters commonRequestParameters = new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info };
            ServiceAdditionalConnectionFields additionalConnectionParameters = new ServiceAdditionalConnectionFields();
            CommonRequestParameters commonParameters = new CommonRequestParameters();
            DiscoveryInfo discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(connectionItem.WsDiscoveryXml);

            // Security, metadata and raw data are requested together, so every property below
            // comes from the single ItemReturn.
            FetchTypeFlags fetchTypeFlags = FetchTypeFlags.Security | FetchTypeFlags.Metadata | FetchTypeFlags.RawData;
            // ContentSourceId and CrawlId are fixed at 1 here. The ids come from the query keys
            // fsubid, id and subid, and a key that is absent gives null.
            ItemDataRequestDetails itemDataRequestDetails = new ItemDataRequestDetails()
            {
                Connection = connectionInfo,
                ContentSourceId = 1,
                Crawler = "test",
                CrawlId = 1,
                CustomParameters = customParameters,
                DataStore = dataStore,
                FetchType = fetchTypeFlags,
                FolderSubId = parameters["fsubid"],
                Id = parameters["id"],
                IsIncremental = false,
                PreviousCrawlStartTime = DateTime.UtcNow,
                Subid = parameters["subid"]
            };

            // The date filter here is the content settings' own CrawlStartDate, not the stored
            // content record's as in the crawl methods.
            CrawlRequestFilters crawlRequestFilters = new CrawlRequestFilters()
            {
                AllowedExtensions = new string[0],
                CustomFilter = null,
                DataStoreTypeFilter = dataStoreFilter,
                LastUpdateFilter = contentSettings.CrawlStartDate,
                MaxFileSize = (contentSettings.MaxFileSize*1024*1024)
            };

            // This call takes no sync token or cancellation token.
            ItemReturn itemReturn = connector.ItemData(itemDataRequestDetails, commonRequestParameters, crawlRequestFilters);

            returnObj.Trace = itemReturn.TraceInfo;

            // Failure is detected by a non-empty error message. Only when there is none does
            // NotFound raise its own exception.
            if (!string.IsNullOrEmpty(itemReturn.ErrorDetails?.ErrorMessage))
                throw new ApplicationException(string.Format("Connector error: {0}", itemReturn.ErrorDetails.ErrorMessage));
            else if (itemReturn.NotFound)
                throw new ApplicationException(string.Format("Item was not found. (ItemReturn.notFound = true)"));

            // Each fixed field goes through PropertyToString, which HTML-encodes it and writes
            // null as the text "null".
            returnObj.Properties.Add(new Property() { Name = "author", Value = PropertyToString(itemReturn.Author) });
            returnObj.Properties.Add(new Property() { Name = "container", Value = PropertyToString(itemReturn.Container) });

            returnObj.Properties.Add(new Property() { Name = "dataStoreTypeID", Value = PropertyToString(itemReturn.DataStoreTypeID) });
            returnObj.Properties.Add(new Property() { Name = "dataStoreTypeName", Value = PropertyToString(itemReturn.DataStoreTypeName) });
            // Both entries show the same ErrorDetails message. After the check above it is null or
            // empty, so they read "null" or an empty string.
            returnObj.Properties.Add(new Property() { Name = "error", Value = PropertyToString(itemReturn.ErrorDetails?.ErrorMessage) });
            returnObj.Properties.Add(new Property() { Name = "errorMsg", Value = PropertyToString(itemReturn.ErrorDetails?.ErrorMessage) });
            returnObj.Properties.Add(new Property() { Name = "fileExtension", Value = PropertyToString(itemReturn.FileExtension) });
            returnObj.Properties.Add(new Property() { Name = "fileRetType", Value = PropertyToString(itemReturn.FileRetType) });
            returnObj.Properties.Add(new Property() { Name = "isPublic", Value = PropertyToString(itemReturn.IsPublic) });
            returnObj.Properties.Add(new Property() { Name = "lastUpdateDate", Value = PropertyToString(itemReturn.LastUpdateDate) });
            returnObj.Properties.Add(new Property() { Name = "notFound", Value = PropertyToString(itemReturn.NotFound) });
            returnObj.Properties.Add(new Property() { Name = "title", Value = PropertyToString(itemReturn.Title) });
            returnObj.Properties.Add(new Property() { Name = "url", Value = PropertyToString(itemReturn.Url) });


            // Each permission becomes one line "IdentityId (IdentityType): AccessType"; the lines
            // are joined with newlines and the whole text is HTML-encoded once.
            string permissionsXml = HttpUtility.HtmlEncode(string.Join("\n", itemReturn.Permissions.Select(p => string.Format("{0} ({1}): {2}", p.IdentityId, p.IdentityType, p.AccessType)).ToArray()));
            returnObj.Properties.Add(new Property() { Name = "permissions", Value = permissionsXml});

            if (itemReturn.Metadata != null)
            {
                // The name is shown as metadata["NAME"] with the property name HTML-encoded. The
                // value is rendered by MetadataToString and then HTML-encoded.
                foreach (MetaDataValue metadata in itemReturn.Metadata)
                    returnObj.Properties.Add(new Property() { Name = string.Format("metadata[\"{0}\"]", HttpUtility.HtmlEncode(metadata.PropertyName)), Value = HttpUtility.HtmlEncode(MetadataToString(metadata)) });
            }

            // Sorting by name places the metadata[...] entries among the fixed field names by
            // ordinary string order.
            returnObj.Properties = returnObj.Properties.OrderBy(p => p.Name).ToList();

            return returnObj;
        }

        /// <summary>
        /// Returns the item's raw bytes and a file name built from its title or id plus its
        /// extension. The proxy timeout is fixed at 30 seconds here.
        /// </summary>
        public byte[] GetItemContent(ConnectionSettings connectionSettings, ContentSettings contentSettings, 
            string crawlUrl, bool urlFromCrawlLog, out string fileName)
        {
            ItemData returnObj = new ItemData { Properties = new List<Property>() };

            IConnector connector = CreateProxy(connectionSettings, timeout: 30);

            Uri uri = new Uri(crawlUrl);
            // Unlike GetItemData, only the query is decoded, and it is re-escaped before parsing.
            // For example, "?id=a b" becomes "?id=a%20b" and parses back to id "a b".
            // EscapeUriString leaves & and = alone, so the pairs still split.
            NameValueCollection parameters = HttpUtility.ParseQueryString(Uri.EscapeUriString(HttpUtility.UrlDecode(uri.Query)));

            foreach (string key in parameters.AllKeys)
            {
                string paramValue = parameters[key];
                if (urlFromCrawlLog)
                    paramValue = paramValue.Replace(" ", ""); // Remove spaces from title
                else
                    paramValue = HttpUtility.HtmlDecode(paramValue);
                parameters[key] = paramValue;
            }

            ConnectionInfo connectionInfo = GetConnectionInfo(connectionSettings);

            // The filter pair is sent empty here, whereas GetItemData sends
            // contentSettings.CustomFilter.
            CustomPair[] customParameters = new CustomPair[1] {
                new CustomPair() { key = "SPWCONTENTFILTER", value = "" }
                };

            // Find the dataStore if one is needed
            DataStoreInfo dataStore = null;
            // Mailbox connections resolve fid as in GetItemData. Otherwise, any fid key that is
            // present is sent as a DataStoreInfo with only Id set, even when its value is empty.
            if (connectionSettings.MailBoxes)
            {
                if (parameters.AllKeys.Contains("fid") && !string.IsNullOrEmpty(parameters["fid"]))
                    dataStore = ConnectorFrameworkApi.GetDataStoreInfo(parameters["fid"]);
            } else if (parameters.AllKeys.Contains("fid"))
                dataStore = new DataStoreInfo() { Id = parameters["fid"] };

            DataStoreTypeFilter dataStoreFilter = GetDatastoreTypeFilter(contentSettings);

            WsConnectionItem connectionItem = (WsConnectionItem)_dalServiceFactory.GetConnectionService().Get(connectionSettings.ConnectionId);
            CommonRequestParameters commonRequestParameters = new CommonRequestParameters() { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info };
            ServiceAdditionalConnectionFields additionalConnectionParameters = new ServiceAdditionalConnectionFields();
            DiscoveryInfo discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(connectionItem.WsDiscoveryXml);

            FetchTypeFlags fetchTypeFlags = FetchTypeFlags.Security | FetchTypeFlags.Metadata | FetchTypeFlags.RawData;

            ItemDataRequestDetails itemDataRequestDetails = new ItemDataRequestDetails()
            {
                Connection = connectionInfo,
                ContentSourceId = 1,
                Crawler = "test",
                CrawlId = 1,
                CustomParameters = customParameters,
                DataStore = dataStore,
                FetchType = fetchTypeFlags,
                FolderSubId = parameters["fsubid"],
                Id = parameters["id"],
                IsIncremental = false,
                PreviousCrawlStartTime = DateTime.UtcNow,
                Subid = parameters["subid"]
            };

            CrawlRequestFilters crawlRequestFilters = new CrawlRequestFilters()
            {
                AllowedExtensions = new string[0],
                CustomFilter = null,
                DataStoreTypeFilter = dataStoreFilter,
                LastUpdateFilter = contentSettings.CrawlStartDate,
                MaxFileSize = (contentSettings.MaxFileSize * 1024 * 1024)
            };

            // Same request as GetItemData, but only the error text, file data, title and extension
            // of the reply are used.
            ItemReturn itemReturn = connector.ItemData(itemDataRequestDetails, commonRequestParameters, crawlRequestFilters);
            returnObj.Trace = itemReturn.TraceInfo;

            // Unlike GetItemData, NotFound is not checked here; only a non-empty error message
            // counts as failure.
            if (!string.IsNullOrEmpty(itemReturn.ErrorDetails?.ErrorMessage))
                throw new ApplicationException(string.Format("Connector error: {0}", itemReturn.ErrorDetails?.ErrorMessage));
            // A NoFile return has no bytes in the response, so only inline data can be returned
            // to the caller.
            if (itemReturn.FileRetType == FileReturnType.NoFile || itemReturn.FileData == null) throw new Exception("No file data");

            // A non-empty title is preferred, with the id query value as the fallback. For
            // example, title "Q3 report.docx" with extension ".docx" loses its extension in
            // CleanupFileName, and "docx" is added back after a dot, giving "Q3 report.docx".
            fileName = !string.IsNullOrEmpty(itemReturn.Title) ? itemReturn.Title : parameters["id"];
            fileName = CleanupFileName(fileName);
            fileName = string.Format("{0}.{1}", fileName, itemReturn.FileExtension.TrimStart(new char[] { '.' }));
            return itemReturn.FileData;

        }

        /// <summary>
        /// Removes every character that is invalid in a file name or a path, then drops everything
        /// from the last dot on. For example, "a/b.txt" gives "ab", and "v1.2 notes" gives "v1".
        /// </summary>
        private string CleanupFileName(string itemId)
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

            // Escaped so each invalid character is matched literally inside the character class.
            Regex r = new Regex("[" + Regex.Escape(invalidChars) + "]");

            return Path.GetFileNameWithoutExtension(r.Replace(itemId, string.Empty));
        }


        /// <summary>
        /// Renders a value for display. Null becomes the text "null", and other scalars use
        /// ToString. Any other IEnumerable is joined with ", ", so a string array {"a","b"} gives
        /// "a, b". Both non-null results are HTML-encoded.
        /// </summary>
        private string PropertyToString(object propValue)
        {
            if (propValue == null)
                return "null";
            else if (propValue is IEnumerable && !(propValue is string))
            {
                StringBuilder sb = new StringBuilder();

                foreach (object item in (IEnumerable)propValue)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");

                    sb.Append(item.ToString());
                }

                return HttpUtility.HtmlEncode(sb.ToString());
            }
            else
            {
                return HttpUtility.HtmlEncode(propValue.ToString());
            }
        }

        /// <summary>
        /// Multi-value Date, Integer and Double values must arrive as typed arrays, or the cast
        /// throws. String accepts either a single value or a string array, and null becomes an empty
        /// string. Types not listed here are shown as empty.
        /// </summary>
        private string MetadataToString(MetaDataValue metadata)
        {
            switch (metadata.DataType)
            {
                // A single date is formatted by Util.DateTimeToString. Multi-value dates use
                // DateTime's own ToString through string.Join, so the two can look different.
                case MetaDataTypeEnum.Date:
                    return !metadata.IsMultiValue ? Util.DateTimeToString((DateTime)metadata.Value)
                        : string.Join(", ", (DateTime[])metadata.Value);

                case MetaDataTypeEnum.Integer:
                    return !metadata.IsMultiValue ? metadata.Value.ToString()
                        : string.Join(", ", (int[])metadata.Value);

                // ToString follows the current culture, so 1.5 may show as "1,5".
                case MetaDataTypeEnum.Double:
                    return !metadata.IsMultiValue ? metadata.Value.ToString()
                        : string.Join(", ", (double[])metadata.Value);

                case MetaDataTypeEnum.String:
                    // Single value "x" gives "x", and a multi-value string[] {"x","y"} gives "x,
                    // y". A multi-value entry that is not a string[] falls back to its ToString.
                    return !metadata.IsMultiValue || !(metadata.Value is string[]) ?
                        (metadata.Value ?? "").ToString() :
                        string.Join(", ", (string[])metadata.Value);

                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds a proxy for the stored web service URL. timeout is in seconds and is passed in
        /// milliseconds, so the default 30 becomes 30000.
        /// </summary>
        private IConnector CreateProxy(ConnectionSettings connectionSettings, int timeout = 30, int maxReturns = 20000)
        {
            IConnector connector = ConnectorFactory.CreateConnector<IConnector>(connectionSettings.WebServiceUrl, timeout*1000);

            return connector;
        }

        /// <summary>
        /// Copies the settings into the V4 ConnectionInfo sent with every call. Each parameter list
        /// is read at indexes 0 to 3, so BoolParameters, TextParameters and ChoiceParameters must
        /// each hold at least four entries, or indexing throws.
        /// </summary>
        private ConnectionInfo GetConnectionInfo(ConnectionSettings connectionSettings)
        {
            ConnectionInfo ci = new ConnectionInfo();
            ci.ConnectionId = connectionSettings.ConnectionId;
            ci.CustomBoolParam = connectionSettings.BoolParameters[0].Value;
            ci.CustomBoolParam2 = connectionSettings.BoolParameters[1].Value;
            ci.CustomBoolParam3 = connectionSettings.BoolParameters[2].Value;
            ci.CustomBoolParam4 = connectionSettings.BoolParameters[3].Value;

            ci.CustomParam = connectionSettings.TextParameters[0].Value;
            ci.CustomParam2 = connectionSettings.TextParameters[1].Value;
            ci.CustomParam3 = connectionSettings.TextParameters[2].Value;
            ci.CustomParam4 = connectionSettings.TextParameters[3].Value;

            // Choice values are URL-decoded before sending, so "a%20b" or "a+b" becomes "a b".
            // Text parameters are sent as stored.
            ci.CustomChoiceVal = FixEncoding(connectionSettings.ChoiceParameters[0].Value);
            ci.CustomChoiceVal2 = FixEncoding(connectionSettings.ChoiceParameters[1].Value);
            ci.CustomChoiceVal3 = FixEncoding(connectionSettings.ChoiceParameters[2].Value);
            ci.CustomChoiceVal4 = FixEncoding(connectionSettings.ChoiceParameters[3].Value);

            ci.Account = connectionSettings.LoginName;
            ci.Password = connectionSettings.LoginPassword;

            return ci;
        }

        /// <summary>
        /// Null passes through unchanged instead of reaching UrlDecode.
        /// </summary>
        private string FixEncoding(string s)
        {
            if (s == null) return null;
            else return HttpUtility.UrlDecode(s);
        }
    }
}
