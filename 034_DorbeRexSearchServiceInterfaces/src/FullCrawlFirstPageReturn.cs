namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Overriding the CrawlReturn to provide an endpoint for the token of the first page of changes
    /// </summary>
    public class FullCrawlFirstPageReturn : CrawlReturn3
    {
        public FullCrawlFirstPageReturn() : base()
        {
            // This starts as SyncToken.Empty, not null, so a return without a change token still
            // carries a value.
            AdditionalChangesFirstSyncToken = SyncToken.Empty;
        }

        /// <summary>
        /// Add the first sync token of the changes to this return that will be issued after the call for triggering the crawl
        /// </summary>
        public SyncToken AdditionalChangesFirstSyncToken { get; set; }
    }
}
