/*
 * Adds a QueryableResult to CRUD for ItemBase types.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IQueryableDalService<T> : IDalService<T> where T : ItemBase
    {
        QueryableResult<T> GetQueryable();
    }
}
