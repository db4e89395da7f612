/*
 * Turns items named by a subclass's Crawl and filled by its FillItemDS into indexable
 * CrawlItemData with built-in and configured metadata, file content, exclusion checks and ACL
 * properties. Init must run first: it loads the configuration, content and connection records and
 * builds the processors the other methods read. GetItem then takes each item through the delete
 * flag, filter script, unstructured data, public flag, up to two ProcessSecurity passes, metadata
 * and diagnostics, in that order. ProcessSecurity resolves raw permissions through the shared
 * security map into per-level tables, written as Acl entries or prefixed filter strings. Script
 * hosts share one compiled-script cache, persisted hashtable and lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using RallaRen.Scripting;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using RallaRen.TextExtraction;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Search.Performance;
using DorbeRex.Search.Business;
using DorbeRex.Search.Common.Business;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.DataAccess.ListImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Security.SecurityAdapterService;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// Subclasses supply Crawl and FillItemDS and may override the virtual hooks such as GetItem,
    /// GetDownloadImpl, RunFilterScript, InitModify, GetBuiltInPropertyList and the Process* format
    /// methods; the state these read, such as Content, ConnectionItem and FormatProcessor, is
    /// assigned in Init.
    /// </summary>
    public abstract class iCrawlSource : CrawlSourceBase
    {
        /// <summary>
        /// Tells ProccesRawSecurity whether a raw entry is stored as a group identity (IsGroup
        /// true) or as a user identity.
        /// </summary>
        public enum SecurityEntityType
        {
            Group,
            User
        }

        /// <summary>
        /// Grant or deny; ProccesRawSecurity turns it into IsAllowed, while the Process...ByType
        /// methods use it only to pick the word 'Granted' or 'Denied' for trace text.
        /// </summary>
        public enum SecurityType
        {
            Grant,
            Deny
        }

        /// <summary>
        /// Set from Init's source argument. It keys the ACL group rows saved by BuildAclGroup,
        /// starts the generated blob file names, and selects the metadata definitions read by
        /// GetFilenameFromPattern.
        /// </summary>
        protected int contentSourceId;
        

        /// <summary>
        /// Null until ContentOwner first resolves it; written only while holding _contentOwnerSync.
        /// </summary>
        private IUser _contentOwner;
        private readonly object _contentOwnerSync = new object();

        /// <summary>
        /// Filled only when saveLastDS is true, with the dataset of the latest GetItem call;
        /// GenMeta reads it right after such a call.
        /// </summary>
        public DataSet lastDS;

        /// <summary>
        /// Loaded once in Init; MetadataProcessor is constructed with these definitions and the
        /// enrichment pipeline receives them for each item.
        /// </summary>
        private IEnumerable<ContentMetadataItem> _metadataItems;

        /// <summary>
        /// Built by InitializeSecurityIdentities or assigned through SecurityMap. ProcessSecurity,
        /// its resolve helpers, ProcessDelayGroupsUpdate and the Users and Groups wrappers
        /// dereference it, so it has to be set before any item reaches security processing.
        /// </summary>
        private ISecurityMap _securityMap; 

        /// <summary>
        /// When true, GetItem stores its dataset in lastDS and returns straight after FillItemDS,
        /// so no delete check, security or metadata is applied to that item.
        /// </summary>
        public bool saveLastDS;
        /// <summary>
        /// Copied from Init's limited argument; when true GetItem runs neither ProcessSecurity
        /// pass.
        /// </summary>
        public bool limitedMode;

        /// <summary>
        /// Set by Init; ReportFullCrawlItems lower-cases it into the SiteUrl of each reported crawl
        /// URL.
        /// </summary>
        protected string sitePath = "";

        /// <summary>
        /// Calling iCrawlSource.Init sets this variable
        /// </summary>
        public ConfigurationItem configItem;

        /// <summary>
        /// Calling iCrawlSource.Init sets this variable to the path of the logging folder
        /// </summary>
        protected string logPath = "c:\\";

        /// <summary>
        /// CustomScript cache object
        /// </summary>
        internal readonly Hashtable _scriptCache = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Test bench mode (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public bool testBenchMode = false;

        /// <summary>
        /// List of allowed crawl extensions (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public IEnumerable<string> allowedCrawlExtensions = new List<string>();

        /// <summary>
        /// List of excluded crawl extensions (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public IEnumerable<string> excludedCrawlExtensions = new List<string>();

        /// <summary>
        /// Allow items with no extension - default true  (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public bool allowItemsWithNoExtension = true;

        /// <summary>
        /// Init errors  (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public string initErrors = "";

        /// <summary>
        /// Filter string entries that deny access begin with this text, while allow entries get the
        /// empty prefix below. The owner-adding loop in ProcessSecurity relies on it: an entry that
        /// does not start with the deny prefix counts as a grant.
        /// </summary>
        private const string SECURITY_PREFIX_DENY = "9";
        private const string SECURITY_PREFIX_ALLOW = "";

        /// <summary>
        /// Ignore ACL's on report  (ONLY FOR DEVELOPMENT USE)
        /// </summary>
        public bool testBenchIgnoreACLs = false;

        /// <summary>
        /// Failure count per folder, keyed folderID + ";#" + folderSubId and stored as a boxed int;
        /// DoIncrementalCrawl writes it.
        /// </summary>
        protected Hashtable folderIncrementalFailListHT = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Download mode
        /// </summary>
        public bool downloadMode = false;

        /// <summary>
        /// Crawler type
        /// </summary>
        public string crawler = "spsearch";

        /// <summary>
        /// Supports the logging engine
        /// </summary>
        public bool supportsLoggingEngine = true;

        /// <summary>
        /// Object that syncs access to lockableContentHT
        /// </summary>
        private readonly object _lockableObject = new object();

        public const string DEFAULT_EXTENSION = "SPW";

        
        /// <summary>
        /// Hashtable that allows the lockable content script access to global content variables
        /// </summary>
        private readonly Hashtable _persistContentHT = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Hashtable that allows the public user script access to global content variables
        /// </summary>
        public Hashtable persisteUserScriptHT = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Returns the path exactly as passed to Init, without the lower-casing applied in
        /// ReportFullCrawlItems.
        /// </summary>
        public string SitePathUrl
        {
            get { return sitePath; }
        }

        /// <summary>
        /// Assigning a map here does not call FlushCache or LoadMapData, which
        /// InitializeSecurityIdentities calls on a map it builds itself.
        /// </summary>
        public ISecurityMap SecurityMap
        {
            get
            {
                return _securityMap;
            }
            set
            {
                _securityMap = value;
            }
        }

        /// <summary>
        /// Double-checked lazy load: the first reader takes the lock, reads the owner identifier
        /// from configuration and resolves it through TargetDirectory; later readers get the cached
        /// user without locking. A null lookup result is not cached, so the lookup repeats on the
        /// next read.
        /// </summary>
        public IUser ContentOwner
        {
            get
            {
                if (_contentOwner == null)
                {
                    lock (_contentOwnerSync)
                    {
                        if (_contentOwner == null)
                        {
                            // The identifier comes from a fresh configuration read through
                            // DalFactory, not from the configItem field.
                            var ownerIdentifier = DalFactory.GetConfigurationService().Get().TargetDirectory.ContentOwner;
                            _contentOwner = TargetDirectory.GetUserByDisplayIdentifier(ownerIdentifier);
                        }
                    }
                }

                return _contentOwner;
            }
        }

        /// <summary>
        /// Builds a new SystemIdentityInfo from ContentOwner on every read, copying the display
        /// name into ActiveDirectoryId and setting IsGroup false; a non-public ProcessSecurity pass
        /// reads it four times, getting a fresh object each time.
        /// </summary>
        public SystemIdentityInfo Owner
        {
            get
            {
                var siiOwner = new SystemIdentityInfo();
                siiOwner.SID = ContentOwner.InternalIdentifier;
                siiOwner.Name = ContentOwner.DisplayIdentifier;
                siiOwner.ActiveDirectoryId = siiOwner.Name;
                siiOwner.IsGroup = false;
                return siiOwner;
            }
        }


        private static ILogger _logger = LogManager.GetLogger(typeof(iCrawlSource));
        /// <summary>
        /// Job history id handed to Init, readable through CurrentJobHistoryId.
        /// </summary>
        private int m_CurrentJobHistoryId = 0;
        public int CurrentJobHistoryId
        {
            get { return m_CurrentJobHistoryId; }
        }

        /// <summary>
        /// Connection of the crawled content, loaded in Init; its Id and Type are copied into the
        /// AdvancedFormatContext objects built in this class, and it is passed to the filter
        /// script.
        /// </summary>
        protected ConnectionItem ConnectionItem { get; set; }
        /// <summary>
        /// Either the connection named by MasterSecurityConnectionId or ConnectionItem itself. It
        /// decides expanded group hashing, the all-users group, the user and group mapping scripts,
        /// the script handler type and the hex id embedded in group filter strings.
        /// </summary>
        protected ConnectionItem SecurityConnectionItem { get; set; }
        /// <summary>
        /// Set in Init; GetItem calls it for configured and custom scripted metadata without a null
        /// check, so Init must have completed first.
        /// </summary>
        protected IMetadataProcessor _metadataProcessor;
        /// <summary>
        /// Set in Init; GetItem checks it for null before each use.
        /// </summary>
        protected IDsMetadataProcessor _datasetMetadataProcessor;


        private string BuildDownloadErrorPageUrl(string message)
        {
            return "";
        }

        /// <summary>
        /// Wrapper that goes to TargetDirectory users
        /// </summary>
        public IDictionary<string, UserMappingItem> Users
        {
            // Reads through to the security map, so the map must be set before ExecuteACLScript
            // builds its host from this property.
            get { return _securityMap.Users;  }
        }

        /// <summary>
        /// Wrapper that goes to TargetDirectory groups
        /// </summary>
        public IDictionary<string, GroupMappingItem> Groups
        {
            get { return _securityMap.Groups; }
        }

        /// <summary>
        /// Subclass hook returning one page of item references. DoFullCrawl passes isIncremental
        /// false and DoIncrementalCrawl true; the first DoFullCrawl overload sends SyncToken.Empty
        /// with isFirstPage true, the second the caller's token with false.
        /// </summary>
        protected abstract CrawlItemCollection Crawl(string folderID, string folderSubId, SyncToken syncToken, bool isIncremental, bool isFirstPage, CancellationToken cancellationToken);


        /// <summary>
        /// Subclass hook that GetItem calls once per item. It fills itemDS and, through the ref and
        /// list parameters, returns the file content, file name, temp-file flag and raw
        /// permissions; GetItem passes noFiles as false and later filters the permissions list for
        /// its two ACL passes.
        /// </summary>
        protected abstract void FillItemDS(string id, string subid, string folderID, string folderSubId, string ext, DataSet itemDS, ref bool fileIsTemp, bool isIncremental, bool securityOnly, FetchTypeFlags fetchType, bool noFiles, ref FileContent fileContent, ref string fileName, List<Permission> permissions);

        /// <summary>
        /// Property that holds the max page sized set in the target config. Determines the maximum number of item results
        /// returned from a crawl.
        /// </summary>
        public int MaxReturns
        {
            get;
            set;
        }


        /// <summary>
        /// Passed to initializing script parameter 
        /// </summary>
        public string ExecutionContext { get; set; }

        /// <summary>
        /// Created in Init only when the content has a pipeline service URL; GetItem calls it only
        /// behind the same URL check, so it stays null otherwise.
        /// </summary>
        public IEnrichmentPipeline EnrichmentPipeline { get; set; }

        /// <summary>
        /// Created in Init from the log path and configuration; it evaluates the content's
        /// scriptable formats for extension, title, URL, author, container and unstructured data.
        /// </summary>
        public IAdvancedFormatProcessor FormatProcessor { get; set; }

        /// <summary>
        /// Initialize crawl object
        /// </summary>
        /// <param name="sitepth"></param>
        /// <param name="dalServiceFactory"></param>
        /// <param name="source"></param>
        /// <param name="logfilepath"></param>
        /// <param name="limited"></param>
        /// <param name="jobHistoryId"></param>
        public virtual void Init(string sitepth, IDalServiceFactory dalServiceFactory, int source, string logfilepath, bool limited, int jobHistoryId)
        {
            _logger.Debug("[Init] method called.");
            // These plain fields are assigned before the try block, so they hold their new values
            // even if a lookup below throws.
            limitedMode = limited;
            contentSourceId = source;
            logPath = logfilepath;
            sitePath = sitepth;
            // Assigned before the first service call, since each lookup in this method goes
            // through DalFactory.
            DalFactory = dalServiceFactory;
            try
            {
                // Kept for script compilation in the script hosts and for the property prefix used
                // by AddDiagnosticMetadata.
                configItem = DalFactory.GetConfigurationService().Get();

                FormatProcessor = new AdvancedFormatProcessor(logfilepath, configItem);
                m_CurrentJobHistoryId = jobHistoryId;

                IContentService<ContentItem> contentDataService = DalFactory.GetContentService();
                Content = contentDataService.Get(source);


                // The enrichment pipeline is created only when a service URL is configured.
                if (!string.IsNullOrEmpty(Content.PipelineServiceUrl))
                {
                    // If the PostProcessingMethod text does not parse, TryParse leaves the value
                    // at the enum's default and that default is passed on.
                    Enum.TryParse<PostProcessingMethod>(Content.PostProcessingMethod, out var PostProcessingMethodValue);

                    EnrichmentPipeline = new EnrichmentPipelineFactory()
                        .CreatePipeline(
                            PostProcessingMethodValue,
                            Content.PipelineServiceUrl,
                            Content.PipelineServiceAuthInfo,
                            Content.CewsOutputProperties);
                }

                IConnectionService<ConnectionItem> connectionItemService = DalFactory.GetConnectionService();
                ConnectionItem = connectionItemService.Get(Content.ConnectionId);
                // A positive MasterSecurityConnectionId loads a separate connection for security;
                // zero or a negative value makes the content's own connection serve both roles.
                SecurityConnectionItem = ConnectionItem.MasterSecurityConnectionId > 0
                    ? connectionItemService.Get(ConnectionItem.MasterSecurityConnectionId)
                    : ConnectionItem;

                _logger.Debug("iCrawlSource.init() testBenchIgnoreACLs is set to: {0}", testBenchIgnoreACLs);
                // Identities load here only in test bench mode; in other modes
                // InitializeSecurityIdentities must be called, or SecurityMap set, before
                // ProcessSecurity runs.
                if (testBenchMode)
                    InitializeSecurityIdentities();

                try
                {
                    MaxReturns = Content.MaxPageSize;

                    // The page size is clamped: values below 1 or above 200000 become 20000. For
                    // example 0 and 250000 both give 20000, while 5000 is kept as is.
                    if (MaxReturns < 1 || MaxReturns > 200000)
                        MaxReturns = 20000;
                }
                catch (Exception)
                {
                    // Any exception while reading MaxPageSize also yields 20000.
                    MaxReturns = 20000;
                }

                // Subclass hook; the base returns false and Init ignores the result either way.
                InitModify();
                // Definitions are read for MasterContentId when it has a value and for the
                // content's own Id otherwise.
                _metadataItems = DalFactory.GetContentSourceMetadataPropertyService().GetAllContentMetadataByContent(Content.MasterContentId ?? Content.Id);
                // Built after the definitions load, because the processor takes them as a
                // constructor argument.
                _metadataProcessor = new MetadataProcessor(
                    FormatProcessor,
                    ConnectionItem,
                    Content,
                    _metadataItems);

                // Gets the dataset content, connection and property services for its own lookups;
                // GetItem uses it for cache filling and for a second metadata pass.
                _datasetMetadataProcessor = new DsMetadataProcessor(
                    FormatProcessor,
                    ConnectionItem,
                    Content,
                    DalFactory.GetDsContentService(),
                    DalFactory.GetDsConnectionService(),
                    DalFactory.GetDatasetMetadataPropertyService());

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces any current map with one built for the security connection, flushes its cache
        /// and loads its data; test bench mode loads read-only, other modes let missing entries be
        /// created. With no security connection the existing map is kept.
        /// </summary>
        public virtual void InitializeSecurityIdentities()
        {
            _logger.Debug("Loading InitializeSecurityIdentities");
            if (SecurityConnectionItem != null)
            {
                _securityMap = new SecurityMap(DalFactory, SecurityConnectionItem);
                _securityMap.FlushCache();
                _securityMap.LoadMapData(
                    testBenchMode
                        ? SECURITY_MAP_USAGE.READ_ONLY
                        : SECURITY_MAP_USAGE.READ_CREATE_IF_MISSING);
            }
        }

        /// <summary>
        /// First page of a full crawl: empty sync token and isFirstPage true. Items are reported to
        /// the EnumReport data reporter before being returned; an exception from Crawl skips
        /// reporting.
        /// </summary>
        public CrawlItemCollection DoFullCrawl(string folderID, string folderSubId, global::System.Threading.CancellationToken cancellationToken)
        {
            var results =  Crawl(folderID, folderSubId, SyncToken.Empty, false, true, cancellationToken);
            ReportFullCrawlItems(results);
            return results;

        }

        /// <summary>
        /// Follow-up page of a full crawl, using the caller's sync token with isFirstPage false.
        /// </summary>
        public CrawlItemCollection DoFullCrawl(string folderID, string folderSubId, SyncToken syncToken, CancellationToken cancellationToken)
        {
            var results = Crawl(folderID, folderSubId, syncToken, false, false, cancellationToken);
            ReportFullCrawlItems(results);
            return results;
        }

        /// <summary>
        /// Writes one EnumReport row per item when that reporter is enabled, using the crawl id
        /// from the logging context, or an empty string when the context lacks it, and a crawl URL
        /// built per item.
        /// </summary>
        private void ReportFullCrawlItems(CrawlItemCollection items)
        {
            IDataReporter dataReporter = LogManager.GetDataReporter("EnumReport", "Item Id", "Item SubId", "Folder Id", "Folder SubId", "Crawl URL", "Item Modification Type");
            if (dataReporter.IsEnabled)
            {
                string spCrawlId = "";
                if (LoggingContext.Current.EventContext.ContainsKey("SpCrawlId"))
                {
                    spCrawlId = Convert.ToString(LoggingContext.Current.EventContext["SpCrawlId"]);
                }

                foreach (var item in items)
                {
                    var crawlUrl = new CrawlUrl();
                    crawlUrl.Id = item.id;
                    crawlUrl.SubId = item.subid;
                    crawlUrl.FolderId = item.folderid;
                    crawlUrl.FolderSubId = item.foldersubid;
                    crawlUrl.Type = CrawlUrl.UrlType.ItemVersion;
                    crawlUrl.ContentSourceId = Content.Id;
                    crawlUrl.SpContentSourceId = Content.SsaContentSourceId;
                    crawlUrl.SiteUrl = sitePath.ToLower();
                    // The handler is the content type with spaces replaced by "x0020_", then ".",
                    // then the content id; e.g. content type "My Db" with Id 7 gives
                    // "Myx0020_Db.7".
                    crawlUrl.Handler = Content.ContentType.Replace(" ", "x0020_") + "." + Content.Id;
                    crawlUrl.Extension = item.extension;
                    // The modification type column is written as an empty string.
                    dataReporter.Report(spCrawlId, item.id, item.subid, item.folderid, item.foldersubid, crawlUrl.ToString(false), "");

                }
            }

        }

        /// <summary>
        /// Runs an incremental page and tracks failures per folder key. Success resets the counter
        /// to 0 before reporting; a failure creates it at 1 or increments it and rethrows, so a
        /// failed page is not reported.
        /// </summary>
        public CrawlItemCollection DoIncrementalCrawl(string folderID, string folderSubId, SyncToken syncToken, bool isFirstPage, CancellationToken cancellationToken)
        {
            var results = new CrawlItemCollection();

            try
            {
                _logger.Debug("DoIncrementalCrawl: About to reset event waithandle");

                results = Crawl(folderID, folderSubId, syncToken, true, isFirstPage, cancellationToken);

                // Key example: folder "A" with sub id "B" is stored under "A;#B".
                folderIncrementalFailListHT[folderID + ";#" + folderSubId] = 0;
            }
            catch (System.Exception err)
            {
                ThreadAbortExceptionHandler.HandleException(err);

                _logger.Debug("DoIncrementalCrawl: exception", err);
                if (folderIncrementalFailListHT.ContainsKey(folderID + ";#" + folderSubId))
                {
                    // Two failed pages in a row leave the count at 2, and the next success puts it
                    // back to 0. The stored value is a boxed int, hence the cast.
                    folderIncrementalFailListHT[folderID + ";#" + folderSubId] = (int)folderIncrementalFailListHT[folderID + ";#" + folderSubId] + 1;
                }

                else
                {
                    folderIncrementalFailListHT[folderID + ";#" + folderSubId] = 1;
                }

                throw;
            }


            ReportFullCrawlItems(results);
            return results;
        }


    #region Incremental

        /// <summary>
        /// The base returns an empty collection and leaves securityOnly unchanged.
        /// </summary>
        public virtual CrawlItemCollection DoCrawlChanges(string folderID, string folderSubId, SyncToken syncToken, ref bool securityOnly, bool isFirstPage, global::System.Threading.CancellationToken cancellationToken)
        {
            return new CrawlItemCollection();
        }
    #endregion


        /// <summary>
        /// Wraps GetDownloadImpl so an exception becomes an empty result carrying only the
        /// exception message in warningMSG. Whenever warningMSG is set, by either path, errorURL is
        /// filled from BuildDownloadErrorPageUrl.
        /// </summary>
        public RetrieveFileData GetDownload(string id, string subid, string folderID, string folderSubId, string ext, string username, string groups, bool clientPreferDownload, string filenamePattern)
        {
            RetrieveFileData rslt;
            try
            {
                rslt = GetDownloadImpl(id, subid, folderID, folderSubId, ext, username, groups, clientPreferDownload, filenamePattern);
            }
            catch (Exception ex)
            {
                ThreadAbortExceptionHandler.HandleException(ex);
                _logger.Debug("Exception occured in call to GetDownloadImpl", ex);
                rslt = new RetrieveFileData();
                rslt.warningMSG = ex.Message;
            }

            if (!string.IsNullOrEmpty(rslt.warningMSG))
            {
                rslt.errorURL = BuildDownloadErrorPageUrl(rslt.warningMSG);
                _logger.Debug("Download error page URL set to " + rslt.errorURL);
            }

            return rslt;
        }

        /// <summary>
        /// Fetches the item through GetItem and returns its bytes with a generated file name.
        /// Deleted items and items without content return just a warning message, with the id and
        /// file fields left empty.
        /// </summary>
        protected virtual RetrieveFileData GetDownloadImpl(string id, string subid, string folderID, string folderSubId, string ext, string username, string groups, bool clientPreferDownload, string filenamePattern)
        {
            SecurityItemCollection securityItems = new SecurityItemCollection();
            var securityItem = new DorbeRex.Search.Service.Interfaces.SecurityItem();
            securityItem.id = id;
            securityItem.subid = subid;
            securityItem.folderid = folderID;
            securityItem.foldersubid = folderSubId;
            securityItems.Add(securityItem);

            RetrieveFileData rslt = new RetrieveFileData();
            // The flags build up: RawData always, plus Metadata when a filter script exists or
            // when the unstructured data is scripted with non-empty script text.
            FetchTypeFlags ft = 0;
            ft |= FetchTypeFlags.RawData;
            if (!String.IsNullOrEmpty(Content.FilterScript))
                ft |= FetchTypeFlags.Metadata;
            if (Content.ScriptableData != null && Content.ScriptableData.IsValueScripted && !String.IsNullOrEmpty(Content.ScriptableData.ScriptText))
                ft |= FetchTypeFlags.Metadata;

            int unused1, unused2;
            // GetItem runs non-incremental, not security-only, with an empty crawl URL and both
            // service calls off; the two hash outputs are discarded.
            var cid = GetItem(id, subid, folderID, folderSubId, ext, false, false, ft, "", false, false, out unused1, out unused2);

            // GetItem sets Delete for the deletion flag, a failed filter script, the extension
            // rules and a missing row, so each of these ends here.
            if (cid.Delete)
            {
                rslt.warningMSG = "Item marked as deleted";
                return rslt;
            }

            // Also reached when unstructured data processing returned "nofile", which sets Content
            // to null.
            if (cid.Content == null || cid.Content.Length == 0)
            {
                rslt.warningMSG = "No file to download";
                return rslt;
            }





            rslt.id = id;
            rslt.subid = subid;
            rslt.folderid = folderID;
            rslt.foldersubid = folderSubId;
            rslt.extension = ext;


            rslt.filedata = (byte[])cid.Content;

            // The name is the pattern result, which ends in '.', followed by an extension:
            // RealExtension without dots if set, else the text after the last dot of FileName,
            // else Extension. E.g. an empty pattern, no RealExtension and FileName "report.pdf"
            // give "download.pdf".
            string filename = GetFilenameFromPattern(cid, filenamePattern);
            if (!string.IsNullOrEmpty(CommonMethods.MyToString(cid.RealExtension)))
            {
                //Sometimes we cheat and change the file extension in a filter script. If so override the file extension with the new one (eg. HTML and .lic handled as .txt)
                filename += cid.RealExtension.Replace(".", "");
            }
            else if (cid.FileName.Contains("."))
            {
                //We don't have a real extension, but we have a filename.
                filename += cid.FileName.Substring(cid.FileName.LastIndexOf(".") + 1);
            }
            else
            {
                filename += cid.Extension;
            }

            rslt.filename = filename;



            return rslt;
        }

        /// <summary>
        /// An empty pattern yields "download.". Otherwise each token from BreakoutParams is
        /// replaced by the item's metadata value when a definition of that title, compared
        /// case-insensitively, is retrievable; unknown, non-retrievable or null-valued properties
        /// leave the token text in place. A '.' is appended either way, e.g. "[Title]_v1" with
        /// Title "Plan" gives "Plan_v1.".
        /// </summary>
        private string GetFilenameFromPattern(CrawlItemData cid, string filenamePattern)
        {
            if (string.IsNullOrEmpty(filenamePattern))
            {
                return "download.";
            }
            else
            {
                var contentSourceMetadataPropertyService = DalFactory.GetContentSourceMetadataPropertyService();
                // Definitions are looked up by contentSourceId on each call.
                IEnumerable<ContentMetadataItem> metadataItems = contentSourceMetadataPropertyService.GetAllContentMetadataByContent(this.contentSourceId);

                string[] propList = CommonFunctions.BreakoutParams(filenamePattern);
                foreach (string prop in propList)
                {
                    string propName = prop.Replace("[", "").Replace("]", "");

                    // The metadata lookup uses the name with brackets stripped, while the
                    // replacement below swaps the whole token including its brackets.
                    int i = cid.metadata.FindIndex(propName);
                    if (i == -1)
                    {
                        _logger.Warn("[GetFilenameFromPattern] The property {0} cannot be found.", propName);
                    }
                    else
                    {
                        //We should use get and check is-retrievable because the entire file name might contain some very sensitive information used to identify the file
                        var metadataItem = metadataItems
                            .Where(x => string.Compare(((MetadataItem)x).Title, propName, true) == 0)
                            .FirstOrDefault();
                        // A missing definition and an IsRetrievable of false are both treated as
                        // not retrievable.
                        if (metadataItem?.IsRetrievable != true)
                        {
                            _logger.Warn("[GetFilenameFromPattern] The property {0} is not retrievable. Its value cannot be used in the naming of the document.", propName);
                        }
                        else if (cid.metadata[i].dataValue != null)
                        {
                            filenamePattern = filenamePattern.Replace(prop, cid.metadata[i].dataValue.ToString());
                        }
                    }
                }


                return filenamePattern + ".";
            }
        }

        #region DataRow Processing Methods
        /// <summary>
        /// Gets the last update of an item from the database
        /// </summary>
        /// <param name="dr">Row o0f data</param>
        /// <returns>Last update UTC</returns>
        protected DateTime? GetLastUpdateUTC(DataRow dr)
        {
            // Handle AllRowsCrawl
            if (!dr.Table.Columns.Contains("SPW_LASTUPDATEUTC"))
                return null;

            // The stored ticks are kept and only the kind is set to UTC, so no time-zone
            // conversion takes place; a null value falls through to one minute before now.
            if (!dr.IsNull("SPW_LASTUPDATEUTC"))
                return new DateTime(((DateTime)dr["SPW_LASTUPDATEUTC"]).Ticks, DateTimeKind.Utc);

            // set to minus one so is not null but will be in the past
            return DateTime.UtcNow.AddMinutes(-1);

        }

        /// <summary>
        /// Gets the last update of the item from the database
        /// </summary>
        /// <param name="dr">Row of data</param>
        /// <returns>Last update</returns>
        protected DateTime? GetLastUpdate(DataRow dr)
        {
            // Handle AllRowsCrawl
            if (!dr.Table.Columns.Contains("SPW_LASTUPDATE"))
                return null;

            if (!dr.IsNull("SPW_LASTUPDATE"))
            {
                // write as local but mark as UTC...converts to the UTC from the local
                var dt = (DateTime)dr["SPW_LASTUPDATE"];
                // Reinterprets the stored ticks as local time before converting; e.g. 10:00
                // stored, on a machine at UTC+2, returns 08:00 UTC.
                dt = new DateTime(dt.Ticks, DateTimeKind.Local);
                return dt.ToUniversalTime();
            }


            // set to minus one so is not null but will be in the past
            var date = DateTime.UtcNow;
            // A null value returns one minute before now rather than null, so once the
            // SPW_LASTUPDATE column exists GetItem does not fall back to SPW_LASTUPDATEUTC.
            return date.AddMinutes(-1);

        }

        /// <summary>
        /// A missing column gives an empty string; a present value is converted by MyToString.
        /// </summary>
        protected string GetStringValue(DataRow dr, string columnName)
        {
            if (dr.Table.Columns.Contains(columnName))
                return CommonFunctions.MyToString(dr[columnName]);

            return "";
        }

        #endregion

        #region GetItemDefinition
        /// <summary>
        /// A missing column gives null rather than an empty array.
        /// </summary>
        private string[] GetStringArrayValue(DataRow dr, string columnName)
        {
            if (dr.Table.Columns.Contains(columnName))
                return CommonMethods.QuickArray(dr[columnName]);

            return null;
        }

        /// <summary>
        /// Builds the complete CrawlItemData for one item, or a partial one marked Delete. Early
        /// returns happen for saveLastDS, the deletion flag, a failed first filter script, download
        /// mode and ExcludeItem; each skips every later step, diagnostics included. The out hashes
        /// hold whatever the last ProcessSecurity pass computed, or 0. Every exception inside the
        /// try is logged, recorded with a recrawl request and rethrown.
        /// </summary>
        public virtual CrawlItemData GetItem(string id, string subid, string folderID, string folderSubId, string ext, bool isIncremental, bool securityOnly, FetchTypeFlags fetchType, string fullCrawlURL, bool callContentEnrichmentService, bool callTextExtractionService, out int membersHash, out int groupsHash)
        {
            _logger.Debug($"GetItem called with id={id}, subid={subid}, folderID={folderID}, folderSubID={folderSubId}, ext={ext}, isIncremental={isIncremental}, securityOnly={securityOnly}, fullCrawlURL={fullCrawlURL}.");

            groupsHash = 0;
            membersHash = 0;

            // Created per item and passed by ref through the format calls, so values one script
            // stores are visible to later scripts for the same item but not to other items.
            Hashtable persistHT = new Hashtable();

            // InternalId and CrawlUrl are set at once, so even an item returned early carries its
            // identity.
            CrawlItemData retItem = new CrawlItemData()
            {
                InternalId = new CrawlItemId(id, subid, folderID, folderSubId),
                CrawlUrl = fullCrawlURL
            };

            try
            {
                var dataSet = new DataSet();

                List<Permission> permissions = new List<Permission>();
                Hashtable rawSecurityHT = new Hashtable();
                Hashtable itemGroupDenyLevelHT = new Hashtable();
                Hashtable dsTitleHT = new Hashtable();

                bool fileIsTemp = false;
                var perfData = new Stopwatch();
                var timerPreItemProcessing = new Stopwatch();
                timerPreItemProcessing.Start();
                perfData.Start();
                perfData.Stop();
                _logger.Debug("GetItem: GetConnection took {0} ms", perfData.ElapsedMilliseconds);

                using (var performanceData = new CrawlPerformanceData(CrawlPerformanceDataType.FillItemDataSet))
                {
                    // Properties cannot be passed by ref, so the file name and content go through
                    // locals and are written back after FillItemDS.
                    string tmpFileName = retItem.FileName;
                    FileContent tmpContent = retItem.Content;
                    FillItemDS(id, subid, folderID, folderSubId, ext, dataSet, ref fileIsTemp, isIncremental, securityOnly, fetchType, false, ref tmpContent, ref tmpFileName, permissions);
                    retItem.FileName = tmpFileName;
                    retItem.Content = tmpContent;
                }

                // Stops right after FillItemDS; the item carries only its identity, file name and
                // content.
                if (saveLastDS)
                {
                    lastDS = dataSet;
                    return retItem;
                }

                DateTime lastUpdate = DateTime.UtcNow;
                string extension = "";
                string title = null;
                string url = "";
                string[] author = null;
                string container = "";
                bool isDocument = false;

                string mimeType = "";

                // Only the first row of the first table is read; no table or no rows marks the
                // item deleted in the else branch.
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    _logger.Debug("GetItem: Item Found");
                    var dr = dataSet.Tables[0].Rows[0];

                    retItem.Delete = false;

                    #region Delflag

                    string delFlag = "";
                    if (dr.Table.Columns.Contains("SPW_DELFLAG"))
                        delFlag = CommonFunctions.MyToString(dr["SPW_DELFLAG"]).ToUpper();

                    // Upper-cased values starting with Y, T, D, -1 or 1 mark deletion; e.g. "yes",
                    // "True", "deleted", "-1" and "10" delete, while "N", "0" and an empty value
                    // do not.
                    if (delFlag.StartsWith("Y") || delFlag.StartsWith("T") || delFlag.StartsWith("D") || delFlag.StartsWith("-1") || delFlag.StartsWith("1"))
                    {
                        _logger.Debug("GetItem: Item marked as deleted - SPW_DELFLAG");
                        retItem.Delete = true;
                        return retItem;
                    }

                    #endregion

                    #region Default Properties
                    _logger.Debug("GetItem: Getting default properties");
                    // The datastore name, id, type name and type id read here are passed to
                    // GetBuiltInPropertyList; missing columns give empty strings or null arrays.
                    string[] fileKeywords = GetStringArrayValue(dr, "SPW_KEYWORDS");
                    string fileDescription = GetStringValue(dr, "SPW_DESCRIPTION");
                    string fileSubject = GetStringValue(dr, "SPW_SUBJECT");
                    string fileStatus = GetStringValue(dr, "SPW_STATUS");
                    string[] fileVersionList = GetStringArrayValue(dr, "SPW_VERSIONLABEL");
                    string fileDatastoreName = GetStringValue(dr, "SPW_DATASTORE");
                    string fileDatastoreId = GetStringValue(dr, "SPW_DATASTOREID");
                    string fileDatastoreTypeName = GetStringValue(dr, "SPW_DATASTORETYPENAME");
                    string fileDatastoreTypeId = GetStringValue(dr, "SPW_DATASTORETYPEID");
                    string[] fileCategory = GetStringArrayValue(dr, "SPW_CATEGORY");
                    string[] fileSubCategory = GetStringArrayValue(dr, "SPW_SUBCATEGORY");



                    try
                    {
                        // SPW_LASTUPDATE wins: the UTC column is consulted only when the local
                        // column is absent from the table. With neither column the current time is
                        // used and a warning recorded.
                        DateTime? lastUTCUpdate = GetLastUpdate(dr);
                        if (lastUTCUpdate == null)
                            lastUTCUpdate = GetLastUpdateUTC(dr);

                        if (lastUTCUpdate != null)
                            lastUpdate = lastUTCUpdate.Value;
                        else
                        {
                            string msg = "Unable to get SPW_LASTUPDATEUTC or SPW_LASTUPDATE column from Item Definition query. 'Last Modified Time' will be set to current date and the item will be re-crawled in all subsequent incremental crawls; ";
                            _logger.Debug(msg);
                            ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                            lastUpdate = DateTime.UtcNow;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A column value that is not a DateTime makes the cast throw
                        // InvalidCastException, which lands here with the same fallback to the
                        // current time.
                        string msg = "Unable to get SPW_LASTUPDATEUTC or SPW_LASTUPDATE column from Item Definition query. 'Last Modified Time' will be set to current date and the item will be re-crawled in all subsequent incremental crawls; ";
                        _logger.Debug(msg, ex);
                        ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                        lastUpdate = DateTime.UtcNow;
                    }
                    _logger.Debug("Item with ID = '{0}' has last update time is {1:o}.", id, lastUpdate);

                    #endregion

                    // IsPublic starts false and is set only by the public indicator below or by
                    // the ACL script inside ProcessSecurity.
                    retItem.IsPublic = false;
                    // Delete is false at this point, so the test reduces to !securityOnly.
                    // Skipping the block leaves url and extension empty, title and author null and
                    // mimeType empty for GetBuiltInPropertyList.
                    if (!retItem.Delete & !securityOnly)
                    {
                        perfData.Reset(); // used for security

                        #region Security

                        // Taken before ProcessExtension runs, so Extension holds whatever retItem
                        // had after FillItemDS.
                        var cacheItem = new MetadataProcessorItem()
                        {
                            Id = retItem.InternalId.Id,
                            SubId = retItem.InternalId.SubId,
                            FolderId = retItem.InternalId.FolderId,
                            FolderSubId = retItem.InternalId.FolderSubId,
                            Extension = retItem.Extension,
                            CrawlUrl = retItem.CrawlUrl,
                            FileContent = retItem.Content
                        };
                        // Lets the dataset processor fill dsTitleHT and itemGroupDenyLevelHT
                        // before the filter script reads dsTitleHT.
                        if (_datasetMetadataProcessor != null)
                            _datasetMetadataProcessor.FillDatasetCaches(dsTitleHT, itemGroupDenyLevelHT, dataSet, cacheItem, persistHT);
                        // First filter run, before unstructured data processing can change
                        // RealExtension; false marks the item deleted and returns. ExcludeItem
                        // runs the filter script again once the extension is known.
                        if (!RunFilterScript(dataSet, dsTitleHT, 0, Content, ConnectionItem, id, subid, folderID, folderSubId, retItem.RealExtension))
                        {
                            retItem.Delete = true;
                            _logger.Debug("GetItem: Item marked as deleted from filter script");
                            return retItem;
                        }

                        // Set only after the filter has passed.
                        retItem.LastModifiedDate = lastUpdate;

                        #endregion

                        #region Unstructured Data
                        // May replace Content, FileName and RealExtension and sets isDocument, so
                        // ProcessMimeType runs after it and sees the final file name and
                        // extension.
                        ProcessUnstructuredData(id, subid, folderID, folderSubId, ext, fullCrawlURL, retItem, dataSet, fileIsTemp, dr, dsTitleHT, ref persistHT, ref isDocument);
                        mimeType = ProcessMimeType(dr, dataSet.Tables[0], retItem.FileName, retItem.RealExtension, ext);
                        #endregion

                        // used for download
                        if (downloadMode)
                        {
                            return retItem;
                        }

                        try
                        {
                            // A value in brackets names a column whose row value is read; other
                            // text is used literally. Upper-cased values starting with Y, T, P, -1
                            // or 1 make the item public, so "[IsOpen]" is read per row while a
                            // literal "Public" marks each item of the content public.
                            if (!(string.IsNullOrEmpty(CommonFunctions.MyToString(Content.IsPublicIndicator))))
                            {
                                _logger.Trace("GetItem: Public Indicator Section");
                                String publicIndicator;
                                if (Content.IsPublicIndicator.Trim().StartsWith("["))
                                {
                                    string fixedPublicIndicator = Content.IsPublicIndicator.Trim().Replace("[", "").Replace("]", "");
                                    publicIndicator = CommonFunctions.MyToString(dr[fixedPublicIndicator]).ToUpper();

                                }
                                else
                                {
                                    publicIndicator = Content.IsPublicIndicator.Trim().ToUpper();
                                }

                                if (publicIndicator.StartsWith("Y") || publicIndicator.StartsWith("T") || publicIndicator.StartsWith("P") || publicIndicator.StartsWith("-1") || publicIndicator.StartsWith("1"))
                                {
                                    _logger.Trace("[GetItem] Setting item as public (no security). Public indicator value: '{0}', public flag value: '{1}'.", Content.IsPublicIndicator, publicIndicator);
                                    retItem.IsPublic = true;
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            _logger.Debug(string.Format("Failed to process Public Flag for item with Id={0}, SubId={1}, FolderId={2}, FolderSubId={3}", id, subid, folderID, folderSubId), err);
                            // A failure here, such as a bracketed column missing from the row,
                            // only adds a warning and leaves IsPublic false.
                            ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to retrieve public flag for item");

                        }

                        // Two passes run: the first over all permissions writes the base ACL
                        // labels, the second over full-control permissions writes the full-control
                        // labels. Both add to retItem.Acl and retItem.metadata, and only the first
                        // fills rawSecurityHT, because AddRawItemAclMetadata is tied to the
                        // "escbasebadocacl" label.
                        if (!limitedMode && !testBenchIgnoreACLs)
                        {
                            ProcessSecurity(retItem, dataSet, rawSecurityHT, dsTitleHT, GetPermissionsList(permissions, GetPermissionsListByType), "escbasebadocacl", "escbaseacl1", "escbase_itemaclhr", out membersHash, out groupsHash);
                            ProcessSecurity(retItem, dataSet, rawSecurityHT, dsTitleHT, GetPermissionsList(permissions, GetFullControllPermissionsListByType), "escbase_fullcontrol", "escbase_fullcontrol1", "escbase_itemaclhr_fullcontrol", out membersHash, out groupsHash);
                        }

                        perfData.Reset(); // used for metadata
                        perfData.Start();

                        #region MetaData

                        // Extension

                        // _persistHT is used to remember information that should persist upon manipulations done through the methods ProcessAdvancedFormat
                        try
                        {
                            // Returns "" unless the extension format yields exactly one non-empty
                            // value.
                            extension = ProcessExtension(dataSet, dsTitleHT, id, subid, folderID, folderSubId, ext, fullCrawlURL, ref persistHT, (byte[])retItem.Content);
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            // Outside test bench mode this throws; in test bench mode the error
                            // text becomes the extension.
                            extension = HandleMetadataCriticalException(err, "Process Exception");
                        }

                        // Stored before ExcludeItem so the extension rules see the computed value.
                        retItem.Extension = extension;

                        // Returning here leaves Delete set and skips title, URL, metadata and
                        // diagnostics.
                        if (ExcludeItem(retItem, dataSet, dsTitleHT, id, subid, folderID, folderSubId))
                            return retItem;

                        // Title
                        try
                        {
                            title = ProcessTitle(dataSet, dsTitleHT, id, subid, folderID, folderSubId, ext, fullCrawlURL, ref persistHT, (byte[])retItem.Content);
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            title = HandleMetadataCriticalException(err, "Process Title");
                        }

                        //url
                        try
                        {
                            // ProcessURL throws unless exactly one non-empty value results, and
                            // the critical handler rethrows that outside test bench mode, so an
                            // item without a URL fails.
                            url = ProcessURL(dataSet, dsTitleHT, id, subid, folderID, folderSubId, ext, fullCrawlURL, ref persistHT, (byte[])retItem.Content);
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            url = HandleMetadataCriticalException(err, "Process URL");
                        }

                        // Non critical exceptions below
                        // Author
                        try
                        {
                            // Author failures are not fatal: a warning is added and the error text
                            // becomes the single author value.
                            author = ProcessAuthor(dataSet, dsTitleHT, id, subid, folderID, folderSubId, ext, fullCrawlURL, ref persistHT, (byte[])retItem.Content);
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to process the metadata 'Author'");
                            author = new[] { HandleMetadataNotCriticalException(err, "Process Author") };
                        }

                        // ContainerUrl
                        try
                        {
                            // Container failures likewise add a warning and store the error text
                            // as the container.
                            container = ProcessContainerURL(dataSet, dsTitleHT, id, subid, folderID, folderSubId, ext, fullCrawlURL, ref persistHT, (byte[])retItem.Content);
                        }
                        catch (Exception err)
                        {
                            ThreadAbortExceptionHandler.HandleException(err);
                            ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to process the metadata 'Container Url'");
                            container = HandleMetadataNotCriticalException(err, "Container URL");
                        }

                        // A null or blank title becomes "", which GetBuiltInPropertyList still
                        // writes because it is not null.
                        if (title == null || string.IsNullOrEmpty(title.Trim()))
                        {
                            title = "";
                        }

                        #endregion
                    }

                    // Sets the built-in metadata properties.
                    SPWMetaDataCollection metCol = new SPWMetaDataCollection();
                    try
                    {
                        _logger.Trace("GetItem: Default Properties");
                        retItem.Url = url;
                        retItem.Author = author;
                        retItem.Title = title;

                        // Also runs when the security block was skipped, then with an empty URL
                        // and extension, null title and author, and no mime type.
                        metCol = GetBuiltInPropertyList(retItem, title, id, subid, url, author, extension, mimeType, isDocument, fileDatastoreName, fileDatastoreId, fileDatastoreTypeName, fileDatastoreTypeId, container, fullCrawlURL, lastUpdate);

                        retItem.metadata.Add(metCol);
                    }
                    catch (Exception err)
                    {
                        // The failure is wrapped with the original as inner exception, then caught
                        // by the outer handler and rethrown.
                        throw new ApplicationException("Adding item default properties failed", err);
                    }

                    _logger.Trace("GetItem: Processing Properties");

                  
                    if (retItem.Delete)
                        return retItem;

                    // IDF metadata processing
                    var mpItem = new MetadataProcessorItem()
                    {
                        Id = retItem.InternalId.Id,
                        SubId = retItem.InternalId.SubId,
                        FolderId = retItem.InternalId.FolderId,
                        FolderSubId = retItem.InternalId.FolderSubId,
                        Extension = retItem.Extension,
                        CrawlUrl = retItem.CrawlUrl,
                        FileContent = retItem.Content
                    };
                    // Configured metadata is computed from the dataset, the built-in collection
                    // and the raw security table the first ACL pass filled when it ran, then
                    // merged into the item.
                    ProcessMetadataResult mdResult = _metadataProcessor.ProcessMetadata(dataSet, metCol, rawSecurityHT, dsTitleHT, mpItem, persistHT);

                    // Warnings are joined with commas into one entry and processing continues.
                    if (mdResult.ProcessingWarnings.Any())
                    {
                        ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to process metadata:",
                            string.Join(",", mdResult.ProcessingWarnings));
                    }

                    retItem.metadata.AddOrUpdateMetadata(mdResult.MetaDataCollection);

                    perfData.Stop();
                    _logger.Debug("GetItem: Pre metadata took {0} ms", perfData.ElapsedMilliseconds);

                    //Calls the filter script with the dedicated database - No data is persisted
                    if (_datasetMetadataProcessor != null)
                    {
                        // Second metadata pass from the dataset processor, which also receives the
                        // deny levels collected earlier in itemGroupDenyLevelHT.
                        mdResult = _datasetMetadataProcessor.ProcessMetadata(metCol, dsTitleHT, mpItem, persistHT, itemGroupDenyLevelHT);

                        if (mdResult.ProcessingWarnings.Any())
                        {
                            ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to process dataset metadata:",
                                string.Join(",", mdResult.ProcessingWarnings));
                        }

                        retItem.metadata.AddOrUpdateMetadata(mdResult.MetaDataCollection);
                    }

                    // Enrichment runs only when requested and a pipeline URL is configured; a
                    // failure is logged and rethrown as EnrichmentPipelineException, which the
                    // outer handler rethrows.
                    if (callContentEnrichmentService)
                    {
                        if (!string.IsNullOrEmpty(Content.PipelineServiceUrl))
                        {
                            using (new CrawlPerformanceData(CrawlPerformanceDataType.ExternalProcessingTime))
                            {
                                try
                                {
                                    EnrichmentPipeline.EnrichmentPipelineItemPocessor.ProcessItem(retItem, _metadataItems, ExecutionContext);
                                }
                                catch (Exception e)
                                {
                                    _logger.Error("[GetItemData] Unable to make the Enrichment Pipeline request", e);
                                    throw new EnrichmentPipelineException("Unable to call the content enrichment service", e);
                                }
                            }
                        }
                    }

                    // Text extraction runs only for items not marked deleted.
                    if (callTextExtractionService)
                    {
                        if (!retItem.Delete)
                        {
                            // Missing or empty content becomes an empty FileContent and no
                            // extraction call is made.
                            if (retItem.Content == null || retItem.Content.Length == 0)
                            {
                                retItem.Content = new FileContent("");
                            }
                            else
                            {
                                using (new CrawlPerformanceData(CrawlPerformanceDataType.TextExtractionTime))
                                {
                                    try
                                    {
                                        // The port is read from the TextExtractionPort app setting
                                        // on each call; a missing or non-numeric value throws
                                        // inside the try, so the catch records an error and a
                                        // recrawl rather than failing the item.
                                        int textExtractionPort = int.Parse(ConfigurationManager.AppSettings["TextExtractionPort"]);
                                        TikaTextExtractor tikaTextExtractor = new TikaTextExtractor($"http://localhost:{textExtractionPort}");
                                        // The extracted text is capped at the content's
                                        // MaxTextSize; a truncated result only adds a warning.
                                        TextExtractionResult result = tikaTextExtractor.Extract(MetadataProcessor.GetPropertiesByTemplate(), (byte[])retItem.Content, Content.MaxTextSize);
                                        if (result.Truncated)
                                            ItemProcessingContext.AddWarning(Source.TextExtraction, "Extracted text of item was truncated according to the maximum length setting of content.");
                                        // The file bytes are replaced by the extracted text, so
                                        // later steps see text rather than the original file.
                                        retItem.Content = new FileContent(result.Text);

                                        var dataTable = dataSet.Tables[0];
                                        var row = dataTable.Rows[0];

                                        // Each extracted property becomes a new column on the
                                        // first table, so the custom scripts below can read it.
                                        // DataColumnCollection.Add throws DuplicateNameException
                                        // if such a column already exists, which the catch turns
                                        // into an error and recrawl after the content has already
                                        // been replaced.
                                        foreach (var kvp in result.AllProperties)
                                        {
                                            var column = dataTable.Columns.Add(kvp.Key);
                                            row[column] = kvp.Value;
                                        }

                                        // Metadata properties whose id matches an extracted
                                        // property take its value and are marked as
                                        // content-calculated and non-empty.
                                        foreach (SPWMetaData prop in retItem.metadata)
                                        {
                                            if (result.ExtractedProperties.TryGetValue(prop.strPropID, out var propertyValue))
                                            {
                                                prop.dataValue = propertyValue;
                                                prop.isEmpty = false;
                                                prop.ValueCalculationMode = MetadataCalculationMode.Content;
                                            }
                                        }

                                        // Properties with no matching definition are kept on the
                                        // processing context and traced below.
                                        ItemProcessingContext.UnmappedContentProperties = result.UndefinedProperties;

                                        if (result.UndefinedProperties.Count > 0)
                                        {
                                            StringBuilder sb2 = new StringBuilder();
                                            sb2.AppendLine("Unprocessed properties received from text extraction service:");
                                            foreach (var kvp in result.UndefinedProperties)
                                                sb2.AppendLine(" " + kvp.Key + ": " + kvp.Value);
                                            _logger.Trace(sb2.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error("An exception occured during text extraction", ex);
                                        ItemProcessingContext.AddErrorAndRecrawl(Source.TextExtraction, string.Join(" - ", ExceptionHelper.GetAllErrorMessages(ex)));
                                    }
                                }
                            }
                        }
                    }

                    // Properties returned not to be included in GetBuiltinPropertyList should not be added until after reading properties from text extraction service.
                    ProcessMetadataResult customScriptResult = _metadataProcessor.ProcessCustomScriptedMetadata(dataSet, metCol, rawSecurityHT, dsTitleHT, mpItem, persistHT);

                    if (customScriptResult.ProcessingWarnings.Any())
                        ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Failed to process metadata:", string.Join(",", customScriptResult.ProcessingWarnings));

                    // The custom scripts see the same dataset, now carrying any columns added by
                    // text extraction, and their results are merged last.
                    retItem.metadata.AddOrUpdateMetadata(customScriptResult.MetaDataCollection);

                  

                    // Runs after the steps above so its warning text includes the messages they
                    // raised.
                    AddDiagnosticMetadata(retItem);
                }
                else
                {
                    // A missing row is reported as a deletion rather than an error.
                    _logger.Debug("GetItem: Item Not Found");
                    retItem.Delete = true;
                }

                _logger.Debug("GetItem: Complete took {0} ms", timerPreItemProcessing.ElapsedMilliseconds);
                return retItem;
            }
            catch (System.Exception err)
            {
                // Any failure inside the try ends here: it is logged as a warning, recorded with a
                // recrawl request and rethrown unchanged.
                ThreadAbortExceptionHandler.HandleException(err);
                _logger.Warn("GetItemData: exception", err);
                ItemProcessingContext.AddErrorAndRecrawl(Source.ContentEnrichment, err.Message);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Extension rules first, then the filter script a second time, now with RealExtension
        /// possibly set by unstructured data; either failure marks Delete and returns true.
        /// </summary>
        private bool ExcludeItem(CrawlItemData retItem, DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderID, string folderSubId)
        {
            if (ExcludeItemBasedOnExtension(retItem)) return true;

            if (!RunFilterScript(ds, dsTitleHT, 0, Content, ConnectionItem, id, subid, folderID, folderSubId, retItem.RealExtension))
            {
                retItem.Delete = true;
                string msg = "Item is skipped, because it was excluded by the filter script.";
                _logger.Warn("GetItem: " + msg);
                ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Normalises RealExtension, or Extension when RealExtension is empty, by removing dots and
        /// spaces and lower-casing; e.g. " .PDF" becomes "pdf". An empty result passes only when
        /// allowItemsWithNoExtension is true. Exclusion is checked before inclusion, so an
        /// extension in both lists is skipped.
        /// </summary>
        private bool ExcludeItemBasedOnExtension(CrawlItemData retItem)
        {
            string itemExtension = retItem.Extension;
            if (!string.IsNullOrEmpty(retItem.RealExtension))
            {
                itemExtension = retItem.RealExtension;
            }

            itemExtension = itemExtension.Replace(".", "").Replace(" ", "").ToLower();

            if (string.IsNullOrEmpty(itemExtension))
            {
                if (!allowItemsWithNoExtension)
                {
                    string msg = "Item is skipped, because it has no extension and items without extension are not enabled in target settings.";
                    _logger.Warn("GetItem: " + msg);
                    ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                    retItem.Delete = true;
                    return true;
                }

                _logger.Trace("GetItem: Item does not have an extension. Allow files with no extension set to true. Item will not be skipped");
                return false;
            }

            // The comparison ignores case, although the value is already lower-case.
            if (excludedCrawlExtensions != null && excludedCrawlExtensions.Contains(itemExtension, StringComparer.OrdinalIgnoreCase))
            {
                string msg = "Item is skipped, because its extension '" + itemExtension + "' is set to exclude in target settings.";
                _logger.Warn("GetItem: " + msg);
                ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                retItem.Delete = true;
                return true;
            }

            // An empty include list admits any extension not excluded; an include list of "pdf"
            // admits "pdf" but skips "docx".
            if ((allowedCrawlExtensions != null) && (!allowedCrawlExtensions.Any() || allowedCrawlExtensions.Contains(itemExtension, StringComparer.OrdinalIgnoreCase)))
            {
                _logger.Trace("GetItem: File Extension: '{0}' found in the include list. Item will not be skipped", itemExtension);
                return false;
            }

            {
                // Reached when the include list is non-empty and lacks the extension, or when it
                // is null.
                string msg = "Item is skipped, because its extension '" + itemExtension + "' is not set to include in target settings.";
                _logger.Warn("GetItem: " + msg);
                ItemProcessingContext.AddWarning(Source.ConnectivityHub, msg);
                retItem.Delete = true;
                return true;
            }
        }


        /// <summary>
        /// Processes the unstructured data for the item
        /// </summary>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        /// <param name="folderID"></param>
        /// <param name="folderSubId"></param>
        /// <param name="ext"></param>
        /// <param name="fullCrawlURL"></param>
        /// <param name="retItem"></param>
        /// <param name="ds"></param>
        /// <param name="fileIsTemp"></param>
        /// <param name="dr"></param>
        /// <param name="dsTitleHT"></param>
        /// <param name="persistHT"></param>
        /// <param name="isDocument"></param>
        protected void ProcessUnstructuredData(string id, string subid, string folderID, string folderSubId, string ext, string fullCrawlURL, CrawlItemData retItem, DataSet ds, bool fileIsTemp, DataRow dr, Hashtable dsTitleHT, ref Hashtable persistHT, ref bool isDocument)
        {
            // Picks how file content is produced from Content.UnstructuredDataOption; an option
            // matching no case leaves the item unchanged, as "None (metadata only)" does.
            // sourceUnstructuredData names the branch for scripting errors.
            var sourceUnstructuredData = string.Empty;
            try
            {
                #region Unstructured Data
                switch (Content.UnstructuredDataOption)
                {
                    // Both database text options evaluate the scriptable data; a first result
                    // naming an existing file inside the log folder is loaded as the content, and
                    // "nofile" clears the content.
                    case "Text (database columns)":
                    case "File (database text)":
                        sourceUnstructuredData = "Database";
                        AdvancedFormatContext ctx2 = new AdvancedFormatContext()
                            {
                                SourceDataset = ds,
                                CurrentPosition = 0,
                                TitleCollection = dsTitleHT,
                                ContentId = Content.Id,
                                ConnectionId = ConnectionItem.Id,
                                ConnectionType = ConnectionItem.Type,
                                ItemId = id,
                                ItemSubId = subid,
                                FolderId = folderID,
                                FolderSubId = folderSubId,
                                Extension = String.Empty,
                                FullCrawlUrl = fullCrawlURL,
                                PersistHT = persistHT,
                                IsDataArray = false,
                                FileContent = (byte[])retItem.Content,
                                ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty
                            };
                        // The first returned value is read as a path or as the word "nofile"; any
                        // other value leaves Content as FillItemDS set it.
                        string[] strStatus2 = FormatProcessor.ProcessAdvancedFormat(Content.ScriptableData, ctx2);
                        if (strStatus2 != null && strStatus2.Length > 0)
                        {
                            // A path outside the log folder is not loaded in this branch.
                            if (File.Exists(strStatus2[0]) && IsTemporaryFile(strStatus2[0]))
                            {
                                retItem.Content = new FileContent(File.ReadAllBytes(strStatus2[0]));
                                retItem.FileName = Path.GetFileName(strStatus2[0]);
                                isDocument = true;
                            }
                            else if (strStatus2[0].ToLowerInvariant() == "nofile")
                            {
                                retItem.Content = null;
                                isDocument = false;
                            }
                        }
                        // A script may set ctx.Extension; a non-empty value overrides
                        // RealExtension.
                        if (!String.IsNullOrEmpty(ctx2.Extension))
                            retItem.RealExtension = ctx2.Extension;
                        break;
                    // RealExtension starts from the SPW_FILEEXTENSION column; the DataRow indexer
                    // throws ArgumentException when the column is missing, and the catch sets ""
                    // instead.
                    case "File (network share)":
                        sourceUnstructuredData = "Network share";
                        try
                        {
                            retItem.RealExtension = CommonFunctions.MyToString(dr["SPW_FILEEXTENSION"]);
                        }
                        catch
                        {
                            retItem.RealExtension = "";
                        }
                        AdvancedFormatContext ctx = new AdvancedFormatContext()
                            {
                                SourceDataset = ds,
                                CurrentPosition = 0,
                                TitleCollection = dsTitleHT,
                                ContentId = Content.Id,
                                ConnectionId = ConnectionItem.Id,
                                ConnectionType = ConnectionItem.Type,
                                ItemId = id,
                                ItemSubId = subid,
                                FolderId = folderID,
                                FolderSubId = folderSubId,
                                Extension = String.Empty,
                                FullCrawlUrl = fullCrawlURL,
                                PersistHT = persistHT,
                                IsDataArray = false,
                                FileContent = (byte[])retItem.Content,
                                ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty,
                            };

                        string[] strStatus = FormatProcessor.ProcessAdvancedFormat(Content.ScriptableData, ctx);
                        if (strStatus != null && strStatus.Length > 0)
                        {
                            // Any existing path is loaded here, and the file is then deleted only
                            // if it sits in the log folder.
                            if (File.Exists(strStatus[0]))
                            {
                                retItem.Content = new FileContent(File.ReadAllBytes(strStatus[0]));
                                retItem.FileName = Path.GetFileName(strStatus[0]);
                                isDocument = true;
                                DeleteTemporaryFile(strStatus[0]);
                            }
                            else if (strStatus[0].ToLowerInvariant() == "nofile")
                            {
                                retItem.Content = null;
                                isDocument = false;
                            }
                        }

                        // An extension set by the script overrides the column value read above.
                        if (!String.IsNullOrEmpty(ctx.Extension))
                            retItem.RealExtension = ctx.Extension;
                        break;
                    case "None (metadata only)":
                        break;
                    // With IsValueScripted, ExecuteBlobScript writes through the zip stream in
                    // ctx1 and the memory stream's bytes become the content; otherwise the
                    // configured column's bytes are used directly.
                    case "File (database blob)":
                        sourceUnstructuredData = "Database File Blob";

                        MemoryStream ms4 = new MemoryStream();
                        AdvancedFormatContext ctx1;
                        try
                        {
                            // The zip stream wraps ms4; SetLevel(9) selects the highest
                            // compression level.
                            ZipOutputStream zip4 = new ZipOutputStream(ms4);
                            zip4.SetLevel(9);
                            ctx1 = new AdvancedFormatContext()
                                {
                                    SourceDataset = ds,
                                    CurrentPosition = 0,
                                    TitleCollection = dsTitleHT,
                                    ContentId = Content.Id,
                                    ConnectionId = ConnectionItem.Id,
                                    ConnectionType = ConnectionItem.Type,
                                    ItemId = id,
                                    ItemSubId = subid,
                                    FolderId = folderID,
                                    FolderSubId = folderSubId,
                                    Extension = String.Empty,
                                    FullCrawlUrl = fullCrawlURL,
                                    PersistHT = persistHT,
                                    IsDataArray = false,
                                    FileContent = (byte[])retItem.Content,
                                    ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty,
                                    OutputStream = zip4
                                };
                            if (Content.ScriptableData != null)
                            {
                                if (Convert.ToBoolean(Content.ScriptableData.IsValueScripted))
                                {
                                    FormatProcessor.ExecuteBlobScript(Content.ScriptableData.ScriptText, ctx1);

                                    retItem.Content = new FileContent(ms4.ToArray());
                                    // The name joins content id, item id, sub id and a new GUID
                                    // with underscores, then the script's extension; e.g.
                                    // 12_44_0_, a GUID and ".pdf" when the script set "pdf".
                                    retItem.FileName = string.Format("{0}_{1}_{2}_{3}.{4}", contentSourceId, retItem.InternalId.Id, retItem.InternalId.SubId, Guid.NewGuid(), ctx1.Extension);
                                    isDocument = (retItem.Content != null);
                                }
                                else
                                {
                                    // Brackets are stripped from the configured column name; a
                                    // DBNull value leaves the content as FillItemDS returned it.
                                    if (!String.IsNullOrEmpty(CommonFunctions.MyToString(Content.ScriptableData.Column)))
                                    {
                                        string columnName = Content.ScriptableData.Column.Replace("[", "").Replace("]", "");
                                        if (!Convert.IsDBNull(ds.Tables[0].Rows[0][columnName]) && ds.Tables[0].Rows[0][columnName] != null)
                                        {
                                            // The cast needs a binary column value; any other type
                                            // throws InvalidCastException, which the outer catch
                                            // logs and rethrows.
                                            retItem.Content = new FileContent((byte[])ds.Tables[0].Rows[0][columnName]);
                                            retItem.FileName = string.Format("{0}_{1}_{2}_{3}.{4}", contentSourceId, retItem.InternalId.Id, retItem.InternalId.SubId, Guid.NewGuid(), ext);
                                            isDocument = true;
                                        }
                                    }
                                }
                            }
                            zip4.Finish();
                            zip4.Close();
                        }
                        finally
                        {
                            // The memory stream is disposed whether or not the script succeeded.
                            if (ms4 != null)
                                ms4.Dispose();
                        }

                        // ctx1 is definitely assigned here, because any exception before its
                        // assignment leaves the method through the finally above.
                        if (!String.IsNullOrEmpty(ctx1.Extension))
                            retItem.RealExtension = ctx1.Extension;

                        break;
                    // Scripted data writes into a zip stream and the finished archive becomes the
                    // content; without scripted data an archive with no entries is still produced.
                    // RealExtension becomes "zip" whatever the script set.
                    case "File (create zip)":
                        {
                            sourceUnstructuredData = "ZIP File";
                            // This option will take the large object content in the data and create a zip file
                            //  of the data file.  It will use the same processes, conventions as the previous option
                            string[] strNewFiles = null;

                            try                                 // We want to make sure we delete any temporary files.
                            {

                                using (MemoryStream ms = new MemoryStream())
                                {

                                    ZipOutputStream zip = new ZipOutputStream(ms);
                                    zip.SetLevel(9);

                                    if ((Content.ScriptableData != null)
                                        && (Convert.ToBoolean(Content.ScriptableData.IsValueScripted)))
                                    {
                                        AdvancedFormatContext ctx3 = new AdvancedFormatContext()
                                            {
                                                SourceDataset = ds,
                                                CurrentPosition = 0,
                                                TitleCollection = dsTitleHT,
                                                ContentId = Content.Id,
                                                ConnectionId = ConnectionItem.Id,
                                                ConnectionType = ConnectionItem.Type,
                                                ItemId = id,
                                                ItemSubId = subid,
                                                FolderId = folderID,
                                                FolderSubId = folderSubId,
                                                Extension = retItem.RealExtension,
                                                FullCrawlUrl = fullCrawlURL,
                                                PersistHT = persistHT,
                                                IsDataArray = false,
                                                FileContent = (byte[])retItem.Content,
                                                ExtraScript = Content.ExtraScript != null ? Content.ExtraScript : string.Empty,
                                                rawSecurityInfo = null,
                                                OutputStream = zip
                                            };

                                        // The script returns the paths of files it created; the
                                        // finally below deletes those that sit in the log folder.
                                        strNewFiles = FormatProcessor.ExecuteScript(Content.ScriptableData.ScriptText, ctx3);
                                    }

                                    // Finish writes the archive's closing directory, so ms holds a
                                    // complete archive when ToArray runs.
                                    zip.Finish();
                                    zip.Close();

                                    retItem.Content = new FileContent(ms.ToArray());
                                    isDocument = (retItem.Content != null);
                                }

                                // Extension should always be .zip since we create .zip files
                                retItem.RealExtension = "zip";
                            }
                            finally
                            {
                                // Deletion also runs when a later step fails, as long as the
                                // script returned its list.
                                if (strNewFiles != null)
                                {
                                    foreach (string file in strNewFiles)
                                        DeleteTemporaryFile(file);
                                }
                            }
                        }
                        break;
                }
                #endregion
            }
            catch (VBNetScriptingException ex)
            {
                /* PBI 31122 - Wrap scripting exception with more information so the UIF can show the item a little more clearly + more debugging */
                ex.AddData("Reason", sourceUnstructuredData);
                // The branch name is attached under "Reason" and the same exception rethrown, so
                // callers can tell which option failed.
                throw;
            }
            catch (System.Exception err)
            {
                // Other failures are logged without the exception details and rethrown unchanged.
                ThreadAbortExceptionHandler.HandleException(err);
                _logger.Error("Failed to process unstructured data");
                throw;
            }
        }

        /// <summary>
        /// Only files in the log folder are deleted; any other path is left alone.
        /// </summary>
        private void DeleteTemporaryFile(string path)
        {
            if (IsTemporaryFile(path))
                File.Delete(path);
        }

        /// <summary>
        /// Compares the file's directory with the fixed log path, ignoring case and trailing
        /// backslashes; if FixPath leaves "C:\Logs\" unchanged, a file "c:\logs\a.tmp" matches
        /// while "C:\Logs\sub\a.tmp" does not.
        /// </summary>
        private bool IsTemporaryFile(string path)
        {
            var temporaryDirectoryPath = CommonFunctions.FixPath(logPath);
            var dirPath = (new FileInfo(path)).Directory.FullName;

            return (string.Compare(temporaryDirectoryPath.TrimEnd('\\'), dirPath.TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// Add in the ACL element.
        /// </summary>
        /// <param name="retItem">the crawled item</param>
        /// <param name="ds">ds the dataset</param>
        /// <param name="rawSecurityHT">rawSecurityHT element</param>
        /// <param name="dsTitleHT">dsTitleHT element</param>
        /// <param name="itemPermissions">DataRowCollection of Everyone & AddOn permissions</param>
        /// <param name="aclLabel">variable tells us which extended security model/column is being processed</param>
        /// <param name="aclLevelLable">variable tells us which extended extended security model/column level is being processed</param>
        /// <param name="ichrLabel">variable tells us which extended extended security inheritance model/column is being processed</param>
        public void ProcessSecurity(CrawlItemData retItem, DataSet ds, Hashtable rawSecurityHT, Hashtable dsTitleHT, ItemPermissions itemPermissions, string aclLabel, string aclLevelLable, string ichrLabel, out int membersHash, out int groupsHash)
        {
            // Times the setup up to the first debug line, then is restarted for
            // ProcessDelayGroupsUpdate.
            var perfData = new Stopwatch();
            perfData.Start();

            List<HRAclMetadataProperty> securityIdentitiesList = new List<HRAclMetadataProperty>();
            List<SecurityIdentities> owners = new List<SecurityIdentities>();
            List<SecurityIdentities> itemSecurityGrantIdentities = new List<SecurityIdentities>();
            List<SecurityIdentities> itemSecurityDenyIdentities = new List<SecurityIdentities>();

            // The raw ACL arrays hold 11 levels, 0 through 10, as the totals lists below do.
            SecurityIdentityInfoCollection[] rawItemAclGrantedList = new SecurityIdentityInfoCollection[11]; //initializes the grant level list
            // Levels from GetLevel index these arrays directly, so a level outside 0 to 10 throws
            // IndexOutOfRangeException in AddRawSecurityIdentityToList.
            SecurityIdentityInfoCollection[] rawItemAclDeniedList = new SecurityIdentityInfoCollection[11]; //initializes the deny level list

            // These are the filtered sequences from GetPermissionsList, enumerated by the ToArray
            // calls below.
            IEnumerable<Permission> grantGroups = itemPermissions.GrantGroupsPermissions;
            IEnumerable<Permission> grantUsers = itemPermissions.GrantUsersPermissions;
            IEnumerable<Permission> denyGroups = itemPermissions.DenyGroupsPermissions;
            IEnumerable<Permission> denyUsers = itemPermissions.DenyUsersPermissions;

            // HashTables to get level
            Hashtable grantedusers = GeneratePermissionsList(grantUsers.ToArray());
            // Each table maps the identity string as the permission gives it to its level.
            Hashtable deniedusers = GeneratePermissionsList(denyUsers.ToArray());
            Hashtable grantedgroups = GeneratePermissionsList(grantGroups.ToArray());
            Hashtable deniedgroups = GeneratePermissionsList(denyGroups.ToArray());

            // Both hashes stay 0 unless expanded group handling is on.
            membersHash = 0;
            groupsHash = 0;
            //Hold it!! Before you do anything check to see if we're running expanded group checking
            if (SecurityConnectionItem.ExpandedGroupChangeHandling)
            {
                // Grant and deny groups merge into one table, a deny entry replacing a grant entry
                // with the same key, and BuildAclGroup hashes the combined set.
                var totalGroupsCrawled = new Hashtable(grantedgroups);
                foreach (DictionaryEntry de in deniedgroups)
                {
                    totalGroupsCrawled[de.Key] = de.Value;
                }
                BuildAclGroup(totalGroupsCrawled, out membersHash, out groupsHash);
            }

            //Since we're being forced currently to only do a single script per item and the existing script doesn't
            //process rawsecurityinformation we have to do this here rather than in the script
            rawItemAclGrantedList = ProccesRawSecurity(grantedusers, rawItemAclGrantedList, SecurityEntityType.User,
                                                        SecurityType.Grant);
            // Grant users then grant groups go into one array and deny users then deny groups into
            // the other, each at its level.
            rawItemAclDeniedList = ProccesRawSecurity(deniedusers, rawItemAclDeniedList, SecurityEntityType.User,
                                                       SecurityType.Deny);
            rawItemAclGrantedList = ProccesRawSecurity(grantedgroups, rawItemAclGrantedList, SecurityEntityType.Group,
                                                        SecurityType.Grant);
            rawItemAclDeniedList = ProccesRawSecurity(deniedgroups, rawItemAclDeniedList, SecurityEntityType.Group,
                                                       SecurityType.Deny);

            bool allowedRssMarkerUpdated = false;


            // The ACL script runs only when its text is not blank; otherwise a new AclScriptResult
            // is used. allowedRssMarkerUpdated becomes true when the script changed IsPublic.
            var aclScriptResult = !string.IsNullOrWhiteSpace(Content?.SecurityAclScript) ? ExecuteACLScriptsAndUpdateItem(retItem, ref allowedRssMarkerUpdated, grantedgroups, deniedgroups, grantedusers, deniedusers, ds, dsTitleHT) : new AclScriptResult();

            bool allowMixedGroups = this.IsCustomAclMode;

            // Highest level index; the loops run from 0 to 10, making 11 slots in each list.
            var totalPermissionLevels = 10;
            var aclGroupsList = new List<List<string>>();
            var totalGrantUsersList = new List<Hashtable>();
            var totalGrantGroupsList = new List<Hashtable>();
            var totalDenyUsersList = new List<Hashtable>();
            var totalDenyGroupsList = new List<Hashtable>();
            for (int levelIndex = 0; levelIndex <= totalPermissionLevels; levelIndex++)
            {
                aclGroupsList.Add(new List<string>());
                totalGrantUsersList.Add(new Hashtable());
                totalGrantGroupsList.Add(new Hashtable());
                totalDenyUsersList.Add(new Hashtable());
                totalDenyGroupsList.Add(new Hashtable());
            }



            // X4 writes the id as at least four upper-case hex digits; e.g. 26 becomes "001A" and
            // 70000 becomes "11170". Group filter entries embed this text.
            string strConnectionId = SecurityConnectionItem.Id.ToString("X4");
            perfData.Stop();
            _logger.Debug("GetItem: Pre security for content source {1} took {0} ms", perfData.ElapsedMilliseconds, strConnectionId);



            var totalExpandedGroups = new HashSet<string>();
            var notResolvedTheoristicUsers = new SecurityPrincipalsStatus();
            var notResolvedTheoristicGroups = new SecurityPrincipalsStatus();
            bool hasNotFoundSids = false;

            // A public item gets the identity named Everyone in its Acl and skips the resolution
            // below, so the per-level tables stay empty and only ACL script targets can add filter
            // entries.
            if (retItem.IsPublic)
            {
                var sii = new SystemIdentityInfo();
                var securityIdentitiesCollection = GetNativeDefaultAccount(false);
                retItem.Acl.Add(securityIdentitiesCollection);
            }
            else
            {
                // In custom ACL mode the content owner is added to the Acl as an allowed user
                // before the resolved identities.
                if (IsCustomAclMode)
                {
                    var securityIdentitiesCollection = GetNativeDefaultAccount(true);
                    retItem.Acl.Add(securityIdentitiesCollection);
                }

                // The all-users group is resolved at level 1 when the connection enables it, user
                // loading is on and the ACL script did not change the public flag. Outside test
                // bench mode a failed resolution throws; in test bench mode it is only logged.
                if (SecurityConnectionItem.AllUsersGroup && IsUserLoadEnabled && !allowedRssMarkerUpdated)
                {
                    var name = "-999997658";
                    var level = 1;

                    // As elsewhere, ResolveGroup receives the level plus one.
                    var resolvedGroup = _securityMap.ResolveGroup(name, IsCustomAclMode, level + 1);
                    switch (resolvedGroup.Status)
                    {
                        case ENUM_RESOLVEACCOUNT.SUCCESS:
                        case ENUM_RESOLVEACCOUNT.EXPANDED:
                            if (resolvedGroup.Status == ENUM_RESOLVEACCOUNT.EXPANDED)
                            {
                                totalExpandedGroups.Add(name);
                                foreach(var expendedGroup in resolvedGroup.AdditionalExpandedGroups)
                                    totalExpandedGroups.Add(expendedGroup);
                            }
                            foreach (var user in resolvedGroup.Users)
                                totalGrantUsersList[level].Add(user.ID, user);

                            foreach (var group in resolvedGroup.Groups)
                            {
                                totalGrantGroupsList[level].Add(group.ID, group);
                                if (group.ID == name)
                                {
                                    itemSecurityGrantIdentities.Add(new SecurityIdentities
                                        {
                                            ADID = group.ActiveDirectoryId,
                                            Name = group.Name,
                                            SID = group.SID
                                        });
                                }
                            }

                            break;
                        default:
                            if (testBenchMode == false)
                            {
                                throw new ApplicationException("Unable to resolve All User Group");
                            }

                            _logger.Debug("GetItem: Unable to resolve All User Group");
                            break;
                    }

                }


                // The owner list feeds only the readable JSON property, not the filter entries.
                owners.Add(new SecurityIdentities { ADID = Owner.ActiveDirectoryId, Name = Owner.Name, SID = Owner.SID });



                // Users resolve into the user tables; groups resolve into both user and group
                // tables, since an expanded group contributes its member users too.
                var grantedusersResult = ProcessItemUserSecurityByType(grantedusers,
                    totalGrantUsersList, SecurityType.Grant);
                var deniedusersResult = ProcessItemUserSecurityByType(deniedusers,
                    totalDenyUsersList, SecurityType.Deny);
                var grantedgroupsResult = ProcessItemGroupSecurityByType(grantedgroups,
                     totalGrantUsersList, totalGrantGroupsList, totalExpandedGroups, IsCustomAclMode, SecurityType.Grant);
                var deniedgroupsResult = ProcessItemGroupSecurityByType(deniedgroups,
                     totalDenyUsersList, totalDenyGroupsList, totalExpandedGroups, IsCustomAclMode, SecurityType.Deny);

                // A not-found identity from any of the four calls triggers the recrawl warnings
                // near the end.
                hasNotFoundSids = grantedusersResult.HasNotFoundSids || deniedusersResult.HasNotFoundSids || grantedgroupsResult.HasNotFoundSids || deniedgroupsResult.HasNotFoundSids;
                notResolvedTheoristicUsers = grantedusersResult.NotResolvedUsers.AddRange(deniedusersResult.NotResolvedUsers);
                notResolvedTheoristicGroups = grantedgroupsResult.NotResolvedGroups.AddRange(deniedgroupsResult.NotResolvedGroups);

                // Both lists are replaced by the union of user and group identities recorded
                // during resolution.
                itemSecurityGrantIdentities = grantedusersResult.ItemSecurityIdentities.Union(grantedgroupsResult.ItemSecurityIdentities).ToList();
                itemSecurityDenyIdentities = deniedusersResult.ItemSecurityIdentities.Union(deniedgroupsResult.ItemSecurityIdentities).ToList();

                // The readable entry holds these same list objects, so identities added by the
                // loops below still appear when it is serialised.
                securityIdentitiesList.Add(new HRAclMetadataProperty {Owner = owners, Grant = itemSecurityGrantIdentities, Deny = itemSecurityDenyIdentities});
            }


            // prefix is reused by the script loops; it is still the allow prefix when target users
            // are written.
            var prefix = SECURITY_PREFIX_ALLOW;
            // Loop through and write out non native groups
            for (int i = 0; i <= totalPermissionLevels; i++)
            {
                //Bugzilla 6364 and 5042 write out groups before users to work around limit of 100000 characters
                ProcessSecurityGroup(IsCustomAclMode, retItem, totalDenyGroupsList[i], SECURITY_PREFIX_DENY, strConnectionId, i, aclGroupsList[i], itemSecurityDenyIdentities);
                // In custom ACL mode groups become prefix + hex connection id + ItemID and users
                // prefix + "0000" + the cleaned lower-case AD id; otherwise the identities are
                // added to retItem.Acl. E.g. a denied group with ItemID 5 on connection "001A"
                // gives "9001A5".
                ProcessSecurityGroup(IsCustomAclMode, retItem, totalGrantGroupsList[i], SECURITY_PREFIX_ALLOW, strConnectionId, i, aclGroupsList[i], itemSecurityGrantIdentities);
                // The user results are OR-ed in, so hasNotFoundSids can only change from false to
                // true here.
                hasNotFoundSids |= ProcessSecurityUser(IsCustomAclMode, retItem, totalDenyUsersList[i], SECURITY_PREFIX_DENY, i, aclGroupsList[i], itemSecurityDenyIdentities, notResolvedTheoristicUsers);
                hasNotFoundSids |= ProcessSecurityUser(IsCustomAclMode, retItem, totalGrantUsersList[i], SECURITY_PREFIX_ALLOW, i, aclGroupsList[i], itemSecurityGrantIdentities, notResolvedTheoristicUsers);


            }

            // Script-named users go into the list of their own level, so that level must be
            // between 0 and 10.
            foreach (var user in aclScriptResult.GrantTargetUsers)
            {
                var userMappingItem = user.Item1;
                var level = user.Item2;

                ProcessTargetUser(userMappingItem, itemSecurityGrantIdentities, IsCustomAclMode, aclGroupsList[level], retItem, prefix);
            }


            foreach (var user in aclScriptResult.DenyTargetUsers)
            {
                var userMappingItem = user.Item1;
                var level = user.Item2;

                ProcessTargetUser(userMappingItem, itemSecurityDenyIdentities, IsCustomAclMode, aclGroupsList[level], retItem, SECURITY_PREFIX_DENY);
            }
            // Script-named groups use an empty prefix for grants and the deny prefix for denials,
            // each at its own level.
            foreach (var group in aclScriptResult.GrantTargetGroups)
            {
                prefix = "";
                var groupMappingItem = group.Item1;
                var level = group.Item2;
                ProcessTargetGroup(groupMappingItem, itemSecurityGrantIdentities, IsCustomAclMode, aclGroupsList[level], retItem, prefix, level, strConnectionId);
            }
            foreach (var group in aclScriptResult.DenyTargetGroups)
            {
                prefix = SECURITY_PREFIX_DENY;
                var groupMappingItem = group.Item1;
                var level = group.Item2;
                ProcessTargetGroup(groupMappingItem, itemSecurityDenyIdentities, IsCustomAclMode, aclGroupsList[level], retItem, prefix, level, strConnectionId);
            }



            // Add the human readable security property.
            JavaScriptSerializer objJavaScript = new JavaScriptSerializer();
            // Serialised once per pass under ichrLabel; a public item yields "[]" because the list
            // stays empty.
            string json = objJavaScript.Serialize(securityIdentitiesList);
            retItem.metadata.Add(new SPWMetaData(isEmpty: false, type: SPWMetaData.DataTypeEnum.SPWMDataString, dataValue: json, propName: ichrLabel, overridePrefix: false, tableName: false));

            //Put expanded group ids in tracking group property. Start this property to a new array each run so we don't duplicate across levels.
            var trackingGroupList = new List<string>();
            // Copies the set into a list for the test bench context.
            foreach (var eg in totalExpandedGroups)
            {
                trackingGroupList.Add(eg);
            }

            // Expanded group ids reach the processing context only in test bench mode; otherwise
            // only their count is traced.
            if (trackingGroupList.Count > 0)
            {
                if (testBenchMode)
                {
                    ItemProcessingContext.ExpandedGroups = trackingGroupList.ToArray();
                }
                _logger.Trace("GetItem: Added:" + trackingGroupList.Count.ToString() + ":expanded groups to tracking property");
            }

            // Add the everyone group to the base ACL
            aclGroupsList[0].Add("0000");

            //configure all group accounts (non users) with 0000 prefix to their filter (BaseACL, ACL1 - Acl10)
            if(retItem.IsPublic)
            {
                // A public item gets "0000" and "0000EVERYONE" at level 0 plus any ACL script
                // entries there; higher levels are not written. The traced count leaves out one
                // entry.
                aclGroupsList[0].Add("0000EVERYONE");

                var aclGroupListProperty = new SPWMetaData(
                    isEmpty: false,
                    type: SPWMetaData.DataTypeEnum.SPWMDataString,
                    dataValue: aclGroupsList[0].ToArray(),
                    propName: string.Empty,
                    overridePrefix: true,
                    tableName: false)
                {
                    strPropID = aclLabel,
                    isBADocACL = true
                };
                retItem.metadata.Add(aclGroupListProperty);
                _logger.Trace("ProcessSecurity: Added:" + (aclGroupsList[0].Count - 1).ToString() + ":native groups to filter property");

            }
            else
            {

                // Lower-cased owner AD id with bad characters removed, used for the owner entries
                // below.
                var currentUserName = CommonMethods.RemoveBadChars(Owner.ActiveDirectoryId.ToLower(), false, "!");
                for (var loop = 0; loop <= totalPermissionLevels; loop++)
                {
                    // Level 0 holds "0000" by now, so it is written in every case; higher levels
                    // only when something was added to them.
                    if (aclGroupsList[loop].Count == 0) continue;

                    //If we've got anything but a deny group add the author to the list, so they can see it in Everyone
                    var hasGrantGroup = false;
                    // Any entry not starting with the deny prefix counts as a grant; level 0's
                    // "0000" qualifies, so the owner is added there whenever the name is not
                    // empty.
                    for (var subindex = 0; subindex <= aclGroupsList[loop].Count - 1; subindex++)
                    {
                        if (!aclGroupsList[loop][subindex].StartsWith(SECURITY_PREFIX_DENY))
                        {
                            hasGrantGroup = true;
                            break;
                        }
                    }

                    // The Contains check keeps the owner from being listed twice at one level.
                    if (!string.IsNullOrEmpty(currentUserName))
                    {
                        //Add Author if has member ACL
                        if (hasGrantGroup & !aclGroupsList[loop].Contains("0000" + currentUserName))
                            aclGroupsList[loop].Add("0000" + currentUserName);
                    }
                    // Now that all the groups are together, add them to the metadata
                    if (loop > 0)
                        aclGroupsList[loop].Add("0000");

                    // Levels above 0 have "0000" appended before the property is built, as level 0
                    // already has it.
                    var aclGroupListProperty = new SPWMetaData(
                        isEmpty: false,
                        type: SPWMetaData.DataTypeEnum.SPWMDataString,
                        dataValue: aclGroupsList[loop].ToArray(),
                        propName: string.Empty,
                        overridePrefix: true,
                        tableName: false);

                    if (loop == 0)
                    {
                        aclGroupListProperty.strPropID = aclLabel;
                        aclGroupListProperty.isBADocACL = true;
                    }
                    else
                    {
                        // Level n goes under aclLevelLable with trailing '1' characters trimmed
                        // and n appended; for level 3, "escbaseacl1" becomes "escbaseacl3" and
                        // "escbase_fullcontrol1" becomes "escbase_fullcontrol3".
                        aclGroupListProperty.strPropID = aclLevelLable.TrimEnd('1') + loop;
                        aclGroupListProperty.isBaseACL = true;
                    }
                    retItem.metadata.Add(aclGroupListProperty);
                    _logger.Trace("GetItem: Added:" + (aclGroupsList[loop].Count - 1).ToString() + ":native groups to filter property");
                }
            }

            //Process Delay Updates
            perfData.Restart();
            // Calls UpdateSecurityDataChanges on the map once per pass, after all resolution for
            // this item is done.
            ProcessDelayGroupsUpdate();
            perfData.Stop();
            _logger.Debug("GetItem: ProcessDelayGroupsUpdate took {0} ms", perfData.ElapsedMilliseconds);

            // Unresolved identities add a warning with a recrawl request, listing the unresolved
            // users and groups by status.
            if (hasNotFoundSids)
            {
                // Maps might be initialized from cached objects, when active users have been mapped to inactive users
                // If group is re-indexed and hence members are potentially added and removed, the maps might be deactivated and new maps created.

                //Check for users that were not found at all, user sids that should be in the security map were not found. Do a full re-crawl to make sure.
                if (notResolvedTheoristicUsers.Any())
                {
                    var message = "Not all users from the item's ACL (" + aclLabel +") could be resolved. Some users were not found or are invalid.";
                    ItemProcessingContext.AddWarningAndRecrawl(Source.ConnectivityHub, message,
                        "Users: " + GetSecurityWarningParameters(notResolvedTheoristicUsers));
                    _logger.Warn(message.ToString());
                }
                // Check for groups that were not found at all, group sids that should be in the security map were not found. Do a full re-crawl to make sure.
                if (notResolvedTheoristicGroups.Any())
                {
                    var message = "Not all groups from the item's ACL  (" + aclLabel + ") could be resolved. Some groups were not found or are invalid.";
                    ItemProcessingContext.AddWarningAndRecrawl(Source.ConnectivityHub, message,
                        "Groups: " + GetSecurityWarningParameters(notResolvedTheoristicGroups));
                    _logger.Warn(message.ToString());
                }

                _logger.Warn("If the invalid identities are not found in the security mapping, please run a Security sync task to refresh the security mapping collection");
            }

            //This is a special case because we transform the ACL for aware sourced. We add the original rawitemacls here.
            if (aclLabel == "escbasebadocacl")
            {
                // Only the base pass adds the raw ACL, so rawSecurityHT gets its two keys once per
                // item.
                AddRawItemAclMetadata(rawItemAclGrantedList, rawItemAclDeniedList, rawSecurityHT);
            }

        }


        /// <summary>
        /// Computes two CRC32 values, one over the comma-joined group keys and one over the
        /// per-group hashes of expanded member ids, and stores them in the row keyed by groups hash
        /// and content id. Groups that do not expand, or expand to no users, add nothing to the
        /// members hash.
        /// </summary>
        private void BuildAclGroup(Hashtable groups, out int membersHash, out int groupsHash)
        {
            membersHash = 0;
            groupsHash = 0;

            // With no groups both hashes stay 0 and nothing is stored.
            if (groups.Count == 0)
                return;

            //Build up the group list
            var groupsList = string.Join(",", groups.Keys.Cast<object>().Select(k => k.ToString()));

            // The groups hash covers the keys as stored, before any level is stripped.
            groupsHash = CommonFunctions.ComputeCrc32Hash(groupsList);

            var aclGroupsService = DalFactory.GetAclGroupsService();

            //This is what we're going to use to store the members hash
            var sb = new StringBuilder();
            //for every group try to expand the group info, if this item level > 1 we're gonna cheat we shouldn't need other levels to get the general gist
            foreach (DictionaryEntry de in groups)
            {
                // The key is stripped of its level for resolution; the value holds that level.
                string groupIdentity = CommonMethods.StripLevel(de.Key.ToString());
                int level = (int)de.Value;
                string users = string.Empty;

                var resolvedGroup = _securityMap.ResolveGroup(groupIdentity, IsCustomAclMode, level + 1);
                //If we match at this level, write out the users and add to our tracking variable
                if (resolvedGroup.Status == ENUM_RESOLVEACCOUNT.EXPANDED && resolvedGroup.Users.Count > 0)
                {
                    users = string.Join(",", resolvedGroup.Users.Select(p => p.ID));
                    // Each expanded group contributes its hash as decimal text; e.g. hashes 12 and
                    // 345 give "12345", which is hashed again below.
                    sb.Append(CommonFunctions.ComputeCrc32Hash(users));
                }

            }

            var singleStr = sb.ToString();

            membersHash = CommonFunctions.ComputeCrc32Hash(singleStr);

            //Finally throw this data down into the database
            var groupsData = aclGroupsService.FindAclGroupsByGroupsHash(groupsHash, contentSourceId);
            try
            {

                if (groupsData != null)
                {
                    groupsData.MembersHash = membersHash;
                    aclGroupsService.Save(groupsData);
                }
                else
                {
                    var addItem = new AclGroupsItem
                                      {
                                          Groups = groupsList,
                                          GroupsHash = groupsHash,
                                          MembersHash = membersHash,
                                          ContentId = contentSourceId
                                      };
                    aclGroupsService.Save(addItem);
                }
            }
            catch (SqlException e) when (CommonMethods.IsDuplicateKey(e))
            {
                // A duplicate-key SqlException on save is logged and ignored, leaving the stored
                // row as it is.
                _logger.Debug("Duplicate AclGroupsItem detected for GroupsHash: {0}, ContentId: {1}. Exception: {2}", groupsHash, contentSourceId, e.Message);
            }
        }

        /// <summary>
        /// Get the values from rraw permissions
        /// </summary>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public ItemPermissions GetPermissionsList(IEnumerable<Permission> permissions, Func<IEnumerable<Permission>, AccessType, IdentityType, IEnumerable<Permission>> FilterByPermissionTypeDelegate)
        {
            // Applies the filter four times, once per access and identity type. With the two
            // filters in this class the results are deferred Where queries, evaluated when
            // ProcessSecurity enumerates them.
            var identitiesCollection = new ItemPermissions();
            {
                identitiesCollection.GrantGroupsPermissions = FilterByPermissionTypeDelegate.Invoke(permissions, AccessType.Grant, IdentityType.Group);
                identitiesCollection.GrantUsersPermissions = FilterByPermissionTypeDelegate.Invoke(permissions, AccessType.Grant, IdentityType.User);
                identitiesCollection.DenyGroupsPermissions = FilterByPermissionTypeDelegate.Invoke(permissions, AccessType.Deny, IdentityType.Group);
                identitiesCollection.DenyUsersPermissions = FilterByPermissionTypeDelegate.Invoke(permissions, AccessType.Deny, IdentityType.User);
            }


            return identitiesCollection;
        }

        /// <summary>
        /// Matches access and identity type at any access level.
        /// </summary>
        public IEnumerable<Permission> GetPermissionsListByType(IEnumerable<Permission> permissions, AccessType accessType, IdentityType identityType)
        {
            return permissions.Where(p => p.AccessType == accessType && p.IdentityType == identityType);

        }

        /// <summary>
        /// Same match limited to FullControl, used for the full-control ACL pass.
        /// </summary>
        public IEnumerable<Permission> GetFullControllPermissionsListByType(IEnumerable<Permission> permissions, AccessType accessType, IdentityType identityType)
        {
            return permissions.Where(p => p.AccessType == accessType && p.IdentityType == identityType && p.AccessLevel == AccessLevel.FullControl);
        }

        /// <summary>
        /// Convert a stored proc resultset into hasttables
        /// </summary>
        /// <param name="permissionsList"></param>
        /// <returns></returns>
        private Hashtable GeneratePermissionsList(IEnumerable<Permission> permissionsList)
        {
            // Keys are the identity ids as strings and values the level GetLevel derives from
            // them; a repeated id collapses into one entry. Null or empty input gives an empty
            // table.
            var rawpermhash = new Hashtable();
            if (permissionsList != null && permissionsList.Any())
            {
                //We're using a hashtable to hold the raw permissions without the ":{level}" weirdness that it has 
                foreach (var permission in permissionsList)
                {
                    string str = CommonFunctions.MyToString(permission.IdentityId);
                    rawpermhash[str] = CommonMethods.GetLevel(str);
                }
            }
            return rawpermhash;

        }

        /// <summary>
        /// Push the raw items into list
        /// </summary>
        /// <param name="preList"></param>
        /// <param name="rawItemAclList"></param>
        /// <param name="securityEntityType"></param>
        /// <param name="securityType"></param>
        /// <returns></returns>
        private SecurityIdentityInfoCollection[] ProccesRawSecurity(Hashtable preList, SecurityIdentityInfoCollection[] rawItemAclList, SecurityEntityType securityEntityType, SecurityType securityType)
        {
            // Each entry is stripped of its level and appended to the array slot for that level,
            // marked as group or user and as allowed or denied.
            foreach (DictionaryEntry de in preList)
            {
                string strResult = de.Key as string;
                int getlevel = (int)de.Value;
                SecurityIdentityInfo rawsii = new SecurityIdentityInfo();
                rawsii.ID = CommonMethods.StripLevel(strResult);
                rawsii.IsGroup = (securityEntityType == SecurityEntityType.Group);
                rawsii.IsAllowed = (securityType == SecurityType.Grant);
                rawItemAclList = AddRawSecurityIdentityToList(rawItemAclList, rawsii, getlevel);

            }
            return rawItemAclList;
        }

        /// <summary>
        /// Runs the ACL script, copies its IsPublic onto the item and reports through the ref flag
        /// whether that changed. Errors are recorded on the processing context and rethrown. The
        /// security descriptor list starts empty.
        /// </summary>
        private AclScriptResult ExecuteACLScriptsAndUpdateItem(CrawlItemData retItem, ref bool isPublicMarkerOverriden, Hashtable preGrantGroups, Hashtable preDenyGroups, Hashtable preGrantUsers, Hashtable preDenyUsers, DataSet ds, Hashtable dsTitleHT)
        {
            ArrayList secDesc = new ArrayList();

            try
            {
                var allowedRssMarkerBeforeProcessing = retItem.IsPublic;

                var aclScriptResult = ExecuteACLScript(Content.SecurityAclScript.Trim(), Content, ds, dsTitleHT, 0, retItem, ref preGrantGroups, ref preDenyGroups, ref preGrantUsers, ref preDenyUsers, ref secDesc);

                retItem.IsPublic = aclScriptResult.IsPublic;
                isPublicMarkerOverriden = !(allowedRssMarkerBeforeProcessing == retItem.IsPublic);

                return aclScriptResult;
            }
            catch (System.Exception x)
            {
                ThreadAbortExceptionHandler.HandleException(x);
                ItemProcessingContext.AddError(Source.ConnectivityHub, x.Message);
                throw;
            }

            return new AclScriptResult();
        }

        /// <summary>
        /// Process the user list
        /// </summary>
        /// <param name="preUsers"></param>
        /// <param name="totalUsers"></param>
        /// <param name="securityType"></param>
        /// <returns></returns>
        public ProcessedUserSecurity ProcessItemUserSecurityByType(Hashtable preUsers, List<Hashtable> totalUsers, SecurityType securityType)
        {
            // Resolves each raw user through the security map. Inactive or ignored users are only
            // logged; not-found or invalid ones set HasNotFoundSids and are listed for the
            // warning; a successful resolution adds each returned user to its level's table once.
            var result = new ProcessedUserSecurity();
            var securityTypeName = securityType == SecurityType.Grant ? "Granted" : "Denied";

            _logger.Trace(string.Format("GetItem: Processing {0} Users {1}", securityTypeName, preUsers.Count));
            // Check each User to see if it matches the current Cluster or root
            foreach (DictionaryEntry de in preUsers)
            {
                string strResult = de.Key.ToString();
                //Itterate through the Clusters and merge the groups and users
                string resultName = CommonMethods.StripLevel(strResult);
                // The level indexes totalUsers directly, so it must be between 0 and 10.
                int getlevel = (int)de.Value;

                //user is granted access 
                if (getlevel > 0)
                    _logger.Trace("GetItem: " + securityTypeName + " Level User security:" + resultName + "=" + getlevel.ToString());

                var resolvedGroup = _securityMap.ResolveUser(resultName);
                switch (resolvedGroup.Status)
                {
                    case ENUM_RESOLVEACCOUNT.NOTACTIVE:
                    case ENUM_RESOLVEACCOUNT.IGNORED:
                        result.IgnoredUsers.AddValue(resolvedGroup.Status.ToString(), resultName);
                        break;
                    case ENUM_RESOLVEACCOUNT.NOTFOUND:
                    case ENUM_RESOLVEACCOUNT.NOTVALID:
                        result.HasNotFoundSids = true;
                        result.NotResolvedUsers.AddValue(resolvedGroup.Status.ToString(), resultName);
                        break;
                    case ENUM_RESOLVEACCOUNT.SUCCESS:
                        foreach (var user in resolvedGroup.Users)
                        {
                            // The ContainsKey check keeps Hashtable.Add from throwing when two raw
                            // entries resolve to the same user.
                            if (totalUsers[getlevel].ContainsKey(user.ID) == false)
                            {
                                totalUsers[getlevel].Add(user.ID, user);
                                if (user.ID == resultName)
                                {
                                    // The identity is recorded for the readable ACL only when the
                                    // resolved ID equals the stripped raw name.
                                    result.ItemSecurityIdentities.Add(new SecurityIdentities
                                    {
                                        ADID = user.ActiveDirectoryId,
                                        Name = user.Name,
                                        SID = user.SID
                                    });
                                }
                            }
                        }
                        break;
                    default:
                        break;

                }
            }

            if (result.IgnoredUsers.Keys.Count > 0)
            {
                _logger.Debug("Some users will be skipped. Check the message below to find the reason in case you want to make changes: ");
                foreach (string key in result.IgnoredUsers.Keys)
                {
                    _logger.Debug("{0} : {1}", key, string.Join(", ", result.IgnoredUsers[key]));
                }
            }


            return result;
        }

        /// <summary>
        /// Process the group list
        /// </summary>
        /// <param name="preGroups"></param>
        /// <param name="totalUsers"></param>
        /// <param name="totalGroups"></param>
        /// <param name="usePropForSecurity"></param>
        /// <param name="securityType"></param>
        /// <returns></returns>
        public ProcessedGroupSecurity ProcessItemGroupSecurityByType(Hashtable preGroups, List<Hashtable> totalUsers, List<Hashtable> totalGroups, HashSet<string> totalExpandedGroups, bool usePropForSecurity, SecurityType securityType)
        {
            // Works like the user version, but groups resolve with level + 1, expanded groups are
            // tracked, and the resolved users and groups both go into the tables at the group's
            // level. Statuses not listed in the switch are skipped.
            var result = new ProcessedGroupSecurity();

            var securityTypeName = securityType == SecurityType.Grant ? "Granted" : "Denied";

            _logger.Trace(string.Format("GetItem: Processing {0} Groups {1}", securityTypeName, preGroups.Count));
            // Check each group to see if it matches the current Cluster or root
            foreach (DictionaryEntry de in preGroups)
            {
                var resultName = CommonMethods.StripLevel(de.Key.ToString());
                int level = (int)de.Value;

                if (usePropForSecurity) _logger.Trace("GetItem: Grant Level Group security:" + resultName + "=" + level.ToString());
                var resultSii = new SystemIdentityInfo();
                var resultConnId = new Hashtable();


                var resolvedGroup = _securityMap.ResolveGroup(resultName, usePropForSecurity, level + 1);

                switch (resolvedGroup.Status)
                {
                    case ENUM_RESOLVEACCOUNT.NOTACTIVE:
                    case ENUM_RESOLVEACCOUNT.IGNORED:
                        result.IgnoredGroups.AddValue(resolvedGroup.Status.ToString(), resultName);
                        break;
                    case ENUM_RESOLVEACCOUNT.NOTFOUND:
                    case ENUM_RESOLVEACCOUNT.NOTVALID:
                        result.HasNotFoundSids = true;
                        result.NotResolvedGroups.AddValue(resolvedGroup.Status.ToString(), resultName);
                        break;
                    case ENUM_RESOLVEACCOUNT.SUCCESS:
                    case ENUM_RESOLVEACCOUNT.EXPANDED:
                        // The group and any further groups it expanded into are added to the
                        // tracking set.
                        if (resolvedGroup.Status == ENUM_RESOLVEACCOUNT.EXPANDED)
                        {
                            totalExpandedGroups.Add(resultName);
                            foreach(var g in resolvedGroup.AdditionalExpandedGroups) totalExpandedGroups.Add(g);
                        }
                        foreach (var user in resolvedGroup.Users)
                        {
                            if (totalUsers[level].ContainsKey(user.ID) == false)
                                totalUsers[level].Add(user.ID, user);
                        }
                        foreach (var group in resolvedGroup.Groups)
                        {
                            if (totalGroups[level].ContainsKey(group.ID) == false)
                            {
                                totalGroups[level].Add(group.ID, group);
                                if (group.ID == resultName)
                                {
                                    result.ItemSecurityIdentities.Add(new SecurityIdentities
                                    {
                                        ADID = group.ActiveDirectoryId,
                                        Name = group.Name,
                                        SID = group.SID
                                    });
                                }
                            }
                        }
                        break;
                }
            }

            if (result.IgnoredGroups.Keys.Count > 0)
            {
                _logger.Debug("Some groups will be skipped. Check the message below to find the reason in case you want to make changes: ");
                foreach (string key in result.IgnoredGroups.Keys)
                {
                    _logger.Debug("{0} : {1}", key, string.Join(", ", result.IgnoredGroups[key]));
                }
            }

            return result;
        }

        /// <summary>
        /// Formats each status as "status:name, name; ", e.g. NOTFOUND with u1 and u2 gives
        /// "NOTFOUND:u1, u2; ".
        /// </summary>
        private string GetSecurityWarningParameters(SecurityPrincipalsStatus identities)
        {
            StringBuilder sb = new StringBuilder();
            if (identities.Count > 0)
            {
                foreach (var item in identities)
                {
                    sb.AppendFormat("{0}:", item.Key);
                    sb.AppendFormat("{0}; ", string.Join(", ", item.Value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds each group to the readable list unless an entry with the same AD id or name exists,
        /// then writes a filter string or adds the identity to item.Acl.
        /// </summary>
        private void ProcessSecurityGroup(bool usePropForSecurity, CrawlItemData item, Hashtable identities, string prefix, string hexConnectionId, int nativeLevel, List<string> nativeList, List<SecurityIdentities> itemSecurityIdentities)
        {
            foreach (DictionaryEntry de in identities)
            {
                SystemIdentityInfo sec = (SystemIdentityInfo)de.Value;

                SecurityIdentities securityIdentities = new SecurityIdentities
                    {
                    ADID = sec.ActiveDirectoryId,
                    Name = sec.Name,
                    SID = sec.SID
                };
                AddIdentityToItemACLHR(itemSecurityIdentities, sec, securityIdentities);

                if (usePropForSecurity)
                {
                    var itemId = sec.ItemID.ToString();
                    nativeList.Add(prefix + hexConnectionId + itemId);
                }
                else
                {
                    item.Acl.Add(sec);
                }
            }
        }

        /// <summary>
        /// Same pattern for users, except that filter strings use "0000" in place of the connection
        /// id.
        /// </summary>
        private bool ProcessSecurityUser(bool usePropForSecurity, CrawlItemData item, Hashtable identities, string prefix, int nativeLevel, List<string> nativeList, List<SecurityIdentities> itemSecurityIdentities, SecurityPrincipalsStatus unresolvedIdentities)
        {
            var notResolvedIdentities = false;
            foreach (DictionaryEntry de in identities)
            {
                SystemIdentityInfo sec = (SystemIdentityInfo)de.Value;

                SecurityIdentities securityIdentities = new SecurityIdentities
                {
                    ADID = sec.ActiveDirectoryId,
                    Name = sec.Name,
                    SID = sec.SID
                };
                AddIdentityToItemACLHR(itemSecurityIdentities, sec, securityIdentities);

                if (usePropForSecurity)
                {
                    string secstr = CommonMethods.RemoveBadChars(sec.ActiveDirectoryId.ToLower(), false, "!");
                    nativeList.Add(prefix + "0000" + secstr);
                }
                else
                {
                    item.Acl.Add(sec);
                }
            }

            return notResolvedIdentities;
        }

        /// <summary>
        /// Adds a script-named user to the readable list without a duplicate check, then writes a
        /// filter string or an Acl identity built from the user's display and internal identifiers.
        /// </summary>
        private void ProcessTargetUser(IUser user, List<SecurityIdentities> itemSecurityIdentities, bool usePropForSecurity, List<string> nativeList, CrawlItemData item, string prefix)
        {
            itemSecurityIdentities.Add(new SecurityIdentities
            {
                ADID = user.DisplayIdentifier,
                Name = user.DisplayIdentifier,
                SID = user.InternalIdentifier
            });
            if (usePropForSecurity)
            {
                string secstr = CommonMethods.RemoveBadChars(user.DisplayIdentifier.ToLower(), false, "!");
                nativeList.Add(prefix + "0000" + secstr);

            }
            else
            {
                var sic = item.Acl;

                var sii = new SystemIdentityInfo
                {
                    Active = true,
                    ActiveDirectoryId = user.DisplayIdentifier,
                    ID = user.InternalIdentifier,
                    Name = user.DisplayIdentifier,
                    SID = user.InternalIdentifier,
                    IsGroup = false
                };

                sic.Add(sii);

            }
        }

        /// <summary>
        /// In custom ACL mode a script-named group is mapped through the security map at its level,
        /// giving prefix + hex connection id + mapped id; otherwise it becomes a group identity in
        /// item.Acl.
        /// </summary>
        private void ProcessTargetGroup(IGroup group, List<SecurityIdentities> itemSecurityIdentities, bool usePropForSecurity, List<string> nativeList, CrawlItemData item, string prefix, int level, string hexConnId)
        {
            itemSecurityIdentities.Add(new SecurityIdentities
            {
                ADID = group.DisplayIdentifier,
                Name = group.DisplayIdentifier,
                SID = group.InternalIdentifier
            });
            if (usePropForSecurity)
            {
                var mapped = _securityMap.GetGroupMapping(group, level);

                nativeList.Add(string.Format("{0}{1}{2}", prefix, hexConnId, mapped.Id));
            }
            else
            {
                var sic = item.Acl;
                var sii = new SystemIdentityInfo
                {
                    Active = true,
                    ActiveDirectoryId = group.DisplayIdentifier,
                    ID = group.InternalIdentifier,
                    Name = group.DisplayIdentifier,
                    SID = group.InternalIdentifier,
                    IsGroup = true
                };
                sic.Add(sii);

            }

        }

        /// <summary>
        /// Skips the add when an existing entry matches on AD id or on name.
        /// </summary>
        private static void AddIdentityToItemACLHR(List<SecurityIdentities> itemIdentities, SystemIdentityInfo sec, SecurityIdentities securityIdentities)
        {
            _logger.Debug("[AddIdenitityToItemACLHR] called.");
            if (!itemIdentities.Any(item => item.ADID == sec.ActiveDirectoryId || item.Name == sec.Name))
            {
                itemIdentities.Add(securityIdentities);
            }
            _logger.Debug("[AddIdenitityToItemACLHR] finished.");
        }

        /// <summary>
        /// Creates the slot for a level on first use; later identities at that level append to it.
        /// </summary>
        private SecurityIdentityInfoCollection[] AddRawSecurityIdentityToList(SecurityIdentityInfoCollection[] rawItemAclList, SecurityIdentityInfo rawsii, int glvl)
        {
            _logger.Debug("[AddRawSecurityIdentityToList] called.");
            if (rawItemAclList[glvl] == null)
                rawItemAclList[glvl] = new SecurityIdentityInfoCollection();
            rawItemAclList[glvl].Add(rawsii);
            _logger.Debug("[AddRawSecurityIdentityToList] finished.");
            return rawItemAclList;
        }

        /// <summary>
        /// Add the rawitemacl as metadata.  This will add the rawitemacl information for those connections that did not get transformed.
        /// </summary>
        /// <param name="rawItemAclGrantedList">the processed raw security grant item acl array</param>
        /// <param name="rawItemAclDeniedList">the processed raw deny security item acl array</param>
        /// <param name="rawSecurityHT">the item secruirty information on the item before transform</param>
        private void AddRawItemAclMetadata(SecurityIdentityInfoCollection[] rawItemAclGrantedList, SecurityIdentityInfoCollection[] rawItemAclDeniedList, Hashtable rawSecurityHT)
        {
            // Packs the non-empty levels of both arrays into level-tagged collections stored under
            // two keys. Hashtable.Add throws ArgumentException if a key already exists, so this
            // can run once per table; GetItem creates a new table for each item.
            _logger.Debug("[AddRawItemAclMetadata] called.");
            var processedRawItemAclGrantedList = new List<SecurityLevelIdentityInfoCollection>();
            var processedRawItemAclDeniedList = new List<SecurityLevelIdentityInfoCollection>();

            for (int subIndex = 0; subIndex <= rawItemAclGrantedList.Length - 1; subIndex++)
            {
                SecurityIdentityInfoCollection ic = rawItemAclGrantedList[subIndex];
                if (ic != null && ic.Count > 0)
                {
                    var rawitemacl = new SecurityLevelIdentityInfoCollection();
                    rawitemacl.IdentityCollection = ic;
                    rawitemacl.Level = subIndex;
                    processedRawItemAclGrantedList.Add(rawitemacl);
                }
            }
            for (int subIndex = 0; subIndex <= rawItemAclDeniedList.Length - 1; subIndex++)
            {
                if (rawItemAclDeniedList[subIndex] != null && rawItemAclDeniedList[subIndex].Count > 0)
                {
                    var rawitemacl = new SecurityLevelIdentityInfoCollection();
                    rawitemacl.IdentityCollection = rawItemAclDeniedList[subIndex];
                    rawitemacl.Level = subIndex;
                    processedRawItemAclDeniedList.Add(rawitemacl);
                }
            }
            //We're serializing an array, you need to turn that array into a serializeabel object, so it can be added.  Since we're serializing we don't need to pass the cache name variable.  They will get the name from the variable element tag.
            rawSecurityHT.Add("rawitemaclgranted", processedRawItemAclGrantedList.ToArray());
            rawSecurityHT.Add("rawitemacldenied", processedRawItemAclDeniedList.ToArray());
            _logger.Debug("[AddRawItemAclMetadata] finished.");
        }


        /// <summary>
        /// Add diagnostic metadata for the item
        /// </summary>
        /// <param name="item"></param>
        public void AddDiagnosticMetadata(CrawlItemData item)
        {
            // Builds one text from all errors then all warnings, one line each, and writes it, a
            // has-warnings flag and the crawl time into the item's metadata. Matching existing
            // properties are overwritten; missing ones are added with the configured prefix.
            _logger.Debug("[AddDiagnosticMetadata] called.");

            // Log warnings and errors to metadata
            List<ItemProcessingContext.Message> iprMessages = new List<ItemProcessingContext.Message>();
            iprMessages.AddRange(ItemProcessingContext.Errors);
            iprMessages.AddRange(ItemProcessingContext.Warnings);

            StringBuilder sbCrwlMsg = new StringBuilder();
            foreach (var msg in iprMessages)
            {
                sbCrwlMsg.Append(msg.Text);
                if (!string.IsNullOrEmpty(msg.Parameters))
                    sbCrwlMsg.Append(" (" + msg.Parameters + ")");
                // E.g. a warning "Bad date" with parameters "col A" from ConnectivityHub becomes
                // the line "Bad date (col A) [ConnectivityHub]".
                sbCrwlMsg.AppendLine(string.Format(" [{0}]", msg.Source));
            }
            string crwlMsgStr = sbCrwlMsg.ToString();

            bool hasCrawlWarningsDefined = false;
            bool hasCrawlWarningsBuiltInPropertyDefined = false;
            bool itemcrawldateutcBuiltInPropertyDefined = false;

            foreach (SPWMetaData prop in item.metadata)
            {
                // Settings the value to an empty string is mainly necessary for cases when an incremental crawl is run. The preceeding full crawl might have written some strange diagnostic values.
                if (prop.strPropID.ToLower() == "escbase_hascrawlwarnings".ToLower())
                {
                    // Properties are matched on id ignoring case; the flag is true when any
                    // message exists.
                    prop.dataValue = !string.IsNullOrEmpty(crwlMsgStr);
                    prop.isEmpty = false;
                    hasCrawlWarningsDefined = true;
                }
                if (prop.strPropID.ToLower() == "escbase_crawlwarnings".ToLower())
                {
                    prop.dataValue = crwlMsgStr;
                    // An empty message text marks the property empty.
                    prop.isEmpty = string.IsNullOrEmpty(prop.dataValue.ToString());
                    hasCrawlWarningsBuiltInPropertyDefined = true;
                }
                if (prop.strPropID.ToLower() == "escbase_itemcrawldateutc".ToLower())
                {
                    prop.dataValue = DateTime.UtcNow;
                    prop.isEmpty = false;
                    itemcrawldateutcBuiltInPropertyDefined = true;
                }
            }

            if (!hasCrawlWarningsDefined)
                item.metadata.Add(new SPWMetaData(false,
                    SPWMetaData.DataTypeEnum.SPWMDataBool,
                    !string.IsNullOrEmpty(crwlMsgStr),
                    configItem.BasePropertyPrefix,
                    "hascrawlwarnings",
                    false,
                    false));

            if (!hasCrawlWarningsBuiltInPropertyDefined)
                item.metadata.Add(new SPWMetaData(string.IsNullOrEmpty(crwlMsgStr),
                    SPWMetaData.DataTypeEnum.SPWMDataString,
                    crwlMsgStr,
                    configItem.BasePropertyPrefix,
                    "crawlwarnings",
                    false,
                    false));


            if (!itemcrawldateutcBuiltInPropertyDefined)
                item.metadata.Add(new SPWMetaData(false,
                    SPWMetaData.DataTypeEnum.SPWMDataDateTime,
                    DateTime.UtcNow,
                    configItem.BasePropertyPrefix,
                    "escbase_itemcrawldateutc",
                    false,
                    false));

            _logger.Debug("[AddDiagnosticMetadata] finished.");
        }

        /// <summary>
        /// Delegates to the map without a null check, so a map must be set.
        /// </summary>
        protected void ProcessDelayGroupsUpdate()
        {
            _securityMap.UpdateSecurityDataChanges();
        }

        /// <summary>
        /// Optional values are added only when present: author, container, size, datastore values,
        /// mime type, sub id, and title when not null. Content id and title, crawl URL, extension,
        /// id, document and public flags, URL and last update are added regardless.
        /// </summary>
        protected virtual SPWMetaDataCollection GetBuiltInPropertyList(CrawlItemData item, string titleStr, string idStr, string subID, string urlStr, string[] author, string extension, string mimeType, bool isDocument, string datastorename, string datastoreid, string datastoretypename, string datastoretypeid, string container, string fullCrawlUrl, DateTime lastUpdate)
        {
            var col = new SPWMetaDataCollection();

            string fileExtension;
            // If there is a value in item.RealExtension use it, else use ext.
            if (string.IsNullOrEmpty(CommonMethods.MyToString(item.RealExtension)))
            {
                fileExtension = extension;
            }
            else
            {
                fileExtension = item.RealExtension;
            }
            

            // The author check looks only at the first entry.
            if (author != null && author.Length > 0 && !String.IsNullOrEmpty(author[0]))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, author, "escbase_author", true, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(container)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, container, "escbase_container", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataInt, Content.Id, "escbase_contentid", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, Content.Title, "escbase_contentsource", false, false));

            // Size is the content length when this runs, which in GetItem is before text
            // extraction replaces the content.
            if (item.Content != null)
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataInt, item.Content.Length, "escbase_size", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, fullCrawlUrl, "escbase_crawlurl", false, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(datastoreid)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, datastoreid, "escbase_datastoreid", false, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(datastorename)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, datastorename, "escbase_datastorename", false, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(datastoretypeid)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, datastoretypeid, "escbase_datastoretypeid", false, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(datastoretypename)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, datastoretypename, "escbase_datastoretypename", false, false));


            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, fileExtension, "escbase_fileextension", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, idStr, "escbase_id", false, false));
            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataBool, isDocument, "escbase_isdocument", false, false));
            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataBool, item.IsPublic, "escbase_ispublic", false, false));

            if (!string.IsNullOrEmpty(mimeType))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, mimeType, "escbase_mimetype", false, false));

            if (!String.IsNullOrEmpty(CommonFunctions.MyToString(subID)))
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, subID, "escbase_subid", false, false));

            if (titleStr != null)
                col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, titleStr, "escbase_title", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, urlStr, "escbase_url", false, false));

            col.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataDateTime, lastUpdate, "escbase_lastupdateutc", false, false));
            return col;
        }

        /// <summary>
        /// Subclass hook called in Init after MaxReturns is set and before the metadata processors
        /// are built.
        /// </summary>
        protected virtual bool InitModify()
        {
            return false;
           
        }

        /// <summary>
        /// Lower-cased default internal attributes followed by the scriptable built-in properties.
        /// </summary>
        public virtual IEnumerable<string> GetAvailableColumns()
        {

            var returnList = InternalAttributes.DefaultInternalAttributes.Select(s => s.ToLower()).ToList();
            returnList.AddRange(BuiltinProperties.ScriptableProperties);

            return returnList;
        }

        /// <summary>
        /// Crawls one item and runs GetItem with saveLastDS set, so GetItem stops after FillItemDS
        /// and leaves its dataset in lastDS; column metadata comes from that dataset and enrichment
        /// output properties are added. A failure in either step returns null.
        /// </summary>
        public virtual MetaPropertiesCollection GenMeta(string tcontentId, bool createManaged, ContentItem contentItem)
        {
            CrawlItemCollection crawlItems = new CrawlItemCollection();
            CrawlItemData crawlItemData;
            try
            {
                MaxReturns = 1; //only need one to gen metadata
                crawlItems = DoFullCrawl("", "", CancellationToken.None);
                // An empty page throws inside the try and so also returns null.
                if (crawlItems.Count == 0) throw new ApplicationException("No results found");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get items for metadata generation", ex);
                return null;
            }
            crawlItemData = null;
            try
            {
                //get the item
                saveLastDS = true;
                int unused1, unused2;
                crawlItemData = GetItem(crawlItems[0].id, crawlItems[0].subid, crawlItems[0].folderid, crawlItems[0].foldersubid, crawlItems[0].extension, false, false, FetchTypeFlags.Metadata, "", false, false, out unused1, out unused2);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to generate metadata for item:" + crawlItems[0].id, ex);
                return null;
            }

            // Get source column data from dataset
            MetaPropertiesCollection metaProperties = CommonMethods.GenMeta(tcontentId, lastDS, createManaged, contentItem, DalFactory.GetContentSourceMetadataPropertyService());

            // Added after the dataset columns so the duplicate check can see them.
            AddEnrichmentPipelineMetadata(metaProperties, tcontentId, contentItem, createManaged);
            
            return metaProperties;
        }

        /// <summary>
        /// General built-in definitions are added unlinked; content-specific ones are linked by
        /// their own name.
        /// </summary>
        protected void AddBuiltInMetadata(MetaPropertiesCollection mpc, string contentId, bool createManaged)
        {

            var metadataPropertyService = DalFactory.GetContentSourceMetadataPropertyService();

            /* Built-in Properties */
            foreach (BuiltinProperties.PropertyDefinition builtinProperty in BuiltinProperties.PropertyDefinitions)
            {
                mpc.Add(CreateBuiltInMetadataProperty(contentId, metadataPropertyService, createManaged, builtinProperty, string.Empty));
            }

            /* Content Type specific Built-in Properties  */
            foreach (BuiltinProperties.PropertyDefinition builtinProperty in BuiltinProperties.ContentSpecificPropertyDefinitions)
            {
                mpc.Add(CreateBuiltInMetadataProperty(contentId, metadataPropertyService, createManaged, builtinProperty, builtinProperty.Name));
            }
        }

        /// <summary>
        /// Builds its own pipeline from the content settings and adds one metadata item per output
        /// property not already present; e.g. with prefix "cs_" an output "Lang" is skipped if
        /// "CS_LANG" exists.
        /// </summary>
        protected void AddEnrichmentPipelineMetadata(MetaPropertiesCollection metadata, string tcontentId, ContentItem contentItem, bool createManaged)
        {
            if (!string.IsNullOrEmpty(Content.PipelineServiceUrl))
            {
                Enum.TryParse<PostProcessingMethod>(Content.PostProcessingMethod, out var postProcessingMethodValue);

                IEnrichmentPipeline enironmentPipeline = new EnrichmentPipelineFactory()
                    .CreatePipeline(postProcessingMethodValue, Content.PipelineServiceUrl,
                        Content.PipelineServiceAuthInfo, Content.CewsOutputProperties);

                var outputProperties = enironmentPipeline.GetOutputProperties();

                foreach (OutputPropertyDefinition outputProperty in outputProperties)
                {
                    bool alreadyAdded = metadata.Cast<ContentMetadataItem>().Any(x =>
                        string.Equals(x.Property, contentItem.PropertyPrefix + outputProperty.PropertyName,
                            StringComparison.OrdinalIgnoreCase));
                    if (alreadyAdded) continue;

                    // Need to map the managed type to the .Net type
                    var converedType = GetTypeFromSmartPipelinePropertyType(outputProperty.PropertyType);
                    // Create the output property for the indexer
                    ContentMetadataItem item = CommonMethods.CreateMetadataItem(
                        tcontentId,
                        contentItem, outputProperty.PropertyName,
                        converedType, createManaged,
                        DalFactory.GetContentSourceMetadataPropertyService(), false, "", false);
                    // Set the column to null and set it's value calculation mode
                    item.Column = "";
                    // These items have no source column and take their value from the pipeline
                    // output named below.
                    item.ValueCalculationMode = MetadataCalculationMode.EnrichmentPipeline;
                    item.ValueCalculationModeString = "EnrichmentPipeline";
                    item.EnrichmentPipelineColumn = outputProperty.PropertyName;
                    item.IsMultiValued = outputProperty.IsMultivalued;
                    metadata.Add(item);
                }
            }
        }

        /// <summary>
        /// Uses a blank-prefix ContentItem carrying the definition's default flags, so the created
        /// item gets those flags rather than the content's own defaults.
        /// </summary>
        private ContentMetadataItem CreateBuiltInMetadataProperty(string contentId, IContentSourceMetadataPropertyService metadataPropertyService, bool createManaged, BuiltinProperties.PropertyDefinition propertyDefinition, string linkedToProperty)
        {
            ContentItem defaultSettingsContentItem = new ContentItem
            {
                PropertyPrefix = string.Empty,
                DefaultIsActive = propertyDefinition.IsActive,
                DefaultIsRefinable = propertyDefinition.IsRefinable,
                DefaultIsRetrievable = propertyDefinition.IsRetrievable,
                DefaultIsSearchable = propertyDefinition.IsSearchable,
                DefaultIsFullTextIndex = propertyDefinition.IsFullTextIndex,
                DefaultIsExactMatch = propertyDefinition.IsExactMatch,
                DefaultIsSortable = propertyDefinition.IsSortable
            };

            // In order to avoid duplicates when the prefix of the built-in properties have been customized, the property prefix is needed when creating the metadata items.
            ContentMetadataItem metadataItem =
                CommonMethods.CreateMetadataItem(
                    contentId,
                    defaultSettingsContentItem,
                    propertyDefinition.PrefixedName,
                    propertyDefinition.Type,
                    createManaged,
                    metadataPropertyService,
                    propertyDefinition.IsReadOnly,
                    linkedToProperty,
                    propertyDefinition.IsDynamic);

            return metadataItem;
     }

        private Type GetTypeFromSmartPipelinePropertyType(ManagedPropertyType type)
        {
            switch (type)
            {
                case ManagedPropertyType.Boolean:   return typeof(bool);
                case ManagedPropertyType.DateTime:  return typeof(DateTime);
                // Decimal maps to double; types not listed throw InvalidOperationException.
                case ManagedPropertyType.Decimal:   return typeof(double);
                case ManagedPropertyType.Integer:   return typeof(int);
                case ManagedPropertyType.Text:      return typeof(string);
                default:
                    throw new InvalidOperationException("Unsupported managed property type " + type.ToString());
            }
        }

        /// <summary>
        /// Excludes the item from being crawled
        /// </summary>
        /// <param name="param">dataset</param>
        /// <param name="dsHT">Collection of Datasets used for caching purposes</param>
        /// <param name="currRow">current row being processed</param>
        /// <param name="lcont">Content Source being crawled</param>
        /// <param name="lconn">Connection to the database</param>
        /// <param name="tid">Item ID</param>
        /// <param name="tsubid">Item Sub ID</param>
        /// <param name="ftid">Item Folder ID</param>
        /// <param name="ftsubid">Item Folder Sub ID</param>
        /// <param name="ext">Item Extension</param>
        /// <returns></returns>
        protected virtual bool RunFilterScript(DataSet param, Hashtable dsHT, int currRow, ContentItem lcont, ConnectionItem lconn, string tid, string tsubid, string ftid, string ftsubid, string ext)
        {
            //true by default
            return true;
        }

        /// <summary>
        /// Executes the ACL script and returns the results - primarily for the public flag
        /// </summary>
        /// <param name="scrpt">The script</param>
        /// <param name="lcont">Content Info</param>
        /// <param name="param">Dataset</param>
        /// <param name="dsHT">Database cache</param>
        /// <param name="currRow">Current row</param>
        /// <param name="retItem">Current Item</param>
        /// <param name="ggHT">Granted groups hashtable</param>
        /// <param name="gdHT">Deny groups hashtable</param>
        /// <param name="ugHT">Grant users hashtable</param>
        /// <param name="udHT">Deny users hashtable</param>
        /// <param name="secDesc"></param>
        protected AclScriptResult ExecuteACLScript(string scrpt, ContentItem lcont, DataSet param, Hashtable dsHT, int currRow, CrawlItemData retItem, ref Hashtable ggHT, ref Hashtable gdHT, ref Hashtable ugHT, ref Hashtable udHT, ref ArrayList secDesc)
        {
            _logger.Trace("[ExecuteACLScript] method called");
            var itemExtraScript = lcont.ExtraScript != null ? lcont.ExtraScript : string.Empty;
            string targetConnectionTypeText = CommonMethods.GetHandlerClass(SecurityConnectionItem.Type);
            // Compiles the ACL script together with the content's extra script for the security
            // connection's handler type, with _scriptCache passed in for reuse.
            var sc = ScriptingMethods.CompileIScript(scrpt, itemExtraScript, ScriptingMethods.ScriptFunction.ACL, _scriptCache, configItem, targetConnectionTypeText, TargetDirectory.GetType());
            // The host shares the persisted content table and lock with the user and group mapping
            // hosts, and gets the dataset, cache and current row.
            var sh = new ScriptACLHost { contentHT = _persistContentHT, lockObject = _lockableObject, ds = param, dsht = dsHT, currDSRow = currRow };
            sh.id = retItem.InternalId.Id;
            sh.subid = retItem.InternalId.SubId;
            sh.folderid = retItem.InternalId.FolderId;
            sh.foldersubid = retItem.InternalId.FolderSubId;

            // Seeded with the item's current flag, so a script that leaves it alone keeps the
            // value.
            sh.AclScriptResult.IsPublic = retItem.IsPublic;
            sh.preDenyGroups = gdHT;
            sh.preDenyUsers = udHT;
            sh.preGrantGroups = ggHT;
            sh.preGrantUsers = ugHT;
            sh.userHT = Users;
            sh.groupHT = Groups;
            sh.bytedata = (byte[])retItem.Content;
            // Security descriptor bytes are passed only when the list is not empty.
            if (secDesc.Count > 0)
            {
                sh.secDesc = (byte[])secDesc.ToArray(typeof(byte));
            }
            try
            {
                try
                {
                    sc.ProcessACL(sh, TargetDirectory);
                }
                catch (System.Exception e)
                {
                    // Any script failure is wrapped together with the script texts.
                    throw new VBNetScriptingException(scrpt, itemExtraScript, e);
                }
            }
            finally
            {
                // The host trace is logged in finally, so it appears even when the script fails.
                _logger.Trace($"[ExecuteACLScript] ScriptACLHost internal logging: {sh.traceSB}");
            }



            // The caller's list is replaced by the descriptor bytes the script left on the host.
            secDesc.Clear();
            if ((sh.secDesc != null) && (sh.secDesc.Length > 0))
            {
                secDesc.AddRange(sh.secDesc);
            }

            return sh.AclScriptResult;
        }



        /// <summary>
        /// Processes the CustomScriptuser
        /// </summary>
        /// <param name="sii">The user identity</param>
        /// <param name="curCount">The current count</param>
        /// <param name="scriptTrace">The script trace output</param>
        public override void ProcessUserScript(ref SystemIdentityInfo sii, int curCount, out string scriptTrace)
        {
            // Runs the security connection's user mapping script when it is not blank. The
            // returned user supplies SID and AD id, null becoming "", and the host's active flag
            // is copied back. A blank script leaves sii unchanged and scriptTrace empty.
            scriptTrace = "";
            _logger.Trace("[ProcessUserScript] method called for user with ID: '" + sii.ID + "', Name: '" + sii.Name + "', ActiveDirectoryId: '" + sii.ActiveDirectoryId + "' ");
            try
            {
                
                string scriptCode = "";
                if (SecurityConnectionItem.UserMappingScript != null)
                {
                    scriptCode = SecurityConnectionItem.UserMappingScript;
                }
                // A null script was replaced by "" above, so Trim is called on a string.
                if (!string.IsNullOrEmpty(scriptCode.Trim()))
                {
                    string targetConnectionTypeText = CommonMethods.GetHandlerClass(SecurityConnectionItem.Type);
                    // Shares the compiled-script cache and persisted tables with ExecuteACLScript;
                    // persisteUserScriptHT carries values from one call to the next.
                    var sc = ScriptingMethods.CompileIScript(scriptCode, "", ScriptingMethods.ScriptFunction.User, _scriptCache, configItem, targetConnectionTypeText, TargetDirectory.GetType());
                    var sh = new ScriptNameResolutionHost
                    {
                        contentHT = _persistContentHT,
                        lockObject = _lockableObject,
                        systemActive = sii.IsActive,
                        systemAdID = sii.ActiveDirectoryId,
                        systemId = sii.ID,
                        systemName = sii.Name,
                        values = sii.Values,
                        count = curCount,
                        persistHT = persisteUserScriptHT
                    };
                    var su = sc.ProcessUser(sh, TargetDirectory);
                    sii.SID = su?.InternalIdentifier;
                    if (sii.SID == null) sii.SID = "";
                    sii.ActiveDirectoryId = su?.DisplayIdentifier;
                    if (sii.ActiveDirectoryId == null) sii.ActiveDirectoryId = "";
                    sii.IsActive = sh.systemActive;
                    scriptTrace = sh.traceSB.ToString();
                    _logger.Trace($"[ProcessUserScript] ScriptNameResolutionHost internal logging: {scriptTrace}");
                }
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Processes the user Group Script
        /// </summary>
        /// <param name="sii">The group identity</param>
        /// <param name="curCount">The current count</param>
        /// <param name="scriptTrace">The script trace output</param>
        public override void ProcessGroupsScript(ref SystemIdentityInfo sii, int curCount, out string scriptTrace)
        {
            // Group counterpart of ProcessUserScript; it also copies back the expanded flag and
            // any remapped group name, and has no try block.
            scriptTrace = "";
            _logger.Trace("[ProcessGroupsScript] method called for group with ID: '" + sii.ID + "', Name: '" + sii.Name + "', ActiveDirectoryId: '" + sii.ActiveDirectoryId + "' ");
            string scriptCode = "";
            if (SecurityConnectionItem.GroupMappingScript != null)
            {
                scriptCode = SecurityConnectionItem.GroupMappingScript;
            }
            if (!string.IsNullOrEmpty(scriptCode.Trim()))
            {
                string targetConnectionTypeText = CommonMethods.GetHandlerClass(SecurityConnectionItem.Type);
                var sc = ScriptingMethods.CompileIScript(scriptCode, "", ScriptingMethods.ScriptFunction.Group, _scriptCache, configItem, targetConnectionTypeText, TargetDirectory.GetType());
                var sh = new ScriptNameResolutionHost
                {
                    contentHT = _persistContentHT,
                    lockObject = _lockableObject,
                    systemActive = sii.IsActive,
                    expandedGroup = sii.IsGroupExpanded,
                    systemAdID = sii.ActiveDirectoryId,
                    systemId = sii.ID,
                    systemName = sii.Name,
                    values = sii.Values,
                    count = curCount,
                    persistHT = persisteUserScriptHT
                };
                var sg = sc.ProcessGroup(sh, TargetDirectory);
                sii.ActiveDirectoryId = sg?.DisplayIdentifier;
                if (sii.ActiveDirectoryId == null) sii.ActiveDirectoryId = "";
                sii.SID = sg?.InternalIdentifier;
                if (sii.SID == null) sii.SID = "";
                sii.IsActive = sh.systemActive;
                // The script can switch expansion for this group through the host flag.
                sii.IsGroupExpanded = sh.expandedGroup;
                sii.RemappedGroupName = sh.remapGroupName;
                scriptTrace = sh.traceSB.ToString();
                _logger.Trace($"[ProcessGroupsScript] ScriptNameResolutionHost internal logging {scriptTrace}");
            }
        }

        /// <summary>
        /// Generates le Author
        /// </summary>
        /// <param name="ds">The Dataset</param>
        /// <param name="id">the item ID</param>
        /// <param name="subid">the item SUBID</param>
        /// <param name="folderId">the folder ID</param>
        /// <param name="folderSubId">the folder SUBID</param>
        /// <param name="ext">the file extension</param>
        /// <returns>Item author string</returns>
        public virtual string[] ProcessAuthor(DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderId, string folderSubId, string ext, string fullCrawlURL, ref Hashtable persistHT, byte[] fileContent)
        {
            // Returns every value the author format produces, so several authors are possible;
            // failures are logged and rethrown for GetItem to handle.
            try
            {
                _logger.Trace("ProcessAuthor:");
                AdvancedFormatContext ctx = new AdvancedFormatContext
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
                return FormatProcessor.ProcessAdvancedFormat(Content.ItemAuthor, ctx);
            }
            catch (System.Exception x)
            {
                _logger.Debug("ProcessAuthor: exception", x);
                throw;
            }
        }

        /// <summary>
        /// Generates le extension
        /// </summary>
        /// <param name="ds">The Dataset</param>
        /// <param name="id">the item ID</param>
        /// <param name="subid">the item SUBID</param>
        /// <param name="folderId">the folder ID</param>
        /// <param name="folderSubId">the folder SUBID</param>
        /// <param name="ext">the file extension</param>
        /// <returns>Item extension string</returns>
        public virtual string ProcessExtension(DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderId, string folderSubId, string ext, string fullCrawlURL, ref Hashtable persistHT, byte[] fileContent)
        {
            // Returns "" unless the format yields exactly one non-empty value; two values, or one
            // empty value, both give "".
            string[] values;
            try
            {
                AdvancedFormatContext ctx = new AdvancedFormatContext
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
                values = FormatProcessor.ProcessAdvancedFormat(Content.ItemExtension, ctx);
                if ((values == null) || (values.Length != 1) || String.IsNullOrEmpty(values[0]))
                {
                    return "";
                }
            }
            catch (System.Exception x)
            {
                _logger.Debug("ProcessExtension: exception", x);
                throw;
            }

            return values[0];
        }

        /// <summary>
        /// Generates le item url
        /// </summary>
        /// <param name="ds">The Dataset</param>
        /// <param name="id">the item id</param>
        /// <param name="subid">the item subid</param>
        /// <param name="folderId">the folder id</param>
        /// <param name="folderSubId">the folder subid</param>
        /// <param name="ext">the file extension</param>
        /// <returns>string of the full url</returns>
        public virtual string ProcessURL(DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderId, string folderSubId, string ext, string fullCrawlURL, ref Hashtable persistHT, byte[] fileContent)
        {
            // Requires exactly one non-empty value and throws otherwise; e.g. a format giving two
            // values fails the URL.
            string[] values;
            try
            {
                AdvancedFormatContext ctx = new AdvancedFormatContext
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
                values = FormatProcessor.ProcessAdvancedFormat(Content.ItemUrl, ctx);
                if ((values == null) || (values.Length != 1) || String.IsNullOrEmpty(values[0]))
                {
                    throw new ApplicationException("GetItemData:Exception:URL invalid");
                }
            }
            catch (System.Exception x)
            {
                _logger.Debug("ProcessURL: exception", x);
                throw;
            }
            return values[0];
        }

        /// <summary>
        /// Process the Container URL Column
        /// </summary>
        /// <param name="ds">The data set</param>
        /// <param name="id">item id</param>
        /// <param name="subid">item subid</param>
        /// <param name="folderId">folder id</param>
        /// <param name="folderSubId">folder subid</param>
        /// <param name="ext">file extension</param>
        /// <returns></returns> 
        public virtual string ProcessContainerURL(DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderId, string folderSubId, string ext, string fullCrawlURL, ref Hashtable persistHT, byte[] fileContent)
        {
            // A null container format gives "" without evaluation; several values yield the first
            // one.
            string[] values = null;

            try
            {
                if (Content.ItemContainerUrl != null)
                {
                    AdvancedFormatContext ctx = new AdvancedFormatContext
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
                    values = FormatProcessor.ProcessAdvancedFormat(Content.ItemContainerUrl, ctx);
                }
            }
            catch (System.Exception x)
            {
                _logger.Debug("ProcessContainerURL: exception", x);
                throw;
            }
            if (values != null && values.Length > 0)
                return values[0];
            return "";
        }

        /// <summary>
        /// Generates le title
        /// </summary>
        /// <param name="ds">The Dataset</param>
        /// <param name="id">the item id</param>
        /// <param name="subid">the item subid</param>
        /// <param name="folderId">the folder id</param>
        /// <param name="folderSubId">the folder subid</param>
        /// <param name="ext">the file extension</param>
        /// <returns>String with the line of description</returns>
        public virtual string ProcessTitle(DataSet ds, Hashtable dsTitleHT, string id, string subid, string folderId, string folderSubId, string ext, string fullCrawlURL, ref Hashtable persistHT, byte[] fileContent)
        {
            // Returns the first value, or "" for an empty array.
            string ret = "";
            try
            {
                AdvancedFormatContext ctx = new AdvancedFormatContext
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
                string[] values = FormatProcessor.ProcessAdvancedFormat(Content.ItemTitle, ctx);
                if (values.Length > 0)
                    ret = values[0];
            }
            catch (System.Exception x)
            {
                _logger.Debug("ProcessTitle: exception", x);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Scripting exceptions are tagged with the reason. In test bench mode the text "Failed to
        /// process:", a newline, the exception text and ";" is returned as the value; otherwise an
        /// InvalidOperationException wrapping the original is thrown.
        /// </summary>
        private string HandleMetadataCriticalException(Exception ex, string reason)
        {
            var error = new InvalidOperationException($"Critical exception during metadata evaluation ({reason})", ex);
            if (ex is VBNetScriptingException)
            {
                var scriptingEx = (VBNetScriptingException)ex;
                scriptingEx.AddData("Reason", reason);
                if (testBenchMode)
                {
                    return ("Failed to process:" + Environment.NewLine + scriptingEx).ToString() + ";";
                }
                else
                    throw error;
            }
            else if (testBenchMode)
            {
                return ("Failed to process:" + Environment.NewLine + ex).ToString() + ";";
            }
            else
                throw error;
        }

        /// <summary>
        /// Returns the same text format without throwing, after logging it together with the
        /// reason.
        /// </summary>
        private string HandleMetadataNotCriticalException(Exception ex, string reason)
        {
            var error = ex.ToString();
            if (ex is VBNetScriptingException)
            {
                var scriptingEx = (VBNetScriptingException)ex;
                scriptingEx.AddData("Reason", reason);
                error = scriptingEx.ToString();
            }
            var logMessage = $"{"Failed to process:"} {reason}:{error}";
            _logger.Debug(logMessage);
            return ("Failed to process:" + Environment.NewLine + error).ToString() + ";";
        }

        /// <summary>
        /// Process the mime type per item.
        /// </summary>
        /// <param name="dataRow">Datarow of the item</param>
        /// <param name="dataTable">data table of the dataset</param>
        /// <param name="filePath">Path to the file</param>
        /// <param name="truefileextension">used for network shares</param>
        /// <param name="ext">used for metadata only and dbblob</param>
        /// <returns>String that is the mimetype</returns>
        private string ProcessMimeType(DataRow dataRow, DataTable dataTable, string filePath, string truefileextension, string ext)
        {
            // A file name ending in ".zip" maps directly; otherwise the extension, RealExtension
            // first, is looked up through MimeMapping with a placeholder file name, e.g. ".pdf"
            // giving "application/pdf". The value is also written to a new escbase_mimetype
            // column.
            string mimetype;
            if (filePath.ToLower().EndsWith(".zip"))
            {
                mimetype = "application/x-zip-compressed";
            }
            else
            {
                // If the truefileextension isn't blank use it, else use the default ext
                string fileExtension = !String.IsNullOrEmpty(truefileextension) ? truefileextension : ext;

                // MimeMapping returns "application/octet-stream" for unknown extensions.
                mimetype = System.Web.MimeMapping.GetMimeMapping("filename." + fileExtension.TrimStart('.'));
            }

            // DataColumnCollection.Add throws DuplicateNameException if the column exists, so this
            // can run once per dataset.
            dataTable.Columns.Add(MetadataValueProcessor.CreateDatasetColumn("escbase_mimetype", Type.GetType("System.String")));
            dataRow["escbase_mimetype"] = mimetype;
            
            return mimetype;
        }

        /// <summary>
        /// Function used to generate a security identifier [0]sid and !Name for a given account.
        /// </summary>
        /// <param name="securedDocument">boolean that tells whether the item is secured or public</param>
        /// <returns>A collection with the default account identity</returns>
        private SystemIdentityInfoCollection GetNativeDefaultAccount(bool securedDocument)
        {
            // Secured gives the content owner as an allowed user; otherwise the identity named
            // Everyone as an allowed group.
            var sic = new SystemIdentityInfoCollection();

            if (securedDocument)
            {
                var sii = new SystemIdentityInfo();
                sii.SID = ContentOwner.InternalIdentifier;
                sii.Name = ContentOwner.DisplayIdentifier;
                sii.ActiveDirectoryId = sii.Name;
                sii.IsGroup = false;
                sii.IsAllowed = true;
                sic.Add(sii);
            }
            else
            {
                var sii = new SystemIdentityInfo();
                sii.SID = "S-1-1-0";
                sii.Name = "Everyone";
                sii.ActiveDirectoryId = "Everyone";
                sii.IsGroup = true;
                sii.IsAllowed = true;
                sic.Add(sii);
            }
            return sic;
        }

        /// <summary>
        /// Get the previous crawl start time for this content or the Content.CrawlStartDate (if the crawl has never been performed before)
        /// </summary>
        /// <returns>The previous crawl start date</returns>
        protected DateTime GetPreviousCrawlStartTime()
        {
            // Start time of the latest completed crawl, or the configured start date when there is
            // none, converted with ToUniversalTime, which treats an unspecified kind as local.
            DateTime previousCrawlStartDate = Content.CrawlStartDate;

            var jobHistory = DalFactory.GetJobHistoryService().GetLatestCompletedCrawlEntry(Content.Id);

            if (jobHistory != null)
            {
                previousCrawlStartDate = jobHistory.StartTime;
            }

            return previousCrawlStartDate.ToUniversalTime();
        }




       

        

        public IMetadataProcessor MetadataProcessor => _metadataProcessor;

        /// <summary>
        /// This method has been added as a central place to make any global cleanup or manipulation to the systemIdentityInfo
        /// entity. The idea is to have this be the last unmodified entity SID, Name and AD. This entity can then not be modified anywhere else.
        /// </summary>
        /// <param name="systemIdentityInfo"></param>
        public void CleanSystemIdentityInfo(SystemIdentityInfo systemIdentityInfo)
        {
            // Trims each field and turns null into "", then falls back UniqueId to ID; e.g. ID "
            // abc " with a null UniqueId leaves both as "abc".
            systemIdentityInfo.ID = systemIdentityInfo.ID?.Trim() ?? "";
            systemIdentityInfo.UniqueId = systemIdentityInfo.UniqueId?.Trim() ?? "";
            systemIdentityInfo.Name = systemIdentityInfo.Name?.Trim() ?? "";
            systemIdentityInfo.ActiveDirectoryId = systemIdentityInfo.ActiveDirectoryId?.Trim() ?? "";
            systemIdentityInfo.SID = systemIdentityInfo.SID?.Trim() ?? "";

            if (string.IsNullOrEmpty(systemIdentityInfo.UniqueId))
                systemIdentityInfo.UniqueId = systemIdentityInfo.ID;
        }

        // PBI 30077 - Created new change only option property
        public virtual bool SupportsChangeOnlyUpdate =>
            false; // only used for incremental/change crawl

        // PBI 30077 - Created new virtual Datastore flag - since certain connection types will be assumed to be DS based without actually letting us specify
        public virtual bool DatastoreBased => false;
    }
}
