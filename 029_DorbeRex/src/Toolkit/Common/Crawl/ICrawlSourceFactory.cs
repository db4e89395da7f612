using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.Common.Crawl
{
    /// <summary>
    /// Represents an contract that describes a enabling a factory for ICrawlSource implementations.
    /// </summary>
    /// <remarks>
    /// Note: The factory pattern is used to enable the use of default constructors for CrawlSourceBase implementations.
    /// </remarks>
    public interface ICrawlSourceFactory
    {
        /// <summary>
        /// The factory builds the source from a connection, so implementations only need a default
        /// constructor.
        /// </summary>
        ICrawlSource Create(ConnectionItem connection);
    }
}
