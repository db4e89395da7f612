/*
 * Crawl report data: lists job history items to report, marks one processed, cascade-deletes by
 * age.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IReportCrawlDataService : IDalService<ReportCrawlDataItem>
    {
        List<ReportCrawlDataItem> GetJobHistoryItemsForReporting();

        void MarkJobHistoryItemAsProcessed(int jobId);

        int DeleteCascade(TimeSpan maxAge);
    }
}
