using System.Security.Cryptography;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Helper class to compute hash of a given string using the FNV1A algorithm
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Compute a FNV1A hash of the given string 
        /// </summary>
        /// <returns>uint</returns>
        /// <param name="s">string object</param>
        public static uint ComputeStringHash(this string s)
        {
            // A null string hashes to 0, while an empty string hashes to the offset basis
            // 2166136261.
            uint hash = 0;
            if (s != null)
            {
                hash = 2166136261;

                for (var i = 0; i < s.Length; i++)
                {
                    // Hashes each UTF-16 char, not each byte; the multiply wraps modulo 2^32 in
                    // the default unchecked context.
                    hash = ((uint)s[i] ^ hash) * 16777619;
                }
            }
            return hash;
        }
    }
}
