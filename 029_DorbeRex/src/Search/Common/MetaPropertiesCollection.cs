/*
 * Typed list of ContentMetadataItem entries on CollectionBase, with an enumerator that casts
 * entries back so foreach yields the typed items.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
	public class MetaPropertiesCollection : CollectionBase
	{
		/// <summary>
		/// Enumerates the entries as the ContentMetadataItems that Add takes.
		/// </summary>
		public new IEnumerator<ContentMetadataItem> GetEnumerator()
		{
			return InnerList.Cast<ContentMetadataItem>().GetEnumerator();
		}

		public void Add(ContentMetadataItem value)
		{
			List.Add(value);
		}

        /// <summary>
        /// Copies entries in enumeration order through the typed enumerator; a null argument throws
        /// NullReferenceException.
        /// </summary>
        public void AddRange(MetaPropertiesCollection values)
        {
            foreach (var item in values)
            {
                List.Add(item);
            }
        }

        public MetadataItem this[int index]
		{
			get { return (MetadataItem)List[index]; }
			set
			{
				// Only past-the-end indexes are caught here, so the setter never appends.
				if (index > (Count - 1)) throw new System.IndexOutOfRangeException();
				List[index] = value;
			}
		}
	}
}
