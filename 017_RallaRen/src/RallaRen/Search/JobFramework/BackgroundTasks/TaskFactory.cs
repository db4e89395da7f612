/*
 * Creates each kind of background task and passes along the one IDalServiceFactory it was built
 * with, so callers supply only ids and settings. Each method returns a new task that has not been
 * started; the caller must call Start and then watch TaskFinished, Error and Progress.
 */
using System.Collections.Generic;
using DorbeRex.Search.Common.TargetSystems;
using DorbeRex.Search.DataAccess;


namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class TaskFactory : ITaskFactory
    {
        private readonly IDalServiceFactory _dalServiceFactory;

        public TaskFactory(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        /// <summary>
        /// The "to" id comes before the "from" id, matching ImportMetadataTask's target-then-source
        /// order. Swapping them copies in the opposite direction.
        /// </summary>
        public BackgroundTask ImportMetadataTask(int importToContentSourceId, int importFromContentSourceId, TargetSystemMetadataGenerationSettings settings)
        {
            return new ImportMetadataTask(_dalServiceFactory, importToContentSourceId, importFromContentSourceId, settings);
        }

        public BackgroundTask MasterContentTask(int contentId, int masterContentId)
        {
            return new MasterContentTask(_dalServiceFactory, contentId, masterContentId);
        }

        /// <summary>
        /// duplicateMasterMetadata decides whether the master's metadata is cloned into the content
        /// after the master link is removed.
        /// </summary>
        public BackgroundTask UnsetMasterContentTask(int contentId, bool duplicateMasterMetadata)
        {
            return new UnsetMasterContentTask(_dalServiceFactory, contentId, duplicateMasterMetadata);
        }

        /// <summary>
        /// This task reports incompatibility only through its Error property, not through a result
        /// value.
        /// </summary>
        public BackgroundTask MasterContentTestCompatibilityTask(int contentId, int masterContentId)
        {
            return new MasterContentTestCompatibilityTask(_dalServiceFactory, contentId, masterContentId);
        }

        public BackgroundTask UpdateMetadataSettingsTask(int contentSourceId, string updateMetadataSettingsWith, List<int> selectedPropertyIds)
        {
            return new UpdateMetadataSettingsTask(_dalServiceFactory, contentSourceId, updateMetadataSettingsWith, selectedPropertyIds);
        }

        public BackgroundTask UpdateDatasetMetadataSettingsTask(int datasetId, string updateDatasetMetadataSettingsWith, List<int> selectedPropertyIds)
        {
            return new UpdateDatasetMetadataSettingsTask(_dalServiceFactory, datasetId, updateDatasetMetadataSettingsWith, selectedPropertyIds);
        }

        public BackgroundTask GenerateMetadataTask(int contentSourceId, TargetSystemMetadataGenerationSettings settings)
        {
            return new GenerateMetadataTask(_dalServiceFactory, contentSourceId, settings);
        }

        public BackgroundTask GenerateDatasetMetadataTask(int datasetId, TargetSystemMetadataGenerationSettings settings)
        {
            return new GenerateDatasetMetadataTask(_dalServiceFactory, datasetId, settings);
        }

        public BackgroundTask PurgeContentSourceMetadataTask(int contentSourceId)
        {
            return new PurgeContentSourceMetadataTask(_dalServiceFactory, contentSourceId);
        }

        public BackgroundTask PurgeDatasetMetadataTask(int datasetId)
        {
            return new PurgeDatasetMetadataTask(_dalServiceFactory, datasetId);
        }

        /// <summary>
        /// Returns a SecurityTestBenchLoadTask, and getGroups picks groups over users. The return
        /// type is BackgroundTask, so reading Result needs a cast.
        /// </summary>
        public BackgroundTask LoadDataTask(int connectionId, bool getGroups)
        {
            return new SecurityTestBenchLoadTask(_dalServiceFactory, connectionId, getGroups);
        }

        public BackgroundTask DeleteMetadataPropertiesTask(int contentSourceId, List<int> selectedPropertyIds)
        {
            return new DeleteMetadataPropertiesTask(_dalServiceFactory, contentSourceId, selectedPropertyIds);
        }
    }
}
