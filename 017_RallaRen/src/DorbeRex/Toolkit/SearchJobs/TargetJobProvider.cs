/*
 * Supplies the job framework with jobs tied to one destination item. It lists the job definitions
 * of type Target and titles each job after the definition and the target. It wraps a chosen
 * definition in a TargetTask that carries the same target and context. The owner title and id
 * shown for these jobs come straight from the target.
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    using System.Collections.Generic;
    using System.Linq;
    using DorbeRex.Search.DataAccess;
    using RallaRen.Search.JobFramework;


    internal sealed class TargetJobProvider : JobProvider
    {
        private readonly DestinationItem _target;

        public TargetJobProvider(ISearchJobsContext context, DestinationItem target) : base(context)
        {
            _target = target;
        }

        public override ProviderType ProviderType
        {
            get { return ProviderType.Target; }
        }

        public override string OwnerTitle
        {
            get { return _target.Title; }
        }

        public override int? OwnerId
        {
            get { return _target.Id; }
        }

        public override List<JobDefinitionItem> GetJobDefinitions()
        {
            var service = _context.DalServiceFactory.GetJobDefinitionService();
            return service.GetByType(JobType.Target).ToList();
        }

        public override string BuildJobTitle(JobDefinitionItem jobDefinition)
        {
            // Example: definition 'Reindex' for target 'Docs' gives 'Reindex job for Docs target'.
            return string.Format("{0} job for {1} target", jobDefinition.Title, _target.Title);
        }

        protected override IJob GetJobImpl(JobDefinitionItem jobDefinition)
        {
            return new TargetTask(_target, jobDefinition, _context);
        }
    }

}
