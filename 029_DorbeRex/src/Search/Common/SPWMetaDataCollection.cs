using System.Collections.Generic;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The metadata properties of one item, in the order they were added.
    /// </summary>
    public class SPWMetaDataCollection : List<SPWMetaData>
    {
    }
}
