using System;
using System.Collections.Generic;
using System.Threading;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// CrawlJobContextExpirationChecker is used to check is crawl job context expired.
    /// </summary>
    public class CrawlJobContextExpirationChecker
    {
        /// <summary>
        /// The _dal service factory
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// The _connection modified dates
        /// </summary>
        private Dictionary<int, DateTime> _connectionModifiedDates = new Dictionary<int, DateTime>();
        /// <summary>
        /// The _content modified dates
        /// </summary>
        private Dictionary<int, DateTime> _contentModifiedDates = new Dictionary<int, DateTime>();
        /// <summary>
        /// The _destination modified dates
        /// </summary>
        private Dictionary<int, DateTime> _destinationModifiedDates = new Dictionary<int, DateTime>();
        /// <summary>
        /// The _synchronize
        /// </summary>
        private readonly ReaderWriterLock _modifiedDatesSync = new ReaderWriterLock();

        /// <summary>
        /// Logger instace.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlJobContextExpirationChecker));

        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlJobContextExpirationChecker" /> class.
        /// </summary>
        /// <param name="dalServiceFactory">The dal service factory.</param>
        public CrawlJobContextExpirationChecker(IDalServiceFactory dalServiceFactory)
        {
            this._dalServiceFactory = dalServiceFactory;

            // Background thread so it never keeps the process alive on shutdown; it runs for the
            // life of the process.
            var thread = new Thread(this.DoWork) { Name = "Crawl Job Context Expiration Checker", IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Check modified dates in table every minute.
        /// </summary>
        public void DoWork()
        {
            while (true)
            {
                try
                {
                    // Waits up to 10 seconds for the writer lock; on timeout ReaderWriterLock throws,
                    // and the refresh is skipped like a failed one.
                    this._modifiedDatesSync.AcquireWriterLock(10000);
                    this.UpdadeModifiedDates();
                }
                catch (Exception e)
                {
                    // A failed refresh (configuration database not reachable, writer lock timeout) is
                    // logged and tried again a minute later: unhandled, it would end the process, not
                    // only this thread.
                    _logger.Error("Cannot refresh the modified dates of connections, contents and destinations", e);
                }
                finally
                {
                    if (this._modifiedDatesSync.IsWriterLockHeld)
                        this._modifiedDatesSync.ReleaseWriterLock();
                }
                // Modified dates are refreshed once a minute, so a settings change may take up to
                // a minute to expire cached contexts.
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Upadtes modified dates
        /// </summary>
        private void UpdadeModifiedDates()
        {
            // Each dictionary is replaced whole rather than edited, so readers see either the old
            // or the new set.
            this._connectionModifiedDates = this._dalServiceFactory.GetConnectionService().GetModifiedDates();
            this._contentModifiedDates = this._dalServiceFactory.GetContentService().GetModifiedDates();
            this._destinationModifiedDates = this._dalServiceFactory.GetDestinationService().GetModifiedDates();
        }

        /// <summary>
        /// Check is crawl job context expired
        /// </summary>
        /// <param name="crawlJobContext">The crawl job context.</param>
        /// <returns></returns>
        public bool IsCrawlJobContextExpired(CrawlJobContext crawlJobContext)
        {
            this._modifiedDatesSync.AcquireReaderLock(10000);
            try
            {
                // An id missing from the snapshot, such as an item created after the last refresh,
                // triggers an immediate reload before the lookups below.
                if (!this._connectionModifiedDates.ContainsKey(crawlJobContext.ConnectionItem.Id) || !this._contentModifiedDates.ContainsKey(crawlJobContext.ContentItem.Id)
                    || !this._destinationModifiedDates.ContainsKey(crawlJobContext.DestinationItem.Id))
                    this.UpdadeModifiedDates();
                // A context is stale when any of its connection, content or destination has a
                // later modified date in the database than the copy it was built from, or is no
                // longer in the database.
                var changedConnection = !this._connectionModifiedDates.TryGetValue(crawlJobContext.ConnectionItem.Id, out var connectionModifiedAt) || connectionModifiedAt > crawlJobContext.ConnectionItem.ModifiedAt;
                var changedContent = !this._contentModifiedDates.TryGetValue(crawlJobContext.ContentItem.Id, out var contentModifiedAt) || contentModifiedAt > crawlJobContext.ContentItem.ModifiedAt;
                var changedDestination = !this._destinationModifiedDates.TryGetValue(crawlJobContext.DestinationItem.Id, out var destinationModifiedAt) || destinationModifiedAt > crawlJobContext.DestinationItem.ModifiedAt;
                var changed = changedConnection || changedContent || changedDestination;
                if (changed)
                    _logger.Info(
                        $"CrawlJobContext is obsolete. ( Connection changed: {changedConnection}, Content changed: {changedContent}, Destination changed: {changedDestination} )");
                return changed;
            }
            finally
            {
                this._modifiedDatesSync.ReleaseReaderLock();
            }
        }
    }
}
