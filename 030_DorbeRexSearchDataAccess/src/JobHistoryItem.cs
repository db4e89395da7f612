/*
 * Records one run of a job: ids, timing, status, messages and alerts. Status and Alerts each have
 * a string twin, StatusString and AlertsString. These twins convert through EnumHelper and
 * DbHelper, so both values can be handled as text. Alerts starts as an empty list.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess.DbImpl;

namespace DorbeRex.Search.DataAccess
{
    public class JobHistoryItem : ItemBase
    {
        public JobHistoryItem()
        {
            Alerts = new List<string>();
        }

        public string JobId { get; set; }
        public int? ContentId { get; set; }
        
        /// <summary>
        /// Title of the crawler.
        /// </summary>
        public string JobTitle { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Nullable, unlike StartTime, so null means no end time has been set.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public JobStatus Status { get; set; }
        public DisplayJobStatus DisplayStatus { get; set; }

        /// <summary>
        /// Reading returns the enum name; setting parses the text into Status with
        /// EnumHelper.Parse.
        /// </summary>
        public string StatusString
        {
            get { return Status.ToString(); }
            set { Status = EnumHelper.Parse<JobStatus>(value); }
        }

        public string StatusMessage { get; set; }
        public string ErrorDetails { get; set; }
        public List<string> Alerts { get; private set; }

        /// <summary>
        /// The getter serializes the current list with DbHelper. The setter replaces Alerts with
        /// the deserialized list, which is how the private setter of Alerts is reached from
        /// outside.
        /// </summary>
        public string AlertsString
        {
            get { return DbHelper.SerializeProperty(Alerts); }
            set { Alerts = DbHelper.DeserializeProperty<List<string>>(value); }
        }

        public string JobScopeId { get; set; }
        public string FailedPage { get; set; }
        public string CrawlStatistics { get; set; }
        public DateTime? HeartBeat { get; set; }
        
        /// <summary>
        /// Stores the date and time when crawl initialization ended.
        /// </summary>
        public DateTime? InitEndTime { get; set; }
        
        /// <summary>
        /// Stores the date and time when cleanup started.
        /// </summary>
        public DateTime? CleanupStartTime { get; set; }
    }
}
