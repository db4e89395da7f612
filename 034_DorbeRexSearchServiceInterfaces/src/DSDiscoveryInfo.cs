namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Discovery data for the generic data source
    /// </summary>
    public class DSDiscoveryInfo : DInfo
    {
        /// <summary>
        /// does the connector support servers i.e. ability to connect to multiple servers in the same crawl
        /// </summary>
        public bool ServersReadOnly;

        /// <summary>
        /// DInfo has no such arrays, so these are separate from the same-named fields on
        /// DiscoveryInfo.
        /// </summary>
        public CustomParameterPair[] ConnectionParams;

        public CustomParameterPair[] ContentParams;
    }
}
