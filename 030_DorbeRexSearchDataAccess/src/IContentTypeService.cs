using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface IContentTypeService : IDalService<ContentTypeItem>
    {
        /// <summary>
        /// Returns every content type.
        /// </summary>
        ICollection<ContentTypeItem> GetAll();

        /// <summary>
        /// Looks up a content type by its title.
        /// </summary>
        ContentTypeItem GetByTitle(string title);
    }
}
