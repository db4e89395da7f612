namespace DorbeRex.Toolkit.Common {
    /// <summary>
    /// Members have implicit values 0, 1 and 2, so inserting one shifts the rest.
    /// </summary>
    public enum CrawlType {
        FirstPage,
        IncrementalUpdates,
        Paging,
        /// <summary>
        /// A full crawl from the start, whatever the sync token says.
        /// </summary>
        Full
    }
}
