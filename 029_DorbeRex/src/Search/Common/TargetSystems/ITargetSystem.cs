#region Using Directives
using DorbeRex.Search.DataAccess;
#endregion

namespace DorbeRex.Search.Common.TargetSystems
{
    /// <summary>
    /// A target system is the index that sources and metadata properties are registered with.
    /// </summary>
    public interface ITargetSystem
    {
        /// <summary>
        /// Returns the different target system's managed properties which are compatible with the metadata property
        /// </summary>
        /// <param name="metadataProperty">The metadataProperty to get the compatible target managed properties for.</param>
        /// <returns>All target system's managed properties compatible with the metadata property, with the property's information.</returns>
        TargetSystemMetadataPropertyInfo[] GetCompatibleMetadataProperties(MetadataItem metadataProperty);

        /// <summary>
        /// Creates a new target system managed property which is compatible with the metadata property.
        /// </summary>
        /// <param name="metadataProperty">The metadataProperty to create the target property for.</param>
        /// <param name="title">The title of the new property.</param>
        /// <returns>An object containing the managed property information.</returns>
        TargetSystemMetadataPropertyInfo CreateCompatibleMetadataProperty(MetadataItem metadataProperty, string title);

        /// <summary>
        /// Registers a metadata property within the target system.
        /// </summary>
        /// <param name="registrationInfo">Registration info</param>
        void RegisterMetadataProperty(MetadataPropertyRegistrationInfo registrationInfo);

        /// <summary>
        /// Gets the registration info of the metadata property.
        /// </summary>
        /// <param name="contentSource">The metadata property to fetch registration info for</param>
        /// <returns>A registration info object</returns>
        MetadataPropertyRegistrationInfo GetMetadataPropertyRegistrationInfo(MetadataItem contentSource);

        /// <summary>
        /// Registers the content source for indexing within the target system.
        /// </summary>
        /// <param name="contentSource">Content source to register</param>
        ContentSourceRegistrationInfo RegisterContentSourceForIndexing(ContentItem contentSource);

        /// <summary>
        /// Gets the registration info of the content source.
        /// </summary>
        /// <param name="contentSource">The content source to fetch registration info for</param>
        ContentSourceRegistrationInfo GetContentSourceRegistrationInfo(ContentItem contentSource);

        /// <summary>
        /// Returns the last update time of the parent of the given child path.
        /// </summary>
        System.DateTime GetParentLastUpdate(string childPath, int id);
    }
}
