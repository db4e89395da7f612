/*
 * Keeps a serializable copy of a job's start settings that can be stored with a scheduled job, and
 * rebuilds fresh JobStartOptions from that copy when the job is read back.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Jobs.Quartz
{
    [Serializable]
    public class PersistedJobParameters
    {
        public PersistedJobParameters(JobStartOptions jobData)
        {
            JobDefinitionId = jobData.JobDefinitionId;
            ParentItemId = jobData.ParentItemId;
            LogLevel = jobData.LogLevel;
            // New collections are built, so this copy shares no list or dictionary with the
            // caller. A null EmailAddresses or CustomParameters throws here.
            EmailAddresses = new List<string>(jobData.EmailAddresses);
            CustomParameters = new Dictionary<string, object>(jobData.CustomParameters);
        }

        public int JobDefinitionId { get; set; }
        public int? ParentItemId { get; set; }
        public LogLevel LogLevel { get; set; }
        public List<string> EmailAddresses { get; set; }
        public Dictionary<string, object> CustomParameters { get; set; }

        /// <summary>
        /// Each call returns a new JobStartOptions filled with this object's values, so changing
        /// the result leaves this object unchanged.
        /// </summary>
        public JobStartOptions CreateJobStartOptions()
        {
            var jobStartOptions = new JobStartOptions();
            jobStartOptions.JobDefinitionId = JobDefinitionId;
            jobStartOptions.ParentItemId = ParentItemId;
            jobStartOptions.LogLevel = LogLevel;
            jobStartOptions.EmailAddresses.AddRange(EmailAddresses);

            foreach(var key in CustomParameters.Keys)
            {
                jobStartOptions.CustomParameters.Add(key, CustomParameters[key]);
            }

            return jobStartOptions;
        }
    }
}
