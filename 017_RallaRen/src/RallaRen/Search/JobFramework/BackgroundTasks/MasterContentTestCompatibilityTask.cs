/*
 * Checks whether a master content source's metadata fields would be accepted by another content
 * source's destination. The callback creates the handler named by that destination, turns each
 * master property into a MetadataField and passes the fields to the handler's MetadataDiagnostics.
 * Any reported problem becomes an exception, which BackgroundTask stores in Error, so a pass shows
 * only as Error staying null. Nothing is saved.
 */
using System;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class MasterContentTestCompatibilityTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public MasterContentTestCompatibilityTask(IDalServiceFactory dalServiceFactory, int contentId, int masterContentId)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentId;
            MasterContentSourceId = masterContentId;
        }

        public int ContentSourceId { get; set; }

        public int MasterContentSourceId { get; set; }

        protected override void TaskCallback()
        {
            var contentService = _dalServiceFactory.GetContentService();
            var content = contentService.Get(ContentSourceId);

            var dest = _dalServiceFactory.GetDestinationService().Get(content.DestinationId);
            var factory = new DestinationFactory();
            // The handler is created from the destination's Handler name, with null as the second
            // argument.
            var destSource = factory.Create(dest.Handler, null);
            
            // Get master properties
            IContentSourceMetadataPropertyService propService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            var masterProperties = propService.GetAllContentMetadataByContent(MasterContentSourceId);
            // Title becomes Name and DataTypeString becomes Type; each flag is copied one to one.
            // Select is lazy and only runs at the ToArray call below.
            var allMetadataFields = masterProperties.Select(prop => new MetadataField
            {
                Name= prop.Title,
                Type=prop.DataTypeString,
                IsMultiValue= prop.IsMultiValued,
                IsActive = prop.IsActive,
                IsRefinable = prop.IsRefinable,
                IsRetrievable = prop.IsRetrievable,
                IsSearchable = prop.IsSearchable,
                IsSortable = prop.IsSortable,
                FullTextIndex = prop.IsFullTextIndex,
                ExactMatch = prop.IsExactMatch
            });

            var compatibilityErrors = destSource.MetadataDiagnostics(allMetadataFields.ToArray());

            // One reported problem is enough to fail. The message names only the content title,
            // not the individual diagnostics, and progress stays 0.
            if(compatibilityErrors.Any())
                throw new Exception("The master content metadata list is incompatible with the target selected for content " + content.Title);

            _progress = 1;
        }

        public override double Progress { get { return _progress; } }

    }
}
