/*
 * Fills in the job details that JobTaskBase asks for, for a job built from a definition item
 * alone: a generated name, no job data, item id zero, and the definition's title.
 */
using System;
using System.Security;

using RallaRen.Search.Jobs;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.SearchJobs;
using DorbeRex.Toolkit.Common;
using RallaRen.Licensing.Shared;

namespace DorbeRex.Toolkit.SearchJobs
{
    class SiteTask : JobTaskBase
    {
        public SiteTask(JobDefinitionItem jobDefinitionItem, ISearchJobsContext context) : base(jobDefinitionItem, context) { }
        public SiteTask(JobData job) : base(job) { }

        /// <summary>
        /// The tick count makes each call give a new name; definition id 5 gives
        /// "DORBEREX:5:&lt;null&gt;:" followed by the current ticks.
        /// </summary>
        protected override string GetUniqueJobName()
        {
            //Note listid = null
            return string.Format("DORBEREX:{0}:<null>:{1}", _jobDefinitionItem.Id, DateTime.Now.Ticks);
        }

        protected override string GetJobData()
        {
            return null;
        }

        /// <summary>
        /// Zero stands in for the list item id, since this job has no list item.
        /// </summary>
        protected override int GetListItemId()
        {
            return 0;
        }

        protected override string GetJobTitle()
        {
            return _jobDefinitionItem.Title;
        }
    }
}
