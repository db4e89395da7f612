/*
 * Connects the crawl framework to a remote connector service. The constructor and InitModify read
 * the connection's stored discovery XML into capability flags, and they build a case-insensitive
 * table of data stores or mailboxes. Crawl and DoCrawlChanges page through full, incremental or
 * change listings. FillItemDS then fetches each item into a one-row DataTable, and the Process*
 * overrides read their values from that row. Security sync methods page users and groups from the
 * same connector. Every call carries the connection info, the current trace level and the crawl
 * identifiers. The lazily built connector, _discInfo, _connInfo and the data store table are
 * shared by all of these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using ServiceInterface = DorbeRex.Search.Service.Interfaces.V4;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.BackgroundTasks;
using RallaRen.Search.JobFramework.CommonJobs;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess.DbImpl;

namespace DorbeRex.Search.Service
{
    /// <summary>
    /// Crawl source whose behaviour is switched by the discovery flags in _discInfo, such as
    /// DataStores, MailBoxes, TypesFilter and the editable-field flags. Most decisions in the class
    /// branch on those flags, not on the connection type.
    /// </summary>
    public class ServiceSource : iCrawlSource
    {

        #region Private Fields

        /// <summary>
        /// One logger is shared by all instances. Connector trace text and swallowed failures are
        /// written here.
        /// </summary>
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(ServiceSource));
        /// <summary>
        /// Key into the content's custom parameter values, built from the Filter category plus the
        /// fixed suffix. CustomFilter looks the text box value up by this key.
        /// </summary>
        private readonly string CustomFilterKey = ServiceInterface.CustomParamCategory.Filter + "-" + "TextBox-1";

        /// <summary>
        /// Maps a folder (data store) id to a per-store author format. LoadMultiValues fills it and
        /// ProcessAuthor reads it, so both run through the synchronized wrapper.
        /// </summary>
        private readonly Hashtable _fmtAuthors = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Maps a folder (data store) id to a per-store title format. LoadMultiValues fills it and
        /// ProcessTitle reads it.
        /// </summary>
        private readonly Hashtable _fmtTitles = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// The data store list as last deserialized from the connection. Crawl uses it, not the
        /// hashtable, to list folders on the first page of a DataStores connection.
        /// </summary>
        private ServiceInterface.DataStoreInfoReturn _dataStores;
        /// <summary>
        /// Data stores keyed by id, ignoring case, filled either from the deserialized list or from
        /// active mailboxes in InitModify. Lookups of folder ids in Crawl, DoCrawlChanges and
        /// FillItemDS depend on it, and a missing key reads as null. No code in this class removes
        /// entries.
        /// </summary>
        private readonly Hashtable _dataStoresHt = Hashtable.Synchronized(new Hashtable(StringComparer.InvariantCultureIgnoreCase));
        /// <summary>
        /// Connection details sent as the first argument of every connector call.
        /// DeserializeServiceValues sets it under _lockConnInfo.
        /// </summary>
        private ServiceInterface.ConnectionInfo _connInfo;
        /// <summary>
        /// Capability flags from the discovery XML. Nearly every method branches on them, so they
        /// must be loaded before any crawl or sync call.
        /// </summary>
        private ServiceInterface.DiscoveryInfo _discInfo;
        /// <summary>
        /// Set by InitModify from GetPreviousCrawlStartTime and sent in each crawl and item
        /// request. It stays at DateTime.MinValue until InitModify runs.
        /// </summary>
        private DateTime _previousCrawlStartTime;
        private ServiceInterface.IConnector _connector;
        /// <summary>
        /// Extra connection settings read from CustomText4. A basic-auth password is decrypted into
        /// them when enabled.
        /// </summary>
        private ServiceAdditionalConnectionFields _additionalFields = null;

        #endregion

        #region Properties

        /// <summary>
        /// Typed view of the base connection item. The cast throws if the base holds some other
        /// ConnectionItem type.
        /// </summary>
        public WsConnectionItem ConnectionItem
        {
            get
            {
                return (WsConnectionItem)base.ConnectionItem;
            }
        }

        /// <summary>
        /// Typed view of the base content item. Reads cast to WsContentItem, and writes go straight
        /// to the base.
        /// </summary>
        public WsContentItem Content
        {
            get
            {
                return (WsContentItem)base.Content;
            }
            set
            {
                base.Content = value;
            }
        }

        public ServiceInterface.DiscoveryInfo DiscInfo
        {
            get
            {
                return _discInfo;
            }
        }

        /// <summary>
        /// Returns the filter text box value, or null when the content has no value for
        /// CustomFilterKey. The value is forwarded as CustomFilter in crawl requests and as
        /// SPWCONTENTFILTER in item requests.
        /// </summary>
        public String CustomFilter
        {
            get
            {
                return Content.CustomParameterValues.ContainsKey(CustomFilterKey)
                           ? (string)Content.CustomParameterValues[CustomFilterKey]
                           : null;
            }

        }
        /// <summary>
        /// Copied from the content in InitModify and read by Crawl to build the type filter.
        /// DoCrawlChanges and FillItemDS read the content directly instead.
        /// </summary>
        public String TypeFilter { get; set; }

        /// <summary>
        /// Include or exclude mode for TypeFilter, copied in InitModify and mapped to a
        /// DataStoreTypeFilterEnum in Crawl.
        /// </summary>
        public ContentTypesFilterType MappingTypes { get; set; }

        /// <summary>
        /// Guards the deserialization of connection values, so _discInfo, _dataStores and _connInfo
        /// are replaced together.
        /// </summary>
        private readonly object _lockConnInfo = new object();
        /// <summary>
        /// Creates the connector on first use with double-checked locking. Concurrent first callers
        /// therefore share a single instance built from the service path and the configured
        /// timeout.
        /// </summary>
        protected ServiceInterface.IConnector Connector
        {
            get
            {
                if (_connector == null)
                {
                    lock (_connectorSync)
                    {
                        if (_connector == null)
                        {
                            _connector = ConnectorFactory.CreateConnector<ServiceInterface.IConnector>(ConnectionItem.ServicePath, DorbeRex.Search.Common.CommonMethods.GetConnectorServiceTimeout());
                        }
                    }
                }
                return _connector;
            }
        }

        /// <summary>
        /// Lock object for creating the connector. It is assigned by the field initializer, so it
        /// exists before any constructor code can reach Connector.
        /// </summary>
        private object _connectorSync = new object();

        /// <summary>
        /// True when the service reports either change-only or security-only updates.
        /// DoCrawlChanges returns null in exactly the opposite case.
        /// </summary>
        public override bool SupportsChangeOnlyUpdate
        {
            get => this.DiscInfo.SupportsSecurityOnlyUpdate || this.DiscInfo.SupportsChangeOnlyUpdate;
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Each SourceConnection is related to a connection.
        /// </summary>
        /// <param name="item"></param>
        public ServiceSource(WsConnectionItem item)
        {
            // The connection is stored as both crawl and security connection before anything is
            // deserialized from it.
            base.ConnectionItem = item;
            this.SecurityConnectionItem = item;
            // Discovery info must be loaded here because AllUsersGroup is read from it below.
            // DeserializeServiceValues then loads it again, together with the data stores and
            // connection info.
            _discInfo = (ServiceInterface.DiscoveryInfo)CommonFunctions.DeSerialize(CommonMethods.MyToString(ConnectionItem.WsDiscoveryXml), typeof(ServiceInterface.DiscoveryInfo));
            DeserializeServiceValues(item);
            item.AllUsersGroup = _discInfo.AllUsersGroup;

            // Loaded again in InitModify, so the settings stay current if the connection item has
            // changed.
            _additionalFields = GetAdditionalConnectionFields(item);

        }
        #endregion

        /// <summary>
        /// Builds the per-call parameters. When a log sniffer is attached, its level takes
        /// precedence over the context level, so a sniffing session can raise connector tracing for
        /// its own calls.
        /// </summary>
        private ServiceInterface.CommonRequestParameters GetCommonRequestParameters()
        {
            LogLevel logLevel = LoggingContext.Current.LogSniffer != null ? LoggingContext.Current.LogSniffer.LogLevel : LoggingContext.Current.LogLevel;

            return new ServiceInterface.CommonRequestParameters
            {
                TraceLevel = ChLogLevelToLogLevel(logLevel)
            };
        }

        /// <summary>
        /// Maps each of the six known levels by name. Any other value logs a warning and falls back
        /// to Info, so an unexpected level never fails a request.
        /// </summary>
        public static DorbeRex.Search.Logging.LogLevel ChLogLevelToLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Debug: return DorbeRex.Search.Logging.LogLevel.Debug;
                case LogLevel.Error: return DorbeRex.Search.Logging.LogLevel.Error;
                case LogLevel.Fatal: return DorbeRex.Search.Logging.LogLevel.Fatal;
                case LogLevel.Info: return DorbeRex.Search.Logging.LogLevel.Info;
                case LogLevel.Trace: return DorbeRex.Search.Logging.LogLevel.Trace;
                case LogLevel.Warn: return DorbeRex.Search.Logging.LogLevel.Warn;
                default:
                    m_Logger.Warn($"Unknown log level '{logLevel}', defaulting to Info.");
                    return DorbeRex.Search.Logging.LogLevel.Info;
            }
        }

        /// <summary>
        /// Uses the same sniffer-first choice and mapping as GetCommonRequestParameters followed by
        /// ChLogLevelToLogLevel, with the switch written inline. The crawl methods use it to fill
        /// TraceLevel.
        /// </summary>
        private DorbeRex.Search.Logging.LogLevel GetTraceLevel3()
        {
            LogLevel logLevel = LoggingContext.Current.LogSniffer != null ? LoggingContext.Current.LogSniffer.LogLevel : LoggingContext.Current.LogLevel;
            switch (logLevel)
            {
                case LogLevel.Debug: return DorbeRex.Search.Logging.LogLevel.Debug;
                case LogLevel.Error: return DorbeRex.Search.Logging.LogLevel.Error;
                case LogLevel.Fatal: return DorbeRex.Search.Logging.LogLevel.Fatal;
                case LogLevel.Info: return DorbeRex.Search.Logging.LogLevel.Info;
                case LogLevel.Trace: return DorbeRex.Search.Logging.LogLevel.Trace;
                case LogLevel.Warn: return DorbeRex.Search.Logging.LogLevel.Warn;
                default:
                    m_Logger.Warn($"Unknown log level '{logLevel}', defaulting to Info.");
                    return DorbeRex.Search.Logging.LogLevel.Info;
            }
        }

        #region Override Methods

        /// <summary>
        /// Blocks the type load, user/group sync and security test bench tasks on mailbox
        /// connections that have no active mailbox. Every other job type, and every non-mailbox
        /// connection, passes with an empty reason.
        /// </summary>
        public override bool ValidateTaskPrerequisites(
            Type jobType, 
            ConnectionItem connection, 
            out String reason
            )
        {
            if (jobType == typeof(TypeLoadJob) ||
                jobType == typeof(UserGroupSyncJob) ||
                jobType == typeof(SecurityTestBenchLoadTask)
                )
            {
                if (!this.DiscInfo.MailBoxes)
                {
                    reason = String.Empty;
                    return true;
                }
                // Mailboxes are read from the data layer by the connection passed in, not by this
                // source's own connection item.
                var assigned = this.DalFactory.GetDatastoreService().GetMailboxesByConnectionId(connection.Id);
                // A null result and a result with no active entries are treated alike. Either one
                // returns false with the message below.
                var actives = assigned?.Where(x => x.IsActive);
                if (null == actives || !actives.Any())
                {
                    reason = "No active Datastore. Please retry this job after first running the Datastore Load job and activating at least one Datastore.";
                    return false;
                }
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// True when the connection is organised by data stores or by mailboxes. In both cases
        /// Crawl first returns the stores as folders.
        /// </summary>
        public override bool DatastoreBased
        {
            get => _discInfo.DataStores || _discInfo.MailBoxes;
        }

        /// <summary>
        /// Fetches one page of changes for a folder. It returns null when the service supports no
        /// change-only or security-only updates, and also for data store or mailbox connections
        /// called without a folder id.
        /// </summary>
        public override CrawlItemCollection DoCrawlChanges(
            String folderId,
            String folderSubId,
            ServiceInterface.SyncToken syncToken,
            ref Boolean securityOnly,
            bool isFirstPage,
            System.Threading.CancellationToken cancellationToken
            )
        {
            if (!this.DiscInfo.SupportsSecurityOnlyUpdate &&
                !this.DiscInfo.SupportsChangeOnlyUpdate )
                return null;


            // On store-based connections a change request needs a specific store, so a call with
            // no folder id and no folder sub-id yields null instead of a request.
            if ( ( this.DiscInfo.DataStores ||
                  this.DiscInfo.MailBoxes) &&
                  ( String.IsNullOrEmpty(folderId) &&
                    String.IsNullOrEmpty(folderSubId) ) )
                return null;

            // The ref flag tells the caller the page holds only security changes. It is set true
            // only when security-only updates are supported and change-only updates are not.
            securityOnly = ( this.DiscInfo.SupportsSecurityOnlyUpdate &&
                             !this.DiscInfo.SupportsChangeOnlyUpdate );
            // Identifies the content source, the job history run and the crawler to the service.
            // The crawler value combines the hash code of sitePath with the crawler name, while
            // the request's Crawler field below uses the raw "sitePath|crawler" text.
            var lAddlParams = new ServiceInterface.CustomPair[]
            {
                new ServiceInterface.StringPair
                {
                    Key = "SPWCONTENTID", 
                    Value = contentSourceId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLID", 
                    Value = this.CurrentJobHistoryId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLER", 
                    Value = $"{sitePath.GetHashCode()}_{crawler}"
                }
            };
            var lTypeFilter = new ServiceInterface.DataStoreTypeFilter();
            // The type list is trimmed of spaces and then of outer commas before splitting. For
            // example " ,a,b, " becomes "a,b" and then ["a","b"]. An empty value yields one empty
            // string element.
            if (this.DiscInfo.TypesFilter)
            {
                String lFilter =
                    this.Content.ContentTypesFilterValue.MyToString().Trim().Trim(",".ToCharArray());
                var lTypes = lFilter.Split(",".ToCharArray());

                // Only the two explicit modes map to IncludeOnly or ExcludeOnly. Any other setting
                // sends IncludeAll with the same type list.
                switch (this.Content.ContentTypesFilterType)
                {
                    case ContentTypesFilterType.IncludeSelected:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeOnly;
                        break;
                    case ContentTypesFilterType.ExcludeSelected:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.ExcludeOnly;
                        break;
                    default:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeAll;
                        break;
                }

                lTypeFilter.DataStoreTypes = lTypes;
            }
            ServiceInterface.CrawlReturn lRet;
            try
            {
                // The data store is looked up by folder id, so an unknown folder sends a null
                // DataStore instead of failing here.
                var lCfg = new ServiceInterface.CrawlRequestDetails
                 {
                     Connection = this._connInfo,
                     ContentSourceId = this.contentSourceId,
                     Crawler = $"{this.sitePath}|{this.crawler}",
                     CrawlId = this.CurrentJobHistoryId,
                     CustomParameters = lAddlParams,
                     DataStore = (ServiceInterface.DataStoreInfo)this._dataStoresHt[folderId],
                     FolderSubId = folderSubId,
                     PreviousCrawlStartTime = this._previousCrawlStartTime
                 };
                // The last-update filter is the content's crawl start date in UTC. The connector
                // can therefore restrict changes to items updated since then.
                var lFilter = new ServiceInterface.AdditionalChangesRequestFilters
                 {
                     CustomFilter = this.CustomFilter,
                     DataStoreTypeFilter = lTypeFilter,
                     LastUpdateFilter = this.Content.CrawlStartDate.ToUniversalTime()
                };
                var lPara = new ServiceInterface.CommonRequestParameters {
                    TraceLevel = this.GetTraceLevel3()
                 };
                // The first page starts from the given sync token. Later pages continue from the
                // token that the previous page returned as NextSyncToken.
                if ( isFirstPage )
                    lRet = this.Connector.GetAdditionalChangesFirstPage(lCfg, lFilter, lPara, syncToken, cancellationToken);
                else
                    lRet = this.Connector.GetAdditionalChangesNextPage(lCfg, lFilter, lPara, syncToken, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any connector failure, including cancellation, is rethrown as an
                // ApplicationException. The original is kept as the inner exception.
                throw new ApplicationException("Webservice call:DoCrawlSecuirtyChanges:" + ex.Message, ex);
            }

            // The trace is written before the error check, so a failed call still leaves its
            // service trace in the log.
            m_Logger.Trace("WebServiceTrace:DoCrawlSecurityChanges:" + lRet.TraceInfo);
            if (lRet.HasError)
                throw new ApplicationException("DoCrawlSecurityChanges: " + lRet.ErrorDetails.ErrorMessage);

            // The collection carries the paging state (moreExist and the next token) even when no
            // items come back. The caller can keep paging on that state.
            var lItems = new CrawlItemCollection
            {
                LastUpdateDate = DateTime.Now.ToUniversalTime(),
                moreExist = lRet.MoreExist,
                NextSyncToken = lRet.NextSyncToken
            };

            // A null item list is a valid empty page, not an error.
            if (lRet.Items == null)
            {
                return lItems;
            }

            foreach (var item in lRet.Items)
            {
                // Folders are not reported in a change page. Only leaf items are turned into crawl
                // entries.
                if (item.IsFolder)
                {
                    continue;
                }

                // Change entries are flagged with neither metadata nor file changed. Each inherits
                // the folder id and sub-id the page was requested for.
                var i = new CrawlItem
                {
                    id = item.Id,
                    subid = item.SubId,
                    folderid = folderId,
                    foldersubid = folderSubId,
                    isFolder = item.IsFolder,
                    extension = string.Empty,
                    encodeid = true,
                    metadataChanged = false,
                    fileChanged = false
                };

                lItems.Add(i);
            }
            return lItems;
        }

        /// <summary>
        /// Prepares the source before a crawl. It reloads the connection and content settings,
        /// fills defaults, builds the mailbox table for mailbox connections and records the
        /// previous crawl start time. It then defers to the base.
        /// </summary>
        protected override bool InitModify()
        {
            // Raises the process-wide outbound connection limit to at least 200 and never lowers
            // it. The setting affects every HTTP endpoint in the process, not just this connector.
            if (ServicePointManager.DefaultConnectionLimit < 200)
            {
                ServicePointManager.DefaultConnectionLimit = 200;
            }

            // Connection values must be reloaded before the content overload runs, because that
            // overload reads the refreshed _discInfo flags.
            DeserializeServiceValues(ConnectionItem);
            DeserializeServiceValues(Content);

            // Only content with no option chosen gets the default. It then reads the file path
            // from the [SPW_FILEPATH] column, without a script.
            if (Content.UnstructuredDataOption == null)
            {
                Content.UnstructuredDataOption = "File (network share)";
                Content.ScriptableData = new ScriptableProperty
                {
                    Column = "[SPW_FILEPATH]",
                    IsValueScripted = false
                };
            }

            // FillItemDS always writes Y or N to SPW_PUBLIC, so this indicator always has a value
            // to read.
            Content.IsPublicIndicator = "[SPW_PUBLIC]";
            TypeFilter = Content.ContentTypesFilterValue;
            MappingTypes = Content.ContentTypesFilterType;

            if (_discInfo.MailBoxes)
            {
                //Build the mailbox data store filter
                var mboxFilters = CommonMethods.MyToString(Content.DatastoresFilterValue).Split(",".ToCharArray());
                // The filter string starts with a comma and every id is followed by one. An id can
                // then be matched with "," + id + "," without partial hits, so 1 does not match
                // 12.
                var filterValues = new StringBuilder();
                filterValues.Append(",");
                foreach (var f in mboxFilters)
                {
                    if (f.Trim() == "")
                    {
                        continue;
                    }

                    // A term with a dash is a numeric range expanded into every id in it. For
                    // example "1, 3-5" yields ",1,3,4,5,". A range with a blank end is skipped,
                    // and a non-numeric end makes int.Parse throw.
                    if (f.Contains("-"))
                    {
                        var sp = f.Split("-".ToCharArray());
                        if ((sp[0].Trim() == "") || (sp[1].Trim() == ""))
                        {
                            continue;
                        }

                        for (var x = int.Parse(sp[0].Trim()); x <= int.Parse(sp[1].Trim()); x++)
                            filterValues.Append(x.ToString() + ",");
                    }
                    else
                        filterValues.Append(f.Trim() + ",");
                }

                var datastoreFilter = filterValues.ToString();
 
                var mboxService = DalFactory.GetDatastoreService();
                var mailboxes = mboxService.GetMailboxesByConnectionId(ConnectionItem.Id);
                var userMappingService = DalFactory.GetUserMappingService();

                // Only valid, active mailboxes that pass the include or exclude filter become data
                // stores. Other filter types keep all of them.
                foreach (var m in mailboxes)
                {
                    if (!m.IsValid || !m.IsActive)
                    {
                        continue;
                    }

                    // The filter is matched against the mailbox Id, while the table below is keyed
                    // by its SourceId.
                    if (Content.DatastoresFilterType == DatastoresFilterType.IncludeSelected)
                    {
                        if (!datastoreFilter.Contains("," + m.Id + ","))
                            continue;
                    }

                    if (Content.DatastoresFilterType == DatastoresFilterType.ExcludeSelected)
                    {
                        if (datastoreFilter.Contains("," + m.Id + ","))
                            continue;
                    }
                    // Each accepted mailbox becomes a data store with the owner, URL, title and
                    // description from the data layer. Its SourceId becomes the folder id used by
                    // Crawl and FillItemDS.
                    var d = new ServiceInterface.DataStoreInfo
                    {
                        Owner = m.ContentOwner,
                        Server = m.Url,
                        Name = m.Title,
                        Desc = m.Description,
                        Id = m.SourceId
                    };

                    _dataStoresHt[d.Id] = d;

                    // Owners are registered as active users keyed by the lower-cased account name.
                    // FillItemDS grants permissions to the same lower-cased owner id.
                    if ( !String.IsNullOrEmpty(m.ContentOwner) )
                    {
                        var u = userMappingService.Create();
                        u.SourceId = m.ContentOwner;
                        u.Title = m.ContentOwner;
                        u.IsActive = true;
                        u.AdSid = m.ContentOwnerSid;
                        u.AdAccount = m.ContentOwner;
                        Users[u.SourceId.ToLower()] = u;
                    }
                }
            }

            _additionalFields = GetAdditionalConnectionFields(ConnectionItem);

            // Read before base.InitModify runs, so every crawl and item request in this run sends
            // the same previous start time.
            _previousCrawlStartTime = GetPreviousCrawlStartTime();
            return base.InitModify();
        }

        /// <summary>
        /// Reads the extra settings stored in CustomText4. The password is decrypted only when
        /// basic authentication is enabled, so DecryptedPass is left unset otherwise.
        /// </summary>
        public static ServiceAdditionalConnectionFields GetAdditionalConnectionFields(ConnectionItem conItem)
        {
            var additionalFields = CommonServiceMethods.DeSerializeCustom(conItem.CustomText4);
            if(additionalFields.EnableBasicAuthentication)
            {
                additionalFields.DecryptedPass = PasswordEncryption.Decrypt(additionalFields.BasicAuthPass.MyToString());
            }

            return additionalFields;
        }

        /// <summary>
        /// This method is used to deserialize connection or content custom parameters values for connectors to use.
        /// </summary>
        /// <param name="lmc"></param>
        private void DeserializeServiceValues(WsConnectionItem lmc)
        {
            // Takes the lock so that a concurrent reload never leaves discovery flags paired with
            // data stores or connection info from another load.
            lock (_lockConnInfo)
            {
                _discInfo =
                (ServiceInterface.DiscoveryInfo)
                CommonFunctions.DeSerialize(CommonMethods.MyToString(lmc.WsDiscoveryXml), typeof(ServiceInterface.DiscoveryInfo));

                // The data store list is read only when the connection has a stored value and
                // discovery reports DataStores. Otherwise the previous _dataStores and table
                // entries stay as they were.
                if ((lmc.WSDataStoreValue.MyToString() != "") && _discInfo.DataStores)
                {
                    _dataStores = (ServiceInterface.DataStoreInfoReturn)CommonFunctions.DeSerialize(lmc.GetWSDataStoreValue(), typeof(ServiceInterface.DataStoreInfoReturn));

                    if (_dataStores.DataStores != null)
                    {
                        // Each store overwrites any entry with the same id, compared without case.
                        foreach (var d in _dataStores.DataStores)
                            _dataStoresHt[d.Id] = d;
                    }
                }
                _connInfo = CommonServiceMethods.GetConnectionInfo(lmc);
            }
        }

        /// <summary>
        /// This method is used to deserialize content custom parameters.
        /// </summary>
        /// <param name="content"></param>
        public void DeserializeServiceValues(ContentItem content)
        {
            // Per-store formats are loaded only when the field is both editable and configurable
            // per data store. The formats are merged into the existing tables by key.
            if (_discInfo.AuthorEditable)
                if (_discInfo.AuthorByDataStore)
                    LoadMultiValues(content.DataStoreAuthor, _fmtAuthors);

            if (_discInfo.TitleEditable)
                if (_discInfo.TitleByDataStore)
                    LoadMultiValues(content.DataStoreTitle, _fmtTitles);
        }

        /// <summary>
        /// Reads a serialized pair container in which each value is a comma-separated format. Token
        /// 0 is the column, token 2 the script text and token 3 the scripted flag, so the value
        /// needs at least four tokens. Each entry is stored under its key.
        /// </summary>
        private void LoadMultiValues(string data, Hashtable ht)
        {
            // Empty or null data leaves the table unchanged.
            if (data.MyToString() == string.Empty)
                return;

            SPWPairContainer item = (SPWPairContainer)CommonFunctions.DeSerialize(data.MyToString(), typeof(SPWPairContainer));

            // A container that fails to deserialize or has no pairs also leaves the table
            // unchanged.
            if (item == null || item.pairs == null)
                return;

            foreach (SPWPair spw in item.pairs)
            {
                // Pairs with an empty value are skipped, so that key keeps any earlier format or
                // falls back to the content default.
                if (string.IsNullOrEmpty(spw.value))
                {
                    continue;
                }

                string[] tokens = spw.value.Split(new char[] { ',' });
                if (tokens == null)
                    continue;

                ScriptableProperty p = new ScriptableProperty()
                {
                    Column = tokens[0],
                    IsValueScripted = Convert.ToBoolean(tokens[3]),
                    ScriptText = tokens[2],
                };

                ht[spw.key] = p;
            }
        }

        #region Security/User Group Sync methods
        /// <summary>
        /// Lists the members of a group, scoped to the selected data stores. It returns null if
        /// cancellation was requested, even after the service has answered.
        /// </summary>
        public override string[] GetGroupsUsers(string groupId, System.Threading.CancellationToken cancellationToken)
        {
            // Sends the selected store ids joined by GetDataStoreIds. An empty string means no
            // stores are selected.
            var lAddl = new[]
            {
                new ServiceInterface.CustomPair("SelectedDataStores", this.GetDataStoreIds(this.ConnectionItem))                   
            };
            var ret = Connector.GetGroupsUsers(
                this._connInfo, 
                lAddl, 
                groupId, 
                this.GetCommonRequestParameters(), 
                cancellationToken );

            if (cancellationToken.IsCancellationRequested)
                return null;

            // A null reply is treated as an error, not as an empty member list.
            if (ret == null)
                throw new ApplicationException(" GetGroupsUsers return is null");

            m_Logger.Trace("GetGroupsUsers web service trace: {0}", ret.TraceInfo);
            // Service errors become ApplicationExceptions carrying the service's message.
            if (ret.Error)
                throw new ApplicationException("Error from Webserice:" + ret.ErrorMsg.MyToString());
            return ret.Values;
        }

        /// <summary>
        /// Same flow as GetGroupsUsers, but lists the child groups of a group.
        /// </summary>
        public override string[] GetGroupsGroups(string groupId, System.Threading.CancellationToken cancellationToken)
        {
            var lAddl = new[]
            {
                new ServiceInterface.CustomPair("SelectedDataStores", this.GetDataStoreIds(this.ConnectionItem))                   
            };
            var ret = Connector.GetGroupsGroups(
                this._connInfo, 
                lAddl, 
                groupId, 
                this.GetCommonRequestParameters(), 
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return null;

            if (ret == null)
                throw new ApplicationException("GetGroupsGroups return is null");

            m_Logger.Trace("GetGroupsGroups web service trace: {0}", ret.TraceInfo);
            if (ret.Error)
                throw new ApplicationException("Error from Webserice:" + ret.ErrorMsg.MyToString());

            return ret.Values;
        }

        /// <summary>
        /// Tells the connector the security sync has finished. Failures are only logged, so a
        /// failed notification never fails the sync job.
        /// </summary>
        public override void PostSecuritySync()
        {
            try
            {
                ServiceInterface.ReturnInterface ret;
                ret = Connector.SecuritySyncComplete(
                    _connInfo,
                    this.GetCommonRequestParameters() );
                m_Logger.Trace("SecuritySyncComplete web service trace: {0}", ret.TraceInfo);
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception calling PostSecuritySync. Error: ", ex);
            }
        }

        /// <summary>
        /// Returns one page of groups. The caller passes each page token back and receives the full
        /// page return, including its paging state.
        /// </summary>
        public override ServiceInterface.SystemIdentityInfoPageReturn GetGroups(
            ServiceInterface.SyncToken pagetoken,
            System.Threading.CancellationToken cancellationToken
            )
        {
            var lAddl = new[]
            {
                new ServiceInterface.CustomPair("SelectedDataStores", this.GetDataStoreIds(this.ConnectionItem))                   
            };
            var ret = Connector.GetGroups(
                this._connInfo, 
                lAddl, 
                this.GetCommonRequestParameters(),
                pagetoken,
                cancellationToken );
            m_Logger.Trace("GetGroups web service trace: {0}", ret.TraceInfo);
            // A page with an error is thrown away as an ApplicationException.
            if (ret.HasError)
                throw new ApplicationException("Service Error:" + ret.ErrorDetails.ErrorMessage);
            return ret;
        }

        /// <summary>
        /// Returns one page of users, with the same token paging and error handling as GetGroups.
        /// </summary>
        public override ServiceInterface.SystemIdentityInfoPageReturn GetUsers(
            ServiceInterface.SyncToken pagetoken,
            System.Threading.CancellationToken cancellationToken
            )
        {
            var lAddl = new[]
            {
                new ServiceInterface.CustomPair("SelectedDataStores", this.GetDataStoreIds(this.ConnectionItem))                   
            };
            var ret = Connector.GetUsers(
                            this._connInfo, 
                lAddl, 
                this.GetCommonRequestParameters(),
                pagetoken,
                cancellationToken );
            m_Logger.Trace("GetUsers web service trace: {0}", ret.TraceInfo);
            if (ret.HasError)
                throw new ApplicationException("Service Error:" + ret.ErrorDetails.ErrorMessage);
            return ret;
        }

        /// <summary>
        /// Each load flag is taken straight from the discovery info. The framework uses them to
        /// decide which user and group loads to run.
        /// </summary>
        public override bool IsUserLoadEnabled 
        {
            get
            {
                return _discInfo.UserLoad;
            }
        }

        public override bool IsGroupLoadEnabled 
        {
            get
            {
                return _discInfo.GroupLoad;
            }
        }

        public override bool IsUserGroupLoadEnabled 
        {
            get
            {
                return _discInfo.GroupUsersLoad;
            }
        }

        public override bool IsGroupGroupsLoadEnabled 
        {
            get
            {
                return _discInfo.GroupGroupsLoad;
            }
        }
        #endregion

        /// <summary>
        /// Get DocIdsToUrls collection.
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="syncToken"></param>
        /// <param name="isIncremental"></param>
        /// <returns>CrawlItemCollection</returns>
        protected override CrawlItemCollection Crawl(
            string folderId, 
            string folderSubId, 
            ServiceInterface.SyncToken syncToken, 
            bool isIncremental, 
            bool isFirstPage,
            System.Threading.CancellationToken cancellationToken
            )
        {
            // Lists one page of items, or the top-level folders. Store-based connections first
            // return their stores as folders and are then crawled per folder. Other connections
            // call the connector directly.
            CrawlItemCollection items = new CrawlItemCollection();

            // Data store connections list folders from the deserialized list, while mailbox
            // connections list them from the table that InitModify built.
            if (_discInfo.DataStores)
            {
                //if folder id is blank, this is the first crawl page, return datastore ids as folders to start with
                if (string.IsNullOrEmpty(folderId))
                {
                    // A missing list gives an empty first page, not an error.
                    if (_dataStores?.DataStores != null)
                    foreach (var ds in _dataStores.DataStores)
                    {
                        var item = new CrawlItem
                        {
                            id = string.Empty,
                            folderid = ds.Id,
                            subid = string.Empty,
                            isFolder = true,
                            extension = "fld",
                            encodeid = true
                        };
                        items.Add(item);
                    }
                    items.LastUpdateDate = DateTime.Now.ToUniversalTime();
                    return items;
                }
                else if (!_dataStoresHt.ContainsKey(folderId))
                {
                    // A folder no longer in the table is reported as deleted, so the caller can
                    // remove it, and no service call is made.
                    items.deleted = true;
                    return items;
                }
            }
            else if (_discInfo.MailBoxes)
            {
                //if folder id is blank, this is the first crawl page, return datastore ids as folders to start with
                if (string.IsNullOrEmpty(folderId))
                {
                    // Mailbox folders come only from the table. If InitModify has not filled it,
                    // the first page is empty.
                    foreach (DictionaryEntry dd in _dataStoresHt)
                    {
                        var ds = (ServiceInterface.DataStoreInfo)dd.Value;
                        var item = new CrawlItem
                        {
                            id = string.Empty,
                            folderid = ds.Id,
                            subid = string.Empty,
                            isFolder = true,
                            extension = "fld",
                            encodeid = true
                        };
                        items.Add(item);
                    }
                    items.LastUpdateDate = DateTime.Now.ToUniversalTime();
                    return items;
                }
                else if (!_dataStoresHt.ContainsKey(folderId))
                {
                    items.deleted = true;
                    return items;
                }
            }

            // Same identifiers as in DoCrawlChanges, plus MaxReturns to cap the page size on the
            // service side.
            var lAddlParams = new ServiceInterface.CustomPair[]
            {
                new ServiceInterface.StringPair
                {
                    Key = "SPWCONTENTID", 
                    Value = contentSourceId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLID", 
                    Value = this.CurrentJobHistoryId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLER", 
                    Value =  $"{sitePath.GetHashCode()}_{crawler}"
                },
                new ServiceInterface.StringPair()
                {
                    Key = "MaxReturns", 
                    Value = this.MaxReturns.ToString()
                }
            };

            // Built from the TypeFilter and MappingTypes copies made in InitModify, not from the
            // live content.
            var typeAsEnum = new ServiceInterface.DataStoreTypeFilter();
            if (_discInfo.TypesFilter)
            {
                switch (MappingTypes)
                {
                    case ContentTypesFilterType.IncludeSelected:
                        typeAsEnum.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeOnly;
                        break;
                    case ContentTypesFilterType.ExcludeSelected:
                        typeAsEnum.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.ExcludeOnly;
                        break;
                    default:
                        typeAsEnum.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeAll;
                        break;
                }

                // Spaces and commas are trimmed from both ends in one pass before splitting. For
                // example " a,b, " gives ["a","b"].
                typeAsEnum.DataStoreTypes = CommonFunctions.MyToString(TypeFilter).Trim(" ,".ToCharArray()).Split(",".ToCharArray());
            }

            ServiceInterface.CrawlReturn ret = null;

            try
            {
                // For non-store connections the folder id usually has no entry, so DataStore is
                // sent as null.
                var lCfg = new ServiceInterface.CrawlRequestDetails
                {
                    Connection = this._connInfo,
                    ContentSourceId = contentSourceId,
                    Crawler = sitePath + "|" + crawler,
                    CrawlId = this.CurrentJobHistoryId,
                    CustomParameters = lAddlParams,
                    DataStore = (ServiceInterface.DataStoreInfo)_dataStoresHt[folderId],
                    FolderSubId = folderSubId,
                    PreviousCrawlStartTime = this._previousCrawlStartTime
                };
                // Only allowed extensions and files within the size cap are requested.
                var lFilter = new ServiceInterface.CrawlRequestFilters
                {
                    AllowedExtensions = allowedCrawlExtensions.ToArray(),
                    CustomFilter = this.CustomFilter,
                    DataStoreTypeFilter = typeAsEnum,
                    LastUpdateFilter = this.Content.CrawlStartDate.ToUniversalTime(),
                    MaxFileSize = this.Content.MaxFileSize > 0 ? this.Content.MaxFileSize * 1024 * 1024 : Int32.MaxValue
                };
                var lParams = new ServiceInterface.CommonRequestParameters
                {
                    TraceLevel = this.GetTraceLevel3()
                };
                // Four request shapes exist. A full crawl's first page takes no sync token, and
                // every other page continues from the token it is given.
                if (isIncremental)
                {
                    if ( isFirstPage )
                        ret = Connector.IncrementalCrawlFirstPage(
                            lCfg,
                            lFilter,
                            lParams,
                            syncToken,
                            cancellationToken);
                    else
                        ret = Connector.IncrementalCrawlNextPage(
                            lCfg, 
                            lFilter,
                            lParams,
                            syncToken,
                            cancellationToken);
                }
                else
                {
                    if ( isFirstPage )
                        ret = Connector.FullCrawlFirstPage(
                            lCfg,
                            lFilter,
                            lParams,
                            cancellationToken);
                    else 
                        ret = Connector.FullCrawlNextPage(
                            lCfg,
                            lFilter,
                            lParams,
                            syncToken,
                            cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // The thread-abort handler sees the exception first. HandleException then always
                // throws, so execution never continues past this catch.
                ThreadAbortExceptionHandler.HandleException(ex);
                HandleException(ex);
            }

            // A null reply from the connector yields an empty page with no paging state.
            if (ret == null)
                return items;

            m_Logger.Trace(" WebServiceTrace:" + ret.TraceInfo);

            // The service marks each error as recoverable or not. The two exception types let the
            // caller tell a retry from a stop.
            if (ret.HasError)
            {
                if (ret.ErrorDetails.CanRecover)
                {
                    throw new RecoverableCrawlException(ret.ErrorDetails.ErrorMessage);
                }
                else
                {
                    throw new NonRecoverableCrawlException(ret.ErrorDetails.ErrorMessage);
                }
            }

            // The service can report the requested folder as deleted, even when items are
            // returned.
            items.deleted = ret.FolderDeleted;

            DateTime lastUpdate = DateTime.MinValue;

            if (ret.Items != null)
            {
                foreach (var item in ret.Items)
                {
                    CrawlItem docItem = new CrawlItem
                    {
                        id = item.Id,
                        subid = item.SubId,
                        folderid = folderId,
                        isFolder = item.IsFolder,
                        ChangeIndicator = item.ChangeIndicator,
                        Url = item.Url
                    };
                    // A file item keeps the folder sub-id the page was requested with when one was
                    // given. Folders, or files requested without one, use the sub-id the service
                    // reports. For example a folder item with FolderSubId "x" keeps "x" even when
                    // the page was requested with "y".
                    docItem.foldersubid = (!docItem.isFolder && !string.IsNullOrEmpty(folderSubId)) ? folderSubId : item.FolderSubId;
                    docItem.LastUpdateDate = item.LastUpdate.ToUniversalTime();
                    if (docItem.LastUpdateDate > lastUpdate)
                        lastUpdate = docItem.LastUpdateDate;

                    // Every crawled entry gets the extension "SPW", whatever its file type. The
                    // real extension arrives later in FillItemDS.
                    docItem.extension = "SPW";
                    docItem.encodeid = true;
                    items.Add(docItem);
                    items.ReCrawl = ret.ReCrawl;
                }
            }
            items.moreExist = ret.MoreExist;
            items.NextSyncToken = ret.NextSyncToken;
            items.ReCrawl = ret.ReCrawl;

            // Only a full crawl's first page carries a starting token for later change requests.
            // It is copied onto the collection for the caller.
            if (ret is ServiceInterface.FullCrawlFirstPageReturn fullCrawlFirstPageResult)
            {
                items.AdditionalChangesFirstSyncToken = fullCrawlFirstPageResult.AdditionalChangesFirstSyncToken;
            }

            m_Logger.Trace($"Crawl completed and returned {items.Count} items (more exist: '{items.moreExist}'). " +
                $"Next sync token is '{items.NextSyncToken}'.");

            return items;
        }

        /// <summary>
        /// Every path ends in a throw. Messages containing "unauthorized" or "unable to connect to
        /// the remote server", in any case, are rewrapped with the service path, server details and
        /// current Windows identity. Anything else is rethrown as it is.
        /// </summary>
        protected void HandleException(Exception ex)
        {
            m_Logger.Trace("Handling exception (it will be wrapped and rethrown): ", ex);

            var webServicePath = ConnectionItem.ServicePath;
            var serverDetails = ((CustomParametersItem)ConnectionItem).WSConnParamValue;
            var currentWindowsIdentityForLogging = WindowsIdentity.GetCurrent();
            // GetCurrent is called only for the message text. The fallback wording covers a null
            // identity.
            var identityName = currentWindowsIdentityForLogging == null ? "could not be loaded" : currentWindowsIdentityForLogging.Name; 

            if (ex.Message.ToLower().Contains("unauthorized"))
                throw new UnauthorizedAccessException(string.Format("Service account '{0}' is not authorized to access the web service. Make sure proper permissions are granted to this account. WebServicePath={1}; Server Details={2}", identityName, webServicePath, serverDetails), ex);

            if (ex.Message.ToLower().Contains("unable to connect to the remote server"))
                throw new ApplicationException(string.Format("Unable to connect to the Web Service: {0} pointing to server:{1}; Service account:{2}; Please make sure the web service is started", webServicePath, serverDetails, identityName), ex);

            throw ex;
        }

        /// <summary>
        /// Get dataset information on the given ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <param name="itemDS">Input DataSet to append the result to</param>
        /// <param name="fileIsTemp"></param>
        /// <param name="isIncremental"></param>
        /// <param name="noFiles">Just meta data?</param>
        /// <param name="fileContent"></param>
        /// <param name="fileName"></param>
        protected override void FillItemDS(
            string id,
            string subid,
            string folderId, 
            string folderSubId,
            string ext, 
            DataSet itemDS,
            ref Boolean fileIsTemp,
            Boolean isIncremental,
            bool securityOnly,
            ServiceInterface.FetchTypeFlags fetchType,
            Boolean noFiles,
            ref FileContent fileContent, 
            ref string fileName,
            List<ServiceInterface.Permission> permissions)
        {
            // Fetches one item and adds a single-row "Table" to itemDS. It fills the file name,
            // file content and permissions through the ref and list arguments.
            m_Logger.Trace("FillItemDS:" + id + ":" + subid + ":" + folderId + ":" + folderSubId + ":" + ext);
            //if we can't find the folder, we can't do anything
            ServiceInterface.DataStoreInfo ds = null;
            // With a folder id the item must belong to a known store. If the store is missing, the
            // method returns without adding any table to itemDS.
            if (!string.IsNullOrEmpty(folderId))
            {
                if (!_dataStoresHt.ContainsKey(folderId))
                    return;
                ds = (ServiceInterface.DataStoreInfo)_dataStoresHt[folderId];
            }

            // Item requests also send the content filter and the concurrency limit. The limit is
            // "0" when the connection sets none.
            var lAddlParams = new ServiceInterface.CustomPair[]
            {
                new ServiceInterface.StringPair
                { 
                    Key = "SPWCONTENTID",
                    Value = this.contentSourceId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLID", 
                    Value = this.CurrentJobHistoryId.ToString()
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCRAWLER", 
                    Value =  $"{sitePath.GetHashCode()}_{crawler}"
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWCONTENTFILTER",
                    Value = this.CustomFilter
                },
                new ServiceInterface.StringPair()
                {
                    Key = "SPWMAXCONCURRENTREQUESTS",
                    Value = this.ConnectionItem.MaxConcurrentRequests.HasValue ?
                    Convert.ToString(this.ConnectionItem.MaxConcurrentRequests) : "0"
                }
            };

            ServiceInterface.ItemReturn ret = null;
            var lTypeFilter = new ServiceInterface.DataStoreTypeFilter();
            // Same trim-and-split handling of the type list as in DoCrawlChanges, read from the
            // live content.
            if (_discInfo.TypesFilter)
            {                
                String typeFilter =
                    this.Content.ContentTypesFilterValue.MyToString().Trim().Trim(",".ToCharArray());
                var typeList =
                    typeFilter.Split(",".ToCharArray());

                switch (this.Content.ContentTypesFilterType)
                {
                    case ContentTypesFilterType.IncludeSelected:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeOnly;
                        break;
                    case ContentTypesFilterType.ExcludeSelected:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.ExcludeOnly;
                        break;
                    default:
                        lTypeFilter.FilterAction = ServiceInterface.DataStoreTypeFilterEnum.IncludeAll;
                        break;
                }
                
                lTypeFilter.DataStoreTypes = typeList;
            }
            try
            {
                // Same megabyte-to-byte size cap as in Crawl. Zero or below means Int32.MaxValue.
                var fl = this.Content.MaxFileSize > 0 ? this.Content.MaxFileSize * 1024 * 1024 : Int32.MaxValue;
                var isDocLoader = this.ExecutionContext == "DocLoader";
                var lCfg = new ServiceInterface.ItemDataRequestDetails
                {
                    Connection = this._connInfo,
                    ContentSourceId = this.contentSourceId,
                    Crawler = sitePath + "|" + crawler,
                    CrawlId = this.CurrentJobHistoryId,
                    CustomParameters = lAddlParams,
                    DataStore = ds,
                    FetchType = fetchType,
                    FolderSubId = folderSubId,
                    Id = id,
                    IsIncremental = isIncremental,
                    PreviousCrawlStartTime = this._previousCrawlStartTime,
                    Subid = subid
                };
                var lParams = this.GetCommonRequestParameters();
                var lFilter = new ServiceInterface.CrawlRequestFilters
                {
                    AllowedExtensions = allowedCrawlExtensions.ToArray(),
                    CustomFilter = this.CustomFilter,
                    DataStoreTypeFilter = lTypeFilter,
                    LastUpdateFilter = this.Content.CrawlStartDate.ToUniversalTime(),
                    MaxFileSize = fl
                };

                // Unlike the crawl calls, the item call takes no cancellation token.
                ret = Connector.ItemData(lCfg, lParams, lFilter);
            }
            catch (Exception ex)
            {
                ThreadAbortExceptionHandler.HandleException(ex);
                HandleException(ex);
            }

            // ret is not null here unless the connector itself returned null, because failures in
            // the call were thrown by HandleException.
            m_Logger.Trace(" WebServiceTrace:" + ret.TraceInfo);
            // Any non-empty error message fails the item. A missing ErrorDetails counts as no
            // error.
            if (!string.IsNullOrEmpty(ret.ErrorDetails?.ErrorMessage))
                throw new ApplicationException(ret.ErrorDetails.ErrorMessage);

            // Columns are added before the row, so every fixed field below has a column to write
            // to. Store columns exist only when the item has a store.
            DataTable lTable = new DataTable("Table");

            AddColumnsToDataTable(lTable);

            if (ds != null)
            {
                AddDataStoreInfoColumnsToDataTable(lTable);
            }

            if (_discInfo.Servers)
                lTable.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_SERVER", typeof(string)));

            //data explicitly not found. Assume element should be deleted from SES
            if (ret.NotFound )
            {
                // A not-found item is returned as a single row with only SPW_DELFLAG set to "Y".
                // No metadata, file or permissions are filled.
                lTable.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DELFLAG", typeof(string)));
                itemDS.Tables.Add(lTable);
                DataRow drx = lTable.NewRow();
                lTable.Rows.Add(drx);
                drx["SPW_DELFLAG"] = "Y";
                return;
            }

            itemDS.Tables.Add(lTable);

            //Create the columns from the imported metadata
            DataTable dt = lTable;

            Hashtable ht = new Hashtable();
            if(ret.Metadata != null)
            {
                foreach (ServiceInterface.MetaDataValue mv in ret.Metadata)
                {
                    // One column is added per returned metadata value. A name that already exists,
                    // for example one that matches a fixed SPW_ column, makes Columns.Add throw,
                    // and that value is only logged.
                    DataColumn dc = MetadataValueProcessor.BuildColumnFromMetadataValue(mv);
                    try { dt.Columns.Add(dc); }
                    catch (Exception ex)
                    {
                        m_Logger.Trace("Exception adding column to table:" + ex.Message);
                    }
                }
            }

            //load the first row

            //we build a hashtable for processing by more than 1 function but we use a DataSet object
            //for faster processing
            DataRow dr = lTable.NewRow();
            // Each value is written into the single row. A value that fails to convert is logged,
            // and the rest of the row is still filled.
            if(ret.Metadata != null)
            {
                foreach (ServiceInterface.MetaDataValue mv in ret.Metadata)
                {
                    try
                    {
                        ProcessMetadata(mv, ref dr);
                    }
                    catch (Exception ex)
                    {
                        m_Logger.Trace("metadata exception for {0}:{1}", mv.PropertyName, ex);
                    }
                }
            }
            // The row is added before the fixed fields are set. Those fields are written last and
            // overwrite any metadata value with the same name.
            lTable.Rows.Add(dr);
            
            // The return's date is converted to UTC in place before it is stored.
            ret.LastUpdateDate = ret.LastUpdateDate.ToUniversalTime();
            dr["SPW_LASTUPDATEUTC"] = ret.LastUpdateDate;
            dr["SPW_FILEEXTENSION"] = CommonMethods.MyToString(ret.FileExtension).Trim();
            dr["SPW_CONTAINER"] = ret.Container;
            dr["SPW_AUTHOR"] = ret.Author;
            dr["SPW_TITLE"] = ret.Title;
            dr["SPW_URL"] = ret.Url;
            dr["SPW_CONTENTID"] = contentSourceId.ToString();
            dr["SPW_CONTENTSOURCE"] = Content.Title;

            if (!string.IsNullOrEmpty(ret.DataStoreTypeName))
            {
                dr["SPW_DATASTORETYPENAME"] = ret.DataStoreTypeName;
            }

            if (!string.IsNullOrEmpty(ret.DataStoreTypeID))
            {
                dr["SPW_DATASTORETYPEID"] = ret.DataStoreTypeID;
            }

            // A store's description is shown as SPW_DATASTORE when it is not empty. Otherwise the
            // store name is used.
            if (ds != null)
            {
                dr["SPW_DATASTOREID"] = ds.Id;
                if (ds.Desc != "")
                    dr["SPW_DATASTORE"] = ds.Desc;
                else
                    dr["SPW_DATASTORE"] = ds.Name;
                dr["SPW_DATASTORENAME"] = ds.Name;
                dr["SPW_DATASTOREOWNER"] = ds.Owner;
                dr["SPW_DATASTORETEMPLATEID"] = ds.TemplateId;
                dr["SPW_DATASTORETEMPLATE"] = ds.TemplateDesc;
                dr["SPW_DATASTOREVIEW"] = ds.DefaultViewName;
                dr["SPW_DATASTOREVIEWID"] = ds.DefaultViewId;
            }

            // Only the first server of the connection is recorded, and only when the list is not
            // empty.
            if (_discInfo.Servers)
            {
                //Server
                if ((_connInfo.Servers != null) && (_connInfo.Servers.Length != 0))
                    dr["SPW_SERVER"] = _connInfo.Servers[0].MyToString();
            }

            //file
            switch (ret.FileRetType)
            {
                //We handle all the different types here. No need to double-process when a type is added.
                case ServiceInterface.FileReturnType.BinaryObject:
                    // For a binary return the extension reported by the service replaces the one
                    // passed in. The file name becomes "<content source id>_<new guid>.<ext>", for
                    // example "12_<guid>.pdf", so names never collide.
                    fileContent = new FileContent(ret.FileData);

                    //if the source is in a file path the extension may not have returned anything, we catch the actual extension to make sure the
                    //extension is set accurately
                    if (!string.IsNullOrEmpty(ret.FileExtension))
                        ext = ret.FileExtension;

                    fileName = string.Format("{0}_{1}.{2}", contentSourceId, Guid.NewGuid().ToString(), ext);
                    break;
                // A no-file return uses the fixed name NOFILE. Any other return type leaves
                // fileName and fileContent as the caller passed them.
                case ServiceInterface.FileReturnType.NoFile:
                    fileName = string.Format("NOFILE");
                    break;
            }

            // SPW_PUBLIC is always written as Y or N. This is the column set as IsPublicIndicator
            // in InitModify.
            if (ret.IsPublic)
                dr["SPW_PUBLIC"] = "Y";
            else
                dr["SPW_PUBLIC"] = "N";

            // For mailboxes, unless access is limited to the owner, the store owner gets a view
            // grant keyed by the lower-cased owner id. The grant is added to the service's
            // permissions before they are copied to the caller's list.
            if (_discInfo.MailBoxes)
            {
                if (!Content.PermitOwnerAccessOnly)
                {
                    if (!String.IsNullOrWhiteSpace(ds.Owner))
                    {
                        var lPerm = new ServiceInterface.Permission
                        {
                            AccessLevel = ServiceInterface.AccessLevel.ViewItem,
                            IdentityType = ServiceInterface.IdentityType.User,
                            AccessType = ServiceInterface.AccessType.Grant,
                            IdentityId = ds.Owner.ToLower()
                    };

                        ret.Permissions.Add(lPerm);
                    }
                }
            }
            // Permissions are appended to the caller's list, so any entries it already holds are
            // kept.
            permissions.AddRange(ret.Permissions);
        }

        /// <summary>
        /// Adds the fixed columns every item row carries. The Process* overrides read SPW_TITLE,
        /// SPW_URL, SPW_AUTHOR, SPW_CONTAINER and SPW_FILEEXTENSION back from row 0.
        /// </summary>
        protected void AddColumnsToDataTable(DataTable table)
        {
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_LASTUPDATEUTC", typeof(DateTime)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_FILEPATH", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_URL", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_STATUS", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_VERSIONLABEL", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DESCRIPTION", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_FILEEXTENSION", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_CONTAINER", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_KEYWORDS", typeof(string[])));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_PUBLIC", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_CONTENTSOURCE", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_CONTENTID", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_AUTHOR", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_TITLE", typeof(string)));
        }

        /// <summary>
        /// Adds the store columns. FillItemDS calls it only when the item belongs to a known data
        /// store.
        /// </summary>
        protected static void AddDataStoreInfoColumnsToDataTable(DataTable table)
        {
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORE", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORENAME", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORETYPEID", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORETYPENAME", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTOREOWNER", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTOREID", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORETEMPLATE", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTORETEMPLATEID", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTOREVIEW", typeof(string)));
            table.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("SPW_DATASTOREVIEWID", typeof(string)));
        }

        /// <summary>
        /// Process Author and return results in an array
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <returns>string[]</returns>
        public override string[] ProcessAuthor(
            DataSet ds,
            Hashtable dsTitleHT,
            string id,
            string subid,
            string folderId,
            string folderSubId,
            string ext,
            string fullCrawlURL,
            ref Hashtable persistHT,
            Byte[] fileContent)
        {

            // Returns the author values for an item. It runs the configured format only when
            // authors are editable and the setting differs from the default. Otherwise it returns
            // the single SPW_AUTHOR value from row 0.
            string[] data = null;
            if (_discInfo.AuthorEditable && DefaultValueIsOverridden(Content.ItemAuthor))
            {
                try
                {
                    ScriptableProperty sp = Content.ItemAuthor;

                    // With per-store formats enabled, a format stored for this folder replaces the
                    // content-wide one. Other folders keep the content format.
                    if (_discInfo.AuthorByDataStore && folderId != "")
                    {
                        if (_fmtAuthors.ContainsKey(folderId))
                        {
                            m_Logger.Trace("ProcessAuthor:Using alternate format");
                            sp = (ScriptableProperty)_fmtAuthors[folderId];
                        }
                    }

                    var ctxt = new AdvancedFormatContext
                    {
                        SourceDataset = ds, 
                        CurrentPosition = 0,
                        TitleCollection = dsTitleHT, 
                        ContentId = Content.Id,
                        ConnectionId = ConnectionItem.Id,
                        ConnectionType = ConnectionItem.Type,
                        ItemId = id,
                        ItemSubId = subid,
                        FolderId = folderId,
                        FolderSubId = folderSubId,
                        Extension = ext,
                        FullCrawlUrl = fullCrawlURL,
                        PersistHT = persistHT,
                        FileContent = fileContent,
                        ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty
                    };
                    // A format failure is only logged, and the method then returns null instead of
                    // author values.
                    data = FormatProcessor.ProcessAdvancedFormat(sp, ctxt);
                }
                catch (Exception ex)
                {
                    ThreadAbortExceptionHandler.HandleException(ex);
                    m_Logger.Trace("GetItemData:Exception:author " + ex.ToString());
                }
            }
            else
            {
                data = new string[1];
                data[0] = ds.Tables[0].Rows[0]["SPW_AUTHOR"].ToString();
            }
            return data;
        }

        /// <summary>
        /// A setting counts as overridden when it exists and its column differs from the discovery
        /// default. A null setting, or one left on the default column, means the row value is used.
        /// </summary>
        private bool DefaultValueIsOverridden(ScriptableProperty sPFieldMultiColumnValue)
        {
            if (sPFieldMultiColumnValue == null) return false;
            if (sPFieldMultiColumnValue.Column != this.DiscInfo.DefaultValueForOverridableFields) return true;
            return false;
        }

        /// <summary>
        /// Process one file's Extension
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <returns>string</returns>
        public override string ProcessExtension(
            DataSet ds,
            Hashtable dsTitleHT,
            string id,
            string subid,
            string folderId,
            string folderSubId,
            string ext,
            string fullCrawlURL,
            ref Hashtable persistHT,
            Byte[] fileContent)
        {

            // Processing runs only for a scripted setting with non-blank script text, or for an
            // unscripted setting whose column is not blank and is not the default. Otherwise row
            // 0's SPW_FILEEXTENSION is returned.
            bool process = false;
            if (Content.ItemExtension != null)
            {
                if (Content.ItemExtension.IsValueScripted)
                {
                    if (Content.ItemExtension.ScriptText.Trim() != "")
                        process = true;
                }
                else if (Content.ItemExtension.Column.Trim() != "" && DefaultValueIsOverridden(Content.ItemExtension))
                    process = true;
            }

            return process ?
                base.ProcessExtension(
                    ds,
                    dsTitleHT,
                    id,
                    subid,
                    folderId,
                    folderSubId,
                    ext,
                    fullCrawlURL,
                    ref persistHT,
                    fileContent)
                : ds.Tables[0].Rows[0]["SPW_FILEEXTENSION"].ToString();
        }

        /// <summary>
        /// Process one file's title
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <returns>string</returns>
        public override string ProcessTitle(
            DataSet ds,
            Hashtable dsTitleHT,
            string id,
            string subid,
            string folderId,
            string folderSubId,
            string ext,
            string fullCrawlURL,
            ref Hashtable persistHT,
            Byte[] fileContent)
        {

            // Unlike ProcessAuthor, a failed title format is rethrown, so an item with a bad title
            // script fails. Only the first formatted value is used, and an empty result gives "".
            string data = "";
            if (_discInfo.TitleEditable && DefaultValueIsOverridden(Content.ItemTitle))
            {
                try
                {
                    ScriptableProperty itemTitle = Content.ItemTitle;

                    // Per-store title formats replace the content-wide one in the same way as for
                    // authors.
                    if (_discInfo.TitleByDataStore && folderId != "")
                    {
                        if (_fmtTitles.ContainsKey(folderId))
                        {
                            m_Logger.Trace("ProcessTitle:Using alternate format");
                            itemTitle = (ScriptableProperty)_fmtTitles[folderId];
                        }
                    }

                    var ctxt = new AdvancedFormatContext
                    {
                        SourceDataset = ds, 
                        CurrentPosition = 0,
                        TitleCollection = dsTitleHT, 
                        ContentId = Content.Id,
                        ConnectionId = ConnectionItem.Id,
                        ConnectionType = ConnectionItem.Type,
                        ItemId = id,
                        ItemSubId = subid,
                        FolderId = folderId,
                        FolderSubId = folderSubId,
                        Extension = ext,
                        FullCrawlUrl = fullCrawlURL,
                        PersistHT = persistHT,
                        FileContent = fileContent,
                        ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty
                    };

                    var processData = FormatProcessor.ProcessAdvancedFormat(itemTitle, ctxt);

                    if (processData != null && processData.Length > 0)
                        data = processData[0];
                }
                catch (Exception ex)
                {
                    m_Logger.Trace("GetItemData:Exception:title " + ex);
                    throw new ApplicationException("Problem with Title field. Missing or invalid script:" + ex.Message, ex);
                }
            }
            else
            {
                data = ds.Tables[0].Rows[0]["SPW_TITLE"].ToString();
            }

            return data;
        }

        /// <summary>
        /// Process one file's URL
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <returns>string</returns>
        public override string ProcessURL(
            DataSet ds,
            Hashtable dsTitleHT,
            string id,
            string subid,
            string folderId,
            string folderSubId,
            string ext,
            string fullCrawlURL,
            ref Hashtable persistHT,
            Byte[] fileContent)
        {

            // Same rule as ProcessExtension, applied to the item URL, with SPW_URL as the
            // fallback.
            bool process = false;
            if (Content.ItemUrl != null)
            {
                if (Content.ItemUrl.IsValueScripted)
                {
                    if (Content.ItemUrl.ScriptText.Trim() != "")
                        process = true;
                }
                else if (Content.ItemUrl.Column.Trim() != "" && DefaultValueIsOverridden(Content.ItemUrl))
                    process = true;
            }

            return process ?
                base.ProcessURL(
                    ds,
                    dsTitleHT,
                    id,
                    subid,
                    folderId,
                    folderSubId,
                    ext,
                    fullCrawlURL,
                    ref persistHT,
                    fileContent)
                : ds.Tables[0].Rows[0]["SPW_URL"].ToString();
        }

        /// <summary>
        /// Process one file's Container URL
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderId"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <returns>string</returns>
        public override string ProcessContainerURL(
            DataSet ds,
            Hashtable dsTitleHT,
            string id,
            string subid,
            string folderId,
            string folderSubId,
            string ext,
            string fullCrawlURL,
            ref Hashtable persistHT,
            Byte[] fileContent)
        {

            // The container URL is processed by the base only when it is editable and overridden.
            // Otherwise row 0's SPW_CONTAINER is returned.
            bool process = false;
            if (_discInfo.ContainerURLEditable && DefaultValueIsOverridden(Content.ItemContainerUrl))
                process = true;

            return process ?
                base.ProcessContainerURL(
                    ds,
                    dsTitleHT,
                    id,
                    subid,
                    folderId,
                    folderSubId,
                    ext,
                    fullCrawlURL,
                    ref persistHT,
                    fileContent)
                : ds.Tables[0].Rows[0]["SPW_CONTAINER"].ToString();
        }

        /// <summary>
        /// Build a generic ContentMetadataItem
        /// </summary>
        /// <param name="tcontentId"></param>
        /// <param name="name"></param>
        /// <param name="desc"></param>
        /// <param name="createManaged"></param>
        /// <param name="dtype"></param>
        /// <param name="cols"></param>
        /// <returns>ContentMetadataItem</returns>
        private ContentMetadataItem GenMetaItem(
            string tcontentId,
            string name,
            string desc,
            ContentItem contentItem,
            Boolean createManaged,
            MetadataValueDataType dtype,
            string cols)
        {

            // Builds an unsaved metadata item through the data layer. Its title and property are
            // the same name, and its flags are copied from the content's defaults.
            IContentSourceMetadataPropertyService csmpc = DalFactory.GetContentSourceMetadataPropertyService();
            ContentMetadataItem mi = csmpc.Create();

            //General
            mi.Description = desc;
            mi.IsManagedProperty = createManaged;
            mi.Property = name;
            mi.Content = tcontentId;
            mi.Value = new DataAccess.ScriptableProperty();
            mi.Title = name;
            mi.ModerationComments = "";

            //Settings
            mi.IsActive = contentItem.DefaultIsActive;
            mi.IsRefinable = contentItem.DefaultIsRefinable;
            mi.IsRetrievable = contentItem.DefaultIsRetrievable;
            mi.IsSearchable = contentItem.DefaultIsSearchable;
            mi.IsFullTextIndex = contentItem.DefaultIsFullTextIndex;
            mi.IsExactMatch = contentItem.DefaultIsExactMatch;
            mi.IsSortable = contentItem.DefaultIsSortable;
            mi.IsLocked = false;

            //DataType
            mi.ContentType = dtype.ToString();
            mi.DataType = dtype;
            mi.DataTypeString = dtype.ToString();
            // The column reference is stored both as the item's column and as an unscripted value,
            // so the value reads straight from that column.
            mi.Column = cols;

            //Value
            mi.Value.Column = cols;
            mi.Value.ScriptText = "";
            mi.Value.IsValueScripted = false;

            mi.CustomDate1 = DateTime.Now;
            mi.CustomDate2 = DateTime.Now;
            mi.CustomNumber1 = 0;
            mi.CustomNumber2 = 0;
            mi.CustomText1 = "";
            mi.CustomText2 = "";

            return mi;
        }

        /// <summary>
        /// Lists the column names a user can map. It starts from the base list, adds the prefixed
        /// data store constants in lower case for DataStores connections, and adds type metadata
        /// names when discovery reports types. Exact duplicates are removed.
        /// </summary>
        public override String[] GetAvailableColumns(
            ConnectionItem connection,
            ContentItem content)
        {
            var lStart = System.Diagnostics.Stopwatch.StartNew();
            var mappings = new TypeMappings(DalFactory, connection.Id);
            List<String> lRet =
                base.GetAvailableColumns().ToList();
            if ( this.DiscInfo.DataStores )
            {
                lRet.AddRange(
                    InternalAttributes.DatastoreConnectorSpecificPrefixedConstants
                        .Select(s => s.ToLower()) );
            }

            // Metadata names come from the given content's type filter and mode. The discovery
            // TypesFilter flag decides whether that filter applies.
            if (this.DiscInfo.Types)
                lRet.AddRange(
                    mappings.GetMetadataDefinitions(
                        ((WsContentItem)content).ContentTypesFilterValue,
                        ((WsContentItem)content).ContentTypesFilterType,
                        this.DiscInfo.TypesFilter)
                    .Select(x => x.Name));

            m_Logger.Trace($"Retrieved Available Columns in {lStart.ElapsedMilliseconds}ms");
            return lRet.Distinct().ToArray();
        }

        /// <summary>
        /// Generate Meta Info
        /// </summary>
        /// <param name="tcontentId"></param>
        /// <param name="createManaged"></param>
        /// <returns>MetaPropertiesCollection</returns>
        public override MetaPropertiesCollection GenMeta(
            string tcontentId,
            Boolean createManaged,
            ContentItem contentItem)
        {
            // Builds metadata properties from type definitions when discovery reports types, and
            // otherwise from the base. Built-in and enrichment pipeline properties are added in
            // both cases.
            MetaPropertiesCollection md = new MetaPropertiesCollection();

            if (_discInfo.Types)
            {
                var mappings = new TypeMappings(DalFactory, contentItem.ConnectionId);
                var mdef =
                    mappings.GetMetadataDefinitions(
                        this.Content.ContentTypesFilterValue,
                        this.Content.ContentTypesFilterType,
                        this.DiscInfo.TypesFilter);

                foreach (var d in mdef)
                {
                    // The property name is the content prefix followed by the cleaned name in
                    // upper case. The column stays the raw name in brackets, so "Status" reads
                    // from "[Status]".
                    var propname =
                        contentItem.PropertyPrefix +
                        CommonMethods.CleanCaptions(d.Name).ToUpper();

                    MetadataValueDataType dvt;
                    // Service types map to the framework's data types, with tables becoming
                    // arrays. Any unlisted type falls back to text.
                    switch (d.DataType)
                    {
                        case ServiceInterface.MetaDataTypeEnum.Table:
                            dvt = MetadataValueDataType.Array;
                            break;
                        case ServiceInterface.MetaDataTypeEnum.Bool:
                            dvt = MetadataValueDataType.Boolean;
                            break;
                        case ServiceInterface.MetaDataTypeEnum.Date:
                            dvt = MetadataValueDataType.DateTime;
                            break;
                        case ServiceInterface.MetaDataTypeEnum.Double:
                            dvt = MetadataValueDataType.Numeric;
                            break;
                        case ServiceInterface.MetaDataTypeEnum.Integer:
                            dvt = MetadataValueDataType.Integer;
                            break;
                        case ServiceInterface.MetaDataTypeEnum.String:
                            dvt = MetadataValueDataType.Text;
                            break;
                        default:
                            dvt = MetadataValueDataType.Text;
                            break;
                    }

                    ContentMetadataItem metaInfo =
                        GenMetaItem(
                            tcontentId, 
                            propname,
                            d.Description, 
                            contentItem, 
                            createManaged,
                            dvt, 
                            "[" + d.Name + "]");
                    metaInfo.IsMultiValued = d.IsMultivalue;
                    md.Add(metaInfo);
                }
            }
            else
            {
                md = base.GenMeta(tcontentId, createManaged, contentItem);
            }
            AddBuiltInMetadata(md, tcontentId, createManaged);

            AddEnrichmentPipelineMetadata(md, tcontentId, contentItem, createManaged);

            return md;
        }

        /// <summary>
        /// Decides whether a row passes the content's filter script. An empty or whitespace script
        /// keeps every row and does not run the script engine.
        /// </summary>
        protected override bool RunFilterScript(DataSet param, Hashtable dsHT, int currRow, ContentItem lcont, ConnectionItem lconn, string tid, string tsubid, string ftid, string ftsubid, string ext)
        {
            string singleCommand = string.Empty;
            if (!string.IsNullOrEmpty(lcont.FilterScript)) singleCommand = lcont.FilterScript;

            AdvancedFormatContext ctxt = new AdvancedFormatContext {
                SourceDataset = param,
                CurrentPosition = currRow,
                TitleCollection = dsHT, 
                ItemId = tid,
                ItemSubId = tsubid,
                FolderId = ftid,
                FolderSubId = ftsubid,
                Extension = ext,
                FullCrawlUrl = null,
                FileContent = null,
                ContentId = lcont.Id,
                ConnectionId = lconn.Id,
                ConnectionType = lconn.Type

            };

            return singleCommand.Trim() == string.Empty || FormatProcessor.ExecuteFilterScript(singleCommand, ctxt);
        }


        protected bool ProcessMetadata(ServiceInterface.MetaDataValue mv, ref DataRow dr)
        {
            //we determine multivalue based on whether the data type is actually an array or the string array datatable (default for strings, since they return
            //dec4 as bytearray and bytearrayarray;
            if (mv.Value is Array && mv.DataType != ServiceInterface.MetaDataTypeEnum.Table)
                mv.IsMultiValue = true;

            // An array value of any type other than Table is marked multi-valued before dispatch.
            // The typed setters then see a multi-value, while Table values are stored as they are.
            // Unlisted data types write nothing and still return true.
            switch (mv.DataType)
            {
                //table must be first case since we just set the string array as the value right away and there's no conversion.
                case ServiceInterface.MetaDataTypeEnum.Table:  //stored as a string array
                    return MetadataValueProcessor.SetDataTableValue(mv, dr);
                //string properties are handled here. this must be the second item, since we don't work with encodings in byte arrays
                case ServiceInterface.MetaDataTypeEnum.String:
                    return MetadataValueProcessor.SetStringValue(mv, dr);

                //try to cast as what we know the type to be
                case ServiceInterface.MetaDataTypeEnum.Double:
                    return MetadataValueProcessor.SetValue<double>(mv, dr);
                case ServiceInterface.MetaDataTypeEnum.Bool:
                    return MetadataValueProcessor.SetValue<bool>(mv, dr);
                case ServiceInterface.MetaDataTypeEnum.Integer:
                    return MetadataValueProcessor.SetValue<Int32>(mv, dr);
                case ServiceInterface.MetaDataTypeEnum.Date:
                    return MetadataValueProcessor.SetDateTimeValue(mv, dr);
            }
            return true;
        }

        /// <summary>
        /// Joins the selected store ids with the separator for the SelectedDataStores parameter of
        /// the security calls. It returns an empty string when there are no ids or neither store
        /// mode is on.
        /// </summary>
        public string GetDataStoreIds(WsConnectionItem connectionItem)
        {
            const String separator = "!!@@!!";
            var ids = new List<String>();

            // Store ids are read fresh from the connection passed in, not from the cached
            // _dataStores. A value that fails to deserialize gives an empty list.
            if ((this._discInfo.DataStores))
            {
                ServiceInterface.DataStoreInfoReturn dataStoreInfoReturn =
                    (ServiceInterface.DataStoreInfoReturn)CommonFunctions.DeSerialize(
                    CommonMethods.MyToString(
                    connectionItem.GetWSDataStoreValue()),
                    typeof(ServiceInterface.DataStoreInfoReturn))
                    ?? new ServiceInterface.DataStoreInfoReturn();

                ids = dataStoreInfoReturn
                    .DataStores?.Select(x => x.Id).ToList();
            }
            else if (this._discInfo.MailBoxes)
            {
                var mboxSvc = this.DalFactory.GetDatastoreService();
                var mailboxes = mboxSvc.GetMailboxesByConnectionId(connectionItem.Id);
                // For mailboxes only active entries count, and they are identified by SourceId,
                // the same key used in the data store table.
                ids = mailboxes?.Where(x => x.IsActive)?.Select(x => x.SourceId)?.ToList();
            }

            if ( ids == null ||
                 !ids.Any() )
                return String.Empty;
            // For ids "a" and "b" the result is "a!!@@!!b". A single id is returned without any
            // separator.
            return String.Join( separator, ids );
        }

        #endregion

    }

}
