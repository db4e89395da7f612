using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Adds connection-scoped lookups, deletes and merges of user mappings to the generic and
    /// queryable data-access contracts.
    /// </summary>
    public interface IUserMappingService : IDalService<UserMappingItem>, IQueryableDalService<UserMappingItem>
    {
        IEnumerable<UserMappingItem> GetByUsernameAndConnectionId(string username, int connectionId);

        /// <summary>
        /// Paged by skip and rowLimit; with the defaults a call returns at most the first 4000
        /// rows, so callers must advance skip to read past that.
        /// </summary>
        ICollection<UserMappingItem> GetValidByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000);

        /// <summary>
        /// The int returned is a count reported by the implementation.
        /// </summary>
        int DeleteByConnectionId(int connectionId);

        /// <summary>
        /// Gets a sequence of UserMappingItem using a batch of columns and a filter list as parameter.
        /// </summary>
        /// <param name="columns">The columns for the select e.g. 'u.ID, u.ConnectionID, etc'</param>
        /// <param name="filter">The filter value to filter the users.</param>
        /// <returns>User mapping items</returns>
        IEnumerable<UserMappingItem> GetUsersByFilter(List<string> columns, string filter);

        /// <summary>
        /// Create a copy of the connection user mapping, under another connection, to be used when cloning a connection.
        /// </summary>
        /// <param name="originalContentSourceId">The content source id being cloned.</param>
        /// <param name="clonedContentSourceId">The content source id being duplicating the user mapping from the original content source.</param>
        void CloneConnectionUserMappings(int originalContentSourceId, int clonedContentSourceId);

        /// <summary>
        /// Updates users
        /// </summary>
        /// <param name="userMappingItems">User items to update</param>
        /// <param name="initialSecuritySync">If this is the initial full security sync</param>
        Dictionary<string, int> MergeUsers(IEnumerable<UserMappingItem> userMappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Get users by connection id given source id
        /// </summary>
        /// <param name="connectionId">Connection id to filter by</param>
        /// <param name="sourceId">Source id to filter by</param>
        /// <returns>List of user mapping items</returns>
        IEnumerable<UserMappingItem> GetUserBySourceId(int connectionId, string sourceId);

        /// <summary>
        /// Takes a page size but no offset, so paging must be tracked by the implementation or the
        /// caller.
        /// </summary>
        List<UserMappingItem> GetByConnectionIdPaged(int connectionId, int pageSize);
    }
}
