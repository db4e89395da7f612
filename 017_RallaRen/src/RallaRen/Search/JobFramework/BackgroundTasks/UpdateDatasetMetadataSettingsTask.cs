/*
 * Flips one named boolean setting on a dataset's metadata properties as a background task. It
 * loads every property of the dataset, decides one direction for the whole selection from the
 * values it holds now, then saves each changed property. Progress is kept in a field that the
 * Progress property reads while the work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class UpdateDatasetMetadataSettingsTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;

        private double _progress = 0;

        public UpdateDatasetMetadataSettingsTask(IDalServiceFactory dalServiceFactory, int datasetId, string updateDatasetMetadataSettingsWith, List<int> selectedPropertyIds)
        {
            _dalServiceFactory = dalServiceFactory;
            DatasetId = datasetId;
            UpdateDatasetMetadataSettingsWith = updateDatasetMetadataSettingsWith;
            SelectedPropertyIds = selectedPropertyIds;
        }

        public int DatasetId { get; set; }

        public List<int> SelectedPropertyIds { get; set; }

        public string UpdateDatasetMetadataSettingsWith { get; set; }

        /// <summary>
        /// A selection that is all false becomes all true, and one that is all true becomes all
        /// false. A mixed selection becomes all true.
        /// </summary>
        protected override void TaskCallback()
        {
            var datasetMetadataPropertyService = _dalServiceFactory.GetDatasetMetadataPropertyService();
            var metadataItems = datasetMetadataPropertyService.GetAllMetadataByDatasetId(DatasetId);
            int count = 0;

            // A null or empty id list means every property of the dataset is in scope.
            bool changeAll = (SelectedPropertyIds == null || SelectedPropertyIds.Count == 0);

            // Both flags are worked out before any change, so the direction stays the same for
            // every item even as items are changed inside the loop.
            var hasIsTrueSet = metadataItems.Any(p =>
                (changeAll || SelectedPropertyIds.Contains(p.Id)) &&
                p.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith]);

            var hasIsFalseSet = metadataItems.Any(p =>
                (changeAll || SelectedPropertyIds.Contains(p.Id)) &&
                !p.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith]);

            // The progress denominator, for example 5 when five ids are selected.
            int total = changeAll ? metadataItems.Count() : SelectedPropertyIds.Count;

            foreach (var item in metadataItems)
            {
                if (changeAll || SelectedPropertyIds.Contains(item.Id))
                {
                    if (hasIsFalseSet && !hasIsTrueSet)
                    {
                        item.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith] = true;
                    }
                    else if (!hasIsFalseSet && hasIsTrueSet)
                    {
                        item.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith] = false;
                    }
                    else if (!item.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith])
                    {
                        item.MetadataSettingsDictionary[UpdateDatasetMetadataSettingsWith] = true;
                    }
                    else
                    {
                        _progress = Math.Min(1, (count + 1) / (double)total);
                        continue;
                    }

                    // The setting has already been changed on the in-memory item before Save, so
                    // it stays changed even if Save throws.
                    try
                    {
                        datasetMetadataPropertyService.Save(item);
                        _progress = (count + 1) / (double)total;
                        if (_progress > 1)
                        {
                            _progress = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the loop goes on to the next property.
                        _logger.Error(String.Format("Error saving dataset metadata {0}", item), ex);
                    }
                }

                count++;
            }
            // Set to 1 after the loop whatever happened to single items, including when nothing
            // was in scope.
            _progress = 1;
        }

        public override double Progress => _progress;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UpdateMetadataSettingsTask));
    }
}
