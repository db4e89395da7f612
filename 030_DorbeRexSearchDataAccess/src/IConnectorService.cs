using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface IConnectorService : IDalService<ConnectorItem>
    {
        /// <summary>
        /// Returns every connector.
        /// </summary>
        ICollection<ConnectorItem> GetAll();

        /// <summary>
        /// Looks up a connector by its title.
        /// </summary>
        ConnectorItem GetByTitle(string title);
    }
}
