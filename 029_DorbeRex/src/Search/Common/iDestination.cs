/*
 * Declares an abstract subclass of iDestinationBase that adds no members of its own and only
 * passes its constructor arguments to the base.
 */
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
    public abstract class iDestination : iDestinationBase
    {
        /// <summary>
        /// Hands both arguments unchanged to the base constructor.
        /// </summary>
        public iDestination(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base( contentItem, dalServiceFactory)
        {
        }

        /// <summary>
        /// Lets subclasses be created without a content item or factory.
        /// </summary>
        public iDestination() : base()
        {
        }
    }
}
