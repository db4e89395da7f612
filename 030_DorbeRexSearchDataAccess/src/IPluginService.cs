using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface IPluginService
    {
        /// <summary>
        /// Returns every plugin.
        /// </summary>
        ICollection<PluginItem> GetAll();

        /// <summary>
        /// Looks up a plugin by its title.
        /// </summary>
        PluginItem GetByTitle(string title);
    }
}
