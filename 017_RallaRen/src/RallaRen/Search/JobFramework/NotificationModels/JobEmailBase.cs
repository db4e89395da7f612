/*
 * Shared fields for job email models, filled as display strings so a template can print them
 * directly.
 */
namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class JobEmailBase
    {
        public string JobHistoryItemStatus;
        public string JobHistoryItemJobTitle;

        public string JobHistoryItemStartTime;
        public string JobHistoryItemEndTime;

        public string JobHistoryItemErrorDetails;

        public string LogPageUrl;
        public bool JobHasError;
    }
}
