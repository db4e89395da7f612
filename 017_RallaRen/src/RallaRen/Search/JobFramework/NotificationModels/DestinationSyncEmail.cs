/*
 * Email model for a destination sync job. It flattens the content item, the job history, optional
 * crawl statistics and log summary entries into fields and flags for the email template. The sync
 * type label is derived from the job title, statistics captions are filled only when statistics
 * exist, and each summary entry is converted to a display item with an optional inline icon.
 */
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class DestinationSyncEmail : JobEmailBase
    {
        public string ContentItemTitle;
        public string ContentItemId;
        public List<ProcessedCrawlLogSummaryItem> LogSummaryItems;
        public string DestinationSyncType;
        public string CrawlStatisticsDocumentsWithErrorsCaption;
        public string CrawlStatisticsDocumentsWithWarningsCaption;
        public string CrawlStatisticsDocumentsWithoutMessagesCaption;

        public bool JobHasStatistics;
        public bool LogHasSummaryItems;

        public DestinationSyncEmail(ContentItem contentItem, JobHistoryItem jobHistoryItem, CrawlStatistics crawlStatistics,
                                    List<CrawlLogSummaryItem> logSummaryItems, string logPageUrl)
        {
            ContentItemTitle = contentItem.Title;
            ContentItemId = contentItem.Id.ToString();
            JobHistoryItemStatus = jobHistoryItem.Status.ToString();
            JobHistoryItemJobTitle = jobHistoryItem.JobTitle;
            JobHistoryItemStartTime = jobHistoryItem.StartTime.ToLocalTime().ToString();
            JobHistoryItemEndTime = jobHistoryItem.EndTime?.ToLocalTime().ToString();
            JobHistoryItemErrorDetails = jobHistoryItem.ErrorDetails;
            LogPageUrl = logPageUrl;
            // Always non-null after this call, so LogHasSummaryItems below is true only when at
            // least one non-null entry existed.
            LogSummaryItems = ProcessLogSummaryItems(logSummaryItems);
            if (jobHistoryItem.JobTitle != null)
            {
                // Titles starting with "Target Full Update" are labelled full updates and any
                // other title incremental; only a null title gives "Update job".
                DestinationSyncType = (jobHistoryItem.JobTitle.StartsWith("Target Full Update")) ? "Full update" : "Incremental update";
            }
            else
            {
                DestinationSyncType = "Update job";
            }

            // Same rule as the datastore email: null, empty or "(empty)" details mean no error.
            JobHasError = !string.IsNullOrEmpty(jobHistoryItem.ErrorDetails) && jobHistoryItem.ErrorDetails != "(empty)";
            // The caption fields stay null when no statistics were passed.
            JobHasStatistics = crawlStatistics != null;
            if (JobHasStatistics)
            {
                CrawlStatisticsDocumentsWithErrorsCaption = crawlStatistics.DocumentsWithErrorsCaption;
                CrawlStatisticsDocumentsWithWarningsCaption = crawlStatistics.DocumentsWithWarningsCaption;
                CrawlStatisticsDocumentsWithoutMessagesCaption = crawlStatistics.DocumentsWithoutMessagesCaption;
            }
            LogHasSummaryItems = LogSummaryItems != null && LogSummaryItems.Count > 0;
        }

        /// <summary>
        /// A null input list yields an empty list, and null entries are dropped without affecting
        /// the order of the rest.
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

        /// <summary>
        /// Warning and Error entries get an inline PNG data URI; any other message type gets an
        /// empty source, so SummaryItemHasImageSrc is false.
        /// </summary>
        private ProcessedCrawlLogSummaryItem TransformLogSummaryItem(CrawlLogSummaryItem logSummaryItem)
        {
            var logSummaryItemImageSrc = "";
            if (logSummaryItem.MessageType == CrawlLogSummaryMessageType.Warning)
            {
                logSummaryItemImageSrc = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAA4AAAAOCAYAAAAfSC3RAAAA2ElEQVQ4T52SMQ4BURRFzyS0GhsQOgViFxQmSpUlUFFoNTqWoKEUDatQUKgkLEAUWhLyJu8nP8+fRGaqmXvveflz/4v4fbpAHaiqdQaOwMaPRoabA4PAMJEWwNB5PvhJAaycMA7cAS0vcQOW+t0HSp63B9oCdoCtGSv/1FDtADSNHws4AmbGuAJl1S5AxfhjAVdAzxgPoKja3Xt3sXUa+AbymnoBOTM4AUNHldxUy5sE2k6OGirnpEsgjBRVC5Ujmr2OJxBrWBovhK7DaZkWwMGZVs7Bfy35F4FrJ+P1gZ8AAAAAAElFTkSuQmCC";
            }
            else if (logSummaryItem.MessageType == CrawlLogSummaryMessageType.Error)
            {
                logSummaryItemImageSrc = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAA4AAAAOCAYAAAAfSC3RAAAApElEQVQ4T6WSvQ3CQAxGX9YhBXNAQZQGiSmgghnoyBKJRINoYA4KWAf0IVuyDiIh48bnn+fz+VzxKS0wBSYWegA34BRTq4I7AOsvxeTqgI3HIvgcAUr3m3HwAsws4266HrGvwFzgAjiHpKWdj6aj7cUagVtgX4AaSByOzirk4E5gD6zCQ9SqbhEsKSH5hr/AdKvp4ajn1Hf4XFIL4HBq5Rz+aclfNXkw4/8NLogAAAAASUVORK5CYII=";
            }
            return new ProcessedCrawlLogSummaryItem()
            {
                SummaryItemHasImageSrc = !string.IsNullOrEmpty(logSummaryItemImageSrc),
                SummaryItemImageSrc = logSummaryItemImageSrc,
                SummaryItemMessageType = logSummaryItem.MessageType,
                SummaryItemMessage = logSummaryItem.Message,
                SummaryItemCount = logSummaryItem.Count
            };
        }

        /// <summary>
        /// Display form of a crawl log summary entry, carrying the precomputed icon source and a
        /// flag the template can test.
        /// </summary>
        public class ProcessedCrawlLogSummaryItem
        {
            public bool SummaryItemHasImageSrc { get; set; }
            public string SummaryItemImageSrc { get; set; }
            public CrawlLogSummaryMessageType SummaryItemMessageType { get; set; }
            public string SummaryItemMessage { get; set; }
            public int SummaryItemCount { get; set; }
        }
    }
}
