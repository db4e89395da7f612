/*
 * Binds one job definition to one content source for JobTaskBase. It gives the name, title and
 * list item id used when the job is scheduled, and no job data.
 */
using DorbeRex.Search.DataAccess;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.BackgroundTasks;

namespace DorbeRex.Toolkit.SearchJobs
{
    internal class ContentTask : JobTaskBase
    {
        private readonly ContentItem _content;

        public ContentTask(ContentItem connection, JobDefinitionItem jobDefinitionItem, ISearchJobsContext context)
            : base(jobDefinitionItem, context)
        {
            _content = connection;
        }

        protected override string GetUniqueJobName()
        {
            // The name is keyed by definition id and content title, for example
            // "DORBEREX:5:CT:Docs".
            return string.Format("DORBEREX:{0}:CT:{1}", _jobDefinitionItem.Id, _content.Title);
        }

        protected override string GetJobData()
        {
            return null;
        }

        /// <summary>
        /// The content id becomes the scheduled job's ParentItemId.
        /// </summary>
        protected override int GetListItemId()
        {
            return _content.Id;

        }

        /// <summary>
        /// For definition "Crawl" and content "Docs" the title is "Crawl:Content:Docs".
        /// </summary>
        protected override string GetJobTitle()
        {
            return string.Format("{0}:Content:{1}",_jobDefinitionItem.Title,_content.Title);
        }
    }
}
