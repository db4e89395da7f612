using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common.Targets
{
    /// <summary>
    /// Represents a contract capable of identifying native destination and crawl source plugins.
    /// </summary>
    /// <remarks>
    ///   This interface allows the resolution of destination plugins that are compiled directly into
    ///   the service library.
    /// </remarks>
    public interface IPluginResolver
    {
        /// <summary>
        /// Returns manifests for both destination and crawl source plugins, including ones compiled
        /// into the service library.
        /// </summary>
        IEnumerable<ManifestModel> Load();
    }
}
