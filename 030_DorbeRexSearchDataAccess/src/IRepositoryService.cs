using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Adds connection-scoped lookup and deletion of repositories to the generic data-access
    /// contract.
    /// </summary>
    public interface IRepositoryService : IDalService<Repository>
    {
        /// <summary>
        /// Get repository id from connection id
        /// </summary>
        /// <param name="connectionId">Connection id to lookup repository id for</param>
        /// <returns><see cref="Repository"/> for the supplied connection</returns>
        ICollection<Repository> GetByConnectionId(int connectionId);

        /// <summary>
        /// Delete repository and type definitions by connection id
        /// </summary>
        /// <param name="connectionId">The connection for which to delete repositories and associated type definitions</param>
        void DeleteByConnectionId(int connectionId);
    }
}
