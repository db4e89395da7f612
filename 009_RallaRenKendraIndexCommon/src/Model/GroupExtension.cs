/*
 * Adds an extension that splits any sequence into consecutive fixed-size chunks.
 */
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.KendraIndexCommon.Model
{
    public static class GroupExtension
    {
        public static IEnumerable<IEnumerable<TSource>> GroupBy<TSource>(this IEnumerable<TSource> source, int itemsPerGroup)
        {
            // Integer division of each index forms the key: with 3 per group, indexes 0–2 get key
            // 0 and 3–5 get key 1; zero throws.
            return source.Select((x, idx) => new { x, idx })
                         .ToLookup(q => q.idx / itemsPerGroup, q => q.x);
        }
    }
}
