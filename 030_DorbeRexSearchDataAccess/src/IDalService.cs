/*
 * Basic data access contract: get by id, create, save, delete by id.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IDalService<T>
    {
        T Get(int id);

        T Create();

        void Save(T item);

        void Delete(int id);
    }
}
