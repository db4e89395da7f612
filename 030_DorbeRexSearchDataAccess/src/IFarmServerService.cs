/*
 * Job service registry: registers by admin URL, lists running services, and records scheduler
 * check-ins by instance name.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IFarmServerService : IJobServiceService<JobServiceItem>
    {
        void RegisterService(string adminUrl);

        ICollection<JobServiceItem> GetAllRunning();

        void UpdateSchedulerCheckinTime(string schedulerInstanceName);
    }
}
