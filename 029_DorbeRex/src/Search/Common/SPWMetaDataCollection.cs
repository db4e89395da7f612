using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The metadata properties of one item, in the order they were added.
    /// </summary>
    public class SPWMetaDataCollection : List<SPWMetaData>
    {
        /// <summary>Whether the item carries its ACL in levels (the properties after the base ACL).</summary>
        public bool isBaseACL => this.Any(p => p.isBaseACL);

        /// <summary>Whether the item carries a document ACL property.</summary>
        public bool isBADocACL => this.Any(p => p.isBADocACL);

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
