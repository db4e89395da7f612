/*
 * Contract for reading principal entries, combining generic DAL and queryable access with lookups
 * by connection, SID and raw filter text.
 */
using System.Collections.Generic;
using DorbeRex.Search.DataAccess.Filtering;

namespace DorbeRex.Search.DataAccess
{
    public interface IAdPrincipalService : IDalService<AdPrincipalItem>, IQueryableDalService<AdPrincipalItem>
    {
        ResultPage<AdPrincipalItem> GetWithUsageByFilter(int connectionId, IEnumerable<FilterInfo<AdPrincipalItem>> filter, IEnumerable<SortInfo<AdPrincipalItem>> sorting, PageInfo page);

        ICollection<AdPrincipalItem> GetAll();

        ICollection<AdPrincipalItem> GetPrincipalsByFilter(string filter);

        /// <summary>
        /// Defaults of skip 0 and rowLimit 4000 return the first 4000 rows when paging arguments
        /// are omitted.
        /// </summary>
        ICollection<AdPrincipalItem> GetByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000);

        ICollection<AdPrincipalItem> GetByConnectionIdsAndSIDs(IEnumerable<int> connectionIds, IEnumerable<string> sids);
    }
}
