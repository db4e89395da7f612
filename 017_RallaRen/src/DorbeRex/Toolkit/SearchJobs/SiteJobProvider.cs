/*
 * Exposes the application-wide jobs, which belong to no stored item. Every job definition of type
 * Application applies, the owner title is fixed and the owner id is null.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.SearchJobs
{
    internal class SiteJobProvider : JobProvider
    {
        private List<JobDefinitionItem> _jobdefs;

        public SiteJobProvider(ISearchJobsContext context) : base(context)
        {
            _jobdefs = new List<JobDefinitionItem>();
        }

        public override ProviderType ProviderType
        {
            get
            {
                return ProviderType.Site;
            }
        }

        public override string OwnerTitle
        {
            get
            {
                return "Application Jobs";
            }
        }

        public override int? OwnerId
        {
            get
            {
                // Null marks that these jobs have no parent item, matching JobProviderFactory.Get
                // ignoring parentItemId for Application jobs.
                return null;
            }
        }

        public override List<JobDefinitionItem> GetJobDefinitions()
        {
            IJobDefinitionService jobDefinitionService = _context.DalServiceFactory.GetJobDefinitionService();
            // Definitions are read fresh on each call; JobProvider caches the jobs built from
            // them.
            return jobDefinitionService.GetByType( JobType.Application ).ToList();
        }

        public override string BuildJobTitle(JobDefinitionItem jobDefinition)
        {
            // For definition "Cleanup" this gives "Cleanup job"; no owner name is added.
            return string.Format("{0} job", jobDefinition.Title);
        }

        protected override IJob GetJobImpl(JobDefinitionItem jobDefinition)
        {
            var configService = _context.DalServiceFactory.GetConfigurationService();
            return new SiteTask(jobDefinition, _context);
        }
    }
}
