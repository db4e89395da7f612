/*
 * Group mapping store combining CRUD and queryable access. Adds filter queries, static-group
 * lookup, per-master valid and inactive listings, deletion and cloning per connection, bulk
 * merging, lookup by source id and paged reads.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IGroupMappingService : IDalService<GroupMappingItem>, IQueryableDalService<GroupMappingItem>
    {
        /// <summary>
        /// Filter text is passed as given; the overload below also names the columns to load.
        /// </summary>
        ICollection<GroupMappingItem> GetGroupsByFilter(string filter);

        /// <summary>
        /// connectionIds defaults to null, so callers may pass only the target directory ids.
        /// </summary>
        ICollection<UserGroupItem> GetStaticGroups(HashSet<string> targetDirectoryIds, IEnumerable<int> connectionIds = null);

        ICollection<GroupMappingItem> GetGroupsByFilter(List<string> columns, string filter);

        ICollection<GroupMappingItem> GetValidGroupsByMasteridWithPagination(int masterId);

        ICollection<GroupMappingItem> GetInactiveGroupsByMasteridWithPagination(int masterId);

        /// <summary>
        /// Returns an int from deleting all mappings of one connection.
        /// </summary>
        int DeleteByConnectionId(int connectionId);

        void CloneConnectionGroupMappings(int originalContentSourceId, int clonedContentSourceId);

        /// <summary>
        /// Takes many mappings at once and returns a string-to-int dictionary; initialSecuritySync
        /// defaults to false.
        /// </summary>
        Dictionary<string, int> MergeGroups(IEnumerable<GroupMappingItem> groupMappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Returns a sequence, since one source id may match several mappings in a connection.
        /// </summary>
        IEnumerable<GroupMappingItem> GetGroupBySourceId(int connectionId, string sourceId);

        /// <summary>
        /// Gets a batch of GroupMapping items by ConnectionId
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="pageSize">Size of the page</param>
        /// <returns></returns>
        List<GroupMappingItem> GetByConnectionIdPaged(int connectionId, int pageSize);
    }
}
