/*
 * Describes one run of a job definition against one destination item, giving the base task a name,
 * title and list item id built from the definition and the target, and no extra job data.
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    using DorbeRex.Search.DataAccess;
    using RallaRen.Search.JobFramework;


    class TargetTask : JobTaskBase
    {
        private readonly DestinationItem _target;

        public TargetTask(DestinationItem target, JobDefinitionItem jobDefinitionItem, ISearchJobsContext context)
            : base(jobDefinitionItem, context)
        {
            _target = target;
        }

        protected override string GetUniqueJobName()
        {
            // Example: definition Id 7 and target title 'Docs' give 'DORBEREX:7:TG:Docs'.
            return $"DORBEREX:{_jobDefinitionItem.Id}:TG:{_target.Title}";
        }

        protected override string GetJobData()
        {
            return null;
        }

        protected override int GetListItemId()
        {
            return _target.Id;
        }

        protected override string GetJobTitle()
        {
            // Example: definition 'Reindex' and target 'Docs' give 'Reindex:Target:Docs'.
            return $"{_jobDefinitionItem.Title}:Target:{_target.Title}";
        }
    }
}
