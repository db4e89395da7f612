/*
 * Builds job providers for the application itself and for stored connections, content sources and
 * destinations, all sharing one ISearchJobsContext. Providers can be made for every stored item at
 * once, for a single item looked up by title or id, or from a JobType and parent item id. Each
 * single lookup that finds nothing throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace DorbeRex.Toolkit.SearchJobs
{
    public sealed class JobProviderFactory
    {
        private readonly ISearchJobsContext _context;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof( JobProviderFactory ) );

        /// <summary>
        /// Internal, so code outside this assembly gets a factory through
        /// SearchJobsContext.GetJobProviderFactory.
        /// </summary>
        internal JobProviderFactory(ISearchJobsContext context)
        {
            _context = context;
            _logger.Debug("JobProviderFactory");
        }

        /// <summary>
        /// The site provider always comes first, followed by one provider per stored connection,
        /// content source and destination, in that order. Each group is read from its service with
        /// GetAll, so three queries run per call.
        /// </summary>
        public List<IJobProvider> GetJobProviders()
        {
            var list = new List<IJobProvider> {GetSiteJobProvider()};
            list.AddRange(GetConnectionJobProviders());
            list.AddRange(GetContentJobProviders());
            list.AddRange(GetTargetJobProviders());
            return list;
        }

        public IJobProvider GetSiteJobProvider()
        {
            // A new SiteJobProvider is created on each call; it has no stored item behind it.
            return new SiteJobProvider(_context);
        }

        public IJobProvider GetConnectionJobProviderByTitle(string title)
        {
            var connectionService = _context.DalServiceFactory.GetConnectionService();
            var connection = connectionService.GetByTitle( title );
            // A missing title surfaces as a plain Exception naming the title, not as a null
            // result.
            if (connection == null)
            {
                throw new Exception("ConnectionJobProvider not found: " + title);
            }
            return CreateConnectionJobProvider(connection);
        }

        /// <summary>
        /// Same contract as the title lookup but by id: an unknown id throws with the id in the
        /// message.
        /// </summary>
        public IJobProvider GetConnectionJobProviderById(int id)
        {
            var connectionService = _context.DalServiceFactory.GetConnectionService();
            var connection = connectionService.Get(id);
            if (connection == null)
            {
                throw new Exception("ConnectionJobProvider not found: "+ id);
            }
            return CreateConnectionJobProvider(connection);
        }

        public IJobProvider GetContentJobProviderByTitle(string title)
        {
            var contentService = _context.DalServiceFactory.GetContentService();
            var content = contentService.GetByTitle(title);
            if (content == null)
            {
                throw new Exception("ContentJobProvider not found: " + title);
            }
            return CreateContentJobProvider( content );
        }

        public IJobProvider GetContentJobProviderById(int id)
        {
            var contentService = _context.DalServiceFactory.GetContentService();
            var content = contentService.Get(id);
            if (content == null)
            {
                throw new Exception("ContentJobProvider not found: " + id);
            }
            return CreateContentJobProvider(content);
        }

        public IJobProvider GetTargetJobProviderByTitle(string title)
        {
            var destinationService = _context.DalServiceFactory.GetDestinationService();
            var destination = destinationService.GetByTitle(title);
            if (destination == null)
            {
                throw new Exception("TargetJobProvider not found: " + title);
            }
            return CreateTargetJobProvider(destination);
        }

        public IJobProvider GetTargetJobProviderById(int id)
        {
            var destinationService = _context.DalServiceFactory.GetDestinationService();
            var destination = destinationService.Get(id);
            if (destination == null)
            {
                throw new Exception("TargetJobProvider not found: " + id);
            }
            return CreateTargetJobProvider(destination);
        }

        /// <summary>
        /// Application needs no parent and ignores parentItemId. The other three read
        /// parentItemId.Value, so a null id throws InvalidOperationException before any lookup, and
        /// an id that matches nothing throws from the ById method. Example: Get(JobType.Connection,
        /// 12) returns the provider for connection 12.
        /// </summary>
        public IJobProvider Get(JobType type, int? parentItemId )
        {
            switch (type)
            {
                case JobType.Application:
                    return GetSiteJobProvider();
                case JobType.Connection:
                    return GetConnectionJobProviderById(parentItemId.Value);
                case JobType.ContentSource:
                    return GetContentJobProviderById(parentItemId.Value);
                case JobType.Target:
                    return GetTargetJobProviderById(parentItemId.Value);
                default:
                    // Any other JobType value ends here.
                    throw new ArgumentOutOfRangeException("type",string.Format("Unsupported job type '{0}'",type));
            }
        }

        private IEnumerable<IJobProvider> GetTargetJobProviders()
        {
            var destinationService = _context.DalServiceFactory.GetDestinationService();
            // ToList builds all providers immediately instead of deferring until the caller
            // enumerates.
            return destinationService.GetAll().Select(CreateTargetJobProvider).ToList();
        }

        /// <summary>
        /// Shared by the bulk list and the single lookups, so every target provider is constructed
        /// the same way.
        /// </summary>
        private IJobProvider CreateTargetJobProvider(DestinationItem item)
        {
            return new TargetJobProvider(_context,item);
        }

        private IEnumerable<IJobProvider> GetContentJobProviders()
        {
            var contentService = _context.DalServiceFactory.GetContentService();
            return contentService.GetAll().Select(CreateContentJobProvider).ToList();
        }

        private IJobProvider CreateContentJobProvider(ContentItem item)
        {
            return new ContentJobProvider(_context, item );
        }

        private IEnumerable<IJobProvider> GetConnectionJobProviders()
        {
            var connectionService = _context.DalServiceFactory.GetConnectionService();
            return connectionService.GetAll().Select(CreateConnectionJobProvider).ToList();
        }

        private IJobProvider CreateConnectionJobProvider(ConnectionItem item)
        {
            return new ConnectionJobProvider( _context,item);
        }
    }
}
