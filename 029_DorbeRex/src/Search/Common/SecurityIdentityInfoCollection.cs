/*
 * Typed list of SecurityIdentityInfo entries on CollectionBase that can also append every entry of
 * another such collection.
 */
namespace DorbeRex.Search.Common
{
    using System;
    using System.Collections;

    public class SecurityIdentityInfoCollection : CollectionBase
    {
        public void Add(SecurityIdentityInfo value)
        {
            this.List.Add(value);
        }

        public void Add(SecurityIdentityInfoCollection value)
        {
            // Copies by index in order, keeping duplicates; a null collection throws
            // NullReferenceException at value.Count.
            for (int i = 0; i < value.Count; i++)
            {
                this.List.Add(value[i]);
            }
        }

        public SecurityIdentityInfo this[int index]
        {
            get { return (SecurityIdentityInfo) this.List[index]; }
            set
            {
                // Only past-the-end indexes are caught here.
                if (index > (this.Count - 1))
                {
                    throw new IndexOutOfRangeException();
                }
                this.List[index] = value;
            }
        }
    }
}
