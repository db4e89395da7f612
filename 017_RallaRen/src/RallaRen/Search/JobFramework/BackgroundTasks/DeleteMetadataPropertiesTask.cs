/*
 * Deletes a chosen set of metadata properties one by one through the content source metadata
 * property service, running as a background task. Progress is kept in a field that the Progress
 * property reads while the work runs, and a failed delete is logged without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class DeleteMetadataPropertiesTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public DeleteMetadataPropertiesTask(IDalServiceFactory dalServiceFactory, int contentSourceId, List<int> selectedPropertyIds)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentSourceId;
            SelectedPropertyIds = selectedPropertyIds;
        }

        public int ContentSourceId { get; set; }

        public List<int> SelectedPropertyIds { get; set; }

        protected override void TaskCallback()
        {
            var contentSourceMetadataPropertyService = _dalServiceFactory.GetContentSourceMetadataPropertyService();

            int count = 0;

            foreach (var propertyId in SelectedPropertyIds)
            {
                try
                {
                    contentSourceMetadataPropertyService.Delete(propertyId);
                    // Progress is the share of ids handled so far: with 4 ids, the third
                    // successful delete gives 3 / 4 = 0.75.
                    _progress = (count + 1) / (double)SelectedPropertyIds.Count();
                    if (_progress > 1)
                    {
                        _progress = 1;
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged, so the remaining ids are still deleted and
                    // progress does not move for this id.
                    _logger.Error(String.Format("Error delete metadata with id {0}", propertyId), ex);
                }

                count++;
            }
            // Also covers an empty list, where the loop never runs and progress jumps straight
            // from 0 to 1.
            _progress = 1;
        }

        public override double Progress => _progress;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UpdateMetadataSettingsTask));

    }
}
