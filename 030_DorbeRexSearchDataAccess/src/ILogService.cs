/*
 * Queryable log store with per-job listing, per-job purge and age-based deletion.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface ILogService : IQueryableDalService<LogItem>
    {
        IEnumerable<LogItem> GetByJob(int jobId);

        void PurgeJobLog(int jobId);

        int Delete(TimeSpan maxAge);
    }
}
