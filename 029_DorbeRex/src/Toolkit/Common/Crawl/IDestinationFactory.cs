using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.Common.Crawl
{
    /// <summary>
    /// Represents an contract that describes a enabling a factory for IDestination implementations.
    /// </summary>
    /// <remarks>
    /// Note: The factory pattern is used to enable the use of default constructors for CrawlSourceBase implementations.
    /// </remarks>
    public interface IDestinationFactory
    {
        /// <summary>
        /// The destination is built from a full class name, so a wrong name cannot be caught at
        /// compile time.
        /// </summary>
        IDestination Create(string fullClassName, ContentItem contentItem,
            IDalServiceFactory dalServiceFactory);
    }
}
