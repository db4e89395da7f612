/*
 * Stores and reads the IDalServiceFactory in a Quartz SchedulerContext under one fixed key, so
 * jobs reach it through context.Scheduler.Context. Get throws if another type is stored there.
 */
using Quartz;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Jobs.Quartz.Server
{
    internal static class SchedulerContextHelper
    {
        private const string DalServiceFactoryKey = "DalServiceFactory";

        public static IDalServiceFactory GetDalServiceFactory(SchedulerContext context)
        {
            return (IDalServiceFactory)context.Get(DalServiceFactoryKey);
        }

        public static void SetDalServiceFactory(SchedulerContext context, IDalServiceFactory value)
        {
            context.Put(DalServiceFactoryKey, value);
        }
    }
}
