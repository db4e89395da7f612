using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface IMetadataService : IDalService<ContentMetadataItem>
    {
        /// <summary>
        /// Returns every content type known to metadata.
        /// </summary>
        IEnumerable<ContentType> GetAllContentTypes();
        /// <summary>
        /// Returns all metadata for one content source.
        /// </summary>
        IEnumerable<ContentMetadataItem> GetAllContentMetadataByContent(int contentId);
    }
}
