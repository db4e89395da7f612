/*
 * Typed list of DsMetadataItem entries on CollectionBase. The getter casts each stored entry back,
 * and the setter rejects indexes past the end but can't append.
 */
namespace DorbeRex.Search.Common
{
    using DorbeRex.Search.DataAccess;
    using System;
    using System.Collections;

    public class DSMetaPropertiesCollection : CollectionBase
    {
        public void Add(DsMetadataItem value)
        {
            this.List.Add(value);
        }

        public DsMetadataItem this[int index]
        {
            get { return (DsMetadataItem) this.List[index]; }
            set
            {
                if (index > (this.Count - 1))
                {
                    throw new IndexOutOfRangeException();
                }
                this.List[index] = value;
            }
        }
    }
}
