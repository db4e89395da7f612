using RallaRen.Search.Jobs;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.SearchJobs
{
    /// <summary>
    /// The services a job needs. Callers own the disposal of the DAL factory and the job engine.
    /// </summary>
    public interface ISearchJobsContext
    {
        /// <summary>
        /// DAL for accessing data storage.
        /// Disposal should be managed by user of Services instance.
        /// </summary>
        IDalServiceFactory DalServiceFactory { get; }

        /// <summary>
        /// Job service for managaing running jobs.
        /// Disposal should be managed by user of Services instance.
        /// </summary>
        IJobEngine JobService { get; }

        /// <summary>
        /// Service for managing logs.
        /// </summary>
        ILogService LogService { get; }
    }
}
