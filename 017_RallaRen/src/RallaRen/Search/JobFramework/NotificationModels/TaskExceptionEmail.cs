/*
 * Model for the task exception email template, which Job.ErrorEmail fills with the job title,
 * status message, error text and log page link.
 */
namespace RallaRen.Search.JobFramework.NotificationModels
{
    public class TaskExceptionEmail
    {
        public string TaskTitle;

        public string TaskErrorDetails;

        public string TaskMessage;
        public bool TaskHasMessage;

        public string LogPageUrl;

        public TaskExceptionEmail(string title, string statusMessage, string errorDetails, string logPageUrl)
        {
            TaskTitle = title;
            TaskErrorDetails = errorDetails;

            TaskMessage = statusMessage;
            // Lets the template hide the message block when no status message was set.
            TaskHasMessage = !string.IsNullOrEmpty(statusMessage);

            LogPageUrl = logPageUrl;
        }
    }
}
