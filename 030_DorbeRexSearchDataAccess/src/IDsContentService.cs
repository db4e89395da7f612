/*
 * Queryable store for dataset content subtypes, with lookup by title and listing.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IDsContentService<T> : IQueryableDalService<T> where T: DsContentItem
    {
        T GetByTitle(string title);
        ICollection<T> GetAll();
    }
}
