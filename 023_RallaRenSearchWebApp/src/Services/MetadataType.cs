using System;

namespace RallaRen.Search.WebApp.Services
{
    /// <summary>
    /// Member order fixes the implicit numeric values; reordering changes every stored or compared
    /// type.
    /// </summary>
    public enum MetadataType
    {	// must be in this same order as SharePoint
        String,
        Boolean,
        Numeric,
        Integer,
        DateTime,
    }
}
