using System;
using System.Collections.Generic;

namespace RallaRen.AzureSearch.Indexing
{
    /// <summary>
    /// Represents an item to be indexed in Azure in the form of an id and metadata properties collection
    /// </summary>
    public class AzureIndexItem
    {
        /// <summary>
        /// Gets or sets the id of the element to be indexed.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the collection of properties to be indexed into Azure.
        /// Has to be compatible with the Azure Index schema.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }
    }
}
