/*
 * Queryable store for dataset connection subtypes, adding a GetAll listing.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IDsConnectionService<T> : IQueryableDalService<T> where T : DsConnectionItem
    {
        ICollection<T> GetAll();
    }
}
