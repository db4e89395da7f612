/*
 * Turns a content item, a job history record, optional crawl statistics and crawl log summary
 * entries into plain fields and flags for a crawl job notification e-mail. The constructor copies
 * values from its inputs and formats the times as local-time strings. It also works out the sync
 * type, the error flag and the statistics flag. Log entries pass through ProcessLogSummaryItems,
 * which calls TransformLogSummaryItem for each one, so every entry carries its image source
 * already worked out along with a flag, and the template only has to test booleans.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class CrawlJobEmail : JobEmailBase
    {
        public string ContentItemTitle;
        public string ContentItemId;
        public List<ProcessedCrawlLogSummaryItem>LogSummaryItems;
        public string DestinationSyncType;
        public string CrawlStatisticsDocumentsWithErrorsCaption;
        public string CrawlStatisticsDocumentsWithWarningsCaption;
        public string CrawlStatisticsDocumentsWithoutMessagesCaption;

        public bool JobHasStatistics;
        public bool LogHasSummaryItems;

        /// <summary>
        /// contentItem and jobHistoryItem are dereferenced without checks, so they must be
        /// non-null, while crawlStatistics and logSummaryItems may be null.
        /// </summary>
        public CrawlJobEmail(
            ContentItem contentItem,
            JobHistoryItem jobHistoryItem,
            CrawlStatistics crawlStatistics,
            List<CrawlLogSummaryItem> logSummaryItems,
            string logPageUrl)
        {
            ContentItemTitle = contentItem.Title;
            ContentItemId = contentItem.Id.ToString();

            JobHistoryItemStatus = jobHistoryItem.Status.ToString();
            JobHistoryItemJobTitle = jobHistoryItem.JobTitle;
            JobHistoryItemStartTime = jobHistoryItem.StartTime.ToLocalTime().ToString();
            // EndTime is nullable, so when it has no value the end time string stays null instead
            // of throwing.
            JobHistoryItemEndTime = jobHistoryItem.EndTime?.ToLocalTime().ToString();
            JobHistoryItemErrorDetails = jobHistoryItem.ErrorDetails;
            LogPageUrl = logPageUrl;

            // ProcessLogSummaryItems never returns null, so LogHasSummaryItems below depends only
            // on whether any non-null entries survived.
            LogSummaryItems = ProcessLogSummaryItems(logSummaryItems);
            if (jobHistoryItem.JobTitle != null)
            {
                // The prefix test is case-sensitive as written: a title of "Target Full Update
                // nightly" gives "Full update", and any other non-null title, including an empty
                // one, gives "Incremental update".
                DestinationSyncType = (jobHistoryItem.JobTitle.StartsWith("Target Full Update") ? "Full update" : "Incremental update");
            }
            else
            {
                 DestinationSyncType = "Update job";
            }
           
            // Null, empty and the literal "(empty)" all count as no error, so only other text sets
            // JobHasError.
            JobHasError = (!string.IsNullOrEmpty(jobHistoryItem.ErrorDetails) && (jobHistoryItem.ErrorDetails != "(empty)"));
            // Without statistics the three caption fields stay null, and the template should check
            // JobHasStatistics before showing them.
            JobHasStatistics = (crawlStatistics != null);
            if (JobHasStatistics)
            {
                CrawlStatisticsDocumentsWithErrorsCaption = crawlStatistics.DocumentsWithErrorsCaption;
                CrawlStatisticsDocumentsWithWarningsCaption = crawlStatistics.DocumentsWithWarningsCaption;
                CrawlStatisticsDocumentsWithoutMessagesCaption = crawlStatistics.DocumentsWithoutMessagesCaption;
            }
            LogHasSummaryItems = (LogSummaryItems != null && LogSummaryItems.Count > 0);
        }

        /// <summary>
        /// A null list yields an empty list, and null entries are skipped, so an input of [a, null,
        /// b] gives two processed items in the same order.
        /// </summary>
        private List<ProcessedCrawlLogSummaryItem> ProcessLogSummaryItems(List<CrawlLogSummaryItem> logSummaryItems)
        {
            var processedItems = new List<ProcessedCrawlLogSummaryItem>();
            if (logSummaryItems != null)
            {
                foreach (var logSummaryItem in logSummaryItems)
                {
                    if (logSummaryItem != null)
                    {
                        processedItems.Add(TransformLogSummaryItem(logSummaryItem));
                    }
                }
            }
            return processedItems;    
        }

        private ProcessedCrawlLogSummaryItem TransformLogSummaryItem(CrawlLogSummaryItem logSummaryItem)
        {
            // The icons are embedded as base64 strings so the e-mail doesn't depend on resources being available on the internet.

            var summaryItemImageSrc = "";
            // Only Error and Warning entries get an embedded icon, and any other message type
            // keeps an empty image source, which makes SummaryItemHasImageSrc false.
            if (logSummaryItem.MessageType == CrawlLogSummaryMessageType.Error)
            {
                summaryItemImageSrc = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAA4AAAAOCAYAAAAfSC3RAAAA2ElEQVQ4T52SMQ4BURRFzyS0GhsQOgViFxQmSpUlUFFoNTqWoKEUDatQUKgkLEAUWhLyJu8nP8+fRGaqmXvveflz/4v4fbpAHaiqdQaOwMaPRoabA4PAMJEWwNB5PvhJAaycMA7cAS0vcQOW+t0HSp63B9oCdoCtGSv/1FDtADSNHws4AmbGuAJl1S5AxfhjAVdAzxgPoKja3Xt3sXUa+AbymnoBOTM4AUNHldxUy5sE2k6OGirnpEsgjBRVC5Ujmr2OJxBrWBovhK7DaZkWwMGZVs7Bfy35F4FrJ+P1gZ8AAAAAAElFTkSuQmCC";
            }
            else if (logSummaryItem.MessageType == CrawlLogSummaryMessageType.Warning)
            {
                summaryItemImageSrc = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAA4AAAAOCAYAAAAfSC3RAAAApElEQVQ4T6WSvQ3CQAxGX9YhBXNAQZQGiSmgghnoyBKJRINoYA4KWAf0IVuyDiIh48bnn+fz+VzxKS0wBSYWegA34BRTq4I7AOsvxeTqgI3HIvgcAUr3m3HwAsws4266HrGvwFzgAjiHpKWdj6aj7cUagVtgX4AaSByOzirk4E5gD6zCQ9SqbhEsKSH5hr/AdKvp4ajn1Hf4XFIL4HBq5Rz+aclfNXkw4/8NLogAAAAASUVORK5CYII=";
            }

            var transformedLogSummaryItem = new ProcessedCrawlLogSummaryItem
            {
                SummaryItemHasImageSrc = !string.IsNullOrEmpty(summaryItemImageSrc),
                SummaryItemImageSrc = summaryItemImageSrc,
                SummaryItemMessageType = logSummaryItem.MessageType,
                SummaryItemMessage = logSummaryItem.Message,
                SummaryItemCount = logSummaryItem.Count
            };
            
            return transformedLogSummaryItem;
        }

        // This is per log item so that the email template doesn't deal with logic.
        public class ProcessedCrawlLogSummaryItem
        {
            /// <summary>
            /// This flag and SummaryItemImageSrc are set together in TransformLogSummaryItem, and
            /// the flag is true exactly when the source string is non-empty.
            /// </summary>
            public bool SummaryItemHasImageSrc { get; set; }
            public string SummaryItemImageSrc { get; set; }
            public CrawlLogSummaryMessageType SummaryItemMessageType { get; set; }
            public string SummaryItemMessage { get; set; }
            public int SummaryItemCount { get; set; }
        }
    }
}
