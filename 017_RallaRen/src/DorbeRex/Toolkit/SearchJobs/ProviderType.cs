namespace DorbeRex.Toolkit.SearchJobs
{
    /// <summary>
    /// Provides types of jobs.
    /// </summary>
    public enum ProviderType
    {
        /// <summary>
        /// Jobs that apply to the full search service, such as those associated with the SharePoint target.
        /// </summary>
        Site,

        /// <summary>
        /// Job that apply to connections, such as group discovery and datastore discovery.
        /// </summary>
        Connection,

        /// <summary>
        /// Jobs that are performed to provide metadata or security for a content item, such as security sync.
        /// </summary>
        Content,

        /// <summary>
        /// Targets jobs run the target such as crawling.
        /// </summary>
        Target,

        /// <summary>
        /// Not a valid Job Provider.
        /// </summary>
        None
    }
}
