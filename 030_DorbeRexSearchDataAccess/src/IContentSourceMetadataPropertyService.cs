/*
 * Metadata properties of content sources, with CRUD and queryable access. Adds listing of all
 * properties or those of one content source, copying one source's metadata to a cloned source,
 * deletion per content source returning an int, and clearing of target-specific settings.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IContentSourceMetadataPropertyService : IMetadataPropertyService<ContentMetadataItem>, IQueryableDalService<ContentMetadataItem>
    {
        ICollection<ContentMetadataItem> GetAll();
        IEnumerable<ContentMetadataItem> GetAllContentMetadataByContent(int contentId);
        void CloneContentSourceMetadata(int originalContentSourceId, int clonedContentSourceId);
        int DeleteByContentSource(int contentSourceId);
        void DeleteAllTargetSpecificSettings(int contentId);
    }
}
