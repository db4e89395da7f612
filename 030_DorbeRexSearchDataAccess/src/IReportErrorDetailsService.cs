/*
 * Report error details store, building entries from a job's crawl messages.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IReportErrorDetailsService : IDalService<ReportErrorDetailsItem>
    {
        List<ReportErrorDetailsItem> GetReportErrorsFromCrawlMessages(int jobId);
    }
}
