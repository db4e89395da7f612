/*
 * Copies metadata property records from one content source to another. Each property of the source
 * is re-pointed at the target and has its ids cleared. It is saved unless the target already has a
 * property with the same Title. Save failures are logged and skipped. The constructor takes the
 * target id before the source id.
 */
using System;
using System.Linq;
using DorbeRex.Search.Common.TargetSystems;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class ImportMetadataTask : BackgroundTask
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ImportMetadataTask));
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public ImportMetadataTask(IDalServiceFactory dalServiceFactory, int targetContentSourceId, int sourceContentSourceId, TargetSystemMetadataGenerationSettings targetSystemSettings)
        {
            _dalServiceFactory = dalServiceFactory;
            SourceContentSourceId = sourceContentSourceId;
            TargetContentSourceId = targetContentSourceId;
            TargetSystemSettings = targetSystemSettings;
        }
        public int SourceContentSourceId { get; set; }
        public int TargetContentSourceId { get; set; }
        public TargetSystemMetadataGenerationSettings TargetSystemSettings { get; set; }

        protected override void TaskCallback()
        {
            IContentSourceMetadataPropertyService propService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            // Both lists are read once before the loop. Properties saved during it are not added
            // to propertiesTarget, so two source properties with the same Title are both saved.
            var properties = propService.GetAllContentMetadataByContent(SourceContentSourceId);
            var propertiesTarget = propService.GetAllContentMetadataByContent(TargetContentSourceId);
            int count = 0;

            foreach (var property in properties)
            {
                property.ContentSourceId = TargetContentSourceId;
                // Clearing both ids means the saved item no longer carries the source record's
                // identity.
                property.Id = default(int);
                property.NullableId = default(int?);

                // Title is compared with ==, which is ordinal and case-sensitive, unlike the name
                // checks in the generate tasks.
                if (!propertiesTarget.Any(x => x.Title == property.Title))
                {
                    try
                    {
                        propService.Save(property);
                        // count also advances for skipped properties, so progress reflects
                        // position. With 8 properties, saving the one at count 5 sets 6/8 = 0.75.
                        _progress = ((double)count + 1) / ((double)properties.Count());
                        if (_progress > 1)
                        {
                            _progress = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(string.Format("Error saving metadata {0}", property), ex);
                    }
                }
                count++;
            }
            _progress = 1;
        }

        public override double Progress { get { return _progress; } }
    }
}
