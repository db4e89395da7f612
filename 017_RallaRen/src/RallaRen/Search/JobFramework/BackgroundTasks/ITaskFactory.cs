using System.Collections.Generic;

using DorbeRex.Search.Common.TargetSystems;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    /// <summary>
    /// Methods for creating background tasks.
    /// </summary>
    public interface ITaskFactory
    {
        /// <summary>
        /// Creates a task to generate metadata for a content source based on the content source metadata generation settings.
        /// </summary>
        /// <param name="contentSourceId">The ID of the content source for which to generate metadata.</param>
        /// <param name="settings">The metadata generation settings.</param>
        BackgroundTask GenerateMetadataTask(int contentSourceId, TargetSystemMetadataGenerationSettings settings);

        /// <summary>
        ///  Creates a task to generate metadata for a dataset based on the dataset metadata generation settings.
        /// </summary>
        /// <param name="settings">The metadata generation settings.</param>
        BackgroundTask GenerateDatasetMetadataTask(int datasetId, TargetSystemMetadataGenerationSettings settings);

        /// <summary>
        ///  Creates a task to purge metadata for a content source.
        /// </summary>
        /// <param name="contentSourceId">The ID of the content source for which to purge metadata.</param>
        BackgroundTask PurgeContentSourceMetadataTask(int contentSourceId);

        /// <summary>
        /// Creates a task to purge metadata for a dataset.
        /// </summary>
        BackgroundTask PurgeDatasetMetadataTask(int datasetId);

        /// <summary>
        /// Creates a task to import metadata from a source content source into a target content source.
        /// </summary>
        /// <param name="importToContentSourceId">The content source into which metadata should be imported.</param>
        /// <param name="importFromContentSourceId">The content source from which metadata should be imported.</param>
        /// <param name="settings">Settings that affect how metadata in items used to calculate metadata generation snippets and keywords.</param>
        BackgroundTask ImportMetadataTask(int importToContentSourceId, int importFromContentSourceId, TargetSystemMetadataGenerationSettings settings);

        /// <summary>
        /// Creates a task to make a content source a duplicate of another.
        /// </summary>
        /// <param name="contentId">The content source that is to become a duplicate of the master content source.</param>
        /// <param name="masterContentId">The master content source whose metadata is used.</param>
        BackgroundTask MasterContentTask(int contentId, int masterContentId);

        /// <summary>
        /// Creates a task to stop a content source from being a duplicate.
        /// </summary>
        /// <param name="contentId">The content source that is to stop being a duplicate of another.</param>
        /// <param name="duplicateMasterMetadata">Whether master's metadata should be imported.</param>
        BackgroundTask UnsetMasterContentTask(int contentId, bool duplicateMasterMetadata);

        /// <summary>
        /// Creates a task to generate test results comparing metadata compatibility between two content sources.
        /// </summary>
        /// <param name="contentId">The content source that is to compare with another.</param>
        /// <param name="masterContentId">The content source that is to be compared with another.</param>
        BackgroundTask MasterContentTestCompatibilityTask(int contentId, int masterContentId);

        /// <summary>
        /// Creates a task to update metadata settings for the selected metadata items in a content source.
        /// </summary>
        /// <param name="contentSourceId">The ID of the content source in which to update the metadata items.</param>
        /// <param name="updateMetadataSettingsWith">Setting to be updated for the selected metadata items (Searchable, Retrievable, etc.).</param>
        /// <param name="selectedPropertyIds">List of metadata items ids that are selected to be updated.</param>
        BackgroundTask UpdateMetadataSettingsTask(int contentSourceId, string updateMetadataSettingsWith, List<int> selectedPropertyIds);

        /// <summary>
        /// Creates a task to update metadata settings for the selected metadata items in a dataset.
        /// </summary>
        /// <param name="datasetId">The ID of the datasetn in which to upodate the metadata items.</param>
        /// <param name="updateDatasetMetadataSettingsWith">Setting to be updated for the selected metadata items (Searchable, Retrievable, etc.).</param>
        /// <param name="selectedPropertyIds">List of metadata items ids that are selected to be updated.</param>
        BackgroundTask UpdateDatasetMetadataSettingsTask(int datasetId, string updateDatasetMetadataSettingsWith, List<int> selectedPropertyIds);

        /// <summary>
        /// Creates a task to load datastore and groups information for the given connection.
        /// </summary>
        /// <param name="connectionId">The connection for which to load datastores.</param>
        /// <param name="getGroups">Wether to load groups or not.</param>
        BackgroundTask LoadDataTask(int connectionId, bool getGroups);

        /// <summary>
        /// Creates a task to delete the metadata items.
        /// </summary>
        /// <param name="contentSourceId">The ID of the content source from which to delete the metadata items.</param>
        /// <param name="selectedPropertyIds">List of metadata items ids that are selected to be deleted.</param>
        BackgroundTask DeleteMetadataPropertiesTask(int contentSourceId, List<int> selectedPropertyIds);
    }
}
