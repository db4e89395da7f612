using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Group levels per connection.
    /// </summary>
    public interface IGroupLevelService
    {
        /// <summary>
        /// Merges a set of group levels.
        /// </summary>
        void MergeGroupLevels(IEnumerable<GroupLevel> groupLevels);

        /// <summary>
        /// Returns a count.
        /// </summary>
        int PurgeGroupLevels(int connectionId);

        ICollection<GroupLevel> GetGroupLevelsBySourceId(int connectionId, string sourceId);

        /// <summary>
        /// Gets a batch of GroupLevel items (MasterId and SourceId) by ConnectionId
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="pageSize">Size of the page</param>
        /// <returns></returns>
        List<(int GroupId, string Level)> GetGroupLevelsByConnectionIdPaged(int connectionId, int pageSize);
    }
}
