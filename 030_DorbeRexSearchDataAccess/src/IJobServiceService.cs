/*
 * Job service store for JobServiceItem subtypes, adding GetAll to CRUD.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IJobServiceService<T> : IDalService<T> where T : JobServiceItem
    {
        ICollection<T> GetAll();
    }
}
