/*
 * Finds every start position of a substring, continuing after each match so overlapping matches
 * are skipped: "aaaa".AllIndexesOf("aa") gives [0, 2].
 */
using System.Collections.Generic;

namespace DorbeRex.Search.Common.Extensions {
    public static class Extensions {
        public static List<int> AllIndexesOf(this string str, string value) {
            // An empty value would match at the same index forever, because the index would never
            // advance.
            if (string.IsNullOrEmpty(value))
                throw new System.ArgumentException("the string to find may not be empty", nameof(value));
            List<int> indexes = new List<int>();
            for (int index = 0; ; index += value.Length) {
                index = str.IndexOf(value, index);
                if (index == -1)
                    return indexes;
                indexes.Add(index);
            }
        }
    }
}
