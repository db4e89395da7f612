/*
 * Binds one job definition to one connection. It supplies the name, title and list item id that
 * JobTaskBase uses when it schedules the job, and it passes no job data.
 */
using DorbeRex.Search.DataAccess;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.BackgroundTasks;


namespace DorbeRex.Toolkit.SearchJobs
{
    internal class ConnnectionTask : JobTaskBase
    {
        private readonly ConnectionItem _connection;

        public ConnnectionTask(ConnectionItem connection, JobDefinitionItem jobDefinitionItem, ISearchJobsContext context)
            : base(jobDefinitionItem, context)
        {
            _connection = connection;
        }

        /// <summary>
        /// Keyed by definition id and connection title, so definition 7 and connection "Mail" give
        /// "DORBEREX:7:CN:Mail".
        /// </summary>
        protected override string GetUniqueJobName()
        {
            return string.Format("DORBEREX:{0}:CN:{1}", _jobDefinitionItem.Id, _connection.Title);
        }

        protected override string GetJobData()
        {
            return null;
        }

        protected override int GetListItemId()
        {
            return _connection.Id;
        }

        protected override string GetJobTitle()
        {
            return string.Format("{0}:Connection:{1}",_jobDefinitionItem.Title,  _connection.Title);
        }
    }
}
