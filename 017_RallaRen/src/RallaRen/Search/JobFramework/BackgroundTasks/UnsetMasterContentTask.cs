/*
 * Removes a content source's link to its master and can replace its metadata with a copy of the
 * master's. The callback clears MasterContentId and saves the content. When
 * DuplicateMasterMetadata is set, it then deletes the content's own properties, clones the
 * master's properties into it, and saves the earlier-read properties again. Progress steps through
 * 0.1, 0.2, 0.7 and 1.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    /// <summary>
    /// Task for duplicating the master content source metadata only if the master content is present
    /// </summary>
    public class UnsetMasterContentTask : BackgroundTask
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MasterContentTask));
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public UnsetMasterContentTask(IDalServiceFactory dalServiceFactory, int contentId, bool duplicateMasterMetadata)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentId;
            DuplicateMasterMetadata = duplicateMasterMetadata;
        }

        public int ContentSourceId { get; set; }

        public bool DuplicateMasterMetadata { get; set; }

        protected override void TaskCallback()
        {
            var contentService = _dalServiceFactory.GetContentService();
            var content = contentService.Get(ContentSourceId);
            // Captured before it is cleared below, because the clone step needs the master id.
            var masterContentId= content.MasterContentId;
            // With no master set, nothing is changed; a warning is logged and the task ends with
            // progress 1.
            if (masterContentId == null)
            {
                _logger.Warn("Content source "+ content.Title + " has no master content set.");
                _progress = 1;
                return;
            }
            content.MasterContentId = null;
            contentService.Save(content);

            if (!DuplicateMasterMetadata)
            {
                _progress = 1;
                return;
            }

            _progress = 0.1;
            _logger.Info("Start to duplicate the master content metadata");

            IContentSourceMetadataPropertyService propService = _dalServiceFactory.GetContentSourceMetadataPropertyService();

            // The content's own properties are read before the delete so they can be saved again
            // after the clone. Read, delete, clone, re-save must run in that order.
            IEnumerable<ContentMetadataItem> existingProperties = propService.GetAllContentMetadataByContent(content.Id);

            propService.DeleteByContentSource(content.Id);
            _progress = 0.2;

            propService.CloneContentSourceMetadata(masterContentId.Value, content.Id);
            _progress = 0.7;

            // Each property is saved on its own. A failure is logged and the remaining properties
            // are still saved.
            foreach (ContentMetadataItem property in existingProperties)
            {
                try
                {
                    propService.Save(property);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error saving metadata {0}", property), ex);
                }
            }

            _progress = 1;
        }

        public override double Progress { get { return _progress; } }

    }
}
