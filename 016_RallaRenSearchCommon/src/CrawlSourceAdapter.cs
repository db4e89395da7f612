/*
 * Wraps a connector crawl source created from a content item's stored connection and forwards
 * crawl, change, item-fetch and security calls to it. The constructor loads the content item and
 * its connection through the DAL factory, creates the crawl source from that connection, applies
 * test-bench flags and an optional target directory, and then initializes it. Any failure there
 * throws, so a constructed adapter always holds a CrawlSource. The write-only setters pass
 * configuration through to that source, and Crawl chooses among incremental, fresh full and
 * token-based full enumeration.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.V4;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using FetchTypeFlags = DorbeRex.Search.Service.Interfaces.V4.FetchTypeFlags;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using System;
using System.Collections.Generic;
using System.Threading;
using RallaRen.Search.Security.Interfaces;
using Search.Performance;

namespace RallaRen.Search.Common
{
    public class CrawlSourceAdapter : IIndexableCrawlSource
    {
        #region Private fields

        private int _contentId;
        private readonly int _jobHistoryId;
        private readonly string _logPath;
        private readonly String _frameworkExecutionTarget;

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CrawlSourceAdapter));
        private ContentItem _currentContentSource;
        private ConnectionItem _connectionItem;

        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly ICrawlSourceFactory _crawlSourceFactory;
        private readonly bool _skipSecurityInitialization;

        private ITargetDirectoryReader _targetDirectory;

        #endregion

        #region Properties

        /// <summary>
        /// Write-only and silently ignored while CrawlSource is null; Construct uses it to force
        /// the crawler name after the source exists.
        /// </summary>
        public string Crawler
        {
            set
            {
                if (CrawlSource != null)
                    CrawlSource.crawler = value;
            }
        }

        public IEnumerable<string> AllowedCrawlExtensions
        {
            set
            {
                if (CrawlSource != null)
                    CrawlSource.allowedCrawlExtensions = value;
            }
        }

        public IEnumerable<string> ExcludedCrawlExtensions
        {
            set
            {
                if (CrawlSource != null)
                    CrawlSource.excludedCrawlExtensions = value;
            }
        }

        public bool AllowItemsWithNoExtension
        {
            set
            {
                if (CrawlSource != null)
                    CrawlSource.allowItemsWithNoExtension = value;
            }
        }

        /// <summary>
        /// Assigned only in Construct; every forwarding method below depends on it being set.
        /// </summary>
        public iCrawlSource CrawlSource { get; private set; }

        #endregion

        #region Public properties

        public ContentItem ContentSourceItem
        {
            get { return _currentContentSource; }
        }

        public ConnectionItem ConnectionItem
        {
            get { return _connectionItem; }
        }

        /// <summary>
        /// Reads back the value Construct stores on the crawl source after Init, which is the
        /// execution target string.
        /// </summary>
        public string ExecutionContext
        {
            get { return CrawlSource.ExecutionContext; }
        }

        #endregion

        #region CTOR

        public CrawlSourceAdapter(int contentId, int jobHistoryId, string logPath, String frameworkExecutionTarget, IDalServiceFactory dalServiceFactory, ICrawlSourceFactory crawlSourceFactory, bool skipSecurityInitialization = false,
            ITargetDirectoryReader targetDirectory = null)
        {
            _dalServiceFactory = dalServiceFactory;

            _contentId = contentId;
            _jobHistoryId = jobHistoryId;
            _logPath = logPath;
            _frameworkExecutionTarget = frameworkExecutionTarget;
            _crawlSourceFactory = crawlSourceFactory;
            _skipSecurityInitialization = skipSecurityInitialization;
            _targetDirectory = targetDirectory;

            // All lookups and initialization run inside the constructor, so DAL or init failures
            // surface as constructor exceptions.
            Construct();
        }

        #endregion

        #region Construct

        private void Construct()
        {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();
            _currentContentSource = contentService.Get(_contentId);

            IConnectionService<ConnectionItem> connectionService = _dalServiceFactory.GetConnectionService();
            // The connection is found through the content item's ConnectionId, so the content
            // lookup must come first.
            _connectionItem = connectionService.Get(_currentContentSource.ConnectionId);

            // Only these four exact, case-sensitive target names are accepted; any other value,
            // including null, reaches the "Invalid execution target" throw.
            if ((_frameworkExecutionTarget == "Target") || (_frameworkExecutionTarget == "BCS") ||
                (_frameworkExecutionTarget == "Crawler") || (_frameworkExecutionTarget == "TestBench"))
            {
                CrawlSource = (iCrawlSource)_crawlSourceFactory.Create(_connectionItem);

                //For testbench scenarios, we want to ignore security for content source and SharePoint sites that don't have
                //security trimming.
                CrawlSource.testBenchIgnoreACLs = _skipSecurityInitialization;
                // Test-bench mode is on only when the target is exactly "TestBench", and then the
                // crawler name is set to "TEST".
                CrawlSource.testBenchMode = _frameworkExecutionTarget == "TestBench";

                if (CrawlSource.testBenchMode)
                {
                    Crawler = "TEST";
                }

                // The cast requires the factory's object to derive from CrawlSourceBase; otherwise
                // an InvalidCastException is thrown when a target directory is supplied.
                if (_targetDirectory != null)
                {
                    ((CrawlSourceBase)CrawlSource).TargetDirectory = _targetDirectory;
                }

                //Initialize the CrawlSource object with our connection info, log path, and current content
                CrawlSource.Init(string.Empty, _dalServiceFactory, _contentId, _logPath, false, _jobHistoryId);
                // Set after Init, so ExecutionContext holds the adapter's target rather than
                // anything Init may have written.
                CrawlSource.ExecutionContext = _frameworkExecutionTarget;

                // Init reports problems through the initErrors text instead of throwing; any
                // non-empty text becomes a generic exception that does not carry that text.
                if (!String.IsNullOrEmpty(CrawlSource.initErrors))
                    throw new Exception("Failed to initialize ICrawlSource");
            }
            else
                throw new Exception("Invalid execution target");
        }

        #endregion

        #region Crawl

        public CrawlItemCollection Crawl(string folderId, string folderSubId, SyncToken syncToken, bool isIncremental, CrawlType crawlType, CancellationToken cancellationToken)
        {
            // The performance scope is disposed on every return path, so the timing covers
            // whichever crawl branch runs.
            using (new CrawlPerformanceData(CrawlPerformanceDataType.EnumerationTime))
            {
                Logger.Debug("[CrawlSourceAdapter] Crawl: Calling Crawl method for content {0}, syncToken {1}, isIncremental {2}, crawlType {3}.", _contentId, syncToken, isIncremental, crawlType.ToString());

                CrawlItemCollection result;

                // Incremental requests skip the token checks below; the crawl type only becomes a
                // flag that is true when it is Full.
                if (isIncremental)
                {
                    result = CrawlSource.DoIncrementalCrawl(folderId, folderSubId, syncToken,
                        crawlType == CrawlType.Full, cancellationToken);
                    return result;
                }

                // For example, a non-incremental call with an empty token, or with type Full,
                // starts a fresh full crawl; a non-incremental call with a token and any other
                // type uses the token overload.
                if (syncToken == SyncToken.Empty || crawlType == CrawlType.Full)
                {
                    result = CrawlSource.DoFullCrawl(folderId, folderSubId, cancellationToken);
                    return result;
                }

                result = CrawlSource.DoFullCrawl(folderId, folderSubId, syncToken, cancellationToken);
                return result;
            }
        }

        #endregion

        #region DoCrawlChanges

        public CrawlItemCollection DoCrawlChanges(string folderId, string folderSubId, SyncToken syncToken, ref bool securityOnly, bool isFirstPage, CancellationToken cancellationToken)
        {
            // securityOnly is passed by reference so the crawl source's value reaches the caller.
            return CrawlSource.DoCrawlChanges(folderId, folderSubId, syncToken, ref securityOnly, isFirstPage, cancellationToken);
        }

        #endregion

        #region GetDocumentData
        public CrawlItemData GetItemData(string id, string subId, string folderId, string folderSubId, string extension, bool isIncremental, bool securityOnly, FetchTypeFlags fetchTypeFlags, string crawlUrl, out int membersHash, out int groupsHash)
        {
            // The two hash values come back from the crawl source through the out parameters
            // unchanged.
            return CrawlSource.GetItem(id, subId, folderId, folderSubId,  extension,  isIncremental,  securityOnly,  fetchTypeFlags, crawlUrl, true, true, out membersHash, out groupsHash);
        }
        #endregion

        #region GetExecutionContext

        /// <summary>
        /// Same value as the ExecutionContext property.
        /// </summary>
        public string GetExecutionContext()
        {
            return ExecutionContext;
        }
        #endregion

        #region Initialize Security Indetitites

        public void InitializeSecurityIdentities()
        {
            // Runs even when skipSecurityInitialization was set, because that constructor flag
            // only sets testBenchIgnoreACLs.
            CrawlSource.InitializeSecurityIdentities();
        }
        #endregion
    }
}
