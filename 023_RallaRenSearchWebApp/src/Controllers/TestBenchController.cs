/*
 * Runs a trial crawl of one content source and returns what its connector yields, so it can be
 * shown to a user. The GET action builds a model holding every content source, plus a crawl URL
 * when a stored item hash is given. The POST action resolves the content and its connection,
 * optionally prepares a user for permission checks, and builds a crawl source adapter. It then
 * either fetches one item by crawl URL or enumerates a folder page by page, descending into
 * subfolders, until MaxDisplayedResults items are counted. Counters, the duplicate table, the log
 * sniffer and the validated user live in instance fields shared by these methods, and
 * ItemProcessingContext is reset before each stage so its messages land on the right folder or
 * item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using DorbeRex.Search.Business;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;

using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.Logging;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using RallaRen.Search.Common;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.WebApp.Controllers.Common;
using Search.Performance;


#pragma warning disable 1591

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/testbench")]
    public class TestBenchController : ApiController
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(JobsController));

        private readonly IAuditLogService _auditLogService;
        private readonly IDalServiceFactory _dalServiceFactory;
        private IEnumerable<ContentMetadataItem> _metadataItems;
        /// <summary>
        /// Set by RunTestBench from the content's connection; it also picks the connection for the
        /// cached and lazily built directory readers.
        /// </summary>
        private int _connectionId;
        /// <summary>
        /// When nonzero, this replaces _connectionId for user mapping lookups, group name lookups
        /// and the directory used to validate the user.
        /// </summary>
        private int _masterSecurityConnectionId;
        /// <summary>
        /// Counts items across all folders and pages of a run, and every enumeration loop stops
        /// once it reaches _maxResults. With a limit of 5 and a first page of 8 items, the sixth
        /// item raises it to 6, so ProcessItems stops and only five are handled.
        /// </summary>
        private int _runningCount;
        /// <summary>
        /// Passed by reference into ProcessItems and ProcessFolder, so nested folders keep
        /// numbering items from where their parent stopped.
        /// </summary>
        private int _itemIndex;
        /// <summary>
        /// RunTestBench does not reset this, so folder numbering goes on from whatever value the
        /// instance already holds.
        /// </summary>
        private int _folderIndex;
        /// <summary>
        /// Incremented once per ProcessItems call, i.e. once per enumerated page.
        /// </summary>
        private int _runningPage;
        /// <summary>
        /// The name and SID are first set by PrepareUserSecurityValidation and overwritten for each
        /// validated item; GetUserLevelSecurityValidator reads them when it builds the validator.
        /// </summary>
        private string _userToValidateName = string.Empty;
        private string _userToValidateSid = string.Empty;
        private string _sourceSystemUserName = string.Empty;
        /// <summary>
        /// Overwritten by RunTestBench with the model's MaxDisplayedResults before any crawling
        /// starts.
        /// </summary>
        private int _maxResults = 5;
        /// <summary>
        /// Keys are the lowercased id, subid, folderid and foldersubid joined by dashes. A repeated
        /// key for a non-folder item adds a duplicate warning. RunTestBench does not clear the
        /// table.
        /// </summary>
        private Hashtable dupHash = new Hashtable();
        /// <summary>
        /// Holds directory readers under TargetDirectoryCacheKey followed by the connection id,
        /// e.g. "targetDirectoryCache12" for connection 12.
        /// </summary>
        private readonly ICacheService m_CacheService;
        private const string TargetDirectoryCacheKey = "targetDirectoryCache";

        private const string CacheName = "TestBenchCache";
        /// <summary>
        /// Guards the one-time creation of targetDirectoryInternal in the targetDirectory property.
        /// </summary>
        private object targetDirectorySync = new object();
        /// <summary>
        /// Filled by PrepareForCollectTheCSTrace; folders and items read its text as their trace
        /// and clear it between stages.
        /// </summary>
        private LogSniffer m_LogSniffer = null;
        /// <summary>
        /// Built on the first item that reaches validation and reused for later items, so its type
        /// and user are fixed by that first item.
        /// </summary>
        private UserLevelSecurityValidator _securityValidator = null;

        /// <summary>
        /// An ACL value starting with this prefix is listed as denied; the prefix is cut off before
        /// the name lookup.
        /// </summary>
        private const string ACLDenyPrefix = "9";
        private const int ACLMarkerLength = 4; // 0000 or 9841

        /// <summary>
        /// Backing field of the targetDirectory property, built on first use and kept apart from
        /// the cached reader in BuildCrawlSource.
        /// </summary>
        private ITargetDirectoryReader targetDirectoryInternal;

        public TestBenchController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;

            // Each controller instance builds its cache from the CacheName constant.
            m_CacheService = new InMemoryCacheService(CacheName);
        }

        /// <summary>
        /// Returns every content source sorted by title, ignoring case. When uniqueHash is given,
        /// the stored item is loaded from the content's cache database and turned into a crawl URL,
        /// which RunTestBench can later fetch as a single item.
        /// </summary>
        [HttpGet]
        [Route("{id}/{uniqueHash?}")]
        public TestBenchModel CreateModel(int id, string uniqueHash = null)
        {
            var model = new TestBenchModel();

            var contentService = _dalServiceFactory.GetContentService();

            model.AvailableContentsList = contentService.GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
            model.SelectedContentId = id;

            if (!string.IsNullOrEmpty(uniqueHash))
            {
                var content = contentService.Get(id);
                // The item store is reached through the content's cache database connection, not
                // through its source connection.
                var destination = _dalServiceFactory.GetDatabaseConnectionService().Get(content.CacheDatabaseConnectionId);
                var crawledItem = _dalServiceFactory.GetItemService(destination).GetItem(content.DestinationId, id, uniqueHash);

                // Folders get the "folder" extension and all other items get "SPW", so
                // RunTestBench can tell them apart by the URL.
                var builder = new CrawlUrlBuilder
                {
                    ContentId = id,
                    ContentType = content.ContentType,
                    Extension = crawledItem.IsFolder ? "folder" : "SPW",
                    FolderId = crawledItem.SourceFolderId,
                    FolderSubId = crawledItem.SourceFolderSubId,
                    Id = crawledItem.SourceId,
                    SubId = crawledItem.SourceSubId,
                    Site = "default",
                    Type = "target"
                };

                model.ItemUrl = builder.ToString(true);  
            }

            return model;
        }

        
        /// <summary>
        /// The id in the route is not read; SelectedContentId from the posted model chooses the
        /// content. Setup failures about the user or the crawl source come back as Errors on the
        /// model. A missing content or connection throws instead.
        /// </summary>
        [HttpPost]
        [Route("{id}")]
        public TestBenchModel RunTestBench(int id, [FromBody] TestBenchModel model)
        {
            model.Output = new TestBenchOutput();

            // The Temp folder under the application root is created if needed and is handed to the
            // crawl source adapter as its log path.
            var tempPath = CommonFunctions.EnsureDirectory(HostingEnvironment.MapPath("~/Temp\\"));
            var connectionTitle = string.Empty;

            IConnectionService<ConnectionItem> cs = _dalServiceFactory.GetConnectionService();
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();

            var content = contentService.Get(model.SelectedContentId);
            
            // A missing content or connection throws ApplicationException instead of adding an
            // entry to Output.Errors.
            if (content == null)
            {
                throw new ApplicationException(string.Format("No content found for ID: {0}", model.SelectedContentId));
            }

            var connection = cs.Get(content.ConnectionId);

            if (connection == null)
            {
                throw new ApplicationException(string.Format("No connection info found for ID: {0}", content.ConnectionId));
            }

            // Metadata is read for the master content when the content has one, otherwise for the
            // content itself.
            _metadataItems = _dalServiceFactory.GetContentSourceMetadataPropertyService().GetAllContentMetadataByContent(content.MasterContentId ?? content.Id);

            _connectionId = connection.Id;
            _masterSecurityConnectionId = connection.MasterSecurityConnectionId;

            try
            {
                // For example, a master security connection id of 0 makes the user's mapping be
                // checked against the connection's own id.
                var targetDirectoryConnectionId = _masterSecurityConnectionId != 0 ? _masterSecurityConnectionId : _connectionId;
                PrepareUserSecurityValidation(model.AccessValidationUser, targetDirectoryConnectionId);

            }
            catch (IdentityNotMappedException)
            {
                model.Output.Errors.Add("The user account specified for security validation was not found in the Active Directory. Please ensure that the specified user exists.");
                return model;
            }
            catch (UserIsGroupException)
            {
                model.Output.Errors.Add("The specified account represents an Active Directory group, not a user. Group permission validation is unsupported. Please specify a correct user account.");
                return model;
            }
            catch (UserNotMappedToSourceSystemException)
            {
                // This case is the only one that does not return, so the crawl goes on after the
                // message is added.
                model.Output.Errors.Add("The specified account was not found as mapped to any user in the source system. Please make sure you entered the user as it can be found in the Security Mapping page. Security validation will continue since the user might have been added via custom security scripts.");
            }
            catch (UserInBadFormatException)
            {
                model.Output.Errors.Add("User specified is not in the correct 'domain\\username' or 'username' format: " + model.AccessValidationUser);
                return model;
            }

            model.Output.ProcessingServer = Environment.MachineName;

            model.Output.GenericInformation.Add(new TestBenchOutput.NameValuePair("Crawl Started", DateTime.Now.ToString()));
            model.Output.GenericInformation.Add(new TestBenchOutput.NameValuePair("Connection Title", connection.Title));
            model.Output.GenericInformation.Add(new TestBenchOutput.NameValuePair("Content Source Title", content.Title));

            CrawlSourceAdapter crawlSource;

            try
            {
                // BuildCrawlSource also prepares m_LogSniffer, which the enumeration loops below
                // read without a null check.
                crawlSource = BuildCrawlSource(tempPath, model, connection.Type, model.Output);
            }
            catch (Exception ex)
            {
                model.Output.Errors.Add("Unable to create crawl source: " + HttpUtility.HtmlEncode(ex.ToString()));
                return model;
            }
            
            // The destination's diagnostic information is built from the metadata of the adapter's
            // content item.
            var destinationInfo = _dalServiceFactory.GetDestinationService().Get(crawlSource.ContentSourceItem.DestinationId);
            var destination = new DestinationFactory().Create(destinationInfo.Handler, crawlSource.ContentSourceItem, _dalServiceFactory);
            var allData = _dalServiceFactory.GetContentSourceMetadataPropertyService().GetAllContentMetadataByContent(crawlSource.ContentSourceItem.Id);

            model.Output.TargetDiagnosticInformation = destination.GetDiagnosticInformation(allData);

            // Caps the page size the connector returns at the number of results to display.
            if (crawlSource != null) crawlSource.CrawlSource.MaxReturns = model.MaxDisplayedResults;

            _maxResults = model.MaxDisplayedResults;
            // Counters are reset before each run so the result limit and item numbering start
            // fresh.
            _runningPage = 0;
            _runningCount = 0;
            _itemIndex = 0;
            ItemProcessingContext.Reset();
            CrawlPerformanceData.Reset();

            var folderId = "";
            var folderSubId = "";

            if (!string.IsNullOrWhiteSpace(model.ItemUrl))
            {
                // Any crawl URL whose path is not /data.folder (compared in lower case) is fetched
                // as one item. A /data.folder URL starts enumeration in the folder it names, and
                // with no URL empty folder ids are passed.
                if (new Uri(model.ItemUrl).LocalPath.ToLower() != "/data.folder")
                {
                    //single item
                    try
                    {
                        // A single item always gets index 1. A malformed URL raises
                        // ArgumentException from ValidateCrawlUrl, and its message is shown as an
                        // error.
                        ProcessItem(crawlSource, model.ItemUrl.Trim(), model, 1, content.ConnectionId);
                    }
                    catch (Exception ex)
                    {
                        model.Output.Errors.Add(ex.Message);

                        return model;
                    }

                    return model;
                }
                else
                {
                    var crawlItemId = new CrawlUrl(model.ItemUrl);

                    folderId = crawlItemId.FolderId;
                    folderSubId = crawlItemId.FolderSubId;
                }
            }

            // The top folder record is added before the loop and filled through its reference
            // while pages come in.
            var folder = new TestBenchOutput.Folder { Index = _folderIndex++ };

            model.Output.Folders.Add(folder);

            var myMore = true;
            var nextSyncToken = SyncToken.Empty;

            // Only the first page is a full crawl; later pages are asked for as incremental
            // updates with the sync token from the previous page.
            var type = CrawlType.Full;

            // Stops when the connector reports no more pages or when enough items are counted,
            // which ProcessItems may also do inside a page.
            while (myMore && _runningCount < _maxResults)
            {
                ItemProcessingContext.Reset();

                CrawlItemCollection cic = crawlSource.Crawl(folderId, folderSubId, nextSyncToken, false, type, System.Threading.CancellationToken.None);

                // The connector's log output for this page is added to the folder trace, then
                // cleared so item traces do not include it.
                folder.Trace += m_LogSniffer.ToString();
                m_LogSniffer.Clear();

                foreach (var ci in cic)
                {
                    
                    if (ci.isFolder)
                        folder.Folders.Add(new CrawlItemId(ci.id, ci.subid, ci.folderid, ci.foldersubid));
                    else
                        folder.Items.Add(new CrawlItemId(ci.id, ci.subid, ci.folderid, ci.foldersubid));
                }

                // Messages raised while enumerating are moved to the folder, and the context is
                // reset so item processing starts empty.
                BuildMessageTexts(ItemProcessingContext.Errors, folder.Errors);
                BuildMessageTexts(ItemProcessingContext.Warnings, folder.Warnings);
                ItemProcessingContext.Reset();

                // Items on this page are fetched and subfolders are enumerated recursively, all
                // sharing the same counters.
                ProcessItems(cic, crawlSource, model, content, ref _itemIndex, ref _folderIndex, content.ConnectionId);

                m_LogSniffer.Clear();
                
                myMore = cic.moreExist;

                nextSyncToken = cic.NextSyncToken;

                type = CrawlType.IncrementalUpdates;
            }

            return model;
        }

        /// <summary>
        /// Prepares m_LogSniffer, creating it on first use. Only a connector that supports the
        /// logging engine gets a sniffer registered as LoggingContext.Current.LogSniffer, and only
        /// that sniffer is cleared on later calls.
        /// </summary>
        private void PrepareForCollectTheCSTrace(CrawlSourceAdapter ics)
        {
            // A connector without the logging engine gets a sniffer that is not attached, so its
            // traces stay empty.
            if (!ics.CrawlSource.supportsLoggingEngine)
            {
                m_LogSniffer = m_LogSniffer ?? new LogSniffer();
                return;
            }

            // Create the logger lazily, on demand only
            if (m_LogSniffer == null)
            {
                m_LogSniffer = new LogSniffer();
                LoggingContext.Current.LogSniffer = m_LogSniffer;
            }
            else
            {
                m_LogSniffer.Clear();
            }
        }

        /// <summary>
        /// Enumerates one subfolder the way RunTestBench enumerates the top folder, recursing
        /// through ProcessItems. The folder record takes its index before recursion but is added to
        /// Output.Folders only after its children, so nested folders appear in the list before
        /// their parent.
        /// </summary>
        private void ProcessFolder(CrawlSourceAdapter ics, TestBenchModel model, DorbeRex.Search.Common.CrawlItem ci, ContentItem content, ref int itemIndex, ref int folderIndex)
        {
            ItemProcessingContext.Reset();

            var folder = new TestBenchOutput.Folder
            {
                Index = folderIndex++,
                Id = new CrawlItemId(ci.id, ci.subid, ci.folderid, ci.foldersubid),
                Url = ci.Url,
                Trace = m_LogSniffer.ToString()
            };

            var myMore = true;

            var nextSyncToken = SyncToken.Empty;

            var type = CrawlType.Full;

            while (myMore && _runningCount < _maxResults)
            {
                // The subfolder is crawled by the folderid and foldersubid of its crawl item, not
                // by its id and subid.
                CrawlItemCollection cic = ics.Crawl(ci.folderid, ci.foldersubid, nextSyncToken, false, type, System.Threading.CancellationToken.None);

                folder.Trace += m_LogSniffer.ToString();
                m_LogSniffer.Clear();

                foreach (var crawlItem in cic)
                {
                    if (crawlItem.isFolder)
                        folder.Folders.Add(new CrawlItemId(crawlItem.id, crawlItem.subid, crawlItem.folderid, crawlItem.foldersubid));
                    else
                        folder.Items.Add(new CrawlItemId(crawlItem.id, crawlItem.subid, crawlItem.folderid, crawlItem.foldersubid));
                }

                BuildMessageTexts(ItemProcessingContext.Errors, folder.Errors);
                BuildMessageTexts(ItemProcessingContext.Warnings, folder.Warnings);

                ProcessItems(cic, ics, model, content, ref itemIndex, ref folderIndex, content.ConnectionId);

                m_LogSniffer.Clear();

                myMore = cic.moreExist;

                nextSyncToken = cic.NextSyncToken;

                type = CrawlType.IncrementalUpdates;
            }

            model.Output.Folders.Add(folder);
        }

        /// <summary>
        /// Walks one enumerated page: counts each entry against the limit, warns about duplicate
        /// items, recurses into folders and fetches items. It always returns true.
        /// </summary>
        private bool ProcessItems(CrawlItemCollection cic, CrawlSourceAdapter ics, TestBenchModel model, ContentItem content, ref int itemIndex, ref int folderIndex, int connectionId)
        {
            _runningPage++;

            foreach (var ci in cic)
            {
                // Both counters rise before the limit check, so the entry that breaks the loop is
                // still counted but not processed.
                itemIndex++;
                _runningCount++;

                if (_runningCount > _maxResults)
                {
                    break;
                }

                string key = ci.id.ToLower() + "-" + ci.subid.ToLower() + "-" + ci.folderid.ToLower() + "-" + ci.foldersubid.ToLower();

                // Folders are recorded in the table but never raise the duplicate warning.
                if (!ci.isFolder && dupHash.ContainsKey(key))
                {
                    ItemProcessingContext.AddWarning(Source.ConnectivityHub, "Duplicate enumerated item. Please verify that your enumerated results are distinct.");
                }

                dupHash[key] = true;

                if (ci.isFolder)
                {
                    // A failing subfolder does not stop the page; a folder record carrying the
                    // exception text and the current trace is added instead.
                    try
                    {
                        ProcessFolder(ics, model, ci, content, ref itemIndex, ref folderIndex);
                    }
                    catch (Exception ex)
                    {
                        ItemProcessingContext.AddError(Source.ConnectivityHub, ex.ToString());
                        // The failure record takes its Index from the item counter.
                        var folder = new TestBenchOutput.Folder
                        {
                            Index = itemIndex,
                            Id = new CrawlItemId(ci.id, ci.subid, ci.folderid, ci.foldersubid),
                            Trace = m_LogSniffer.ToString()
                        };

                        BuildMessageTexts(ItemProcessingContext.Errors, folder.Errors);
                        BuildMessageTexts(ItemProcessingContext.Warnings, folder.Warnings);

                        model.Output.Folders.Add(folder);
                    }
                }
                else if (!model.OnlyEnumeration)
                {
                    // The item's crawl URL is generated from the content's type and id plus the
                    // enumerated ids and extension.
                    var url = CommonFunctions.GenItemURL(content.ContentType, string.Empty, ci.id, ci.subid, ci.folderid, ci.foldersubid, ci.extension, content.Id, "test", ci.encodeid);

                    ProcessItem(ics, url, model, cic.LastUpdateDate, ci.LastUpdateDate, itemIndex, connectionId);
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches one item through the adapter and adds its output, with up to ten chunks, to
        /// Output.Items. Errors during the fetch still produce an item record. Any other failure is
        /// only logged, and no record is added.
        /// </summary>
        private void ProcessItem(CrawlSourceAdapter crawlSource, string crawlUrl, TestBenchModel model, DateTime collectionLastUpdate, DateTime itemLastUpdate, int itemIndex, int connectionId)
        {
            // Both contexts are reset so messages, expanded groups and timings belong to this item
            // only.
            ItemProcessingContext.Reset();
            CrawlPerformanceData.Reset();
            
            var crawlItemUrl = new CrawlUrl(crawlUrl);

            // Security, metadata and raw data are always requested; each skip option adds a flag
            // that leaves one processing stage out.
            var fetchType = FetchTypeFlags.Security | FetchTypeFlags.Metadata | FetchTypeFlags.RawData;

            if (model.SkipSecurityStages)
                fetchType = fetchType | FetchTypeFlags.SkipSecurityProcessing;

            if (model.SkipMetadataStages)
                fetchType = fetchType | FetchTypeFlags.SkipMetadataProcessing;

            if (model.SkipFileDataStages)
                fetchType = fetchType | FetchTypeFlags.SkipBlobProcessing;

            try
            {
                // Clearing the sniffer here means the trace read in GenerateTestBenchOutputForItem
                // covers this fetch only.
                PrepareForCollectTheCSTrace(crawlSource);
                TestBenchOutput.Item itemOutput = null;

                try
                {
                    var fetchStartedAt = DateTime.Now;

                    var itemData = crawlSource.GetItemData(crawlItemUrl.Id, crawlItemUrl.SubId, crawlItemUrl.FolderId, crawlItemUrl.FolderSubId, crawlItemUrl.Extension, false, false, fetchType, crawlUrl, out var crawledPageIndex, out _);

                    var fetchTime = new TimeSpan(DateTime.Now.Ticks - fetchStartedAt.Ticks).TotalSeconds;

                    itemOutput = GenerateTestBenchOutputForItem(itemData, itemIndex, connectionId, model);

                    //to get an idea about how many chunks there are...
                    itemOutput.ChunkCount = itemData.ChildChunks.Count;

                    for (var chunkIndex = 0; chunkIndex < Math.Min(itemData.ChildChunks.Count, 10); chunkIndex++)
                    {
                        itemOutput.Chunks.Add(GenerateTestBenchOutputForItem(itemData.ChildChunks[chunkIndex], chunkIndex, connectionId, model));
                    }
                }
                catch (Exception ex)
                {
                    // The exception is recorded as an error so BuildMessageTexts below carries it
                    // into the failure record.
                    ItemProcessingContext.AddError(Source.ConnectivityHub, ex.ToString());
                    itemOutput = new TestBenchOutput.Item
                    {
                        Index = itemIndex,
                        Id = new CrawlItemId(crawlItemUrl.Id, crawlItemUrl.SubId, crawlItemUrl.FolderId, crawlItemUrl.FolderSubId),
                        Trace = m_LogSniffer.ToString()
                    };
                }

                BuildMessageTexts(ItemProcessingContext.Errors, itemOutput.Errors);
                BuildMessageTexts(ItemProcessingContext.Warnings, itemOutput.Warnings);

                model.Output.Items.Add(itemOutput);
            }
            catch (Exception ex)
            {
                // Reached when preparing the trace or building the messages fails; nothing is
                // added to the output for this item.
                _logger.Error("Unhandled exception in ProcessItem.", ex);
            }
        }

        private void ProcessItem(CrawlSourceAdapter crawlSource, string url, TestBenchModel model, int itemIndex, int connectionId)
        {
            if (url.StartsWith("dorberex://", StringComparison.InvariantCultureIgnoreCase))
            {
                ValidateCrawlUrl(url);
                ProcessItem(crawlSource, url, model, DateTime.MinValue /* no collection level */, DateTime.Now, itemIndex, connectionId);
            }
            else
            {
                model.Output.Errors.Add("The URL entered is not a crawl URL");
            }
        }

        /// <summary>
        /// Checks, before crawling starts, that the user exists in the target directory and is
        /// mapped to a source system user. An empty or blank name returns without any check. The
        /// user is looked up in the directory built from _connectionId, while the mapping uses the
        /// connectionId argument.
        /// </summary>
        private void PrepareUserSecurityValidation(string username, int connectionId)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return;
            }

            var userToValidate = targetDirectory.GetUserByDisplayIdentifier(username);

            if (userToValidate == null)
                throw new IdentityNotMappedException("User to validate was not found in the target directory.");

            // The name and SID are stored before the mapping check, so they stay set even when
            // UserNotMappedToSourceSystemException is thrown.
            _userToValidateSid = userToValidate.InternalIdentifier;
            _userToValidateName = userToValidate.DisplayIdentifier;

            var userMappingService = _dalServiceFactory.GetUserMappingService();
            var sourceSystemMappedUser = userMappingService.GetByUsernameAndConnectionId(username, connectionId).FirstOrDefault();

            if (sourceSystemMappedUser != null)
            {
                _sourceSystemUserName = sourceSystemMappedUser.Title;
            }
            else
                throw new UserNotMappedToSourceSystemException();
        }

        /// <summary>
        /// Builds the crawl source adapter for the selected content. Along the way it prepares the
        /// log sniffer, adds the connector title and version when the source is a service source,
        /// and applies the destination's extension filters.
        /// </summary>
        private CrawlSourceAdapter BuildCrawlSource(string logpath, TestBenchModel model, string connectionType, TestBenchOutput output)
        {
            // The directory reader is cached per connection for ten minutes and reused across runs.
            // Only a cache miss builds it from the connection in _connectionId.
            var targetDirectoryReader = m_CacheService.Get<ITargetDirectoryReader>(TargetDirectoryCacheKey + _connectionId);

            if (targetDirectoryReader == null)
            {
                var sqlConnectionService = _dalServiceFactory.GetConnectionService();
                var sqlConnection = sqlConnectionService.Get(_connectionId);

                targetDirectoryReader = TargetDirectoryFactory.Create(_dalServiceFactory, sqlConnection);
                // Entries expire after ten minutes, so later runs within that time reuse the same
                // reader for the connection.
                m_CacheService.Insert(TargetDirectoryCacheKey + _connectionId, targetDirectoryReader, new TimeSpan(0, 10, 0));
            }

            var crawlSource = new CrawlSourceAdapter(model.SelectedContentId, 0, logpath, "TestBench", _dalServiceFactory, new CrawlSourceFactory(), false, targetDirectoryReader);

            // The sniffer is prepared before the logging level is set below. When attached, it is
            // also LoggingContext.Current.LogSniffer.
            PrepareForCollectTheCSTrace(crawlSource);

            // Disable any default logging.
            m_LogSniffer.LogLevel = LogLevel.Off;
            
            // Initialization errors from the connector are only logged; building the adapter still
            // goes on.
            if (crawlSource.CrawlSource.initErrors != "") _logger.Info("<B>Class Factory Init Error:" + crawlSource.CrawlSource.initErrors + "</B>");

            // Connector title and version are shown only for service-based sources, taken from
            // their discovery information.
            if (crawlSource.CrawlSource is DorbeRex.Search.Service.ServiceSource serviceSource)
            {
                var discoveryInfo = serviceSource.DiscInfo;

                output.GenericInformation.Add(new TestBenchOutput.NameValuePair("Connector Title", discoveryInfo.ConnectorTitle));
                output.GenericInformation.Add(new TestBenchOutput.NameValuePair("Connector Version", discoveryInfo.CurrentVersion));
            }

            var destinationInfo = _dalServiceFactory.GetDestinationService().Get(crawlSource.ContentSourceItem.DestinationId);

            crawlSource.AllowItemsWithNoExtension = destinationInfo.AllowItemsWithNoExtension;
            // Spaces are removed and empty entries dropped, so "pdf, docx,,txt" becomes pdf, docx
            // and txt.
            crawlSource.AllowedCrawlExtensions = CommonMethods.MyToString(destinationInfo.IncludedFileExtensions).Replace(" ", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            crawlSource.ExcludedCrawlExtensions = CommonMethods.MyToString(destinationInfo.ExcludedFileExtensions).Replace(" ", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            return crawlSource;
        }

        /// <summary>
        /// Any exception from parsing the URL is replaced by an ArgumentException with a readable
        /// message, which RunTestBench shows as an error.
        /// </summary>
        private void ValidateCrawlUrl(string url)
        {
            try
            {
                var crawlUrl = new CrawlUrl(url);
            }
            catch
            {
                throw new ArgumentException("Crawl url could not be translated. Please make sure the specified value is in the correct format.");
            }
        }

        /// <summary>
        /// Turns fetched item data into output: sorted properties, permission properties, content
        /// text, timings, an optional temp file and an optional access check for the user. Deleted
        /// items stop after the properties, so they get no content, timings or access check.
        /// </summary>
        private TestBenchOutput.Item GenerateTestBenchOutputForItem(CrawlItemData cid, int itemIndex, int connectionId, TestBenchModel model)
        {
            var itemOutput = new TestBenchOutput.Item
            {
                Index = itemIndex,
                Id = cid.InternalId,
                Title = cid.Title,
                Trace = m_LogSniffer.ToString(),
                Deleted = cid.Delete
            };

            // Properties

            foreach (SPWMetaData item in cid.metadata)
            {
                // The property is created before the empty check, and empty values are dropped
                // without being added.
                var property = new TestBenchOutput.Property();

                if (item.isEmpty)
                    continue;

                property.Name = item.DisplayName;

                // The match is case sensitive, so only the lowercase crawl date name is hidden.
                if (property.Name.Contains("itemcrawldateutc"))
                {
                    continue;
                }

                property.Mode = item.ValueCalculationMode.ToString();
                property.Type = item.dataType.ToString();

                // Array values show their length in the type, e.g. String[3], and at most 1000
                // values. String values are quoted, so three strings a, b, c show as 'a', 'b',
                // 'c'.
                if (item.isArrayValue)
                {
                    var vals = (Array)item.dataValue;

                    property.Type += string.Format("[{0}]", vals.Length);

                    var values = new StringBuilder();

                    for (var i = 0; i < vals.Length && i < 1000; i++)
                    {
                        if (i > 0)
                            values.Append(", ");

                        var val = vals.GetValue(i);

                        if (val is string)
                            values.Append(string.Format("'{0}'", val));
                        else
                            values.Append(val.ToString());
                    }

                    property.Value = values.ToString();

                    property.Truncated = vals.Length > 1000;

                    // just check if it is a security property
                    if (item.isBADocACL || item.isBaseACL)
                    {
                        var granted = new StringBuilder();
                        var denied = new StringBuilder();

                        for (var i = 0; i < vals.Length; i++)
                        {
                            var id = string.Empty;
                            var val = (string)vals.GetValue(i);

                            // Values equal to "0000" are skipped. Other values go to denied when
                            // they start with the prefix and to granted otherwise.
                            if (val == "0000")
                                continue;
                            else if (val.StartsWith(ACLDenyPrefix))
                            {
                                id = GetAclNameById(val.Substring(1));

                                denied.Append($"'{id}' ");
                            }
                            else
                            {
                                id = GetAclNameById(val);

                                granted.Append($"'{id}'");
                            }
                        }

                        property.GrantedPrincipals = granted.ToString();
                        property.DeniedPrincipals = denied.ToString();
                    }
                }
                else
                {
                    // A null scalar becomes an empty string; longer text is cut to 10000
                    // characters and flagged as truncated.
                    property.Value = (item.dataValue)?.ToString() ?? "";

                    if (property.Value.Length > 10000)
                    {
                        property.Value = property.Value.Substring(0, 10000);
                        property.Truncated = true;
                    }
                }

                // Permission related properties are kept apart from the other properties
                if (property.Name.ToLower() == "escbase_ispublic" || property.Name.ToLower() == "escbase_itemaclhr" || property.Name.ToLower() == "escbase_itemaclhr_fullcontrol" || item.isBaseACL || item.isBADocACL)
                    itemOutput.PermissionProperties.Add(property);
                else
                    itemOutput.Properties.Add(property);
            }

            // Expanded groups
            if (ItemProcessingContext.ExpandedGroups?.Any() == true)
            {
                // Groups expanded while the item's security was processed are shown as an extra
                // permission property.
                itemOutput.PermissionProperties.Add(new TestBenchOutput.Property()
                {
                    Name = "Expanded Groups",
                    Value = string.Join(", ", ItemProcessingContext.ExpandedGroups.Select(group => $"'{group}'"))
                });
            }

            // Sort and update indexes...

            itemOutput.Properties = itemOutput.Properties.OrderBy(property => property.Name).ToList();

            // After sorting by name, indexes are set from 1, so the first property shown is number
            // 1.
            for (var i = 0; i < itemOutput.Properties.Count; i++)
                itemOutput.Properties[i].Index = i + 1;

            itemOutput.PermissionProperties = itemOutput.PermissionProperties.OrderBy(property => property.Name).ToList();

            for (var i = 0; i < itemOutput.PermissionProperties.Count; i++)
                itemOutput.PermissionProperties[i].Index = i + 1;

            // For deleted items we skip any content / permission evaluation
            if (cid.Delete)
                return itemOutput;

            // Content

            if (cid.Content?.Length > 0)
            {
                // Length holds the full size even when only the first 10000 characters are kept as
                // text.
                itemOutput.Content.Length = cid.Content.Length;

                if (cid.Content.Length > 10000)
                {
                    itemOutput.Content.Text = ((string)cid.Content).Substring(0, 10000);
                    itemOutput.Content.Truncated = true;
                }
                else
                {
                    itemOutput.Content.Text = (string)cid.Content;
                }
            }

            // Content extracted properties
            itemOutput.ContentExtractedProperties = ItemProcessingContext.UnmappedContentProperties
                .Select(p => new TestBenchOutput.NameValuePair(p.Key, p.Value))
                .OrderBy(p => p.Name)
                .ToList();

            // Each timing is the collected value divided by 1,000,000.
            itemOutput.ItemProcessingTime = CrawlPerformanceData.Get(CrawlPerformanceDataType.ItemProcessingTime) / 1000000;
            itemOutput.TextExtractionTime = CrawlPerformanceData.Get(CrawlPerformanceDataType.TextExtractionTime) / 1000000;
            itemOutput.ExternalProcessingTime = CrawlPerformanceData.Get(CrawlPerformanceDataType.ExternalProcessingTime) / 1000000;

            // The raw content is written to a new GUID-named .txt file under Temp only when asked,
            // and its path is returned with the item.
            if (model.LeaveTempFiles && cid.Content?.Length > 0)
            {
                var assemblyPath = HostingEnvironment.MapPath("~") ?? AppDomain.CurrentDomain.BaseDirectory;
                var tempPath = CommonFunctions.EnsureDirectory(Path.Combine(assemblyPath, "Temp\\"));
                var filename = $"{Guid.NewGuid()}.txt";

                if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidOperationException("Temporary file name is invalid");
                }

                var path = Path.Combine(tempPath, filename);

                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    throw new InvalidOperationException("Temporary file path is invalid");
                }

                File.WriteAllBytes(path, (byte[])cid.Content);

                itemOutput.Content.TempFilePath = path;
            }

            // Verify user permission to item
            if (!string.IsNullOrWhiteSpace(model.AccessValidationUser))
            {
                // Access checks run per item, whether or not the user was prepared at the start of
                // the run.
                itemOutput.PermissionValidationResult = new TestBenchOutput.PermissionValidationResult();

                // The user is looked up again for each item, and the stored name and SID are
                // refreshed from the result.
                var user = targetDirectory.GetUserByDisplayIdentifier(model.AccessValidationUser);

                if (user == null)
                {
                    itemOutput.PermissionValidationResult.Error = "User to validate was not found in the target directory.";
                }
                else
                {
                    _userToValidateSid = user.InternalIdentifier;
                    _userToValidateName = user.DisplayIdentifier;

                    // Items flagged with base ACLs get an error instead of an access check.
                    if (cid.metadata.isBaseACL)
                    {
                        itemOutput.PermissionValidationResult.Error = "Security validation for items with multi-level security is not supported.";
                    }
                    else
                    {
                        var userMappingService = _dalServiceFactory.GetUserMappingService();
                        // The mapping is checked against the master security connection when one
                        // is set, otherwise against the given connection.
                        var sourceSystemMappedUser = userMappingService.GetByUsernameAndConnectionId(model.AccessValidationUser, _masterSecurityConnectionId != 0 ? _masterSecurityConnectionId : connectionId).FirstOrDefault();

                        // An unmapped user does not stop the check. On the non-public path this
                        // error is later replaced by the validator's errors.
                        if (sourceSystemMappedUser == null)
                        {
                            itemOutput.PermissionValidationResult.Error = "User for security validation is not mapped to any source system user.";
                        }

                        // The validator type is picked from whether this first validated item has
                        // document ACLs.
                        if (_securityValidator == null)
                            _securityValidator = GetUserLevelSecurityValidator(cid.metadata.isBADocACL, _connectionId);

                        // Public status is read back from the escbase_ispublic permission property
                        // built above. Its text must parse as a boolean; an item without it is not
                        // public.
                        var isPublic = itemOutput.PermissionProperties.Where(p => p.Name.ToLower() == "escbase_ispublic").Select(p => bool.Parse(p.Value)).FirstOrDefault();

                        // A public item grants access without asking the validator.
                        if (isPublic)
                        {
                            itemOutput.PermissionValidationResult.TargetDirectoryUser = model.AccessValidationUser;
                            itemOutput.PermissionValidationResult.HasAccess = true;
                            itemOutput.PermissionValidationResult.Info = "Item is public, therefore all users have access to it.";
                        }
                        else
                        {
                            bool hasPermission;

                            // The validator returns its explanation as text and reports whether
                            // access is granted through the out parameter.
                            itemOutput.PermissionValidationResult.Info = _securityValidator.GetMembershipInformationString(cid, out hasPermission);
                            itemOutput.PermissionValidationResult.HasAccess = hasPermission;

                            itemOutput.PermissionValidationResult.TargetDirectoryUser = model.AccessValidationUser;
                            itemOutput.PermissionValidationResult.SourceSystemUser = sourceSystemMappedUser?.Title;
                            itemOutput.PermissionValidationResult.Error = _securityValidator.Errors;
                        }
                    }
                }
            }

            return itemOutput;
        }

        /// <summary>
        /// Resolves an ACL value to a display name. The first ACLMarkerLength characters are
        /// dropped; a numeric rest is looked up as a group mapping id, and any other rest is
        /// returned as is. For example, "abcd42" looks up id 42, while "abcdxyz" returns "xyz".
        /// </summary>
        private string GetAclNameById(string aclId)
        {
            var id = aclId.Substring(ACLMarkerLength);

            if (int.TryParse(id, out int intId))
            {
                try
                {
                    // The group is found by id within the master security connection when one is
                    // set, otherwise within the current connection.
                    var filter = $"WHERE ConnectionId = '{(_masterSecurityConnectionId != 0 ? _masterSecurityConnectionId : _connectionId)}' AND Id = '{intId}'";
                    var aclMapping = _dalServiceFactory.GetGroupMappingService().GetGroupsByFilter(filter).FirstOrDefault();

                    // When no mapping matches, reading Title throws, and the catch below returns
                    // the "Id not found" text with the whole value.
                    return aclMapping.Title;
                }
                catch
                {
                    return $"Id not found ({aclId})";
                }
            }
            else
                return id;
        }

        /// <summary>
        /// Document ACL items get the native validator; all others are checked against the target
        /// directory. The user name and SID come from the instance fields at the time of the call.
        /// </summary>
        private UserLevelSecurityValidator GetUserLevelSecurityValidator(bool isNativeSecurity, int connectionId)
        {
            if (isNativeSecurity)
                return new NativeSecurityValidator(_userToValidateName, _userToValidateSid, connectionId, _dalServiceFactory);
            else
                return new TargetDirectorySecurityValidator(_userToValidateName, _userToValidateSid, connectionId, _dalServiceFactory);
        }

        /// <summary>
        /// Double-checked lazy creation under targetDirectorySync. The reader is built from
        /// _connectionId on first use and then kept for this instance.
        /// </summary>
        private ITargetDirectoryReader targetDirectory
        {
            get
            {
                if (targetDirectoryInternal == null)
                {
                    lock (targetDirectorySync)
                    {
                        if (targetDirectoryInternal == null)
                        {
                            var sqlConnectionService = _dalServiceFactory.GetConnectionService();
                            var sqlConnection = sqlConnectionService.Get(_connectionId);

                            targetDirectoryInternal = TargetDirectoryFactory.Create(_dalServiceFactory, sqlConnection);
                        }
                    }
                }

                return targetDirectoryInternal;
            }
        }

        /// <summary>
        /// Adds one line per message to the given list without clearing it first. Each line is the
        /// text, then the parameters in parentheses when there are any, then the source in
        /// brackets, e.g. "Timeout [ConnectivityHub]".
        /// </summary>
        private void BuildMessageTexts(List<ItemProcessingContext.Message> messages, List<string> messageTexts)
        {
            foreach (var message in messages)
            {
                var sb = new StringBuilder(message.Text);

                if (message.Parameters?.Length > 0)
                {
                    sb.Append(" (" + message.Parameters + ")");
                }

                sb.Append(string.Format(" [{0}]", message.Source));

                messageTexts.Add(sb.ToString());
            }
        }
    }
}

#pragma warning restore 1591
