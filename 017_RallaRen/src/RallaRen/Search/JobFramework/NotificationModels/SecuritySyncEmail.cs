/*
 * Turns a connection and a job history record into strings for a security sync email template,
 * with times shown in the server's local time.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class SecuritySyncEmail : JobEmailBase
    {
        public string ConnectionItemTitle;

        public SecuritySyncEmail(ConnectionItem connectionItem, JobHistoryItem jobHistoryItem, string logPageUrl)
        {
            ConnectionItemTitle = connectionItem.Title;

            JobHistoryItemStatus = jobHistoryItem.Status.ToString();
            JobHistoryItemJobTitle = jobHistoryItem.JobTitle;

            JobHistoryItemStartTime = jobHistoryItem.StartTime.ToLocalTime().ToString();
            // Null while the job has no end time.
            JobHistoryItemEndTime = jobHistoryItem.EndTime?.ToLocalTime().ToString();

            JobHistoryItemErrorDetails = jobHistoryItem.ErrorDetails;

            LogPageUrl = logPageUrl;
            // False when ErrorDetails is null, empty or the literal text '(empty)'.
            JobHasError = !string.IsNullOrEmpty(jobHistoryItem.ErrorDetails) && jobHistoryItem.ErrorDetails != "(empty)";
        }
    }
}
