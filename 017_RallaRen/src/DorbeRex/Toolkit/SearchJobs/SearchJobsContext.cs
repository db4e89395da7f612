/*
 * Holds the data access factory, job engine and log service that providers, tasks and runs share,
 * and hands out JobProviderFactory instances bound to itself.
 */
using RallaRen.Search.Jobs;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace DorbeRex.Toolkit.SearchJobs
{
    public sealed class SearchJobsContext : ISearchJobsContext
    {
        private IDalServiceFactory _dalServiceFactory;
        private IJobEngine _jobService;
        private ILogService _logService;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof( SearchJobsContext ) );

        public SearchJobsContext(IDalServiceFactory dalServiceFactory,IJobEngine jobEngine )
        {
            _jobService = jobEngine;
            _dalServiceFactory = dalServiceFactory;
            // Init must follow both assignments because it reads _dalServiceFactory to fetch the
            // log service.
            Init();
        }

        private void Init()
        {
            // The log service is fetched once here; LogService returns this same instance
            // afterward.
            _logService= _dalServiceFactory.GetLogService();
            _logger.Debug("SearchJobsContext instance created.");
        }

        public IJobEngine JobService
        { 
            get
            {
                return _jobService;
            }
        }

        public ILogService LogService
        {
            get
            {
                return _logService;
            }
        }

        public JobProviderFactory GetJobProviderFactory()
        {
            // Each call creates a new factory; factories hold no state beyond this context.
            return new JobProviderFactory(this);
        }

        public IDalServiceFactory DalServiceFactory 
        {
            get
            {
                return _dalServiceFactory;
            }
        }
    }
}
