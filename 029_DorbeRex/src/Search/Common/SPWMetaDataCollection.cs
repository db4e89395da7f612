using System;
using System.Collections.Generic;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The metadata properties of one item, in the order they were added.
    /// </summary>
    public class SPWMetaDataCollection : List<SPWMetaData>
    {
        public void Add(IEnumerable<SPWMetaData> properties)
        {
            AddRange(properties);
        }

        /// <summary>
        /// The index of the first property with this id (any case), or -1.
        /// </summary>
        public int FindIndex(string propertyId)
        {
            return FindIndex(p => string.Equals(p.strPropID, propertyId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each property replaces the one with the same id (any case), or is added.
        /// </summary>
        public void AddOrUpdateMetadata(IEnumerable<SPWMetaData> properties)
        {
            foreach (var property in properties)
            {
                int index = FindIndex(property.strPropID);
                if (index >= 0)
                    this[index] = property;
                else
                    Add(property);
            }
        }
    }
}
