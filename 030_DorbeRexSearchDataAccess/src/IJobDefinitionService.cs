/*
 * Job definition store: CRUD, lookup by job type, and lookup by one title or several.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IJobDefinitionService : IDalService<JobDefinitionItem>
    {
        ICollection<JobDefinitionItem> GetByType(JobType type);

        JobDefinitionItem GetByTitle(string title);

        ICollection<JobDefinitionItem> GetByTitle(IEnumerable<string> titles);
    }
}
