/*
 * Exposes the jobs of one content source. Every stored job definition of type ContentSource
 * applies, and each becomes a ContentTask bound to this content item and context.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.SearchJobs
{
    internal sealed class ContentJobProvider : JobProvider
    {
        private readonly ContentItem _content;

        public ContentJobProvider(ISearchJobsContext context, ContentItem content) : base(context)
        {
            _content = content;
        }

        public override ProviderType ProviderType
        {
            get
            {
                return ProviderType.Content;
            }
        }

        public override string OwnerTitle
        {
            get
            {
                return _content.Title;
            }
        }

        public override int? OwnerId
        {
            get
            {
                return _content.Id;
            }
        }

        /// <summary>
        /// The list does not depend on the item's settings, so every content source gets the same
        /// definitions.
        /// </summary>
        public override List<JobDefinitionItem> GetJobDefinitions()
        {
            IJobDefinitionService jobDefinitionService = _context.DalServiceFactory.GetJobDefinitionService();
            return jobDefinitionService.GetByType( JobType.ContentSource ).ToList();
        }

        /// <summary>
        /// For definition "Crawl" and content "Docs" this gives "Crawl job for Docs content
        /// source".
        /// </summary>
        public override string BuildJobTitle(JobDefinitionItem jobDefinition)
        {
            return string.Format("{0} job for {1} content source", jobDefinition.Title, _content.Title);
        }

        protected override IJob GetJobImpl(JobDefinitionItem jobDefinition)
        {
            return new ContentTask(_content, jobDefinition, _context);
        }
    }
}
