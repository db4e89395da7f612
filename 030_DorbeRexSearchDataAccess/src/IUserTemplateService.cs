using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface IUserTemplateService : IDalService<UserTemplateItem>
    {
        /// <summary>
        /// Returns every user template.
        /// </summary>
        IEnumerable<UserTemplateItem> GetAll();

        /// <summary>
        /// Looks up a user template by its title.
        /// </summary>
        UserTemplateItem GetByTitle(string title);
    }
}
