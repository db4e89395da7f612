namespace DorbeRex.Toolkit.Common
{
    using System.Collections.Generic;
    using System;

    public class MultiValueDictionary<TKey, TValue>: Dictionary<TKey, HashSet<TValue>>
    {
        public MultiValueDictionary() : base()
        {}

        public void Add(TKey key, TValue value)
        {
            if (key == null)
                throw new Exception("add-null-key");

            HashSet<TValue> set = null;
            if (!TryGetValue(key, out set))
            {
                set = new HashSet<TValue>();
                Add(key, set);
            }

            set.Add(value);
        }

        public bool ContainsValue(TKey key, TValue value)
        {
            if (key == null)
                throw new Exception("contains-null-key");

            bool res = false;
            HashSet<TValue> set = null;
            if (TryGetValue(key, out set))
            {
                res = set.Contains(value);
            }

            return res;
        }

        public void Remove(TKey key, TValue value)
        {
            if (key == null)
                throw new Exception("remove-null-key");

            HashSet<TValue> set = null;
            if (TryGetValue(key, out set))
            {
                set.Remove(value);
                if (set.Count <= 0)
                {
                    Remove(key);
                }
            }
        }

        public void Merge(MultiValueDictionary<TKey, TValue> toMergeWith)
        {
            if (toMergeWith == null)
                return;

            foreach (var kvp in toMergeWith)
            {
                foreach (var val in kvp.Value)
                {
                    this.Add(kvp.Key, val);
                }
            }
        }

        public HashSet<TValue> GetValues(TKey key, bool returnEmptySet = true)
        {
            HashSet<TValue> set = null;
            if (!TryGetValue(key, out set) && returnEmptySet)
            {
                set = new HashSet<TValue>();
            }

            return set;
        }
    }
}
