using System.Collections.Generic;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The columns the crawl engine itself reads from a source's item rows, which scripts and the
    /// metadata designer can use beside the source's own columns.
    /// </summary>
    public static class InternalAttributes
    {
        /// <summary>
        /// A new list on each call, so callers may add to it.
        /// </summary>
        public static List<string> DefaultInternalAttributes => new List<string>
        {
            "SPW_ID", "SPW_SUBID", "SPW_FOLDERID", "SPW_FOLDERSUBID", "SPW_TITLE", "SPW_URL", "SPW_CRAWLURL",
            "SPW_AUTHOR", "SPW_CONTAINER", "SPW_EXTENSION", "SPW_FILEEXTENSION", "SPW_LASTUPDATE", "SPW_LASTUPDATEUTC",
            "SPW_PUBLIC", "SPW_DELFLAG"
        };

        /// <summary>
        /// The data store columns of sources whose connector has data stores.
        /// </summary>
        public static string[] DatastoreConnectorSpecificPrefixedConstants => new[]
        {
            BuiltinProperties.PREFIXED_DATASTOREID, BuiltinProperties.PREFIXED_DATASTORENAME,
            BuiltinProperties.PREFIXED_DATASTORETYPEID, BuiltinProperties.PREFIXED_DATASTORETYPENAME
        };
    }
}
