/*
 * Flips one named boolean setting on a content source's metadata properties as a background task.
 * It loads every property of the content source, decides one direction for the whole selection
 * from its present values, then saves each changed property. Progress is kept in a field that the
 * Progress property reads while the work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class UpdateMetadataSettingsTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;

        private double _progress = 0;

        public UpdateMetadataSettingsTask(IDalServiceFactory dalServiceFactory, int contentSourceId, string updateMetadataSettingsWith, List<int> selectedPropertyIds)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentSourceId;
            MetadataSettingToUpdate = updateMetadataSettingsWith;
            SelectedPropertyIds = selectedPropertyIds;
        }

        public int ContentSourceId { get; set; }

        public List<int> SelectedPropertyIds { get; set; }

        public string MetadataSettingToUpdate { get; set; }

        /// <summary>
        /// An all-false selection becomes all true and an all-true selection becomes all false. In
        /// a mixed selection only the false ones are set to true.
        /// </summary>
        protected override void TaskCallback()
        {
            var metadataPropertyService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            var metadataItems = metadataPropertyService.GetAllContentMetadataByContent(ContentSourceId);
            int count = 0;

            // A null or empty id list puts every property of the content source in scope.
            bool changeAll = (SelectedPropertyIds == null || SelectedPropertyIds.Count == 0);

            // Both flags are computed once, before the loop changes anything, so every item gets
            // the same direction.
            var hasIsTrueSet = metadataItems.Any(p =>
                (changeAll || SelectedPropertyIds.Contains(p.Id)) &&
                p.MetadataSettingsDictionary[MetadataSettingToUpdate]);

            var hasIsFalseSet = metadataItems.Any(p =>
                (changeAll || SelectedPropertyIds.Contains(p.Id)) &&
                !p.MetadataSettingsDictionary[MetadataSettingToUpdate]);

            // The progress denominator, for example 4 when four ids are selected.
            int total = changeAll ? metadataItems.Count() : SelectedPropertyIds.Count;

            foreach (var item in metadataItems)
            {
                if (changeAll || SelectedPropertyIds.Contains(item.Id))
                {
                    if (hasIsFalseSet && !hasIsTrueSet)
                    {
                        item.MetadataSettingsDictionary[MetadataSettingToUpdate] = true;
                    }
                    else if (!hasIsFalseSet && hasIsTrueSet)
                    {
                        item.MetadataSettingsDictionary[MetadataSettingToUpdate] = false;
                    }
                    else if (!item.MetadataSettingsDictionary[MetadataSettingToUpdate])
                    {
                        item.MetadataSettingsDictionary[MetadataSettingToUpdate] = true;
                    }
                    else
                    {
                        _progress = Math.Min(1, (count + 1) / (double)total);
                        continue;
                    }

                    // The change was made on the item before Save, so a failed Save leaves it
                    // changed in memory.
                    try
                    {
                        metadataPropertyService.Save(item);
                        _progress = (count + 1) / (double)total;
                        if (_progress > 1)
                        {
                            _progress = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and the remaining properties are still processed.
                        _logger.Error(String.Format("Error saving metadata {0}", item), ex);
                    }
                }

                count++;
            }
            // Marks the task complete after the loop, also when nothing was in scope.
            _progress = 1;
        }

        public override double Progress => _progress;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UpdateMetadataSettingsTask));
    }
}
