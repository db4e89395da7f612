/*
 * Splits sequences into ordered batches and drops items whose key has already appeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public static class Extensions
    {
        /// <summary>
        /// Copies the input into a list once, then yields GetRange slices. For example, 5 items
        /// with chunkSize 2 give sizes 2, 2 and 1. Empty input yields nothing. chunkSize must be
        /// positive.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> ToChunks<T>(this IEnumerable<T> enumerable, int chunkSize)
        {
            int itemsReturned = 0;
            List<T> list = enumerable.ToList();
            int count = list.Count;
            while (itemsReturned < count)
            {
                int currentChunkSize = Math.Min(chunkSize, count - itemsReturned);
                yield return list.GetRange(itemsReturned, currentChunkSize);
                itemsReturned += currentChunkSize;
            }
        }

        /// <summary>
        /// Splits the input into lists of at most batchSize items, in order.
        /// </summary>
        public static IEnumerable<List<T>> CreateBatches<T>(this IEnumerable<T> enumerable, int batchSize)
        {
            // The cast holds because every chunk from ToChunks is a List<T> made by GetRange.
            return enumerable.ToChunks(batchSize).Select(chunk => (List<T>)chunk);
        }

        /// <summary>
        /// Keeps the first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> enumerable, Func<T, TKey> keySelector)
        {
            // HashSet.Add returns false for a key already present, so only the first item for each
            // key passes, and this check happens lazily during enumeration.
            var seen = new HashSet<TKey>();
            return enumerable.Where(item => seen.Add(keySelector(item)));
        }
    }

}
