/*
 * Declares lookups of ACL groups by content ids or by groups hash and content id, deletion by
 * content id, and removal of unused groups. It also declares DataTable-based calls: building a
 * hashes table by name, selecting items for a connection against such a table, and merging a table
 * into the permanent change log with a default batch size of 1000.
 */
using System.Collections.Generic;
using System.Data;

namespace DorbeRex.Search.DataAccess
{
    public interface IAclGroupsService : IQueryableDalService<AclGroupsItem>
    {
        List<AclGroupsItem> GetAclGroupsByContentIds(IEnumerable<int> contentIds);

        AclGroupsItem FindAclGroupsByGroupsHash(int groupsHash, int contentId);

        DataTable CreateGroupsAnsUsersHashesTable(string tableName);

        void DeleteAclGroupsByContentId(int contentId);

        DataTable GetItemsWithChangedMembers(int connectionId, DataTable groupsAnsUsersHashes);

        int MergeItemsToPermanentChangeLogBatched(DataTable itemsToProcess, int batchSize = 1000);

        void DeleteUnusedAclGroups();
    }
}
