/*
 * Email model for a datastore sync job. It copies the connection title and the job history fields
 * into the JobEmailBase properties, formatting start and end times in local time.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class DatastoreSyncEmail : JobEmailBase
    {
        public string ConnectionItemTitle;

        public DatastoreSyncEmail(ConnectionItem connectionItem, JobHistoryItem jobHistoryItem, string logPageUrl) : base()
        {
            ConnectionItemTitle = connectionItem.Title;
            JobHistoryItemStatus = jobHistoryItem.Status.ToString();
            JobHistoryItemJobTitle = jobHistoryItem.JobTitle;
            JobHistoryItemStartTime = jobHistoryItem.StartTime.ToLocalTime().ToString();
            // The end time is null while the job has no end time.
            JobHistoryItemEndTime = jobHistoryItem.EndTime?.ToLocalTime().ToString();
            JobHistoryItemErrorDetails = jobHistoryItem.ErrorDetails;
            LogPageUrl = logPageUrl;
            // An error is shown only for non-empty details other than the literal "(empty)".
            JobHasError = !string.IsNullOrEmpty(jobHistoryItem.ErrorDetails) && jobHistoryItem.ErrorDetails != "(empty)";
        }
    }
}
